/*
 * Turns customer transactions into display rows for the customer movements list. FromTransaction
 * formats the date as yyyy/MM/dd and a 12-hour time, strips the payment suffix from the number,
 * and maps the stored transaction type to a display label, adding the service name for service
 * types. FromDeleted rebuilds transactions from an archived snapshot and runs each one through
 * FromTransaction. It builds one transaction per ledger entry, or a single header transaction when
 * the ledger is empty, and marks every resulting row as deleted. The computed flags test prefixes
 * of PaymentType, so they depend on the labels that FromTransaction produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.DocumentChanges;
using pos_app.Shared.Services.DocumentDelete;

namespace pos_app.Screens.Customers.ViewModels
{
    /// <summary>
    /// Customer movement ViewModel
    /// Each row represents ONE complete transaction (purchase, return, or payment)
    /// </summary>
    public class CustomerMovementViewModel : IChangeMarkedRow
    {
        // === Properties ===
        public int Id { get; set; } // Transaction ID
        /// <summary>
        /// Set from StripPaymentSuffix and also returned as ChangeNumber for change marking.
        /// </summary>
        public string InvoiceNumber { get; set; } = string.Empty;
        /// <summary>
        /// Display label produced by FromTransaction; IsServicePayment, IsPayment and
        /// IsInformational test its prefix, so changing a label changes those flags.
        /// </summary>
        public string PaymentType { get; set; } = string.Empty;
        /// <summary>
        /// Date and Time are display strings only; SortDate keeps the raw DateTime, so ordering
        /// should use SortDate rather than these.
        /// </summary>
        public string Date { get; set; } = string.Empty;
        public string Time { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        /// <summary>
        /// Filled only when FromTransaction adds a service name to the type label; it stays empty
        /// for other types even when the transaction has a service.
        /// </summary>
        public string ServiceName { get; set; } = string.Empty;
        /// <summary>
        /// Also true for a single row whose PaymentMethod is the multi method, even when the caller
        /// passes false; FromDeleted passes true whenever the snapshot yields more than one
        /// transaction.
        /// </summary>
        public bool IsMulti { get; set; }
        public decimal Total { get; set; }
        /// <summary>
        /// Balance after this row as given by the caller; FromDeleted always passes 0.
        /// </summary>
        public decimal Remaining { get; set; }
        public DateTime SortDate { get; set; }

        /// <summary>
        /// True for every service label, including service sales and returns, not only service
        /// payments; StartsWith also matches labels that carry a service name.
        /// </summary>
        public bool IsServicePayment =>
            PaymentType.StartsWith("سداد خدمات") || PaymentType.StartsWith("مبيعات خدمات") || PaymentType.StartsWith("مرتجعات خدمات");

        /// <summary>
        /// Matches every label that starts with the payment word, which covers cash, service and
        /// multi payments.
        /// </summary>
        public bool IsPayment =>
            PaymentType.StartsWith("سداد");

        /// <summary>
        /// Only the cash and service sale and return labels count; the other sale and return labels
        /// are left out, so RemainingDisplay still shows their balance.
        /// </summary>
        public bool IsInformational =>
            PaymentType.StartsWith("مبيعات نقدي") ||
            PaymentType.StartsWith("مبيعات خدمات") ||
            PaymentType.StartsWith("مرتجعات نقدي") ||
            PaymentType.StartsWith("مرتجعات خدمات");

        /// <summary>
        /// Sign of Remaining as a string key: for example 12.5 gives Positive, -3 gives Negative
        /// and 0 gives Zero. Unlike RemainingDisplay, it ignores IsDeleted and IsInformational.
        /// </summary>
        public string RemainingStatus
        {
            get
            {
                if (Remaining > 0) return "Positive";
                if (Remaining < 0) return "Negative";
                return "Zero";
            }
        }

        /// <summary>
        /// Blank for deleted rows, informational rows and a zero balance; otherwise N2 in the
        /// current culture, e.g. 1234.5 becomes 1,234.50 where commas group digits.
        /// </summary>
        public string RemainingDisplay =>
            !IsDeleted && !IsInformational && Remaining != 0m ? Remaining.ToString("N2") : string.Empty;

        public bool IsDeleted { get; set; }
        /// <summary>
        /// A deleted row can be neither deleted again nor printed; deleting also needs
        /// DocumentDeleteRules.CurrentUserMayDelete.
        /// </summary>
        public bool CanDelete => !IsDeleted && DocumentDeleteRules.CurrentUserMayDelete;
        public bool CanPrint => !IsDeleted;
        /// <summary>
        /// Copied from the archive info in FromDeleted and stays 0 on live rows.
        /// </summary>
        public int DeletedArchiveId { get; set; }

        /// <summary>
        /// DeletedTip and GoneWord are overwritten from the archive info in FromDeleted; live rows
        /// keep the defaults.
        /// </summary>
        public string DeletedTip { get; set; } = string.Empty;
        public string GoneWord { get; set; } = "محذوف";

        // Edited row marking
        public bool IsEdited { get; set; }
        public string EditedTip { get; set; } = string.Empty;
        public string ChangeNumber => InvoiceNumber;

        /// <summary>Gone-row view of a customer movement restored from the archive
        /// (the customer's translation of its sale / return / payments).</summary>
        public static System.Collections.Generic.List<CustomerMovementViewModel> FromDeleted(
            pos_app.Shared.Services.DocumentDelete.DeletedDocumentInfo info)
        {
            // Ledger rows are preferred, each copied with its own id, number, type and service; a
            // Service object is created only to carry a non-empty service name.
            var s = info.Snapshot;
            var txns = s.Ledger.Count > 0
                ? s.Ledger.Select(r => new pos_app.Models.CustomerTransaction
                {
                    Id = r.Id, TransactionNumber = r.Number, TransactionType = r.Type,
                    Amount = r.Amount, PaymentMethod = r.PaymentMethod, Notes = r.Notes,
                    TransactionDate = r.Date, ServiceId = r.ServiceId,
                    Service = string.IsNullOrEmpty(r.ServiceName)
                        ? null : new pos_app.Models.Service { Name = r.ServiceName }
                }).ToList()
                : new System.Collections.Generic.List<pos_app.Models.CustomerTransaction>
                {
                    new pos_app.Models.CustomerTransaction
                    {
                        // With no ledger rows, one transaction is built from the document header
                        // with no Id; HeaderType derives its type from the document kind and
                        // payment method.
                        TransactionNumber = s.Number, TransactionType = HeaderType(s.Kind, s.PaymentMethod),
                        Amount = s.Total, PaymentMethod = s.PaymentMethod, Notes = s.Notes,
                        TransactionDate = s.Date,
                        Service = string.IsNullOrEmpty(s.ServiceName)
                            ? null : new pos_app.Models.Service { Name = s.ServiceName }
                    }
                };
            var list = new System.Collections.Generic.List<CustomerMovementViewModel>(txns.Count);
            foreach (var tx in txns)
            {
                // The balance is passed as 0, and a snapshot with 3 ledger rows marks all 3 rows
                // as multi.
                var vm = FromTransaction(tx, 0m, txns.Count > 1);
                vm.Id = 0;                 // gone: not an editable transaction row
                vm.IsDeleted = true;
                vm.DeletedTip = info.Tip;
                vm.GoneWord = info.Word;
                vm.DeletedArchiveId = info.ArchiveId;
                list.Add(vm);
            }
            return list;
        }

        /// <summary>
        /// Builds a singular type label, which FromTransaction then maps to its display label. The
        /// payment method picks the deferred form, the service form, or the cash form for anything
        /// else, including null. A SaleReturn kind picks the return form; e.g. SaleReturn with the
        /// service method gives the service-return label.
        /// </summary>
        private static string HeaderType(string kind, string paymentMethod)
        {
            bool ret = kind == "SaleReturn";
            var key = paymentMethod switch { "آجل" => "A", "خدمات" => "S", _ => "C" };
            return key switch
            {
                "A" => ret ? "مرتجع آجل" : "بيع آجل",
                "S" => ret ? "مرتجع خدمات" : "بيع خدمات",
                _ => ret ? "مرتجع نقدي" : "بيع نقدي"
            };
        }

        // === Factory: Create from Complete Transaction ===
        /// <summary>
        /// Creates ONE clean row from a complete CustomerTransaction
        /// </summary>
        /// <param name="transaction">Complete transaction from database</param>
        /// <param name="remainingAfter">Customer balance after this transaction</param>
        /// <param name="isMulti">True if this is part of multi-invoice payment</param>
        public static CustomerMovementViewModel FromTransaction(
            Models.CustomerTransaction transaction,
            decimal remainingAfter,
            bool isMulti = false)
        {
            // === TIME FORMATTING ===
            var meridian = transaction.TransactionDate.Hour >= 12 ? "م" : "ص";
            // Converts to a 12-hour clock, so hour 0 becomes 12 and 13 becomes 1; e.g. 13:05:09
            // gives 01:05:09 followed by the after-noon marker.
            var hour12 = transaction.TransactionDate.Hour % 12;
            if (hour12 == 0) hour12 = 12;
            // D2 keeps the hour at two digits, matching the two-digit minutes and seconds from the
            // DateTime format.
            var timeStr = $"{hour12:D2}:{transaction.TransactionDate:mm:ss} {meridian}";

            // === INVOICE NUMBER & PAYMENT TYPE ===
            // Payment rows store their own number with a suffix (e.g. "123-نقدي"); the
            // invoice column shows the SALE number only.
            string invoiceNumber = StripPaymentSuffix(transaction.TransactionNumber);
            string paymentType = transaction.TransactionType;
            // A null result becomes empty, so the row's Notes is never null.
            string normalizedNotes = NotesHelper.StripLegacyServiceTag(transaction.Notes) ?? string.Empty;
            // Set only in the branches below that append a name, which keeps ServiceName in step
            // with the label.
            string serviceNameFromNotes = string.Empty;

            // Prefer FK, fall back to legacy [tag] in Notes — shown on the row, not in Notes.
            string? serviceName = transaction.Service?.Name;
            if (string.IsNullOrEmpty(serviceName))
                serviceName = NotesHelper.ExtractLegacyServiceTag(transaction.Notes);

            // Format payment type for display
            if (paymentType == "بيع آجل" || paymentType == "آجل")
            {
                // Both the singular sale form and the bare payment-method word map to the same
                // plural sale label.
                paymentType = "مبيعات آجل";
            }
            else if (paymentType == "بيع نقدي")
            {
                paymentType = "مبيعات نقدي";
            }
            else if (paymentType == "بيع خدمات")
            {
                paymentType = "مبيعات خدمات";
                // With no name, the label stays the plain service-sale label; with a name such as
                // X, it gets " - X" appended and ServiceName becomes X.
                if (!string.IsNullOrEmpty(serviceName))
                {
                    serviceNameFromNotes = serviceName;
                    paymentType = $"مبيعات خدمات - {serviceName}";
                }
            }
            else if (paymentType == "مرتجع آجل")
            {
                paymentType = "مرتجعات آجل";
            }
            else if (paymentType == "مرتجع نقدي")
            {
                paymentType = "مرتجعات نقدي";
            }
            else if (paymentType == "مرتجع خدمات")
            {
                paymentType = "مرتجعات خدمات";
                if (!string.IsNullOrEmpty(serviceName))
                {
                    serviceNameFromNotes = serviceName;
                    paymentType = $"مرتجعات خدمات - {serviceName}";
                }
            }
            else if (paymentType == "سداد خدمات")
            {
                // Service payments keep their stored label unchanged unless a service name is
                // known.
                if (!string.IsNullOrEmpty(serviceName))
                {
                    serviceNameFromNotes = serviceName;
                    paymentType = $"سداد خدمات - {serviceName}";
                }
            }
            else if (paymentType == "سداد متعدد")
            {
                // Multi payments get the same name treatment as service payments.
                if (!string.IsNullOrEmpty(serviceName))
                {
                    serviceNameFromNotes = serviceName;
                    paymentType = $"سداد متعدد - {serviceName}";
                }
            }
            else if (paymentType == "سداد")
            {
                // The bare payment word becomes the cash-payment label; any type not listed above
                // passes through unchanged.
                paymentType = "سداد نقدي";
            }

            // === CREATE ROW ===
            return new CustomerMovementViewModel
            {
                Id = transaction.Id,
                InvoiceNumber = invoiceNumber,
                PaymentType = paymentType,
                IsMulti = isMulti || transaction.PaymentMethod == "متعدد",
                Date = transaction.TransactionDate.ToString("yyyy/MM/dd"),
                Time = timeStr,
                Total = transaction.Amount,
                Remaining = remainingAfter,
                Notes = normalizedNotes,
                SortDate = transaction.TransactionDate,
                ServiceName = serviceNameFromNotes
            };
        }

        // === Helper: Strip payment suffix ===
        /// <summary>
        /// TransactionNumber format: "183-آجل"
        /// We want to show only: "183"
        /// </summary>
        public static string StripPaymentSuffix(string txNumber)
        {
            // Null gives an empty string, and an empty string is returned as is.
            if (string.IsNullOrEmpty(txNumber))
                return txNumber ?? string.Empty;

            // Suffixes are tried in array order with ordinal comparison, and only the first match
            // is removed, once.
            foreach (var suffix in PaymentNumberSuffixes)
            {
                if (txNumber.EndsWith(suffix, StringComparison.Ordinal))
                    return txNumber[..^suffix.Length];
            }

            return txNumber;
        }

        /// <summary>
        /// Only these three endings are stripped; any other ending stays visible in the invoice
        /// column.
        /// </summary>
        private static readonly string[] PaymentNumberSuffixes = ["-نقدي", "-آجل", "-خدمات"];
    }
}
