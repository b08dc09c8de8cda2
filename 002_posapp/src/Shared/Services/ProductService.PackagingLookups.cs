/*
 * Builds per-product lookup dictionaries from packaging and product rows, each with one
 * no-tracking query that reads only the needed columns. The largest-pack method groups rows in
 * memory, and the aggregate method groups in SQL. Both packaging methods swallow exceptions; the
 * price lookup does not.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Models;

namespace pos_app.Shared.Services;

public partial class ProductService : IProductService
{
    public async Task<Dictionary<int, LargestPack>> GetLargestPacksAsync(IReadOnlyCollection<int>? productIds)
    {
        var map = new Dictionary<int, LargestPack>();
        try
        {
            // An empty list returns an empty map at once, while null means every product.
            if (productIds is { Count: 0 }) return map;

            // Single-unit default rows are fetched too, so the any-default flags cover the whole
            // product group, not only multi-unit rows.
            var q = _context.ProductPackagings
                .AsNoTracking()
                .Where(p => p.UnitsCount > 1 || p.IsDefault || p.IsDefaultPurchases);
            // Distinktní Id + globální omezení (SqlParameter limit 2100): duplicity by bez
            // Distinct mohly limit překročit. Pro velké seznamy přejdeme na in-memory
            // Contains — query pak nedrží stovky/tisíce parametrů.
            System.Collections.Generic.HashSet<int>? wanted = null;
            if (productIds != null)
            {
                var ids = productIds.Distinct().ToList();
                // Above 500 distinct ids, the query loads all matching packagings and `wanted`
                // filters them in memory at the loop.
                if (ids.Count <= LargestPackIdBatch) q = q.Where(p => ids.Contains(p.ProductId));
                else wanted = ids.ToHashSet();
            }
            var rows = await q.Select(p => new
            {
                p.ProductId, p.Id, p.UnitsCount, p.Name, p.SalePrice, p.SortOrder,
                p.PriceLocked, p.LockedMargin, p.IsActive, p.IsDefault, p.ShowInPurchases, p.IsDefaultPurchases
            }).ToListAsync().ConfigureAwait(false);
            foreach (var g in rows.Where(r => wanted == null || wanted.Contains(r.ProductId)).GroupBy(r => r.ProductId))
            {
                // Ties are broken in order: two 12-unit packs go to the lower SortOrder, then the
                // lower Id.
                var top = g.Where(r => r.UnitsCount > 1)
                    .OrderByDescending(r => r.UnitsCount).ThenBy(r => r.SortOrder).ThenBy(r => r.Id)
                    .FirstOrDefault();
                // A product whose only rows are single-unit defaults gets no entry.
                if (top != null)
                    map[g.Key] = new LargestPack(top.UnitsCount, top.Name ?? string.Empty, top.SalePrice,
                        top.PriceLocked || top.LockedMargin.HasValue, !top.IsActive, g.Any(r => r.IsDefault),
                        !top.ShowInPurchases, g.Any(r => r.IsDefaultPurchases));
            }
        }
        catch { }
        // On an exception, the map holds only the entries added before the failure.
        return map;
    }

    // Jediný dotaz do DB (Max/Count po produktech) místo N*(1 + K).
    public async Task<Dictionary<int, (int Factor, int Barcodes)>> GetPackagingSummaryAsync(int? productId = null)
    {
        try
        {
            var query = _context.ProductPackagings.AsNoTracking().Where(p => p.UnitsCount > 1);
            // A null id aggregates over all products.
            if (productId.HasValue) query = query.Where(p => p.ProductId == productId.Value);
            var rows = await query.GroupBy(p => p.ProductId)
                .Select(g => new { ProductId = g.Key, Units = g.Max(p => p.UnitsCount), Count = g.Count() })
                .ToListAsync();
            // Packs of 6 and 24 units give (24, 2); products without multi-unit packs are absent.
            return rows.ToDictionary(r => r.ProductId, r => (r.Units, r.Count));
        }
        catch { return new Dictionary<int, (int Factor, int Barcodes)>(); }
    }

    // Jediný dotaz na nákupní ceny (Product.PurchasePrice) pro celou skupinu.
    public async Task<Dictionary<int, decimal>> GetPurchasePricesAsync(IEnumerable<int>? productIds)
    {
        // Null input, non-positive ids and duplicates yield no query parameters.
        var ids = productIds?.Where(id => id > 0).Distinct().ToList() ?? new List<int>();
        if (ids.Count == 0) return new Dictionary<int, decimal>();
        // With no catch here, query errors reach the caller; ids missing from Products are absent
        // from the result.
        return await _context.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.PurchasePrice })
            .ToDictionaryAsync(p => p.Id, p => p.PurchasePrice);
    }
}
