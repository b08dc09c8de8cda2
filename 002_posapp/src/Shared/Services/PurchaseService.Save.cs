/*
 * One attempt at saving a new purchase invoice, inside one transaction: new lines become products
 * (MaterializeNewLinesAsync), the invoice and its lines are written, each line's pieces
 * (Quantity × PackagingUnits) are added to stock and its per-piece cost and sale price go onto the
 * product card, and the supplier ledger gets one row per paid part ("شراء آجل" under the invoice
 * number, "شراء نقدي" under number-نقدي, "شراء خدمات" under number-خدمات) while the credit part
 * raises the supplier's balance. A back-dated cash part that lands in a closed shift writes the
 * drawer row the caller chose. A number clash on a system "P" number asks the caller to retry,
 * and the retry takes the next free number.
 *
 * UpdatePurchaseCoreAsync saves an edit of a purchase invoice in one transaction. New lines first become products
 * (MaterializeNewLinesAsync), then the edit is planned again on the saved invoice and refused when
 * it is blocked, when the invoice changed since it was opened (UpdatedAt) or when the plan no longer
 * matches what the user confirmed (ChangesSignature). The plan is then applied: stock moves by each
 * product's DeltaUnits (to the live owner of a merged product), costs and sale prices follow the
 * plan, the lines are rewritten, the header takes the new payment, date and supplier, the ledger
 * rows are inserted, updated or deleted as planned, the supplier balances move, the drawer and
 * shift-move rows are staged, and a PurchaseEdit audit record is written for the version history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using pos_app.Models;
using pos_app.Screens.Purchases.ViewModels;
using pos_app.Shared.Services.Drawer;
using pos_app.Shared.Services.PurchaseEdit;

namespace pos_app.Shared.Services
{
    public partial class PurchaseService
    {
        /// <summary>
        /// Returns five values: ok and msg for the screen, the saved purchase on success,
        /// retryNumber set only on a number clash, and retryable set on a lost connection or a
        /// barcode clash. The caller retries on either flag with a higher attempt. Every failure
        /// inside the transaction rolls it back before returning.
        /// </summary>
        private async Task<(bool ok, string msg, Purchase? pur, bool retryNumber, bool retryable)> CreatePurchaseOnceAsync(
            List<PurchaseInvoiceItemViewModel> itemsList, string invoiceNumber, int supplierId, decimal totalAmount,
            string paymentMethod, int? serviceId, string? notes, decimal cashAmount, decimal creditAmount,
            decimal serviceAmount, int attempt, DateTime documentDate, bool dateChosen, DrawerChoice? drawer)
        {
            // An empty invoice is refused before any transaction opens, and the caller is told not
            // to retry.
            if (itemsList.Count == 0) return (false, "لا توجد أصناف في الفاتورة", null, false, false);
            // A retry after a clash on a system number takes the next free number.
            var number = attempt > 1 && DocumentNumberRule.IsSystemNumber(invoiceNumber, "P")
                ? await GenerateInvoiceNumberAsync()
                : invoiceNumber.Trim();
            // One timestamp serves every row this attempt writes, so the invoice, its lines, the
            // product cards and the ledger rows share CreatedAt/UpdatedAt.
            var now = DateTime.Now;
            // With no signed-in user, every row is stamped with user id 0.
            var userId = App.CurrentUser?.Id ?? 0;
            // MaterializeNewLinesAsync reports per-line failures through Problem into this list.
            // Each entry keeps the line's index in itemsList and its label, and the list is joined
            // into the failure message.
            var problems = new List<(int Index, string Label, string Problem)>();
            var created = new List<Product>();
            var autoLinked = new List<string>();
            // Names the step reached. It is set below and by MaterializeNewLinesAsync through its
            // callback.
            var stage = "بدء";
            void Problem(PurchaseInvoiceItemViewModel it, string p) => problems.Add((itemsList.IndexOf(it), LineLabel(it), p));

            // With await using, the transaction is disposed on every return. An early return that
            // never commits, such as a missing supplier, leaves nothing written.
            await using var tx = await _context.Database.BeginTransactionAsync();
            try
            {
                // The supplier is read inside the transaction, so the balance change below is made
                // on this tracked row.
                var supplier = await _context.Suppliers.FirstOrDefaultAsync(s => s.Id == supplierId);
                if (supplier == null) return (false, "المورد غير موجود", null, false, false);

                // New lines become products before the loop below, so that loop can read
                // item.ProductId!.Value. Missing inventory settings fall back to a default
                // InventorySettings. created gathers the products made, for the alert after
                // commit, and autoLinked gathers the names later passed to AutoLinkNote.
                if (!await MaterializeNewLinesAsync(itemsList, SettingsService.InventorySection ?? new InventorySettings(),
                        Problem, LineName, problems, created, autoLinked, s => stage = s, attempt))
                {
                    // The failure message lists one "• label: problem" line for each collected
                    // problem.
                    await tx.RollbackAsync();
                    return (false, "تعذّر حفظ فاتورة المشتريات:\n" + string.Join("\n",
                        problems.Select(p => $"• {p.Label}: {p.Problem}")), null, false, false);
                }

                // PurchaseDate is the document date, which may be in the past. CreatedAt and
                // UpdatedAt are the moment of saving.
                var purchase = new Purchase
                {
                    PurchaseNumber = number,
                    SupplierId = supplierId,
                    TotalAmount = totalAmount,
                    PaymentMethod = paymentMethod,
                    CashAmount = cashAmount,
                    CreditAmount = creditAmount,
                    ServiceAmount = serviceAmount,
                    ServiceId = serviceId,
                    Notes = notes,
                    PurchaseDate = documentDate,
                    CreatedAt = now,
                    UpdatedAt = now,
                    UserId = userId,
                };
                foreach (var item in itemsList)
                {
                    // A packaging count of zero or less is treated as one piece, so neither the
                    // stock increase nor the per-piece price divides by zero.
                    var units = item.PackagingUnits > 0 ? item.PackagingUnits : 1;
                    // FirstAsync throws when the product is missing. The catch below then fails
                    // and rolls back the whole save.
                    var product = await _context.Products.FirstAsync(p => p.Id == item.ProductId!.Value);
                    // An empty line barcode falls back to the product's own barcode, and an empty
                    // packaging name is stored as "قطعة".
                    purchase.Items.Add(new PurchaseItem
                    {
                        ProductId = product.Id,
                        ProductBarcode = string.IsNullOrWhiteSpace(item.Barcode) ? product.Barcode : item.Barcode,
                        ProductName = LineName(item),
                        Quantity = (double)item.Quantity,
                        PurchasePrice = item.UnitPrice,
                        PackagingId = item.PackagingId,
                        PackagingName = string.IsNullOrWhiteSpace(item.PackagingName) ? "قطعة" : item.PackagingName,
                        PackagingUnits = units,
                        CreatedAt = now,
                    });
                    // Stock is kept in pieces: a line of 3 boxes of 12 adds 36.
                    product.Quantity += (double)(item.Quantity * units);
                    // Piece cost as PurchaseLineSnapshot.PiecePurchasePrice gives it: a box of 12 at 10 costs 0.833 a piece.
                    product.PurchasePrice = Math.Round(item.UnitPrice / units, 3);
                    // The sale price changes only when the line carries a positive sale price and
                    // the product's price state loads. ApplyInvoiceSalePricingAsync then derives
                    // the new price from the line and that old state.
                    if (item.SalePrice > 0 && await LoadProductPriceStateAsync(product.Id) is { } old)
                        product.SalePrice = await ApplyInvoiceSalePricingAsync(item, old);
                    product.UpdatedAt = now;
                }
                // The first SaveChangesAsync inserts the invoice and its lines. This gives
                // purchase.Id a value before LedgerRowsFor copies it into each row's PurchaseId.
                _context.Purchases.Add(purchase);
                stage = "الفاتورة";
                await _context.SaveChangesAsync();

                // Worked case: cash 100, credit 400, service 0 gives a row N for 400 and a row
                // N-نقدي for 100. The supplier balance then rises by 400 only, because the cash
                // part never touches it.
                _context.SupplierTransactions.AddRange(LedgerRowsFor(purchase, now));
                supplier.Balance += creditAmount;
                supplier.UpdatedAt = now;
                stage = "حساب_المورد";

                // المشتريات النقدية تُخرج المال من الدرج: تاريخ في وردية مغلقة يحتاج قيد الدرج.
                var impact = await DrawerLedger.ImpactAsync(_context, -cashAmount, userId, documentDate);
                // A row is added only when the date falls in a closed shift. It is then written
                // from the caller's DrawerChoice as a "LateAdd" row; otherwise no drawer row is
                // added here.
                if (impact.NeedsChoice)
                    DrawerLedger.Add(_context, impact, drawer, "LateAdd", DrawerDocumentOf(purchase),
                        $"فاتورة مشتريات {purchase.PurchaseNumber}", now);
                // The second save writes the ledger rows, the balance and any drawer row. The
                // transaction is still open at this point.
                await _context.SaveChangesAsync();
                // The audit entry records the supplier name, total and payment method. It is
                // logged before the commit.
                await AuditService.LogWithContextAsync(_context, PurchaseEditPlanner.CreateAction, "Purchase",
                    purchase.Id, purchase.PurchaseNumber, new { Supplier = supplier.Name, purchase.TotalAmount, purchase.PaymentMethod });
                await tx.CommitAsync();

                // The supplier is attached only after the commit, so the caller gets the invoice
                // with its supplier filled in.
                purchase.Supplier = supplier;
                // بعد الالتزام: فشل التنبيه لا يجعل الفاتورة المحفوظة فاشلة.
                try { AlertCreatedProducts(created); } catch (Exception ex) { LogAfterCommit("تنبيه_الأصناف", number, ex); }
                // RenumberNote compares the number typed with the number used. AutoLinkNote
                // reports lines that were linked rather than created.
                var msg = "تم حفظ فاتورة المشتريات بنجاح" + DocumentNumberRule.RenumberNote(invoiceNumber, number)
                          + AutoLinkNote(autoLinked);
                return (true, msg, purchase, false, false);
            }
            catch (Exception ex)
            {
                // A failing rollback is ignored, so the original exception still decides the
                // message.
                try { await tx.RollbackAsync(); } catch { }
                var text = DocumentNumberRule.ErrorText(ex);
                // On a number clash the caller retries. A system "P" number is then regenerated
                // because attempt exceeds 1, while a typed number stays and the message asks for
                // another.
                if (DocumentNumberRule.IsNumberConflictError(text))
                    return (false, $"رقم الفاتورة '{number}' مستخدم — أدخل رقماً آخر", null, true, false);
                // A lost connection is marked retryable, and the same number is tried again.
                if (DocumentNumberRule.IsConnectionError(text))
                    return (false, DocumentNumberRule.ConnectionLostMessage("فاتورة المشتريات"), null, false, true);
                // A new product's barcode taken meanwhile by another product is retryable. The
                // next attempt materializes the new lines again.
                if (DocumentNumberRule.IsBarcodeConflictError(text))
                    return (false, "باركود صنف جديد صار مستخدماً لصنف آخر — أعد الحفظ", null, false, true);
                // Any other error carries its innermost message and is not retryable.
                return (false, "خطأ في حفظ فاتورة المشتريات:\n" + ex.GetBaseException().Message
                               + "\n\nتم إلغاء جميع العمليات", null, false, false);
            }
        }

        /// <summary>
        /// The supplier-ledger rows of one purchase: one per non-zero paid part, numbered as
        /// LedgerNumberConflictAsync and LoadLedgerRowsAsync expect.
        /// </summary>
        private static IEnumerable<SupplierTransaction> LedgerRowsFor(Purchase p, DateTime now)
        {
            // Each row copies the invoice's supplier, payment method, notes, date, id and user.
            // Only the amount and part-specific fields differ between rows.
            SupplierTransaction Row(string number, string type, decimal amount) => new()
            {
                TransactionNumber = number,
                SupplierId = p.SupplierId,
                TransactionType = type,
                Amount = amount,
                PaymentMethod = p.PaymentMethod,
                Notes = p.Notes,
                TransactionDate = p.PurchaseDate,
                CreatedAt = now,
                PurchaseId = p.Id,
                UserId = p.UserId,
            };
            // A part of zero or less yields no row. An all-cash invoice therefore has no credit
            // row, and vice versa.
            if (p.CreditAmount > 0) yield return Row(p.PurchaseNumber, "شراء آجل", p.CreditAmount);
            if (p.CashAmount > 0)
            {
                // The suffixes keep the transaction numbers of one invoice distinct from each
                // other.
                var cash = Row(p.PurchaseNumber + "-نقدي", "شراء نقدي", p.CashAmount);
                cash.CashAmount = p.CashAmount;
                yield return cash;
            }
            if (p.ServiceAmount > 0)
            {
                var svc = Row(p.PurchaseNumber + "-خدمات", "شراء خدمات", p.ServiceAmount);
                svc.ServiceAmount = p.ServiceAmount;
                svc.ServiceId = p.ServiceId;
                yield return svc;
            }
        }

        /// <summary>
        /// expectedUpdatedAt and expectedChangesSignature come from when the invoice was opened and
        /// previewed; a null signature skips that check. createdProducts receives the products made
        /// here, and their ids are passed to PlanEditAsync. The same list is alerted after commit.
        /// </summary>
        private async Task<(bool success, string message, Purchase? purchase)> UpdatePurchaseCoreAsync(
            int purchaseId, List<PurchaseInvoiceItemViewModel> itemsList, string? notes, DateTime expectedUpdatedAt,
            string? expectedChangesSignature, PaymentChange? payment, DrawerChoice? drawer,
            List<Product> createdProducts, PurchaseHeaderChange? header)
        {
            var problems = new List<(int Index, string Label, string Problem)>();
            var autoLinked = new List<string>();
            void Problem(PurchaseInvoiceItemViewModel it, string p) => problems.Add((itemsList.IndexOf(it), LineLabel(it), p));
            var now = DateTime.Now;

            await using var tx = await _context.Database.BeginTransactionAsync();
            try
            {
                // Materialization runs only when some line is a fresh new line. It uses a no-op
                // stage callback and attempt 1.
                if (itemsList.Any(IsFreshNewLine)
                    && !await MaterializeNewLinesAsync(itemsList, SettingsService.InventorySection ?? new InventorySettings(),
                        Problem, LineName, problems, createdProducts, autoLinked, _ => { }, 1))
                {
                    await tx.RollbackAsync();
                    return (false, "تعذّر حفظ التعديل:\n" + string.Join("\n",
                        problems.Select(p => $"• {p.Label}: {p.Problem}")), null);
                }

                // The plan is recomputed inside the transaction, after materialization, so it sees
                // the new products and the invoice as saved now.
                var (ok, msg, loaded, before, after, plan) = await PlanEditAsync(purchaseId, itemsList, notes, payment,
                    createdProducts.Select(p => p.Id).ToHashSet(), header);
                // If any part of the plan result is missing, PlanEditAsync's own message is
                // returned.
                if (!ok || loaded == null || before == null || after == null || plan == null)
                { await tx.RollbackAsync(); return (false, msg, null); }
                if (plan.BlockingError != null) { await tx.RollbackAsync(); return (false, plan.BlockingError, null); }
                // The timestamps must match exactly. Any save since opening, including an earlier
                // edit here (which sets UpdatedAt to now), makes the edit stale.
                if (loaded.UpdatedAt != expectedUpdatedAt)
                {
                    await tx.RollbackAsync();
                    return (false, "عُدّلت هذه الفاتورة من مكان آخر بعد فتحها — أعد فتحها ثم عدّلها", null);
                }
                if (expectedChangesSignature != null && expectedChangesSignature != plan.ChangesSignature)
                {
                    await tx.RollbackAsync();
                    return (false, "تغيّر أثر التعديل منذ المعاينة — راجع التغييرات ثم احفظ مرة أخرى", null);
                }

                // Items are loaded so they can be removed, and Supplier so its balance can change
                // when the supplier stays.
                var purchase = await _context.Purchases.Include(p => p.Items).Include(p => p.Supplier)
                    .FirstAsync(p => p.Id == purchaseId);

                // المخزون والأسعار حسب المخطط.
                foreach (var d in plan.Products)
                {
                    // A dead (merged) product's stock delta goes to its live owner. With no owner,
                    // or an owner not found, the entry is skipped.
                    var targetId = d.IsDead ? d.LiveOwnerId : d.ProductId;
                    if (targetId == null) continue;
                    var product = await _context.Products.FirstOrDefaultAsync(p => p.Id == targetId.Value);
                    if (product == null) continue;
                    if (d.MovesStock) product.Quantity += (double)d.DeltaUnits;
                    // Cost is updated only on a live product that still exists after the edit and
                    // is not flagged to skip. A merged product's owner keeps its cost.
                    if (!d.IsDead && d.ExistsAfter && !d.SkipPurchasePriceUpdate) product.PurchasePrice = d.NewPiecePrice;
                    // NewSalePrice is read only when SalePriceChanged is set.
                    if (d.SalePriceChanged) product.SalePrice = d.NewSalePrice!.Value;
                    product.UpdatedAt = now;
                }

                // الأسطر تُكتب من جديد كما في الشاشة.
                _context.PurchaseItems.RemoveRange(purchase.Items);
                // All old lines were removed above, and every screen line is added again. A null
                // barcode is stored as empty here, with no fallback to the product.
                foreach (var item in itemsList)
                {
                    var units = item.PackagingUnits > 0 ? item.PackagingUnits : 1;
                    _context.PurchaseItems.Add(new PurchaseItem
                    {
                        PurchaseId = purchase.Id,
                        ProductId = item.ProductId!.Value,
                        ProductBarcode = item.Barcode ?? string.Empty,
                        ProductName = LineName(item),
                        Quantity = (double)item.Quantity,
                        PurchasePrice = item.UnitPrice,
                        PackagingId = item.PackagingId,
                        PackagingName = string.IsNullOrWhiteSpace(item.PackagingName) ? "قطعة" : item.PackagingName,
                        PackagingUnits = units,
                        CreatedAt = now,
                    });
                }

                // رأس الفاتورة.
                purchase.TotalAmount = plan.NewTotal;
                // Totals and the payment split come from the plan, not from the screen.
                purchase.PaymentMethod = plan.NewPaymentMethod;
                purchase.CashAmount = plan.NewCash;
                purchase.CreditAmount = plan.NewCredit;
                purchase.ServiceAmount = plan.NewService;
                purchase.ServiceId = plan.NewServiceId;
                purchase.Notes = notes;
                // Date and supplier change only when the plan carries new values. They are set
                // before LedgerRowsFor, so the fresh rows take them.
                if (plan.NewDate.HasValue) purchase.PurchaseDate = plan.NewDate.Value;
                if (plan.NewSupplierId.HasValue) purchase.SupplierId = plan.NewSupplierId.Value;
                purchase.UpdatedAt = now;

                // قيود المورد كما قرّرها المخطط.
                var rows = await _context.SupplierTransactions.Where(t => t.PurchaseId == purchaseId)
                    .OrderBy(t => t.Id).ToListAsync();
                // Fresh rows are built from the updated header, exactly as a new invoice would get
                // them. They are the source for the inserts and updates below.
                var fresh = LedgerRowsFor(purchase, now).ToList();
                // An old and a new row are paired by kind, taking the first match (old rows
                // ordered by Id). An Update copies amounts, supplier, method, notes and date but
                // keeps the row's number and CreatedAt.
                void Apply(LedgerAction action, Func<SupplierTransaction, bool> kind)
                {
                    var old = rows.FirstOrDefault(kind);
                    var neu = fresh.FirstOrDefault(kind);
                    switch (action)
                    {
                        case LedgerAction.Insert when neu != null: _context.SupplierTransactions.Add(neu); break;
                        case LedgerAction.Delete when old != null: _context.SupplierTransactions.Remove(old); break;
                        case LedgerAction.Update when old != null && neu != null:
                            old.SupplierId = neu.SupplierId;
                            old.Amount = neu.Amount;
                            old.CashAmount = neu.CashAmount;
                            old.ServiceAmount = neu.ServiceAmount;
                            old.ServiceId = neu.ServiceId;
                            old.PaymentMethod = neu.PaymentMethod;
                            old.Notes = neu.Notes;
                            old.TransactionDate = neu.TransactionDate;
                            break;
                    }
                    // A row the plan leaves alone still follows a date or supplier move.
                    if (action == LedgerAction.None && old != null)
                    {
                        old.SupplierId = purchase.SupplierId;
                        old.TransactionDate = purchase.PurchaseDate;
                    }
                }
                // The credit kind also matches rows typed "آجل".
                Apply(plan.CreditTx, t => t.TransactionType == "شراء آجل" || t.TransactionType == "آجل");
                Apply(plan.CashTx, t => t.TransactionType == "شراء نقدي");
                Apply(plan.ServiceTx, t => t.TransactionType == "شراء خدمات");

                // أرصدة الموردين.
                if (plan.Moved)
                {
                    // With a moved invoice, the old supplier is adjusted only if it is still
                    // found. The new supplier is loaded with FirstAsync, so a missing one throws
                    // and rolls back.
                    var oldS = await _context.Suppliers.FirstOrDefaultAsync(s => s.Id == plan.OldSupplierId);
                    if (oldS != null) { oldS.Balance += plan.OldSupplierDelta; oldS.UpdatedAt = now; }
                    var newS = await _context.Suppliers.FirstAsync(s => s.Id == plan.NewSupplierId!.Value);
                    newS.Balance += plan.NewSupplierDelta;
                    newS.UpdatedAt = now;
                    purchase.Supplier = newS;
                }
                else if (plan.DeltaCredit != 0 && purchase.Supplier != null)
                {
                    purchase.Supplier.Balance += plan.DeltaCredit;
                    purchase.Supplier.UpdatedAt = now;
                }

                // الدرج ونقل الوردية.
                // As DocumentEditService does: Add stages nothing when the edit leaves the drawer alone.
                DrawerLedger.Add(_context, plan.Drawer, drawer, "Edit", DrawerDocumentOf(purchase),
                        PurchaseEditPlanner.Summarize(plan), now);
                // Shift-move rows are staged only when the plan says the edit moves the invoice
                // between shifts.
                if (plan.MovesShift) AddShiftMoveRows(purchase, plan, now);

                // The test hook runs before the single save. An exception there reaches the catch
                // and rolls everything back.
                if (SimulateEditFailureForTest != null) await SimulateEditFailureForTest(_context);
                // One SaveChangesAsync writes stock, prices, lines, header, ledger rows, balances
                // and drawer rows together.
                await _context.SaveChangesAsync();

                await LogMovedAsync(purchase, plan);
                // The balances after the edit are the plan's starting balances plus each delta.
                // OldDate is kept only when the date changed.
                await AuditService.LogWithContextAsync(_context, PurchaseEditPlanner.EditAction, "Purchase",
                    purchase.Id, purchase.PurchaseNumber, PurchaseEditPlanner.SerializeRecord(new PurchaseEditRecord
                    {
                        Summary = PurchaseEditPlanner.Summarize(plan),
                        Changes = plan.Changes.ToList(),
                        Warnings = plan.Warnings.ToList(),
                        Before = before,
                        After = after,
                        Focus = HeaderFocus(plan),
                        OldDate = plan.DateChanged ? plan.OldDate : null,
                        NewDate = plan.NewDate,
                        MovedFromSupplier = plan.Moved ? plan.OldSupplierName : null,
                        MovedToSupplier = plan.NewSupplierName,
                        OldSupplierDelta = plan.OldSupplierDelta,
                        NewSupplierDelta = plan.NewSupplierDelta,
                        OldSupplierBalanceAfter = plan.OldSupplierBalance + plan.OldSupplierDelta,
                        NewSupplierBalanceAfter = plan.NewSupplierBalance + plan.NewSupplierDelta,
                    }));
                await tx.CommitAsync();

                // Alert failures after commit are logged and never turn a saved edit into a
                // failure.
                try { AlertCreatedProducts(createdProducts); } catch (Exception ex) { LogAfterCommit("تنبيه_الأصناف", purchase.PurchaseNumber, ex); }
                // The suppliers-changed event is raised on the UI thread, since balances or ledger
                // rows may have changed.
                RaiseOnUiThread(pos_app.Shared.Events.SupplierEvents.RaiseSuppliersChanged, purchase.PurchaseNumber);
                return (true, "تم حفظ تعديل الفاتورة بنجاح" + AutoLinkNote(autoLinked), purchase);
            }
            catch (Exception ex)
            {
                // The rollback is attempted and its own failure ignored. A connection loss gets
                // its own message, and any other error says nothing was saved.
                try { await tx.RollbackAsync(); } catch { }
                var text = DocumentNumberRule.ErrorText(ex);
                return (false, DocumentNumberRule.IsConnectionError(text)
                    ? DocumentNumberRule.ConnectionLostMessage("تعديل فاتورة المشتريات")
                    : "تعذّر حفظ التعديل:\n" + ex.GetBaseException().Message + "\n\nلم يُحفظ أي تغيير", null);
            }
        }
    }
}
