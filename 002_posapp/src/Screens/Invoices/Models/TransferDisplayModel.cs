/*
 * Holds one stock transfer row between branches: direction, branch, product count and total. It
 * carries the same delete, print and change-marking fields as the invoice rows, and all of them
 * are plain data except the computed flags.
 */
namespace pos_app.Screens.Invoices.Models
{
    public class TransferDisplayModel : pos_app.Shared.Services.DocumentChanges.IChangeMarkedRow
    {
        public int Id { get; set; }
        public string TransferNumber { get; set; } = string.Empty;
        public DateTime DateTime { get; set; }
        public int ProductCount { get; set; }
        public decimal TotalAmount { get; set; }
        /// <summary>
        /// The default is the literal "خروج"; nothing in this class checks the value, so any string
        /// is kept.
        /// </summary>
        public string TransferType { get; set; } = "خروج";
        public string BranchName { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public int? UserId { get; set; }
        public bool IsDeleted { get; set; }
        /// <summary>
        /// A deleted transfer can be neither deleted again nor printed; a live one is deletable
        /// only while CurrentUserMayDelete is true at the moment of reading.
        /// </summary>
        public bool CanDelete => !IsDeleted
                                 && Shared.Services.DocumentDelete.DocumentDeleteRules.CurrentUserMayDelete;
        public bool CanPrint => !IsDeleted;
        public int DeletedArchiveId { get; set; }

        // 🔵 معلومات الأرقام
        public string ChangeNumber => TransferNumber;

        public bool IsEdited { get; set; }
        public string DeletedTip { get; set; } = string.Empty;
        public string EditedTip { get; set; } = string.Empty;
    }
}
