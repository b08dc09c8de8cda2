/*
 * Contract for deleting a document and listing deleted ones. PreviewAsync and DeleteAsync return
 * the same result type, and DeleteAsync takes an expectedSignature. A caller can therefore preview
 * first and then pass a signature back with the delete.
 */
using pos_app.Shared.Services.Drawer;

namespace pos_app.Shared.Services.DocumentDelete
{
    public interface IDocumentDeleteService
    {
        Task<DocumentDeleteResult> PreviewAsync(DeleteTarget target);
        /// <summary>
        /// drawer defaults to null, so callers with no drawer decision can leave it out.
        /// </summary>
        Task<DocumentDeleteResult> DeleteAsync(DeleteTarget target, string expectedSignature, DrawerChoice? drawer = null);

        /// <summary>The deleted invoices credited to one party, from the archive table in this same file.</summary>
        Task<List<DeletedDocumentInfo>> GetDeletedForPartyAsync(string partyType, int partyId);

        /// <summary>The deleted invoices in an interval, for the card list's deleted records; null means that end is open.</summary>
        Task<List<DeletedDocumentInfo>> GetDeletedInRangeAsync(DateTime? fromDate, DateTime? toDate);

        /// <summary>Archived receipts by their own key.</summary>
        Task<List<DeletedDocumentInfo>> GetDeletedByIdsAsync(IReadOnlyCollection<int> archiveIds);
    }
}
