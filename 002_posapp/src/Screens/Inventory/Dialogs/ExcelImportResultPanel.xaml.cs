/*
 * Loads the panel's XAML layout; its tabs, rejected list and ready grid take their data from
 * bindings on the DataContext it receives.
 */
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Inventory.Dialogs
{
    // المقطع الذي يظهر بعد فحص الملف — يُحمَّل داخل نافذة «إضافة منتجات من Excel».
    public partial class ExcelImportResultPanel : UserControl
    {
        public ExcelImportResultPanel()
        {
            InitializeComponent();
        }
    }
}
