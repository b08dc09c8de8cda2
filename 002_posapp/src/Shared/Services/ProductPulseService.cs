/*
 * Reads the raw facts behind each product's "pulse": net sale profit, units and distinct sale days
 * over the ranking window, the last year and all time; first and last sales; the last delivery and
 * the last stock count; and the shop's own last sale. It also ranks products by the pulse's
 * RankScore, counts products per status through ProductStatusRule, and reads the stored sales
 * expectations. Read only. With a context factory every call opens its own context, so the
 * inventory screen can run the reads side by side; without one they share the given context.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// Every pulse comes from one full read of sales, returns, purchases and stock counts. Ranking
    /// and status counting reuse a pulse the caller passes in, so one read can feed both; if none
    /// is passed, they build their own.
    /// </summary>
    public sealed class ProductPulseService : IProductPulseService
    {
        private readonly AppDbContext _context;
        /// <summary>
        /// Without a factory every read uses the single context given, so callers should await each
        /// call before starting the next, because an EF Core context does not allow overlapping
        /// operations.
        /// </summary>
        private readonly IDbContextFactory<AppDbContext>? _contextFactory;

        public ProductPulseService(AppDbContext context, IDbContextFactory<AppDbContext>? contextFactory = null)
        {
            _context = context;
            _contextFactory = contextFactory;
        }

        /// <summary>
        /// Local calendar date, so all windows below start at local midnight and ignore the time of
        /// day.
        /// </summary>
        private static DateTime Today => DateTime.Now.Date;

        /// <summary>
        /// With a factory, each call gets a new context that is disposed when the call ends. The
        /// read must therefore finish its query (ToList or ToDictionary) inside the delegate.
        /// </summary>
        private async Task<T> ReadAsync<T>(Func<AppDbContext, Task<T>> read)
        {
            if (_contextFactory == null) return await read(_context);
            await using var db = await _contextFactory.CreateDbContextAsync();
            return await read(db);
        }

        /// <summary>
        /// Two maps keyed by product id: the stored expected daily sales, and the date of the first
        /// count that found stock. A count's time is CountedAt, or CreatedAt when that is null.
        /// </summary>
        public Task<ExpectationSet> GetExpectationsAsync() => ReadAsync(async db =>
        {
            var daily = await db.ProductExpectations.AsNoTracking()
                .Select(e => new { e.ProductId, e.ExpectedDailySales })
                .ToDictionaryAsync(e => e.ProductId, e => e.ExpectedDailySales);
            var counted = await db.InventoryAuditItems.AsNoTracking()
                .Where(i => i.ActualQuantity > 0)
                .GroupBy(i => i.ProductId)
                .Select(g => new { ProductId = g.Key, First = g.Min(i => i.CountedAt ?? i.CreatedAt) })
                .ToDictionaryAsync(x => x.ProductId, x => x.First.Date);
            return new ExpectationSet(daily, counted);
        });

        public Task<Dictionary<int, ProductPulse>> GetPulseAsync(int recentDays = 90) => ReadAsync(async db =>
        {
            var today = Today;
            // The window counts today. With recentDays 90 it starts 89 days back, so it covers 90
            // calendar days. A value of 0 or less becomes 1, which leaves only today.
            var windowStart = today.AddDays(-(Math.Max(1, recentDays) - 1));
            // 364 days back plus today gives 365 calendar days.
            var yearStart = today.AddDays(-364);

            // Every matching line is pulled into memory and grouped there. Line profit is (price −
            // purchase price − discount share) × quantity; for example (10 − 6 − 1) × 3 = 9. Lines
            // with no product, or a product id of 0 or less, are skipped.
            var sold = await db.SaleItems.AsNoTracking()
                .Where(i => i.ProductId != null && i.ProductId > 0)
                .Select(i => new
                {
                    ProductId = i.ProductId!.Value, i.Sale!.SaleDate, i.Quantity, i.PackagingUnits,
                    Profit = (i.Price - i.PurchasePrice - i.DiscountShare) * (decimal)i.Quantity,
                })
                .ToListAsync();
            var returned = await db.ReturnItems.AsNoTracking()
                .Where(i => i.ProductId > 0)
                .Select(i => new
                {
                    i.ProductId, i.Return!.ReturnDate,
                    Profit = (i.Price - i.PurchasePrice - i.DiscountShare) * (decimal)i.Quantity,
                })
                .ToListAsync();
            var purchased = await db.PurchaseItems.AsNoTracking()
                .Select(i => new { i.ProductId, i.Purchase!.PurchaseDate })
                .ToListAsync();
            var counts = await db.InventoryAuditItems.AsNoTracking()
                .GroupBy(i => i.ProductId)
                .Select(g => new { ProductId = g.Key, Last = g.Max(i => i.CountedAt ?? i.CreatedAt) })
                .ToListAsync();
            // The shop's latest sale over all products. It is stamped on every pulse Of creates,
            // including products that never sold.
            DateTime? shopLastSale = sold.Count > 0 ? sold.Max(s => s.SaleDate) : null;

            var map = new Dictionary<int, ProductPulse>();
            // Gets or creates a product's entry, so products that were only bought or counted
            // still appear in the map.
            ProductPulse Of(int id)
            {
                if (!map.TryGetValue(id, out var p))
                    map[id] = p = new ProductPulse { WindowDays = recentDays, ShopLastSale = shopLastSale };
                return p;
            }

            foreach (var g in sold.GroupBy(s => s.ProductId))
            {
                var p = Of(g.Key);
                p.ProfitAll = g.Sum(s => s.Profit);
                p.SaleDaysAll = g.Select(s => s.SaleDate.Date).Distinct().Count();
                p.FirstSaleAll = g.Min(s => s.SaleDate);
                var year = g.Where(s => s.SaleDate >= yearStart).ToList();
                p.ProfitYear = year.Sum(s => s.Profit);
                p.SaleDaysYear = year.Select(s => s.SaleDate.Date).Distinct().Count();
                var recent = g.Where(s => s.SaleDate >= windowStart).ToList();
                p.Profit = recent.Sum(s => s.Profit);
                p.SaleDays = recent.Select(s => s.SaleDate.Date).Distinct().Count();
                // Units count the pieces inside packs; a packaging count below 1 counts as 1. For
                // example, 2 packs of 12 give 24 units.
                p.Units = recent.Sum(s => s.Quantity * Math.Max(1, s.PackagingUnits));
                p.FirstSale = recent.Count > 0 ? recent.Min(s => s.SaleDate) : null;
                p.LastSale = recent.Count > 0 ? recent.Max(s => s.SaleDate) : null;
            }

            // Returns take their profit back from the periods they fall in.
            foreach (var g in returned.GroupBy(r => r.ProductId))
            {
                // Returns only lower profit; units and sale days stay as they were. A product that
                // has returns but no sales gets no entry, because TryGetValue is used here instead
                // of Of.
                if (!map.TryGetValue(g.Key, out var p)) continue;
                p.ProfitAll -= g.Sum(r => r.Profit);
                p.ProfitYear -= g.Where(r => r.ReturnDate >= yearStart).Sum(r => r.Profit);
                p.Profit -= g.Where(r => r.ReturnDate >= windowStart).Sum(r => r.Profit);
            }

            foreach (var g in purchased.GroupBy(x => x.ProductId))
            {
                var p = Of(g.Key);
                // LastPurchase is the latest purchase of all time. FirstPurchase looks only inside
                // the window and stays null when nothing was bought there.
                p.LastPurchase = g.Max(x => x.PurchaseDate);
                var recent = g.Where(x => x.PurchaseDate >= windowStart).ToList();
                p.FirstPurchase = recent.Count > 0 ? recent.Min(x => x.PurchaseDate) : null;
            }

            // Takes the latest count of any kind, including counts that found zero stock, unlike
            // the first-count date in GetExpectationsAsync.
            foreach (var c in counts)
                Of(c.ProductId).LastCount = c.Last;

            return map;
        });

        /// <summary>
        /// Rank 1 is the highest RankScore among active products. Products with a score of 0 or
        /// less, or with no pulse, get no rank. Ties go to the lower id; for example, ids 7, 2 and
        /// 9 with scores 5, 5 and 3 rank 2→1, 7→2, 9→3.
        /// </summary>
        public async Task<Dictionary<int, int>> GetProfitRanksAsync(Dictionary<int, ProductPulse>? pulse = null)
        {
            pulse ??= await GetPulseAsync();
            var today = Today;
            var products = await ActiveProductsAsync();
            var ranked = products
                .Select(p => (p.Id, Score: pulse.TryGetValue(p.Id, out var pp)
                    ? pp.RankScore(today, p.Quantity, p.SalePrice, p.PurchasePrice) : 0))
                .Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score).ThenBy(x => x.Id)
                .ToList();
            var ranks = new Dictionary<int, int>(ranked.Count);
            for (var i = 0; i < ranked.Count; i++) ranks[ranked[i].Id] = i + 1;
            return ranks;
        }

        /// <summary>
        /// Every active product gets one status from ProductStatusRule, and the statuses are
        /// tallied. With excludeZeroQty, products with no stock or negative stock are left out of
        /// the count.
        /// </summary>
        public async Task<StatusCounts> GetStatusCountsAsync(Dictionary<int, ProductPulse>? pulse = null, bool excludeZeroQty = false)
        {
            pulse ??= await GetPulseAsync();
            var today = Today;
            var counts = new Dictionary<string, int>();
            foreach (var p in await ActiveProductsAsync())
            {
                if (excludeZeroQty && p.Quantity <= 0) continue;
                // Without a pulse the facts come from the product's own columns, as the pulse
                // snapshot reads them.
                var facts = pulse.TryGetValue(p.Id, out var pp)
                    ? pp.Facts(p.Quantity, p.MinimumQuantity, p.CreatedAt, p.SalePrice, p.PurchasePrice, today)
                    : new StatusFacts { Quantity = p.Quantity, MinimumQuantity = p.MinimumQuantity,
                                        CreatedAt = p.CreatedAt, SalePrice = p.SalePrice, PurchasePrice = p.PurchasePrice };
                var status = ProductStatusRule.Resolve(facts, today);
                counts[status] = counts.TryGetValue(status, out var n) ? n + 1 : 1;
            }
            int Count(string status) => counts.TryGetValue(status, out var n) ? n : 0;
            // Only these ten status names reach the result. A status string outside them is
            // counted in the dictionary but shows up in no field.
            return new StatusCounts
            {
                Alive = Count(ProductStatusRule.StatusActive),
                New = Count(ProductStatusRule.StatusNew),
                Shortage = Count(ProductStatusRule.StatusShortage),
                Stagnant = Count(ProductStatusRule.StatusStagnant),
                Catalog = Count(ProductStatusRule.StatusCatalog),
                Trial = Count(ProductStatusRule.StatusTrial),
                ProbablyOut = Count(ProductStatusRule.StatusProbablyOut),
                RunningOut = Count(ProductStatusRule.StatusRunningOut),
                Forgotten = Count(ProductStatusRule.StatusForgotten),
                Loss = Count(ProductStatusRule.StatusLoss),
            }.ComputePercents();
        }

        private sealed record ProductFacts(int Id, double Quantity, double? MinimumQuantity, DateTime CreatedAt,
            decimal SalePrice, decimal PurchasePrice);

        /// <summary>
        /// Active products only, read without tracking and reduced to the columns the status and
        /// rank rules use.
        /// </summary>
        private Task<List<ProductFacts>> ActiveProductsAsync() => ReadAsync(db => db.Products.AsNoTracking()
            .Where(p => p.IsActive)
            .Select(p => new ProductFacts(p.Id, p.Quantity, p.MinimumQuantity, p.CreatedAt, p.SalePrice, p.PurchasePrice))
            .ToListAsync());
    }
}
