/*
 * One change record of a product in ProductHistory: what was done and the data before and after.
 */
namespace pos_app.Models
{
    public class ProductHistory
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public string ProductBarcode { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;
        public string? OldData { get; set; }
        public string? NewData { get; set; }
        public DateTime CreatedAt { get; set; }
        public virtual Product? Product { get; set; }
    }
}
