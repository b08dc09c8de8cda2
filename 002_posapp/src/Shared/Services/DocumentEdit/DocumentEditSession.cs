/*
 * Wraps one editable document so a screen can preview an edit, confirm it, then save it, with
 * every call forwarded to the static DocumentEditGateway. PreviewAsync must run first, because its
 * token (the plan's changes signature) is what SaveAsync hands back. SaveAsync sends that token
 * together with the document's state signature, so a save is tied to both the previewed changes
 * and the state that was loaded.
 */
using System.Linq;
using System.Threading.Tasks;
using pos_app.Shared.Services.Drawer;

namespace pos_app.Shared.Services.DocumentEdit;

public sealed class DocumentEditSession : IDocumentEditSession
{
    public DocumentEditSession(EditableDocument document)
    {
        Document = document;
    }

    public EditableDocument Document { get; }

    public async Task<EditPreview> PreviewAsync(DocumentEditRequest request)
    {
        var r = await DocumentEditGateway.PreviewAsync(Document.Target, request);
        // A failed preview or a missing plan returns only the gateway's message and no token, so
        // nothing can be saved from it.
        if (!r.Success || r.Plan == null)
            return new EditPreview(false, r.Message);

        // الأثر على الصندوق — يُعاد صياغته هنا لا في الشاشة، فلا يتحوّل عرض
        // الشاشة إلى ما يخالف ما سيُحفظ.
        var rawDocType = Drawer.DrawerRules.DocTypeOf(r.Plan.Before.Kind,
            r.Plan.Before.Ledger.FirstOrDefault()?.Type);

        // The drawer document type comes from the plan's before-state kind and its first ledger
        // entry's type; that type is null when the ledger is empty.
        return new EditPreview(true, string.Empty,
            "تأكيد " + DocumentEditPlanner.ConfirmTitle(r.Plan),
            DocumentEditPlanner.DescribeForConfirm(r.Plan, 14),
            r.Plan.ChangesSignature,
            r.Plan.Drawer,
            rawDocType);
    }

    public async Task<(bool Success, string Message)> SaveAsync(DocumentEditRequest request, string token)
    {
        var r = await DocumentEditGateway.UpdateAsync(Document.Target, request,
            Document.StateSignature, token);
        return (r.Success, r.Message);
    }

    public Task<System.Collections.Generic.List<DocumentVersionInfo>> VersionsAsync() =>
        DocumentEditGateway.VersionsAsync(Document.Target);

    public Task<System.Collections.Generic.List<EditProductState>> SearchProductsAsync(string text) =>
        DocumentEditGateway.SearchProductsAsync(text);
}
