/*
 * Turns lists of report rows into fixed-size A4 WPF page grids, one grid per printed page, all
 * laid out right to left. Every table report goes through one of three page builders: rank pages,
 * generic-table pages or statistics pages. All three share the same pagination (PaginateRanks and
 * SliceAt) and the same table renderer (BuildRankTable). Each public Create method supplies a
 * title, a column set with width fractions, and a delegate that turns one row into cell strings;
 * the delegate gets the row's absolute zero-based index, so numbering carries on across pages.
 * Every page is measured and arranged before it is returned, and the accounting cards reports skip
 * pagination and always give exactly one page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using pos_app.Shared.Helpers.Printing.Theme;
using static pos_app.Shared.Helpers.Printing.Theme.InvoiceComponents;

namespace pos_app.Shared.Helpers.Printing;

/// <summary>
/// A4 professional reports. Details span pages when needed;
/// callers may pass firstPage/maxPages to render a subset of pages.
/// </summary>
public static class AnalyticsReportsBuilder
{
    // ════════════════════════════════════════════════════
    //  قَواعد التَّقسيم:
    //  ١. ما دام الجَدول كُلُّه يَتَّسِع لصَفحة واحِدة (٢٨ صَفاً أَو أَقل) يَبقى صَفحةً
    //     واحِدة — والنَّص الطَّويل يُختَصَر لا يُقسَم.
    //  ٢. غَير ذلك تُقسَّم الصُّفوف: ٢٤ في الصَّفحة الأُولى ثُمَّ ٣٦ في كل صَفحة تالِية،
    //     وكل صَفحة تَحمل ترَويسة وصَف الأَعمِدة.
    // ════════════════════════════════════════════════════
    private const int FirstPageRows      = 24;  // الصَّفحة الأُولى — عُنوان ومِيتاداتا فَوق الجَدول
    /// <summary>
    /// Later pages fit more rows than the first because they carry only a compact header and no
    /// title or metadata; with 100 rows the split is 24, 36, 36 and 4.
    /// </summary>
    private const int NextPageRows       = 36;  // الصَّفحات التالِية — ترَويسة مُصغَّرة
    /// <summary>
    /// This threshold decides whether splitting happens at all. Up to 28 rows stay on one page even
    /// though that is more than FirstPageRows, while 29 rows already split into 24 plus 5.
    /// </summary>
    private const int SinglePageMaxRows  = 28;  // جَدول واحِد يَتَّسِع لصَفحة واحِدة

    // =====================================================
    // === 1. أَفضل الزَّبائن ===
    // =====================================================
    public static List<System.Windows.Controls.Grid> CreateTopCustomersReport(
        IList<CustomerRankRow> rows, DateTime fromDate, DateTime toDate)
    {
        // The rank cell comes from the absolute index i, so the first row on page two reads 25,
        // not 1. A null phone prints as a dash, and truncating the name to 35 characters keeps
        // each row on one line.
        return BuildRankReport<CustomerRankRow>(
            title: "أَفضل الزَّبائن",
            subtitle: $"{InvoiceTheme.Date(fromDate)} ⟶ {InvoiceTheme.Date(toDate)}",
            rows: rows,
            color: InvoiceComponents.DocColor.Brand,
            columns: new[]
            {
                ("#", 0.05),
                ("الاسم", 0.30),
                ("الهاتف", 0.18),
                ("عَدد الفَواتير", 0.12),
                ("إجمالي المُشتَريات", 0.20),
                ("الرَّصيد", 0.15)
            },
            getCellTexts: (i, r) => new[]
            {
                InvoiceTheme.Int(i + 1),
                InvoiceTheme.Truncate(r.Name, 35),
                r.Phone ?? "—",
                InvoiceTheme.Int(r.InvoiceCount),
                InvoiceTheme.Money(r.TotalSpend),
                InvoiceTheme.Currency(r.CurrentBalance)
            });
    }

    // =====================================================
    // === 2. أَفضل المُنتَجات ===
    // =====================================================
    public static List<System.Windows.Controls.Grid> CreateTopProductsReport(
        IList<ProductRankRow> rows, DateTime fromDate, DateTime toDate)
    {
        // The six width fractions sum to 1.0, so the columns exactly fill the 714 px content
        // width; the name column gets 0.40 × 714 ≈ 286 px.
        return BuildRankReport<ProductRankRow>(
            title: "أَفضل المُنتجات مَبيعاً",
            subtitle: $"{InvoiceTheme.Date(fromDate)} ⟶ {InvoiceTheme.Date(toDate)}",
            rows: rows,
            color: InvoiceComponents.DocColor.Success,
            columns: new[]
            {
                ("#", 0.05),
                ("الباركود", 0.13),
                ("الاسم", 0.40),
                ("الكَمية", 0.10),
                ("الإيراد", 0.16),
                ("الرِّبح", 0.16)
            },
            getCellTexts: (i, r) => new[]
            {
                InvoiceTheme.Int(i + 1),
                InvoiceTheme.Truncate(r.Barcode, 16),
                InvoiceTheme.Truncate(r.Name, 50),
                InvoiceTheme.QtySmart(r.QtySold),
                InvoiceTheme.Money(r.Revenue),
                InvoiceTheme.Money(r.Profit)
            });
    }

    // =====================================================
    // === 3. المُنتَجات البَطيئة الحَركة ===
    // =====================================================
    public static List<System.Windows.Controls.Grid> CreateSlowMoversReport(
        IList<SlowMoverRow> rows, int slowDaysThreshold = 60)
    {
        // The threshold appears only in the subtitle; nothing here filters by days, so the caller
        // must pass rows that are already selected. A row with no LastSold value prints a fixed
        // never-sold text in place of a date.
        return BuildRankReport<SlowMoverRow>(
            title: "مُنتجات بَطيئة الحَركة",
            subtitle: $"لم تُبَع خِلال {slowDaysThreshold} يَوم",
            rows: rows,
            color: InvoiceComponents.DocColor.Warning,
            columns: new[]
            {
                ("#", 0.05),
                ("الباركود", 0.13),
                ("الاسم", 0.40),
                ("الكَمية", 0.10),
                ("آخِر بيع", 0.14),
                ("رَأس المال المُجَمَّد", 0.18)
            },
            getCellTexts: (i, r) => new[]
            {
                InvoiceTheme.Int(i + 1),
                InvoiceTheme.Truncate(r.Barcode, 16),
                InvoiceTheme.Truncate(r.Name, 50),
                InvoiceTheme.QtySmart(r.CurrentQty),
                r.LastSold.HasValue ? InvoiceTheme.Date(r.LastSold.Value) : "لم يُبَع أَبداً",
                InvoiceTheme.MoneyP(r.CapitalLocked)
            });
    }

    // =====================================================
    // === 4. تَحت الحَدّ الأَدنى ===
    // =====================================================
    public static List<System.Windows.Controls.Grid> CreateLowStockReport(IList<LowStockRow> rows)
    {
        // Every given row is listed; Quantity is never compared with MinimumQuantity here, so the
        // selection belongs to the caller.
        return BuildRankReport<LowStockRow>(
            title: "مُنتجات تَحت الحَدّ الأَدنى",
            subtitle: "تَحتاج إعادة شِراء فَوراً",
            rows: rows,
            color: InvoiceComponents.DocColor.Warning,
            columns: new[]
            {
                ("#", 0.05),
                ("الباركود", 0.14),
                ("الاسم", 0.45),
                ("المُتوفِّر", 0.12),
                ("الحَدّ الأَدنى", 0.12),
                ("سعر البيع", 0.12)
            },
            getCellTexts: (i, r) => new[]
            {
                InvoiceTheme.Int(i + 1),
                InvoiceTheme.Truncate(r.Barcode, 16),
                InvoiceTheme.Truncate(r.Name, 60),
                InvoiceTheme.QtySmart(r.Quantity),
                InvoiceTheme.QtySmart(r.MinimumQuantity),
                InvoiceTheme.Money(r.SalePrice)
            });
    }

    // =====================================================
    // === 4b. مُنتجات مَنفذة من المخزون (كَمية = 0) ===
    // =====================================================
    public static List<System.Windows.Controls.Grid> CreateOutOfStockReport(IList<LowStockRow> rows)
    {
        // Unlike the low-stock report, this one filters: only rows with Quantity at or below zero
        // are kept, so negative stock also counts. The filtered list is what gets passed on, so
        // the record count, page count and numbering all describe the filtered rows, not the input
        // list.
        return BuildRankReport<LowStockRow>(
            title: "مُنتجات مَنفذة من المخزون",
            subtitle: "كَمية = 0 — تَحتاج تَعبئة فورية",
            rows: rows.Where(r => r.Quantity <= 0).ToList(),
            color: InvoiceComponents.DocColor.Danger,
            columns: new[]
            {
                ("#", 0.05),
                ("الباركود", 0.14),
                ("اسم المنتج", 0.50),
                ("الحَدّ الأَدنى المُحدَّد", 0.16),
                ("سعر البيع", 0.15)
            },
            getCellTexts: (i, r) => new[]
            {
                InvoiceTheme.Int(i + 1),
                InvoiceTheme.Truncate(r.Barcode, 16),
                InvoiceTheme.Truncate(r.Name, 60),
                InvoiceTheme.QtySmart(r.MinimumQuantity),
                InvoiceTheme.Money(r.SalePrice)
            });
    }

    // =====================================================
    // === 5. قَريبة الصَّلاحية ===
    // =====================================================
    public static List<System.Windows.Controls.Grid> CreateExpiringReport(
        IList<ExpiringRow> rows, int withinDays = 30)
    {
        // The seven fractions sum to 1.0. A negative DaysUntilExpiry prints an expired marker in
        // place of the day count, while exactly zero still prints as 0.
        return BuildRankReport<ExpiringRow>(
            title: "مُنتجات قَريبة الصَّلاحية",
            subtitle: $"خِلال {withinDays} يَوم",
            rows: rows,
            color: InvoiceComponents.DocColor.Danger,
            columns: new[]
            {
                ("#", 0.05),
                ("الباركود", 0.13),
                ("الاسم", 0.34),
                ("الكَمية", 0.09),
                ("تاريخ الصَّلاحية", 0.14),
                ("أَيَّام مُتبقِّية", 0.10),
                ("القِيمة", 0.15)
            },
            getCellTexts: (i, r) => new[]
            {
                InvoiceTheme.Int(i + 1),
                InvoiceTheme.Truncate(r.Barcode, 16),
                InvoiceTheme.Truncate(r.Name, 45),
                InvoiceTheme.QtySmart(r.Quantity),
                InvoiceTheme.Date(r.ExpiryDate),
                r.DaysUntilExpiry < 0 ? "مُنتهي ⚠️" : InvoiceTheme.Int(r.DaysUntilExpiry),
                InvoiceTheme.MoneyP(r.CapitalAtRisk)
            });
    }

    // =====================================================
    // === 6. ديون الزَّبائن (Aging) ===
    // =====================================================
    public static List<System.Windows.Controls.Grid> CreateCustomerAgingReport(
        IList<AgingRow> rows)
    {
        // Customer and supplier aging differ only in title, colour and the heading of the name
        // column; both go through BuildAgingReport.
        return BuildAgingReport("تَحليل أَعمار ديون الزَّبائن", rows,
            InvoiceComponents.DocColor.Warning, "الزَّبون");
    }

    public static List<System.Windows.Controls.Grid> CreateSupplierAgingReport(
        IList<AgingRow> rows)
    {
        return BuildAgingReport("تَحليل أَعمار ديون المُورِّدين", rows,
            InvoiceComponents.DocColor.Brand, "المُورِّد");
    }

    /// <summary>
    /// Shared aging layout. Its subtitle is the current date and time at build time, not a date
    /// range, so two prints of the same rows can carry different subtitles.
    /// </summary>
    private static List<System.Windows.Controls.Grid> BuildAgingReport(
        string title, IList<AgingRow> rows, InvoiceComponents.DocColor color, string nameLabel)
    {
        // A bucket prints as money only when it is strictly positive; zero and negative buckets
        // both print a dash. Total always prints as money, even when it is zero. The eight columns
        // add up as 0.04 + 0.22 + 0.13 + 0.13 + 4 × 0.12 = 1.0.
        return BuildRankReport<AgingRow>(
            title: title,
            subtitle: InvoiceTheme.Date(DateTime.Now),
            rows: rows,
            color: color,
            columns: new[]
            {
                ("#", 0.04),
                (nameLabel, 0.22),
                ("الهاتف", 0.13),
                ("0-30 يَوم", 0.13),
                ("31-60", 0.12),
                ("61-90", 0.12),
                ("91+", 0.12),
                ("الإجمالي", 0.12)
            },
            getCellTexts: (i, r) => new[]
            {
                InvoiceTheme.Int(i + 1),
                InvoiceTheme.Truncate(r.Name, 28),
                r.Phone ?? "—",
                r.Bucket0to30   > 0 ? InvoiceTheme.Money(r.Bucket0to30)   : "—",
                r.Bucket31to60  > 0 ? InvoiceTheme.Money(r.Bucket31to60)  : "—",
                r.Bucket61to90  > 0 ? InvoiceTheme.Money(r.Bucket61to90)  : "—",
                r.Bucket91Plus  > 0 ? InvoiceTheme.Money(r.Bucket91Plus)  : "—",
                InvoiceTheme.Money(r.Total)
            });
    }

    // =====================================================
    // === 8. الأَرباح حَسب الفِئة ===
    // =====================================================
    public static List<System.Windows.Controls.Grid> CreateProfitByCategoryReport(
        IList<CategoryProfitRow> rows, DateTime fromDate, DateTime toDate)
    {
        // Margin prints with one decimal and a percent sign in the current culture's N1 format, so
        // 23.456 becomes 23.5%. The margin value comes ready-made on the row and is not derived
        // from Revenue and Profit here.
        return BuildRankReport<CategoryProfitRow>(
            title: "الأَرباح حَسب الفِئة",
            subtitle: $"{InvoiceTheme.Date(fromDate)} ⟶ {InvoiceTheme.Date(toDate)}",
            rows: rows,
            color: InvoiceComponents.DocColor.Success,
            columns: new[]
            {
                ("#", 0.05),
                ("الفِئة", 0.30),
                ("عَدد المُنتجات", 0.10),
                ("الكَمية المَبيعة", 0.12),
                ("الإيراد", 0.14),
                ("الرِّبح", 0.14),
                ("الهَامش %", 0.15)
            },
            getCellTexts: (i, r) => new[]
            {
                InvoiceTheme.Int(i + 1),
                InvoiceTheme.Truncate(r.Category, 35),
                InvoiceTheme.Int(r.ProductCount),
                InvoiceTheme.QtySmart(r.QtySold),
                InvoiceTheme.Money(r.Revenue),
                InvoiceTheme.Money(r.Profit),
                $"{r.Margin:N1}%"
            });
    }

    // =====================================================
    // === 9. أَداء الموظَّفين ===
    // =====================================================
    public static List<System.Windows.Controls.Grid> CreateProfitByEmployeeReport(
        IList<EmployeeProfitRow> rows, DateTime fromDate, DateTime toDate)
    {
        // AvgInvoice is printed as the row gives it; nothing here divides TotalSales by
        // InvoiceCount.
        return BuildRankReport<EmployeeProfitRow>(
            title: "الأَداء حَسب الموظَّف",
            subtitle: $"{InvoiceTheme.Date(fromDate)} ⟶ {InvoiceTheme.Date(toDate)}",
            rows: rows,
            color: InvoiceComponents.DocColor.Brand,
            columns: new[]
            {
                ("#", 0.05),
                ("الموظَّف", 0.25),
                ("عَدد الفَواتير", 0.13),
                ("إجمالي المَبيعات", 0.20),
                ("متوسط الفاتورة", 0.18),
                ("الرِّبح", 0.19)
            },
            getCellTexts: (i, r) => new[]
            {
                InvoiceTheme.Int(i + 1),
                InvoiceTheme.Truncate(r.Username, 30),
                InvoiceTheme.Int(r.InvoiceCount),
                InvoiceTheme.Money(r.TotalSales),
                InvoiceTheme.Money(r.AvgInvoice),
                InvoiceTheme.Money(r.Profit)
            });
    }

    // =====================================================
    // === 10. سَجَل الأَنشطة ===
    // =====================================================
    public static List<System.Windows.Controls.Grid> CreateActivityLogReport(
        IList<ActivityLogRow> rows, DateTime fromDate, DateTime toDate)
    {
        // This is the only rank report without a # column, so the index i goes unused. Its first
        // cell is the timestamp, and because BuildRankTable bolds the first and last cells, the
        // timestamp and details print bold. A null Details becomes a dash before truncation.
        return BuildRankReport<ActivityLogRow>(
            title: "سَجِل الأَنشطة",
            subtitle: $"{InvoiceTheme.Date(fromDate)} ⟶ {InvoiceTheme.Date(toDate)}",
            rows: rows,
            color: InvoiceComponents.DocColor.Neutral,
            columns: new[]
            {
                ("الوَقت", 0.16),
                ("الموظَّف", 0.13),
                ("العَملية", 0.17),
                ("الكِيان", 0.14),
                ("الاسم", 0.20),
                ("التَّفاصيل", 0.20)
            },
            getCellTexts: (i, r) => new[]
            {
                InvoiceTheme.DateTime(r.Timestamp),
                InvoiceTheme.Truncate(r.Username, 18),
                InvoiceTheme.Truncate(r.Action, 22),
                InvoiceTheme.Truncate(r.EntityType, 18),
                InvoiceTheme.Truncate(r.EntityName, 26),
                InvoiceTheme.Truncate(r.Details ?? "—", 28)
            });
    }

    // =====================================================
    // === Helper: Build a ranking/table report ===
    // =====================================================
    private static List<System.Windows.Controls.Grid> BuildRankReport<TRow>(
        string title, string subtitle, IList<TRow> rows,
        InvoiceComponents.DocColor color,
        (string Name, double Width)[] columns,
        Func<int, TRow, string[]> getCellTexts)
    {
        // Rank reports always paginate from page 0 with no page limit, so every page is built;
        // only the generic and statistics reports pass firstPage and maxPages. totalRows is the
        // whole list's count on every page and feeds both the metadata and the range caption.
        var slices = PaginateRanks(rows);
        var pages = new List<System.Windows.Controls.Grid>();
        foreach (var slice in slices)
        {
            pages.Add(BuildRankPage(title, subtitle, color,
                cols: columns,
                slice: slice,
                totalRows: rows.Count,
                getCellTexts: getCellTexts));
        }
        return pages;
    }

    /// <summary>
    /// Builds one page in a fixed order: header, title and metadata on the first page only, a
    /// details caption, this slice's table, signatures on the last page only, then the footer. 794
    /// × 1123 is A4 in WPF's 1/96-inch units.
    /// </summary>
    private static System.Windows.Controls.Grid BuildRankPage<TRow>(
        string title, string subtitle,
        InvoiceComponents.DocColor color,
        (string Name, double Width)[] cols,
        RankSlice<TRow> slice,
        int totalRows,
        Func<int, TRow, string[]> getCellTexts)
    {
        // Setting RightToLeft on the root makes every child inherit mirrored layout, which is why
        // table column 0 lands at the right edge.
        var grid = new System.Windows.Controls.Grid
        {
            Width = 794, Height = 1123,
            Background = new System.Windows.Media.SolidColorBrush(InvoiceTheme.Colors.White),
            FlowDirection = System.Windows.FlowDirection.RightToLeft
        };

        // The 40 px side margins leave 714 px of content, the same width BuildRankTable hard-codes
        // as tableWidth; if one changes without the other, tables overflow or fall short of the
        // margins.
        var content = new StackPanel { Margin = new Thickness(40, 28, 40, 28) };

        // 1. Header
        string? pageLabel = slice.TotalPages > 1
            ? $"صفحة {InvoiceTheme.Int(slice.PageNumber)} من {InvoiceTheme.Int(slice.TotalPages)}"
            : null;
        // Single-page reports get no page label. Pages after the first use the compact header, and
        // the space this frees is what lets them hold NextPageRows.
        content.Children.Add(Header(pageLabel, compact: !slice.IsFirstPage));

        // Metadata/title only on first page
        if (slice.IsFirstPage)
        {
            content.Children.Add(DocumentTitle(title, color, subtitle));
            // The record count is the total across all pages, not the rows on this slice.
            content.Children.Add(MetadataRow(
                ("إجمالي السُّجلات", InvoiceTheme.Int(totalRows)),
                ("تاريخ التَّقرير", InvoiceTheme.DateTime(DateTime.Now))));
        }

        // 2. Section title — details (+ slice info when split)
        string detailsTitle = totalRows > slice.Items.Count
            ? $"التَّفاصيل ({InvoiceTheme.Int(slice.FromIndex)} − {InvoiceTheme.Int(slice.ToIndex)} من {InvoiceTheme.Int(totalRows)})"
            : $"التَّفاصيل ({InvoiceTheme.Int(totalRows)})";

        // The caption shows a range only when the report is split; with 100 rows, page 2 reads 25
        // − 60 of 100, while an unsplit report shows just the count. In the table call that
        // follows, FromIndex − 1 turns the 1-based slice start into the zero-based absolute index
        // that getCellTexts receives.
        content.Children.Add(SectionHeader(detailsTitle, "📊", color));

        // 3. Table header + rows
        content.Children.Add(BuildRankTable(cols, slice.Items, slice.FromIndex - 1, color, getCellTexts));

        // 4. Signatures (only last page)
        if (slice.IsLastPage)
        {
            // With an empty list the one page is both first and last, so it still gets a title, an
            // empty table with only its header row, and signatures.
            content.Children.Add(SignatureRow("تَوقيع المُحاسب", "خَتم المحل"));
        }

        // 5. Footer
        content.Children.Add(PageFooter(slice.PageNumber, slice.TotalPages));

        grid.Children.Add(content);
        // The page is built off-screen and never joins a window, so Measure, Arrange and
        // UpdateLayout force WPF to compute layout now. Without them the grid would have no actual
        // size when a caller renders or prints it.
        grid.Measure(new System.Windows.Size(794, 1123));
        grid.Arrange(new Rect(0, 0, 794, 1123));
        grid.UpdateLayout();

        return grid;
    }

    // وَدجة جَدول نَسبته من العَرض الفِعلي
    private static System.Windows.UIElement BuildRankTable<TRow>(
        (string Name, double Width)[] cols,
        IReadOnlyList<TRow> rows,
        int startIndex,
        InvoiceComponents.DocColor color,
        Func<int, TRow, string[]> getCellTexts)
    {
        // This is 794 minus the two 40 px page margins, and each column fraction is multiplied by
        // it, so a 0.30 column is 214.2 px wide. The header and every data row are separate Grids,
        // and fixed pixel widths are what keep their columns aligned.
        const double tableWidth = 794 - 80; // المُحتوى الفِعلي بعد هَوامِش الصفحة

        // Neutral and any other colour not listed in ResolveColors fall back to the theme's header
        // background with primary text.
        var (bgColor, textColor, borderLight) = ResolveColors(color);

        var stack = new StackPanel();

        // Header row
        var headerGrid = new System.Windows.Controls.Grid { Background = new System.Windows.Media.SolidColorBrush(bgColor) };
        // The header and every data row each get their own Grid with identical column definitions;
        // any change to widths must apply to both loops, or the columns drift apart.
        for (int c = 0; c < cols.Length; c++)
            headerGrid.ColumnDefinitions.Add(new() { Width = new System.Windows.GridLength(tableWidth * cols[c].Width) });
        // Header labels are size 11, bold and centred, in the resolved header text colour.
        for (int c = 0; c < cols.Length; c++)
            AddCell(headerGrid, c, InvoiceTheme.TextSingle(cols[c].Name, 11, FontWeights.Bold, textColor, TextAlignment.Center));
        var headerBorder = new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(bgColor),
            Child = headerGrid
        };
        stack.Children.Add(headerBorder);

        // Data rows
        for (int r = 0; r < rows.Count; r++)
        {
            // absIndex is the row's zero-based position in the whole list, since startIndex is
            // FromIndex − 1. On page 2 of a split report, r = 0 gives absIndex 24 and a # cell of
            // 25. On the empty-list page startIndex is −1, but the loop never runs.
            int absIndex = startIndex + r;
            var cells = getCellTexts(absIndex, rows[r]);
            // Striping uses the page-local r, so each page starts with a white row wherever it
            // falls in the full list.
            bool stripe = r % 2 == 1;

            var rowGrid = new System.Windows.Controls.Grid
            {
                Background = stripe
                    ? new System.Windows.Media.SolidColorBrush(InvoiceTheme.Colors.StripeBg)
                    : new System.Windows.Media.SolidColorBrush(InvoiceTheme.Colors.White)
            };
            for (int c = 0; c < cols.Length; c++)
                rowGrid.ColumnDefinitions.Add(new() { Width = new System.Windows.GridLength(tableWidth * cols[c].Width) });
            // RTL: column 0 = الأيمن (#)، last col = الأيسر
            for (int c = 0; c < cols.Length && c < cells.Length; c++)
            {
                var align = TextAlignment.Center;   // في RTL دايماً center أَوضَح بَصَرياً
                // The first and last supplied cells are bold, and last is counted by cells, not
                // columns. If a row returns fewer strings than there are columns, its final string
                // is bold and the trailing columns stay empty. Extra strings beyond the column
                // count are dropped by the loop bound.
                var weight = (c == 0 || c == cells.Length - 1) ? FontWeights.Bold : FontWeights.Normal;
                AddCell(rowGrid, c, InvoiceTheme.TextSingle(cells[c], 11, weight,
                    InvoiceTheme.Colors.TextPrimary, align));
            }
            // MinHeight 22 gives short or empty rows a common height, and a 0.5 px bottom line
            // separates each row from the next.
            var rowBorder = new System.Windows.Controls.Border
            {
                BorderBrush = new System.Windows.Media.SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
                BorderThickness = new Thickness(0, 0, 0, 0.5),
                Child = rowGrid,
                MinHeight = 22
            };
            stack.Children.Add(rowBorder);
        }

        // Wrapping border around the whole table
        return new System.Windows.Controls.Border
        {
            BorderBrush = new System.Windows.Media.SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
            BorderThickness = new Thickness(1),
            Child = stack,
            Margin = new Thickness(0, 0, 0, 8),
            CornerRadius = new CornerRadius(4)
        };
    }

    /// <summary>
    /// Wraps a cell in a padded border with a 0.5 px separator on its leading side; column 0 gets
    /// none, so it does not double the table's outer frame. Under the inherited right-to-left flow
    /// the left thickness is mirrored, which puts each separator between a column and the one to
    /// its right.
    /// </summary>
    private static void AddCell(System.Windows.Controls.Grid grid, int col, System.Windows.UIElement c)
    {
        var border = new System.Windows.Controls.Border
        {
            Padding = new Thickness(4, 3, 4, 3),
            BorderBrush = new System.Windows.Media.SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
            BorderThickness = new Thickness(col == 0 ? 0 : 0.5, 0, 0, 0),
            Child = c
        };
        // Vertical centring is set only when the cell content is a FrameworkElement; other
        // elements keep their default alignment.
        if (c is System.Windows.FrameworkElement fe) fe.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        System.Windows.Controls.Grid.SetColumn(border, col);
        grid.Children.Add(border);
    }

    private static (System.Windows.Media.Color BgColor, System.Windows.Media.Color TextColor, System.Windows.Media.Color BorderColor)
        ResolveColors(InvoiceComponents.DocColor color)
    {
        // Maps a document colour to header background, header text and border colours. The four
        // named colours use white text on their own fill. Everything else, including Neutral,
        // falls back to the theme's header background with primary text and the soft border
        // colour.
        return color switch
        {
            InvoiceComponents.DocColor.Brand   => (InvoiceTheme.Colors.BrandPrimary, InvoiceTheme.Colors.TextWhite, InvoiceTheme.Colors.BrandPrimary),
            InvoiceComponents.DocColor.Success => (InvoiceTheme.Colors.Success,      InvoiceTheme.Colors.TextWhite, InvoiceTheme.Colors.Success),
            InvoiceComponents.DocColor.Danger  => (InvoiceTheme.Colors.Danger,       InvoiceTheme.Colors.TextWhite, InvoiceTheme.Colors.Danger),
            InvoiceComponents.DocColor.Warning => (InvoiceTheme.Colors.Warning,      InvoiceTheme.Colors.TextWhite, InvoiceTheme.Colors.Warning),
            _                                   => (InvoiceTheme.Colors.HeaderBg,    InvoiceTheme.Colors.TextPrimary, InvoiceTheme.Colors.BorderSoft)
        };
    }

    // =====================================================
    // === PAGE SPLITTING (rank/table reports) ===
    // كُل صَفحة تُنشئ صَف رُؤوس الأَعمِدة فَوق جَدولها تَلقائياً.
    // =====================================================

    /// <summary>عَدَد الصَّفحات — صَفحة واحِدة ما دام الجَدول يَتَّسِع (≤ 28 صَفاً)،
    /// وإلا الصَّفحة الأُولى ثُمَّ صَفحات تالِية بِعَدَد ثابِت من الصُّفوف.</summary>
    public static int PageCountFor(int rowCount) =>
        rowCount > SinglePageMaxRows
            ? 1 + (int)Math.Ceiling((rowCount - FirstPageRows) / (double)NextPageRows)
            : 1;

    private static IList<RankSlice<TRow>> PaginateRanks<TRow>(
        IList<TRow> rows, int firstPage = 0, int maxPages = int.MaxValue)
    {
        // Worked page counts: 0 to 28 rows give 1 page, 29 rows give 1 + ceil(5 / 36) = 2, and 100
        // rows give 1 + ceil(76 / 36) = 4. An empty list still gives one page.
        int total = PageCountFor(rows.Count);
        // A negative firstPage is clamped to 0. A firstPage at or past the total gives an empty
        // list, so a caller can get back no pages at all.
        int first = Math.Max(0, firstPage);
        // The long cast stops first + maxPages from overflowing when maxPages is int.MaxValue, the
        // default. A zero or negative maxPages gives an empty range.
        int last = (int)Math.Min(first + (long)Math.Max(0, maxPages), total);
        var slices = new List<RankSlice<TRow>>(Math.Max(0, last - first));
        // Each slice is computed on its own from the page index, so building only pages 3 to 4
        // never touches the rows of earlier pages.
        for (int page = first; page < last; page++)
            slices.Add(SliceAt(rows, page, total));
        return slices;
    }

    private static RankSlice<TRow> SliceAt<TRow>(IList<TRow> rows, int pageIndex, int total)
    {
        // For an empty input SliceAt returns one page with no items, leaving FromIndex and ToIndex
        // at 0, so the caption shows a count of 0.
        if (rows.Count == 0)
            return new RankSlice<TRow>
            {
                PageNumber = 1, TotalPages = 1,
                IsFirstPage = true, IsLastPage = true
            };

        // The single-page case hands over the whole list, which can hold up to 28 rows, even
        // though the first page of a split report takes only 24.
        if (total == 1)
            return new RankSlice<TRow>
            {
                Items = rows.ToList(),
                PageNumber = 1, TotalPages = 1,
                IsFirstPage = true, IsLastPage = true,
                FromIndex = 1, ToIndex = rows.Count
            };

        // Worked case with 100 rows: page 0 takes rows 0–23, page 1 skips 24 and takes 36, and
        // page 3 skips 24 + 2 × 36 = 96 and takes min(36, 4) = 4. Page 0 can take a full 24 with
        // no bounds check, because this branch is reached only when there are more than 28 rows.
        int skip = pageIndex == 0 ? 0 : FirstPageRows + (pageIndex - 1) * NextPageRows;
        int take = pageIndex == 0 ? FirstPageRows : Math.Min(NextPageRows, rows.Count - skip);
        var items = new List<TRow>(take);
        for (int i = 0; i < take; i++) items.Add(rows[skip + i]);

        // FromIndex and ToIndex are 1-based and inclusive (25 and 60 for page 1 above). IsLastPage
        // is compared against the full page count, so a window that stops before the real end
        // holds no last page and gets no signatures.
        return new RankSlice<TRow>
        {
            Items = items,
            PageNumber = pageIndex + 1,
            TotalPages = total,
            IsFirstPage = pageIndex == 0,
            IsLastPage = pageIndex == total - 1,
            FromIndex = skip + 1,
            ToIndex = skip + take
        };
    }

    // =====================================================
    // === Generic table report (from a grid snapshot) ===
    // =====================================================
    /// <summary>
    /// تقرير عام عَربي مِن صُفوف مَعروضة في جَدول أَي عَرض جاهِز مِن الشاشة —
    /// A4 عَمودي. الأَعمِدة بنِسَب عَرض مَدروسة لا من عرض المعاينة.
    /// </summary>
    public static List<System.Windows.Controls.Grid> CreateGenericTableReport(
        string title, DateTime fromDate, DateTime toDate,
        (string Name, double Width)[] columns,
        IList<string[]> rows,
        (string Label, string Value)[] totals,
        string? filterInfo = null,
        InvoiceComponents.DocColor color = InvoiceComponents.DocColor.Brand,
        int firstPage = 0, int maxPages = int.MaxValue)
    {
        // The rows are already formatted strings, so they paginate exactly like rank rows.
        // firstPage and maxPages pick a window of pages, while page labels, captions and the
        // record count still describe the whole list.
        var slices = PaginateRanks(rows, firstPage, maxPages);
        var pages = new List<System.Windows.Controls.Grid>();
        foreach (var slice in slices)
        {
            pages.Add(BuildGenericTablePage(title, fromDate, toDate, color, columns,
                slice, rows.Count, totals, filterInfo));
        }
        return pages;
    }

    /// <summary>
    /// Uses the same frame as BuildRankPage, with three differences. The first-page metadata shows
    /// both dates and the record count, the details strip can carry filter text, and the totals
    /// appear only on the last page, above the signatures.
    /// </summary>
    private static System.Windows.Controls.Grid BuildGenericTablePage(
        string title, DateTime fromDate, DateTime toDate,
        InvoiceComponents.DocColor color,
        (string Name, double Width)[] cols,
        RankSlice<string[]> slice,
        int totalRows,
        (string Label, string Value)[] totals,
        string? filterInfo)
    {
        var grid = new System.Windows.Controls.Grid
        {
            Width = 794, Height = 1123,
            Background = new System.Windows.Media.SolidColorBrush(InvoiceTheme.Colors.White),
            FlowDirection = System.Windows.FlowDirection.RightToLeft
        };

        var content = new StackPanel { Margin = new Thickness(40, 28, 40, 28) };

        // 1. Header
        string? pageLabel = slice.TotalPages > 1
            ? $"صفحة {InvoiceTheme.Int(slice.PageNumber)} من {InvoiceTheme.Int(slice.TotalPages)}"
            : null;
        content.Children.Add(Header(pageLabel, compact: !slice.IsFirstPage));

        if (slice.IsFirstPage)
        {
            // 2. Title + subtitle (range)
            content.Children.Add(DocumentTitle(title, color,
                $"{InvoiceTheme.Date(fromDate)} ⟶ {InvoiceTheme.Date(toDate)}"));

            // 3. Metadata only on first page
            content.Children.Add(MetadataRow(
                ("مِن تاريخ", InvoiceTheme.Date(fromDate)),
                ("إلى تاريخ", InvoiceTheme.Date(toDate)),
                ("عَدَد السِّجلات", InvoiceTheme.Int(totalRows))));
        }

        // 4. Details header strip
        string detailsLabel = totalRows > slice.Items.Count
            ? $"التَّفاصيل ({InvoiceTheme.Int(slice.FromIndex)} − {InvoiceTheme.Int(slice.ToIndex)} من {InvoiceTheme.Int(totalRows)})"
            : $"التَّفاصيل ({InvoiceTheme.Int(totalRows)})";
        // The strip repeats the range caption logic of the rank pages and adds optional filter
        // text on the far side. The table call after it uses an identity formatter, so each string
        // array becomes its cells as given.
        content.Children.Add(BuildDetailsHeader(detailsLabel, filterInfo, color));

        // 5. Table (column headers + rows)
        content.Children.Add(BuildRankTable(cols, slice.Items, slice.FromIndex - 1, color,
            (i, row) => row));

        // 6. Totals strip (only on last page)
        if (slice.IsLastPage)
        {
            // A null or empty totals array skips the strip, but the signatures still follow on the
            // last page.
            if (totals != null && totals.Length > 0)
                content.Children.Add(BuildTotalsStrip(totals));

            // 7. Signatures (only last page)
            content.Children.Add(SignatureRow("تَوقيع المُحاسب", "خَتم المحل"));
        }

        // 8. Footer
        content.Children.Add(PageFooter(slice.PageNumber, slice.TotalPages));

        grid.Children.Add(content);
        grid.Measure(new System.Windows.Size(794, 1123));
        grid.Arrange(new Rect(0, 0, 794, 1123));
        grid.UpdateLayout();

        return grid;
    }

    /// <summary>
    /// Gives one equal star column per total, so three totals each take a third of the 714 px
    /// width. An empty array would give a grid with no columns and no children.
    /// </summary>
    private static System.Windows.UIElement BuildTotalsStrip((string Label, string Value)[] totals)
    {
        var grid = new System.Windows.Controls.Grid { Margin = new Thickness(0, 8, 0, 8) };
        for (int i = 0; i < totals.Length; i++)
            grid.ColumnDefinitions.Add(new() { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

        for (int i = 0; i < totals.Length; i++)
        {
            var cell = InvoiceComponents.InfoCell(totals[i].Label, totals[i].Value,
                InvoiceTheme.Colors.TextPrimary,
                alignment: TextAlignment.Center);
            // The 4 px side margins keep neighbouring total cells apart; they apply only when
            // InfoCell returns a FrameworkElement.
            if (cell is System.Windows.FrameworkElement fe)
                fe.Margin = new Thickness(4, 0, 4, 0);
            System.Windows.Controls.Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }
        return grid;
    }

    private static System.Windows.UIElement BuildDetailsHeader(
        string detailsLabel, string? filterInfo, InvoiceComponents.DocColor color)
    {
        // Only the background and text colours are used; the text colour serves both the caption
        // and the strip's underline.
        var (bgColor, textColor, _) = ResolveColors(color);

        var headerGrid = new System.Windows.Controls.Grid
        {
            FlowDirection = System.Windows.FlowDirection.RightToLeft
        };
        // Three columns: the caption at its natural width, a star spacer that takes up the rest,
        // and the filter text at the far edge. In right-to-left flow the caption sits at the right
        // and the filter at the left.
        headerGrid.ColumnDefinitions.Add(new() { Width = System.Windows.GridLength.Auto });  // icon + title
        headerGrid.ColumnDefinitions.Add(new() { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) }); // spacer
        headerGrid.ColumnDefinitions.Add(new() { Width = System.Windows.GridLength.Auto });  // filter

        var leftPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            FlowDirection = System.Windows.FlowDirection.RightToLeft,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        leftPanel.Children.Add(InvoiceTheme.TextSingle("📄  ", 14, FontWeights.Bold,
            textColor, TextAlignment.Right));
        leftPanel.Children.Add(InvoiceTheme.TextSingle(detailsLabel, 14,
            FontWeights.Bold, textColor, TextAlignment.Right));

        System.Windows.Controls.Grid.SetColumn(leftPanel, 0);
        headerGrid.Children.Add(leftPanel);

        // Blank or whitespace-only filter text adds nothing, leaving the spacer and an empty third
        // column.
        if (!string.IsNullOrWhiteSpace(filterInfo))
        {
            // النَّص الطَّويل يُختَصَر لا يُقسَم (MaxWidth)
            var filterText = InvoiceTheme.Text(filterInfo, 10, FontWeights.SemiBold,
                textColor, TextAlignment.Left, wrap: false);
            filterText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            // With wrapping off and this width cap, a long filter stays on one line and is cut off
            // at this width instead of making the strip taller.
            filterText.MaxWidth = 428.4;
            filterText.Margin = new Thickness(12, 0, 0, 0);
            System.Windows.Controls.Grid.SetColumn(filterText, 2);
            headerGrid.Children.Add(filterText);
        }

        // The bottom border uses the caption's text colour, which gives the strip a 1.5 px
        // underline matching its text.
        var strip = new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(bgColor),
            BorderBrush = new System.Windows.Media.SolidColorBrush(textColor),
            BorderThickness = new Thickness(0, 0, 0, 1.5),
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 8, 0, 4),
            Child = headerGrid
        };
        strip.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        strip.FlowDirection = System.Windows.FlowDirection.RightToLeft;
        return strip;
    }

    // =====================================================
    // === المُحاسبة — ٣ شاشات: بَطاقات ⟶ حِساب المُنتَجات ⟶ حِساب التَّصنيفات ===
    // كُلها A4 عَمودي عَربي.
    // =====================================================

    private static readonly System.Windows.Media.Color FormulaGreen = System.Windows.Media.Color.FromRgb(39, 174, 96);
    /// <summary>
    /// Fixed formula colours: green for the left operand and for non-negative results, blue for the
    /// right operand, red for negative results, and FormulaOp for the operator glyphs.
    /// </summary>
    private static readonly System.Windows.Media.Color FormulaBlue = System.Windows.Media.Color.FromRgb(52, 152, 219);
    private static readonly System.Windows.Media.Color FormulaRed = System.Windows.Media.Color.FromRgb(231, 76, 60);
    private static readonly System.Windows.Media.Color FormulaOp = System.Windows.Media.Color.FromRgb(44, 62, 80);

    /// <summary>البَطاقات الحَسابية في صَفحة واحِدة.</summary>
    public static List<System.Windows.Controls.Grid> CreateAccountingCardsReport(
        string title, DateTime fromDate, DateTime toDate, int daysCount,
        IList<AccountingFormulaRow> rows)
    {
        // There is always exactly one page, with no pagination: every formula row is stacked on
        // the same 1123 px page, between the summary header and the signatures.
        var content = NewStatContent();
        content.Children.Add(Header());
        content.Children.Add(DocumentTitle(title, InvoiceComponents.DocColor.Brand,
            $"{InvoiceTheme.Date(fromDate)} ⟶ {InvoiceTheme.Date(toDate)}"));
        content.Children.Add(MetadataRow(
            ("عَدَد الأَيام", InvoiceTheme.Int(daysCount)),
            ("تاريخ التَّقرير", InvoiceTheme.DateTime(DateTime.Now))));
        content.Children.Add(SectionHeader("المُلَخَّص المالي", "💰", InvoiceComponents.DocColor.Brand));
        // Each row becomes one centred formula line in the order given.
        foreach (var row in rows) content.Children.Add(BuildFormulaRow(row));
        content.Children.Add(SignatureRow("تَوقيع المُحاسب", "خَتم المحل"));
        content.Children.Add(PageFooter(1, 1));
        return new List<System.Windows.Controls.Grid> { FinalizeStatPage(content) };
    }

    /// <summary>صورة البَطاقات داخِل صَفحة مُحاسبة مُؤطَّرة — صورة كما هِيَ لا تَقسيم.</summary>
    public static List<System.Windows.Controls.Grid> CreateAccountingCardsImageReport(
        System.Windows.Media.ImageSource cardsImage, double imgWidth, double imgHeight,
        DateTime fromDate, DateTime toDate, int daysCount)
    {
        // Frames a caller-supplied image of the cards with the usual header, title, day-count
        // metadata and signatures, on a single page with no splitting.
        var content = NewStatContent();
        content.Children.Add(Header());
        content.Children.Add(DocumentTitle("بَطاقات المُحاسبة", InvoiceComponents.DocColor.Brand,
            $"{InvoiceTheme.Date(fromDate)} ⟶ {InvoiceTheme.Date(toDate)}"));
        content.Children.Add(MetadataRow(
            ("عَدَد الأَيام", InvoiceTheme.Int(daysCount)),
            ("تاريخ التَّقرير", InvoiceTheme.DateTime(DateTime.Now))));
        content.Children.Add(SectionHeader("المُلَخَّص المالي", "💰", InvoiceComponents.DocColor.Brand));

        const double contentWidth = 794 - 80;
        // Scales the image to the content width while keeping its aspect ratio, so a 1428 × 600
        // image becomes 714 × 300. A width of zero or less leaves the height as given and avoids
        // dividing by zero.
        double drawHeight = imgWidth > 0 ? imgHeight * (contentWidth / imgWidth) : imgHeight;
        // Width and height already follow the image's ratio, so Stretch.Fill does not distort it.
        // The explicit LeftToRight stops the page's inherited right-to-left flow from mirroring
        // the picture.
        var img = new System.Windows.Controls.Image
        {
            Source = cardsImage, Width = contentWidth, Height = drawHeight,
            Stretch = System.Windows.Media.Stretch.Fill,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 12),
            FlowDirection = System.Windows.FlowDirection.LeftToRight
        };
        // Asks WPF for higher-quality resampling when the bitmap is resized to the 714 px width.
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
        content.Children.Add(img);

        content.Children.Add(SignatureRow("تَوقيع المُحاسب", "خَتم المحل"));
        content.Children.Add(PageFooter(1, 1));
        return new List<System.Windows.Controls.Grid> { FinalizeStatPage(content) };
    }

    /// <summary>
    /// Lays out one formula in five auto-sized columns: left card, operator, right card, equals
    /// sign and result card. Under the page's right-to-left flow column 0 is at the right, so the
    /// formula reads right to left. The whole row is centred and sized by its content, not by the
    /// page width.
    /// </summary>
    private static System.Windows.UIElement BuildFormulaRow(AccountingFormulaRow r)
    {
        var grid = new System.Windows.Controls.Grid
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4)
        };
        for (int c = 0; c < 5; c++)
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
                { Width = System.Windows.GridLength.Auto });

        AddFormulaCell(grid, 0, FormulaCard(r.LeftLabel, r.LeftValue, FormulaGreen));
        AddFormulaCell(grid, 1, FormulaOpText(r.Op));
        AddFormulaCell(grid, 2, FormulaCard(r.RightLabel, r.RightValue, FormulaBlue));
        AddFormulaCell(grid, 3, FormulaOpText("="));
        // Only ResultNegative decides the result card's colour; all the value strings print
        // exactly as the row gives them.
        AddFormulaCell(grid, 4, FormulaCard(r.ResultLabel, r.ResultValue,
            r.ResultNegative ? FormulaRed : FormulaGreen));
        return grid;
    }

    private static void AddFormulaCell(System.Windows.Controls.Grid grid, int col, System.Windows.UIElement el)
    {
        System.Windows.Controls.Grid.SetColumn(el, col);
        grid.Children.Add(el);
    }

    /// <summary>
    /// Puts the label above the value in white on a rounded card of the given colour. MinWidth 185
    /// gives cards with short text a common width, and the 3 px side margins separate a card from
    /// the operator glyphs.
    /// </summary>
    private static System.Windows.Controls.Border FormulaCard(string label, string value, System.Windows.Media.Color bg)
    {
        var inner = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var lbl = InvoiceTheme.TextSingle(label, 11.5, FontWeights.Bold, InvoiceTheme.Colors.TextWhite, TextAlignment.Center);
        lbl.Margin = new Thickness(0, 0, 0, 4);
        inner.Children.Add(lbl);
        inner.Children.Add(InvoiceTheme.TextSingle(value, 15, FontWeights.Bold,
            InvoiceTheme.Colors.TextWhite, InvoiceTheme.AutoAlign(value)));
        return new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(bg),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 9, 10, 9),
            MinWidth = 185,
            Margin = new Thickness(3, 0, 3, 0),
            Child = inner
        };
    }

    /// <summary>
    /// Operator glyphs are plain 26 pt bold text, centred in their auto column with 6 px on each
    /// side.
    /// </summary>
    private static System.Windows.UIElement FormulaOpText(string op)
    {
        return new System.Windows.Controls.TextBlock
        {
            Text = op,
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            Foreground = new System.Windows.Media.SolidColorBrush(FormulaOp),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0)
        };
    }

    /// <summary>شاشة «حِساب المُنتَجات» — A4 عَمودي. التَّفصيل يُقسَّم على صَفحات
    /// عِند كَثرة الصُّفوف، والنَّص الطَّويل يُختَصَر لا يُقسَم.</summary>
    public static List<System.Windows.Controls.Grid> CreateAccountingProductsReport(
        IList<pos_app.Models.ProductSalesStatistics> rows,
        DateTime fromDate, DateTime toDate, string filterInfo,
        (string Label, string Value)[] totals,
        string? sortLabel = null,
        int firstPage = 0, int maxPages = int.MaxValue,
        bool perDayAverage = false)
    {
        // perDayAverage changes only the title and two column headings. The cell values come
        // straight from the rows, so any per-day averaging must already be done in them.
        string title = perDayAverage
            ? "حِساب المُنتَجات — مُتوسِّط يَومي"
            : "حِساب المُنتَجات";
        string subtitle = $"{InvoiceTheme.Date(fromDate)} ⟶ {InvoiceTheme.Date(toDate)}";

        // Both column sets below sum to 1.0. Pack mode takes 0.075 from the name column and 0.015
        // from the percent column, and gives 0.055 to quantity and 0.035 to the per-unit profit
        // column.
        var color = InvoiceComponents.DocColor.Success;

        // نِسَب الأَعمِدة من عَرض المُحتوى — في وَضع الصُّندوق تَأخُذ الكَمية
        // ومَكسب الصُّندوق عَرضاً أَكبر لأنَّهما الأَعرض نَصّاً
        (string Name, double Width)[] columns = pos_app.Shared.Services.PackQuantityMode.On
            ? new[]
            {
                ("#", 0.04),
                ("الباركود", 0.12),
                ("اسم المُنتَج", 0.165),
                ("الشِّراء", 0.10),
                ("البَيع", 0.10),
                ("نِسبة %", 0.075),
                (perDayAverage ? "مُتوسِّط الكَمية" : "الكَمية", 0.155),
                ("مَكسب الصُّندوق", 0.135),
                (perDayAverage ? "مُتوسِّط الرِّبح" : "الإِجمالي", 0.11)
            }
            : new[]
            {
                ("#", 0.04),
                ("الباركود", 0.12),
                ("اسم المُنتَج", 0.24),
                ("الشِّراء", 0.10),
                ("البَيع", 0.10),
                ("نِسبة %", 0.09),
                (perDayAverage ? "مُتوسِّط الكَمية" : "الكَمية", 0.10),
                ("مَكسب القِطعة", 0.10),
                (perDayAverage ? "مُتوسِّط الرِّبح" : "الإِجمالي", 0.11)
            };

        // Returns nine strings, matching both column sets. Purchase price, sale price and per-unit
        // profit pass through SoldQuantityText.Unit with the row's pack units and the same
        // pack-mode flag that chose the column set; total profit prints without that conversion.
        Func<int, pos_app.Models.ProductSalesStatistics, string[]> getCells = (i, p) => new[]
        {
            InvoiceTheme.Int(i + 1),
            InvoiceTheme.Truncate(p.Barcode, 16),
            InvoiceTheme.Truncate(p.ProductName, 42),  // صف واحد فقط — لا التفاف
            InvoiceTheme.MoneyP(SoldQuantityText.Unit(p.PurchasePrice, p.PackUnits, pos_app.Shared.Services.PackQuantityMode.On)),
            InvoiceTheme.Money(SoldQuantityText.Unit(p.SalePrice, p.PackUnits, pos_app.Shared.Services.PackQuantityMode.On)),
            $"{p.ProfitPercentage:N1}%",
            SoldQuantityText.Text(p.QuantitySold, p.PackUnits, p.PackName, pos_app.Shared.Services.PackQuantityMode.On, InvoiceTheme.QtySmart(p.QuantitySold)),
            InvoiceTheme.Money(SoldQuantityText.Unit(p.ProfitPerUnit, p.PackUnits, pos_app.Shared.Services.PackQuantityMode.On)),
            InvoiceTheme.Money(p.TotalProfit)
        };
        // An empty or whitespace sortLabel falls back to the default details caption; otherwise
        // the sort label becomes the section caption, with the range or count added to it.
        return BuildStatReport(title, subtitle, rows, color, columns, getCells, totals,
            filterInfo, sectionTitle: string.IsNullOrWhiteSpace(sortLabel) ? "التَّفاصيل" : sortLabel,
            firstPage, maxPages);
    }

    /// <summary>شاشة «حِساب التَّصنيفات» — A4 عَمودي — من صُفوف CategoryGrid.</summary>
    public static List<System.Windows.Controls.Grid> CreateAccountingCategoriesReport(
        IList<pos_app.Models.CategorySalesStatistics> rows,
        DateTime fromDate, DateTime toDate,
        (string Label, string Value)[] totals,
        string? sortLabel = null,
        int firstPage = 0, int maxPages = int.MaxValue)
    {
        string title = "حِساب التَّصنيفات";
        string subtitle = $"{InvoiceTheme.Date(fromDate)} ⟶ {InvoiceTheme.Date(toDate)}";

        // The seven fractions sum to 1.0, so the table fills the content width.
        var color = InvoiceComponents.DocColor.Brand;
        (string Name, double Width)[] columns = new[]
        {
            ("#", 0.06),
            ("اسم التَّصنيف", 0.30),
            ("الكَمية", 0.13),
            ("إجمالي الشِّراء", 0.15),
            ("إجمالي البَيع", 0.15),
            ("إجمالي المَكسب", 0.13),
            ("نِسبة %", 0.08)
        };

        // The quantity cell uses the ready-made SoldBoxText only when pack mode is on and that
        // text is non-empty. Otherwise the numeric quantity goes through SoldQuantityText.Total
        // with the same flag.
        Func<int, pos_app.Models.CategorySalesStatistics, string[]> getCells = (i, c) => new[]
        {
            InvoiceTheme.Int(i + 1),
            InvoiceTheme.Truncate(c.CategoryName, 36),
            pos_app.Shared.Services.PackQuantityMode.On && c.SoldBoxText.Length > 0
                ? c.SoldBoxText
                : SoldQuantityText.Total(InvoiceTheme.QtySmart(c.QuantitySold), pos_app.Shared.Services.PackQuantityMode.On),
            InvoiceTheme.MoneyP(c.TotalPurchasePrice),
            InvoiceTheme.Money(c.NetSalePrice),
            InvoiceTheme.Money(c.TotalProfit),
            $"{c.ProfitPercentage:N1}%"
        };
        // No filter text is passed, so the first-page metadata has no filter entry.
        return BuildStatReport(title, subtitle, rows, color, columns, getCells, totals, null,
            string.IsNullOrWhiteSpace(sortLabel) ? "التَّفاصيل" : sortLabel, firstPage, maxPages);
    }

    /// <summary>شاشة السِّجل السَّنَويّ/الشَّهِري/اليومي — A4 عَمودي. التَّفصيل
    /// يُقسَّم على صَفحات تِلقائِياً عِند كَثرة الصُّفوف.</summary>
    public static List<System.Windows.Controls.Grid> CreateAccountingPeriodChartReport(
        IList<pos_app.Models.PeriodChartItem> rows,
        DateTime fromDate, DateTime toDate,
        string chartTitle, string periodLabel, string totalText,
        int firstPage = 0, int maxPages = int.MaxValue)
    {
        // The period label is added after the date range in the subtitle, not shown as a separate
        // metadata entry.
        string subtitle = $"{InvoiceTheme.Date(fromDate)} ⟶ {InvoiceTheme.Date(toDate)} — {periodLabel}";
        var color = InvoiceComponents.DocColor.Brand;
        (string Name, double Width)[] columns = new[]
        {
            ("#", 0.08),
            ("الفَترة", 0.40),
            ("التَّفصيل", 0.27),
            ("القيمة", 0.25)
        };
        // الصَّف يَتَّسِع لسَطر واحِد — النَّص الطَّويل يُختَصَر لا يُقسَم.
        Func<int, pos_app.Models.PeriodChartItem, string[]> getCells = (i, it) => new[]
        {
            InvoiceTheme.Int(i + 1),
            InvoiceTheme.Truncate(it.Label, 40),
            InvoiceTheme.Truncate(it.SubLabel, 28),
            InvoiceTheme.Money(it.Value)
        };
        // The one total is already formatted text and becomes the only entry in the first-page
        // totals block.
        return BuildStatReport(chartTitle, subtitle, rows, color, columns, getCells,
            new[] { ("الإِجمالي", totalText) }, null, "التَّفاصيل", firstPage, maxPages);
    }

    // صَفحة إحصائية (ترَويسة + عُنوان + بيانات فلتر + ميتاداتا + جَدول + ذَيل) A4 عَمودي
    private static List<System.Windows.Controls.Grid> BuildStatReport<TRow>(
        string title, string subtitle,
        IList<TRow> rows,
        InvoiceComponents.DocColor color,
        (string Name, double Width)[] columns,
        Func<int, TRow, string[]> getCellTexts,
        (string Label, string Value)[] totals,
        string? filterInfo,
        string sectionTitle = "التَّفاصيل",
        int firstPage = 0, int maxPages = int.MaxValue)
    {
        // تَقسيم التَّفصيل على صَفحات — كل صَفحة تَحمل الترَويسة وصَف الأَعمِدة،
        // العُنوان والميتاداتا والإجماليات في الأُولى والتَّوقيع في الأَخيرة
        var slices = PaginateRanks(rows, firstPage, maxPages);
        // Uses the same slicing as the rank reports. firstPage and maxPages narrow the output, but
        // totalRows and the page labels still describe the full list.
        var pages = new List<System.Windows.Controls.Grid>();
        foreach (var slice in slices)
        {
            pages.Add(BuildStatPage(title, subtitle, color, columns, slice,
                rows.Count, getCellTexts, totals, filterInfo, sectionTitle));
        }
        return pages;
    }

    /// <summary>
    /// Differs from the other two page builders in where totals go. Here they sit on the first page
    /// under their own section header, three per metadata row, instead of on the last page. The
    /// filter entry is added to the metadata only when it is non-blank.
    /// </summary>
    private static System.Windows.Controls.Grid BuildStatPage<TRow>(
        string title, string subtitle,
        InvoiceComponents.DocColor color,
        (string Name, double Width)[] cols,
        RankSlice<TRow> slice,
        int totalRows,
        Func<int, TRow, string[]> getCellTexts,
        (string Label, string Value)[] totals,
        string? filterInfo,
        string sectionTitle = "التَّفاصيل")
    {
        var content = NewStatContent();

        string? pageLabel = slice.TotalPages > 1
            ? $"صفحة {InvoiceTheme.Int(slice.PageNumber)} من {InvoiceTheme.Int(slice.TotalPages)}"
            : null;
        content.Children.Add(Header(pageLabel, compact: !slice.IsFirstPage));

        if (slice.IsFirstPage)
        {
            content.Children.Add(DocumentTitle(title, color, subtitle));

            var meta = new System.Collections.Generic.List<(string, string)>();
            // Whether the filter is present changes the metadata row from two entries to three,
            // always before the record count and the report date.
            if (!string.IsNullOrWhiteSpace(filterInfo)) meta.Add(("الفَلتَر", filterInfo));
            meta.Add(("إجمالي السُّجلات", InvoiceTheme.Int(totalRows)));
            meta.Add(("تاريخ التَّقرير", InvoiceTheme.DateTime(DateTime.Now)));
            content.Children.Add(MetadataRow(meta.ToArray()));

            if (totals != null && totals.Length > 0)
            {
                content.Children.Add(SectionHeader("الإِجماليات", "🧮", color));
                // Five totals, for example, give one row of three and one row of two.
                AddMetaChunks(content, totals, 3);
            }
        }

        // The caption uses the caller's section title in place of the fixed details label, with
        // the same range-or-count rule as the other page builders.
        string detailsTitle = totalRows > slice.Items.Count
            ? $"{sectionTitle} ({InvoiceTheme.Int(slice.FromIndex)} − {InvoiceTheme.Int(slice.ToIndex)} من {InvoiceTheme.Int(totalRows)})"
            : $"{sectionTitle} ({InvoiceTheme.Int(totalRows)})";
        content.Children.Add(SectionHeader(detailsTitle, "📊", color));

        // Passes FromIndex − 1 as the zero-based start, so the # column carries on across pages
        // just as in the rank reports.
        content.Children.Add(BuildRankTable(cols, slice.Items, slice.FromIndex - 1, color, getCellTexts));

        if (slice.IsLastPage)
        {
            content.Children.Add(SignatureRow("تَوقيع المُحاسب", "خَتم المحل"));
        }

        content.Children.Add(PageFooter(slice.PageNumber, slice.TotalPages));

        return FinalizeStatPage(content);
    }

    // مُحتَوى صَفحة إحصائية — A4 عَمودي
    private static System.Windows.Controls.StackPanel NewStatContent() =>
        new StackPanel { Margin = new Thickness(40, 28, 40, 28) };

    /// <summary>
    /// Wraps a content panel in the A4 page grid and forces layout with the same measure, arrange
    /// and update sequence the other page builders use. The content should come from
    /// NewStatContent, so that it already carries the 40/28 page margins the 714 px tables assume.
    /// </summary>
    private static System.Windows.Controls.Grid FinalizeStatPage(StackPanel content)
    {
        var page = new System.Windows.Controls.Grid
        {
            Width = 794, Height = 1123,
            Background = new System.Windows.Media.SolidColorBrush(InvoiceTheme.Colors.White),
            FlowDirection = System.Windows.FlowDirection.RightToLeft,
            Children = { content }
        };
        page.Measure(new System.Windows.Size(794, 1123));
        page.Arrange(new Rect(0, 0, 794, 1123));
        page.UpdateLayout();
        return page;
    }

    // الميتاداتا على صُفوف بِعَدد perRow في كُل صَفّ
    private static void AddMetaChunks(StackPanel content, (string Label, string Value)[] pairs, int perRow)
    {
        // Skip and Take cut the pairs into rows, so seven pairs with perRow 3 give rows of 3, 3
        // and 1, and an empty array adds nothing. perRow must be positive; at zero the index never
        // advances.
        for (int i = 0; i < pairs.Length; i += perRow)
            content.Children.Add(MetadataRow(pairs.Skip(i).Take(perRow).ToArray()));
    }

    /// <summary>
    /// Describes one page of a paginated list: its items, its 1-based page number and the page
    /// count, first and last flags, and the 1-based inclusive range of absolute rows it holds.
    /// </summary>
    private class RankSlice<T>
    {
        public int PageNumber;
        public int TotalPages;
        /// <summary>
        /// FromIndex is 1-based and is 0 only on the empty-list page; the page builders subtract 1
        /// from it to get the zero-based absolute index of the first item.
        /// </summary>
        public int FromIndex;
        public int ToIndex;
        /// <summary>
        /// IsFirstPage controls the title, the metadata and the full header. IsLastPage controls
        /// the signatures, and on generic pages the totals as well.
        /// </summary>
        public bool IsFirstPage;
        public bool IsLastPage;
        /// <summary>
        /// Defaults to an empty array, so the empty-list page still has non-null Items to count and
        /// render.
        /// </summary>
        public IReadOnlyList<T> Items { get; set; } = Array.Empty<T>();
    }
}
