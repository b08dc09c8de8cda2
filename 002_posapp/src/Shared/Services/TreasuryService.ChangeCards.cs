/*
 * Turns change keys into dated change entries. Keys on stream 'R' are read as drawer adjustment
 * ids and keys on stream 'E' as session edit ids, and each kind is loaded separately. The sessions
 * that both kinds refer to are then fetched once, with their users, so every entry can be
 * labelled. The two kinds are merged into one list ordered newest first. A separate helper returns
 * the ids of the sessions that belong to given users.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Services.DocumentChanges;
using pos_app.Shared.Services.Drawer;

namespace pos_app.Shared.Services;

public partial class TreasuryService : ITreasuryService
{
    public async Task<List<DocumentChange>> GetSessionChangeCardsAsync(
        IReadOnlyCollection<ChangeKey> keys)
    {
        var treasuryChanges = new List<DocumentChange>();
        if (keys == null || keys.Count == 0)
            return treasuryChanges;

        // Keys with any other stream letter are ignored, and duplicate ids are removed.
        var adjustmentIds = keys.Where(k => k.Stream == 'R')
            .Select(k => (int)k.Id).Distinct().ToList();
        var editIds = keys.Where(k => k.Stream == 'E')
            .Select(k => k.Id).Distinct().ToList();

        // ---- Drawer adjustments, rendered by DrawerRules.ToCard. ----
        List<DrawerAdjustment> rows = await DrawerLedger.ByIdsAsync(_context, adjustmentIds);
        List<SessionEditRow> edits;
        // Without edit keys the change log is never queried.
        if (editIds.Count == 0)
        {
            edits = new List<SessionEditRow>();
        }
        else
        {
            var logService = new DocumentChangeLogService(_context);
            edits = await logService.GetSessionEditsAsync(null, editIds);
        }

        // Adjustments with no session are skipped here, and duplicate ids collapse, so each
        // session is loaded only once.
        var sessionIds = rows.Where(r => r.SessionId.HasValue)
            .Select(r => r.SessionId!.Value)
            .Concat(edits.Select(e => e.SessionId))
            .Distinct()
            .ToList();
        Dictionary<int, CashRegisterSession> sessions;
        if (sessionIds.Count == 0)
        {
            sessions = new Dictionary<int, CashRegisterSession>();
        }
        else
        {
            var sessionList = await _context.CashRegisterSessions
                                            .AsNoTracking()
                                            .Include(s => s.User)
                                            .Where(s => sessionIds.Contains(s.Id))
                                            .ToListAsync();
            sessions = sessionList.ToDictionary(s => s.Id);
        }

        foreach (var drow in rows)
        {
            // A null label is passed when the adjustment has no session or its session was not
            // found.
            string? sessionLabel = drow.SessionId.HasValue && sessions.TryGetValue(drow.SessionId.Value, out var ses)
                ? LabelOf(ses) : null;
            treasuryChanges.Add(DrawerRules.ToCard(drow, sessionLabel));
        }
        treasuryChanges.AddRange(EditCards(edits, sessions));

        // Sorting after the merge interleaves both kinds by time; the sort is stable, so on equal
        // times adjustments stay ahead of edits.
        return treasuryChanges.OrderByDescending(c => c.At).ToList();
    }

    private async Task<List<int>> SessionIdsForUsersAsync(
        IReadOnlyCollection<int> userIds)
    {
        // Null or empty input returns an empty list without querying the database.
        if (userIds == null || userIds.Count == 0)
            return new List<int>();

        return await _context.CashRegisterSessions
                             .AsNoTracking()
                             .Where(s => s.UserId != null && userIds.Contains(s.UserId.Value))
                             .Select(s => s.Id)
                             .ToListAsync();
    }
}
