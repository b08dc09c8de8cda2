/*
 * Code-behind that only loads the session header markup: back, title, status, rename and progress
 * bar.
 */
using System.Windows.Controls;

namespace pos_app.Screens.Inventory.Dialogs.Components;

/// <summary>
/// رأس صفحة تفاصيل الجلسة — زر الرجوع + العنوان + حالة الجلسة + زر إعادة التسمية + تقدّم الجرد.
/// </summary>
public partial class AuditPageHeader : UserControl
{
    public AuditPageHeader()
    {
        InitializeComponent();
    }
}
