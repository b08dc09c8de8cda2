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
}
