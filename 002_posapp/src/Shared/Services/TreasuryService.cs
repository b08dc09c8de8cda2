/*
 * Works out each cashier's expected drawer cash since their last shift close, closes a shift
 * against a counted amount, amends a closed shift, and lists shift history and customer cash
 * payments. A user id scopes every shift query, and a null id selects only rows whose user is
 * null. Closing reads the last close under a lock, rejects stale or backdated closes, and
 * summarises the period. It then saves the session row, commits with a read-back check, and writes
 * the audit entry afterwards. Amending recomputes the difference and writes its audit entry inside
 * the same transaction.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Services.Drawer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace pos_app.Shared.Services
{
    public partial class TreasuryService : ITreasuryService
    {
        /// <summary>
        /// Every method shares this context, and both write paths clear its change tracker when
        /// they finish, so no tracked entity outlives a call.
        /// </summary>
        private readonly AppDbContext _context;
        /// <summary>
        /// Optional and null when not supplied; the shown methods only store it.
        /// </summary>
        private readonly IDbContextFactory<AppDbContext>? _contextFactory;

        public const int DetailsPageSize = 500;

        public TreasuryService(AppDbContext context, IDbContextFactory<AppDbContext>? contextFactory = null)
        {
            _context = context;
            _contextFactory = contextFactory;
        }

        // الورديات أصبحت لكل مستخدم؛ getters تقبل userId اختياريًا
        // (null = عام/قديم ولا يخصّ أحدًا).

        /// <summary>
        /// جلب تاريخ آخر إغلاق وردية — الخاصة بهذا المستخدم فقط.
        /// </summary>
        public async Task<DateTime?> GetLastCloseDateAsync(int? targetUserId)
        {
            // Read-only — no change tracking needed.
            IQueryable<CashRegisterSession> query = _context.CashRegisterSessions.AsNoTracking();
            if (targetUserId.HasValue)
                query = query.Where(s => s.UserId == targetUserId.Value);
            else
                query = query.Where(s => s.UserId == null);

            var last = await query.OrderByDescending(s => s.PeriodEnd).FirstOrDefaultAsync();
            return last?.PeriodEnd;
        }

        /// <summary>
        /// حساب المبالغ المستحقة في الجلسة الحالية — الخاصة بهذا المستخدم.
        /// </summary>
        public async Task<SessionSummary> GetSessionSummaryAsync(int? targetUserId, DateTime? upToDateTime = null)
        {
            var lastClose = await GetLastCloseDateAsync(targetUserId);
            return await CalculateSessionSummaryAsync(lastClose, upToDateTime, targetUserId);
        }

        private async Task FillSummaryInParallelAsync(SessionSummary summary,
            DateTime? periodStart, DateTime? upToDateTime, int? targetUserId)
        {
            // Each sum queries the ctx its lambda is handed rather than _context. EF Core forbids
            // concurrent operations on one context, so these nine sums can only overlap if each
            // ctx is distinct.
            var sales = SumInOwnContextAsync(ctx =>
                CashSalesQuery(ctx, periodStart, upToDateTime, targetUserId));
            var returns = SumInOwnContextAsync(ctx =>
                CashReturnsQuery(ctx, periodStart, upToDateTime, targetUserId));
            var payments = SumInOwnContextAsync(ctx =>
                CustomerPaymentsQuery(ctx, periodStart, upToDateTime, targetUserId));
            var expenses = SumInOwnContextAsync(ctx =>
                ExpensesQuery(ctx, periodStart, upToDateTime, targetUserId));
            var purchases = SumInOwnContextAsync(ctx =>
                CashPurchasesQuery(ctx, periodStart, upToDateTime, targetUserId));
            var purchaseReturns = SumInOwnContextAsync(ctx =>
                CashPurchaseReturnsQuery(ctx, periodStart, upToDateTime, targetUserId));
            var oldDebts = SumInOwnContextAsync(ctx =>
                OldDebtCashQuery(ctx, periodStart, upToDateTime, targetUserId));
            var supplierPayments = SumInOwnContextAsync(ctx =>
                SupplierCashPaymentsQuery(ctx, periodStart, upToDateTime, targetUserId));
            var drawerAdjustments = SumInOwnContextAsync(ctx =>
                Drawer.DrawerLedger.CashNowIn(ctx, periodStart, upToDateTime, targetUserId).Select(a => a.Amount));

            // If any sum fails, WhenAll throws and the summary is left unfilled; otherwise the
            // .Result reads below do not block.
            await Task.WhenAll(sales, returns, payments, expenses,
                purchases, purchaseReturns, oldDebts, supplierPayments,
                drawerAdjustments);

            summary.TotalCashSales = sales.Result;
            summary.TotalCashReturns = returns.Result;
            summary.TotalCustomerPayments = payments.Result;
            summary.TotalExpenses = expenses.Result;
            summary.TotalCashPurchases = purchases.Result;
            summary.TotalCashPurchaseReturns = purchaseReturns.Result;
            summary.TotalCashOldDebts = oldDebts.Result;
            summary.TotalSupplierPayments = supplierPayments.Result;
            summary.TotalDrawerAdjustments = drawerAdjustments.Result;
        }

        /// <summary>
        /// سداد الموردين النقدي المرتبط بالجلسة/الوردية.
        /// </summary>
        private System.Linq.IQueryable<pos_app.Models.SupplierTransaction> SessionSupplierCashPayments(
            DateTime? periodStart, DateTime? upToDateTime, int? targetUserId)
        {
            // Delegates to the static overload using the shared context.
            return SessionSupplierCashPayments(_context, periodStart, upToDateTime, targetUserId);
        }

        /// <summary>
        /// سداد الموردين النقدي.
        /// </summary>
        private static IQueryable<pos_app.Models.SupplierTransaction> SessionSupplierCashPayments(
            AppDbContext context, DateTime? periodStart, DateTime? upToDateTime, int? targetUserId)
        {
            // Keeps only the three payment transaction types that the customer-payment query also
            // matches.
            var query = context.SupplierTransactions.AsNoTracking()
                .Where(t => t.TransactionType == "سداد" || t.TransactionType == "سداد نقدي" || t.TransactionType == "سداد متعدد");

            // The start is exclusive and the end inclusive, so a transaction stamped exactly at
            // the previous close belongs to the earlier period.
            if (periodStart.HasValue)
                query = query.Where(t => t.TransactionDate > periodStart.Value);
            if (upToDateTime.HasValue)
                query = query.Where(t => t.TransactionDate <= upToDateTime.Value);

            // With no user, only rows whose UserId is 0 are kept.
            if (!targetUserId.HasValue)
                return query.Where(t => t.UserId == 0);
            return query.Where(t => t.UserId == targetUserId.Value);
        }

        /// <summary>
        /// Test-only hook invoked right before the closed session row is saved.
        /// Null (default) = production unchanged.
        /// </summary>
        internal static Action? BeforeSessionSaveForTest { get; set; }

        /// <summary>
        /// Closes the user's open shift at closeDateTime. expectedLastClose must equal the last
        /// close the caller saw, or null if it saw none, so two screens cannot close the same
        /// period twice.
        /// </summary>
        public async Task<(bool, string)> CloseSessionAsync(int? targetUserId, decimal actualAmount, string notes, DateTime closeDateTime, decimal drawerFloat, DateTime? expectedLastClose)
        {
            int savedId;
            // Both amounts are checked before any transaction opens; zero is accepted.
            if (actualAmount < 0)
            {
                return (false, "المبلغ المستلم يجب أن يكون صفر أو أكثر");
            }
            if (drawerFloat < 0)
            {
                return (false, "عهدة الصرف يجب أن تكون صفر أو أكثر");
            }
            var now = DateTime.Now;
            // All later checks and the stored PeriodEnd use the returned closeAt, never the raw
            // closeDateTime.
            var closeAt = ShiftCloseTimeRule.ClampToNow(closeDateTime, now);
            IDbContextTransaction? transaction = null;
            var committed = false;
            CashRegisterSession? session = null;
            SessionSummary? summary = null;
            try
            {
                transaction = await _context.Database.BeginTransactionAsync();

                // Must run inside the transaction so that, on SQL Server, the lock holds until
                // commit or rollback.
                var lastClose = await ReadLastCloseForUpdateAsync(targetUserId);
                // A mismatch means another close happened or was undone since the caller loaded
                // the screen. The transaction is rolled back and nothing is saved.
                if (lastClose != expectedLastClose)
                {
                    await transaction.RollbackAsync();
                    return (false, ShiftCloseTimeRule.AlreadyClosedMessage(lastClose));
                }

                // A close at or before the previous close would give an empty or negative period,
                // so it is refused.
                if (lastClose.HasValue && closeAt <= lastClose.Value)
                {
                    await transaction.RollbackAsync();
                    return (false, "لا يمكن إغلاق الوردية بوقتٍ قبل بدايتها أو عندها — لم يُسجَّل شيء.");
                }

                // The summary covers the gap after lastClose up to closeAt; with no previous
                // close, lastClose is null.
                summary = await GetSessionSummaryAsync(targetUserId, closeAt);
                summary.DrawerFloat = drawerFloat;

                // Only some totals are stored on the row. Purchase, old-debt, supplier and
                // adjustment totals appear only in the audit entry below.
                session = new CashRegisterSession
                {
                    UserId = targetUserId,
                    PeriodStart = summary.PeriodStart == DateTime.MinValue ? closeAt.Date : summary.PeriodStart,
                    PeriodEnd = closeAt,
                    TotalCashSales = summary.TotalCashSales,
                    TotalCashReturns = summary.TotalCashReturns,
                    TotalCustomerPayments = summary.TotalCustomerPayments,
                    TotalExpenses = summary.TotalExpenses,
                    DrawerFloat = drawerFloat,
                    ExpectedAmount = summary.ExpectedAmount,
                    ActualAmount = actualAmount,
                    Difference = actualAmount - summary.ExpectedAmount,
                    Notes = notes,
                    CreatedAt = now
                };

                _context.CashRegisterSessions.Add(session);
                // Runs after Add and before SaveChanges so a test can inject a failure at that
                // point.
                BeforeSessionSaveForTest?.Invoke();
                await _context.SaveChangesAsync();
                // The database-generated id is captured here for the read-back check.
                savedId = session.Id;

                // The callback reads the saved row back by id and reports whether its PeriodEnd is
                // within 10 ms of closeAt.
                await SaveCommit.CommitAsync(transaction, _context, async db =>
                {
                    var verified = await db.CashRegisterSessions.AsNoTracking()
                        .Where(x => x.Id == savedId)
                        .Select(x => (DateTime?)x.PeriodEnd).FirstOrDefaultAsync();
                    return verified.HasValue && Math.Abs((verified.Value - closeAt).TotalMilliseconds) <= 10;
                });
                committed = true;
            }
            catch (Exception ex)
            {
                if (!committed)
                {
                    // When the commit outcome is unknown, the transaction is not rolled back, and
                    // the message warns that the shift may already be closed.
                    if (ex is CommitOutcomeUnknownException)
                    {
                        LogSessionFailure("تعذّر التأكد من إغلاق الوردية — قد تكون أُغلقت", ex);
                        return (false, DocumentNumberRule.CommitUnknownMessage("إغلاق الوردية", "سجل الورديات", null));
                    }
                    // Rollback errors are ignored so the original exception decides the message.
                    try { if (transaction != null) await transaction.RollbackAsync(); } catch { }
                    LogSessionFailure("تعذّر إغلاق الوردية — لم يُسجَّل شيء", ex);
                    var s = DocumentNumberRule.ErrorText(ex);
                    // A connection-type error gets a message saying no shift was recorded; any
                    // other error gets the generic failure text.
                    return (false, DocumentNumberRule.IsConnectionError(s)
                        ? DocumentNumberRule.ConnectionLostMessage("عملية إغلاق الوردية", "الوردية لم تُغلق ولا سجلّ لها", false)
                        : LedgerRules.UnexpectedFailureMessage("إغلاق الوردية", ex));
                }
            }
            finally
            {
                // Runs on every path, including early returns, so the added session is not tracked
                // by the shared context afterwards.
                _context.ChangeTracker.Clear();
                transaction?.Dispose();
            }

            // Every failure path above returned before reaching this point, so session and summary
            // are set here.
            var savedSession = session!;
            var savedSummary = summary!;
            // Auditing happens after commit and its errors are swallowed, so a logging failure
            // never reports an already-closed shift as failed.
            try
            {
                AuditService.Log("SessionClose", "Session", savedSession.Id, "Session",
                    new
                    {
                        UserId = targetUserId,
                        PeriodStart = savedSession.PeriodStart,
                        PeriodEnd = savedSession.PeriodEnd,
                        TotalCashSales = savedSession.TotalCashSales,
                        TotalCashReturns = savedSession.TotalCashReturns,
                        TotalCustomerPayments = savedSession.TotalCustomerPayments,
                        TotalExpenses = savedSession.TotalExpenses,
                        TotalCashPurchases = savedSummary.TotalCashPurchases,
                        TotalCashPurchaseReturns = savedSummary.TotalCashPurchaseReturns,
                        TotalCashOldDebts = savedSummary.TotalCashOldDebts,
                        TotalSupplierPayments = savedSummary.TotalSupplierPayments,
                        TotalDrawerAdjustments = savedSummary.TotalDrawerAdjustments,
                        DrawerFloat = savedSession.DrawerFloat,
                        ExpectedAmount = savedSession.ExpectedAmount,
                        ActualAmount = savedSession.ActualAmount,
                        Difference = savedSession.Difference
                    });
            }
            catch { }

            // For example, Difference 25 shows a surplus of 25.00, -12.5 shows a shortfall of
            // 12.50, and 0 shows a match.
            string diffStatus = savedSession.Difference == 0 ? "مطابق" : savedSession.Difference > 0 ? $"فائض {savedSession.Difference:N2}" : $"عجز {Math.Abs(savedSession.Difference):N2}";
            return (true, $"تم إغلاق الوردية بنجاح\nالنتيجة: {diffStatus}");
        }

        // قراءة آخر إغلاق داخل الترانزاكشن الحالية للجلسة المحدّدة
        // مع read-update-lock على SQL Server (no-op على SQLite).
        private async Task<DateTime?> ReadLastCloseForUpdateAsync(int? targetUserId)
        {
            // On SQL Server, UPDLOCK with HOLDLOCK locks this user's session rows and the range
            // they occupy until the transaction ends. A second close for the same user waits, then
            // sees the new last close and fails the expectedLastClose check. The COUNT result is
            // discarded.
            if (_context.Database.IsSqlServer())
            {
                if (targetUserId.HasValue)
                    await _context.Database.ExecuteSqlRawAsync(
                        "SELECT COUNT(*) FROM CashRegisterSessions WITH (UPDLOCK, HOLDLOCK) WHERE UserId = {0}",
                        targetUserId.Value);
                else
                    await _context.Database.ExecuteSqlRawAsync(
                        "SELECT COUNT(*) FROM CashRegisterSessions WITH (UPDLOCK, HOLDLOCK) WHERE UserId IS NULL");
            }
            // Reads the last close inside the current transaction, after the lock if one was
            // taken.
            return await GetLastCloseDateAsync(targetUserId);
        }

        /// <summary>
        /// جلب سجل الورديات
        /// </summary>
        public async Task<List<CashRegisterSession>> GetAllSessionsAsync()
            => await _context.CashRegisterSessions.AsNoTracking()
                .Include(s => s.User)
                .OrderByDescending(s => s.PeriodEnd)
                .ToListAsync();

        /// <summary>
        /// جلب الورديات ضمن نطاق تاريخ
        /// </summary>
        public async Task<List<CashRegisterSession>> GetSessionsByDateRangeAsync(DateTime? fromDate, DateTime? toDate)
        {
            var query = _context.CashRegisterSessions.AsNoTracking().Include(s => s.User).AsQueryable();

            // Filters on PeriodEnd by whole days. A toDate at 15:30 becomes midnight of the next
            // day, so every shift ending on that date is included.
            if (fromDate.HasValue)
                query = query.Where(s => s.PeriodEnd >= fromDate.Value.Date);
            if (toDate.HasValue)
                query = query.Where(s => s.PeriodEnd < toDate.Value.Date.AddDays(1));

            return await query.OrderByDescending(s => s.PeriodEnd).ToListAsync();
        }

        /// <summary>
        /// جلب ورديات مستخدم محدد
        /// </summary>
        public async Task<List<CashRegisterSession>> GetSessionsByUserAsync(int userId)
            => await _context.CashRegisterSessions.AsNoTracking().Include(s => s.User)
                .Where(s => s.UserId == userId)
                .OrderByDescending(s => s.PeriodEnd)
                .ToListAsync();

        /// <summary>
        /// تحديث وردية سابقة (مبلغ العد والملاحظات)
        /// </summary>
        public async Task<(bool Success, string Message)> UpdateSessionAsync(
            int sessionId, decimal actualAmount, string notes)
        {
            IDbContextTransaction? transaction = null;
            var committed = false;
            try
            {
                transaction = await _context.Database.BeginTransactionAsync();
                // FindAsync tracks the entity, so the assignments below are saved by SaveChanges.
                var session = await _context.CashRegisterSessions.FindAsync(sessionId);
                if (session == null)
                {
                    await transaction.RollbackAsync();
                    return (false, "الوردية غير موجودة");
                }

                var oldActualAmount = session.ActualAmount;
                var oldDifference = session.Difference;
                var oldNotes = session.Notes;

                session.ActualAmount = actualAmount;
                // For example, expected 1000 and new count 1020 gives a Difference of +20.
                session.Difference = actualAmount - session.ExpectedAmount;
                session.Notes = notes;

                var newDifference = session.Difference;

                await _context.SaveChangesAsync();

                // The audit entry is written through the same context before commit, so it commits
                // or rolls back together with the edit, and only when the amount or notes actually
                // changed.
                if (SessionEditRules.Changed(oldActualAmount, actualAmount, oldNotes, notes))
                {
                    await AuditService.LogWithContextAsync(_context, "SessionEdit", "Session", sessionId, "Session",
                        SessionEditRules.Details(oldActualAmount, actualAmount, oldDifference, newDifference, oldNotes, notes));
                }

                // The read-back check confirms that both stored values match what was requested.
                await SaveCommit.CommitAsync(transaction, _context, async db =>
                {
                    var verified = await db.CashRegisterSessions.AsNoTracking()
                        .Where(x => x.Id == sessionId)
                        .Select(x => new { x.ActualAmount, x.Notes }).FirstOrDefaultAsync();
                    return verified != null && verified.ActualAmount == actualAmount && verified.Notes == notes;
                });
                committed = true;
                return (true, "تم تعديل الوردية بنجاح");
            }
            catch (Exception ex)
            {
                if (!committed)
                {
                    // When the outcome is unknown, nothing is rolled back and the message says the
                    // edit may have been saved.
                    if (ex is CommitOutcomeUnknownException)
                    {
                        LogSessionFailure("تعذّر التأكد من تعديل الوردية — قد يكون حُفظ", ex);
                        return (false, DocumentNumberRule.CommitUnknownMessage("تعديل الوردية", "سجل الورديات", null));
                    }
                    try { if (transaction != null) await transaction.RollbackAsync(); } catch { }

                    var s = DocumentNumberRule.ErrorText(ex);
                    return (false, DocumentNumberRule.IsConnectionError(s)
                        ? DocumentNumberRule.ConnectionLostMessage("عملية تعديل الوردية", "الوردية كما كانت", false)
                        : LedgerRules.UnexpectedFailureMessage("تعديل الوردية", ex));
                }
            }
            finally
            {
                _context.ChangeTracker.Clear();
                transaction?.Dispose();
            }
            return (true, "تم تعديل الوردية بنجاح");
        }

        /// <summary>
        /// A null, zero or negative take means no limit; take 20 keeps the first 20 rows of the
        /// given ordering.
        /// </summary>
        private static IQueryable<T> Cap<T>(IQueryable<T> ordered, int? take)
        {
            if (!take.HasValue || take.Value <= 0)
                return ordered;
            return ordered.Take(take.Value);
        }

        /// <summary>
        /// جلب مدفوعات العملاء في الجلسة الحالية.
        /// </summary>
        public async Task<List<CustomerTransaction>> GetSessionCustomerPaymentsAsync(int? targetUserId, DateTime? upToDateTime = null, int? take = null, DateTime? after = null)
        {
            // A supplied after replaces the last-close lookup as the exclusive lower bound.
            var periodStart = after ?? await GetLastCloseDateAsync(targetUserId);

            var query = _context.CustomerTransactions.AsNoTracking()
                .Include(t => t.Customer)
                .Where(t => t.TransactionType == "سداد" || t.TransactionType == "سداد نقدي" || t.TransactionType == "سداد متعدد");

            if (periodStart.HasValue)
                query = query.Where(t => t.TransactionDate > periodStart.Value);
            if (upToDateTime.HasValue)
                query = query.Where(t => t.TransactionDate <= upToDateTime.Value);

            // As with shifts, a null user matches only payments whose UserId is null.
            if (targetUserId.HasValue)
                query = query.Where(t => t.UserId == targetUserId.Value);
            else
                query = query.Where(t => t.UserId == null);

            // Returns the newest payments first, so a cap keeps the most recent ones.
            return await Cap(query.OrderByDescending(t => t.TransactionDate), take).ToListAsync();
        }
    }
}
