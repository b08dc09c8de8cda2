/*
 * Plans and applies a supplier invoice's date change, logs a move to another supplier, and turns
 * new invoice lines into stock products. A date edit is resolved against today and inserted among
 * the plan's change lines. When the date carries the invoice's cash from one closed shift to
 * another, the whole amount is planned as a shift move and later written as ledger rows. On save,
 * lines are first reconciled against existing stock and stop on any flagged line. New lines then
 * become active products with packagings and variants, existing products receive missing variants,
 * and created products are announced to management.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Screens.Purchases.ViewModels;
using pos_app.Shared.Services.Drawer;
using pos_app.Shared.Services.DocumentDelete;
using pos_app.Shared.Services.PurchaseEdit;
using pos_app.Shared.Services.DocumentEdit;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.DocumentChanges;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace pos_app.Shared.Services
{
    public partial class PurchaseService : IPurchaseService
    {
        /// <summary>
        /// Fills the plan's date, shift and drawer fields. It does nothing when no new date is
        /// given or the resolved date equals the current one, and it sets BlockingError when the
        /// date is rejected.
        /// </summary>
        private async Task PlanDateAsync(Purchase purchase, PurchaseSnapshot before, PurchaseEditPlan plan,
            PurchaseHeaderChange header, ClosedShiftRef? oldShift)
        {
            if (!header.NewDate.HasValue) return;
            // A null result means a date after today, so the save is blocked with a message and
            // nothing else in the plan is touched.
            var resolved = DocumentDateRule.ForEdit(header.NewDate, purchase.PurchaseDate, DateTime.Now);
            if (resolved is null) { plan.BlockingError = "لا يُحفظ مستندٌ بتاريخٍ لاحقٍ لليوم.\nاختر تاريخ اليوم أو يوماً سابقاً."; return; }
            if (resolved.Value == purchase.PurchaseDate) return; // لا تغيّر فعلي
            plan.NewDate = resolved;
            plan.OldShift = oldShift;
            // NewShift is the closed shift of the invoice's user on the new day; it stays null
            // when that day has none.
            plan.NewShift = await DrawerLedger.TryFindClosedShiftAsync(_context, purchase.UserId, resolved.Value);
            // The date line goes before the money lines, and Math.Min keeps the index valid: with
            // MoneyChangesFrom 3 and only 2 lines, it is inserted at 2, the end.
            plan.Changes.Insert(Math.Min(plan.MoneyChangesFrom, plan.Changes.Count),
                DocumentEditPlanner.DateLine(purchase.PurchaseDate, resolved.Value));

            var owner = DrawerLedger.Owner(purchase.UserId);
            // Same shift: the edit's drawer delta is applied on the new date. The old shift is
            // attached only when there is a nonzero delta to book against it.
            if (!plan.MovesShift)
            {
                // نقلٌ داخل نفس التاريخ/النوبة: الصندوق يُصلَّح على التاريخ الجديد مباشرةً
                plan.Drawer = new DrawerImpact(plan.DrawerDelta, owner, resolved.Value,
                    plan.DrawerDelta != 0 ? oldShift : null);
                return;
            }
            // ينتقل هذا المال بأكمله بين نوبتين مُقفلتين
            var cashOld = -DocumentDeleteRules.DrawerDelta(new DeletedDocumentSnapshot
                { Kind = "Purchase", PaymentMethod = before.PaymentMethod, Total = before.Total, Cash = before.Cash });
            var cashNew = cashOld + plan.DrawerDelta;
            // The direct impact is zeroed because cashNew already holds the edit's delta, which
            // reaches the drawer only through the shift-move rows. Applying it here too would
            // count it twice.
            plan.Drawer = new DrawerImpact(0, owner, resolved.Value, null);
            var drawerDoc = DrawerDocumentOf(purchase);
            // Cash already pinned to this document in the old shift is passed on, so the move plan
            // can account for it.
            var pinned = await DrawerLedger.PinnedCashAsync(_context, drawerDoc, oldShift, false);
            plan.ShiftMove = DrawerRules.PlanShiftMove(cashOld, cashNew, pinned, owner, purchase.PurchaseDate, resolved.Value, oldShift, plan.NewShift);
            // A null area adds no change line or warning, but ShiftMove stays planned.
            var area = EditAreaRules.ShiftMove(oldShift != null, plan.NewShift != null, cashOld, cashNew, plan.ShiftMove.Pinned);
            if (area is null) return;
            plan.Changes.Add(area.Text);
            plan.Warnings.Add(DocumentEditPlanner.ShiftMoveWarning(oldShift, plan.NewShift));
        }

        /// <summary>
        /// Writes an audit entry only when the invoice changed supplier and a before snapshot
        /// exists; otherwise it does nothing.
        /// </summary>
        private async Task LogMovedAsync(Purchase purchase, PurchaseEditPlan plan)
        {
            if (!plan.Moved || plan.MovedSnapshot is null) return;
            var record = new DocumentEditRecord
            {
                DocKind = "Purchase", Number = purchase.PurchaseNumber, Before = plan.MovedSnapshot,
                MovedFromPartyId = plan.OldSupplierId, MovedFromPartyName = plan.OldSupplierName,
                MovedToPartyId = plan.NewSupplierId, MovedToPartyName = plan.NewSupplierName,
                OldPartyDelta = plan.OldSupplierDelta
            };
            // The entry is filed under the old supplier's id and carries the serialized record
            // with both parties and the old party's delta.
            await AuditService.LogWithContextAsync(_context, "DocumentMoved", "Supplier",
                plan.OldSupplierId, purchase.PurchaseNumber, DocumentEditPlanner.SerializeRecord(record));
        }

        /// <summary>
        /// The supplier name is null when Supplier is not loaded.
        /// </summary>
        private static DrawerDocument DrawerDocumentOf(Purchase purchase)
            => new("Purchase", purchase.Id, purchase.PurchaseNumber, purchase.Supplier?.Name);

        /// <summary>
        /// Needs plan.NewDate to be set, as PlanDateAsync does for a real date change. The reason
        /// text names the old and new days, and the result is whatever the ledger reports.
        /// </summary>
        private bool AddShiftMoveRows(Purchase purchase, PurchaseEditPlan plan, DateTime now)
        {
            var reason = "نُقل تاريخه من " + DocumentDeleteRules.Day(plan.OldDate)
                + " إلى " + DocumentDeleteRules.Day(plan.NewDate!.Value);
            return DrawerLedger.AddShiftMove(_context, plan.ShiftMove, DrawerDocumentOf(purchase), reason, now);
        }

        /// <summary>لم يتغيّر في المستند شيءٌ سوى الطرف/التاريخ.</summary>
        private static bool HeaderOnly(PurchaseEditPlan plan)
            => !plan.PaymentChanged && plan.DeltaTotal == 0 && plan.DeltaCredit == 0
               && plan.StockTouchedCount == 0 && !plan.NotesChanged
               && plan.Products.All(p => !p.HasAnyChange);

        /// <summary>المكان الذي يعود إليه التركيز عند النجاح: التاريخ فقط، أو الطرف فقط.</summary>
        private static string? HeaderFocus(PurchaseEditPlan plan) =>
            HeaderOnly(plan)
            && plan.DateChanged != plan.Moved
                ? plan.DateChanged ? "Date" : "Owner"
                : null;

        /// <summary>
        /// Test hook called with each created product before its notification is sent.
        /// </summary>
        internal static Action<Product>? ProductAddAlertForTest { get; set; }

        private static void AlertCreatedProducts(IEnumerable<Product> created)
        {
            // A fixed default name is used when no user is signed in.
            var userName = App.CurrentUser?.Username ?? "المدير الافتراضي";
            // One notification goes out per created product, with no aggregation.
            foreach (var product in created)
            {
                ProductAddAlertForTest?.Invoke(product);
                WhatsAppService.Instance.NotifyProductAdd(product, userName, null);
            }
        }

        /// <summary>ملخّصٌ لسطرٍ جديد — مقرونٌ بمكان الخلل ليعرفه صاحب القرار</summary>
        internal static string? NewLineProblem(PurchaseInvoiceItemViewModel item)
        {
            // Both a barcode and a name are required before any dead-barcode check.
            if (string.IsNullOrWhiteSpace(item.Barcode) || string.IsNullOrWhiteSpace(item.ProductName))
                return "الصنف الجديد يحتاج باركوداً واسماً";
            // صيغةُ الحذف صارت باركوداً لـ«صنفٍ ميت» — كتابتُه تُلحقه بهيكلٍ بلا اسم
            if (DeadBarcode.IsDead(item.Barcode.Trim())
                || (item.PendingVariants ?? new()).Any(v => DeadBarcode.IsDead((v.Barcode ?? string.Empty).Trim())))
                return "هذا الباركود صيغةُ صنفٍ محذوف — لا يُستعمل. اكتب باركود الصنف الأصلي";
            // Null means the line can be created; a string is the message shown for it.
            return null;
        }

        // ====================================================================================
        // === إنشاء منتج جديد للمخزن عند تسجيل فاتورة === 
        // ====================================================================================
        private async Task<bool> MaterializeNewLinesAsync(List<PurchaseInvoiceItemViewModel> itemsList,
            InventorySettings minimumSettings, Action<PurchaseInvoiceItemViewModel, string> Problem,
            Func<PurchaseInvoiceItemViewModel, string> NameOf,
            List<(int Index, string Label, string Problem)> problems, List<Product> createdProducts,
            List<string> autoLinked, Action<string> Mark, int attempt)
        {
            // Every line is sent with its index, so each decision maps back to
            // itemsList[decision.Index]. A ProductService is created on the shared context when
            // none was injected.
            var decisions = await PurchaseLineReconciler.DecideAsync(_productService ?? new ProductService(_context),
                itemsList.Select((it, idx) => new LineFacts(idx, it.ProductId, it.Barcode, it.ProductName,
                    it.IsNewProduct, it.LinkedToProductId,
                    (it.PendingVariants ?? new()).Select(v => (v.Barcode, v.VariantName)).ToList())).ToList(), allowNew: true);
            // Variants for existing products are held here and attached only after all new
            // products are saved.
            var attachLater = new List<(PurchaseInvoiceItemViewModel Row, List<(string Barcode, string Name)> Variants)>();
            foreach (var decision in decisions)
            {
                var item = itemsList[decision.Index];
                switch (decision.Action)
                {
                    // The row now points at the matched product and drops its new-product state.
                    // Any variants still to create are deferred.
                    case LineLinkAction.LinkExisting:
                        // المتغيّرات الناقصة تُلحَق بالصنف بعد إنشاء الأصناف الجديدة
                        item.ProductId = decision.Product!.Id;
                        item.IsNewProduct = false;
                        item.LinkedToProductId = null;
                        item.PendingVariants = null;
                        if (decision.VariantsToCreate.Count > 0)
                            attachLater.Add((item, decision.VariantsToCreate));
                        autoLinked.Add($"«{NameOf(item)}» ← «{decision.Product.Name}»");
                        break;
                    case LineLinkAction.MarkNew:
                        item.IsNewProduct = true;
                        break;
                    case LineLinkAction.Keep:
                        // Keep: a row marked new for which the reconciler found a product becomes
                        // an existing-product row.
                        if (decision.Product != null && item.IsNewProduct)
                        {
                            item.IsNewProduct = false;
                            item.LinkedToProductId = null;
                        }
                        // A row that is still new takes the decision's variant list as its pending
                        // variants, or null when the list is empty.
                        if (item.IsNewProduct)
                            item.PendingVariants = decision.VariantsToCreate.Count > 0
                                ? decision.VariantsToCreate.Select(v => new ProductVariant { Barcode = v.Barcode, VariantName = v.VariantName }).ToList()
                                : null;
                        // صنفٌ موجود: تُلحَق به المتغيّرات الجديدة
                        else if (item.ProductId is > 0 && decision.VariantsToCreate.Count > 0)
                            attachLater.Add((item, decision.VariantsToCreate));
                        break;
                    // Flagged lines are only reported here, so every line gets its message before
                    // the check below.
                    case LineLinkAction.Attention:
                        Problem(item, decision.Reason!);
                        break;
                }
            }
            // Any recorded problem stops the run before a single product is written.
            if (problems.Count > 0) return false;
            Mark("مطابقة_المخزون");

            // Test hook that lets a test change the database between reconciliation and creation
            // for the given attempt.
            if (SimulateBarcodeRaceForTest != null) await SimulateBarcodeRaceForTest(_context, attempt);
            foreach (var item in itemsList.Where(i => i.IsNewProduct))
            {
                {
                    // Stops at the first bad line, but products saved for earlier rows in this
                    // loop are already written.
                    if (NewLineProblem(item) is { } wrongId) { Problem(item, wrongId); return false; }
                    Product parentProduct;
                    // A line linked to another product adds its barcode as an unnamed variant of
                    // that product instead of creating one.
                    if (item.IsLinkedToProduct && item.LinkedToProductId.HasValue)
                    {
                        var parentProductId = item.LinkedToProductId.Value;
                        parentProduct = await _context.Products.FirstOrDefaultAsync(p => p.Id == parentProductId && p.IsActive);
                        if (parentProduct == null)
                        {
                            Problem(item, "الصنف الذي اختير ليكون النوعُ فيه لم يعد في المخزون — اختر غيره أو أضف السطر صنفاً مستقلاً");
                            return false;
                        }
                        await AttachVariantsAsync(parentProduct, new[] { (item.Barcode.Trim(), (string?)null) });
                        await _context.SaveChangesAsync();
                        item.ProductId = parentProduct.Id;
                        continue;
                    }
                    // A pack count of zero or less counts as 1. With UnitPrice 120, SalePrice 150
                    // and 12 units, the piece prices are 10.000 to buy and 12.50 to sell.
                    var groupedPackagingUnits = item.PackagingUnits > 0 ? item.PackagingUnits : 1;
                    var unitPurchasePrice = Math.Round(item.UnitPrice / groupedPackagingUnits, 3);
                    var unitSalePrice = Math.Round(item.SalePrice / groupedPackagingUnits, 2);
                    // تحرير كل الباركودات التي تحمل هذه الصيغة قبل الإنشاء (المتغيّرات تدخل قائمة المرشحين أيضاً)
                    await DeadBarcodeHolders.FreeAsync(_context,
                        new[] { item.Barcode }.Concat((item.PendingVariants ?? new()).Select(v => v.Barcode)), 0);
                    parentProduct = new Product
                    {
                        Barcode = item.Barcode.Trim(),
                        Name = item.ProductName.Trim(),
                        Quantity = 0,
                        PurchasePrice = unitPurchasePrice,
                        SalePrice = unitSalePrice,
                        MinimumQuantity = minimumSettings.NewProductMinimumQuantity(
                            string.IsNullOrWhiteSpace(item.PendingPackagingName) || !(item.PendingPackagingUnits > 1)
                                ? 1
                                : item.PendingPackagingUnits.Value),
                        IsActive = true,
                        IsQuick = false,
                        CreatedAt = DateTime.Now,
                        UpdatedAt = DateTime.Now
                    };
                    await _context.Products.AddAsync(parentProduct);
                    // Saved now so the generated Id exists for the packagings and variants.
                    await _context.SaveChangesAsync();
                    item.ProductId = parentProduct.Id;
                    createdProducts.Add(parentProduct);
                    // With a named pack, a piece packaging is added first, then the pack priced as
                    // piece price times units: 12.50 × 6 gives 75.00.
                    if (!string.IsNullOrWhiteSpace(item.PendingPackagingName) && item.PendingPackagingUnits > 1)
                    {
                        await _context.ProductPackagings.AddAsync(new ProductPackaging
                        {
                            ProductId = parentProduct.Id, Name = "قطعة", UnitsCount = 1,
                            SalePrice = unitSalePrice, IsDefault = false, SortOrder = 0
                        });
                        await _context.ProductPackagings.AddAsync(new ProductPackaging
                        {
                            ProductId = parentProduct.Id, Name = item.PendingPackagingName,
                            UnitsCount = item.PendingPackagingUnits.Value,
                            SalePrice = Math.Round(unitSalePrice * item.PendingPackagingUnits.Value, 2),
                            IsDefault = false, SortOrder = 1
                        });
                        await _context.SaveChangesAsync();
                    }
                    else
                    {
                        // Without a usable pack, only the single-piece packaging is created.
                        await _context.ProductPackagings.AddAsync(new ProductPackaging {
                            ProductId = parentProduct.Id, Name = "قطعة", UnitsCount = 1,
                            SalePrice = unitSalePrice, IsDefault = false, SortOrder = 0
                        });
                        await _context.SaveChangesAsync();
                    }
                    // The product becomes a group named after itself, and each pending variant is
                    // stored against its Id.
                    if (item.PendingVariants != null && item.PendingVariants.Count > 0)
                    {
                        // صنفٌ ذو متغيّرات: يصير مجموعةً باسمه
                        parentProduct.IsGrouped = true;
                        parentProduct.GroupName = parentProduct.Name;
                        _context.Products.Update(parentProduct);
                        foreach (var v in item.PendingVariants)
                            await _context.ProductVariants.AddAsync(new ProductVariant { ProductId = parentProduct.Id, Barcode = v.Barcode, VariantName = v.VariantName });
                        await _context.SaveChangesAsync();
                    }
                }
            }
            // Deferred variants are attached only if the product still exists and is active;
            // otherwise they are skipped.
            foreach (var (item, variants) in attachLater)
            {
                var att = await _context.Products.FirstOrDefaultAsync(p => p.Id == item.ProductId!.Value && p.IsActive);
                if (att != null)
                {
                    await AttachVariantsAsync(att, variants);
                    await _context.SaveChangesAsync();
                }
            }
            Mark("منتجات_جديدة");
            // Packagings are ensured after creation, so every line, including new ones, has a
            // ProductId.
            await PurchasePackagingEnsurer.EnsureAsync(_context, itemsList);
            Mark("تعبئات_الورقة");
            return true;
        }

        /// <summary>
        /// Falls back to the barcode, then a placeholder, when the name is blank.
        /// </summary>
        internal static string LineName(PurchaseInvoiceItemViewModel it)
            => !string.IsNullOrWhiteSpace(it.ProductName) ? it.ProductName.Trim() : it.Barcode ?? "بلا اسم";

        /// <summary>
        /// Uses the same fallbacks as LineName.
        /// </summary>
        internal static string LineLabel(PurchaseInvoiceItemViewModel it)
            => !string.IsNullOrWhiteSpace(it.ProductName) ? it.ProductName.Trim() : it.Barcode ?? "بلا اسم";

        /// <summary>
        /// Holds a product's identity, stock quantity, prices and fixed-price flag together.
        /// </summary>
        private sealed record ProductPriceState(int Id, string Barcode, string Name, double Quantity,
            decimal PurchasePrice, decimal SalePrice, bool IsFixedPrice);
    }
}
