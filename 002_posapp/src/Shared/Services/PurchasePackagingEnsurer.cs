/*
 * Gives each purchase line that names a product and a pack of more than one unit, but has no
 * packaging chosen, a packaging of that unit count. It first reuses an existing one, then one
 * created earlier in the same call, and otherwise adds a new one. Products and their packagings
 * are read once up front, and everything created in the call is tracked in a dictionary keyed by
 * product and unit count. The returned count includes any one-unit packagings added on the way.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Screens.Purchases.ViewModels;

namespace pos_app.Shared.Services
{
    public static class PurchasePackagingEnsurer
    {
        public const string BoxName = "صندوق";

        public static async Task<int> EnsureAsync(AppDbContext context, IReadOnlyList<PurchaseInvoiceItemViewModel> items)
        {
            // Lines that already have a packaging, or a unit count of 1 or less, are left
            // untouched.
            var targetItems = items
                .Where(i => i.ProductId.GetValueOrDefault() > 0 && i.PackagingUnits > 1 && i.PackagingId.GetValueOrDefault() <= 0)
                .ToList();
            if (targetItems.Count == 0) return 0;

            var productIds = targetItems.Select(i => i.ProductId!.Value).Distinct().ToList();
            // Only active products are loaded, so lines for inactive or unknown products are
            // skipped below.
            var products = await context.Products.AsNoTracking()
                .Where(p => productIds.Contains(p.Id) && p.IsActive)
                .Select(p => new { p.Id, p.SalePrice })
                .ToDictionaryAsync(p => p.Id, p => p.SalePrice);
            // This snapshot is never refreshed inside the loop, so packagings added in this call
            // are tracked only in createdPackagings.
            var packagings = await context.ProductPackagings.AsNoTracking()
                .Where(p => productIds.Contains(p.ProductId))
                .Select(p => new { p.Id, p.ProductId, p.UnitsCount, p.SortOrder })
                .ToListAsync();
            var packagingsByProduct = packagings.GroupBy(p => p.ProductId).ToDictionary(g => g.Key, g => g.ToList());
            var createdCount = 0;
            var createdPackagings = new Dictionary<(int ProductId, int Units), ProductPackaging>();

            foreach (var item in targetItems)
            {
                var productId = item.ProductId!.Value;
                var units = item.PackagingUnits;
                if (!products.TryGetValue(productId, out var purchasePrice)) continue;

                var rows = packagingsByProduct.TryGetValue(productId, out var existingRows) ? existingRows : new();
                // If several packagings share the unit count, the lowest Id wins.
                var exact = rows.Where(r => r.UnitsCount == units).OrderBy(r => r.Id).FirstOrDefault();
                if (exact != null)
                {
                    item.PackagingId = exact.Id;
                    continue;
                }

                if (createdPackagings.TryGetValue((productId, units), out var createdPackaging))
                {
                    item.PackagingId = createdPackaging.Id;
                    continue;
                }

                // The one-unit packaging takes the product's sale price and sort order 0. It is
                // added at most once per product, and only when neither the database nor this call
                // has one.
                if (rows.All(r => r.UnitsCount != 1) && !createdPackagings.ContainsKey((productId, 1)))
                {
                    var piece = new ProductPackaging
                    {
                        ProductId = productId,
                        Name = "قطعة",
                        UnitsCount = 1,
                        SalePrice = purchasePrice,
                        SortOrder = 0,
                        IsActive = true,
                        ShowInPurchases = true
                    };
                    await context.ProductPackagings.AddAsync(piece);
                    createdPackagings[(productId, 1)] = piece;
                    createdCount++;
                }

                // The count of keys already includes a one-unit packaging added just above. For
                // example, an existing max of 2 plus that one key gives 2 + 1 + 1 = 4.
                var sortOrder = rows.Select(r => r.SortOrder).DefaultIfEmpty(0).Max() + createdPackagings.Keys.Count(k => k.ProductId == productId) + 1;
                var packaging = new ProductPackaging
                {
                    ProductId = productId,
                    Name = BoxName,
                    UnitsCount = units,
                    SalePrice = Math.Round(purchasePrice * units, 2),
                    SortOrder = Math.Max(1, sortOrder),
                    IsActive = true,
                    ShowInPurchases = true
                };
                await context.ProductPackagings.AddAsync(packaging);
                // Saving here fills in the generated Id before it is assigned to the line, and it
                // also saves any pending one-unit packaging.
                await context.SaveChangesAsync();

                createdPackagings[(productId, units)] = packaging;
                item.PackagingId = packaging.Id;
                createdCount++;
            }

            await context.SaveChangesAsync();
            return createdCount;
        }
    }
}
