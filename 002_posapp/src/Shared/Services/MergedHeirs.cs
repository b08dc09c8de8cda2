/*
 * Builds an in-memory map from inactive merged product ids to the active product that now owns
 * each one's original barcode. LoadAsync reads the dead rows, decodes their original barcodes and
 * resolves them through LiveOwnersAsync. Afterwards, HeirOf maps one id forward, and WithFolded
 * adds the dead ids behind a set of current ids.
 */
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Helpers;
using Microsoft.EntityFrameworkCore;

namespace pos_app.Shared.Services;

/// <summary>
/// The merge-heir map: a folded dead row (barcode <c>_MERGED_{id}_{original}</c>,
/// <c>IsActive = false</c>) is decoded back to its original barcode with
/// <see cref="DeadBarcode"/>. That original barcode is matched against its CURRENT
/// live owner, giving a map of dead product-id → current-owner product-id.
/// </summary>
public sealed class MergedHeirs
{
    // Dead _MERGED_ product id → current live owner product id, ONLY for rows whose
    // owner actually differs. A dead row whose original barcode resolves to itself
    // needs no entry.
    private readonly Dictionary<int, int> _heirOf;

    /// <summary>
    /// Only LoadAsync calls this, so the map is fixed once built and never changes.
    /// </summary>
    private MergedHeirs(Dictionary<int, int> heirOf) => _heirOf = heirOf;

    /// <summary>
    /// Current live owner product id for a raw product id. Ids without a merge heir
    /// pass through unchanged.
    /// </summary>
    public int HeirOf(int productId) =>
        _heirOf.TryGetValue(productId, out int heir) ? heir : productId;

    /// <summary>
    /// Widen a list of product ids to ALSO include the dead ids whose heir is one of
    /// <paramref name="productIds"/>, so historic sales of merged rows fold into the
    /// current product's totals. No-op for ids without merge heirs.
    /// </summary>
    public List<int> WithFolded(IEnumerable<int> productIds)
    {
        // The set drops duplicate input ids and gives constant-time heir lookups.
        var full = new HashSet<int>(productIds);
        var expanded = new List<int>(full);
        // Example: with the map {7→3} and input [3, 5], the result is [3, 5, 7]. Each dead id is
        // added at most once because it is a dictionary key.
        foreach ((int dead, int heir) in _heirOf)
            if (full.Contains(heir)) expanded.Add(dead);
        // The input ids come first, in set order, followed by any dead ids that were added.
        return expanded;
    }

    public static async Task<MergedHeirs> LoadAsync(AppDbContext context)
    {
        // Dead rows carry Barcode = "_MERGED_{id}_{original}".
        var never = await context.Products.AsNoTracking()
            .Where(p => !p.IsActive && p.Barcode != null && p.Barcode.StartsWith("_MERGED_"))
            .Select(p => new { p.Id, p.Barcode })
            .ToListAsync();
        // An ordinal re-check in memory keeps only exact-case prefixes, whatever comparison the
        // database applied. Rows whose decoded original is blank are dropped.
        var entries = never
            .Where(p => p.Barcode != null && p.Barcode.StartsWith("_MERGED_", StringComparison.Ordinal))
            .Select(p => new { p.Id, Original = DeadBarcode.Original(p.Barcode, p.Id) })
            .Where(p => !string.IsNullOrWhiteSpace(p.Original))
            .ToList();

        var heirOf = new Dictionary<int, int>(entries.Count);
        // With no dead rows, the owner queries are skipped.
        if (entries.Count == 0) return new MergedHeirs(heirOf);

        // Resolve each dead original barcode against the CURRENT live owner (variant
        // first, then an active product whose own barcode matches). A row whose
        // original no longer resolves has no heir; skip it rather than guess.
        var liveOwner = await LiveOwnersAsync(
            context, entries.Select(d => d.Original).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
        // The map built by LiveOwnersAsync compares keys ignoring case, so decoded originals match
        // regardless of letter case.
        foreach (var d in entries)
            if (liveOwner.TryGetValue(d.Original, out var owner) && owner.ProductId != d.Id)
                heirOf[d.Id] = owner.ProductId;

        return new MergedHeirs(heirOf);
    }

    // Chunked at 500 to stay inside SQL Server's 2100-parameter ceiling as the
    // dead set grows.
    public static async Task<Dictionary<string, (int ProductId, string Name)>> LiveOwnersAsync(
        AppDbContext context, IReadOnlyCollection<string> codes)
    {
        var map = new Dictionary<string, (int, string)>(StringComparer.OrdinalIgnoreCase);
        // Each chunk runs two queries, so 1200 codes take three rounds.
        foreach (var part in codes.Chunk(500).Select(c => c.ToList()))
        {
            var viaVariant = await context.ProductVariants.AsNoTracking()
                .Join(context.Products.AsNoTracking(), v => v.ProductId, p => p.Id, (v, p) => new { v, p })
                .Where(x => x.p.IsActive && part.Contains(x.v.Barcode))
                .Select(x => new { x.v.Barcode, x.p.Id, x.p.Name })
                .ToListAsync();
            // Variant matches are written first. If several active variants share a barcode, the
            // last one returned wins.
            foreach (var r in viaVariant)
                if (r.Barcode != null) map[r.Barcode] = (r.Id, r.Name ?? string.Empty);

            var viaProduct = await context.Products.AsNoTracking()
                .Where(p => p.IsActive && p.Barcode != null && part.Contains(p.Barcode))
                .Select(p => new { p.Barcode, p.Id, p.Name })
                .ToListAsync();
            // A product's own barcode fills only gaps, so a variant match always takes precedence.
            foreach (var r in viaProduct)
                if (r.Barcode != null && !map.ContainsKey(r.Barcode))
                    map[r.Barcode] = (r.Id, r.Name ?? string.Empty);
        }
        // Codes with no active owner are absent from the map rather than mapped to a default.
        return map;
    }
}
