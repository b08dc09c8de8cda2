/*
 * Hosts RemainingProductsDialogViewModel, which holds the audit's uncounted products, search,
 * category chips and a count card. The code-behind only forwards keys and clicks to it. The view
 * model loads after the window's Loaded event, and focus then moves to the search box. Closing is
 * refused while the view model is busy.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using pos_app.Screens.Inventory.Dialogs.Components;
using pos_app.Shared.Base;
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.Dialogs
{
    /// <summary>الأصناف المتبقية في الجرد. Escape: يُلغي بطاقة العدّ إن كانت
    /// ظاهرة، ولا يُغلق أثناء الانشغال، وإلا يُغلق النافذة.</summary>
    public partial class RemainingProductsDialog : BaseResponsiveDialog
    {
        /// <summary>محرّك نافذة الأصناف المتبقية.</summary>
        public RemainingProductsDialogViewModel ViewModel => _vm;

        /// <summary>
        /// Null when the parameterless constructor is used, which is why every handler checks it
        /// first.
        /// </summary>
        private readonly RemainingProductsDialogViewModel _vm;

        /// <summary>للمحاكاة والاختبارات: العرض بلا محرّك خدمات.</summary>
        [Obsolete("XAML self-test only")]
        public RemainingProductsDialog()
        {
            InitializeComponent();
        }

        public RemainingProductsDialog(
            int auditId,
            string auditName,
            IInventoryAuditService service,
            bool showPurchaseValues,
            bool showZeroButton)
        {
            InitializeComponent();
            _vm = new RemainingProductsDialogViewModel(
                auditId, auditName, service, showPurchaseValues, showZeroButton);
            DataContext = _vm;
            // Waiting for Loaded means SearchBox exists before it is focused, and it is focused
            // only after loading finishes.
            Loaded += async (_, _) =>
            {
                await _vm.LoadAsync();
                SearchBox.Focus();
            };
        }

        /// <summary>
        /// The empty override means a background click never closes the dialog.
        /// </summary>
        protected override void OnBackgroundClick() { }

        protected override void OnEscapePressed()
        {
            if (_vm != null && _vm.CountCard.IsVisible)
            {
                _vm.CountCard.Cancel();
                return;
            }
            // While busy, Escape does nothing at all.
            if (_vm != null && _vm.IsBusy) return;
            SafeClose(false);
        }

        private void CloseClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_vm != null && _vm.IsBusy) return;
            SafeClose(false);
        }

        // Enter في حقل البحث = عدّ فوري للعنصر الوحيد المعروض.
        private void SearchBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (_vm == null) return;
            if (e.Key != Key.Enter) return;
            // Acts only when exactly one product is displayed. Handled is set only when the
            // command runs, so otherwise Enter keeps its normal behaviour.
            if (_vm.Displayed.Count != 1) return;
            if (_vm.CountNowCommand.CanExecute(_vm.Displayed[0]))
            {
                e.Handled = true;
                _vm.CountNowCommand.Execute(_vm.Displayed[0]);
            }
        }

        private void CategoryChip_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_vm == null) return;
            // The chip is taken from the DataContext of the clicked button.
            if (sender is Button { DataContext: RemainingCategoryChip chip })
                _vm.SelectChip(chip);
        }
    }
}
