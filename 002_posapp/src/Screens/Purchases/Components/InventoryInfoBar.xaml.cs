/*
 * Code-behind that only loads the XAML-defined bar; nothing else is wired here.
 */
using System.Windows.Controls;

namespace pos_app.Screens.Purchases.Components
{
    public partial class InventoryInfoBar : UserControl
    {
        public InventoryInfoBar()
        {
            InitializeComponent();
        }
    }
}
