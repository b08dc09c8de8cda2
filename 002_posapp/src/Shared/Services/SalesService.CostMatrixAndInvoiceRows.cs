/*
 * Totals the purchase cost of goods sold per day and hour, and builds newest-first invoice display
 * rows with product counts and product search text. Both methods turn the inclusive dates into a
 * half-open range that starts at midnight of fromDate and ends just before midnight after toDate.
 * Cost uses raw SQL on SQL Server and in-memory grouping elsewhere. Invoice rows come from the
 * LINQ queries below on every provider. Both methods read through the shared _context.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using pos_app.Shared.Helpers;
using pos_app.Screens.Invoices.Models;

namespace pos_app.Shared.Services
{
    public partial class SalesService : ISalesService
    {
        /// <summary>
        /// تكلفة المبيعات حسب الساعة (حسب وقت البيع Sale.SaleDate) في الفترة [from, to).
        /// </summary>
        public async Task<List<HourMoneyCell>> GetSalesCostHourMatrixAsync(
            DateTime? fromDate,
            DateTime? toDate)
        {
            // Times of day are dropped, and one day is added to the end, so every sale on toDate's
            // calendar day is counted. A toDate at 15:00 becomes an exclusive bound at the next
            // midnight.
            var from = fromDate?.Date;
            var toExclusive = toDate?.Date.AddDays(1);

            if (_context.Database.IsSqlServer())
            {
                // The SQL text always compares against both bounds, so a missing bound is replaced
                // by an extreme value. The lower value is the smallest one SQL Server's datetime
                // type accepts.
                var fromSql = from ?? new DateTime(1753, 1, 1);
                var toSql = toExclusive ?? new DateTime(9999, 1, 1);
                // The interpolated values become SQL parameters, not literal text. The aliases
                // must match CostRow's property names for the rows to map. Quantity times
                // PackagingUnits is cast to decimal(18,3) before it is multiplied by
                // PurchasePrice.
                var costRows = await _context.Database
                    .SqlQuery<CostRow>(
                        $"""
                        SELECT YEAR(s.SaleDate) AS [Year], MONTH(s.SaleDate) AS [Month], DAY(s.SaleDate) AS [Day], DATEPART(hour, s.SaleDate) AS [Hour],
                               SUM(si.PurchasePrice * CAST(si.Quantity * si.PackagingUnits AS decimal(18,3))) AS Cost
                        FROM SaleItems si
                        INNER JOIN Sales s ON s.Id = si.SaleId
                        WHERE s.SaleDate >= {fromSql} AND s.SaleDate < {toSql}
                        GROUP BY YEAR(s.SaleDate), MONTH(s.SaleDate), DAY(s.SaleDate), DATEPART(hour, s.SaleDate)
                        """)
                    .ToListAsync();

                // The day is rebuilt at midnight from its year, month and day parts, which gives
                // the same key shape as the LINQ path below.
                return costRows
                    .Select(r => new HourMoneyCell(new DateTime(r.Year, r.Month, r.Day), r.Hour, 0, r.Cost))
                    .OrderBy(c => c.Day)
                    .ThenBy(c => c.Hour)
                    .ToList();
            }

            // Every other provider loads only the four needed columns per sale item, then groups
            // them in memory.
            IQueryable<SaleItem> query = _context.SaleItems
                .AsNoTracking();

            if (from.HasValue)
                query = query.Where(si => si.Sale.SaleDate >= from.Value);
            if (toExclusive.HasValue)
                query = query.Where(si => si.Sale.SaleDate < toExclusive.Value);

            var items = await query
                .Select(si => new { si.Sale.SaleDate, si.Quantity, si.PackagingUnits, si.PurchasePrice })
                .ToListAsync();

            // Each cell's cost is PurchasePrice times the item's unit count. For example, Quantity
            // 2 with PackagingUnits 6 at PurchasePrice 1.5 adds 18 to that hour.
            var grouped = items
                .GroupBy(i => (Day: i.SaleDate.Date, Hour: i.SaleDate.Hour))
                .Select(g => new HourMoneyCell(
                    g.Key.Day,
                    g.Key.Hour,
                    0,
                    g.Sum(i => i.PurchasePrice * (decimal)(i.Quantity * i.PackagingUnits))))
                .OrderBy(c => c.Day)
                .ThenBy(c => c.Hour)
                .ToList();

            return grouped;
        }

        /// <summary>
        /// صفوف الفواتير للعرض، مع عدد المنتجات ونص البحث فيها.
        /// </summary>
        public async Task<List<InvoiceDisplayModel>> GetSalesDisplayModelsAsync(
            int? userId,
            DateTime? fromDate = null,
            DateTime? toDate = null)
        {
            // The provider-neutral query below produces the rows.
            var fallbackQuery = _context.Sales
                .AsNoTracking();

            if (userId.HasValue)
            {
                // A userId of 0 selects sales with no user, and a null userId applies no cashier
                // filter.
                fallbackQuery = userId.Value == 0
                    ? fallbackQuery.Where(s => s.UserId == null)
                    : fallbackQuery.Where(s => s.UserId == userId.Value);
            }

            if (fromDate.HasValue)
            {
                var from = fromDate.Value.Date;
                fallbackQuery = fallbackQuery.Where(s => s.SaleDate >= from);
            }
            if (toDate.HasValue)
            {
                var toExclusive = toDate.Value.Date.AddDays(1);
                fallbackQuery = fallbackQuery.Where(s => s.SaleDate < toExclusive);
            }

            // ProductCount and ProductSearchText start as placeholders. They are filled in from a
            // second query after this list loads.
            var list2 = await fallbackQuery
                .OrderByDescending(s => s.SaleDate)
                .Select(s => new InvoiceDisplayModel
                {
                    Id = s.Id,
                    InvoiceNumber = s.InvoiceNumber,
                    CustomerName = s.Customer != null ? s.Customer.Name : "-",
                    CustomerPhone = s.Customer != null ? (s.Customer.Phone ?? "-") : "-",
                    CustomerType = (s.CustomerId != null) ? "دائم" : "عادي",
                    DateTime = s.SaleDate,
                    PaymentMethod = s.PaymentMethod == "خدمات" && s.Service != null ? s.Service.Name : s.PaymentMethod,
                    RawPaymentMethod = s.PaymentMethod,
                    ServiceName = s.Service != null ? s.Service.Name : null,
                    OperationType = "مبيعات",
                    ProductCount = 0,
                    TotalAmount = s.TotalAmount,
                    CashAmount = s.CashAmount,
                    CreditAmount = s.CreditAmount,
                    ServiceAmount = s.ServiceAmount,
                    ProductSearchText = string.Empty
                })
                .ToListAsync();

            // Returning here skips the item query when no sales match.
            if (list2.Count == 0)
                return list2;

            var saleIds = list2.Select(s => s.Id).ToList();
            // One query loads the items of all listed sales by id, instead of running one query
            // per invoice.
            var saleItems = await _context.SaleItems
                .AsNoTracking()
                .Where(si => saleIds.Contains(si.SaleId))
                .Select(i => new { i.SaleId, i.ProductName, i.ProductBarcode, BaseBarcode = i.Product != null ? i.Product.Barcode : null })
                .ToListAsync();

            var saleItemsBySaleId = saleItems.GroupBy(i => i.SaleId).ToDictionary(g => g.Key, g => g.ToList());
            foreach (var item in list2)
            {
                // A sale with no items keeps a count of 0 and empty search text.
                if (saleItemsBySaleId.TryGetValue(item.Id, out var its))
                {
                    item.ProductCount = its.Count;
                    // Each item adds its name and barcode, plus the product's own barcode only
                    // when it differs. Name "Milk", barcode "111" and product barcode "222" give
                    // "Milk 111 222".
                    item.ProductSearchText = string.Join(" ", its.Select(i => i.ProductName + " " + i.ProductBarcode + (i.BaseBarcode != null && i.BaseBarcode != i.ProductBarcode ? " " + i.BaseBarcode : string.Empty)));
                }
            }

            return list2;
        }

    }
}
