/*
 * Creates stock transfer documents and queries them. GenerateTransferNumberAsync builds a number
 * per direction and per month. CreateTransferAsync wraps the caller's items in a StockMovementPlan
 * whose callbacks supply that number, build the StockTransfer with its items and write the audit
 * entry, then hands the plan to StockMovementSaver. GetTransferDisplayModelsAsync and
 * GetTransfersTotalAsync apply the same type, date and user filters: one projects rows for
 * display, the other sums amounts. Every method shares the injected AppDbContext, and the reads
 * use AsNoTracking, so nothing they return is tracked for saving.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Screens.Invoices.Models;

namespace pos_app.Shared.Services;

public class StockTransferService : IStockTransferService
{
    private readonly AppDbContext _context;
    /// <summary>
    /// TypeOut and TypeIn are the only values treated specially: they choose the number prefix and
    /// the stock direction.
    /// </summary>
    public const string TypeOut = "خروج";
    public const string TypeIn = "دخول";

    public StockTransferService(AppDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Numbers have the form prefix-yyyyMM-NNNNN, with TI for TypeIn and TO for every other type,
    /// so the sequence restarts each month and runs separately per prefix. Example: if the last
    /// existing number ends in 00041, the next is 42; if the highest deleted sequence is 45, the
    /// result ends in 00046.
    /// </summary>
    public async Task<string> GenerateTransferNumberAsync(string transferType)
    {
        var now = DateTime.Now;
        string yearMonth = now.ToString("yyyyMM");
        string prefix = transferType == TypeIn ? "TI" : "TO";
        var prefixStr = $"{prefix}-{yearMonth}-";

        // Descending string order equals numeric order here because the sequence is zero-padded to
        // five digits.
        var last = await _context.StockTransfers
            .AsNoTracking()
            .Where(t => t.TransferNumber.StartsWith(prefixStr))
            .OrderByDescending(t => t.TransferNumber)
            .FirstOrDefaultAsync();

        int nextNumber = 1;
        // If the suffix does not parse as an integer, it is ignored and the sequence starts at 1
        // before deleted numbers are considered.
        if (last != null && int.TryParse(last.TransferNumber.Substring(prefixStr.Length), out int lastNum))
        {
            nextNumber = lastNum + 1;
        }

        // لا يُعاد استخدام رقم عملية حُذفت: نأخذ الأكبر بين «آخر رقم موجود» و«أعلى رقم تمّ حذفُه».
        var deleted = await DocumentDelete.DeletedDocumentNumbers.HighestSequenceAsync(_context, prefixStr);
        if (deleted >= nextNumber)
            nextNumber = deleted + 1;

        return $"{prefixStr}{nextNumber:D5}";
    }

    public Task<StockMovementResult<StockTransfer>> CreateTransferAsync(StockTransfer transfer, List<StockTransferItem> items)
    {
        // A null list becomes empty, and a null transfer gives an empty type and branch, so the
        // plan is still built instead of throwing here.
        items ??= new List<StockTransferItem>();
        string type = transfer?.TransferType ?? string.Empty;
        // TypeOut removes stock (-1), TypeIn adds it (+1), and any other type gives 0.
        int direction = type == TypeOut ? -1 : (type == TypeIn ? 1 : 0);
        string branch = transfer?.BranchName ?? string.Empty;
        // Blank notes are stored as null; other notes are trimmed.
        string? notes = string.IsNullOrWhiteSpace(transfer?.Notes) ? null : transfer.Notes!.Trim();

        var plan = new StockMovementPlan<StockTransfer>
        {
            DocumentName = "عملية النقل",
            NotWritten = "لا مخزون ولا سجلّ نقل",
            NumberColumn = nameof(StockTransfer.TransferNumber),
            Direction = direction,
            Lines = items.Select(i => new StockMovementLine(
                    i.ProductId, i.ProductBarcode ?? string.Empty, i.ProductName ?? string.Empty,
                    i.Quantity, i.PackagingUnits))
                .ToList(),
            NextNumber = () => GenerateTransferNumberAsync(type),
            BuildDocument = (number, userId, targets) =>
            {
                var now = DateTime.Now;
                // A single timestamp fills the document dates and every item's CreatedAt.
                // TotalAmount is Quantity times Price summed over the caller's items.
                var stockTransfer = new StockTransfer
                {
                    TransferNumber = number,
                    TransferType = type,
                    BranchName = branch,
                    TransferDate = now,
                    CreatedAt = now,
                    UpdatedAt = now,
                    Notes = notes,
                    UserId = userId,
                    TotalAmount = items.Sum(i => (decimal)i.Quantity * i.Price),
                };

                // Items and targets are paired by position, so targets needs one entry per item,
                // in the order of Lines. Id and barcode come from the target; the name falls back
                // to the caller's when the target has none.
                for (int i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    var target = targets[i];
                    stockTransfer.Items.Add(new StockTransferItem
                    {
                        ProductId = target.ProductId,
                        ProductBarcode = target.Barcode,
                        ProductName = string.IsNullOrWhiteSpace(target.Name) ? item.ProductName : target.Name,
                        Quantity = item.Quantity,
                        Price = item.Price,
                        SalePrice = item.SalePrice,
                        PackagingId = item.PackagingId,
                        PackagingName = item.PackagingName,
                        PackagingUnits = Math.Max(1, item.PackagingUnits),
                        CreatedAt = now,
                    });
                }

                return stockTransfer;
            },
            LogAfterCommit = saved =>
                AuditService.Log("StockTransfer", "StockTransfer", saved.Id, saved.TransferNumber,
                    new { saved.BranchName, saved.TransferType, Items = saved.Items.Count }),
        };
        // The result is exactly what StockMovementSaver.SaveAsync returns for this plan.
        return StockMovementSaver.SaveAsync(_context, plan);
    }

    public async Task<List<TransferDisplayModel>> GetTransferDisplayModelsAsync(
        int? userId,
        DateTime? fromDate,
        DateTime? toDate,
        string? transferType = null)
    {
        var query = _context.StockTransfers
            .AsNoTracking()
            .AsQueryable();

        // A null or empty transferType applies no type filter.
        if (!string.IsNullOrEmpty(transferType))
            query = query.Where(t => t.TransferType == transferType);

        if (fromDate.HasValue)
        {
            var from = fromDate.Value.Date;
            query = query.Where(t => t.TransferDate >= from);
        }
        if (toDate.HasValue)
        {
            // The end date becomes inclusive by keeping rows before the next midnight, so a toDate
            // at 15:30 keeps the whole of that day. The start date is likewise cut back to its
            // midnight.
            var to = toDate.Value.Date.AddDays(1);
            query = query.Where(t => t.TransferDate < to);
        }
        if (userId.HasValue)
        {
            // userId 0 selects transfers with no user, any other value matches that user, and null
            // applies no user filter.
            if (userId.Value == 0)
                query = query.Where(t => t.UserId == null);
            else
                query = query.Where(t => t.UserId == userId.Value);
        }

        // Rows come newest first. ProductCount counts item rows, not quantities.
        var list = await query
            .OrderByDescending(t => t.TransferDate)
            .Select(t => new TransferDisplayModel
            {
                Id = t.Id,
                TransferNumber = t.TransferNumber,
                TransferType = t.TransferType,
                BranchName = t.BranchName,
                ProductCount = t.Items.Count,
                TotalAmount = t.TotalAmount,
                DateTime = t.TransferDate,
                Notes = t.Notes ?? "",
                UserId = t.UserId
            })
            .ToListAsync();

        return list;
    }

    /// <summary>
    /// Returns null when no transfer has this id; otherwise the transfer comes with its items
    /// loaded.
    /// </summary>
    public async Task<StockTransfer?> GetByIdWithItemsAsync(int id)
    {
        return await _context.StockTransfers
            .AsNoTracking()
            .Include(t => t.Items)
            .FirstOrDefaultAsync(t => t.Id == id);
    }

    public async Task<decimal> GetTransfersTotalAsync(DateTime? fromDate, DateTime? toDate, int? userId, string? transferType = null)
    {
        var query = _context.StockTransfers
            .AsNoTracking()
            .AsQueryable();

        if (!string.IsNullOrEmpty(transferType))
            query = query.Where(t => t.TransferType == transferType);

        if (fromDate.HasValue)
        {
            var from = fromDate.Value.Date;
            query = query.Where(t => t.TransferDate >= from);
        }
        if (toDate.HasValue)
        {
            var to = toDate.Value.Date.AddDays(1);
            query = query.Where(t => t.TransferDate < to);
        }
        if (userId.HasValue)
        {
            if (userId.Value == 0)
                query = query.Where(t => t.UserId == null);
            else
                query = query.Where(t => t.UserId == userId.Value);
        }

        // Grouping every row under one key turns the sum into a single query, and with no matching
        // rows the result is 0. The sum is taken as double and then rounded to three decimals.
        var total = await query.Select(t => (double)t.TotalAmount).GroupBy(_ => 1).Select(g => g.Sum()).FirstOrDefaultAsync();
        return Math.Round((decimal)total, 3);
    }
}
