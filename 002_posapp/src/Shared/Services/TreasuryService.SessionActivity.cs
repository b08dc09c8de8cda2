/*
 * Builds the cash activity of one cashier's shift. Each GetSession method takes its period start
 * from after or, when after is null, from GetLastCloseDateAsync. It then filters its own table to
 * the accepted payment methods, to entries later than that start and no later than upToDateTime,
 * and to the given user, and returns them newest first. The drawer float pair reads a per-user
 * value with a company-wide fallback, and saves to whichever scope targetUserId selects. A clock
 * check compares this machine's time with the SQL Server time, and small helpers turn session edit
 * rows into change cards and labels.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Services.DocumentChanges;
using pos_app.Shared.Services.Drawer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace pos_app.Shared.Services
{
    public partial class TreasuryService : ITreasuryService
    {
        /// <summary>
        /// A null targetUserId means entries with no user. take limits the count, and after
        /// replaces the last close date as the shift start.
        /// </summary>
        public async Task<List<Sale>> GetSessionCashSalesAsync(int? targetUserId, DateTime? upToDateTime = null, int? take = null, DateTime? after = null)
        {
            var periodStart = after ?? await GetLastCloseDateAsync(targetUserId);
            // Accepts both the plain cash method and the mixed method, so a mixed sale appears
            // with its CashAmount alongside TotalAmount.
            IQueryable<Sale> q = _context.Sales.AsNoTracking().Where(s => s.PaymentMethod == "نقدي" || s.PaymentMethod == "متعدد");
            // The start is exclusive: with a close at 14:00:00, a sale stamped 14:00:00 belongs to
            // the closed shift, not this one. With no start at all, every earlier sale is
            // included.
            if (periodStart.HasValue) q = q.Where(s => s.SaleDate > periodStart.Value);
            // The end is inclusive, so an entry at exactly upToDateTime is counted.
            if (upToDateTime.HasValue) q = q.Where(s => s.SaleDate <= upToDateTime.Value);
            // Without a user id the filter is UserId == null, not every user.
            q = targetUserId.HasValue ? q.Where(s => s.UserId == targetUserId.Value) : q.Where(s => s.UserId == null);
            // Ordering newest first before Cap means a take counts from the most recent sales. The
            // projection fills only these columns, so other Sale properties keep their defaults.
            return await Cap(q.OrderByDescending(s => s.SaleDate), take)
                .Select(s => new Sale { Id = s.Id, InvoiceNumber = s.InvoiceNumber, PaymentMethod = s.PaymentMethod, SaleDate = s.SaleDate, CashAmount = s.CashAmount, TotalAmount = s.TotalAmount, UserId = s.UserId })
                .ToListAsync();
        }

        public async Task<List<Return>> GetSessionCashReturnsAsync(int? targetUserId, DateTime? upToDateTime = null, int? take = null, DateTime? after = null)
        {
            var periodStart = after ?? await GetLastCloseDateAsync(targetUserId);
            IQueryable<Return> q = _context.Returns.AsNoTracking().Where(r => r.PaymentMethod == "نقدي" || r.PaymentMethod == "متعدد");
            if (periodStart.HasValue) q = q.Where(r => r.ReturnDate > periodStart.Value);
            if (upToDateTime.HasValue) q = q.Where(r => r.ReturnDate <= upToDateTime.Value);
            q = targetUserId.HasValue ? q.Where(r => r.UserId == targetUserId.Value) : q.Where(r => r.UserId == null);
            // Same projection as sales: only the listed Return columns are filled.
            return await Cap(q.OrderByDescending(r => r.ReturnDate), take)
                .Select(r => new Return { Id = r.Id, ReturnNumber = r.ReturnNumber, PaymentMethod = r.PaymentMethod, ReturnDate = r.ReturnDate, CashAmount = r.CashAmount, TotalAmount = r.TotalAmount, UserId = r.UserId })
                .ToListAsync();
        }

        public async Task<List<Expense>> GetSessionExpensesAsync(int? targetUserId, DateTime? upToDateTime = null, int? take = null, DateTime? after = null)
        {
            var periodStart = after ?? await GetLastCloseDateAsync(targetUserId);
            // Every payment method except the services one counts here, while the other lists
            // require cash or mixed.
            IQueryable<Expense> q = _context.Expenses.AsNoTracking().Where(e => e.PaymentMethod != "خدمات");
            if (periodStart.HasValue) q = q.Where(e => e.ExpenseDate > periodStart.Value);
            if (upToDateTime.HasValue) q = q.Where(e => e.ExpenseDate <= upToDateTime.Value);
            q = targetUserId.HasValue ? q.Where(e => e.UserId == targetUserId.Value) : q.Where(e => e.UserId == null);
            // Expenses come back as full untracked entities, without a projection.
            return await Cap(q.OrderByDescending(e => e.ExpenseDate), take).ToListAsync();
        }

        public async Task<List<Purchase>> GetSessionCashPurchasesAsync(int? targetUserId, DateTime? upToDateTime = null, int? take = null, DateTime? after = null)
        {
            var periodStart = after ?? await GetLastCloseDateAsync(targetUserId);
            // Supplier is loaded with each purchase through the Include.
            IQueryable<Purchase> q = _context.Purchases.AsNoTracking().Include(p => p.Supplier).Where(p => p.PaymentMethod == "نقدي" || p.PaymentMethod == "متعدد");
            if (periodStart.HasValue) q = q.Where(p => p.PurchaseDate > periodStart.Value);
            if (upToDateTime.HasValue) q = q.Where(p => p.PurchaseDate <= upToDateTime.Value);
            // Here the no-user case matches UserId == 0 rather than null, unlike sales, returns,
            // expenses and old debts.
            q = targetUserId.HasValue ? q.Where(p => p.UserId == targetUserId.Value) : q.Where(p => p.UserId == 0);
            return await Cap(q.OrderByDescending(p => p.PurchaseDate), take).ToListAsync();
        }

        public async Task<List<PurchaseReturn>> GetSessionCashPurchaseReturnsAsync(int? targetUserId, DateTime? upToDateTime = null, int? take = null, DateTime? after = null)
        {
            var periodStart = after ?? await GetLastCloseDateAsync(targetUserId);
            IQueryable<PurchaseReturn> q = _context.PurchaseReturns.AsNoTracking().Include(r => r.Supplier).Where(r => r.PaymentMethod == "نقدي" || r.PaymentMethod == "متعدد");
            if (periodStart.HasValue) q = q.Where(r => r.ReturnDate > periodStart.Value);
            if (upToDateTime.HasValue) q = q.Where(r => r.ReturnDate <= upToDateTime.Value);
            // As with purchases, the no-user case matches UserId 0.
            q = targetUserId.HasValue ? q.Where(r => r.UserId == targetUserId.Value) : q.Where(r => r.UserId == 0);
            return await Cap(q.OrderByDescending(r => r.ReturnDate), take).ToListAsync();
        }

        // الديون القديمة المحصّلة نقدًا.
        public async Task<List<CustomerTransaction>> GetSessionCashOldDebtsAsync(int? targetUserId, DateTime? upToDateTime = null, int? take = null, DateTime? after = null)
        {
            var periodStart = after ?? await GetLastCloseDateAsync(targetUserId);
            // Only old-debt transactions paid in plain cash count; the mixed method is not
            // accepted here.
            IQueryable<CustomerTransaction> q = _context.CustomerTransactions.AsNoTracking().Include(t => t.Customer).Where(t => t.TransactionType == "دين قديم" && t.PaymentMethod == "نقدي");
            if (periodStart.HasValue) q = q.Where(t => t.TransactionDate > periodStart.Value);
            if (upToDateTime.HasValue) q = q.Where(t => t.TransactionDate <= upToDateTime.Value);
            q = targetUserId.HasValue ? q.Where(t => t.UserId == targetUserId.Value) : q.Where(t => t.UserId == null);
            return await Cap(q.OrderByDescending(t => t.TransactionDate), take).ToListAsync();
        }

        // سداد الموردين النقدي داخل الوردية.
        public async Task<List<SupplierTransaction>> GetSessionSupplierPaymentsAsync(int? targetUserId, DateTime? upToDateTime = null, int? take = null, DateTime? after = null)
        {
            var periodStart = after ?? await GetLastCloseDateAsync(targetUserId);
            // The date, user and cash filters come from SessionSupplierCashPayments. This method
            // adds the Supplier include, the newest-first order and the take limit.
            return await Cap(
                SessionSupplierCashPayments(periodStart, upToDateTime, targetUserId).Include(t => t.Supplier).OrderByDescending(t => t.TransactionDate), take)
                .ToListAsync();
        }

        // عهدة الصرف: الشخصية تغلب الافتراضي العام، وبدون إعداد يعود للعام (وإلا 0).
        public async Task<decimal> GetDefaultDrawerFloatAsync(int? targetUserId)
        {
            if (targetUserId.HasValue)
            {
                var personal = await _context.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == targetUserId.Value);
                // A personal value of zero counts as unset, so the lookup falls through to the
                // company default.
                if (personal != null && personal.DefaultDrawerFloat != 0)
                    return DrawerFloatRule.Effective(personal.DefaultDrawerFloat, 0m);
            }
            // FirstOrDefaultAsync takes the first settings row; with no row, the result is 0.
            var settings = await _context.CompanySettings.AsNoTracking().FirstOrDefaultAsync();
            return settings?.DefaultDrawerFloat ?? 0m;
        }

        // حفظ العهدة: شخصية إن حُدّد مستخدم، وإلا على إعدادات الشركة العامة.
        public async Task SaveDefaultDrawerFloatAsync(decimal value, int? targetUserId)
        {
            // Zero is allowed. A negative value throws before anything is read or written.
            if (value < 0) throw new ArgumentException("عهدة الصرف يجب أن تكون صفر أو أكثر");
            if (targetUserId.HasValue)
            {
                // Tracked query, without AsNoTracking, so the change below is picked up by
                // SaveChangesAsync.
                var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == targetUserId.Value);
                // An unknown user id ends the call without saving or logging anything.
                if (user != null)
                {
                    // The user scope stores through DrawerFloatRule.ToStore, while the company
                    // scope below stores value directly.
                    user.DefaultDrawerFloat = DrawerFloatRule.ToStore(value);
                    user.UpdatedAt = DateTime.Now;
                    await _context.SaveChangesAsync();
                    // The audit entry is written only after the save returns, and it records the
                    // value as passed in.
                    AuditService.Log("DrawerFloatUpdate", "User", targetUserId.Value, user.Username,
                        new { Float = value, Scope = "شخصية" });
                }
            }
            else
            {
                var settings = await _context.CompanySettings.FirstOrDefaultAsync();
                // With no settings row, nothing is saved or logged.
                if (settings != null)
                {
                    settings.DefaultDrawerFloat = value;
                    settings.UpdatedAt = DateTime.Now;
                    await _context.SaveChangesAsync();
                    AuditService.Log("DrawerFloatUpdate", "System", null, "الافتراضي العام",
                        new { Float = value, Scope = "عام" });
                }
            }
        }

        // بنود الدرج اليدوية داخل الوردية.
        public async Task<List<DrawerAdjustment>> GetSessionDrawerChangesAsync(int? targetUserId, DateTime? upToDateTime = null, int? take = null, DateTime? after = null) => await DrawerLedger.ShiftChangesAsync(
            _context, after ?? await GetLastCloseDateAsync(targetUserId), upToDateTime, targetUserId, take);

        /// <summary>
        /// Upper bound for the clock query, so a slow or unreachable server cannot hold the check
        /// open for long.
        /// </summary>
        private static readonly TimeSpan ClockAskLimit = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Pairs each edit row with its session by SessionId. Rows whose session is missing from
        /// the dictionary, or for which ToCard returns null, are dropped.
        /// </summary>
        private static List<DocumentChange> EditCards(IEnumerable<SessionEditRow> rows, IReadOnlyDictionary<int, CashRegisterSession> sessions)
        {
            var cards = new List<DocumentChange>();
            foreach (var e in rows)
                if (sessions.TryGetValue(e.SessionId, out var s)
                    && SessionEditRules.ToCard(e, OwnerOf(s), s.PeriodEnd) is { } card)
                    cards.Add(card);
            return cards;
        }

        /// <summary>
        /// Passes both the username and the id, because User may be null.
        /// </summary>
        private static string OwnerOf(CashRegisterSession session)
            => SessionEditRules.OwnerName(session.User?.Username, session.UserId);

        /// <summary>
        /// Combines the owner name with the session's PeriodEnd.
        /// </summary>
        private static string LabelOf(CashRegisterSession session)
            => SessionEditRules.SessionLabel(OwnerOf(session), session.PeriodEnd);

        // تشخيص الساعة: مقارنة ساعة الجهاز بساعة خادم SQL Server.
        // على غير SQL Server أو عند التعثر لا يُعاد تحذير.
        public async Task<string?> GetClockGapWarningAsync()
        {
            // SYSDATETIME is SQL Server syntax, so other providers return no warning.
            if (!_context.Database.IsSqlServer())
                return null;
            try
            {
                using var limit = new CancellationTokenSource(ClockAskLimit);
                // Reading the local clock before and after the query brackets the server's
                // reading, so the round trip itself is not mistaken for drift.
                var before = DateTime.Now;
                var serverNow = (await _context.Database
                    .SqlQueryRaw<DateTime>("SELECT SYSDATETIME() AS [Value]").ToListAsync(limit.Token))[0];
                var after = DateTime.Now;
                // ClockTooFar decides using both local readings and the server time; a warning
                // string is built only when it returns true.
                return ShiftCloseTimeRule.ClockTooFar(before, after, serverNow) ? ShiftCloseTimeRule.ClockGapWarning(after, serverNow) : null;
            }
            catch
            {
                // Timeouts, cancellation and query errors all end here, so the caller gets no
                // warning rather than an exception.
                return null;
            }
        }

        private static void LogSessionFailure(string what, Exception ex)
        {
            // Appends a timestamped block to error.log, resolved against the current directory.
            // Any failure to write is swallowed, so this method never throws.
            try { File.AppendAllText("error.log", $"\n[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] === TreasuryService: {what} ===\n{ex}\n=== END ===\n"); }
            catch { }
        }
    }
}
