/*
 * Hosts the audit list and the new-session form, which is shown in a dimmed overlay above it.
 * Clicking the bare overlay runs the view model's clear-form command. FocusAuditName waits for
 * pending layout to finish before focusing the name box.
 */
using System.Windows.Controls;

namespace pos_app.Screens.Inventory.Dialogs.Components;

/// <summary>
/// صفحة «جلسات الجرد» (قائمة + نموذج جلسة جديدة). حقول النموذج والأوامر في
/// <see cref="InventoryAuditDialogViewModel"/>.
/// </summary>
public partial class AuditListPage : UserControl
{
    public AuditListPage()
    {
        InitializeComponent();
    }

    /// <summary>النقر خارج البطاقة يُغلق النموذج ويُفرغ الحقول (إلغاء الإضافة).</summary>
    private void FormOverlay_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicks inside the form card have one of its children as OriginalSource.
        if (!ReferenceEquals(e.OriginalSource, FormOverlay)) return;   // نقرة داخل البطاقة

        if (DataContext is InventoryAuditDialogViewModel vm && vm.ClearFormCommand.CanExecute(null))
        {
            vm.ClearFormCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>حقل اسم الجلسة في النموذج.</summary>
    public TextBox AuditNameBox => FormCard.AuditNameTextBox;

    /// <summary>ينقل التركيز لاسم الجلسة فور فتح النموذج — بعد تمام الرسم.</summary>
    public void FocusAuditName()
    {
        // Input priority lets the just-shown form lay out first.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            AuditNameBox.Focus();
            AuditNameBox.SelectAll();
        });
    }
}
