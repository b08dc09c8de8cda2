/*
 * Maps one product's line in an inventory audit, keeping the product's barcode, name, recorded
 * quantity and prices alongside the counted ActualQuantity. The three difference fields are stored
 * values, not computed here, so whatever writes an item must set them consistently. The parent
 * audit's totals sum these stored differences.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace pos_app.Models
{
    public class InventoryAuditItem
    {
        [Key]
        public int Id { get; set; }

        [Required]
        public int InventoryAuditId { get; set; }

        [Required]
        public int ProductId { get; set; }

        [Required]
        [MaxLength(50)]
        public string ProductBarcode { get; set; } = string.Empty;

        [Required]
        [MaxLength(200)]
        public string ProductName { get; set; } = string.Empty;

        /// <summary>
        /// Recorded stock for the product, compared against ActualQuantity. Using double allows
        /// fractional quantities.
        /// </summary>
        [Required]
        public double CurrentQuantity { get; set; }

        [Required]
        public double ActualQuantity { get; set; }

        [Required]
        public double QuantityDifference { get; set; }

        [Required]
        [Column(TypeName = "decimal(18,3)")]
        public decimal CurrentPurchasePrice { get; set; }

        [Required]
        [Column(TypeName = "decimal(18,3)")]
        public decimal CurrentSalePrice { get; set; }

        [Required]
        [Column(TypeName = "decimal(18,3)")]
        public decimal PurchasePriceDifference { get; set; }

        [Required]
        [Column(TypeName = "decimal(18,3)")]
        public decimal SalePriceDifference { get; set; }

        [Required]
        public DateTime CreatedAt { get; set; }

        [Required]
        public bool IsApplied { get; set; }

        // ── Collaborative counting: who counted this product ───────────────
        [MaxLength(100)]
        public string? CountedByName { get; set; }
        /// <summary>
        /// Who counted the item, from which source and when are all optional, so an item saved
        /// without that information keeps them null.
        /// </summary>
        public int? CountedById { get; set; }
        [MaxLength(20)]
        public string? CountedBySource { get; set; } // "Desktop" / "Mobile"
        public DateTime? CountedAt { get; set; }

        // ── Sync identity ──────────────────────────────────────────────────
        [MaxLength(64)]
        public string? Uuid { get; set; }           // stable per-item id across devices
        public double? StockAtCount { get; set; }   // system stock when this product was counted

        /// <summary>
        /// Navigations to the parent audit and to the product. ProductBarcode and ProductName are
        /// stored in their own columns, separately from Product.
        /// </summary>
        public virtual InventoryAudit? InventoryAudit { get; set; }
        public virtual Product? Product { get; set; }
    }
}
