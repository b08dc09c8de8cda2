/*
 * Loads purchase invoices as display rows, newest first, with optional user and whole-day date
 * filters, then adds an item count and search text to each row. It runs up to three untracked
 * queries: the purchase headers projected straight into InvoiceDisplayModel, their items fetched
 * in one batch by the returned ids, and variant barcodes grouped per product. The results are
 * joined in memory, so the id list from the first query drives the other two.
 */
using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Screens.Invoices.Models;
using pos_app.Shared.Services.PurchaseEdit;
using pos_app.Shared.Services.DocumentDelete;

namespace pos_app.Shared.Services
{
    public partial class PurchaseService : IPurchaseService
    {
    private async Task<List<InvoiceDisplayModel>> GetPurchasesForInvoices(
    
    int? userId,
    DateTime? fromDate,
    DateTime? toDate)
        {
        var query = _context.Purchases
        .AsNoTracking()
        .AsQueryable();

        if (userId.HasValue)
        {
        query = query.Where(p => p.UserId == userId.Value);
        }

        if (fromDate.HasValue)
        {
        // Taking Date drops the time, so a fromDate of 14:30 still includes purchases from earlier
        // that day.
        var from = fromDate.Value.Date;
        query = query.Where(p => p.PurchaseDate >= from);
        }

        // مهم: عند الفلترة بتاريخ واحد (نفس اليوم) لازم toDate يكون شامل اليوم:
        // فعليا نخلي الفلتر: < اليوم+1 هذا الأفضل من DateTime المتطابق
        if (toDate.HasValue)
        {
        var to = toDate.Value.Date;
        // Example: a toDate of 5 March 10:00 becomes 6 March 00:00, and the strict less-than keeps
        // every purchase on 5 March.
        var toExclusive = to.AddDays(1);
        query = query.Where(p => p.PurchaseDate < toExclusive);
        }

        // The null checks on Supplier and Service cover purchases without those links.
        // PaymentMethod shows the service name only when the stored value matches the literal
        // below and a Service is linked. RawPaymentMethod always keeps the stored value.
        var purchases = await query
        .OrderByDescending(p => p.PurchaseDate)
        .Select(p => new InvoiceDisplayModel
        {
        Id = p.Id,
        InvoiceNumber = p.PurchaseNumber,

        CustomerName = p.Supplier != null ? p.Supplier.Name : "-",
        CustomerPhone = p.Supplier != null ? (p.Supplier.Phone ?? "-") : "-",
        CustomerType = "مورد",

        DateTime = p.PurchaseDate,

        PaymentMethod = (p.PaymentMethod == "خدمات" && p.Service != null)
        ? p.Service.Name
        : p.PaymentMethod,

        RawPaymentMethod = p.PaymentMethod,

        ServiceName = p.Service != null ? p.Service.Name : null,

        CashAmount = p.CashAmount,
        CreditAmount = p.CreditAmount,
        ServiceAmount = p.ServiceAmount,

        OperationType = "مشتريات",
        ProductCount = 0,
        TotalAmount = p.TotalAmount,
        ProductSearchText = string.Empty
        })
        .ToListAsync();

        // Returning early skips the item and variant queries when no purchase matched.
        if (purchases.Count == 0)
        return purchases;

        var purchaseIds = purchases.Select(p => p.Id).ToList();

        var rawItems = await _context.PurchaseItems
        .AsNoTracking()
        .Where(pi => purchaseIds.Contains(pi.PurchaseId))
        .Select(pi => new
        {
        pi.PurchaseId,
        pi.ProductName,
        pi.ProductBarcode,
        pi.ProductId,
        BaseBarcode = pi.Product != null ? pi.Product.Barcode : null
        })
        .ToListAsync();

        // Only positive product ids are looked up, so items whose ProductId is 0 or below get no
        // variant barcodes.
        var productIds = rawItems
        .Where(i => i.ProductId > 0)
        .Select(i => i.ProductId)
        .Distinct()
        .ToList();

        Dictionary<int, string> variantText;

        if (productIds.Count == 0)
        {
        variantText = new Dictionary<int, string>();
        }
        else
        {
        // Grouping by ProductId gives one space-joined barcode string per product, so each item
        // needs a single dictionary lookup.
        var variants = await _context.ProductVariants
        .AsNoTracking()
        .Where(v => productIds.Contains(v.ProductId))
        .GroupBy(v => v.ProductId)
        .Select(g => new
        {
        g.Key,
        Text = string.Join(
        " ",
        g.Select(v => v.Barcode)
        )
        })
        .ToDictionaryAsync(x => x.Key, x => x.Text);

        variantText = variants;
        }

        // Purchases with no items are missing from this dictionary and keep ProductCount 0 and
        // empty search text.
        var profilesByPurchase = rawItems
        .GroupBy(i => i.PurchaseId)
        .ToDictionary(g => g.Key, g => g.ToList());

        foreach (var p in purchases)
        {
        if (profilesByPurchase.TryGetValue(p.Id, out var items))
        {
        p.ProductCount = items.Count;

        p.ProductSearchText = string.Join(" ", items.Select(i =>
        {
        var baseBarcode = i.BaseBarcode;

        var variantBarcodes = i.ProductId > 0 && variantText.TryGetValue(i.ProductId, out var vb)
        ? vb
        : null;

        // Null parts interpolate as empty text and leave only extra spaces. The numeric product id
        // also becomes searchable.
        return $"{i.ProductName} {i.ProductBarcode} {i.ProductId} {baseBarcode} {variantBarcodes}";
        }));
        }
        }

        return purchases;
    }
    }
}
