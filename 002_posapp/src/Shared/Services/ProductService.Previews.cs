/*
 * Builds read-only results and writes nothing to the database. PlanProfitMarginAsync loads
 * products and their packagings without tracking. It then sorts each requested id into one row
 * kind (Missing, Locked, NoCost, Unchanged or Change), with ProductEditRule and PackagingRepricer
 * working out the prices. PreviewAdoptProductAsync reads one product and asks CollectAdoptableBarcodesAsync for its
 * barcodes.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services;

public partial class ProductService : IProductService
{
    public async Task<ProfitMarginPlan> PlanProfitMarginAsync(IReadOnlyCollection<int> productIds,
        double marginPercent, bool lockMargin)
    {
        var plan = new ProfitMarginPlan { MarginPercent = marginPercent, LockMargin = lockMargin };
        // A null collection counts as empty, and ids of zero or less are dropped. Duplicates are
        // removed in first-seen order, and rows come out in that order.
        var ids = (productIds ?? []).Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0) return plan;

        var products = new Dictionary<int, Product>();
        var byProduct = new Dictionary<int, List<ProductPackaging>>();
        // Caps each Contains list at 500 values; for example, 1200 ids run as 500, 500 and 200.
        foreach (var part in ids.Chunk(500))
        {
            // Only active products are loaded, so inactive or unknown ids become Missing rows
            // below.
            foreach (var li in await _context.Products.AsNoTracking()
                .Where(p => part.Contains(p.Id) && p.IsActive)
                .Select(p => new { p.Id, p.Name, p.PurchasePrice, p.SalePrice, p.IsFixedPrice })
                .ToListAsync())
                products[li.Id] = new Product { Id = li.Id, Name = li.Name,
                    PurchasePrice = li.PurchasePrice, SalePrice = li.SalePrice, IsFixedPrice = li.IsFixedPrice };
            // Packagings are loaded whether active or not, ordered by Id so the lookup below picks
            // the lowest-Id single-unit packaging.
            foreach (var k in await _context.ProductPackagings.AsNoTracking()
                .Where(k => part.Contains(k.ProductId)).OrderBy(k => k.Id).ToListAsync())
            {
                if (!byProduct.TryGetValue(k.ProductId, out var pk)) byProduct[k.ProductId] = pk = [];
                pk.Add(k);
            }
        }

        decimal step = PackagingListRule.CurrentStep();
        plan.Step = step;
        foreach (var id in ids)
        {
            if (!products.TryGetValue(id, out var product)) { plan.Rows.Add(new ProfitPlanRow { ProductId = id, Kind = ProfitPlanKind.Missing }); continue; }
            var packs = byProduct.TryGetValue(id, out var pk) ? pk : [];
            // Null when the product has no packaging with UnitsCount of 1 or less.
            decimal? locked = packs.FirstOrDefault(k => k.UnitsCount <= 1)?.LockedMargin;
            var row = new ProfitPlanRow { ProductId = id, Name = product.Name,
                Purchase = product.PurchasePrice, OldSale = product.SalePrice, LockedMargin = locked };
            plan.Rows.Add(row);
            // When lockMargin is true, locked rows are still repriced.
            if (!lockMargin && locked != null) { row.Kind = ProfitPlanKind.Locked; continue; }   // поштучна упаковка з фіксованою націнкою лишається як є

            // A null target marks the row NoCost.
            if (ProductEditRule.ProfitMarginPrice(product.PurchasePrice, marginPercent, step) is not { } target)
            { row.Kind = ProfitPlanKind.NoCost; continue; }

            // Prices are compared at 3 decimals. With lockMargin, the stored lock must also equal
            // the requested percent, so a matching price with no lock still counts as a Change.
            bool same = Math.Round(target, 3) == Math.Round(product.SalePrice, 3)
                && (!lockMargin || locked == (decimal)marginPercent);
            if (same) { row.Kind = ProfitPlanKind.Unchanged; continue; }

            row.Kind = ProfitPlanKind.Change;
            row.MarginPrice = target;
            var move = PackagingRepricer.Plan(packs, product.SalePrice, target, product.PurchasePrice, product.IsFixedPrice, step);
            row.NewSale = move.ProductSale;
            // Measured on the stepped per-unit sale price, so it can differ from marginPercent.
            row.EffectiveMargin = PackagingListRule.MarginOf(product.PurchasePrice, 1, move.ProductSale);
            // Only multi-unit packs are listed, sorted by units, and each keeps its current
            // SalePrice beside the planned value.
            row.Packs = move.Moved.Where(m => m.Item1.UnitsCount > 1)
                .Select(m => new ProfitPlanPack(m.Item1.UnitsCount, m.Item2, m.Item1.SalePrice))
                .OrderBy(m => m.Units).ToList();
        }
        return plan;
    }

    public async Task<ProductAdoptPreview?> PreviewAdoptProductAsync(int sourceProductId)
    {
        var source = await _context.Products.AsNoTracking()
            .Where(p => p.Id == sourceProductId && p.IsActive)
            .Select(p => new { p.Id, p.Name, p.Barcode, p.Quantity, p.SalePrice })
            .FirstOrDefaultAsync();
        // Null when the product is missing or inactive.
        if (source == null) return null;

        // Counts only active packagings, unlike the plan, which reads all of them.
        int packagingCount = await _context.ProductPackagings.AsNoTracking()
            .CountAsync(k => k.ProductId == sourceProductId && k.IsActive);

        var preview = new ProductAdoptPreview
        {
            ProductId = source.Id,
            Name = source.Name ?? string.Empty,
            Quantity = source.Quantity,
            SalePrice = source.SalePrice,
        };
        preview.Barcodes = await CollectAdoptableBarcodesAsync(source.Id, source.Barcode);
        preview.PackagingCount = packagingCount;
        return preview;
    }
}
