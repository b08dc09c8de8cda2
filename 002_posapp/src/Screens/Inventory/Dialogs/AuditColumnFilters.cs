/*
 * Builds the per-column filter definitions for the stock-count audit grid, keyed by the column
 * constants below. Quantity, difference, value and applied-state options are fixed tests, while
 * category, source, counter and recount options are derived from the rows and category map passed
 * in. The counter, no-category and recount options appear only when some row matches them. Each
 * option wraps a typed predicate on AuditProductRow, and options under the counter column fall
 * into numbered groups with their own headings.
 */
using pos_app.Screens.Inventory.Dialogs.ViewModels;
using pos_app.Shared.Helpers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace pos_app.Screens.Inventory.Dialogs;

/// <summary>
/// فلاتر أعمدة خانة التجميع في تدقيق الجرد. تُبنى من الصفوف المعروضة فعلاً.
/// </summary>
public static class AuditColumnFilters
{
    public const string Name = "ProductName";
    public const string Current = "CurrentQuantity";
    public const string Counted = "AuditQuantity";
    public const string Difference = "QuantityDifference";
    public const string Value = "PurchasePriceDifference";
    public const string Counter = "CountedByDisplay";
    public const string Applied = "IsApplied";

    public const string CategoryNone = "cat.none";
    public const string RecountedId = "cnt.recounted";
    public const string RecountedLabel = "عُدّ أكثر من مرّة";
    public const string MergedId = "cnt.merged";
    public const string MergedLabel = "ضُمّ إليه بعد عدّه";

    /// <summary>
    /// Adapts a typed predicate to the untyped option form: the row object is cast to
    /// AuditProductRow, the second argument is ignored, and group picks the heading the option is
    /// listed under.
    /// </summary>
    private static ColumnFilterOption Opt(string id, string label, System.Func<AuditProductRow, bool> test, int group = 0)
        => new(id, label, group, (r, _) => test((AuditProductRow)r));

    /// <summary>مصدر العدّ بلغة المستخدم (من عمود «المصدر» في خانة التجميع).</summary>
    public static string SourceLabel(string? source) => source switch
    {
        "Desktop" => "الكمبيوتر",
        "Phone" => "هاتف QR",
        "Mobile" => "التطبيق القديم",
        _ => "غير معروف"
    };

    /// <summary>
    /// Blank or whitespace names fold into one dash key, so unnamed counts form a single group
    /// later labelled unknown.
    /// </summary>
    private static string CounterKey(AuditProductRow r)
        => string.IsNullOrWhiteSpace(r.CountedByName) ? "—" : r.CountedByName!;

