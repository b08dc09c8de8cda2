/*
 * Loads a row of four buttons; no click handlers are attached here.
 */
namespace pos_app.Screens.Suppliers.Components;

public partial class MovementHeader : System.Windows.Controls.UserControl
{
    public MovementHeader()
    {
        InitializeComponent();
    }
}
