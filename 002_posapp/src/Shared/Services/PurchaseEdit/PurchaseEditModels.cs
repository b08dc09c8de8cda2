/*
 * Data models for one round of editing a purchase invoice. A PurchaseSnapshot holds the invoice as
 * it stood, with its resolved payment columns and lines. PurchaseHeaderChange carries an optional
 * new date and supplier. PaymentChange carries the new payment and builds its history text.
 * PurchaseLineSnapshot derives piece counts, the line total and the piece cost from quantity, pack
 * size and pack price, without storing them.
 */
namespace pos_app.Shared.Services.PurchaseEdit;

using System.Text.Json;

/// <summary>
/// The state of a purchase before an edit round.
/// </summary>
public sealed class PurchaseSnapshot
{
    public int PurchaseId { get; set; }
    public string Number { get; set; } = string.Empty;
    public decimal Total { get; set; }
    /// <summary>
    /// Defaults to "نقدي", the same spelling PaymentSplitRule.Normalize matches.
    /// </summary>
    public string PaymentMethod { get; set; } = "نقدي";

    /// <summary>Resolved cash for the invoice.</summary>
    public decimal Cash { get; set; }
    /// <summary>Resolved credit for the invoice.</summary>
    public decimal Credit { get; set; }

    /// <summary>Resolved service (خدمات) for the invoice — Service column, never Cash.</summary>
    public decimal Service { get; set; }
    /// <summary>The declared service of the service component, when any was part of the invoice.</summary>
    public int? ServiceId { get; set; }
    public string? ServiceName { get; set; }
    public string? Notes { get; set; }

    /// <summary>
    /// Plain flags set by whoever builds the snapshot; nothing in these models reads them.
    /// </summary>
    public bool HasCreditTx { get; set; }
    public bool HasCashTx { get; set; }
    public bool HasServiceTx { get; set; }

    public List<PurchaseLineSnapshot> Lines { get; set; } = new();
}

/// <summary>
/// The invoice HEADER changes an edit may carry besides its lines — the invoice date and the
/// registered supplier. Every field means "do not change" until it is given.
/// </summary>
public sealed class PurchaseHeaderChange
{
    /// <summary>The new invoice date, or NULL for no change to it.</summary>
    public DateTime? NewDate { get; set; }

    /// <summary>The new registered supplier, or NULL for no change to it.</summary>
    public int? NewSupplierId { get; set; }
}

/// <summary>
/// How an edited invoice is now paid.
///
/// <b>خدمات</b> travels in <see cref="Service"/> — never folded into Cash.
/// </summary>
public sealed class PaymentChange
{
    /// <summary>نقدي | آجل | متعدد | خدمات</summary>
    public string Method { get; set; } = "نقدي";
    public decimal Cash { get; set; }
    public decimal Credit { get; set; }
    /// <summary>
    /// In the "متعدد" history text only Cash and Service are printed, and the rest is summed up as
    /// credit. Example: Cash 50, Service 20, ServiceName blank gives "متعدد: نقدي 50.000 · خدمات
    /// 20.000 · الباقي آجل".
    /// </summary>
    public decimal Service { get; set; }

    /// <summary>The declared service of the service component — for the description only.</summary>
    public int? ServiceId { get; set; }
    /// <summary>
    /// Read only by Describe, which appends it in parentheses when it is not blank.
    /// </summary>
    public string? ServiceName { get; set; }

    /// <summary>Arabic description for the edit history — never a raw method name for متعدد.</summary>
    public string Describe() => Method switch
    {
        "متعدد" => $"متعدد: نقدي {Cash.ToString("N3", System.Globalization.CultureInfo.InvariantCulture)}" +
                   $" · خدمات {Service.ToString("N3", System.Globalization.CultureInfo.InvariantCulture)}" +
                   (string.IsNullOrWhiteSpace(ServiceName) ? "" : $" ({ServiceName})") +
                   " · الباقي آجل",
        "خدمات" => "خدمات" + (string.IsNullOrWhiteSpace(ServiceName) ? "" : $" ({ServiceName})"),
        _ => Method,
    };
}

/// <summary>
/// An existing invoice line as the planner sees it.
/// </summary>
public sealed class PurchaseLineSnapshot
{
    public int ProductId { get; set; }
    public string Barcode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Decimal, so fractional packs are allowed. The line total is this quantity times PackPrice,
    /// passed through PurchaseEditPlanner.RoundToQuarter.
    /// </summary>
    public decimal Quantity { get; set; }
    /// <summary>
    /// A pack size of 0 or below counts as 1 for Units, and makes PiecePurchasePrice fall back to
    /// the full PackPrice. Example: 3 packs of 12 at 10 each give 36 units and a piece cost of
    /// 10/12 = 0.833. With a pack size of 0 they give 3 units and a piece cost of 10.
    /// </summary>
    public int PackagingUnits { get; set; } = 1;
    public string PackagingName { get; set; } = "قطعة";

    /// <summary>
    /// The packaging row of the line, when known.
    /// </summary>
    public int? PackagingId { get; set; }

    /// <summary>سعر الشراء لكل عبوة في هذه الفاتورة.</summary>
    public decimal PackPrice { get; set; }

    /// <summary>سعر البيع لكل قطعة.</summary>
    public decimal? PieceSalePrice { get; set; }

    /// <summary>True when the line's product was created new.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsNewProduct { get; set; }

    /// <summary>
    /// Pieces behind this line: quantity × pack size (at least 1).
    /// </summary>
    public decimal Units => Quantity * Math.Max(1, PackagingUnits);

    /// <summary>
    /// Line total, rounded to a quarter.
    /// </summary>
    public decimal LineTotal => PurchaseEditPlanner.RoundToQuarter(Quantity * PackPrice);

    /// <summary>
    /// Unit cost derived from the pack cost ÷ pack size.
    /// </summary>
    public decimal PiecePurchasePrice => PackagingUnits > 0
        ? Math.Round(PackPrice / PackagingUnits, 3)
        : PackPrice;
}
