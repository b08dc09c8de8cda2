/*
 * Decides, field by field, which parts of a product edit clash with changes made since the editor
 * opened, and builds what a save and its conflict prompt need. Conflicts takes the row as seen
 * when the editor opened, as re-read now, and as typed. It compares them with Same and formats
 * each clash with Label and Show. Differing and Copy work over the same flag sets, always in
 * AllFields order. ProductEditResult carries the outcome back, ConflictQuestion turns its conflict
 * list into the Arabic prompt, and ProfitMarginPrice separately suggests a sale price from cost
 * and margin.
 */
using pos_app.Models;

namespace pos_app.Shared.Services;

/// <summary>
/// One field that changed under the user while the editor was open: its value
/// when the editor opened (Seen), as it is now (Now), and as the user typed it
/// (Mine), each formatted for display, with the field's label.
/// </summary>
public sealed record ProductEditConflict(
    ProductField Field, string Label, string Seen, string Now, string Mine);

/// <summary>
/// The outcome of saving a product edit. A failed result carries, instead of a
/// sentence, which fields changed under the user, so a caller decides what to do
/// with them. `Success = false` with no conflicts is a failure that is not about
/// a conflicting edit.
/// </summary>
public sealed class ProductEditResult
{
    /// <summary>
    /// True when the save went through; false with an empty Conflicts list marks a failure of
    /// another kind.
    /// </summary>
    public bool Success { get; init; }
    /// <summary>
    /// Defaults to an empty string rather than null, so callers can show it without a null check.
    /// </summary>
    public string Message { get; init; } = string.Empty;
    /// <summary>which fields moved; empty when <see cref="Success"/>, or when the failure is not about a conflicting edit</summary>
    public IReadOnlyList<ProductEditConflict> Conflicts { get; init; } = Array.Empty<ProductEditConflict>();
    /// <summary>
    /// Derived from Conflicts each time it is read, so it cannot disagree with the list.
    /// </summary>
    public bool HasConflicts => Conflicts.Count > 0;

    /// <summary>the fields the save wrote</summary>
    public ProductField Written { get; init; }

    /// <summary>the row before and after the write</summary>
    public Product? Before { get; init; }
    /// <summary>
    /// Both rows are nullable; the shown code does not set them, so a reader must allow for either
    /// being absent.
    /// </summary>
    public Product? After { get; init; }
}

/// <summary>
/// The product form's own field set, and what "changed under the user" means.
///
/// Compared field by field rather than wholesale: a save that rewrites the whole
/// row reverts any count a sale moved in between, so a card left open across a
/// price edit would quietly take the sale back.
/// </summary>
public static class ProductEditRule
{
    /// every field the product form may alter, in the order they are compared and reported
    public static readonly ProductField[] AllFields =
    {
        ProductField.Name, ProductField.Barcode, ProductField.Quantity,
        ProductField.MinimumQuantity, ProductField.PurchasePrice, ProductField.SalePrice,
        ProductField.CategoryId, ProductField.Expiry, ProductField.ExpiryReminderDays,
    };

    /// the card, minus the count: what may be edited while the count is being taken
    public const ProductField CardFieldsExceptQuantity =
        ProductField.Name | ProductField.Barcode | ProductField.MinimumQuantity |
        ProductField.PurchasePrice | ProductField.SalePrice | ProductField.CategoryId |
        ProductField.Expiry | ProductField.ExpiryReminderDays;

    /// <summary>
    /// Walks AllFields and keeps the set bits, so results come out in AllFields order whatever
    /// order the flags were combined in. Bits outside AllFields are dropped, and None yields
    /// nothing. This is how combined flags reach Same and Copy one field at a time.
    /// </summary>
    public static IEnumerable<ProductField> Each(ProductField fields) => AllFields.Where(f => (fields & f) != 0);

    /// <summary>
    /// Whether two values of a field are the same VALUE. The counts are compared
    /// with a small tolerance, so a fractional quantity that comes back as
    /// 15.000000000000002 is not taken for a change. The prices are compared at
    /// millimes. A barcode is compared with surrounding spaces trimmed.
    /// </summary>
    public static bool Same(ProductField f, Product a, Product b) => f switch
    {
        ProductField.Name => string.Equals(a.Name ?? string.Empty, b.Name ?? string.Empty, StringComparison.Ordinal),
        ProductField.Barcode => string.Equals((a.Barcode ?? string.Empty).Trim(), (b.Barcode ?? string.Empty).Trim(), StringComparison.Ordinal),
        ProductField.Quantity => Math.Abs(a.Quantity - b.Quantity) < 1e-9,
        ProductField.MinimumQuantity => SameNullable(a.MinimumQuantity, b.MinimumQuantity),
        ProductField.PurchasePrice => Math.Round(a.PurchasePrice, 3) == Math.Round(b.PurchasePrice, 3),
        ProductField.SalePrice => Math.Round(a.SalePrice, 3) == Math.Round(b.SalePrice, 3),
        ProductField.CategoryId => a.CategoryId == b.CategoryId,
        ProductField.Expiry => a.ExpiryDay == b.ExpiryDay && a.ExpiryMonth == b.ExpiryMonth && a.ExpiryYear == b.ExpiryYear,
        ProductField.ExpiryReminderDays => a.ExpiryReminderDays == b.ExpiryReminderDays,
        _ => true,
    };

