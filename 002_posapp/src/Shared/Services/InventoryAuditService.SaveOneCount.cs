/*
 * Records one product's counted quantity in a stocktake session and adjusts stock inside a single
 * database transaction. Cheap checks run first: quantity range, resend detection by Uuid, and
 * session status. After that the transaction opens, the product is read, and the code either
 * inserts a new count row and applies a stock delta, or rewrites an existing count when the caller
 * allows replacement. Every exit returns a CountOutcome whose Kind tells the caller to stop,
 * confirm, retry or show the new balance. Once the commit succeeds, a later error still returns
 * the saved result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services
{
    public partial class InventoryAuditService : IInventoryAuditService
    {
        /// <summary>
        /// Exceptions raised in the body are not propagated; the outer catch turns them into Retry
        /// or Failed outcomes, unless the commit already happened.
        /// </summary>
        private async Task<CountOutcome> SaveOneCountCoreAsync(CountWrite write)
        {
            IDbContextTransaction? tx = null;
            bool committed = false;
            CountOutcome? result = null;
            try
            {
                // Negative or oversized quantities are rejected before any database access. The
                // message depends on which of the two checks failed.
                if (write.Quantity < 0d || StocktakeRules.CountTooLarge(write.Quantity))
                    return new CountOutcome
                    {
                        Kind = CountKind.Failed,
                        Message = write.Quantity < 0d
                            ? "الكمية غير صالحة (رقمٌ لا يكون سالباً)"
                            : StocktakeRules.CountTooLargeText(write.Quantity, null)
                    };

                // actual starts as the sent quantity, but in add mode it is later replaced by the
                // existing count plus this quantity.
                double actual = write.Quantity;

                // نفس العدّة وصلت مرّتين (إعادة إرسال): لا تُطبَّق ثانيةً
                if (!string.IsNullOrWhiteSpace(write.Uuid))
                {
                    // A resend counts as already saved only when both the Uuid and the resulting
                    // quantity match. A matching Uuid with a different quantity falls through to
                    // normal processing.
                    var prior = await _context.InventoryAuditItems.AsNoTracking()
                        .Where(i => i.InventoryAuditId == write.AuditId && i.Uuid == write.Uuid)
                        .Select(i => new { i.ActualQuantity })
                        .FirstOrDefaultAsync();
                    // In add mode the expected stored value is what the device saw plus the
                    // addition. For example, SeenQuantity 5 and Quantity 3 give a target of 8, and
                    // a prior row holding 8 returns AlreadySaved.
                    double target = write.AddToExisting && write.SeenQuantity.HasValue
                        ? write.SeenQuantity.Value + write.Quantity
                        : write.Quantity;
                    if (prior != null && Math.Abs(prior.ActualQuantity - target) < 0.0001)
                        return new CountOutcome
                        {
                            Kind = CountKind.AlreadySaved,
                            Stored = prior.ActualQuantity,
                            Message = "محفوظةٌ من قبل (المسجَّل " + StocktakeRules.Qty(prior.ActualQuantity) + ")"
                        };
                }

                // The session is read without tracking and outside the transaction, only to check
                // that it exists and to read its status.
                var session = await _context.InventoryAudits.AsNoTracking()
                    .Where(a => a.Id == write.AuditId)
                    .Select(a => new { a.Status })
                    .FirstOrDefaultAsync();
                if (session == null)
                    return new CountOutcome { Kind = CountKind.NotFound, Message = "جلسة الجرد غير موجودة" };
                // The open-status check applies only when the caller sets RequireOpenSession.
                if (write.RequireOpenSession && session.Status != "مفتوح")
                    return new CountOutcome { Kind = CountKind.SessionClosed, Message = "جلسة الجرد مغلقة — لا تقبل عدّاً جديداً" };

                tx = await _context.Database.BeginTransactionAsync();

                var product = await _context.Products.AsNoTracking()
                    .Where(p => p.Id == write.ProductId)
                    .Select(p => new { p.Barcode, p.Name, p.Quantity, p.PurchasePrice, p.SalePrice, p.IsActive })
                    .FirstOrDefaultAsync();
                // An inactive product is treated the same as a missing one, and the transaction is
                // rolled back before returning Gone.
                if (product == null || !product.IsActive)
                {
                    await tx.RollbackAsync();
                    return new CountOutcome { Kind = CountKind.Gone, Message = "الصنف لم يعد في المخزون (حُذف أو دُمج)" };
                }

                // One timestamp is shared by the item's CreatedAt and CountedAt, the stock
                // adjustment and the rewrite.
                DateTime now = DateTime.Now;
                double stock = product.Quantity;
                // The first delta is measured against live stock. The new-count branch recomputes
                // it against the baseline.
                double delta = StocktakeRules.InstantDelta(actual, stock);

                // Counts are looked up by session and product, so this branch decides whether the
                // product was already counted in this session.
                var existing = await _context.InventoryAuditItems.AsNoTracking()
                    .FirstOrDefaultAsync(i => i.InventoryAuditId == write.AuditId && i.ProductId == write.ProductId);
                StocktakeReplacedCount? replaced = null;

                // Adding to a count needs an existing row. If that row is gone, the caller must
                // send a full recount.
                if (existing == null && write.AddToExisting)
                {
                    await tx.RollbackAsync();
                    return new CountOutcome { Kind = CountKind.Failed, Message = "العدّة القديمة لم تعد موجودة (حُذفت) — أعد عدّ الصنف كاملاً" };
                }

                if (existing == null)
                {
                    // A baseline sent by the device takes priority over live stock. With
                    // BaselineStock null and stock 12, the baseline is 12.
                    double baseline = write.BaselineStock ?? stock;
                    delta = StocktakeRules.InstantDelta(actual, baseline);
                    double countTimeQuantity = StocktakeRules.CountTimeQuantity(baseline);
                    // The difference is the count-time quantity minus the counted quantity, and
                    // both price differences scale it by the product's current prices.
                    double difference = countTimeQuantity - actual;
                    _context.InventoryAuditItems.Add(new InventoryAuditItem
                    {
                        InventoryAuditId = write.AuditId,
                        ProductId = write.ProductId,
                        ProductBarcode = product.Barcode ?? string.Empty,
                        ProductName = product.Name ?? string.Empty,
                        CurrentQuantity = countTimeQuantity,
                        StockAtCount = baseline,
                        ActualQuantity = actual,
                        QuantityDifference = difference,
                        CurrentPurchasePrice = product.PurchasePrice,
                        CurrentSalePrice = product.SalePrice,
                        PurchasePriceDifference = (decimal)difference * product.PurchasePrice,
                        SalePriceDifference = (decimal)difference * product.SalePrice,
                        IsApplied = true,
                        CreatedAt = now,
                        CountedByName = write.CounterName,
                        CountedById = write.CounterId,
                        CountedBySource = write.CounterSource,
                        CountedAt = now,
                        Uuid = string.IsNullOrWhiteSpace(write.Uuid) ? null : write.Uuid
                    });

                    bool duplicate = false;
                    try
                    {
                        // Only unique-key violations are caught here, and they are read as a
                        // simultaneous count from another device. Any other save error goes to the
                        // outer catch.
                        await _context.SaveChangesAsync();
                    }
                    catch (Exception ex) when (DocumentNumberRule.IsUniqueViolation(DocumentNumberRule.ErrorText(ex)))
                    {
                        duplicate = true;
                    }

                    if (duplicate)
                    {
                        // جهازٌ آخر سجّل عدّة الصنف نفسه في اللحظة ذاتها
                        try
                        {
                            await tx.RollbackAsync();
                        }
                        catch
                        {
                        }
                        // Clearing the tracker drops the rejected insert, so the context does not
                        // try to submit it again.
                        _context.ChangeTracker.Clear();
                        var winner = await _context.InventoryAuditItems.AsNoTracking()
                            .FirstOrDefaultAsync(i => i.InventoryAuditId == write.AuditId && i.ProductId == write.ProductId);
                        // If the conflicting row cannot be read back after rollback, the caller is
                        // asked to retry instead of confirming.
                        if (winner == null)
                            return new CountOutcome { Kind = CountKind.Retry, Message = "عُدّ هذا الصنف للتوّ من جهازٍ آخر — أعد المحاولة" };
                        return new CountOutcome { Kind = CountKind.NeedsConfirm, Existing = winner, Message = DescribeCounter(winner) };
                    }

                    // The saved item is detached so that AddToStockAsync starts on an empty
                    // tracker.
                    _context.ChangeTracker.Clear();
                    // A delta within 1e-09 of zero skips the stock update. A failed update means
                    // the product vanished, so everything is rolled back.
                    if (Math.Abs(delta) > 1e-09 && !await AddToStockAsync(write.ProductId, delta, now))
                    {
                        await tx.RollbackAsync();
                        _context.ChangeTracker.Clear();
                        return new CountOutcome { Kind = CountKind.Gone, Message = "الصنف لم يعد في المخزون (حُذف أو دُمج)" };
                    }
                }
                else
                {
                    // Without Replace, an existing count is not overwritten. The caller gets the
                    // existing row so it can ask for confirmation and resend with Replace.
                    if (!write.Replace)
                    {
                        await tx.RollbackAsync();
                        return new CountOutcome { Kind = CountKind.NeedsConfirm, Existing = existing, Message = DescribeCounter(existing) };
                    }

                    // With CheckSeen, the replacement goes ahead only if the stored count still
                    // matches what the device saw. Otherwise Stale returns the current row.
                    if (write.CheckSeen && !SeenStillThere(existing, write.SeenQuantity, write.SeenName))
                    {
                        await tx.RollbackAsync();
                        return new CountOutcome
                        {
                            Kind = CountKind.Stale,
                            Existing = existing,
                            Message = "تغيّر عدّ هذا الصنف منذ رأيته: " + DescribeCounter(existing)
                        };
                    }

                    if (write.AddToExisting)
                    {
                        // The sum is checked for size again because two valid parts can exceed the
                        // limit together. For example, existing 10 plus 4 gives 14, and the delta
                        // is recomputed against live stock.
                        actual = existing.ActualQuantity + write.Quantity;
                        if (StocktakeRules.CountTooLarge(actual))
                        {
                            await tx.RollbackAsync();
                            return new CountOutcome { Kind = CountKind.Failed, Message = StocktakeRules.CountTooLargeText(actual, null) };
                        }
                        delta = StocktakeRules.InstantDelta(actual, stock);
                    }

                    // The returned record of the replaced count later selects the replacement
                    // message and is passed to AfterInstantApply.
                    replaced = await KeepReplacedCountAsync(existing, write.CounterName, now);
                    double baseline = StocktakeRules.ReplaceBaseline(stock, existing.IsApplied, existing.ActualQuantity,
                        existing.StockAtCount, existing.CurrentQuantity);
                    // Only a full replacement that carries a queued baseline swaps in that
                    // baseline and takes its delta from QueuedReplaceDelta.
                    if (!write.AddToExisting && write.BaselineStock.HasValue)
                    {
                        double queuedBaseline = write.BaselineStock.GetValueOrDefault();
                        delta = StocktakeRules.QueuedReplaceDelta(actual, queuedBaseline, baseline, stock);
                        baseline = queuedBaseline;
                    }

                    var rewrite = await RewriteAndApplyInTxAsync(existing, actual, baseline, delta,
                        write.CounterName, write.CounterId, write.CounterSource,
                        string.IsNullOrWhiteSpace(write.Uuid) ? null : write.Uuid, now);
                    // Any outcome other than Ok undoes the whole transaction. Gone is
                    // reported as such, and every other outcome becomes Retry.
                    if (rewrite != RewriteOutcome.Ok)
                    {
                        await tx.RollbackAsync();
                        _context.ChangeTracker.Clear();
                        if (rewrite == RewriteOutcome.Gone)
                            return new CountOutcome { Kind = CountKind.Gone, Message = "الصنف لم يعد في المخزون (حُذف أو دُمج)" };
                        return new CountOutcome { Kind = CountKind.Retry, Message = "تغيّر عدّ هذا الصنف للتوّ من جهازٍ آخر — أعد المحاولة" };
                    }
                }

                // The balance is read before commit, inside the same transaction that changed it.
                double newStock = await ReadStockAsync(write.ProductId);
                await tx.CommitAsync();
                // committed is set right after the commit, so the catch can recognise an error
                // that occurs after the data is saved.
                committed = true;

                // The result is built before AfterInstantApply runs, so if that call throws, the
                // catch can still return it.
                result = new CountOutcome { Kind = CountKind.Saved, Stored = actual, NewStock = newStock, Replaced = replaced };
                result.Message = replaced == null
                    ? "حُفظ وطُوبق — صار رصيد «" + product.Name + "» " + StocktakeRules.Qty(newStock)
                    : write.AddToExisting
                        ? StocktakeRules.AddedText(product.Name ?? string.Empty, replaced.ActualQuantity, write.Quantity, actual, newStock)
                        : StocktakeRules.ReappliedText(product.Name ?? string.Empty, replaced.ActualQuantity, newStock);
                // AfterInstantApply receives the stock read before the change together with the
                // delta and the new balance.
                AfterInstantApply(write, actual, product.Name, product.Barcode, stock, delta, newStock, replaced);
                return result;
            }
            catch (Exception ex)
            {
                // ما بعد الإقفال فشلٌ جانبيّ: العدّة محفوظةٌ فعلاً
                if (committed && result != null)
                {
                    LogApplyAfterCommit("عدّة الجرد", ex);
                    return result;
                }

                // A failing rollback is swallowed so that the outcome still reflects the original
                // exception.
                try
                {
                    if (tx != null)
                        await tx.RollbackAsync();
                }
                catch
                {
                }
                try
                {
                    // Clearing the tracker keeps any half-saved entities from leaking into later
                    // work on the shared context.
                    _context.ChangeTracker.Clear();
                }
                catch
                {
                }

                string errorText = DocumentNumberRule.ErrorText(ex);
                bool connectionLost = DocumentNumberRule.IsConnectionError(errorText);
                // A lost connection also counts as transient, so it yields Retry with
                // ConnectionLost set. Other transient errors yield plain Retry, and the rest yield
                // Failed.
                bool transient = connectionLost || IsTransientForRetry(errorText);
                return new CountOutcome
                {
                    Kind = transient ? CountKind.Retry : CountKind.Failed,
                    ConnectionLost = connectionLost,
                    Message = DescribeSaveFailure(ex, "العدّة")
                };
            }
            finally
            {
                try
                {
                    // Dispose runs on every exit path, and tx is null when the method returned
                    // before the transaction began.
                    tx?.Dispose();
                }
                catch
                {
                }
            }
        }
    }
}
