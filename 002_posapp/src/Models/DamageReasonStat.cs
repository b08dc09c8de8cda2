/*
 * The damaged-goods loss of one reason: lines, pieces, amount and its share of the total loss.
 */
namespace pos_app.Models
{
    public class DamageReasonStat
    {
        public string Reason { get; set; } = string.Empty;
        public int ItemsCount { get; set; }
        public double Units { get; set; }
        public decimal Amount { get; set; }
        public double Percentage { get; set; }
    }
}
