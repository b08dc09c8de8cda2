/*
 * Loads the ledger markup: six tabs (all, credit, cash, services, payments, old debt), each a grid.
 */
namespace pos_app.Screens.Suppliers.Components;

public partial class MovementTable : System.Windows.Controls.UserControl
{
    public MovementTable()
    {
        InitializeComponent();
    }
}