    /// <summary>
    /// Two nulls count as the same and a null against any value counts as a change. Two values
    /// count as the same when they lie within 1e-9 of each other, matching the Quantity rule.
    /// </summary>
    private static bool SameNullable(double? a, double? b) => a.HasValue == b.HasValue && (!a.HasValue || Math.Abs(a.Value - b.Value) < 1e-9);

    /// the fields - within the ones asked - on which two rows differ
    public static ProductField Differing(Product a, Product b, ProductField among)
    {
        // Starts empty, so asking among None, or among fields that all match, returns None.
        var outp = ProductField.None;
        // Same is called with one field at a time; passing it a combined flag directly would hit
        // its default arm and report "same".
        foreach (var f in Each(among)) if (!Same(f, a, b)) outp |= f;
        return outp;
    }

    /// <summary>
    /// The conflicts among <paramref name="fields"/>: the ones that moved WITHOUT
    /// the user. <paramref name="seen"/> is the row when the editor opened,
    /// <paramref name="now"/> is the row when the handler re-read it; <paramref name="mine"/>
    /// is what the user typed. A field whose current value differs from both what
    /// was seen and what was typed is a conflict.
    /// </summary>
    public static List<ProductEditConflict> Conflicts(ProductField fields, Product seen, Product now, Product mine)
    {
        // A fresh list each call, in AllFields order, which is also the order the prompt lists
        // them.
        var outp = new List<ProductEditConflict>();
        // Only the fields passed in are checked, so a field the user never touched is flagged too
        // if the caller includes it. Example: seen 20, now 18, typed 25 is a conflict. Seen 20,
        // now 18, typed 18 is not, because the current value already equals what was typed.
        foreach (var f in Each(fields))
            if (!Same(f, now, seen) && !Same(f, now, mine))
                outp.Add(new ProductEditConflict(f, Label(f), Show(f, seen), Show(f, now), Show(f, mine)));
        // Empty when nothing clashed; the list is returned as a mutable List the caller owns.
        return outp;
    }

    /// <summary>a standalone copy: mutate it without touching the row it was taken from</summary>
    public static Product Snapshot(Product p) => new()
    {
        Id = p.Id, Name = p.Name, Barcode = p.Barcode, Quantity = p.Quantity,
        MinimumQuantity = p.MinimumQuantity, PurchasePrice = p.PurchasePrice,
        SalePrice = p.SalePrice, CategoryId = p.CategoryId, IsGrouped = p.IsGrouped,
        IsFixedPrice = p.IsFixedPrice, IsActive = p.IsActive, ExpiryDay = p.ExpiryDay,
        ExpiryMonth = p.ExpiryMonth, ExpiryYear = p.ExpiryYear,
        ExpiryReminderDays = p.ExpiryReminderDays, UpdatedAt = p.UpdatedAt,
    };

    /// copy <paramref name="fields"/> from <paramref name="from"/> onto <paramref name="to"/>
    public static void Copy(ProductField fields, Product from, Product to)
    {
        // Only fields in the mask are written; Id, IsGrouped, IsFixedPrice, IsActive and UpdatedAt
        // are never touched here, so those stay as they were on the target row.
        foreach (var f in Each(fields))
            switch (f)
            {
                case ProductField.Name: to.Name = from.Name; break;
                case ProductField.Barcode: to.Barcode = from.Barcode; break;
                // Quantity is copied only when asked; leaving it out of the mask is how a count
                // moved by a sale survives a card save.
                case ProductField.Quantity: to.Quantity = from.Quantity; break;
                case ProductField.MinimumQuantity: to.MinimumQuantity = from.MinimumQuantity; break;
                case ProductField.PurchasePrice: to.PurchasePrice = from.PurchasePrice; break;
                case ProductField.SalePrice: to.SalePrice = from.SalePrice; break;
                case ProductField.CategoryId: to.CategoryId = from.CategoryId; break;
                // the three go as one: a half-moved date is not a date
                case ProductField.Expiry:
                    to.ExpiryDay = from.ExpiryDay; to.ExpiryMonth = from.ExpiryMonth; to.ExpiryYear = from.ExpiryYear;
                    break;
                case ProductField.ExpiryReminderDays: to.ExpiryReminderDays = from.ExpiryReminderDays; break;
            }
    }

