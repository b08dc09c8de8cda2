/*
 * One closed cash-drawer period in CashRegisterSessions, with its totals and the counted
 * difference.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace pos_app.Models
{
    public class CashRegisterSession
    {
        public int Id { get; set; }
        public int? UserId { get; set; }
        public DateTime PeriodStart { get; set; }
        public DateTime PeriodEnd { get; set; }
        public decimal TotalCashSales { get; set; }
        public decimal TotalCashReturns { get; set; }
        public decimal TotalCustomerPayments { get; set; }
        public decimal TotalExpenses { get; set; }
        public decimal ExpectedAmount { get; set; }
        public decimal ActualAmount { get; set; }
        public decimal Difference { get; set; }
        public decimal DrawerFloat { get; set; }
        public string? Notes { get; set; }
        public DateTime CreatedAt { get; set; }
        public virtual User? User { get; set; }


        /// <summary>Label of the changes made to this period after it was closed, or null.</summary>
        [NotMapped]
        public string? LateChip { get; set; }

        /// <summary>True while some of those late changes are unread.</summary>
        [NotMapped]
        public bool LateChipIsNew { get; set; }
    }
}
