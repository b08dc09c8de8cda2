/*
 * Loads the footer's markup, an empty grid, and adds no behavior.
 */
namespace pos_app.Screens.Suppliers.Components;

public partial class MovementFooter : System.Windows.Controls.UserControl
{
    public MovementFooter()
    {
        InitializeComponent();
    }
}
