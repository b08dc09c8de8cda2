/*
 * A flavour or size of a product in ProductVariants, with its own barcode and a count of units
 * sold.
 */
namespace pos_app.Models
{
    public class ProductVariant
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public string Barcode { get; set; } = string.Empty;
        public string? VariantName { get; set; }
        public int SoldQuantity { get; set; }


        public virtual Product? Product { get; set; }
    }
}
