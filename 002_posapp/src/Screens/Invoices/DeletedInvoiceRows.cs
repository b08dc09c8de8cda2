/*
 * Rebuilds invoices-screen rows from archived deleted documents. Each public method walks the
 * DeletedDocumentInfo sequence and keeps only the snapshots whose Kind fits its tab. It filters
 * them by user, and ledger rows also by date, then maps them into the same display models the live
 * sources produce. Document and Gone share the header mapping and the deleted marking, so every
 * invoice-style row ends with Id 0, IsDeleted true and the archive's tip and id. SoldProducts and
 * Transfers set those fields inline. Returns carry negative amounts through a sign factor, and no
 * state is kept, so the methods can run in any order on the same input.
 */
using pos_app.Screens.Invoices.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.DocumentDelete;

namespace pos_app.Screens.Invoices;

/// <summary>
/// Projects delete-time archives into the exact row models used by the
/// original invoices sources.
/// </summary>
public static class DeletedInvoiceRows
{
    /// <summary>
    /// Ledger types counted as debt on the customer side. Debts picks this set or the supplier set
    /// by DocumentDeleteRules.IsCustomerSide. The two sets share 'دين قديم' and 'مرتجع آجل', but
    /// only customers count 'آجل' and 'بيع آجل'.
    /// </summary>
    private static readonly string[] CustomerDebtTypes =
        { "آجل", "بيع آجل", "دين قديم", "مرتجع آجل" };
    private static readonly string[] SupplierDebtTypes =
        { "شراء آجل", "دين قديم", "مرتجع آجل" };
    /// <summary>
    /// Settlement types, used for both sides; a ledger type in neither this set nor the side's debt
    /// set yields no row.
    /// </summary>
    private static readonly string[] PaymentTypes =
        { "سداد", "سداد نقدي", "سداد خدمات", "سداد متعدد" };

    /// <summary>
    /// A null filter accepts every row. A filter of 0 matches rows with no user or with user 0, so
    /// both mean the same here. Any other filter needs an exact match: filter 5 rejects a null row
    /// user and accepts only 5.
    /// </summary>
    internal static bool OfUser(int? rowUserId, int? filterUserId)
    {
        if (!filterUserId.HasValue) return true;
        if (filterUserId.Value == 0)
            return !rowUserId.HasValue || rowUserId.Value == 0;
        return rowUserId == filterUserId.Value;
    }

    /// <summary>
    /// Works on whole days: from is cut to midnight and to is widened to the start of the next day.
    /// With from and to both on day D, any time on D passes and D+1 at 00:00 fails. A null bound
    /// leaves that side open.
    /// </summary>
    internal static bool InRange(DateTime date, DateTime? from, DateTime? to)
    {
        if (from.HasValue && date < from.Value.Date) return false;
        if (to.HasValue && date >= to.Value.Date.AddDays(1)) return false;
        return true;
    }

    /// <summary>Sale and sale-return documents → sales-tab rows.</summary>
    public static List<InvoiceDisplayModel> Sales(
        IEnumerable<DeletedDocumentInfo> infos, int? filterUserId)
    {
        var rows = new List<InvoiceDisplayModel>();
        foreach (var info in infos)
        {
            var s = info.Snapshot;
            var isReturn = s.Kind == "SaleReturn";
            // Only Sale and SaleReturn snapshots belong here; other kinds are skipped, so one
            // mixed infos list can be handed to every method.
            if (s.Kind != "Sale" && !isReturn) continue;
            if (!OfUser(s.UserId, filterUserId)) continue;

            // Returns pass -1 so their amounts show negative. A known PartyId makes the customer
            // type 'دائم', otherwise 'عادي'.
            rows.Add(Document(
                info,
                isReturn ? "مرتجعات" : "مبيعات",
                isReturn ? -1m : 1m,
                s.PartyId.HasValue ? "دائم" : "عادي"));
        }
        return rows;
    }

    /// <summary>Purchase and purchase-return documents → purchases-tab rows.</summary>
    public static List<InvoiceDisplayModel> Purchases(
        IEnumerable<DeletedDocumentInfo> infos, int? filterUserId)
    {
        var rows = new List<InvoiceDisplayModel>();
        foreach (var info in infos)
        {
            var s = info.Snapshot;
            var isReturn = s.Kind == "PurchaseReturn";
            if (s.Kind != "Purchase" && !isReturn) continue;
            if (!OfUser(s.UserId, filterUserId)) continue;

            // Every purchase row is typed 'مورد' whatever its PartyId, and returns get the -1 sign
            // as in Sales.
            rows.Add(Document(
                info,
                isReturn ? "مرتجع مشتريات" : "مشتريات",
                isReturn ? -1m : 1m,
                "مورد"));
        }
        return rows;
    }

