/*
 * Code-behind for the purchase-return invoice header. Besides loading the XAML, it turns a click
 * on the close button into the screen view model's back request.
 */
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.PurchaseReturns.Components
{
    /// <summary>
    /// Interaction logic for PurchaseReturnInvoiceHeader.xaml
    /// </summary>
    public partial class PurchaseReturnInvoiceHeader : UserControl
    {
        public PurchaseReturnInvoiceHeader()
        {
            InitializeComponent();
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing unless the DataContext is the screen view model and a back handler is
            // set.
            if (DataContext is pos_app.Screens.PurchaseReturns.PurchaseReturnInvoiceScreenViewModel vm)
                vm.OnBackRequested?.Invoke();
        }
    }
}
