/*
 * Builds the sold-items report by reading invoice headers and invoice lines in two separate
 * no-tracking queries, both filtered by the same cashier and date rules. It then joins them in
 * memory through a dictionary keyed by sale id, on every provider. The result is one display row
 * per sold line, ordered newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using pos_app.Models;
using pos_app.Screens.Invoices.Models;
using Microsoft.EntityFrameworkCore;

namespace pos_app.Shared.Services
{
    public partial class SalesService : ISalesService
    {
        public async Task<List<SoldProductDisplayModel>> GetSaleItemsDisplayModelsAsync(int? userId = null, DateTime? fromDate = null, DateTime? toDate = null)
        {
            // نحصل على الفواتير العادية

            var from = fromDate.HasValue ? fromDate.Value.Date : (DateTime?)null;
            // The end date is widened to midnight of the following day and compared with a strict
            // less-than, so sales at any time on the last chosen day are still included.
            var toExclusive = toDate.HasValue ? toDate.Value.Date.AddDays(1) : (DateTime?)null;

            // ── الاستعلام الأول: جلب تفاصيل الفواتير (الرأس) ──
            var salesQuery = _context.Sales.AsNoTracking().AsQueryable();
            if (userId.HasValue)
            {
                // A userId of 0 selects sales with no cashier, a null userId applies no cashier
                // filter, and any other value matches that cashier exactly.
                if (userId.Value != 0)
                    salesQuery = salesQuery.Where(s => s.UserId == userId.Value);
                else
                    salesQuery = salesQuery.Where(s => s.UserId == null);
            }
            if (from.HasValue)
                salesQuery = salesQuery.Where(s => s.SaleDate >= from.Value);
            if (toExclusive.HasValue)
                salesQuery = salesQuery.Where(s => s.SaleDate < toExclusive.Value);

            // تحميل سريع للفواتير (بيانات خفيفة، بدون تحميل سطور الصنف)
            var salesData = await salesQuery.Select(s => new {
                s.Id, s.InvoiceNumber,
                CustomerName = s.Customer != null ? s.Customer.Name : "-",
                CustomerPhone = s.Customer != null ? s.Customer.Phone ?? "-" : "-",
                PaymentMethod = s.PaymentMethod == "خدمات" && s.Service != null ? s.Service.Name : s.PaymentMethod,
                RawPaymentMethod = s.PaymentMethod,
                ServiceName = s.Service != null ? s.Service.Name : null,
                s.SaleDate, s.UserId
            }).ToListAsync().ConfigureAwait(false);

            // Header fields are stored once per sale, so every item line of the same invoice can
            // look them up in constant time.
            var salesDict = new Dictionary<int, (string InvoiceNumber, string CustomerName, string CustomerPhone, string PaymentMethod, string RawPaymentMethod, string ServiceName, DateTime SaleDate, int? UserId)>(salesData.Count);
            foreach (var s in salesData)
            {
                salesDict[s.Id] = (s.InvoiceNumber, s.CustomerName, s.CustomerPhone, s.PaymentMethod, s.RawPaymentMethod, s.ServiceName, s.SaleDate, s.UserId);
            }

            // ── الاستعلام الثاني: جلب سطور الصنف محدودة (Projection) ──
            var itemsQuery = _context.SaleItems.AsNoTracking().AsQueryable();
            // These filters repeat the header filters through the Sale navigation, so only lines
            // of the matching invoices are loaded from the database.
            if (userId.HasValue)
            {
                if (userId.Value != 0)
                    itemsQuery = itemsQuery.Where(si => si.Sale.UserId == userId.Value);
                else
                    itemsQuery = itemsQuery.Where(si => si.Sale.UserId == null);
            }
            if (from.HasValue)
                itemsQuery = itemsQuery.Where(si => si.Sale.SaleDate >= from.Value);
            if (toExclusive.HasValue)
                itemsQuery = itemsQuery.Where(si => si.Sale.SaleDate < toExclusive.Value);

            // تحميل سريع لسطور الصنف (Projection لاختيار الحقول المطلوبة فقط لتقليل الرام والعبء)
            var itemsData = await itemsQuery.Select(si => new {
                si.Id, si.SaleId, si.ProductName, si.ProductBarcode, si.PackagingName, si.PackagingUnits, si.Quantity, si.Price, si.DiscountShare
            }).ToListAsync().ConfigureAwait(false);

            var models = new List<SoldProductDisplayModel>(itemsData.Count);
            foreach (var si in itemsData)
            {
                // An item line whose SaleId is not in the dictionary is dropped, because it has no
                // header values to show.
                if (salesDict.TryGetValue(si.SaleId, out var sd))
                {
                    models.Add(new SoldProductDisplayModel
                    {
                        Id = si.Id,
                        SaleId = si.SaleId,
                        InvoiceNumber = sd.InvoiceNumber,
                        ProductName = si.ProductName,
                        CustomerName = sd.CustomerName,
                        CustomerPhone = sd.CustomerPhone,
                        ProductBarcode = si.ProductBarcode,
                        PackagingName = si.PackagingName ?? "قطعة",
                        PackagingUnits = si.PackagingUnits,
                        Quantity = si.Quantity,
                        Price = si.Price,
                        Total = (decimal)si.Quantity * si.Price,
                        DiscountShare = si.DiscountShare,
                        PaymentMethod = sd.PaymentMethod,
                        RawPaymentMethod = sd.RawPaymentMethod,
                        ServiceName = sd.ServiceName,
                        DateTime = sd.SaleDate,
                        OperationType = "مبيعات",
                        UserId = sd.UserId
                    });
                }
            }

            // The comparison is reversed to sort by sale date descending; List.Sort is not stable,
            // so lines that share the same sale date may appear in any order.
            models.Sort((a, b) => b.DateTime.CompareTo(a.DateTime)); // الأحدث أولاً
            return models;
        }
    }
}
