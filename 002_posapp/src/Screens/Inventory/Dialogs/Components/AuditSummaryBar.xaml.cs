/*
 * Code-behind for the summary bar with the print button and total-quantity text; it only loads the
 * XAML layout.
 */
using System.Windows.Controls;
using pos_app.Screens.Inventory.Dialogs.ViewModels;
using pos_app.Shared;

namespace pos_app.Screens.Inventory.Dialogs.Components;

/// <summary>
/// شريط ملخّص الجرد في أسفل AuditDialog.
/// - يحتوي زر طبع النتيجة + عرض إجمالي الكمية بصيغة "15.000 قطعة".
/// </summary>
public partial class AuditSummaryBar : UserControl {
    public AuditSummaryBar() {
        InitializeComponent();
    }
}
