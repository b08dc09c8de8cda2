/*
 * Tracks one stocktake session's merges in two lookup tables: each host product maps to the
 * barcodes merged into it after its last count, and each absorbed product maps back to its host.
 * Callers fill the dictionaries directly, and the lookup methods read them.
 */
namespace pos_app.Shared.Services;

/// <summary>Per-session merge/move relationships.</summary>
public sealed class StocktakeMergeState
{
    public static readonly StocktakeMergeState Empty = new();

    /// <summary>host product → from-barcodes merged into it after the last count.</summary>
    public Dictionary<int, List<MergedInAfterCount>> MergedIntoHost { get; } = new();

    /// <summary>absorbed product → (host product, the from-barcode that was scanned).</summary>
    public Dictionary<int, (int HostId, string FromBarcode)> AbsorbedBy { get; } = new();

    public bool IsEmpty => MergedIntoHost.Count == 0 && AbsorbedBy.Count == 0;

    /// <summary>
    /// Returns null rather than an empty list when the product is not a host, so callers can tell
    /// "no merges" apart.
    /// </summary>
    public IReadOnlyList<MergedInAfterCount>? MergedInto(int productId) =>
        MergedIntoHost.TryGetValue(productId, out var l) ? l : null;

    /// <summary>
    /// Returns null when the product was not absorbed; otherwise the host id and the scanned
    /// barcode.
    /// </summary>
    public (int HostId, string FromBarcode)? Absorbed(int productId) =>
        AbsorbedBy.TryGetValue(productId, out var v) ? v : null;
}
