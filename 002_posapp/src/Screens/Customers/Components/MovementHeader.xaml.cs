/*
 * Code-behind for the financial-movements header. It only loads the layout defined in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Customers.Components
{
    /// <summary>
    /// Header إدارة العمليات المالية
    /// </summary>
    public partial class MovementHeader : UserControl
    {
        public MovementHeader()
        {
            InitializeComponent();
        }
    }
}
