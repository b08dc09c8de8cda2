/*
 * Code-behind for the purchase-return bottom bar; it only loads the XAML layout and has no logic
 * of its own.
 */
using System.Windows.Controls;

namespace pos_app.Screens.PurchaseReturns.Components
{
    /// <summary>
    /// Interaction logic for PurchaseReturnBottomBar.xaml
    /// </summary>
    public partial class PurchaseReturnBottomBar : UserControl
    {
        public PurchaseReturnBottomBar()
        {
            InitializeComponent();
        }
    }
}