    /// <summary>
    /// فلاتر الأعمدة لخانة التجميع. <paramref name="categoryNames"/> = كل
    /// التصنيفات المعروفة؛ إن كانت فارغة لا يُضاف فلتر التصنيف.
    /// </summary>
    public static Dictionary<string, ColumnFilterSpec> Build(
        IReadOnlyCollection<AuditProductRow> rows,
        IReadOnlyDictionary<int, string>? categoryNames,
        bool hasUnapplied)
    {
        var specs = new Dictionary<string, ColumnFilterSpec>(System.StringComparer.Ordinal);

        // Known category names feed the Name column's filter; without them no category filter is
        // built.
        if (categoryNames != null && categoryNames.Count > 0)
        {
            // Options sort by name in the current culture, and ids use invariant digits, so
            // category key 12 gives cat.12.
            var cats = categoryNames
                .OrderBy(c => c.Value, System.StringComparer.CurrentCulture)
                .Select(c => Opt("cat." + c.Key.ToString(CultureInfo.InvariantCulture), c.Value, r => r.CategoryId == c.Key))
                .ToList();
            // The no-category option is added only when some row has a null CategoryId.
            if (rows.Any(r => r.CategoryId == null))
                cats.Add(Opt(CategoryNone, "بلا تصنيف", r => r.CategoryId == null));
            specs[Name] = new ColumnFilterSpec(Name, "التصنيف", cats);
        }

        specs[Current] = new ColumnFilterSpec(Current, "الكمية في النظام", new[]
        {
            Opt("cur.neg", "أقل من 0", r => r.CurrentQuantity < 0),
            Opt("cur.zero", "0", r => r.CurrentQuantity == 0),
            Opt("cur.pos", "فوق 0", r => r.CurrentQuantity > 0),
        });
        // Numeric spec: each row's counted quantity rounded to three decimals is its value key, so
        // 2.0004 and 2.0001 both fall under 2.000.
        specs[Counted] = new ColumnFilterSpec(Counted, "كمية الجرد", new[]
        {
            Opt("cnt.zero", "0 (الرفّ فارغ)", r => r.AuditQuantity == 0),
            Opt("cnt.pos", "فوق 0", r => r.AuditQuantity > 0),
        }, HasRange: true, RangeName: "الكمية", RangeOf: r => (decimal)System.Math.Round(((AuditProductRow)r).AuditQuantity, 3));
        specs[Difference] = new ColumnFilterSpec(Difference, "الفرق", new[]
        {
            Opt("dif.deficit", "نقص", r => r.HasDeficit),
            Opt("dif.surplus", "زيادة", r => r.HasSurplus),
            Opt("dif.exact", "مطابق تماماً", r => !r.HasDeficit && !r.HasSurplus),
        });
        // A positive purchase-price difference counts as deficit and a negative one as surplus.
        specs[Value] = new ColumnFilterSpec(Value, "قيمة الشراء", new[]
        {
            Opt("val.deficit", "عجز", r => r.PurchasePriceDifference > 0),
            Opt("val.surplus", "فائض", r => r.PurchasePriceDifference < 0),
            Opt("val.zero", "بلا فرق", r => r.PurchasePriceDifference == 0),
        });

        var counter = new List<ColumnFilterOption>();
        // Null sources become an empty key, so they share one option labelled unknown whose id is
        // just src.; the most frequent sources come first.
        var sources = rows.GroupBy(r => r.CountedBySource ?? string.Empty)
                          .OrderByDescending(g => g.Count())
                          .Select(g => g.Key);
        foreach (var s in sources)
            counter.Add(Opt("src." + s, SourceLabel(s == string.Empty ? null : s),
                r => (r.CountedBySource ?? string.Empty) == s, 0));

        // Counters sort by how many rows each counted, with ties broken by name in the current
        // culture.
        var counters = rows.GroupBy(CounterKey)
                           .OrderByDescending(g => g.Count())
                           .ThenBy(g => g.Key, System.StringComparer.CurrentCulture)
                           .Select(g => g.Key);
        foreach (var name in counters)
            counter.Add(Opt("who." + name, name == "—" ? "غير معروف" : name,
                r => CounterKey(r) == name, group: 1));

        // Recount and merge options appear only when at least one row qualifies.
        if (rows.Any(r => r.HistoryCount > 1))
            counter.Add(Opt(RecountedId, RecountedLabel, r => r.HistoryCount > 1, group: 2));
        if (rows.Any(r => r.MergedAfterCount))
            counter.Add(Opt(MergedId, MergedLabel, r => r.MergedAfterCount, group: 2));
        // With no rows there are no options at all, and the counter column gets no spec.
        if (counter.Count > 0)
            specs[Counter] = new ColumnFilterSpec(Counter, "عدّه", counter,
                GroupCaptions: new Dictionary<int, string>
                {
                    [0] = "المصدر",
                    [1] = "الموظف",
                    [2] = "إعادة العدّ"
                });

        // The applied-state filter is built only when the caller reports unapplied rows.
        if (hasUnapplied)
            specs[Applied] = new ColumnFilterSpec(Applied, "المطابقة", new[]
            {
                Opt("app.yes", "مطابَق", r => r.IsApplied),
                Opt("app.no", "غير مطابَق", r => !r.IsApplied),
            });
        return specs;
    }
}
