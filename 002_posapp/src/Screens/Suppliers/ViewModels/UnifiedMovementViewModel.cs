/*
 * Builds one display row for a supplier's account ledger from any of four sources: a stored credit
 * transaction, an already-built credit movement row, a cash or service purchase, or a purchase
 * return. Each static factory maps its source onto the shared fields, formats the date and a
 * 12-hour time, and picks a display label. The caller supplies the running balance; no factory
 * computes it. The flags the factories set (PurchaseId, IsPurchaseRow, IsInformational, IsDeleted,
 * DeleteKind) drive the computed CanEdit, CanEditInWindow, CanDelete, CanPrint and balance-display
 * properties. Edit and delete permissions are read live from the shared policy classes on every
 * access.
 */
using pos_app.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.PurchaseEdit;
using System;
using DocumentDelete = pos_app.Shared.Services.DocumentDelete;

namespace pos_app.Screens.Suppliers.ViewModels
{
    /// <summary>
    /// Declared as an IChangeMarkedRow. The factories never set the change fields IsEdited and
    /// EditedTip. Of the deletion fields, only FromCreditMovement copies IsDeleted, DeletedTip,
    /// GoneWord and DeletedArchiveId.
    /// </summary>
    public class UnifiedMovementViewModel : pos_app.Shared.Services.DocumentChanges.IChangeMarkedRow
    {
        /// <summary>
        /// Holds the key of the source record, which is a transaction, movement, purchase or return
        /// id. The same number can therefore appear on rows of different kinds, and DeleteTarget
        /// pairs it with DeleteKind to tell them apart.
        /// </summary>
        public int Id { get; set; }
        
        /// <summary>
        /// المعرف الفعلي للفاتورة (PurchaseId من SupplierTransaction).
        /// </summary>
        public int? PurchaseId { get; set; }

        /// <summary>هل يمكن تعديل هذا السجل؟ (مرتبط بفاتورة مشتريات، غير محذوف، والمستخدم مخوَّل بالتعديل)</summary>
        public bool CanEdit => PurchaseId.HasValue && !IsDeleted && pos_app.Shared.Services.DocumentEdit.DocumentEditPlanner.CurrentUserMayEdit;

        /// <summary>هل هذا عنصر حركة في المشتريات (لتمييزه من الدفع وإلغاء زر تعديل البيانات الخارجي في النافذة)؟</summary>
        public bool IsPurchaseRow { get; set; }

        /// <summary>
        /// هل يمكن فتح نافذة تعديل الحركة؟ متاح لكل ما يمكن حذفه ما لم يكن صف مشتريات.
        /// </summary>
        public bool CanEditInWindow => CanDelete && !IsPurchaseRow;

        /// <summary>هل هذا السجل مُلغى/محذوف؟</summary>
        public bool IsDeleted { get; set; }

        /// <summary>هل يمكن حذف هذا السجل نهائياً؟ (ليس محذوفاً بالفعل + صلاحية الحذف)</summary>
        public bool CanDelete => !IsDeleted && DocumentDelete.DocumentDeleteRules.CurrentUserMayDelete;

        /// <summary>هل يمكن طباعة وصل لهذه الحركة؟ (المحذوف غير قابل للطباعة)</summary>
        public bool CanPrint => !IsDeleted;

        /// <summary>
        /// معرّف السجل في الأرشيف لحركة محذوفة. 0 = غير معروف.
        /// </summary>
        public int DeletedArchiveId { get; set; }

        /// <summary>
        /// هل عُدّل هذا السجل؟
        /// </summary>
        public bool IsEdited { get; set; }

        /// <summary>رقم المستند بعد تجريده من اللاحقة لربطه بصف الأرشيف.</summary>
        public string ChangeNumber => DocumentDelete.DocumentDeleteService.StripPart(InvoiceNumber);

        /// <summary>هدف الحذف لهذا السجل (نوع + معرف).</summary>
        public DocumentDelete.DeleteTarget DeleteTarget => new(DeleteKind, Id);

        /// <summary>
        /// الرصيد بعد الحركة للعرض — فارغ للمحذوف وللحركات المعلوماتية وللرصيد الصفري.
        /// يبقى الرقم الأصلي في RunningBalance.
        /// </summary>
        public string RunningBalanceDisplay =>
            (!IsDeleted && !IsInformational && RunningBalance != 0) ? RunningBalance.ToString("N2") : string.Empty;

