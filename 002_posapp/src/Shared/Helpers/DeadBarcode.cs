/*
 * Builds and reads the retired forms of product barcodes. ForDeletedProduct and ForMergedProduct
 * write a prefix, the owner id and an underscore ahead of the trimmed original, which Fit cuts to
 * MaxLength. VariantCandidates lists the forms a retired packaging barcode may take, and Original
 * and SerialHeld read a value back, checking the owner id.
 */
namespace pos_app.Shared.Helpers;

/// <summary>
/// The dead-barcode vocabulary: how a retired (deleted or merged) product's
/// barcode is written, and how the original value is read back from it.
///
/// THE SUFFIX IS <c>_&lt;id&gt;_</c>, NOT <c>_&lt;id&gt;</c>. With the trailing
/// <c>_</c>, the form written for id 203 can never be a prefix of the form written
/// for id 2030, so a lookup by owner never picks up another owner's rows.
/// </summary>
public static class DeadBarcode {
    /// <summary>Root of every retired barcode — satisfies the column's <c>Unique</c> index while freeing the real value for reuse.</summary>
    public const string DeletedPrefix = "_DELETED_";

    /// <summary>Root of a barcode retired by a merge, kept beside <see cref="DeletedPrefix"/> so one predicate answers both dead states.</summary>
    public const string MergedPrefix = "_MERGED_";

    /// <summary>Length of the barcode column; retired forms are cut to fit it.</summary>
    public const int MaxLength = 50;

    /// <summary>Whether <paramref name="barcode"/> carries either retirement prefix.</summary>
    public static bool IsDead(string barcode) =>
        barcode is not null
        && (barcode.StartsWith(DeletedPrefix, StringComparison.Ordinal)
            || barcode.StartsWith(MergedPrefix, StringComparison.Ordinal));

    /// <summary>
    /// For id 203 and "123 " this gives "_DELETED_203_123": a thirteen-character head plus the
    /// trimmed original.
    /// </summary>
    public static string ForDeletedProduct(int productId, string original) =>
        Fit(DeletedPrefix + productId + "_", original);

    public static string ForMergedProduct(int productId, string original) =>
        Fit(MergedPrefix + productId + "_", original);

    /// <summary>
    /// Every shape a retired packaging variant's barcode could carry, richest first:
    /// the product-keyed form, the product-and-variant form (each only when it fits
    /// <see cref="MaxLength"/>), and the id-only form.
    /// </summary>
    public static string[] VariantCandidates(int productId, int variantId, string original) {
        // For product 7, variant 12 and "ABC" the shapes are "_DELETED_7_ABC", "_DELETED_7_12_ABC"
        // and "_DELETED_7_v12"; the first two are dropped rather than cut when too long, and the
        // last is always added, so the array is never empty.
        var text = (original ?? string.Empty).Trim();
        var local = DeletedPrefix + productId + "_";
        var shapes = new List<string>(3);
        if (local.Length + text.Length <= MaxLength) shapes.Add(local + text);
        var variant = local + variantId + "_";
        if (variant.Length + text.Length <= MaxLength) shapes.Add(variant + text);
        shapes.Add(local + "v" + variantId);
        return shapes.ToArray();
    }

    /// <summary>
    /// Recovers the original barcode from a retired form written for
    /// <paramref name="ownerId"/>. A live barcode is returned unchanged; a dead one
    /// that is not under <paramref name="ownerId"/>, or has nothing after the id,
    /// gives <c>null</c>.
    /// </summary>
    public static string? Original(string barcode, int ownerId) {
        if (string.IsNullOrEmpty(barcode)) return null;

        // A dead form under another owner returns null rather than falling through to the live
        // case: "_DELETED_203_123" read for owner 2030 gives null, and a bare "_DELETED_203_"
        // gives null because nothing follows the id.
        foreach (var prefix in new[] { DeletedPrefix, MergedPrefix }) {
            if (!barcode.StartsWith(prefix, StringComparison.Ordinal)) continue;

            var local = prefix + ownerId + "_";
            if (!barcode.StartsWith(local, StringComparison.Ordinal) || barcode.Length <= local.Length)
                return null;
            // Everything after the owner part is returned, including any variant id:
            // "_DELETED_7_12_ABC" for owner 7 gives "12_ABC".
            return barcode[local.Length..];
        }

        return barcode;
    }

    /// <summary>
    /// The digits a dead barcode still holds: the original when it is all digits,
    /// otherwise the digits after the last underscore. A live barcode is returned as is.
    /// </summary>
    public static string? SerialHeld(string barcode, int ownerId) {
        // Live barcodes, null and empty are returned as given.
        if (string.IsNullOrEmpty(barcode) || !IsDead(barcode)) return barcode;
        var original = Original(barcode, ownerId);
        if (original is not null && IsDigits(original)) return original;

        // Falls back to the text after the last underscore when the owner check fails or the
        // original holds non-digits: "_DELETED_9_555" read for owner 7 gives "555".
        var tail = barcode.LastIndexOf('_');
        var afterUnderscore = tail >= 0 && tail < barcode.Length - 1 ? barcode[(tail + 1)..] : null;
        if (afterUnderscore is not null && IsDigits(afterUnderscore)) return afterUnderscore;

        // When neither candidate is all digits, the original is returned, which may be null.
        return original;
    }

    /// <summary>
    /// Requires one to thirteen characters, all digits; char.IsDigit also accepts other Unicode
    /// decimal digits such as Arabic-Indic ones.
    /// </summary>
    static bool IsDigits(string s) =>
        s.Length is > 0 and <= 13 && s.All(char.IsDigit);

    static string Fit(string head, string original) {
        var text = (original ?? string.Empty).Trim();
        // Room never goes below zero; with the 13-character head "_DELETED_203_" the original
        // keeps at most 37 characters.
        var room = Math.Max(0, MaxLength - head.Length);
        return head + (text.Length <= room ? text : text[..room]);
    }
}
