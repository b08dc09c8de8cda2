/*
 * Assembles a read-only snapshot of one stock count for a supervisor screen, or returns null when
 * the count does not exist or any query fails. Counted item rows are loaded once and then enriched
 * with current product data, replaced-count tallies and merge information. Per-counter tallies,
 * shortage and surplus totals and the purchase total all come from those same rows. A short hex
 * signature hashes every shown field so the caller can skip redrawing when nothing changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace pos_app.Shared.Services
{
    public partial class InventoryAuditService : IInventoryAuditService
    {
        public async Task<SupervisorState?> GetSupervisorStateAsync(int auditId)
        {
            try
            {
                // Only the name and status are projected; a missing count ends the call here
                // before any item queries run.
                var audit = await _context.InventoryAudits.AsNoTracking()
                    .Where(a => a.Id == auditId)
                    .Select(a => new { a.AuditName, a.Status })
                    .FirstOrDefaultAsync();
                if (audit == null) return null;

                // Ordering by Id keeps the rows in the order they were saved, and the supervisor
                // list and the merge state both use that order.
                var logs = await _context.InventoryAuditItems.AsNoTracking()
                    .Where(i => i.InventoryAuditId == auditId).OrderBy(i => i.Id).ToListAsync();

                // The inner join drops items whose product is missing, and the IsActive filter
                // drops inactive products, so those items have no entry in liveBy.
                var live = await _context.InventoryAuditItems.AsNoTracking()
                    .Where(i => i.InventoryAuditId == auditId)
                    .Join(_context.Products.AsNoTracking(), i => i.ProductId, p => p.Id,
                          (i, p) => new { i, p })
                    .Where(h => h.p.IsActive)
                    .Select(h => new
                    {
                        h.i.Id, Name = h.p.Name, h.p.Barcode, h.p.Quantity, h.p.PurchasePrice, h.p.SalePrice
                    })
                    .ToListAsync();
                var liveBy = live.ToDictionary(l => l.Id);

                var absorbedProducts = await _context.StocktakeReplacedCounts.AsNoTracking()
                    .Where(r => r.InventoryAuditId == auditId).Select(r => r.InventoryAuditItemId).ToListAsync();
                // Each replaced-count row marks one earlier count of an item; an item with two
                // such rows gets History 3 below (1 + 2).
                var absorbedCount = absorbedProducts.GroupBy(id => id).ToDictionary(g => g.Key, g => g.Count());

                var st = await GetMergeStateAsync(auditId, logs);
                int remaining = await RemainingQuery(auditId).CountAsync();
                var phones = await GetPhonesAsync(auditId);

                var rows = new List<SupervisorItem>(logs.Count);
                foreach (var i in logs)
                {
                    // When lv is null, the name and barcode fall back to the copies stored on the
                    // item, and the live stock and prices are null.
                    liveBy.TryGetValue(i.Id, out var lv);
                    var chain = st.MergedInto(i.ProductId);
                    var abs = st.Absorbed(i.ProductId);
                    rows.Add(new SupervisorItem(
                        i.Id, i.ProductId,
                        lv != null && !string.IsNullOrWhiteSpace(lv.Name) ? lv.Name : (i.ProductName ?? string.Empty),
                        lv != null && !string.IsNullOrWhiteSpace(lv.Barcode) ? lv.Barcode : (i.ProductBarcode ?? string.Empty),
                        i.CurrentQuantity, i.ActualQuantity, i.QuantityDifference, i.PurchasePriceDifference,
                        pos_app.Shared.Helpers.StocktakeResultReport.CounterName(i.CountedByName), i.CountedBySource, i.CountedAt,
                        1 + (absorbedCount.TryGetValue(i.Id, out var rh) ? rh : 0),
                        chain == null ? new List<string>() : chain.Select(m => m.AbsorbedName).ToList(),
                        abs?.Item2,
                        lv != null, lv?.Quantity, lv?.PurchasePrice, lv?.SalePrice,
                        i.CurrentPurchasePrice));
                }

                // Names are normalised by CounterName before grouping, so spelling variants it
                // maps together share one tally; ties in count sort by name ordinally.
                var d = logs
                    .GroupBy(i => pos_app.Shared.Helpers.StocktakeResultReport.CounterName(i.CountedByName), StringComparer.Ordinal)
                    .Select(g => new SupervisorCounter(g.Key,
                        pos_app.Shared.Helpers.StocktakeResultReport.SourceLabel(g.Select(i => i.CountedBySource).Distinct().ToList()), g.Count()))
                    .OrderByDescending(c => c.Count).ThenBy(c => c.Name, StringComparer.Ordinal)
                    .ToList();

                // The sign of Kind decides the bucket; rows where Kind is zero go into neither
                // list and are counted as matched.
                var deficits = logs.Where(i => pos_app.Shared.Helpers.StockDifference.Kind(i.QuantityDifference) > 0).ToList();
                var surpluses = logs.Where(i => pos_app.Shared.Helpers.StockDifference.Kind(i.QuantityDifference) < 0).ToList();
                // Products merged into a host are listed by their live name, and products with no
                // usable name are dropped.
                // A host's live name, read from the counted lines of that product.
                string? liveName(int productId) => logs.Where(l => l.ProductId == productId)
                    .Select(l => liveBy.TryGetValue(l.Id, out var v) ? v.Name : null)
                    .FirstOrDefault(n => !string.IsNullOrEmpty(n));
                var mergedOut = st.MergedIntoHost.Keys.Select(liveName).Where(n => !string.IsNullOrEmpty(n)).Select(n => n!)
                    .OrderBy(n => n, StringComparer.Ordinal).ToList();

                // HashCode is seeded per process, so a signature is comparable only with others
                // made by the same running app.
                var hs = new HashCode();
                hs.Add(audit.Status); hs.Add(remaining);
                foreach (var i in rows)
                {
                    hs.Add(i.Id); hs.Add(i.Counted); hs.Add(i.Value); hs.Add(i.By); hs.Add(i.At); hs.Add(i.History); hs.Add(i.Name); hs.Add(i.Barcode); hs.Add(i.Stock); hs.Add(i.AbsorbedInto); hs.Add(i.Merged.Count);
                    hs.Add(i.Buy); hs.Add(i.Sell); hs.Add(i.CountBuy);
                }
                // Last-seen time is cut to the minute, so heartbeats at 10:15:05 and 10:15:50
                // leave the signature unchanged.
                foreach (var p in phones) { hs.Add(p.Id); hs.Add(p.CountsSaved); hs.Add(p.LastSeenAt?.ToString("yyyyMMddHHmm")); hs.Add(p.IsRevoked); hs.Add(p.IsSupervisor); }

                return new SupervisorState
                {
                    AuditId = auditId,
                    AuditName = audit.AuditName ?? string.Empty,
                    Open = audit.Status == "مفتوح",
                    Counted = logs.Count,
                    Remaining = remaining,
                    DeficitItems = deficits.Count,
                    SurplusItems = surpluses.Count,
                    MatchedItems = logs.Count - deficits.Count - surpluses.Count,
                    NetValue = logs.Sum(i => i.PurchasePriceDifference),
                    DeficitValue = deficits.Sum(i => i.PurchasePriceDifference),
                    SurplusValue = -surpluses.Sum(i => i.PurchasePriceDifference),
                    PurchaseTotal = logs.Sum(i => (decimal)i.ActualQuantity * i.CurrentPurchasePrice),
                    Counters = d,
                    Phones = phones.Select(p => new SupervisorPhone(p.Id, p.Name, p.DeviceLabel, p.CountsSaved, p.LastSeenAt, p.IsRevoked, p.IsSupervisor)).ToList(),
                    Items = rows,
                    MergedUnrecounted = mergedOut,
                    Sig = hs.ToHashCode().ToString("x8"),
                };
            }
            catch (Exception)
            {
                // The tracker is cleared in its own try so that a failure there cannot escape; the
                // caller only ever sees null.
                try { _context.ChangeTracker.Clear(); } catch { }
                return null;
            }
        }
    }
}
