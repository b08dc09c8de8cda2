/*
 * Declares the customer-return contract, which mirrors the sales contract: product lookup and
 * search, a local total, creation with discount and a payment split, and reads by date, user and
 * text. It also has totals, cost, an hour matrix and chart data for reports.
 */
using pos_app.Models;
using pos_app.Screens.Invoices.Models;

namespace pos_app.Shared.Services;

public interface IReturnService
{
    Task<Product?> GetProductByBarcodeAsync(string barcode);
    Task<List<Product>> SearchProductsAsync(string query);
    /// <summary>
    /// Synchronous and takes only the items, so the total is computed from the lines in memory
    /// without a database call.
    /// </summary>
    decimal CalculateTotal(IEnumerable<ReturnItem> items);
    /// <summary>
    /// Unlike the purchase-return call, there is no date or drawer parameter. customerId and
    /// serviceId are both optional, and the money arguments default to zero.
    /// </summary>
    Task<(bool Success, string Message, Return? ReturnRecord)> CreateReturnAsync(
        IEnumerable<ReturnItem> items,
        string paymentMethod,
        int? customerId = null,
        int? serviceId = null,
        string? notes = null,
        decimal discountAmount = 0,
        decimal cashAmount = 0,
        decimal creditAmount = 0,
        decimal serviceAmount = 0
    );
    Task<List<Customer>> GetActiveCustomersAsync();
    Task<List<Return>> GetAllReturnsAsync();
    Task<List<Return>> GetReturnsByDateRangeAsync(DateTime? fromDate, DateTime? toDate);
    Task<List<Return>> SearchReturnsAsync(string searchText);
    Task<Return?> GetReturnByIdAsync(int returnId);
    /// <summary>
    /// The amount total pairs with GetTotalReturnsCostAsync below over the same optional date
    /// bounds.
    /// </summary>
    Task<decimal> GetTotalReturnsAmountAsync(DateTime? fromDate, DateTime? toDate);
    /// <summary>قيمة الراجع بتكلفة المنتج حصراً (هدر التغيير لا التالف ولا مرتجع المبيعات)
    /// ضمن الصافي — باستعلام مستقل، مطابق لتكلفة مرتجع المبيعات وصفاً بصف.</summary>
    Task<decimal> GetTotalReturnsCostAsync(DateTime? fromDate, DateTime? toDate);
    /// <summary>مصفوفة يوم×ساعة لمرتجعات المبيعات فقط (بلا التالف والغش) مع
    /// البند ورقمها — الطبقة دون صفائح الهدر.</summary>
    Task<List<HourMoneyCell>> GetReturnsHourMatrixAsync(DateTime? fromDate, DateTime? toDate);
    /// <summary>
    /// userId is nullable in every per-user read here.
    /// </summary>
    Task<List<Return>> GetReturnsByUserAsync(int? userId);
    Task<List<Return>> GetReturnsByUserAndDateRangeAsync(int? userId, DateTime? fromDate, DateTime? toDate);
    /// <summary>
    /// Produces display rows for return invoices and for their individual items from the same user
    /// and date filters.
    /// </summary>
    Task<List<InvoiceDisplayModel>> GetReturnsDisplayModelsAsync(int? userId, DateTime? fromDate, DateTime? toDate);
    Task<List<SoldProductDisplayModel>> GetReturnItemsDisplayModelsAsync(int? userId, DateTime? fromDate, DateTime? toDate);
    Task<List<(DateTime Date, decimal Amount)>> GetReturnsChartDataAsync(DateTime? fromDate, DateTime? toDate);
}
