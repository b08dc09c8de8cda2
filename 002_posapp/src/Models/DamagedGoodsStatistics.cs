/*
 * Damaged-goods totals of a period: how many write-offs, the loss and pieces by reason (largest
 * first), the top reason and the ten products with the largest loss.
 */
namespace pos_app.Models
{
    public class DamagedGoodsStatistics
    {
        public int OperationsCount { get; set; }
        public decimal TotalLoss { get; set; }
        public double TotalUnits { get; set; }
        public string TopReason { get; set; } = "—";
        public List<DamageReasonStat> ByReason { get; set; } = new List<DamageReasonStat>();
        public List<DamagedProductStat> TopProducts { get; set; } = new List<DamagedProductStat>();
    }
}
