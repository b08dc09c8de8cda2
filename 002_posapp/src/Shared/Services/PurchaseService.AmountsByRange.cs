/*
 * Filters purchases to whole calendar days, sums their totals per hour when the range is a single
 * day and per day otherwise, and returns the buckets in time order.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Models;

namespace pos_app.Shared.Services
{
    /// <summary>خدمة فواتير الشراء.</summary>
    public partial class PurchaseService : IPurchaseService
    {
        public async Task<List<(DateTime Day, decimal Amount)>> GetPurchaseAmountsByRangeAsync(DateTime? fromDate, DateTime? toDate)
        {
            IQueryable<Purchase> q = _context.Purchases.AsNoTracking().AsQueryable();
            DateTime? from = fromDate?.Date;
            // The end date is cut to midnight and moved one day on, so purchases at any time on
            // that last day still match the strict less-than filter below.
            DateTime? toExclusive = toDate?.Date.AddDays(1);
            if (from.HasValue)
                q = q.Where(p => p.PurchaseDate >= from.Value);

            if (toExclusive.HasValue)
                q = q.Where(p => p.PurchaseDate < toExclusive.Value);

            // Both bounds are whole days, so the span is a whole number of days: equal from and to
            // dates give 1, adjacent dates give 2, and only the first uses hourly buckets.
            bool singleDayish = toExclusive.HasValue && from.HasValue &&
                               (toExclusive.Value - from.Value).TotalDays <= 1.5;
            if (singleDayish)
            {
                var hourly = await q.GroupBy(p => new { p.PurchaseDate.Year, p.PurchaseDate.Month, p.PurchaseDate.Day, p.PurchaseDate.Hour })
                    .Select(g => new { g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, Amount = g.Sum(x => (double)x.TotalAmount) })
                    .ToListAsync();
                // Each hour bucket becomes a DateTime at that hour's start, and sorting happens in
                // memory after the query returns.
                return hourly.Select(h => (new DateTime(h.Year, h.Month, h.Day, h.Hour, 0, 0), (decimal)h.Amount))
                    .OrderBy(x => x.Item1)
                    .ToList();
            }

            // Open-ended ranges, or ranges of two days or more, fall through to one bucket per
            // calendar day.
            var daily = await q.GroupBy(p => new { p.PurchaseDate.Year, p.PurchaseDate.Month, p.PurchaseDate.Day })
                .Select(g => new { g.Key.Year, g.Key.Month, g.Key.Day, Amount = g.Sum(x => (double)x.TotalAmount) })
                .ToListAsync();
            return daily.Select(d => (new DateTime(d.Year, d.Month, d.Day), (decimal)d.Amount))
                .OrderBy(x => x.Item1)
                .ToList();
        }
    }
}
