/*
 * Copies each product's largest-packaging reading onto its display fields, and clears those fields
 * when a product has no reading so that old values do not remain.
 */
using System.Collections.Generic;
using pos_app.Models;
using pos_app.Shared.Services;

namespace pos_app.Shared.Helpers;

/// <summary>
/// نسخ بيانات «علبة/صندوق» من قراءة جماعية إلى الصنف المعروض.
/// تُنسَخ القراءة كلها إن وُجِدت، وإلا تُمسح — لأنها محفوظة على الصنف.
/// </summary>
public static class LargestPackFill
{
    public static void Apply(IEnumerable<Product> products,
        IReadOnlyDictionary<int, LargestPack> packs)
    {
        // Products missing from the dictionary are cleared, not skipped.
        foreach (var p in products)
            Apply(p, packs.TryGetValue(p.Id, out var w) ? w : null);
    }

    public static void Apply(Product product, LargestPack? pack)
    {
        product.LargestPackagingName = pack?.Name;
        // With no pack, the name becomes null, the price and units become 0, and the purchases
        // flag is false, because a null pack fails the property pattern.
        product.LargestPackagingSalePrice = pack?.SalePrice ?? 0m;
        // تظهر في المشتريات ما لم تُخفَ عنها ولم تكن غيرها افتراضية الشراء.
        product.LargestPackagingInPurchases = pack is { PurchaseHidden: false, OtherPurchaseDefault: false };
        product.LargestPackaging = pack?.Units ?? 0;
    }
}
