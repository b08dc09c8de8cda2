/*
 * One category's row in the sales statistics, summed from its products' rows: pieces sold (also as
 * whole boxes and remaining pieces), sales, cost and discount share, and the profit from them.
 */
namespace pos_app.Models
{
    public class CategorySalesStatistics
    {
        public int CategoryId { get; set; }
        public string CategoryName { get; set; } = string.Empty;
        public double QuantitySold { get; set; }
        public long SoldBoxes { get; set; }
        public double SoldRestPieces { get; set; }

        /// <summary>Boxes and rest pieces as one phrase; empty without whole boxes, like the screen's box totals.</summary>
        public string SoldBoxText => SoldBoxes == 0 ? string.Empty : pos_app.Shared.Helpers.PackQuantity.TotalText(SoldBoxes, SoldRestPieces);
        public decimal TotalSalePrice { get; set; }
        public decimal TotalPurchasePrice { get; set; }
        public decimal TotalDiscountShare { get; set; }

        /// <summary>Sales after discounts.</summary>
        public decimal NetSalePrice => TotalSalePrice - TotalDiscountShare;

        public decimal TotalProfit => NetSalePrice - TotalPurchasePrice;

        /// <summary>Profit as a percentage of cost; 0 without cost.</summary>
        public double ProfitPercentage => TotalPurchasePrice > 0 ? (double)(TotalProfit / TotalPurchasePrice) * 100 : 0;
    }
}
