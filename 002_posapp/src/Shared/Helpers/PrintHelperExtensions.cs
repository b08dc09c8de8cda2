/*
 * Builds printable visuals for vouchers, receipts, shift reports, statements, quotations and
 * delivery notes, and sends them to the A4 or thermal printer named in settings. Every print goes
 * through ViaA4, ViaThermal or one of the report paths. Each of these wraps a delayed page builder
 * in a PrintJob for PrintDoor, then passes the result to PrintDoor.Announce, which returns the
 * bool the callers get. Large reports are first checked for size and may ask the user before the
 * preview dialog opens. SafePreview turns errors raised while building a report into an error
 * dialog instead of an exception.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using pos_app.Models;
using pos_app.Shared.Helpers.Printing;
using pos_app.Shared.Helpers.Printing.Theme;
using pos_app.Shared.Services;

namespace pos_app.Shared.Helpers;

public static class PrintHelperExtensions
{
    /// <summary>
    /// Success text passed to PrintDoor.Announce for every manual print here.
    /// PrintThermalReportAsync uses it only when the list was not cut into separate sheets.
    /// </summary>
    const string PrintedText = "تَمت الطباعة بنجاح";

    // ================================================================
    //  A4 Voucher - Expense  (المصاريف)
    // ================================================================

    public static Grid CreateExpenseVisual(Expense expense) =>
        ExpenseVoucherBuilder.CreateVoucher(expense);

    public static Grid CreateExpenseThermalVisual(Expense expense) =>
        ThermalReceiptsExtra.ExpenseReceipt(expense);

    public static Task<bool> PrintExpenseAsync(Expense? expense, bool thermal = false)
    {
        // A null expense returns an already completed false task without touching any printer.
        if (expense is not Expense e) return Task.FromResult(false);

        var doc = $"مصروف-{e.ExpenseNumber}";
        // The document name carries the expense number. The thermal path sends one element, while
        // the A4 path wraps the single voucher grid in a one-item list.
        return thermal ? ViaThermal(doc, () => CreateExpenseThermalVisual(e)) : ViaA4(doc, () => [CreateExpenseVisual(e)]);
    }

    // ================================================================
    //  A4 Voucher - Stock Transfer
    // ================================================================

    public static UIElement CreateStockTransferVisual(StockTransfer transfer)
    {
        // Only the first built page is returned. An empty page list gives an empty Grid, so
        // callers always receive a non-null element, and the statement, quotation and
        // delivery-note helpers below follow the same rule.
        var pages = StockTransferVoucherBuilder.CreateVoucherPages(transfer);
        return pages.Count > 0 ? pages[0] : new Grid();
    }

    // ================================================================
    //  A4 Report - Cash Session Z-Report  (تقرير الوردية)
    //  Thermal variant also available.
    // ================================================================

    public static Grid CreateZReportVisual(ClosedSessionSummary closed, bool thermal = false, bool showDifference = true)
    {
        return thermal
            ? CashSessionReportBuilder.CreateThermalReport(closed, showDifference)
            : CashSessionReportBuilder.CreateReport(closed, showDifference);
    }

    public static Task<bool> PrintZReportAsync(ClosedSessionSummary? closed, bool thermal = false, bool showDifference = true)
    {
        if (closed is not ClosedSessionSummary c) return Task.FromResult(false);

        // The session id goes into the spooler document name. The builder lambdas run only when
        // PrintDoor calls Send, so the report is not built if the job never reaches a printer.
        var doc = $"شفت-{c.Session.Id}";
        return thermal ? ViaThermal(doc, () => CashSessionReportBuilder.CreateThermalReport(c, showDifference))
                       : ViaA4(doc, () => [CashSessionReportBuilder.CreateReport(c, showDifference)]);
    }

    // ================================================================
    //  A4 Statement - Customer / Supplier  (كشف حساب عميل / مورد)
    // ================================================================

    public static UIElement CreateCustomerStatementVisual(
        Customer customer,
        IList<StatementEntry> entries,
        DateTime fromDate,
        DateTime toDate)
    {
        var pages = StatementBuilder.CreateCustomerStatement(customer, entries, fromDate, toDate);
        return pages.Count > 0 ? pages[0] : new Grid();
    }

    public static UIElement CreateSupplierStatementVisual(
        Supplier supplier,
        IList<StatementEntry> entries,
        DateTime fromDate,
        DateTime toDate)
    {
        var pages = StatementBuilder.CreateSupplierStatement(supplier, entries, fromDate, toDate);
        return pages.Count > 0 ? pages[0] : new Grid();
    }

    // ================================================================
    //  A4 Document - Quotation / Delivery Note  (عرض سعر / إذن تسليم)
    // ================================================================

    public static UIElement CreateQuotationVisual(QuotationData data)
    {
        var pages = QuotationBuilder.CreateQuotation(data);
        return pages.Count > 0 ? pages[0] : new Grid();
    }

    public static UIElement CreateDeliveryNoteVisual(DeliveryNoteData data)
    {
        var pages = DeliveryNoteBuilder.CreateDeliveryNote(data);
        return pages.Count > 0 ? pages[0] : new Grid();
    }

    // ================================================================
    //  A4 Analytics Report - بطاقة حساب (تقرير تَحليل حسابي)
    // ================================================================

    public static void PrintAccountingCards(string title, DateTime from, DateTime to, int daysCount, IList<AccountingFormulaRow> rows)
    {
        // The page builder is wrapped as a whole-report source. Any exception thrown while
        // building or previewing is shown by SafePreview rather than reaching the caller.
        SafePreview(() => PreviewReport(() => AnalyticsReportsBuilder.CreateAccountingCardsReport(title, from, to, daysCount, rows), title, ReportCaption(title, from, to)));
    }

    // ================================================================
    //  A4 Analytics Report - حساب المنتجات / التصنيفات / المخطط الزمني
    // ================================================================

    public static void PrintAccountingProducts(
        IList<ProductSalesStatistics> rows,
        DateTime from,
        DateTime to,
        string filterInfo,
        (string Label, string Value)[] totals,
        string? sortLabel = null,
        bool perDayAverage = false)
    {
        // The page count is computed from the row count before anything is built. The builder
        // takes the first and count values supplied by the source, so pages are produced for the
        // requested range instead of the whole list at once. The row count is also added to the
        // caption.
        SafePreview(() => PreviewReport(ReportSource.Paged(AnalyticsReportsBuilder.PageCountFor(rows.Count),
                (first, count) => AnalyticsReportsBuilder.CreateAccountingProductsReport(rows, from, to, filterInfo, totals, sortLabel, first, count, perDayAverage)),
            "حساب المنتجات", ReportCaption("حساب المنتجات", from, to, $"عَدَد المُنتَجات: {rows.Count}")));
    }

    public static void PrintAccountingCategories(
        IList<CategorySalesStatistics> rows,
        DateTime from,
        DateTime to,
        (string Label, string Value)[] totals,
        string? sortLabel = null)
    {
        // Same paged pattern as the products report: the page count comes from the number of
        // categories, and each requested range is built separately.
        SafePreview(() => PreviewReport(ReportSource.Paged(AnalyticsReportsBuilder.PageCountFor(rows.Count),
                (first, count) => AnalyticsReportsBuilder.CreateAccountingCategoriesReport(rows, from, to, totals, sortLabel, first, count)),
            "حساب التصنيفات", ReportCaption("حساب التصنيفات", from, to, $"عَدَد التَّصنيفات: {rows.Count}")));
    }

    public static void PrintAccountingPeriodChart(
        IList<PeriodChartItem> rows,
        DateTime from,
        DateTime to,
        string chartTitle,
        string periodLabel,
        string totalText)
    {
        // The chart title serves as both the document name and the caption heading, and the period
        // label becomes the caption's extra line.
        SafePreview(() => PreviewReport(ReportSource.Paged(AnalyticsReportsBuilder.PageCountFor(rows.Count),
                (first, count) => AnalyticsReportsBuilder.CreateAccountingPeriodChartReport(rows, from, to, chartTitle, periodLabel, totalText, first, count)),
            chartTitle, ReportCaption(chartTitle, from, to, periodLabel)));
    }

    // ================================================================
    //  Thermal Receipts - For normal local cash receipts.  Each returns Grid (same as expense).
    // ================================================================

    public static Grid CreateCustomerPaymentThermalVisual(CustomerTransaction t, Customer c, decimal remaining) =>
        ThermalReceiptsExtra.CustomerPaymentReceipt(t, c, remaining);

    public static Grid CreateSupplierPaymentThermalVisual(SupplierTransaction t, Supplier s, decimal remaining) =>
        ThermalReceiptsExtra.SupplierPaymentReceipt(t, s, remaining);

    public static Grid CreatePurchaseThermalVisual(Purchase p) =>
        ThermalReceiptsExtra.PurchaseReceipt(p);

    public static Grid CreatePurchaseReturnThermalVisual(PurchaseReturn r) =>
        ThermalReceiptsExtra.PurchaseReturnReceipt(r);

    public static Task<bool> PrintPurchaseThermalAsync(Purchase p) =>
        ViaThermal($"شراء-{p.PurchaseNumber}", () => CreatePurchaseThermalVisual(p));

    public static Task<bool> PrintPurchaseReturnThermalAsync(PurchaseReturn r) =>
        ViaThermal($"مرتجع شراء-{r.ReturnNumber}", () => CreatePurchaseReturnThermalVisual(r));

    /// <summary>
    /// / print path ,  print result to printer
    /// returns true if actually printed.
    /// </summary>
    private static async Task<bool> ViaA4(string docName, Func<List<Grid>> build)
    {

        var result = await PrintDoor.PrintAsync(new PrintJob
        {
            DocumentName = docName,
            Printer = SettingsService.Load().Print.A4Printer ?? "",
            Rule = PrinterRule.NamedOrAsk,
            Send = target => target.Pages(build(), docName)
        });
        return PrintDoor.Announce(result, PrintContext.Manual, PrintedText); 
    }

    /// <summary>
    /// / print path thermal , actual print path, print result to printer
    /// </summary>
    private static async Task<bool> ViaThermal(string docName, Func<UIElement> build)
    {
        var result = await PrintDoor.PrintAsync(new PrintJob
        {
            DocumentName = docName,
            Printer = SettingsService.Load().Print.ThermalPrinter ?? "",
            Rule = PrinterRule.NamedOrDefault,
            Send = target => target.Page(build(), docName)
        });
        return PrintDoor.Announce(result, PrintContext.Manual, PrintedText);
    }

    // ================================================================
    //  Quick preview/print helpers for Statement, Quotation, DeliveryNote
    // ================================================================

    public static void PreviewReport(Func<List<Grid>> pageFactory, string docName, string whatsappCaption)
        => PreviewReport(ReportSource.Whole(pageFactory), docName, whatsappCaption);

    public static void PreviewReport(this ReportSource source, string docName, string whatsappCaption)
    {
        // A large source must be confirmed with its approximate page count. If the user declines,
        // the method returns without opening the preview.
        if (source.IsLarge &&
            !DialogHelper.ConfirmDestructive(LargeReportMessage(
                    source.TotalPages), title: "تقرير كبير", confirmText: "متابعة")) return;
        // The preview is modal and owned by the main window. When no Application is running, the
        // owner is null.
        new Dialogs.ReportPreviewDialog(source, docName, whatsappCaption) { Owner = System.Windows.Application.Current?.MainWindow }.ShowDialog();
    }
    
    public static void PreviewReport(this IReportColumnsChoice columns)
    {
        // The columns choice is built once here to check the report size. That same result is
        // passed to the dialog, so it is not built a second time.
        var initial = columns.Build(); 
        if (initial.Source.IsLarge &&
            !DialogHelper.ConfirmDestructive(LargeReportMessage(
                    initial.Source.TotalPages), title: "تقرير كبير", confirmText: "متابعة")) return;
        new Dialogs.ReportPreviewDialog(columns, initial) { Owner = System.Windows.Application.Current?.MainWindow }.ShowDialog();
    }

    /// <summary>
    /// interrupt every with big report message 
    /// </summary>
    public static string LargeReportMessage(int pages) =>
        $"هذا التقرير كبير: نحو {pages:N0} صفحة.\n\n" +
        "بناؤه وطباعته يستغرقان وقتاً ويُثقلان الجهاز. " +
        "الأفضل تضييق الفترة أو الفلتر.\n\n" +
        "هل تريد المتابعة؟";

    /// <summary>
    /// Caption text for sharing a report: the title, the date range in yyyy-MM-dd form, an optional
    /// extra line (left out when null or empty), and a fixed closing line.
    /// </summary>
    static string ReportCaption(string title, DateTime from, DateTime to, string? extra = null) =>
        $"📊 *{title}*\n\n" +
        $"• الفَترة: {from:yyyy-MM-dd} ⟶ {to:yyyy-MM-dd}" + (string.IsNullOrEmpty(extra) ? "" : $"\n• {extra}") + "\n\nمنظومة المنارة";

    public static Task<bool> PrintReportPagesAsync(Func<List<Grid>> build, string docName) => ViaA4(docName, build);

    /// <summary>
    /// / print path report large
    /// </summary>
    public static async Task<bool> PrintReportPagesLazyAsync(ReportSource source, string docName, Action<string>? progress)
    {
        // The total is read once, before printing, and is the fixed denominator of every progress
        // message.
        var total = source.TotalPages;
        // The dispatcher is captured on the calling thread, so progress callbacks raised during
        // spooling can be sent back to it.
        var ui = Application.Current?.Dispatcher;

        var result = await PrintDoor.PrintAsync(new PrintJob
        {
            DocumentName = docName,
            Printer = SettingsService.Load().Print.A4Printer ?? "",
            Rule = PrinterRule.NamedOrAsk,
            Send = target => target.Stream(new LazyReportPaginator(source), docName, onPage: page =>
        {
            if (progress is null) return;
            // The page number is clamped to the total, so asking for page 12 of 10 shows "10 of
            // 10".
            var text = $"جاري الطباعة… صفحة {Math.Min(page, total):N0} من {total:N0}";
            // Without a dispatcher the progress callback runs directly on the current thread.
            // Otherwise BeginInvoke queues it and does not wait for it.
            if (ui is null) progress(text);
            else ui.BeginInvoke(() => progress(text));
        })
        });
        return PrintDoor.Announce(result, PrintContext.Manual, PrintedText);
    }

    /// <summary>
    /// reduce height in list of grid narrow
    /// </summary>
    public static double ThermalMaxPageHeight() => PrintDoor.MaxPageHeight(SettingsService.Load().Print.ThermalPrinter, PrintTarget.A4Height);

    /// <summary>
    /// / print path
    /// </summary>
    public static async Task<bool> PrintThermalReportAsync(Func<double, List<Grid>> buildPages, string docName)
    {
        // Stays 0 when the list printed as one stretched page or nothing was sent. Otherwise it
        // holds the number of cut sheets, which selects the message passed to Announce.
        var cutPages = 0;

        var result = await PrintDoor.PrintAsync(new PrintJob
        {
            DocumentName = docName,
            Printer = SettingsService.Load().Print.ThermalPrinter ?? "",
            Rule = PrinterRule.NamedOrDefault,
            Send = target =>
            {
                // The first build uses a height of 0. The first grid's desired height plus 40 is
                // the paper length the target is asked to stretch to; for example, a 900-unit list
                // needs 940.
                var natural = buildPages(0);
                if (natural is null || natural.Count == 0) return;

                var naturalH = natural[0].DesiredSize.Height;
                var paper = natural[0].Width;
                var need = naturalH + 40;  

                // If the driver accepts that length, only the first grid is printed, as one page.
                if (target.TryStretch(paper, need))
                {
                    target.Page(natural[0], docName);
                    return;
                }

                // An unreadable printable height (NaN) or one below 60 is replaced by the A4
                // height before the pages are rebuilt.
                var area = target.PrintableAreaHeight;  
                if (double.IsNaN(area) || area < 60)                      
                    area = PrintTarget.A4Height;

                // The pages are rebuilt for that height, and each resulting grid prints as its own
                // sheet.
                var cut = buildPages(area);
                if (cut is null || cut.Count == 0) return;
                foreach (var page in cut) target.Page(page, docName);
                cutPages = cut.Count;                    
            }
        });

        // When the list was cut, the message states the number of sheets instead of the plain
        // success text.
        return PrintDoor.Announce(result, PrintContext.Manual, cutPages == 0
                    ? PrintedText
                    : $"تَمت الطباعة — {cutPages} ورقة" +
                      "\n\nتَعريف الطابِعة لا يَقبَل وَرقةً أطوَل، فقُطِّعَت القائِمة." +
                      "\nلِتَخرُج شَريطاً واحِداً: أخبِرني لأضبِط طول الوَرقة في التَّعريف.");
    }

    static void SafePreview(Action action)
    {
        // The exception message is shown in an error dialog and the exception does not propagate
        // further.
        try { action(); }
        catch (Exception ex) { DialogHelper.ShowError("خطأ في الطباعة:\n" + ex.Message, "خطأ"); }
    }
}
