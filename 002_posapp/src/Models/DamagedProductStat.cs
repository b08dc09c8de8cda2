/*
 * The damaged-goods loss of one product: pieces and amount.
 */
namespace pos_app.Models
{
    public class DamagedProductStat
    {
        public string ProductBarcode { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public double Units { get; set; }
        public decimal Amount { get; set; }
    }
}
