/*
 * Builds the fixed-size printed pages of the not-yet-counted product list for an inventory audit.
 * CreatePages fills a first page with header, title, metadata and section header, then adds table
 * rows one at a time. It measures each row's real height and opens a new page with a fresh table
 * header whenever the row plus the reserved footer would pass the page limit. A signature row
 * closes the last page. Only when every page exists are the numbered footers added and each page
 * finished into a laid-out Grid, while PageBuild tracks the height already used on the page in
 * progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using pos_app.Shared.Helpers.Printing.Theme;
using pos_app.Shared.Services;
using static pos_app.Shared.Helpers.Printing.Theme.InvoiceTheme;
using Colors = pos_app.Shared.Helpers.Printing.Theme.InvoiceTheme.Colors;

namespace pos_app.Shared.Helpers.Printing;

/// <summary>تقرير قائمة المنتجات الباقية بلا عدّ:
/// قياس ارتفاع حقيقي للصفوف + هوية تقارير الجرد.</summary>
public static class RemainingListReportBuilder
{
    public const string Title = "المنتجات الباقية بلا عدّ";
    public const string HeadNumber = "#";
    public const string HeadBarcode = "الباركود";
    public const string HeadName = "الصنف";
    public const string HeadStock = "في النظام";
    public const string HeadValue = "قيمة الشراء";
    public const string HeadCounted = "المعدود";
    public const string NothingLeftText = "لا شيء باقٍ بلا عدّ — كل الأصناف عُدّت";

    /// <summary>
    /// Height budget for one page's content including its footer; Fits compares page.Used plus the
    /// next element and the footer height against it.
    /// </summary>
    private const double PageLimit = 1065;
    private const double TableWidth = 712;
    private const double TableOverhead = 10;
    /// <summary>
    /// Column width fractions of TableWidth; each set sums to 1, e.g. the name column with values
    /// is 712 × 0.37 ≈ 263.4. Each set's length must match the header names chosen in NewTable.
    /// </summary>
    private static readonly double[] WithValues = { 0.05, 0.16, 0.37, 0.12, 0.14, 0.16 };
    private static readonly double[] WithoutValues = { 0.06, 0.18, 0.44, 0.14, 0.18 };

    public static string DocName(string auditName) => $"{Title} — {auditName}";
    public static string WhatsAppCaption(string auditName, int count) =>
        $"📋 *{Title}* — {auditName}\n• الأصناف الباقية: {Int(count)}\n\nمنظومة المنارة";

    /// <summary>
    /// Always returns at least one page, because the page in progress is added after the signature
    /// row even when there are no rows.
    /// </summary>
    public static List<Grid> CreatePages(string auditName, IReadOnlyList<RemainingProduct> rows, bool showPurchaseValues = true, IReadOnlyDictionary<int, LargestPack> packs = null)
    {
        rows ??= Array.Empty<RemainingProduct>();
        // كمية الباقي بالصناديق عند تشغيل كمّيات الصناديق.
        var packModeOn = PackQuantityMode.On;
        // A sample footer is measured once and its height reserved on every page, because the real
        // footers need the final page count and are added only at the end.
        double footerHeight = Measure(InvoiceComponents.PageFooter(1, 1));
        var builds = new List<PageBuild>();
        PageBuild page = new();
        // Worked case: Used 900, row 30, footer 40 gives 970, which fits under 1065. The lambda
        // captures the variable page, so after NewPage it checks the new page.
        bool Fits(double o) => page.Used + o + footerHeight <= PageLimit;
        // Stores the current page and starts another; continuation pages get a Header built with
        // true, while the first page passes false.
        void NewPage() { builds.Add(page); page = new PageBuild(); page.Add(InvoiceComponents.Header(null, true, null)); }

        // The quantity total is rounded to three places before display; the value total is decimal
        // and summed exactly.
        double totalQuantity = Math.Round(rows.Sum(r => r.Quantity), 3);
        decimal totalValue = rows.Sum(r => r.Value);

        page.Add(InvoiceComponents.Header(null, false, null));
        page.Add(InvoiceComponents.DocumentTitle(Title));
        var meta = new List<(string, string)>
        {
            ("اسم الجرد", auditName),
            ("التاريخ", Date(System.DateTime.Now)),
            ("الأصناف الباقية", Int(rows.Count)),
            ("كميتها في النظام", packModeOn ? Qty(totalQuantity) + " قطعة" : Qty(totalQuantity))
        };
        if (showPurchaseValues)
            meta.Add(("قيمتها بسعر الشراء", Money(totalValue)));
        page.Add(InvoiceComponents.MetadataRow(meta.ToArray()));

        page.Add(InvoiceComponents.SectionHeader(
            $"الأصناف التي لم تُعدّ بعد ({Int(rows.Count)}) — اكتب المعدود بجانب كل صنف",
            "📋"));

        if (rows.Count == 0)
        {
            // لا شيء باقٍ: رسالة بهوية النجاح الخضراء.
            page.Add(new Border
            {
                Background = new SolidColorBrush(Colors.SuccessBg),
                BorderBrush = new SolidColorBrush(Colors.Success),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 8, 12, 8),
                Child = Text(NothingLeftText, 12, FontWeights.SemiBold, Colors.Success, TextAlignment.Center),
                FlowDirection = FlowDirection.RightToLeft
            });
        }
        else
        {
            // The header row is already inside body, so the table is never added through
            // PageBuild.Add; its height is charged here instead.
            var (table, body, header) = NewTable(showPurchaseValues);
            // TableOverhead covers the table border and bottom margin: 1 top + 1 bottom + 8 margin
            // = 10.
            page.Used += Measure(header, TableWidth) + TableOverhead;

            for (int i = 0; i < rows.Count; i++)
            {
                // Row numbers are 1-based and keep counting across pages; odd indexes get the
                // stripe. Pack data is withheld when pack mode is off, so rows show plain
                // quantities.
                var element = BuildRow(rows[i], i + 1, i % 2 == 1, showPurchaseValues, packModeOn ? packs : null);
                double h = Measure(element, TableWidth);
                // A row that does not fit closes the current table on this page and goes into the
                // new table instead, so a row is never split between pages.
                if (!Fits(h))
                {
                    // الصفحة امتلأت داخل الجدول: أغلق الجدول فيها وافتح صفحة جديدة
                    // بعنوان «تكملة» + ترويسة جدول جديدة.
                    page.Content.Children.Add(table);
                    NewPage();
                    page.Add(InvoiceComponents.SectionHeader("الأصناف التي لم تُعدّ بعد — تكملة", "📋"));
                    (table, body, header) = NewTable(showPurchaseValues);
                    page.Used += Measure(header, TableWidth) + TableOverhead;
                }
                // The row's height is charged after insertion; rows go into body, not
                // page.Content, because the table is added to the page as one element.
                body.Children.Add(element);
                page.Used += h;
            }
            // Places the last, still open table on the page in progress.
            page.Content.Children.Add(table);
        }

        var sign = InvoiceComponents.SignatureRow("مَن عدّ", "تَوقيع المُدير");
        // The signature row moves to a fresh page if it would not fit, so it can be the only
        // content of the last page.
        if (!Fits(Measure(sign))) NewPage();
        page.Add(sign);
        builds.Add(page);

        // التذييل بإجمالي الصفحات بعد اكتمال البناء:
        var result = new List<Grid>(builds.Count);
        // Footers read i+1 of builds.Count, e.g. 2 of 3, now that the count is final; Finish then
        // fixes each page at full size.
        for (int i = 0; i < builds.Count; i++)
        {
            builds[i].Content.Children.Add(InvoiceComponents.PageFooter(i + 1, builds.Count));
            result.Add(Finish(builds[i].Content));
        }
        return result;
    }

    /// <summary>
    /// Page under construction: Content stacks the elements inside the page margins, and Used is
    /// the sum of heights charged to it.
    /// </summary>
    private sealed class PageBuild
    {
        public readonly StackPanel Content = new()
        { Margin = new Thickness(40, 28, 40, 28), FlowDirection = FlowDirection.RightToLeft };
        public double Used;
        /// <summary>
        /// Measures at the default width before adding, so every element added this way counts
        /// toward the page limit.
        /// </summary>
        public void Add(UIElement element) { Used += Measure(element); Content.Children.Add(element); }
    }

    // ═══════════ جداول بعرض ثابت ═══════════

    /// <summary>قياس الارتفاع الحقيقي أمام العرض الممنوح.</summary>
    private static double Measure(UIElement element, double width = 714)
    {
        if (element is FrameworkElement fe) fe.FlowDirection = FlowDirection.RightToLeft;
        // Unlimited height lets DesiredSize report the natural height at the given width; the
        // direction is set first so the height matches the page layout.
        element.Measure(new Size(width, double.PositiveInfinity));
        return element.DesiredSize.Height;
    }

    /// <summary>إغلاق الصفحة بمقاس A4 صريح.</summary>
    private static Grid Finish(StackPanel content)
    {
        // Content is kept in Tag as well as being the child; measure, arrange and UpdateLayout run
        // here so the page is fully laid out before preview or printing uses it.
        var page = new Grid
        {
            Width = 794, Height = 1123,
            Background = new SolidColorBrush(Colors.White),
            FlowDirection = FlowDirection.RightToLeft, Tag = content,
            Children = { content }
        };
        page.Measure(new Size(794, 1123));
        page.Arrange(new Rect(0, 0, 794, 1123));
        page.UpdateLayout();
        return page;
    }

    /// <summary>
    /// Creates a bordered table whose body already holds the colored header row; the header is also
    /// returned so the caller can measure it.
    /// </summary>
    private static (Border Table, StackPanel Body, Grid Header) NewTable(bool showPurchaseValues)
    {
        var body = new StackPanel { FlowDirection = FlowDirection.RightToLeft };
        var header = new Grid
        {
            Background = new SolidColorBrush(Colors.BrandPrimary),
            FlowDirection = FlowDirection.RightToLeft
        };
        AddColumns(header, showPurchaseValues);
        // Header names must follow the same order and count as the ratio set AddColumns picks for
        // the same flag.
        var names = showPurchaseValues ? new[] { HeadNumber, HeadBarcode, HeadName, HeadStock, HeadValue, HeadCounted }
            : new[] { HeadNumber, HeadBarcode, HeadName, HeadStock, HeadCounted };
        for (int i = 0; i < names.Length; i++)
            AddCell(header, i, Text(names[i], 11, FontWeights.Bold, Colors.TextWhite, TextAlignment.Center));
        body.Children.Add(header);
        var table = new Border
        {
            BorderBrush = new SolidColorBrush(Colors.BorderSoft), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 0, 0, 8),
            Child = body,
            FlowDirection = FlowDirection.RightToLeft
        };
        return (table, body, header);
    }

    /// <summary>
    /// Builds one row: number, barcode, name, system quantity, optional value, then an empty box
    /// for the counted figure. The counted box is column 4 without values and 5 with them. The
    /// product is kept in the row's Tag.
    /// </summary>
    private static UIElement BuildRow(RemainingProduct p, int number, bool stripe, bool showPurchaseValues, IReadOnlyDictionary<int, LargestPack> packs)
    {
        var row = new Grid
        {
            Background = new SolidColorBrush(stripe ? Colors.StripeBg : Colors.White),
            FlowDirection = FlowDirection.RightToLeft
        };
        AddColumns(row, showPurchaseValues);
        AddCell(row, 0, TextFit(Int(number), 11, FontWeights.SemiBold, Colors.TextMuted));
        AddCell(row, 1, TextSingle(p.Barcode, 11, null, Colors.TextSecondary, AutoAlign(p.Barcode)));
        AddCell(row, 2, Text(p.Name, 11, FontWeights.SemiBold, Colors.TextPrimary, AutoAlign(p.Name)));
        // عمود «في النظام»: بالصناديق والقطع إن أمكن التقسيم، وإلا بالقطع.
        var pack = packs != null && packs.TryGetValue(p.ProductId, out var lp) ? lp : default;
        // With no pack found, pack is the default LargestPack; CanSplit decides whether the
        // box-and-piece text is used, otherwise the plain quantity is shown.
        if (PackQuantity.CanSplit(p.Quantity, pack.Units))
            AddCell(row, 3, Text(PackQuantity.Text(p.Quantity, pack.Units, pack.Name), 11, null, Colors.TextPrimary, TextAlignment.Center));
        else
            AddCell(row, 3, TextSingle(Qty(p.Quantity), 11, null, Colors.TextPrimary, TextAlignment.Center));
        // عمود القيمة عند إظهار أسعار الشراء:
        int col = 4;
        if (showPurchaseValues)
            AddCell(row, col++, TextSingle(Money(p.Value), 11, null, Colors.TextPrimary, TextAlignment.Center));
        // خانة المعدود: مربع فارغ على الورقة المطبوعة.
        AddCell(row, col, new Border
        { Height = 18, Background = new SolidColorBrush(Colors.White) });
        var element = new Border
        {
            BorderBrush = new SolidColorBrush(Colors.BorderSoft),
            BorderThickness = new Thickness(0, 0, 0, 0.5),
            Child = row, MinHeight = 24,
            FlowDirection = FlowDirection.RightToLeft,
            Tag = p
        };
        return element;
    }

    private static void AddColumns(Grid grid, bool showPurchaseValues)
    {
        // Fixed pixel widths rather than star sizing, so the header and the rows of every table
        // line up at TableWidth.
        var ratios = showPurchaseValues ? WithValues : WithoutValues;
        foreach (var ratio in ratios)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(TableWidth * ratio) });
    }

    private static void AddCell(Grid grid, int column, FrameworkElement content)
    {
        // Every cell except the first gets a thin divider on its leading side, so the first column
        // sits directly against the table border.
        content.VerticalAlignment = VerticalAlignment.Center;
        var border = new Border
        {
            Padding = new Thickness(4, 3, 4, 3),
            BorderBrush = new SolidColorBrush(Colors.BorderSoft),
            BorderThickness = new Thickness(column == 0 ? 0 : 0.5, 0, 0, 0),
            Child = content
        };
        Grid.SetColumn(border, column);
        grid.Children.Add(border);
    }

    /// <summary>
    /// Invariant culture, thousands separators and up to three decimals, e.g. 1234.5 gives 1,234.5
    /// and 2.0 gives 2.
    /// </summary>
    private static string Qty(double value)
        => Math.Round(value, 3).ToString("#,0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Always three decimals, e.g. 12.5 gives 12.500, followed by the currency suffix.
    /// </summary>
    private static string Money(decimal value)
        => value.ToString("#,0.000", System.Globalization.CultureInfo.InvariantCulture) + " د.ل";
}
