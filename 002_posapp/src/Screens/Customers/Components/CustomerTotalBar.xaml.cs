/*
 * Code-behind for the bar that shows the customer count and total. It only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Customers.Components
{
    /// <summary>
    /// شريط إظهار العدد والإجمالي
    /// </summary>
    public partial class CustomerTotalBar : UserControl
    {
        public CustomerTotalBar()
        {
            InitializeComponent();
        }
    }
}
