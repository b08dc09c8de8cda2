/*
 * A product put on the shortage list by hand in CustomShortages, and whether it was bought or
 * deferred.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace pos_app.Models
{
    public class CustomShortage
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public int? AddedByUserId { get; set; }
        public string? AddedByUserName { get; set; }
        public string? Note { get; set; }
        public string? RequestedVariants { get; set; }
        public bool IsPurchased { get; set; }
        public DateTime? PurchasedAt { get; set; }
        public int? PurchasedByUserId { get; set; }
        public string? PurchasedByUserName { get; set; }
        public string? PurchasedVariants { get; set; }
        public int? SupplierId { get; set; }
        public string? SupplierName { get; set; }
        public bool? IsDeferred { get; set; }
        public DateTime? DeferredAt { get; set; }
        public string? DeferredByUserName { get; set; }
        public DateTime AddedAt { get; set; }
        public virtual Product? Product { get; set; }


        /// <summary>Still on the list: neither bought nor deferred.</summary>
        [NotMapped]
        public bool IsActive => !IsPurchased && IsDeferred != true;
    }
}
