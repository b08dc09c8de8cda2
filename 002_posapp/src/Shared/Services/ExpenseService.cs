/*
 * Reads, searches, totals and charts expense rows, and adds, edits and deletes them. Each write
 * opens a transaction on the shared context. It normalizes the payment split, resolves the date
 * through ExpenseDateRule and works out the cash-drawer effect through DrawerLedger. It then
 * commits through SaveCommit, which runs a witness query when the commit reply is lost. After a
 * confirmed commit, best-effort steps raise the change event and, for adds, write the audit row
 * and notify the administrator; their failures only reach error.log. The Preview methods run the
 * same drawer calculations read-only, so a caller can get a DrawerChoice before writing.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Validators;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// خدمة المصروفات
    /// </summary>
    public class ExpenseService : IExpenseService
    {
        /// <summary>
        /// One context serves every method, and each write clears its change tracker when it
        /// finishes. Because a DbContext is not thread-safe, calls on one instance must not
        /// overlap.
        /// </summary>
        private readonly AppDbContext _context;
        /// <summary>
        /// Created once per service. It checks a freshly built Expense before any transaction is
        /// opened.
        /// </summary>
        private readonly ExpenseValidator _validator;

        public ExpenseService(AppDbContext context)
        {
            _context = context;
            _validator = new ExpenseValidator();
        }

        /// <summary>
        /// Newest first by ExpenseDate, with Service loaded. The rows are untracked, so changing
        /// them in memory saves nothing.
        /// </summary>
        public async Task<List<Expense>> GetAllExpensesAsync()
        {
            return await _context.Expenses
                .AsNoTracking()
                .Include(e => e.Service)
                .OrderByDescending(e => e.ExpenseDate)
                .ToListAsync();
        }

        /// <summary>
        /// تطبيع طريقة الدفع: "نقدي" أو "خدمات" أو "متعدد" (جزء نقدي + جزء خدمات
        /// يساوي مجموعهما مبلغ المصروف). تعيد رسالة خطأ أو null عند النجاح،
        /// وأي طريقة أخرى تُرفض.
        /// </summary>
        private static string? NormalizePayment(
            decimal amount,
            ref string? paymentMethod, ref decimal cashAmount, ref decimal serviceAmount,
            ref int? serviceId)
        {
            // A null or blank method becomes cash. Trimming lets a padded value still match one of
            // the three cases below.
            paymentMethod = string.IsNullOrWhiteSpace(paymentMethod) ? "نقدي" : paymentMethod.Trim();
            switch (paymentMethod)
            {
                // Cash takes the whole amount and discards whatever split and service the caller
                // sent. For example, amount 100 with cashAmount 30 and serviceId 4 is stored as
                // cash 100, service 0 and no service.
                case "نقدي":
                    cashAmount = amount;
                    serviceAmount = 0;
                    serviceId = null; // مصروف نقدي خالص لا صلة له بأي خدمة
                    return null;

                // Services needs a positive service id. The caller's cashAmount is overwritten
                // with 0 and the full amount becomes the service portion.
                case "خدمات":
                    if (serviceId is null or <= 0)
                        return "الرجاء اختيار نوع الخدمة";
                    cashAmount = 0;
                    serviceAmount = amount;
                    return null;

                // Split keeps the caller's portions exactly as given. Both must be positive and
                // add up to the amount with no tolerance: 40 + 60 for 100 passes, while 40 + 50
                // fails with the sum message.
                case "متعدد":
                    if (serviceId is null or <= 0)
                        return "الرجاء اختيار نوع الخدمة للجزء المدفوع خدمات";
                    if (cashAmount <= 0 || serviceAmount <= 0)
                        return "في الدفع المقسم يجب إدخال جزء نقدي وجزء خدمات أكبر من صفر";
                    if (cashAmount + serviceAmount != amount)
                        return "مجموع الجزء النقدي وجزء الخدمات يجب أن يساوي مبلغ المصروف";
                    return null;

                // Any other text is rejected. By this point paymentMethod has already been trimmed
                // through the ref parameter, but the callers return before using it.
                default:
                    return "طريقة دفع غير معروفة";
            }
        }

        /// <summary>
        /// The lower bound starts at midnight of fromDate. The upper bound includes the whole of
        /// toDate by comparing against the next midnight, so toDate at 14:00 still admits rows up
        /// to 23:59:59. A null bound leaves that side open. Service is not loaded here.
        /// </summary>
        public async Task<List<Expense>> GetExpensesByDateRangeAsync(DateTime? fromDate, DateTime? toDate)
        {
            IQueryable<Expense> q = _context.Expenses.AsNoTracking();
            if (fromDate.HasValue)
            {
                var from = fromDate.Value.Date;
                q = q.Where(e => e.ExpenseDate >= from);
            }
            if (toDate.HasValue)
            {
                var toExclusive = toDate.Value.Date.AddDays(1);
                q = q.Where(e => e.ExpenseDate < toExclusive);
            }
            return await q.OrderByDescending(e => e.ExpenseDate).ToListAsync();
        }

        public async Task<List<Expense>> SearchExpensesAsync(string searchText)
        {
            // Blank or whitespace text means no filter: the full list is returned with Service
            // loaded.
            if (string.IsNullOrWhiteSpace(searchText))
                return await GetAllExpensesAsync();

            // Every expense row is read before filtering, because SmartSearch.Matches is applied
            // as an in-memory predicate after the query.
            var all = await _context.Expenses
                .AsNoTracking()
                .Include(e => e.Service)
                .OrderByDescending(e => e.ExpenseDate)
                .ToListAsync();

            // البحث الذكيّ في رقم المصروف ووصفه.
            var q = SmartSearch.Parse(searchText);
            // The expense number goes in the first array and the description in the second. The
            // newest-first order of the query survives the filter.
            return all.Where(e => SmartSearch.Matches(q,
                new[] { e.ExpenseNumber },
                new[] { e.Description })).ToList();
        }

        /// <summary>
        /// Uses the same inclusive-day bounds as GetExpensesByDateRangeAsync and also loads
        /// Service. Only the text filter runs in memory, over the date-limited rows.
        /// </summary>
        public async Task<List<Expense>> SearchExpensesWithDateFilterAsync(string searchText, DateTime? fromDate, DateTime? toDate)
        {
            // تصفية التاريخ على قاعدة البيانات (نفس نمط GetExpensesByDateRangeAsync/
            // GetTotalExpensesAmountAsync) لتفادي تحميل كل المصروفات ثم تصفيتها في الذاكرة.
            IQueryable<Expense> q = _context.Expenses.AsNoTracking()
                .Include(e => e.Service);
            if (fromDate.HasValue)
            {
                var from = fromDate.Value.Date;
                q = q.Where(e => e.ExpenseDate >= from);
            }
            if (toDate.HasValue)
            {
                var toExclusive = toDate.Value.Date.AddDays(1);
                q = q.Where(e => e.ExpenseDate < toExclusive);
            }
            var list = await q.OrderByDescending(e => e.ExpenseDate).ToListAsync();

            // البحث الذكيّ النصّي يبقى في الذاكرة فوق ما أعاده التاريخ.
            if (string.IsNullOrWhiteSpace(searchText))
                return list;

            var smart = SmartSearch.Parse(searchText);
            return list.Where(e => SmartSearch.Matches(smart,
                new[] { e.ExpenseNumber },
                new[] { e.Description })).ToList();
        }

        /// <summary>
        /// A null sequence gives 0, and so does an empty one. The sum is taken over whatever rows
        /// the caller already holds, with no database access.
        /// </summary>
        public decimal CalculateTotal(IEnumerable<Expense> expenses)
        {
            return expenses?.Sum(e => e.Amount) ?? 0;
        }

        /// <summary>
        /// Uses the same inclusive-day bounds as the list methods. Only the Amount column is
        /// fetched, and it is summed in memory. A range with no rows gives 0.
        /// </summary>
        public async Task<decimal> GetTotalExpensesAmountAsync(DateTime? fromDate, DateTime? toDate)
        {
            IQueryable<Expense> q = _context.Expenses.AsNoTracking();
            if (fromDate.HasValue)
            {
                var from = fromDate.Value.Date;
                q = q.Where(e => e.ExpenseDate >= from);
            }
            if (toDate.HasValue)
            {
                var toExclusive = toDate.Value.Date.AddDays(1);
                q = q.Where(e => e.ExpenseDate < toExclusive);
            }
            return (await q.Select(e => e.Amount).ToListAsync()).Sum();
        }

        /// <summary>خطّاف اختبار يُستدعى باسم المرحلة قبل كل خطوة تلي الالتزام.</summary>
        internal static Action<string>? AfterCommitForTest { get; set; }

        /// <summary>خطوة تلي الالتزام: فشلها يُسجَّل ولا يغيّر نتيجة العملية.</summary>
        private static void AfterCommitStep(string stage, string number, Action step)
        {
            // Any exception, from the hook or from the step, is logged and swallowed. The caller
            // therefore always continues to its success message.
            try
            {
                AfterCommitForTest?.Invoke(stage);
                step();
            }
            catch (Exception ex) { LogAfterCommit(stage, number, ex); }
        }

        /// <summary>
        /// This is the asynchronous twin of AfterCommitStep. The awaited step's exceptions are
        /// caught in the same way, so a slow or failing notification never turns a committed save
        /// into an error.
        /// </summary>
        private static async Task AfterCommitStepAsync(string stage, string number, Func<Task> step)
        {
            try
            {
                AfterCommitForTest?.Invoke(stage);
                await step();
            }
            catch (Exception ex) { LogAfterCommit(stage, number, ex); }
        }

        /// <summary>
        /// Appends to error.log, resolved against the process's current directory. A failure to
        /// write the log is swallowed too, so this method never throws.
        /// </summary>
        private static void LogAfterCommit(string stage, string number, Exception ex)
        {
            // المصروف محفوظ فعلاً — الفشل هنا يُسجَّل فقط.
            try
            {
                File.AppendAllText("error.log",
                    $"\n[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ⚠️ بعد التزام المصروف {number} فشلت مرحلة «{stage}» (المصروف محفوظ): {ex}\n");
            }
            catch { }
        }

        /// <summary>
        /// Used only on paths where nothing was committed. It follows the same swallow-on-failure
        /// rule as LogAfterCommit.
        /// </summary>
        private static void LogExpenseFailure(string operation, Exception ex)
        {
            // تشخيصٌ خلفي فقط — لا نوافذ حوار في الخدمة.
            try
            {
                File.AppendAllText("error.log",
                    $"\n[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] === ExpenseService: تعذّر {operation} — لم يُلتزم بشيء ===\n{ex}\n=== END ===\n");
            }
            catch { }
        }

        /// <summary>إضافة مصروف جديد</summary>
        public async Task<(bool Success, string Message)> AddExpenseAsync(
            decimal amount,
            string? description,
            DateTime? expenseDate = null,
            string paymentMethod = "نقدي",
            decimal cashAmount = 0,
            decimal serviceAmount = 0,
            int? serviceId = null,
            // المصروف الدوري يُختم بمعرّف جدوله وفترة تشغيله؛
            // النداءات اليدوية تتركهما null.
            int? recurringExpenseId = null,
            string? recurringPeriod = null,
            // قرار المستدعي بشأن الدرج عند الحاجة إليه.
            Shared.Services.Drawer.DrawerChoice? drawer = null)
        {
            // One timestamp feeds date resolution, CreatedAt, UpdatedAt and the drawer row, so
            // they all agree.
            var currentDate = DateTime.Now;
            // The inputs are copied into locals because NormalizePayment rewrites them by ref. The
            // normalized values, not the raw parameters, are what get stored.
            var (finalPaymentMethod, finalCashAmount, finalServiceAmount, finalServiceId) =
                (paymentMethod, cashAmount, serviceAmount, serviceId);
            var normalizeError = NormalizePayment(amount, ref finalPaymentMethod, ref finalCashAmount, ref finalServiceAmount, ref finalServiceId);
            if (normalizeError != null) return (false, normalizeError);
            var now = currentDate;
            // A null result is treated as a date after today, which is what the returned message
            // reports.
            var resolvedDate = ExpenseDateRule.ForNew(expenseDate, now);
            if (resolvedDate == null)
                return (false, "لا يُحفظ مصروفٌ بتاريخٍ لاحقٍ لليوم.\n" +
                    "اختر تاريخ اليوم أو يوماً سابقاً.");
            var finalDescription = description?.Trim() ?? string.Empty;

            // ربط المصروف بمنشئه. بلا تسجيل دخول أو لمصروف دوري → null.
            int? userId = (recurringExpenseId == null && App.CurrentUser != null && App.CurrentUser.Id > 0) ? App.CurrentUser.Id : (int?)null;

            // The local factory builds a brand-new entity on every call. Validation and each retry
            // pass therefore get an instance that was never tracked and has no Id or number from
            // an earlier attempt. UserId is null for recurring expenses even when someone is
            // logged in.
            Expense NewExpense() => new Expense
            {
                Amount = amount,
                Description = finalDescription,
                ExpenseDate = resolvedDate.Value,
                CreatedAt = now,
                UpdatedAt = now,
                UserId = userId,
                PaymentMethod = finalPaymentMethod,
                CashAmount = finalCashAmount,
                ServiceAmount = finalServiceAmount,
                ServiceId = finalServiceId,
                // فترة التشغيل تُحفظ فقط مع معرّف الجدول الدوري.
                RecurringExpenseId = recurringExpenseId,
                RecurringPeriod = recurringExpenseId != null ? recurringPeriod : null
            };

            // Validate
            var validationResult = _validator.Validate(NewExpense());
            // Validation runs once, before the loop. A failure returns without opening a
            // transaction.
            if (!validationResult.IsValid)
            {
                return (false, validationResult.ErrorMessage!);
            }

            // Set only after a confirmed commit. The post-commit steps below rely on it being
            // non-null.
            Expense? saved = null; // التزم فعلاً — ما بعدها مجرد إشعارات
            // Counts insert attempts. A duplicate expense number is retried until the third
            // attempt, after which it becomes a normal failure.
            int attempt = 1; // إعادة المحاولة عند تكرار رقم المصروف

            // Each pass opens its own transaction, generates a number and inserts a fresh entity.
            // Success breaks out of the loop, a duplicate continues to the next pass, and every
            // other failure returns.
            while (true)
            {
                var expense = NewExpense();
                IDbContextTransaction? transaction = null;
                bool committed = false; // هل تمّ الالتزام؟
                try
                {
                    transaction = await _context.Database.BeginTransactionAsync();

                    // The number is computed from the current highest number for this month. If a
                    // concurrent add takes the same one, the resulting unique violation is caught
                    // below and the loop tries again with a newly computed number.
                    expense.ExpenseNumber = await GenerateExpenseNumberAsync();
                    await _context.Expenses.AddAsync(expense);
                    // This first save assigns expense.Id, which DrawerDocOf needs for the drawer
                    // row.
                    await _context.SaveChangesAsync();

                    // أثر الجزء النقدي على الدرج — يُسجَّل عندما يحتاج قراراً.
                    var drawerImpact = await Shared.Services.Drawer.DrawerLedger.ImpactAsync(
                        _context, -expense.CashPortion, expense.UserId, expense.ExpenseDate);
                    // The cash portion is negated because an expense takes money out of the
                    // drawer. A row, filed as LateAdd, is written only when the impact needs a
                    // choice; otherwise the add leaves no drawer row.
                    if (drawerImpact.NeedsChoice)
                    {
                        Shared.Services.Drawer.DrawerLedger.Add(
                            _context, drawerImpact, drawer, "LateAdd",
                            DrawerDocOf(expense), Describe(expense), now);
                        // The drawer row is saved in the same transaction as the expense, so the
                        // two commit or roll back together.
                        await _context.SaveChangesAsync();
                    }

                    // The id and number are captured as locals so the witness query can check for
                    // exactly this row if the commit reply is lost.
                    var savedId = expense.Id;
                    var savedNumber = expense.ExpenseNumber;
                    // التزام مؤكَّد: عند ضياع الرد يُتحقَّق من وجود المصروف بمعرّفه ورقمه.
                    await SaveCommit.CommitAsync(transaction, _context,
                        db => db.Expenses
                            .AsNoTracking()
                            .AnyAsync(e => e.Id == savedId && e.ExpenseNumber == savedNumber));
                    // Anything that fails after this flag is set is not treated as a failure of
                    // the save.
                    committed = true;
                    saved = expense;
                }
                catch (Exception ex)
                {
                    // The catch only reports failures that happened before a confirmed commit.
                    if (!committed)
                    {
                        // When the outcome is unknown, the expense may already exist. There is no
                        // rollback and no retry, and the message carries the number that was
                        // attempted.
                        if (ex is CommitOutcomeUnknownException)
                        {
                            // نتيجة الالتزام مجهولة — لا تُعاد المحاولة.
                            LogExpenseFailure("إضافة المصروف", ex);
                            return (false, DocumentNumberRule.CommitUnknownMessage(
                                "المصروف", "المصروفات", expense.ExpenseNumber));
                        }
                        // لم يتمّ الالتزام — تراجع
                        try { if (transaction != null) await transaction.RollbackAsync(); } catch { }
                        // The extracted error text drives both the duplicate-number check and the
                        // connection-error check below.
                        var err = DocumentNumberRule.ErrorText(ex);
                        // إعادة المحاولة عند تكرار رقم المصروف
                        if (DocumentNumberRule.IsUniqueViolation(err) && attempt < DocumentNumberRule.MaxSaveAttempts)
                        {
                            // continue passes through finally, which clears the tracker and
                            // disposes this transaction before the next pass. For example,
                            // duplicates on attempts 1 and 2 lead to a third try, and a duplicate
                            // on attempt 3 falls through to the logged failure.
                            attempt++;
                            continue;
                        }
                        LogExpenseFailure("إضافة المصروف", ex);
                        // A lost connection gets a message stating that neither an expense nor a
                        // drawer change was saved. Every other failure gets the generic
                        // unexpected-failure text.
                        return (false, DocumentNumberRule.IsConnectionError(err)
                            ? DocumentNumberRule.ConnectionLostMessage(
                                "عملية المصروف", "لا مصروف ولا تغيير في الخزينة", false)
                            : LedgerRules.UnexpectedFailureMessage("المصروف", ex));
                    }
                }
                finally
                {
                    // تفريغ تعقب السياق في كل مسار
                    _context.ChangeTracker.Clear();
                    // Disposal runs on success, on failure and on continue. Each pass therefore
                    // leaves no open transaction or tracked entity behind.
                    transaction?.Dispose();
                }
                // Reached only after a committed save, because every failure path above either
                // returns or continues.
                break;
            }

            // ما بعد الالتزام مجرد مهام إضافية
            AfterCommitStep("الأحداث", saved!.ExpenseNumber, pos_app.Shared.Events.ExpenseEvents.RaiseExpenseChanged);
            // The audit for an add is written after the commit and outside the transaction. Its
            // failure is only logged, and the expense stays saved.
            await AfterCommitStepAsync("التوثيق", saved.ExpenseNumber,
                () => AuditService.LogAsync("Expense", "Expense", saved.Id, saved.ExpenseNumber,
                    new { Event = "إضافة", saved.ExpenseNumber, saved.Amount, saved.Description, saved.ExpenseDate, saved.PaymentMethod, saved.CashAmount, saved.ServiceAmount, saved.ServiceId }));

            // إشعار المدير عبر واتساب بالمصروف الجديد.
            await AfterCommitStepAsync("إشعار واتساب", saved.ExpenseNumber, () =>
                NotifyAdminExpenseAsync(saved));

            // The success message includes the committed expense number.
            return (true, $"تم إضافة المصروف بنجاح\nرقم المصروف: {saved.ExpenseNumber}");
        }

        /// <summary>
        /// يُشعر المدير عبر واتساب بالمصروف الجديد (المبلغ والوصف)
        /// مع اسم الشركة من إعداداتها.
        /// </summary>
        private static async Task NotifyAdminExpenseAsync(Expense expense)
        {
            // Without App.ServiceProvider no notification is sent, and the add still succeeds.
            if (App.ServiceProvider == null) return;
            string? companyName;
            // A separate scoped context reads the company settings, leaving the service's own
            // context untouched. The scope is disposed before the message is sent.
            using (var scope = App.ServiceProvider.CreateScope())
            {
                // Reads the first CompanySettings row. If there is no row, the company name is
                // null.
                companyName = (await scope.ServiceProvider.GetRequiredService<AppDbContext>()
                    .CompanySettings.AsNoTracking().FirstOrDefaultAsync())?.CompanyName;
            }
            // Only the amount, the description and the company name come from this code; the third
            // argument is passed as null.
            WhatsAppService.Instance.NotifyAdminExpense(
                expense.Amount, expense.Description, null, companyName);
        }

        /// <summary>تحديث مصروف</summary>
        public async Task<(bool Success, string Message)> UpdateExpenseAsync(
            int id, decimal amount, string? description, DateTime? expenseDate = null,
            string paymentMethod = "نقدي", decimal cashAmount = 0, decimal serviceAmount = 0, int? serviceId = null,
            // قرار المستدعي بشأن الدرج — كما في AddExpenseAsync.
            Shared.Services.Drawer.DrawerChoice? drawer = null)
        {
            // A single transaction covers the read, the recurring check, the update, the drawer
            // rows and the audit row.
            IDbContextTransaction? transaction = null;
            bool committed = false; // هل تمّ الالتزام؟
            Expense? old = null;
            try
            {
                transaction = await _context.Database.BeginTransactionAsync();

                // The row may be missing. RecurringRefusalAsync treats a null recurring id as no
                // refusal, so a missing row reaches the update, which then changes zero rows.
                old = await _context.Expenses.AsNoTracking().FirstOrDefaultAsync(e => e.Id == id);

                // مصروف أنشأه جدول دوري نشط لا يُعدَّل.
                var refusal = await RecurringRefusalAsync(old?.RecurringExpenseId);
                // Every early return inside the try rolls back first, so a refusal leaves the
                // transaction empty.
                if (refusal != null)
                {
                    await transaction.RollbackAsync();
                    return (false, refusal);
                }
                // The defaults of 0 and MinValue apply only to a missing row, and that path ends
                // at updatedRows == 0.
                decimal oldAmount = old?.Amount ?? 0;
                DateTime oldDate = old?.ExpenseDate ?? DateTime.MinValue;

                var (finalPaymentMethod, finalCashAmount, finalServiceAmount, finalServiceId) =
                    (paymentMethod, cashAmount, serviceAmount, serviceId);
                // Normalization runs after the recurring check, so a refusal is reported before
                // any payment error.
                var normalizeError = NormalizePayment(amount, ref finalPaymentMethod, ref finalCashAmount, ref finalServiceAmount, ref finalServiceId);
                if (normalizeError != null)
                {
                    await transaction.RollbackAsync();
                    return (false, normalizeError);
                }
                // This stamp becomes UpdatedAt and later serves as the commit witness.
                var now = DateTime.Now;
                // التاريخ المحذوف يُبقي التاريخ المحفوظ.
                var resolvedDate = ExpenseDateRule.ForEdit(expenseDate, oldDate, now);
                if (resolvedDate == null)
                {
                    await transaction.RollbackAsync();
                    return (false, "لا يُحفظ مصروفٌ بتاريخٍ لاحقٍ لليوم.\n" +
                        "اختر تاريخ اليوم أو يوماً سابقاً.");
                }
                var finalExpenseDate = resolvedDate.Value;
                var finalDescription = description?.Trim() ?? string.Empty;

                // The UPDATE below writes straight to the database: it sets every field and stamps
                // UpdatedAt in SQL. The tracker is emptied first so no tracked instance holds older
                // values.
                _context.ChangeTracker.Clear();

                // تحديث ذرّي مباشر في قاعدة البيانات
                var updatedRows = await _context.Expenses
                    .Where(e => e.Id == id)
                    .ExecuteUpdateAsync(s => s
                        .SetProperty(e => e.Amount, amount)
                        .SetProperty(e => e.Description, finalDescription)
                        .SetProperty(e => e.ExpenseDate, finalExpenseDate)
                        .SetProperty(e => e.PaymentMethod, finalPaymentMethod)
                        .SetProperty(e => e.CashAmount, finalCashAmount)
                        .SetProperty(e => e.ServiceAmount, finalServiceAmount)
                        .SetProperty(e => e.ServiceId, finalServiceId)
                        .SetProperty(e => e.UpdatedAt, now)
                    );

                // Zero rows means no expense with this id exists, which also covers the case where
                // old was null.
                if (updatedRows == 0)
                {
                    await transaction.RollbackAsync();
                    return (false, "المصروف غير موجود");
                }

                // Compares the stored cash portion and date with the normalized new ones to plan
                // the drawer rows.
                var drawerImpact = await EditDrawerAsync(old!, finalExpenseDate, finalCashAmount);

                bool drawerRow = false;
                // An in-shift cash difference is written only when it needs a choice and the
                // caller supplied one. Without a choice, that impact adds no row. The else branch
                // handles a date move between different closed shifts.
                if (drawerImpact.Same.NeedsChoice && drawer != null)
                {
                    // paymentLine is left null, so the row is filed as Edit with an old-to-new
                    // amount text.
                    drawerRow = AddEditDrawerRows(drawerImpact, drawer, old!,
                        amount, finalExpenseDate, now);
                }
                else if (drawerImpact.Moves)
                {
                    // Date-only move with no cash effect: the shift-carry row alone.
                    drawerRow |= Shared.Services.Drawer.DrawerLedger.AddShiftMove(
                        _context, drawerImpact.Move, DrawerDocOf(old!),
                        $"{Describe(old!)} — نُقل تاريخه من {Shared.Services.DocumentDelete.DocumentDeleteRules.Day(old!.ExpenseDate)} " +
                        $"إلى {Shared.Services.DocumentDelete.DocumentDeleteRules.Day(finalExpenseDate)}", now);
                }
                // A save is needed only when a drawer row was actually added. The audit row that
                // follows is written through the same context and commits with the update.
                if (drawerRow)
                {
                    await _context.SaveChangesAsync();
                }

                // تسجيل التدقيق
                await AuditService.LogWithContextAsync(_context, "ExpenseUpdate",
                    "Expense", old!.Id, old.ExpenseNumber,
                    new
                    {
                        old.ExpenseNumber,
                        oldAmount,
                        amount,
                        old.Description,
                        OldDate = old.ExpenseDate,
                        NewDate = finalExpenseDate,
                        old.PaymentMethod,
                        old.CashAmount,
                        old.ServiceAmount,
                        old.ServiceId,
                        old.UserId
                    });

                // التزام مؤكَّد: الشاهد هو ختم UpdatedAt الذي كُتب.
                await SaveCommit.CommitAsync(transaction, _context,
                    async db =>
                    {
                        // The witness reads UpdatedAt back. A stored stamp within 10 ms of now
                        // counts as written: 09:00:00.004 against 09:00:00.000 passes, while a
                        // missing row or an older stamp fails.
                        var written = await db.Expenses.AsNoTracking()
                            .Where(e => e.Id == id)
                            .Select(e => (DateTime?)e.UpdatedAt)
                            .FirstOrDefaultAsync();
                        return written.HasValue && Math.Abs((written.Value - now).TotalMilliseconds) <= 10;
                    });
                committed = true;
            }
            catch (Exception ex)
            {
                // Same classification as in the add, but without a retry loop.
                if (!committed)
                {
                    if (ex is CommitOutcomeUnknownException)
                    {
                        // نتيجة الالتزام مجهولة — لا تُعاد المحاولة.
                        LogExpenseFailure("تحديث المصروف", ex);
                        // No number is passed, unlike in the add.
                        return (false, DocumentNumberRule.CommitUnknownMessage(
                            "تحديث المصروف", "المصروفات", null));
                    }
                    // لم يتمّ الالتزام — تراجع
                    try { if (transaction != null) await transaction.RollbackAsync(); } catch { }
                    LogExpenseFailure("تحديث المصروف", ex);
                    return (false,
                        DocumentNumberRule.IsConnectionError(DocumentNumberRule.ErrorText(ex))
                            ? DocumentNumberRule.ConnectionLostMessage(
                                "عملية تحديث المصروف", "المصروف لم يُحدّث والخزينة كما كانت", false)
                            : LedgerRules.UnexpectedFailureMessage("تحديث المصروف", ex));
                }
            }
            finally
            {
                // تفريغ تعقب السياق في كل مسار
                _context.ChangeTracker.Clear();
                transaction?.Dispose();
            }

            // After an update only the change event is raised. The audit row was already committed
            // with the transaction.
            AfterCommitStep("الأحداث", old!.ExpenseNumber, pos_app.Shared.Events.ExpenseEvents.RaiseExpenseChanged);
            return (true, "تم تحديث المصروف والتثبيت المالي بنجاح");
        }

        /// <summary>حذف مصروف</summary>
        public async Task<(bool Success, string Message)> DeleteExpenseAsync(
            int id, Shared.Services.Drawer.DrawerChoice? drawer = null)
        {
            IDbContextTransaction? transaction = null;
            bool committed = false; // هل تمّ الالتزام؟
            Expense? old = null;
            try
            {
                transaction = await _context.Database.BeginTransactionAsync();

                // The row is read untracked to get the values for the drawer and audit rows before
                // it is removed.
                old = await _context.Expenses
                    .AsNoTracking()
                    .FirstOrDefaultAsync(e => e.Id == id);

                // مصروف أنشأه جدول دوري نشط لا يُحذف.
                var refusal = await RecurringRefusalAsync(old?.RecurringExpenseId);
                if (refusal != null)
                {
                    await transaction.RollbackAsync();
                    return (false, refusal);
                }

                // A missing row skips the DELETE and yields 0, which leads to the not-found
                // return.
                var deleted = old == null
                    ? 0
                    : await _context.Expenses
                        .Where(e => e.Id == id)
                        .ExecuteDeleteAsync();

                // Zero also covers a row removed by someone else between the read and the delete.
                if (deleted == 0)
                {
                    await transaction.RollbackAsync();
                    return (false, "المصروف غير موجود");
                }

                // الصندوق: حذف المصروف يُرجع جزءه النقدي.
                var drawerImpact = await Shared.Services.Drawer.DrawerLedger.ImpactAsync(
                    _context, old!.CashPortion, old.UserId, old.ExpenseDate);

                // The cash portion is positive here because deleting an expense returns its cash
                // to the drawer. Unlike the add, Add is called whether or not a choice is needed,
                // and it returns null when it writes no row.
                var drawerRow = Shared.Services.Drawer.DrawerLedger.Add(
                    _context, drawerImpact, drawer, "Delete",
                    DrawerDocOf(old), Shared.Services.Drawer.DrawerRules.DeletedSummary(old.ExpenseDate, old.Amount, old.PaymentMethod), DateTime.Now);
                // The audit row that follows is written through the context and commits with the
                // delete.
                if (drawerRow != null)
                {
                    await _context.SaveChangesAsync();
                }

                // تسجيل التدقيق
                await AuditService.LogWithContextAsync(_context, "ExpenseDelete",
                    "Expense", id, old.ExpenseNumber,
                    new
                    {
                        old.ExpenseNumber,
                        old.Amount,
                        old.Description,
                        old.ExpenseDate,
                        old.PaymentMethod,
                        old.CashAmount,
                        old.ServiceAmount,
                        old.ServiceId,
                        old.UserId,
                        old.RecurringExpenseId
                    });

                // التزام مؤكَّد: الشاهد غياب المصروف.
                await SaveCommit.CommitAsync(transaction, _context,
                    async db => !await db.Expenses.AsNoTracking().AnyAsync(e => e.Id == id));
                // The witness for a delete is the row's absence, checked only when the commit
                // reply is lost.
                committed = true;
            }
            catch (Exception ex)
            {
                // Same classification as in the update: unknown outcome, connection loss or
                // unexpected failure.
                if (!committed)
                {
                    if (ex is CommitOutcomeUnknownException)
                    {
                        // نتيجة الالتزام مجهولة — لا تُعاد المحاولة.
                        LogExpenseFailure("حذف المصروف", ex);
                        return (false, DocumentNumberRule.CommitUnknownMessage(
                            "حذف المصروف", "المصروفات", null));
                    }
                    // لم يتمّ الالتزام — تراجع
                    try { if (transaction != null) await transaction.RollbackAsync(); } catch { }
                    LogExpenseFailure("حذف المصروف", ex);
                    return (false,
                        DocumentNumberRule.IsConnectionError(DocumentNumberRule.ErrorText(ex))
                            ? DocumentNumberRule.ConnectionLostMessage(
                                "عملية حذف المصروف", "المصروف لم يُحذف والخزينة كما كانت", false)
                            : LedgerRules.UnexpectedFailureMessage("حذف المصروف", ex));
                }
            }
            finally
            {
                // تفريغ تعقب السياق في كل مسار
                _context.ChangeTracker.Clear();
                transaction?.Dispose();
            }

            // Success raises only the change event. The audit row was already committed.
            AfterCommitStep("الأحداث", old!.ExpenseNumber, pos_app.Shared.Events.ExpenseEvents.RaiseExpenseChanged);
            return (true, "تم حذف المصروف بنجاح");
        }

        /// <summary>
        /// توليد رقم مصروف بتسلسل شهري: EXP-yyyyMM-nnnnn، لا يقل عن
        /// أعلى رقم محذوف في الشهر نفسه.
        /// </summary>
        private async Task<string> GenerateExpenseNumberAsync()
        {
            // The month comes from the current clock, not from the expense date, so a back-dated
            // expense still gets this month's prefix.
            var today = DateTime.Now;
            var datePrefix = today.ToString("yyyyMM");
            var prefix = $"EXP-{datePrefix}-";

            // Ordering by the number string matches numeric order while sequences stay at five
            // zero-padded digits, for example EXP-yyyyMM-00009 before EXP-yyyyMM-00010.
            var lastExpense = await _context.Expenses
                .AsNoTracking()
                .Where(e => e.ExpenseNumber.StartsWith(prefix))
                .OrderByDescending(e => e.ExpenseNumber)
                .FirstOrDefaultAsync();

            int nextNumber = 1;
            if (lastExpense != null)
            {
                // If the suffix is not an integer, nextNumber stays at 1, and the deleted-number
                // floor below may still raise it.
                var sequenceStr = lastExpense.ExpenseNumber.Substring(prefix.Length);
                if (int.TryParse(sequenceStr, out var sequence))
                {
                    nextNumber = sequence + 1;
                }
            }

            // لا يُعاد استخدام رقم مصروف محذوف.
            var deleteFloor = await Shared.Services.DocumentDelete.DeletedDocumentNumbers
                .HighestDeletedExpenseSequenceAsync(_context, prefix);
            // Numbers of deleted expenses are never reused. For example, with the highest existing
            // sequence at 7 and the highest deleted one at 9, the next number is 10.
            if (deleteFloor >= nextNumber) nextNumber = deleteFloor + 1;

            // D5 pads to five digits, so sequence 12 becomes 00012.
            return $"{prefix}{nextNumber:D5}";
        }

        /// <summary>
        /// بيانات مخطط المصروفات — بالساعة لفترة يوم واحد، وباليوم لغيرها.
        /// </summary>
        public async Task<List<(DateTime Date, decimal Amount)>> GetExpensesChartDataAsync(DateTime? fromDate, DateTime? toDate)
        {
            // Uses the same inclusive-day bounds as the other range queries.
            IQueryable<Expense> q = _context.Expenses.AsNoTracking();
            if (fromDate.HasValue) { var from = fromDate.Value.Date; q = q.Where(e => e.ExpenseDate >= from); }
            if (toDate.HasValue) { var toEx = toDate.Value.Date.AddDays(1); q = q.Where(e => e.ExpenseDate < toEx); }
            // The span counts whole days from midnight of fromDate to the midnight after toDate.
            // The same day for both gives 1, which selects hourly buckets. Two days give 2, which
            // selects daily buckets. A missing bound gives 999, also daily.
            double span = toDate.HasValue && fromDate.HasValue ? (toDate.Value.Date.AddDays(1) - fromDate.Value.Date).TotalDays : 999;

            if (span <= 1.5)
            {
                // Grouping by date parts runs in the database, summing each bucket as double.
                // Hours with no expenses produce no bucket at all.
                var hourly = await q
                    .GroupBy(e => new { e.ExpenseDate.Year, e.ExpenseDate.Month, e.ExpenseDate.Day, e.ExpenseDate.Hour })
                    .Select(g => new { g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, Amount = g.Sum(x => (double)x.Amount) })
                    .ToListAsync();
                // Each bucket is rebuilt as the start of its hour, converted back to decimal and
                // sorted in memory.
                return hourly.Select(h => (new DateTime(h.Year, h.Month, h.Day, h.Hour, 0, 0), (decimal)h.Amount))
                    .OrderBy(x => x.Item1).ToList();
            }

            var daily = await q
                .GroupBy(e => new { e.ExpenseDate.Year, e.ExpenseDate.Month, e.ExpenseDate.Day })
                .Select(g => new { g.Key.Year, g.Key.Month, g.Key.Day, Amount = g.Sum(x => (double)x.Amount) })
                .ToListAsync();
            // Daily buckets are rebuilt as midnight of each day and sorted oldest first.
            return daily.Select(d => (new DateTime(d.Year, d.Month, d.Day), (decimal)d.Amount))
                .OrderBy(x => x.Item1).ToList();
        }

        // === المصروف والدرج ===

        private static decimal CashOf(string paymentMethod, decimal amount, decimal cashAmount)
            => paymentMethod == "خدمات" ? 0 : paymentMethod == "متعدد" ? cashAmount : amount;

        /// <summary>
        /// Identifies the expense in drawer rows by kind, id and number. A null number becomes an
        /// empty string.
        /// </summary>
        private static Shared.Services.Drawer.DrawerDocument DrawerDocOf(Expense e)
            => new("Expense", e.Id, e.ExpenseNumber ?? string.Empty, null);

        /// <summary>
        /// Drawer row text uses the trimmed description, or the formatted amount when the
        /// description is blank.
        /// </summary>
        private static string Describe(Expense e)
        {
            var d = e.Description?.Trim();
            return string.IsNullOrWhiteSpace(d)
                ? "المبلغ " + Shared.Services.DocumentDelete.DocumentDeleteRules.Money(e.Amount)
                : d;
        }

        /// <summary>The drawer impact the add would record — read-only;
        /// none unless a choice is needed.</summary>
        public async Task<Shared.Services.Drawer.DrawerImpact> PreviewAddDrawerAsync(
            DateTime? expenseDate, string? paymentMethod, decimal amount, decimal cashAmount)
        {
            // Mirrors the add without writing anything. A future date gives None. CashOf gives 0
            // for services, cashAmount for split and the full amount for anything else, including
            // null, which matches what NormalizePayment stores.
            var resolved = ExpenseDateRule.ForNew(expenseDate, DateTime.Now);
            if (resolved == null) return Shared.Services.Drawer.DrawerImpact.None;
            // The preview uses the logged-in user whenever there is one. The real add uses null
            // for a recurring expense, so the two can differ there.
            var impact = await Shared.Services.Drawer.DrawerLedger.ImpactAsync(
                _context, -CashOf(paymentMethod, amount, cashAmount),
                App.CurrentUser is { Id: > 0 } u ? u.Id : null, resolved.Value);
            // Like the add, the preview reports an impact only when it needs a choice.
            return impact.NeedsChoice ? impact : Shared.Services.Drawer.DrawerImpact.None;
        }

        /// <summary>The drawer planning the edit would record — read-only.</summary>
        public async Task<ExpenseEditDrawer> PreviewEditDrawerAsync(
            int id, DateTime? expenseDate, string? paymentMethod,
            decimal amount, decimal cashAmount)
        {
            // A missing row or a future date gives None, so the caller is asked for no choice.
            var old = await _context.Expenses.AsNoTracking().FirstOrDefaultAsync(e => e.Id == id);
            if (old == null) return ExpenseEditDrawer.None;
            DateTime now = DateTime.Now;
            var resolved = ExpenseDateRule.ForEdit(expenseDate, old.ExpenseDate, now);
            if (resolved == null) return ExpenseEditDrawer.None;
            // Runs the same planner the update uses, with the new cash derived by CashOf.
            return await EditDrawerAsync(old, resolved.Value,
                CashOf(paymentMethod, amount, cashAmount));
        }

        /// <summary>The drawer impact a delete would record — read-only.</summary>
        public async Task<Shared.Services.Drawer.DrawerImpact> PreviewDeleteDrawerAsync(int id)
        {
            // The cash portion is positive here because a delete returns cash, matching
            // DeleteExpenseAsync.
            var old = await _context.Expenses.AsNoTracking().FirstOrDefaultAsync(e => e.Id == id);
            return old == null
                ? Shared.Services.Drawer.DrawerImpact.None
                : await Shared.Services.Drawer.DrawerLedger.ImpactAsync(
                    _context, old.CashPortion, old.UserId, old.ExpenseDate);
        }

        /// <summary>Drawer rows for an edit: the same closed shift on both
        /// days → one impact for the cash difference; different closed
        /// shifts → a planned shift move over the cash actually pinned.</summary>
        private async Task<ExpenseEditDrawer> EditDrawerAsync(
            Expense old, DateTime newDate, decimal newCash)
        {
            // The owner is resolved once and used for both shift lookups, so both days are
            // searched for the same person.
            decimal oldCash = old.CashPortion;
            int? owner = Shared.Services.Drawer.DrawerLedger.Owner(old.UserId);
            var oldShift = await Shared.Services.Drawer.DrawerLedger
                .TryFindClosedShiftAsync(_context, owner, old.ExpenseDate);
            // One query when the date is unchanged.
            var newShift = newDate == old.ExpenseDate
                ? oldShift : await Shared.Services.Drawer.DrawerLedger
                    .TryFindClosedShiftAsync(_context, owner, newDate);
            // Both lookups returning null also counts as the same shift. For example, old cash 100
            // and new cash 60 give a delta of 40 back into the drawer. A delta of 0 carries no
            // shift, so no row needs a choice.
            if (oldShift?.SessionId == newShift?.SessionId)
            {
                // Same shift: one row for the cash difference; none when unchanged.
                decimal finalDelta = oldCash - newCash;
                return new(new(finalDelta, owner, newDate, finalDelta != 0 ? newShift : null), Shared.Services.Drawer.ShiftMove.None);
            }
            // Different closed shifts: plan over the cash actually pinned.
            decimal present = await Shared.Services.Drawer.DrawerLedger.PinnedCashAsync(
                _context, DrawerDocOf(old), oldShift);
            return new(Shared.Services.Drawer.DrawerImpact.None,
                Shared.Services.Drawer.DrawerRules.PlanShiftMove(
                    -oldCash, -newCash, present, owner, old.ExpenseDate,
                    newDate, oldShift, newShift));
        }

        // One query for all requested service names.
        private async Task<Dictionary<int, string>> ServiceNamesAsync(params int?[] ids)
        {
            // Nulls, non-positive ids and duplicates are dropped, so {3, null, 3, 0} queries only
            // id 3.
            var wanted = new List<int>();
            foreach (var id in ids)
            {
                if (id is > 0 && !wanted.Contains(id.Value)) wanted.Add(id.Value);
            }
            var names = new Dictionary<int, string>();
            // With no valid ids, the database is not queried and an empty map is returned.
            if (wanted.Count == 0) return names;
            var rows = await _context.Services.AsNoTracking()
                .Where(s => wanted.Contains(s.Id))
                .Select(s => new { s.Id, s.Name })
                .ToListAsync();
            // Ids with no matching service are left out of the map.
            foreach (var row in rows) names[row.Id] = row.Name;
            return names;
        }

        /// <summary>Write the edit's drawer rows; returns whether any row was added.</summary>
        /// <param name="paymentLine">When not null, the row is filed as a
        /// Payment with this line as its body.</param>
        private bool AddEditDrawerRows(ExpenseEditDrawer drawer,
            Shared.Services.Drawer.DrawerChoice choice,
            Expense old, decimal newAmount, DateTime newDate, DateTime at,
            string? paymentLine = null)
        {
            // With a payment line, the in-shift impact is filed as a Payment row instead of an
            // Edit row.
            if (paymentLine != null)
            {
                var paymentRow = Shared.Services.Drawer.DrawerLedger.Add(_context,
                    drawer.Same, choice, "Payment", DrawerDocOf(old),
                    $"{Describe(old)} — {paymentLine}", at) != null;

                // Both calls run before their results are combined, so the shift-move row is
                // written even when the payment row was added.
                var move = Shared.Services.Drawer.DrawerLedger.AddShiftMove(_context,
                    drawer.Move, DrawerDocOf(old),
                    $"{Describe(old)} — نُقل تاريخه من {Shared.Services.DocumentDelete.DocumentDeleteRules.Day(old.ExpenseDate)} " +
                    $"إلى {Shared.Services.DocumentDelete.DocumentDeleteRules.Day(newDate)}", at);

                // True when either row was added, which tells the caller a save is needed.
                return paymentRow || move;
            }
            var row = Shared.Services.Drawer.DrawerLedger.Add(_context,
                drawer.Same, choice, "Edit", DrawerDocOf(old),
                $"{Describe(old)} — المبلغ من " +
                $"{Shared.Services.DocumentDelete.DocumentDeleteRules.Money(old.Amount)} إلى " +
                $"{Shared.Services.DocumentDelete.DocumentDeleteRules.Money(newAmount)}", at) != null;
            // The shift move is attempted after the Edit row. An impact with nothing to record is
            // expected to add nothing, and the result says so.
            var shiftRow = Shared.Services.Drawer.DrawerLedger.AddShiftMove(_context,
                drawer.Move, DrawerDocOf(old),
                $"{Describe(old)} — نُقل تاريخه من {Shared.Services.DocumentDelete.DocumentDeleteRules.Day(old.ExpenseDate)} " +
                $"إلى {Shared.Services.DocumentDelete.DocumentDeleteRules.Day(newDate)}", at);
            return row || shiftRow;
        }

        /// <summary>The drawer area an edit affects, or null when none.</summary>
        private static Shared.Services.DocumentEdit.AreaEffect? DrawerAreaOf(
            ExpenseEditDrawer drawer, Shared.Services.Drawer.DrawerChoice? choice)
        {
            // A date move between shifts takes precedence over any cash difference and moves no
            // money at this point.
            if (drawer.Moves)
            {
                return new() { Area = "drawer", Text = "الخزينة: نُقل تاريخه بين ورديتين — لا مال يتحرّك الآن" };
            }
            // With no choice needed there is no drawer effect to report. Otherwise the impact is
            // resolved against the caller's choice to find where the delta lands.
            if (!drawer.Same.NeedsChoice) return null;
            var (landing, _) = Shared.Services.Drawer.DrawerRules.Resolve(drawer.Same, choice);
            return Shared.Services.DocumentEdit.EditAreaRules.DrawerLanded(
                drawer.Same.Delta, landing, null);
        }

        /// <summary>Delete refusal — one query for the row's recurring id.</summary>
        public async Task<string?> DeleteRefusalAsync(int id)
        {
            // A missing row reads as a null recurring id and gives no refusal.
            int? recurringId = await _context.Expenses.AsNoTracking()
                .Where(e => e.Id == id)
                .Select(e => e.RecurringExpenseId)
                .FirstOrDefaultAsync();
            return await RecurringRefusalAsync(recurringId);
        }

        /// <summary>An expense created by an active recurring schedule is
        /// system-managed and cannot be edited or deleted.</summary>
        private async Task<string?> RecurringRefusalAsync(int? recurringExpenseId)
        {
            // Only an active schedule blocks the change. An inactive or missing schedule returns
            // null, and the expense can then be edited or deleted.
            if (recurringExpenseId == null) return null;
            string? name = await _context.RecurringExpenses.AsNoTracking()
                .Where(r => r.Id == recurringExpenseId && r.IsActive)
                .Select(r => r.Name).FirstOrDefaultAsync();
            // The refusal message names the schedule.
            return name == null ? null : RecurringExpenseRule.DeleteRefusedMessage(name);
        }
    }
}
