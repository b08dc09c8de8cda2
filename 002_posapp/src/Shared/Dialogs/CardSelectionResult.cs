/*
 * Carries one chosen prepaid card: its ids, issuing company, denomination, face value, sale and
 * purchase prices and PIN, plus a label for display.
 */
namespace pos_app.Shared.Dialogs
{
    public class CardSelectionResult
    {
        public long CardId { get; set; }
        public int CompanyId { get; set; }
        public string CompanyName { get; set; } = string.Empty;
        public string CompanyCode { get; set; } = string.Empty;
        public int DenominationId { get; set; }
        public decimal Value { get; set; }
        public decimal SalePrice { get; set; }
        public decimal PurchasePrice { get; set; }
        public string PIN { get; set; } = string.Empty;

        /// <summary>
        /// Casting Value to int drops any fraction, so a Value of 25.75 shows as 25.
        /// </summary>
        public string DisplayName => $"كرت {CompanyName} {(int)Value} د.ل";
    }
}
