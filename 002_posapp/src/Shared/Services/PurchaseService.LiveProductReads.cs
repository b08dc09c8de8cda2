/*
 * Reads product data for purchasing in batches from the EF Core context: sale price and stock per
 * product, the live product behind a retired merged product, and the latest purchase for a
 * product's family. Every query runs without tracking. Empty input or no match gives an empty or
 * all-null result rather than an error. Retired merged products are followed by the original
 * barcode that DeadBarcode recovers. Purchase history spans the id set that MergedHeirs.WithFolded
 * builds.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace pos_app.Shared.Services
{
    public partial class PurchaseService : IPurchaseService
    {
        /// <summary>
        /// Live sale price and live stock per product, read in one batched query.
        /// </summary>
        public async Task<(Dictionary<int, decimal> Buy, Dictionary<int, decimal> Stock)> GetLiveProductDataAsync(IEnumerable<int> productIds)
        {
            // Duplicates are dropped so each id is queried once; ids with no matching product are
            // simply missing from both dictionaries.
            var ids = productIds.Distinct().ToList();
            var buy = new Dictionary<int, decimal>();
            var stock = new Dictionary<int, decimal>();
            // Empty input returns two empty dictionaries without touching the database.
            if (ids.Count == 0) return (buy, stock);

            var rows = await _context.Products.AsNoTracking()
                .Where(p => ids.Contains(p.Id))
                .Select(p => new { p.Id, p.SalePrice, p.Quantity })
                .ToListAsync();

            foreach (var r in rows)
            {
                buy[r.Id] = r.SalePrice;
                stock[r.Id] = (decimal)r.Quantity;
            }

            return (buy, stock);
        }

        public async Task<Dictionary<int, (int Id, string Name, decimal Quantity)?>> ResolveLiveProductsAsync(IEnumerable<int> productIds)
        {
            // Non-positive ids are dropped before querying, so they never become keys in the
            // result.
            var ids = productIds.Where(id => id > 0).Distinct().ToList();
            var result = new Dictionary<int, (int, string, decimal)?>();
            if (ids.Count == 0) return result;

            // Retired products only: active products are left out of the result.
            var probes = await _context.Products.AsNoTracking()
                .Where(p => ids.Contains(p.Id) && !p.IsActive)
                .Select(p => new { p.Id, p.Barcode })
                .ToListAsync();

            foreach (var probe in probes)
            {
                (int, string, decimal)? live = null;

                // Only retired products whose barcode starts with the "_MERGED_" prefix can be
                // resolved; any other retired product keeps a null entry.
                if (probe.Barcode != null && probe.Barcode.StartsWith("_MERGED_", StringComparison.Ordinal))
                {
                    var original = DeadBarcode.Original(probe.Barcode, probe.Id);
                    if (!string.IsNullOrEmpty(original))
                    {
                        // Resolve through the shared live-product resolver, keyed only
                        // by the stored original barcode.
                        var resolved = await LiveProductResolver.ResolveAsync(
                            _context, new[] { (original, 0) });
                        // The lookup is keyed only by the original barcode string; if the resolver
                        // returns nothing for it, the entry stays null.
                        if (resolved.TryGetValue(original, out var hit))
                            live = (hit.Product.Id, hit.Product.Name, (decimal)hit.Product.Quantity);
                    }
                }

                // Every retired requested id gets a key, so a null value means retired but
                // unresolved, while a missing key means active, unknown or non-positive.
                result[probe.Id] = live; // null = no usable picture
            }

            return result;
        }

        /// <summary>
        /// Supplier, date and per-unit price of the latest purchase of the product
        /// or of any product merged into it. All null when nothing is found.
        /// </summary>
        public async Task<(string? SupplierName, DateTime? PurchaseDate, decimal? UnitPrice)> GetLastPurchaseInfoAsync(int productId)
        {
            if (productId <= 0) return (null, null, null);

            try
            {
                var heirs = await MergedHeirs.LoadAsync(_context);
                // The purchase query matches any id in this set, not only productId itself.
                var family = heirs.WithFolded(new[] { productId });

                var last = await _context.PurchaseItems.AsNoTracking()
                    .Where(pi => family.Contains(pi.ProductId) && pi.Purchase != null && pi.Purchase.Supplier != null)
                    .OrderByDescending(pi => pi.Purchase.PurchaseDate)
                    .ThenByDescending(pi => pi.Id)
                    .Select(pi => new { pi.Purchase.Supplier.Name, pi.Purchase.PurchaseDate, pi.PurchasePrice, pi.PackagingUnits })
                    .FirstOrDefaultAsync();

                if (last == null) return (null, null, null);

                // Example: PurchasePrice 12 with PackagingUnits 5 gives 2.4, rounded to three
                // decimals as 2.400; zero or negative units divide by 1, returning the full price.
                var unitPrice = Math.Round(last.PurchasePrice / (last.PackagingUnits > 0 ? last.PackagingUnits : 1), 3);
                return (last.Name, last.PurchaseDate, unitPrice);
            }
            catch
            {
                // Any exception yields the same all-null tuple as finding no purchase, so callers
                // cannot tell the two apart.
                return (null, null, null);
            }
        }
    }
}
