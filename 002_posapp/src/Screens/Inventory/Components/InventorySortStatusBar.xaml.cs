/*
 * Code-behind for the sort and status toolbar; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace pos_app.Screens.Inventory.Components
{
    /// <summary>
    /// 「排序」与「状态」两个框，以及 Excel 导入与打印列表按钮所在的工具条。
    /// </summary>
    public partial class InventorySortStatusBar : UserControl
    {
        public InventorySortStatusBar()
        {
            InitializeComponent();
        }
    }
}
