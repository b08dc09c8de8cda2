/*
 * One damaged-goods write-off as the report lists it: number, date, user, totals, the product
 * names and barcodes for searching, and, for a deleted write-off, its archive id and tooltip.
 */
namespace pos_app.Models
{
    public class DamageDisplayModel
    {
        public int Id { get; set; }
        public string DamageNumber { get; set; } = string.Empty;
        public DateTime DateTime { get; set; }
        public string UserName { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public decimal TotalAmount { get; set; }
        public double TotalUnits { get; set; }
        public int ItemsCount { get; set; }
        public string ProductNames { get; set; } = string.Empty;
        public string[] ItemBarcodes { get; set; } = Array.Empty<string>();
        public bool IsDeleted { get; set; }
        public int DeletedArchiveId { get; set; }
        public string? DeletedTip { get; set; }
    }
}
