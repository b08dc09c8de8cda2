/*
 * Plans the move of a purchase invoice to another supplier and previews how the move changes both
 * suppliers' balances. It also finds which products have no later purchases than a given invoice,
 * and reads one product's price fields. PlanPurchaseEditAsync reads plan.CreditTx, NewCredit,
 * MoneyChangesFrom, Changes and Warnings, so the planner must fill these before calling it. All
 * reads are untracked, so nothing here is saved to the database.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using pos_app.Models;
using pos_app.Shared.Services.DocumentDelete;
using pos_app.Shared.Services.DocumentEdit;
using pos_app.Shared.Services.PurchaseEdit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace pos_app.Shared.Services
{
    // تعريف الخدمة الخاصة بالمشتريات
    public partial class PurchaseService : IPurchaseService
    {
        /// <summary>يضيف إلى خطة تعديل فاتورة المشتريات ترحيلها إلى مورد آخر إن تغيّر المورد، مع أسطر المعاينة.</summary>
        public async Task PlanPurchaseEditAsync(PurchaseHeaderChange header, Models.Purchase purchase, PurchaseEditPlan plan, PurchaseSnapshot before)
        {
            // هل المورد تغيّر؟
            if (header.NewSupplierId != null && header.NewSupplierId.Value != purchase.SupplierId)
            {
                int wanted = header.NewSupplierId.Value;
                int oldId = purchase.SupplierId;
                // جلب المورد القديم والجديد
                var rows = await _context.Suppliers.AsNoTracking()
                    .Where(s => s.Id == wanted || s.Id == oldId)
                    .Select(s => new { s.Id, s.Name, s.Balance, s.IsActive })
                    .ToListAsync();
                // مشتريات تُرحَّل إلى مورد غير موجود
                var newS = rows.FirstOrDefault(s => s.Id == wanted);
                // When the target supplier row is missing, only BlockingError is set, and the
                // other supplier fields on the plan stay unchanged.
                if (newS == null) { plan.BlockingError = DocumentEditPlanner.MoveTargetGoneMessage(customerSide: false); }
                else
                {
                    // The old supplier may be missing; its name is then null and its balance
                    // counts as 0.
                    var oldS = rows.FirstOrDefault(s => s.Id == oldId);
                    plan.NewSupplierId = newS.Id;
                    plan.NewSupplierName = newS.Name;
                    plan.OldSupplierName = oldS?.Name;
                    plan.OldSupplierBalance = oldS?.Balance ?? 0m;
                    plan.NewSupplierBalance = newS.Balance;
                    // The old supplier loses the invoice's prior credit, if a credit transaction
                    // existed; for example, a credit of 150 gives a delta of -150.
                    plan.OldSupplierDelta = -(before.HasCreditTx ? before.Credit : 0m);
                    // Delete drops the credit, and Insert keeps it; any other action keeps it only
                    // if a credit transaction existed before. For example, with Insert and a
                    // NewCredit of 200, the new supplier's delta is 200.
                    bool creditStays = plan.CreditTx != LedgerAction.Delete
                        && (plan.CreditTx == LedgerAction.Insert || before.HasCreditTx);
                    plan.NewSupplierDelta = creditStays ? plan.NewCredit : 0m;
                    var del = new DocumentDeleteService(_context);
                    // The snapshot is taken from the delete service's edit loader, and the plan
                    // keeps only its second item.
                    var snap = await del.LoadForEditAsync(new DeleteTarget(DeleteTargetKind.Purchase, purchase.Id));
                    plan.MovedSnapshot = snap?.Item2;
                    // أسطر الترحيل في المعاينة
                    var logs = new List<string> { DocumentEditPlanner.MoveLine(customerSide: false, plan.OldSupplierName, plan.NewSupplierName) };
                    // A balance line is added only for a nonzero delta, and it shows the balance
                    // plus the delta; for example, 500 + (-150) = 350.
                    if (plan.OldSupplierDelta != 0)
                        logs.Add($"دينك للمورد «{plan.OldSupplierName}» {DocumentEditPlanner.Signed(plan.OldSupplierDelta)} فيصير "
                            + DocumentDeleteRules.BalanceWords(plan.OldSupplierBalance + plan.OldSupplierDelta, false));
                    if (plan.NewSupplierDelta != 0)
                        logs.Add($"دينك للمورد «{plan.NewSupplierName}» {DocumentEditPlanner.Signed(plan.NewSupplierDelta)} فيصير "
                            + DocumentDeleteRules.BalanceWords(plan.NewSupplierBalance + plan.NewSupplierDelta, false));
                    // The insert index is clamped to the count, because InsertRange throws when
                    // the index is past the end of the list.
                    plan.Changes.InsertRange(Math.Min(plan.MoneyChangesFrom, plan.Changes.Count), logs);
                    // Warnings that begin with this fixed prefix are removed, using an ordinal
                    // comparison.
                    plan.Warnings.RemoveAll(w => w.StartsWith("رصيد المورد سيصبح سالباً", StringComparison.Ordinal));
                }
            }
        }

        /// <summary>
        /// المنتجات التي لا تشملها مشتريات أحدث من هذه الفاتورة، بعد طيّ المنتجات المدموجة إلى ورثتها.
        /// </summary>
        public async Task<HashSet<int>> OldProductIdsAsync(IEnumerable<int> productIds, Models.Purchase purchase)
        {
            // Duplicate ids are removed first; for empty input, the method returns an empty set
            // before any database call.
            var ids = productIds.Distinct().ToList();
            if (ids.Count == 0) return new HashSet<int>();
            var heirs = await MergedHeirs.LoadAsync(_context);
            var family = heirs.WithFolded(ids.Select(heirs.HeirOf));
            // A purchase counts as newer when its date is later, or when the date is equal and its
            // Id is higher; for example, on the same day, purchase 12 is newer than purchase 10.
            var date = purchase.PurchaseDate; var id = purchase.Id;
            // تحسين NO-TRACKING: للقراءة فقط
            var newerHeirs = (await _context.PurchaseItems.AsNoTracking()
                .Join(_context.Purchases.AsNoTracking(),
                    i => i.PurchaseId, p => p.Id,
                    (i, p) => new { i, p })
                .Where(x => family.Contains(x.i.ProductId) && x.p.Id != id
                    && (x.p.PurchaseDate > date || (x.p.PurchaseDate == date && x.p.Id > id)))
                .Select(x => x.i.ProductId)
                .Distinct()
                .ToListAsync())
                .Select(heirs.HeirOf).ToHashSet();
            // newerHeirs holds heir ids, so an input id survives only if it is in the family and
            // no newer purchase maps to it.
            return ids.Where(pid => family.Contains(pid) && !newerHeirs.Contains(pid)).ToHashSet();
        }

        /// <summary>حالة توقيع المنتج للتحقق الأخير (مقروءة خفيفاً بمفاتيح المطابقة نفسها).</summary>
        private async Task<ProductPriceState?> LoadProductPriceStateAsync(int productId)
        {
            // تحسين NO-TRACKING: توقيع الإصدار (مفاتيح المطابقة) للقراءة فقط
            var p = await _context.Products.AsNoTracking()
                .Where(p => p.Id == productId)
                .Select(p => new { p.Id, p.Barcode, p.Name, p.Quantity, p.PurchasePrice, p.SalePrice, p.IsFixedPrice })
                .FirstOrDefaultAsync();
            // The method returns null when no product has this id.
            return p == null ? null
                : new ProductPriceState(p.Id, p.Barcode, p.Name, p.Quantity, p.PurchasePrice, p.SalePrice, p.IsFixedPrice);
        }

    }
}
