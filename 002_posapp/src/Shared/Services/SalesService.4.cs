/*
 * Reports per-product sales from sale lines in two ways. The first totals quantity, revenue, cost
 * and profit over an optional date range and hour/day slice, merging lines under the identity that
 * BarcodeHistory.Map resolves from the whole product and variant catalogue. The second lists
 * quantity and average prices per barcode for an optional cashier and date range, leaving out
 * delivery-fee lines. Both read without change tracking, filter in the database and project only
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

                var identity = new BarcodeHistory.Map(
                    productRecords.Select(p => (p.Id, p.Barcode, p.IsActive)),
                    variantRecords.Select(v => (v.Id, v.ProductId, v.Barcode))
                );
                var productsCatalogById = productRecords.ToDictionary(p => p.Id);

                // Each distinct sold barcode is resolved once. Because the keys come from the same
                // lines that are grouped next, the lookups below always find an entry.
                var resolved = soldBarcodes.ToDictionary(b => b, b => identity.Resolve(b));

                // Lines are grouped by the first element of the resolved pair, so lines sold under
                // different barcodes that resolve to the same identity become one row.
                var grouped = lines.GroupBy(si =>
                    resolved.TryGetValue(si.ProductBarcode, out var entry)
                        ? entry.Item1
                        : si.ProductBarcode);

                // Quantity 12 with PackagingUnits 6 counts as 2. With Price 10, PurchasePrice 6,
                // DiscountShare 1 and Quantity 3, revenue is (10-1)*3=27, cost is 18 and profit is
                // (10-6-1)*3=9. Discount lowers revenue and profit but not cost.
                var results = grouped.Select(grp => new ProductSalesStatistics
                {
                    ProductBarcode = grp.Key,
                    ProductName = resolved.TryGetValue(grp.First().ProductBarcode, out var entry)
                        ? entry.Item2
                        : grp.First().ProductName,
                    TotalQuantity = grp.Sum(x => (decimal)x.Quantity / x.PackagingUnits),
                    TotalRevenue = grp.Sum(x => (x.Price - x.DiscountShare) * (decimal)x.Quantity),
                    TotalCost = grp.Sum(x => x.PurchasePrice * (decimal)x.Quantity),
                    TotalProfit = grp.Sum(x => (x.Price - x.PurchasePrice - x.DiscountShare) * (decimal)x.Quantity),
                    MinSaleDate = grp.Min(x => x.SaleDate),
                    MaxSaleDate = grp.Max(x => x.SaleDate)
                }).OrderByDescending(ps => ps.TotalProfit).ToList();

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
                    .Where(s => s.CashierId == userId.Value);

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

            // When a delivery customer with a positive pricing product id exists, lines priced by
            // that product with a pricing unit are dropped. Lines on that product with no unit are
            // kept. With no delivery customer, or an id of zero or less, nothing is excluded.
            var deliveryProductId = Models.DeliveryCustomer.Current?.PricingProductId;
            if (deliveryProductId is > 0)
                itemsQuery = itemsQuery.Where(si =>
                    si.PricingProductId != deliveryProductId || si.PricingUnitId == null);

            var items = await itemsQuery
                .Select(si => new
                {
                    si.ProductBarcode,

                    si.ProductName,
                    si.Quantity,

                    si.Price,

                    si.PurchasePrice,

                    si.PricingProductId,

                    si.PricingUnitId,
                    Sale = new
                    {
                        si.Sale.Id,

                        si.Sale.PaymentMethod,

                        si.Sale.SaleDate,

                        si.Sale.CashierName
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
                var avgPurchasePrice = group.Average(si => si.PurchasePrice);

                // The averages are plain per-line means, not weighted by quantity. Lines at 10×1
                // and 20×9 average to 15, not 19. Unit and product names are taken from the
                // group's first line only.
                soldProductsList.Add(new SoldProductDisplayModel
                {
                    ProductBarcode = group.Key,

                    ProductName = (MaterializationCoordinator.Identity.TryGetValue(
                                firstItem.ProductName, out var liveIdentity))
                        ? liveIdentity.Name
                        : firstItem.ProductName,
                    TotalQuantity = totalQuantity,
                    AvgPrice = avgPrice,
                    AvgPurchasePrice = avgPurchasePrice,

                    PricingUnitName = LocalProductService.Current.GetDisplayUnitName(
                        firstItem.PricingProductId,
                        firstItem.PricingUnitId,
                        firstItem.ProductName),

                    PricingProductName = !string.IsNullOrWhiteSpace(firstItem.Sale.CashierName)
                                         && firstItem.Sale.CashierName != "النظام"
                                         && firstItem.Sale.CashierName != "0"
                                         && long.TryParse(firstItem.Sale.CashierName, out var _)
                        ? firstItem.Sale.CashierName
                        : LocalProductService.Current.GetDisplayProductName(
                            firstItem.PricingProductId,
                            firstItem.ProductName)
                });
            }

            return soldProductsList;
        }
    }
}
