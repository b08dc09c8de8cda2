/*
 * Applies shared cart rules: it prices packagings from the product's unit price and picks a
 * default packaging. It also finds which existing line an added item should join, and updates each
 * line's count of the same product's units held on other lines. Lines count as the same product
 * when their ProductBarcode is equal.
 */
using System.Collections.Generic;
using System.Linq;
using pos_app.Models;

namespace pos_app.Shared.Helpers;

/// <summary>
/// قواعد أسطر السلة المشتركة: أسعار العبوات، والعبوة الافتراضية، واختيار السطر عند الإضافة،
/// وتقسيم وحدات الصنف بين أسطره.
/// </summary>
public static class CartLineRule
{
    /// <summary>سعر كل عبوة مشتقّاً من سعر الوحدة.</summary>
    public static void NormalizePrices(
        IEnumerable<ProductPackaging> packagings, Product product)
    {
        foreach (var p in packagings)
        {
            // A one-unit packaging always takes the unit price. Larger packagings are recomputed
            // by PackagingListRule.Proportional only when the product is not fixed-price;
            // otherwise their stored price is left unchanged.
            if (p.UnitsCount == 1)
                p.SalePrice = product.SalePrice;
            else if (!product.IsFixedPrice)
                p.SalePrice = PackagingListRule.Proportional(product.SalePrice, p.UnitsCount);
        }
    }

    /// <summary>العبوة الافتراضية: المعلَّمة افتراضيةً، وإلا الأكبر أو الأصغر مما يسعه المخزون.</summary>
    public static ProductPackaging? DefaultPackaging(
        IReadOnlyCollection<ProductPackaging> packagings,
        bool useLargest, double? stockLimit = null)
    {
        var d = packagings.FirstOrDefault(p => p.IsDefault);
        // An explicitly marked default wins even if it exceeds the stock limit.
        if (d is not null) return d;
        // With a stock limit, only packagings whose units fit are kept. For example, a limit of 5
        // with packs of 1, 6 and 12 leaves only the 1.
        var pool = stockLimit is { } s
            ? packagings.Where(p => p.UnitsCount <= s).ToList()
            : packagings.ToList();
        // If nothing fits, all packagings are used instead so that a packaging is still chosen. An
        // empty collection returns null.
        var basis = pool.Count > 0 ? pool : packagings;
        return useLargest
            ? basis.OrderByDescending(p => p.UnitsCount).FirstOrDefault()
            : basis.OrderBy(p => p.UnitsCount).FirstOrDefault();
    }

    /// <summary>السطر مربوط بعبوة لكن لا عبوات متاحة له.</summary>
    public static bool NeedsPackagings(ICartLine line)
        => line.AvailablePackagings.Count == 0 && line.PackagingId.HasValue;

    // السطر بعدد الوحدات المطلوب؛ وإن لم يوجد ولم تُمسح عبوة، فأوّل سطرٍ عبوته بلا باركود.
    public static T? LineFor<T>(
        IReadOnlyList<T> productLines, int targetUnits, bool packagingScanned)
        where T : class, ICartLine
    {
        var exact = productLines.FirstOrDefault(l => l.PackagingUnits == targetUnits);
        // When a packaging was scanned, only an exact unit match counts, so no match returns null.
        // Otherwise the search falls back to a line whose packaging has no barcode.
        if (exact is not null || packagingScanned) return exact;
        return productLines.FirstOrDefault(ReachedBySpaceOnly);
    }

    /// <summary>
    /// True when the packaging matching the line's units has no barcode, or when no packaging
    /// matches at all.
    /// </summary>
    private static bool ReachedBySpaceOnly(ICartLine line)
        => string.IsNullOrWhiteSpace(line.AvailablePackagings
            .FirstOrDefault(p => p.UnitsCount == line.PackagingUnits)?.Barcode);

    /// <summary>
    /// Sums BaseUnits of the other lines with the same barcode. Lines are compared by reference, so
    /// only this instance is excluded.
    /// </summary>
    public static double OtherUnits<T>(IEnumerable<T> items, T line) where T : class, ICartLine
        => items
            .Where(i => !ReferenceEquals(i, line) && i.ProductBarcode == line.ProductBarcode)
            .Sum(i => i.BaseUnits);

    /// <summary>يجمع الأسطر حسب الصنف ويضع لكل سطر وحدات صنفه في الأسطر الأخرى.</summary>
    public static void RefreshShares(IEnumerable<ICartLine> lines)
    {
        foreach (var g in lines.GroupBy(l => l.ProductBarcode))
        {
            var member = g.ToList();
            // A lone line gets 0 directly. Two lines holding 6 and 2 units get 2 and 6.
            foreach (var l in member)
                l.UnitsOnOtherLines = member.Count == 1 ? 0 : OtherUnits(member, l);
        }
    }
}
