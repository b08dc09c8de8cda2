/*
 * One attempt at saving a purchase return, inside one transaction: the return and its lines are
 * written, each line's pieces (Quantity × PackagingUnits) leave stock, and the supplier ledger gets
 * one row per part ("مرتجع آجل" under the return number, "مرتجع نقدي" under number-نقدي, "مرتجع
 * خدمات" under number-خدمات) while the credit part lowers the supplier's balance. Cash coming back
 * on a date in a closed shift writes the drawer row the caller chose. A number clash asks the
 * caller to retry; a retry of a system "PR" number takes the next free one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using pos_app.Models;
using pos_app.Screens.PurchaseReturns.ViewModels;
using pos_app.Shared.Services.Drawer;

namespace pos_app.Shared.Services
{
    public partial class PurchaseReturnService
    {
        /// <summary>
        /// Makes a single save attempt. The caller reads the tuple's retry flag, which is true only
        /// after a number clash, and calls again with a higher attempt. The returned PurchaseReturn
        /// is null whenever success is false.
        /// </summary>
        private async Task<(bool success, string message, PurchaseReturn purchaseReturn, bool retry)> CreatePurchaseReturnOnceAsync(
            List<PurchaseReturnInvoiceItemViewModel> itemsList, string returnNumber, int supplierId, decimal totalAmount,
            string paymentMethod, int? serviceId, string notes, decimal cashAmount, decimal creditAmount,
            decimal serviceAmount, int attempt, DateTime documentDate, bool dateChosen, DrawerChoice drawer)
        {
            // Input checks run before the transaction starts, so a rejected list writes nothing
            // and never asks for a retry.
            if (itemsList.Count == 0) return (false, "لا توجد أصناف في المرتجع", null, false);
            // `is not > 0` catches a null ProductId as well as zero or negative ids.
            var missing = itemsList.FirstOrDefault(i => i.ProductId is not > 0);
            if (missing != null) return (false, $"الصنف «{ReturnListLine(missing)}» غير موجود في المخزن", null, false);

            // On the first attempt, and for any number that is not a system "PR" number, the given
            // number is only trimmed. From the second attempt on, a system number is replaced by
            // the next free one.
            var number = attempt > 1 && DocumentNumberRule.IsSystemNumber(returnNumber, "PR")
                ? await GenerateReturnNumberAsync()
                : returnNumber.Trim();
            // One timestamp is shared by the return, its lines, the product and supplier updates,
            // the ledger rows and the drawer entry.
            var now = DateTime.Now;
            // With no signed-in user, every row gets user id 0.
            var userId = App.CurrentUser?.Id ?? 0;

            // Returning from inside the try without committing leaves the transaction uncommitted,
            // and EF Core rolls it back when `await using` disposes it.
            await using var tx = await _context.Database.BeginTransactionAsync();
            try
            {
                var supplier = await _context.Suppliers.FirstOrDefaultAsync(s => s.Id == supplierId);
                if (supplier == null) return (false, "المورد غير موجود", null, false);

                var ret = new PurchaseReturn
                {
                    ReturnNumber = number,
                    SupplierId = supplierId,
                    TotalAmount = totalAmount,
                    PaymentMethod = paymentMethod,
                    CashAmount = cashAmount,
                    CreditAmount = creditAmount,
                    ServiceAmount = serviceAmount,
                    ServiceId = serviceId,
                    Notes = notes,
                    ReturnDate = documentDate,
                    CreatedAt = now,
                    UpdatedAt = now,
                    UserId = userId,
                };
                foreach (var item in itemsList)
                {
                    // A packaging unit count of zero or less counts as one piece, so the stock
                    // change is never zero or reversed for a line with a quantity.
                    var units = item.PackagingUnits > 0 ? item.PackagingUnits : 1;
                    // The product is loaded tracked, so the stock decrement below is written by
                    // the following SaveChangesAsync.
                    var product = await _context.Products.FirstOrDefaultAsync(p => p.Id == item.ProductId!.Value);
                    if (product == null)
                    {
                        await tx.RollbackAsync();
                        return (false, $"الصنف «{ReturnListLine(item)}» غير موجود في المخزن", null, false);
                    }
                    // An empty barcode on the line falls back to the product card's barcode. An
                    // empty packaging name is stored as the single-piece name.
                    ret.Items.Add(new PurchaseReturnItem
                    {
                        ProductId = product.Id,
                        ProductBarcode = string.IsNullOrWhiteSpace(item.Barcode) ? product.Barcode : item.Barcode,
                        ProductName = ReturnListLine(item),
                        Quantity = (double)item.Quantity,
                        ReturnPrice = item.UnitPrice,
                        PackagingId = item.PackagingId,
                        PackagingName = string.IsNullOrWhiteSpace(item.PackagingName) ? "قطعة" : item.PackagingName,
                        PackagingUnits = units,
                        CreatedAt = now,
                    });
                    // The goods go back to the supplier: 2 boxes of 12 take 24 pieces out.
                    product.Quantity -= (double)(item.Quantity * units);
                    product.UpdatedAt = now;
                }
                _context.PurchaseReturns.Add(ret);
                // This first save assigns ret.Id, which the ledger rows (PurchaseReturnId) and the
                // drawer document need.
                await _context.SaveChangesAsync();

                // Each ledger row shares the return's supplier, payment method, notes, date, user
                // and link. Only its number, type and amount differ.
                SupplierTransaction Row(string no, string type, decimal amount) => new()
                {
                    TransactionNumber = no,
                    SupplierId = supplierId,
                    TransactionType = type,
                    Amount = amount,
                    PaymentMethod = paymentMethod,
                    Notes = notes,
                    TransactionDate = documentDate,
                    CreatedAt = now,
                    PurchaseReturnId = ret.Id,
                    UserId = userId,
                };
                // Each part gets a row only when it is above zero. For example, with cash 60,
                // credit 40 and service 0 under number R5, the rows are R5 "مرتجع آجل" 40 and
                // R5-نقدي "مرتجع نقدي" 60, with no service row.
                if (creditAmount > 0) _context.SupplierTransactions.Add(Row(number, "مرتجع آجل", creditAmount));
                if (cashAmount > 0)
                {
                    var cash = Row(number + "-نقدي", "مرتجع نقدي", cashAmount);
                    cash.CashAmount = cashAmount;
                    _context.SupplierTransactions.Add(cash);
                }
                if (serviceAmount > 0)
                {
                    var svc = Row(number + "-خدمات", "مرتجع خدمات", serviceAmount);
                    svc.ServiceAmount = serviceAmount;
                    svc.ServiceId = serviceId;
                    _context.SupplierTransactions.Add(svc);
                }
                // A credit return lowers what the shop owes the supplier.
                supplier.Balance -= creditAmount;
                supplier.UpdatedAt = now;

                // النقد العائد من المورد يدخل الدرج: تاريخ في وردية مغلقة يحتاج قيد الدرج.
                var impact = await DrawerLedger.ImpactAsync(_context, cashAmount, userId, documentDate);
                // A drawer row is added only when DrawerLedger reports that the cash and date need
                // a choice. Otherwise this method writes no drawer row.
                if (impact.NeedsChoice)
                    DrawerLedger.Add(_context, impact, drawer, "LateAdd",
                        new DrawerDocument("PurchaseReturn", ret.Id, ret.ReturnNumber, supplier.Name),
                        $"مرتجع مشتريات {ret.ReturnNumber}", now);
                // The second save writes the ledger rows, the balance change and any drawer row.
                // The commit follows, so all of it lands together with the return.
                await _context.SaveChangesAsync();
                await tx.CommitAsync();

                // The supplier is attached after the commit so the caller can show the supplier on
                // the returned object without another query.
                ret.Supplier = supplier;
                // RenumberNote adds to the success message when the saved number differs from the
                // one entered.
                return (true, "تم حفظ المرتجع بنجاح" + DocumentNumberRule.RenumberNote(returnNumber, number), ret, false);
            }
            catch (Exception ex)
            {
                // A failing rollback is swallowed so that the error text is still classified and
                // returned.
                try { await tx.RollbackAsync(); } catch { }
                var text = DocumentNumberRule.ErrorText(ex);
                // A number conflict is the only failure that sets retry to true.
                if (DocumentNumberRule.IsNumberConflictError(text))
                    return (false, $"رقم المرتجع '{number}' مستخدم — أدخل رقماً آخر", null, true);
                if (DocumentNumberRule.IsConnectionError(text))
                    return (false, DocumentNumberRule.ConnectionLostMessage("فاتورة المرتجع"), null, false);
                return (false, "خطأ في حفظ فاتورة المرتجع:\n" + ex.GetBaseException().Message
                               + "\n\nتم إلغاء جميع العمليات", null, false);
            }
        }
    }
}
