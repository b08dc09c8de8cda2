/*
 * Builds sales reports from Sales and SaleItems: hourly totals with invoice counts, an invoice
 * total for a time window, and an estimated cost of goods sold. Date filters keep whole days, from
 * midnight of the start date up to, but not including, midnight after the end date. Amounts are
 * summed as double in the query and converted back to decimal.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Models;

namespace pos_app.Shared.Services;

public partial class SalesService : ISalesService
{
    public async Task<List<SalesHourCell>> GetSalesHourMatrixAsync(DateTime? fromDate, DateTime? toDate)
    {
        IQueryable<Sale> qry = _context.Sales.AsNoTracking().AsQueryable();
        DateTime? from = fromDate?.Date;
        // Example: a toDate at 14:30 on the 5th gives midnight on the 6th, so every sale on the
        // 5th is kept.
        DateTime? toExclusive = toDate?.Date.AddDays(1);
        if (from != null) qry = qry.Where(s => s.SaleDate >= from.Value);
        if (toExclusive != null) qry = qry.Where(s => s.SaleDate < toExclusive.Value);
        // Grouping runs in the database and returns one row per hour that has sales; hours without
        // sales get no cell.
        var raw = await qry
            .GroupBy(s => new { Year = s.SaleDate.Year, Month = s.SaleDate.Month, Day = s.SaleDate.Day, Hour = s.SaleDate.Hour })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                g.Key.Day,
                g.Key.Hour,
                Amount = g.Sum(x => (double)x.TotalAmount),
                Invoices = g.Count()
            })
            .ToListAsync();
        // Rounding to three places and ordering by day then hour happen in memory.
        return raw
            .Select(r => new SalesHourCell(
                new DateTime(r.Year, r.Month, r.Day),
                r.Hour,
                Math.Round((decimal)r.Amount, 3),
                r.Invoices,
                0m))
            .OrderBy(c => c.Day)
            .ThenBy(c => c.Hour)
            .ToList();
    }

    private async Task<decimal> GetEstimatedCogsAsync(DateTime? fromDate, DateTime? toDate)
    {
        await EnsureSaleItemPackagingColumnsAsync();
        var q = _context.SaleItems.AsNoTracking().AsQueryable();
        q = q.Include(si => si.Sale);
        if (fromDate != null)
        {
            DateTime from = fromDate.Value.Date;
            q = q.Where(si => si.Sale.SaleDate >= from);
        }

        if (toDate != null)
        {
            DateTime toExclusive = toDate.Value.Date.AddDays(1);
            q = q.Where(si => si.Sale.SaleDate < toExclusive);
        }

        // A null result from the SQL Server query falls through to the in-memory sum below.
        if (_context.Database.IsSqlServer())
        {
            var scalar = await ExecuteDecimalScalarAsync(
                @"SELECT SUM(si.PurchasePrice * CAST(si.Quantity * si.PackagingUnits AS decimal(18,3)))
                      FROM SaleItems si INNER JOIN Sales s ON s.Id = si.SaleId
                      WHERE (@from IS NULL OR s.SaleDate >= @from) AND (@to IS NULL OR s.SaleDate < @to)",
                fromDate, toDate);
            if (scalar != null)
                return scalar.Value;
        }

        // Only three columns are loaded; an empty range sums to 0.
        var rows = await q.Select(si => new { si.Quantity, si.PackagingUnits, si.PurchasePrice })
            .ToListAsync();
        return rows.Sum(si => si.PurchasePrice * (decimal)(si.Quantity * si.PackagingUnits));
    }

    public async Task<decimal> GetSalesTotalBetweenAsync(DateTime from, DateTime toExclusive)
    {
        // Both bounds are used exactly as given, with no truncation to whole days.
        double sum = await _context.Sales.AsNoTracking()
            .Where(s => s.SaleDate >= from && s.SaleDate < toExclusive)
            .SumAsync(s => (double)s.TotalAmount);
        return Math.Round((decimal)sum, 3);
    }
}
