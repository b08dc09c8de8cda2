/*
 * A stock transfer to or from a branch in StockTransfers.
 */
namespace pos_app.Models
{
    public class StockTransfer
    {
        public int Id { get; set; }
        public string TransferNumber { get; set; } = string.Empty;
        /// <summary>
        /// The transfer's direction as text; a new transfer defaults to the outgoing value.
        /// </summary>
        public string TransferType { get; set; } = "خروج";
        /// <summary>
        /// The other branch is named as text, not linked by a key.
        /// </summary>
        public string BranchName { get; set; } = string.Empty;
        public decimal TotalAmount { get; set; }
        public DateTime TransferDate { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string? Notes { get; set; }
        public int? UserId { get; set; }


        /// <summary>
        /// Each line has its own packaging, price and sale price, and its Total is quantity times
        /// price.
        /// </summary>
        public virtual ICollection<StockTransferItem> Items { get; set; } = new List<StockTransferItem>();
        public virtual User? User { get; set; }
    }
}
