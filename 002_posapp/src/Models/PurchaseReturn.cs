/*
 * A return of goods to a supplier in PurchaseReturns.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace pos_app.Models
{
    public class PurchaseReturn
    {
        public int Id { get; set; }
        public string ReturnNumber { get; set; } = string.Empty;
        public int SupplierId { get; set; }
        public decimal TotalAmount { get; set; }
        public string PaymentMethod { get; set; } = "نقدي";
        public decimal CashAmount { get; set; }
        public decimal CreditAmount { get; set; }
        public decimal ServiceAmount { get; set; }
        public string? Notes { get; set; }
        public DateTime ReturnDate { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public int UserId { get; set; }
        public int? ServiceId { get; set; }


        public virtual ICollection<PurchaseReturnItem> Items { get; set; } = new List<PurchaseReturnItem>();
        public virtual Supplier? Supplier { get; set; }
        public virtual Service? Service { get; set; }
        public virtual User? User { get; set; }

        /// <summary>
        /// Cash the document moved through the drawer: the whole total when paid in cash, the
        /// recorded cash part otherwise (none for a service payment).
        /// </summary>
        [NotMapped]
        public decimal TreasuryCashAmount => PaymentMethod switch
        {
            "نقدي" => TotalAmount,
            "خدمات" => 0,
            _ => CashAmount
        };
    }
}
