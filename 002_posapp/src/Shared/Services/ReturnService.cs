/*
 * Every read of returns here uses no-tracking queries. A date range keeps rows from midnight of
 * fromDate up to, but not including, midnight after toDate. Reads that touch item packaging first
 * call EnsureReturnItemPackagingColumnsAsync, which checks for the packaging columns and adds them
 * if needed, once per process. CreateReturnAsync calls CreateReturnOnceAsync up to three times.
 * Each attempt uses one transaction: resolve products, number the return, insert the header, add
 * items with stock changes, add customer transactions and receipt rows, then save and commit.
 * After the commit, a background task with its own DI scope sends the WhatsApp notices. The
 * reporting methods project rows and then total, group or sort them in memory.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Models;
using pos_app.Screens.Invoices.Models;
using pos_app.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// All database work goes through the one injected AppDbContext, so the methods share its
    /// change tracker. The failure paths of CreateReturnOnceAsync clear that tracker so the next
    /// call starts with no leftover entities.
    /// </summary>
    public class ReturnService : IReturnService
    {
        private readonly AppDbContext _context;
        private readonly IProductService _productService;

        public ReturnService(AppDbContext context, IProductService productService)
        {
            _context = context;
            _productService = productService;
        }

        /// <summary>
        /// A plain static flag shared by every ReturnService instance in the process. Once it is
        /// true, EnsureReturnItemPackagingColumnsAsync returns at once and never checks the
        /// database again.
        /// </summary>
        private static bool _packagingColumnsChecked = false;

        /// <summary>
        /// Makes sure ReturnItems has PackagingId, PackagingName and PackagingUnits before queries
        /// that read them. It first probes for the column. If the probe throws, it adds the columns
        /// in the way each provider needs. Any failure inside the add path is swallowed, so callers
        /// never see an exception from here.
        /// </summary>
        public async Task EnsureReturnItemPackagingColumnsAsync()
        {
            if (_packagingColumnsChecked)return;
            
            // First, try to select PackagingId to see if the column exists in the actual DB
            try 
            {
                // SQL Server / SQLite will throw if the column doesn't exist
                await _context.Database.ExecuteSqlRawAsync("SELECT PackagingId FROM ReturnItems WHERE 1=0");
                // The flag is set before the backfill runs, so a failing backfill is not retried
                // on later calls.
                _packagingColumnsChecked = true;
                
                // Also run the UPDATE query to fill NULL strings if they aren't filled yet
                try
                {
                    // SQL Server needs the N prefix to keep a Unicode literal intact. SQLite takes
                    // the plain quoted form.
                    var quote = _context.Database.IsSqlServer() ? "N'قطعة'" : "'قطعة'";
                    // Backfills the old rows. A null name gets the literal. A null or zero unit
                    // count becomes 1, so later cost sums of Quantity × PackagingUnits never
                    // multiply by 0 or null for these rows.
                    await _context.Database.ExecuteSqlRawAsync($"UPDATE ReturnItems SET PackagingName = COALESCE(PackagingName, {quote}), PackagingUnits = CASE WHEN PackagingUnits IS NULL OR PackagingUnits = 0 THEN 1 ELSE PackagingUnits END WHERE PackagingName IS NULL OR PackagingUnits IS NULL OR PackagingUnits = 0");
                }
                catch { /* ignore update errors if columns are missing somehow */ }
            }
            catch (Exception)
            {
                // Column missing - attempt to add it
                try
                {
                    // Each ALTER is guarded by a sys.columns check, so the batch still works when
                    // only some of the columns already exist. The two UPDATEs then fill the nulls
                    // left in existing rows.
                    if (_context.Database.IsSqlServer())
                    {
                        await _context.Database.ExecuteSqlRawAsync(@"
                            IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID(N'ReturnItems') AND name = 'PackagingId')
                            BEGIN
                                ALTER TABLE ReturnItems ADD PackagingId INT NULL;
                            END

                            IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID(N'ReturnItems') AND name = 'PackagingName')
                            BEGIN
                                ALTER TABLE ReturnItems ADD PackagingName NVARCHAR(50) DEFAULT N'وحدة';
                            END

                            IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID(N'ReturnItems') AND name = 'PackagingUnits')
                            BEGIN
                                ALTER TABLE ReturnItems ADD PackagingUnits INT DEFAULT 1;
                            END
                        ");
                        await _context.Database.ExecuteSqlRawAsync(@"
                            UPDATE ReturnItems SET PackagingName = N'وحدة' WHERE PackagingName IS NULL;
                            UPDATE ReturnItems SET PackagingUnits = 1 WHERE PackagingUnits IS NULL;
                        ");
                    }
                    else // SQLite
                    {
                        // SQLite has no column-level IF NOT EXISTS, so each ALTER and UPDATE runs
                        // in its own try. A "duplicate column" error on one step does not stop the
                        // next one.
                        try { await _context.Database.ExecuteSqlRawAsync("ALTER TABLE ReturnItems ADD COLUMN PackagingId INTEGER NULL"); } catch { }
                        try { await _context.Database.ExecuteSqlRawAsync("ALTER TABLE ReturnItems ADD COLUMN PackagingName TEXT DEFAULT 'قطعة'"); } catch { }
                        try { await _context.Database.ExecuteSqlRawAsync("ALTER TABLE ReturnItems ADD COLUMN PackagingUnits INTEGER DEFAULT 1"); } catch { }
                        try { await _context.Database.ExecuteSqlRawAsync("UPDATE ReturnItems SET PackagingName = 'قطعة' WHERE PackagingName IS NULL"); } catch { }
                        try { await _context.Database.ExecuteSqlRawAsync("UPDATE ReturnItems SET PackagingUnits = 1 WHERE PackagingUnits IS NULL"); } catch { }
                    }
                    // On SQLite this line is always reached, because each step swallows its own
                    // error. On SQL Server, an exception from the batch skips this line and leaves
                    // the flag false, so the next call probes again.
                    _packagingColumnsChecked = true;
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// A null, empty or whitespace barcode returns null without touching the database. Anything
        /// else is resolved by BarcodeResolver against this context.
        /// </summary>
        public async Task<Product?> GetProductByBarcodeAsync(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode))
                return null;

            return await BarcodeResolver.ResolveProductAsync(_context, barcode);
        }

        /// <summary>
        /// A blank query gives an empty list without a database call. Other text goes to the
        /// product service search.
        /// </summary>
        public async Task<List<Product>> SearchProductsAsync(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                return new List<Product>();

            return await _productService.SearchProductsAsync(query);
        }

        /// <summary>
        /// Returns every customer row, sorted by Name, untracked. This query applies no filter.
        /// </summary>
        public async Task<List<Customer>> GetActiveCustomersAsync()
        {
            return await _context.Customers
                .AsNoTracking()
                .OrderBy(c => c.Name)
                .ToListAsync();
        }

        /// <summary>
        /// Lists all return headers, newest first, with customer, service and items. The items'
        /// Product navigation is not loaded here.
        /// </summary>
        public async Task<List<Return>> GetAllReturnsAsync()
        {
            await EnsureReturnItemPackagingColumnsAsync();
            return await _context.Returns
                .AsNoTracking()
                .Include(r => r.Customer)
                .Include(r => r.Service)
                .Include(r => r.Items)
                .OrderByDescending(r => r.ReturnDate)
                .ToListAsync();
        }

        /// <summary>
        /// Both bounds are cut to whole days. For example, a toDate at any time on day D becomes
        /// "before the midnight that starts D+1", so the whole of D is included. A missing bound
        /// leaves that side open.
        /// </summary>
        public async Task<List<Return>> GetReturnsByDateRangeAsync(DateTime? fromDate, DateTime? toDate)
        {
            await EnsureReturnItemPackagingColumnsAsync();
            IQueryable<Return> query = _context.Returns
                .AsNoTracking()
                .Include(r => r.Customer)
                .Include(r => r.Service)
                .Include(r => r.Items);

            if (fromDate.HasValue)
            {
                var from = fromDate.Value.Date;
                query = query.Where(r => r.ReturnDate >= from);
            }

            if (toDate.HasValue)
            {
                var toExclusive = toDate.Value.Date.AddDays(1);
                query = query.Where(r => r.ReturnDate < toExclusive);
            }

            return await query.OrderByDescending(r => r.ReturnDate).ToListAsync();
        }

        /// <summary>
        /// Matches returns by number or customer name in any letter case, or by the phone digits as
        /// typed.
        /// </summary>
        public async Task<List<Return>> SearchReturnsAsync(string searchText)
        {
            await EnsureReturnItemPackagingColumnsAsync();
            // Blank search text falls back to the full list, so an empty search box shows every
            // return.
            if (string.IsNullOrWhiteSpace(searchText))
                return await GetAllReturnsAsync();

            // Both sides are lowercased in the query, so matching on number and name ignores case.
            // Phone uses the search text as typed, after trim and lowercasing.
            var search = searchText.Trim().ToLower();
            return await _context.Returns
                .AsNoTracking()
                .Include(r => r.Customer)
                .Include(r => r.Service)
                .Include(r => r.Items)
                .Where(r =>
                    r.ReturnNumber.ToLower().Contains(search) ||
                    (r.Customer != null && r.Customer.Name.ToLower().Contains(search)) ||
                    (r.Customer != null && r.Customer.Phone != null && r.Customer.Phone.Contains(search))
                )
                .OrderByDescending(r => r.ReturnDate)
                .ToListAsync();
        }

        /// <summary>
        /// Loads one return by Id, or null. AsSplitQuery sends the includes as separate SQL
        /// queries, which avoids one wide join when Items also pull in their Product.
        /// </summary>
        public async Task<Return?> GetReturnByIdAsync(int returnId)
        {
            await EnsureReturnItemPackagingColumnsAsync();
            return await _context.Returns
                .AsNoTracking()
                .AsSplitQuery()
                .Include(r => r.Customer)
                .Include(r => r.Service)
                .Include(r => r.Items)
                    .ThenInclude(i => i.Product)
                .FirstOrDefaultAsync(r => r.Id == returnId);
        }

        /// <summary>
        /// A null sequence gives 0, and so does an empty one. Otherwise it is the sum of each
        /// item's Total.
        /// </summary>
        public decimal CalculateTotal(IEnumerable<ReturnItem> items)
        {
            if (items == null)
                return 0;

            return items.Sum(i => i.Total);
        }

        /// <summary>
        /// Uses the same inclusive-day filter as GetReturnsByDateRangeAsync. It pulls only
        /// TotalAmount and sums in memory, so an empty range gives 0.
        /// </summary>
        public async Task<decimal> GetTotalReturnsAmountAsync(DateTime? fromDate, DateTime? toDate)
        {
            await EnsureReturnItemPackagingColumnsAsync();
            IQueryable<Return> query = _context.Returns.AsNoTracking();

            if (fromDate.HasValue)
            {
                var from = fromDate.Value.Date;
                query = query.Where(r => r.ReturnDate >= from);
            }

            if (toDate.HasValue)
            {
                var toExclusive = toDate.Value.Date.AddDays(1);
                query = query.Where(r => r.ReturnDate < toExclusive);
            }

            return (await query.Select(r => r.TotalAmount).ToListAsync()).Sum();
        }

        // مجموع تكلفة مرتجعات الفترة: ∑ سعر_التكلفة × الكمية_الحقيقية
        // (الكمية_الحقيقية = الكمية × عدد_حبات_الوحدة).
        public async Task<decimal> GetTotalReturnsCostAsync(DateTime? fromDate, DateTime? toDate)
        {
            // Worked example: 3 packs of 12 pieces at a purchase price of 0.50 costs 0.50 × 36 =
            // 18.00.
            await EnsureReturnItemPackagingColumnsAsync();
            IQueryable<ReturnItem> query = _context.ReturnItems.AsNoTracking()
                .Include(ri => ri.Return);
            if (fromDate.HasValue)
            {
                var from = fromDate.Value.Date;
                query = query.Where(ri => ri.Return.ReturnDate >= from);
            }
            if (toDate.HasValue)
            {
                var toExclusive = toDate.Value.Date.AddDays(1);
                query = query.Where(ri => ri.Return.ReturnDate < toExclusive);
            }
            // Only the three columns are projected. The Include above only matters for the date
            // filter, through ri.Return. Quantity × PackagingUnits is converted to decimal before
            // it is multiplied by the price.
            var items = await query.Select(ri => new { ri.Quantity, ri.PackagingUnits, ri.PurchasePrice }).ToListAsync();
            return items.Sum(ri => ri.PurchasePrice * (decimal)(ri.Quantity * ri.PackagingUnits));
        }

        // مرتجعات حسب الساعة: المبالغ وتكلفة البنود مجمَّعة في الذاكرة،
        // والبنود تُقرأ في استعلام منفصل.
        public async Task<List<pos_app.Models.HourMoneyCell>> GetReturnsHourMatrixAsync(DateTime? fromDate, DateTime? toDate)
        {
            // Builds one cell per (day, hour) that has activity. Sales comes from return header
            // totals and Purchases from item cost, and each is read with its own filtered query.
            await EnsureReturnItemPackagingColumnsAsync();
            IQueryable<Return> query = _context.Returns.AsNoTracking();
            if (fromDate.HasValue)
            {
                var from = fromDate.Value.Date;
                query = query.Where(r => r.ReturnDate >= from);
            }
            if (toDate.HasValue)
            {
                var toExclusive = toDate.Value.Date.AddDays(1);
                query = query.Where(r => r.ReturnDate < toExclusive);
            }
            var returnLines = await query.Select(r => new
            {
                r.ReturnDate,
                r.TotalAmount
            }).ToListAsync();

            // The item query repeats the header date filter through ri.Return, so both sums cover
            // the same set of returns.
            IQueryable<ReturnItem> itemQuery = _context.ReturnItems.AsNoTracking();
            if (fromDate.HasValue)
            {
                var from = fromDate.Value.Date;
                itemQuery = itemQuery.Where(ri => ri.Return.ReturnDate >= from);
            }
            if (toDate.HasValue)
            {
                var toExclusive = toDate.Value.Date.AddDays(1);
                itemQuery = itemQuery.Where(ri => ri.Return.ReturnDate < toExclusive);
            }
            var itemLines = await itemQuery.Select(ri => new
            {
                ri.Return.ReturnDate,
                ri.Quantity,
                ri.PackagingUnits,
                ri.PurchasePrice
            }).ToListAsync();
            // The key is the calendar day plus the hour from 0 to 23. The value pairs the summed
            // return totals with the summed item costs.
            var map = new Dictionary<(DateTime Day, int Hour), (decimal Sales, decimal Purchases)>();
            foreach (var r in returnLines)
            {
                var key = (r.ReturnDate.Date, r.ReturnDate.Hour);
                // When the key is missing, TryGetValue leaves v at (0, 0), so the first return in
                // an hour starts from zero. For example, returns of 20 and 30 at 14:10 and 14:50
                // on the same day give that day's hour 14 a Sales value of 50.
                map.TryGetValue(key, out var v);
                map[key] = (v.Sales + r.TotalAmount, v.Purchases);
            }
            foreach (var ri in itemLines)
            {
                var key = (ri.ReturnDate.Date, ri.ReturnDate.Hour);
                map.TryGetValue(key, out var v);
                // Item cost is added per line as PurchasePrice × Quantity × PackagingUnits. Sales
                // is left as it is, so an hour with items has both parts filled.
                map[key] = (v.Sales, v.Purchases + ri.PurchasePrice * (decimal)(ri.Quantity * ri.PackagingUnits));
            }
            // Only hours that had returns appear. Cells are sorted by day and then by hour.
            return map.Select(kv => new pos_app.Models.HourMoneyCell(kv.Key.Day, kv.Key.Hour, kv.Value.Sales, kv.Value.Purchases))
                      .OrderBy(c => c.Day).ThenBy(c => c.Hour).ToList();
        }

        /// <summary>
        /// Counts every attempt that ended as a number conflict. It is updated with Interlocked, so
        /// parallel creates are counted correctly.
        /// </summary>
        internal static int NumberConflictsForTest;
        /// <summary>
        /// When set, this hook is awaited with the new number just before the header is first
        /// saved. It also makes CreateReturnOnceAsync return a null record on success.
        /// </summary>
        internal static Func<string, Task>? TestHookBeforeReturnInsert;
        /// <summary>
        /// When set, this hook is awaited for each line after the in-memory stock change and before
        /// the product is attached.
        /// </summary>
        internal static Func<Task>? TestHookBeforeStockWrite;
        /// <summary>
        /// When set, this hook runs right after the commit and before the notice task starts.
        /// </summary>
        internal static Action? TestHookAfterReturnCommit;

        /// <summary>
        /// Creates a return with its items, stock changes and, for a customer, the account and
        /// receipt rows. It returns a success flag, a user-facing message and the saved record.
        /// </summary>
        public async Task<(bool Success, string Message, Return? ReturnRecord)> CreateReturnAsync(
            IEnumerable<ReturnItem> items,
            string paymentMethod,
            int? customerId = null,
            int? serviceId = null,
            string? notes = null,
            decimal discountAmount = 0,
            decimal cashAmount = 0,
            decimal creditAmount = 0,
            decimal serviceAmount = 0)
        {
            // Up to three attempts in total. Only results flagged as NumberConflict, meaning a
            // number clash or a concurrency failure, lead to another attempt.
            const int maxAttempts = 3;
            int attempt = 1;
            try
            {
                // A connection error while checking the columns returns a failure message before
                // any transaction starts, so nothing has been written.
                await EnsureReturnItemPackagingColumnsAsync();
            }
            catch (Exception ex) when (DocumentNumberRule.IsConnectionError(DocumentNumberRule.ErrorText(ex)))
            {
                return (false, DocumentNumberRule.ConnectionLostMessage("المرتجع", "لا مخزون ولا حساب زبون", true), null);
            }

            // Each pass is one full transaction. The result of the last attempt is returned as it
            // is, even if that attempt also conflicted.
            while (true)
            {
                var outcome = await CreateReturnOnceAsync(items, paymentMethod, customerId, serviceId, notes, discountAmount, cashAmount, creditAmount, serviceAmount);
                if (outcome.NumberConflict)
                    System.Threading.Interlocked.Increment(ref NumberConflictsForTest);
                if (!outcome.NumberConflict || attempt >= maxAttempts)
                    return (outcome.Success, outcome.Message, outcome.ReturnRecord);
                attempt++;
            }
        }

        /// <summary>
        /// Runs one attempt. Any exception rolls back the transaction and clears the tracker. The
        /// fourth tuple field tells the caller whether a retry makes sense.
        /// </summary>
        private async Task<(bool Success, string Message, Return? ReturnRecord, bool NumberConflict)> CreateReturnOnceAsync(
            IEnumerable<ReturnItem> items,
            string paymentMethod,
            int? customerId,
            int? serviceId,
            string? notes,
            decimal discountAmount,
            decimal cashAmount,
            decimal creditAmount,
            decimal serviceAmount)
        {
            // The transaction covers both SaveChanges calls below. The header insert and the later
            // items, stock, transactions and receipt rows therefore commit or roll back together.
            var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // 1. Resolve live scanner/manual rows before inserting the document
                //    and before any stock change. An unknown product rolls back
                //    fail-closed instead of saving with ProductId 0.
                var resolved = await LiveProductResolver.ResolveAsync(_context, items.Select(i => (i.ProductBarcode ?? string.Empty, i.ProductId)));
                // 2. Generate return number inside transaction
                var returnNumber = await GenerateReturnNumberAsync();

                // 3. Get valid user id for this return.
                var validUserId = App.CurrentUser?.Id;

                // 4. Create return record
                var returnRecord = new Return
                {
                    ReturnNumber = returnNumber,
                    CustomerId = customerId,
                    ServiceId = serviceId,
                    TotalAmount = 0,
                    DiscountAmount = discountAmount,
                    PaymentMethod = paymentMethod,
                    ReturnDate = DateTime.Now,
                    Notes = notes,
                    CashAmount = cashAmount,
                    CreditAmount = creditAmount,
                    ServiceAmount = serviceAmount,
                    CreatedAt = DateTime.Now,
                    UserId = validUserId,
                };
                // The header is added with TotalAmount 0 for now. The real total is set after the
                // items are priced.
                _context.Returns.Add(returnRecord);

                // Test hook: simulate a concurrent insert of the same number
                if (TestHookBeforeReturnInsert != null)
                    await TestHookBeforeReturnInsert(returnNumber);

                // The first save gives the header its database Id, which the item rows, customer
                // transactions and receipt rows all need. If this save fails and
                // DocumentNumberRule.IsNumberConflictError accepts the exception, the attempt is
                // reported as a number conflict.
                await _context.SaveChangesAsync();

                // 5. Create return items and return stock (in memory)
                decimal totalAmount = 0;
                // The caller's ReturnItem objects are changed in place and added to the context.
                // items is enumerated several times here and again for the notice, so it must
                // yield the same objects each time.
                foreach (var i in items)
                {
                    // Normalizes each item before any of its fields are read below.
                    if (i.PackagingUnits <= 0) i.PackagingUnits = 1;
                    // Resolved rows are keyed by barcode, and a null barcode is looked up as the
                    // empty string.
                    var resolvedRow = resolved[i.ProductBarcode ?? string.Empty];
                    var product = resolvedRow.Product;
                    // The product Id, sale price and purchase price always come from the resolved
                    // product (a line on a packaging takes that packaging's live price, as the pieces
                    // it puts back are the packaging's). Any prices the caller set on the row are replaced.
                    i.ProductId = product.Id;
                    var pack = i.PackagingId is int packId
                        ? await _context.ProductPackagings.AsNoTracking().FirstOrDefaultAsync(p => p.Id == packId && p.ProductId == product.Id)
                        : null;
                    i.Price = pack != null ? pack.SalePrice : product.SalePrice;
                    i.PurchasePrice = product.PurchasePrice; // كلفة البضاعة المرتجعة
                    // Spreads the header discount over lines by their share of the total subtotal.
                    // For example, a discount of 10 on subtotals of 30 and 70 gives shares of 3
                    // and 7. With no discount, or a subtotal sum of 0, the share is 0.
                    i.DiscountShare = discountAmount > 0 && items.Sum(x => x.Total) > 0
                        ? discountAmount * (i.Total / items.Sum(x => x.Total))
                        : 0;
                    // Uses the Id set by the first save.
                    i.ReturnId = returnRecord.Id;

                    _context.ReturnItems.Add(i);
                    // Adds each line's Total after its price and discount share are set. This sum
                    // becomes the header total.
                    totalAmount += i.Total;

                    // Return to stock (in memory only, no SaveChanges yet).
                    // The tracked product row; two lines of one product add to the same row.
                    var trackedProduct = await _context.Products.FindAsync(product.Id);
                    // Adds the number of pieces, Quantity × PackagingUnits, back to stock. For
                    // example, 2 packs of 6 pieces add 12.
                    trackedProduct!.Quantity += i.ReturnedUnits;

                    // Test hook: pause before stock write for racing tests
                    if (TestHookBeforeStockWrite != null)
                        await TestHookBeforeStockWrite();
                }

                // Save items and stock together in one atomic commit
                returnRecord.TotalAmount = totalAmount;
                // Notes is set to the caller's text for now. The split summary built below
                // replaces it before the final save.
                returnRecord.Notes = notes;
                // تفاصيل التقسيم في الملاحظات.
                var parts = new List<string>();
                // Each positive component adds a labeled amount in N2 format. Components that are
                // zero or negative are left out.
                if (cashAmount > 0) parts.Add($"نقدي {cashAmount:N2}");
                if (creditAmount > 0) parts.Add($"آجل {creditAmount:N2}");
                // A service part is listed only when serviceAmount is positive. It uses the
                // service's name when one is found.
                if (serviceAmount > 0)
                {
                    // اسم خدمة المرتجع.
                    var svcId = serviceId;
                    // A lifted comparison with a null serviceId is false. The lookup runs only for
                    // a positive Id; otherwise the name is null and the default label is used.
                    var serviceName = svcId > 0
                        ? await _context.Services.AsNoTracking()
                            .Where(s => s.Id == svcId)
                            .Select(s => s.Name)
                            .FirstOrDefaultAsync()
                        : null;
                    // Falls back to the default label when the service has no row or its name is
                    // null.
                    parts.Add($"{serviceName ?? "خدمة"} {serviceAmount:N2}");
                }
                // If the notes are blank or already hold the split marker, the split text stands
                // alone. With no parts, the original notes are kept. Otherwise the split text is
                // added after the user's notes. For example, blank notes with cash 5 and credit 10
                // give the marker followed by the cash part 5.00 + the credit part 10.00.
                var baseNotes = notes == null || notes.Trim().Length == 0 || notes.Contains("تقسيم المرتجع")
                    ? (parts.Count > 0 ? $"تقسيم المرتجع: {string.Join(" + ", parts)}" : notes)
                    : $"{notes} — تقسيم المرتجع: {string.Join(" + ", parts)}";
                // Both branches end with baseNotes, because KeepBaseNotesAsync returns its input
                // unchanged.
                if (!string.Equals(paymentMethod, "خدمات", StringComparison.Ordinal) &&
                    !string.Equals(paymentMethod, "خدمة العملاء", StringComparison.Ordinal))
                    notes = baseNotes;
                else
                    notes = await KeepBaseNotesAsync(serviceId, baseNotes!);
                // This assignment and the one before the final save write the same value, so the
                // stored Notes is the split summary.
                returnRecord.Notes = notes;

                // حركات حساب الزبون المرتبطة بالمرتجع.
                void AddLocalTx(string txType, decimal txAmount, string txPaymentMethod, int? txServiceId, string txNotes, string? numberSuffix = null)
                {
                    // TransactionNumber is the return number plus an optional suffix (_S0, _S1,
                    // _S2), so several entries from one return can be told apart.
                    // customerId!.Value is safe because this is only called inside the
                    // customerId.HasValue block.
                    var tx = new CustomerTransaction
                    {
                        TransactionNumber = string.IsNullOrEmpty(numberSuffix) ? returnNumber : returnNumber + numberSuffix,
                        CustomerId = customerId!.Value,
                        TransactionType = txType,
                        Amount = txAmount,
                        PaymentMethod = txPaymentMethod,
                        Notes = txNotes,
                        ServiceId = txServiceId,
                        TransactionDate = DateTime.Now,
                        CreatedAt = DateTime.Now,
                        // مرجع المصدر + المستخدم: ربط المرتجع بحركة الزبون
                        ReturnId = returnRecord.Id,
                        UserId = validUserId
                    };
                    // The transaction is only tracked here. The final SaveChanges writes it inside
                    // the same transaction.
                    _context.CustomerTransactions.Add(tx);
                }

                // Customer transactions and receipt rows are created only for a known customer. A
                // return without a customer writes neither.
                if (customerId.HasValue)
                {
                    // cashMethod is the caller's payment method. It labels the non-service
                    // remainder and the cash receipt row.
                    var cashMethod = paymentMethod;
                    // Counts how many of cash, credit and service are positive. For example, cash
                    // 20 and credit 30 with service 0 count as 2.
                    var nonZeroSplit = (cashAmount > decimal.Zero ? 1 : 0)
                                     + (creditAmount > decimal.Zero ? 1 : 0)
                                     + (serviceAmount > decimal.Zero ? 1 : 0);
                    // Two or more positive components make the payment mixed.
                    var mixed = nonZeroSplit >= 2;
                    // A positive credit part always gets its own transaction, whether the payment
                    // is mixed or not. When mixed, its method label is the mixed marker and its
                    // note spells out all three amounts.
                    if (creditAmount > 0)
                    {
                        // A credit return is "مرتجع آجل" (LedgerRules.CustomerEffect) and lowers the
                        // customer's balance by its amount.
                        AddLocalTx("مرتجع آجل", creditAmount, mixed ? "مختلط" : cashMethod, serviceId,
                            mixed ? $"{paymentMethod} — دفع مختلط: نقدي {cashAmount:N2} + آجل {creditAmount:N2} + خدمة {serviceAmount:N2}" : paymentMethod);
                        var creditCustomer = await _context.Customers.FindAsync(customerId.Value);
                        if (creditCustomer != null) creditCustomer.Balance -= creditAmount;
                    }
                    // دفع مختلط (خياران أو أكثر): حركة للمتبقي وحركات للخدمة،
                    // وصفوف الإيصال بمبالغها الخاصة.
                    if (mixed)
                    {
                        // True for either of the two service payment-method strings. It decides
                        // how the remainder and the service entries are worked out.
                        var isServicePayment = string.Equals(paymentMethod, "خدمات", StringComparison.Ordinal) ||
                            string.Equals(paymentMethod, "خدمة العملاء", StringComparison.Ordinal);
                        // The remainder starts from the header total, which was set from the items
                        // before this point.
                        decimal remaining = returnRecord.TotalAmount;
                        // Builds the note for one service entry: the amount, the overall total and
                        // the three components.
                        string ServiceNote(decimal amount) =>
                            $"{paymentMethod} — مرتجع {amount:N2} من مجموع {returnRecord.TotalAmount:N2}: نقدي {cashAmount:N2} + آجل {creditAmount:N2} + خدمة {serviceAmount:N2}";
                        // Adds one service transaction under the service's name, or under
                        // paymentMethod when no name is found. A zero amount is skipped, and a
                        // nonzero amount needs serviceId to have a value.
                        async Task AddServiceMixedTxAsync(decimal amount, string? suffix)
                        {
                            if (amount == decimal.Zero)
                                return;
                            var txServiceId = serviceId!.Value;
                            var txServiceName = await _context.Services.AsNoTracking()
                                .Where(s => s.Id == txServiceId)
                                .Select(s => s.Name)
                                .FirstOrDefaultAsync();
                            AddLocalTx("مرتجع", amount, txServiceName ?? paymentMethod, txServiceId,
                                ServiceNote(amount), suffix);
                        }
                        // Worked example with total 100, cash 20, credit 30 and service 50. A
                        // service payment gives a remainder of 100 − 50 − 20 = 30. Any other
                        // payment method gives 100 − 50 = 50.
                        if (isServicePayment)
                        {
                            remaining -= serviceAmount;
                            if (cashAmount > decimal.Zero)
                                remaining -= cashAmount;
                        }
                        else
                        {
                            remaining -= serviceAmount;
                        }
                        // Only a nonzero remainder is posted, under cashMethod with no service. A
                        // negative remainder is posted as it is.
                        if (remaining != decimal.Zero)
                        {
                            AddLocalTx("مرتجع", remaining, cashMethod, null,
                                $"{paymentMethod} — مرتجع {remaining:N2} من مجموع {returnRecord.TotalAmount:N2}: نقدي {cashAmount:N2} + آجل {creditAmount:N2} + خدمة {serviceAmount:N2}");
                        }
                        // A non-service payment posts one service transaction with no suffix. A
                        // service payment posts one copy of serviceAmount with _S1 when cash is
                        // positive and one with _S2 when credit is positive, each with a distinct
                        // number.
                        if (!isServicePayment)
                        {
                            await AddServiceMixedTxAsync(serviceAmount, null);
                        }
                        else
                        {
                            if (cashAmount > decimal.Zero)
                                await AddServiceMixedTxAsync(serviceAmount, "_S1");
                            if (creditAmount > decimal.Zero)
                                await AddServiceMixedTxAsync(serviceAmount, "_S2");
                        }
                    }
                    else if (string.Equals(paymentMethod, "خدمات", StringComparison.Ordinal) ||
                             string.Equals(paymentMethod, "خدمة العملاء", StringComparison.Ordinal))
                    {
                        // المرتجع بقيمته الكاملة على الخدمة نفسها.
                        string txServiceName = serviceId.HasValue
                            ? await _context.Services.AsNoTracking()
                                .Where(s => s.Id == serviceId.Value)
                                .Select(s => s.Name)
                                .FirstOrDefaultAsync() ?? paymentMethod
                            : paymentMethod;
                        // A payment that is entirely by service posts the whole total as one
                        // transaction. Its label is the service name, with an empty name replaced
                        // by paymentMethod.
                        AddLocalTx("مرتجع", totalAmount, string.IsNullOrEmpty(txServiceName) ? paymentMethod : txServiceName, serviceId,
                            paymentMethod);
                    }
                    else
                    {
                        // For a single non-service method, a positive service part still gets its
                        // own _S0 transaction under the service name.
                        if (serviceAmount > decimal.Zero)
                        {
                            string txServiceName = serviceId.HasValue
                                ? await _context.Services.AsNoTracking()
                                    .Where(s => s.Id == serviceId.Value)
                                    .Select(s => s.Name)
                                    .FirstOrDefaultAsync() ?? paymentMethod
                                : paymentMethod;
                            AddLocalTx("مرتجع", serviceAmount, string.IsNullOrEmpty(txServiceName) ? paymentMethod : txServiceName, serviceId,
                                paymentMethod, "_S0");
                        }
                    }
                }

                // Sets the final notes and total again just before the save that writes them.
                returnRecord.Notes = notes;
                returnRecord.TotalAmount = totalAmount;
                // The second save writes the items, stock stubs, transactions and receipt rows
                // together. A DbUpdateConcurrencyException on a product row version surfaces here.
                await _context.SaveChangesAsync();
                // After the commit the return is permanent. Everything below runs outside the
                // transaction and cannot undo it.
                await transaction.CommitAsync();
                TestHookAfterReturnCommit?.Invoke();

                // إرسال WhatsApp بعد التزام العملية (لا يعطل الحفظ عند الفشل +
                // لا يستخدم _context بعد الالتزام).
                var itemsForNotice = items.Where(i => i.Quantity != 0).ToList();
                // The number and the filtered item list are copied for the closure, so the
                // background task never reads _context or the caller's items later.
                var numberForNotice = returnNumber;
                // Fire-and-forget. The caller gets its result without waiting, and any exception
                // inside is swallowed by the final catch, so a failed notice never turns a saved
                // return into a failure.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var settings = SettingsService.Load();
                        // The customer notice needs the setting for this operation and a customer
                        // Id.
                        var sendToCustomer = settings.WhatsApp.ShouldNotifyCustomer("مرتجع")
                            && customerId.HasValue;
                        // إشعار الإدارة مستقل عن إشعار الزبون.
                        var sendToAdmins = settings.WhatsApp.NotifyOnReturn
                            && settings.WhatsApp.AdminRecipients?.Any(r => r.ReceiveOperations && !string.IsNullOrWhiteSpace(r.Phone)) == true;
                        // Leaves before creating any scope when neither the customer nor an admin
                        // would be notified.
                        if (!sendToCustomer && !sendToAdmins)
                            return;

                        // A new scope gives this task its own AppDbContext. _context belongs to
                        // the caller and a DbContext must not be used by two threads at once.
                        using var scope = App.ServiceProvider!.CreateScope();
                        var ctx = scope.ServiceProvider.GetRequiredService<AppDbContext>();

                        Customer? customerData = null;
                        if (customerId.HasValue)
                        {
                            customerData = await ctx.Customers.AsNoTracking()
                                .FirstOrDefaultAsync(c => c.Id == customerId.Value);
                        }

                        // The company name comes from the first settings row. If there is none, it
                        // is null.
                        var cs = await ctx.CompanySettings.AsNoTracking().FirstOrDefaultAsync();
                        var companyNameForWa = cs?.CompanyName;
                        // One bullet per item: the product name, the quantity when it is not 1,
                        // and the line total in N2 format.
                        var itemsListText = string.Join("\n", itemsForNotice.Select(i =>
                        {
                            // A quantity of exactly 1 leaves the suffix out. Other values use G29,
                            // so 2.5 prints as (× 2.5).
                            var qtyPart = i.Quantity == (double)1 ? "" : $" (× {i.Quantity:G29})";
                            return $"   • {i.ProductName}{qtyPart} — {i.Total:N2} د.ل";
                        }));

                        // اسم خدمة المرتجع عند الدفع بالخدمات.
                        string? serviceNameForWa = null;
                        // The service name is fetched only when paymentMethod equals the first
                        // service string exactly. For the other service string it stays null.
                        if (paymentMethod == "خدمات" &&
                            serviceId.HasValue)
                        {
                            serviceNameForWa = await ctx.Services.AsNoTracking()
                                .Where(s => s.Id == serviceId.Value)
                                .Select(s => s.Name)
                                .FirstOrDefaultAsync();
                        }

                        // The same positive-component count as in the transaction step, so the
                        // notices use the same mixed rule as the saved entries.
                        var componentCount =
                            (cashAmount > 0 ? 1 : 0) +
                            (creditAmount > 0 ? 1 : 0) +
                            (serviceAmount > 0 ? 1 : 0);
                        bool mixed = componentCount >= 2;

                        // إرسال للزبون
                        if (customerData != null && sendToCustomer)
                        {
                            // The checks run in order: mixed, then credit, then the service
                            // string, then the cash string. Any other single method sends the
                            // customer nothing.
                            if (mixed)
                            {
                                // دفع مختلط: إشعار واحد يوضح جميع تفاصيل الحسابات
                                // (نقدي + آجل + خدمات) بدلاً من ثلاثة إشعارات منفصلة.
                                var accountBalance = customerData.Balance;
                                // The balance is read after the commit, so it already includes
                                // this return's account entries.
                                WhatsAppService.Instance.NotifyMixedReturn(
                                    customerData.Phone, customerData.Name,
                                    totalAmount, cashAmount, creditAmount, serviceAmount,
                                    serviceNameForWa, accountBalance,
                                    companyNameForWa, itemsListText);
                            }
                            else if (creditAmount > 0)
                            {
                                var accountBalance = customerData.Balance;
                                WhatsAppService.Instance.NotifyCreditReturn(
                                    customerData.Phone, customerData.Name, creditAmount, accountBalance,
                                    companyNameForWa, itemsListText);
                            }
                            else if (paymentMethod == "خدمات")
                            {
                                var accountBalance = customerData.Balance;
                                WhatsAppService.Instance.NotifyServiceReturn(
                                    customerData.Phone, customerData.Name, totalAmount, accountBalance,
                                    companyNameForWa, itemsListText,
                                    serviceNameForWa);
                            }
                            else if (paymentMethod == "نقدي")
                            {
                                var accountBalance = customerData.Balance;
                                WhatsAppService.Instance.NotifyCashReturn(
                                    customerData.Phone, customerData.Name, totalAmount, accountBalance,
                                    companyNameForWa, itemsListText);
                            }
                        }

                        // The admin notice is either one mixed message with all components or one
                        // single-method message.
                        if (mixed)
                        {
                            WhatsAppService.Instance.NotifyAdminMixedReturn(
                                numberForNotice, totalAmount,
                                cashAmount, creditAmount, serviceAmount,
                                serviceNameForWa,
                                customerData?.Name, customerData?.Balance,
                                itemsListText, companyNameForWa);
                        }
                        else
                        {
                            // The label for the single case: credit wins, then the service name or
                            // the generic service label, and otherwise cash.
                            var payLabel = creditAmount > 0 ? "آجل" :
                                paymentMethod == "خدمات" ? (serviceNameForWa ?? "خدمات") : "نقدي";
                            // The admin amount is the credit part when there is one, and the full
                            // total otherwise.
                            var nRet = creditAmount > 0 ? creditAmount : totalAmount;
                            WhatsAppService.Instance.NotifyAdminReturn(
                                numberForNotice, nRet, payLabel,
                                customerData?.Name, itemsListText, companyNameForWa,
                                customerData?.Balance);
                        }
                    }
                    catch { /* لا يكسر سير الحفظ */ }
                });

                // The record is handed back only when TestHookBeforeReturnInsert is unset.
                // NumberConflict false means the caller stops retrying.
                return (true, "تم حفظ المرتجع بنجاح", TestHookBeforeReturnInsert == null ? returnRecord : null, false);
            }
            catch (Exception dbEx) when (
                DocumentNumberRule.IsNumberConflictError(DocumentNumberRule.ErrorText(dbEx)))
            {
                // Base and children were rolled back together; retry gets product
                // rowversions and return numbers again instead of a false success.
                try { await transaction.RollbackAsync(); } catch { }
                // Drops the tracked header, items and product stubs. Without this, the next
                // attempt would save stale entities with the old number and row versions.
                _context.ChangeTracker.Clear();
                return (false,
                    "تم حفظ رقم مرتجع مماثل من نقطة بيع أخرى في الوقت نفسه. جارٍ إعادة المحاولة لاختيار رقم جديد.",
                    null, true);
            }
            catch (KeyNotFoundException)
            {
                // An unknown product is not retryable. The transaction is rolled back and the
                // resolver's message is returned.
                try { await transaction.RollbackAsync(); } catch { }
                _context.ChangeTracker.Clear();
                return (false, $"صنف غير موجود أو {LiveProductResolver.DeletedMarker}", null, false);
            }
            catch (DbUpdateConcurrencyException)
            {
                // A product changed on another terminal since it was resolved. This is reported as
                // retryable, so the next attempt reads fresh quantities and row versions.
                try { await transaction.RollbackAsync(); } catch { }
                _context.ChangeTracker.Clear();
                return (false,
                    "تم تعديل المنتجات من نقطة بيع أخرى بعد فتح المرتجع. جارٍ إعادة قراءة المخزون وإعادة المحاولة.",
                    null, true);
            }
            catch (Exception ex)
            {
                // Any other failure rolls back and is not retried. LowDiskGuard shapes the message
                // shown to the user.
                try { await transaction.RollbackAsync(); } catch { }
                _context.ChangeTracker.Clear();
                return (false, DocumentNumberRule.ErrorText(ex), null, false);
            }
        }


        /// <summary>
        /// Writes an error log entry for a stage that failed after the commit. Its text states that
        /// the return itself was saved. A failure while logging is swallowed.
        /// </summary>
        private static void LogReturnAfterCommit(string stage, string returnNumber, Exception ex)
        {
            try { Diagnostics.AppLog.Error("Returns", $"بعد التزام المرتجع {returnNumber} فشلت مرحلة «{stage}» (المرتجع محفوظ)", ex); }
            catch { }
        }

        /// <summary>
        /// Builds the next number as R-yyyyMM- plus a 5-digit sequence, based on the highest
        /// existing number with this month's prefix and the highest deleted one.
        /// </summary>
        private async Task<string> GenerateReturnNumberAsync()
        {
            // Uses local time, so the prefix changes each month and the sequence starts again at
            // 1.
            var yearMonth = DateTime.Now.ToString("yyyyMM");
            var prefix = $"R-{yearMonth}-";

            // Ordering by the string works because the sequence is zero-padded to 5 digits. Up to
            // 99999, text order and numeric order agree.
            var lastReturn = await _context.Returns
                .AsNoTracking()
                .Where(r => r.ReturnNumber.StartsWith(prefix))
                .OrderByDescending(r => r.ReturnNumber)
                .FirstOrDefaultAsync();

            int nextNumber = 1;
            if (lastReturn != null)
            {
                // Takes the part after the prefix. If it does not parse as an int, nextNumber
                // stays 1.
                var lastNumberStr = lastReturn.ReturnNumber.Substring(prefix.Length);
                if (int.TryParse(lastNumberStr, out int lastNumber))
                    nextNumber = lastNumber + 1;
            }

            // Numbers of deleted returns are never reused. For example, a last existing number of
            // 00007 and a highest deleted number of 00009 give 00010.
            var highestDeleted = await DocumentDelete.DeletedDocumentNumbers.HighestSequenceAsync(
                _context, prefix);
            if (highestDeleted >= nextNumber)
                nextNumber = highestDeleted + 1;

            // D5 pads to 5 digits, for example 12 becomes 00012.
            return $"{prefix}{nextNumber:D5}";
        }


        /// <summary>
        /// مرتجعات مستخدم محدد، أو مرتجعات الجميع عند عدم تحديد مستخدم.
        /// </summary>
        public async Task<List<Return>> GetReturnsByUserAsync(int? userId)
        {
            await EnsureReturnItemPackagingColumnsAsync();
            // A null userId lists every user's returns. Otherwise only that user's returns, newest
            // first, with customer, service, user and items.
            IQueryable<Return> query = _context.Returns
                .AsNoTracking()
                .Include(r => r.Customer)
                .Include(r => r.Service)
                .Include(r => r.User)
                .Include(r => r.Items);

            if (userId.HasValue)
                query = query.Where(r => r.UserId == userId.Value);

            return await query.OrderByDescending(r => r.ReturnDate).ToListAsync();
        }

        /// <summary>
        /// مرتجعات حسب المستخدم والتاريخ
        /// </summary>
        public async Task<List<Return>> GetReturnsByUserAndDateRangeAsync(int? userId, DateTime? fromDate, DateTime? toDate)
        {
            await EnsureReturnItemPackagingColumnsAsync();
            // The user filter and the inclusive-day date filter combine. Any null argument leaves
            // its filter out.
            IQueryable<Return> query = _context.Returns
                .AsNoTracking()
                .Include(r => r.Customer)
                .Include(r => r.Service)
                .Include(r => r.User)
                .Include(r => r.Items);

            if (userId.HasValue)
                query = query.Where(r => r.UserId == userId.Value);

            if (fromDate.HasValue)
            {
                var from = fromDate.Value.Date;
                query = query.Where(r => r.ReturnDate >= from);
            }

            if (toDate.HasValue)
            {
                var toExclusive = toDate.Value.Date.AddDays(1);
                query = query.Where(r => r.ReturnDate < toExclusive);
            }

            return await query.OrderByDescending(r => r.ReturnDate).ToListAsync();
        }

        /// <summary>
        /// مرتجعات للعرض كفواتير سالبة (موحّدة مع صفحة الفواتير). المستخدم 0
        /// يعني المرتجعات التي لا مستخدم لها.
        /// </summary>
        public async Task<List<InvoiceDisplayModel>> GetReturnsDisplayModelsAsync(int? userId, DateTime? fromDate, DateTime? toDate)
        {
            // Maps returns to invoice rows with negative amounts, so they can be listed next to
            // sales.
            IQueryable<Return> query = _context.Returns.AsNoTracking();

            if (userId.HasValue)
            {
                // A userId of 0 selects returns with no user. Any other value selects that user's
                // returns.
                if (userId.Value == 0)
                    query = query.Where(r => r.UserId == null);
                else
                    query = query.Where(r => r.UserId == userId.Value);
            }

            if (fromDate.HasValue)
            {
                var from = fromDate.Value.Date;
                query = query.Where(r => r.ReturnDate >= from);
            }
            if (toDate.HasValue)
            {
                var toExclusive = toDate.Value.Date.AddDays(1);
                query = query.Where(r => r.ReturnDate < toExclusive);
            }

            // Money fields are negated, so a return of 50 shows as −50. ProductCount and
            // ProductSearchText start empty and are filled from a second query.
            var results = await query
                .OrderByDescending(r => r.ReturnDate)
                .Select(r => new InvoiceDisplayModel
                {
                    Id = r.Id,
                    InvoiceNumber = r.ReturnNumber,
                    CustomerName = r.Customer != null ? r.Customer.Name : "-",
                    CustomerPhone = r.Customer != null ? (r.Customer.Phone ?? "-") : "-",
                    CustomerType = r.CustomerId.HasValue ? "دائم" : "عادي",
                    DateTime = r.ReturnDate,
                    PaymentMethod = (r.PaymentMethod == "خدمات" && r.Service != null)
                        ? r.Service.Name
                        : r.PaymentMethod,
                    RawPaymentMethod = r.PaymentMethod,
                    ServiceName = r.Service != null ? r.Service.Name : null,
                    OperationType = "مرتجعات",
                    ProductCount = 0,
                    TotalAmount = -r.TotalAmount,
                    CashAmount = -r.CashAmount,
                    CreditAmount = -r.CreditAmount,
                    ServiceAmount = -r.ServiceAmount,
                    ProductSearchText = string.Empty
                })
                .ToListAsync();
            // With no headers there is nothing to look up, so the item query is skipped.
            if (results.Count == 0)
                return results;
            var returnIds = results.Select(r => r.Id).ToList();
            // Reads the item summaries for all shown returns in one query. The Contains on the Id
            // list becomes an IN filter.
            var itemSummaries = await _context.ReturnItems.AsNoTracking()
                .Where(ri => returnIds.Contains(ri.ReturnId))
                .Select(ri => new
                {
                    ri.ReturnId,
                    ri.ProductName,
                    ri.ProductBarcode,
                    BaseBarcode = ri.Product != null ? ri.Product.Barcode : null
                })
                .ToListAsync();
            // Groups the items by return Id, so each row finds its items in one dictionary lookup.
            var itemsByReturn = itemSummaries.GroupBy(i => i.ReturnId)
                .ToDictionary(g => g.Key, g => g.ToList());
            foreach (var row in results)
            {
                // A return without items keeps ProductCount 0 and empty search text.
                if (!itemsByReturn.TryGetValue(row.Id, out var items)) continue;
                row.ProductCount = items.Count;
                // The search text joins each item's name and line barcode, plus the product's own
                // barcode when it differs, so either barcode finds the return.
                row.ProductSearchText = string.Join(" ", items.Select(i =>
                    i.ProductName + " " + i.ProductBarcode + (i.BaseBarcode != null && i.BaseBarcode != i.ProductBarcode ? " " + i.BaseBarcode : string.Empty)));
            }
            return results;
        }

        /// <summary>
        /// بنود المرتجعات المعروضة كمنتجات مباعة بإجمالي سالب.
        /// </summary>
        public async Task<List<SoldProductDisplayModel>> GetReturnItemsDisplayModelsAsync(int? userId, DateTime? fromDate, DateTime? toDate)
        {
            await EnsureReturnItemPackagingColumnsAsync();
            // The day bounds are computed once and used by both queries below.
            DateTime? from = fromDate?.Date;
            DateTime? toExclusive = toDate?.Date.AddDays(1);

            IQueryable<Return> headerQuery = _context.Returns.AsNoTracking();
            if (userId.HasValue)
            {
                // Same user rule as GetReturnsDisplayModelsAsync: 0 means no user.
                if (userId.Value != 0)
                    headerQuery = headerQuery.Where(r => r.UserId == userId.Value);
                else
                    headerQuery = headerQuery.Where(r => r.UserId == null);
            }
            if (from.HasValue)
                headerQuery = headerQuery.Where(r => r.ReturnDate >= from.Value);
            if (toExclusive.HasValue)
                headerQuery = headerQuery.Where(r => r.ReturnDate < toExclusive.Value);

            // Reads the header fields once per return, so each item row can be filled without a
            // join per item.
            var headerRows = await headerQuery
                .Select(r => new
                {
                    r.Id,
                    r.ReturnNumber,
                    CustomerName = r.Customer != null ? r.Customer.Name : "-",
                    CustomerPhone = r.Customer != null ? (r.Customer.Phone ?? "-") : "-",
                    PaymentMethod = (r.PaymentMethod == "خدمات" && r.Service != null)
                        ? r.Service.Name
                        : r.PaymentMethod,
                    RawPaymentMethod = r.PaymentMethod,
                    ServiceName = r.Service != null ? r.Service.Name : null,
                    r.ReturnDate,
                    r.UserId
                })
                .ToListAsync()
                .ConfigureAwait(false);
            // The dictionary is sized to the header count and keyed by return Id.
            var headers = new Dictionary<int, (string ReturnNumber, string CustomerName, string CustomerPhone, string PaymentMethod, string RawPaymentMethod, string? ServiceName, DateTime ReturnDate, int? UserId)>(headerRows.Count);
            foreach (var h in headerRows)
                headers[h.Id] = (h.ReturnNumber, h.CustomerName, h.CustomerPhone, h.PaymentMethod, h.RawPaymentMethod, h.ServiceName, h.ReturnDate, h.UserId);

            // The item query repeats the header filters through ri.Return, so it selects items of
            // the same returns.
            IQueryable<ReturnItem> query = _context.ReturnItems.AsNoTracking();
            if (userId.HasValue)
            {
                if (userId.Value != 0)
                    query = query.Where(ri => ri.Return.UserId == userId.Value);
                else
                    query = query.Where(ri => ri.Return.UserId == null);
            }
            if (from.HasValue)
                query = query.Where(ri => ri.Return.ReturnDate >= from.Value);
            if (toExclusive.HasValue)
                query = query.Where(ri => ri.Return.ReturnDate < toExclusive.Value);

            var rows = await query
                .Select(ri => new
                {
                    ri.Id,
                    ri.ReturnId,
                    ri.ProductName,
                    ri.ProductBarcode,
                    ri.PackagingName,
                    ri.PackagingUnits,
                    ri.Quantity,
                    ri.Price,
                    ri.DiscountShare
                })
                .ToListAsync()
                .ConfigureAwait(false);

            var result = new List<SoldProductDisplayModel>(rows.Count);
            foreach (var row in rows)
            {
                // Items whose header is not in the dictionary are skipped, so every output row has
                // header fields.
                if (!headers.TryGetValue(row.ReturnId, out var header))
                    continue;
                // Total is −(Quantity × Price), with no discount taken off. DiscountShare is
                // passed on as a separate field. A null packaging name gets the default literal.
                result.Add(new SoldProductDisplayModel
                {
                    Id = row.Id,
                    SaleId = row.ReturnId,
                    InvoiceNumber = header.ReturnNumber,
                    ProductName = row.ProductName,
                    CustomerName = header.CustomerName,
                    CustomerPhone = header.CustomerPhone,
                    ProductBarcode = row.ProductBarcode,
                    PackagingName = row.PackagingName ?? "قطعة",
                    PackagingUnits = row.PackagingUnits,
                    Quantity = row.Quantity,
                    Price = row.Price,
                    Total = -((decimal)row.Quantity * row.Price),
                    DiscountShare = row.DiscountShare,
                    PaymentMethod = header.PaymentMethod,
                    RawPaymentMethod = header.RawPaymentMethod,
                    ServiceName = header.ServiceName,
                    DateTime = header.ReturnDate,
                    OperationType = "مرتجعات",
                    UserId = header.UserId
                });
            }
            // Sorts newest first in memory, because the rows were read without an order.
            result.Sort((a, b) => b.DateTime.CompareTo(a.DateTime));
            return result;
        }

        /// <summary>
        /// Returns chart points: hourly totals for a range of one day and daily totals otherwise.
        /// Periods without returns are left out.
        /// </summary>
        public async Task<List<(DateTime Date, decimal Amount)>> GetReturnsChartDataAsync(DateTime? fromDate, DateTime? toDate)
        {
            IQueryable<Return> query = _context.Returns.AsNoTracking();
            if (fromDate.HasValue)
            {
                var from = fromDate.Value.Date;
                query = query.Where(r => r.ReturnDate >= from);
            }
            if (toDate.HasValue)
            {
                var toExclusive = toDate.Value.Date.AddDays(1);
                query = query.Where(r => r.ReturnDate < toExclusive);
            }

            // The span runs from midnight of fromDate to the midnight after toDate. The same day
            // gives 1 day, which is ≤ 1.5, so hourly. Two days give 2, so daily. A missing bound
            // always gives daily.
            bool oneDayRange = toDate.HasValue && fromDate.HasValue &&
                (toDate.Value.Date.AddDays(1) - fromDate.Value.Date).TotalDays <= 1.5;
            if (oneDayRange)
            {
                // Groups by the date parts in SQL and sums TotalAmount as double. Each group is
                // rebuilt as a DateTime on the hour and the amount converted back to decimal.
                return (await query
                    .GroupBy(r => new
                    {
                        r.ReturnDate.Year,
                        r.ReturnDate.Month,
                        r.ReturnDate.Day,
                        r.ReturnDate.Hour
                    })
                    .Select(g => new
                    {
                        g.Key.Year,
                        g.Key.Month,
                        g.Key.Day,
                        g.Key.Hour,
                        Amount = g.Sum(r => (double)r.TotalAmount)
                    })
                    .ToListAsync())
                .Select(h => (new DateTime(h.Year, h.Month, h.Day, h.Hour, 0, 0), (decimal)h.Amount))
                .OrderBy(x => x.Item1)
                .ToList();
            }

            // The daily version: one point per calendar day at midnight, in ascending order.
            return (await query
                .GroupBy(r => new { r.ReturnDate.Year, r.ReturnDate.Month, r.ReturnDate.Day })
                .Select(g => new
                {
                    g.Key.Year,
                    g.Key.Month,
                    g.Key.Day,
                    Amount = g.Sum(r => (double)r.TotalAmount)
                })
                .ToListAsync())
                .Select(d => (new DateTime(d.Year, d.Month, d.Day), (decimal)d.Amount))
                .OrderBy(x => x.Item1)
                .ToList();
        }

        /// <summary>
        /// Returns an already completed task holding baseNotes unchanged. svcId is not used.
        /// </summary>
        internal static Task<string> KeepBaseNotesAsync(int? svcId, string baseNotes)
        {
            return Task.FromResult(baseNotes);
        }
    }
}
