/*
 * Turns a barcode scanned during an audit into a phone lookup result: the product or variant name,
 * its stock, any earlier count in that audit and a hint naming products merged into it after that
 * count. It returns a result for every outcome, including invalid input and database failures, so
 * it never throws to the caller. GetMergedSinceAsync finds deactivated products whose barcode
 * carries the _MERGED_ prefix and keeps only those whose original barcode now belongs to a
 * different live product.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services;

public partial class InventoryAuditService : IInventoryAuditService
{
    /// <summary>بحث الهاتف عن باركود أثناء الجرد: الصنف، رصيده، وعدّه السابق إن وُجد.</summary>
    private async Task<PhoneLookupResult> LookupAsync(int auditId, string? barcode, Func<string?, int?, string?, bool> countedByMe)
    {
        // Any exception becomes a Failed result, so the phone always gets a message instead of an
        // error.
        try
        {
            var code = (barcode ?? string.Empty).Trim();
            // Empty input and codes over 60 characters are rejected here, before any database
            // query runs.
            if (code.Length == 0 || code.Length > 60)
                return new PhoneLookupResult { Message = "الباركود غير صالح" };

            var match = await BarcodeResolver.ResolveAnyAsync(_context, code, true);
            if (match == null)
            {
                // تجربة الصيغة المقابلة (UPC/EAN) للباركود نفسه.
                var twin = UpcEanTwin(code);
                // UpcEanTwin can return null, and the second lookup runs only when it gives an
                // alternative form.
                if (twin != null)
                    match = await BarcodeResolver.ResolveAnyAsync(_context, twin, true);
            }
            if (match == null)
                return new PhoneLookupResult { Message = "الباركود غير مسجّل في المخزون" };

            var product = match.Product;
            var name = product.Name ?? string.Empty;
            // A variant's name is appended to the product name only when the variant name has
            // non-blank text.
            if (match.IsVariant && !string.IsNullOrWhiteSpace(match.Variant?.VariantName))
                name = name + " — " + match.Variant.VariantName;

            var (count, stock) = await StocktakeRules.ReadCountAndStockAsync<LookupCount>(
                () => ReadLookupCountAsync(auditId, product.Id),
                () => ReadLookupStockAsync(product.Id));

            var variantCount = await _context.ProductVariants
                .AsNoTracking()
                .CountAsync(v => v.ProductId == product.Id);

            string? mergedHint = null;
            if (count != null)
            {
                // A count with no CountedAt passes DateTime.MinValue as the cutoff.
                var merged = await GetMergedInAfterCountAsync(auditId, product.Id, count.CountedAt ?? DateTime.MinValue);
                if (merged.Count > 0)
                    mergedHint = StocktakeProductLine.MergedAfterCountHint(merged.Select(m => m.AbsorbedName));
            }

            // Barcode echoes the trimmed scanned code, even when only its twin matched.
            // PackagingUnits falls back to 1 when UnitsCount is null or below 1. GroupedVariants
            // is 3 for a product with 3 variants. With one variant it is 1 only when the scan hit
            // that variant, and otherwise 0.
            return new PhoneLookupResult
            {
                Found = true,
                ProductId = product.Id,
                Name = name,
                Barcode = code,
                PackagingUnits = match.IsPackaging ? Math.Max(1, match.Packaging?.UnitsCount ?? 1) : 1,
                GroupedVariants = variantCount >= 2 || (variantCount >= 1 && match.IsVariant) ? variantCount : 0,
                StockQuantity = stock,
                AlreadyCounted = count != null,
                CountedQuantity = count?.ActualQuantity ?? 0d,
                CountedByName = count == null ? null : CounterDisplayName(count.CountedByName),
                CountedByMe = count != null && countedByMe(count.CountedBySource, count.CountedById, count.CountedByName),
                CountedAt = count?.CountedAt,
                StockBeforeCount = count == null
                    ? null
                    : StocktakeRules.ReplaceBaseline(stock, count.IsApplied, count.ActualQuantity, count.StockAtCount, count.CurrentQuantity),
                MergedAfterCount = mergedHint
            };
        }
        catch (Exception ex)
        {
            var text = DocumentNumberRule.ErrorText(ex);
            // A lost connection is recognised from the error text and gets its own message and
            // flag.
            var connectionLost = DocumentNumberRule.IsConnectionError(text);
            return new PhoneLookupResult
            {
                Failed = true,
                Message = connectionLost
                    ? "تعذّر الوصول إلى قاعدة البيانات — أعد المحاولة"
                    : "تعذّر البحث عن الباركود — أعد المحاولة",
                ConnectionLost = connectionLost
            };
        }
    }

    /// <summary>الأصناف المدموجة منذ تاريخ معيّن والتي ما زال باركودها الأصلي مملوكًا لصنف حيّ آخر.</summary>
    private async Task<List<MergedProduct>> GetMergedSinceAsync(DateTime since)
    {
        var rows = await _context.Products
            .AsNoTracking()
            .Where(p => !p.IsActive && p.DeletedAt != null && p.DeletedAt >= since && p.Barcode != null && p.Barcode.StartsWith("_MERGED_"))
            .Select(p => new { p.Id, p.Name, p.Barcode, p.DeletedAt })
            .ToListAsync();

        // Rows are checked for the prefix again in memory with an ordinal comparison, independent
        // of database collation. Rows whose original barcode comes back blank are dropped.
        // DeletedAt is known to be non-null from the query filter.
        var dead = rows
            .Where(p => p.Barcode != null && p.Barcode.StartsWith("_MERGED_", StringComparison.Ordinal))
            .Select(p => new { p.Id, p.Name, Original = DeadBarcode.Original(p.Barcode, p.Id), MergedAt = p.DeletedAt!.Value })
            .Where(p => !string.IsNullOrWhiteSpace(p.Original))
            .ToList();

        // When nothing qualifies, this returns early and skips the owner query.
        if (dead.Count == 0)
            return new List<MergedProduct>();

        // Each original barcode is looked up once, even if several dead products share it.
        var owners = await LiveOwnersOfAsync(dead.Select(d => d.Original).Distinct(StringComparer.Ordinal).ToList());

        var result = new List<MergedProduct>(dead.Count);
        foreach (var item in dead)
        {
            // A merge is reported only when a live owner exists and is a product other than the
            // dead one.
            if (owners.TryGetValue(item.Original, out var owner) && owner.Item1 != item.Id)
                result.Add(new MergedProduct(item.Id, item.Name ?? string.Empty, item.Original, item.MergedAt, owner.Item1, owner.Item2));
        }
        return result;
    }
}
