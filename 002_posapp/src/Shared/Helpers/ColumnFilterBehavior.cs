/*
 * Describes column filters for data grids. An attached Key property tags a column. A
 * ColumnFilterSpec lists the column's options, each with a Test delegate taking a row and a
 * string, and can add a numeric range, status and range readers, and group captions. A
 * ColumnFilterState records the chosen option ids and the range bounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace pos_app.Shared.Helpers;

/// <summary>
/// خاصية مرفقة تحمل مفتاح العمود الذي يُربط به وصف فرزه.
/// </summary>
public static class ColumnFilterKey
{
    /// <summary>
    /// The default is an empty string, so an untagged element reads as empty rather than null.
    /// </summary>
    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.RegisterAttached("Key", typeof(string), typeof(ColumnFilterKey), new PropertyMetadata(string.Empty));

    public static string GetKey(DependencyObject obj) => (string)obj.GetValue(KeyProperty);

    public static void SetKey(DependencyObject obj, string value) => obj.SetValue(KeyProperty, value);
}

/// <summary>
/// خيارٌ واحد في قائمة الفرز: المعرّف والتسمية والمجموعة ودالة اختبار الصف.
/// </summary>
public sealed record ColumnFilterOption(
    string Id, string Label, int Group, Func<object, string, bool> Test);

/// <summary>
/// وصف عمود قابل للفرز: المفتاح والعنوان والخيارات، والنطاق الرقمي وعناوين المجموعات
/// والحالة عند الحاجة.
/// </summary>
public sealed record ColumnFilterSpec(
    string Key,
    string Title,
    IReadOnlyList<ColumnFilterOption> Options,
    bool HasRange = false,
    bool UsesStatus = false,
    IReadOnlyDictionary<int, string>? GroupCaptions = null,
    string RangeName = "", string RangeUnit = "",
    Func<object, string>? StatusOf = null,
    Func<object, decimal>? RangeOf = null);

/// <summary>
/// حالة فرز عمود: الخيارات المختارة وحدّا النطاق.
/// </summary>
public sealed class ColumnFilterState
{
    /// <summary>
    /// The constructor does not set this, so it stays null until assigned.
    /// </summary>
    internal ColumnFilterOption[][] Compiled = null!;

    public ColumnFilterState(
        IEnumerable<string>? selected = null, decimal? atLeast = null, decimal? atMost = null)
    {
        // Ids compare ordinally, so case and culture matter. Duplicates collapse, and null input
        // gives an empty set.
        Selected = new HashSet<string>(selected ?? Array.Empty<string>(), StringComparer.Ordinal);
        AtLeast = atLeast;
        AtMost = atMost;
    }

    public IReadOnlySet<string> Selected { get; }
    public decimal? AtLeast { get; }
    public decimal? AtMost { get; }

    /// <summary>
    /// Active when any option is chosen or either bound is set; a single bound alone, such as
    /// AtLeast 10, is enough.
    /// </summary>
    public bool IsActive => Selected.Count > 0 || AtLeast.HasValue || AtMost.HasValue;
}
