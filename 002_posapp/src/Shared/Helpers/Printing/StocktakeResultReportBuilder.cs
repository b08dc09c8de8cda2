/*
 * Turns a stocktake result into fixed-size A4 page grids (794×1123 WPF units) and a short
 * plain-text caption. CreatePages measures each element as it is added and keeps a running height
 * in PageBuild.Used. When the next item row would not fit above the footer, the current table is
 * closed, a new page opens with a continuation header, and a fresh table header is added. The
 * summary is kept whole and moves to a new page if needed. Footers are added last, once the page
 * count is known, and Finish then lays out every page.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using pos_app.Shared.Helpers.Printing.Theme;

namespace pos_app.Shared.Helpers.Printing;

/// <summary>
/// ورقة «نتيجة الجرد»: الكمية في النظام والمعدود ثم الفرق الموقَّع وقيمته بسعر الشراء، ثم الخلاصة.
/// الصنف الذي يُباع بالكراتين تُعرض كميته بالكراتين.
/// </summary>
public static class StocktakeResultReportBuilder
{
    /// <summary>
    /// Each array holds fractions of TableWidth that add up to 1.00. They are in the same order as
    /// the header labels in NewTable, so the name column is 0.34×712 ≈ 242 units with values and
    /// 0.44×712 ≈ 313 units without.
    /// </summary>
    private static readonly double[] WithValues = { 0.04, 0.14, 0.34, 0.11, 0.11, 0.10, 0.16 };
    private static readonly double[] WithoutValues = { 0.05, 0.16, 0.44, 0.12, 0.12, 0.11 };

    private const double PageWidth = 794d;
    private const double PageHeight = 1123d;
    /// <summary>
    /// This limit stays below the page height minus the 28+28 vertical margin of PageBuild.Content
    /// (1123−56 = 1067). Used does not include that margin.
    /// </summary>
    private const double PageLimit = 1065d;
    /// <summary>
    /// This is the 714-unit content width (794 minus 40+40 margins) less the table border's 1-unit
    /// sides.
    /// </summary>
    private const double TableWidth = 712d;
    /// <summary>
    /// This covers the table border's 1-unit top and bottom plus its 8-unit bottom margin. The
    /// border goes onto the page without Add, so its extra height is counted here.
    /// </summary>
    private const double TableOverhead = 10d;

    public const string Title = "نتيجة الجرد";
    public const string HeadNumber = "#";
    public const string HeadBarcode = "الباركود";
    public const string HeadName = "الصنف";
    public const string HeadStock = "في النظام وقت العدّ";
    public const string HeadCounted = "المعدود";
    public const string HeadDiff = "الفرق";
    public const string HeadValue = "قيمة الفرق (شراء)";
    public const string CountersLabel = "عدّها";
    public const string MatchedLabel = "مطابقة تماماً";
    public const string AllMatchedText = "كل الأصناف المعدودة مطابقة تماماً — لا عجز ولا فائض";
    public const string OpenWarningText = "⚠ الجرد ما زال مفتوحاً — قد تصل عدّاتٌ بعد طباعة هذه الورقة";
    public const string SummaryValuesTitle = "الخلاصة بسعر الشراء";
    public const string SummaryQuantitiesTitle = "الخلاصة بالكمية";

    public static string DocName(StocktakeResultReport r) => $"{Title} — {r.AuditName}";

    /// <summary>
    /// The surplus value is negated before formatting, so a stored surplus of 12 prints as −12.
    /// Visible strips any LRM marks from the formatted amounts so the message text carries none.
    /// </summary>
    public static string WhatsAppCaption(StocktakeResultReport r, bool showPurchaseValues)
    {
        var text = $"📋 *{Title}* — {r.AuditName}\n" +
                   $"• التاريخ: {InvoiceTheme.Date(r.AuditDate)}\n" +
                   $"• الأصناف المعدودة: {InvoiceTheme.Int(r.CountedItems)} " +
                   $"(ناقص {InvoiceTheme.Int(r.DeficitItems)} · زائد {InvoiceTheme.Int(r.SurplusItems)} · مطابق {InvoiceTheme.Int(r.MatchedItems)})";
        if (showPurchaseValues)
        {
            text += $"\n• بسعر الشراء: العجز {Visible(Money(r.DeficitValue))} · الفائض {Visible(Money(-r.SurplusValue))} · الصافي {Visible(Money(r.NetValue))}";
        }
        return text + "\n\nمنظومة المنارة";
    }

    public static List<Grid> CreatePages(StocktakeResultReport r, bool showPurchaseValues = true)
    {
        if (r == null)
        {
            throw new ArgumentNullException(nameof(r));
        }
        // Every page reserves the height of a sample "1 of 1" footer, because real footers can
        // only be built once the page total is known.
        var footerHeight = Measure(InvoiceComponents.PageFooter(1, 1));
        var builds = new List<PageBuild>();
        var page = new PageBuild();

        // This local function reads the captured page variable, so after NewPage it checks space
        // on the new page rather than the old one.
        bool Fits(double length) => page.Used + length + footerHeight <= PageLimit;
        // The finished page is stored, and the next one starts with the continuation header, whose
        // height Add counts.
        void NewPage()
        {
            builds.Add(page);
            page = new PageBuild();
            page.Add(InvoiceComponents.Header(continuation: true));
        }

        // Only the first page gets the full header, title, metadata, counters line and counts row.
        page.Add(InvoiceComponents.Header(continuation: false));
        page.Add(InvoiceComponents.DocumentTitle(Title));
        page.Add(InvoiceComponents.MetadataRow(
            ("اسم الجرد", r.AuditName),
            ("تاريخ الجرد", InvoiceTheme.Date(r.AuditDate)),
            ("الأصناف المعدودة", InvoiceTheme.Int(r.CountedItems)),
            ("الحالة", r.IsOpen ? "مفتوح" : "مغلق")));
        page.Add(InvoiceComponents.PaymentBreakdownRow(CountersLabel, r.CountersLine()));
        page.Add(CountsRow(r));

        var sectionTitle = "الأصناف التي فيها فرق (" + InvoiceTheme.Int(r.Rows.Count) + ")";
        page.Add(InvoiceComponents.SectionHeader(sectionTitle, "📋"));
        // When nothing differs, a single success box stands in for the table.
        if (!r.HasDifferences)
        {
            page.Add(Box(AllMatchedText, InvoiceTheme.Colors.SuccessBg, InvoiceTheme.Colors.Success));
        }
        else
        {
            var (border, stack, header) = NewTable(showPurchaseValues);
            // The header height is measured at table width, because the table is measured inside
            // its own border rather than at the full content width.
            page.Used += Measure(header, TableWidth) + TableOverhead;
            for (var i = 0; i < r.Rows.Count; i++)
            {
                var row = r.Rows[i];
                // The odd index stripes every second row (display numbers 2, 4, 6…), and numbering
                // starts at 1.
                var element = BuildRow(r, row, i + 1, i % 2 == 1, showPurchaseValues);
                var length = Measure(element, TableWidth);
                // Rows are never split. A row that does not fit closes the current table on this
                // page and goes first into a new table on the next page.
                if (!Fits(length))
                {
                    // The border is added directly to Content instead of through Add, because its
                    // rows and header were already counted in Used.
                    page.Content.Children.Add(border);
                    NewPage();
                    page.Add(InvoiceComponents.SectionHeader($"{sectionTitle} — تكملة", "📋"));
                    (border, stack, header) = NewTable(showPurchaseValues);
                    page.Used += Measure(header, TableWidth) + TableOverhead;
                }
                stack.Children.Add(element);
                page.Used += length;
            }
            page.Content.Children.Add(border);
        }

        var summary = Summary(r, showPurchaseValues);
        // The summary moves as one block. If it does not fit, the whole of it goes onto a new page
        // with only the continuation header above it.
        if (!Fits(Measure(summary)))
        {
            NewPage();
        }
        page.Add(summary);

        builds.Add(page);
        var pages = new List<Grid>(builds.Count);
        for (var i = 0; i < builds.Count; i++)
        {
            // Footers are added now that builds.Count is final, giving each page "i of n".
            builds[i].Content.Children.Add(InvoiceComponents.PageFooter(i + 1, builds.Count));
            pages.Add(Finish(builds[i].Content));
        }
        return pages;
    }

    /// <summary>ارتفاع محتوى الصفحة بعد القياس.</summary>
    public static double ContentHeight(Grid page) =>
        page.Tag is FrameworkElement body ? body.DesiredSize.Height : double.NaN;

    private sealed class PageBuild
    {
        /// <summary>
        /// The 40-unit side margins leave 714 units, which matches the default width in Measure.
        /// </summary>
        public readonly StackPanel Content = new()
        {
            Margin = new Thickness(40, 28, 40, 28),
            FlowDirection = FlowDirection.RightToLeft,
        };

        /// <summary>
        /// This is the running height of everything counted on the page so far, compared against
        /// PageLimit by Fits.
        /// </summary>
        public double Used;

        public void Add(UIElement element)
        {
            Used += Measure(element);
            Content.Children.Add(element);
        }
    }

    private static double Measure(UIElement element, double width = PageWidth - 80)
    {
        if (element is FrameworkElement framework)
        {
            // Right-to-left is set before measuring so the height matches the one the element will
            // have in the final page.
            framework.FlowDirection = FlowDirection.RightToLeft;
        }
        // An infinite height lets the element report its natural height at the given width. The
        // element stays measured afterwards.
        element.Measure(new Size(width, double.PositiveInfinity));
        return element.DesiredSize.Height;
    }

    private static Grid Finish(StackPanel content)
    {
        var page = new Grid
        {
            Width = PageWidth,
            Height = PageHeight,
            Background = new SolidColorBrush(InvoiceTheme.Colors.White),
            FlowDirection = FlowDirection.RightToLeft,
            Tag = content,
            Children = { content },
        };
        // Measure, Arrange and UpdateLayout give the page a complete layout without placing it in
        // a window.
        page.Measure(new Size(PageWidth, PageHeight));
        page.Arrange(new Rect(0, 0, PageWidth, PageHeight));
        page.UpdateLayout();
        return page;
    }

    private static UIElement CountsRow(StocktakeResultReport r) => Cells(
        ("أصناف ناقصة", InvoiceTheme.Int(r.DeficitItems), Hex("#EF4444")),
        ("أصناف زائدة", InvoiceTheme.Int(r.SurplusItems), Hex("#10B981")),
        (MatchedLabel, InvoiceTheme.Int(r.MatchedItems), Hex("#6B7280")));

    /// <summary>
    /// With values, deficit and surplus take their own colour only when above zero and otherwise
    /// the match colour. The net colour comes from the sign of NetValue. The quantity variant has
    /// no net cell.
    /// </summary>
    private static UIElement Summary(StocktakeResultReport r, bool showPurchaseValues)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 8, 0, 0), FlowDirection = FlowDirection.RightToLeft };
        if (showPurchaseValues)
        {
            // المصدر الموحَّد لألوان الفرق الثلاثة (StockDifference.Color) — لا ألوان مبعثرة في المولّد.
            stack.Children.Add(InvoiceComponents.SectionHeader(SummaryValuesTitle, "📈"));
            stack.Children.Add(Cells(
                ("العجز", Money(r.DeficitValue), Hex(StockDifference.Color(r.DeficitValue > 0 ? StockDifference.Deficit : StockDifference.Match))),
                ("الفائض", Money(-r.SurplusValue), Hex(StockDifference.Color(r.SurplusValue > 0 ? StockDifference.Surplus : StockDifference.Match))),
                ("الصافي", Money(r.NetValue), Hex(StockDifference.Color(StockDifference.Kind(r.NetValue))))));
        }
        else
        {
            stack.Children.Add(InvoiceComponents.SectionHeader(SummaryQuantitiesTitle, "📈"));
            stack.Children.Add(Cells(
                ("نقص (كمية)", StockDifference.Quantity(r.DeficitQuantity), Hex(StockDifference.Color(r.DeficitQuantity > 0 ? StockDifference.Deficit : StockDifference.Match))),
                ("زيادة (كمية)", StockDifference.Quantity(-r.SurplusQuantity), Hex(StockDifference.Color(r.SurplusQuantity > 0 ? StockDifference.Surplus : StockDifference.Match)))));
        }
        stack.Children.Add(InvoiceComponents.PaymentBreakdownRow(
            MatchedLabel,
            InvoiceTheme.Int(r.MatchedItems) + " من " + InvoiceTheme.Int(r.CountedItems) + " صنف"));
        // The warning appears only while the stocktake is still open.
        if (r.IsOpen)
        {
            stack.Children.Add(Box(OpenWarningText, InvoiceTheme.Colors.WarningBg, InvoiceTheme.Colors.Warning));
        }
        stack.Children.Add(InvoiceComponents.SignatureRow("تَوقيع المُحاسب", "خَتم المحل", "تَوقيع المُدير"));
        return stack;
    }

    private static UIElement Cells(params (string Label, string Value, Color Color)[] cells)
    {
        // The cells share the width equally through star columns.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8), FlowDirection = FlowDirection.RightToLeft };
        for (var i = 0; i < cells.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        for (var i = 0; i < cells.Length; i++)
        {
            var cell = InvoiceComponents.InfoCell(cells[i].Label, cells[i].Value, cells[i].Color, true);
            // Outer edges get no margin and inner edges get 4. With three cells that gives
            // (0,·,4), (4,·,4) and (4,·,0), so neighbours sit 8 units apart.
            ((FrameworkElement)cell).Margin = new Thickness(i == 0 ? 0 : 4, 0, i == cells.Length - 1 ? 0 : 4, 0);
            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }
        return grid;
    }

    /// <summary>
    /// The message text uses the border colour, so each box uses a single colour pair.
    /// </summary>
    private static UIElement Box(string text, Color background, Color border) => new Border
    {
        Background = new SolidColorBrush(background),
        BorderBrush = new SolidColorBrush(border),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(12, 8, 12, 8),
        Margin = new Thickness(0, 0, 0, 8),
        Child = InvoiceTheme.Text(text, 12, FontWeights.SemiBold, border),
        FlowDirection = FlowDirection.RightToLeft,
    };

    // ---------- الجدول ----------

    private static (Border Box, StackPanel Rows, Grid Header) NewTable(bool showPurchaseValues)
    {
        // Rows are appended to the returned stack under the header. The header is returned
        // separately so the caller can measure it.
        var stack = new StackPanel { FlowDirection = FlowDirection.RightToLeft };
        var header = new Grid { Background = new SolidColorBrush(InvoiceTheme.Colors.BrandPrimary), FlowDirection = FlowDirection.RightToLeft };
        AddColumns(header, showPurchaseValues);
        var labels = showPurchaseValues
            ? new[] { HeadNumber, HeadBarcode, HeadName, HeadStock, HeadCounted, HeadDiff, HeadValue }
            : new[] { HeadNumber, HeadBarcode, HeadName, HeadStock, HeadCounted, HeadDiff };
        for (var i = 0; i < labels.Length; i++)
        {
            AddCell(header, i, InvoiceTheme.Text(labels[i], 11, FontWeights.Bold, InvoiceTheme.Colors.TextWhite));
        }
        stack.Children.Add(header);

        var box = new Border
        {
            BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 0, 8),
            Child = stack,
            FlowDirection = FlowDirection.RightToLeft,
        };
        return (box, stack, header);
    }

    private static UIElement BuildRow(StocktakeResultReport r, StocktakeResultRow row, int number, bool stripe, bool showPurchaseValues)
    {
        var grid = new Grid
        {
            Background = new SolidColorBrush(stripe ? InvoiceTheme.Colors.StripeBg : InvoiceTheme.Colors.White),
            FlowDirection = FlowDirection.RightToLeft,
        };
        AddColumns(grid, showPurchaseValues);
        // One colour, chosen by the row's kind, is shared by the difference and value cells.
        var signColor = Hex(StockDifference.Color(row.Kind));
        AddCell(grid, 0, InvoiceTheme.TextFit(InvoiceTheme.Int(number), 11, FontWeights.SemiBold, InvoiceTheme.Colors.TextMuted));
        AddCell(grid, 1, InvoiceTheme.TextSingle(row.Barcode, 11, color: InvoiceTheme.Colors.TextSecondary, align: InvoiceTheme.AutoAlign(row.Barcode)));
        AddCell(grid, 2, InvoiceTheme.Text(row.Name, 11, FontWeights.SemiBold, InvoiceTheme.Colors.TextPrimary, InvoiceTheme.AutoAlign(row.Name), wrap: false));
        AddCell(grid, 3, QtyCell(r, row, row.StockAtCount));
        AddCell(grid, 4, QtyCell(r, row, row.Counted, FontWeights.SemiBold));
        var diff = InvoiceTheme.TextSingle(StockDifference.Quantity(row.Difference), 11, FontWeights.Bold, signColor);
        // The names let these cells be found by name in the built page.
        diff.Name = "DiffText";
        AddCell(grid, 5, diff);
        if (showPurchaseValues)
        {
            // The value difference is formatted to 3 decimal places with the same sign colour as
            // the quantity difference.
            var value = InvoiceTheme.TextSingle(StockDifference.Money(row.PurchaseValueDifference, 3), 11, FontWeights.Bold, signColor);
            value.Name = "ValueText";
            AddCell(grid, 6, value);
        }
        // The row is stored in Tag, and MinHeight keeps short rows at least 22 units tall.
        return new Border
        {
            BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
            BorderThickness = new Thickness(0, 0, 0, 0.5),
            MinHeight = 22,
            Child = grid,
            FlowDirection = FlowDirection.RightToLeft,
            Tag = row,
        };
    }

    private static void AddColumns(Grid grid, bool showPurchaseValues)
    {
        foreach (var fraction in showPurchaseValues ? WithValues : WithoutValues)
        {
            // Widths are fixed rather than star-sized, so the header grid and each separately
            // built row grid line up exactly.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(TableWidth * fraction) });
        }
    }

    private static void AddCell(Grid grid, int column, FrameworkElement content)
    {
        content.VerticalAlignment = VerticalAlignment.Center;
        var cell = new Border
        {
            Padding = new Thickness(4, 3, 4, 3),
            BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
            BorderThickness = new Thickness(column == 0 ? 0 : 0.5, 0, 0, 0),
            Child = content,
        };
        Grid.SetColumn(cell, column);
        grid.Children.Add(cell);
    }

    /// <summary>خلية الكمية: نص الكراتين للصنف الذي يُباع بالكراتين، والرقم كما هو لغيره.</summary>
    private static TextBlock QtyCell(StocktakeResultReport r, StocktakeResultRow row, double pieces, FontWeight? weight = null)
    {
        // A null result means no carton text applies, and the raw piece count is shown instead.
        var text = r.BoxText(row.ProductId, pieces);
        return text is null
            ? InvoiceTheme.TextSingle(Qty(pieces), 11, weight, InvoiceTheme.Colors.TextPrimary)
            : InvoiceTheme.Text(text, 11, weight, InvoiceTheme.Colors.TextPrimary, wrap: false);
    }

    /// <summary>
    /// The value is rounded to 3 decimals and formatted in invariant culture with thousands
    /// grouping, so 1234.5678 gives "1,234.568" and 5 gives "5".
    /// </summary>
    private static string Qty(double value) => Math.Round(value, 3).ToString("#,0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// The amount is formatted to 3 decimals, then the currency suffix is added after a space.
    /// </summary>
    private static string Money(decimal signed) => StockDifference.Money(signed, 3) + " د.ل";

    /// <summary>
    /// يحذف علامة الاتجاه من اليسار إلى اليمين (LRM) من النص.
    /// </summary>
    private static string Visible(string text) => text.Replace("\u200E", string.Empty);

    /// <summary>
    /// The hex string is parsed with WPF's ColorConverter, and a string it cannot parse throws.
    /// </summary>
    private static Color Hex(string hex) => (Color)ColorConverter.ConvertFromString(hex);
}
