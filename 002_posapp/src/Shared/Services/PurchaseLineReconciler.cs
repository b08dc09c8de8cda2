/*
 * Decides what to do with each purchase-invoice line by querying IProductService and applying
 * LineLinkRule. A line is checked first by its stored product id and then by its barcode. Variant
 * barcodes that belong to another product flag the line for attention. After every line is
 * decided, lines that LineLinkRule.DuplicateGroups puts together are all flagged, and the flag
 * names their line numbers.
 */
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services;

public sealed class LineLinkDecision
{
    public int Index { get; init; }
    public LineLinkAction Action { get; init; }
    public string Reason { get; init; } = string.Empty;
    public Product? Product { get; init; }
    public List<(string Barcode, string VariantName)> VariantsToCreate { get; } = [];
    public BarcodeMatchKind MatchKind { get; init; }
}

public static class PurchaseLineReconciler
{
    /// <summary>
    /// Returns one decision per line, in input order. Lookups are awaited one after another, so the
    /// cost grows with the number of lines and variants.
    /// </summary>
    public static async Task<List<LineLinkDecision>> DecideAsync(IProductService products, IReadOnlyList<LineFacts> lines, bool allowNew = true)
    {
        var result = new List<LineLinkDecision>(lines.Count);
        var resolvedIds = new List<(int Index, int ProductId, string? Barcode)>();

        foreach (var line in lines)
        {
            Product? alive = null;
            // A stored id counts only if the product still exists and is active; otherwise the
            // line falls back to its barcode.
            if (line.ProductId is > 0)
            {
                var p = await products.GetProductByIdAsync(line.ProductId.Value);
                if (p != null && p.IsActive) alive = p;
            }

            BarcodeMatch? hit = null;
            // The barcode is looked up only when there is no live product, so hit is null whenever
            // alive is set.
            if (alive == null && !string.IsNullOrWhiteSpace(line.Barcode))
                hit = await products.ResolveBarcodeAsync(line.Barcode.Trim());

            var owner = new OwnerFacts(
                alive != null,
                hit?.Kind ?? BarcodeMatchKind.None,
                hit?.Product.Id ?? 0,
                hit?.Product.Name ?? string.Empty);

            var (action, reason) = LineLinkRule.Decide(line, owner, allowNew);
            // LinkExisting takes the owner of the barcode, while any other action keeps the live
            // product, which may be null. The hit! dereference needs LinkExisting to come only
            // with a barcode match.
            var product = action == LineLinkAction.LinkExisting ? hit!.Product : alive;

            var decision = new LineLinkDecision
            {
                Index = line.Index,
                Action = action,
                Reason = reason,
                Product = product,
                MatchKind = hit?.Kind ?? BarcodeMatchKind.None,
            };

            if (action != LineLinkAction.Attention && line.PendingVariants.Count > 0)
            {
                // Here 0 means the line has no product yet.
                var lineProductId = product?.Id ?? 0;
                var conflicts = new List<string>();
                foreach (var (vb, vname) in line.PendingVariants)
                {
                    if (string.IsNullOrWhiteSpace(vb)) continue;
                    var code = vb.Trim();
                    // A variant equal to the line's own barcode, compared case-insensitively, is
                    // skipped once the line has a product.
                    if (string.Equals(code, line.Barcode?.Trim(), StringComparison.OrdinalIgnoreCase) && lineProductId > 0)
                        continue;
                    var h = await products.ResolveBarcodeAsync(code);
                    // Variants that DecideVariant marks neither Create nor Conflict are dropped.
                    switch (LineLinkRule.DecideVariant(h?.Kind ?? BarcodeMatchKind.None, h?.Product.Id ?? 0, lineProductId))
                    {
                        case LineLinkRule.VariantFate.Create:
                            decision.VariantsToCreate.Add((code, vname));
                            break;
                        case LineLinkRule.VariantFate.Conflict:
                            conflicts.Add($"النوع {code} موجود عندنا في «{h!.Product.Name}»");
                            break;
                    }
                }
                // Any conflict replaces the whole decision, which discards VariantsToCreate, and
                // all conflict messages are joined into one reason.
                if (conflicts.Count > 0)
                    decision = new LineLinkDecision
                    {
                        Index = line.Index,
                        Action = LineLinkAction.Attention,
                        Reason = string.Join("، ", conflicts) + " — انقلها من شاشة المخزون أو أزلها من أنواع السطر",
                        Product = product,
                        MatchKind = decision.MatchKind,
                    };
            }

            result.Add(decision);
            // Only lines that are not flagged enter the duplicate check, and a line with no
            // product is recorded with id 0.
            if (decision.Action != LineLinkAction.Attention)
                resolvedIds.Add((line.Index, product?.Id ?? 0, line.Barcode));
            alive = null;
        }

        foreach (var group in LineLinkRule.DuplicateGroups(resolvedIds))
        {
            var numbers = string.Join(" و", group.Select(i => (i + 1).ToString()));
            for (var i = 0; i < result.Count; i++)
            {
                if (!group.Contains(result[i].Index)) continue;
                var d = result[i];
                // Each duplicate is rebuilt as an Attention decision that keeps its product and
                // match kind, and its VariantsToCreate list starts empty.
                result[i] = new LineLinkDecision
                {
                    Index = d.Index,
                    Action = LineLinkAction.Attention,
                    Reason = $"الصنف نفسه مكرّر في الأسطر {numbers} — اجمع الكمية في سطرٍ واحد واحذف الآخر",
                    Product = d.Product,
                    MatchKind = d.MatchKind,
                };
            }
        }

        return result;
    }
}
