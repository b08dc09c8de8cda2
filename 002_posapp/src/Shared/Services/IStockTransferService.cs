/*
 * Declares the stock-transfer contract: numbering per transfer type, creating a transfer from a
 * header and its items, and reading display rows, a single transfer with items, and totals.
 */
using pos_app.Models;
using pos_app.Screens.Invoices.Models;

namespace pos_app.Shared.Services;

public interface IStockTransferService
{
    /// <summary>
    /// The number depends on transferType, and the same string filters display rows and totals
    /// further down.
    /// </summary>
    Task<string> GenerateTransferNumberAsync(string transferType);
    /// <summary>
    /// The header and its item list are passed separately. The outcome comes back as a
    /// StockMovementResult wrapping the created StockTransfer.
    /// </summary>
    Task<StockMovementResult<StockTransfer>> CreateTransferAsync(StockTransfer transfer, List<StockTransferItem> items);
    Task<List<TransferDisplayModel>> GetTransferDisplayModelsAsync(int? userId, DateTime? fromDate, DateTime? toDate, string? transferType = null);
    Task<StockTransfer?> GetByIdWithItemsAsync(int id);
    Task<decimal> GetTransfersTotalAsync(DateTime? fromDate, DateTime? toDate, int? userId, string? transferType = null);
}
