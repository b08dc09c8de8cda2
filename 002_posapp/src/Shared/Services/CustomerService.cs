/*
 * Customer accounts service over one injected AppDbContext: it reads, searches and flags
 * customers, builds ledger, statement and report rows, and records old debts and payments. The
 * write path runs AddOldDebtAsync or AddPaymentAsync, then WriteLedgerAsync (at most two
 * attempts), and after a commit runs audit, WhatsApp and change-event steps that can fail without
 * undoing the saved rows. Reads use AsNoTracking. On SQL Server, transaction history and debt rows
 * are fetched as one compressed JSON cell per list, and any failure there drops back to the
 * equivalent EF query. The notification helpers open their own DI scope and context, so they never
 * share _context with the caller.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Helpers;
using pos_app.Screens.Invoices.Models;
using pos_app.Shared.Validators;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace pos_app.Shared.Services
{
    public partial class CustomerService : ICustomerService
    {
        /// <summary>
        /// One context serves every method of this instance, so calls on the same instance must not
        /// overlap.
        /// </summary>
        private readonly AppDbContext _context;
        private readonly CustomerValidator _validator;

        public CustomerService(AppDbContext context)
        {
            _context = context;
            // The validator is created here rather than injected, and ValidateCustomer is its only
            // user.
            _validator = new CustomerValidator();
        }

        // ==================== عمليات الزبائن الرئيسية ====================

        /// <summary>
        /// الحصول على زبون باستخدام المعرف (AsNoTracking)
        /// </summary>
        public async Task<Customer?> GetCustomerByIdAsync(int customerId)
        {
            // Returns null for an unknown id. The result is untracked, so changing it and calling
            // SaveChanges on this context will not persist anything.
            return await _context.Customers
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == customerId);
        }

        /// <summary>
        /// الحصول على جميع الزبائن مرتبين بالأحدث تعديلاً أولاً
        /// </summary>
        public async Task<List<Customer>> GetAllCustomersAsync()
        {
            // Newest-updated first, so recently edited customers appear at the top of the lists.
            return await _context.Customers
                .AsNoTracking()
                .OrderByDescending(c => c.UpdatedAt)
                .ToListAsync();
        }

        /// <summary>
        /// زبائن عمليات البيع: يُخفي زبائن تغيير الزيت فقط من شاشة البيع.
        /// </summary>
        public async Task<List<Customer>> GetSalesCustomersAsync()
        {
            // Same ordering as GetAllCustomersAsync, minus customers with IsOilChangeOnly set.
            return await _context.Customers
                .AsNoTracking()
                .Where(c => !c.IsOilChangeOnly)
                .OrderByDescending(c => c.UpdatedAt)
                .ToListAsync();
        }

        /// <summary>
        /// تعيين أو إلغاء كون الزبون زبون تغيير زيت فقط.
        /// </summary>
        public async Task<bool> SetOilChangeOnlyAsync(int customerId, bool value)
        {
            // Loaded with tracking, so SaveChangesAsync below writes the flag and timestamp. An
            // unknown id returns false and saves nothing.
            var c = await _context.Customers.FirstOrDefaultAsync(x => x.Id == customerId);
            if (c == null) return false;
            c.IsOilChangeOnly = value;
            // UpdatedAt is bumped so the customer moves to the top of the UpdatedAt-ordered lists.
            c.UpdatedAt = DateTime.Now;
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// البحث عن الزبائن باستخدام الاسم والهاتف مع دعم البحث بالعربية والإنجليزية.
        /// </summary>
        public async Task<List<Customer>> SearchCustomersAsync(string query)
        {
            // An empty or whitespace query is treated as "no filter" and returns every customer.
            if (string.IsNullOrWhiteSpace(query))
                return await GetAllCustomersAsync();

            // The trimmed raw text is kept for phone matching and for SplitKeepAlWords. The
            // normalized text feeds the second LIKE pattern and the word split.
            string originalQuery = query.Trim();
            // Normalize receives the untrimmed query. Surrounding spaces only add empty entries,
            // which the split below removes.
            string normalizedQuery = ArabicTextHelper.Normalize(query);
            // With query "055", likePattern is "%055%", so SQL matches the digits anywhere in Name
            // or Phone.
            string likePattern = $"%{originalQuery}%";
            string likeNormalized = $"%{normalizedQuery}%";

            // Phase 1: SQL LIKE — match names/phones
            var results = await _context.Customers
                .AsNoTracking()
                .Where(c =>
                    EF.Functions.Like(c.Name, likePattern) ||
                    EF.Functions.Like(c.Name, likeNormalized) ||
                    (c.Phone != null && EF.Functions.Like(c.Phone, likePattern)))
                .OrderByDescending(c => c.UpdatedAt)
                .ToListAsync();

            // Phase 2: Word-based Arabic search (match ALL search words, any order/position)
            var searchWords = normalizedQuery
                .Split(new[] { ' ', ',', '،', '-', '_' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(w => !string.IsNullOrWhiteSpace(w))
                .Select(w => w.ToLower())
                .ToList();

            // Keep ال with words for ال-specific matching
            var keepAlWords = ArabicTextHelper.SplitKeepAlWords(originalQuery);

            // The words are converted to an array once, so the Where below does not rebuild it for
            // every customer.
            var searchWordsArr = searchWords.ToArray();
            // This filter only narrows the SQL results: a customer the LIKE step found is kept
            // only if its phone contains the raw query or MatchesWords accepts its name. Order is
            // inherited from the UpdatedAt sort.
            var wordResults = results
                .Where(customer =>
                    // Phone match
                    (!string.IsNullOrWhiteSpace(customer.Phone) &&
                     customer.Phone.Contains(originalQuery, StringComparison.OrdinalIgnoreCase)) ||
                    // OR all search words found in customer name
                    ArabicTextHelper.MatchesWords(customer.Name, searchWordsArr, keepAlWords))
                .ToList();

            // Phase 3: Fallback - load all and search in memory (only if SQL LIKE found nothing)
            if (wordResults.Count == 0 && results.Count == 0)
            {
                // This runs only when SQL LIKE returned nothing, since wordResults is a subset of
                // results. It loads the whole Customers table and applies the same phone and word
                // tests in memory, which can find names that differ from the query only in forms
                // the normalized LIKE could not match.
                var allCustomers = await _context.Customers.AsNoTracking().ToListAsync();
                wordResults = allCustomers
                    .Where(customer =>
                        (!string.IsNullOrWhiteSpace(customer.Phone) &&
                         customer.Phone.Contains(originalQuery, StringComparison.OrdinalIgnoreCase)) ||
                        ArabicTextHelper.MatchesWords(customer.Name, searchWordsArr, keepAlWords))
                    .OrderByDescending(c => c.UpdatedAt)
                    .ToList();
            }

            // Can be empty when LIKE found rows but none passed the word filter; the full-table
            // fallback is not tried in that case.
            return wordResults;
        }

        /// <summary>
        /// التحقق من وجود زبون بنفس الاسم. مع excludeId لا يُعَدّ الزبون نفسه مكررًا (تعديل الاسم).
        /// </summary>
        public async Task<bool> CustomerNameExistsAsync(string name, int? excludeId = null)
        {
            // With excludeId, the customer being renamed does not count as its own duplicate.
            // Example: renaming customer 7 to its current name returns false.
            if (excludeId.HasValue)
                return await _context.Customers.AsNoTracking()
                    .AnyAsync(c => c.Name == name && c.Id != excludeId.Value);
            return await _context.Customers.AsNoTracking()
                .AnyAsync(c => c.Name == name);
        }

        /// <summary>
        /// الحصول على رصيد الزبون
        /// </summary>
        public async Task<decimal> GetCustomerBalanceAsync(int customerId)
        {
            // Reads only the Balance column. An unknown id yields decimal's default 0, which
            // cannot be told apart from a real zero balance.
            return await _context.Customers
                .AsNoTracking()
                .Where(c => c.Id == customerId)
                .Select(c => c.Balance)
                .FirstOrDefaultAsync();
        }

        // ==================== عمليات المعاملات ====================

        private static readonly string[] InformationalTransactionTypes =
            { "بيع نقدي", "بيع خدمات", "مرتجع نقدي", "مرتجع خدمات" };

        /// <summary>
        /// الحصول على سجل حركات الزبون.
        /// On SQL Server the transactions and services are read as compressed JSON
        /// (the Service is attached in memory); any failure falls back to the EF query.
        /// </summary>
        public async Task<List<CustomerTransaction>> GetCustomerTransactionsAsync(int customerId)
        {
            // The compressed-JSON path is used only when the provider is SQL Server; SQLite always
            // takes the EF query below.
            if (_context.Database.IsSqlServer())
            {
                try
                {
                    // One round trip returns two GZIP cells: this customer's transactions already
                    // in display order, and the whole Services table, which is joined to the rows
                    // in memory.
                    var cols = await SqlGzJson.QueryCompressedCellsAsync(_context, @"
SELECT
COMPRESS((SELECT t.* FROM CustomerTransactions t
          WHERE t.CustomerId = @cid
          ORDER BY t.TransactionDate DESC, t.Id DESC
          FOR JSON PATH)),
COMPRESS((SELECT sv.* FROM Services sv FOR JSON PATH))",
                        ("@cid", customerId));
                    // Any other cell count is treated as unusable and falls through to the EF
                    // query instead of returning a partial list.
                    if (cols.Length == 2)
                    {
                        var list = SqlGzJson.Parse<CustomerTransaction>(cols[0]);
                        // ToDictionary throws on a duplicate Service Id. That exception is caught
                        // below and the EF path is used.
                        var svcById = SqlGzJson.Parse<Service>(cols[1]).ToDictionary(s => s.Id);
                        foreach (var t in list)
                            if (t.ServiceId.HasValue && svcById.TryGetValue(t.ServiceId.Value, out var s))
                                t.Service = s;
                        return list;
                    }
                }
                catch (Exception)
                {
                    // Safety net: any failure → the EF path below.
                }
            }
            // Fallback and non-SQL-Server path: same filter and the same TransactionDate-then-Id
            // descending order as the JSON query, with Service loaded through Include.
            return await _context.CustomerTransactions
                .AsNoTracking()
                .Include(t => t.Service)
                .Where(t => t.CustomerId == customerId)
                .OrderByDescending(t => t.TransactionDate)
                .ThenByDescending(t => t.Id)
                .ToListAsync();
        }

        /// <summary>
        /// الحصول على حركة واحدة مع كامل بنود البيع أو المرتجع
        /// (العرض التفصيلي).
        /// </summary>
        public async Task<CustomerTransaction?> GetTransactionByIdAsync(int transactionId)
        {
            // AsSplitQuery loads the Sale items and Return items in separate SQL statements
            // instead of one joined result that would repeat rows. Returns null for an unknown id.
            return await _context.CustomerTransactions
                .AsNoTracking()
                .AsSplitQuery()
                .Include(t => t.Sale).ThenInclude(s => s!.Items)
                .Include(t => t.Return).ThenInclude(r => r!.Items)
                .FirstOrDefaultAsync(t => t.Id == transactionId);
        }

        // ==================== إدارة الزبائن ====================

        /// <summary>
        /// هل ميزة تغيير الزيت مفعّلة: من الإعدادات المحلية، ثم إعدادات الموظفين،
        /// ثم إعدادات الشركة. عند تعذّر الفحص يُفترض أنها مفعّلة.
        /// </summary>
        public async Task<bool> IsOilChangeShopAsync()
        {
            try
            {
                try
                {
                    // Local settings win first. Any exception while loading them is ignored, and
                    // the check moves on to the database sources.
                    var settings = SettingsService.Load();
                    if (settings != null && (settings.Sales?.OilChangeFeatureEnabled ?? false))
                        return true;
                }
                catch { }

                // Every employee's settings JSON is checked, and one employee with the feature on
                // is enough to return true.
                var employeeSettings = await _context.EmployeeSettings
                    .AsNoTracking()
                    .Select(e => e.SettingsJson)
                    .ToListAsync();
                foreach (var json in employeeSettings)
                {
                    if (string.IsNullOrWhiteSpace(json)) continue;
                    try
                    {
                        // Only a JSON literal true counts: a string "true" or a missing Sales
                        // object does not. Malformed JSON for one employee is skipped by the inner
                        // catch.
                        using var doc = JsonDocument.Parse(json);
                        if (doc.RootElement.TryGetProperty("Sales", out var sales)
                            && sales.TryGetProperty("OilChangeFeatureEnabled", out var enabled)
                            && enabled.ValueKind == JsonValueKind.True)
                            return true;
                    }
                    catch { }
                }

                // The last source is the first CompanySettings row. With no row, the result is
                // false.
                var company = await _context.CompanySettings
                    .AsNoTracking()
                    .FirstOrDefaultAsync();
                return company?.OilChangeFeatureEnabled ?? false;
            }
            catch (Exception)
            {
                // Reached when the database reads fail. The feature is then reported as enabled,
                // as the summary states.
                return true;
            }
        }

        /// <summary>
        /// Ids of customers that CAN be deleted now: zero balance and no transaction
        /// other than informational ones. One query.
        /// Conservative: if the check itself fails, nothing is deletable.
        /// </summary>
        public async Task<HashSet<int>> GetDeletableCustomerIdsAsync()
        {
            try
            {
                // Translated into one query with a NOT EXISTS subquery; the informational type
                // list becomes an IN filter. Example: a zero-balance customer whose only rows are
                // «بيع نقدي» is returned, while one with any «سداد نقدي» row is not.
                var deletable = await _context.Customers.AsNoTracking()
                    .Where(c => c.Balance == 0
                        && !_context.CustomerTransactions.Any(t => t.CustomerId == c.Id
                            && !InformationalTransactionTypes.Contains(t.TransactionType)))
                    .Select(c => c.Id)
                    .ToListAsync();
                // On any failure an empty set is returned, so callers treat no customer as
                // deletable.
                return deletable.ToHashSet();
            }
            catch { return new HashSet<int>(); }
        }

        /// <summary>
        /// Deletes the selected customers one by one through DeleteCustomerAsync.
        /// Returns deleted and skipped counts.
        /// </summary>
        public async Task<(int Deleted, int Skipped)> DeleteCustomersAsync(IEnumerable<int> customerIds)
        {
            // Deletions run one at a time through DeleteCustomerAsync on this same context. Each
            // id counts once, as deleted or skipped, so an empty input gives (0, 0).
            int deleted = 0, skipped = 0;
            foreach (var id in customerIds)
            {
                // DeleteCustomerAsync's message is discarded; only its success flag feeds the
                // counts.
                var (ok, _) = await DeleteCustomerAsync(id);
                if (ok) deleted++; else skipped++;
            }
            return (deleted, skipped);
        }

        /// <summary>
        /// إضافة زبون جديد: يبدأ برصيد صفر، والدين السابق يُدخل عبر AddOldDebtAsync فيظهر في الدفتر.
        /// </summary>
        public async Task<(bool Success, string Message)> AddCustomerAsync(Customer customer)
        {
            try
            {
                var validation = ValidateCustomer(customer);
                if (!validation.IsValid) return (false, validation.ErrorMessage);
                if (await CustomerNameExistsAsync(customer.Name))
                    return (false, "يوجد زبون بنفس الاسم مسبقاً");

                customer.CreatedAt = DateTime.Now;
                customer.UpdatedAt = customer.CreatedAt;
                customer.Balance = 0;
                _context.Customers.Add(customer);
                await _context.SaveChangesAsync();
                AuditService.Log("CustomerCreate", "Customer", customer.Id, customer.Name, new { customer.Phone });
                return (true, "تم إضافة الزبون بنجاح");
            }
            catch (Exception ex)
            {
                return (false, $"خطأ: {ex.Message}");
            }
        }

        /// <summary>
        /// تعديل اسم الزبون وهاتفه فقط — الرصيد يتحرّك بالحركات وحدها.
        /// </summary>
        public async Task<(bool Success, string Message)> UpdateCustomerAsync(Customer customer)
        {
            try
            {
                var validation = ValidateCustomer(customer);
                if (!validation.IsValid) return (false, validation.ErrorMessage);
                if (await CustomerNameExistsAsync(customer.Name, customer.Id))
                    return (false, "يوجد زبون آخر بنفس الاسم");

                var existing = await _context.Customers.FirstOrDefaultAsync(c => c.Id == customer.Id);
                if (existing == null) return (false, "الزبون غير موجود");
                var old = new { existing.Name, existing.Phone };
                // A changed phone has to be checked against WhatsApp again.
                if (!string.Equals(existing.Phone, customer.Phone, StringComparison.Ordinal))
                {
                    existing.IsOnWhatsApp = null;
                    existing.WhatsAppCheckedAt = null;
                }
                existing.Name = customer.Name;
                existing.Phone = customer.Phone;
                existing.UpdatedAt = DateTime.Now;
                await _context.SaveChangesAsync();
                AuditService.Log("CustomerUpdate", "Customer", existing.Id, existing.Name,
                    new { Old = old, New = new { existing.Name, existing.Phone } });
                return (true, "تم تعديل بيانات الزبون بنجاح");
            }
            catch (Exception ex)
            {
                return (false, $"خطأ: {ex.Message}");
            }
        }

        /// <summary>
        /// حذف زبون برصيد صفر لا حركة له سوى الحركات المعلوماتية. في محل تغيير الزيوت يبقى
        /// الزبون في قائمة زبائن تغيير الزيوت ويُرفع من قائمة الزبائن فقط.
        /// </summary>
        public async Task<(bool Success, string Message)> DeleteCustomerAsync(int customerId)
        {
            try
            {
                var customer = await _context.Customers.FirstOrDefaultAsync(c => c.Id == customerId);
                if (customer == null) return (false, "الزبون غير موجود");
                if (customer.Balance != 0)
                    return (false, "لا يمكن حذف زبون له رصيد (دين له أو عليه)");
                if (await _context.CustomerTransactions.AnyAsync(t => t.CustomerId == customerId
                        && !InformationalTransactionTypes.Contains(t.TransactionType)))
                    return (false, "لا يمكن حذف زبون له معاملات سابقة");

                if (await IsOilChangeShopAsync())
                {
                    customer.IsOilChangeOnly = true;
                    customer.UpdatedAt = DateTime.Now;
                    await _context.SaveChangesAsync();
                    AuditService.Log("CustomerDelete", "Customer", customerId, customer.Name, new { OilChangeOnly = true });
                    return (true, "تم حذف الزبون من قائمة الزبائن");
                }

                // Informational rows go with the customer; the invoices keep the name they were
                // saved with and lose only the link.
                await using var tx = await _context.Database.BeginTransactionAsync();
                await _context.CustomerTransactions.Where(t => t.CustomerId == customerId).ExecuteDeleteAsync();
                await _context.Sales.Where(s => s.CustomerId == customerId)
                    .ExecuteUpdateAsync(s => s.SetProperty(x => x.CustomerId, (int?)null));
                await _context.Returns.Where(r => r.CustomerId == customerId)
                    .ExecuteUpdateAsync(s => s.SetProperty(x => x.CustomerId, (int?)null));
                var deleted = await _context.Customers.Where(c => c.Id == customerId).ExecuteDeleteAsync();
                if (deleted == 0) return (false, "فشل حذف الزبون");
                await tx.CommitAsync();
                _context.Entry(customer).State = EntityState.Detached;
                AuditService.Log("CustomerDelete", "Customer", customerId, customer.Name);
                return (true, "تم حذف الزبون بنجاح");
            }
            catch (Exception ex)
            {
                return (false, $"خطأ: {ex.Message}");
            }
        }

        // ==================== عمليات المدفوعات والديون ====================

        /// <summary>عدد محاولات حفظ آخر عملية على دفتر الزبون</summary>
        public int LastSaveAttempts { get; private set; }

        // نقاط حقن للاختبارات
        internal static Func<pos_app.Data.AppDbContext, string, int, System.Threading.Tasks.Task>? SimulateNumberRaceForTest { get; set; }

        /// <summary>
        /// Invoked with the stage name just before each post-commit step, inside that step's try,
        /// so a throw here is logged like a step failure and the step is skipped.
        /// </summary>
        internal static Action<string>? AfterCommitForTest { get; set; }

        /// <summary>
        /// إضافة دين قديم على الزبون: يرفع رصيده ويُسجِّل حركة بنوع «دين قديم».
        /// </summary>
        public async Task<(bool Success, string Message)> AddOldDebtAsync(
            int customerId, decimal amount, string notes, string debtType = "نقدي")
        {
            // Amount rules come from LedgerRules, with a flag saying whether debtType is «نقدي».
            // Any non-null message stops the operation before anything is written.
            var amountError = LedgerRules.OldDebtAmountError(amount, debtType == "نقدي");
            if (amountError != null)
                return (false, amountError);

            var txTime = DateTime.Now;
            // A missing current user, or one with Id 0 or less, records a null UserId. The lifted
            // comparison null > 0 is false.
            var txUserId = App.CurrentUser?.Id > 0 ? App.CurrentUser.Id : (int?)null;
            // The balance delta is +amount, so the debt raises the customer's balance. A single
            // row is built with the number WriteLedgerAsync supplies, and the builder runs again
            // if a retry happens.
            var write = await WriteLedgerAsync("الدين القديم", "CN", customerId, amount, number =>
                new[]
                {
                    new CustomerTransaction
                    {
                        TransactionNumber = number,
                        CustomerId = customerId,
                        TransactionType = "دين قديم",
                        Amount = amount,
                        PaymentMethod = debtType,
                        Notes = notes,
                        TransactionDate = txTime,
                        CreatedAt = txTime,
                        UserId = txUserId
                    }
                });
            // Committed false means nothing was saved; the ledger writer's message is passed to
            // the caller unchanged.
            if (!write.Committed)
                return (false, write.Message);

            // بعد الالتزام: التوثيق ثم الإشعار ثم الأحداث، وفشل أي مرحلة لا يلغي الحركة
            AfterCommitStep("التوثيق", write.Number, () =>
                AuditService.Log("CustomerDebt", "Customer", customerId,
                    write.CustomerName,
                    new { number = write.Number, amount, debtType, notes }));
            // إشعار واتساب
            await AfterCommitStepAsync("إشعار واتساب", write.Number, () => NotifyOldDebtAsync(customerId, amount, notes));
            // Events are raised last, after audit and notification, so listeners that refresh
            // screens see the committed row.
            AfterCommitStep("الأحداث", write.Number,
                pos_app.Shared.Events.CustomerEvents.RaiseCustomersChanged);

            return (true, "تم إضافة الدين القديم بنجاح");
        }

        /// <summary>
        /// خلفية: إشعار واتساب للزبون والمدير عند تسجيل دين قديم.
        /// </summary>
        private static async Task NotifyOldDebtAsync(int customerId, decimal amount, string notes)
        {
            try
            {
                var s = SettingsService.Load();
                // waEnabled controls the customer's own message. willNotify requires the old-debt
                // admin option and at least one admin recipient with ReceiveOperations and a phone
                // number.
                bool waEnabled = s.WhatsApp.ShouldNotifyCustomer("دين قديم");
                // The == true comparison turns a null AdminRecipients list into false rather than
                // throwing.
                bool willNotify = s.WhatsApp.NotifyOnOldDebt &&
                    s.WhatsApp.AdminRecipients?.Any(r => r.ReceiveOperations && !string.IsNullOrWhiteSpace(r.Phone)) == true;

                if (waEnabled || willNotify)
                {
                    // Without a service provider no scope can be opened, so the notification is
                    // skipped silently.
                    if (App.ServiceProvider == null) return;
                    // A separate scope and context are used so this code never touches the
                    // caller's _context. The customer's Balance is read from the database after
                    // the commit.
                    using var notifScope = App.ServiceProvider.CreateScope();
                    var notifDb = notifScope.ServiceProvider.GetRequiredService<AppDbContext>();

                    var customer = await notifDb.Customers
                        .AsNoTracking()
                        .FirstOrDefaultAsync(c => c.Id == customerId);

                    if (customer != null)
                    {
                        var companyInfo = await notifDb.CompanySettings
                            .AsNoTracking()
                            .FirstOrDefaultAsync();
                        string? companyName = companyInfo?.CompanyName;

                        // Customer WhatsApp (only if notification is enabled)
                        if (waEnabled)
                        {
                            // Calculate debt balance: sum(debts) - sum(payments) for today
                            var today = DateTime.Today;
                            var tomorrow = today.AddDays(1);
                            // Only transactions dated today, from midnight up to but not including
                            // the next midnight, enter the debt figure.
                            var todayTxns = await notifDb.CustomerTransactions
                                .AsNoTracking()
                                .Where(t => t.CustomerId == customerId && t.TransactionDate >= today && t.TransactionDate < tomorrow)
                                .ToListAsync();
                            // Example: today a «دين قديم» of 50 and a «سداد نقدي» of 20 give
                            // totalDebts 50, totalPayments 20 and debtBalance 30.
                            decimal totalDebts = todayTxns
                                .Where(t => t.TransactionType == "آجل" || t.TransactionType == "بيع آجل" || t.TransactionType == "دين قديم")
                                .Sum(t => t.Amount);
                            decimal totalPayments = todayTxns
                                .Where(t => t.TransactionType == "مرتجع آجل" || t.TransactionType == "سداد" || t.TransactionType == "سداد نقدي" || t.TransactionType == "سداد خدمات")
                                .Sum(t => t.Amount);
                            // debtBalance covers today's movements only, while customer.Balance is
                            // the full stored balance; both are passed to the message.
                            decimal debtBalance = totalDebts - totalPayments;
                            WhatsAppService.Instance.NotifyOldDebt(
                                customer.Phone, customer.Name, amount, customer.Balance, companyName, debtBalance);
                        }

                        // Admin WhatsApp
                        WhatsAppService.Instance.NotifyAdminOldDebt(
                            customer.Name, amount, customer.Balance, notes, companyName);
                    }
                }
            }
            catch (Exception waEx)
            {
                // Errors are caught here and logged through WhatsAppService, so
                // AfterCommitStepAsync normally sees no exception from this step.
                WhatsAppService.Instance.LogExternal($"❌ OldDebt notification error: {waEx.Message}");
            }
        }

        /// <summary>
        /// إضافة سداد على حساب الزبون: يخفض رصيده وينشئ حركة سداد.
        /// paymentMethod: نقدي | خدمات | متعدد — «متعدد» يُسجَّل حركتين (نقدي + خدمات)
        /// والثانية برقم الأولى مع اللاحقة «-خدمات»؛ المبلغ يُخفض الرصيد مرة واحدة.
        /// </summary>
        public async Task<(bool Success, string Message)> AddPaymentAsync(
            int customerId, decimal amount, string notes,
            string paymentMethod = "نقدي", int? serviceId = null,
            decimal cashAmount = 0m, decimal serviceAmount = 0m)
        {
            // Zero or negative amounts are rejected before the payment-method rules are checked.
            if (amount <= 0)
                return (false, "المبلغ يجب أن يكون أكبر من صفر");

            if (paymentMethod == "متعدد")
            {
                // الجزآن موجبان ومجموعهما يساوي المبلغ
                if (cashAmount <= 0 || serviceAmount <= 0)
                    return (false, "السداد المُقسَّم يتطلب جزأين موجبين (نقدي + خدمات)");
                // The parts may differ from the amount by up to 0.01. Example: amount 100 with
                // cash 60 and services 40.005 passes, but cash 60 and services 39 fails.
                if (Math.Abs(cashAmount + serviceAmount - amount) > 0.01m)
                    return (false, "مجموع جزأي السداد لا يساوي المبلغ");
                if (serviceId == null)
                    return (false, "جزء الخدمات يتطلب تحديد الخدمة");
            }
            else
            {
                // Any method other than «خدمات», including unknown strings, is recorded as all
                // cash.
                cashAmount = paymentMethod == "خدمات" ? 0m : amount;
                serviceAmount = paymentMethod == "خدمات" ? amount : 0m;
            }
            // Used only for the single-row case; the «متعدد» rows set their own types below.
            string transactionType = paymentMethod == "خدمات" ? "سداد خدمات" : "سداد نقدي";
            var txTime = DateTime.Now;
            var txUserId = App.CurrentUser?.Id > 0 ? App.CurrentUser.Id : (int?)null;
            // The balance delta is -amount, applied once even when «متعدد» writes two rows. The
            // second row's number is the first number plus the suffix «-خدمات».
            var write = await WriteLedgerAsync("سداد الزبون", "CR", customerId, -amount, number =>
                paymentMethod != "متعدد"
                    ? (IEnumerable<CustomerTransaction>)new[]
                    {
                        new CustomerTransaction
                        {
                            TransactionNumber = number,
                            CustomerId = customerId,
                            TransactionType = transactionType,
                            Amount = amount,
                            PaymentMethod = paymentMethod,
                            CashAmount = cashAmount,
                            ServiceAmount = serviceAmount,
                            Notes = notes,
                            ServiceId = serviceId,
                            TransactionDate = txTime,
                            CreatedAt = txTime,
                            UserId = txUserId
                        }
                    }
                    : new[]
                    {
                        // PaymentMethod «متعدد» على كلتا الحركتين
                        new CustomerTransaction
                        {
                            // The cash row carries only cashAmount. Example: a 100 payment split
                            // 60/40 writes 60 here and 40 on the «-خدمات» row, and the balance
                            // drops by 100.
                            TransactionNumber = number,
                            CustomerId = customerId,
                            TransactionType = "سداد نقدي",
                            Amount = cashAmount,
                            PaymentMethod = "متعدد",
                            CashAmount = cashAmount,
                            ServiceAmount = 0,
                            Notes = notes,
                            TransactionDate = txTime,
                            CreatedAt = txTime,
                            UserId = txUserId
                        },
                        new CustomerTransaction
                        {
                            TransactionNumber = number + "-خدمات",
                            CustomerId = customerId,
                            TransactionType = "سداد خدمات",
                            Amount = serviceAmount,
                            PaymentMethod = "متعدد",
                            CashAmount = 0,
                            ServiceAmount = serviceAmount,
                            Notes = notes,
                            ServiceId = serviceId,
                            TransactionDate = txTime,
                            CreatedAt = txTime,
                            UserId = txUserId
                        }
                    });
            // Nothing was committed; the post-commit steps below never run for a failed write.
            if (!write.Committed)
                return (false, write.Message);

            // بعد الالتزام: التوثيق ثم الإشعار ثم الأحداث، وفشل أي مرحلة لا يلغي الحركة
            AfterCommitStep("التوثيق", write.Number, () =>
                AuditService.Log("CustomerPayment", "Customer", customerId,
                    write.CustomerName,
                    new { number = write.Number, amount, paymentMethod, serviceId, notes }));
            // إشعار واتساب
            await AfterCommitStepAsync("إشعار واتساب", write.Number, () => NotifyPaymentAsync(customerId, amount, paymentMethod));
            AfterCommitStep("الأحداث", write.Number,
                pos_app.Shared.Events.CustomerEvents.RaiseCustomersChanged);

            return (true, "تم إضافة السداد بنجاح");
        }

        /// <summary>خلفية: إشعار واتساب للزبون والمدير عند تسجيل سداد</summary>
        private static async Task NotifyPaymentAsync(int customerId, decimal amount, string paymentMethod)
        {
            try
            {
                var s = SettingsService.Load();
                // The same two-switch pattern as NotifyOldDebtAsync, using the customer payment
                // option and the «سداد» customer setting.
                bool waEnabled = s.WhatsApp.ShouldNotifyCustomer("سداد");
                bool willNotify = s.WhatsApp.NotifyOnCustomerPayment &&
                    s.WhatsApp.AdminRecipients?.Any(r => r.ReceiveOperations && !string.IsNullOrWhiteSpace(r.Phone)) == true;

                if (waEnabled || willNotify)
                {
                    if (App.ServiceProvider == null) return;
                    // A fresh scope keeps notification reads off the caller's context.
                    using var notifScope = App.ServiceProvider.CreateScope();
                    var notifDb = notifScope.ServiceProvider.GetRequiredService<AppDbContext>();

                    var customer = await notifDb.Customers
                        .AsNoTracking()
                        .FirstOrDefaultAsync(c => c.Id == customerId);

                    if (customer != null)
                    {
                        var companyInfo = await notifDb.CompanySettings
                            .AsNoTracking()
                            .FirstOrDefaultAsync();
                        string? companyName = companyInfo?.CompanyName;

                        // The customer message depends on waEnabled. The admin call follows
                        // unconditionally once a customer was found.
                        if (waEnabled)
                            WhatsAppService.Instance.NotifyPayment(
                                customer.Phone, customer.Name, amount, customer.Balance, companyName);

                        WhatsAppService.Instance.NotifyAdminCustomerPayment(
                            customer.Name, amount, customer.Balance, paymentMethod, companyName);
                    }
                }
            }
            catch (Exception waEx)
            {
                WhatsAppService.Instance.LogExternal($"❌ Payment notification error: {waEx.Message}");
            }
        }

        // ==================== كتابة حركات دفتر الزبون ====================

        private readonly record struct LedgerWrite(
            bool Committed, string Message, string Number, string CustomerName, bool NumberConflict);

        /// <summary>
        /// Retry wrapper: retries WriteLedgerOnceAsync exactly once when the first
        /// attempt failed with a transaction-number conflict.
        /// </summary>
        private async Task<LedgerWrite> WriteLedgerAsync(
            string operation, string numberCode, int customerId, decimal balanceDelta,
            Func<string, IEnumerable<CustomerTransaction>> buildRows)
        {
            // Resets the public counter, so it always describes the latest write on this instance:
            // 1 or 2.
            LastSaveAttempts = 0;
            for (int attempt = 1; ; attempt++)
            {
                LastSaveAttempts = attempt;
                var write = await WriteLedgerOnceAsync(operation, numberCode, customerId,
                    balanceDelta, buildRows, attempt);
                // The loop ends on commit, on any failure other than a number conflict, or after
                // the second attempt. A conflict on attempt 1 is retried once with attempt = 2,
                // and buildRows is called again.
                if (write.Committed || !write.NumberConflict || attempt >= 2)
                    return write;
            }
        }

        /// <summary>
        /// One attempt: takes the next number, writes the rows <paramref name="buildRows"/> makes
        /// for it and moves the balance, in one transaction. A clash on the number comes back as
        /// NumberConflict so the caller can try once more.
        /// </summary>
        private async Task<LedgerWrite> WriteLedgerOnceAsync(
            string operation, string numberCode, int customerId, decimal balanceDelta,
            Func<string, IEnumerable<CustomerTransaction>> buildRows, int attempt)
        {
            await using var tx = await _context.Database.BeginTransactionAsync();
            string number = string.Empty;
            try
            {
                var customer = await _context.Customers.FirstOrDefaultAsync(c => c.Id == customerId);
                if (customer == null) return new LedgerWrite(false, "الزبون غير موجود", string.Empty, string.Empty, false);
                number = await NextTransactionNumberAsync(numberCode);
                if (SimulateNumberRaceForTest != null) await SimulateNumberRaceForTest(_context, number, attempt);
                _context.CustomerTransactions.AddRange(buildRows(number));
                customer.Balance += balanceDelta;
                customer.UpdatedAt = DateTime.Now;
                await _context.SaveChangesAsync();
                await tx.CommitAsync();
                _context.ChangeTracker.Clear();
                return new LedgerWrite(true, string.Empty, number, customer.Name, false);
            }
            catch (Exception ex)
            {
                try { await tx.RollbackAsync(); } catch { }
                _context.ChangeTracker.Clear();
                var text = DocumentNumberRule.ErrorText(ex);
                if (LedgerRules.IsNumberConflict(text))
                    return new LedgerWrite(false, LedgerRules.NumberConflictMessage(operation), number, string.Empty, true);
                if (DocumentNumberRule.IsConnectionError(text))
                    return new LedgerWrite(false, DocumentNumberRule.ConnectionLostMessage(operation), number, string.Empty, false);
                return new LedgerWrite(false, "تعذّر حفظ " + operation + ": " + ex.GetBaseException().Message, number, string.Empty, false);
            }
        }

        /// <summary>
        /// الرقم التالي لحركات حساب الزبائن ضمن بادئة الشهر الحالي.
        /// </summary>
        private async Task<string> NextTransactionNumberAsync(string code)
        {
            // The prefix depends on the code, such as "CN" or "CR", and on the current month, so
            // numbering restarts each month.
            string prefix = LedgerRules.MonthPrefix(code, DateTime.Now);
            // Every number already used under this prefix is loaded into memory; the next number
            // is derived from that full list.
            var numbers = await _context.CustomerTransactions
                .AsNoTracking()
                .Where(t => t.TransactionNumber.StartsWith(prefix))
                .Select(t => t.TransactionNumber)
                .ToListAsync();
            // Deleted documents keep their numbers reserved.
            numbers.AddRange(await DocumentDelete.DeletedDocumentNumbers.WithPrefixAsync(_context, prefix));
            // Adding the numbers of deleted documents stops a deleted transaction's number from
            // being handed out again.
            return LedgerRules.NextNumber(prefix, numbers);
        }

        // الفشل بعد الالتزام يُسجَّل فقط — لا يعكس الالتزام ولا رقم الحركة.
        /// <summary>Post-commit sync step: failure is logged, never rolls back.</summary>
        private static void AfterCommitStep(string stage, string number, Action step)
        {
            try
            {
                // The hook runs inside the try, so a hook failure is handled like a step failure.
                AfterCommitForTest?.Invoke(stage);
                step();
            }
            catch (Exception ex) { LogAfterCommit(stage, number, ex); }
        }

        /// <summary>Post-commit async step: failure is logged, never rolls back.</summary>
        private static async Task AfterCommitStepAsync(string stage, string number, Func<Task> step)
        {
            try
            {
                AfterCommitForTest?.Invoke(stage);
                await step();
            }
            catch (Exception ex) { LogAfterCommit(stage, number, ex); }
        }

        /// <summary>Last resort: the commit already happened — record quietly.</summary>
        private static void LogAfterCommit(string stage, string number, Exception ex)
        {
            try
            {
                // Relative path: the file lands in the process working directory. Any I/O failure
                // here is swallowed, so logging can never throw back into a committed operation.
                File.AppendAllText("error.log",
                    $"\n[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ⚠️ بعد التزام حركة الزبون {number} فشلت مرحلة «{stage}» (الحركة محفوظة): {ex}\n");
            }
            catch { }
        }

        /// <summary>Last resort: no silent drop — record so data-loss sweeps can find it.</summary>
        private static void LogLedgerFailure(string operation, string number, Exception ex)
        {
            try
            {
                // The block is framed with a header and an END marker and names the operation and
                // number, so failed saves can be found in the log.
                File.AppendAllText("error.log",
                    $"\n[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] === CustomerService: تعذّر حفظ {operation} ({number}) — لم يُلتزم بشيء ===\n{ex}\n=== END ===\n");
            }
            catch { }
        }

        /// <summary>
        /// دفتر الزبون: رصيده الحالي + حركاته بإشارة أثرها على الرصيد
        /// (LedgerRules.CustomerEffect)؛ الحركات عديمة الأثر لا تُضاف.
        /// </summary>
        public async Task<(decimal CurrentBalance, List<LedgerMove> Moves)> GetLedgerAsync(int customerId)
        {
            // The balance and the transactions come from two separate queries, not one snapshot.
            decimal currentBalance = await GetCustomerBalanceAsync(customerId);
            var txns = await _context.CustomerTransactions
                .AsNoTracking()
                .Where(t => t.CustomerId == customerId)
                .Select(t => new { t.TransactionDate, t.TransactionType, t.Amount })
                .ToListAsync();
            // Capacity is the transaction count, which is an upper bound because zero-effect rows
            // are dropped.
            var moves = new List<LedgerMove>(txns.Count);
            foreach (var t in txns)
            {
                // The sign and size of each row's effect come from LedgerRules.CustomerEffect. No
                // ordering is applied here, so moves keep the database's return order.
                decimal effect = LedgerRules.CustomerEffect(t.TransactionType, t.Amount);
                if (effect != 0)
                    moves.Add(new LedgerMove(t.TransactionDate, effect));
            }
            return (currentBalance, moves);
        }

        /// <summary>
        /// أرصدة كشف حساب الزبون لفترة: محسوبة من الرصيد الحالي وحركات الدفتر.
        /// </summary>
        public async Task<LedgerPeriodBalances> GetStatementBalancesAsync(
            int customerId, DateTime? fromDay, DateTime? toDay)
        {
            // Statement figures are derived from the current balance and the ledger moves rather
            // than being stored.
            var (currentBalance, moves) = await GetLedgerAsync(customerId);
            return LedgerRules.PeriodBalances(currentBalance, moves, fromDay, toDay);
        }

        /// <summary>
        /// التحقق من صحة بيانات الزبون
        /// </summary>
        private (bool IsValid, string ErrorMessage) ValidateCustomer(Customer customer)
        {
            // Wraps the validator result as a tuple for callers.
            var result = _validator.Validate(customer);
            return (result.IsValid, result.ErrorMessage);
        }

        // ==================== عمليات الإحصائيات ====================

        /// <summary>
        /// الحصول على السداد ضمن نطاق تاريخي
        /// </summary>
        public async Task<List<CustomerTransaction>> GetPaymentsByDateRangeAsync(DateTime? fromDate, DateTime? toDate)
        {
            // Include loads Customer so report rows can show names. The type filter includes «سداد
            // متعدد» alongside the types AddPaymentAsync writes.
            var query = _context.CustomerTransactions
                .AsNoTracking()
                .Include(t => t.Customer)
                .Where(t => t.TransactionType == "سداد" ||
                           t.TransactionType == "سداد نقدي" ||
                           t.TransactionType == "سداد خدمات" ||
                           t.TransactionType == "سداد متعدد");

            if (fromDate.HasValue)
            {
                // The start is truncated to midnight, so the whole first day is included.
                var from = fromDate.Value.Date;
                query = query.Where(t => t.TransactionDate >= from);
            }

            if (toDate.HasValue)
            {
                // The end is exclusive at the next midnight. Example: toDate at 15:30 on some day
                // becomes midnight at the start of the following day, so that whole day is
                // included.
                var to = toDate.Value.Date.AddDays(1);
                query = query.Where(t => t.TransactionDate < to);
            }

            return await query
                .OrderByDescending(t => t.TransactionDate)
                .ThenByDescending(t => t.Id)
                .ToListAsync();
        }

        /// <summary>
        /// سداد الزبائن كـ InvoiceDisplayModel للشاشات الموحدة،
        /// مع تصفية اختيارية حسب المستخدم (0 = بلا مستخدم) والفترة.
        /// </summary>
        public async Task<List<InvoiceDisplayModel>> GetCustomerPaymentsDisplayModelsAsync(
            DateTime? fromDate, DateTime? toDate, int? userId = null)
        {
            // The same payment types as GetPaymentsByDateRangeAsync, but projected straight to
            // display models in SQL, so no Include is needed.
            var query = _context.CustomerTransactions
                .AsNoTracking()
                .Where(t => t.TransactionType == "سداد" ||
                           t.TransactionType == "سداد نقدي" ||
                           t.TransactionType == "سداد خدمات" ||
                           t.TransactionType == "سداد متعدد");
            // userId null means all users, 0 means only rows with no user, and any other value
            // means that user only.
            if (userId.HasValue)
            {
                if (userId.Value == 0)
                    query = query.Where(t => t.UserId == null);
                else
                    query = query.Where(t => t.UserId == userId.Value);
            }

            if (fromDate.HasValue)
            {
                var from = fromDate.Value.Date;
                query = query.Where(t => t.TransactionDate >= from);
            }
            if (toDate.HasValue)
            {
                var toExclusive = toDate.Value.Date.AddDays(1);
                query = query.Where(t => t.TransactionDate < toExclusive);
            }

            // Newest first, with Id breaking ties. Both halves of a «متعدد» payment share
            // TransactionDate, so their relative order comes from Id.
            return await query
                .OrderByDescending(t => t.TransactionDate)
                .ThenByDescending(t => t.Id)
                .Select(t => new InvoiceDisplayModel
                {
                    Id = t.Id,
                    InvoiceNumber = t.TransactionNumber,
                    CustomerName = t.Customer != null ? t.Customer.Name : "-",
                    CustomerPhone = t.Customer != null ? t.Customer.Phone ?? "-" : "-",
                    CustomerType = "زبون",
                    DateTime = t.TransactionDate,
                    PaymentMethod = t.PaymentMethod ?? "نقدي",
                    RawPaymentMethod = t.PaymentMethod ?? "نقدي",
                    OperationType = "سداد زبون",
                    MultiPaymentType = t.PaymentMethod == "متعدد"
                        ? (t.TransactionType == "سداد خدمات" ? "خدمات"
                           : t.TransactionType == "سداد متعدد" ? "نقدي + خدمات"
                           : "نقدي")
                        : "",
                    PaymentKind = t.TransactionType == "سداد خدمات" ? "خدمات" : "نقدي",
                    ServiceName = t.Service != null ? t.Service.Name : null,
                    ProductCount = 0,
                    TotalAmount = t.Amount,
                    Notes = t.Notes,
                    UserId = t.UserId
                })
                .ToListAsync();
        }

        /// <summary>
        /// ديون الزبائن كـ InvoiceDisplayModel للشاشات الموحدة:
        /// آجل/بيع آجل/دين قديم، و«مرتجع آجل» بقيمة سالبة.
        /// على SQL Server تُقرأ كـ JSON مضغوط، وأي فشل يعود لاستعلام LINQ.
        /// </summary>
        public async Task<List<InvoiceDisplayModel>> GetCustomerDebtsDisplayModelsAsync(
            DateTime? fromDate, DateTime? toDate, int? userId = null)
        {
            // The SQL Server compressed path runs inside try, so any failure, including a parse
            // error, falls through to the LINQ query.
            try
            {
                if (_context.Database.IsSqlServer())
                    return await GetCustomerDebtsDisplayModelsGzAsync(fromDate, toDate, userId);
            }
            catch (Exception)
            {
                // Safety net: any failure → the LINQ path below.
            }
            // The four debt-screen types. «مرتجع آجل» rows are negated in the projection below.
            string[] debtTypes = { "آجل", "بيع آجل", "دين قديم", "مرتجع آجل" };
            var query = _context.CustomerTransactions
                .AsNoTracking()
                .Where(t => debtTypes.Contains(t.TransactionType));
            if (userId.HasValue)
            {
                if (userId.Value == 0)
                    query = query.Where(t => t.UserId == null);
                else
                    query = query.Where(t => t.UserId == userId.Value);
            }

            if (fromDate.HasValue)
            {
                var from = fromDate.Value.Date;
                query = query.Where(t => t.TransactionDate >= from);
            }
            if (toDate.HasValue)
            {
                var toExclusive = toDate.Value.Date.AddDays(1);
                query = query.Where(t => t.TransactionDate < toExclusive);
            }

            // A row with no customer shows "-" for name and phone, matching the LEFT JOIN output
            // of the compressed path. A «مرتجع آجل» of 40 shows as -40, so summing TotalAmount
            // nets returns against debts.
            return await query
                .OrderByDescending(t => t.TransactionDate)
                .ThenByDescending(t => t.Id)
                .Select(t => new InvoiceDisplayModel
                {
                    Id = t.Id,
                    InvoiceNumber = t.TransactionNumber,
                    CustomerName = t.Customer != null ? t.Customer.Name : "-",
                    CustomerPhone = t.Customer != null ? t.Customer.Phone ?? "-" : "-",
                    CustomerType = "زبون",
                    DateTime = t.TransactionDate,
                    PaymentMethod = t.TransactionType,
                    RawPaymentMethod = t.TransactionType,
                    OperationType = t.TransactionType,
                    ProductCount = 0,
                    TotalAmount = t.TransactionType == "مرتجع آجل" ? -t.Amount : t.Amount,
                    Notes = t.Notes,
                    UserId = t.UserId
                })
                .ToListAsync();
        }

        /// <summary>
        /// Property names match the column aliases in the FOR JSON query, so each JSON object maps
        /// directly onto a DebtRowDto.
        /// </summary>
        private sealed class DebtRowDto
        {
            public int Id { get; set; }
            public string TransactionNumber { get; set; } = string.Empty;
            /// <summary>
            /// FOR JSON PATH leaves out null columns, so these defaults apply when a key is
            /// missing. Notes and UserId simply stay null in that case.
            /// </summary>
            public string CustomerName { get; set; } = "-";
            public string CustomerPhone { get; set; } = "-";
            public string TransactionType { get; set; } = string.Empty;
            public DateTime TransactionDate { get; set; }
            public decimal Amount { get; set; }
            public string? Notes { get; set; }
            public int? UserId { get; set; }
        }

        private async Task<List<InvoiceDisplayModel>> GetCustomerDebtsDisplayModelsGzAsync(
            DateTime? fromDate, DateTime? toDate, int? userId)
        {
            // The user filter is encoded for the SQL: 0 means all users, 1 means UserId IS NULL
            // and 2 means UserId = @uid. Example: userId 5 gives mode 2 and uid 5.
            int mode = userId.HasValue ? (userId.Value == 0 ? 1 : 2) : 0;
            // uid is DBNull unless mode is 2, and the SQL reads @uid only in that mode.
            object uid = userId.HasValue && userId.Value != 0 ? (object)userId.Value : DBNull.Value;
            // An explicit DateTime2 type keeps the parameter typed even when its value is DBNull.
            // The same start-of-day bound as the LINQ path is used.
            var fromParam = new Microsoft.Data.SqlClient.SqlParameter("?", System.Data.SqlDbType.DateTime2)
            {
                Value = fromDate.HasValue ? (object)fromDate.Value.Date : DBNull.Value
            };
            // The exclusive upper bound is the next midnight, as in the LINQ path.
            var toParam = new Microsoft.Data.SqlClient.SqlParameter("?", System.Data.SqlDbType.DateTime2)
            {
                Value = toDate.HasValue ? (object)toDate.Value.Date.AddDays(1) : DBNull.Value
            };
            // mode: 0 الكل، 1 فارغ فقط (UserId IS NULL)، 2 محدد = @uid
            // CustomerName/CustomerPhone عبر LEFT JOIN
            var cols = await SqlGzJson.QueryCompressedCellsAsync(_context, @"
SELECT COMPRESS((
  SELECT t.Id, t.TransactionNumber,
         CustomerName = ISNULL(c.Name, N'-'),
         CustomerPhone = CASE WHEN c.Id IS NULL THEN N'-' ELSE ISNULL(c.Phone, N'-') END,
         t.TransactionDate, t.TransactionType, t.Amount, t.Notes, t.UserId
  FROM CustomerTransactions t
  LEFT JOIN Customers c ON c.Id = t.CustomerId
  WHERE t.TransactionType IN (N'آجل', N'بيع آجل', N'دين قديم', N'مرتجع آجل')
    AND (@mode = 0 OR (@mode = 1 AND t.UserId IS NULL) OR (@mode = 2 AND t.UserId = @uid))
    AND (@from IS NULL OR t.TransactionDate >= @from)
    AND (@to IS NULL OR t.TransactionDate < @to)
  ORDER BY t.TransactionDate DESC, t.Id DESC
  FOR JSON PATH))",
                ("@mode", mode),
                ("@uid", uid),
                ("@from", fromParam),
                ("@to", toParam));
            // A missing or extra cell gives an empty list instead of an exception, so a successful
            // query with an unexpected shape returns no rows.
            var rows = cols.Length == 1
                ? SqlGzJson.Parse<DebtRowDto>(cols[0])
                : new List<DebtRowDto>();
            var list = new List<InvoiceDisplayModel>(rows.Count);
            foreach (var t in rows)
            {
                // The mapping mirrors the LINQ projection, including negation of «مرتجع آجل», so
                // both paths produce the same rows.
                list.Add(new InvoiceDisplayModel
                {
                    Id = t.Id,
                    InvoiceNumber = t.TransactionNumber,
                    CustomerName = t.CustomerName,
                    CustomerPhone = t.CustomerPhone,
                    CustomerType = "زبون",
                    DateTime = t.TransactionDate,
                    PaymentMethod = t.TransactionType,
                    RawPaymentMethod = t.TransactionType,
                    OperationType = t.TransactionType,
                    ProductCount = 0,
                    TotalAmount = t.TransactionType == "مرتجع آجل" ? -t.Amount : t.Amount,
                    Notes = t.Notes,
                    UserId = t.UserId
                });
            }
            return list;
        }
    }
}
