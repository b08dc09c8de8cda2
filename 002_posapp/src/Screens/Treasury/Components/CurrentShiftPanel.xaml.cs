/*
 * Code-behind for the current-shift tab only loads its XAML; all its behaviour lives in the markup
 * and its bindings.
 */
using System.Windows.Controls;

namespace pos_app.Screens.Treasury.Components
{
    /// <summary>
    /// تبويب «الوردية الحالية» — معادلة الصندوق + إغلاق الوردية.
    /// </summary>
    public partial class CurrentShiftPanel : UserControl
    {
        public CurrentShiftPanel()
        {
            InitializeComponent();
        }
    }
}
