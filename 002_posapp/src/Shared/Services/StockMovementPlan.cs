/*
 * Holds a planned stock movement as data plus caller-supplied callbacks: one yields the next
 * document number, one builds a TDoc from a string, an optional int and the target products, and
 * one logs the built document.
 */
namespace pos_app.Shared.Services;

/// <summary>
/// Stok hareket emirleri: döküman tipi **parametre** olarak gelir.
/// </summary>
internal sealed class StockMovementPlan<TDoc> where TDoc : class
{
    public required string DocumentName { get; init; }
    public required string NotWritten { get; init; }
    public required string NumberColumn { get; init; }
    public required int Direction { get; init; }
    public required IReadOnlyList<StockMovementLine> Lines { get; init; }
    public required Func<Task<string>> NextNumber { get; init; }
    public required Func<string, int?, IReadOnlyList<StockMovementTarget>, TDoc> BuildDocument { get; init; }
    public required Action<TDoc> LogAfterCommit { get; init; }
}

public sealed record StockMovementLine(int? ProductId, string Barcode, string Name, double Quantity, int PackagingUnits)
{
    /// <summary>
    /// Packaging units below 1 count as 1, so quantity 3 with 12 units gives 36, and with 0 units
    /// gives 3.
    /// </summary>
    public double Units => Quantity * Math.Max(1, PackagingUnits);
}
public sealed record StockMovementTarget(int ProductId, string Barcode, string Name);
