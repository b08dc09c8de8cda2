/*
 * Holds one customer's figures for a ranking report: name, optional phone, invoice count, total
 * spend and current balance.
 */
namespace pos_app.Shared.Helpers.Printing
{
    /// <summary>صف في ترتيب العملاء.</summary>
    public class CustomerRankRow
    {
        public string Name { get; set; } = "";
        public string? Phone { get; set; }
        public int InvoiceCount { get; set; }
        public decimal TotalSpend { get; set; }
        public decimal CurrentBalance { get; set; }
    }
}
