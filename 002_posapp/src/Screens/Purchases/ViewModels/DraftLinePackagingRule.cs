/*
 * Builds the packaging choice for a draft purchase line from the unit count on the paper invoice.
 * It matches that count against the product's active packagings and derives the sale price. It
 * builds a sorted display list that includes an unsaved packaging when nothing matches, and it
 * flags how the count relates to the largest packaging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pos_app.Models;

namespace pos_app.Screens.Purchases.ViewModels;

/// <summary>
/// يطابق عدد وحدات عبوة سطر مسودة الشراء مع العبوات الفعّالة للمنتج،
/// ويحدد سعر البيع وقائمة العبوات المعروضة.
/// </summary>
public static class DraftLinePackagingRule
{
    public static DraftPackagingDecision Compose(
        int paperUnits,
        IReadOnlyList<ProductPackaging> activePackagings,
        decimal productSalePrice,
        bool isFixedPrice)
    {
        // A zero or negative count is treated as a single piece.
        if (paperUnits <= 0)
            paperUnits = 1;

        var existing = activePackagings ?? Array.Empty<ProductPackaging>();
        var matchPaper = existing.FirstOrDefault(p => p.UnitsCount == paperUnits);

        decimal salePrice;
        // The price is chosen in this order: a single piece or a fixed price uses the product
        // price, then a matching packaging's positive price, then the piece price times the units,
        // e.g. 2.50 × 12 = 30.00.
        if (paperUnits == 1)
            salePrice = productSalePrice;
        else if (isFixedPrice)
            salePrice = productSalePrice;
        else if (matchPaper != null && matchPaper.SalePrice > 0)
            salePrice = matchPaper.SalePrice;
        else
            salePrice = Math.Round(productSalePrice * paperUnits, 2);

        var pkgForPaper = matchPaper
            ?? new ProductPackaging { Name = paperUnits.ToString(), UnitsCount = paperUnits, SalePrice = salePrice };

        var display = existing.OrderBy(p => p.UnitsCount).ToList();
        if (matchPaper == null)
            display.Add(pkgForPaper); // للعرض فقط
        display = display.OrderBy(p => p.UnitsCount).ToList();

        int largest = existing.Count > 0 ? existing.Max(p => p.UnitsCount) : 0;
        bool matchesLargest = largest > 1 && paperUnits == largest;
        // This value is nonzero only for a multi-unit count that differs from a largest packaging
        // above one. For example, largest 24 and paper 12 give 24, while paper 1 gives 0.
        int largestMismatch = (largest > 1 && paperUnits > 1 && paperUnits != largest) ? largest : 0;

        return new DraftPackagingDecision
        {
            Display = display,
            SelectedIndex = Math.Max(0, display.FindIndex(p => p.UnitsCount == paperUnits)),
            PackagingId = matchPaper?.Id > 0 ? matchPaper.Id : null,
            PackagingName = pkgForPaper.Name,
            PackagingUnits = paperUnits,
            SalePrice = salePrice,
            MatchesLargest = matchesLargest,
            LargestMismatch = largestMismatch
        };
    }
}
