/*
 * Supplies report pages to preview and printing without building the whole report up front.
 * ReportSource wraps either a range builder with a known page count or a whole-report builder
 * whose count is unknown. LazyReportPaginator asks it for one page at a time, so only Paged
 * sources can go through it. ReportPreviewContent bundles a source with file name and share
 * caption, ReportColumnChoice backs a column checkbox that stays on when locked, and ReportPeriod
 * settles the date range a report covers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers.Printing.Theme;

namespace pos_app.Shared.Helpers.Printing;

/// <summary>محتوى اللوحة: مصدر الصفحات + هوية الملف + تعليق واتساب.</summary>
public sealed record ReportPreviewContent(ReportSource Source, string DocName, string WhatsAppCaption);

/// <summary>خيار عمود في تقرير: الترويسة المعروضة، إن كان ثابتاً، وإن كان مفعّلاً عند الفتح.</summary>
public sealed class ReportColumnChoice : BaseViewModel
{
    private bool _isChecked;

    public ReportColumnChoice(string key, string header, bool isChecked, bool isLocked)
    {
        Key = key;
        Header = header;
        IsLocked = isLocked;
        // A locked column starts checked whatever isChecked says.
        _isChecked = isChecked || isLocked;
    }

    public string Key { get; }
    public string Header { get; }
    /// <summary>عمود ثابت: يُعرض مفعّلاً ولا يمكن إلغاؤه.</summary>
    public bool IsLocked { get; }
    /// <summary>عكس القفل: مربع الاختيار المعطّل هو الثابت.</summary>
    public bool IsEnabled => !IsLocked;
    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // Unchecking a locked column is refused, but PropertyChanged is still raised so a
            // bound checkbox reverts to checked.
            if (IsLocked && !value) { OnPropertyChanged(nameof(IsChecked)); return; }
            // Toggled fires only when SetProperty reports a real change, so setting the current
            // value again notifies no one.
            if (SetProperty(ref _isChecked, value)) Toggled?.Invoke(this);
        }
    }
    internal Action<ReportColumnChoice> Toggled;
}

/// <summary>نَطاق تاريخ موحّد لمعاينة التقارير: يكمّل النقص بالبيانات الحقيقية
/// ويصحّح المقلوب — قاعدة واحدة لكل التقارير بدل تكرار المنطق في كل لوحة.</summary>
public static class ReportPeriod
{
    public static (DateTime From, DateTime To) Resolve(
        DateTime? from, DateTime? to, DateTime? dataMin, DateTime? dataMax, DateTime today)
    {
        // Each missing bound falls back to the data's extent, then to today, and times are
        // dropped. An inverted range collapses to the start day on both ends.
        var f = (from ?? dataMin ?? today).Date;
        var t = (to ?? dataMax ?? today).Date;
        return t < f ? (f, f) : (f, t);
    }
}

/// <summary>مصدر صفحات تقرير — المعاينة والطباعة تستدعيان Build(first, count) بحسب الحاجة،
/// فلا يُبنى التقرير كاملاً لمجرّد فتح اللوحة. التقارير التي لا تُعرف صفحاتها إلا
/// بالبناء الكامل تمرّ بـ Whole دفعة واحدة.</summary>
public sealed class ReportSource
{
    /// <summary>أكبر من هذا: المعاينة تعرض «جاري إعداد التقرير» بدل بناء اللوحة تزامنياً.</summary>
    public const int LargeThreshold = 50;

    /// <summary>سقف صفحات ملف واتساب.</summary>
    public const int WhatsAppMaxPages = 100;

    public int TotalPages { get; }
    /// <summary>
    /// Whole sources carry -1 pages, so they never count as large.
    /// </summary>
    public bool IsLarge => TotalPages > LargeThreshold;
    private readonly Func<int, int, List<Grid>> _range;
    private readonly Func<List<Grid>> _all;

    private ReportSource(int totalPages, Func<int, int, List<Grid>> range, Func<List<Grid>> all)
    { TotalPages = totalPages; _range = range; _all = all; }

    /// <summary>تقرير معروف عدد الصفحات.</summary>
    public static ReportSource Paged(int totalPages, Func<int, int, List<Grid>> buildRange)
        => new(Math.Max(1, totalPages), buildRange ?? throw new ArgumentNullException(nameof(buildRange)), null);

    /// <summary>تقرير مطّاطي: كل الصفحات ضرورية لبنائها — لا مجال لقصّه.</summary>
    public static ReportSource Whole(Func<List<Grid>> buildAll)
        => new(-1, null, buildAll ?? throw new ArgumentNullException(nameof(buildAll)));

    /// <summary>
    /// Range sources build only the requested pages. Whole sources build everything, then skip
    /// first and take count, so a first past the end yields an empty list.
    /// </summary>
    public List<Grid> Build(int first, int count) => _range != null
        ? _range(first, count)
        : new List<Grid>(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(_all(), first), count)));

    /// <summary>
    /// For range sources, a count of int.MaxValue from page 0 requests every page.
    /// </summary>
    public List<Grid> BuildAll() => _range != null ? _range(0, int.MaxValue) : _all();
}

/// <summary>مُقسّم صفحات يبني كل صفحة عند الطلب فقط؛ يتطلّب مصدراً معروف عدد الصفحات.</summary>
public sealed class LazyReportPaginator : DocumentPaginator
{
    private static readonly Size A4 = new(794, 1123);
    private readonly ReportSource _source;

    public LazyReportPaginator(ReportSource source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        // Rejects Whole sources, whose count is -1, because PageCount must be known before pages
        // are requested.
        if (source.TotalPages < 1)
            throw new ArgumentException("عدد الصفحات مجهول", nameof(source));
    }

    public override DocumentPage GetPage(int pageNumber)
    {
        // Builds only the requested page; an empty result is reported as a missing page.
        var built = _source.Build(pageNumber, 1);
        if (built.Count == 0) return DocumentPage.Missing;

        var captured = built[0];
        // The page sits at 0,0 in a left-to-right canvas and is laid out at full page size before
        // being handed to the printing system.
        var canvas = new Canvas { Width = A4.Width, Height = A4.Height, FlowDirection = FlowDirection.LeftToRight, Children = { captured } };
        Canvas.SetLeft(captured, 0);
        Canvas.SetTop(captured, 0);
        canvas.Measure(A4);
        canvas.Arrange(new Rect(A4));
        canvas.UpdateLayout();
        return new DocumentPage(canvas, A4, new Rect(A4), new Rect(A4));
    }

    public override bool IsPageCountValid => true;
    public override int PageCount => _source.TotalPages;
    /// <summary>
    /// The page size is fixed; assignments are ignored.
    /// </summary>
    public override Size PageSize { get => A4; set { } }
    public override IDocumentPaginatorSource Source => null;
}
