/*
 * Loads two text boxes; no input handling or validation happens here.
 */
namespace pos_app.Screens.Suppliers.Components;

public partial class SupplierForm : System.Windows.Controls.UserControl
{
    public SupplierForm()
    {
        InitializeComponent();
    }
}
