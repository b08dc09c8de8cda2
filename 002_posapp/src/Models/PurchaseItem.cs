/*
 * One line of a purchase invoice in PurchaseItems.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace pos_app.Models
{
    public class PurchaseItem
    {
        public int Id { get; set; }
        public int PurchaseId { get; set; }
        public int ProductId { get; set; }
        public string ProductBarcode { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public double Quantity { get; set; } = 1;
        public decimal PurchasePrice { get; set; }
        public DateTime CreatedAt { get; set; }
        public int? PackagingId { get; set; }
        public string? PackagingName { get; set; } = "قطعة";
        public int PackagingUnits { get; set; } = 1;


        public virtual Purchase? Purchase { get; set; }
        public virtual Product? Product { get; set; }

        /// <summary>Line total: quantity times the purchase price of the packaging.</summary>
        [NotMapped]
        public decimal Total => (decimal)Quantity * PurchasePrice;

        /// <summary>Pieces the line moves: quantity times the units of its packaging.</summary>
        [NotMapped]
        public double PurchasedUnits => Quantity * (PackagingUnits <= 0 ? 1 : PackagingUnits);
    }
}
