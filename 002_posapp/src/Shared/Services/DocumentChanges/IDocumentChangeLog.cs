/*
 * Declares the service contract used by the Office Changes window and ChangeMarks, the light
 * result of GetMarksAsync: edit marks plus two delete lists, with the requested window echoed
 * back. Callers choose ids from these marks and pass them to GetChangesAsync for full cards, and
 * they feed GetHeadsAsync values back in as later marks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using pos_app.Shared.Services.DocumentDelete;
using pos_app.Shared.Services.Drawer;

namespace pos_app.Shared.Services.DocumentChanges;

/// <summary>
/// A plain holder whose lists start empty rather than null, so readers can iterate them without
/// checks.
/// </summary>
public sealed class ChangeMarks
{
    /// <summary>
    /// Impact-edit marks of the requested kinds, newest first; the row cap is applied before the
    /// kind filter.
    /// </summary>
    public List<EditMark> Edits { get; set; } = new();
    /// <summary>Deletes inside the window — the calendar markers.</summary>
    public List<DeleteMark> DeletedInPeriod { get; set; } = new();
    /// <summary>Deletes newer than the band's last mark, capped.</summary>
    public List<DeleteMark> DeletedRecent { get; set; } = new();
    /// <summary>
    /// The window exactly as requested; null means that side has no bound.
    /// </summary>
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }

    /// <summary>Marks with empty lists and no window — what a failed read falls back to.</summary>
    public static ChangeMarks Empty => new();
}

/// <summary>One impact-edit row of the audit log: its id, document kind, entity id, document
/// number, time and user.</summary>
public sealed record EditMark(long AuditId, string Kind, int EntityId, string Number, DateTime At, string? User)
{
    public ChangeKey Key => new(ChangeKey.Edit, AuditId, At);
}

/// <summary>One archived deletion: archive id, document kind and number, deletion time, who
/// deleted it, and the document's own date.</summary>
public sealed record DeleteMark(int ArchiveId, string Kind, string Number, DateTime At, string? User, DateTime DocumentDate)
{
    public ChangeKey Key => new(ChangeKey.Delete, ArchiveId, At);
}

/// <summary>A change strip's counts for the rows on the page (edited, deleted, moved) and for
/// older changes outside it, with the ids and keys that open their cards.</summary>
public sealed class ChangeStripData
{
    public int EditedCount { get; init; }
    public int DeletedCount { get; init; }
    public int EditedRows { get; init; }
    public int DeletedRows { get; init; }
    public int MovedCount { get; init; }
    public int MovedRows { get; init; }
    public int OlderCount { get; init; }
    public List<long> EditIds { get; init; } = new();
    public List<int> ArchiveIds { get; init; } = new();
    public List<ChangeKey> Keys { get; init; } = new();
    public List<ChangeKey> UnreadKeys { get; init; } = new();
}

/// <summary>The caller's read marks per stream and its unread test, for reading the unread tail
/// past those marks.</summary>
public sealed record UnreadProbe((long Id, DateTime At) Edits, (long Id, DateTime At) Deletes, Func<ChangeKey, bool> Unread)
{
    public bool IsUnread(ChangeKey key) => Unread(key);
}

/// <summary>"Changes made" data behind the Office Changes window.</summary>
public interface IDocumentChangeLog
{
    /// <summary>
    /// A deletedAfterId of long.MaxValue means no delete mark, so DeletedRecent comes back empty;
    /// null or empty kinds yield empty lists.
    /// </summary>
    Task<ChangeMarks> GetMarksAsync(IReadOnlyCollection<string> kinds, DateTime? from, DateTime? to,
        long deletedAfterId = long.MaxValue, DateTime? deletedAfterAt = null);

    /// <summary>Cards for specific saves: edit rows by AuditLog.Id, deletions by DeletedDocuments.Id.</summary>
    Task<List<DocumentChange>> GetChangesAsync(
        IReadOnlyCollection<long> editIds,
        IReadOnlyCollection<int> archiveIds,
        IReadOnlyCollection<ChangeKey>? first = null);

    /// <summary>Officer expense edits and deletions in the window (newest first, capped).
    /// <paramref name="after"/> extends the live tail strictly past the load floor.</summary>
    Task<List<DocumentChange>> GetExpenseChangesAsync(DateTime? since, (long Id, DateTime At)? after = null);

    /// <summary>Session edit rows (newest first); <paramref name="auditIds"/> limits to one batch.</summary>
    Task<List<SessionEditRow>> GetSessionEditsAsync(int? sessionId = null, IReadOnlyCollection<long>? auditIds = null);

    /// <summary>Banking changes inside the window (period reports + the live badge scan),
    /// newest first: impact edits, deletions of banking-owned kinds, and edited expenses.</summary>
    Task<List<DocumentChange>> GetServiceChangesAsync(DateTime from, DateTime toExclusive, UnreadProbe? unread = null);

    /// <summary>Documents moved off one party to another that the party does not own again.</summary>
    Task<List<DeletedDocumentInfo>> GetMovedOutAsync(string partyType, int partyId);

    /// <summary>Notification tail boundaries: edit-band row, delete tail, drawer tail.</summary>
    Task<Dictionary<char, (long Id, DateTime At)>> GetHeadsAsync();

    /// <summary>Database identity for Changes-session binding: server and database name,
    /// a fixed server alias for an enabled failover set, the full file path for file databases.</summary>
    string DatabaseIdentity { get; }
}
