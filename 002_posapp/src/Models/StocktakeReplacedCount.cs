/*
 * A count of an audit item replaced by a later count, kept in StocktakeReplacedCounts.
 */
namespace pos_app.Models
{
    public class StocktakeReplacedCount
    {
        public int Id { get; set; }
        public int InventoryAuditId { get; set; }
        public int InventoryAuditItemId { get; set; }
        public int ProductId { get; set; }
        public double ActualQuantity { get; set; }
        public string? CountedByName { get; set; }
        public int? CountedById { get; set; }
        public string? CountedBySource { get; set; }
        public DateTime? CountedAt { get; set; }
        public DateTime ReplacedAt { get; set; }
        public string? ReplacedByName { get; set; }
    }
}
