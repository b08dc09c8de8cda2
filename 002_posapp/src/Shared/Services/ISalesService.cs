/*
 * Declares the sales contract used at the till and by reports. It covers product lookup, a local
 * total, and sale creation with discount, a payment split and optional oil-change data. Reads work
 * by date, user, text and SalesSlice, with totals, cost, day counts, per-product statistics, hour
 * matrices and chart data. CreateSaleAsync returns a SaleResult, while the report methods share
 * optional from/to dates.
 */
using pos_app.Models;
using pos_app.Screens.Invoices.Models;

namespace pos_app.Shared.Services;

public interface ISalesService
{
    Task<Product?> GetProductByBarcodeAsync(string barcode);
    Task<List<Product>> SearchProductsAsync(string query);
    /// <summary>
    /// Synchronous over the given items only, with no database access; the same total can be shown
    /// before CreateSaleAsync is called.
    /// </summary>
    decimal CalculateTotal(IEnumerable<SaleItem> items);
    /// <summary>
    /// Returns a SaleResult instead of the (success, message) pair used by the return and purchase
    /// creation calls. All arguments after items are optional, and the money arguments default to
    /// zero.
    /// </summary>
    Task<SaleResult> CreateSaleAsync(
        IEnumerable<SaleItem> items,
        string paymentMethod,
        int? customerId = null,
        int? serviceId = null,
        string? notes = null,
        decimal discountAmount = 0,
        decimal cashAmount = 0,
        decimal creditAmount = 0,
        decimal serviceAmount = 0,
        OilChangeInvoicePayload? oilChange = null, // تغيير الزيت
        string? paymentReference = null, // خاصية الأدراج؛ لا بطاقات في البيع البسيط
        bool recoverCards = false,
        DateTime? saleDate = null, // بيع تجريبي يؤرَّخ بيوم لاحق (نمط بيان العمليات)؛ null = الآن
        int? userId = null, // ختم من لوحة تجريبية؛ null = الجلسة (المسار الإنتاجي)
        bool skipStockValidation = false // استرداد بيعٍ مدفوعٍ إلكترونياً: لا يُرفض لنقص المخزون
    );
    Task<List<Customer>> GetActiveCustomersAsync();
    Task<List<Sale>> GetAllSalesAsync();
    Task<List<Sale>> GetSalesByDateRangeAsync(DateTime? fromDate, DateTime? toDate);
    Task<List<Sale>> SearchSalesAsync(string searchText);
    Task<Sale?> GetSaleByIdAsync(int saleId);
    /// <summary>
    /// Amount and cost of sales take the same optional date window, so both figures describe the
    /// same set of sales.
    /// </summary>
    Task<decimal> GetTotalSalesAmountAsync(DateTime? fromDate, DateTime? toDate);
    Task<decimal> GetTotalCostOfSalesAsync(DateTime? fromDate, DateTime? toDate);
    /// <summary>
    /// Counts days with sales in the window, a divisor that per-day averages can use.
    /// </summary>
    Task<int> GetSalesDaysCountAsync(DateTime? fromDate, DateTime? toDate);
    /// <summary>
    /// Per-product statistics come either from a date range or from a SalesSlice.
    /// GetSliceInvoicesAsync returns the invoices behind the same slice.
    /// </summary>
    Task<List<ProductSalesStatistics>> GetProductSalesStatisticsAsync(DateTime? fromDate, DateTime? toDate);
    Task<List<ProductSalesStatistics>> GetProductSalesStatisticsAsync(SalesSlice slice);
    Task<List<InvoiceDisplayModel>> GetSliceInvoicesAsync(SalesSlice slice);
    /// <summary>
    /// User-scoped reads take a nullable userId, and the display-model pair returns invoice rows
    /// and sold-item rows for the same filter.
    /// </summary>
    Task<List<Sale>> GetSalesByUserAsync(int? userId);
    Task<List<Sale>> GetSalesByUserAndDateRangeAsync(int? userId, DateTime? fromDate, DateTime? toDate);
    Task<List<InvoiceDisplayModel>> GetSalesDisplayModelsAsync(int? userId, DateTime? fromDate, DateTime? toDate);
    Task<List<SoldProductDisplayModel>> GetSaleItemsDisplayModelsAsync(int? userId, DateTime? fromDate, DateTime? toDate);
    Task<List<(DateTime period, decimal value)>> GetSalesChartDataAsync(DateTime? fromDate, DateTime? toDate);
    /// <summary>مصفوفة يوم×ساعة مجمّعة بتوقيت دمشق لورقة التحليل الزمني الشاملة:
    /// «الكل» نطاق حرّ وكل الشاشات المجمَّعة؛ المرتجعات مطارحة.</summary>
    Task<List<SalesHourCell>> GetSalesHourMatrixAsync(DateTime? fromDate, DateTime? toDate);
    /// <summary>الشريك النقدي لمصفوفة الكلفة في ذات النافذة (رمي صفر والمدفوعات
    /// فارغة كما في الأرباح). الحجم يفرض بالصفيحة قبل هذا الجلب.</summary>
    Task<List<HourMoneyCell>> GetSalesCostHourMatrixAsync(DateTime? fromDate, DateTime? toDate);
    /// <summary>مبيعات خام (مجموع بنود دون خصم) بين لحظتين — لحساب التكلفة
    /// النقدية ومرتجعات كل منتج في نظام UFIFO بأغراض الحذف،
    /// ونفس العدّاد يحتسب عكس ذات الحصة بالترتيب. لا يجمع وكلاء الأصيل.</summary>
    Task<decimal> GetSalesTotalBetweenAsync(DateTime from, DateTime toExclusive);
}
