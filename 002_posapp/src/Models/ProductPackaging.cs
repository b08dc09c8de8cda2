/*
 * One packaging size of a product (e.g. a box of 12) in ProductPackagings: units per pack, pack
 * price, optional barcode and flags.
 */
namespace pos_app.Models
{
    public class ProductPackaging
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public string Name { get; set; } = string.Empty;
        public int UnitsCount { get; set; } = 1;
        public decimal SalePrice { get; set; }
        public string? Barcode { get; set; }
        public bool IsDefault { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; } = true;
        public bool ShowInPurchases { get; set; } = true;
        public decimal? LockedMargin { get; set; }
        public bool PriceLocked { get; set; }
        public bool IsDefaultPurchases { get; set; }
        public virtual Product? Product { get; set; }
    }
}
