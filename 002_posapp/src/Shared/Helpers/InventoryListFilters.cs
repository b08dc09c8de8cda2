/*
 * Turns the inventory screen's filter and sort state into an ordered list of Arabic phrases.
 * Describe adds category, search, status and active column filters, using the all-products phrase
 * when none apply. It always ends with exactly one ordering phrase. ColumnFilterText and SortText
 * supply the wording for each column filter and for a column sort.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace pos_app.Shared.Helpers;

/// <summary>
/// ترجمة مرشّحات شاشة المخزون إلى عبارة عربيّة.
/// </summary>
public static class InventoryListFilters
{
    public const string AllProducts = "كل الأصناف";
    public const string OrderNewest = "مرتّبة بالأحدث";
    public const string OrderProfit = "مرتّبة بمدير المشتريات";
    public const string OrderUrgency = "مرتّبة بأولوية الشراء";
    public const string OrderForgotten = "مرتّبة بمعدّل ربح العمر";
    public const string OrderFrozen = "مرتّبة بالمال المتجمّد";
    public const string OrderShelfAge = "مرتّبة بالأقدم على الرف";
    public const string OrderLoss = "مرتّبة بالأكبر خسارة";

    public static IReadOnlyList<string> Describe(
        string categoryLabel, string search, IReadOnlyCollection<string> statusKinds,
        IEnumerable<(string Key, ColumnFilterState State)> columnFilters, string baseOrder,
        InventoryListSort? columnSort)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(categoryLabel))
        {
            parts.Add("التصنيف: " + categoryLabel.Trim());
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            parts.Add("البحث: «" + search.Trim() + "»");
        }
        if (statusKinds.Count > 0)
        {
            // A single, non-contradictory verdict from StatusChipMirror.Derive replaces the kinds;
            // otherwise the raw kinds are joined with «أو».
            var (verdict, contradictory) = StatusChipMirror.Derive(statusKinds);
            parts.Add("الحالة: " + ((verdict is not null && !contradictory)
                ? verdict
                : string.Join(" أو ", statusKinds)));
        }
        // ترتيب ثابت بحسب ترتيب المواصفات لا بترتيب الإضافة.

        foreach (var (key, state) in (columnFilters ?? System.Array.Empty<(string Key, ColumnFilterState State)>())
                     .Where(f => f.State is { IsActive: true })
                     .OrderBy(f => SpecIndex(f.Key)).ToList())
        {
            var text = ColumnFilterText(key, state);
            if (text is not null)
            {
                parts.Add(text);
            }
        }
        if (parts.Count == 0)
        {
            parts.Add(AllProducts);
        }
        // A column sort takes priority over baseOrder, and a blank baseOrder becomes OrderNewest.
        parts.Add(columnSort is not null ? SortText(columnSort)
            : string.IsNullOrWhiteSpace(baseOrder) ? OrderNewest : baseOrder);
        return parts;
    }

    /// <summary>
    /// Number columns read highest or lowest first, text columns descending or ascending. Header
    /// "السعر" with IsNumber and Descending true gives مرتّبة بـ«السعر» — الأعلى أوّلاً.
    /// </summary>
    public static string SortText(InventoryListSort sort)
        => $"مرتّبة بـ«{sort.Header}» — "
           + (sort.IsNumber
               ? (sort.Descending ? "الأعلى أوّلاً" : "الأقل أوّلاً")
               : (sort.Descending ? "تنازلياً" : "تصاعدياً"));

    /// <summary>
    /// عبارة مرشّح عمود واحد: الخيارات المختارة ثم المدى، أو <c>null</c> إن لم يكن فعّالاً.
    /// </summary>
    public static string? ColumnFilterText(string key, ColumnFilterState state)
    {
        var spec = ColumnFilterRule.SpecOf(key);
        if (spec is null || state is null || !state.IsActive)
        {
            return null;
        }
        bool status = key == "StatusKind";
        // For StatusKind, options in group 0 are left out and the title becomes النواقص.
        var labels = spec.Options
            .Where(o => state.Selected.Contains(o.Id) && (!status || o.Group != 0))
            .Select(o => o.Label)
            .ToList();
        var segments = new List<string>();
        if (labels.Count > 0)
        {
            segments.Add(string.Join(" أو ", labels));
        }
        string title = status ? "النواقص" : spec.Title;
        if (spec.HasRange && (state.AtLeast.HasValue || state.AtMost.HasValue))
        {
            string unit = spec.RangeUnit.Length > 0 ? " " + spec.RangeUnit : string.Empty;
            // Both bounds read من X إلى Y, a single bound reads من X or إلى Y, and the spec's unit
            // follows when it has one.
            string range = state.AtLeast.HasValue && state.AtMost.HasValue
                ? $"من {Num(state.AtLeast.Value)} إلى {Num(state.AtMost.Value)}{unit}"
                : state.AtLeast.HasValue
                    ? "من " + Num(state.AtLeast.Value) + unit
                    : "إلى " + Num(state.AtMost!.Value) + unit;
            // Count ranges are labelled with RangeName instead of becoming a segment under the
            // title; any chosen options still come first, under the title.
            if (spec.RangeName.StartsWith("عدد", StringComparison.Ordinal))
            {
                return segments.Count > 0
                    ? $"{title}: {string.Join(" أو ", labels)} · {spec.RangeName}: {range}"
                    : spec.RangeName + ": " + range;
            }
            segments.Add(range);
        }
        // Options and range are joined with ·. With neither, for example when only group-0 status
        // options are chosen, the result is null and Describe skips the filter.
        return segments.Count != 0 ? title + ": " + string.Join(" · ", segments) : null;
    }

    private static int SpecIndex(string key)
    {
        for (int i = 0; i < ColumnFilterRule.Specs.Count; i++)
        {
            if (ColumnFilterRule.Specs[i].Key == key)
            {
                return i;
            }
        }
        // Unknown keys sort after every known spec, and since OrderBy is stable they keep their
        // input order.
        return int.MaxValue;
    }

    /// <summary>
    /// Shows up to three decimals with an invariant point and no trailing zeros: 2.50 gives 2.5 and
    /// 1234.5678 gives 1234.568.
    /// </summary>
    private static string Num(decimal value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
