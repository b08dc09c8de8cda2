/*
 * Reads and writes supplier purchase invoices through one AppDbContext. Read methods use
 * no-tracking queries that filter by date range, supplier, payment method or free text, build list
 * rows, or pick a product's newest invoice line. CreatePurchaseAsync wraps CreatePurchaseOnceAsync
 * in a retry loop that snapshots the item view models, clears the change tracker and restores the
 * snapshot after each failed attempt, and records the count in LastSaveAttempts.
 * FindRecentSameItemsAsync compares quantity signatures of recently created invoices with new
 * lines to spot duplicates. Static helpers raise notifications on the WPF dispatcher and append
 * post-commit failures to error.log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Screens.Purchases.ViewModels;
using pos_app.Shared.Services.Drawer;

namespace pos_app.Shared.Services
{
    /// <summary>إنشاء/تعديل/إرجاع/حذف فواتير الشراء.</summary>
    public partial class PurchaseService : IPurchaseService
    {
        /// <summary>
        /// Shared by every method here; CreatePurchaseAsync clears this context's change tracker
        /// after every failed attempt, so anything else tracked on it at that moment is dropped as
        /// well.
        /// </summary>
        private readonly AppDbContext _context;
        private readonly IProductService _productService;
        public PurchaseService(AppDbContext context, IProductService productService)
        {
            _context = context;
            _productService = productService;
        }

        /// <summary>
        /// Either bound may be null, which leaves that side of the range open; both null returns
        /// every purchase with its supplier and items.
        /// </summary>
        public async Task<List<Purchase>> GetPurchasesByDateRangeAsync(DateTime? fromDate, DateTime? toDate)
        {
            var query = _context.Purchases
                .AsNoTracking()
                .Include(p => p.Supplier)
                .Include(p => p.Items)
                .AsQueryable();

            if (fromDate.HasValue)
            {
                // Truncating to midnight makes the lower bound include the whole first day
                // whatever time of day the caller passed.
                var startDate = fromDate.Value.Date;
                query = query.Where(p => p.PurchaseDate >= startDate);
            }

            if (toDate.HasValue)
            {
                // The upper bound becomes midnight of the following day and is compared with <, so
                // a toDate of 14:30 still includes purchases made at 23:59 that day.
                var toExclusive = toDate.Value.Date.AddDays(1);
                query = query.Where(p => p.PurchaseDate < toExclusive);
            }

            // Newest first; purchases sharing the same date have no further ordering here.
            return await query.OrderByDescending(p => p.PurchaseDate).ToListAsync();
        }

        public async Task<List<PurchaseListRow>> GetPurchaseListAsync()
        {
            // Projected on the server into PurchaseListRow, so only the listed columns and an item
            // count travel, not the item rows; Id breaks ties between purchases with the same
            // date.
            return await _context.Purchases
                .AsNoTracking()
                .OrderByDescending(p => p.PurchaseDate)
                .ThenByDescending(p => p.Id)
                .Select(p => new PurchaseListRow(
                    p.Id, p.PurchaseNumber, p.PurchaseDate,
                    p.Supplier != null ? p.Supplier.Name : null,
                    p.Items.Count, p.TotalAmount))
                .ToListAsync();
        }

        public async Task<List<Purchase>> SearchPurchasesAsync(string searchText)
        {
            // searchText must not be null, since Trim is called on it directly; lowering both
            // sides makes the number and name match case-insensitive, while the phone is matched
            // as stored.
            string search = searchText.Trim().ToLower();
            return await _context.Purchases
                .AsNoTracking()
                .Include(p => p.Supplier)
                .Include(p => p.Items)
                .Where(p => p.PurchaseNumber.ToLower().Contains(search) || 
                           (p.Supplier != null && p.Supplier.Name.ToLower().Contains(search)) ||
                           (p.Supplier != null && p.Supplier.Phone != null && p.Supplier.Phone.Contains(search)))
                .OrderByDescending(p => p.PurchaseDate)
                .ToListAsync();
        }

        /// <summary>
        /// يُعيد (اسم المورد، تاريخ آخر فاتورة اشترى فيها الصنف، تكلفة الوحدة في هذه الفاتورة).
        /// اسم المورد = الحقل «المورد» المكتوب في الفاتورة.
        /// </summary>
        public async Task<(string SupplierName, DateTime? LastPurchaseDate, decimal? LastPurchasePrice)> GetLastPurchaseSupplierAsync(int productId)
        {
            // Takes the single newest line for the product: latest purchase date first, then the
            // higher PurchaseId when two invoices share a date. The name comes from the linked
            // supplier, else an empty string.
            var lastInfo = await _context.PurchaseItems
                .AsNoTracking()
                .Where(pi => pi.ProductId == productId)
                .OrderByDescending(pi => pi.Purchase!.PurchaseDate)
                .ThenByDescending(pi => pi.PurchaseId)
                .Select(pi => new {
                    SupplierName = pi.Purchase!.Supplier != null ? pi.Purchase.Supplier.Name : "",
                    PurchaseDate = (DateTime?)pi.Purchase.PurchaseDate,
                    Price        = (decimal?)pi.PurchasePrice
                })
                .FirstOrDefaultAsync();

            // For a product never purchased the query yields null and the result is ("", null,
            // null).
            return (lastInfo?.SupplierName ?? "",
                    lastInfo?.PurchaseDate,
                    lastInfo?.Price);
        }

        public async Task<Purchase?> GetPurchaseByIdAsync(int id)
        {
            // AsSplitQuery loads the supplier and the items with their products in separate SQL
            // queries instead of one joined result; returns null when no purchase has this id.
            return await _context.Purchases
                .AsNoTracking()
                .AsSplitQuery()
                .Include(p => p.Supplier)
                .Include(p => p.Items)
                .ThenInclude(i => i.Product)
                .FirstOrDefaultAsync(p => p.Id == id);
        }

        public async Task<List<Purchase>> GetPurchasesBySupplierAsync(int supplierId, string? paymentMethod = null)
        {
            // Loads the related Service rather than the Supplier, since all rows belong to the one
            // supplier given.
            var query = _context.Purchases
                .AsNoTracking()
                .Include(p => p.Service)
                .Where(p => p.SupplierId == supplierId);

            // A null or empty paymentMethod returns purchases of every payment method.
            if (!string.IsNullOrEmpty(paymentMethod))
            {
                query = query.Where(p => p.PaymentMethod == paymentMethod);
            }

            return await query.OrderByDescending(p => p.PurchaseDate).ThenByDescending(p => p.Id).ToListAsync();
        }

        /// <summary>
        /// حفظ فاتورة المشتريات مع إعادة المحاولة تلقائيًا عند الفشل.
        /// </summary>
        public async Task<(bool Success, string Message, Purchase? Purchase)> CreatePurchaseAsync(
            IEnumerable<PurchaseInvoiceItemViewModel> items,
            string invoiceNumber,
            int supplierId,
            decimal totalAmount,
            string paymentMethod,
            int? serviceId = null,
            string? notes = null,
            decimal cashAmount = 0,
            decimal creditAmount = 0,
            decimal serviceAmount = 0,
            DateTime? purchaseDate = null,
            DrawerChoice? drawer = null)
        {
            // التاريخ المُختار لا يتجاوز الآن + 5 دقائق.
            if (purchaseDate.HasValue && purchaseDate.Value > DateTime.Now.AddMinutes(5))
                return (false, Shared.Helpers.PurchaseDateRule.FutureMessage, null);
            // تاريخ المستند: التاريخ المُختار أو الآن.
            var documentDate = purchaseDate ?? DateTime.Now;

            // A null items sequence is treated as empty; the list is built once so every attempt
            // and every restore works on the same view-model objects.
            var itemsList = items?.ToList() ?? new List<PurchaseInvoiceItemViewModel>();

            // حالة الأصناف الأصلية — تُستعاد قبل إعادة المحاولة لأن الحفظ نفسه يُعدّل
            // هذه الخصائص.
            var originalProductIds = itemsList.Select(i => i.ProductId).ToArray();
            var originalIsNew = itemsList.Select(i => i.IsNewProduct).ToArray();
            var originalLinkedTo = itemsList.Select(i => i.LinkedToProductId).ToArray();
            // ToList gives each snapshot its own copy of the pending-variants list, so an attempt
            // that changes the item's list does not alter what gets restored.
            var originalPendingVariants = itemsList.Select(i => i.PendingVariants?.ToList()).ToArray();
            var originalPackagingIds = itemsList.Select(i => i.PackagingId).ToArray();

            // إعادة المحاولة تلقائيًا بعد الفشل — لا تطلب إغلاق الشاشة وإعادة الفتح.
            // محاولتان للإخفاق المؤقت، وحتى ثلاث محاولات لسباق الرقم التسلسلي.
            LastSaveAttempts = 0;
            int attempt = 1;
            // The loop leaves only through a return: success, an exception, or a failure that the
            // retry rule refuses.
            while (true)
            {
                LastSaveAttempts = attempt;
                (bool ok, string msg, Purchase? pur, bool retryNumber, bool retryable) r;
                try
                {
                    // The attempt number and whether the user chose a date are passed along with
                    // the resolved documentDate.
                    r = await CreatePurchaseOnceAsync(itemsList, invoiceNumber, supplierId, totalAmount,
                        paymentMethod, serviceId, notes, cashAmount, creditAmount, serviceAmount,
                        attempt, documentDate, purchaseDate.HasValue, drawer);
                }
                catch (Exception ex)
                {
                    // استثناء خارج CreatePurchaseOnceAsync: لا يبقى غير مُعالَج (خنق صامت في WPF) —
                    // نُسجّله ونُظهر رسالة + نُلغي المستند الجاري (ChangeTracker) دفاعيًا.
                    _context.ChangeTracker.Clear();
                    try
                    {
                        // A failure to write the log is swallowed so that the error message is
                        // still returned to the caller.
                        System.IO.File.AppendAllText("error.log",
                            $"\n[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] === PurchaseService: تعذّر بدء الحفظ ({invoiceNumber}) ===\n{ex}\n=== END ===\n");
                    }
                    catch { }
                    // A connection error gets the shared connection-lost message; any other
                    // exception shows its own message and says all operations were cancelled.
                    return (false, DocumentNumberRule.IsConnectionError(DocumentNumberRule.ErrorText(ex))
                            ? DocumentNumberRule.ConnectionLostMessage("فاتورة المشتريات")
                            : "خطأ في حفظ فاتورة المشتريات:\n" + ex.Message
                              + "\n\nتم إلغاء جميع العمليات", null);
                }
                // Success returns straight away, without clearing the tracker or restoring the
                // items.
                if (r.ok)
                {
                    // The suppliers ledger, treasury and invoice lists reload on this event.
                    if (r.pur != null)
                        RaiseOnUiThread(() => pos_app.Shared.Events.SupplierEvents.RaisePurchaseCompleted(r.pur), r.pur.PurchaseNumber);
                    return (true, r.msg, r.pur);
                }

                // محاولة لم تُنجز الفاتورة — نُلغي تغييراتها ونستعيد الحالة الأصلية للأصناف
                // قبل المحاولة التالية.
                _context.ChangeTracker.Clear();
                // Puts back ProductId, IsNewProduct, LinkedToProductId, PendingVariants and
                // PackagingId for each line by index, so the next attempt starts from the state
                // the screen supplied.
                for (int idx = 0; idx < itemsList.Count; idx++)
                {
                    itemsList[idx].ProductId = originalProductIds[idx];
                    itemsList[idx].IsNewProduct = originalIsNew[idx];
                    itemsList[idx].LinkedToProductId = originalLinkedTo[idx];
                    itemsList[idx].PendingVariants = originalPendingVariants[idx];
                    itemsList[idx].PackagingId = originalPackagingIds[idx];
                }
                // A retryable failure repeats only after attempt 1, giving at most two tries. A
                // number clash repeats after attempts 1 and 2, giving at most three, and only when
                // IsSystemNumber accepts the number with "P". Example: a clash on attempt 2 with
                // such a number retries; the same clash on attempt 3 stops.
                bool retry = (r.retryable && attempt < 2)
                          || (r.retryNumber && attempt < DocumentNumberRule.MaxSaveAttempts
                              && DocumentNumberRule.IsSystemNumber(invoiceNumber, "P"));
                // The message returned is the one from the last attempt.
                if (!retry) return (false, r.msg, null);
                attempt++;
            }
        }

        /// <summary>عداد محاولات الحفظ لآخر فاتورة شراء.</summary>
        public int LastSaveAttempts { get; private set; }

        /// <summary>خطّاف للاختبار فقط — null في الإنتاج.</summary>
        internal static Func<AppDbContext, int, Task>? SimulateBarcodeRaceForTest { get; set; }

        /// <summary>يُطلق الإشعار على UI thread: النداء المباشر من async قد يُكمل على غير
        /// thread الواجهة فيطلق OnPropertyChanged خارج UI thread.</summary>
        internal static void RaiseOnUiThread(Action raise, string documentNumber)
        {
            var notify = new Action(() =>
            {
                // The thread name is changed only while raise runs and is put back in finally,
                // even when raise throws.
                var prev = System.Threading.Thread.CurrentThread.Name;
                try
                {
                    System.Threading.Thread.CurrentThread.Name = "POS:Notify:" + documentNumber;
                    raise();
                }
                finally
                {
                    System.Threading.Thread.CurrentThread.Name = prev;
                }
            });
            // With no current Application there is no dispatcher, and the notification runs on the
            // calling thread.
            var app = Application.Current;
            var dispatcher = app?.Dispatcher;
            // لا يُمرَّر إلى الـ Dispatcher عند غيابه أو بدء إغلاقه أو إن كنا على خيطه.
            if (dispatcher == null || dispatcher.CheckAccess() || dispatcher.HasShutdownStarted)
            {
                notify();
                return;
            }
            // BeginInvoke queues the notification and returns without waiting, so the caller
            // continues before it has run.
            dispatcher.BeginInvoke(notify);
        }

        private static void LogAfterCommit(string stage, string invoiceNumber, Exception ex)
        {
            try
            {
                // Records a failure in a stage after the invoice was already committed; an error
                // while writing the log is ignored.
                System.IO.File.AppendAllText("error.log",
                    $"\n[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ⚠️ بعد التزام فاتورة {invoiceNumber} فشلت مرحلة «{stage}» (الفاتورة محفوظة): {ex}\n");
            }
            catch { }
        }

        /// <summary>كشف تكرار الفاتورة: إن وُجدت فاتورة شراء حُفظت خلال آخر
        /// Window تحمل نفس مجموعة الأصناف بنفس الكميات تُعاد.</summary>
        public async Task<Purchase?> FindRecentSameItemsAsync(
            IEnumerable<(int ProductId, decimal Quantity)> lines, DateTime now)
        {
            // The signature is keyed by product id, as its Keys show; lines giving an empty
            // signature never count as a duplicate.
            var sig = Shared.Helpers.DuplicateDocumentRule.Signature(lines);
            if (sig.Count == 0) return null;
            var since = now - Shared.Helpers.DuplicateDocumentRule.Window;
            var ids = sig.Keys.ToList();
            // SQL keeps only purchases created inside the window ending at now that share at least
            // one product; the exact comparison runs in memory on these candidates.
            var candidates = await _context.Purchases.AsNoTracking()
                .Include(p => p.Supplier)
                .Include(p => p.Items)
                .Where(p => p.CreatedAt >= since && p.CreatedAt <= now)
                .Where(p => p.Items.Any(i => ids.Contains(i.ProductId)))
                .OrderByDescending(p => p.CreatedAt)
                .ToListAsync();
            // Stored quantities are scaled to base units before comparing: 3 packs of 12 give 36,
            // and PackagingUnits of 0 or less counts as 1. Candidates are ordered newest first, so
            // the newest match is returned.
            return candidates.FirstOrDefault(c => Shared.Helpers.DuplicateDocumentRule.Same(
                sig, Shared.Helpers.DuplicateDocumentRule.Signature(
                    c.Items.Select(i => (i.ProductId, (decimal)i.Quantity
                        * (decimal)(i.PackagingUnits > 0 ? i.PackagingUnits : 1))))));
        }

        /// <summary>خطّاف للاختبار فقط — null في الإنتاج.</summary>
        internal static Func<AppDbContext, string, int, Task>? SimulateNumberRaceForTest { get; set; }

        /// <summary>ملاحظة الربط التلقائي التي تُضاف في رسالة النجاح.</summary>
        internal static string AutoLinkNote(List<string> autoLinked) => autoLinked.Count == 0 ? string.Empty
            : "\n\nرُبطت أسطرٌ بأصنافٍ موجودة في المخزون بدل إنشائها من جديد:\n• " + string.Join("\n• ", autoLinked);
    }
}
