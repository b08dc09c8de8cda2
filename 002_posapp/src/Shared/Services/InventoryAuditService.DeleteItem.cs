/*
 * Deletes one counted line of a stock audit while holding the shared stocktake write gate, inside
 * a single database transaction. It first compares the caller's seen quantity and count time with
 * the stored row, and it refuses lines whose product has an absorb host. While the audit is open,
 * it reverses any stock change the count applied, then removes the line's replaced-count rows and
 * the line itself. Logging and events run only after commit, and their failures are swallowed, so
 * the caller always gets the committed result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using pos_app.Models;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services
{
    public partial class InventoryAuditService : IInventoryAuditService
    {
        /// <summary>
        /// حذف عدّة — مع عكس أي تعديل على المخزون نشأ منها أوّلاً
        /// </summary>
        public async Task<(bool Ok, string Message)> DeleteAuditItemAsync(int auditItemId, double? seenQuantity = null, DateTime? seenAt = null)
        {
            // The gate serializes stocktake writes and is released in the finally block, so every
            // exit after this point must stay inside the try.
            await StocktakeWriteGate.WaitAsync();
            IDbContextTransaction? tx = null;
            // These two flags let the catch block tell a failure after commit from one before it.
            bool applied = false;
            (bool Ok, string Message)? appliedResult = null;
            try
            {
                tx = await _context.Database.BeginTransactionAsync();

                var item = await _context.InventoryAuditItems
                    .AsNoTracking().FirstOrDefaultAsync(i => i.Id == auditItemId);
                if (item == null)
                {
                    await tx.RollbackAsync();
                    return (false, "المنتج غير موجود");
                }
                // قيدُ التزامنٍ: صفٌّ غيّرته عمليةٌ أخرى بين القراءة
                // وهذا الحذف يوقف الحذف ويُظهر ما تغيّر بدلاً من حذف قيدٍ أعيد تشغيله
                if (seenQuantity != null
                    && (Math.Abs(item.ActualQuantity - seenQuantity.Value) > 1e-9
                        || (seenAt != null && seenAt != item.CountedAt)))
                {
                    // The concurrency check runs only when seenQuantity is given, and seenAt is
                    // compared only when it is also given. For example, if the caller saw 5 and
                    // the row now holds 7, the transaction rolls back and the row shows what
                    // changed.
                    await tx.RollbackAsync();
                    return (false, $"تغيّرت عدّة «{item.ProductName}» للتوّ: "
                        + $"{DescribeCounter(item)} — لم يُحذف شيء؛ راجعها ثم أعد المحاولة");
                }
                // العكس على المخزون يجري فقط ما دامت العدّة مفتوحة
                bool auditOpen = await _context.InventoryAudits
                    .AsNoTracking()
                    .AnyAsync(a => a.Id == item.InventoryAuditId && a.Status == "مفتوح");
                // موادّ اُمتُصّت — حذفها والصفّ على حاله يكسر متتالية «أصل ← نسخ»
                var host = await FindAbsorbHostAsync(item.ProductId);
                // This check runs whether or not the audit is open, so absorbed lines are never
                // deleted here.
                if (host != null)
                {
                    await tx.RollbackAsync();
                    return (false, StocktakeProductLine.AbsorbedDeleteBlockedText(item.ProductName, host.Value.Item2));
                }
                // A line that was never applied has nothing to reverse, so the net is 0 and the
                // stock is left untouched.
                double reverseNet = item.IsApplied
                    ? StocktakeRules.ApplyDelta(item.ActualQuantity, item.StockAtCount, item.CurrentQuantity)
                    : 0;
                double? oldStock = null, newStock = null;
                string reverseBarcode = null;
                DateTime at = DateTime.Now;
                // In a closed audit the stock keeps the counted value and only the line is
                // removed. Nets within 1e-9 of zero count as no change.
                if (auditOpen && Math.Abs(reverseNet) > 1e-9)
                {
                    var liveRow = await _context.Products.AsNoTracking()
                        .Where(p => p.Id == item.ProductId && p.IsActive)
                        .Select(p => new { p.Quantity, p.Barcode })
                        .FirstOrDefaultAsync();
                    // If the product is missing or inactive, there is no reversal, newStock stays
                    // null, and the plain success message is used.
                    if (liveRow != null)
                    {
                        // The negated net undoes the change. If the write fails, the stock values
                        // stay null, as if nothing was reversed.
                        var pin = await AddToStockAsync(item.ProductId, -reverseNet, at);   // ثبّت ثمّ اعكس داخل الكتابة
                        if (pin)
                        {
                            oldStock = liveRow.Quantity;
                            reverseBarcode = liveRow.Barcode;
                            // The stock is read back after the write instead of being computed
                            // from liveRow.Quantity, so the message and events show the stored
                            // value.
                            newStock = await ReadStockAsync(item.ProductId);   // ما بعد العكس الفعلي
                        }
                    }
                }
                // Replaced-count rows that point at this line are deleted before the line itself,
                // in the same transaction.
                await _context.StocktakeReplacedCounts
                    .Where(r => r.InventoryAuditItemId == auditItemId)
                    .ExecuteDeleteAsync();
                int deleted = await _context.InventoryAuditItems
                    .Where(i => i.Id == auditItemId)
                    .ExecuteDeleteAsync();
                // A count other than 1 means the row went away after it was read, so the whole
                // transaction, including any reversal, is rolled back.
                if (deleted != 1)
                {
                    await tx.RollbackAsync();
                    return (false, "المنتج غير موجود");
                }
                await tx.CommitAsync();
                // This is set only after commit, so the catch block reports success for errors
                // raised from here on.
                applied = true;

                var result = (true, newStock != null
                    ? StocktakeRules.CountCancelledText(item.ProductName, oldStock.Value, newStock.Value)
                    : "تم حذف المنتج من الجرد بنجاح");
                appliedResult = result;
                try
                {
                    AuditService.Log("AuditItemDelete", "InventoryAuditItem", auditItemId,
                        item.ProductName,
                        new
                        {
                            AuditId = item.InventoryAuditId,
                            item.ProductId,
                            Counted = item.ActualQuantity,
                            By = item.CountedByName,
                            ReverseApplied = newStock != null,
                            ReverseDelta = reverseNet,
                            StockBefore = oldStock,
                            StockAfter = newStock,
                            AuditOpen = auditOpen
                        });
                }
                catch { }
                // Quantity events fire only when a reversal actually changed the stock.
                if (newStock != null)
                {
                    NotifyQuantityChange(item.ProductId, item.ProductName,
                        oldStock.Value, newStock.Value, CurrentCounterName());
                    try { InventoryEvents.RaiseProductQuantityChanged(item.ProductId); } catch { }
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(reverseBarcode))
                            InventoryEvents.RaiseStockQuantityChanged(reverseBarcode, newStock.Value);
                    }
                    catch { }
                }
                try { InventoryAuditEvents.RaiseItemsChanged(item.InventoryAuditId); } catch { }
                return appliedResult.Value;
            }
            catch (Exception ex)
            {
                // الحذف ثُبّت ثم فشل ما بعده: أعِد «تم»
                if (applied && appliedResult.HasValue)
                {
                    // The delete is already committed, so a rollback is not possible and the
                    // success result is returned.
                    LogApplyAfterCommit("حذف عدّة", ex);
                    return appliedResult.Value;
                }
                try
                {
                    if (tx != null) await tx.RollbackAsync();
                }
                catch { }
                // Clearing the tracker keeps the shared context free of entities left behind by
                // the failed attempt.
                try { _context.ChangeTracker.Clear(); } catch { }
                return (false, DescribeSaveFailure(ex, "حذف العدّة"));
            }
            finally
            {
                try { tx?.Dispose(); } catch { }
                StocktakeWriteGate.Release();
            }
        }
    }
}
