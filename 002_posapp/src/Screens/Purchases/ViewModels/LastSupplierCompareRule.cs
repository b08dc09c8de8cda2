/*
 * Compares a product's profit at its current piece cost with the profit it would make at the last
 * purchase price from a supplier, using pure functions. ProfitPercent is the shared calculation.
 * IsDearer, ProfitText and Explain build a flag and display text on top of it, and each of them
 * treats a non-positive cost or sale price as unknown.
 */
using System;

namespace pos_app.Screens.Purchases.ViewModels;

/// <summary>
/// مقارنة «سعر آخر شراء» للصنف مع السعر الحالي:
/// نعرض الربح على سعر بيع القطعة بكلا السعرين بدل مقارنة أسعار الشراء المجردة.
/// دوال نقية بلا تبعية على UI.
/// </summary>
public static class LastSupplierCompareRule
{
    // أدنى فرق في سعر القطعة يُعتبر له معنى.
    private const decimal Eps = 0.0005m;

    /// <summary>
    /// نسبة الربح على سعر التكلفة، مقرّبة لمنزلة عشرية واحدة.
    /// تعيد null إذا تعذّر الحساب (سعر بيع/تكلفة ≤ 0).
    /// </summary>
    public static decimal? ProfitPercent(decimal piecePurchase, decimal pieceSale)
    {
        if (piecePurchase <= 0 || pieceSale <= 0)
            return null;
        // The result is markup over cost, not margin over sale: cost 8 and sale 10 give
        // (10-8)/8*100 = 25.0.
        return Math.Round((pieceSale - piecePurchase) / piecePurchase * 100m, 1);
    }

    /// <summary>هل سعر آخر شراء من هذا المورد أغلى من الحالي؟ (فرق له معنى فقط)
    /// تعيد false دائماً إذا لم يُعرَف الحالي (تكلفة صفرية/مجهولة).</summary>
    public static bool IsDearer(decimal lastPiecePurchase, decimal currentPiecePurchase)
        => currentPiecePurchase > 0 && lastPiecePurchase > currentPiecePurchase + Eps;

    /// <summary>نص الربح بسعر آخر شراء، أو نص فارغ إذا تعذّر الحساب.</summary>
    public static string ProfitText(decimal lastPiecePurchase, decimal pieceSale)
    {
        decimal? pct = ProfitPercent(lastPiecePurchase, pieceSale);
        if (pct is { } p)
            return $"الربح معه: {p:0.#}%";
        return string.Empty;
    }

    /// <summary>
    /// جملة المقارنة: تاريخ آخر شراء ومورده، ثم ربح القطعة الحالي مقارنةً
    /// بربحها لو اشتُريت بسعر آخر شراء.
    /// تعيد العنوان وحده إذا تعذّر حساب أيٍّ من النسبتين.
    /// </summary>
    public static string Explain(string supplier, decimal lastPiecePurchase,
                                 decimal currentPiecePurchase, decimal pieceSale,
                                 DateTime? date)
    {
        decimal? curPct = ProfitPercent(currentPiecePurchase, pieceSale);
        decimal? lastPct = ProfitPercent(lastPiecePurchase, pieceSale);
        string head = date is { } d
            ? $"آخر شراء لهذا الصنف: {d:yyyy'/'MM'/'dd} من {supplier}"
            : "آخر شراء لهذا الصنف من " + supplier;
        // If either cost or the sale price is non-positive, only the heading is returned, with no
        // profit comparison.
        if (curPct is null || lastPct is null) return head;

        // This is the difference in percentage points. For example, current cost 8, last cost 9
        // and sale 10 give 25.0 and 11.1, so the current price is 13.9 points better.
        decimal pts = Math.Round(curPct.Value - lastPct.Value, 1);
        // Both percents already have one decimal, so a gap under 0.05 means they are equal.
        if (Math.Abs(pts) < 0.05m)
            return head + $" — بسعره نفسه تقريباً (الربح {lastPct.Value:0.#}%)";
        if (pts > 0)
            return head + $" — ربحك الآن {curPct.Value:0.#}% "
                       + $"ولو اشتريته منه لكان {lastPct.Value:0.#}% (أفضل بـ{pts:0.#} نقطة)";
        // A negative pts means the last supplier's price would give the higher profit, so it is
        // negated to show a positive number of points.
        return head + $" — ربحك الآن {curPct.Value:0.#}% "
                  + $"ولو اشتريته منه لكان {lastPct.Value:0.#}% (أعلى بـ{-pts:0.#} نقطة)";
    }
}