    /// <summary>
    /// The price a profit-margin asks for: the purchase price plus the margin,
    /// rounded up to the shelf's step, and never at or below the purchase price.
    /// </summary>
    public static decimal? ProfitMarginPrice(decimal purchase, double marginPercent, decimal rounding)
    {
        // A step of zero or less disables rounding and leaves the value as computed.
        decimal Ceil(decimal v) => rounding > 0 ? Math.Ceiling(v / rounding) * rounding : v;
        // No price is suggested for a zero or negative cost.
        if (purchase <= 0) return null;
        // The margin is applied before rounding up. Example: cost 10, margin 25, step 0.5 gives
        // 12.5, and Ceil leaves it at 12.5 since it already sits on a step.
        var price = Ceil(purchase * (1 + (decimal)(marginPercent / 100)));
        // Covers a zero or negative margin, or one too small to clear the cost after rounding.
        // Example: cost 10, margin 0, step 0.5 gives 10, so the result becomes 10 + 0.5 = 10.5.
        // With no step the fallback adds 0.25, giving 10.25.
        if (price <= purchase) price = Ceil(purchase) + (rounding > 0 ? rounding : 0.25m);
        // Final guard so the caller receives either a price above cost or null.
        return price > purchase ? price : null;
    }

    /// <summary>
    /// Anything outside the known single fields, including combined flags, falls back to the enum's
    /// own name.
    /// </summary>
    public static string Label(ProductField f) => f switch
    {
        ProductField.Name => "الاسم",
        ProductField.Barcode => "الباركود",
        ProductField.Quantity => "الكمية",
        ProductField.MinimumQuantity => "الحدّ الأدنى",
        ProductField.PurchasePrice => "سعر الشراء",
        ProductField.SalePrice => "سعر البيع",
        ProductField.CategoryId => "التصنيف",
        ProductField.Expiry => "تاريخ الصلاحية",
        ProductField.ExpiryReminderDays => "تذكير الصلاحية",
        _ => f.ToString(),
    };

    /// <summary>
    /// A row's value of one field, formatted the way the field is entered: the
    /// count as a count, a sale price at two decimals, a purchase price at three,
    /// a date as year/month/day. What the conflict sheet quotes.
    /// </summary>
    public static string Show(ProductField f, Product p) => f switch
    {
        ProductField.Name => "«" + p.Name + "»",
        ProductField.Barcode => p.Barcode ?? "—",
        ProductField.Quantity => p.Quantity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
        ProductField.MinimumQuantity => p.MinimumQuantity?.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) ?? "—",
        ProductField.PurchasePrice => p.PurchasePrice.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
        ProductField.SalePrice => p.SalePrice.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
        ProductField.CategoryId => p.CategoryId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "بدون تصنيف",
        ProductField.Expiry => (p.ExpiryYear is null ? "—" : $"{p.ExpiryYear}/{p.ExpiryMonth?.ToString("00", System.Globalization.CultureInfo.InvariantCulture) ?? "--"}" + (p.ExpiryDay is null ? "" : $"/{p.ExpiryDay:00}")),
        ProductField.ExpiryReminderDays => p.ExpiryReminderDays?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—",
        _ => string.Empty,
    };

    /// <summary>The conflict sheet's question, every field that moved told with the three values read side by side.</summary>
    public static string ConflictQuestion(string productName, IReadOnlyList<ProductEditConflict> conflicts)
    {
        // One bullet line per conflict quoting the seen, current and typed values in that order,
        // each already formatted by Show.
        var lines = conflicts.Select(c => $"• {c.Label}: كان {c.Seen} حين فتحتَ النافذة، وصار {c.Now} (جهازٌ آخر أو بيع)، وأنت كتبت {c.Mine}.");
        // A blank line separates the heading from the list and the list from the two closing
        // sentences. With an empty list the heading and closing still appear with nothing between
        // them.
        return $"تغيّر «{productName}» أثناء تعديلك:{Environment.NewLine}{Environment.NewLine}"
            + string.Join(Environment.NewLine, lines)
            + $"{Environment.NewLine}{Environment.NewLine}«احفظ ما كتبتُ» يكتب قيمك فوق التغيير.{Environment.NewLine}"
            + "«إلغاء» لا يحفظ شيئاً، وتعرض النافذة القيمة الحالية لتراجعها قبل الحفظ.";
    }
}
