/*
 * The chip rows and totals strip shared by the invoice tabs; all of it is bindings to the tab's
 * BaseInvoicesViewModel.
 */
using System.Windows.Controls;

namespace pos_app.Screens.Invoices
{
    public partial class InvoiceFilterBar : UserControl
    {
        public InvoiceFilterBar()
        {
            InitializeComponent();
        }
    }
}
