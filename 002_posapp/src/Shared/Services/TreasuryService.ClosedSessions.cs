/*
 * Builds a closed shift's summary and per-shift change marks. The summary spans from the owner's
 * previous shift end to this shift's end, then adds the drawer float, late changes and edit cards.
 * The marks start from ledger late-change marks and add shift edits, and a failure while reading
 * edits still leaves the ledger marks. Last-end-per-owner rows come from one grouped query.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Models;
using pos_app.Shared.Services.Diagnostics;
using pos_app.Shared.Services.DocumentChanges;
using pos_app.Shared.Services.Drawer;

namespace pos_app.Shared.Services;

public partial class TreasuryService : ITreasuryService
{
    /// <summary>ملخّص وردية مقفولة: من نهاية الوردية السابقة لنفس المالك حتى نهايتها، مع التغييرات المتأخرة وتعديلات الوردية.</summary>
    public async Task<ClosedSessionSummary?> GetClosedSessionSummaryAsync(int sessionId)
    {
        var session = await _context.CashRegisterSessions.AsNoTracking()
            .Include(s => s.User).FirstOrDefaultAsync(s => s.Id == sessionId);
        if (session is null) return null;
        var prevQuery = _context.CashRegisterSessions.AsNoTracking()
            .Where(s => s.PeriodEnd < session.PeriodEnd);
        // An ownerless shift is only compared with other ownerless shifts, and an owned shift only
        // with shifts of the same owner.
        prevQuery = session.UserId == null
            ? prevQuery.Where(s => s.UserId == null)
            : prevQuery.Where(s => s.UserId == session.UserId.Value);
        // The cast to DateTime? makes an owner's first shift give null rather than a default date,
        // so its range has no lower bound.
        var prevEnd = await prevQuery
            .OrderByDescending(s => s.PeriodEnd)
            .Select(s => (DateTime?)s.PeriodEnd)
            .FirstOrDefaultAsync();
        var summary = await CalculateSessionSummaryAsync(prevEnd, session.PeriodEnd, session.UserId);
        // The summary's float is set from the session row itself.
        summary.DrawerFloat = session.DrawerFloat;
        var late = await DrawerLedger.LateChangesAsync(_context, sessionId);
        var edits = await LoadSessionEditChangesAsync([session]);
        return new ClosedSessionSummary(session, prevEnd, summary) { Late = late, SessionEdits = edits };
    }

    /// <summary>نهاية آخر وردية لكل مالك.</summary>
    public async Task<List<(int? UserId, DateTime At)>> GetLastCloseByUserAsync()
    {
        // Null owners form one group, so all ownerless shifts share a single row.
        var rows = await _context.CashRegisterSessions.AsNoTracking()
            .GroupBy(s => s.UserId)
            .Select(g => new { g.Key, Last = g.Max(s => s.PeriodEnd) })
            .ToListAsync();
        return rows.Select(r => (r.Key, r.Last)).ToList();
    }

    /// <summary>شارات التغييرات المتأخرة لكل وردية مع تعديلات الورديات؛ تعذّر قراءة التعديلات لا يُسقط الشارات.</summary>
    public async Task<Dictionary<int, Drawer.LateChangeMark>> GetLateChangeMarksAsync(
        IReadOnlyCollection<int> sessionIds)
    {
        // Ledger marks are fetched first, so empty input returns them unchanged.
        var map = await DrawerLedger.LateMarksAsync(_context, sessionIds);
        if (sessionIds is null || sessionIds.Count == 0) return map;
        try
        {
            var wanted = sessionIds.ToHashSet();
            // All edits are read with null bounds and then filtered to the requested shifts in
            // memory.
            foreach (var g in (await new DocumentChangeLogService(_context).GetSessionEditsAsync(null, null))
                     .Where(e => wanted.Contains(e.SessionId)).GroupBy(e => e.SessionId))
            {
                var keys = g.Select(e => new ChangeKey('E', e.Id, e.At)).ToList();
                // Merging keeps the existing mark's fields, sets Edits to this shift's edit count
                // and appends keys. For example, 2 ledger keys plus 3 edits give 5 keys and Edits
                // 3.
                map[g.Key] = map.TryGetValue(g.Key, out var cur)
                    ? cur with { Edits = keys.Count, Keys = cur.Keys.Concat(keys).ToList() }
                    : new Drawer.LateChangeMark(0, false, 0m) { Edits = keys.Count, Keys = keys };
            }
        }
        catch (Exception ex)
        {
            // A failing log call is swallowed so the ledger-only map is still returned.
            try { AppLog.Warn("Treasury", "تعذّرت قراءة تعديلات الورديات — الشارات بتغييرات المستندات وحدها", ex); }
            catch { }
        }
        return map;
    }
}
