/*
 * Opens a saved document fresh from the gateway and either edits it in a modal dialog or removes a
 * single line, in both cases only for a user allowed to edit. Editing builds a session chosen by
 * document kind, wraps it in a view model and dialog, and reports whether the view model saved.
 * Removing a line rebuilds the remaining lines as an edit request, previews it, confirms any
 * drawer effect, then updates with both the opened state signature and the preview's change
 * signature; a last line goes to DocumentDeleteFlow instead.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using pos_app.Shared.Dialogs;
using pos_app.Shared.Dialogs.DocumentEdit;
using pos_app.Shared.Services.Drawer;
using pos_app.Shared.Services.DocumentDelete;
using pos_app.Shared.Services.DocumentEdit;
using pos_app.Shared.Services.PurchaseEdit;

namespace pos_app.Shared.Helpers;

/// <summary>
/// تعديل مستندٍ محفوظ من شاشةٍ عاديّة — المسار الوحيد: فتح ← نافذةٌ تحوي الشاشة نفسها
/// بوضع التعديل ← حفظ. التعديل صلاحيةُ مدير النظام وحده.
///
/// وحذف صنفٍ واحد: معاينةٌ ← تأكيد الصندوق ← حفظ؛ وحذف آخر صنفٍ يحذف المستند كلّه
/// عبر DocumentDeleteFlow القائم.
/// </summary>
public static class DocumentEditFlow
{
    internal const string LastLineNote =
        "هذا آخر صنفٍ في المستند: حذفه يحذف المستند كلّه.";

    internal const string OneLineNote =
        "يُحذف هذا الصنف وحده من المستند، وتبقى بقية أصنافه.";

    /// <summary>خطّافُ الاختبار الآليّ فقط: عند ضبطه يُستدعى بدل عرض النافذة،
    /// والإنتاج لا يمسّه أبداً.</summary>
    internal static Action<DocumentEditDialog, DocumentEditDialogViewModel>? ShowForTest { get; set; }

    public static async Task<bool> RunAsync(DeleteTarget target)
    {
        if (!DocumentEditPlanner.CurrentUserMayEdit)
        {
            DialogHelper.ShowWarning("تعديل المستندات المحفوظة صلاحيةُ مدير النظام وحده.", "تحذير");
            return false;
        }

        var opened = await DocumentEditGateway.OpenAsync(target);
        if (!opened.Ok || opened.Doc is null)
        {
            DialogHelper.ShowWarning(opened.Message, "لا يُعدَّل");
            // Returns true only when the gateway's message is exactly the not-found text; every
            // other failure returns false, so editing that text changes this result.
            return opened.Message == "هذا المستند غير موجود — ربما حُذف من جهازٍ آخر.\nحدّث الشاشة.";
        }

        var document = opened.Doc;
        // الشراء له جلسةٌ مخصّصة؛ البيع والمرتجع وغيرهما على جلسة المستندات.
        IDocumentEditSession session = document.IsPurchase
            ? new PurchaseEditSession(document)
            : new DocumentEditSession(document);
        var vm = new DocumentEditDialogViewModel(session);
        var dlg = new DocumentEditDialog(vm);
        // With the test hook set, the hook receives the dialog and view model and ShowDialog is
        // never called.
        if (ShowForTest is not null)
            ShowForTest(dlg, vm);
        else
        {
            // Owner may be null when there is no current application or main window.
            dlg.Owner = System.Windows.Application.Current?.MainWindow;
            dlg.ShowDialog();
        }
        // Saved is read after the modal dialog closes, so it reflects whatever happened inside it.
        return vm.Saved;
    }

    /// <summary>
    /// حذف صنفٍ واحد من شاشة المستند: إن تغيّر المستند على جهازٍ آخر يُطلب إعادة الفتح،
    /// وآخر صنفٍ يحذف المستند كلّه، وغيره معاينةٌ ثم تأكيدٌ ثم حفظ.
    /// </summary>
    public static async Task<DeleteFlowOutcome> RemoveLineAsync(DeleteTarget target, int lineId)
    {
        if (!DocumentEditPlanner.CurrentUserMayEdit)
        {
            DialogHelper.ShowWarning("حذف المستندات المحفوظة صلاحيةُ مدير النظام وحده.", "تحذير");
            return DeleteFlowOutcome.NotDeleted;
        }

        // The document is reopened here rather than taken from the caller's screen, so the line
        // check below runs against the current saved version.
        var opened = await DocumentEditGateway.OpenAsync(target);
        if (!opened.Ok || opened.Doc is null)
        {
            DialogHelper.ShowWarning(opened.Message, "لا يُحذف");
            return opened.Message == "هذا المستند غير موجود — ربما حُذف من جهازٍ آخر.\nحدّث الشاشة."
                ? DeleteFlowOutcome.Stale : DeleteFlowOutcome.NotDeleted;
        }

        var document = opened.Doc;

        // A line id absent from the fresh copy means the screen is out of date; Stale is returned
        // before any preview.
        if (document.Snapshot.Lines.All(l => l.Id != lineId))
        {
            DialogHelper.ShowWarning(
                "عُدّل هذا المستند أو حُذف من جهازٍ آخر بعد فتحه هنا.\n"
                + "أغلق النافذة وأعد فتحها لترى آخر نسخة، ثم أعد تعديلك.", "لا يُحذف");
            return DeleteFlowOutcome.Stale;
        }

        // Removing the only line would leave an empty document, so the whole-document delete flow
        // runs instead, with its own permission check, preview and confirmation, and LastLineNote
        // above its message.
        if (document.Snapshot.Lines.Count == 1)
            return await DocumentDeleteFlow.RunAsync(document.Target, LastLineNote);

        // Every other line keeps its saved quantity and price, so the only change the request
        // carries is the missing line.
        var request = new DocumentEditRequest
        {
            Lines = document.Snapshot.Lines.Where(l => l.Id != lineId)
                .Select(l => new EditLine { LineId = l.Id, Quantity = l.Quantity, Price = l.Price }).ToList(),
        };
        var preview = await DocumentEditGateway.PreviewAsync(document.Target, request);
        if (!preview.Success || preview.Plan is null)
        {
            DialogHelper.ShowWarning(preview.Message, "لا يُحذف الصنف");
            return DeleteFlowOutcome.NotDeleted;
        }

        var (confirmed, drawer) = await DrawerChoiceFlow.ConfirmAsync(
            OneLineNote + "\n\n" + DocumentEditPlanner.DescribeForConfirm(preview.Plan, 14),
            "حذف صنفٍ من " + preview.Plan.Title,
            "حذف الصنف", preview.Plan.Drawer,
            DrawerRules.DocTypeOf(preview.Plan.Before.Kind,
                preview.Plan.Before.Ledger.Count > 0 ? preview.Plan.Before.Ledger[0].Type : null));
        if (!confirmed) return DeleteFlowOutcome.NotDeleted;

        // The drawer choice is set only after confirmation, so the previewed request and the saved
        // one differ only in this field.
        request.Drawer = drawer;
        // StateSignature comes from the open and ChangesSignature from the preview, tying the
        // update to both the version read and the plan the user confirmed.
        var result = await DocumentEditGateway.UpdateAsync(
            document.Target, request, document.StateSignature, preview.Plan.ChangesSignature);
        if (!result.Success)
        {
            DialogHelper.ShowWarning(result.Message, "لم يُحذف الصنف");
            return DeleteFlowOutcome.NotDeleted;
        }
        DialogHelper.ShowSuccess(
            "حُذف الصنف من " + preview.Plan.Title + " " + preview.Plan.Before.Number, "نجح");
        return DeleteFlowOutcome.Deleted;
    }
}
