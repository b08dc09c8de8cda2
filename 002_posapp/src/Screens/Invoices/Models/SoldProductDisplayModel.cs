/*
 * Holds one sold line of an invoice, tied to it by SaleId and InvoiceNumber, and derives a
 * per-piece price, a packaging label and a net total after the line's share of the discount. The
 * net total depends on OperationType, so the same discount share lowers a sales line and raises
 * any other kind.
 */
namespace pos_app.Screens.Invoices.Models
{
    public class SoldProductDisplayModel : pos_app.Shared.Services.DocumentChanges.IChangeMarkedRow
    {
        public int Id { get; set; }
        public int SaleId { get; set; }
        public string InvoiceNumber { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string CustomerName { get; set; } = "-";
        public string CustomerPhone { get; set; } = "-";
        public string ProductBarcode { get; set; } = string.Empty;
        public string PackagingName { get; set; } = "قطعة";
        public int PackagingUnits { get; set; } = 1;
        /// <summary>
        /// PackagingName "قطعة" with 6 units gives "قطعة (6)"; 1 unit or less gives an empty
        /// string, so single pieces show no label.
        /// </summary>
        public string PackagingText => PackagingUnits > 1 ? $"{PackagingName} ({PackagingUnits})" : "";

        /// <summary>
        /// Price is taken as the whole package price: Price 10 with 3 units gives 10/3 rounded to
        /// three places, 3.333; at 1 unit or less Price is returned unchanged, so zero units never
        /// divides.
        /// </summary>
        public decimal PiecePrice => PackagingUnits > 1 ? Math.Round(Price / PackagingUnits, 3) : Price;

        /// <summary>
        /// PackUnits and PackName are separate from PackagingUnits and PackagingName; none of the
        /// computed properties read them.
        /// </summary>
        public int PackUnits { get; set; }               // عدد القطع في الواحدة
        public string PackName { get; set; } = null!;  // اسم التغليفة
        public double Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal Total { get; set; }
        public string PaymentMethod { get; set; } = "نقدي";
        public string RawPaymentMethod { get; set; } = "نقدي";
        public string OperationType { get; set; } = "مبيعات";
        public decimal DiscountShare { get; set; }
        /// <summary>
        /// Only the exact literal "مبيعات" counts as a sale: with Total 100 and DiscountShare 5 a
        /// sale nets 95, while any other OperationType, including a misspelled one, nets 105.
        /// </summary>
        public decimal NetTotal => OperationType == "مبيعات"
            ? Total - DiscountShare   // البيع: الخصم ينخفض
            : Total + DiscountShare;  // الشراء: الخصم يرتفع
        public string ServiceName { get; set; } = null!;
        public DateTime DateTime { get; set; }
        public int? UserId { get; set; }

        public bool IsDeleted { get; set; }
        public bool CanDelete => !IsDeleted
                                 && Shared.Services.DocumentDelete.DocumentDeleteRules.CurrentUserMayDelete;
        public bool CanPrint => !IsDeleted;
        public int DeletedArchiveId { get; set; }

        /// <summary>
        /// The invoice number is used as is, so every line of one invoice has the same change
        /// number.
        /// </summary>
        public string ChangeNumber => InvoiceNumber;

        public bool IsEdited { get; set; }
        public string DeletedTip { get; set; } = string.Empty;
        public string EditedTip { get; set; } = string.Empty;
    }
}
