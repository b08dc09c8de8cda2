/*
 * Holds an internal count-attempt result and an immutable record of a product absorbed into
 * another, with its merge time.
 */
using pos_app.Models;

namespace pos_app.Shared.Services
{
    internal sealed class CountOutcome
    {
        public CountKind Kind { get; init; }
        public double Stored { get; init; }
        public double? NewStock { get; init; }
        public InventoryAuditItem? Existing { get; init; }
        public StocktakeReplacedCount? Replaced { get; init; }
        public bool ConnectionLost { get; init; }
        /// <summary>
        /// Message defaults to an empty string instead of null.
        /// </summary>
        public string Message { get; set; } = string.Empty;
    }

    public sealed record MergedInAfterCount(
        int AbsorbedProductId,
        string AbsorbedName,
        string AbsorbedBarcode,
        DateTime MergedAt);
}
