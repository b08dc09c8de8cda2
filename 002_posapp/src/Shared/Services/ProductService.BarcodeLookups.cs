/*
 * Answers barcode lookups for the catalogue. FindLiveBarcodeOwnerAsync checks variants of active
 * products first, then active products' own barcodes, and returns the owner with its other live
 * codes so a duplicate can be reported. The stock snapshot reads one line per active product.
 * Every query uses AsNoTracking, so nothing returned is tracked by _context.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Helpers;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace pos_app.Shared.Services;

public partial class ProductService : IProductService
{
    #region Live barcode owner

    /// <summary>
    /// Finds which active product holds <paramref name="code"/>, either through one of
    /// its variants or through its own barcode. Returns null when no active product
    /// holds it (a free code).
    /// </summary>
    private async Task<LiveBarcodeOwner?> FindLiveBarcodeOwnerAsync(string code, int exceptProductId = 0)
    {
        // 1. A variant of an active product holds the code.
        var holder = await _context.ProductVariants.AsNoTracking()
            .Where(v => v.Barcode == code && v.ProductId != exceptProductId && v.Product.IsActive)
            .OrderBy(v => v.Id)
            .Select(v => new { v.ProductId, v.VariantName })
            .FirstOrDefaultAsync();

        // The product's own barcode is checked only when no variant matched; with no match,
        // FirstOrDefaultAsync yields 0 for the int id.
        int ownerId = holder?.ProductId
            ?? await _context.Products.AsNoTracking()
                .Where(p => p.Barcode == code && p.IsActive && p.Id != exceptProductId)
                .Select(p => p.Id)
                .FirstOrDefaultAsync();

        // Zero or less means neither query found a holder, so the code is free.
        if (ownerId <= 0) return null;

        // The variant query carried only the product id, so the product's name, barcode, quantity
        // and price are loaded here.
        var owner = await _context.Products.AsNoTracking()
            .Where(x => x.Id == ownerId)
            .Select(x => new { x.Id, x.Name, x.Barcode, x.Quantity, x.SalePrice })
            .FirstOrDefaultAsync();

        if (owner == null) return null;

        // Every code on the holder that is live and isn't the one being asked about.
        var raw = await _context.ProductVariants.AsNoTracking()
            .Where(v => v.ProductId == ownerId)
            .OrderBy(v => v.Id)
            .Select(v => v.Barcode)
            .ToListAsync();

        var others = new List<string>();
        foreach (var b in raw)
        {
            // Codes are trimmed, then blanks, dead codes, the queried code itself and SameCode
            // repeats are dropped; for example, a null or all-space variant barcode becomes empty
            // and is skipped.
            var c = (b ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(c) || DeadBarcode.IsDead(c) || SameCode(c, code)) continue;
            if (others.Any(o => SameCode(o, c))) continue;
            others.Add(c);
        }

        // And the product's own barcode too, so a caller asking about a variant sees
        // the product's code as taken as well.
        var own = (owner.Barcode ?? string.Empty).Trim();
        if (own.Length > 0 && !DeadBarcode.IsDead(own) && !SameCode(own, code) && !others.Any(o => SameCode(o, own)))
        {
            // Inserting at index 0 keeps the product's own code ahead of the variant codes.
            others.Insert(0, own);
        }

        return new LiveBarcodeOwner
        {
            ProductId = owner.Id,
            Name = owner.Name ?? string.Empty,
            OwnBarcode = own,
            Quantity = owner.Quantity,
            SalePrice = owner.SalePrice,
            VariantName = holder?.VariantName,
            Others = others
        };
    }
    #endregion

    #region Parent stock line
    public async Task<List<(int Id, string Barcode, bool HasVariants, double TotalStock)>> GetActiveStockSnapshotAsync()
    {
        var rows = await _context.Products.AsNoTracking()
            .Where(p => p.IsActive)
            .Select(p => new { p.Id, p.Barcode, p.IsGrouped, p.Quantity })
            .ToListAsync();
        // A null barcode becomes an empty string, and the quantity is widened to double for the
        // tuple.
        return rows.Select(p => (p.Id, p.Barcode ?? string.Empty, p.IsGrouped, (double)p.Quantity)).ToList();
    }
    #endregion
}
