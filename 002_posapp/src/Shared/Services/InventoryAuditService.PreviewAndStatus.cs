/*
 * Builds read-only views of stocktake data for the point-of-sale screens, using queries that turn
 * off change tracking. The preview joins one counted audit item with its product's live quantity
 * and returns either a preview or an error text. The status and device queries report on open
 * audits, where an audit counts as open when its Status equals one fixed string.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services
{
    public partial class InventoryAuditService : IInventoryAuditService
    {
        #region Preview & Confirmation
        
        /// <summary>
        /// Makes no changes. It returns a preview with an empty error, or a null preview with a
        /// message when the item or its product cannot be found or a query throws.
        /// </summary>
        public async Task<(StocktakeApplyPreview preview, string error)> GetApplyPreviewAsync(int auditItemId)
        {
            try
            {
                var item = await _context.InventoryAuditItems
                    .AsNoTracking()
                    .Where(x => x.Id == auditItemId)
                    .Select(x => new
                    {
                        x.Id,
                        x.ProductId,
                        x.ProductName,
                        x.ActualQuantity,
                        x.StockAtCount,
                        x.CurrentQuantity,
                        x.IsApplied
                    })
                    .FirstOrDefaultAsync();

                if (item == null)
                    return (null, "بند الجرد غير موجود — أعد فتح الجرد");

                // Casting to double? makes a missing or inactive product come back as null, not 0,
                // so it is told apart from a product whose stock is zero.
                var currentStock = await _context.Products
                    .AsNoTracking()
                    .Where(p => p.Id == item.ProductId && p.IsActive)
                    .Select(p => (double?)p.Quantity)
                    .FirstOrDefaultAsync();

                if (currentStock == null)
                    return (null, StocktakeRules.GoneFromInventoryText(item.ProductName));

                return (new StocktakeApplyPreview(
                    item.Id, 
                    item.ProductId, 
                    item.ProductName ?? string.Empty, 
                    item.ActualQuantity, 
                    item.StockAtCount,
                    item.CurrentQuantity, 
                    currentStock.Value, 
                    item.IsApplied), string.Empty);
            }
            catch (Exception ex)
            {
                // Clears the shared context so no tracked state carries into later calls. It sits
                // in its own try so a failure here cannot replace the message built from the
                // original exception.
                try { _context.ChangeTracker.Clear(); } catch { }
                return (null, DescribeApplyFailure(ex, "المطابقة"));
            }
        }

        public async Task<(string Name, bool Open)?> GetAuditHeaderAsync(int auditId)
        {
            var row = await _context.InventoryAudits
                .AsNoTracking()
                .Where(x => x.Id == auditId)
                .Select(x => new { x.AuditName, x.Status })
                .FirstOrDefaultAsync();

            // Returns null only when no audit has this id.
            return row == null ? null : (row.AuditName, row.Status == "مفتوح");
        }

        public async Task<List<int>> GetAuditIdsWithActivePhonesAsync()
        {
            try
            {
                // Uses devices that are not revoked and belong to an open audit. Distinct lists an
                // audit with several such devices only once.
                return await _context.StocktakeDevices
                    .AsNoTracking()
                    .Where(d => !d.IsRevoked && _context.InventoryAudits.Any(a => a.Id == d.InventoryAuditId && a.Status == "مفتوح"))
                    .Select(d => d.InventoryAuditId)
                    .Distinct()
                    .ToListAsync();
            }
            catch
            {
                // Any query failure gives an empty list, which looks the same as having no active
                // devices.
                return new List<int>();
            }
        }

        #endregion

    }
}
