/*
 * Plain data rows for two product reports: a ranking row with quantity sold, revenue and profit,
 * and a slow-mover row with stock on hand, last sale and locked capital.
 */
using System;

namespace pos_app.Shared.Helpers.Printing
{
    /// <summary>صف في ترتيب المنتجات.</summary>
    public class ProductRankRow
    {
        public string Barcode { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Quantities are doubles, so fractional amounts fit.
        /// </summary>
        public double QtySold { get; set; }
        public decimal Revenue { get; set; }
        public decimal Profit { get; set; }
    }

    /// <summary>منتج بطيء الحركة — قيمة محتبسة في المخزون.</summary>
    public class SlowMoverRow
    {
        public string Barcode { get; set; } = "";
        public string Name { get; set; } = "";
        public double CurrentQty { get; set; }
        public DateTime? LastSold { get; set; }
        public int DaysSinceLastSale { get; set; }
        public decimal CapitalLocked { get; set; }
    }
}
