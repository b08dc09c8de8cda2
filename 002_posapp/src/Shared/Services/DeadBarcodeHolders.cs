/*
 * Frees barcodes held by inactive records so they can be reused. FreeAsync normalises the
 * requested codes. For each code it finds the inactive products, and the variants without an
 * active parent, that still hold it. It passes each holder to a rename helper and sums the counts
 * the helper returns. FreeVariantsOfProductAsync does the same for every live barcode among one
 * product's variants. InBatchAsync runs a unit of work inside a transaction.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services;

/// <summary>
/// Stage 26 — libera i barcode occupati solo da articoli disattivati.
///
/// Per ogni codice richiesto, se c'è un record disattivo che lo detiene lo si
/// rinomina spostandolo nella bucket morta, liberando il codice per le scritture
/// successive.
/// </summary>
public static partial class DeadBarcodeHolders
{
    /// <summary>Rimappa tutti i codici indicati liberando eventuali record morti che li detengono.
    /// `exceptProductId` viene escluso dalla ricerca e rispettato come proprietario legittimo.</summary>
    public static async Task<int> FreeAsync(
        AppDbContext context,
        IEnumerable<string> codes,
        int exceptProductId = 0)
    {
        // Blank entries are dropped and the rest are trimmed. Codes already judged dead are
        // skipped, and duplicates are removed case-sensitively, so [" A1 ", "A1", "a1", ""]
        // becomes ["A1", "a1"].
        var distinct = codes
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim())
            .Where(c => !DeadBarcode.IsDead(c))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Empty or all-blank input returns 0 without querying the database.
        if (distinct.Count == 0)
            return 0;

        var rewritten = 0;

        foreach (var code in distinct)
        {
            // Lo schema è unico, ma dati inseriti a mano possono rompere l'assunto:
            // si gestiscono tutti i record trovati.
            var productIds = await context.Products
                .AsNoTracking()
                .Where(p => p.Barcode == code && !p.IsActive && p.Id != exceptProductId)
                .Select(p => p.Id)
                .ToListAsync();

            foreach (var id in productIds)
                rewritten += await RenameDeadProductAsync(context, id, code);

            // A variant qualifies when no active product has its ProductId, which also covers
            // variants whose parent row does not exist. Only the parent's state is checked, not
            // the variant's own.
            var variants = await context.ProductVariants
                .AsNoTracking()
                .Where(v => v.Barcode == code &&
                    !context.Products.Any(p => p.Id == v.ProductId && p.IsActive))
                .Select(v => new { v.Id, v.ProductId })
                .ToListAsync();

            foreach (var v in variants)
                rewritten += await RenameDeadVariantAsync(context, v.ProductId, v.Id, code);
        }

        return rewritten;
    }

    /// <summary>Rinomina verso la bucket morta i barcode delle varianti del prodotto indicato.</summary>
    public static async Task<int> FreeVariantsOfProductAsync(AppDbContext context, int productId)
    {
        var variants = await context.ProductVariants
            .AsNoTracking()
            .Where(v => v.ProductId == productId)
            .Select(v => new { v.Id, v.Barcode })
            .ToListAsync();

        var rewritten = 0;
        foreach (var v in variants)
        {
            // Variants with blank barcodes or codes already judged dead are skipped and add
            // nothing to the count.
            if (string.IsNullOrWhiteSpace(v.Barcode) || DeadBarcode.IsDead(v.Barcode!))
                continue;
            rewritten += await RenameDeadVariantAsync(context, productId, v.Id, v.Barcode!);
        }

        return rewritten;
    }

    /// <summary>Esegue il lavoro indicato dentro una transazione e la conferma.</summary>
    private static async Task<int> InBatchAsync(AppDbContext context, Func<Task<int>> work)
    {
        // If work throws, CommitAsync is not reached and the transaction is disposed uncommitted,
        // so its writes are rolled back.
        await using var tx = await context.Database.BeginTransactionAsync();
        var written = await work();
        await tx.CommitAsync();
        return written;
    }

    /// <summary>Dimensione dei blocchi usati durante il healing completo.</summary>
    internal static int HealBatchSize = 2000;
}
