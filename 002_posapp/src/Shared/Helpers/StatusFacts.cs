/*
 * The facts the product status engine (ProductStatusRule.Resolve) and the status hints read for one
 * product: its year, recent and all-time sales, its stock and prices, its last delivery and count,
 * the day the shop last sold, and how many days the stock covers.
 */
namespace pos_app.Shared.Helpers
{
    public sealed class StatusFacts
    {
        public decimal ProfitYear { get; set; }
        public double DailyProfit { get; set; }
        public int SaleDaysYear { get; set; }
        public DateTime? LastSale { get; set; }

        public double Quantity { get; set; }
        public double? MinimumQuantity { get; set; }
        public DateTime? CreatedAt { get; set; }
        public decimal SalePrice { get; set; }
        public decimal PurchasePrice { get; set; }

        /// <summary>Gross profit of the ranking window, and what was deducted from it.</summary>
        public decimal ProfitRecent { get; set; }
        public decimal DeductedRecent { get; set; }
        public int SaleDaysRecent { get; set; }
        public DateTime? FirstSaleRecent { get; set; }

        public decimal ProfitAll { get; set; }
        public int SaleDaysAll { get; set; }
        public DateTime? FirstSaleAll { get; set; }

        public DateTime? LastPurchase { get; set; }
        public DateTime? LastCount { get; set; }
        /// <summary>The shop's last sale: the day silence is measured up to.</summary>
        public DateTime? AsOf { get; set; }
        public double CoverDays { get; set; }
    }
}