        /// <summary>
        /// Holds the amount as stored on the source, with no sign applied for returns or payments.
        /// IsReturn and IsPayment give the direction.
        /// </summary>
        public decimal Total { get; set; }

        /// <summary>
        /// Holds the balance after this row, as passed in by the caller. Purchase and return rows
        /// receive one but never show it, because they are informational.
        /// </summary>
        public decimal RunningBalance { get; set; }

        /// <summary>
        /// Keeps the full timestamp for ordering, because Time is 12-hour text that does not sort
        /// correctly as a string.
        /// </summary>
        public DateTime SortDate { get; set; }

        /// <summary>
        /// Set for entries that move the credit account. SourceColor checks it before looking at
        /// Source.
        /// </summary>
        public bool IsCredit { get; set; }

        public bool IsReturn { get; set; }

        public bool IsPayment { get; set; }

        /// <summary>
        /// Only credit movements copy this flag; every other factory leaves it false.
        /// </summary>
        public bool IsMulti { get; set; }

        /// <summary>
        /// Marks reference-only rows and blanks RunningBalanceDisplay. FromPurchase and FromReturn
        /// always set it, and FromCreditMovement copies it.
        /// </summary>
        public bool IsInformational { get; set; }
        
        /// <summary>
        /// Maps a raw credit transaction. DeleteKind keeps its SupplierEntry default and IsDeleted
        /// stays false.
        /// </summary>
        public static UnifiedMovementViewModel FromCreditTransaction(SupplierTransaction transaction, decimal balanceAfter)
        {
            string amPm = transaction.TransactionDate.Hour >= 12 ? "م" : "ص";
            // Converts 0–23 to 1–12: hour 0 gives 12 with the morning suffix, and hour 13 gives 1
            // with the evening suffix, shown as for example 01:05:09.
            int hour12 = transaction.TransactionDate.Hour % 12;
            if (hour12 == 0) hour12 = 12;
            string time12h = $"{hour12:D2}:{transaction.TransactionDate:mm:ss} {amPm}";
            
            bool isReturn = transaction.TransactionType == "مرتجع آجل";
            // Three payment spellings count as payments. The plain spelling is relabelled below so
            // that both cash forms show the same label.
            bool isPayment = transaction.TransactionType == "سداد" || transaction.TransactionType == "سداد نقدي" || transaction.TransactionType == "سداد خدمات";

            string displayType = transaction.TransactionType;
            // Both credit-purchase spellings collapse into one label. Any other unmatched type
            // keeps its stored name as the label.
            if (transaction.TransactionType == "شراء آجل" || transaction.TransactionType == "آجل") displayType = "مشتريات آجل";
            else if (transaction.TransactionType == "مرتجع آجل") displayType = "مرتجعات آجل";
            else if (transaction.TransactionType == "سداد خدمات") 
            {
                // Prefers the linked service's name and falls back to a tag stored in the notes.
                // With neither, the label stays the bare type.
                string svcName = transaction.Service?.Name ?? NotesHelper.ExtractLegacyServiceTag(transaction.Notes);
                if (!string.IsNullOrEmpty(svcName)) displayType = "سداد خدمات - " + svcName;
            }
            else if (transaction.TransactionType == "سداد") displayType = "سداد نقدي";

            // PurchaseId is kept only for credit purchases, so CanEdit can turn on only for those.
            // IsPurchaseRow is true for any transaction linked to a purchase, including returns,
            // which turns off CanEditInWindow for them. Notes lose the service tag, which appears
            // in ServiceName instead.
            return new UnifiedMovementViewModel
            {
                Id = transaction.Id,
                PurchaseId = transaction.TransactionType == "شراء آجل" || transaction.TransactionType == "آجل" ? transaction.PurchaseId : null,
                IsPurchaseRow = transaction.PurchaseId != null,
                InvoiceNumber = transaction.TransactionNumber,
                Type = displayType,
                Date = transaction.TransactionDate.ToString("yyyy/MM/dd"),
                Time = time12h,
                Total = transaction.Amount,
                RunningBalance = balanceAfter,
                Notes = NotesHelper.StripLegacyServiceTag(transaction.Notes) ?? string.Empty,
                ServiceName = transaction.Service?.Name ?? NotesHelper.ExtractLegacyServiceTag(transaction.Notes),
                SortDate = transaction.TransactionDate,
                Source = "آجل",
                IsCredit = true,
                IsReturn = isReturn,
                IsPayment = isPayment
            };
        }

