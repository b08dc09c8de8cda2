/*
 * Builds a cash-drawer summary for one cashier, or for records with no cashier, over a time
 * window. Each category of money movement becomes a filtered query: a date window, a cashier
 * filter, and a choice of which amount counts as cash. Each query's amounts are loaded and summed
 * into one field of a new SessionSummary. On SQL Server, when a context factory exists, the whole
 * job goes to FillSummaryInParallelAsync. Otherwise the queries run one after another on the
 * shared _context, each awaited before the next starts.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Models;
using pos_app.Shared.Services.Drawer;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace pos_app.Shared.Services
{
    public partial class TreasuryService : ITreasuryService
    {
        /// <summary>
        /// Null periodStart or upToDateTime leaves that side of the window open. Null targetUserId
        /// selects only records with no cashier, not all cashiers.
        /// </summary>
        public async Task<SessionSummary> CalculateSessionSummaryAsync(DateTime? periodStart, DateTime? upToDateTime, int? targetUserId)
        {
            // A missing start is recorded as DateTime.MinValue, so PeriodStart always holds a
            // value.
            var summary = new SessionSummary { PeriodStart = periodStart ?? DateTime.MinValue };

            // Both a context factory and a SQL Server provider are required for the parallel path,
            // which returns early and skips every sequential query below.
            if (_contextFactory != null && _context.Database.IsSqlServer())
            {
                await FillSummaryInParallelAsync(summary, periodStart, upToDateTime, targetUserId);
                return summary;
            }

            var salesQuery = _context.Sales.AsNoTracking().Where(s => s.PaymentMethod == "نقدي" || s.PaymentMethod == "متعدد");
            // The start bound is exclusive and the end bound inclusive, so a sale stamped exactly
            // at periodStart is left out and one stamped exactly at upToDateTime is counted.
            if (periodStart.HasValue) salesQuery = salesQuery.Where(s => s.SaleDate > periodStart.Value);
            if (upToDateTime.HasValue) salesQuery = salesQuery.Where(s => s.SaleDate <= upToDateTime.Value);
            salesQuery = targetUserId.HasValue ? salesQuery.Where(s => s.UserId == targetUserId.Value) : salesQuery.Where(s => s.UserId == null);
            // Amounts are loaded into memory and summed there, so an empty result gives 0.
            summary.TotalCashSales = (await salesQuery.Select(s => s.CashAmount).ToListAsync()).Sum();

            var returnsQuery = _context.Returns.AsNoTracking().Where(r => r.PaymentMethod == "نقدي" || r.PaymentMethod == "متعدد");
            if (periodStart.HasValue) returnsQuery = returnsQuery.Where(r => r.ReturnDate > periodStart.Value);
            if (upToDateTime.HasValue) returnsQuery = returnsQuery.Where(r => r.ReturnDate <= upToDateTime.Value);
            returnsQuery = targetUserId.HasValue ? returnsQuery.Where(r => r.UserId == targetUserId.Value) : returnsQuery.Where(r => r.UserId == null);
            summary.TotalCashReturns = (await returnsQuery.Select(r => r.CashAmount).ToListAsync()).Sum();

            var paymentsQuery = _context.CustomerTransactions.AsNoTracking().Where(t => t.TransactionType == "سداد" || t.TransactionType == "سداد نقدي" || t.TransactionType == "سداد متعدد");
            if (periodStart.HasValue) paymentsQuery = paymentsQuery.Where(t => t.TransactionDate > periodStart.Value);
            if (upToDateTime.HasValue) paymentsQuery = paymentsQuery.Where(t => t.TransactionDate <= upToDateTime.Value);
            paymentsQuery = targetUserId.HasValue ? paymentsQuery.Where(t => t.UserId == targetUserId.Value) : paymentsQuery.Where(t => t.UserId == null);
            // Rows of the third transaction type count only their CashAmount, and the other two
            // types count their full Amount. For example, Amount 500 with CashAmount 200 adds 200
            // under the third type and 500 under the others.
            summary.TotalCustomerPayments = (await paymentsQuery.Select(t => t.TransactionType == "سداد متعدد" ? t.CashAmount : t.Amount).ToListAsync()).Sum();

            var expensesQuery = _context.Expenses.AsNoTracking().AsQueryable();
            if (periodStart.HasValue) expensesQuery = expensesQuery.Where(e => e.ExpenseDate > periodStart.Value);
            if (upToDateTime.HasValue) expensesQuery = expensesQuery.Where(e => e.ExpenseDate <= upToDateTime.Value);
            expensesQuery = targetUserId.HasValue ? expensesQuery.Where(e => e.UserId == targetUserId.Value) : expensesQuery.Where(e => e.UserId == null);
            // Expenses are not filtered by payment method. Instead, the first literal adds 0,
            // mixed payments add CashAmount, and any other method adds the full Amount.
            summary.TotalExpenses = (await expensesQuery.Select(e => e.PaymentMethod == "خدمات" ? 0 : e.PaymentMethod == "متعدد" ? e.CashAmount : e.Amount).ToListAsync()).Sum();

            var purchasesQuery = _context.Purchases.AsNoTracking().Where(p => p.PaymentMethod == "نقدي" || p.PaymentMethod == "متعدد");
            if (periodStart.HasValue) purchasesQuery = purchasesQuery.Where(p => p.PurchaseDate > periodStart.Value);
            if (upToDateTime.HasValue) purchasesQuery = purchasesQuery.Where(p => p.PurchaseDate <= upToDateTime.Value);
            // Unlike sales, returns and customer transactions, purchases with no cashier are
            // matched by UserId equal to 0 rather than null.
            purchasesQuery = targetUserId.HasValue ? purchasesQuery.Where(p => p.UserId == targetUserId.Value) : purchasesQuery.Where(p => p.UserId == 0);
            summary.TotalCashPurchases = (await purchasesQuery.Select(p => p.PaymentMethod == "متعدد" ? p.CashAmount : p.TotalAmount).ToListAsync()).Sum();

            var purchaseReturnsQuery = _context.PurchaseReturns.AsNoTracking().Where(r => r.PaymentMethod == "نقدي" || r.PaymentMethod == "متعدد");
            if (periodStart.HasValue) purchaseReturnsQuery = purchaseReturnsQuery.Where(r => r.ReturnDate > periodStart.Value);
            if (upToDateTime.HasValue) purchaseReturnsQuery = purchaseReturnsQuery.Where(r => r.ReturnDate <= upToDateTime.Value);
            // Purchase returns use the same 0-based no-cashier match and the same mixed-payment
            // rule as purchases.
            purchaseReturnsQuery = targetUserId.HasValue ? purchaseReturnsQuery.Where(r => r.UserId == targetUserId.Value) : purchaseReturnsQuery.Where(r => r.UserId == 0);
            summary.TotalCashPurchaseReturns = (await purchaseReturnsQuery.Select(r => r.PaymentMethod == "متعدد" ? r.CashAmount : r.TotalAmount).ToListAsync()).Sum();

            // Old debts count only when both the transaction type and the payment method match,
            // and they add their full Amount.
            var oldDebtsQuery = _context.CustomerTransactions.AsNoTracking().Where(t => t.TransactionType == "دين قديم" && t.PaymentMethod == "نقدي");
            if (periodStart.HasValue) oldDebtsQuery = oldDebtsQuery.Where(t => t.TransactionDate > periodStart.Value);
            if (upToDateTime.HasValue) oldDebtsQuery = oldDebtsQuery.Where(t => t.TransactionDate <= upToDateTime.Value);
            oldDebtsQuery = targetUserId.HasValue ? oldDebtsQuery.Where(t => t.UserId == targetUserId.Value) : oldDebtsQuery.Where(t => t.UserId == null);
            summary.TotalCashOldDebts = (await oldDebtsQuery.Select(t => t.Amount).ToListAsync()).Sum();

            // SessionSupplierCashPayments applies the window and cashier filters. Mixed payments
            // then contribute only their CashAmount.
            summary.TotalSupplierPayments = (await SessionSupplierCashPayments(periodStart, upToDateTime, targetUserId)
                .Select(t => t.PaymentMethod == "متعدد" ? t.CashAmount : t.Amount)
                .ToListAsync()).Sum();

            // Drawer adjustments are summed exactly as stored, so any sign on an Amount carries
            // straight into the total.
            summary.TotalDrawerAdjustments = (await DrawerLedger.CashNowIn(_context, periodStart, upToDateTime, targetUserId).Select(a => a.Amount).ToListAsync()).Sum();

            return summary;
        }
    }
}
