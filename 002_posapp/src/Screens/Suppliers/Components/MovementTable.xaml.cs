/*
 * Loads markup holding one data grid with no columns or rows set.
 */
namespace pos_app.Screens.Suppliers.Components;

public partial class MovementTable : System.Windows.Controls.UserControl
{
    public MovementTable()
    {
        InitializeComponent();
    }
}
