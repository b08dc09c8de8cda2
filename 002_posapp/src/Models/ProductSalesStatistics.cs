/*
 * One product's row in the sales statistics: what was sold in the period (pieces, sales at the
 * packaging price, cost at the piece purchase price, discount share), the product's identity and
 * stock found for it, and the sales pulse figures copied from the product for the status columns.
 */
namespace pos_app.Models
{
    public class ProductSalesStatistics
    {
        public int ProductId { get; set; }
        public string Barcode { get; set; } = string.Empty;

        /// <summary>Every barcode the rows were sold under, the main one first.</summary>
        public string[] AllBarcodes { get; set; } = Array.Empty<string>();
        public string ProductName { get; set; } = string.Empty;
        public int? CategoryId { get; set; }

        /// <summary>Pieces sold (quantity times packaging units).</summary>
        public double QuantitySold { get; set; }
        public decimal TotalSales { get; set; }
        public decimal TotalCost { get; set; }
        public decimal TotalDiscountShare { get; set; }

        /// <summary>Average piece prices over the period.</summary>
        public decimal SalePrice { get; set; }
        public decimal PurchasePrice { get; set; }

        /// <summary>Sales less discounts less cost.</summary>
        public decimal TotalProfit => TotalSales - TotalDiscountShare - TotalCost;

        /// <summary>Profit of one piece; 0 when nothing was sold.</summary>
        public decimal ProfitPerUnit => QuantitySold > 0 ? TotalProfit / (decimal)QuantitySold : 0;

        /// <summary>Profit as a percentage of cost; 0 without cost.</summary>
        public double ProfitPercentage => TotalCost > 0 ? (double)(TotalProfit / TotalCost) * 100 : 0;

        public double CurrentStock { get; set; }
        public double? MinimumQuantity { get; set; }
        public bool HasCatalogProduct { get; set; }
        public bool IsGrouped { get; set; }
        public bool IsDeletedProduct { get; set; }
        public bool IsShortage { get; set; }
        public DateTime? CreatedAt { get; set; }
        public decimal? CatalogSalePrice { get; set; }
        public decimal? CatalogPurchasePrice { get; set; }
        public int DisplayIndex { get; set; }

        /// <summary>The product's largest packaging now, for the box view (0 units when none).</summary>
        public string? PackName { get; set; }
        public int PackUnits { get; set; }

        // Sales pulse, as on Product.
        public decimal ProfitYear { get; set; }
        public double DailyProfit { get; set; }
        public double PurchasePriority { get; set; }
        public int SaleDaysYear { get; set; }
        public DateTime? LastSaleDate { get; set; }
        public decimal ProfitRecent { get; set; }
        public int SaleDaysRecent { get; set; }
        public DateTime? FirstSaleRecent { get; set; }
        public decimal ProfitAll { get; set; }
        public int SaleDaysAll { get; set; }
        public DateTime? FirstSaleAll { get; set; }
        public DateTime? LastPurchaseDate { get; set; }
        public DateTime? LastCountDate { get; set; }
        public DateTime? PulseAsOf { get; set; }
        public decimal DeductedRecent { get; set; }
        public double AvailableDays { get; set; }
        public double CoverDays { get; set; } = double.PositiveInfinity;
    }
}
