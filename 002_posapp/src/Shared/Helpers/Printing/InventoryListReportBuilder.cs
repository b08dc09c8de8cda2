/*
 * Lays out an inventory list as fixed-size right-to-left WPF pages whose tables break only between
 * rows. Plan measures everything once. It picks the largest cell font at which the name column
 * keeps enough width, computes each row's height from its wrapped name, and packs rows into page
 * slices against PageLimit. BuildPages then builds only the requested slices from that Layout, so
 * the page tops, header row and footer it creates must be the same elements Plan measured, or rows
 * overflow or leave gaps. Source joins both steps so pages are built on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using pos_app.Models;
using pos_app.Shared.Helpers.Printing.Theme;

namespace pos_app.Shared.Helpers.Printing;

/// <summary>قائمة المخزون الشاملة كنموذج مفصول يقطّع على حدود الصفوف.</summary>
public static class InventoryListReportBuilder
{
    // ─── الثوابت المشتركة ───

    internal const double PageLimit = 1065.0;     // نفسها في البناء والتقسيم (منطق واحد)
    internal const double TableWidth = 712.0;     // عرض الجدول
    private const double TableOverhead = 10.0;    // حدود الجدول وهامشه
    private const double PadH = 4.0;              // حشوة الخلايا
    private const double PadV = 3.0;
    private const double MinRowHeight = 22.0;     // أدنى ارتفاع للصف
    private const double MinNameWidth = 150.0;    // أدنى لعمود الاسم
    private const double Slack = 3.0;             // هامش أمان ضد فروق ضئيلة في القياس

    public const string ContinuationCaption = "قائمة المخزون — تكملة";
    /// <summary>
    /// Cell font sizes are tried in order, largest first. The first size that leaves the name
    /// column at least MinNameWidth is used, and the last size is used even if none does.
    /// </summary>
    private static readonly double[] CellSizes = { 11, 10, 9 };

    /// <summary>مصدر صفحات التقرير، تُبنى الصفحات عند الطلب.</summary>
    public static ReportSource Source(InventoryListReport report)
    {
        // The whole plan is computed up front so the page count is known before any page is built,
        // and every later page request reuses this same layout.
        var layout = Plan(report);
        return ReportSource.Paged(layout.Pages.Count,
            (first, count) => BuildPages(report, layout, first, count));
    }

    /// <summary>
    /// Result of Plan: the chosen cell font size, the column widths, one height per row, and for
    /// each page the index of its first row and its row count.
    /// </summary>
    public sealed class Layout
    {
        public double FontSize { init; get; }
        public double[] Widths { init; get; } = Array.Empty<double>();
        public double[] RowHeights { init; get; } = Array.Empty<double>();
        public IReadOnlyList<(int First, int Count)> Pages { init; get; } =
            Array.Empty<(int, int)>();
    }

    /// <summary>المقاس = أكبر خطّ يتّسع معه عمود الاسم (منطق واحد يبني ويقطع).</summary>
    public static Layout Plan(InventoryListReport report)
    {
        var (size, widths) = Widths(report);
        int nameIndex = NameIndex(report);
        // Width left for the name text is the column width minus padding on both sides and the 0.5
        // cell border.
        double nameInner = widths[nameIndex] - PadH * 2 - 0.5;
        // Height of one line of number text; a row is never shorter than this, even when its name
        // is.
        double numberHeight = TextHeight("0", size, null, double.PositiveInfinity);
        var heights = new double[report.Cells.Count];
        // Names can repeat across products, so heights are cached per exact name string and each
        // distinct name is measured once.
        var heightCache = new Dictionary<string, double>(StringComparer.Ordinal);
        for (int i = 0; i < heights.Length; i++)
        {
            string name = report.Cells[i][nameIndex];
            if (!heightCache.TryGetValue(name, out double h))
                heightCache[name] = h = TextHeight(name, size, FontWeights.SemiBold, nameInner);
            // Row height is the taller of the wrapped name and one number line, plus vertical
            // padding and the 0.5 bottom border, and never below MinRowHeight. For example, a
            // 15-point name line gives 15 + 6 + 0.5 = 21.5, which is raised to 22.
            heights[i] = Math.Max(MinRowHeight, Math.Max(h, numberHeight) + PadV * 2 + 0.5);
        }

        // One footer height, measured for page 1 of 1, is reserved on every page.
        double footer = Measure(InvoiceComponents.PageFooter(1, 1, null));
        // The header row is measured at the full table width, and TableOverhead adds the table
        // border and margin, matching the Table border built later.
        double headerRow = Measure(HeaderRow(report, widths, size), TableWidth) + TableOverhead;
        // Space already used before the first row: page 1 carries the full top block, and later
        // pages carry the compact header and the continuation caption. Each is followed by the
        // repeated header row.
        double first = Measure(FirstPageTop(report)) + headerRow;
        double later = Measure(InvoiceComponents.Header(null, true, null)) + Measure(Caption()) + headerRow;
        var pages = new List<(int First, int Count)>();
        int start = 0; double fill = first;
        for (int i = 0; i < heights.Length; i++)
        {
            // A row that would push the page past PageLimit once the footer is added starts a new
            // page. The i > start test keeps at least one row on every page, so an over-tall row
            // is still placed instead of producing an empty page.
            if (i > start && fill + heights[i] + footer > PageLimit)
            {
                pages.Add((start, i - start)); start = i; fill = later;
            }
            fill += heights[i];
        }
        // The final slice is always added, so an empty report still yields one page (0, 0) with
        // only the top block and the header row.
        pages.Add((start, heights.Length - start));
        return new Layout { FontSize = size, Widths = widths, RowHeights = heights, Pages = pages };
    }

    /// <summary>
    /// Every column except the name column gets the width of its widest content, plus padding,
    /// border and Slack, rounded up. That content is either the widest word of its header at bold
    /// 11, since headers wrap at spaces and line breaks, or the widest distinct cell text at the
    /// tried size. The name column takes what is left of TableWidth. For example, fixed columns
    /// summing to 540 leave 172, which passes MinNameWidth at size 11.
    /// </summary>
    private static (double Size, double[] Widths) Widths(InventoryListReport report)
    {
        int nameIndex = NameIndex(report);
        double[] widths = Array.Empty<double>();
        foreach (double cellSize in CellSizes)
        {
            widths = new double[report.Columns.Count];
            double fixedWidth = 0;
            for (int i = 0; i < widths.Length; i++)
            {
                if (i == nameIndex) continue;
                double width = report.Columns[i].Header.Split(' ', '\n')
                    .Max(w => TextWidth(w, 11, FontWeights.Bold));
                foreach (string content in report.Cells.Select(r => r[i]).Distinct(StringComparer.Ordinal))
                    width = Math.Max(width, TextWidth(content, cellSize, null));
                widths[i] = Math.Ceiling(width + PadH * 2 + 0.5 + Slack);
                fixedWidth += widths[i];
            }
            widths[nameIndex] = TableWidth - fixedWidth;
            if (widths[nameIndex] >= MinNameWidth) return (cellSize, widths);
        }
        // If even the smallest size leaves the name column under MinNameWidth, that size and its
        // widths are used anyway. The name width can then be tiny or negative, and AddColumns
        // floors it at 1.
        return (CellSizes[^1], widths);
    }

    /// <summary>
    /// Falls back to column 0 when no column has the Name key, because FindIndex returns -1.
    /// </summary>
    private static int NameIndex(InventoryListReport report) =>
        Math.Max(0, report.Columns.ToList().FindIndex(c => c.Key == nameof(Product.Name)));

    /// <summary>الصفحات [first, first+count) مبنيّةً بصفوفها.</summary>
    public static List<Grid> BuildPages(InventoryListReport report, Layout layout, int first, int count)
    {
        var pages = new List<Grid>();
        int total = layout.Pages.Count;
        // Negative first or count are treated as zero. The sum is taken as long so a huge count
        // cannot overflow before it is capped at the page count.
        int last = (int)Math.Min((long)Math.Max(0, first) + Math.Max(0, count), total);
        for (int page = Math.Max(0, first); page < last; page++)
        {
            var content = new StackPanel
            {
                Margin = new Thickness(40, 28, 40, 28),
                FlowDirection = FlowDirection.RightToLeft
            };
            // The page top must match what Plan measured: FirstPageTop on page 0, and the compact
            // header plus caption on every other page.
            if (page == 0)
                content.Children.Add(FirstPageTop(report));
            else
            {
                content.Children.Add(InvoiceComponents.Header(null, true, null));
                content.Children.Add(Caption());
            }
            var slice = layout.Pages[page];
            content.Children.Add(Table(report, layout, slice.First, slice.Count));
            content.Children.Add(InvoiceComponents.PageFooter(page + 1, total, null));
            pages.Add(Finish(content));
        }
        return pages;
    }

    private static StackPanel FirstPageTop(InventoryListReport report)
    {
        var top = new StackPanel { FlowDirection = FlowDirection.RightToLeft };
        top.Children.Add(InvoiceComponents.Header(null, false, null));
        top.Children.Add(InvoiceComponents.DocumentTitle(
            "قائمة المخزون", InvoiceComponents.DocColor.Brand,
            InvoiceTheme.DateTime(report.PrintedAt)));
        var filter = InvoiceTheme.Text("🔎  " + report.FilterText, 12, FontWeights.SemiBold,
            InvoiceTheme.Colors.TextSecondary, TextAlignment.Center, false);
        filter.Name = "FilterLine";
        top.Children.Add(new Border
        {
            Background = new SolidColorBrush(InvoiceTheme.Colors.CardBg),
            BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 0, 8),
            Child = filter, FlowDirection = FlowDirection.RightToLeft
        });
        var metadata = InvoiceComponents.MetadataRow(report.Summary.ToArray());
        if (metadata is FrameworkElement marker) marker.Tag = "Summary";
        top.Children.Add(metadata);
        // The note is part of FirstPageTop, so Plan's first-page measurement already includes it
        // when it is shown.
        if (report.ShowsNegativeNote)
            top.Children.Add(new Border
            {
                Margin = new Thickness(0, -4, 0, 8),
                Child = InvoiceTheme.Text(
                    "إجمالي الشراء = قيمة الموجود بسعر الشراء — الأصناف بكميةٍ سالبة لا تُحسب فيه",
                    10.0, null, InvoiceTheme.Colors.TextMuted, TextAlignment.Center, false)
            });
        return top;
    }

    private static UIElement Caption() => new Border
    {
        Margin = new Thickness(0, 0, 0, 4),
        Child = InvoiceTheme.TextSingle(ContinuationCaption, 10.0, FontWeights.SemiBold,
            InvoiceTheme.Colors.TextMuted, TextAlignment.Center)
    };

    private static Border Table(InventoryListReport report, Layout layout, int first, int count)
    {
        var stack = new StackPanel { FlowDirection = FlowDirection.RightToLeft };
        stack.Children.Add(HeaderRow(report, layout.Widths, layout.FontSize));
        // Row indexes are global positions in report.Cells. The second bound keeps a slice that
        // runs past the data from indexing out of range.
        for (int i = first; i < first + count && i < report.Cells.Count; i++)
            stack.Children.Add(Row(report, layout, i));
        return new Border
        {
            BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 0, 8), Child = stack, FlowDirection = FlowDirection.RightToLeft
        };
    }

    /// <summary>
    /// Header text is always bold 11 whatever cell size was chosen, matching how Widths measured
    /// headers.
    /// </summary>
    private static Grid HeaderRow(InventoryListReport report, double[] widths, double size)
    {
        var grid = new Grid
        {
            Background = new SolidColorBrush(InvoiceTheme.Colors.BrandPrimary),
            FlowDirection = FlowDirection.RightToLeft,
            Tag = "Header"
        };
        AddColumns(grid, widths);
        for (int i = 0; i < report.Columns.Count; i++)
            AddCell(grid, i, InvoiceTheme.Text(report.Columns[i].Header, 11, FontWeights.Bold,
                InvoiceTheme.Colors.TextWhite, TextAlignment.Center, false));
        return grid;
    }

    private static Border Row(InventoryListReport report, Layout layout, int index)
    {
        var product = report.Products[index];
        var grid = new Grid
        {
            Background = new SolidColorBrush(index % 2 == 1
                ? InvoiceTheme.Colors.StripeBg : InvoiceTheme.Colors.White),
            FlowDirection = FlowDirection.RightToLeft
        };
        AddColumns(grid, layout.Widths);
        for (int c = 0; c < report.Columns.Count; c++)
        {
            var column = report.Columns[c];
            string text = report.Cells[index][c];
            bool nameColumn = column.Key == nameof(Product.Name);
            // Status cells are colored by their text. Other cells turn Danger-colored when
            // InventoryListColumns flags that column's value as negative for the product.
            var color = column.Key == "StatusKind"
                ? StatusColor(text)
                : InventoryListColumns.IsNegative(column.Key, product)
                    ? InvoiceTheme.Colors.Danger : InvoiceTheme.Colors.TextPrimary;
            var textBlock = InvoiceTheme.Text(text, layout.FontSize,
                nameColumn ? FontWeights.SemiBold : null, color,
                column.IsText ? TextAlignment.Right : TextAlignment.Center, !nameColumn);
            // Trimming is off so cell text is never cut short; the widths were measured untrimmed
            // so that the text fits.
            textBlock.TextTrimming = TextTrimming.None;
            // Numeric columns run left to right inside the right-to-left table so digits and signs
            // keep their order.
            if (!column.IsText) textBlock.FlowDirection = FlowDirection.LeftToRight;
            AddCell(grid, c, textBlock);
        }
        return new Border
        {
            BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
            BorderThickness = new Thickness(0, 0, 0, 0.5),
            MinHeight = MinRowHeight, Child = grid,
            FlowDirection = FlowDirection.RightToLeft, Tag = product
        };
    }

    private static Color StatusColor(string text) => text switch
    {
        "✓ نواقص" => StatusPalette.Shortage,
        "—" => InvoiceTheme.Colors.TextMuted,
        _ => StatusPalette.For(text)
    };

    /// <summary>
    /// Columns are fixed pixel widths from the layout. The floor of 1 matters because GridLength
    /// rejects negative values.
    /// </summary>
    private static void AddColumns(Grid grid, double[] widths)
    {
        foreach (var width in widths)
            grid.ColumnDefinitions.Add(new ColumnDefinition
            { Width = new GridLength(Math.Max(1, width)) });
    }

    private static void AddCell(Grid grid, int column, FrameworkElement content)
    {
        content.VerticalAlignment = VerticalAlignment.Center;
        var cell = new Border
        {
            Padding = new Thickness(PadH, PadV, PadH, PadV),
            BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
            BorderThickness = new Thickness(column == 0 ? 0 : 0.5, 0, 0, 0),
            Child = content
        };
        Grid.SetColumn(cell, column);
        grid.Children.Add(cell);
    }

    /// <summary>
    /// Wraps a page in a fixed 794 by 1123 root and runs layout at once, so the page can be
    /// rendered off-screen without being shown.
    /// </summary>
    private static Grid Finish(StackPanel content)
    {
        var root = new Grid
        {
            Width = 794.0, Height = 1123.0,
            Background = new SolidColorBrush(InvoiceTheme.Colors.White),
            FlowDirection = FlowDirection.RightToLeft, Tag = content,
            Children = { content }
        };
        root.Measure(new Size(794, 1123));
        root.Arrange(new Rect(0, 0, 794, 1123));
        root.UpdateLayout();
        return root;
    }

    /// <summary>
    /// Returns the height the element wants at the given width with unlimited height. Flow
    /// direction is forced right-to-left to match the printed pages.
    /// </summary>
    internal static double Measure(UIElement element, double width = 714.0)
    {
        if (element is FrameworkElement fe) fe.FlowDirection = FlowDirection.RightToLeft;
        element.Measure(new Size(width, double.PositiveInfinity));
        return element.DesiredSize.Height;
    }

    /// <summary>
    /// Measures with unlimited width, so the text stays on one line and the result is its natural
    /// single-line width.
    /// </summary>
    private static double TextWidth(string text, double size, FontWeight? weight)
    {
        var block = InvoiceTheme.Text(text, size, weight, null, TextAlignment.Center, true);
        block.TextTrimming = TextTrimming.None;
        block.FlowDirection = FlowDirection.RightToLeft;
        block.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return block.DesiredSize.Width;
    }

    /// <summary>
    /// Measures at a fixed width so the text wraps, and returns the height of all its lines.
    /// </summary>
    private static double TextHeight(string text, double size, FontWeight? weight, double width)
    {
        var block = InvoiceTheme.Text(text, size, weight, null, TextAlignment.Right, false);
        block.FlowDirection = FlowDirection.RightToLeft;
        block.Measure(new Size(width, double.PositiveInfinity));
        return block.DesiredSize.Height;
    }
}
