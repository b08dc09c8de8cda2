/*
 * Contracts for reading the document change log. Each card row exposes a change number, a deleted
 * or edited mark, and an archive id. The log returns marks for kinds over a window, full change
 * records by edit id and archive id, per-building heads, and per-area change lists.
 */
namespace pos_app.Shared.Services.DocumentChanges
{
    /// <summary>Implemented by each card's rows. IsEdited/EditedTip carry the edit mark; DeletedArchiveId is the key a locally archived delete resolves through.</summary>
    public interface IChangeMarkedRow
    {
        string ChangeNumber { get; }
        bool IsDeleted { get; }
        int DeletedArchiveId { get; }
        bool IsEdited { get; set; }
        string EditedTip { get; set; }
    }

    /// <summary>Read access to the change log this context stores. Read only: nothing here inserts a row.</summary>
    public interface IDocumentChangeLog
    {
        /// <summary>
        /// from and to are nullable, so either end of the window can be left open. deletedAfterId
        /// defaults to long.MaxValue and deletedAfterAt to null.
        /// </summary>
        Task<ChangeMarks> GetMarksAsync(
            IReadOnlyCollection<string> kinds,
            DateTime? from,
            DateTime? to,
            long deletedAfterId = long.MaxValue,
            DateTime? deletedAfterAt = null);

        /// <summary>
        /// editIds are long, while archiveIds are int to match DeletedArchiveId on
        /// IChangeMarkedRow. first is an optional set of ChangeKey values.
        /// </summary>
        Task<List<DocumentChange>> GetChangesAsync(
            IReadOnlyCollection<long> editIds,
            IReadOnlyCollection<int> archiveIds,
            IReadOnlyCollection<ChangeKey>? first = null);

        /// <summary>The identity of the database this context reads (empty until one has been stamped).</summary>
        string DatabaseIdentity { get; }

        /// <summary>Per building, the editing head and the arrival head.</summary>
        Task<Dictionary<char, (long EditHead, DateTime ArrivalHead)>> GetHeadsAsync();

        /// <summary>
        /// The range is half-open at toExclusive, and the UnreadProbe argument may be left out.
        /// </summary>
        Task<List<DocumentChange>> GetServiceChangesAsync(DateTime from, DateTime toExclusive, UnreadProbe? unread = null);

        /// <summary>
        /// after is an optional (long, DateTime) pair, the same shape as one building's entry from
        /// GetHeadsAsync.
        /// </summary>
        Task<List<DocumentChange>> GetExpenseChangesAsync(DateTime? since, (long, DateTime)? after = null);

        /// <summary>
        /// Returns DeletedDocumentInfo, the same record type the delete service lists for a party.
        /// </summary>
        Task<List<pos_app.Shared.Services.DocumentDelete.DeletedDocumentInfo>> GetMovedOutAsync(string partyType, int partyId);
    }
}
