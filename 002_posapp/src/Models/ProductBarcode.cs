/*
 * An extra barcode for a product in ProductBarcodes, with an optional label and the source it came
 * from.
 */
namespace pos_app.Models
{
    public class ProductBarcode
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public string Barcode { get; set; } = string.Empty;
        public string? Label { get; set; }
        public int Source { get; set; } = 1;
        public int SortOrder { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
