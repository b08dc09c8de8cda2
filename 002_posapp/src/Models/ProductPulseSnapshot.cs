/*
 * The computed sales pulse of one product (table ProductPulses, key ProductId).
 */
namespace pos_app.Models
{
    /// <summary>
    /// Stores the pulse figures as decimal, while Product holds DailyProfit, RankScore,
    /// ForgottenRate and CoverDays as double. Copying between the two types therefore needs
    /// conversions.
    /// </summary>
    public class ProductPulseSnapshot
    {
        /// <summary>
        /// ProductId is the key, so a product has at most one snapshot. ComputedAt records when
        /// that snapshot was made.
        /// </summary>
        public int ProductId { get; set; }
        public string Status { get; set; } = string.Empty;
        public int ProfitRank { get; set; }
        public decimal RankScore { get; set; }
        public decimal PurchasePriority { get; set; }
        public decimal DailyProfit { get; set; }
        public decimal DailyUnits { get; set; }
        /// <summary>
        /// Decimal has no infinity, unlike the double Product.CoverDays, which starts at positive
        /// infinity. An infinite cover cannot be stored as a number here.
        /// </summary>
        public decimal? CoverDays { get; set; }
        public decimal AvailableDays { get; set; }
        public decimal ForgottenRate { get; set; }
        public bool IsPromising { get; set; }
        public int SaleDaysRecent { get; set; }
        public decimal ProfitRecent { get; set; }
        public int OverallOrder { get; set; }
        public int LensOrder { get; set; }
        public DateTime? LastSale { get; set; }
        public DateTime? LastPurchase { get; set; }
        public DateTime ComputedAt { get; set; }
    }
}
