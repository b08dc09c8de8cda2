/*
 * Serves the sales screen by reading products, customers and invoices through one EF context and
 * by computing revenue, cost of goods and the number of selling days over a date range. That range
 * starts at the first day's midnight and ends just before the midnight after the last day.
 * CreateSaleAsync repeats CreateSaleOnceAsync up to three times while an attempt reports an
 * invoice-number conflict. Each attempt checks for an existing payment reference, validates stock,
 * allocates a number, saves the sale with its items, then runs the post-save steps: totals,
 * consumption, finalization, special usage and card selling. The static hook fields are shared by
 * all instances and are read at fixed points inside an attempt.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.Diagnostics;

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
                var rawTotal = await ScalarDecimalAsync(
                    @"SELECT SUM(s.TotalAmount) FROM Sales s
                      WHERE (@from IS NULL OR s.SaleDate >= @from) AND (@to IS NULL OR s.SaleDate < @to)",
                    fromDate, toDate);
                if (rawTotal.HasValue) return rawTotal.Value;
            }
            // Projects only TotalAmount and sums in memory, because the EF Core SQLite provider
            // cannot translate a SUM over decimal columns.
            return (await query.Select(s => s.TotalAmount).ToListAsync()).Sum();
        }

        /// <summary>تنفيذ استعلام SQL خام يعيد قيمة عشرية واحدة مع مَعلمتي التاريخ.</summary>
        private async Task<decimal?> ScalarDecimalAsync(string sql, DateTime? fromDate, DateTime? toDate)
        {
            // Runs the raw text through SqliteRawScalar with the two optional date parameters.
            // DBNull becomes null so callers can tell "no rows" from a real zero, and
            // Convert.ToDecimal accepts whatever numeric type the provider returns.
            return await SqliteRawScalar.ExecuteAsync<decimal?>(_context.Database, async (cmd, ct) =>
            {
                cmd.CommandText = sql;
                SqliteRawScalar.AddOptionalParameter(cmd, "@from", fromDate);
                SqliteRawScalar.AddOptionalParameter(cmd, "@to", toDate);
                var result = await cmd.ExecuteScalarAsync(ct);
                return result == DBNull.Value ? (decimal?)null : Convert.ToDecimal(result);
            });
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
            // SUM(Quantity×Cost) في استعلام SQL واحد.
            var sales = await ScalarDecimalAsync(
                @"SELECT SUM(si.Quantity * p.Cost) FROM Sales s
                  INNER JOIN SaleItems si ON si.SaleId = s.Id
                  INNER JOIN Products p ON p.Id = si.ProductId
                  WHERE (@from IS NULL OR s.SaleDate >= @from)
                    AND (@to   IS NULL OR s.SaleDate < @to)",
                fromDate, toDate);

            // SUM yields NULL when no sale lines match, which becomes 0. The cost uses each
            // product's current Cost, and lines whose ProductId has no Products row are dropped by
            // the inner join.
            return sales ?? 0;
        }

        /// <summary>إنشاء فاتورة بيع — يُعاد المحاولة عند تصادم رقم الفاتورة بحد أقصى 3 محاولات.</summary>
        public async Task<SaleResult> CreateSaleAsync(
            IEnumerable<SaleItem> items, string paymentMethod,
            int? customerId = null, int? serviceId = null, string? notes = null,
            decimal discountAmount = 0m, decimal cashAmount = 0m, decimal creditAmount = 0m, decimal serviceAmount = 0m,
            OilChangeInvoicePayload? oilChange = null,
            string? paymentReference = null, bool recoverCards = false,
            DateTime? saleDate = null, int? userId = null)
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
                    oilChange, paymentReference, recoverCards, saleDate, userId);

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
            DateTime? saleDate, int? userId)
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

            // التحقق من توفر المنتجات (بالوحدات الأساسية)
            var stockIds = items.Where(i => !i.IsService && i.ProductId > 0).Select(i => i.ProductId).Distinct().ToList();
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
                if (item.IsService || item.ProductId <= 0)
                    continue; // الخدمات والبنود المخصصة لا تخضع لمراقبة المخزون

                // A product id missing from the dictionary means no Products row exists for it,
                // which produces the not-found message.
                var product = stockProductsDict.TryGetValue(item.ProductId, out var p) ? p : null;

                if (product == null)
                    return (new SaleResult { Success = false, Message = $"المنتج {item.ProductNameAr} غير موجود" }, false);

                var avail = product.Stock;
                // The requested amount is converted to base units. For example, 2 boxes with
                // UnitConversion 12 give 24, which against Stock 20 triggers the
                // unavailable-quantity message.
                var baseQty = avail <= 0 ? 0m : item.Quantity * item.UnitConversion;
                if (!product.IsService && baseQty <= 0)
                    return (new SaleResult { Success = false, Message = $"الكمية المطلوبة من المنتج {item.ProductNameAr} غير صحيحة" }, false);

                // Only plain stock-tracked products are checked against Stock here; products with
                // batches or serials skip this quantity check.
                if (product.TracksStock && !product.HasBatches && !product.HasSerials)
                {
                    if (avail <= 0)
                        return (new SaleResult { Success = false, Message = $"المنتج {item.ProductNameAr} لا يوجد مخزون متاح" }, false);
                    if (baseQty > avail)
                        return (new SaleResult { Success = false, Message = $"الكمية غير متوفرة في المخزون: المنتج {item.ProductNameAr}، المتاح: {avail}، المطلوب: {baseQty}" }, false);
                }
            }

            // توليد رقم الفاتورة
            var invoiceNumber = await SequenceNumberAllocator.AllocateNextInvoiceNumberAsync(_context.Database);
            // 🧪 خطاف اختبار بين حجز الرقم والإدخال.
            var beforeInsert = TestHookBeforeSaleInsert;
            // The hook receives the allocated number after allocation and before the sale row is
            // inserted.
            if (beforeInsert != null) await beforeInsert(invoiceNumber);
            // Totals start at 0 and are filled after the first save. SaleDate falls back to
            // DateTime.Now while CreatedAt uses DateTimeX.Now.
            var sale = new Sale
            {
                InvoiceNumber = invoiceNumber,
                BarCodeNumber = invoiceNumber,
                SaleDate = saleDate ?? DateTime.Now,
                TotalAmount = 0, // يُحدّث بعد الكتابة بقيم مُقرّبة
                CashAmount = 0,
                CreditAmount = 0,
                PaymentMethod = paymentMethod,
                CustomerId = customerId,
                ServiceId = serviceId,
                Notes = notes,
                DiscountAmount = discountAmount,
                ServiceAmount = serviceAmount,
                PaymentReference = paymentReference,
                UserId = userId,
                CreatedAt = DateTimeX.Now
            };

            // The sale is added before its items are resolved, because ResolveSaleItemFormulas is
            // given the sale itself.
            _context.Sales.Add(sale);
            items = ResolveSaleItemFormulas(items, sale);

            TestHookSaleResultInjection();

            // بنود بدون منتج (ProductId=0) لا تُربط بمنتج؛ والمنتجات الموجودة تُرفق مرة واحدة لكل معرّف.
            var productMap = new Dictionary<int, Product>();
            // Lines with ProductId 0 get a null Product so no product row is written for them.
            // Other products are looked up once per id, first among tracked entities and then with
            // FindAsync.
            foreach (var item in items)
            {
                if (item.ProductId == 0) { item.Product = null!; continue; }
                if (!productMap.TryGetValue(item.ProductId, out var prod))
                {
                    prod = _context.Products.Local.FirstOrDefault(p => p.Id == item.ProductId)
                        ?? await _context.Products.FindAsync(item.ProductId);
                    if (prod != null) productMap[item.ProductId] = prod;
                }
                // A product that is not tracked is attached, so EF treats it as an existing row
                // rather than inserting it when the item graph is saved.
                if (prod != null && _context.Entry(prod).State == EntityState.Detached) _context.Attach(prod);
            }
            // Materialises the possibly lazy sequence once, so the saved items are the same
            // objects used by every later step.
            sale.Items = items.ToList();

            // The first save writes the sale and its items together and assigns sale.Id, which
            // every later step needs; from here on the invoice is committed.
            await _context.SaveChangesAsync();

            // The after-commit hook runs right after the first save, before totals, consumption
            // and cards are handled.
            TestHookAfterSaleCommit?.Invoke();

            // الفاتورة محفوظة — تحويل الرقم المعروض المؤقت إلى النهائي، ثم احتساب الاستهلاك وتطابق المدفوع.
            var parts = ResolveTotalsForSale(items, discountAmount);
            // Replaces the provisional number with the final one; later log lines and the result
            // message use this value.
            invoiceNumber = SaleService.ResolveFinalInvoiceNumber(_context, sale);
            sale.TotalAmount = Financial.Round(parts.Total);
            var mtax = _context.MigrationTaxSettings.FirstOrDefault();
            sale.ConsumptionTax = SaleTaxHelpers.CalculateConsumptionTax(items, mtax, _context.Warehouses.Select(w => new { w.BranchCode, w.UnifiedNumber }).ToList());
            // The remaining amount is the rounded total minus whatever PaidAmount holds at this
            // point.
            sale.RemainingAmount = Financial.Round(sale.TotalAmount - sale.PaidAmount);

            // Bl-1a: التحقق من تطابق الإجمالي مع مجموع البنود
            var itemsSum = Financial.Round(items.Sum(i => i.Total));
            // A mismatch throws after the sale is already saved. The row stays in place, and the
            // exception leaves CreateSaleAsync without a retry.
            if (itemsSum != sale.TotalAmount)
                throw new InvalidOperationException($"Bl-1a: فشل مطابقة المبلغ الإجمالي. sale.TotalAmount={sale.TotalAmount}, SUM(items.Total)={itemsSum}");

            // cardsAffected starts as the sale total. If any card line exists, the first card
            // line's Price replaces it when positive; for example, a total of 50 with a card line
            // priced 20 gives 20.
            var cardsAffected = sale.TotalAmount;
            var cardCount = items.Count(i => i.IsCard);
            if (cardCount > 0)
            {
                var paid = items.Where(i => i.IsCard).Select(i => i.Price).Cast<decimal?>().FirstOrDefault();
                if ((paid ?? 0) > 0) cardsAffected = paid!.Value;
            }

            var consumableItems = items.Where(i => ShouldRecordConsumption(i, sale.TotalAmount, cardsAffected)).ToList();
            // A failure to record consumption is logged and swallowed, so the committed sale still
            // returns as a success.
            if (consumableItems.Count > 0)
            {
                try
                {
                    await RecordConsumptionTransactionsAsync(consumableItems, sale.Id, userId);
                }
                catch (Exception ex)
                {
                    Diagnostics.AppLog.Error("Sales", $"فشل تسجيل حركات الاستهلاك لفاتورة {invoiceNumber}", ex);
                }
            }

            // 🏪 تثبيت الفاتورة بعد الحفظ.
            try
            {
                // If finalization fails, the failure is logged and the total is re-rounded for
                // display; no exception reaches the caller.
                SaleFinalizationService.Finalize(_context, sale, items);
            }
            catch (Exception ex)
            {
                LogSaleAfterCommit("التثبيت", invoiceNumber, ex);
                sale.TotalAmount = DisplayRounding.Display4(sale.TotalAmount);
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
                    // InBatch when it has a batch, or to Available otherwise.
                    var released = await _context.Cards.Where(c => c.SaleId == sale.Id).ToListAsync();
                    foreach (var card in released)
                        card.Status = card.BatchId != null ? CardStatus.InBatch : CardStatus.Available;
                    await _context.SaveChangesAsync();
                }
                catch (Exception ex) { Diagnostics.AppLog.Error("Sales", $"فشل تسليم البطاقات بعد خطأ العملية لفاتورة {invoiceNumber}", ex); }
                // The original exception is rethrown even when the release itself failed; that
                // second failure is only logged.
                throw;
            }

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
                var ci = await ReadCardAsync(cid);
                // SalePrice comes from the first card line in the current request with the same
                // denomination; otherwise it is the price ReadCardAsync reports.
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

            var now = DateTimeX.Now;

            foreach (var ci in cardItems)
            {
                // A denomination that no longer exists makes its line contribute no cards and
                // raise no error.
                var denom = await _context.CardDenominations.AsNoTracking().FirstOrDefaultAsync(d => d.Id == ci.CardDenominationId!.Value);
                if (denom == null) continue;

                // A one-card line follows the recoverCards flag. A multi-card line takes this path
                // when MissingCards plus MachineServicesOffered equals Quantity, for example 2 + 1
                // for a quantity of 3.
                var isStatePos = ci.Quantity == 1
                    ? recoverCards
                    : ci.MissingCards + ci.MachineServicesOffered == ci.Quantity;
                if (isStatePos)
                {
                    // Takes the first Missing card of the denomination and marks it sold to this
                    // sale; if none exists, the line adds nothing.
                    var missing = await _context.Cards.FirstOrDefaultAsync(c => c.Status == CardStatus.Missing && c.CardDenominationId == ci.CardDenominationId!.Value);
                    if (missing != null)
                    {
                        missing.Status = CardStatus.Sold;
                        missing.SaleDate = now;
                        missing.SaleId = saleId;
                        missing.SalesUserId = userId;
                        // Saved immediately, so the card's new status is stored before its PIN is
                        // decrypted and its usage is logged.
                        await _context.SaveChangesAsync();
                        var pin = DecryptionHelper.SafeDecrypt(missing.PIN) ?? string.Empty;
                        var sn = DecryptionHelper.SafeDecrypt(missing.SerialNumber);
                        CardUsageLogService.Write(_context, CardUsageActions.Sold, missing.Id,
                            $"بيع بطاقة موجودة — {denom.Company?.NameAr ?? ""} {SerialDisplay.Pad6(sn)}",
                            userId, saleId, now);
                        soldCards.Add(new SoldCardInfo
                        {
                            CardId = missing.Id,
                            CompanyName = denom.Company?.NameAr ?? "", CompanyCode = denom.Company?.Code ?? "", Value = denom.Value,
                            SalePrice = ci.Price, PIN = pin, IsExternal = false
                        });
                    }
                    continue;
                }

                // Asks CardSaleService to reserve Quantity cards of the denomination for this
                // line.
                var reserved = await CardSaleService.ReserveAsync(_context, ci.CardDenominationId!.Value, ci.Quantity);
                // When nothing could be reserved, a line price that differs from the rounded
                // current sale price raises a price-mismatch exception; otherwise a no-cards
                // exception is raised. Both reach the release path in CreateSaleOnceAsync.
                if (reserved.Count == 0)
                {
                    var fresh = Financial.MoneyRound(await _context.CardDenominations.AsNoTracking()
                        .Where(d => d.Id == ci.CardDenominationId!.Value)
                        .Select(d => d.SalePrice).FirstOrDefaultAsync());
                    if (ci.Price != fresh)
                        throw new ReservedCardException($"سعر البطاقة ({ci.Price}) لا يطابق السعر الحالي للفئة ({fresh}) — حدّث السطر", Sqlite.SqliteErrorCode.Abort, Sqlite.SqliteExtendedError.UserTrigger);
                    throw new ReservedCardException($"لا توجد بطاقات متاحة لـ: {denom.Company?.Code ?? ""} / {denom.Value:N0}", Sqlite.SqliteErrorCode.Constraint, Sqlite.SqliteExtendedError.NotNullViolation);
                }

                decimal paidUnitPrice = ci.Price;
                var companyName = denom.Company?.NameAr ?? "";
                var companyCode = denom.Company?.Code ?? "";

                // Resets SignalLoss on every card of the sale, so the following query returns all
                // of them.
                await _context.Database.ExecuteSqlRawAsync("UPDATE Cards SET SignalLoss=0 WHERE SaleId={0}", saleId);
                var sold = await _context.Cards.Where(c => c.SaleId == saleId && c.SignalLoss == 0).ToListAsync();
                var recoveredIds = new HashSet<long>();
                // Reserved cards flagged as not External are the operator's own; any card of the
                // sale outside this set is reported as external.
                var operatorCardIds = reserved.Where(r => r.External == false).Select(r => r.CardId).ToHashSet();

                foreach (var d in sold)
                {
                    var cardId = d.Id;
                    var pin = DecryptionHelper.SafeDecrypt(d.PIN) ?? string.Empty;
                    var isExternal = !operatorCardIds.Contains(cardId);

                    // recoveredIds stops a card from being reported twice within this line.
                    if (recoveredIds.Contains(cardId))
                        continue;
                    recoveredIds.Add(cardId);

                    soldCards.Add(new SoldCardInfo
                    {
                        CardId = cardId, CompanyName = companyName, CompanyCode = companyCode, Value = denom.Value,
                        SalePrice = paidUnitPrice, PIN = pin, IsExternal = isExternal
                    });
                }
            }
            // Saves whatever the loop left tracked, including the statuses changed during
            // reservation.
            await _context.SaveChangesAsync();
            return soldCards;
        }

        /// <summary>قراءة بيانات بطاقة واحدة مع فئتها وشركتها.</summary>
        private async Task<CardSnapshot?> ReadCardAsync(long cardId)
        {
            // Reads the card row through a raw command, then loads the denomination and its
            // company with EF inside the same callback.
            return await SqliteRawScalar.ExecuteAsync<CardSnapshot?>(_context.Database, async (cmd, ct) =>
            {
                cmd.CommandText = "SELECT CardDenominationId, PIN, SerialNumber, Price, SaleDate FROM Cards WHERE Id=@id";
                cmd.Parameters.AddWithValue("@id", cardId);
                using var reader = await cmd.ExecuteReaderAsync(ct);
                if (!await reader.ReadAsync(ct)) return null;

                // SQLite returns integer columns as Int64, so the value is unboxed as long before
                // narrowing to int.
                var denomId = (int)(long)reader.GetValue(0);
                var pin = (await reader.IsDBNullAsync(1, ct)) ? null : reader.GetString(1);
                var serial = (await reader.IsDBNullAsync(2, ct)) ? null : reader.GetString(2);
                var salePrice = (await reader.IsDBNullAsync(3, ct)) ? 0m : reader.GetDecimal(3);
                var saleDateStr = (await reader.IsDBNullAsync(4, ct)) ? null : reader.GetString(4);

                var denominationInfo = await _context.CardDenominations.AsNoTracking().Include(d => d.Company)
                    .FirstOrDefaultAsync(d => d.Id == denomId, ct);

                // The stored sale date is parsed with the invariant culture and round-trip kind; a
                // missing or unparsable value falls back to the current time.
                var saleDate = saleDateStr != null && DateTime.TryParse(saleDateStr, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var dt) ? dt : DateTimeX.Now;

                // The PIN and serial are decrypted here. The denomination's SalePrice is
                // preferred, with the card row's Price used only when no denomination is found.
                return new CardSnapshot(
                    denominationInfo?.Company?.NameAr ?? "", denominationInfo?.Company?.Code ?? "",
                    denominationInfo?.Value ?? 0m, denomId,
                    DecryptionHelper.SafeDecrypt(pin) ?? string.Empty,
                    DecryptionHelper.SafeDecrypt(serial),
                    isSold: true, saleDate,
                    denominationInfo?.SalePrice ?? salePrice);
            });
        }

        /// <summary>
        /// تحويل حالة بطاقة شرطياً إلى مباعة بتحديث واحد، ثم تسجيل الحركة.
        /// </summary>
        private async Task<bool> TrySellAsync(long cardId, CardStatus required, string owner, int saleId, int? userId, DateTime now)
        {
            // Maps the required status to the values written. The description, status date and
            // sale date are set for this sale, and BatchId is cleared.
            var (status, description, statusDate, saleDate, batchId) = required switch
            {
                CardStatus.Sold        => (CardStatus.Sold,        $"بيع العينة إلى رقم فاتورة {saleId}", now, (DateTime?)now, (long?)null),
                CardStatus.OfflineSold => (CardStatus.OfflineSold, $"بيع العينة إلى رقم فاتورة {saleId}", now, (DateTime?)now, (long?)null),
            };
            // The update applies only while the card still has the required status, so two callers
            // racing for one card cannot both succeed.
            var affected = await _context.Database.ExecuteSqlRawAsync(
                "UPDATE Cards SET Status={0},Description={1},StatusDate={2},SaleDate={3},SaleId={4},SalesUserId={5},BatchId={6} " +
                "WHERE Id={7} AND Status={8}",
                new object?[] { (long)status, description, statusDate, saleDate, saleId, userId, batchId, cardId, (long)required });
            // Any row count other than 1 means the card was missing or already moved on; the
            // method returns false and writes no usage entry.
            if (affected != 1) return false;

            // Every successful change writes a Sold usage entry with the same description and sale
            // id.
            UsageLogRecord? rec = required switch
            {
                _ => new(CardUsageActions.Sold, description, saleId),
            };
            if (rec != null)
                CardUsageLogService.Write(_context, rec.Action, cardId, rec.Details, userId, rec.SaleId, now);

            return true;
        }
    }
}
