/*
 * Code-behind for the purchase bottom bar; it only loads the XAML, and any behaviour lives in
 * bindings.
 */
using System.Windows.Controls;
using pos_app.Screens.Purchases.ViewModels;

namespace pos_app.Screens.Purchases.Components
{
    public partial class PurchaseBottomBar : UserControl
    {
        public PurchaseBottomBar()
        {
            InitializeComponent();
        }
    }
}
