/*
 * Turns a ProfitMarginPlan into the strings the bulk margin dialog binds to. These are up to five
 * changed rows, a header with the change count, a line for the changed rows not listed, and a
 * summary of skipped products by reason. Nothing is computed beyond counts and formatting; all
 * prices come from the plan.
 */
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.Dialogs
{
    /// <summary>
    /// بيانات معاينة التسعيرة: ترتيبٌ وتنسيق لخطّة الخدمة، بلا حساب.
    /// </summary>
    public static class BulkProfitPreview
    {
        /// <summary>عدد السطور المعروضة في المعاينة.</summary>
        public const int Shown = 5;

        // لا حسابَ هنا — الأرقام من خطّة الخدمة، وهذه الطبقة ترتيبٌ وتنسيق فقط.
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Invariant culture with two decimals, so 12.5 becomes "12.50" on any machine locale. Rows
        /// uses it for sale and pack prices, and a missing NewSale shows as "0.00".
        /// </summary>
        public static string Money(decimal v) => v.ToString("0.00", Inv);

        /// <summary>سطور المعاينة: أوّل الأصناف التي يتغيّر سعرها.</summary>
        public static List<ProfitPreviewRow> Rows(pos_app.Shared.Services.ProfitMarginPlan plan) =>
            plan.Rows.Where(r => r.Kind == pos_app.Shared.Services.ProfitPlanKind.Change).Take(Shown)
                .Select(r => new ProfitPreviewRow
                {
                    ProductId = r.ProductId,
                    Name = r.Name,
                    OldPrice = Money(r.OldSale),
                    NewPrice = Money(r.NewSale ?? 0m),
                    Margin = (r.EffectiveMargin is { } m ? m.ToString("0.0", Inv) + "%" : "—"),
                    PacksText = string.Join("   ", r.Packs.Select(k =>
                        $"تعبئة {k.Units}: {Money(k.OldPrice)} ⟵ {Money(k.NewPrice)}")),
                }).ToList();

        /// <summary>عنوان المعاينة.</summary>
        public static string Header(pos_app.Shared.Services.ProfitMarginPlan plan)
        {
            // Uses the same Change count that Rows filters on, so the number here equals the rows
            // shown plus the rows counted by More.
            var changes = plan.Count(pos_app.Shared.Services.ProfitPlanKind.Change);
            return changes == 0
                ? "معاينة: لن يتغيّر أيّ سعر بهذه النسبة"
                : $"معاينة: سيتغيّر سعر {changes} منتج — لا شيء يتغيّر قبل «تطبيق»";
        }

        public static string More(pos_app.Shared.Services.ProfitMarginPlan plan)
        {
            // For example, 8 changes with Shown = 5 leave 3, giving the "and 3 others" line. Five
            // or fewer changes give an empty string.
            var remaining = plan.Count(pos_app.Shared.Services.ProfitPlanKind.Change) - Shown;
            return remaining > 0 ? $"و {remaining} أخرى" : string.Empty;
        }

        /// <summary>ما تخطّته الخطّة وسببه.</summary>
        public static string Untouched(pos_app.Shared.Services.ProfitMarginPlan plan)
        {
            var lines = new List<string>();
            // Only non-zero reasons get a line, always in the order unchanged, no cost, locked,
            // missing. With none, the result is empty.
            var noop = plan.Count(pos_app.Shared.Services.ProfitPlanKind.Unchanged);
            var noCost = plan.Count(pos_app.Shared.Services.ProfitPlanKind.NoCost);
            var missing = plan.Count(pos_app.Shared.Services.ProfitPlanKind.Missing);
            var locked = plan.Count(pos_app.Shared.Services.ProfitPlanKind.Locked);
            if (noop > 0) lines.Add($"{noop} سعرها أصلاً على هذه النسبة");
            if (noCost > 0) lines.Add($"{noCost} بلا سعر شراء — لن تُمسّ");
            if (locked > 0) lines.Add(LockedLine(locked));
            if (missing > 0) lines.Add($"{missing} حُذفت من جهازٍ آخر");
            return string.Join("\n", lines);
        }

        /// <summary>سطر الأصناف المقفلة على نسبتها.</summary>
        public static string LockedLine(int locked) =>
            $"{locked} مقفلة على نسبتها — لن تُمسّ (فعّل القفل هنا لتغيير نسبتها، أو فكّ قفلها)";
    }

    /// <summary>
    /// سطر معاينة الربح (المنتج + الأسعار + النسبة + التعبئات).
    /// </summary>
    public sealed class ProfitPreviewRow
    {
        /// <summary>
        /// Every display value is a preformatted string set once at creation; only ProductId stays
        /// numeric.
        /// </summary>
        public int ProductId { get; init; }
        public string Name { get; init; } = string.Empty;
        public string OldPrice { get; init; } = string.Empty;
        public string NewPrice { get; init; } = string.Empty;
        public string Margin { get; init; } = string.Empty;
        public string PacksText { get; init; } = string.Empty;
    }
}
