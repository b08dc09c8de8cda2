/*
 * Code-behind only loads the XAML strip: the payment text and its two buttons.
 */
using System.Windows.Controls;

namespace pos_app.Shared.Dialogs.DocumentEdit
{
    /// <summary>
    /// شريط الدفع داخل تعديل العملية: نصّ الدفع الحالي وزرّا إلغائه وتغييره.
    /// </summary>
    public partial class EditPaymentStrip : UserControl
    {
        public EditPaymentStrip() => InitializeComponent();
    }
}
