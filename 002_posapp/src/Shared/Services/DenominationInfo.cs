/*
 * One card denomination as the cards dialog lists it, with its stock: the row shape
 * CardService.GetDenominationsWithCountAsync returns.
 */
namespace pos_app.Shared.Dialogs
{
    /// <summary>
    /// Row shape returned by GetDenominationsWithCountAsync: identity, face value, prices and
    /// current stock for one denomination.
    /// </summary>
    public class DenominationInfo
    {
        /// <summary>
        /// Passed to ReserveCardAsync to pick which denomination's card gets held.
        /// </summary>
        public int DenominationId { get; set; }
        /// <summary>
        /// Face value shown on the tile and returned as SelectedDenomination.
        /// </summary>
        public decimal Value { get; set; }
        /// <summary>
        /// Read from the same query that lists the denominations.
        /// </summary>
        public decimal SalePrice { get; set; }
        /// <summary>
        /// Copied with SalePrice into SelectedCard when a card is reserved.
        /// </summary>
        public decimal PurchasePrice { get; set; }
        /// <summary>
        /// Tiles treat any value above zero as in stock; zero or negative shows the sold-out state
        /// and attaches no handlers.
        /// </summary>
        public int AvailableCount { get; set; }
    }
}
