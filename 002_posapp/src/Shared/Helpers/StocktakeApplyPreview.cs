/*
 * One line's pending apply, with its snapshot, delta and resulting stock all derived through
 * StocktakeRules, so previews and applies use the same formula.
 */
namespace pos_app.Shared.Helpers;

/// <summary>What applying one line would do: its count, its stock at count and the live stock.</summary>
public sealed record StocktakeApplyPreview(int ItemId, int ProductId, string ProductName, double CountedQuantity,
    double? StockAtCount, double CurrentQuantity, double LiveQuantity, bool IsApplied)
{
    /// <summary>
    /// True for lines saved without a stock at count.
    /// </summary>
    public bool IsLegacySnapshot => StockAtCount is null;
    /// <summary>
    /// Falls back to CurrentQuantity when StockAtCount is null.
    /// </summary>
    public double SnapshotQuantity => StocktakeRules.CountSnapshot(StockAtCount, CurrentQuantity);
    public double Delta => StocktakeRules.ApplyDelta(CountedQuantity, StockAtCount, CurrentQuantity);
    /// <summary>
    /// Moves the live stock, not the snapshot, so sales made after the count are kept.
    /// </summary>
    public double NewQuantity => StocktakeRules.AfterApply(LiveQuantity, Delta);

    // A line without a recorded stock at count whose current quantity reads 0 while the live stock is
    // negative may hide a negative stock at count.
    public bool MayHideNegativeAtCount =>
        IsLegacySnapshot && CurrentQuantity == 0d && LiveQuantity < 0d;
}
