/*
 * The two rename steps DeadBarcodeHolders runs: a deleted product's barcode moves to its retired
 * form, and a variant left on a dead product takes the first retired form no other variant holds.
 * Each step writes one row straight to the database and returns how many rows it changed.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services;

public static partial class DeadBarcodeHolders
{
    private static Task<int> RenameDeadProductAsync(AppDbContext context, int productId, string code)
    {
        var retired = DeadBarcode.ForDeletedProduct(productId, code);
        return context.Products
            .Where(p => p.Id == productId && !p.IsActive && p.Barcode == code)
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.Barcode, retired));
    }

    private static async Task<int> RenameDeadVariantAsync(AppDbContext context, int productId, int variantId, string code)
    {
        foreach (var retired in DeadBarcode.VariantCandidates(productId, variantId, code))
        {
            if (await context.ProductVariants.AnyAsync(v => v.Barcode == retired && v.Id != variantId)) continue;
            return await context.ProductVariants
                .Where(v => v.Id == variantId && v.Barcode == code)
                .ExecuteUpdateAsync(s => s.SetProperty(v => v.Barcode, retired));
        }
        return 0;
    }
}
