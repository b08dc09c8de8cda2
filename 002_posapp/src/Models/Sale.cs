/*
 * A sales invoice in Sales: number, totals, payment split, customer and the user who made it.
 */
namespace pos_app.Models
{
    public class Sale
    {
        public int Id { get; set; }
        public string InvoiceNumber { get; set; } = string.Empty;
        public decimal TotalAmount { get; set; }
        public string PaymentMethod { get; set; } = "نقدي";
        public DateTime SaleDate { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public int? CustomerId { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerPhone { get; set; }
        /// <summary>
        /// Links the payment Service (bank or wallet) that took the non-cash part, if there was
        /// one.
        /// </summary>
        public int? ServiceId { get; set; }
        public int? UserId { get; set; }
        public string? PaymentReference { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// A discount on the whole invoice; each SaleItem keeps its own part of it in
        /// DiscountShare.
        /// </summary>
        public decimal DiscountAmount { get; set; }
        /// <summary>
        /// CashAmount, CreditAmount and ServiceAmount record how the total was split across the
        /// payment kinds.
        /// </summary>
        public decimal CashAmount { get; set; }
        public decimal CreditAmount { get; set; }
        public decimal ServiceAmount { get; set; }
        public int? MobileUserId { get; set; }
        public string? MobileUserName { get; set; }


        /// <summary>
        /// A line may sell stock or prepaid cards; a card line is marked by CardId or
        /// CardDenominationId and may have no ProductId.
        /// </summary>
        public virtual ICollection<SaleItem> Items { get; set; } = new List<SaleItem>();
        public virtual Customer? Customer { get; set; }
        public virtual Service? Service { get; set; }
        public virtual User? User { get; set; }
    }
}
