/*
 * Gives ProductService a helper that lists a product's usable variant barcodes and a bulk
 * repricing operation. The repricing builds a plan, then walks its rows: missing, costless,
 * unchanged and locked products are only counted, and the rest get a new sale price. When locking
 * is requested, each successful write is followed by a margin lock. The helper reads variants
 * untracked in Id order and moves the product's own barcode to the end.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services;

public partial class ProductService : IProductService
{
    /// <summary>
    /// باركودات المتغيّرات الصالحة للصنف (بلا فراغ ولا باركود ميّت ولا تكرار)،
    /// مع باركود الصنف نفسه في آخر القائمة.
    /// </summary>
    private async Task<List<AdoptBarcode>> CollectAdoptableBarcodesAsync(int productId, string? ownBarcode)
    {
        var variants = await _context.ProductVariants
            .AsNoTracking()
            .Where(v => v.ProductId == productId)
            .OrderBy(v => v.Id)
            .Select(v => new { v.Barcode, v.VariantName, v.SoldQuantity })
            .ToListAsync();

        var own = (ownBarcode ?? string.Empty).Trim();
        var result = new List<AdoptBarcode>();
        AdoptBarcode? ownEntry = null;

        foreach (var variant in variants)
        {
            var code = (variant.Barcode ?? string.Empty).Trim();
            // Blank, dead and already-kept codes are dropped, so for duplicates the first variant
            // in Id order wins; SameCode decides what counts as equal.
            if (code.Length == 0 || DeadBarcode.IsDead(code) || result.Any(x => SameCode(x.Barcode, code)))
                continue;

            var entry = new AdoptBarcode(code,
                string.IsNullOrWhiteSpace(variant.VariantName) ? null : variant.VariantName.Trim(),
                variant.SoldQuantity);
            // The own barcode is held back instead of added, so it lands last even if its variant
            // came first.
            if (SameCode(code, own))
                ownEntry ??= entry;
            else
                result.Add(entry);
        }

        // When no variant carries the own barcode, it is still listed with no name and zero sold,
        // unless it is blank or dead.
        if (ownEntry == null && own.Length > 0 && !DeadBarcode.IsDead(own))
            ownEntry = new AdoptBarcode(own, null, 0);
        if (ownEntry != null)
            result.Add(ownEntry);

        return result;
    }

    /// <summary>تطبيق نسبة الربح على مجموعة أصناف محدّدة: سعر البيع = التكلفة × (1 + الربح٪).</summary>
    public async Task<BulkProfitResult> ApplyProfitMarginAsync(IReadOnlyCollection<int> productIds, double marginPercent, bool lockMargin)
    {
        var res = new BulkProfitResult();
        var plan = await PlanProfitMarginAsync(productIds, marginPercent, lockMargin);
        foreach (var row in plan.Rows)
        {
            switch (row.Kind)
            {
                case ProfitPlanKind.Missing: res.Missing++; break;
                case ProfitPlanKind.NoCost: res.SkippedNoCost++; break;
                case ProfitPlanKind.Unchanged: res.Unchanged++; break;
                case ProfitPlanKind.Locked: res.Locked++; break;
                default:
                    var r = await UpdateProductFieldsAsync(new ProductEdit
                    {
                        ProductId = row.ProductId,
                        Fields = ProductField.SalePrice,
                        Values = new Product { SalePrice = row.MarginPrice!.Value }
                    });
                    // A failed write counts as Failed, keeps only the first message, and skips the
                    // lock.
                    if (!r.Success) { res.Failed++; if (res.FirstError == null) res.FirstError = r.Message; break; }
                    res.Updated++;
                    // The lock uses NewSale when the plan supplies one, otherwise the margin
                    // price; a false result adds to Failed after Updated was already counted.
                    if (lockMargin && await SetPieceMarginLockAsync(row.ProductId, (decimal)marginPercent, row.NewSale ?? row.MarginPrice!.Value))
                        res.LockedNow++;
                    else if (lockMargin) { res.Failed++; if (res.FirstError == null) res.FirstError = "تعذّر قفل النسبة"; }
                    break;
            }
        }
        return res;
    }
}