        /// <summary>
        /// Wraps a movement row that is already labelled, so the tests below compare display
        /// labels, not stored types. Informational movements lose PurchaseId, which makes CanEdit
        /// false, and are not counted as credit.
        /// </summary>
        public static UnifiedMovementViewModel FromCreditMovement(SupplierMovementViewModel creditMov, decimal balanceAfter)
        {
            bool isReturn = creditMov.PaymentType == "مرتجعات آجل";
            // The prefix matches catch labels with a suffix, such as a service name appended to
            // the service-payment label, or the multi-payment label.
            bool isPayment = creditMov.PaymentType == "سداد" || creditMov.PaymentType == "سداد نقدي" || creditMov.PaymentType.StartsWith("سداد خدمات") || creditMov.PaymentType.StartsWith("سداد متعدد");
            // The deletion state and archive id are carried over. DeleteKind is set explicitly so
            // that DeleteTarget points at a supplier entry.
            return new UnifiedMovementViewModel
            {
                Id = creditMov.Id,
                PurchaseId = creditMov.IsInformational ? null : creditMov.PurchaseId,
                IsPurchaseRow = creditMov.PurchaseId != null,
                InvoiceNumber = creditMov.InvoiceNumber,
                Type = creditMov.PaymentType,
                Date = creditMov.Date,
                Time = creditMov.Time,
                Total = creditMov.Total,
                RunningBalance = balanceAfter,
                Notes = creditMov.Notes,
                ServiceName = creditMov.ServiceName,
                SortDate = creditMov.SortDate,
                Source = "آجل",
                IsCredit = !creditMov.IsInformational,
                IsReturn = isReturn,
                IsPayment = isPayment,
                IsMulti = creditMov.IsMulti,
                IsInformational = creditMov.IsInformational,
                DeleteKind = DocumentDelete.DeleteTargetKind.SupplierEntry,
                IsDeleted = creditMov.IsDeleted,
                DeletedTip = creditMov.DeletedTip,
                GoneWord = creditMov.GoneWord,
                DeletedArchiveId = creditMov.DeletedArchiveId
            };
        }

        /// <summary>
        /// Maps a cash or service purchase. Because PurchaseId equals the purchase id, CanEdit
        /// depends only on deletion and permission. IsPurchaseRow hides the in-window edit, and
        /// IsInformational hides the running balance.
        /// </summary>
        public static UnifiedMovementViewModel FromPurchase(Models.Purchase purchase, decimal balanceAtTime)
        {
            string amPm = purchase.PurchaseDate.Hour >= 12 ? "م" : "ص";
            int hour12 = purchase.PurchaseDate.Hour % 12;
            if (hour12 == 0) hour12 = 12;
            string time12h = $"{hour12:D2}:{purchase.PurchaseDate:mm:ss} {amPm}";

            string serviceName = purchase.Service?.Name ?? NotesHelper.ExtractLegacyServiceTag(purchase.Notes);
            string typeLabel;
            // Only the service method gets a service label; every other method is labelled as
            // cash.
            if (purchase.PaymentMethod == "خدمات")
            {
                typeLabel = !string.IsNullOrEmpty(serviceName)
                    ? $"مشتريات خدمات - {serviceName}"
                    : "مشتريات خدمات";
            }
            else
            {
                typeLabel = "مشتريات نقدي";
            }

            // Source keeps the raw payment method, which SourceColor compares against the cash
            // word.
            return new UnifiedMovementViewModel
            {
                Id = purchase.Id,
                PurchaseId = purchase.Id,
                IsPurchaseRow = true,
                InvoiceNumber = purchase.PurchaseNumber,
                Type = typeLabel,
                Date = purchase.PurchaseDate.ToString("yyyy/MM/dd"),
                Time = time12h,
                Total = purchase.TotalAmount,
                RunningBalance = balanceAtTime,
                Notes = NotesHelper.StripLegacyServiceTag(purchase.Notes) ?? string.Empty,
                ServiceName = purchase.Service?.Name ?? NotesHelper.ExtractLegacyServiceTag(purchase.Notes),
                SortDate = purchase.PurchaseDate,
                Source = purchase.PaymentMethod,
        DeleteKind = DocumentDelete.DeleteTargetKind.Purchase,
                IsCredit = false,
                IsReturn = false,
                IsPayment = false,
                IsInformational = true
            };
        }

