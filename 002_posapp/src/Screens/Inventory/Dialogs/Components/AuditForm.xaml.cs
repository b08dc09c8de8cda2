/*
 * Code-behind that only loads the new-session form markup; AuditListPage reaches its name box
 * through the generated AuditNameTextBox field.
 */
using System.Windows.Controls;

namespace pos_app.Screens.Inventory.Dialogs.Components;

/// <summary>
/// نموذج «جلسة جرد جديدة» داخل <see cref="AuditListPage"/>: حقل الاسم + زر البدء.
/// لا منطق هنا: الحقول وأوامرها في <see cref="InventoryAuditDialogViewModel"/>.
/// </summary>
public partial class AuditForm : UserControl
{
    public AuditForm()
    {
        InitializeComponent();
    }
}
