/*
 * Reads one audit's unapplied lines in a single no-tracking query, then applies each line to
 * inventory one at a time through ApplyAuditToInventoryAsync. Lines whose stock moved after
 * counting are skipped and their ids collected. Every exit, including early ones, returns the same
 * outcome object with whatever counters it has reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Threading.Tasks;
using pos_app.Models;

namespace pos_app.Shared.Services
{
    public partial class InventoryAuditService : IInventoryAuditService
    {
        #region المطابقة التلقائية

        /// <summary>
        /// مطابقة العدّات القديمة تلقائياً لجرد مفتوح — كل سطر غير مرحَّل يُرحَّل للمخزون،
        /// أو يُترك معلّقاً إن تحرك المخزون بعد العدّ.
        /// </summary>
        /// <returns>(Applied عدد المطابقين، Pending العدد المتروك، ConnectionLost خطأ اتصال،
        /// PendingItemIds السطور المتروكة)</returns>
        public async Task<LegacyAutoApplyOutcome> AutoApplyLegacyAsync(int auditId)
        {
            var outcome = new LegacyAutoApplyOutcome();
            List<LegacyRow> rows;
            try
            {
                // الجرد المفتوح فقط
                var auditStatus = await _context.InventoryAudits.AsNoTracking()
                    .Where(a => a.Id == auditId).Select(a => a.Status).FirstOrDefaultAsync();
                // A missing audit gives a null status, so it returns here with nothing counted.
                if (auditStatus != "مفتوح")
                    return outcome;

                // Inactive products and applied lines are excluded; ordering by Id fixes
                // processing order, and the live product quantity is read once here, before any
                // line is applied.
                rows = await (from i in _context.InventoryAuditItems.AsNoTracking()
                              join p in _context.Products.AsNoTracking() on i.ProductId equals p.Id
                              where i.InventoryAuditId == auditId && !i.IsApplied && p.IsActive
                              orderby i.Id
                              select new LegacyRow(i.Id, i.ProductName, i.StockAtCount, i.CurrentQuantity, p.Quantity))
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                // Clearing the tracker drops any half-loaded state; its own failure is swallowed
                // so the original exception decides the result.
                try { _context.ChangeTracker.Clear(); } catch { }
                outcome.ConnectionLost = DocumentNumberRule.IsConnectionError(DocumentNumberRule.ErrorText(ex));
                // Any other error counts as exactly one failure, since no row was reached.
                if (!outcome.ConnectionLost)
                    outcome.Failed = 1;
                return outcome;
            }

            if (rows.Count == 0)
                return outcome;

            // One bulk security context covers all applies and is disposed after the loop, even on
            // break.
            using (WhatsAppService.Instance.BeginBulkSecurityContext(
                $"جرد — مطابقة عدّات قديمة تلقائياً عند فتح الجرد (Audit#{auditId})", CurrentCounterName(), null))
            {
                foreach (var row in rows)
                {
                    // إن تحرك المخزون بعد العد (كشف فارق) → يترك في القسم المعزول
                    if (StockMovedSinceCount(row.Live, row.StockAtCount, row.Current))
                    {
                        outcome.Pending++;
                        outcome.PendingItemIds.Add(row.Id);
                        continue;
                    }

                    // Each line is applied separately, so lines that succeeded earlier stay
                    // applied if a later one fails.
                    var (ok, msg) = await ApplyAuditToInventoryAsync(row.Id, LegacyAutoMethod);
                    if (ok) outcome.Applied++;
                    else if (msg.StartsWith("تعذّر الوصول", StringComparison.Ordinal))
                    {
                        // Stopping here leaves the remaining lines uncounted in Applied, Pending
                        // and Failed.
                        outcome.ConnectionLost = true;
                        break;
                    }
                    else outcome.Failed++;
                }
            }
            return outcome;
        }

        #endregion
    }
    // ⬆️ نهاية InventoryAuditService
}
