/*
 * Declares the purchase invoice contract: numbering, creation with a supplier, a payment split and
 * an optional drawer, duplicate detection, and editing with a preview step. It also exposes
 * version history and reads for lists, display rows, charts and the last supplier price of a
 * product. An edit first calls PreviewPurchaseEditAsync to obtain a PurchaseEditPlan, then
 * UpdatePurchaseAsync with the same items, notes, payment and header changes.
 */
using pos_app.Models;
using pos_app.Screens.Invoices.Models;
using pos_app.Screens.Purchases.ViewModels;
using pos_app.Shared.Services.Drawer;
using pos_app.Shared.Services.PurchaseEdit;

namespace pos_app.Shared.Services;

public interface IPurchaseService
{
    /// <summary>
    /// Produces the invoiceNumber that CreatePurchaseAsync expects as its second argument.
    /// </summary>
    Task<string> GenerateInvoiceNumberAsync();
    /// <summary>
    /// Has the same parameter shape as the purchase-return creation call. purchaseDate and drawer
    /// are both optional.
    /// </summary>
    Task<(bool Success, string Message, Purchase? Purchase)> CreatePurchaseAsync(
        IEnumerable<PurchaseInvoiceItemViewModel> items,
        string invoiceNumber,
        int supplierId,
        decimal totalAmount,
        string paymentMethod,
        int? serviceId = null,
        string? notes = null,
        decimal cashAmount = 0,
        decimal creditAmount = 0,
        decimal serviceAmount = 0,
        DateTime? purchaseDate = null,
        DrawerChoice? drawer = null
    ); // خاصية الأدراج؛ null بقيت لهذه الحصة
    /// <summary>
    /// Same shape as the purchase-return duplicate check: product and quantity pairs plus the
    /// caller's current time, returning null when nothing matches.
    /// </summary>
    Task<Purchase?> FindRecentSameItemsAsync(IEnumerable<(int ProductId, decimal Quantity)> lines, DateTime now);
    /// <summary>
    /// Computes the plan without taking any concurrency values. payment and header are optional, so
    /// an edit may change only items and notes.
    /// </summary>
    Task<(bool ok, string error, PurchaseEditPlan? plan)> PreviewPurchaseEditAsync(
        int purchaseId,
        IEnumerable<PurchaseInvoiceItemViewModel> items,
        string? notes,
        PaymentChange? payment = null,
        PurchaseHeaderChange? header = null
    );
    /// <summary>
    /// Beyond the preview's inputs, the update takes expectedUpdatedAt and an optional
    /// expectedChangesSignature. These describe the state the caller saw, so the stored purchase
    /// can be compared with it, and a drawer choice for any money movement.
    /// </summary>
    Task<(bool success, string message, Purchase? purchase)> UpdatePurchaseAsync(
        int purchaseId,
        IEnumerable<PurchaseInvoiceItemViewModel> items,
        string? notes,
        DateTime expectedUpdatedAt,
        string? expectedChangesSignature = null,
        PaymentChange? payment = null,
        DrawerChoice? drawer = null,
        PurchaseHeaderChange? header = null
    );
    /// <summary>
    /// Returns version entries for one purchase. Edits through UpdatePurchaseAsync are what make
    /// more than one version exist.
    /// </summary>
    Task<List<PurchaseVersionInfo>> GetPurchaseVersionsAsync(int purchaseId);
    Task<List<Purchase>> GetPurchasesByDateRangeAsync(DateTime? fromDate, DateTime? toDate);
    /// <summary>
    /// Takes no filter and returns PurchaseListRow items, a lighter shape than the full Purchase
    /// entities the date and search reads return.
    /// </summary>
    Task<List<PurchaseListRow>> GetPurchaseListAsync();
    /// <summary>منتجات الفواتير بنسخة خفيفة — لإظهار ناشطي التغيير ضمن كل منتج دون تحميل البنود.</summary>
    Task<List<int>> GetProductIdsInPurchasesAsync(IReadOnlyCollection<int> purchaseIds);
    Task<List<Purchase>> SearchPurchasesAsync(string searchText);
    Task<Purchase?> GetPurchaseByIdAsync(int id);
    Task<List<Purchase>> GetPurchasesBySupplierAsync(int supplierId, string? paymentMethod = null);
    Task<List<InvoiceDisplayModel>> GetPurchasesDisplayModelsAsync(DateTime? fromDate, DateTime? toDate, int? userId = null);
    /// <summary>
    /// Chart data comes back as (period, value) pairs for the given window.
    /// </summary>
    Task<List<(DateTime Date, decimal Total)>> GetPurchasesChartDataAsync(DateTime? fromDate, DateTime? toDate);
    /// <summary>آخر مورّد اشترى منه المنتج من الفواتير المعتمدة (InvoiceStatus=approved):
    /// (الاسم، التاريخ، آخر سعر وحدة). الاسم فارغ عند عدم وجود شراء — منتصف إيصال الجرد.</summary>
    Task<(string SupplierName, DateTime? LastPurchaseDate, decimal? LastPurchasePrice)> GetLastPurchaseSupplierAsync(int productId);
}
