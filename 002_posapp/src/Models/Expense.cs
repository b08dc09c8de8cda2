/*
 * Maps one expense row for Entity Framework Core, with the total in Amount and, for the mixed
 * payment method, the split between CashAmount and ServiceAmount. The unmapped CashPortion and
 * PaymentMethodDisplay both read PaymentMethod. CashPortion gives how much of the expense was paid
 * in cash, and PaymentMethodDisplay gives a readable label for the payment.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace pos_app.Models
{
    public class Expense
    {
        [Key]
        public int Id { get; set; }

        [Required]
        [MaxLength(50)]
        public string ExpenseNumber { get; set; } = string.Empty;

        [Required]
        [Column(TypeName = "decimal(18,3)")]
        public decimal Amount { get; set; }

        [Required]
        [MaxLength(500)]
        public string Description { get; set; } = string.Empty;

        [Required]
        public DateTime ExpenseDate { get; set; }

        [Required]
        [MaxLength(20)]
        public string PaymentMethod { get; set; } = "نقدي"; // "نقدي", "خدمات", "متعدد"

        [Required]
        public DateTime CreatedAt { get; set; }

        [Required]
        public DateTime UpdatedAt { get; set; }

        public int? UserId { get; set; }
        public virtual User? User { get; set; }

        [Column(TypeName = "decimal(18,3)")]
        public decimal CashAmount { get; set; }

        [Column(TypeName = "decimal(18,3)")]
        public decimal ServiceAmount { get; set; }

        public int? ServiceId { get; set; }
        public virtual Service? Service { get; set; }

        // Recurring expense tracking
        public int? RecurringExpenseId { get; set; }

        [MaxLength(7)]
        public string? RecurringPeriod { get; set; } // e.g. "2026-08"

        /// <summary>
        /// Cash taken by this expense is all of Amount for the cash value, zero for the service
        /// value, CashAmount for the mixed value, and Amount for any unrecognised method. For
        /// example, a mixed expense of 100 with CashAmount 30 yields 30.
        /// </summary>
        [NotMapped]
        public decimal CashPortion => PaymentMethod switch
        {
            "نقدي" => Amount,
            "خدمات" => 0,
            "متعدد" => CashAmount,
            _ => Amount
        };

        [NotMapped]
        public bool IsEdited { get; set; }

        /// <summary>
        /// Mixed payments show both portions with two decimals and name the linked Service when it
        /// is loaded, e.g. cash 30.00 plus the service's name and 70.00. Any unrecognised method is
        /// shown as cash.
        /// </summary>
        [NotMapped]
        public string PaymentMethodDisplay => PaymentMethod switch
        {
            "نقدي" => "نقدي",
            "خدمات" => Service != null ? $"خدمات — {Service.Name}" : "خدمات",
            "متعدد" => Service != null
                ? $"نقدي {CashAmount:N2} + {Service.Name} {ServiceAmount:N2}"
                : $"نقدي {CashAmount:N2} + خدمات {ServiceAmount:N2}",
            _ => "نقدي"
        };

        [NotMapped]
        public string EditedTip { get; set; } = string.Empty;
    }
}
