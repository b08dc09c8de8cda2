/*
 * Computes and checks the sale prices of a product's packaging rows, where the row with a
 * UnitsCount of 1 or less is the piece. Each larger row does one of three things: it follows the
 * piece price proportionally, takes its price from a locked margin over the piece cost, or keeps a
 * locked price. Reprice updates saved rows in place when the cost changes. It settles the piece
 * price first through PieceAfterReprice and then prices every other row from it. Compose builds
 * new rows from edited PackRow input without checking that input, while Validate returns the first
 * problem in it. DeriveFixedPrice reports whether any box price no longer follows the piece price.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pos_app.Models;
using pos_app.Shared.Services;

namespace pos_app.Shared.Helpers;

/// <summary>
/// قاعدة شاشة إدارة التعبئة وحدها.
///
/// هذه الشاشة تحسب السعر النهائي قبل الحفظ. فإذا سمحنا لجهة التخزين أن
/// تعيد حسابه سيكون للشاشة سعر، ولقاعدة البيانات سعر آخر.
/// </summary>
public static class PackagingListRule
{
    public const string PieceName = "قطعة";

    /// <summary>للاختبارات فقط: خطوة تقريب تحلّ محل الإعدادات.</summary>
    public static decimal? StepOverrideForTest;

    /// <summary>خطوة تقريب السعر المعتمدة في الإعدادات.</summary>
    public static decimal CurrentStep() =>
        StepOverrideForTest
            ?? SettingsService.GetSetting(s => s.Inventory.PriceRoundingValue);

    /// <summary>
    /// Returns the unit count of the biggest multi-piece packaging, or 0 when there is none because
    /// DefaultIfEmpty supplies 0 to Max; for counts 1, 6 and 24 it gives 24.
    /// </summary>
    public static int Largest(IEnumerable<ProductPackaging> packagings) =>
        packagings.Where(p => p.UnitsCount > 1)
                  .Select(p => p.UnitsCount)
                  .DefaultIfEmpty()
                  .Max();

    /// <summary>سعر القطعة × العدد، مقرّباً إلى منزلتين.</summary>
    public static decimal Proportional(decimal piecePrice, int units) =>
        Math.Round(piecePrice * units, 2);

    /// <summary>تقريب لأعلى إلى خطوة العملة.</summary>
    public static decimal CeilToStep(decimal value, decimal step)
    {
        // Zero or negative values price to 0 instead of being rounded up.
        if (value <= 0) return 0;
        // A non-positive step falls back to one cent, so the division below never divides by zero.
        if (step <= 0) step = 0.01m;
        // Rounds up to the next multiple of the step, then to cents: 10.30 with step 0.25 is 41.2
        // steps, which rounds up to 42 and gives 10.50.
        return Math.Round(Math.Ceiling(value / step) * step, 2);
    }

    /// <summary>
    /// سعر التعبئة بالهامش: تكلفة القطعة × العدد × (1 + النسبة).
    /// يُرجع null إن تعذّر (لا تكلفة أو نسبة سالبة).
    /// </summary>
    public static decimal? PriceForMargin(decimal piecePurchase, int units,
        decimal margin, decimal step)
    {
        // With no cost, no units or a negative margin this returns null, and callers then keep the
        // saved price.
        if (piecePurchase <= 0 || units <= 0 || margin < 0) return null;
        // Example: a piece cost of 2.10 over 12 units at a margin of 25 gives 2.10 × 12 × 1.25 =
        // 31.50, which step 1 rounds up to 32, so the achieved margin can be above the locked one.
        return CeilToStep(piecePurchase * units * (1m + margin / 100m), step);
    }

    /// <summary>
    /// النسبة المتحققة من سعرٍ محفوظ: (سعر البيع − التكلفة) ÷ التكلفة × 100.
    /// </summary>
    public static decimal? MarginOf(decimal piecePurchase, int units, decimal salePrice)
    {
        var lineCost = piecePurchase * units;
        // A non-positive line cost has no margin and returns null instead of dividing by zero.
        if (lineCost <= 0) return null;
        // A piece cost of 2 over 12 units is 24, so a sale price of 30 gives (30 − 24) / 24 × 100
        // = 25.0.
        return Math.Round((salePrice - lineCost) / lineCost * 100m, 1);
    }

    /// <summary>
    /// A row counts as locked with either kind of lock; Validate rejects rows that carry both.
    /// </summary>
    public static bool IsLocked(ProductPackaging p)
        => p.LockedMargin.HasValue || p.PriceLocked;

    /// <summary>
    /// هل في التعبئات سعرٌ ثابت؟ أي تعبئة مقفولة أو لا يتبع سعرها سعر القطعة.
    /// </summary>
    public static bool DeriveFixedPrice(decimal piecePrice, IEnumerable<ProductPackaging> packagings)
        => packagings.Any(p => p.UnitsCount > 1
            && (IsLocked(p) || p.SalePrice != Proportional(piecePrice, p.UnitsCount)));

    /// <summary>
    /// إعادة تسعير كل التعبئات على أساس تكلفةٍ جديدة، في مكانها.
    /// </summary>
    public static bool Reprice(IList<ProductPackaging> packagings, decimal oldPiece,
        decimal newPiece, decimal newPurchase, bool wasFixed, decimal step)
    {
        // The piece price is settled first because every unlocked box below is priced from it.
        newPiece = PieceAfterReprice(packagings, oldPiece, newPiece, newPurchase, step);

        foreach (var p in packagings)
        {
            // Piece rows take the settled piece price. When the entered price changed, this also
            // overrides a price-locked piece row, since PieceAfterReprice then returns the entered
            // price.
            if (p.UnitsCount <= 1)
            {
                p.SalePrice = Math.Round(newPiece, 2);
            }
            else if (p.LockedMargin is decimal m)
            {
                // قفل الهامش: السعر من التكلفة الجديدة.
                var computed = PriceForMargin(newPurchase, p.UnitsCount, m, step);
                // When the margin price cannot be computed, for example with zero cost, the row
                // keeps its old price.
                if (computed is decimal v) p.SalePrice = v;
            }
            else if (p.PriceLocked)
            {
                // المقفول لا يتغيّر؛ فهذا قفله.
            }
            else
            {
                // غير المقفولة تتبع سعر القطعة.
                p.SalePrice = Proportional(newPiece, p.UnitsCount);
            }
        }
        // Computed after the loop, so the result reflects the new prices and not the state before
        // repricing.
        return DeriveFixedPrice(newPiece, packagings);
    }

    /// <summary>
    /// سعر بيع القطعة بعد تغيّر التكلفة. إن لم يتغيّر سعر القطعة المُدخل
    /// يُشتق من صفّ القطعة المحفوظ، وإلا يبقى السعر المُدخل.
    /// </summary>
    public static decimal PieceAfterReprice(IEnumerable<ProductPackaging> packagings,
        decimal oldPiece, decimal newPiece, decimal newPurchase, decimal step)
    {
        // Both prices are compared at cents, so an entry of 1.004 against an old 1.00 counts as
        // unchanged and the saved piece row decides.
        if (Math.Round(newPiece, 2) == Math.Round(oldPiece, 2))
            return PieceAfterReprice(packagings, newPiece, newPurchase, step);
        return Math.Round(newPiece, 2);
    }

    /// <summary>
    /// سعر القطعة من صفّها: بالهامش المقفول من التكلفة الجديدة، أو سعرها المقفول،
    /// وإلا السعر الجديد.
    /// </summary>
    public static decimal PieceAfterReprice(IEnumerable<ProductPackaging> packagings,
        decimal newPiece, decimal newPurchase, decimal step)
    {
        // The first row with at most one unit is the piece row; without one, the entered price is
        // returned unrounded.
        var p = packagings.FirstOrDefault(p => p.UnitsCount <= 1);
        if (p == null) return newPiece;
        if (p.LockedMargin is decimal m)
        {
            // The locked margin is applied to a single piece at the new cost; if that gives null,
            // the saved price stands.
            var v = PriceForMargin(newPurchase, 1, m, step);
            return v is decimal x ? x : Math.Round(p.SalePrice, 2);
        }
        // مقفولةٌ: يبقى سعرها. وغير مقفولةٍ تتبع سعر القطعة.
        return p.PriceLocked ? Math.Round(p.SalePrice, 2) : Math.Round(newPiece, 2);
    }

    /// <summary>
    /// سعر القطعة من صفّها المحفوظ، أو البديل إن لم يوجد صفّ أو لم يكن السعر موجباً.
    /// </summary>
    public static decimal PieceFromSavedRows(IEnumerable<ProductPackaging> packagings,
        decimal piecePurchase, decimal step, decimal fallback)
    {
        var p = packagings.FirstOrDefault(p => p.UnitsCount <= 1);
        // With no piece row the rounded fallback is returned.
        if (p == null) return Math.Round(fallback, 2);
        // Unlike PieceAfterReprice, this ignores PriceLocked, so an unlocked piece row also yields
        // its saved price.
        decimal v = p.LockedMargin is decimal m
            ? PriceForMargin(piecePurchase, 1, m, step) ?? Math.Round(p.SalePrice, 2)
            : Math.Round(p.SalePrice, 2);
        // A zero or negative result, such as an unpriced saved row, also falls back.
        return v > 0 ? v : Math.Round(fallback, 2);
    }

    /// <returns>رسالة الخطأ، أو null إن كانت الصفوف صالحة.</returns>
    public static string? Validate(IReadOnlyList<PackRow> rows, string? productBarcode)
    {
        // Rows are checked in input order and the first failure is returned, so each duplicate
        // check only looks at the rows before the current one.
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            if (r.Units < 1) return $"الصفّ {i + 1}: عدد القطع رقم صحيح";
            // A second row with 1 unit gets its own message, because only one piece row is allowed
            // and every other packaging needs 2 units or more.
            if (rows.Take(i).Any(o => o.Units == r.Units))
                return r.Units == 1
                    ? "عدد القطع 2 فأكثر"
                    : $"التعبئة {r.Units} موجودة";
            if (r.SalePrice < 0) return $"التعبئة {r.Units}: سعر البيع لا يكون سالباً";
            // A null margin compares false here, so only a negative locked margin is rejected.
            if (r.LockedMargin < 0) return $"التعبئة {r.Units}: النسبة لا تكون سالبة";
            if (r.LockedMargin != null && r.PriceLocked)
                return $"التعبئة {r.Units}: قفلٌ واحد — السعر أو النسبة";

            // باركود التعبئة لا يساوي باركود الصنف ولا يتكرر بين التعبئات.
            var code = (r.Barcode ?? string.Empty).Trim();
            // An empty barcode skips only the barcode checks, which are the last ones in the loop.
            if (code.Length == 0) continue;
            // Codes are compared after trimming and ignoring case, so " ab12 " clashes with
            // "AB12".
            if (!string.IsNullOrEmpty(productBarcode)
                && string.Equals(code, productBarcode.Trim(), StringComparison.OrdinalIgnoreCase))
                return $"التعبئة {r.Units}: هذا باركود الصنف نفسه";
            if (rows.Take(i).Any(o => string.Equals((o.Barcode ?? string.Empty).Trim(),
                    code, StringComparison.OrdinalIgnoreCase)))
                return $"الباركود {code} مكرّر";
        }

        // After every row passes, the default flags are checked: at most one sales default and one
        // purchase default, and each must be visible on its own screen.
        if (rows.Count(r => r.IsDefault) > 1) return "افتراضية بيعٍ واحدة فقط";
        if (rows.Count(r => r.IsDefaultPurchases) > 1) return "افتراضية شراءٍ واحدة فقط";

        var saleDefault = rows.FirstOrDefault(r => r.IsDefault && !r.ShowInSales);
        if (saleDefault != null)
            return $"التعبئة {saleDefault.Units}: افتراضية البيع يجب أن تكون ظاهرة في المبيعات";

        var purchaseDefault = rows.FirstOrDefault(r => r.IsDefaultPurchases && !r.ShowInPurchases);
        if (purchaseDefault != null)
            return $"التعبئة {purchaseDefault.Units}: افتراضية الشراء يجب أن تكون ظاهرة في المشتريات";

        return VisibilityProblem(rows);
    }

    /// <summary>يجب أن تبقى تعبئة ظاهرة في المبيعات وأخرى في المشتريات.</summary>
    public static string? VisibilityProblem(IEnumerable<PackRow> rows)
    {
        var list = rows.ToList();
        // An empty list raises no visibility problem.
        if (list.Count == 0) return null;
        if (!list.Any(r => r.ShowInSales)) return "يجب بقاء تعبئة ظاهرة في المبيعات";
        if (!list.Any(r => r.ShowInPurchases)) return "يجب بقاء تعبئة ظاهرة في المشتريات";
        return null;
    }

    public static List<ProductPackaging> Compose(IReadOnlyList<PackRow> rows,
        string pieceName, decimal piecePrice, decimal piecePurchase, decimal step)
    {
        var list = new List<ProductPackaging>();
        int order = 0;

        // سعر القطعة من التعبئة 1 نفسها.
        var piece = rows.FirstOrDefault(r => r.Units == 1);
        // When a piece row exists, its margin price or saved price replaces the piecePrice
        // argument; otherwise the argument prices the proportional rows.
        if (piece != null)
        {
            piecePrice = piece.LockedMargin is decimal pm
                ? PriceForMargin(piecePurchase, 1, pm, step) ?? Math.Round(piece.SalePrice, 2)
                : Math.Round(piece.SalePrice, 2);
        }

        // Rows are emitted sorted by units, and SortOrder numbers them 0, 1, 2 in that order
        // whatever the input order was.
        foreach (var r in rows.OrderBy(r => r.Units))
        {
            bool isPiece = r.Units == 1;
            var barcode = (r.Barcode ?? string.Empty).Trim();

            decimal price;
            var margin = r.LockedMargin;
            // A margin lock wins: PriceLocked is stored only when no margin is set, so a composed
            // row never carries both locks.
            bool locked = margin == null && r.PriceLocked;

            // The piece row always takes the piece price resolved above, which already came from
            // that same row.
            if (isPiece)
                price = Math.Round(piecePrice, 2);
            else if (margin is decimal m)
                price = PriceForMargin(piecePurchase, r.Units, m, step) ?? Math.Round(r.SalePrice, 2);
            else if (locked)
                price = Math.Round(r.SalePrice, 2);      // المقفول لا يُمَسّ ولا يُحسب
            else
                price = Proportional(piecePrice, r.Units);

            // Non-piece rows are named by their unit count, which PackQuantity.BoxName replaces
            // with its default box word because digits contain no letter; IsActive carries the
            // sales visibility.
            list.Add(new ProductPackaging
            {
                Id = r.Id,
                Name = isPiece
                    ? (string.IsNullOrWhiteSpace(pieceName) ? PieceName : pieceName)
                    : r.Units.ToString(),
                UnitsCount = r.Units,
                SalePrice = price,
                Barcode = barcode.Length == 0 ? null : barcode,
                IsDefault = r.IsDefault,
                IsDefaultPurchases = r.IsDefaultPurchases,
                IsActive = r.ShowInSales,
                ShowInPurchases = r.ShowInPurchases,
                LockedMargin = margin,
                PriceLocked = locked,
                SortOrder = order++
            });
        }
        return list;
    }
}
