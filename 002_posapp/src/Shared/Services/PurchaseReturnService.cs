/*
 * Reads, searches and saves supplier purchase returns through the shared AppDbContext, and builds
 * the rows that show those returns in the invoice list. The read methods use no-tracking queries,
 * and the list and search results are newest first. Saving runs in a loop of up to three tries.
 * After each failed try the change tracker is cleared, and a new try is made only when the number
 * clashed and was a system-issued "PR" number. NextFreeReturnNumberAsync finds the next monthly
 * number not yet used by returns, supplier transactions or deleted documents. The display builder
 * reads header rows first, then fetches item and variant barcodes in bulk for searching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Screens.PurchaseReturns.ViewModels;
using pos_app.Shared.Helpers;
using pos_app.Screens.Invoices.Models;
using pos_app.Shared.Services.DocumentDelete;
using pos_app.Shared.Services.Drawer;

namespace pos_app.Shared.Services
{
    public partial class PurchaseReturnService : IPurchaseReturnService
    {
        /// <summary>
        /// One context is shared by every method, so a failed save must clear its change tracker
        /// before the next query or try.
        /// </summary>
        private readonly AppDbContext _context;
        private readonly IProductService _productService;

        public PurchaseReturnService(AppDbContext context, IProductService productService)
        {
            _context = context;
            _productService = productService;
        }

        /// <summary>
        /// ✅ جلب فواتير المرتجع حسب الفترة - محسّن للسرعة
        /// </summary>
        public async Task<List<PurchaseReturn>> GetPurchaseReturnsByDateRangeAsync(
            DateTime? fromDate,
            DateTime? toDate)
        {
            var query = _context.PurchaseReturns
                .AsNoTracking()
                .Include(pr => pr.Supplier)
                .Include(pr => pr.Items)
                .AsQueryable();

            if (fromDate.HasValue)
            {
                // Only the calendar day of fromDate counts, so a time such as 15:30 still matches
                // returns from 00:00 that day.
                var startDate = fromDate.Value.Date;
                query = query.Where(pr => pr.ReturnDate >= startDate);
            }

            if (toDate.HasValue)
            {
                // The upper bound is exclusive at midnight after toDate, so a toDate of 09:00
                // still takes in a return made at 23:59 that day.
                var toExclusive = toDate.Value.Date.AddDays(1);
                query = query.Where(pr => pr.ReturnDate < toExclusive);
            }

            return await query
                .OrderByDescending(pr => pr.ReturnDate)
                .ToListAsync();
        }

        /// <summary>
        /// ✅ البحث في فواتير المرتجع - محسّن للسرعة
        /// </summary>
        public async Task<List<PurchaseReturn>> SearchPurchaseReturnsAsync(string searchText)
        {
            // The term is trimmed and lowercased once; the number and supplier name are lowercased
            // in the query to match, but the phone is compared as typed.
            var search = searchText.Trim().ToLower();

            return await _context.PurchaseReturns
                .AsNoTracking()
                .Include(pr => pr.Supplier)
                .Include(pr => pr.Items)
                .Where(pr =>
                    pr.ReturnNumber.ToLower().Contains(search) ||
                    (pr.Supplier != null && pr.Supplier.Name.ToLower().Contains(search)) ||
                    (pr.Supplier != null && pr.Supplier.Phone != null && pr.Supplier.Phone.Contains(search))
                )
                .OrderByDescending(pr => pr.ReturnDate)
                .ToListAsync();
        }

        /// <summary>
        /// ✅ جلب فاتورة مرتجع بالتفاصيل - محسّن للأداء
        /// </summary>
        public async Task<PurchaseReturn> GetPurchaseReturnByIdAsync(int id)
        {
            // A split query loads the items and their products in separate statements instead of
            // one wide join; the result is null when no return has this id.
            return await _context.PurchaseReturns
                .AsNoTracking()
                .AsSplitQuery()
                .Include(pr => pr.Supplier)
                .Include(pr => pr.Items)
                .ThenInclude(i => i.Product)
                .FirstOrDefaultAsync(pr => pr.Id == id);
        }

        /// <summary>
        /// جلب سجل المرتجعات لمورد معيّن، مع فلترة اختيارية بطريقة الدفع.
        /// </summary>
        public async Task<List<PurchaseReturn>> GetPurchaseReturnsBySupplierAsync(
            int supplierId, string paymentMethod = null)
        {
            // Only Service is included here, not Supplier or Items, so callers get the service
            // name but empty item lists.
            var query = _context.PurchaseReturns
                .AsNoTracking()
                .Include(pr => pr.Service)
                .Where(pr => pr.SupplierId == supplierId);

            // A null or empty payment method means no filter, so every return for the supplier is
            // returned.
            if (!string.IsNullOrEmpty(paymentMethod))
                query = query.Where(pr => pr.PaymentMethod == paymentMethod);

            // Returns made at the same ReturnDate are ordered by descending Id, so the newest
            // saved comes first.
            return await query
                .OrderByDescending(pr => pr.ReturnDate)
                .ThenByDescending(pr => pr.Id)
                .ToListAsync();
        }

        /// <summary>
        /// ✅ إنشاء مرتجع مشتريات - محسّن للسرعة
        /// </summary>
        public async Task<(bool Success, string Message, PurchaseReturn PurchaseReturn)> CreatePurchaseReturnAsync(
            IEnumerable<PurchaseReturnInvoiceItemViewModel> items,
            string returnNumber,
            int supplierId,
            decimal totalAmount,
            string paymentMethod,
            int? serviceId = null,
            string notes = null,
            decimal cashAmount = 0,
            decimal creditAmount = 0,
            decimal serviceAmount = 0,
            DateTime? returnDate = null,
            DrawerChoice drawer = null)
        {
            // حارس: لا يُحفظ مرتجع تاريخه في المستقبل.
            if (returnDate.HasValue && returnDate.Value > DateTime.Now.AddMinutes(5))
                return (false, Shared.Helpers.PurchaseDateRule.PurchaseReturn.FutureMessage, null);

            // The date is fixed once before the loop, so every try saves the same document date
            // even when it falls back to now.
            var documentDate = returnDate ?? DateTime.Now;
            // The items are copied to a list once, so a retry does not enumerate the caller's
            // sequence a second time; null items become an empty list.
            var itemsList = items?.ToList() ?? new List<PurchaseReturnInvoiceItemViewModel>();

            // The counter is reset before the loop, so an exception that escapes the guard check
            // never leaves the value from an earlier save.
            LastSaveAttempts = 0;
            int attempts = 1;

            while (true)
            {
                LastSaveAttempts = attempts;
                bool success, retry;
                string message;
                PurchaseReturn purchaseReturn;
                try
                {
                    // ✅ محاولة واحدة داخلية؛ retry=true يعني إعادة المحاولة عند تعارض رقم المرتجع.
                    (success, message, purchaseReturn, retry) = await CreatePurchaseReturnOnceAsync(
                        itemsList, returnNumber, supplierId, totalAmount, paymentMethod,
                        serviceId, notes, cashAmount, creditAmount, serviceAmount, attempts, documentDate,
                        returnDate.HasValue, drawer);
                }
                catch (Exception ex)
                {
                    // Entities added by the failed try are dropped, so they are not saved again by
                    // later work on this shared context.
                    _context.ChangeTracker.Clear();

                    // A failure to write the log is ignored so the user still gets the save error.
                    try
                    {
                        var msg = $"\n[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] === PurchaseReturnService: تعذّر بدء الحفظ ({returnNumber}) ===\n{ex}\n=== END ===\n";
                        File.AppendAllText("error.log", msg);
                    }
                    catch { }

                    // A lost connection gets its own message; any other error shows the exception
                    // text and says all work was cancelled.
                    return (false, DocumentNumberRule.IsConnectionError(DocumentNumberRule.ErrorText(ex))
                            ? DocumentNumberRule.ConnectionLostMessage("فاتورة المرتجع")
                            : "خطأ في حفظ فاتورة المرتجع:\n" + ex.Message + "\n\nتم إلغاء جميع العمليات", null);
                }

                if (success)
                {
                    // The suppliers ledger and treasury reload on this event.
                    if (purchaseReturn != null)
                        PurchaseService.RaiseOnUiThread(() => pos_app.Shared.Events.SupplierEvents.RaisePurchaseReturnCompleted(purchaseReturn), purchaseReturn.ReturnNumber);
                    return (true, message, purchaseReturn);
                }

                // Clearing before a retry means the next try starts from an empty tracker instead
                // of re-adding the rejected rows.
                _context.ChangeTracker.Clear();

                // The loop stops unless the inner try asked to retry, fewer than three tries were
                // made, and the number is a system "PR" number. A number the user typed is never
                // replaced. For example, a second number clash on try 2 leads to try 3, and a
                // clash on try 3 returns the failure.
                if (!retry || attempts >= 3 || !DocumentNumberRule.IsSystemNumber(returnNumber, "PR"))
                    return (false, message, null);

                attempts++; // ✅ إعادة المحاولة بعد تعارض الرقم
            }
        }

        /// <summary>
        /// ✅ بصمة تشخيصية فقط (لا تُستخدم في حساب الرصيد):
        /// عدد المحاولات في آخر حفظ (1 = نجاح من أول مرة، >1 = إعادة محاولة عند تعارض رقم مرتجع).
        /// </summary>
        public int LastSaveAttempts { get; private set; }

        /// <summary>
        /// هل حُفظ مرتجع بنفس السطور خلال نافذة التكرار الأخيرة؟
        /// تُقارن الكميات بالوحدات (الكمية × وحدات التعبئة). يُرجع المكرّر أو null.
        /// </summary>
        public async Task<PurchaseReturn> FindRecentSameItemsAsync(
            IEnumerable<(int ProductId, decimal QtyUnits)> lines, DateTime now)
        {
            // With no lines there is nothing to compare, so the method returns null.
            var sig = DuplicateDocumentRule.Signature(lines);
            if (sig.Count == 0) return null;

            // Only returns created between now minus the window and now are candidates; a return
            // with a later CreatedAt is left out.
            var since = now - DuplicateDocumentRule.Window;
            var ids = sig.Keys.ToList();
            // The database filter keeps returns that share at least one product; the exact
            // line-by-line match is done in memory below.
            var candidates = await _context.PurchaseReturns.AsNoTracking()
                .Where(r => r.CreatedAt >= since && r.CreatedAt <= now
                             && r.Items.Any(i => ids.Contains(i.ProductId)))
                .Include(r => r.Supplier)
                .Include(r => r.Items)
                .OrderByDescending(r => r.CreatedAt)
                .ToListAsync();

            // Stored quantities are converted to units before the match. A line of 2 packs of 12
            // becomes 24 units and matches a caller line of 24 units. A PackagingUnits of 0 or
            // less counts as 1. The candidates are newest first, so the most recent match is the
            // one returned.
            return candidates.FirstOrDefault(c =>
                DuplicateDocumentRule.Same(sig, DuplicateDocumentRule.Signature(
                    c.Items.Select(i => (i.ProductId,
                        (decimal)i.Quantity * (i.PackagingUnits > 0 ? i.PackagingUnits : 1))))));
        }

        /// <summary>اختبار: حقن حالة سباق الأرقام قبل التخصيص (تفعّل قيد التفرد).</summary>
        internal static Func<AppDbContext, string, int, Task> SimulateNumberRaceForTest { get; set; }

        /// <summary>اختبار: خطاف يُستدعى قبل كتابة المخزون.</summary>
        internal static Func<AppDbContext, Task> TestHookBeforeStockWrite { get; set; }

        /// <summary>
        /// Writes to error.log that a step after commit failed while the return stayed saved; any
        /// error while writing the log is ignored.
        /// </summary>
        private static void LogAfterCommit(string stage, string returnNumber, Exception ex)
        {
            try
            {
                File.AppendAllText("error.log",
                    $"\n[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ⚠️ بعد التزام مرتجع {returnNumber} فشلت مرحلة «{stage}» (المرتجع محفوظ): {ex}\n");
            }
            catch { }
        }

        /// <summary>السطر المعروض في القائمة (اسم الصنف أو الباركود).</summary>
        internal static string ReturnListLine(PurchaseReturnInvoiceItemViewModel it)
        {
            // A name that is only whitespace falls back to the barcode. The fixed text is used
            // only when the barcode is null; an empty barcode is returned as it is.
            var name = !string.IsNullOrWhiteSpace(it.ProductName)
                ? it.ProductName.Trim()
                : it.Barcode ?? "بلا اسم";
            return name;
        }

        /// <summary>✅ توليد رقم مرتجع المشتريات التالي</summary>
        public async Task<string> GenerateReturnNumberAsync()
        {
            // The prefix comes from "PR" and the current month, so numbering starts again in each
            // month's own range.
            return await NextFreeReturnNumberAsync(DocumentNumberRule.MonthPrefix("PR", DateTime.Now));
        }

        // الرقم الحر التالي بعد أعلى تسلسل مستعمل في المرتجعات وحركات الموردين والمستندات المحذوفة.
        private async Task<string> NextFreeReturnNumberAsync(string monthPrefix)
        {
            // Nothing is reserved here, so two tills can get the same number; the retry loop in
            // CreatePurchaseReturnAsync handles that clash.
            var returnNumbers = await _context.PurchaseReturns.AsNoTracking()
                .Where(pr => pr.ReturnNumber.StartsWith(monthPrefix))
                .Select(pr => pr.ReturnNumber)
                .ToListAsync();
            var transactionNumbers = await _context.SupplierTransactions.AsNoTracking()
                .Where(t => t.TransactionNumber.StartsWith(monthPrefix))
                .Select(t => t.TransactionNumber)
                .ToListAsync();
            // الوثائق المحذوفة هي أيضاً مستعملة: إنشاء جديد لا يُعيد رقمها.
            var deleted = await DeletedDocumentNumbers.WithPrefixAsync(_context, monthPrefix);
            // Ordinal comparison keeps the match exact, so numbers that differ only in letter case
            // count as different.
            var used = new HashSet<string>(returnNumbers.Concat(transactionNumbers).Concat(deleted), StringComparer.Ordinal);
            // The next number is searched upward from the highest sequence used in the month, and
            // any value already in the set is skipped.
            int highest = DocumentNumberRule.HighestSequence(monthPrefix, used);
            return DocumentNumberRule.NextFree(monthPrefix, highest, used.Contains);
        }

        public async Task<List<InvoiceDisplayModel>> GetPurchaseReturnsDisplayModelsAsync(
            DateTime? fromDate, DateTime? toDate, int? userId = null)
        {
            // فلتر اختياري بالمستخدم؛ null يجلب الكل.
            IQueryable<PurchaseReturn> query = _context.PurchaseReturns.AsNoTracking();

            // A null userId returns the returns of every user.
            if (userId.HasValue)
                query = query.Where(pr => pr.UserId == userId.Value);

            if (fromDate.HasValue)
            {
                var from = fromDate.Value.Date;
                query = query.Where(pr => pr.ReturnDate >= from);
            }

            if (toDate.HasValue)
            {
                // The same exclusive next-midnight bound as the date-range query, so the whole of
                // the toDate day is included.
                var toExclusive = toDate.Value.Date.AddDays(1);
                query = query.Where(pr => pr.ReturnDate < toExclusive);
            }

            // Amounts are negated so returns show as money going the other way in the shared
            // invoice list. A payment of "خدمات" with a linked service shows the service name.
            // ProductCount and ProductSearchText are filled in below.
            var headers = await query
                .OrderByDescending(pr => pr.ReturnDate)
                .Select(pr => new InvoiceDisplayModel
                {
                    Id = pr.Id,
                    InvoiceNumber = pr.ReturnNumber,
                    CustomerName = pr.Supplier != null ? pr.Supplier.Name : "-",
                    CustomerPhone = pr.Supplier != null ? (pr.Supplier.Phone ?? "-") : "-",
                    CustomerType = "مورد",
                    DateTime = pr.ReturnDate,
                    PaymentMethod = (pr.PaymentMethod == "خدمات" && pr.Service != null
                                        ? pr.Service.Name
                                        : pr.PaymentMethod) ?? "",
                    RawPaymentMethod = pr.PaymentMethod,
                    ServiceName = pr.Service != null ? pr.Service.Name : null,
                    CashAmount = -pr.CashAmount,
                    CreditAmount = -pr.CreditAmount,
                    ServiceAmount = -pr.ServiceAmount,
                    OperationType = "مرتجع مشتريات",
                    ProductCount = 0,
                    TotalAmount = -pr.TotalAmount,
                    ProductSearchText = ""
                })
                .ToListAsync();

            // With no headers, the item and variant queries are skipped.
            if (headers.Count == 0)
                return headers;

            var prIds = headers.Select(p => p.Id).ToList();

            // ✅ أصناف المرتجعات المعروضة
            var prItems = _context.PurchaseReturnItems.AsNoTracking()
                .Where(pri => prIds.Contains(pri.PurchaseReturnId));

            // Only the fields needed for the count and search text are read; BaseBarcode is the
            // product's own barcode when the product row exists.
            var detailRows = await prItems.Select(pri =>
                new
                {
                    pri.PurchaseReturnId,
                    pri.ProductName,
                    pri.ProductBarcode,
                    pri.ProductId,
                    BaseBarcode = pri.Product != null ? pri.Product.Barcode : null
                })
                .ToListAsync();

            // ✅ قراءة باركودات المتغيرات لكل المنتجات دفعة واحدة
            var productIds = detailRows.Where(i => i.ProductId > 0).Select(i => i.ProductId).Distinct().ToList();
            // All variant barcodes for each product are joined with spaces in one grouped query,
            // so there is no query per product.
            var variantText = productIds.Count == 0 ? new Dictionary<int, string>() :
                await _context.ProductVariants.AsNoTracking()
                    .Where(v => productIds.Contains(v.ProductId))
                    .GroupBy(v => v.ProductId)
                    .Select(g => new { Key = g.Key, Text = string.Join(" ", g.Select(v => v.Barcode)) })
                    .ToDictionaryAsync(x => x.Key, x => x.Text);

            var detailsByInvoice = detailRows.GroupBy(i => i.PurchaseReturnId)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var h in headers)
            {
                if (detailsByInvoice.TryGetValue(h.Id, out var details))
                {
                    h.ProductCount = details.Count;
                    // The search text joins each item's name and saved barcode. The product's own
                    // barcode is added only when it differs from the saved one, and the product's
                    // variant barcodes follow. A return with no item rows keeps a count of 0 and
                    // empty search text.
                    h.ProductSearchText = string.Join(" ",
                        details.Select(i => i.ProductName + " " + i.ProductBarcode +
                                            (i.BaseBarcode != null && i.BaseBarcode != i.ProductBarcode ? " " + i.BaseBarcode : string.Empty) +
                                            (variantText.TryGetValue(i.ProductId, out var v) ? " " + v : string.Empty)));
                }
            }

            return headers;
        }
    }
}
