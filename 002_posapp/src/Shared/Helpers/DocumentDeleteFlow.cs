/*
 * Runs the delete of a saved document as permission check, server preview, confirmation with an
 * optional drawer choice, then the delete itself, ending with one warning or success dialog at
 * whichever step stops the flow. The preview's plan feeds both the confirmation text and the
 * delete call, so both refer to the same previewed state.
 */
using System;
using System.Threading.Tasks;
using pos_app.Shared.Dialogs;
using pos_app.Shared.Services.Drawer;
using pos_app.Shared.Services.DocumentDelete;

namespace pos_app.Shared.Helpers;

/// <summary>
/// معاينة ← تأكيد ← حذف مستندٍ محفوظ من شاشةٍ عاديّة — المسار الوحيد.
///
/// ولا يُعرض الحذف لغير مدير النظام: يُمنَع قبل المعاينة برسالةٍ واحدة.
/// </summary>
public static class DocumentDeleteFlow
{
    /// <summary>Deleted = حُذف المستند. Stale = تعذّرت المعاينة ولا خطّة للحذف — تحديثٌ لا أكثر.
    /// NotDeleted = لم يُحذف (تراجع، أو رُفض الحذف).</summary>
    public static async Task<DeleteFlowOutcome> RunAsync(DeleteTarget target, string? note = null)
    {
        // Checked before any gateway call, so a user without the right sees only this warning and
        // no preview.
        if (!DocumentDeleteRules.CurrentUserMayDelete)
        {
            DialogHelper.ShowWarning("حذف المستندات المحفوظة صلاحيةُ مدير النظام وحده.", "تحذير");
            return DeleteFlowOutcome.NotDeleted;
        }

        var preview = await DocumentDeleteGateway.PreviewAsync(target);
        if (!preview.Success || preview.Plan is null)
        {
            DialogHelper.ShowWarning(preview.Message, "لا يُحذف");
            // A failed preview that still carries a plan is a refusal (NotDeleted); one with no
            // plan leaves nothing to act on and is reported as Stale.
            return preview.Plan is null ? DeleteFlowOutcome.Stale : DeleteFlowOutcome.NotDeleted;
        }

        var msg = DocumentDeleteRules.ConfirmMessage(preview.Plan);
        // A caller's note, such as the last-line notice from DocumentEditFlow, sits above the
        // standard confirmation text after a blank line.
        if (!string.IsNullOrEmpty(note)) msg = note + "\n\n" + msg;

        // نوع الحركة يُحسب من المستند لا من العنوان النصّي — الذي قد يتغيّر.
        var (confirmed, drawer) = await DrawerChoiceFlow.ConfirmAsync(
            msg,
            DocumentDeleteRules.ConfirmTitle(preview.Plan),
            "حذف نهائي",
            preview.Plan.Drawer,
            DrawerRules.DocTypeOf(preview.Plan.Snapshot.Kind,
                preview.Plan.Snapshot.Ledger.Count > 0 ? preview.Plan.Snapshot.Ledger[0].Type : null));
        if (!confirmed) return DeleteFlowOutcome.NotDeleted;

        // The preview's signature goes with the delete, and drawer is null when the confirmation
        // asked no drawer question.
        var result = await DocumentDeleteGateway.DeleteAsync(target, preview.Plan.Signature, drawer);
        if (!result.Success)
        {
            DialogHelper.ShowWarning(result.Message, "لم يُحذف");
            return DeleteFlowOutcome.NotDeleted;
        }
        DialogHelper.ShowSuccess(result.Message, "نجح");
        return DeleteFlowOutcome.Deleted;
    }
}
