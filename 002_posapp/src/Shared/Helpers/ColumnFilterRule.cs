/*
 * Decides which Product rows pass each report column's filter and how many rows each filter option
 * would match. Every column is described once in Specs as a ColumnFilterSpec whose options each
 * carry a test over the item plus a status string. SpecOf finds a spec by key, Matches applies one
 * column's ColumnFilterState, MatchesAll ANDs every column, and CountOptions runs the same option
 * tests to produce per-option counts. RangeValue supplies the number each range bound is compared
 * with, and TryBound turns typed text into a bound before it is stored in a state. Static field
 * order matters, because Specs is built from fields declared above it.
 */
using System.Globalization;
using pos_app.Models;

namespace pos_app.Shared.Helpers;

/// <summary>
/// The rule half of the per-column filter: the operations the report and the
/// live screen apply, gathered into one place.
///
/// WHAT THIS OWNS
///  1. <see cref="Specs"/> — the catalogue of filterable columns. Each spec pairs
///     its options with predicates over <see cref="Product"/>, and optionally a
///     numeric range read through <see cref="RangeValue"/>.
///  2. <see cref="Matches(Product, string, ColumnFilterState)"/>, <see cref="MatchesAll"/>,
///     <see cref="CountOptions(IEnumerable{Product}, string)"/> — application and
///     the derived counts, so the badges and the rows can never disagree.
///  3. <see cref="TryBound"/> — numeric-input validation, kept as a step
///     separate from the binding so a half-typed bound is seen instead of
///     silently parsed to zero.
///
/// Selected options in one group are OR'd, groups are AND'd, and a range bound,
/// when set, narrows further.
/// </summary>
public static class ColumnFilterRule {
    public const string RangeFrom = "من";
    public const string RangeTo = "إلى";
    /// <summary>
    /// Option ids of the two shortage options that StatusOptions adds in group 1.
    /// </summary>
    public const string ShortageRegistered = "sh.registered";
    public const string ShortageUnregistered = "sh.unregistered";

    // ===================================================================
    // 1. THE CATALOGUE
    // ===================================================================

    static ColumnFilterOption Opt(string id, string label, Func<Product, bool> test, int group = 0) =>
        new ColumnFilterOption(id, label, group, (p, _) => test((Product)p));

    /// <summary>
    /// Builds a range reader that casts the item to Product and asks RangeValue for the given key,
    /// so each spec's bounds compare against the same rounded numbers; an item that is not a
    /// Product throws InvalidCastException.
    /// </summary>
    static Func<object, decimal> ProductRange(string key) =>
        target => RangeValue((Product)target, key);

    /// <summary>
    /// The product statuses in <see cref="ProductStatusRule.AllStatuses"/> order,
    /// followed by the registered / unregistered shortage pair as a second group.
    /// </summary>
    static ColumnFilterOption[] StatusOptions() {
        // Status options all sit in group 0 and test only the status string that the spec's
        // StatusOf hands in, so selecting several statuses ORs them; the item itself is ignored
        // here.
        var options = new List<ColumnFilterOption>(
            ProductStatusRule.AllStatuses.Select(kind => new ColumnFilterOption(
                "st." + kind,
                kind,               // the kind IS the display word — see ProductStatusRule
                0,
                // Exact equality, never Contains.
                (_, status) => status == kind
            ))
        );

        // The two shortage options form group 1, so choosing a status and a shortage option ANDs
        // them: one selected status plus the registered shortage keeps only shortage-flagged
        // products with that status.
        options.Add(new ColumnFilterOption(ShortageRegistered, "نواقص مسجّلة", 1,
            (p, _) => ((Product)p).IsShortage));
        // An unregistered shortage is a product not flagged as a shortage whose status
        // ProductStatusRule.IsBuyable accepts; since one option requires IsShortage and the other
        // its negation, no product matches both.
        options.Add(new ColumnFilterOption(ShortageUnregistered, "نواقص غير مسجّلة", 1,
            (p, status) => !((Product)p).IsShortage && ProductStatusRule.IsBuyable(status)));
        return options.ToArray();
    }

    /// <summary>
    /// Returns null for an unknown key; Matches then lets every item through and CountOptions
    /// returns an empty array.
    /// </summary>
    public static ColumnFilterSpec SpecOf(string key) =>
        Specs.FirstOrDefault(s => s.Key == key);

    /// <summary>
    /// A margin of exactly zero is not profitable, and IsLoss decides loss through its own price
    /// comparison rather than a negative margin.
    /// </summary>
    public static bool IsProfitable(Product p) => p.ProfitMargin > 0m;

    public static bool IsLoss(Product p) => ProductStatusRule.IsPricedForLoss(p.SalePrice, p.PurchasePrice);

