/*
 * Builds one row per active product from pulse data, profit ranks and phone order positions, then
 * replaces the whole ProductPulses table with these rows in one transaction.
 * TryWriteInNewScopeAsync is the throttled entry point: it skips the write if the last successful
 * write was under MinIntervalSeconds ago or another write holds the gate. Otherwise it opens its
 * own DI scope, gets phone orders from PhoneOrdersAsync and passes them to WriteAsync. WriteAsync
 * can also be called directly with a caller's context, and then no throttling or gating applies.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// Выгружает аналитику по всем активным товарам (статус, ранг прибыли,
    /// скорость продаж, покрытие, порядок заказов) в таблицу
    /// <c>ProductPulses</c> для телефонной панели.
    ///
    /// Транзакционно: удалить ВСЕ → вставить партиями по 100.
    /// Одновременно выполняется не более одной записи.
    /// </summary>
    public static class ProductPulseSnapshotService
    {
        /// <summary>Не чаще одного снимка за этот интервал (если не force).</summary>
        public const int MinIntervalSeconds = 120;
        /// <summary>
        /// Time of the last successful snapshot. It is set only after WriteAsync returns, so a
        /// failed write does not start the interval and the next call retries at once. It starts at
        /// MinValue so the first call always passes the interval check.
        /// </summary>
        private static DateTime _lastWrite = DateTime.MinValue;
        /// <summary>
        /// Single-slot gate. WaitAsync(0) does not wait, so a call that arrives while a write runs
        /// returns at once instead of queuing.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim Gate = new(1, 1);

        /// <param name="force">true — записать снимок независимо от интервала.</param>
        public static async Task TryWriteInNewScopeAsync(
            Dictionary<int, ProductPulse> pulse,
            Dictionary<int, int> ranks,
            HashSet<int> shortages,
            ExpectationSet expect,
            bool force = false)
        {
            // Example: with the last write at 10:00:00, a call at 10:01:30 sees 90 seconds, which
            // is under 120, so it returns. force skips this check but not the gate.
            if (!force && (DateTime.Now - _lastWrite).TotalSeconds < MinIntervalSeconds) return;
            // This runs after the interval check, so throttled calls never touch the gate. The
            // Release in finally is reached only after a successful WaitAsync.
            if (!await Gate.WaitAsync(0)) return; // уже идёт — не накладываемся
            try
            {
                // A fresh scope gives this write its own DbContext and services, and they are
                // disposed when the method ends.
                using var scope = App.ServiceProvider.CreateScope();
                var ctx = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                // Orders are fetched separately: on failure they come back as
                // null and the pulses still go out with 0/0 orders.
                var orders = await PhoneOrdersAsync(
                    scope.ServiceProvider, pulse, ranks, shortages, expect);
                // now is left null, so WriteAsync stamps ComputedAt with its own DateTime.Now. Any
                // exception, including a failed transaction, is swallowed below and leaves
                // _lastWrite unchanged.
                await WriteAsync(ctx, pulse, ranks, null, orders);
                _lastWrite = DateTime.Now;
            }
            catch (Exception) { }
            finally { Gate.Release(); }
        }

        /// <summary>Fresh read of all products through IProductService, with
        /// the pulse fields applied, then mapped to the phone ordering.
        /// null on failure.</summary>
        private static async Task<Dictionary<int, (int Overall, int Lens)>> PhoneOrdersAsync(
            IServiceProvider provider,
            Dictionary<int, ProductPulse> pulse,
            Dictionary<int, int> ranks,
            HashSet<int> shortages,
            ExpectationSet expect)
        {
            // Any failure in loading, applying or ordering returns null. WriteAsync then writes
            // 0/0 orders for every product.
            try
            {
                var svc = provider.GetRequiredService<IProductService>();
                var all = await svc.GetAllProductsAsync();
                var now = DateTime.Now;
                // The same now.Date goes to both calls, so the applied fields and the ordering use
                // the same day.
                Helpers.ProductPulseFields.Apply(all, pulse, shortages, ranks, expect, now.Date);
                return StatusOrderRule.PhoneOrders(all, expect.Any, now.Date);
            }
            catch (Exception) { return null; }
        }

        /// <param name="ctx">Контекст БД (SQLite или SQL Server).</param>
        /// <param name="pulse">Данные пульса по товарам; для товара без записи
        /// статус считается по его собственным полям.</param>
        public static async Task<int> WriteAsync(
            AppDbContext ctx,
            Dictionary<int, ProductPulse> pulse,
            Dictionary<int, int> ranks,
            DateTime? now = null,
            Dictionary<int, (int Overall, int Lens)> orders = null)
        {
            // now0 becomes every row's ComputedAt, and its midnight (today) is the date passed to
            // all pulse calculations.
            var now0 = now ?? DateTime.Now;
            var today = now0.Date;

            // SQL Server: даты — литералы ISO 8601 с разделителем 'T'
            // ('yyyy-MM-ddTHH:mm:ss'), не зависящие от языка сессии.
            // SQLite: текст 'yyyy-MM-dd HH:mm:ss'.
            var isSql = ctx.Database.IsSqlServer();

            // Only active products get rows. Because the table is cleared first, inactive products
            // drop out of the snapshot.
            var snapshots = await ctx.Products.AsNoTracking()
                .Where(p => p.IsActive)
                .Select(p => new { p.Id, p.Quantity, p.MinimumQuantity,
                    p.CreatedAt, p.SalePrice, p.PurchasePrice })
                .ToListAsync();

            // Числа — с инвариантной культурой: десятичный разделитель
            // и знак минуса не должны зависеть от локали.
            var inv = CultureInfo.InvariantCulture;
            // Non-finite values such as NaN or infinity become "0". For example, 2.34567 becomes
            // "2.346" and 5.0 becomes "5", since trailing zeros are dropped.
            string D(double v) => double.IsFinite(v)
                ? Math.Round(v, 3).ToString("0.###", inv) : "0";
            string M(decimal v) => Math.Round(v, 3).ToString("0.###", inv);
            // A null date becomes the unquoted SQL keyword NULL.
            string Dt(DateTime? d) => d == null ? "NULL"
                : $"'{d.Value.ToString(isSql ? "yyyy-MM-ddTHH:mm:ss" : "yyyy-MM-dd HH:mm:ss")}'";
            // Single quotes are doubled so that a value like O'x stays one literal. The N prefix
            // makes the literal Unicode on SQL Server.
            string Str(string s) => (isSql ? "N'" : "'") + s.Replace("'", "''") + "'";

            var rows = new List<string>(snapshots.Count);
            foreach (var x in snapshots)
            {
                pulse.TryGetValue(x.Id, out var pp);
                // Without a pulse record, the status facts come only from the product's own
                // columns. All pulse-derived numbers below then fall back to 0, and both sale
                // dates become NULL.
                var f = pp == null
                        ? new StatusFacts { Quantity = x.Quantity, MinimumQuantity = x.MinimumQuantity,
                                            CreatedAt = x.CreatedAt, SalePrice = x.SalePrice,
                                            PurchasePrice = x.PurchasePrice }
                        : pp.Facts(x.Quantity, x.MinimumQuantity, x.CreatedAt,
                                   x.SalePrice, x.PurchasePrice, today);
                var status = ProductStatusRule.Resolve(f, today);
                var rank = ranks.TryGetValue(x.Id, out var r) ? r : 0; // нет ранга → 0
                var dp = pp?.CoverDays(x.Quantity, today) ?? 0;
                var o = orders != null && orders.TryGetValue(x.Id, out var oo) ? oo : (Overall: 0, Lens: 0);

                // The order of the values here must match the column list in the INSERT below.
                rows.Add("(" + string.Join(", ",
                    x.Id.ToString(inv),
                    Str(status),
                    rank.ToString(inv),
                    D(pp?.RankScore(today, x.Quantity, x.SalePrice, x.PurchasePrice) ?? 0),
                    D(pp?.LostPerCycle(x.Quantity, today) ?? 0),
                    D(pp?.DailyProfit(today, x.Quantity) ?? 0),
                    D(pp?.DailyUnits(today, x.Quantity) ?? 0),
                    // Infinite cover is written as NULL.
                    double.IsPositiveInfinity(dp) ? "NULL" : D(dp),
                    D(pp?.AvailableDays(today, x.Quantity) ?? 0),
                    D(pp?.ForgottenRate() ?? 0),
                    (pp?.IsPromising(today, x.Quantity, x.SalePrice, x.PurchasePrice) == true) ? "1" : "0",
                    (pp?.SaleDays ?? 0).ToString(inv),
                    M(pp?.GrossProfit ?? 0),
                    o.Overall.ToString(inv),
                    o.Lens.ToString(inv),
                    Dt(pp?.LastSale),
                    Dt(pp?.LastPurchase),
                    Dt(now0)) + ")");
            }

            var conn = ctx.Database.GetDbConnection();
            // The connection is opened and closed here only if it was closed, so a connection the
            // caller opened stays open.
            var wasClosed = conn.State != System.Data.ConnectionState.Open;
            if (wasClosed) await conn.OpenAsync();
            try
            {
                // If any command fails, the transaction is disposed without a commit and rolled
                // back, so the previous snapshot stays in place.
                using var tx = await conn.BeginTransactionAsync();
                using (var clr = conn.CreateCommand())
                {
                    clr.Transaction = tx;
                    // The delete runs even when rows is empty, and in that case the table ends up
                    // empty.
                    clr.CommandText = "DELETE FROM ProductPulses";
                    await clr.ExecuteNonQueryAsync();
                }
                // Example: 250 rows give offsets 0, 100 and 200, which means batches of 100, 100
                // and 50.
                for (int off = 0; off < rows.Count; off += 100)
                {
                    using var ins = conn.CreateCommand();
                    ins.Transaction = tx;
                    ins.CommandText = new StringBuilder(
                            "INSERT INTO ProductPulses (")
                        .Append("ProductId, Status, ProfitRank, RankScore, PurchasePriority, ")
                        .Append("DailyProfit, DailyUnits, CoverDays, AvailableDays, ForgottenRate, ")
                        .Append("IsPromising, SaleDaysRecent, ProfitRecent, OverallOrder, LensOrder, ")
                        .Append("LastSale, LastPurchase, ComputedAt")
                        .Append(") VALUES ")
                        .Append(string.Join(",\n", rows.Skip(off).Take(100)))
                        .ToString();
                    await ins.ExecuteNonQueryAsync();
                }
                await tx.CommitAsync();
            }
            finally { if (wasClosed) await conn.CloseAsync(); }

            // Returns the number of rows inserted, which equals the number of active products
            // read.
            return rows.Count;
        }
    }
}
