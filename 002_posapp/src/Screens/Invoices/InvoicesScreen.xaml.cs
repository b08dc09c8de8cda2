/*
 * Relays view events to the InvoicesScreenViewModel found in DataContext. Becoming visible sets a
 * shared visibility flag and refreshes everything. A tab change reports the selected index, and
 * Escape cancels the active tab's loading. EmployeeFilterItem pairs an optional employee id with a
 * display name.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using pos_app.Shared.Base;

namespace pos_app.Screens.Invoices
{
    public partial class InvoicesScreen : UserControl
    {
        public InvoicesScreen()
        {
            InitializeComponent();
            this.IsVisibleChanged += OnVisibleChanged;
        }

        private async void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Set on both show and hide, and before the refresh starts, so the flag is already
            // true while data loads.
            BaseInvoicesViewModel.IsInvoicesScreenVisible = IsVisible;
            if (e.NewValue is bool isVisible && isVisible
                && DataContext is InvoicesScreenViewModel viewModel)
            {
                await viewModel.RefreshEverythingAsync();
            }
        }

        private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.Source != sender) return; // Ignore events from inner controls like DataGrid

            if (sender is TabControl tabControl && DataContext is InvoicesScreenViewModel viewModel)
            {
                viewModel.OnActiveTabChanged(tabControl.SelectedIndex);
            }
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && DataContext is InvoicesScreenViewModel viewModel)
            {
                viewModel.CancelActiveTabLoading();
                // Escape is consumed whenever the view model is present, even if no tab was
                // loading.
                e.Handled = true;
            }
        }
    }

    public class EmployeeFilterItem
    {
        public int? EmployeeId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
    }
}
