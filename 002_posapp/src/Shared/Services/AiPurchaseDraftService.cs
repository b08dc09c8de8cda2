/*
 * Reads and writes supplier purchase drafts, their lines, supplier item code mappings and scan
 * capture batches through one shared AppDbContext. Read methods use no-tracking queries and return
 * an empty result or null when the query throws. Status changes go straight to the database with
 * ExecuteUpdateAsync and ignore errors. The autosave path keeps one marker-tagged pending draft
 * per supplier: SaveAutoDraftAsync removes any existing one through DeleteAutoDraftInternalAsync,
 * then writes the new draft and its lines inside one transaction. SaveScanBatchAsync,
 * SaveDraftLineAsync and DeleteDraftLineAsync let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Services
{
    /// <summary>تنفيذ IAiPurchaseDraftService فوق AppDbContext.</summary>
    public class AiPurchaseDraftService : IAiPurchaseDraftService
    {
        /// <summary>
        /// Every method shares this context, so entities tracked by one call stay tracked for later
        /// calls on the same instance.
        /// </summary>
        private readonly AppDbContext _context;
        public AiPurchaseDraftService(AppDbContext context) { _context = context; }

        /// <summary>
        /// Returns the supplier's drafts with status 0, newest invoice date first, and the higher
        /// Id first within one date. A failing query yields an empty list, so callers cannot tell
        /// an error from having no drafts.
        /// </summary>
        public async Task<List<AiPurchaseDraft>> GetPendingDraftsAsync(int supplierId)
        {
            try
            {
                return await _context.AiPurchaseDrafts.AsNoTracking()
                    .Where(d => d.SupplierId == supplierId && d.Status == 0)
                    .OrderByDescending(d => d.InvoiceDate).ThenByDescending(d => d.Id)
                    .ToListAsync();
            }
            catch (Exception) { return new List<AiPurchaseDraft>(); }
        }

        /// <summary>
        /// Lines come back in LineIndex order, which SaveAutoDraftAsync numbers from 1. An error
        /// yields an empty list.
        /// </summary>
        public async Task<List<AiPurchaseDraftLine>> GetDraftLinesAsync(int draftId)
        {
            try
            {
                return await _context.AiPurchaseDraftLines.AsNoTracking()
                    .Where(l => l.DraftId == draftId)
                    .OrderBy(l => l.LineIndex)
                    .ToListAsync();
            }
            catch (Exception) { return new List<AiPurchaseDraftLine>(); }
        }

        /// <summary>
        /// Builds an in-memory lookup from trimmed supplier code to its active mapping row, for one
        /// supplier.
        /// </summary>
        public async Task<Dictionary<string, SupplierProductCode>> GetSupplierCodeMapAsync(int supplierId)
        {
            try
            {
                var rows = await _context.SupplierProductCodes.AsNoTracking()
                    .Where(c => c.SupplierId == supplierId && c.IsActive)
                    .ToListAsync();
                // Keys are trimmed and compared without case, so "ab1 " and "AB1" share one key.
                // The row read later wins, and the query sets no order.
                var map = new Dictionary<string, SupplierProductCode>(StringComparer.OrdinalIgnoreCase);
                // Rows whose code is null or whitespace are skipped.
                foreach (var c in rows)
                    if (!string.IsNullOrWhiteSpace(c.SupplierCode))
                        map[c.SupplierCode.Trim()] = c;
                return map;
            }
            catch (Exception) { return new Dictionary<string, SupplierProductCode>(StringComparer.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Records that a supplier code maps to a product. It creates the row the first time and
        /// otherwise updates it and counts confirmations.
        /// </summary>
        public async Task UpsertSupplierCodeAsync(int supplierId, string supplierCode, int productId,
                                                  string supplierItemName, int packagingUnits, decimal packPrice)
        {
            // Returns without writing anything for non-positive ids or a blank code.
            if (supplierId <= 0 || productId <= 0 || string.IsNullOrWhiteSpace(supplierCode)) return;
            var code = supplierCode.Trim();
            try
            {
                // This match follows the database collation, unlike the case-insensitive map that
                // GetSupplierCodeMapAsync builds in memory.
                var existing = await _context.SupplierProductCodes
                    .FirstOrDefaultAsync(c => c.SupplierId == supplierId && c.SupplierCode == code);
                if (existing == null)
                {
                    // A new row starts with one confirmation and at least one packaging unit.
                    _context.SupplierProductCodes.Add(new SupplierProductCode
                    {
                        SupplierId = supplierId, SupplierCode = code, ProductId = productId,
                        SupplierItemName = supplierItemName, PackagingUnits = packagingUnits > 0 ? packagingUnits : 1,
                        LastPackPrice = packPrice, TimesConfirmed = 1, IsActive = true,
                        CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now
                    });
                }
                else
                {
                    // Mapping to a different product resets the count to 1. Confirming the same
                    // product again increments it, so 3 becomes 4.
                    if (existing.ProductId != productId) { existing.ProductId = productId; existing.TimesConfirmed = 1; }
                    else existing.TimesConfirmed += 1;
                    // A null name, and non-positive packaging units or price, keep the stored
                    // values, so partial input never blanks earlier data.
                    existing.SupplierItemName = supplierItemName ?? existing.SupplierItemName;
                    if (packagingUnits > 0) existing.PackagingUnits = packagingUnits;
                    if (packPrice > 0) existing.LastPackPrice = packPrice;
                    // Reactivates a mapping that had been switched off, so GetSupplierCodeMapAsync
                    // returns it again.
                    existing.IsActive = true;
                    existing.UpdatedAt = DateTime.Now;
                }
                await _context.SaveChangesAsync();
            }
            catch (Exception)
            {
                // On failure every tracked SupplierProductCode is detached, so a later
                // SaveChangesAsync on the shared context does not retry the failed change. Errors
                // while detaching are ignored too.
                try { foreach (var e in _context.ChangeTracker.Entries<SupplierProductCode>().ToList()) e.State = EntityState.Detached; } catch { }
            }
        }

        /// <summary>
        /// Sets StatusUsed, links the purchase and stamps the time in one UPDATE without loading
        /// the draft. An unknown id changes nothing, and errors are swallowed.
        /// </summary>
        public async Task MarkDraftUsedAsync(int draftId, int purchaseId)
        {
            try
            {
                await _context.AiPurchaseDrafts
                    .Where(d => d.Id == draftId)
                    .ExecuteUpdateAsync(s => s
                        .SetProperty(d => d.Status, AiPurchaseDraft.StatusUsed)
                        .SetProperty(d => d.PurchaseId, purchaseId)
                        .SetProperty(d => d.UpdatedAt, DateTime.Now));
            }
            catch (Exception) { }
        }

        // ===== ماسح المسودة (AiScanCaptures) =====

        public async Task<int> SaveScanBatchAsync(int supplierId, List<AiScanCapture> scans)
        {
            // A null or empty list returns 0 without touching the database.
            if (scans == null || scans.Count == 0) return 0;
            // Batch numbers count separately per supplier. The next one is the highest existing
            // BatchNo plus one, or 1 when none exist, so after batches 1 to 4 it is 5.
            var lastBatch = await _context.AiScanCaptures.Where(s => s.SupplierId == supplierId)
                .MaxAsync(s => (int?)s.BatchNo) ?? 0;
            var batchNo = lastBatch + 1;
            var now = DateTime.Now;
            // All captures in the batch get the same supplier, batch number and timestamp and are
            // reset to unprocessed. The caller's objects themselves are changed.
            foreach (var s in scans)
            {
                s.SupplierId = supplierId;
                s.BatchNo = batchNo;
                s.IsProcessed = false;
                s.CreatedAt = now;
                s.Id = 0; // يضمن إدراج سطر جديد في كل حالات الإدخال
            }
            await _context.AiScanCaptures.AddRangeAsync(scans);
            await _context.SaveChangesAsync();
            return batchNo;
        }

        /// <summary>
        /// Overwrites the confirmed product, quantity, price, packaging units and confirmation
        /// flag. Barcode, verdict and reason stay as they are when passed null. A missing line
        /// returns quietly, and save errors propagate.
        /// </summary>
        public async Task SaveDraftLineAsync(int lineId, int? productId, string? barcode, decimal quantity,
            decimal packPrice, int packagingUnits, bool isConfirmed, string? verdict, string? reason)
        {
            var line = await _context.AiPurchaseDraftLines.FirstOrDefaultAsync(l => l.Id == lineId);
            if (line == null) return;
            line.ConfirmedProductId = productId;
            line.SuggestedBarcode = barcode ?? line.SuggestedBarcode;
            line.Quantity = quantity;
            line.PackPrice = packPrice;
            // Packaging units never drop below 1.
            line.PackagingUnits = packagingUnits > 0 ? packagingUnits : 1;
            line.IsConfirmed = isConfirmed;
            if (verdict != null) line.MatchVerdict = verdict;
            if (reason != null) line.MatchReason = reason;
            // The total is quantity times pack price, so 3 packs at 12.50 give 37.50.
            line.LineTotal = quantity * packPrice;
            line.UpdatedAt = DateTime.Now;
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Removing a line leaves the draft's LinesCount and PaperTotal unchanged.
        /// </summary>
        public async Task DeleteDraftLineAsync(int lineId)
        {
            var line = await _context.AiPurchaseDraftLines.FirstOrDefaultAsync(l => l.Id == lineId);
            if (line == null) return;
            _context.AiPurchaseDraftLines.Remove(line);
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Replaces the supplier's autosave draft with the given lines. It returns the new draft
        /// id, or 0 when no draft was kept or the save failed.
        /// </summary>
        public async Task<int> SaveAutoDraftAsync(int supplierId, string? notes, List<AutoDraftLine> lines)
        {
            if (supplierId <= 0) return 0;
            var l = lines ?? new List<AutoDraftLine>();
            // AutoDraftRule decides which lines are worth saving and whether their count justifies
            // a draft. When it does not, the existing autosave is removed and 0 is returned.
            var valid = l.Where(x => pos_app.Screens.Purchases.ViewModels.AutoDraftRule.ShouldSaveLine(x.ProductId, x.ProductName)).ToList();
            if (!pos_app.Screens.Purchases.ViewModels.AutoDraftRule.ShouldKeepDraft(valid.Count))
            {
                await DeleteAutoDraftAsync(supplierId);
                return 0;
            }
            // Removing the old autosave and inserting the draft and its lines share one
            // transaction, so a failure rolls back and leaves the previous autosave in place.
            var tx = await _context.Database.BeginTransactionAsync();
            try
            {
                await DeleteAutoDraftInternalAsync(supplierId);
                // Totals come only from the kept lines, so lines of 2 × 10 and 1 × 5 give
                // PaperTotal 25 and LinesCount 2. The Notes prefix is the marker that
                // GetAutoDraftAsync and DeleteAutoDraftInternalAsync search for.
                var draft = new AiPurchaseDraft
                {
                    SupplierId = supplierId,
                    SupplierInvoiceNumber = null,
                    InvoiceDate = DateTime.Today,
                    PaperTotal = valid.Sum(l => l.Quantity * l.PackPrice),
                    PaperUnits = valid.Count,
                    LinesCount = valid.Count,
                    Status = 0,
                    Notes = "__AUTOSAVE__" + (notes ?? string.Empty),
                    CreatedAt = DateTime.Now,
                    UpdatedAt = DateTime.Now
                };
                _context.AiPurchaseDrafts.Add(draft);
                // This first save assigns draft.Id, which each line needs as its DraftId before
                // the second save.
                await _context.SaveChangesAsync();

                var idx = 0;
                foreach (var c in valid)
                {
                    idx++;
                    // Lines that AutoDraftRule keeps linked are stored as confirmed to their
                    // product with score 1. Other lines keep the product only as a suggestion,
                    // unconfirmed, with score 0.
                    var keepLink = pos_app.Screens.Purchases.ViewModels.AutoDraftRule.RestoresLinked(c.ProductId);
                    _context.AiPurchaseDraftLines.Add(new AiPurchaseDraftLine
                    {
                        DraftId = draft.Id,
                        LineIndex = idx,
                        SupplierCode = null,
                        SupplierItemName = null,
                        PackagingUnits = c.PackagingUnits > 0 ? c.PackagingUnits : 1,
                        PiecePrice = c.PieceSalePrice,
                        Quantity = c.Quantity,
                        PackPrice = c.PackPrice,
                        LineTotal = c.Quantity * c.PackPrice,
                        SuggestedProductId = c.ProductId,
                        SuggestedBarcode = c.Barcode,
                        MatchScore = keepLink ? 1m : 0m,
                        MatchVerdict = keepLink ? "ممسوح" : "غير مؤكّد",
                        MatchReason = keepLink ? "سطرٌ أدخله الموظف يدوياً" : "سطرٌ بلا ربط",
                        IsConfirmed = keepLink,
                        ConfirmedProductId = keepLink ? c.ProductId : null,
                        CreatedAt = DateTime.Now,
                        UpdatedAt = DateTime.Now
                    });
                }
                await _context.SaveChangesAsync();
                await tx.CommitAsync();
                return draft.Id;
            }
            catch (Exception ex)
            {
                _ = ex;
                // Rollback errors are ignored, so the method still returns 0 instead of throwing.
                try { await tx.RollbackAsync(); } catch { }
                return 0;
            }
            finally { tx.Dispose(); }
        }

        /// <summary>
        /// Returns the newest pending autosave draft by Id. It returns null for a non-positive
        /// supplier or on error.
        /// </summary>
        public async Task<AiPurchaseDraft?> GetAutoDraftAsync(int supplierId)
        {
            if (supplierId <= 0) return null;
            try
            {
                return await _context.AiPurchaseDrafts.AsNoTracking()
                    .Where(d => d.SupplierId == supplierId && d.Status == 0
                                && d.Notes != null && d.Notes.StartsWith("__AUTOSAVE__"))
                    .OrderByDescending(d => d.Id)
                    .FirstOrDefaultAsync();
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// This wrapper swallows errors. SaveAutoDraftAsync calls the internal version instead, so
        /// failures reach its rollback.
        /// </summary>
        public async Task DeleteAutoDraftAsync(int supplierId)
        {
            try { await DeleteAutoDraftInternalAsync(supplierId); } catch (Exception) { }
        }

        private async Task DeleteAutoDraftInternalAsync(int supplierId)
        {
            // Collects the ids first, then deletes the lines before the drafts with set-based
            // DELETEs that bypass the change tracker, so no line is left pointing at a removed
            // draft.
            var ids = await _context.AiPurchaseDrafts
                .Where(d => d.SupplierId == supplierId
                            && d.Status == 0
                            && d.Notes != null && d.Notes.StartsWith("__AUTOSAVE__"))
                .Select(d => d.Id)
                .ToListAsync();
            if (ids.Count == 0) return;

            await _context.AiPurchaseDraftLines
                .Where(l => ids.Contains(l.DraftId))
                .ExecuteDeleteAsync();

            await _context.AiPurchaseDrafts
                .Where(d => ids.Contains(d.Id))
                .ExecuteDeleteAsync();
        }

        /// <summary>
        /// Only refreshes UpdatedAt, and errors are ignored.
        /// </summary>
        public async Task TouchDraftAsync(int draftId)
        {
            try
            {
                await _context.AiPurchaseDrafts.Where(d => d.Id == draftId)
                    .ExecuteUpdateAsync(s => s.SetProperty(d => d.UpdatedAt, DateTime.Now));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Cancels only drafts that are still pending and not linked to a purchase, so a draft
        /// already used for a purchase stays as it is. Any other id updates no rows.
        /// </summary>
        public async Task DiscardDraftAsync(int draftId)
        {
            try
            {
                await _context.AiPurchaseDrafts
                    .Where(d => d.Id == draftId
                                && d.Status == AiPurchaseDraft.StatusPending
                                && (d.PurchaseId == null || d.PurchaseId == 0))
                    .ExecuteUpdateAsync(s => s
                        .SetProperty(d => d.Status, AiPurchaseDraft.StatusDiscarded)
                        .SetProperty(d => d.UpdatedAt, DateTime.Now));
            }
            catch (Exception) { }
        }
    }
}
