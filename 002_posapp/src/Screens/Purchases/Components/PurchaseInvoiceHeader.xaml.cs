/*
 * Invoice header code-behind. Its close button forwards to the screen view model's back callback,
 * and does nothing when the DataContext is another type or the callback is unset.
 */
using System.Windows.Controls;
using pos_app.Screens.Purchases.ViewModels;

namespace pos_app.Screens.Purchases.Components
{
    public partial class PurchaseInvoiceHeader : UserControl
    {
        public PurchaseInvoiceHeader()
        {
            InitializeComponent();
        }
        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is PurchaseInvoiceScreenViewModel vm)
            {
                vm.OnBackRequested?.Invoke();
            }
        }
    }
}
