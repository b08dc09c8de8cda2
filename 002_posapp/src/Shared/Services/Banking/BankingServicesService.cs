/*
 * Builds one combined list of service-account money movements over a date range, drawn from seven
 * document and transaction tables. GetMovementsAsync first loads every service name and username
 * into dictionaries. It then queries each table with the same date window and a payment-method or
 * transaction-type filter, reading only the columns it needs. Each row goes through the local Add,
 * which skips shares that are not positive, fills in names with fallbacks and puts the share in
 * the incoming or outgoing column. The merged list is sorted newest first, with ties ordered by
 * document number.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;

namespace pos_app.Shared.Services.Banking;

/// <summary>
/// الخدمات البنكية: كشف حركات الخدمات خلال فترة زمنية (وارد وصادر لكل خدمة).
/// </summary>
public sealed class BankingServicesService : IBankingServicesService
{
    private readonly AppDbContext _db;
    public BankingServicesService(AppDbContext db) => _db = db;

    // طرق الدفع التي يدخل فيها نصيب للخدمة.
    private static readonly string[] DocMethods = { "خدمات", "متعدد" };

    /// <summary>
    /// The range is half-open: rows dated exactly at toExclusive are left out, so a one-day report
    /// passes that day's midnight and the next day's midnight.
    /// </summary>
    public async Task<List<BankingMovement>> GetMovementsAsync(DateTime from, DateTime toExclusive)
    {
        // Both lookups are loaded whole, once, so Add can resolve names in memory instead of
        // running a query per row.
        var names = await _db.Services.AsNoTracking()
            .ToDictionaryAsync(s => s.Id, s => s.Name);
        var users = await _db.Users.AsNoTracking()
            .ToDictionaryAsync(u => u.Id, u => u.Username);

        // Add fills this in table order; that order doesn't matter because the list is sorted
        // before it is returned.
        var list = new List<BankingMovement>();

        // Exactly one of the two amount columns gets the share and the other gets zero; for
        // example, a share of 150 on a kind that IsIncoming accepts becomes 150 incoming and 0
        // outgoing.
        void Add(int? serviceId, DateTime date, string kind, string number, string? party, decimal part, int? userId)
        {
            // A zero or negative share from DocumentPart or PaymentPart adds no movement, so rows
            // whose service portion comes to nothing never appear.
            if (part <= 0) return;
            var incoming = BankingRules.IsIncoming(kind);
            // A null id, an id with no service row, or a blank name all get the fallback label.
            // Only an unknown id is stored as null, though; a known id with a blank name keeps its
            // id.
            var svcName = serviceId is not null && names.TryGetValue(serviceId.Value, out var n) && !string.IsNullOrWhiteSpace(n)
                ? n : "خدمة غير محدّدة";
            // A null, zero or negative userId, or one with no user row, is shown under a fixed
            // fallback name.
            var userName = userId is > 0 && users.TryGetValue(userId.Value, out var un) ? un : "المدير";
            list.Add(new BankingMovement(
                serviceId is not null && names.ContainsKey(serviceId.Value) ? serviceId : null,
                svcName, date, kind, number ?? "", party?.Trim() ?? "",
                incoming ? part : 0,
                incoming ? 0 : part,
                userName));
        }

        // فواتير المبيعات.
        var docS = await _db.Sales.AsNoTracking()
            .Where(s => s.SaleDate >= from && s.SaleDate < toExclusive && DocMethods.Contains(s.PaymentMethod))
            .Select(s => new { s.ServiceId, s.SaleDate, s.InvoiceNumber,
                Party = s.Customer != null ? s.Customer.Name : s.CustomerName,
                s.PaymentMethod, s.TotalAmount, s.ServiceAmount, s.UserId })
            .ToListAsync();
        // Sales and the other documents below pass their payment method, total and service amount
        // to DocumentPart to get the service share.
        foreach (var x in docS)
            Add(x.ServiceId, x.SaleDate, "بيع", x.InvoiceNumber, x.Party,
                BankingRules.DocumentPart(x.PaymentMethod, x.TotalAmount, x.ServiceAmount), x.UserId);

        // سدادات الزبائن.
        var payC = await _db.CustomerTransactions.AsNoTracking()
            .Where(t => t.TransactionDate >= from && t.TransactionDate < toExclusive && BankingRules.PaymentTypes.Contains(t.TransactionType))
            .Select(t => new { t.ServiceId, t.TransactionDate, t.TransactionNumber,
                Party = t.Customer != null ? t.Customer.Name : null,
                t.TransactionType, t.Amount, t.CashAmount, t.UserId })
            .ToListAsync();
        // Customer payments are filtered by BankingRules.PaymentTypes and split by PaymentPart
        // using the amount and cash amount. A payment with no linked customer ends up with an
        // empty party.
        foreach (var x in payC)
            Add(x.ServiceId, x.TransactionDate, "سداد زبون", x.TransactionNumber, x.Party,
                BankingRules.PaymentPart(x.TransactionType, x.Amount, x.CashAmount), x.UserId);

        // فواتير مرتجع المشتريات.
        var rpd = await _db.PurchaseReturns.AsNoTracking()
            .Where(r => r.ReturnDate >= from && r.ReturnDate < toExclusive && DocMethods.Contains(r.PaymentMethod))
            .Select(r => new { r.ServiceId, r.ReturnDate, r.ReturnNumber,
                Party = r.Supplier != null ? r.Supplier.Name : null,
                r.PaymentMethod, r.TotalAmount, r.ServiceAmount, r.UserId })
            .ToListAsync();
        // Purchase returns take their party only from the linked supplier.
        foreach (var x in rpd)
            Add(x.ServiceId, x.ReturnDate, "مرتجع مشتريات", x.ReturnNumber, x.Party,
                BankingRules.DocumentPart(x.PaymentMethod, x.TotalAmount, x.ServiceAmount), x.UserId);

        // فواتير مرتجع المبيعات.
        var rtd = await _db.Returns.AsNoTracking()
            .Where(r => r.ReturnDate >= from && r.ReturnDate < toExclusive && DocMethods.Contains(r.PaymentMethod))
            .Select(r => new { r.ServiceId, r.ReturnDate, r.ReturnNumber,
                Party = r.Customer != null ? r.Customer.Name : r.CustomerName,
                r.PaymentMethod, r.TotalAmount, r.ServiceAmount, r.UserId })
            .ToListAsync();
        // Sales returns fall back to the typed-in customer name when no customer record is linked,
        // the same way sales do.
        foreach (var x in rtd)
            Add(x.ServiceId, x.ReturnDate, "مرتجع مبيعات", x.ReturnNumber, x.Party,
                BankingRules.DocumentPart(x.PaymentMethod, x.TotalAmount, x.ServiceAmount), x.UserId);

        // فواتير المشتريات.
        var docP = await _db.Purchases.AsNoTracking()
            .Where(p => p.PurchaseDate >= from && p.PurchaseDate < toExclusive && DocMethods.Contains(p.PaymentMethod))
            .Select(p => new { p.ServiceId, p.PurchaseDate, p.PurchaseNumber,
                Party = p.Supplier != null ? p.Supplier.Name : null,
                p.PaymentMethod, p.TotalAmount, p.ServiceAmount, p.UserId })
            .ToListAsync();
        // Purchases use the linked supplier as the party, empty when there is none.
        foreach (var x in docP)
            Add(x.ServiceId, x.PurchaseDate, "مشتريات", x.PurchaseNumber, x.Party,
                BankingRules.DocumentPart(x.PaymentMethod, x.TotalAmount, x.ServiceAmount), x.UserId);

        // سدادات الموردين.
        var payS = await _db.SupplierTransactions.AsNoTracking()
            .Where(t => t.TransactionDate >= from && t.TransactionDate < toExclusive && BankingRules.PaymentTypes.Contains(t.TransactionType))
            .Select(t => new { t.ServiceId, t.TransactionDate, t.TransactionNumber,
                Party = t.Supplier != null ? t.Supplier.Name : null,
                t.TransactionType, t.Amount, t.CashAmount, t.UserId })
            .ToListAsync();
        // Supplier payments mirror customer payments, using the same type filter and split.
        foreach (var x in payS)
            Add(x.ServiceId, x.TransactionDate, "سداد مورد", x.TransactionNumber, x.Party,
                BankingRules.PaymentPart(x.TransactionType, x.Amount, x.CashAmount), x.UserId);

        // المصروفات.
        var exp = await _db.Expenses.AsNoTracking()
            .Where(e => e.ExpenseDate >= from && e.ExpenseDate < toExclusive && DocMethods.Contains(e.PaymentMethod))
            .Select(e => new { e.ServiceId, e.ExpenseDate, e.ExpenseNumber, e.Description,
                e.PaymentMethod, e.Amount, e.ServiceAmount, e.UserId })
            .ToListAsync();
        // Expenses have no party, so the description is shown in its place, and Amount stands in
        // for the total.
        foreach (var x in exp)
            Add(x.ServiceId, x.ExpenseDate, "مصروف", x.ExpenseNumber, x.Description,
                BankingRules.DocumentPart(x.PaymentMethod, x.Amount, x.ServiceAmount), x.UserId);

        // الأحدث أولاً، ثم برقم المستند بترتيب ثابت.
        return list
            .OrderByDescending(m => m.Date).ThenBy(m => m.DocNumber, StringComparer.Ordinal)
            .ToList();
    }
}
