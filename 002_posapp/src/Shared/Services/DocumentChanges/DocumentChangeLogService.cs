/*
 * Builds newest-first change cards from two sources. Impact-edit and expense rows come from the
 * AuditLog table, read through raw parameterised commands on the context's own connection.
 * Archived deletions come from DeletedDocuments through EF Core and are turned into cards by
 * DocumentDeleteService. GetMarksAsync returns light marks, and GetChangesAsync later loads full
 * cards for ids chosen from them. GetServiceChangesAsync gathers only banking-touching cards for a
 * date window and, given an UnreadProbe, adds unread ones past the caller's marks. GetHeadsAsync
 * supplies the latest id and time per stream, which callers hand back as those marks; every read
 * is capped by the constants below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using pos_app.Configuration;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Services.DocumentDelete;
using pos_app.Shared.Services.DocumentEdit;
using pos_app.Shared.Services.Drawer;

namespace pos_app.Shared.Services.DocumentChanges;

/// <summary>
/// Holds no state apart from the context; every method reads afresh and nothing is cached between
/// calls.
/// </summary>
public sealed class DocumentChangeLogService : IDocumentChangeLog
{
    /// <summary>
    /// Shared by the LINQ queries and the raw commands; the raw readers reuse its connection and
    /// join its current transaction, so they run inside that transaction.
    /// </summary>
    private readonly AppDbContext _context;
    /// <summary>
    /// Cap on banking cards per source in GetServiceChangesAsync, on expense cards per read, and on
    /// unread ids taken per stream.
    /// </summary>
    internal const int MaxServiceRows = 500;
    /// <summary>
    /// Default row cap for ReadEditRowsAsync, counted only over rows that survive its kind and
    /// entity-name checks.
    /// </summary>
    internal const int MaxEditMarks = 5_000;
    /// <summary>
    /// Upper bound on cards from GetChangesAsync, applied per stream in FirstThenNewest and again
    /// to the merged list in CapNewestFirst.
    /// </summary>
    internal const int MaxCards = 300;
    /// <summary>
    /// Most DocumentMoved audit rows read per party in GetMovedOutAsync, counted before
    /// de-duplication and the ownership check.
    /// </summary>
    internal const int MaxMovedRows = 200;
    /// <summary>
    /// Most session edit rows returned, counted after SessionEditRules.IsChange filtering.
    /// </summary>
    internal const int MaxSessionEdits = 2_000;

    /// <summary>
    /// Document kinds whose deletions count as banking changes; also the kind filter for the unread
    /// delete tail, matched ordinally.
    /// </summary>
    private static readonly string[] BankingKinds =
    [
        "Sale", "SaleReturn",
        "Purchase", "PurchaseReturn",
        "CustomerEntry", "SupplierEntry"
    ];

    /// <summary>
    /// AuditLog actions read as expense cards; ExpenseDelete becomes a delete card and the other
    /// two become edit cards.
    /// </summary>
    private static readonly string[] ExpenseActions =
        ["ExpenseEdit", "ExpenseUpdate", "ExpenseDelete"];

    // SQL Server DateTime is far rougher than DateTime.MinValue ticks; stay inside its range.
    private static readonly DateTime MinSqlDate = new(1900, 1, 1);
    private static readonly DateTime MaxSqlDate = new(9000, 1, 1);

    // Cap on the recent-deletes tail read past a high-water mark.
    internal const int MaxRecentDeletes = 2_000;

    public DocumentChangeLogService(AppDbContext context)
    {
        _context = context;
    }

    /// <summary>Banking changes inside the window (period reports + live scan), newest first.</summary>
    public async Task<List<DocumentChange>> GetServiceChangesAsync(DateTime from, DateTime toExclusive, UnreadProbe? unread = null)
    {
        // Near year 1900 the one-day lead would fall below the SQL Server DateTime range.
        DateTime? deletedFrom = from.Year > 1901 ? from.Date.AddDays(-1) : null;
        // Half-open window: a change dated exactly at toExclusive is left out.
        bool WantedDate(DateTime date) => date >= from && date < toExclusive;
        // Edit rows created from the lead day on, with details, newest first and at most 500, so
        // in a busy log the oldest edits of a long window are dropped before the date filter runs.
        // Example: a window starting mid-morning gives a since of midnight on the day before.
        var rows = await ReadEditRowsAsync(null, true, deletedFrom, MaxServiceRows);
        var changes = await EditsTouchingBankingAsync(rows, WantedDate);
        // Deletions are picked by the deleted document's own date rather than the deletion time,
        // taking the 500 highest archive ids of banking kinds.
        var deletedIds = await _context.DeletedDocuments.AsNoTracking()
            .Where(d => BankingKinds.Contains(d.DocumentType) && d.DocumentDate >= from && d.DocumentDate < toExclusive)
            .OrderByDescending(d => d.Id)
            .Take(MaxServiceRows)
            .Select(d => d.Id)
            .ToListAsync();
        // The kind filter already ran in SQL; TouchesBanking then decides on the rebuilt card
        // whether it really affects banking.
        changes.AddRange(await DeletedTouchingBankingAsync(deletedIds));
        // Expense edits and deletions count when they touch banking inside the window.
        changes.AddRange((await GetExpenseChangesAsync(deletedFrom))
            .Where(ChangeLogRules.TouchesBanking)
            .Where(c => WantedDate(c.DocumentDate ?? c.At)
                     || c.NewDocumentDate is { } moved && WantedDate(moved)));
        // The probe adds unread banking cards past the caller's marks even when they are dated
        // outside the window; cards already gathered are skipped by key.
        if (unread != null)
        {
            changes.AddRange(await UnreadTouchingBankingAsync(unread, changes));
        }
        // Merges all sources by change time, since each source was filtered but not ordered
        // against the others.
        return changes.OrderByDescending(c => c.At).ToList();
    }

    /// <summary>
    /// A null wanted keeps every banking card. Otherwise a card is kept when its document date, or
    /// the date it was moved to, lies in the window. Dateless cards other than purchases are
    /// dropped when a window is given.
    /// </summary>
    private async Task<List<DocumentChange>> EditsTouchingBankingAsync(
        List<(EditMark Mark, string? Details)> rows, Func<DateTime, bool>? wanted)
    {
        var changes = new List<DocumentChange>();
        var purchaseRows = new List<(DocumentChange Card, int Id)>();
        foreach (var (mark, details) in rows)
        {
            var credited = DocumentChangeRules.FromEdit(mark, details);
            if (!ChangeLogRules.TouchesBanking(credited))
            {
                continue;
            }
            if (wanted == null)
            {
                changes.Add(credited);
                continue;
            }
            // A purchase never stores its date in the details, so wanted-window purchases
            // must be re-read from the row itself (one batch).
            if (credited.DocumentDate is { } date)
            {
                // Example: a document dated before the window but moved to a date inside it is
                // kept through NewDocumentDate.
                if (wanted(date) || (credited.NewDocumentDate is { } moved && wanted(moved)))
                {
                    changes.Add(credited);
                }
            }
            else if (mark.Kind == "Purchase")
            {
                // Deferred so that the purchase dates of all such cards are looked up in one query
                // below.
                purchaseRows.Add((credited, mark.EntityId));
            }
        }
        if (purchaseRows.Count > 0)
        {
                // A purchase that no longer exists has no date here, so its card is dropped;
                // wanted is non-null because only the windowed path fills purchaseRows.
                var ids = purchaseRows.Select(u => u.Id).Distinct().ToList();
                var dates = await _context.Purchases.AsNoTracking()
                    .Where(p => ids.Contains(p.Id))
                    .Select(p => new { p.Id, p.PurchaseDate })
                    .ToDictionaryAsync(p => p.Id, p => p.PurchaseDate);
                changes.AddRange(purchaseRows
                    .Where(u => dates.TryGetValue(u.Id, out var date) && wanted!(date))
                    .Select(u => u.Card));
        }
        return changes;
    }

    /// <summary>
    /// An empty id list returns at once without a query; otherwise archived rows are rebuilt as
    /// cards and only banking ones are kept.
    /// </summary>
    private async Task<List<DocumentChange>> DeletedTouchingBankingAsync(IReadOnlyCollection<int> archiveIds)
    {
        if (archiveIds.Count == 0)
        {
            return [];
        }
        return (await new DocumentDeleteService(_context).GetDeletedByIdsAsync(archiveIds))
            .Select(DocumentChangeRules.FromDeleted)
            .Where(ChangeLogRules.TouchesBanking)
            .ToList();
    }

    /// <summary>Unread banking cards that are not already in <paramref name="already"/>.</summary>
    private async Task<List<DocumentChange>> UnreadTouchingBankingAsync(
        UnreadProbe unread, IReadOnlyCollection<DocumentChange> already)
    {
        var changes = new List<DocumentChange>();
        // Keys of cards already collected, so a card found both in the window and in the unread
        // tail appears once.
        var have = already.Select(c => (c.Key.Stream, c.Key.Id)).ToHashSet();
        // long.MaxValue marks an absent edit mark, in which case no edit or expense tail is read.
        if (unread.Edits.Id != long.MaxValue)
        {
            // The first pass reads the tail without details to keep it light; only the unread ids,
            // up to 500, are re-read with details below.
            var editIds = (await ReadEditRowsAsync(null, false, after: unread.Edits))
                .Select(r => r.Mark)
                .Where(m => !have.Contains(('E', m.AuditId)) && unread.IsUnread(m.Key))
                .Select(m => m.AuditId).Take(MaxServiceRows).ToList();
            if (editIds.Count > 0)
            {
                var rows = await ReadEditRowsAsync(editIds, true);
                // No window here: every unread banking edit is kept whatever its document date.
                changes.AddRange(await EditsTouchingBankingAsync(rows, null));
            }
            // Expense live tail only (periodRows false), strictly past the edit mark by id or
            // time.
            changes.AddRange((await ReadExpenseCardsAsync(null, unread.Edits, false))
                .Where(c => !have.Contains((c.Key.Stream, c.Key.Id)) && unread.IsUnread(c.Key)
                         && ChangeLogRules.TouchesBanking(c)));
        }
        if (unread.Deletes.Id != long.MaxValue)
        {
            var wanted = new HashSet<string>(BankingKinds, StringComparer.Ordinal);
            // Deletes past the delete mark, newest first, up to MaxRecentDeletes, before the
            // unread filter and the 500 cap are applied.
            var recent = await ReadRecentDeletesAsync(wanted, unread.Deletes.Id, unread.Deletes.At);
            var rows = recent.Where(d => !have.Contains(('D', d.ArchiveId))
                                      && unread.IsUnread(new ChangeKey('D', d.ArchiveId, d.At)))
                             .Select(d => d.ArchiveId).Take(MaxServiceRows).ToList();
            changes.AddRange(await DeletedTouchingBankingAsync(rows));
        }
        return changes;
    }

    /// <summary>Deletes of the wanted kinds past the mark, newest first.</summary>
    private async Task<List<DeleteMark>> ReadRecentDeletesAsync(HashSet<string> wanted, long afterId, DateTime? afterAt)
    {
        // long.MaxValue means the caller has no mark, so nothing counts as recent.
        if (afterId == long.MaxValue)
        {
            return [];
        }
        // Archive ids are int, so the long mark is clamped; a mark above int.MaxValue matches no
        // id, and only the time arm can select rows.
        int floorId = (int)Math.Clamp(afterId, 0L, int.MaxValue);
        // Without a time, DateTime.MaxValue makes the time arm match nothing, leaving only the id
        // test.
        DateTime floorAt = afterAt ?? DateTime.MaxValue;
        // A row past either the id or the time qualifies, so a row with a lower id but a later
        // deletion time is still picked up.
        var rows = await _context.DeletedDocuments.AsNoTracking()
            .Where(d => wanted.Contains(d.DocumentType) && (d.Id > floorId || d.DeletedAt > floorAt))
            .OrderByDescending(d => d.Id)
            .Take(MaxRecentDeletes)
            .Select(d => new { d.Id, d.DocumentType, d.DocumentNumber, d.DeletedAt, d.DeletedByName, d.DocumentDate })
            .ToListAsync();
        // DeleteMark is built in memory after the query, so the SQL selects only these six
        // columns.
        return rows.Select(d => new DeleteMark(d.Id, d.DocumentType, d.DocumentNumber, d.DeletedAt, d.DeletedByName, d.DocumentDate)).ToList();
    }

    /// <summary>
    /// Edit marks of the wanted kinds, deletions inside the window (by deletion date) and
    /// deletions newer than the caller's marks.
    /// </summary>
    public async Task<ChangeMarks> GetMarksAsync(IReadOnlyCollection<string> kinds, DateTime? from, DateTime? to,
        long deletedAfterId = long.MaxValue, DateTime? deletedAfterAt = null)
    {
        // Null kinds count as empty; kind names match ordinally, so case must agree.
        var wanted = new HashSet<string>(kinds ?? Array.Empty<string>(), StringComparer.Ordinal);
        // With no kinds, every query is skipped and empty lists come back with the window echoed.
        if (wanted.Count == 0)
        {
            return new ChangeMarks { From = from, To = to };
        }

        // Reads all impact-edit rows up to MaxEditMarks with no date limit; the kind filter runs
        // in memory after the cap, so one kind can lose marks to newer rows of other kinds.
        var edits = (await ReadEditRowsAsync(null, false))
            .Select(r => r.Mark).Where(m => wanted.Contains(m.Kind)).ToList();

        var deleted = new List<DeleteMark>();
        // Period deletions are read only when a bound is given and are matched by deletion time on
        // whole days. Example: a to of 09:00 on some day gives an end of the following midnight,
        // and a from of 10:30 rounds down to its own midnight. No row cap applies here.
        if (from != null || to != null)
        {
            var query = _context.DeletedDocuments.AsNoTracking()
                .Where(d => wanted.Contains(d.DocumentType));
            if (from != null)
            {
                var start = from.Value.Date;
                query = query.Where(d => d.DeletedAt >= start);
            }
            if (to != null)
            {
                var end = to.Value.Date.AddDays(1);
                query = query.Where(d => d.DeletedAt < end);
            }
            var rows = await query.Select(d => new { d.Id, d.DocumentType, d.DocumentNumber, d.DeletedAt, d.DeletedByName, d.DocumentDate }).ToListAsync();
            deleted = rows.Select(d => new DeleteMark(d.Id, d.DocumentType, d.DocumentNumber, d.DeletedAt, d.DeletedByName, d.DocumentDate)).ToList();
        }

        // Deletes newer than the caller's marks.
        var recent = await ReadRecentDeletesAsync(wanted, deletedAfterId, deletedAfterAt);

        // From and To are returned unchanged alongside the lists.
        return new ChangeMarks { Edits = edits, DeletedInPeriod = deleted, DeletedRecent = recent, From = from, To = to };
    }

    /// <summary>
    /// Null id lists count as empty. Each stream is trimmed to MaxCards by FirstThenNewest before
    /// loading, so neither query is unbounded, and the merged list is trimmed again with the first
    /// keys kept.
    /// </summary>
    public async Task<List<DocumentChange>> GetChangesAsync(
        IReadOnlyCollection<long> editIds,
        IReadOnlyCollection<int> archiveIds,
        IReadOnlyCollection<ChangeKey>? first = null)
    {
        var changes = new List<DocumentChange>();
        // The keys in first are loaded ahead of the rest so the card cap never drops them.
        var firstKeys = (first ?? Array.Empty<ChangeKey>()).Select(k => (k.Stream, k.Id)).ToHashSet();
        // Edit ids are matched against first keys of stream 'E'; below, archive ids are widened to
        // long and matched against stream 'D'.
        var editFirst = FirstThenNewest(editIds ?? Array.Empty<long>(), id => firstKeys.Contains(('E', id)));
        if (editFirst.Count > 0)
        {
            // ReadEditRowsAsync still skips rows it cannot map to a kind or that have a blank
            // entity name, so fewer cards than ids can come back.
            var rows = await ReadEditRowsAsync(editFirst, true);
            changes.AddRange(rows.Select(r => DocumentChangeRules.FromEdit(r.Mark, r.Details)));
        }

        var deleteFirst = FirstThenNewest(archiveIds ?? Array.Empty<int>(), id => firstKeys.Contains(('D', (long)id)));
        if (deleteFirst.Count > 0)
        {
            var deleted = await new DocumentDeleteService(_context).GetDeletedByIdsAsync(deleteFirst);
            changes.AddRange(deleted.Select(DocumentChangeRules.FromDeleted));
        }

        return CapNewestFirst(changes, c => firstKeys.Contains((c.Key.Stream, c.Key.Id)));
    }

    /// <summary>
    /// Raw AuditLog rows (Action, EntityType, EntityId, EntityName, UserName, CreatedAt plus
    /// Details when <paramref name="withDetails"/>) for the impact-edit actions, narrowed in SQL,
    /// newest first.
    /// </summary>
    private async Task<List<(EditMark Mark, string? Details)>> ReadEditRowsAsync(IReadOnlyList<long>? ids,
        bool withDetails, DateTime? since = null, int max = MaxEditMarks, (long Id, DateTime At)? after = null)
    {
        var rows = new List<(EditMark Mark, string? Details)>();
        // Opens the context's connection only when it is closed, and closes only what it opened
        // here, so a caller that already holds it open keeps it open.
        var connection = _context.Database.GetDbConnection();
        var openedHere = false;
        try
        {
            if (connection.State != System.Data.ConnectionState.Open)
            {
                await connection.OpenAsync();
                openedHere = true;
            }
            await using var cmd = connection.CreateCommand();
            // Joins the context's current transaction when there is one, so the read runs inside
            // it.
            cmd.Transaction = _context.Database.CurrentTransaction?.GetDbTransaction();
            var where = new List<string>();
            var actionParams = new List<string>();
            // Each action value is its own parameter (@a0, @a1, ...), so no value text is spliced
            // into the SQL.
            for (var i = 0; i < DocumentChangeRules.EditActions.Length; i++)
            {
                actionParams.Add("@a" + i);
                AddParameter(cmd, "@a" + i, DocumentChangeRules.EditActions[i]);
            }
            where.Add("Action IN (" + string.Join(", ", actionParams) + ")");
            // One parameter per id, @i0 upward; callers in this class pass only non-empty lists.
            if (ids != null)
            {
                var idParams = new List<string>();
                for (var i = 0; i < ids.Count; i++)
                {
                    idParams.Add("@i" + i);
                    AddParameter(cmd, "@i" + i, ids[i]);
                }
                where.Add("Id IN (" + string.Join(", ", idParams) + ")");
            }
            if (since.HasValue)
            {
                where.Add("CreatedAt >= @since");
                AddParameter(cmd, "@since", since.Value);
            }
            // long.MaxValue again means no mark. Rows strictly past either the id or the time are
            // read, and the time goes through SqlDate so a MinValue mark can be sent.
            if (after is { } tail && tail.Id != long.MaxValue)
            {
                where.Add("(Id > @afterId OR CreatedAt > @afterAt)");
                AddParameter(cmd, "@afterId", tail.Id);
                AddParameter(cmd, "@afterAt", SqlDate(tail.At));
            }
            // Details is selected only on request; ordering by time, then by id, keeps rows with
            // equal times in a fixed order.
            cmd.CommandText =
                $"SELECT Id, Action, EntityType, EntityId, EntityName, UserName, CreatedAt{(withDetails ? ", Details" : "")} " +
                $"FROM AuditLog WHERE {string.Join(" AND ", where)} ORDER BY CreatedAt DESC, Id DESC";
            await using var reader = await cmd.ExecuteReaderAsync();
            // The cap counts kept rows only, so skipped rows do not use it up.
            while (await reader.ReadAsync() && rows.Count < max)
            {
                // Columns: 0 Id, 1 Action, 2 EntityType, 3 EntityId, 4 EntityName, 5 UserName, 6
                // CreatedAt, 7 Details. Rows that KindOf cannot map, or that have a blank entity
                // name, are skipped.
                var kind = DocumentChangeRules.KindOf(Text(reader, 1), Text(reader, 2));
                var entityName = Text(reader, 4);
                if (kind == null || string.IsNullOrWhiteSpace(entityName))
                {
                    continue;
                }
                // A null Id or EntityId becomes zero; values are converted rather than cast, so
                // the provider's integer width does not matter.
                var mark = new EditMark(reader.IsDBNull(0) ? 0L : Convert.ToInt64(reader.GetValue(0)), kind,
                    reader.IsDBNull(3) ? 0 : Convert.ToInt32(reader.GetValue(3)), entityName, Date(reader, 6), Text(reader, 5));
                rows.Add((mark, withDetails ? Text(reader, 7) : null));
            }
        }
        finally
        {
            // Close failures are swallowed so they cannot replace an exception raised by the read
            // itself.
            if (openedHere)
            {
                try { await connection.CloseAsync(); } catch { }
            }
        }
        return rows;
    }

    private static void AddParameter(System.Data.Common.DbCommand cmd, string name, object value)
    {
        var parameter = cmd.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        cmd.Parameters.Add(parameter);
    }

    /// <summary>
    /// A null column gives null; any other value is returned in its string form.
    /// </summary>
    private static string? Text(System.Data.Common.DbDataReader reader, int index)
        => reader.IsDBNull(index) ? null : reader.GetValue(index)?.ToString();

    /// <summary>
    /// A null column gives DateTime.MinValue, and text that neither GetDateTime nor parsing can
    /// read gives the same.
    /// </summary>
    private static DateTime Date(System.Data.Common.DbDataReader reader, int index)
    {
        if (reader.IsDBNull(index))
        {
            return DateTime.MinValue;
        }
        try
        {
            return reader.GetDateTime(index);
        }
        catch
        {
            // Some providers hand the date back as text; fall back to parsing it.
            return DateTime.TryParse(reader.GetValue(index)?.ToString(), out var parsed) ? parsed : DateTime.MinValue;
        }
    }

    /// <summary>Clamped to the SQL Server DateTime range so it can be sent as a parameter.</summary>
    private static DateTime SqlDate(DateTime at)
        => at < MinSqlDate ? MinSqlDate : at > MaxSqlDate ? MaxSqlDate : at;

    /// <summary>Officer expense edits and deletions, narrowed in SQL.</summary>
    public Task<List<DocumentChange>> GetExpenseChangesAsync(DateTime? since, (long Id, DateTime At)? after = null)
        => ReadExpenseCardsAsync(since, after, true);

    /// <summary>The Expenses card's collection (newest-first): the bounded date period (with
    /// a one-day lead) plus the live tail strictly after <paramref name="after"/>; without
    /// <paramref name="periodRows"/> only the live tail is read.</summary>
    private async Task<List<DocumentChange>> ReadExpenseCardsAsync(DateTime? since,
        (long Id, DateTime At)? after, bool periodRows)
    {
        // Two row sets are joined by OR: period rows created from one day before since, and live
        // rows past the mark. Example: (null, mark, false) reads only the live tail, while (since,
        // null, true) reads only the period.
        var cards = new List<DocumentChange>();
        var floor = after ?? (long.MaxValue, DateTime.MaxValue);
        // line is true only when a real mark was given; without one, floor falls back to the
        // long.MaxValue sentinel.
        bool line = floor.Id != long.MaxValue;
        // A live-only read without a mark has nothing to return.
        if (!periodRows && !line)
        {
            return cards;
        }
        var connection = _context.Database.GetDbConnection();
        var openedHere = false;
        try
        {
            if (connection.State != System.Data.ConnectionState.Open)
            {
                await connection.OpenAsync();
                openedHere = true;
            }
            await using var cmd = connection.CreateCommand();
            cmd.Transaction = _context.Database.CurrentTransaction?.GetDbTransaction();
            var actionParams = new List<string>();
            for (var i = 0; i < ExpenseActions.Length; i++)
            {
                actionParams.Add("@a" + i);
                AddParameter(cmd, "@a" + i, ExpenseActions[i]);
            }
            var where = "Action IN (" + string.Join(", ", actionParams) + ")";
            var parts = new List<string>();
            // The lead is taken from since's date and clamped for SQL Server.
            // GetServiceChangesAsync passes a since that is already a day early, so its expense
            // rows start two days before the window and are then filtered by document date.
            if (periodRows && since.HasValue)
            {
                parts.Add("CreatedAt >= @since");
                AddParameter(cmd, "@since", SqlDate(since.Value.Date.AddDays(-1)));
            }
            // With periodRows and no since, neither condition is added: every expense row is read
            // up to 500, and the mark is not applied either.
            if (line && (!periodRows || since.HasValue))
            {
                parts.Add("Id > @afterId");
                parts.Add("CreatedAt > @afterAt");
                AddParameter(cmd, "@afterId", floor.Id);
                AddParameter(cmd, "@afterAt", SqlDate(floor.At));
            }
            if (parts.Count > 0)
            {
                where += " AND (" + string.Join(" OR ", parts) + ")";
            }
            cmd.CommandText =
                "SELECT Id, Action, EntityId, EntityName, UserName, CreatedAt, Details FROM AuditLog WHERE " + where
                + " ORDER BY CreatedAt DESC, Id DESC";
            await using var reader = await cmd.ExecuteReaderAsync();
            // Columns: 0 Id, 1 Action, 2 EntityId, 3 EntityName, 4 UserName, 5 CreatedAt, 6
            // Details; only the newest MaxServiceRows rows become cards.
            while (await reader.ReadAsync() && cards.Count < MaxServiceRows)
            {
                var id = reader.IsDBNull(0) ? 0L : Convert.ToInt64(reader.GetValue(0));
                var action = Text(reader, 1);
                int entityId = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2));
                cards.Add(action == "ExpenseDelete"
                    ? ExpenseChangeRules.CardFromDelete(id, entityId, Text(reader, 3), Date(reader, 5),
                        Text(reader, 4), Text(reader, 6))
                    : ExpenseChangeRules.CardFromEdit(id, entityId, Text(reader, 3), Date(reader, 5),
                        Text(reader, 4), action, Text(reader, 6)));
            }
        }
        finally
        {
            if (openedHere)
            {
                try { await connection.CloseAsync(); } catch { }
            }
        }
        return cards;
    }

    /// <summary>Documents moved off this party, newest first, as their before-image; a
    /// document the party owns again is left out.</summary>
    public async Task<List<DeletedDocumentInfo>> GetMovedOutAsync(string partyType, int partyId)
    {
        // Any party type other than exactly "Customer" is treated as a supplier.
        bool customer = partyType == "Customer";
        var rows = new List<(long Id, string? Name, string? UserName, DateTime At, string? Details)>();
        var connection = _context.Database.GetDbConnection();
        var openedHere = false;
        try
        {
            if (connection.State != System.Data.ConnectionState.Open)
            {
                await connection.OpenAsync();
                openedHere = true;
            }
            await using var cmd = connection.CreateCommand();
            cmd.Transaction = _context.Database.CurrentTransaction?.GetDbTransaction();
            // Reads move rows filed under this party's type and id, highest audit id first, so the
            // de-duplication below keeps the latest move of each document.
            cmd.CommandText =
                "SELECT Id, EntityName, UserName, CreatedAt, Details FROM AuditLog "
                + "WHERE Action = @action AND EntityType = @entity AND EntityId = @party "
                + "ORDER BY Id DESC";
            AddParameter(cmd, "@action", "DocumentMoved");
            AddParameter(cmd, "@entity", customer ? "Customer" : "Supplier");
            AddParameter(cmd, "@party", partyId);
            await using var reader = await cmd.ExecuteReaderAsync();
            // At most 200 rows are read, counted before the rows dropped below.
            while (await reader.ReadAsync() && rows.Count < MaxMovedRows)
            {
                rows.Add((reader.IsDBNull(0) ? 0L : Convert.ToInt64(reader.GetValue(0)),
                    Text(reader, 1), Text(reader, 2), Date(reader, 3), Text(reader, 4)));
            }
        }
        finally
        {
            if (openedHere)
            {
                try { await connection.CloseAsync(); } catch { }
            }
        }
        var result = new List<DeletedDocumentInfo>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            // Rows whose details do not parse, or that lack a before-image or a kind, are skipped.
            var record = DocumentEditPlanner.TryParseRecord(row.Details);
            var before = record?.Before;
            if (record == null || before == null || string.IsNullOrWhiteSpace(before.Kind))
            {
                continue;
            }
            // The before-image's number wins; failing that, the audit row's entity name is used,
            // else an empty string.
            string number = !string.IsNullOrWhiteSpace(before.Number) ? before.Number! : row.Name ?? string.Empty;
            // The key is kind plus number, so repeated moves of one document list it once; rows of
            // one kind with an empty number all collapse into one.
            if (!seen.Add(before.Kind + "|" + number))
            {
                continue;
            }
            // One query per kept row; a document that a later move filed back to this party is
            // left out.
            if (await IsStillOwnedAsync(before, customer, partyId))
            {
                continue;
            }
            // ArchiveId is the negated audit id, clamped to the int range; for example, audit row
            // 42 gives -42.
            result.Add(new DeletedDocumentInfo
            {
                ArchiveId = -(int)Math.Min(row.Id, int.MaxValue),
                Kind = before.Kind!,
                DocumentId = before.Id,
                Number = number,
                DeletedAt = row.At,
                DeletedByName = row.UserName,
                Snapshot = before,
                MovedToName = string.IsNullOrWhiteSpace(record.MovedToPartyName) ? string.Empty : record.MovedToPartyName!
            });
        }
        return result;
    }

    /// <summary>A later move may have filed it back; only unowned rows are listed.</summary>
    private async Task<bool> IsStillOwnedAsync(DeletedDocumentSnapshot before, bool customer, int partyId)
    {
        int id = before.Id;
        var number = before.Number;
        // Document kinds are checked by id against their current party; ledger kinds fall through
        // to the number match below.
        switch (before.Kind)
        {
            case "Sale":
                return await _context.Sales.AsNoTracking().AnyAsync(x => x.Id == id && x.CustomerId == partyId);
            case "SaleReturn":
                return await _context.Returns.AsNoTracking().AnyAsync(x => x.Id == id && x.CustomerId == partyId);
            case "Purchase":
                return await _context.Purchases.AsNoTracking().AnyAsync(x => x.Id == id && x.SupplierId == partyId);
            case "PurchaseReturn":
                return await _context.PurchaseReturns.AsNoTracking().AnyAsync(x => x.Id == id && x.SupplierId == partyId);
        }
        // With no number there is nothing to match, so the entry counts as not owned and stays
        // listed.
        if (string.IsNullOrWhiteSpace(number))
        {
            return false;
        }
        // Other kinds are ledger entries of the party, possibly with suffixed child rows.
        var prefix = number + "-";
        // Only ledger rows not tied to a sale, return, purchase or purchase return count. Example:
        // number N matches N itself or N-1, N-2, but not N1.
        return customer
            ? await _context.CustomerTransactions.AsNoTracking().AnyAsync(t =>
                t.CustomerId == partyId && t.SaleId == null && t.ReturnId == null
                && (t.TransactionNumber == number || t.TransactionNumber.StartsWith(prefix)))
            : await _context.SupplierTransactions.AsNoTracking().AnyAsync(t =>
                t.SupplierId == partyId && t.PurchaseId == null && t.PurchaseReturnId == null
                && (t.TransactionNumber == number || t.TransactionNumber.StartsWith(prefix)));
    }

    /// <summary>Session edit rows, newest first; <paramref name="sessionId"/> narrows to one
    /// session and <paramref name="auditIds"/> to the given rows (an empty list yields none).</summary>
    public async Task<List<SessionEditRow>> GetSessionEditsAsync(int? sessionId = null, IReadOnlyCollection<long>? auditIds = null)
    {
        var rows = new List<SessionEditRow>();
        // An empty id list returns nothing without a query, while null means no id filter.
        if (auditIds is { Count: 0 })
        {
            return rows;
        }
        var connection = _context.Database.GetDbConnection();
        var openedHere = false;
        try
        {
            if (connection.State != System.Data.ConnectionState.Open)
            {
                await connection.OpenAsync();
                openedHere = true;
            }
            await using var cmd = connection.CreateCommand();
            cmd.Transaction = _context.Database.CurrentTransaction?.GetDbTransaction();
            // Session edits, plus session-open rows whose details carry an update marker.
            var where = new List<string> { "EntityType = @type", "(Action = @edit OR (Action = @old AND Details LIKE @marker))" };
            AddParameter(cmd, "@type", "Session");
            AddParameter(cmd, "@edit", "SessionEdit");
            AddParameter(cmd, "@old", "SessionOpen");
            // The % on both sides lets LIKE find the marker anywhere in Details.
            AddParameter(cmd, "@marker", "%UpdateSession%");
            if (sessionId.HasValue)
            {
                where.Add("EntityId = @session");
                AddParameter(cmd, "@session", sessionId.Value);
            }
            if (auditIds != null)
            {
                var names = new List<string>();
                // Duplicate ids are folded so each gets one parameter, named by its position.
                foreach (var auditId in auditIds.Distinct())
                {
                    names.Add("@i" + names.Count);
                    AddParameter(cmd, names[^1], auditId);
                }
                where.Add("Id IN (" + string.Join(", ", names) + ")");
            }
            cmd.CommandText = "SELECT Id, EntityId, UserName, CreatedAt, Details FROM AuditLog WHERE "
                + string.Join(" AND ", where) + " ORDER BY Id DESC";
            await using var reader = await cmd.ExecuteReaderAsync();
            // The 2,000 cap counts only rows that pass the checks below; the highest ids come
            // first.
            while (await reader.ReadAsync() && rows.Count < MaxSessionEdits)
            {
                // Rows without an id or a session id cannot form a SessionEditRow and are skipped.
                if (reader.IsDBNull(0) || reader.IsDBNull(1))
                {
                    continue;
                }
                var details = Text(reader, 4);
                // SessionEditRules.IsChange decides from the details whether the row records a
                // change; other rows are dropped.
                if (!SessionEditRules.IsChange(details))
                {
                    continue;
                }
                rows.Add(new SessionEditRow(Convert.ToInt64(reader.GetValue(0)),
                    Convert.ToInt32(reader.GetValue(1)), Date(reader, 3), Text(reader, 2), details));
            }
        }
        finally
        {
            if (openedHere)
            {
                try { await connection.CloseAsync(); } catch { }
            }
        }
        return rows;
    }

    /// <summary>Server and database name, lower-cased; a fixed alias for the server when
    /// failover is on, and the full file path for non-SQL Server databases.</summary>
    public string DatabaseIdentity
    {
        get
        {
            // Only the connection's DataSource and Database are read; the connection is not
            // opened.
            var builder = _context.Database.GetDbConnection();
            var server = builder.DataSource ?? string.Empty;
            var database = builder.Database ?? string.Empty;
            if (_context.Database.IsSqlServer())
            {
                // Failover flips between two servers holding the same data,
                // so every flip keeps one identity.
                if (ServerRouteResolver.IsFailoverEnabled)
                {
                    server = FailoverServer;
                }
            }
            else
            {
                try
                {
                    // File databases get an absolute path, so relative and absolute forms of one
                    // file agree; a DataSource starting with ':', such as SQLite's :memory:, is
                    // kept as is, and a path that fails to resolve stays raw.
                    if (server.Length > 0 && !server.StartsWith(":", StringComparison.Ordinal))
                    {
                        server = System.IO.Path.GetFullPath(server);
                    }
                }
                catch { }
            }
            // Lower-cased, so case differences in a server name or path do not change the
            // identity; '|' separates the two parts.
            return (server + "|" + database).ToLowerInvariant();
        }
    }

    /// <summary>
    /// Fixed server alias used whenever ServerRouteResolver reports failover enabled.
    /// </summary>
    private const string FailoverServer = "@failover";

    /// <summary>Latest id and time of the edit log ('E'), deletions ('D') and drawer
    /// adjustments ('R').</summary>
    public async Task<Dictionary<char, (long Id, DateTime At)>> GetHeadsAsync()
    {
        var heads = new Dictionary<char, (long Id, DateTime At)>();
        var connection = _context.Database.GetDbConnection();
        var openedHere = false;
        try
        {
            if (connection.State != System.Data.ConnectionState.Open)
            {
                await connection.OpenAsync();
                openedHere = true;
            }
            await using var cmd = connection.CreateCommand();
            cmd.Transaction = _context.Database.CurrentTransaction?.GetDbTransaction();
            // The highest id and the latest time are taken separately, so they may come from
            // different rows, and the whole AuditLog counts, not only edit actions. An empty table
            // gives (0, MinValue).
            cmd.CommandText = "SELECT MAX(Id), MAX(CreatedAt) FROM AuditLog";
            // The reader is disposed before the EF queries below run on the same connection, so
            // they do not meet an open reader.
            await using (var reader = await cmd.ExecuteReaderAsync())
            {
                heads['E'] = await reader.ReadAsync()
                    ? (reader.IsDBNull(0) ? 0L : Convert.ToInt64(reader.GetValue(0)), Date(reader, 1))
                    : (0L, DateTime.MinValue);
            }
        }
        finally
        {
            if (openedHere)
            {
                try { await connection.CloseAsync(); } catch { }
            }
        }
        // Nullable MAX lets an empty table give 0 and DateTime.MinValue instead of throwing; the
        // drawer head is built the same way.
        int deletedId = await _context.DeletedDocuments.AsNoTracking().MaxAsync(d => (int?)d.Id) ?? 0;
        DateTime deletedAt = await _context.DeletedDocuments.AsNoTracking().MaxAsync(d => (DateTime?)d.DeletedAt) ?? DateTime.MinValue;
        heads['D'] = ((long)deletedId, deletedAt);
        int drawerId = await _context.DrawerAdjustments.AsNoTracking().MaxAsync(d => (int?)d.Id) ?? 0;
        DateTime drawerAt = await _context.DrawerAdjustments.AsNoTracking().MaxAsync(d => (DateTime?)d.CreatedAt) ?? DateTime.MinValue;
        heads['R'] = ((long)drawerId, drawerAt);
        return heads;
    }


    /// <summary>
    /// Hand-listed saves first (newest-first among themselves), then the rest of the
    /// newest, capped at `MaxCards` — so a day marked beyond the list cap is never
    /// missing its clicked card.
    /// </summary>
    private static List<T> FirstThenNewest<T>(IEnumerable<T> ids, Func<T, bool> isFirst)
    {
        // Duplicates are removed first, then first ids by descending id, then the rest by
        // descending id, taking MaxCards. Example: ids 5, 9, 2 with 2 marked first and a cap of 2
        // give 2, 9.
        var all = ids.Distinct().ToList();
        return all.Where(isFirst).OrderByDescending(i => i)
            .Concat(all.Where(i => !isFirst(i)).OrderByDescending(i => i))
            .Take(DocumentChangeLogService.MaxCards).ToList();
    }

    private static List<DocumentChange> CapNewestFirst(List<DocumentChange> changes, Func<DocumentChange, bool> isFirst)
    {
        // Under the cap every card is kept and only ordered by time.
        if (changes.Count <= DocumentChangeLogService.MaxCards)
        {
            return changes.OrderByDescending(c => c.At).ToList();
        }
        // Over the cap, first cards win, then the newest by At, with the load index breaking ties.
        // The kept cards are put back in load order before the final stable sort by time, so cards
        // with equal times keep their load order.
        return changes.Select((card, index) => (card, index))
            .OrderByDescending(x => isFirst(x.card))
            .ThenByDescending(x => x.card.At).ThenBy(x => x.index)
            .Take(DocumentChangeLogService.MaxCards)
            .OrderBy(x => x.index)
            .Select(x => x.card)
            .OrderByDescending(c => c.At).ToList();
    }
}
