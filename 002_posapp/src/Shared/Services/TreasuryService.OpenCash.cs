/*
 * Finds which of the given users have cash activity recorded after their latest register session,
 * in one database query through the service's _context. For each user it takes the maximum
 * PeriodEnd of their CashRegisterSessions. It keeps the user if any of eight tables holds a
 * qualifying row dated after that time, or any qualifying row at all when the user has no session.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Services
{
    public partial class TreasuryService : ITreasuryService
    {
        /// <summary>
        /// Each matching user ID appears once even if userIds repeats it. IDs with no row in Users
        /// are dropped, and the order of the result is not guaranteed.
        /// </summary>
        public async Task<List<int>> GetUsersWithOpenCashAsync(IReadOnlyCollection<int> userIds)
        {
            // Empty input returns at once without querying.
            if (userIds.Count == 0) return new List<int>();

            // Contains on this local list becomes a SQL membership test.
            var ids = userIds.ToList();
            // Casting PeriodEnd to DateTime? makes Max yield null for users without sessions
            // instead of failing. All date tests are strict: if Last is 18:00, a sale at 18:05
            // counts, but one at exactly 18:00 is treated as settled.
            return
            [
                .. await _context.Users.AsNoTracking()
                .Where(u => ids.Contains(u.Id))
                .Select(u => new
                {
                    u.Id,
                    Last = _context.CashRegisterSessions
                        .Where(c => c.UserId == u.Id)
                        .Max(c => (DateTime?)c.PeriodEnd)
                })
                .Where(x =>
                    _context.Sales.Any(s =>
                        s.UserId == x.Id &&
                        (s.PaymentMethod == "نقدي" || s.PaymentMethod == "متعدد") &&
                        (x.Last == null || s.SaleDate > x.Last)) ||
                    _context.Returns.Any(r =>
                        r.UserId == x.Id &&
                        (r.PaymentMethod == "نقدي" || r.PaymentMethod == "متعدد") &&
                        (x.Last == null || r.ReturnDate > x.Last)) ||
                    _context.CustomerTransactions.Any(t =>
                        t.UserId == x.Id &&
                        ((t.TransactionType == "سداد" || t.TransactionType == "سداد نقدي" || t.TransactionType == "سداد متعدد")
                          || (t.TransactionType == "دين قديم" && t.PaymentMethod == "نقدي")) &&
                        (x.Last == null || t.TransactionDate > x.Last)) ||
                    _context.Expenses.Any(e =>
                        e.UserId == x.Id && e.PaymentMethod != "خدمات" &&
                        (x.Last == null || e.ExpenseDate > x.Last)) ||
                    _context.Purchases.Any(p =>
                        p.UserId == x.Id &&
                        (p.PaymentMethod == "نقدي" || p.PaymentMethod == "متعدد") &&
                        (x.Last == null || p.PurchaseDate > x.Last)) ||
                    _context.PurchaseReturns.Any(r =>
                        r.UserId == x.Id &&
                        (r.PaymentMethod == "نقدي" || r.PaymentMethod == "متعدد") &&
                        (x.Last == null || r.ReturnDate > x.Last)) ||
                    _context.SupplierTransactions.Any(t =>
                        t.UserId == x.Id &&
                        (t.TransactionType == "سداد" || t.TransactionType == "سداد نقدي" || t.TransactionType == "سداد متعدد") &&
                        (x.Last == null || t.TransactionDate > x.Last)) ||
                    _context.DrawerAdjustments.Any(a =>
                        a.UserId == x.Id && (int)a.Landing == 1 &&
                        (x.Last == null || a.CreatedAt > x.Last))
                )
                .Select(x => x.Id)
                .ToListAsync()
            ];
        }
    }
}
