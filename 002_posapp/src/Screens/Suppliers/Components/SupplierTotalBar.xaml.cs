/*
 * Loads count and total text blocks; nothing fills them here.
 */
namespace pos_app.Screens.Suppliers.Components;

public partial class SupplierTotalBar : System.Windows.Controls.UserControl
{
    public SupplierTotalBar()
    {
        InitializeComponent();
    }
}
