/*
 * Scores a product by expected daily profit, blending its actual daily profit over a 90-day window
 * with a forecast of expected daily sales times margin. For computes the forecast, takes the shelf
 * start as the earliest of three first dates, counts shelf days overall and within the window, and
 * mixes both profits with a weight that grows with days on shelf. A product with no shelf days is
 * scored by the forecast alone.
 */
using System;

namespace pos_app.Shared.Helpers;

/// <summary>
/// درجة الصنف بحسب ربحه اليوميّ المتوقّع: مزيجٌ من ربحه الفعليّ في النافذة وتوقّع ربحه،
/// يزيد فيه ثقل الفعليّ كلّما طال وجود الصنف على الرفّ.
/// </summary>
public static class ExpectedProfitRule
{
    /// <summary>الأيام التي يوازن بها التوقّعُ ربحَ الصنف الفعليّ في الثقل.</summary>
    public const double PriorDays = 14;

    /// <summary>طول نافذة الربح بالأيام.</summary>
    public const int WindowDays = 90;

    /// <summary>الهامش المفترض لصنفٍ بلا سعر شراء.</summary>
    public const double UnknownCostMargin = 0.13043478260869565;

    /// <param name="purchasePrice">0 يعني بلا سعر شراء: يُستعمل الهامش المفترض.</param>
    public static double Margin(decimal salePrice, decimal purchasePrice)
    {
        // A non-positive sale price yields zero margin before the purchase price is looked at.
        if (salePrice <= 0) return 0;
        // A purchase price of zero or less means unknown cost, so the fixed assumed margin is
        // returned.
        if (purchasePrice <= 0) return UnknownCostMargin;
        // A cost at or above the sale price yields 0, never a negative margin; sale 10 and
        // purchase 8 give 0.2.
        return purchasePrice >= salePrice ? 0 : (double)((salePrice - purchasePrice) / salePrice);
    }

    /// <summary>توقّع الربح اليوميّ للصنف = توقّع مبيعه اليوميّ مضروباً في هامشه.</summary>
    public static double ExpectedDailyProfit(decimal expectedDailySales, decimal salePrice,
        decimal purchasePrice) =>
        expectedDailySales <= 0 ? 0 : (double)expectedDailySales * Margin(salePrice, purchasePrice);

    /// <summary>
    /// بداية وجود الصنف على الرفّ: أقدم تاريخٍ بين أوّل بيعٍ له وأوّل شراءٍ وأوّل جردٍ موجب.
    /// </summary>
    public static DateTime? StockInStart(DateTime? firstSaleAll, DateTime? firstPurchase,
        DateTime? firstPositiveCount)
    {
        DateTime? start = null;
        foreach (var c in new[] { firstSaleAll, firstPurchase, firstPositiveCount })
        {
            if (c is null) continue;
            // Only date parts are compared, so the earliest day wins regardless of time of day;
            // all three null returns null.
            if (start is null || c.Value.Date < start.Value) start = c.Value.Date;
        }
        return start;
    }

    /// <summary>
    /// أيام وجود الصنف كلّها وفي النافذة: حتى يوم المرجع إن كان على الرفّ، وإلا حتى آخر بيعٍ له؛
    /// وأيام النافذة لا تتجاوز طولها.
    /// </summary>
    public static (int ShelfDays, int ShelfDaysWindow) ShelfDays(DateTime? start, DateTime? lastSale,
        bool onShelf, DateTime referenceDay, DateTime windowStart)
    {
        if (start is null) return (0, 0);
        DateTime s = start.Value.Date;
        DateTime end;
        // On shelf, the count runs to the reference day, or to the start day itself if the
        // reference day is earlier; off shelf it ends at the last sale, and with no sale on or
        // after the start both counts are zero.
        if (onShelf) end = referenceDay.Date < s ? s : referenceDay.Date;
        else if (lastSale is { } ls && ls.Date >= s) end = ls.Date;
        else return (0, 0);
        // Both ends count: start and end on the same day give 1.
        int all = (int)(end - s).TotalDays + 1;
        var begin = s > windowStart.Date ? s : windowStart.Date;
        // Example: start 100 days before today with today as reference gives 101 days overall; the
        // window begins 90 days before today, giving 91, capped to 90.
        int window = end >= begin ? (int)(end - begin).TotalDays + 1 : 0;
        return (all, window > WindowDays ? WindowDays : window);
    }

    /// <summary>ثقل الربح الفعليّ في الدرجة: أيام الوجود ÷ (أيام الوجود + PriorDays)، وصفرٌ بلا أيام.</summary>
    public static double OwnWeight(int shelfDaysAll)
    {
        // Fourteen shelf days give weight 0.5 and 42 give 0.75, so actual profit dominates only as
        // the product's history lengthens.
        if (shelfDaysAll <= 0) return 0;
        return shelfDaysAll / (shelfDaysAll + PriorDays);
    }

    /// <summary>
    /// الدرجة: صنفٌ بلا أيام وجودٍ درجته التوقّع؛ وإلا مزيجٌ موزونٌ من ربحه اليوميّ الفعليّ
    /// في النافذة ومن التوقّع.
    /// </summary>
    public static double Score(double ownProfitWindow, int shelfDaysAll, int shelfDaysWindow,
        double expectedDailyProfit)
    {
        if (shelfDaysAll <= 0) return expectedDailyProfit;
        // Actual profit is averaged over window days, not all shelf days; with no window days it
        // counts as zero while still carrying its weight.
        double own = shelfDaysWindow > 0 ? ownProfitWindow / shelfDaysWindow : 0;
        double weight = OwnWeight(shelfDaysAll);
        // Example: 300 profit over 30 window days is 10 a day; with 42 shelf days the weight is
        // 0.75, and a forecast of 6 gives 0.75 × 10 + 0.25 × 6 = 9.
        return weight * own + (1 - weight) * expectedDailyProfit;
    }

    public readonly record struct Result(double ExpectedDailyProfit, int ShelfDays, double Score);

    public static Result For(decimal expectedDailySales, decimal salePrice, decimal purchasePrice,
        DateTime? firstSaleAll, DateTime? firstPurchase, DateTime? firstPositiveCount, DateTime? lastSale, bool onShelf,
        double ownProfitWindow, DateTime referenceDay, DateTime today)
    {
        double daily = ExpectedDailyProfit(expectedDailySales, salePrice, purchasePrice);
        // The window start is today's date minus WindowDays, while the shelf end uses
        // referenceDay, so the two days are passed separately.
        var (all, window) = ShelfDays(StockInStart(firstSaleAll, firstPurchase, firstPositiveCount), lastSale, onShelf,
            referenceDay, today.Date.AddDays(-WindowDays));
        return new Result(daily, all, Score(ownProfitWindow, all, window, daily));
    }
}
