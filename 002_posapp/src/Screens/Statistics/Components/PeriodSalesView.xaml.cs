/*
 * Opens a breakdown dialog when the chart's view model asks for a bar's sales. Hook keeps at most
 * one subscription to BarSalesRequested and swaps it as the view loads, unloads or gets a new
 * DataContext. OpenBarSales builds the dialog from the bar's own slice, then either hands it to
 * ShowOverride or shows it modally over the hosting window.
 */
using pos_app.Models;
using pos_app.Screens.Statistics.Dialogs;
using System;
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Statistics.Components
{
    public partial class PeriodSalesView : UserControl
    {
        /// <summary>
        /// The view model whose BarSalesRequested currently points at OpenBarSales; null while the
        /// view is unloaded.
        /// </summary>
        PeriodSalesViewModel? _hooked;

        // When set, the breakdown dialog is handed here instead of
        // being shown modally.
        internal static Action<BarSalesDialog>? ShowOverride;

        public PeriodSalesView()
        {
            InitializeComponent();

            // The VM comes off DataContext at the moment wiring is wanted.
            // Loaded before that binding is set has a null DataContext;
            // DataContextChanged completes the hookup once it is applied.
            Loaded += (_, _) => Hook(DataContext as PeriodSalesViewModel);

            // An unloaded view stops answering for the chart.
            Unloaded += (_, _) => Hook(null);

            DataContextChanged += (_, e) =>
            {
                // Before Loaded, changes are ignored, because the Loaded handler hooks whatever
                // DataContext holds by then.
                if (IsLoaded)
                    Hook(e.NewValue as PeriodSalesViewModel);
            };
        }

        void Hook(PeriodSalesViewModel? vm)
        {
            if (ReferenceEquals(_hooked, vm))
                return;

            if (_hooked != null)
                _hooked.BarSalesRequested -= OpenBarSales;

            _hooked = vm;

            if (vm != null)
                vm.BarSalesRequested += OpenBarSales;
        }

        // A breakdown per period. The bar already holds the answer, so
        // nothing is fetched: the dialog opens with what was drawn.
        void OpenBarSales(PeriodSalesBar bar)
        {
            // A bar without a slice opens nothing, and so does a request that arrives after
            // DataContext stopped being a PeriodSalesViewModel.
            if (DataContext is not PeriodSalesViewModel vm || bar.Slice == null)
                return;

            (string subject, string title) = PeriodSalesMath.BarSalesHeading(vm.Result, bar);

            var dialog = new BarSalesDialogViewModel(
                subject, title, bar.Slice, bar.SliceTotal, bar.SliceDays, bar.SliceNote);

            var window = new BarSalesDialog(dialog);

            if (ShowOverride != null)
            {
                ShowOverride(window);
                return;
            }

            window.Owner = Window.GetWindow(this);
            window.ShowDialog();
        }
    }
}
