/*
 * Runs every supplier operation over one shared AppDbContext: reading and searching the supplier
 * list, adding and deleting suppliers, writing old-debt and payment rows, and building ledger,
 * statement and invoice-screen lists from the SupplierTransactions table. All reads use
 * AsNoTracking, so returned entities are detached and changing them saves nothing. Debt and
 * payment writes go through one path: the public method checks its input, builds rows from a
 * number-to-rows callback, and hands them to WriteLedgerAsync, which may retry once with a new
 * number. Only after a commit do audit logging and the change event run, each guarded so that its
 * failure cannot turn a saved write into a reported failure.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Validators;

namespace pos_app.Shared.Services
{
    /// <summary>خدمة الموردين</summary>
    public partial class SupplierService : ISupplierService
    {
        /// <summary>
        /// One context is injected and shared by every method, so calls on the same instance should
        /// not overlap.
        /// </summary>
        private readonly AppDbContext _context;
        /// <summary>
        /// Created here rather than injected, so every service instance gets its own validator with
        /// no outside setup.
        /// </summary>
        private readonly SupplierValidator _validator;

        public SupplierService(AppDbContext context)
        {
            _context = context;
            _validator = new SupplierValidator();
        }

        /// <summary>جلب مورد بالمعرّف</summary>
        public async Task<Supplier?> GetSupplierByIdAsync(int supplierId)
        {
            // Returns null for an unknown id rather than throwing.
            return await _context.Suppliers
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id == supplierId);
        }

        /// <summary>جلب جميع الموردين</summary>
        public async Task<List<Supplier>> GetAllSuppliersAsync()
        {
            // Most recently updated suppliers come first; search results use the same order.
            return await _context.Suppliers
                .AsNoTracking()
                .OrderByDescending(s => s.UpdatedAt)
                .ToListAsync();
        }

        /// <summary>البحث في الموردين بالاسم أو الهاتف</summary>
        public async Task<List<Supplier>> SearchSuppliersAsync(string query)
        {
            // A blank or whitespace-only query returns the full list, so clearing the search box
            // shows every supplier.
            if (string.IsNullOrWhiteSpace(query))
                return await GetAllSuppliersAsync();

            // The trimmed text is used for the raw LIKE pattern and the phone match, while the
            // normalized text feeds the second LIKE pattern and the word split.
            var originalQuery = query.Trim();
            // Normalize is given the untrimmed query, and the word split below drops any leading
            // or trailing empty pieces this leaves.
            var normalizedQuery = ArabicTextHelper.Normalize(query);
            // Surrounding the text with % makes LIKE a contains-match; for example "ali" gives
            // "%ali%", which also matches a name such as "Khalil".
            var likePattern = "%" + originalQuery + "%";
            var likeNormalized = "%" + normalizedQuery + "%";

            // The database pass is broad: a name containing either form of the query, or a phone
            // containing the raw text, becomes a candidate for the stricter in-memory filter
            // below.
            var highPerformanceSearchResults = await _context.Suppliers
                .AsNoTracking()
                .Where(s =>
                    EF.Functions.Like(s.Name, likePattern) ||
                    EF.Functions.Like(s.Name, likeNormalized) ||
                    (s.Phone != null && EF.Functions.Like(s.Phone, likePattern)))
                .OrderByDescending(s => s.UpdatedAt)
                .ToListAsync();

            // Splits the normalized query on spaces, commas, the Arabic comma, hyphens and
            // underscores, and lowercases each word; for example "Ahmed, Ali" becomes ["ahmed",
            // "ali"].
            var searchWordsArr = normalizedQuery
                .Split(new[] { ' ', ',', '،', '-', '_' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(w => !string.IsNullOrWhiteSpace(w))
                .Select(w => w.ToLower())
                .ToList();

            // A second word list is built from the untrimmed original text by the helper, and both
            // lists are passed to MatchesWords.
            var keepAlWords = ArabicTextHelper.SplitKeepAlWords(originalQuery);
            var searchWords = searchWordsArr.ToArray();

            // Narrows the database candidates in memory: a phone containing the query wins at
            // once, and any other supplier must pass the word match on its name.
            var finalResults = highPerformanceSearchResults.Where(supplier =>
            {
                if (!string.IsNullOrWhiteSpace(supplier.Phone) && supplier.Phone.Contains(originalQuery, StringComparison.OrdinalIgnoreCase))
                    return true;

                return ArabicTextHelper.MatchesWords(supplier.Name, searchWords, keepAlWords);
            }).ToList();

            // The full-table scan runs only when the database pass found no candidate at all, not
            // when the in-memory filter removed every candidate.
            if (finalResults.Count == 0 && highPerformanceSearchResults.Count == 0)
            {
                // Loads every supplier and filters in memory, so the cost grows with the size of
                // the table; this catches names that neither LIKE pattern reached but the word
                // match accepts.
                finalResults = (await _context.Suppliers
                    .AsNoTracking()
                    .ToListAsync())
                    .Where(supplier =>
                    {
                        if (!string.IsNullOrWhiteSpace(supplier.Phone) && supplier.Phone.Contains(originalQuery, StringComparison.OrdinalIgnoreCase))
                            return true;

                        return ArabicTextHelper.MatchesWords(supplier.Name, searchWords, keepAlWords);
                    })
                    .OrderByDescending(s => s.UpdatedAt)
                    .ToList();
            }

            return finalResults;
        }

        /// <summary>التحقق من وجود اسم مورد</summary>
        public async Task<bool> SupplierNameExistsAsync(string name, int? excludeId = null)
        {
            // With excludeId set, the supplier being edited is ignored, so keeping its own name is
            // not counted as a duplicate. The name is compared exactly as passed, with no
            // trimming.
            if (excludeId.HasValue)
                return await _context.Suppliers.AsNoTracking().AnyAsync(s => s.Name == name && s.Id != excludeId.Value);
            return await _context.Suppliers.AsNoTracking().AnyAsync(s => s.Name == name);
        }

        /// <summary>جلب رصيد مورد الكلي</summary>
        public async Task<decimal> GetSupplierBalanceAsync(int supplierId)
        {
            // Reads the stored Balance column rather than summing transactions; an unknown id
            // yields the default 0.
            var balance = await _context.Suppliers
                .AsNoTracking()
                .Where(s => s.Id == supplierId)
                .Select(s => s.Balance)
                .FirstOrDefaultAsync();
            return balance;
        }

        /// <summary>جلب حركات مورد</summary>
        public async Task<List<SupplierTransaction>> GetSupplierTransactionsAsync(int supplierId)
        {
            // Loads the linked Service so that lists can show the service name; rows with the same
            // date are ordered by id, newest first.
            return await _context.SupplierTransactions
                .AsNoTracking()
                .Include(t => t.Service)
                .Where(t => t.SupplierId == supplierId)
                .OrderByDescending(t => t.TransactionDate)
                .ThenByDescending(t => t.Id)
                .ToListAsync();
        }

        /// <summary>جلب حركة بالمعرّف</summary>
        public async Task<SupplierTransaction?> GetTransactionByIdAsync(int transactionId)
        {
            // Split query loads the purchase and its items in separate SQL statements, so the
            // purchase row is not repeated once per item.
            return await _context.SupplierTransactions
                .AsNoTracking()
                .AsSplitQuery()
                .Include(t => t.Purchase)
                .ThenInclude(p => p!.Items)
                .FirstOrDefaultAsync(t => t.Id == transactionId);
        }

        /// <summary>إضافة مورد جديد</summary>
        public async Task<(bool success, string message)> AddSupplierAsync(Supplier supplier)
        {
            try
            {
                // التحقق من البيانات
                var validation = ValidateSupplier(supplier);
                // Validation runs before any database access, so invalid input costs no query.
                if (!validation.Success) return (false, validation.Message);

                // التحقق من التكرار
                var exists = await _context.Suppliers.AsNoTracking().AnyAsync(s => s.Name == supplier.Name);
                if (exists) return (false, "يوجد مورد بنفس الاسم مسبقاً");

                // Both timestamps are set from one moment of local time, and any values the caller
                // set are overwritten.
                supplier.CreatedAt = DateTime.Now;
                supplier.UpdatedAt = DateTime.Now;
                // A new supplier always starts at a zero balance; opening debt must be entered
                // through AddOldDebtAsync, so it appears in the ledger.
                supplier.Balance = 0;

                // SaveChangesAsync fills supplier.Id, which the audit call on the next line
                // depends on.
                _context.Suppliers.Add(supplier);
                await _context.SaveChangesAsync();
                AuditService.Log("SupplierCreate", "Supplier", supplier.Id, supplier.Name, new { supplier.Phone });
                return (true, "تم إضافة المورد بنجاح");
            }
            catch (Exception ex)
            {
                // Any exception, including a database failure, comes back as a false result
                // carrying the exception message instead of being thrown to the caller.
                return (false, $"خطأ: {ex.Message}");
            }
        }

        /// <summary>تعديل اسم المورد وهاتفه — الرصيد يتحرّك بالحركات وحدها</summary>
        public async Task<(bool success, string message)> UpdateSupplierAsync(Supplier supplier)
        {
            try
            {
                var validation = ValidateSupplier(supplier);
                if (!validation.Success) return (false, validation.Message);
                if (await SupplierNameExistsAsync(supplier.Name, supplier.Id))
                    return (false, "يوجد مورد آخر بنفس الاسم");

                var existing = await _context.Suppliers.FirstOrDefaultAsync(s => s.Id == supplier.Id);
                if (existing == null) return (false, "المورد غير موجود");
                var old = new { existing.Name, existing.Phone };
                existing.Name = supplier.Name;
                existing.Phone = supplier.Phone;
                existing.UpdatedAt = DateTime.Now;
                await _context.SaveChangesAsync();
                AuditService.Log("SupplierUpdate", "Supplier", existing.Id, existing.Name,
                    new { Old = old, New = new { existing.Name, existing.Phone } });
                return (true, "تم تعديل بيانات المورد بنجاح");
            }
            catch (Exception ex)
            {
                return (false, $"خطأ: {ex.Message}");
            }
        }

        /// <summary>حذف مورد — فقط إن لم يكن له مشتريات/معاملات/مرتجعات ولا رصيد</summary>
        public async Task<(bool Success, string Message)> DeleteSupplierAsync(int supplierId)
        {
            try
            {
                // Loaded untracked only to read Balance and Name; the delete below does not need a
                // tracked entity.
                var supplier = await _context.Suppliers
                    .AsNoTracking()
                    .FirstOrDefaultAsync(s => s.Id == supplierId);
                if (supplier == null) return (false, "المورد غير موجود");

                // Each blocking rule has its own message, and the checks stop at the first rule
                // that fails, so purchases are reported before transactions, returns and balance.
                if (await _context.Purchases.AsNoTracking().AnyAsync(p => p.SupplierId == supplierId))
                    return (false, "لا يمكن حذف مورد له مشتريات سابقة");
                if (await _context.SupplierTransactions.AsNoTracking().AnyAsync(t => t.SupplierId == supplierId))
                    return (false, "لا يمكن حذف مورد له معاملات سابقة");
                if (await _context.PurchaseReturns.AsNoTracking().AnyAsync(r => r.SupplierId == supplierId))
                    return (false, "لا يمكن حذف مورد له مرتجعات مشتريات سابقة");
                // Any nonzero balance blocks deletion, whichever side owes.
                if (supplier.Balance != 0)
                    return (false, "لا يمكن حذف مورد له رصيد (دين له أو عليه)");

                // ExecuteDeleteAsync sends one DELETE statement straight to the database, skipping
                // the change tracker and SaveChanges.
                var deleted = await _context.Suppliers
                    .Where(s => s.Id == supplierId)
                    .ExecuteDeleteAsync();
                // Zero rows means the supplier was gone by the time the DELETE ran, even though it
                // was found a moment earlier.
                if (deleted == 0) return (false, "فشل حذف المورد");
                AuditService.Log("SupplierDelete", "Supplier", supplierId, supplier.Name);
                return (true, "تم حذف المورد بنجاح");
            }
            catch (Exception ex)
            {
                return (false, $"خطأ: {ex.Message}");
            }
        }

        /// <summary>الموردون المسموح حذفهم الآن — نظرة مجمَّعة واحدة، لا استعلامان لكل مورد</summary>
        public async Task<HashSet<int>> GetDeletableSupplierIdsAsync()
        {
            try
            {
                // Applies the same four rules as DeleteSupplierAsync, but as NOT EXISTS subqueries
                // in one statement for all suppliers instead of several queries per supplier.
                var ids = await _context.Suppliers
                    .AsNoTracking()
                    .Where(s => s.Balance == 0
                        && !_context.Purchases.Any(p => p.SupplierId == s.Id)
                        && !_context.PurchaseReturns.Any(r => r.SupplierId == s.Id)
                        && !_context.SupplierTransactions.Any(t => t.SupplierId == s.Id))
                    .Select(s => s.Id)
                    .ToListAsync();
                // A set gives the screen a fast lookup when it decides, row by row, whether to
                // enable delete.
                return ids.ToHashSet();
            }
            catch (Exception)
            {
                // حذف جماعي بهذه النظرة لن يكون آمناً
                return new HashSet<int>();
            }
        }

        /// <summary>حذف جماعي للموردين المختارين — كل مورد عبر مسار حذف الفرد الكامل (نفس القاعدة)</summary>
        public async Task<(int Deleted, int Skipped)> DeleteSuppliersAsync(IEnumerable<int> supplierIds)
        {
            // Deletion is not wrapped in one transaction: each id commits or fails by itself, and
            // earlier deletes stay if a later one fails.
            var deleted = 0;
            var skipped = 0;
            // Ids are handled one after another on the shared context; an empty list returns (0,
            // 0).
            foreach (var id in supplierIds)
            {
                // Each id passes through all checks again, so a supplier that gained a transaction
                // after the list was shown is skipped. A duplicate id counts once as deleted and
                // again as skipped, because the second call finds no supplier.
                var result = await DeleteSupplierAsync(id);
                if (result.Success) deleted++; else skipped++;
            }
            return (deleted, skipped);
        }

        // ==========================================
        // 🔄 نقاط وصل للاختبار
        // ==========================================

        // خطاف اختبار لمحاكاة سباق رقم المستند — ما دام null لا يغيّر شيئاً في مسار التشغيل الطبيعي.
        internal static Func<AppDbContext, string, int, Task>? SimulateNumberRaceForTest { get; set; }

        // كذلك: نقطة وصل لاختبار التوثيق/الأحداث اللاحقة للالتزام (تؤكد عدم التراجع عند فشلها).
        internal static Action<string>? AfterCommitForTest { get; set; }

        // عدد محاولات الحفظ في آخر كتابة دين/سداد — لاختبار مسار السباق
        public int LastSaveAttempts { get; private set; }

        /// <summary>إضافة دين مورد قديم</summary>
        public async Task<(bool success, string message)> AddOldDebtAsync(int supplierId, decimal amount, string notes)
        {
            // Zero is refused, and a supplier's old debt is never cash.
            var amountError = LedgerRules.OldDebtAmountError(amount, isCash: false);
            if (amountError != null) return (false, amountError);

            // الوقت والمعرّف يُثبَّتان خارج الحلقة: إعادة البناء تُنتج حركة واحدة لا اثنتين
            var txTime = DateTime.Now;
            // With no signed-in user the row is saved with UserId 0; the display lists later show
            // that as null.
            var txUserId = App.CurrentUser?.Id ?? 0;
            // The positive amount is passed as the balance change, so an old debt raises what the
            // shop owes the supplier. The callback takes the number, so a retry rebuilds the same
            // row under a fresh number.
            var outcome = await WriteLedgerAsync(
                "دين المورد القديم", "SN", supplierId, amount,
                number => new[]
                {
                    new SupplierTransaction
                    {
                        TransactionNumber = number,
                        SupplierId = supplierId,
                        TransactionType = "دين قديم",
                        Amount = amount,
                        PaymentMethod = null,
                        Notes = notes,
                        TransactionDate = txTime,
                        CreatedAt = txTime,
                        UserId = txUserId
                    }
                });
            // On failure nothing was committed, so the audit log and change event are skipped.
            if (!outcome.Committed) return (false, outcome.Message);

            // ما بعد الالتزام: فشل هذه المراحل لا يبدِّل المخرَج إلى «فشل»، ولا يوقف ما بعدها.
            AfterCommitStep("التوثيق", outcome.Number, () =>
            {
                // The supplier name comes from the write result, so no extra query runs after the
                // commit.
                AuditService.Log("SupplierDebt", "Supplier", supplierId,
                    outcome.SupplierName, new { TransactionNumber = outcome.Number, Amount = amount, Notes = notes });
            });
            // The event runs even when audit logging failed, because each step catches its own
            // exception.
            AfterCommitStep("الأحداث", outcome.Number, pos_app.Shared.Events.SupplierEvents.RaiseSuppliersChanged);

            return (true, "تم إضافة الدين القديم بنجاح");
        }

        /// <summary>إضافة سداد من المورد</summary>
        public async Task<(bool success, string message)> AddPaymentAsync(int supplierId, decimal amount, string notes, string paymentMethod = "نقدي", int? serviceId = null, decimal cashAmount = 0, decimal serviceAmount = 0)
        {
            // Negative and zero amounts are rejected before any split rules are checked.
            if (amount <= 0) return (false, "المبلغ يجب أن يكون أكبر من صفر");

            // سداد مُقسَّم: غياب/اختلال جزءَي التقسيم يوقف الحفظ لا يمرّ صامتاً.
            if (paymentMethod == "متعدد")
            {
                // A split payment needs both parts positive; a split with one empty part has to be
                // entered as a plain cash or services payment.
                if (cashAmount <= 0 || serviceAmount <= 0)
                    return (false, "السداد المُقسَّم يتطلب جزأين موجبين (نقدي + خدمات)");
                // Allows one cent of rounding: for amount 100, parts 60 and 40 pass and parts 60
                // and 39.995 pass, but parts 60 and 39.98 differ by 0.02 and are rejected.
                if (Math.Abs(cashAmount + serviceAmount - amount) > 0.01m)
                    return (false, "مجموع جزأي السداد لا يساوي المبلغ");
                // The services part of a split is tied to a service, so the id is required here.
                if (!serviceId.HasValue)
                    return (false, "جزء الخدمات يتطلب تحديد الخدمة");
            }
            else
            {
                // For a single-method payment, any part amounts the caller passed are ignored and
                // rebuilt from the method: the services method puts the whole amount on the
                // services side, and every other method puts it on the cash side.
                cashAmount = paymentMethod == "خدمات" ? 0 : amount;
                serviceAmount = paymentMethod == "خدمات" ? amount : 0;
            }

            // Used only by the single-row branch; the split branch sets its own type on each row.
            var transactionType = paymentMethod == "خدمات"
                ? "سداد خدمات" : "سداد نقدي";

            var txTime = DateTime.Now;
            var txUserId = App.CurrentUser?.Id ?? 0;
            // The negative amount lowers the stored balance by the whole payment, split or not,
            // while the rows below record how it was paid.
            var outcome = await WriteLedgerAsync(
                "سداد المورد", "SR", supplierId, -amount,
                number => paymentMethod == "متعدد"
                    // السداد المُقسَّم = حركتان بمستند واحد: جزء نقدي بالرقم نفسه وجزء خدمات بلاحقة «-خدمات»
                    ? new[]
                    {
                        new SupplierTransaction
                        {
                            // Both split rows share the method value and the same timestamp; the
                            // cash row keeps the bare number, and the services row adds a suffix,
                            // so each row's number stays distinct.
                            TransactionNumber = number,
                            SupplierId = supplierId,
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
                        new SupplierTransaction
                        {
                            TransactionNumber = number + "-خدمات",
                            SupplierId = supplierId,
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
                    }
                    : new[]
                    {
                        new SupplierTransaction
                        {
                            // A single-method row records the full amount in Amount and again in
                            // the matching cash or services column.
                            TransactionNumber = number,
                            SupplierId = supplierId,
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
                    });
            // A rejected or failed write returns the message from the write attempt unchanged.
            if (!outcome.Committed) return (false, outcome.Message);

            // ما بعد الالتزام: فشل هذه المراحل لا يبدِّل المخرَج إلى «فشل»، ولا يوقف ما بعدها.
            AfterCommitStep("التوثيق", outcome.Number, () =>
            {
                // One audit entry covers the whole payment, even when a split saved two rows.
                AuditService.Log("SupplierPayment", "Supplier", supplierId,
                    outcome.SupplierName, new { TransactionNumber = outcome.Number, Amount = amount, Method = paymentMethod, Notes = notes });
            });
            AfterCommitStep("الأحداث", outcome.Number, pos_app.Shared.Events.SupplierEvents.RaiseSuppliersChanged);

            return (true, "تم إضافة السداد بنجاح");
        }

        // حلقة محاولات حفظ حركة المورد: تصادم الرقم يُعاد مرة واحدة برقم جديد.
        private async Task<LedgerWrite> WriteLedgerAsync(
            string operation,
            string numberCode,
            int supplierId,
            decimal balanceDelta,
            Func<string, IEnumerable<SupplierTransaction>> buildRows)
        {
            // Reset before the loop, so the value always describes the latest write on this
            // instance.
            LastSaveAttempts = 0;
            // The loop makes at most two attempts: it returns on a commit, on any failure other
            // than a number conflict, or after the second attempt.
            for (var attempt = 1;; attempt++)
            {
                LastSaveAttempts = attempt;
                var outcome = await WriteLedgerOnceAsync(operation, numberCode, supplierId, balanceDelta, buildRows, attempt);
                // Only a number conflict earns a retry; each new attempt receives its attempt
                // number, and the number is taken again for it.
                if (outcome.Committed || !outcome.NumberConflict || attempt >= 2) return outcome;
            }
        }

        /// <summary>
        /// One attempt: takes the next number, writes the rows <paramref name="buildRows"/> makes
        /// for it and moves the balance, in one transaction. A clash on the number comes back as
        /// NumberConflict so the caller can try once more.
        /// </summary>
        private async Task<LedgerWrite> WriteLedgerOnceAsync(
            string operation, string numberCode, int supplierId, decimal balanceDelta,
            Func<string, IEnumerable<SupplierTransaction>> buildRows, int attempt)
        {
            await using var tx = await _context.Database.BeginTransactionAsync();
            string number = string.Empty;
            try
            {
                var supplier = await _context.Suppliers.FirstOrDefaultAsync(c => c.Id == supplierId);
                if (supplier == null) return new LedgerWrite(false, "المورد غير موجود", string.Empty, string.Empty, false);
                number = await NextTransactionNumberAsync(numberCode);
                if (SimulateNumberRaceForTest != null) await SimulateNumberRaceForTest(_context, number, attempt);
                _context.SupplierTransactions.AddRange(buildRows(number));
                supplier.Balance += balanceDelta;
                supplier.UpdatedAt = DateTime.Now;
                await _context.SaveChangesAsync();
                await tx.CommitAsync();
                _context.ChangeTracker.Clear();
                return new LedgerWrite(true, string.Empty, number, supplier.Name, false);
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

        // رقم حركة المورد التالي مسلسلاً داخل السنة والشهر للرمز المُمرَّر
        private async Task<string> NextTransactionNumberAsync(string code)
        {
            // The prefix is built from the code and the current local date, so numbering starts
            // again for each code in each month.
            var prefix = LedgerRules.MonthPrefix(code, DateTime.Now);
            // Pulls every number sharing the prefix, including suffixed split numbers, rather than
            // only the latest one.
            var numbers = await _context.SupplierTransactions.AsNoTracking()
                .Where(t => t.TransactionNumber.StartsWith(prefix))
                .Select(t => t.TransactionNumber)
                .ToListAsync();
            // تُضمّ أرقام المستندات المحذوفة بالبادئة نفسها كي لا يُعاد استعمالها
            numbers.AddRange(await DocumentDelete.DeletedDocumentNumbers.WithPrefixAsync(_context, prefix));
            // أكبر تسلسل لا عدّ: العدّ يولّد TX-0002 مرتين إن بقي TX-0001 بعد إلغاء
            return LedgerRules.NextNumber(prefix, numbers);
        }

        // سياسة ما بعد الالتزام: بعد Commit الحفظ مكتمل، فلا تبدو العملية فاشلة بسبب فشل
        // مرحلة لاحقة — يُسجَّل الفشل في السجل المحلي ويتابع العمل.
        private static void AfterCommitStep(string stage, string number, Action step)
        {
            // Each stage catches its own exception, so a failing audit step still lets the event
            // step run.
            try
            {
                // The test hook runs inside the same guard, so a hook that throws is logged and
                // swallowed just like a failing step.
                AfterCommitForTest?.Invoke(stage);
                step();
            }
            catch (Exception ex)
            {
                // Writes to error.log in the current working directory; if even that write fails,
                // the empty catch drops the error so the saved result is still reported.
                try { File.AppendAllText("error.log", $"\n[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ⚠️ بعد التزام حركة المورد {number} فشلت مرحلة «{stage}» (الحركة محفوظة): {ex}\n"); }
                catch { }
            }
        }

        // سجل تشخيصي لفشل حفظ الحركة
        private static void LogLedgerFailure(string operation, string number, Exception ex)
        {
            // The caller's result does not depend on this log; a failed write to it is dropped.
            try
            {
                File.AppendAllText("error.log", $"\n[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] === SupplierService: تعذّر حفظ {operation} ({number}) — لم يُلتزم بشيء ===\n{ex}\n=== END ===\n");
            }
            catch { /* السجل المحلي احتياطي لا يكسر العملية */ }
        }

        // نتيجة محاولة كتابة الدين/السداد
        private readonly record struct LedgerWrite(
            bool Committed,
            string Message,
            string Number,
            string SupplierName,
            bool NumberConflict = false);

        /// <summary>
        /// حركات دفتر المورد ومعها الرصيد الحالي — واحدة للمعاينة والدفتر المطبوع
        /// </summary>
        public async Task<(decimal CurrentBalance, List<LedgerMove> Moves)> GetLedgerAsync(int supplierId)
        {
            // The stored balance and the transaction list are read in two separate queries.
            var currentBalance = await GetSupplierBalanceAsync(supplierId);
            var txs = await _context.SupplierTransactions.AsNoTracking()
                .Where(t => t.SupplierId == supplierId)
                .Select(t => new { t.TransactionDate, t.TransactionType, t.Amount })
                .ToListAsync();
            // Transactions are not ordered here, so the list keeps whatever order the database
            // returns.
            var moves = new List<LedgerMove>(txs.Count);
            foreach (var t in txs)
            {
                // The sign and size of each row's effect come from its type through LedgerRules;
                // rows with a zero effect are left out of the list.
                var effect = LedgerRules.SupplierEffect(t.TransactionType, t.Amount);
                if (effect != 0) moves.Add(new LedgerMove(t.TransactionDate, effect));
            }
            return (currentBalance, moves);
        }

        /// <summary>
        /// أرصدة كشف الحساب لنطاق زمني — تُحسب من حركات الدفتر الفعلية والرصيد الحالي.
        /// </summary>
        public async Task<LedgerPeriodBalances> GetStatementBalancesAsync(
            int supplierId, DateTime? fromDay, DateTime? toDay)
        {
            // Reuses GetLedgerAsync, so the statement and the ledger view always start from the
            // same balance and moves.
            var (currentBalance, moves) = await GetLedgerAsync(supplierId);
            return LedgerRules.PeriodBalances(currentBalance, moves, fromDay, toDay);
        }



        /// <summary>
        /// Turns the validator result into the same tuple shape that AddSupplierAsync returns.
        /// </summary>
        private (bool Success, string Message) ValidateSupplier(Supplier supplier)
        {
            var validationResult = _validator.Validate(supplier);
            return (validationResult.IsValid, validationResult.ErrorMessage);
        }

        // ==========================================
        // 📊 نقاط الدفق لواجهات المحاسبة (Single Source of Truth)
        // ==========================================

        /// <summary>جلب حركات سداد الموردين ضمن نطاق تاريخي</summary>
        public async Task<List<SupplierTransaction>> GetPaymentsByDateRangeAsync(DateTime? fromDate, DateTime? toDate)
        {
            // Matches the plain payment type as well as the cash, services and combined ones, so
            // rows of any of these types are listed.
            var query = _context.SupplierTransactions
                .AsNoTracking()
                .Include(t => t.Supplier)
                .Where(t => t.TransactionType == "سداد"
                         || t.TransactionType == "سداد نقدي"
                         || t.TransactionType == "سداد خدمات"
                         || t.TransactionType == "سداد متعدد");

            // Each date bound is optional; with neither set, all payments are returned.
            if (fromDate.HasValue)
            {
                var from = fromDate.Value.Date;
                query = query.Where(t => t.TransactionDate >= from);
            }

            if (toDate.HasValue)
            {
                // The upper bound is exclusive at the next midnight, so the whole last day is
                // included: a toDate of the 10th at any hour keeps rows before the 11th at 00:00.
                var to = toDate.Value.Date.AddDays(1);
                query = query.Where(t => t.TransactionDate < to);
            }

            return await query.OrderByDescending(t => t.TransactionDate).ThenByDescending(t => t.Id).ToListAsync();
        }

        /// <summary>نموذج عرض سداد المورد (مصدر الحقيقة = سجل حركات المورد)</summary>
        public async Task<List<Screens.Invoices.Models.InvoiceDisplayModel>> GetSupplierPaymentsDisplayModelsAsync(DateTime? fromDate, DateTime? toDate, int? userId = null)
        {
            // Has the same payment-type filter as GetPaymentsByDateRangeAsync; the two should be
            // changed together.
            var query = _context.SupplierTransactions
                .AsNoTracking()
                .Where(t => t.TransactionType == "سداد"
                         || t.TransactionType == "سداد نقدي"
                         || t.TransactionType == "سداد خدمات"
                         || t.TransactionType == "سداد متعدد");
            // Filters by the user who entered the row; a null userId means all users.
            if (userId.HasValue) query = query.Where(t => t.UserId == userId.Value);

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

            // The projection is translated to SQL, so the Supplier and Service names are joined by
            // the query itself without Include.
            return await query
                .OrderByDescending(t => t.TransactionDate).ThenByDescending(t => t.Id)
                .Select(t => new Screens.Invoices.Models.InvoiceDisplayModel
                {
                    Id = t.Id,
                    InvoiceNumber = t.TransactionNumber,
                    CustomerName = t.Supplier != null ? t.Supplier.Name : "-",
                    CustomerPhone = t.Supplier != null ? t.Supplier.Phone ?? "-" : "-",
                    CustomerType = "مورد",
                    DateTime = t.TransactionDate,
                    PaymentMethod = t.PaymentMethod ?? "نقدي",
                    RawPaymentMethod = t.PaymentMethod ?? "نقدي",
                    OperationType = "سداد مورد",
                    // الحركة المتعددة تُعرض بجزئها: خدمات أو نقدي
                    MultiPaymentType = t.PaymentMethod == "متعدد"
                        ? (t.TransactionType == "سداد خدمات" ? "خدمات"
                            : t.TransactionType == "سداد متعدد" ? "نقدي + خدمات" : "نقدي")
                        : "",
                    PaymentKind = t.TransactionType == "سداد خدمات" ? "خدمات" : "نقدي",
                    ServiceName = t.Service != null ? t.Service.Name : null,
                    ProductCount = 0,
                    TotalAmount = t.Amount,
                    Notes = t.Notes,
                    UserId = t.UserId == 0 ? null : t.UserId
                })
                .ToListAsync();
        }

        /// <summary>نموذج عرض استحقاق المورد (مشتريات آجلة + دين قديم + مرتجعات آجلة بالسالب) — نظير للمبيعات</summary>
        public async Task<List<Screens.Invoices.Models.InvoiceDisplayModel>> GetSupplierDebtsDisplayModelsAsync(DateTime? fromDate, DateTime? toDate, int? userId = null)
        {
            // Old debts, credit purchases and credit returns are all listed; returns are turned
            // negative below, so a screen total nets them out.
            var debtTypes = new[] { "شراء آجل", "دين قديم", "مرتجع آجل" };
            // Contains on the local array becomes a SQL IN list over the three types.
            var query = _context.SupplierTransactions
                .AsNoTracking()
                .Where(t => debtTypes.Contains(t.TransactionType));
            if (userId.HasValue) query = query.Where(t => t.UserId == userId.Value);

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

            // Uses the transaction type as the method, operation and payment labels, so the debt
            // screen shows the kind of debt in those columns.
            return await query
                .OrderByDescending(t => t.TransactionDate).ThenByDescending(t => t.Id)
                .Select(t => new Screens.Invoices.Models.InvoiceDisplayModel
                {
                    Id = t.Id,
                    InvoiceNumber = t.TransactionNumber,
                    CustomerName = t.Supplier != null ? t.Supplier.Name : "-",
                    CustomerPhone = t.Supplier != null ? t.Supplier.Phone ?? "-" : "-",
                    CustomerType = "مورد",
                    DateTime = t.TransactionDate,
                    PaymentMethod = t.TransactionType,
                    RawPaymentMethod = t.TransactionType,
                    OperationType = t.TransactionType,
                    ProductCount = 0,
                    TotalAmount = t.TransactionType == "مرتجع آجل" ? -t.Amount : t.Amount,
                    Notes = t.Notes,
                    UserId = t.UserId == 0 ? null : t.UserId
                })
                .ToListAsync();
        }
    }
}
