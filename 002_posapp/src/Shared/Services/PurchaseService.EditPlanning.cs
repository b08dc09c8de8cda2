/*
 * Edits to a saved purchase invoice are first turned into a plan without saving anything.
 * PlanEditAsync loads the invoice and checks the payment service. It builds before and after
 * snapshots and gathers current prices, stock, the supplier balance and any closed shift, which
 * PurchaseEditPlanner turns into a plan. Drawer, header and ledger-number checks are then layered
 * on top of that plan. PreviewPurchaseEditAsync only returns this plan. UpdatePurchaseAsync hands
 * the real save to UpdatePurchaseCoreAsync, and on failure it puts new-line fields back and clears
 * the shared context's change tracker.
 */
using pos_app.Data;
using pos_app.Models;
using Microsoft.EntityFrameworkCore;
using pos_app.Screens.Purchases.ViewModels;
using pos_app.Shared;
using pos_app.Shared.Services.PurchaseEdit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace pos_app.Shared.Services
{
    public partial class PurchaseService : IPurchaseService
    {
        // ─── تعديل فاتورة المشتريات ─────────────────────────────────────────

        /// <summary>
        /// يبني بنية التعديل كاملةً (لقطة الفاتورة القديمة + لقطة المدخلات الجديدة +
        /// المخطط) دون أي حفظ.
        /// </summary>
        private async Task<(bool ok, string msg, Models.Purchase? purchase, PurchaseSnapshot? before, PurchaseSnapshot? after, PurchaseEditPlan? plan)> PlanEditAsync(int purchaseId, IEnumerable<PurchaseInvoiceItemViewModel> items, string? notes, PaymentChange? payment, IReadOnlySet<int>? createdProductIds = null, PurchaseHeaderChange? header = null)
        {
            // Every failure return after this point still carries the loaded invoice, so callers
            // can show it even when the edit is refused.
            var purchase = await LoadPurchaseForEditAsync(purchaseId);
            if (purchase == null)
                return (false, "لم يتم العثور على فاتورة المشتريات", null, null, null, null);

            // التحقق من الخدمة المحدَّدة أثناء إدخال الدفع: إن كانت غير موجودة يُرفض
            // التعديل صراحةً.
            if (payment?.ServiceId is int svcId)
            {
                var serviceName = await _context.Services.AsNoTracking()
                    .Where(s => s.Id == svcId).Select(s => s.Name).FirstOrDefaultAsync();
                if (serviceName == null)
                    return (false, "الخدمة المحدَّدة غير موجودة — اختر خدمةً أخرى", purchase, null, null, null);
                // The resolved name is written onto the caller's own PaymentChange object, so
                // later steps and the caller see it without another query.
                payment.ServiceName = serviceName;
            }

            // The items are read into a list once because they are enumerated several times below.
            // A null sequence becomes an empty list, which the planner treats as an invoice with
            // no lines.
            var itemsMaterialized = items?.ToList() ?? new List<PurchaseInvoiceItemViewModel>();

            // المنتجات المحذوفة من الكتالوج بين أسطر الفاتورة القديمة والجديدة.
            // DeadProductsAsync answers every id, null for a live one: only the ids it found dead stay.
            var dead = (await DeadProductsAsync(
                purchase.Items.Select(i => i.ProductId)
                    .Concat(itemsMaterialized.Where(i => i.ProductId.HasValue && i.ProductId.Value > 0)
                    .Select(i => i.ProductId!.Value)))).Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value);
            // Dead product ids go in as a set so BuildAfterSnapshot can handle deleted products.
            // newCards lists products created for this edit, each with its sale price, and these
            // are used below.
            var (ok, msg, after, newCards) = BuildAfterSnapshot(purchase, itemsMaterialized, notes, payment, dead.Keys.ToHashSet(), createdProductIds);
            if (!ok || after == null)
                return (false, msg, purchase, null, null, null);

            // The line data in the before snapshot comes from the entity, but its ledger amounts
            // are overwritten by the real supplier-transaction rows when those rows exist. The Has
            // flags record whether each row exists at all.
            var before = ToSnapshot(purchase);
            var rows = await LoadLedgerRowsAsync(purchase.Id);
            before.HasCreditTx  = rows.Credit != null;
            before.HasCashTx    = rows.Cash != null;
            before.HasServiceTx = rows.Service != null;
            if (rows.Credit  != null) before.Credit  = rows.Credit.Amount;
            if (rows.Cash    != null) before.Cash    = rows.Cash.Amount;
            if (rows.Service != null) before.Service = rows.Service.Amount;

            // سعر البيع والرصيد الحاليان لكل منتج في الأسطر القديمة والجديدة.
            var plineIds = before.Lines.Select(l => l.ProductId)
                .Concat(after.Lines.Select(l => l.ProductId))
                .Where(id => id > 0).ToList();
            // Ids of zero or less are left out, so lines without a stored product get no price or
            // stock entry.
            var (salePrices, stock) = await CurrentProductStateAsync(plineIds);
            // بطاقات الأصناف الجديدة تُفتح بسعرها وبالرصيد صفر.
            foreach (var (createdId, createdPrice) in newCards)
            {
                // This runs after CurrentProductStateAsync so that new cards always start at their
                // entered price and zero stock, whatever that lookup returned.
                salePrices[createdId] = createdPrice;
                stock[createdId] = 0m;
            }
            var newer = await ProductsWithNewerPurchaseAsync(
                purchase, after.Lines.Select(l => l.ProductId).Where(id => id > 0));
            // رصيد المورد الحالي.
            var supplierBalance = await _context.Suppliers.AsNoTracking()
                .Where(s => s.Id == purchase.SupplierId).Select(s => (decimal?)s.Balance)
                .FirstOrDefaultAsync();
            // The check compares dates only. An invoice dated yesterday at 23:00 gives true, and
            // one dated today at any hour gives false.
            bool pastDay = purchase.PurchaseDate.Date < DateTime.Today;
            // الوردية المُقفلة التي تقع فيها الفاتورة إن وُجدت.
            var oldShift = await Shared.Services.Drawer.DrawerLedger.TryFindClosedShiftAsync(
                _context, purchase.UserId, purchase.PurchaseDate);
            // For a deleted product with info, the third tuple element replaces its stock value.
            // Deleted products without info keep whatever the lookup gave.
            foreach (var (deadId, deadInfo) in dead)
            {
                if (deadInfo.HasValue)
                    stock[deadId] = deadInfo.Value.Item3;
            }
            var plan = PurchaseEditPlanner.Build(before, after, salePrices, stock, newer,
                supplierBalance, pastDay, dead.ToDictionary(kv => kv.Key, kv => kv.Value.HasValue
                    ? (ValueTuple<int, string>?)(kv.Value.Value.Item1, kv.Value.Value.Item2) : null),
                oldShift?.ClosedAt);
            // The closed shift is attached only when the drawer delta is non-zero. An edit that
            // does not move cash never refers to an old shift.
            plan.Drawer = new Shared.Services.Drawer.DrawerImpact(
                plan.DrawerDelta, Shared.Services.Drawer.DrawerLedger.Owner(purchase.UserId),
                purchase.PurchaseDate, plan.DrawerDelta != 0 ? oldShift : null);
            // Header planning runs after the line plan because it reads plan.BlockingError and can
            // set it.
            await PlanHeaderAsync(purchase, before, plan, header, oldShift);

            // سطر جديد لمنتج محذوف من المخزون يُرفض.
            var supersededNew = plan.Products.FirstOrDefault(p => p.IsDead && p.IsAdded);
            // A blocking error already set by the planner or the header step takes priority. This
            // message is used only when none exists.
            if (supersededNew != null && plan.BlockingError == null)
                plan.BlockingError = supersededNew.LiveOwnerId.HasValue
                    ? $"«{supersededNew.Name}» حُذف من المخزون ودُمج في «{supersededNew.LiveOwnerName}» — أدرج «{supersededNew.LiveOwnerName}» بدله."
                    : $"«{supersededNew.Name}» محذوفٌ من المخزون — لا يُضاف إلى الفاتورة. أضِفه في المخزون أولاً ثم أدرجه.";
            if (plan.BlockingError != null)
                return (false, plan.BlockingError, purchase, before, after, plan);
            // رقم حركة مستخدم في فاتورة أخرى يُرفض برسالة واضحة.
            var ledgerConflict = await LedgerNumberConflictAsync(purchase, plan);
            if (ledgerConflict != null) return (false, ledgerConflict, purchase, before, after, plan);
            return (true, "", purchase, before, after, plan);
        }

        /// <summary>
        /// Only ledger rows the plan will insert are checked. Rows being updated or removed already
        /// belong to this invoice. If the invoice number is 77, an inserted cash row would be named
        /// 77 followed by the cash suffix.
        /// </summary>
        private async Task<string?> LedgerNumberConflictAsync(Models.Purchase purchase, PurchaseEditPlan plan)
        {
            var numbers = new List<string>();
            if (plan.CreditTx == LedgerAction.Insert) numbers.Add(purchase.PurchaseNumber);
            if (plan.CashTx == LedgerAction.Insert) numbers.Add(purchase.PurchaseNumber + "-نقدي");
            if (plan.ServiceTx == LedgerAction.Insert) numbers.Add(purchase.PurchaseNumber + "-خدمات");
            if (numbers.Count == 0) return null;

            int purchaseId = purchase.Id;
            // Rows that belong to this same purchase are left out, so a number the invoice already
            // owns is never reported as a clash. Only the first clashing number is returned.
            var taken = await _context.SupplierTransactions.AsNoTracking()
                .Where(t => numbers.Contains(t.TransactionNumber) && t.PurchaseId != purchaseId)
                .Select(t => t.TransactionNumber).FirstOrDefaultAsync();
            return taken == null ? null
                : $"الرقم '{taken}' مستخدم في حركة موردين أخرى لا تخصّ هذه الفاتورة — لا يمكن إدراج حركتها بهذا الرقم.";
        }

        /// <summary>
        /// معاينة التعديل دون أي أثر: تعيد مخطط الأثر الذي سيُنفَّذ عند الحفظ.
        /// </summary>
        public async Task<(bool ok, string error, PurchaseEditPlan? plan)> PreviewPurchaseEditAsync(int purchaseId, IEnumerable<PurchaseInvoiceItemViewModel> items, string? notes, PaymentChange? payment = null, PurchaseHeaderChange? header = null)
        {
            // Any exception during planning is turned into a failure message, so a preview never
            // throws to the screen.
            try
            {
                // No created-product ids are passed, because a preview creates no products.
                var (ok, msg, _, _, _, plan) = await PlanEditAsync(purchaseId, items, notes, payment, null, header);
                return (ok, msg, plan);
            }
            catch (Exception ex)
            {
                return (false, "تعذّرت معاينة التعديل: " + ex.Message, null);
            }
        }

        public async Task<(bool success, string message, Models.Purchase? purchase)> UpdatePurchaseAsync(
            int purchaseId, IEnumerable<PurchaseInvoiceItemViewModel> items, string? notes,
            DateTime expectedUpdatedAt, string? expectedChangesSignature = null, PaymentChange? payment = null,
            Shared.Services.Drawer.DrawerChoice? drawer = null, PurchaseHeaderChange? header = null)
        {
            // Any new lines are captured before the save attempt so that their product link,
            // packaging and pending variants can be restored if the attempt fails.
            var itemsMaterialized = items?.ToList() ?? new List<PurchaseInvoiceItemViewModel>();
            // لقطة لحقول الأسطر الجديدة قبل المحاولة لإعادتها عند الفشل.
            var fresh = itemsMaterialized
                .Where(IsFreshNewLine)
                .Select(i => (i, i.ProductId, i.IsNewProduct, i.LinkedToProductId,
                    i.PendingVariants?.ToList(), i.PackagingId))
                .ToList();
            // المنتجات التي تُنشأ في هذه المحاولة.
            var createdProducts = new List<Models.Product>();
            // createdProducts is filled during the attempt. Its ids show which line links point at
            // products created by this failed attempt.
            var res = await UpdatePurchaseCoreAsync(purchaseId, itemsMaterialized, notes, expectedUpdatedAt,
                expectedChangesSignature, payment, drawer, createdProducts, header);
            // New lines are rolled back only when the save failed and there were fresh lines to
            // restore.
            if (!res.Item1 && fresh.Count > 0)
            {
                // التراجع يشمل الأسطر الجديدة والمنتجات المنشأة فقط
                // دون المسّ بالمطابَقة بنجاح.
                var createdIds = createdProducts.Select(p => p.Id).ToHashSet();
                foreach (var (item, id, isNew, linked, packs, packagingId) in fresh)
                {
                        // A line that is not a new product and points at an existing product not
                        // created in this attempt was matched to real stock, so it is left
                        // unchanged.
                        if (!item.IsNewProduct && item.ProductId.GetValueOrDefault() > 0
                            && !createdIds.Contains(item.ProductId!.Value))
                            continue; // مطابَق بنجاح — لا يُلمس
                        item.ProductId = id;
                        item.IsNewProduct = isNew;
                        item.LinkedToProductId = linked;
                        item.PendingVariants = packs;
                        item.PackagingId = packagingId;
                    }
            }
            if (!res.Item1)
            {
                // The change tracker is cleared so that entities left half-applied by the failed
                // save do not leak into the next operation on the shared context. Errors while
                // clearing are ignored so the original failure result is still returned.
                try { _context.ChangeTracker.Clear(); } catch { }
            }
            return res;
        }

        /// <summary>خطّاف لمحاكاة فشل التعديل في الاختبارات.</summary>
        internal static Func<AppDbContext, Task>? SimulateEditFailureForTest { get; set; }

        /// <summary>
        /// The old date and supplier are always recorded, even without a header change. A supplier
        /// change is planned before a date change, and each step stops once a blocking error
        /// exists.
        /// </summary>
        private async Task PlanHeaderAsync(Models.Purchase purchase, PurchaseSnapshot before, PurchaseEditPlan plan,
            PurchaseHeaderChange? header, Shared.Services.Drawer.ClosedShiftRef? oldShift)
        {
            plan.OldDate = purchase.PurchaseDate;
            plan.OldSupplierId = purchase.SupplierId;
            if (header == null || plan.BlockingError != null) return;
            await PlanPurchaseEditAsync(header, purchase, plan, before);
            if (plan.BlockingError != null) return;
            await PlanDateAsync(purchase, before, plan, header, oldShift);
        }
    }
}