    private static InvoiceDisplayModel Document(DeletedDocumentInfo info, string operation, decimal sign, string partyKind)
    {
        var s = info.Snapshot;
        // A missing payment method falls back to 'نقدي'. The raw value goes to RawPaymentMethod,
        // while the shown PaymentMethod becomes the service name when raw is 'خدمات' and a service
        // name exists.
        var raw = s.PaymentMethod ?? "نقدي";
        // Name and phone show only when PartyId is set, so a snapshot with a name but no id still
        // shows '-'. All four amounts take the same sign: a return with Total 50 and Cash 50 shows
        // -50 and -50. ProductSearchText joins each line's name and barcode with spaces.
        var row = new InvoiceDisplayModel
        {
            InvoiceNumber = s.Number,
            CustomerName = s.PartyId.HasValue ? (s.PartyName ?? "-") : "-",
            CustomerPhone = s.PartyId.HasValue ? (s.PartyPhone ?? "-") : "-",
            CustomerType = partyKind,
            DateTime = s.Date,
            PaymentMethod = raw == "خدمات" && s.ServiceName != null ? s.ServiceName : raw,
            RawPaymentMethod = raw,
            ServiceName = s.ServiceName,
            OperationType = operation,
            ProductCount = s.Lines.Count,
            TotalAmount = sign * s.Total,
            CashAmount = sign * s.Cash,
            CreditAmount = sign * s.Credit,
            ServiceAmount = sign * s.Service,
            ProductSearchText = string.Join(" ",
                s.Lines.Select(l => l.Name + " " + l.Barcode)),
            UserId = s.UserId
        };
        return Gone(row, info);
    }

    /// <summary>
    /// Debt and settlement rows reconstructed from deleted ledger rows belonging
    /// to the document.
    /// </summary>
    public static List<InvoiceDisplayModel> Debts(
        IEnumerable<DeletedDocumentInfo> infos,
        int? filterUserId, DateTime? from, DateTime? to)
    {
        var rows = new List<InvoiceDisplayModel>();
        foreach (var info in infos)
        {
            var s = info.Snapshot;
            // Documents with no ledger rows produce no debt or settlement rows.
            if (s.Ledger.Count == 0) continue;
            var isCustomer = DocumentDeleteRules.IsCustomerSide(s.Kind);
            var debtTypes = isCustomer ? CustomerDebtTypes : SupplierDebtTypes;

            foreach (var led in s.Ledger)
            {
                var isDebt = debtTypes.Contains(led.Type);
                var isSettlement = PaymentTypes.Contains(led.Type);
                if (!isDebt && !isSettlement) continue;
                // Unlike the document methods, this one applies the date filter itself, per ledger
                // entry date rather than document date.
                if (!InRange(led.Date, from, to)) continue;
                // On the supplier side a user id of 0 becomes null, while customer ids pass
                // unchanged. The filter result is the same either way, but the converted value is
                // what lands in row.UserId.
                var uid = isCustomer ? led.UserId : (led.UserId == 0 ? null : led.UserId);
                if (!OfUser(uid, filterUserId)) continue;

                // Name and phone are shown whenever present, without the PartyId check used for
                // document rows. ProductCount is 0 since ledger entries carry no lines.
                var row = new InvoiceDisplayModel
                {
                    InvoiceNumber = led.Number,
                    CustomerName = s.PartyName ?? "-",
                    CustomerPhone = s.PartyPhone ?? "-",
                    CustomerType = isCustomer ? "زبون" : "مورد",
                    DateTime = led.Date,
                    ProductCount = 0,
                    Notes = NotesHelper.StripLegacyServiceTag(led.Notes),
                    UserId = uid
                };
                if (isDebt)
                {
                    row.PaymentMethod = led.Type;
                    row.RawPaymentMethod = led.Type;
                    row.OperationType = led.Type;
                    // Only 'مرتجع آجل' is negated, so a returned-credit entry of 30 shows -30
                    // while other debt types keep the stored amount.
                    row.TotalAmount = led.Type == "مرتجع آجل" ? -led.Amount : led.Amount;
                }
                else
                {
                    row.PaymentMethod = led.PaymentMethod ?? "نقدي";
                    row.RawPaymentMethod = led.PaymentMethod ?? "نقدي";
                    row.OperationType = isCustomer ? "سداد زبون" : "سداد مورد";
                    // Filled only when the ledger method is 'متعدد'. 'سداد خدمات' gives 'خدمات',
                    // 'سداد متعدد' gives 'نقدي + خدمات', and any other settlement type gives
                    // 'نقدي'. Every other method leaves it empty.
                    row.MultiPaymentType = led.PaymentMethod == "متعدد"
                        ? (led.Type == "سداد خدمات" ? "خدمات"
                        : led.Type == "سداد متعدد" ? "نقدي + خدمات" : "نقدي")
                        : "";
                    // Decided by type alone: 'سداد خدمات' gives 'خدمات' and every other settlement
                    // 'نقدي'. Settlement amounts are never negated.
                    row.PaymentKind = led.Type == "سداد خدمات" ? "خدمات" : "نقدي";
                    row.ServiceName = led.ServiceName;
                    row.TotalAmount = led.Amount;
                }
                // Each matching ledger entry becomes its own row, all sharing the document's
                // archive tip and id.
                rows.Add(Gone(row, info));
            }
        }
        return rows;
    }

