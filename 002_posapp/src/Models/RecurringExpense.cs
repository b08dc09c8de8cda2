/*
 * A monthly expense in RecurringExpenses that is posted on DayOfMonth at PostHour;
 * LastPostedPeriod ("yyyy-MM") records the last month posted.
 */
namespace pos_app.Models
{
    public class RecurringExpense
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public int DayOfMonth { get; set; } = 1;
        public int PostHour { get; set; }
        public bool IsActive { get; set; } = true;
        public int? UserId { get; set; }
        public string? LastPostedPeriod { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        /// <summary>The branch manager the expense belongs to; null for a shop-wide expense.</summary>
        public virtual User? User { get; set; }
    }
}
