/*
 * Reports per-product sales from sale lines in two ways. The first totals quantity, revenue, cost
 * and profit over an optional date range and hour/day slice, merging lines under the product their
 * barcode resolves to (the product's own barcode, else a variant's) across the whole catalogue. The
 * second lists quantity and average price per barcode for an optional cashier and date range. Both read without change tracking, filter in the database and project only
 * the columns they need. They then group and compute in memory after the rows are loaded.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using pos_app.Models;
using pos_app.Screens.Invoices;
using pos_app.Screens.Invoices.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.Diagnostics;


namespace pos_app.Shared.Services
{
    public partial class SalesService : ISalesService
    {
        /// <summary>
        /// Returns one row per resolved product, ordered by profit with the highest first. The from
        /// bound is inclusive and toExclusive is exclusive, so a day is queried as midnight to the
        /// next midnight; a null bound leaves that side open.
        /// </summary>
        internal async Task<List<ProductSalesStatistics>> GetProductSalesStatisticsClientSideAsync(
           DateTime? from,
           DateTime? toExclusive,
            SalesSlice? slice = null)
        {
            try
            {
                var q = _context.SaleItems
                    .AsNoTracking()
                    .AsQueryable();

                // Each filter is added only when its value is present, so with no arguments every
                // sale line is read.
                if (from.HasValue)
                    q = q.Where(si => si.Sale.SaleDate >= from.Value);
                if (toExclusive.HasValue)
                    q = q.Where(si => si.Sale.SaleDate < toExclusive.Value);
                // Hour and day of month are compared in SQL to cut the rows loaded. A slice with
                // Hour 14 keeps sales from 14:00 up to, but not including, 15:00.
                if (slice?.Hour is int sliceHour)
                    q = q.Where(si => si.Sale.SaleDate.Hour == sliceHour);
                if (slice?.DayOfMonth is int sliceDay)
                    q = q.Where(si => si.Sale.SaleDate.Day == sliceDay);

                // إسقاط في قاعدة البيانات ثم تجميع بعد تحميل الصفوف.
                var rows = await q.Select(si => new
                {
                    si.ProductBarcode,
                    si.ProductName,
                    si.Quantity,
                    si.PackagingUnits,
                    si.Price,
                    si.PurchasePrice,
                    si.DiscountShare,
                    si.Sale.SaleDate,
                    si.Id
                }).ToListAsync();

                // The slice's own Matches check runs again in memory on the loaded sale dates, so
                // any rule it holds beyond hour and day still applies. Without a slice, the loaded
                // rows are used as they are.
                var lines = slice != null
                    ? rows.Where(r => slice.Matches(r.SaleDate)).ToList()
                    : rows;

                var soldBarcodes = lines
                    .Select(si => si.ProductBarcode)
                    .Distinct()
                    .ToList();

                // Every product and variant is loaded, not only the sold ones, and all of them are
                // handed to the identity map.
                var productRecords = await _context.Products
                    .AsNoTracking()
                    .Select(p => new { p.Id, p.Barcode, p.Name, p.CategoryId, p.IsActive })
                    .ToListAsync();
                var variantRecords = await _context.ProductVariants
                    .AsNoTracking()
                    .Select(v => new { v.Id, v.ProductId, v.Barcode })
                    .ToListAsync();

                var productsCatalogById = productRecords.ToDictionary(p => p.Id);
                // A barcode resolves to its product (active first), or through a variant to the
                // variant's product; the pair is (product barcode, product name).
                var byBarcode = productRecords.OrderByDescending(p => p.IsActive).GroupBy(p => p.Barcode).ToDictionary(g => g.Key, g => g.First());
                var variantOwner = variantRecords.GroupBy(v => v.Barcode).ToDictionary(g => g.Key, g => g.First().ProductId);

                // Each distinct sold barcode is resolved once; barcodes no product or variant owns
                // stay out and group under their own barcode and line name.
                var resolved = soldBarcodes
                    .Select(b => (b, p: byBarcode.TryGetValue(b, out var bp) ? bp
                        : variantOwner.TryGetValue(b, out var pid) && productsCatalogById.TryGetValue(pid, out var vp) ? vp : null))
                    .Where(x => x.p != null)
                    .ToDictionary(x => x.b, x => (x.p!.Barcode, x.p.Name));

                // Lines are grouped by the first element of the resolved pair, so lines sold under
                // different barcodes that resolve to the same identity become one row.
                var grouped = lines.GroupBy(si =>
                    resolved.TryGetValue(si.ProductBarcode, out var entry)
                        ? entry.Item1
                        : si.ProductBarcode);

                // As on the server path: Quantity 2 with PackagingUnits 6 counts as 12 pieces, sales
                // are the pack Price times Quantity, cost the piece PurchasePrice times the pieces,
                // and DiscountShare is already the line's share, so it is summed as it is.
                var results = grouped.Select(grp => new ProductSalesStatistics
                {
                    Barcode = grp.Key,
                    ProductName = resolved.TryGetValue(grp.First().ProductBarcode, out var entry)
                        ? entry.Item2
                        : grp.First().ProductName,
                    CategoryId = byBarcode.TryGetValue(grp.Key, out var owner) ? owner.CategoryId : null,
                    QuantitySold = grp.Sum(x => x.Quantity * x.PackagingUnits),
                    TotalSales = grp.Sum(x => x.Price * (decimal)x.Quantity),
                    TotalDiscountShare = grp.Sum(x => x.DiscountShare),
                    TotalCost = grp.Sum(x => x.PurchasePrice * (decimal)(x.Quantity * x.PackagingUnits)),
                    LastSaleDate = grp.Max(x => x.SaleDate)
                }).OrderByDescending(ps => ps.TotalProfit).ToList();
                // Average piece prices from the sums, as the server path gives them.
                foreach (var r in results.Where(r => r.QuantitySold > 0))
                    (r.SalePrice, r.PurchasePrice) = (r.TotalSales / (decimal)r.QuantitySold, r.TotalCost / (decimal)r.QuantitySold);

                return results;
            }
            catch (Exception ex)
            {
                // The failure is logged, and the bare throw rethrows the same exception with its
                // stack trace.
                AppLog.Warn("Statistics", "فشل إحصاء الأصناف (المسار المحلي)", ex);
                throw;
            }
        }

        public async Task<List<SoldProductDisplayModel>> GetSoldProductsDisplayAsync(
            int? userId,
            DateTime? fromDate,
            DateTime? toDate)
        {
            // Unlike the statistics method, both bounds here are inclusive (<=).
            var invoiceStart = fromDate;
            var invoiceEnd = toDate;

            var itemsQuery = _context.SaleItems.AsNoTracking();

            if (userId.HasValue)
            {
                // The sale-id query is never materialized. EF Core composes it into the item query
                // as a subquery, so everything runs in one database round trip.
                var salesQuery = _context.Sales
                    .AsNoTracking()
                    .Where(s => s.UserId == userId.Value);

                if (invoiceStart.HasValue)
                    salesQuery = salesQuery.Where(s => s.SaleDate >= invoiceStart.Value);

                if (invoiceEnd.HasValue)
                    salesQuery = salesQuery.Where(s => s.SaleDate <= invoiceEnd.Value);

                var saleIds = salesQuery.Select(s => s.Id);
                itemsQuery = itemsQuery.Where(si => saleIds.Contains(si.SaleId));
            }
            else
            {
                // With no cashier and no dates, no sale filter is applied and every line is read.
                if (invoiceStart.HasValue || invoiceEnd.HasValue)
                {
                    var itemSaleIds = _context.Sales
                        .AsNoTracking()
                        .Where(sale =>
                            (!invoiceStart.HasValue || sale.SaleDate >= invoiceStart.Value) &&
                            (!invoiceEnd.HasValue || sale.SaleDate <= invoiceEnd.Value))
                        .Select(sale => sale.Id);
                    itemsQuery = itemsQuery.Where(si => itemSaleIds.Contains(si.SaleId));
                }
            }


            var items = await itemsQuery
                .Select(si => new
                {
                    si.ProductBarcode,

                    si.ProductName,
                    si.Quantity,

                    si.Price,

                    si.PurchasePrice,

                    si.PackagingName,
                    Sale = new
                    {
                        si.Sale.Id,

                        si.Sale.PaymentMethod,

                        si.Sale.SaleDate,

                        si.Sale.UserId
                    }
                })
                .ToListAsync();

            // Grouping here uses the stored barcode as it is, without history resolution, so the
            // old and new barcodes of one product appear as separate rows.
            var productGroups = items.GroupBy(si => si.ProductBarcode);

            var soldProductsList = new List<SoldProductDisplayModel>();

            foreach (var group in productGroups)
            {
                var firstItem = group.First();

                var totalQuantity = group.Sum(si => si.Quantity);
                var avgPrice = group.Average(si => si.Price);

                // The averages are plain per-line means, not weighted by quantity. Lines at 10×1
                // and 20×9 average to 15, not 19. Product and packaging names are taken from the
                // group's first line only.
                soldProductsList.Add(new SoldProductDisplayModel
                {
                    ProductBarcode = group.Key,

                    ProductName = firstItem.ProductName,
                    Quantity = totalQuantity,
                    Price = avgPrice,
                    PackagingName = firstItem.PackagingName ?? "قطعة",
                    UserId = firstItem.Sale.UserId
                });
            }

            return soldProductsList;
        }
    }
}
