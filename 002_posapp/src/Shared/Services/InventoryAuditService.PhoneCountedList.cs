/*
 * Builds the phone's counted-products list for one audit and returns null on any failure. It loads
 * the audit items, joins active products for current names and barcodes, groups replaced counts by
 * item and fetches the merge state. From these it builds one row per item, then filters, orders
 * and limits the rows. It hashes the visible state into a signature. Totals always cover every
 * item, while Total counts the rows that match the search before the limit.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services;

public partial class InventoryAuditService : IInventoryAuditService
{
    public async Task<PhoneCountedList?> GetPhoneCountedListAsync(
        int auditId, int deviceId, bool mine, string? query, int limit)
    {
        try
        {
            // Sorting by Id gives Order a stable starting sequence for rows it ranks as equal.
            var items = await _context.InventoryAuditItems.AsNoTracking()
                .Where(i => i.InventoryAuditId == auditId).OrderBy(i => i.Id).ToListAsync();

            // أسماء/باركودات الأصناف من الجدول الحيّ بسطر استعلام واحد (Join).
            var liveMap = await (from i in _context.InventoryAuditItems.AsNoTracking()
                                 join p in _context.Products.AsNoTracking() on i.ProductId equals p.Id
                                 where i.InventoryAuditId == auditId && p.IsActive
                                 select new { i.Id, p.Name, p.Barcode }).ToListAsync();
            // ToDictionary throws if an item Id repeats; that exception reaches the catch and the
            // method returns null.
            var live = liveMap.ToDictionary(l => l.Id);

            var allReps = await _context.StocktakeReplacedCounts.AsNoTracking()
                .Where(r => r.InventoryAuditId == auditId).ToListAsync();
            // A lookup returns an empty sequence for an item with no replaced counts, so
            // repsByItem[it.Id] never fails.
            var repsByItem = allReps.ToLookup(r => r.InventoryAuditItemId);

            var merge = await GetMergeStateAsync(auditId, items);
            Func<string, int?, bool> mineUser = (src, uid) => IsSamePhone(src, uid, deviceId);

            var all = new List<CountedListRow>(items.Count);
            foreach (var it in items)
            {
                // lv stays null when the product is inactive or gone, and the stored snapshot name
                // and barcode are used instead.
                live.TryGetValue(it.Id, out var lv);
                var mergedInto = merge.MergedInto(it.ProductId);
                var absorbed = merge.Absorbed(it.ProductId);
                var isMerger = mergedInto is not null && mergedInto.Count > 0;
                // A merger's note takes precedence over an absorbed note. Only mergers get recount
                // set to true.
                all.Add(new CountedListRow(it.Id, it.ProductId,
                    Name: lv is null || string.IsNullOrWhiteSpace(lv.Name) ? it.ProductName ?? "" : lv.Name,
                    Barcode: lv is null || string.IsNullOrWhiteSpace(lv.Barcode) ? it.ProductBarcode ?? "" : lv.Barcode,
                    History: PhoneCountedListRules.History(
                        repsByItem[it.Id], it.ActualQuantity,
                        it.CountedByName, it.CountedById, it.CountedBySource,
                        it.CountedAt ?? it.CreatedAt, mineUser),
                    Note: isMerger ? StocktakeProductLine.MergedAfterCountHint(mergedInto!.Select(m => m.AbsorbedName))
                        : absorbed is { } a ? $"ضُمّ إلى «{a.Item2}»" : null,
                    Recount: isMerger, Live: lv is not null));
            }

            var qs = PhoneCountedListRules.MakeQuery(query,
                await ResolveListQueryAsync(query));
            // An empty query keeps every row, so Total equals AllProducts.
            var filtered = all.Where(r => qs.IsEmpty || qs.Matches(r)).ToList();
            // The limit is applied after ordering, so the first rows in the chosen order are the
            // ones kept.
            var rows = PhoneCountedListRules.Order(filtered, mine)
                .Take(PhoneCountedListRules.ClampLimit(limit)).ToList();

            // توقيع يتغيّر فقط إذا غيّرت هذه القائمة المرئية شيئًا — يشمل النص الأصلي، والحدّ،
            // وحسابات “الإجمالي/جميع الأصناف” (للتمييز بين “القائمة فارغة” و“بحث بلا نتائج”)، وتاريخ اليوم
            // لكي ينعكس “الملخص” عند تغيّر اليوم ولو لم تتغيّر صفوف القائمة.
            var buy = all.Count(r => r.MineEver);
            var bc = all.Sum(r => r.MyCounts);
            var ac = all.Sum(r => r.Times);
            var hc = new HashCode();
            hc.Add(mine); hc.Add(qs.Raw); hc.Add(limit); hc.Add(filtered.Count);
            // Hashing today's date changes the signature at midnight even when no row changed.
            hc.Add(DateTime.Today);
            hc.Add(buy); hc.Add(bc); hc.Add(all.Count); hc.Add(ac);
            foreach (var r in rows)
            {
                hc.Add(r.ItemId); hc.Add(r.Name); hc.Add(r.Barcode); hc.Add(r.Note);
                hc.Add(r.Recount); hc.Add(r.Live);
                foreach (var e in r.History)
                {
                    // Each history entry is hashed field by field, so any new or replaced count
                    // changes Sig.
                    hc.Add(e.Quantity); hc.Add(e.Who); hc.Add(e.Source); hc.Add(e.At);
                    hc.Add(e.ReplacedBy); hc.Add(e.ReplacedAt);
                }
            }

            // System.HashCode is seeded randomly for each process, so Sig values can only be
            // compared within one running process.
            return new PhoneCountedList
            {
                Mine = mine, MineProducts = buy, MineCounts = bc,
                AllProducts = all.Count, AllCounts = ac, Total = filtered.Count,
                Searched = !qs.IsEmpty, Rows = rows, Sig = hc.ToHashCode().ToString("x8")
            };
        }
        catch (Exception)
        {
            // Clearing the tracker keeps failed state out of later calls, and any error from Clear
            // is swallowed.
            try { _context.ChangeTracker.Clear(); } catch { }
            return null;
        }
    }
}
