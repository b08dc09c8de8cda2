/*
 * Turns cash and service purchases and purchase returns into display rows for a supplier's
 * purchase lists. FromPurchase and FromReturn share one recipe: a 12-hour time with a "ص"/"م"
 * marker, a service name from the linked service or the legacy notes tag, notes with that tag
 * stripped, and a Type label from BuildType. Optional arguments let a split "متعدد" invoice become
 * separate cash and services rows. Each shows only its own portion while keeping the invoice's own
 * payment method. The Can* properties combine the row's ids and deletion mark with the edit and
 * delete policies.
 */
using pos_app.Models;
using pos_app.Shared.Services.DocumentChanges;
using System.Text.RegularExpressions;
using pos_app.Shared.Services.DocumentDelete;

namespace pos_app.Screens.Suppliers.ViewModels
{
    /// <summary>
    /// Row display model for cash and service purchase / purchase-return
    /// movements of a supplier.
    /// </summary>
    public class PurchaseMovementViewModel : IChangeMarkedRow
    {
        public int Id { get; set; }
        public string InvoiceNumber { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string Date { get; set; } = string.Empty;
        public string Time { get; set; } = string.Empty;
        public decimal Total { get; set; }
        public string Notes { get; set; } = string.Empty;

        /// <summary>
        /// The payment method recorded on the invoice.
        /// </summary>
        public string PaymentMethod { get; set; } = string.Empty;

        public decimal Remaining { get; set; }
        public DateTime SortDate { get; set; }
        public bool IsReturn { get; set; }

        /// <summary>True when the source invoice's payment method is 'متعدد'.</summary>
        public bool IsMulti { get; set; }

        /// <summary>
        /// The parent row's <c>Purchase.Id</c>. Set on purchase rows (both
        /// halves of a split 'متعدد' invoice point at the same id); left
        /// <c>null</c> on return rows and on deleted rows.
        /// </summary>
        public int? PurchaseId { get; set; }

        /// <summary>
        /// Only purchase rows carry a PurchaseId, so returns and deleted rows are never editable
        /// here whatever the policy says.
        /// </summary>
        public bool CanEdit => PurchaseId.HasValue && !IsReturn && !IsDeleted
            && pos_app.Shared.Services.DocumentEdit.DocumentEditPlanner.CurrentUserMayEdit;
        /// <summary>
        /// True only for deletable rows without a PurchaseId, which among live rows means returns;
        /// deleted rows already fail CanDelete.
        /// </summary>
        public bool CanEditInWindow => CanDelete && !PurchaseId.HasValue;
        public bool CanDelete => !IsDeleted
            && DocumentDeleteRules.CurrentUserMayDelete;

        public bool CanPrint => !IsDeleted;
        public bool IsDeleted { get; set; }
        public string DeletedTip { get; set; } = string.Empty;
        public string GoneWord { get; set; } = "محذوف";
        public int DeletedArchiveId { get; set; }
        public bool IsEdited { get; set; }
        public string EditedTip { get; set; } = string.Empty;
        /// <summary>
        /// Number used for change marks, derived from InvoiceNumber through
        /// DocumentDeleteService.StripPart.
        /// </summary>
        public string ChangeNumber => DocumentDeleteService.StripPart(InvoiceNumber);
        /// <summary>
        /// Chooses the return or purchase target kind from IsReturn and uses Id; on rows rebuilt
        /// from deleted documents Id is 0.
        /// </summary>
        public DeleteTarget DeleteTarget => new(IsReturn ? DeleteTargetKind.PurchaseReturn : DeleteTargetKind.Purchase, Id);
        /// <summary>
        /// Service name of the invoice, taken from its service or, failing
        /// that, from the legacy notes tag.
        /// </summary>
        public string ServiceName { get; set; } = string.Empty;

        private static string ExtractServiceName(string notes)
        {
            if (string.IsNullOrWhiteSpace(notes)) return string.Empty;
            var m = Regex.Match(notes, @"^\[(.+?)\]");
            return m.Success ? m.Groups[1].Value : string.Empty;
        }

        private static string ExtractCleanNotes(string notes)
        {
            if (string.IsNullOrWhiteSpace(notes)) return string.Empty;
            return Regex.Replace(notes, @"^\[.+?\]\s*", "").Trim();
        }

        /// <summary>
        /// Builds the Type label.
        ///   • 'خدمات': 'مشتريات خدمات - &lt;اسم الخدمة&gt;' /
        ///     'مرتجعات خدمات - &lt;اسم الخدمة&gt;' (without the suffix when
        ///     there is no service name).
        ///   • everything else: 'مشتريات نقدي' / 'مرتجعات نقدي'.
        /// </summary>
        private static string BuildType(bool isReturn, string paymentMethod, string serviceName)
        {
            // Only "خدمات" gets service labels; "نقدي", "متعدد" and any other method fall through
            // to the cash label. That is why split rows pass a context method to label each
            // portion.
            if (paymentMethod == "خدمات")
            {
                if (!string.IsNullOrEmpty(serviceName))
                    return isReturn ? $"مرتجعات خدمات - {serviceName}" : $"مشتريات خدمات - {serviceName}";
                return isReturn ? "مرتجعات خدمات" : "مشتريات خدمات";
            }
            return isReturn ? "مرتجعات نقدي" : "مشتريات نقدي";
        }

        /// <summary>
        /// <paramref name="portionOverride"/>, when set, replaces the row's
        /// <see cref="Total"/> so a split 'متعدد' row shows only its own
        /// portion; <paramref name="contextMethod"/>, when set, replaces the
        /// payment method used to build the Type label.
        /// </summary>
        public static PurchaseMovementViewModel FromPurchase(Purchase purchase, decimal? portionOverride = null, string? contextMethod = null)
        {
            // Converts to a 12-hour clock: hour 0 becomes 12 with "ص" and hour 13 becomes 01 with
            // "م", giving for example "01:30:00 م".
            string ampm = purchase.PurchaseDate.Hour >= 12 ? "م" : "ص";
            int hour = purchase.PurchaseDate.Hour % 12;
            if (hour == 0) hour = 12;
            string time = $"{hour:D2}:{purchase.PurchaseDate:mm:ss} {ampm}";

            // The ?? fallback fires only when Service is null; a linked service with an empty name
            // yields an empty name rather than the notes tag.
            string serviceName = purchase.Service?.Name ?? pos_app.Shared.Helpers.NotesHelper.ExtractLegacyServiceTag(purchase.Notes);

            // Remaining is not set and stays 0. PaymentMethod and IsMulti keep the invoice's own
            // method even when contextMethod relabels the row, so both halves of a split invoice
            // still report IsMulti.
            return new PurchaseMovementViewModel
            {
                Id = purchase.Id,
                PurchaseId = purchase.Id,
                InvoiceNumber = purchase.PurchaseNumber,
                IsReturn = false,
                PaymentMethod = purchase.PaymentMethod,
                ServiceName = serviceName,
                Type = BuildType(false, contextMethod ?? purchase.PaymentMethod, serviceName),
                Date = purchase.PurchaseDate.ToString("yyyy/MM/dd"),
                Time = time,
                Total = portionOverride ?? purchase.TotalAmount,
                IsMulti = purchase.PaymentMethod == "متعدد",
                Notes = pos_app.Shared.Helpers.NotesHelper.StripLegacyServiceTag(purchase.Notes) ?? string.Empty,
                SortDate = purchase.PurchaseDate
            };
        }

        /// <summary>
        /// Same recipe as FromPurchase but for returns. PurchaseId is left null, so CanEdit is
        /// always false and CanEditInWindow follows CanDelete.
        /// </summary>
        public static PurchaseMovementViewModel FromReturn(PurchaseReturn ret, decimal? portionOverride = null, string? contextMethod = null)
        {
            string ampm = ret.ReturnDate.Hour >= 12 ? "م" : "ص";
            int hour = ret.ReturnDate.Hour % 12;
            if (hour == 0) hour = 12;
            string time = $"{hour:D2}:{ret.ReturnDate:mm:ss} {ampm}";

            string serviceName = ret.Service?.Name ?? pos_app.Shared.Helpers.NotesHelper.ExtractLegacyServiceTag(ret.Notes);

            return new PurchaseMovementViewModel
            {
                Id = ret.Id,
                InvoiceNumber = ret.ReturnNumber,
                IsReturn = true,
                PaymentMethod = ret.PaymentMethod,
                ServiceName = serviceName,
                Type = BuildType(true, contextMethod ?? ret.PaymentMethod, serviceName),
                Date = ret.ReturnDate.ToString("yyyy/MM/dd"),
                Time = time,
                Total = portionOverride ?? ret.TotalAmount,
                IsMulti = ret.PaymentMethod == "متعدد",
                Notes = pos_app.Shared.Helpers.NotesHelper.StripLegacyServiceTag(ret.Notes) ?? string.Empty,
                SortDate = ret.ReturnDate
            };
        }
    }
}
