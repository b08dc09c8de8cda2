/*
 * Produces four net money figures for an optional inclusive date range and an optional employee:
 * sales minus returns, purchases minus purchase returns, customer balance minus supplier balance,
 * and sale line value minus return line value. Each public method opens its own context and passes
 * it to a static calculator. The calculator builds filtered no-tracking queries, sums each side in
 * the database as double, rounds each sum to three decimals and then subtracts. Customer-facing
 * and supplier-facing queries treat an employee id of 0 differently.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;

namespace pos_app.Shared.Services
{
    public class InvoiceTotalsService : IInvoiceTotalsService
    {
        /// <summary>
        /// Creates a short-lived context per call, so calls to this service never share one
        /// context.
        /// </summary>
        private readonly IDbContextFactory<AppDbContext> _contextFactory;

        public InvoiceTotalsService(IDbContextFactory<AppDbContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        public async Task<decimal> GetSalesNetTotalAsync(System.DateTime? fromDate, System.DateTime? toDate, int? employeeUserId)
        {
            // The context lives only for this call, and the calculator awaits its queries one
            // after another on it.
            using var ctx = await _contextFactory.CreateDbContextAsync();
            return await CalcSalesNetAsync(ctx, fromDate, toDate, employeeUserId);
        }

        public async Task<decimal> GetPurchasesNetTotalAsync(System.DateTime? fromDate, System.DateTime? toDate, int? employeeUserId)
        {
            using var ctx = await _contextFactory.CreateDbContextAsync();
            return await CalcPurchasesNetAsync(ctx, fromDate, toDate, employeeUserId);
        }

        public async Task<decimal> GetDebtsNetTotalAsync(System.DateTime? fromDate, System.DateTime? toDate, int? employeeUserId)
        {
            using var ctx = await _contextFactory.CreateDbContextAsync();
            return await CalcDebtsNetAsync(ctx, fromDate, toDate, employeeUserId);
        }

        public async Task<decimal> GetSoldProductsNetTotalAsync(System.DateTime? fromDate, System.DateTime? toDate, int? employeeUserId)
        {
            using var ctx = await _contextFactory.CreateDbContextAsync();
            return await CalcSoldProductsNetAsync(ctx, fromDate, toDate, employeeUserId);
        }

        /// <summary>
        /// GroupBy on a constant key folds all rows into one group, so the sum runs in the
        /// database. When no rows match there is no group, and FirstOrDefaultAsync yields 0, so an
        /// empty range totals 0. The double is converted to decimal and rounded to three places
        /// with Math.Round's default to-even midpoint rule.
        /// </summary>
        private static async Task<decimal> SumDoublesAsync(IQueryable<double> values)
        {
            // علشان نفس الطريقة SQLite-SUM المستخدمة في التطبيق (مش decimal بدقة أعلى)
            return System.Math.Round((decimal)(await values.GroupBy(_ => 1).Select(g => g.Sum()).FirstOrDefaultAsync()), 3);
        }

        private static async Task<decimal> CalcSalesNetAsync(AppDbContext ctx, System.DateTime? fromDate, System.DateTime? toDate, int? employeeUserId)
        {
            // from is midnight of fromDate. toEx is midnight after toDate and is used as an
            // exclusive bound, so a toDate with any time of day still keeps every record on that
            // calendar day.
            var from = fromDate?.Date;
            var toEx = toDate?.Date.AddDays(1);

            var q = ctx.Sales.AsNoTracking().AsQueryable();
            if (from != null) q = q.Where(s => s.SaleDate >= from.Value);
            if (toEx != null) q = q.Where(s => s.SaleDate < toEx.Value);
            // null applies no employee filter, 0 selects only rows with no UserId, and any other
            // value selects that user's rows.
            if (employeeUserId.HasValue)
            {
                if (employeeUserId.Value != 0)
                    q = q.Where(s => s.UserId == employeeUserId.Value);
                else
                    q = q.Where(s => s.UserId == null);
            }

            var sales = await SumDoublesAsync(q.Select(s => (double)s.TotalAmount));

            var rq = ctx.Returns.AsNoTracking().AsQueryable();
            if (from != null) rq = rq.Where(r => r.ReturnDate >= from.Value);
            if (toEx != null) rq = rq.Where(r => r.ReturnDate < toEx.Value);
            if (employeeUserId.HasValue)
            {
                if (employeeUserId.Value != 0)
                    rq = rq.Where(r => r.UserId == employeeUserId.Value);
                else
                    rq = rq.Where(r => r.UserId == null);
            }
            var returns = await SumDoublesAsync(rq.Select(r => (double)r.TotalAmount));

            // Each side was rounded before subtracting. For example, 100.1234 in sales and 20.0004
            // in returns give 100.123 - 20.000 = 80.123.
            return sales - returns;
        }

        private static async Task<decimal> CalcPurchasesNetAsync(AppDbContext ctx, System.DateTime? fromDate, System.DateTime? toDate, int? employeeUserId)
        {
            var from = fromDate?.Date;
            var toEx = toDate?.Date.AddDays(1);

            var q = ctx.Purchases.AsNoTracking().AsQueryable();
            if (from != null) q = q.Where(p => p.PurchaseDate >= from.Value);
            if (toEx != null) q = q.Where(p => p.PurchaseDate < toEx.Value);
            // There is no zero case here, so 0 matches only rows whose UserId equals 0, not rows
            // without a user.
            if (employeeUserId.HasValue) q = q.Where(p => p.UserId == employeeUserId.Value);
            decimal purchases = await SumDoublesAsync(q.Select(p => (double)p.TotalAmount));

            var rq = ctx.PurchaseReturns.AsNoTracking().AsQueryable();
            if (from != null) rq = rq.Where(r => r.ReturnDate >= from.Value);
            if (toEx != null) rq = rq.Where(r => r.ReturnDate < toEx.Value);
            if (employeeUserId.HasValue) rq = rq.Where(r => r.UserId == employeeUserId.Value);
            decimal returns = await SumDoublesAsync(rq.Select(r => (double)r.TotalAmount));

            return purchases - returns;
        }

        /// <summary>
        /// The same return label is requested from both ledgers and netted separately in each. The
        /// arrays below decide which labels count as debt and which as payment on each side.
        /// </summary>
        private const string RetType = "مرتجع آجل";
        private static readonly string[] CustDebtTypes = { "آجل", "بيع آجل", "دين قديم" };
        private static readonly string[] CustPayTypes = { "سداد", "سداد نقدي", "سداد خدمات", "سداد متعدد" };
        private static readonly string[] SupDebtTypes = { "شراء آجل", "دين قديم" };
        private static readonly string[] SupPayTypes = { "سداد", "سداد نقدي", "سداد خدمات", "سداد متعدد" };

        /// <summary>
        /// Runs in memory over totals already grouped by type. Group keys are distinct, so each
        /// type is added at most once, and listed types with no rows contribute 0.
        /// </summary>
        internal static decimal Net(System.Collections.Generic.List<(string Type, double Total)> groups, string[] types) =>
            System.Math.Round((decimal)groups.Where(g => types.Contains(g.Type)).Sum(g => g.Total), 3);

        private static async Task<decimal> CalcDebtsNetAsync(AppDbContext ctx, System.DateTime? fromDate, System.DateTime? toDate, int? employeeUserId)
        {
            var from = fromDate?.Date;
            var toEx = toDate?.Date.AddDays(1);

            // Only these labels are fetched, so other transaction types never reach the totals.
            var custWanted = CustDebtTypes.Concat(CustPayTypes).Append(RetType).ToArray();
            var cq = ctx.CustomerTransactions.AsNoTracking().Where(t => custWanted.Contains(t.TransactionType));
            if (from != null) cq = cq.Where(t => t.TransactionDate >= from.Value);
            if (toEx != null) cq = cq.Where(t => t.TransactionDate < toEx.Value);
            if (employeeUserId.HasValue)
            {
                if (employeeUserId.Value != 0)
                    cq = cq.Where(t => t.UserId == employeeUserId.Value);
                else
                    cq = cq.Where(t => t.UserId == null);
            }
            var customerGroups = await cq.GroupBy(t => t.TransactionType)
                .Select(g => new { Type = g.Key, Total = g.Sum(t => (double)t.Amount) }).ToListAsync();

            var supWanted = SupDebtTypes.Concat(SupPayTypes).Append(RetType).ToArray();
            var sq = ctx.SupplierTransactions.AsNoTracking().Where(t => supWanted.Contains(t.TransactionType));
            if (from != null) sq = sq.Where(t => t.TransactionDate >= from.Value);
            if (toEx != null) sq = sq.Where(t => t.TransactionDate < toEx.Value);
            // Supplier rows use the plain comparison, so 0 matches UserId 0 rather than rows
            // without a user.
            if (employeeUserId.HasValue)
                sq = sq.Where(t => t.UserId == employeeUserId.Value);
            var supplierGroups = await sq.GroupBy(t => t.TransactionType)
                .Select(g => new { Type = g.Key, Total = g.Sum(t => (double)t.Amount) }).ToListAsync();

            // Anonymous results become tuples to match Net's parameter type.
            var c = customerGroups.Select(g => (g.Type, g.Total)).ToList();
            var s = supplierGroups.Select(g => (g.Type, g.Total)).ToList();

            decimal customerDebt = Net(c, CustDebtTypes);
            decimal customerRet = Net(c, new[] { RetType });
            decimal customerPay = Net(c, CustPayTypes);
            decimal supplierDebt = Net(s, SupDebtTypes);
            decimal supplierRet = Net(s, new[] { RetType });
            decimal supplierPay = Net(s, SupPayTypes);

            // Each ledger nets to debt minus returns minus payments. For example, customer 500 -
            // 50 - 200 = 250 and supplier 300 - 0 - 100 = 200 give a result of 50.
            decimal customerNet = customerDebt - customerRet - customerPay;
            decimal supplierNet = supplierDebt - supplierRet - supplierPay;
            return customerNet - supplierNet;
        }

        private static async Task<decimal> CalcSoldProductsNetAsync(AppDbContext ctx, System.DateTime? fromDate, System.DateTime? toDate, int? employeeUserId)
        {
            var from = fromDate?.Date;
            var toEx = toDate?.Date.AddDays(1);

            // صافي المنتجات المباعة = بنود الفواتير خالص المرتجعات.
            var sq = ctx.SaleItems.AsNoTracking().AsQueryable();
            // These filters go through the Sale navigation, so the date and user come from the
            // parent invoice, not the line.
            if (from != null) sq = sq.Where(si => si.Sale.SaleDate >= from.Value);
            if (toEx != null) sq = sq.Where(si => si.Sale.SaleDate < toEx.Value);
            if (employeeUserId.HasValue)
            {
                if (employeeUserId.Value != 0)
                    sq = sq.Where(si => si.Sale.UserId == employeeUserId.Value);
                else
                    sq = sq.Where(si => si.Sale.UserId == null);
            }
            // Each line is worth quantity times price minus its discount share, for example 3 × 10
            // - 2 = 28. Return lines use the same formula.
            var sales = await SumDoublesAsync(sq.Select(si => ((double)si.Quantity * (double)si.Price) - (double)si.DiscountShare));

            var riq = ctx.ReturnItems.AsNoTracking().AsQueryable();
            if (from != null) riq = riq.Where(ri => ri.Return.ReturnDate >= from.Value);
            if (toEx != null) riq = riq.Where(ri => ri.Return.ReturnDate < toEx.Value);
            if (employeeUserId.HasValue)
            {
                if (employeeUserId.Value != 0)
                    riq = riq.Where(ri => ri.Return.UserId == employeeUserId.Value);
                else
                    riq = riq.Where(ri => ri.Return.UserId == null);
            }
            var returns = await SumDoublesAsync(riq.Select(ri => ((double)ri.Quantity * (double)ri.Price) - (double)ri.DiscountShare));

            // As with the sales net, each side is rounded to three decimals before subtracting.
            return sales - returns;
        }
    }
}
