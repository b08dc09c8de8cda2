/*
 * One movement on a customer account in CustomerTransactions (payment, sale on credit, return...).
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace pos_app.Models
{
    public class CustomerTransaction
    {
        public int Id { get; set; }
        public string TransactionNumber { get; set; } = string.Empty;
        public int CustomerId { get; set; }
        public string TransactionType { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string? PaymentMethod { get; set; }
        public decimal CashAmount { get; set; }
        public decimal ServiceAmount { get; set; }
        public string? Notes { get; set; }
        public DateTime TransactionDate { get; set; }
        public DateTime CreatedAt { get; set; }
        public int? SaleId { get; set; }
        public int? ReturnId { get; set; }
        public int? ServiceId { get; set; }
        public int? UserId { get; set; }
        public virtual Customer? Customer { get; set; }
        public virtual Sale? Sale { get; set; }
        public virtual Return? Return { get; set; }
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
