/*
 * Defines the results that stocktake screens consume: per-audit overview rows, progress counts,
 * uncounted products with their stock value, a close summary with counted, deficit, surplus and
 * remaining figures, and the outcome of zeroing uncounted stock.
 */
namespace pos_app.Shared.Services;

public sealed record AuditOverviewRow(int AuditId, int CountedItems, int RemainingProducts, decimal NetValue);
public sealed record StocktakeProgress(int CountedItems, int RemainingProducts);
public sealed record RemainingProduct(int ProductId, string? Barcode, string? Name, int? CategoryId, double Quantity, decimal PurchasePrice)
{
    /// <summary>
    /// The double quantity is cast to decimal before multiplying, e.g. 2.5 × 4.00 gives 10.00.
    /// </summary>
    public decimal Value => (decimal)Quantity * PurchasePrice;
}
public sealed record StocktakeCloseSummary(
    int AuditId, string? AuditName, bool IsOpen,
    int CountedItems, int DeficitItems, int SurplusItems, int MatchedItems, decimal NetValue,
    int Remaining, double RemainingQuantity, decimal RemainingValue)
{
    /// <summary>Names of products merged into a host during this audit that were left uncounted.</summary>
    public IReadOnlyList<string> MergedUnrecounted { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Each product is sorted into one of three lists: zeroed, skipped or failed with its error text.
/// </summary>
public sealed class ZeroRemainingOutcome
{
    public List<int> ZeroedIds { get; } = new();
    public List<int> SkippedIds { get; } = new();
    public List<(int ProductId, string Error)> Failed { get; } = new();
    public bool ConnectionLost { get; set; }
    /// <summary>
    /// Zeroed and Skipped are counts taken from the id lists, so they always match them.
    /// </summary>
    public int Zeroed => ZeroedIds.Count;
    public int Skipped => SkippedIds.Count;
}
