/*
 * Two contracts for editing a saved document: a service keyed by DeleteTarget, and a session bound
 * to one loaded document. The service order is OpenAsync to load, then PreviewAsync to validate
 * without writing and hand back the saved state's stamp. UpdateAsync then takes back the preview's
 * saved state and last matching change. Versions and product search serve the Changes window and
 * the form's product picker.
 */
using pos_app.Shared.Services.DocumentDelete;

namespace pos_app.Shared.Services.DocumentEdit
{
    /// <summary>
    /// The editing screen's view of the document.
    /// </summary>
    public interface IDocumentEditService
    {
        /// <summary>Loads the document the window was called on, with its stored state. Fails rather than half-reads when the child is gone.</summary>
        Task<(bool Success, string Message, EditableDocument? Document)> OpenAsync(DeleteTarget target);

        /// <summary>
        /// Validates the requested rows without writing, and hands back the saved state's stamp.
        /// </summary>
        Task<DocumentEditResult> PreviewAsync(DeleteTarget target, DocumentEditRequest request);

        /// <summary>Applies the edit, after the preview has been shown. expectedState is the preview's full saved state and expectedChanges its last matching change.</summary>
        Task<DocumentEditResult> UpdateAsync(DeleteTarget target, DocumentEditRequest request, string expectedState, string? expectedChanges);

        /// <summary>Every saved change this document has — what the Changes window shows.</summary>
        Task<List<DocumentVersionInfo>> GetVersionsAsync(DeleteTarget target);

        /// <summary>The product search the edit form uses, so keyed and mouse selections match.</summary>
        Task<List<EditProductState>> SearchProductsAsync(string text, int take = 12);
    }

    /// <summary>An open edit session: the same load and preview, save
    /// and version history.</summary>
    public interface IDocumentEditSession
    {
        /// <summary>
        /// The document the session was opened on, which is why the session methods take no
        /// DeleteTarget.
        /// </summary>
        EditableDocument Document { get; }

        /// <summary>
        /// Returns an EditPreview, where the service's PreviewAsync returns a DocumentEditResult.
        /// </summary>
        Task<EditPreview> PreviewAsync(DocumentEditRequest request);

        /// <summary>
        /// Takes one string token, where the service's UpdateAsync takes expectedState and
        /// expectedChanges. The result is a Success flag with a Message.
        /// </summary>
        Task<(bool Success, string Message)> SaveAsync(DocumentEditRequest request, string token);

        Task<List<DocumentVersionInfo>> VersionsAsync();

        /// <summary>
        /// Takes no take argument, unlike the service's SearchProductsAsync, which defaults take to
        /// 12.
        /// </summary>
        Task<List<EditProductState>> SearchProductsAsync(string text);
    }
}
