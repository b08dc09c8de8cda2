/*
 * Code-behind for the financial-movements footer. It only loads the layout defined in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Customers.Components
{
    /// <summary>
    /// Footer إدارة العمليات المالية
    /// </summary>
    public partial class MovementFooter : UserControl
    {
        public MovementFooter()
        {
            InitializeComponent();
        }
    }
}
