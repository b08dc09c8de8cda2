/*
 * A supplier's own code for a product in SupplierProductCodes, with the pack size and last pack
 * price seen on that supplier's invoices.
 */
namespace pos_app.Models
{
    public class SupplierProductCode
    {
        public int Id { get; set; }
        public int SupplierId { get; set; }
        public string SupplierCode { get; set; } = string.Empty;
        public int ProductId { get; set; }
        public string? SupplierItemName { get; set; }
        public int PackagingUnits { get; set; } = 1;
        public decimal LastPackPrice { get; set; }
        public int TimesConfirmed { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
