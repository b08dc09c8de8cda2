/*
 * One movement on a supplier account in SupplierTransactions.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace pos_app.Models
{
    public class SupplierTransaction
    {
        public int Id { get; set; }
        public string TransactionNumber { get; set; } = string.Empty;
        public int SupplierId { get; set; }
        public string TransactionType { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string? PaymentMethod { get; set; }
        public decimal CashAmount { get; set; }
        public decimal ServiceAmount { get; set; }
        public string? Notes { get; set; }
        public DateTime TransactionDate { get; set; }
        public DateTime CreatedAt { get; set; }
        public int? PurchaseId { get; set; }
        public int? PurchaseReturnId { get; set; }
        public int UserId { get; set; }
        public int? ServiceId { get; set; }


        public virtual Supplier? Supplier { get; set; }
        public virtual Purchase? Purchase { get; set; }
        public virtual PurchaseReturn? PurchaseReturn { get; set; }
        public virtual Service? Service { get; set; }
        public virtual User? User { get; set; }

        /// <summary>
        /// Cash the movement took through the drawer: all of Amount in cash, none through a
        /// service, CashAmount for a mixed payment, and Amount for any other method.
        /// </summary>
        [NotMapped]
        public decimal CashPortion => PaymentMethod switch
        {
            "نقدي" => Amount,
            "خدمات" => 0,
            "متعدد" => CashAmount,
            _ => Amount
        };
    }
}
