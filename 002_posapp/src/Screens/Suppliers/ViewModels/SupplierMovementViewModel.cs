/*
 * Maps supplier ledger transactions to rows of the credit list. FromTransaction rewrites the
 * stored transaction type into a display label, adding the service name for service and multi
 * entries. It also strips the payment suffix from the transaction number and takes the running
 * balance from its caller. That label then drives the derived flags: IsPayment, IsServicePayment
 * and IsInformational all test its prefix, and informational rows are neither editable nor show a
 * remaining value. Edit and delete availability also depend on PurchaseId, IsDeleted and the
 * shared policies.
 */
using pos_app.Models;
using pos_app.Shared.Services.DocumentChanges;
using pos_app.Shared.Services.DocumentDelete;

namespace pos_app.Screens.Suppliers.ViewModels
{
    /// <summary>
    /// UI row for the supplier-credit list (الحركات الآجلة), built from
    /// <c>SupplierTransaction</c> rows.
    /// </summary>
    public class SupplierMovementViewModel : IChangeMarkedRow
    {
        public int Id { get; set; }
        public string InvoiceNumber { get; set; } = string.Empty;
        public string PaymentType { get; set; } = string.Empty;
        public string Date { get; set; } = string.Empty;
        public string Time { get; set; } = string.Empty;

        public decimal Total { get; set; }
        public string Notes { get; set; } = string.Empty;
        public decimal Remaining { get; set; }
        public DateTime SortDate { get; set; }
        public bool IsMulti { get; set; }
        /// <summary>
        /// The purchase the transaction belongs to, if any; <c>null</c> on
        /// deleted rows.
        /// </summary>
        public int? PurchaseId { get; set; }
        /// <summary>
        /// True when this row comes from the archived ledger snapshot of a
        /// deleted document. Such a row is neither editable nor deletable
        /// nor printable.
        /// </summary>
        public bool IsDeleted { get; set; }
        /// <summary>
        /// Editing needs a linked purchase, a non-informational label, a live row and the edit
        /// policy; an entry without a PurchaseId is never editable here.
        /// </summary>
        public bool CanEdit => PurchaseId.HasValue && !IsInformational && !IsDeleted
            && pos_app.Shared.Services.DocumentEdit.DocumentEditPlanner.CurrentUserMayEdit;
        /// <summary>
        /// Offered only for deletable entries that have no linked purchase; deleted rows fail
        /// CanDelete.
        /// </summary>
        public bool CanEditInWindow => CanDelete && !PurchaseId.HasValue;
        public bool CanDelete => !IsDeleted
            && DocumentDeleteRules.CurrentUserMayDelete;

        public bool CanPrint => !IsDeleted;
        public int DeletedArchiveId { get; set; }
        public string DeletedTip { get; set; } = string.Empty;
        public string GoneWord { get; set; } = "محذوف";
        public bool IsEdited { get; set; }
        public string EditedTip { get; set; } = string.Empty;
        public string ServiceName { get; set; } = string.Empty;
        public string ChangeNumber => DocumentDeleteService.StripPart(InvoiceNumber);
        /// <summary>
        /// Every entry targets SupplierEntry by Id; on rows rebuilt from deleted documents Id is 0.
        /// </summary>
        public DeleteTarget DeleteTarget => new(DeleteTargetKind.SupplierEntry, Id);

        /// <summary>
        /// Checked in this order, and only the first match is removed.
        /// </summary>
        private static readonly string[] PaymentNumberSuffixes = ["-نقدي", "-آجل", "-خدمات"];

        /// <summary>
        /// Removes at most one trailing payment suffix using an ordinal comparison, so "INV-7-آجل"
        /// becomes "INV-7". Numbers without a suffix come back unchanged, and null becomes an empty
        /// string.
        /// </summary>
        public static string StripPaymentSuffix(string txNumber)
        {
            if (string.IsNullOrEmpty(txNumber)) return txNumber ?? string.Empty;
            foreach (var suffix in PaymentNumberSuffixes)
            {
                if (txNumber.EndsWith(suffix, StringComparison.Ordinal))
                    return txNumber[..^suffix.Length];
            }
            return txNumber;
        }
        /// <summary>
        /// Tests the mapped label, so a named service payment ("سداد خدمات - name") still matches;
        /// every service payment also counts under IsPayment.
        /// </summary>
        public bool IsServicePayment => PaymentType.StartsWith("سداد خدمات");
        /// <summary>
        /// Raw "سداد" is relabelled "سداد نقدي" by FromTransaction, so it matches here as well.
        /// </summary>
        public bool IsPayment => PaymentType.StartsWith("سداد");

