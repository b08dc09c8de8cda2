/*
 * Maps a stock-count session and its counted items, with Status holding StatusOpen or
 * StatusClosed. The unmapped totals sum the per-item differences stored on each
 * InventoryAuditItem, so they reflect only the items loaded into Items.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace pos_app.Models
{
    public class InventoryAudit
    {
        [Key]
        public int Id { get; set; }

        [Required]
        [MaxLength(200)]
        public string AuditName { get; set; } = string.Empty;

        [Required]
        public DateTime AuditDate { get; set; }

        [Required]
        [MaxLength(20)]
        public string Status { get; set; } = "مفتوح"; // "مفتوح", "مغلق"

        [Required]
        public DateTime CreatedAt { get; set; }

        [Required]
        public DateTime UpdatedAt { get; set; }

        public virtual ICollection<InventoryAuditItem> Items { get; set; } = new List<InventoryAuditItem>();

        // ── Collaborative counting: who started ───────────────────────────
        [MaxLength(100)]
        public string? CreatedByName { get; set; }
        public int? CreatedById { get; set; }
        [MaxLength(20)]
        public string? CreatedBySource { get; set; } // "Desktop" / "Mobile"

        // ── Computed helpers ───────────────────────────────────────────────

        [NotMapped]
        public bool IsOpen => Status == StatusOpen;

        /// <summary>
        /// Items starts as an empty list, but the null checks make these counts and totals return
        /// zero if it was set to null. Quantities are summed as double and money as decimal,
        /// matching the item fields.
        /// </summary>
        [NotMapped]
        public int AuditedProductsCount => Items?.Count ?? 0;

        [NotMapped]
        public double TotalQuantityDifference => Items?.Sum(i => i.QuantityDifference) ?? 0;

        [NotMapped]
        public decimal TotalPurchasePriceDifference => Items?.Sum(i => i.PurchasePriceDifference) ?? 0;

        [NotMapped]
        public decimal TotalSalePriceDifference => Items?.Sum(i => i.SalePriceDifference) ?? 0;

        /// <summary>
        /// IsOpen compares Status against this constant by exact string match, so any other
        /// spelling counts as not open.
        /// </summary>
        public const string StatusOpen   = "مفتوح";
        public const string StatusClosed = "مغلق";
    }
}