        /// <summary>
        /// Maps a purchase return. With no PurchaseId, CanEdit is always false. With IsPurchaseRow
        /// false, CanEditInWindow follows CanDelete alone.
        /// </summary>
        public static UnifiedMovementViewModel FromReturn(Models.PurchaseReturn ret, decimal balanceAtTime)
        {
            string amPm = ret.ReturnDate.Hour >= 12 ? "م" : "ص";
            int hour12 = ret.ReturnDate.Hour % 12;
            if (hour12 == 0) hour12 = 12;
            string time12h = $"{hour12:D2}:{ret.ReturnDate:mm:ss} {amPm}";

            string serviceName = ret.Service?.Name ?? NotesHelper.ExtractLegacyServiceTag(ret.Notes);
            string typeLabel;
            if (ret.PaymentMethod == "خدمات")
            {
                typeLabel = !string.IsNullOrEmpty(serviceName)
                    ? $"مرتجعات خدمات - {serviceName}"
                    : "مرتجعات خدمات";
            }
            else
            {
                typeLabel = "مرتجعات نقدي";
            }

            return new UnifiedMovementViewModel
            {
                Id = ret.Id,
                InvoiceNumber = ret.ReturnNumber,
                Type = typeLabel,
                Date = ret.ReturnDate.ToString("yyyy/MM/dd"),
                Time = time12h,
                Total = ret.TotalAmount,
                RunningBalance = balanceAtTime,
                Notes = NotesHelper.StripLegacyServiceTag(ret.Notes) ?? string.Empty,
                ServiceName = ret.Service?.Name ?? NotesHelper.ExtractLegacyServiceTag(ret.Notes),
                SortDate = ret.ReturnDate,
                Source = ret.PaymentMethod,
        DeleteKind = DocumentDelete.DeleteTargetKind.PurchaseReturn,
                IsCredit = false,
                IsReturn = true,
                IsPayment = false,
                IsInformational = true
            };
        }
        
        /// <summary>
        /// Returns the text inside a leading bracket pair. The lazy match stops at the first
        /// closing bracket, so "[A][B] x" gives "A". Blank or untagged notes give an empty string.
        /// </summary>
        private static string ExtractServiceName(string? notes)
        {
            if (string.IsNullOrWhiteSpace(notes)) return string.Empty;
            var match = System.Text.RegularExpressions.Regex.Match(notes, @"^\[(.+?)\]");
            return match.Success ? match.Groups[1].Value : string.Empty;
        }
        
        /// <summary>
        /// Removes a leading bracketed tag and the whitespace after it, then trims the rest, so
        /// "[A]  note " becomes "note".
        /// </summary>
        private static string ExtractCleanNotes(string? notes)
        {
            if (string.IsNullOrWhiteSpace(notes)) return string.Empty;
            return System.Text.RegularExpressions.Regex.Replace(notes, @"^\[.+?\]\s*", "").Trim();
        }
        
        public string InvoiceNumber { get; set; } = string.Empty;

        public string Type { get; set; } = string.Empty;

        public string Date { get; set; } = string.Empty;

        public string Time { get; set; } = string.Empty;

        public string Notes { get; set; } = string.Empty;

        public string ServiceName { get; set; } = string.Empty;

        /// <summary>
        /// Credit rows always take the first color, whatever their Source. Otherwise, the cash
        /// method gets the second color and every other source, services included, gets the third.
        /// </summary>
        public string SourceColor =>
            IsCredit ? "#dc2626" :
            Source == "نقدي" ? "#16a34a" : "#2563eb";

        public string Source { get; set; } = string.Empty;

        /// <summary>
        /// This default is what FromCreditTransaction and any row built outside the factories end
        /// up with.
        /// </summary>
        public DocumentDelete.DeleteTargetKind DeleteKind { get; set; } = DocumentDelete.DeleteTargetKind.SupplierEntry;

        public string DeletedTip { get; set; } = string.Empty;
        /// <summary>
        /// The label shown for a deleted row, unless a credit movement supplies its own.
        /// </summary>
        public string GoneWord { get; set; } = "محذوف";

        /// <summary>
        /// No code shown here sets this, so it stays empty until a caller fills it.
        /// </summary>
        public string EditedTip { get; set; } = string.Empty;
    }
}