        /// <summary>
        /// 'مشتريات نقدي'/'مشتريات خدمات'/'مرتجعات نقدي'/'مرتجعات خدمات' rows
        /// are informational and never editable.
        /// </summary>
        public bool IsInformational =>
            PaymentType.StartsWith("مشتريات نقدي") ||
            PaymentType.StartsWith("مشتريات خدمات") ||
            PaymentType.StartsWith("مرتجعات نقدي") ||
            PaymentType.StartsWith("مرتجعات خدمات");

        /// <summary>
        /// "Positive"/"Negative"/"Zero" by the sign of <see cref="Remaining"/>.
        /// </summary>
        public string RemainingStatus
        {
            get
            {
                // Zero means exactly 0 with no rounding first, so a remaining of 0.001 reports
                // Positive.
                if (Remaining > 0) return "Positive";
                if (Remaining < 0) return "Negative";
                return "Zero";
            }
        }

        /// <summary>Display text for the Remaining column — empty for deleted, informational and zero rows.</summary>
        public string RemainingDisplay => (IsDeleted || IsInformational || Remaining == 0) ? "" : Remaining.ToString("N2");

        /// <summary>
        /// Maps a supplier transaction row to the on-screen model.
        /// </summary>
        public static SupplierMovementViewModel FromTransaction(SupplierTransaction transaction, decimal remainingAfter)
        {
            // Same 12-hour clock as the purchase rows: hour 0 shows as 12 "ص" and hour 12 as 12
            // "م".
            string ampm = transaction.TransactionDate.Hour >= 12 ? "م" : "ص";
            int hour = transaction.TransactionDate.Hour % 12;
            if (hour == 0) hour = 12;
            string time = $"{hour:D2}:{transaction.TransactionDate:mm:ss} {ampm}";

            // Starts from the stored type, so any type not matched below is displayed exactly as
            // stored.
            string paymentType = transaction.TransactionType;
            string cleanNotes = pos_app.Shared.Helpers.NotesHelper.StripLegacyServiceTag(transaction.Notes) ?? string.Empty;
            string serviceName = string.Empty;

            // The service name comes from the linked service, or from the
            // legacy notes tag when the service has no name.
            string? svc = transaction.Service?.Name;
            // Unlike the purchase rows, an empty service name also falls back to the notes tag,
            // not only a null service.
            if (string.IsNullOrEmpty(svc))
                svc = pos_app.Shared.Helpers.NotesHelper.ExtractLegacyServiceTag(transaction.Notes);

            // Both "آجل" and "شراء آجل" map to one credit-purchase label. Only the service and
            // multi-payment branches record ServiceName; other types leave it empty even when a
            // service is linked.
            if (transaction.TransactionType == "آجل" || transaction.TransactionType == "شراء آجل")
                paymentType = "مشتريات آجل";
            else if (transaction.TransactionType == "مرتجع آجل")
                paymentType = "مرتجعات آجل";
            else if (transaction.TransactionType == "شراء نقدي")
                paymentType = "مشتريات نقدي";
            else if (transaction.TransactionType == "مرتجع نقدي")
                paymentType = "مرتجعات نقدي";
            else if (transaction.TransactionType == "شراء خدمات")
            {
                paymentType = "مشتريات خدمات";
                if (!string.IsNullOrEmpty(svc)) { serviceName = svc; paymentType = $"مشتريات خدمات - {svc}"; }
            }
            else if (transaction.TransactionType == "مرتجع خدمات")
            {
                paymentType = "مرتجعات خدمات";
                if (!string.IsNullOrEmpty(svc)) { serviceName = svc; paymentType = $"مرتجعات خدمات - {svc}"; }
            }
            else if (transaction.TransactionType == "سداد متعدد")
            {
                // A multi payment without a service name keeps its stored label "سداد متعدد".
                if (!string.IsNullOrEmpty(svc)) { serviceName = svc; paymentType = $"سداد متعدد - {svc}"; }
            }
            else if (transaction.TransactionType == "سداد خدمات")
            {
                if (!string.IsNullOrEmpty(svc)) { serviceName = svc; paymentType = $"سداد خدمات - {svc}"; }
            }
            else if (transaction.TransactionType == "سداد")
                paymentType = "سداد نقدي";

            // Remaining is the balance after this entry as supplied by the caller; rows from
            // deleted documents pass 0. InvoiceNumber loses its payment suffix, so an entry
            // numbered "X-نقدي" displays as "X".
            return new SupplierMovementViewModel
            {
                Id = transaction.Id,
                PurchaseId = transaction.PurchaseId,
                InvoiceNumber = StripPaymentSuffix(transaction.TransactionNumber),
                PaymentType = paymentType,
                IsMulti = transaction.PaymentMethod == "متعدد",
                Date = transaction.TransactionDate.ToString("yyyy/MM/dd"),
                Time = time,
                Total = transaction.Amount,
                Remaining = remainingAfter,
                Notes = cleanNotes,
                SortDate = transaction.TransactionDate,
                ServiceName = serviceName
            };
        }
    }
}
