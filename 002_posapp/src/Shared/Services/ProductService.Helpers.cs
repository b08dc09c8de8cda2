/*
 * Holds private helpers for the product service. Number searches load candidate products and keep
 * those whose barcode ends with the number or whose name or variant names match the search words.
 * Pack sale price writes are followed by an audit entry and a chat notification. SQL Server and
 * SQLite column expressions are built to fold listed characters before comparison, and barcode
 * clash texts for imports are worded here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services;

public partial class ProductService : IProductService
{
    internal static int LastSearchCandidateCountForTest = -1;

    /// <summary>
    /// Each character is replaced by its paired string; an empty string removes the character. The
    /// SQL builders below apply these in array order.
    /// </summary>
    private static readonly (char From, string To)[] SearchNormalizePairs =
    {
        ('أ', "ا"), ('إ', "ا"), ('آ', "ا"), ('ء', "ا"),
        ('ؤ', "و"), ('ئ', "ي"), ('ى', "ي"), ('ة', "ه"),
        ('\u0640', ""),
        ('\u064B', ""), ('\u064C', ""), ('\u064D', ""), ('\u064E', ""), ('\u064F', ""),
        ('\u0650', ""), ('\u0651', ""), ('\u0652', ""), ('\u0653', ""), ('\u0654', ""),
        ('\u0655', ""), ('\u0656', ""), ('\u0657', ""), ('\u0658', ""), ('\u0670', ""),
    };

    private string ImportBarcodeClashText(IEnumerable<string> barcodes)
    {
        try
        {
            // Detaches every tracked entity, so the lookups below read the database and any
            // unsaved tracked changes in this context are dropped.
            _context.ChangeTracker.Clear();
            foreach (string barcode in barcodes)
            {
                string? holder = DescribeBarcodeHolder(barcode);
                if (holder != null)
                    return $"لم يُضف شيء: الباركود {barcode} {holder} — أُضيف من جهازٍ آخر بعد فحص الملف. أعد رفع الملف ليُفحص من جديد.";
            }
        }
        catch
        {
        }
        // Reached when no listed barcode has a holder or a lookup throws, giving a generic message
        // that names no barcode.
        return "لم يُضف شيء: أحد الباركودات أُضيف للتوّ من جهازٍ آخر. أعد رفع الملف ليُفحص من جديد.";
    }

    private async Task<List<Product>> SearchNumberInNamesAsync(string number, List<string> searchWords, string[] keepAlWords, int? categoryId, List<Product>? fullLoad)
    {
        LastSearchUsedNumberFallbackForTest = true;
        string[] words = searchWords.ToArray();
        // Uses the caller's preloaded list first, then the narrower candidate load, and only when
        // that returns null falls back to every active product in the category.
        List<Product> candidates = fullLoad
            ?? await TryLoadSearchCandidatesAsync(number, ArabicTextHelper.SearchType.NumericOnly, searchWords, categoryId, true)
            ?? await BuildCategoryFilteredQuery(categoryId).ToListAsync();
        return candidates
            .Where(p => NumberInProduct(p, number, words, keepAlWords))
            .OrderByDescending(p => p.UpdatedAt)
            .ToList();
    }

    /// <summary>
    /// Matches on a barcode suffix, so number "123" matches barcode "4000123". For grouped products
    /// each variant's barcode and non-empty variant name are tested the same way.
    /// </summary>
    private static bool NumberInProduct(Product p, string number, string[] words, string[] keepAlWords)
    {
        if (p.Barcode.EndsWith(number, StringComparison.OrdinalIgnoreCase))
            return true;
        if (ArabicTextHelper.MatchesWords(p.Name, words, keepAlWords))
            return true;
        return p.IsGrouped && p.Variants != null && p.Variants.Any(v =>
            v.Barcode.EndsWith(number, StringComparison.OrdinalIgnoreCase) ||
            (!string.IsNullOrEmpty(v.VariantName) && ArabicTextHelper.MatchesWords(v.VariantName, words, keepAlWords)));
    }

    private Task<(string, bool, decimal)> ApplyPackSaleAsync(int productId, PackSaleEdit pack, DateTime stamp)
        => PackSaleWriter.ApplyAsync(_context, productId, pack.Units, pack.Price, stamp);

    private static void AfterPackSaleWritten(Product product, PackSaleEdit pack, decimal oldPrice, string? actor)
    {
        // Decimal rounding is to even, so 12.345 is logged and announced as 12.34.
        decimal newPrice = Math.Round(pack.Price, 2);
        // The audit and the notification sit in separate try blocks, so a failure in one does not
        // stop the other.
        try
        {
            AuditService.Log("ProductPackagingSave", "ProductPackaging", product.Id, product.Name,
                new { pack.Units, Price = newPrice, OldPrice = oldPrice, By = actor });
        }
        catch
        {
        }
        try
        {
            // Invariant culture keeps '.' as the decimal separator whatever the UI culture.
            CultureInfo inv = CultureInfo.InvariantCulture;
            // The named actor wins, then the logged-in user, then a fixed default label.
            string by = actor ?? App.CurrentUser?.Username ?? "المدير الافتراضي";
            WhatsAppService.Instance.NotifyProductPackagingChange(product,
                $"سعر بيع التعبئة {pack.Units}: {oldPrice.ToString("0.00", inv)} ← {newPrice.ToString("0.00", inv)}", by, null);
        }
        catch
        {
        }
    }

    private IQueryable<Product> BuildCategoryFilteredQuery(int? categoryId)
    {
        IQueryable<Product> query = _context.Products.AsNoTracking().Include(p => p.Variants).Where(p => p.IsActive);
        if (categoryId.HasValue)
        {
            // A category id of -1 selects products with no category; a null id leaves the filter
            // off. Only active products are returned, with variants loaded and no tracking.
            query = categoryId.Value == -1
                ? query.Where(p => p.CategoryId == null)
                : query.Where(p => p.CategoryId == categoryId.Value);
        }
        return query;
    }

    private static string SqlNormalizeColumn(string column)
    {
        // Binary collation makes each REPLACE match exact characters rather than collation-equal
        // ones.
        string expr = "(" + column + " COLLATE Latin1_General_100_BIN2)";
        foreach (var (from, to) in SearchNormalizePairs)
            expr = $"REPLACE({expr}, N'{from}', N'{to}')";
        foreach (var (spelling, alternate) in ArabicTextHelper.SpellingPairs)
            expr = $"REPLACE(REPLACE({expr}, N'{alternate}', N'{spelling}'), N'{spelling}', N'{spelling} {alternate}')";
        return "LOWER(" + expr + ")";
    }

    private static string SqliteNormalizeColumn(string column)
    {
        // No COLLATE clause is added; the same replace chain as the SQL Server version follows.
        string expr = column;
        foreach (var (from, to) in SearchNormalizePairs)
            expr = $"REPLACE({expr}, '{from}', '{to}')";
        foreach (var (spelling, alternate) in ArabicTextHelper.SpellingPairs)
            expr = $"REPLACE(REPLACE({expr}, '{alternate}', '{spelling}'), '{spelling}', '{spelling} {alternate}')";
        return "LOWER(" + expr + ")";
    }

    private static bool HasNonAsciiCasedChar(string s)
    {
        foreach (char c in s)
        {
            // True only for a non-ASCII character that changes under invariant casing, such as
            // 'É'; uncased letters like Arabic ones leave the result false.
            if (c > 127 && (char.ToUpperInvariant(c) != c || char.ToLowerInvariant(c) != c))
                return true;
        }
        return false;
    }

    private sealed record AbsorbedOwner(int Id, string Name, string Barcode, double Quantity);

    private sealed record DetachedBarcode(int SourceId, string SourceName, string Barcode, string PromotedBarcode, int Remaining);

    private sealed class BarcodeRelease
    {
        /// <summary>
        /// Sums only absorbed owners; detached barcodes add no quantity.
        /// </summary>
        public double MovedQuantity => Absorbed.Sum(a => a.Quantity);
        public bool Any => Absorbed.Count + Detached.Count > 0;
        /// <summary>
        /// Starts true, so a release counts as successful unless code sets it false.
        /// </summary>
        public bool Success { get; set; } = true;
        public string Message { get; set; } = string.Empty;
        public List<AbsorbedOwner> Absorbed { get; } = new();
        public List<DetachedBarcode> Detached { get; } = new();
    }

    private sealed class LiveBarcodeOwner
    {
        public int ProductId { get; set; }
        public double Quantity { get; set; }
        public decimal SalePrice { get; set; }
        public string? VariantName { get; set; }
        /// <summary>
        /// True when the owner has no barcode besides the one being released.
        /// </summary>
        public bool WouldBeEmptied => Others.Count == 0;
        public string Name { get; set; } = string.Empty;
        public string OwnBarcode { get; set; } = string.Empty;
        public List<string> Others { get; set; } = new();
    }
}
