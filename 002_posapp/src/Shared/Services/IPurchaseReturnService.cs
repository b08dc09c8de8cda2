/*
 * Declares the contract for returning purchased goods to a supplier. It numbers a return, creates
 * it from screen line items with a payment split, checks for a recent duplicate, and reads returns
 * back by date, text, id or supplier, including as invoice display rows.
 */
using pos_app.Models;
using pos_app.Screens.Invoices.Models;
using pos_app.Screens.PurchaseReturns.ViewModels;
using pos_app.Shared.Services.Drawer;

namespace pos_app.Shared.Services;

public interface IPurchaseReturnService
{
    /// <summary>
    /// The number is produced by the service and then passed back into CreatePurchaseReturnAsync as
    /// returnNumber. The two calls are made in that order.
    /// </summary>
    Task<string> GenerateReturnNumberAsync();
    /// <summary>
    /// totalAmount is given alongside its split into cash, credit and service amounts. serviceId
    /// names the service used when part of the amount goes through a payment channel. Every
    /// optional argument defaults to null or zero.
    /// </summary>
    Task<(bool Success, string Message, PurchaseReturn? PurchaseReturn)> CreatePurchaseReturnAsync(
        IEnumerable<PurchaseReturnInvoiceItemViewModel> items,
        string returnNumber,
        int supplierId,
        decimal totalAmount,
        string paymentMethod,
        int? serviceId = null,
        string? notes = null,
        decimal cashAmount = 0,
        decimal creditAmount = 0,
        decimal serviceAmount = 0,
        DateTime? returnDate = null,
        DrawerChoice? drawer = null
    ); // خاصية الأدراج؛ null بقيت لهذه الحصة
    /// <summary>
    /// Lines are reduced to (productId, quantity) pairs. now is passed in, so "recent" is measured
    /// from the caller's timestamp rather than read inside the service. Returns null when there is
    /// no match.
    /// </summary>
    Task<PurchaseReturn?> FindRecentSameItemsAsync(IEnumerable<(int ProductId, decimal QtyUnits)> lines, DateTime now);
    Task<List<PurchaseReturn>> GetPurchaseReturnsByDateRangeAsync(DateTime? fromDate, DateTime? toDate);
    Task<List<PurchaseReturn>> SearchPurchaseReturnsAsync(string searchText);
    Task<PurchaseReturn?> GetPurchaseReturnByIdAsync(int id);
    /// <summary>
    /// paymentMethod is an optional filter; passing null leaves the method unrestricted by this
    /// argument.
    /// </summary>
    Task<List<PurchaseReturn>> GetPurchaseReturnsBySupplierAsync(int supplierId, string? paymentMethod = null);
    Task<List<InvoiceDisplayModel>> GetPurchaseReturnsDisplayModelsAsync(DateTime? fromDate, DateTime? toDate, int? userId = null);
}