    /// <summary>
    /// The numeric value a column's range bounds are compared against. Prices are
    /// rounded to their displayed precision and the percentage to one decimal, so a
    /// bound typed from the screen matches what the screen shows.
    /// </summary>
    public static decimal RangeValue(Product p, string key) {
        // Count columns compare the raw number of barcodes or packagings, converted to decimal.
        if (key == "Barcode") return p.BarcodeCount;
        if (key == "LargestPackaging") return p.PackagingCount;
        // Sale price rounds to 2 places and purchase price to 3, midpoint away from zero: 1.005
        // becomes 1.01 and 0.0125 becomes 0.013.
        if (key == "SalePrice") return Math.Round(p.SalePrice, 2, MidpointRounding.AwayFromZero);
        if (key == "PurchasePrice") return Math.Round(p.PurchasePrice, 3, MidpointRounding.AwayFromZero);
        // Any key other than the four range columns above and ProfitPercentage reads as 0.
        if (key != "ProfitPercentage") return 0m;

        var percentage = p.ProfitPercentage;
        // ProfitPercentage is a double, so NaN reads as 0 and values past ±1e15, infinities
        // included, are clamped first, because infinity formatted with F1 is not text
        // decimal.Parse can read.
        if (double.IsNaN(percentage)) return 0m;
        if (percentage > 1e15) return 1_000_000_000_000_000m;
        if (percentage < -1e15) return -1_000_000_000_000_000m;
        // Round-tripping through invariant F1 text rounds to one decimal as it is displayed: 12.36
        // becomes "12.4" and then 12.4m.
        return decimal.Parse(percentage.ToString("F1", CultureInfo.InvariantCulture),
            NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    // ===================================================================
    // 2. APPLICATION AND COUNTS
    // ===================================================================

    public static bool Matches(Product p, string key, ColumnFilterState state) =>
        Matches(p, SpecOf(key), state);

    /// <summary>
    /// Passes everything when there is no state, the state is inactive, or the spec is unknown;
    /// otherwise each option group needs at least one passing selected option, and then the value
    /// must sit inside the inclusive bounds.
    /// </summary>
    public static bool Matches(object item, ColumnFilterSpec spec, ColumnFilterState state) {
        if (state == null || !state.IsActive || spec == null) return true;

        // The grouping is cached in state.Compiled and rebuilt only when it is null, so whoever
        // changes Selected must clear Compiled or the old grouping keeps applying. Selected ids
        // with no option in this spec are dropped; if none remain, groups is empty and the option
        // step passes every item.
        if (state.Selected.Count > 0) {
            // Selected options are grouped once per state; siblings in a group are
            // OR'd, groups are AND'd.
            var groups = state.Compiled ??= spec.Options
                .Where(o => state.Selected.Contains(o.Id))
                .GroupBy(o => o.Group)
                .Select(g => g.ToArray())
                .ToArray();
            // The status string is computed once per item and shared by every option test; it is
            // empty when the spec does not use status.
            var status = spec.UsesStatus && spec.StatusOf != null ? spec.StatusOf(item) : string.Empty;
            foreach (var group in groups) {
                var any = false;
                foreach (var option in group) {
                    if (option.Test(item, status)) {
                        any = true;
                        break;
                    }
                }
                if (!any) return false;
            }
        }

        // Runs only when the spec has a range reader and at least one bound is set; both bounds
        // are inclusive, so with AtLeast 5 a value of exactly 5 passes and 4.9 fails.
        if (spec.HasRange && spec.RangeOf != null && (state.AtLeast.HasValue || state.AtMost.HasValue)) {
            var value = spec.RangeOf(item);
            if (state.AtLeast is decimal atLeast && value < atLeast) return false;
            if (state.AtMost is decimal atMost && value > atMost) return false;
        }

        return true;
    }

    /// <summary>
    /// Columns are ANDed: the first failing column stops the loop, an empty dictionary matches
    /// every product, and keys without a spec never exclude anything.
    /// </summary>
    public static bool MatchesAll(Product p, IReadOnlyDictionary<string, ColumnFilterState> filters) {
        foreach (var filter in filters) {
            if (!Matches(p, filter.Key, filter.Value)) return false;
        }
        return true;
    }

    public static int[] CountOptions(IEnumerable<Product> products, string key) =>
        CountOptions(products, SpecOf(key));

    /// <summary>
    /// Counts each option independently of what is selected, indexed like spec.Options and using
    /// the same Test as Matches; one item can raise several counts, for example a status option and
    /// a shortage option.
    /// </summary>
    public static int[] CountOptions(IEnumerable<object> items, ColumnFilterSpec spec) {
        if (spec == null) return Array.Empty<int>();

        var counts = new int[spec.Options.Count];
        foreach (var item in items) {
            var status = spec.UsesStatus && spec.StatusOf != null ? spec.StatusOf(item) : string.Empty;
            for (var i = 0; i < counts.Length; i++) {
                if (spec.Options[i].Test(item, status)) counts[i]++;
            }
        }
        return counts;
    }

    // ===================================================================
    // 3. BOUND INPUT
    // ===================================================================

    /// <summary>
    /// Reads a typed range bound. Empty input is a valid "no bound" (<paramref name="value"/>
    /// stays null); input that does not parse returns false instead of becoming 0.
    /// Arabic and Latin commas are read as the decimal point and a trailing % is ignored.
    /// </summary>
    public static bool TryBound(string text, out decimal? value) {
        // value stays null on every path except a successful parse, so a false return never
        // carries a number.
        value = null;
        // Both commas become the decimal point before parsing, so "12,5%" reads as 12.5 and
        // "1,234" reads as 1.234, not one thousand.
        var cleaned = (text ?? string.Empty).Trim()
            .Replace('،', '.')
            .Replace(',', '.')
            .Replace("%", string.Empty)
            .Trim();
        // Blank text, whitespace, or a lone "%" means no bound and is accepted.
        if (cleaned.Length == 0) return true;
        // Parsed with the invariant culture; text such as "abc" or "1.2.3" fails instead of
        // becoming 0.
        if (!decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out var n)) return false;
        value = n;
        return true;
    }

    /// <summary>
    /// Static fields initialize in textual order, so this must stay above Specs, which captures it;
    /// placed below, the status spec would receive null.
    /// </summary>
    static readonly Func<object, string> ProductStatus = p => ((Product)p).StatusKind;

    /// <summary>
    /// Keys must stay unique because SpecOf returns the first match. ProfitPercentage has no
    /// options, so its CountOptions result is empty and only bounds can filter it.
    /// </summary>
    public static readonly IReadOnlyList<ColumnFilterSpec> Specs = [
        // ----------------------------------------------- Barcode ---
        new ColumnFilterSpec("Barcode", "الباركود",
            [
                Opt("bc.single", "باركود فردي", p => !p.IsGrouped),
                Opt("bc.grouped", "باركود مجمّع", p => p.IsGrouped),
            ],
            true, false, null, "عدد الباركودات", "", null, ProductRange("Barcode")),

        // -------------------------------------------- LargestPackaging ---
        new ColumnFilterSpec("LargestPackaging", "التعبئة",
            [
                Opt("pack.has", "لديه تعبئة", p => p.HasPackaging),
                Opt("pack.none", "ليس لديه تعبئة", p => !p.HasPackaging),
            ],
            true, false, null, "عدد التعبئات", "", null, ProductRange("LargestPackaging")),

        // ----------------------------------------------- StatusKind ---
        new ColumnFilterSpec("StatusKind", "الحالة",
            StatusOptions(),
            false, true, new Dictionary<int, string> { [1] = "النواقص" }, "", "", ProductStatus, null),

        // ------------------------------------------------ Quantity ---
        new ColumnFilterSpec("Quantity", "الكمية",
            [
                Opt("qty.neg", "كمية أقل من 0", p => p.Quantity < 0),
                Opt("qty.zero", "الكمية 0", p => p.Quantity == 0),
                Opt("qty.pos", "كمية فوق 0", p => p.Quantity > 0),
            ],
            false, false, null, "", "", null, null),

        // ---------------------------------------- PurchasePrice ---
        new ColumnFilterSpec("PurchasePrice", "سعر الشراء",
            [
                Opt("buy.has", "لديه سعر شراء", p => p.PurchasePrice > 0m),
                Opt("buy.none", "ليس لديه سعر شراء", p => p.PurchasePrice <= 0m),
            ],
            true, false, null, "سعر الشراء", "د.ل", null, ProductRange("PurchasePrice")),

        // ------------------------------------------- SalePrice ---
        new ColumnFilterSpec("SalePrice", "سعر البيع",
            [
                Opt("sale.profit", "مربح", IsProfitable),
                Opt("sale.loss", "خسارة", IsLoss),
            ],
            true, false, null, "السعر", "د.ل", null, ProductRange("SalePrice")),

        // --------------------------------------------- ProfitMargin ---
        new ColumnFilterSpec("ProfitMargin", "المربح",
            [
                Opt("margin.profit", "مربح", IsProfitable),
                Opt("margin.loss", "خسارة", IsLoss),
            ],
            false, false, null, "", "", null, null),

        // -------------------------------------------- ProfitPercentage ---
        // Range only: no built-in options.
        new ColumnFilterSpec("ProfitPercentage", "النسبة %",
            Array.Empty<ColumnFilterOption>(),
            true, false, null, "النسبة", "%", null, ProductRange("ProfitPercentage")),

        // ------------------------------------------------------ IsQuick ---
        new ColumnFilterSpec("IsQuick", "القائمة السريعة",
            [
                Opt("quick.yes", "في القائمة السريعة", p => p.IsQuick),
                Opt("quick.no", "ليس في القائمة السريعة", p => !p.IsQuick),
            ],
            false, false, null, "", "", null, null),
    ];
}
