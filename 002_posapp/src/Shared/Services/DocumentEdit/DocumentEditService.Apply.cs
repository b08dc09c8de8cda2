/*
 * Writes a checked edit plan inside the caller's transaction: the document's lines (removed,
 * rewritten or added), the stock each product moves, the party ledger rows (removed, rewritten or
 * added, and carried to another party on a move), the party balances, the document header (totals,
 * payment, notes, date, party, UpdatedAt = the save's clock), the drawer row and the shift move,
 * and the history record. Returns null when everything was staged and saved, or the message that
 * stops the save (the caller rolls back).
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using pos_app.Models;
using pos_app.Shared.Services.DocumentDelete;
using pos_app.Shared.Services.Drawer;

namespace pos_app.Shared.Services.DocumentEdit;

public partial class DocumentEditService
{
    /// <summary>
    /// The message ApplyAsync, ApplyLedgerAsync and the header step return when a bulk update or
    /// delete aimed at this document's own rows touches zero rows. The usual cause is that the row
    /// was removed or reassigned after the plan was built. The method returns at once and leaves
    /// everything already executed or staged for the caller's rollback.
    /// </summary>
    private const string GoneWhileSaving = "هذا المستند أو أحد سطوره غير موجود — ربما حُذف من جهازٍ آخر.\nحدّث الشاشة.";

    /// <summary>
    /// The steps run in a fixed order: lines, stock, ledger rows, balances, header, drawer and
    /// shift rows, one SaveChangesAsync, then the audit logs. ExecuteUpdate and ExecuteDelete calls
    /// reach the database immediately. Add calls (new lines, product history, ledger inserts,
    /// drawer and shift rows) wait for the single save. An early return therefore leaves work of
    /// both kinds behind, and only the caller's transaction undoes it.
    /// </summary>
    private async Task<string?> ApplyAsync(DocumentEditPlan plan, DateTime now, DrawerChoice? drawerChoice)
    {
        var s = plan.Before;
        // Kinds that IsEntry reports skip only the header rewrite further down. Their lines,
        // stock, ledger, balances, drawer and audit steps still run.
        var entry = DocumentEditPlanner.IsEntry(s.Kind);

        // Lines are applied in plan order. A Delete or Update that counts zero rows means the
        // line, or the document, no longer matches. Insert only stages an Add, so it cannot fail
        // at this point.
        foreach (var op in plan.Lines)
        {
            switch (op.Action)
            {
                case EditRowAction.Delete:
                    if (await DeleteLineAsync(s, op) == 0) return GoneWhileSaving;
                    break;
                case EditRowAction.Update:
                    if (await UpdateLineAsync(s, op) == 0) return GoneWhileSaving;
                    break;
                case EditRowAction.Insert:
                    InsertLine(s, op);
                    break;
            }
        }

        foreach (var move in plan.Stock)
        {
            var units = move.Units;
            // The stock moves by an in-database increment (Quantity + units) instead of writing a
            // value read earlier, so another change to the same product is not overwritten. Units
            // is signed: a quantity of 10 with units -3 becomes 7. Only active products match the
            // filter.
            var moved = await _context.Products.Where(p => p.Id == move.ProductId && p.IsActive)
                .ExecuteUpdateAsync(u => u.SetProperty(p => p.Quantity, p => p.Quantity + units)
                                          .SetProperty(p => p.UpdatedAt, now));
            // Zero rows means the product was deleted or deactivated since planning. The save
            // stops with a message naming the product.
            if (moved == 0) return $"الصنف «{move.Name}» لم يعد في المخزون — لم يُحفظ التعديل.";
            // The history row takes its before and after quantities from the plan's move rather
            // than re-reading the product. Each side is tagged with the document number. It is
            // only staged here and is written by the save below.
            _context.ProductHistory.Add(new ProductHistory
            {
                ProductId = move.ProductId, ProductBarcode = move.Barcode ?? string.Empty, ProductName = move.Name,
                Action = HistoryAction(s.Kind),
                OldData = JsonSerializer.Serialize(new { Quantity = move.Before, Document = s.Number }),
                NewData = JsonSerializer.Serialize(new { Quantity = move.After, Document = s.Number }),
                CreatedAt = now,
            });
        }

        var ledgerError = await ApplyLedgerAsync(plan, now);
        if (ledgerError != null) return ledgerError;

        // The party the document moves away from loses its own movement; the party it lands on
        // (or stays on) takes the edit's balance movement.
        var customerSide = DocumentDeleteRules.IsCustomerSide(s.Kind);
        // When the document moves to another party, the old party's balance gets OldPartyDelta and
        // the party it ends on gets BalanceDelta. With OldPartyDelta -100 and BalanceDelta +100,
        // the old party drops by 100 and the new one rises by 100. A zero delta skips its UPDATE.
        if (plan.Moved && s.PartyId is int oldParty && plan.OldPartyDelta != 0)
            await MoveBalanceAsync(customerSide, oldParty, plan.OldPartyDelta);
        if (plan.PartyId is int party && plan.BalanceDelta != 0)
            await MoveBalanceAsync(customerSide, party, plan.BalanceDelta);

        // The `&&` short-circuits, so entry kinds never run UpdateHeaderAsync. For every other
        // kind, zero rows means the document header is gone.
        if (!entry && await UpdateHeaderAsync(plan, now) == 0) return GoneWhileSaving;

        // The drawer row is staged with the source "Edit" and the plan's summary text. It is
        // persisted by the same SaveChangesAsync as every other Add in this method.
        DrawerLedger.Add(_context, plan.Drawer, drawerChoice, "Edit", DrawerDocumentOf(s, plan.AttachPartyName),
            DocumentEditPlanner.Summarize(plan), now);
        if (plan.MovesShift) AddShiftMoveRows(plan, now);

        // This one save flushes every staged Add. The transaction belongs to the caller, so
        // nothing is committed here.
        await _context.SaveChangesAsync();

        // The record is serialized once and shared by the document's audit entry and
        // LogMovedAsync. Both run only after the save has succeeded.
        var recordJson = DocumentEditPlanner.SerializeRecord(DocumentEditPlanner.ToRecord(plan));
        await AuditService.LogWithContextAsync(_context, "DocumentEdit", AuditEntity(s.Kind), s.Id, s.Number, recordJson);
        await LogMovedAsync(plan, recordJson);
        return null;
    }

    /// <summary>
    /// Each update filters on both the line id and the owning document id, so a line belonging to
    /// another document matches zero rows. Any kind other than the four named falls to stock
    /// transfer items. Purchase returns store op.Price in ReturnPrice and have no discount share.
    /// Damaged goods store the normalized reason and floor PackagingUnits at 1, so 0 becomes 1.
    /// </summary>
    private Task<int> UpdateLineAsync(DeletedDocumentSnapshot s, EditLineOp op)
    {
        // Update ops must carry a LineId; a null one makes .Value throw InvalidOperationException.
        var lineId = op.LineId!.Value;
        var docId = s.Id;
        // The normalized reason is computed for every kind but written only by the DamagedGoods
        // branch.
        var reason = DamageReasons.Normalize(op.Reason);
        return s.Kind switch
        {
            "Sale" => _context.SaleItems.Where(i => i.Id == lineId && i.SaleId == docId).ExecuteUpdateAsync(u => u
                .SetProperty(i => i.Quantity, op.Quantity).SetProperty(i => i.Price, op.Price)
                .SetProperty(i => i.DiscountShare, op.DiscountShare).SetProperty(i => i.PackagingId, op.PackagingId)
                .SetProperty(i => i.PackagingName, op.PackagingName).SetProperty(i => i.PackagingUnits, op.PackagingUnits)),
            "SaleReturn" => _context.ReturnItems.Where(i => i.Id == lineId && i.ReturnId == docId).ExecuteUpdateAsync(u => u
                .SetProperty(i => i.Quantity, op.Quantity).SetProperty(i => i.Price, op.Price)
                .SetProperty(i => i.DiscountShare, op.DiscountShare).SetProperty(i => i.PackagingId, op.PackagingId)
                .SetProperty(i => i.PackagingName, op.PackagingName).SetProperty(i => i.PackagingUnits, op.PackagingUnits)),
            "PurchaseReturn" => _context.PurchaseReturnItems.Where(i => i.Id == lineId && i.PurchaseReturnId == docId).ExecuteUpdateAsync(u => u
                .SetProperty(i => i.Quantity, op.Quantity).SetProperty(i => i.ReturnPrice, op.Price)
                .SetProperty(i => i.PackagingId, op.PackagingId).SetProperty(i => i.PackagingName, op.PackagingName)
                .SetProperty(i => i.PackagingUnits, op.PackagingUnits)),
            "DamagedGoods" => _context.DamagedGoodsItems.Where(i => i.Id == lineId && i.DamagedGoodsId == docId).ExecuteUpdateAsync(u => u
                .SetProperty(i => i.Quantity, op.Quantity).SetProperty(i => i.Price, op.Price)
                .SetProperty(i => i.SalePrice, op.SalePrice).SetProperty(i => i.Reason, reason)
                .SetProperty(i => i.PackagingId, op.PackagingId).SetProperty(i => i.PackagingName, op.PackagingName)
                .SetProperty(i => i.PackagingUnits, Math.Max(1, op.PackagingUnits))),
            _ => _context.StockTransferItems.Where(i => i.Id == lineId && i.StockTransferId == docId).ExecuteUpdateAsync(u => u
                .SetProperty(i => i.Quantity, op.Quantity).SetProperty(i => i.Price, op.Price)
                .SetProperty(i => i.SalePrice, op.SalePrice).SetProperty(i => i.PackagingId, op.PackagingId)
                .SetProperty(i => i.PackagingName, op.PackagingName).SetProperty(i => i.PackagingUnits, op.PackagingUnits)),
        };
    }

    /// <summary>Party ledger rows: deletes, rewrites and inserts; on a move every remaining row of
    /// the document goes to the new party, and on a date change to the new date.</summary>
    private async Task<string?> ApplyLedgerAsync(DocumentEditPlan plan, DateTime now)
    {
        var s = plan.Before;
        var customer = DocumentDeleteRules.IsCustomerSide(s.Kind);
        var date = plan.EffectiveDate;
        var partyId = plan.PartyId;
        foreach (var op in plan.Ledger)
        {
            // A null RowId becomes 0. Inserts ignore it. Deletes and updates must still match a
            // row with that id, or the edit stops with the gone message.
            var rowId = op.RowId.GetValueOrDefault();
            switch (op.Action)
            {
                case EditRowAction.Delete:
                    // The ledger table is chosen by side: the customer table when IsCustomerSide
                    // is true, otherwise the supplier table. This choice is repeated in every
                    // branch below.
                    var deleted = customer
                        ? await _context.CustomerTransactions.Where(t => t.Id == rowId).ExecuteDeleteAsync()
                        : await _context.SupplierTransactions.Where(t => t.Id == rowId).ExecuteDeleteAsync();
                    if (deleted == 0) return GoneWhileSaving;
                    break;
                case EditRowAction.Update:
                    int updated;
                    // Amount, the cash and service amounts and ServiceId are always overwritten.
                    // TransactionType and PaymentMethod change only when op.Reshape is set;
                    // otherwise the SET writes the column back to itself.
                    if (customer)
                        updated = await _context.CustomerTransactions.Where(t => t.Id == rowId).ExecuteUpdateAsync(u => u
                            .SetProperty(t => t.Amount, op.Amount)
                            .SetProperty(t => t.TransactionType, t => op.Reshape ? op.Type : t.TransactionType)
                            .SetProperty(t => t.PaymentMethod, t => op.Reshape ? op.PaymentMethod : t.PaymentMethod)
                            .SetProperty(t => t.CashAmount, op.CashAmount)
                            .SetProperty(t => t.ServiceAmount, op.ServiceAmount)
                            .SetProperty(t => t.ServiceId, op.ServiceId));
                    else
                        updated = await _context.SupplierTransactions.Where(t => t.Id == rowId).ExecuteUpdateAsync(u => u
                            .SetProperty(t => t.Amount, op.Amount)
                            .SetProperty(t => t.TransactionType, t => op.Reshape ? op.Type : t.TransactionType)
                            .SetProperty(t => t.PaymentMethod, t => op.Reshape ? op.PaymentMethod : t.PaymentMethod)
                            .SetProperty(t => t.CashAmount, op.CashAmount)
                            .SetProperty(t => t.ServiceAmount, op.ServiceAmount)
                            .SetProperty(t => t.ServiceId, op.ServiceId));
                    if (updated == 0) return GoneWhileSaving;
                    break;
                case EditRowAction.Insert:
                    // An insert needs the party the document has after the edit. The new row takes
                    // the effective date and links to the document by kind: sale or sale return on
                    // the customer side, purchase or purchase return on the supplier side. On the
                    // supplier side a null UserId is stored as 0.
                    if (partyId is not int pid) return "لا طرف لهذه الحركة — لم يُحفظ التعديل.";
                    if (customer)
                        _context.CustomerTransactions.Add(new CustomerTransaction
                        {
                            TransactionNumber = op.Number, CustomerId = pid, TransactionType = op.Type, Amount = op.Amount,
                            PaymentMethod = op.PaymentMethod, CashAmount = op.CashAmount, ServiceAmount = op.ServiceAmount,
                            ServiceId = op.ServiceId, TransactionDate = date, CreatedAt = now, UserId = s.UserId,
                            SaleId = s.Kind == "Sale" ? s.Id : null, ReturnId = s.Kind == "SaleReturn" ? s.Id : null,
                        });
                    else
                        _context.SupplierTransactions.Add(new SupplierTransaction
                        {
                            TransactionNumber = op.Number, SupplierId = pid, TransactionType = op.Type, Amount = op.Amount,
                            PaymentMethod = op.PaymentMethod, CashAmount = op.CashAmount, ServiceAmount = op.ServiceAmount,
                            ServiceId = op.ServiceId, TransactionDate = date, CreatedAt = now, UserId = s.UserId ?? 0,
                            PurchaseId = s.Kind == "Purchase" ? s.Id : null, PurchaseReturnId = s.Kind == "PurchaseReturn" ? s.Id : null,
                        });
                    break;
            }
        }

        // Rows that stay with the document follow its party and its date.
        var kept = s.Ledger.Select(r => r.Id)
            .Where(id => !plan.Ledger.Any(o => o.Action == EditRowAction.Delete && o.RowId == id)).ToList();
        // Kept rows are the snapshot's rows minus those deleted above. Rows inserted above already
        // carry plan.PartyId and the effective date, so they are left out. One UPDATE serves both
        // a move and a date change, because each SET keeps the column when its flag is false.
        if (kept.Count > 0 && (plan.Moved || plan.DateChanged))
        {
            if (customer)
                await _context.CustomerTransactions.Where(t => kept.Contains(t.Id)).ExecuteUpdateAsync(u => u
                    .SetProperty(t => t.CustomerId, t => plan.Moved ? plan.MovePartyId!.Value : t.CustomerId)
                    .SetProperty(t => t.TransactionDate, t => plan.DateChanged ? date : t.TransactionDate));
            else
                await _context.SupplierTransactions.Where(t => kept.Contains(t.Id)).ExecuteUpdateAsync(u => u
                    .SetProperty(t => t.SupplierId, t => plan.Moved ? plan.MovePartyId!.Value : t.SupplierId)
                    .SetProperty(t => t.TransactionDate, t => plan.DateChanged ? date : t.TransactionDate));
        }
        // A null result tells ApplyAsync the ledger step succeeded.
        return null;
    }

    /// <summary>
    /// Adds delta to the stored balance inside the database and returns the row count. ApplyAsync
    /// does not read that count.
    /// </summary>
    private Task<int> MoveBalanceAsync(bool customer, int partyId, decimal delta)
        => customer
            ? _context.Customers.Where(c => c.Id == partyId).ExecuteUpdateAsync(u => u.SetProperty(c => c.Balance, c => c.Balance + delta))
            : _context.Suppliers.Where(x => x.Id == partyId).ExecuteUpdateAsync(u => u.SetProperty(x => x.Balance, x => x.Balance + delta));

    /// <summary>The header of a trade or stock document; UpdatedAt takes the save's clock, which
    /// IsSavedAsync later looks for.</summary>
    private Task<int> UpdateHeaderAsync(DocumentEditPlan plan, DateTime now)
    {
        var s = plan.Before;
        var id = s.Id;
        var date = plan.EffectiveDate;
        // When the notes did not change, the snapshot's notes are written back unchanged.
        var notes = plan.NotesChanged ? plan.NewNotes : s.Notes;
        // Despite its name, customerId holds PartyId for either side.
        int? customerId = plan.PartyId;
        switch (s.Kind)
        {
            // Sales and sale returns write CustomerId as PartyId even when it is null, which
            // clears the customer.
            case "Sale":
                return _context.Sales.Where(x => x.Id == id).ExecuteUpdateAsync(u => u
                    .SetProperty(x => x.TotalAmount, plan.NewTotal).SetProperty(x => x.DiscountAmount, plan.NewDiscount)
                    .SetProperty(x => x.CashAmount, plan.NewCash).SetProperty(x => x.CreditAmount, plan.NewCredit)
                    .SetProperty(x => x.ServiceAmount, plan.NewService).SetProperty(x => x.PaymentMethod, plan.NewPaymentMethod)
                    .SetProperty(x => x.ServiceId, plan.NewServiceId).SetProperty(x => x.Notes, notes)
                    .SetProperty(x => x.SaleDate, date).SetProperty(x => x.CustomerId, customerId)
                    .SetProperty(x => x.UpdatedAt, now));
            case "SaleReturn":
                return _context.Returns.Where(x => x.Id == id).ExecuteUpdateAsync(u => u
                    .SetProperty(x => x.TotalAmount, plan.NewTotal).SetProperty(x => x.DiscountAmount, plan.NewDiscount)
                    .SetProperty(x => x.CashAmount, plan.NewCash).SetProperty(x => x.CreditAmount, plan.NewCredit)
                    .SetProperty(x => x.ServiceAmount, plan.NewService).SetProperty(x => x.PaymentMethod, plan.NewPaymentMethod)
                    .SetProperty(x => x.ServiceId, plan.NewServiceId).SetProperty(x => x.Notes, notes)
                    .SetProperty(x => x.ReturnDate, date).SetProperty(x => x.CustomerId, customerId)
                    .SetProperty(x => x.UpdatedAt, now));
            // A purchase return keeps its current SupplierId when PartyId is null. It has no
            // discount column to write.
            case "PurchaseReturn":
                return _context.PurchaseReturns.Where(x => x.Id == id).ExecuteUpdateAsync(u => u
                    .SetProperty(x => x.TotalAmount, plan.NewTotal)
                    .SetProperty(x => x.CashAmount, plan.NewCash).SetProperty(x => x.CreditAmount, plan.NewCredit)
                    .SetProperty(x => x.ServiceAmount, plan.NewService).SetProperty(x => x.PaymentMethod, plan.NewPaymentMethod)
                    .SetProperty(x => x.ServiceId, plan.NewServiceId).SetProperty(x => x.Notes, notes)
                    .SetProperty(x => x.ReturnDate, date)
                    .SetProperty(x => x.SupplierId, x => customerId ?? x.SupplierId)
                    .SetProperty(x => x.UpdatedAt, now));
            // Damaged goods and the default branch (stock transfers) write only the total, notes,
            // date and UpdatedAt.
            case "DamagedGoods":
                return _context.DamagedGoods.Where(x => x.Id == id).ExecuteUpdateAsync(u => u
                    .SetProperty(x => x.TotalAmount, plan.NewTotal).SetProperty(x => x.Notes, notes)
                    .SetProperty(x => x.DamageDate, date).SetProperty(x => x.UpdatedAt, now));
            default:
                return _context.StockTransfers.Where(x => x.Id == id).ExecuteUpdateAsync(u => u
                    .SetProperty(x => x.TotalAmount, plan.NewTotal).SetProperty(x => x.Notes, notes)
                    .SetProperty(x => x.TransferDate, date).SetProperty(x => x.UpdatedAt, now));
        }
    }
}
