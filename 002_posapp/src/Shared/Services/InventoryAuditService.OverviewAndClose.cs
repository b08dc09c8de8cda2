/*
 * Builds stock-taking views from the audit tables: an overview of the newest sessions, a closing
 * summary for one session. The overview and the summary
 * both use RemainingQuery for the uncounted stock of a session. The summary also needs
 * GetResultReportAsync and GetMergeStateAsync. The overview turns any failure into an empty list,
 * and the summary turns any failure into an error text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace pos_app.Shared.Services;

public partial class InventoryAuditService : IInventoryAuditService
{
    public async Task<List<AuditOverviewRow>> GetAuditsOverviewAsync()
    {
        try
        {
            // Takes the 40 highest session ids, newest first, and this order is kept in the
            // result.
            var ids = await _context.InventoryAudits
                .AsNoTracking().Select(a => a.Id).OrderByDescending(i => i).Take(40)
                .ToListAsync();
            // With no sessions there is nothing to look up, so the remaining queries are skipped.
            if (ids.Count == 0) return new List<AuditOverviewRow>();

            // عدّ العناصر والصافي من الصفّ نفسه: غلافٌ واحدٌ بالجدولين لكل الجلسات.
            var sums = await _context.InventoryAuditItems
                .AsNoTracking()
                .GroupBy(i => i.InventoryAuditId)
                .Select(g => new
                {
                    AuditId = g.Key,
                    Count = g.Count(),
                    Net = g.Sum(i => (double)i.PurchasePriceDifference)
                })
                .ToListAsync();
            // Sessions with no item rows have no entry here, so TryGetValue leaves sm null and the
            // row shows 0 counted and a net of 0.
            var byId = sums.ToDictionary(t => t.AuditId);

            var list = new List<AuditOverviewRow>(ids.Count);
            foreach (var id in ids)
            {
                // This runs one count query per session, in the loop.
                var remaining = await RemainingQuery(id).CountAsync();
                byId.TryGetValue(id, out var sm);
                // Net is summed as double and rounded to three places before the cast, so 12.34567
                // becomes 12.346.
                list.Add(new AuditOverviewRow(
                    id, sm?.Count ?? 0, remaining, sm == null ? 0m : (decimal)Math.Round(sm.Net, 3)));
            }

            return list;
        }
        catch (Exception)
        {
            // An error gives the same empty list as having no sessions.
            return new List<AuditOverviewRow>();
        }
    }

    /// <summary>
    /// يهيّئ خلاصة الإغلاق بكل حسابها.
    /// </summary>
    public async Task<(StocktakeCloseSummary? Summary, string Error)> GetCloseSummaryAsync(int auditId)
    {
        var (report, err) = await GetResultReportAsync(auditId);
        // Without a report the summary cannot be built, so the report's own error is passed on
        // unchanged.
        if (report == null) return (null, err);

        try
        {
            var remaining = await RemainingQuery(auditId)
                .Select(p => new
                {
                    Qty = p.Quantity,
                    Price = p.PurchasePrice
                })
                .ToListAsync();
            var merge = await GetMergeStateAsync(auditId);
            var names = new List<string>();
            // Names are looked up only when at least one merged product exists.
            if (merge.MergedIntoHost.Count > 0)
            {
                var mergedIds = merge.MergedIntoHost.Keys.ToList();
                // نستخدم الأسماء الحالية: لو تغيّر اسم دمجٍ قديم يبقى السطر مرئيًا
                var nameRows = await _context.Products
                    .AsNoTracking()
                    .Where(p => mergedIds.Contains(p.Id))
                    .Select(p => new
                    {
                        p.Id,
                        p.Name
                    })
                    .ToListAsync();
                // Ids with no product row or an empty name are dropped, and ordinal sorting keeps
                // the order stable, so names "B" and "A" give ["A","B"].
                names = mergedIds
                    .Select(i => nameRows.FirstOrDefault(n => n.Id == i)?.Name ?? "")
                    .Where(n => n.Length > 0).OrderBy(n => n, StringComparer.Ordinal).ToList();
            }
            // Remaining quantity is rounded to three places, but the value is not rounded, for
            // example a quantity of 2.5 at a price of 4 adds 10.
            var summary = new StocktakeCloseSummary(
                report.AuditId,
                report.AuditName,
                report.IsOpen,
                report.CountedItems,
                report.DeficitItems,
                report.SurplusItems,
                report.MatchedItems,
                report.NetValue,
                remaining.Count,
                Math.Round(remaining.Sum(r => r.Qty), 3),
                remaining.Sum(r => (decimal)r.Qty * r.Price))
            {
                MergedUnrecounted = names
            };
            return (summary, "");
        }
        catch (Exception ex)
        {
            // Clearing the tracker is guarded on its own, so a failure there cannot hide the
            // original error.
            try { _context.ChangeTracker.Clear(); } catch { }
            // Connection failures get a fixed retry message, and other failures include the
            // exception text.
            return (null, DocumentNumberRule.IsConnectionError(DocumentNumberRule.ErrorText(ex))
                ? "تعذّر الوصول إلى قاعدة البيانات — لم تُجهَّز خلاصة الإغلاق. تحقّق من الاتصال ثم أعد المحاولة."
                : "تعذّر تجهيز خلاصة الإغلاق: " + ex.Message);
        }
    }
}
