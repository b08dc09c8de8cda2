/*
 * Reads stocktake data without change tracking: an audit's counted lines for the requested
 * products, an active product's quantity, and a merge state built from per-product count stamps. A
 * failed merge-state read clears tracked entities and returns the empty state.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services;

public partial class InventoryAuditService : IInventoryAuditService
{
    public async Task<List<CountedLine>> GetCountedAsync(int auditId,
        IReadOnlyCollection<int> productIds)
    {
        // A hash set makes each membership check constant-time, and duplicate ids collapse.
        var wanted = productIds.ToHashSet();
        var counted = await _context.InventoryAuditItems.AsNoTracking()
            .Where(i => i.InventoryAuditId == auditId)
            .Select(i => new
            {
                i.ProductId, i.ProductName, i.ActualQuantity,
                i.CountedByName, i.CountedBySource, i.CountedById, i.CountedAt
            })
            .ToListAsync();
        // Filtering happens in memory after all of the audit's rows load, so an empty productIds
        // gives an empty list. Null product names become empty strings.
        return counted.Where(r => wanted.Contains(r.ProductId))
            .Select(r => new CountedLine(r.ProductId, r.ProductName ?? string.Empty,
                r.ActualQuantity, r.CountedByName,
                IsSameCounter(r.CountedBySource, r.CountedById, r.CountedByName),
                r.CountedAt))
            .ToList();
    }

    public async Task<double?> GetLiveStockAsync(int productId)
    {
        var p = await _context.Products.AsNoTracking()
            .Where(p => p.Id == productId && p.IsActive)
            .Select(p => new { p.Quantity })
            .FirstOrDefaultAsync();
        // Null means the product is missing or inactive, which differs from a stored zero.
        return p?.Quantity;
    }

    public async Task<StocktakeMergeState> GetMergeStateAsync(int auditId)
    {
        try
        {
            var counted = await _context.InventoryAuditItems.AsNoTracking()
                .Where(i => i.InventoryAuditId == auditId)
                .Select(i => new { i.ProductId, i.CountedAt, i.CreatedAt })
                .ToListAsync();
            // An item with no count time uses its creation time as its stamp.
            return await MergeStateCoreAsync(auditId,
                counted.Select(i => new CountedStamp(i.ProductId, i.CountedAt ?? i.CreatedAt)).ToList());
        }
        catch (Exception)
        {
            // The clear is guarded itself, so the empty state is still returned if it throws.
            try { _context.ChangeTracker.Clear(); } catch { }
            return StocktakeMergeState.Empty;
        }
    }
}