    /// <summary>Lines of sale and sale-return documents → sold-products rows.</summary>
    public static List<SoldProductDisplayModel> SoldProducts(
        IEnumerable<DeletedDocumentInfo> infos, int? filterUserId)
    {
        var rows = new List<SoldProductDisplayModel>();
        foreach (var info in infos)
        {
            var s = info.Snapshot;
            var isReturn = s.Kind == "SaleReturn";
            if (s.Kind != "Sale" && !isReturn) continue;
            if (!OfUser(s.UserId, filterUserId)) continue;

            var raw = s.PaymentMethod ?? "نقدي";
            foreach (var line in s.Lines)
            {
                // Quantity is cast to decimal before multiplying: 2.5 at price 4 gives 10, and a
                // return shows -10. DiscountShare is copied alongside but not taken off the total.
                var lineTotal = (decimal)line.Quantity * line.Price;
                // The deleted fields are set inline here instead of through Gone, and a missing
                // packaging name defaults to 'قطعة'.
                rows.Add(new SoldProductDisplayModel
                {
                    InvoiceNumber = s.Number,
                    ProductName = line.Name ?? string.Empty,
                    CustomerName = s.PartyId.HasValue ? (s.PartyName ?? "-") : "-",
                    CustomerPhone = s.PartyId.HasValue ? (s.PartyPhone ?? "-") : "-",
                    ProductBarcode = line.Barcode ?? string.Empty,
                    PackagingName = line.PackagingName ?? "قطعة",
                    PackagingUnits = line.PackagingUnits,
                    Quantity = line.Quantity,
                    Price = line.Price,
                    Total = isReturn ? -lineTotal : lineTotal,
                    DiscountShare = line.DiscountShare,
                    PaymentMethod = raw == "خدمات" && s.ServiceName != null ? s.ServiceName : raw,
                    RawPaymentMethod = raw,
                    ServiceName = s.ServiceName,
                    DateTime = s.Date,
                    OperationType = isReturn ? "مرتجعات" : "مبيعات",
                    UserId = s.UserId,
                    IsDeleted = true,
                    DeletedTip = info.Tip,
                    DeletedArchiveId = info.ArchiveId
                });
            }
        }
        return rows;
    }

    /// <summary>Stock-transfer documents → transfers-tab rows.</summary>
    public static List<TransferDisplayModel> Transfers(
        IEnumerable<DeletedDocumentInfo> infos, int? filterUserId)
    {
        var rows = new List<TransferDisplayModel>();
        foreach (var info in infos)
        {
            var s = info.Snapshot;
            if (s.Kind != "StockTransfer") continue;
            if (!OfUser(s.UserId, filterUserId)) continue;

            // The snapshot total is kept as is with no sign. A missing type, branch or notes
            // becomes an empty string.
            rows.Add(new TransferDisplayModel
            {
                TransferNumber = s.Number,
                TransferType = s.TransferType ?? string.Empty,
                BranchName = s.BranchName ?? string.Empty,
                ProductCount = s.Lines.Count,
                TotalAmount = s.Total,
                DateTime = s.Date,
                Notes = s.Notes ?? "",
                UserId = s.UserId,
                IsDeleted = true,
                DeletedTip = info.Tip,
                DeletedArchiveId = info.ArchiveId
            });
        }
        return rows;
    }

    /// <summary>
    /// Clears Id and copies the archive tip and id onto the row. It returns the same instance so
    /// callers can add it inline.
    /// </summary>
    private static InvoiceDisplayModel Gone(InvoiceDisplayModel row, DeletedDocumentInfo info)
    {
        row.Id = 0;
        row.IsDeleted = true;
        row.DeletedTip = info.Tip;
        row.DeletedArchiveId = info.ArchiveId;
        return row;
    }
}
