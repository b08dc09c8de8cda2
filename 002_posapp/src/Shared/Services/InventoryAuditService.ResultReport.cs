/*
 * Builds a stock count's result report from untracked reads: the count, its lines in Id order, and
 * the names and barcodes of those lines' active products. It then tags lines whose product was
 * merged into another. Any exception clears the context's change tracker and becomes an Arabic
 * message, worded by whether the failure looks like a lost connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services
{
    public partial class InventoryAuditService : IInventoryAuditService
    {
        /// <summary>
        /// يجهّز تقرير نتيجة الجرد: يحمّل الجرد وبنوده، ويُكمل اسم الصنف وباركوده
        /// من الأصناف الفعّالة، ويُلحق علامة الدمج بالبنود المدموجة في صنف آخر.
        /// </summary>
        public async Task<(StocktakeResultReport? Report, string Error)> GetResultReportAsync(int auditId)
        {
            try
            {
                var audit = await _context.InventoryAudits
                    .AsNoTracking()
                    .FirstOrDefaultAsync(a => a.Id == auditId);
                if (audit == null)
                    return (null, "الجرد غير موجود — أعد فتح نافذة الجرد");

                // Ordering by Id keeps the report's lines in the order they were entered.
                var items = await _context.InventoryAuditItems
                    .AsNoTracking()
                    .Where(i => i.InventoryAuditId == auditId)
                    .OrderBy(i => i.Id)
                    .ToListAsync();

                // The inner join plus the IsActive filter means a line whose product is inactive
                // or missing keeps the name and barcode it already holds.
                var productRows = await (from i in _context.InventoryAuditItems.AsNoTracking()
                                         where i.InventoryAuditId == auditId
                                         join p in _context.Products.AsNoTracking() on i.ProductId equals p.Id
                                         where p.IsActive
                                         select new { i.Id, p.Name, p.Barcode }).ToListAsync();

                // Keying lines by Id lets each joined row find its loaded line directly. The lines
                // are untracked, so these edits change only the report, never the database.
                var itemsById = new Dictionary<int, InventoryAuditItem>(items.Count);
                foreach (var item in items)
                    itemsById[item.Id] = item;

                foreach (var row in productRows)
                {
                    if (itemsById.TryGetValue(row.Id, out var item))
                    {
                        // A blank product name or barcode never overwrites the value already on
                        // the line.
                        if (!string.IsNullOrWhiteSpace(row.Name))
                            item.ProductName = row.Name;
                        if (!string.IsNullOrWhiteSpace(row.Barcode))
                            item.ProductBarcode = row.Barcode;
                    }
                }

                var mergeState = await GetMergeStateAsync(auditId);
                foreach (var item in items)
                {
                    // Absorbed returns a nullable pair, and only its second element is passed to
                    // the suffix builder.
                    var absorbed = mergeState.Absorbed(item.ProductId);
                    if (absorbed.HasValue)
                        item.ProductName += StocktakeProductLine.AbsorbedSuffix(absorbed.Value.Item2);
                }

                return (StocktakeResultReport.Build(audit, items), string.Empty);
            }
            catch (Exception ex)
            {
                try
                {
                    // Clearing is wrapped on its own so that a failure here cannot replace the
                    // error being reported.
                    _context.ChangeTracker.Clear();
                }
                catch { }

                // The exception's text alone decides between the connection message and the
                // generic one.
                if (DocumentNumberRule.IsConnectionError(DocumentNumberRule.ErrorText(ex)))
                    return (null,
                        "تعذّر الوصول إلى قاعدة البيانات — لم يُجهَّز تقرير نتيجة الجرد.\n" +
                        "تحقّق من الاتصال بالخادم ثم أعد المحاولة.");
                return (null, "تعذّر تجهيز تقرير نتيجة الجرد: " + ex.Message);
            }
        }
    }
}
