/*
 * Finds the active product behind a scanned code by querying products whose own code, a variant's
 * code or, optionally, a packaging unit's code equals the trimmed input. Both public entry points
 * lead into one private overload, and the product-only entry passes withPackaging false so
 * packaging codes are never queried. An in-memory pass then picks one match by kind precedence and
 * lowest id.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Helpers
{
    public static class BarcodeResolver
    {
        /// <summary>
        /// Returns only the product, so a code found solely on a variant still yields that
        /// variant's product.
        /// </summary>
        public static async Task<Product?> ResolveProductAsync(AppDbContext context, string barcode)
        {
            BarcodeMatch? m = await ResolveAnyAsync(context, barcode, false, false);
            return m?.Product;
        }

        /// <summary>
        /// Packaging units whose IsActive is false are matched only when includeHiddenPackaging is
        /// true.
        /// </summary>
        public static Task<BarcodeMatch?> ResolveAnyAsync(AppDbContext context, string barcode,
            bool includeHiddenPackaging = false)
            => ResolveAnyAsync(context, barcode, includeHiddenPackaging, true);

        private static async Task<BarcodeMatch?> ResolveAnyAsync(AppDbContext context, string barcode,
            bool includeHiddenPackaging, bool withPackaging)
        {
            // Null, empty or blank input returns null without touching the database.
            if (string.IsNullOrWhiteSpace(barcode)) return null;
            string code = barcode.Trim();

            List<Row> rows;
            if (withPackaging)
            {
                // For each product, the projection keeps only its lowest-id variant and lowest-id
                // packaging carrying the code, so one product yields one row.
                rows = await context.Products.AsNoTracking()
                    .Where(p => p.IsActive
                        && (p.Barcode == code
                            || p.Variants.Any(v => v.Barcode == code)
                            || p.Packagings.Any(k => k.Barcode == code && (includeHiddenPackaging || k.IsActive))))
                    .Select(p => new Row
                    {
                        Product = p,
                        Variant = p.Variants.Where(v => v.Barcode == code).OrderBy(v => v.Id).FirstOrDefault(),
                        Packaging = p.Packagings.Where(k => k.Barcode == code && (includeHiddenPackaging || k.IsActive))
                                     .OrderBy(k => k.Id).FirstOrDefault()
                    })
                    .ToListAsync();
            }
            else
            {
                rows = await context.Products.AsNoTracking()
                    .Where(p => p.IsActive
                        && (p.Barcode == code || p.Variants.Any(v => v.Barcode == code)))
                    .Select(p => new Row
                    {
                        Product = p,
                        Variant = p.Variants.Where(v => v.Barcode == code).OrderBy(v => v.Id).FirstOrDefault()
                    })
                    .ToListAsync();
            }

            if (rows.Count == 0) return null;

            // Jerarquía determinista: producto > variante > empaque, por Id mínimo.
            Row? r = rows.Where(r => r.Product.Barcode == code).OrderBy(r => r.Product.Id).FirstOrDefault();
            // Product-code hits beat everything: if product 7 has the code and product 3's variant
            // 12 also has it, product 7 is returned as Kind Product.
            if (r != null) return new BarcodeMatch { Product = r.Product, Kind = BarcodeMatchKind.Product };

            // Variant precedence compares variant ids across all rows, not product ids.
            Row? rv = rows.Where(r => r.Variant != null).OrderBy(r => r.Variant!.Id).FirstOrDefault();
            if (rv != null)
            {
                // Sets the variant's Product reference to the loaded product so callers can reach
                // it from the variant.
                rv.Variant!.Product = rv.Product;
                return new BarcodeMatch
                {
                    Product = rv.Product, Kind = BarcodeMatchKind.Variant, Variant = rv.Variant
                };
            }

            Row? rk = rows.Where(r => r.Packaging != null).OrderBy(r => r.Packaging!.Id).FirstOrDefault();
            if (rk != null)
            {
                rk.Packaging!.Product = rk.Product;
                return new BarcodeMatch
                {
                    Product = rk.Product, Kind = BarcodeMatchKind.Packaging, Packaging = rk.Packaging
                };
            }

            return null;
        }

        /// <summary>
        /// Packaging stays null in product-only lookups, since that query never fills it.
        /// </summary>
        private sealed class Row
        {
            public Product Product { get; init; } = null!;
            public ProductVariant? Variant { get; init; }
            public ProductPackaging? Packaging { get; init; }
        }
    }
}
