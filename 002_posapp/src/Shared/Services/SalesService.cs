/*
 * Serves the sales screen by reading products, customers and invoices through one EF context and
 * by computing revenue, cost of goods and the number of selling days over a date range. That range
 * starts at the first day's midnight and ends just before the midnight after the last day.
 * CreateSaleAsync repeats CreateSaleOnceAsync up to three times while an attempt reports an
 * invoice-number conflict. Each attempt checks for an existing payment reference, allocates a number,
 * finds its lines' products, validates stock, saves the sale with its items, then runs the post-save
 * steps: totals, consumption, finalization, special usage and card selling. The static hook fields
 * are shared by all instances and are read at fixed points inside an attempt.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.Diagnostics;
using pos_app.Shared.Services.DocumentDelete;

namespace pos_app.Shared.Services
{
    public partial class SalesService : ISalesService
    {
        /// <summary>
        /// One context serves every method; CreateSaleOnceAsync relies on the entities it added or
        /// attached staying tracked across its several SaveChangesAsync calls.
        /// </summary>
        private readonly AppDbContext _context;
        private readonly IProductService _productService;

        // ⚠️ عدّاد اختبار فقط: عدد المحاولات التي اصطدمت بتصادم رقم الفاتورة
        internal static int NumberConflictsForTest;

        // ⚠️ خطافات اختبار فقط.
        internal static Func<string, Task>? TestHookBeforeSaleInsert;
        internal static Action? TestHookAfterSaleCommit;
        internal static Func<Task>? TestHookAfterStockCheck;
        internal static bool TestHookSkipPaymentReferencePrecheck;

        public SalesService(AppDbContext context, IProductService productService)
        {
            _context = context;
            _productService = productService;
        }

        /// <summary>
        /// A blank or whitespace barcode returns null without touching the database; any other
        /// value is resolved by BarcodeResolver against the same context.
        /// </summary>
        public async Task<Product?> GetProductByBarcodeAsync(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode))
                return null;

            return await BarcodeResolver.ResolveProductAsync(_context, barcode);
        }

        /// <summary>
        /// Blank input short-circuits to an empty list, so the product service is never asked to
        /// match on an empty query.
        /// </summary>
        public async Task<List<Product>> SearchProductsAsync(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                return new List<Product>();

            return await _productService.SearchProductsAsync(query);
        }

        /// <summary>
        /// Returns every customer row ordered by Name, untracked; no filter is applied in this
        /// query.
        /// </summary>
        public async Task<List<Customer>> GetActiveCustomersAsync()
        {
            // ✅ AsNoTracking (read-only) — بحث العملاء في القائمة المنسدلة لا يحتاج ChangeTracker
            return await _context.Customers.AsNoTracking().OrderBy(c => c.Name).ToListAsync();
        }

        /// <summary>
        /// The column check runs before the query so the Items include can read the packaging
        /// columns; results come newest first with Customer, Service and Items loaded.
        /// </summary>
        public async Task<List<Sale>> GetAllSalesAsync()
        {
            // معاينة القائمة على قواعد قديمة لم تعد تحوي أعمدة تعبئة بطاقات الإنترنت
            await EnsureSaleItemPackagingColumnsAsync();
            // ✅ AsNoTracking (read-only) — قائمة الفواتير
            return await _context.Sales
                .AsNoTracking()
                .Include(s => s.Customer)
                .Include(s => s.Service)
                .Include(s => s.Items)
                .OrderByDescending(s => s.SaleDate)
                .ToListAsync();
        }

        /// <summary>
        /// Either bound may be null, and a null bound leaves that side of the range open; both
        /// bounds are cut to whole days before filtering.
        /// </summary>
        public async Task<List<Sale>> GetSalesByDateRangeAsync(DateTime? fromDate, DateTime? toDate)
        {
            await EnsureSaleItemPackagingColumnsAsync();
            // ✅ AsNoTracking (read-only)
            var query = _context.Sales.AsNoTracking()
                .Include(s => s.Customer)
                .Include(s => s.Service)
                .Include(s => s.Items)
                .AsQueryable();

            if (fromDate.HasValue)
            {
                // Only the date part is kept, so a fromDate at 14:00 still includes sales made
                // earlier that morning.
                var from = fromDate.Value.Date;
                query = query.Where(s => s.SaleDate >= from);
            }
            if (toDate.HasValue)
            {
                // The end bound is exclusive at the next midnight. A toDate at 15:30 becomes
                // midnight after that day, so sales up to 23:59:59 of that day are kept.
                var toExclusive = toDate.Value.Date.AddDays(1);
                query = query.Where(s => s.SaleDate < toExclusive);
            }
            query = query.OrderByDescending(s => s.SaleDate);

            return await query.ToListAsync();
        }

        public async Task<List<Sale>> SearchSalesAsync(string searchText)
        {
            // Empty search text returns the full list from GetAllSalesAsync instead of filtering.
            if (string.IsNullOrWhiteSpace(searchText))
                return await GetAllSalesAsync();

            // The text is trimmed and lowered once, then matched as a substring of the lowered
            // invoice number, the lowered customer name, or the phone as stored; sales without a
            // customer can match only on invoice number.
            var search = searchText.Trim().ToLower();

            await EnsureSaleItemPackagingColumnsAsync();
            // ✅ AsNoTracking (read-only)
            return await _context.Sales
                .AsNoTracking()
                .Include(s => s.Customer)
                .Include(s => s.Service)
                .Include(s => s.Items)
                .Where(s => s.InvoiceNumber.ToLower().Contains(search) ||
                          (s.Customer != null && s.Customer.Name.ToLower().Contains(search)) ||
                          (s.Customer != null && s.Customer.Phone != null && s.Customer.Phone.Contains(search)))
                .OrderByDescending(s => s.SaleDate)
                .ToListAsync();
        }

        /// <summary>جلب فاتورة بالمعرف — تُعيد null إن لم توجد.</summary>
        public async Task<Sale?> GetSaleByIdAsync(int saleId)
        {
            await EnsureSaleItemPackagingColumnsAsync();
            // ✅ AsNoTracking (read-only) — استعلام فاتورة بالمعرف
            return await _context.Sales
                .AsNoTracking()
                .Include(s => s.Customer)
                .Include(s => s.Service)
                .Include(s => s.Items!)
                    .ThenInclude(i => i.Product)
                .AsSplitQuery()               // ✅ تقسيم الاستعلام — يمنع التكرار في Include المتعدد
                .FirstOrDefaultAsync(s => s.Id == saleId);
        }

        /// <summary>
        /// A null sequence gives 0, and so does an empty one; the stored Total of each item is
        /// summed without being recomputed.
        /// </summary>
        public decimal CalculateTotal(IEnumerable<SaleItem> items)
        {
            if (items == null) return 0;
            return items.Sum(i => i.Total);
        }

        /// <summary>
        /// Applies the same whole-day range rule as GetSalesByDateRangeAsync and returns 0 when no
        /// sale falls in the range.
        /// </summary>
        public async Task<decimal> GetTotalSalesAmountAsync(DateTime? fromDate, DateTime? toDate)
        {
            // ✅ AsNoTracking (read-only) — تجميع فقط
            var query = _context.Sales.AsNoTracking().AsQueryable();
            if (fromDate.HasValue)
            {
                var from = fromDate.Value.Date;
                query = query.Where(s => s.SaleDate >= from);
            }
            if (toDate.HasValue)
            {
                var toExclusive = toDate.Value.Date.AddDays(1);
                query = query.Where(s => s.SaleDate < toExclusive);
            }
            // On SQL Server the sum is pushed into one raw query. A NULL result, which SUM gives
            // when no rows match, falls through to the LINQ path below.
            if (_context.Database.IsSqlServer())
            {
                var rawTotal = await ExecuteDecimalScalarAsync(
                    @"SELECT SUM(s.TotalAmount) FROM Sales s
                      WHERE (@from IS NULL OR s.SaleDate >= @from) AND (@to IS NULL OR s.SaleDate < @to)",
                    fromDate, toDate);
                if (rawTotal.HasValue) return rawTotal.Value;
            }
            // Projects only TotalAmount and sums in memory, because the EF Core SQLite provider
            // cannot translate a SUM over decimal columns.
            return (await query.Select(s => s.TotalAmount).ToListAsync()).Sum();
        }

        /// <summary>
        /// Counts distinct calendar days that have at least one sale. For example, three sales on
        /// one day and one on another give 2.
        /// </summary>
        public async Task<int> GetSalesDaysCountAsync(DateTime? fromDate, DateTime? toDate)
        {
            // ✅ AsNoTracking (read-only) — عدّ أيام فقط
            var query = _context.Sales.AsNoTracking().AsQueryable();
            if (fromDate.HasValue)
            {
                var from = fromDate.Value.Date;
                query = query.Where(s => s.SaleDate >= from);
            }
            if (toDate.HasValue)
            {
                var toExclusive = toDate.Value.Date.AddDays(1);
                query = query.Where(s => s.SaleDate < toExclusive);
            }
            // عدد الأيام المميّزة لتواريخ الفواتير
            return await query.Select(s => s.SaleDate.Date).Distinct().CountAsync();
        }

        /// <summary>
        /// حساب مجموع التكلفة للمبيعات (تكلفة البضاعة المباعة) ضمن نطاق تواريخ الفواتير.
        /// يُستخدم في تقارير الأرباح.
        /// </summary>
        public async Task<decimal> GetTotalCostOfSalesAsync(DateTime? fromDate, DateTime? toDate)
        {
            await EnsureSaleItemPackagingColumnsAsync();
            // SUM(Quantity×PackagingUnits×PurchasePrice) في استعلام SQL واحد.
            var sales = await ExecuteDecimalScalarAsync(
                @"SELECT SUM(si.Quantity * si.PackagingUnits * p.PurchasePrice) FROM Sales s
                  INNER JOIN SaleItems si ON si.SaleId = s.Id
                  INNER JOIN Products p ON p.Id = si.ProductId
                  WHERE (@from IS NULL OR s.SaleDate >= @from)
                    AND (@to   IS NULL OR s.SaleDate < @to)",
                fromDate, toDate);

            // SUM yields NULL when no sale lines match, which becomes 0. The cost uses each
            // product's current PurchasePrice per piece times the line's pieces (a box of 12 counts
            // 12), and lines whose ProductId has no Products row are dropped by the inner join.
            return sales ?? 0;
        }

        /// <summary>إنشاء فاتورة بيع — يُعاد المحاولة عند تصادم رقم الفاتورة بحد أقصى 3 محاولات.</summary>
        public async Task<SaleResult> CreateSaleAsync(
            IEnumerable<SaleItem> items, string paymentMethod,
            int? customerId = null, int? serviceId = null, string? notes = null,
            decimal discountAmount = 0m, decimal cashAmount = 0m, decimal creditAmount = 0m, decimal serviceAmount = 0m,
            OilChangeInvoicePayload? oilChange = null,
            string? paymentReference = null, bool recoverCards = false,
            DateTime? saleDate = null, int? userId = null, bool skipStockValidation = false)
        {
            // Attempts are numbered from 1. An attempt that reports a conflict is retried until
            // the third, whose result is returned even if it also conflicted; a non-conflicting
            // result returns at once, and exceptions leave the loop uncaught.
            const int maxAttempts = 3;
            for (var attempt = 1; ; attempt++)
            {
                var (result, conflict) = await CreateSaleOnceAsync(
                    items, paymentMethod, customerId, serviceId, notes,
                    discountAmount, cashAmount, creditAmount, serviceAmount,
                    oilChange, paymentReference, recoverCards, saleDate, userId, skipStockValidation);

                // Interlocked is used because the counter is static and shared by every instance
                // and thread.
                if (conflict)
                    Interlocked.Increment(ref NumberConflictsForTest);

                if (!conflict || attempt >= maxAttempts)
                    return result;
            }
        }

        /// <summary>محاولة إنشاء واحدة — تعيد النتيجة وعلم تصادم رقم الفاتورة.</summary>
        private async Task<(SaleResult Result, bool Conflict)> CreateSaleOnceAsync(
            IEnumerable<SaleItem> items, string paymentMethod,
            int? customerId, int? serviceId, string? notes,
            decimal discountAmount, decimal cashAmount, decimal creditAmount, decimal serviceAmount,
            OilChangeInvoicePayload? oilChange,
            string? paymentReference, bool recoverCards,
            DateTime? saleDate, int? userId, bool skipStockValidation)
        {
            // 💳 دفع إلكتروني: مرجع (Sale.PaymentReference) ثابت لكل بيعة شبكية معيّنة
            if (!string.IsNullOrWhiteSpace(paymentReference))
            {
                // When a sale already carries this payment reference, nothing new is written; the
                // saved invoice and its cards are reloaded and returned as a success.
                var already = await _context.Sales.AsNoTracking().FirstOrDefaultAsync(s => s.PaymentReference == paymentReference);
                if (already != null)
                    return (await LoadAlreadySavedAsync(paymentReference!, items)!, false);
            }

            // توليد رقم الفاتورة
            var invoiceNumber = await GenerateInvoiceNumberAsync();
            // 🧪 خطاف اختبار بين حجز الرقم والإدخال.
            var beforeInsert = TestHookBeforeSaleInsert;
            // The hook receives the allocated number after allocation and before the sale row is
            // inserted.
            if (beforeInsert != null) await beforeInsert(invoiceNumber);
            // TotalAmount starts at 0 and is filled after the first save. SaleDate falls back to
            // DateTime.Now, as CreatedAt does.
            var sale = new Sale
            {
                InvoiceNumber = invoiceNumber,
                SaleDate = saleDate ?? DateTime.Now,
                TotalAmount = 0, // يُحدّث بعد الكتابة بقيم مُقرّبة
                CashAmount = cashAmount,
                CreditAmount = creditAmount,
                PaymentMethod = paymentMethod,
                CustomerId = customerId,
                ServiceId = serviceId,
                Notes = notes,
                DiscountAmount = discountAmount,
                ServiceAmount = serviceAmount,
                PaymentReference = paymentReference,
                UserId = userId,
                CreatedAt = DateTime.Now
            };

            // Each line's product is found (by its ProductId, or else its ProductBarcode as the sales
            // screen sends it) and the line linked to the sale, so the stock check and the decrement
            // below reach every product line.
            items = ResolveSaleItemFormulas(items, sale);

            // التحقق من توفر المنتجات (بالوحدات الأساسية)
            var stockIds = items.Where(i => !i.IsCard && i.ProductId > 0).Select(i => i.ProductId!.Value).Distinct().ToList();
            // Loads all stock-checked products in one query keyed by Id; when no line needs a
            // stock check, no query is issued.
            var stockProductsDict = stockIds.Count == 0
                ? new Dictionary<int, Product?>()
                : (await _context.Products.Where(p => stockIds.Contains(p.Id)).ToListAsync())
                            .ToDictionary(p => p.Id, p => (Product?)p);
            // Lines are checked in order and the first failure returns before the sale is added,
            // so a rejected request writes nothing.
            foreach (var item in items)
            {
                if (item.IsCard || (item.ProductId ?? 0) <= 0)
                    continue; // الخدمات والبنود المخصصة لا تخضع لمراقبة المخزون

                // A product id missing from the dictionary means no Products row exists for it,
                // which produces the not-found message.
                var product = stockProductsDict.TryGetValue(item.ProductId!.Value, out var p) ? p : null;

                if (product == null)
                    return (new SaleResult { Success = false, Message = $"المنتج {item.ProductName} غير موجود" }, false);
                if (skipStockValidation) continue;

                var avail = product.Quantity;
                // The requested amount is converted to base units. For example, 2 boxes with
                // PackagingUnits 12 give 24, which against Quantity 20 triggers the
                // unavailable-quantity message.
                var baseQty = avail <= 0 ? 0d : item.SoldUnits;
                if (baseQty <= 0)
                    return (new SaleResult { Success = false, Message = $"الكمية المطلوبة من المنتج {item.ProductName} غير صحيحة" }, false);

                // Every stock product is checked against its Quantity here, unless skipStockValidation (a paid sale being recovered) skips it above.
                {
                    if (avail <= 0)
                        return (new SaleResult { Success = false, Message = $"المنتج {item.ProductName} لا يوجد مخزون متاح" }, false);
                    if (baseQty > avail)
                        return (new SaleResult { Success = false, Message = $"الكمية غير متوفرة في المخزون: المنتج {item.ProductName}، المتاح: {avail}، المطلوب: {baseQty}" }, false);
                }
            }

            // The sale is added once its lines have passed the check; the header discount is spread
            // over the lines' DiscountShare.
            _context.Sales.Add(sale);
            items = items.ToList();
            DistributeDiscount((List<SaleItem>)items, discountAmount, items.Sum(i => i.Total));

            // بنود بدون منتج (ProductId=0) لا تُربط بمنتج؛ والمنتجات الموجودة تُرفق مرة واحدة لكل معرّف.
            var productMap = new Dictionary<int, Product>();
            // Lines with ProductId 0 get a null Product so no product row is written for them.
            // Other products are looked up once per id, first among tracked entities and then with
            // FindAsync.
            foreach (var item in items)
            {
                if ((item.ProductId ?? 0) <= 0) { item.Product = null!; continue; }
                if (!productMap.TryGetValue(item.ProductId!.Value, out var prod))
                {
                    prod = _context.Products.Local.FirstOrDefault(p => p.Id == item.ProductId)
                        ?? await _context.Products.FindAsync(item.ProductId);
                    if (prod != null) productMap[item.ProductId.Value] = prod;
                }
                // A product that is not tracked is attached, so EF treats it as an existing row
                // rather than inserting it when the item graph is saved.
                if (prod != null && _context.Entry(prod).State == EntityState.Detached) _context.Attach(prod);
                // Stock falls by the pieces sold (Quantity × PackagingUnits), in the same save as
                // the sale; card lines carry no product.
                if (prod != null) prod.Quantity -= item.SoldUnits;
            }
            // Materialises the possibly lazy sequence once, so the saved items are the same
            // objects used by every later step.
            sale.Items = items.ToList();

            // The first save writes the sale, its items and the stock together and assigns sale.Id, which
            // every later step needs; from here on the invoice is committed. A number taken by another
            // terminal meanwhile is reported as a conflict (CreateSaleAsync retries); a payment
            // reference saved meanwhile returns that saved invoice.
            try
            {
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateException ex) when (IsSaleNumberConflict(DocumentNumberRule.ErrorText(ex)))
            {
                _context.ChangeTracker.Clear();
                // The lines go back unattached, so the next attempt adds them to its new sale.
                foreach (var item in items) { item.Sale = null; item.SaleId = 0; item.Id = 0; }
                return (new SaleResult { Success = false, Message = "تم حفظ رقم فاتورة مماثل من نقطة بيع أخرى في الوقت نفسه" }, true);
            }
            catch (DbUpdateException ex) when (paymentReference != null && IsPaymentReferenceConflict(DocumentNumberRule.ErrorText(ex)))
            {
                _context.ChangeTracker.Clear();
                var saved = await LoadAlreadySavedAsync(paymentReference, items);
                if (saved == null) throw;
                return (saved, false);
            }

            // The after-commit hook runs right after the first save, before totals, consumption
            // and cards are handled.
            TestHookAfterSaleCommit?.Invoke();

            // الفاتورة محفوظة — تحويل الرقم المعروض المؤقت إلى النهائي، ثم احتساب الاستهلاك وتطابق المدفوع.
            // The total is the rounded sum of the lines; the discount stays in DiscountAmount.
            sale.TotalAmount = Math.Round(items.Sum(i => i.Total), 2);

            // Bl-1a: التحقق من تطابق الإجمالي مع مجموع البنود
            var itemsSum = Math.Round(items.Sum(i => i.Total), 2);
            // A mismatch throws after the sale is already saved. The row stays in place, and the
            // exception leaves CreateSaleAsync without a retry.
            if (itemsSum != sale.TotalAmount)
                throw new InvalidOperationException($"Bl-1a: فشل مطابقة المبلغ الإجمالي. sale.TotalAmount={sale.TotalAmount}, SUM(items.Total)={itemsSum}");

            // 🏪 تثبيت الفاتورة بعد الحفظ.
            try
            {
                // Finalization writes the customer's ledger rows; if it fails, the failure is logged
                // and no exception reaches the caller.
                SaleFinalizationService.Finalize(_context, sale, items);
            }
            catch (Exception ex)
            {
                LogSaleAfterCommit("التثبيت", invoiceNumber, ex);
            }

            try
            {
                // Special invoice usage is saved in its own SaveChangesAsync, and a failure there
                // is only logged.
                ApplySpecialInvoiceUsage(sale, oilChange);
                await _context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                LogSaleAfterCommit("رصيد الفواتير", invoiceNumber, ex);
            }

            List<SoldCardInfo> soldCards;
            try
            {
                // Card selling is the one post-save step whose failure reaches the caller.
                soldCards = await SellReservedCardsAsync(items, sale.Id, userId, recoverCards);
            }
            catch
            {
                try
                {
                    // Before rethrowing, every card already linked to this sale is returned to
                    // Available and unlinked.
                    var released = await _context.Cards.Where(c => c.SaleId == sale.Id).ToListAsync();
                    foreach (var card in released)
                        { card.Status = CardStatus.Available; card.SaleId = null; }
                    await _context.SaveChangesAsync();
                }
                catch (Exception ex) { Diagnostics.AppLog.Error("Sales", $"فشل تسليم البطاقات بعد خطأ العملية لفاتورة {invoiceNumber}", ex); }
                // The original exception is rethrown even when the release itself failed; that
                // second failure is only logged.
                throw;
            }

            // The saved sale hands on to the background tail (events, notices) and the stamp keeper.
            SaleStampKeeper.AfterSaleSaved();
            _ = RunPostSaleTailAsync(sale, invoiceNumber, items.ToList(), paymentMethod, customerId, serviceId,
                cashAmount, creditAmount, serviceAmount, oilChange);

            // The message embeds the final invoice number and the total formatted to two decimals.
            var result = new SaleResult
            {
                Success = true,
                Sale = sale,
                SoldCards = soldCards,
                Message = $"تم إنشاء الفاتورة بنجاح\nرقم الفاتورة: {invoiceNumber}\nالمجموع: {sale.TotalAmount:F2}"
            };
            return (result, false);
        }

        /// <summary>
        /// Links each line to the sale and gives a line without a ProductId the id of the product
        /// with its ProductBarcode; card lines, and lines whose barcode names no product, stay without one.
        /// </summary>
        private List<SaleItem> ResolveSaleItemFormulas(IEnumerable<SaleItem> items, Sale sale)
        {
            var list = items.ToList();
            foreach (var item in list)
            {
                item.Sale = sale;
                if (item.IsCard || (item.ProductId ?? 0) > 0) continue;
                item.ProductId = _context.Products.Where(p => p.Barcode == item.ProductBarcode).Select(p => (int?)p.Id).FirstOrDefault();
            }
            return list;
        }

        /// <summary>كشف تعارض تفرّد PaymentReference.</summary>
        private static bool IsPaymentReferenceConflict(string errorText)
        {
            // True only for a unique-constraint error whose text also names PaymentReference.
            return DocumentNumberRule.IsUniqueViolation(errorText)
                && errorText.Contains("PaymentReference", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// إعادة عرض فاتورة محفوظة مسبقاً بنفس مرجع الدفع الإلكتروني مع بطاقاتها — أو null إن لم توجد.
        /// </summary>
        private async Task<SaleResult?> LoadAlreadySavedAsync(string reference, IEnumerable<SaleItem> items)
        {
            // Looks the sale up again by reference and returns null when none exists, so this
            // method does not depend on the caller's earlier check.
            var already = await _context.Sales.AsNoTracking().FirstOrDefaultAsync(s => s.PaymentReference == reference);
            if (already == null) return null;
            var reprint = new List<SoldCardInfo>();
            // Card ids are ordered by Id so a reprint lists the cards in the same order each time.
            var cardIds = await _context.Cards.AsNoTracking().Where(c => c.SaleId == already.Id).OrderBy(c => c.Id).Select(c => c.Id).ToListAsync();
            foreach (var cid in cardIds)
            {
                var ci = await SnapshotCardAsync(cid);
                // SalePrice comes from the first card line in the current request with the same
                // denomination; otherwise it is the price SnapshotCardAsync reports.
                if (ci != null)
                    reprint.Add(new SoldCardInfo { CardId = cid, CompanyName = ci.CompanyAr, CompanyCode = ci.CompanyEn, Value = ci.DenominationValue, SalePrice = items.Where(i => i.IsCard && i.CardDenominationId == ci.CardDenominationId).Select(i => (decimal?)i.Price).FirstOrDefault() ?? ci.DenominationSalePrice, PIN = ci.PIN ?? string.Empty });
            }
            return new SaleResult { Success = true, Sale = already, SoldCards = reprint, Message = $"الفاتورة محفوظةٌ من قبل لهذا الدفع الإلكتروني\nرقم الفاتورة: {already.InvoiceNumber}" };
        }

        /// <summary>
        /// كشف تصادم رقم فاتورة البيع (InvoiceNumber أو رقم حركة العميل) — لا PaymentReference ولا الباركود.
        /// </summary>
        private static bool IsSaleNumberConflict(string errorText)
        {
            return DocumentNumberRule.IsUniqueViolation(errorText)
                && !DocumentNumberRule.IsBarcodeConflictError(errorText)
                && (errorText.Contains("InvoiceNumber", StringComparison.OrdinalIgnoreCase)
                    || errorText.Contains("IX_Sales", StringComparison.OrdinalIgnoreCase)
                    || (errorText.Contains("TransactionNumber", StringComparison.OrdinalIgnoreCase)
                        && errorText.Contains("CustomerTransactions", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>هل يحتوي النصّ على أيّ حرف عربيّ (U+0600..U+06FF)؟</summary>
        private static bool ContainsArabic(string? s) => !string.IsNullOrEmpty(s) && s!.Any(c => c >= 0x0600 && c <= 0x06FF);

        /// <summary>تسجيل فشل مرحلة ما بعد الالتزام (الفاتورة محفوظة — لا تُستبطَل)، كي لا يُبتلع الخطأ بصمت.</summary>
        private static void LogSaleAfterCommit(string stage, string invoiceNumber, Exception ex)
        {
            // The empty catch keeps a logging failure from escaping the post-commit path and
            // hiding the saved invoice.
            try { Diagnostics.AppLog.Error("Sales", $"بعد التزام الفاتورة {invoiceNumber} فشلت مرحلة «{stage}» (البيع محفوظ)", ex); }
            catch { }
        }

        /// <summary>Links an oil change entered with the sale to it: one OilChangeRecord carrying SaleId (tracked only).</summary>
        private void ApplySpecialInvoiceUsage(Sale sale, OilChangeInvoicePayload? oilChange)
        {
            if (oilChange == null) return;
            _context.OilChangeRecords.Add(new OilChangeRecord
            {
                SaleId = sale.Id,
                CustomerId = oilChange.CustomerId ?? sale.CustomerId,
                VehicleId = oilChange.SelectedVehicleId,
                CurrentOdometer = oilChange.CurrentOdometer,
                OilChangeInterval = oilChange.OilChangeInterval,
                NextChangeOdometer = oilChange.NextChangeOdometer,
                ChangedOilFilter = oilChange.ChangedOilFilter,
                ChangedAirFilter = oilChange.ChangedAirFilter,
                DistanceUnit = oilChange.DistanceUnit,
                CreatedAt = DateTime.Now,
            });
        }

        /// <summary>
        /// بيع بطاقات الإنترنت لبنود الفاتورة وإرجاع بياناتها.
        /// </summary>
        private async Task<List<SoldCardInfo>> SellReservedCardsAsync(IEnumerable<SaleItem> items, int saleId, int? userId, bool recoverCards)
        {
            // Only card lines with a denomination id are processed; with none, an empty list
            // returns and no save is issued.
            var soldCards = new List<SoldCardInfo>();
            var cardItems = items.Where(i => i.IsCard && i.CardDenominationId.HasValue).ToList();
            if (cardItems.Count == 0) return soldCards;

            var now = DateTime.Now;

            foreach (var ci in cardItems)
            {
                // A denomination that no longer exists makes its line contribute no cards and
                // raise no error.
                var denom = await _context.CardDenominations.AsNoTracking().Include(d => d.TelecomCompany).FirstOrDefaultAsync(d => d.Id == ci.CardDenominationId!.Value);
                if (denom == null) continue;

                // A one-card line follows the recoverCards flag; multi-card lines never take it.
                var isStatePos = ci.Quantity == 1 && recoverCards;
                if (isStatePos)
                {
                    // Takes the first Reserved card of the denomination and marks it sold to this
                    // sale; if none exists, the line adds nothing.
                    var missing = await _context.Cards.Include(c => c.TelecomCompany).FirstOrDefaultAsync(c => c.Status == CardStatus.Reserved && c.CardDenominationId == ci.CardDenominationId!.Value);
                    if (missing != null)
                    {
                        missing.Status = CardStatus.Sold;
                        missing.SoldAt = now;
                        missing.SaleId = saleId;
                        missing.SoldByUserId = userId;
                        // Saved immediately, so the card's new status is stored before it is
                        // reported.
                        await _context.SaveChangesAsync();
                        var pin = missing.PIN ?? string.Empty;
                        soldCards.Add(new SoldCardInfo
                        {
                            CardId = missing.Id,
                            CompanyName = missing.TelecomCompany?.NameAr ?? "", CompanyCode = missing.TelecomCompany?.NameEn ?? "", Value = denom.Value,
                            SalePrice = ci.Price, PIN = pin
                        });
                    }
                    continue;
                }

                // Sells Quantity cards of the denomination for this line: first the cards the
                // cashier reserved for it, then Available ones, each by a conditional update.
                var reserved = new List<(long CardId, bool External)>();
                var held = ci.CardIdsList.Count > 0 ? ci.CardIdsList : (ci.CardId is long one ? new List<long> { one } : new List<long>());
                foreach (var id in held.Take((int)ci.Quantity))
                    if (await TrySellAsync(id, CardStatus.Reserved, "", saleId, userId, now)) reserved.Add((id, false));
                while (reserved.Count < (int)ci.Quantity)
                {
                    var free = await _context.Cards.AsNoTracking().Where(c => c.Status == CardStatus.Available && c.CardDenominationId == ci.CardDenominationId!.Value)
                        .OrderBy(c => c.Id).Select(c => (long?)c.Id).FirstOrDefaultAsync();
                    if (free == null) break;
                    if (await TrySellAsync(free.Value, CardStatus.Available, "", saleId, userId, now)) reserved.Add((free.Value, false));
                }
                // When nothing could be reserved, a line price that differs from the rounded
                // current sale price raises a price-mismatch exception; otherwise a no-cards
                // exception is raised. Both reach the release path in CreateSaleOnceAsync.
                if (reserved.Count == 0)
                {
                    var fresh = Math.Round(await _context.CardDenominations.AsNoTracking()
                        .Where(d => d.Id == ci.CardDenominationId!.Value)
                        .Select(d => d.SalePrice).FirstOrDefaultAsync(), 2);
                    if (ci.Price != fresh)
                        throw new InvalidOperationException($"سعر البطاقة ({ci.Price}) لا يطابق السعر الحالي للفئة ({fresh}) — حدّث السطر");
                    throw new InvalidOperationException($"لا توجد بطاقات متاحة لـ: {denom.TelecomCompany?.NameEn ?? ""} / {denom.Value:N0}");
                }

                decimal paidUnitPrice = ci.Price;
                var companyName = denom.TelecomCompany?.NameAr ?? "";
                var companyCode = denom.TelecomCompany?.NameEn ?? "";

                // Reads back the cards this line just sold to the sale.
                var lineIds = reserved.Select(r => r.CardId).ToList();
                var sold = await _context.Cards.AsNoTracking().Where(c => c.SaleId == saleId && lineIds.Contains(c.Id)).ToListAsync();
                var recoveredIds = new HashSet<long>();

                foreach (var d in sold)
                {
                    var cardId = d.Id;
                    var pin = d.PIN ?? string.Empty;

                    // recoveredIds stops a card from being reported twice within this line.
                    if (recoveredIds.Contains(cardId))
                        continue;
                    recoveredIds.Add(cardId);

                    soldCards.Add(new SoldCardInfo
                    {
                        CardId = cardId, CompanyName = companyName, CompanyCode = companyCode, Value = denom.Value,
                        SalePrice = paidUnitPrice, PIN = pin
                    });
                }
            }
            // Saves whatever the loop left tracked, including the statuses changed during
            // reservation.
            await _context.SaveChangesAsync();
            return soldCards;
        }

        /// <summary>
        /// تحويل حالة بطاقة شرطياً إلى مباعة بتحديث واحد، ثم تسجيل الحركة.
        /// </summary>
        private async Task<bool> TrySellAsync(long cardId, CardStatus required, string owner, int saleId, int? userId, DateTime now)
        {
            // The card becomes Sold to this sale, with the sale time and the selling user.
            var (status, saleDate) = (CardStatus.Sold, (DateTime?)now);
            // The update applies only while the card still has the required status, so two callers
            // racing for one card cannot both succeed.
            var affected = await _context.Database.ExecuteSqlRawAsync(
                "UPDATE Cards SET Status={0},SoldAt={1},SaleId={2},SoldByUserId={3} " +
                "WHERE Id={4} AND Status={5}",
                new object?[] { (int)status, saleDate, saleId, userId, cardId, (int)required });
            // Any row count other than 1 means the card was missing or already moved on; the
            // method returns false.
            return affected == 1;
        }
    }
}
