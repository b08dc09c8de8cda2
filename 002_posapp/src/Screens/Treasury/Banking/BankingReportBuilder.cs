/*
 * Builds the banking report as fixed-size WPF page grids. Each element is measured before it is
 * placed, and the height used on the current page is tracked. CreatePages fills a PageBuild with
 * the header, the metadata, a summary table, and then one transactions table per service. When a
 * row would overrun the page, leaving room for the footer, the open table is attached, and a new
 * page starts with a repeated header and a fresh table head. Footers are added only after all
 * pages exist, because they show the page count, and Finish then lays out each page. Content wraps
 * CreatePages as a preview source.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using pos_app.Shared.Helpers.Printing;
using T = pos_app.Shared.Helpers.Printing.Theme;

namespace pos_app.Screens.Treasury.Banking;

/// <summary>تقرير الخدمات المصرفية</summary>
public static class BankingReportBuilder
{
    public static readonly string[] SummaryHeads = { "الخدمة", "العمليات", "داخل", "خارج", "الصافي" };
    public static readonly string[] LineHeads = { "التاريخ", "الوقت", "العملية", "رقم المستند", "الزبون / المورد / البيان", "داخل", "خارج", "الموظف" };
    /// <summary>
    /// The widths are fractions of TableWidth, and each set sums to 1.0; for example, 0.34 × 712
    /// gives a 242.08-wide service column. The count must match the heads and the cells passed to
    /// Row.
    /// </summary>
    private static readonly double[] SummaryWidths = { 0.34, 0.12, 0.18, 0.18, 0.18 };
    private static readonly double[] LineWidths = { 0.12, 0.07, 0.13, 0.13, 0.21, 0.11, 0.11, 0.12 };

    public const string TotalLabel = "المجموع";
    /// <summary>
    /// This is the height budget each page is checked against, with the reserved footer height
    /// included.
    /// </summary>
    private const double PageLimit = 1065;
    private const double TableWidth = 712;
    /// <summary>
    /// This is added once per table for what the head's measurement leaves out: the border's 8
    /// bottom margin plus 1 of top and 1 of bottom thickness.
    /// </summary>
    private const double TableOverhead = 10;

    public static ReportPreviewContent Content(BankingReport report) =>
        new(ReportSource.Whole(() => CreatePages(report)), report.DocName, report.WhatsAppCaption);

    public static List<Grid> CreatePages(BankingReport report)
    {
        // The footer is measured as page 1 of 1 because the real numbers are unknown until every
        // page exists. Its height is reserved on every page through Fits.
        double footerHeight = Measure(T.InvoiceComponents.PageFooter(1, 1));
        var builds = new List<PageBuild>();
        var page = new PageBuild();

        // For example, with Used 900, a 22-high row and a 40-high footer, 962 ≤ 1065, so the row
        // fits.
        bool Fits(double i) => page.Used + i + footerHeight <= PageLimit;
        // The finished page is stored without a footer. Callers must attach any open table border
        // before calling this, or its rows are lost from that page.
        void NewPage()
        {
            builds.Add(page);
            page = new PageBuild();
            page.Add(T.InvoiceComponents.Header(continuation: true));
        }

        page.Add(T.InvoiceComponents.Header());
        page.Add(T.InvoiceComponents.DocumentTitle("تقرير الخدمات المصرفية", T.InvoiceComponents.DocColor.Brand));
        page.Add(T.InvoiceComponents.MetadataRow(
            ("الفترة", report.PeriodText),
            ("الخدمات", T.InvoiceTheme.Int(report.Services.Count)),
            ("العمليات", T.InvoiceTheme.Int(report.TotalCount)),
            ("تاريخ الطباعة", T.InvoiceTheme.DateTime(report.PrintedAt))));

        // ── الخلاصة
        page.Add(T.InvoiceComponents.SectionHeader("الخلاصة — داخل · خارج · الصافي لكل خدمة في الفترة", "🏦", T.InvoiceComponents.DocColor.Brand));
        var (summary, summaryRows, summaryGrid) = NewTable(SummaryHeads, SummaryWidths);
        // The summary head is the only child so far, so this counts the head plus the border
        // overhead, measured at the table width.
        page.Used += Measure(summaryGrid, TableWidth) + TableOverhead;
        for (int i = 0; i < report.Services.Count; i++)
        {
            var s = report.Services[i];
            // Odd indexes are striped, so the second, fourth and later rows are shaded.
            var row = Row(SummaryWidths, i % 2 == 1, false,
                Cell(s.Name, FontWeights.SemiBold, T.InvoiceTheme.Colors.TextPrimary, text: true),
                Cell(T.InvoiceTheme.Int(s.Count), default, T.InvoiceTheme.Colors.TextSecondary),
                Cell(BankingReport.Money(s.In), FontWeights.SemiBold, T.InvoiceTheme.Colors.Success),
                Cell(BankingReport.Money(s.Out), FontWeights.SemiBold, T.InvoiceTheme.Colors.Danger),
                Cell(BankingReport.Money(s.Net), FontWeights.Bold, s.Net < 0 ? T.InvoiceTheme.Colors.Danger : T.InvoiceTheme.Colors.TextPrimary));
            page.Used += Measure(row, TableWidth);
            summaryRows.Children.Add(row);
        }
        // The total row appears only for two or more services; with one service it would repeat
        // that service's row.
        if (report.Services.Count > 1)
        {
            var total = Row(SummaryWidths, false, true,
                Cell(TotalLabel, FontWeights.Bold, T.InvoiceTheme.Colors.TextPrimary, text: true),
                Cell(T.InvoiceTheme.Int(report.TotalCount), FontWeights.Bold, T.InvoiceTheme.Colors.TextPrimary),
                Cell(BankingReport.Money(report.TotalIn), FontWeights.Bold, T.InvoiceTheme.Colors.Success),
                Cell(BankingReport.Money(report.TotalOut), FontWeights.Bold, T.InvoiceTheme.Colors.Danger),
                Cell(BankingReport.Money(report.TotalNet), FontWeights.Bold, report.TotalNet < 0 ? T.InvoiceTheme.Colors.Danger : T.InvoiceTheme.Colors.TextPrimary));
            page.Used += Measure(total, TableWidth);
            summaryRows.Children.Add(total);
        }
        page.Content.Children.Add(summary);

        // ── عمليات كل خدمة
        foreach (var s in report.Services)
        {
            // The direction suffix is left out when DirectionText is "الكل".
            var title = T.InvoiceComponents.SectionHeader(
                $"عمليات {s.Name} ({T.InvoiceTheme.Int(s.Lines.Count)})" + (report.DirectionText == "الكل" ? "" : $" — {report.DirectionText}"),
                "📄", T.InvoiceComponents.DocColor.Brand);
            var (border, lineRows, head) = NewTable(LineHeads, LineWidths);
            double headSize = Measure(head, TableWidth) + TableOverhead;
            // The title, the head and 26 more (rows are at least 22 high) must fit, so a heading
            // is never left at the page bottom with no room for a row.
            if (!Fits(Measure(title) + headSize + 26))
                NewPage();
            page.Add(title);
            // The head already sits inside lineRows, but the border joins the page only later, so
            // its height is counted by hand here.
            page.Used += headSize;

            for (int i = 0; i < s.Lines.Count; i++)
            {
                var line = s.Lines[i];
                var row = Row(LineWidths, i % 2 == 1, false,
                    Cell(line.DateText, default, T.InvoiceTheme.Colors.TextSecondary),
                    Cell(line.TimeText, default, T.InvoiceTheme.Colors.TextSecondary),
                    Cell(line.Kind, FontWeights.SemiBold, line.IsIncoming ? T.InvoiceTheme.Colors.Success : T.InvoiceTheme.Colors.Danger, text: true, center: true),
                    Cell(line.DocNumber, default, T.InvoiceTheme.Colors.TextPrimary),
                    Cell(line.Party, default, T.InvoiceTheme.Colors.TextPrimary, text: true),
                    Cell(line.In > 0 ? BankingReport.Money(line.In) : "", FontWeights.SemiBold, T.InvoiceTheme.Colors.Success),
                    Cell(line.Out > 0 ? BankingReport.Money(line.Out) : "", FontWeights.SemiBold, T.InvoiceTheme.Colors.Danger),
                    Cell(line.UserName, default, T.InvoiceTheme.Colors.TextSecondary, text: true));
                double height = Measure(row, TableWidth);
                // On overflow, the partial table is attached to the current page, and the rows
                // continue in a new table under a continuation header.
                if (!Fits(height))
                {
                    page.Content.Children.Add(border);
                    NewPage();
                    page.Add(T.InvoiceComponents.SectionHeader("عمليات " + s.Name + " — تكملة", "📄", T.InvoiceComponents.DocColor.Brand));
                    (border, lineRows, head) = NewTable(LineHeads, LineWidths);
                    page.Used += Measure(head, TableWidth) + TableOverhead;
                }
                lineRows.Children.Add(row);
                page.Used += height;
            }
            // Empty cells keep the eight-column layout, so the in and out totals line up under
            // their columns.
            var totalRow = Row(LineWidths, false, true,
                Cell(TotalLabel, FontWeights.Bold, T.InvoiceTheme.Colors.TextPrimary, text: true),
                Cell("", default, T.InvoiceTheme.Colors.TextPrimary),
                Cell("", default, T.InvoiceTheme.Colors.TextPrimary),
                Cell("", default, T.InvoiceTheme.Colors.TextPrimary),
                Cell("", default, T.InvoiceTheme.Colors.TextPrimary),
                Cell(BankingReport.Money(s.LinesIn), FontWeights.Bold, T.InvoiceTheme.Colors.Success),
                Cell(BankingReport.Money(s.LinesOut), FontWeights.Bold, T.InvoiceTheme.Colors.Danger),
                Cell("", default, T.InvoiceTheme.Colors.TextPrimary));
            double tr = Measure(totalRow, TableWidth);
            // The total row may move alone to a new page. It gets a fresh head but no continuation
            // header.
            if (!Fits(tr))
            {
                page.Content.Children.Add(border);
                NewPage();
                (border, lineRows, head) = NewTable(LineHeads, LineWidths);
                page.Used += Measure(head, TableWidth) + TableOverhead;
            }
            lineRows.Children.Add(totalRow);
            page.Used += tr;
            // A border is attached only here or just before a page break, so each table piece
            // appears exactly once.
            page.Content.Children.Add(border);
        }

        // NewPage never stores the page in progress, so the last page is added here.
        builds.Add(page);
        var pages = new List<Grid>(builds.Count);
        for (int i = 0; i < builds.Count; i++)
        {
            // Page numbers are 1-based; for example, the third of five pages gets (3, 5).
            builds[i].Content.Children.Add(T.InvoiceComponents.PageFooter(i + 1, builds.Count));
            pages.Add(Finish(builds[i].Content));
        }
        return pages;
    }

    /// <summary>
    /// Collects one page's elements and the running height they take.
    /// </summary>
    private sealed class PageBuild
    {
        /// <summary>
        /// The 40 side margins leave 794 − 80 = 714, which is Measure's default width.
        /// </summary>
        public readonly StackPanel Content = new() { Margin = new Thickness(40, 28, 40, 28), FlowDirection = FlowDirection.RightToLeft };
        /// <summary>
        /// This holds heights added through Add, plus table heads and rows counted by hand.
        /// </summary>
        public double Used;
        public void Add(UIElement element)
        {
            Used += Measure(element);
            Content.Children.Add(element);
        }
    }

    /// <summary>
    /// Measures with unbounded height, so the result is the natural height at the given width.
    /// Right-to-left is set first so the measurement matches how the element is laid out.
    /// </summary>
    private static double Measure(UIElement element, double width = 714)
    {
        if (element is FrameworkElement fe) fe.FlowDirection = FlowDirection.RightToLeft;
        element.Measure(new Size(width, double.PositiveInfinity));
        return element.DesiredSize.Height;
    }

    private static Grid Finish(StackPanel content)
    {
        // The page is a fixed 794 by 1123 white grid, and Tag keeps its content panel.
        var page = new Grid { Width = 794, Height = 1123, Background = new SolidColorBrush(T.InvoiceTheme.Colors.White), FlowDirection = FlowDirection.RightToLeft, Tag = content, Children = { content } };
        // Explicit Measure, Arrange and UpdateLayout give the page a finished layout without it
        // ever being shown in a window.
        page.Measure(new Size(794, 1123));
        page.Arrange(new Rect(0, 0, 794, 1123));
        page.UpdateLayout();
        return page;
    }

    /// <summary>
    /// Returns the outer border, the rows panel with the head as its first child, and the head
    /// itself for measuring.
    /// </summary>
    private static (Border Border, StackPanel Rows, Grid Head) NewTable(string[] heads, double[] widths)
    {
        var rows = new StackPanel { FlowDirection = FlowDirection.RightToLeft };
        var head = new Grid { Background = new SolidColorBrush(T.InvoiceTheme.Colors.BrandPrimary), FlowDirection = FlowDirection.RightToLeft };
        AddColumns(head, widths);
        for (int i = 0; i < heads.Length; i++)
            AddCell(head, i, T.InvoiceTheme.Text(heads[i], 11, FontWeights.Bold, T.InvoiceTheme.Colors.TextWhite, TextAlignment.Center));
        rows.Children.Add(head);
        var border = new Border { BorderBrush = new SolidColorBrush(T.InvoiceTheme.Colors.BorderSoft), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 0, 0, 8), Child = rows, FlowDirection = FlowDirection.RightToLeft };
        return (border, rows, head);
    }

    /// <summary>
    /// Text cells are aligned right, or centred when asked. The other cells use TextSingle, centred
    /// and set left-to-right so numbers read correctly inside the right-to-left table.
    /// </summary>
    private static FrameworkElement Cell(string value, FontWeight? weight, Color color, bool text = false, bool center = false)
    {
        if (text) return T.InvoiceTheme.Text(value, 11, weight, color, center ? TextAlignment.Center : TextAlignment.Right);
        var number = (FrameworkElement)T.InvoiceTheme.TextSingle(value, 11, weight, color, TextAlignment.Center);
        number.FlowDirection = FlowDirection.LeftToRight;
        return number;
    }

    private static UIElement Row(double[] widths, bool stripe, bool total, params FrameworkElement[] cells)
    {
        // A total row's background wins over striping.
        var grid = new Grid { Background = new SolidColorBrush(total ? T.InvoiceTheme.Colors.HeaderBg : (stripe ? T.InvoiceTheme.Colors.StripeBg : T.InvoiceTheme.Colors.White)), FlowDirection = FlowDirection.RightToLeft };
        AddColumns(grid, widths);
        for (int i = 0; i < cells.Length; i++) AddCell(grid, i, cells[i]);
        // Total rows get a 1 top border line; every row has a 0.5 bottom line and a minimum height
        // of 22.
        return new Border { BorderBrush = new SolidColorBrush(total ? T.InvoiceTheme.Colors.BorderStrong : T.InvoiceTheme.Colors.BorderSoft), BorderThickness = new Thickness(0, total ? 1 : 0, 0, .5), MinHeight = 22, Child = grid, FlowDirection = FlowDirection.RightToLeft };
    }

    private static void AddColumns(Grid grid, double[] widths)
    {
        // The fractions become absolute widths; for example, 0.12 × 712 = 85.44.
        foreach (double w in widths) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(TableWidth * w) });
    }

    private static void AddCell(Grid grid, int column, FrameworkElement content)
    {
        content.VerticalAlignment = VerticalAlignment.Center;
        var border = new Border { Padding = new Thickness(4, 3, 4, 3), BorderBrush = new SolidColorBrush(T.InvoiceTheme.Colors.BorderSoft), Child = content };
        // Every column except the first gets a 0.5 divider, so there is no doubled line at the
        // table edge.
        border.BorderThickness = column == 0 ? new Thickness(0) : new Thickness(.5d, 0, 0, 0);
        Grid.SetColumn(border, column);
        grid.Children.Add(border);
    }
}
