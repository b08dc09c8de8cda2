/*
 * Holds the purchase and sale price texts for a product's smallest unit and for its pack, and
 * keeps the two in step while the user types. The Type methods take entry on whichever card is
 * visible, and the SetPiece methods take piece entry. Both rewrite the other card, through
 * PackCost for purchase and PackagingListRule.Proportional for sale, unless the pack sale is
 * Independent. SetUnits, SetCatalogPack and RemovePack reset the per-pack flags. At save,
 * PiecePurchaseText, PackSale and PackSaleToSave say what to store.
 */
using System;
using System.Globalization;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.Dialogs;

/// <summary>
/// The two picture-cards' pricing truths, as testable language.
///
/// Two pictures: the SMALLEST card carries the price the
/// company reads on the smallest unit's label; the LARGEST card — shown as a
/// mirror until the company touches it — is the same truth packed into the
/// large unit. One stored truth, two readings; editing either recomputes the
/// other (packs.md). ProductEditForm hosted this inline; the dialog now also
/// stands alone, so the logic lives here.
/// </summary>
public sealed class ProductPackPrices
{
    /// <summary>
    /// 0 means no pack, and any value below 2 is stored as 0, so HasPack is simply Units &gt;= 2.
    /// </summary>
    public int Units { get; private set; }
    /// <summary>
    /// When true, the pack sale is its own figure and is no longer recomputed from the piece sale.
    /// Only ForProduct, or a catalog pack that is not proportional, sets it; every size change
    /// clears it.
    /// </summary>
    public bool Independent { get; private set; }

    /// <summary>The card showing when a pack exists. Taps switch only the
    /// picture — the company's entry is the source of truth and always
    /// stands (re-showing converts the other way).</summary>
    public PackView Preferred { get; private set; }

    /// <summary>
    /// Set only when the sale is typed on the large card; without it, PackSaleToSave returns
    /// nothing.
    /// </summary>
    public bool PackSaleTouched { get; private set; }
    public bool HasPack => Units >= 2;
    /// <summary>
    /// Without a pack, the smallest card always shows, whatever Preferred says.
    /// </summary>
    public PackView View => HasPack ? Preferred : PackView.Smallest;
    public bool IsLargest => View == PackView.Largest;

    private string _purchaseSmall = string.Empty, _purchaseLarge = string.Empty;
    // The typed purchase price of the smallest unit, kept at FULL precision.
    // The display rounds to F3 and the pack math above exports a rounded
    // figure; ProductEditForm's save check compares piece COSTS exactly, so
    // editing the pack cost (218.18 ↔ 227.303 round-trip land at .178/.179)
    // read as a spurious repartition and dialog — rounding error dressed as
    // a company decision. The exact value wins at save
    // time while the piece stays the same.
    private string? _purchaseSmallExact;
    private string _saleSmall = string.Empty, _saleLarge = string.Empty;
    /// <summary>
    /// The pack sale text as loaded, which PackSaleToSave compares against for an independent pack.
    /// </summary>
    private string _loadedSaleLarge = string.Empty;

    /// <summary>A screen-lifetime value: the SAME instance crosses pack edits,
    /// switches and Save — SetUnits resets the per-contents facts
    /// (Independent / PackSaleTouched), so the open-time view is captured
    /// here once.</summary>
    public ProductPackPrices(PackView preferred) => Preferred = preferred;

    /// <summary>Load a product. units &lt; 2 means no pack. The pack figures load
    /// exactly as stored — no repartition math at open (packs.md's rule).</summary>
    public static ProductPackPrices ForProduct(
        decimal piecePurchase, decimal pieceSale,
        int units, decimal packSale, bool independent, PackView preferred) => new ProductPackPrices(preferred)
    {
        Units = units >= 2 ? units : 0,
        Independent = units >= 2 && independent,
        _purchaseSmall = piecePurchase.ToString("F3", Inv),
        _saleSmall = pieceSale.ToString("F2", Inv),
    }.Derive(units, piecePurchase, pieceSale, packSale);

    private ProductPackPrices Derive(int units, decimal piecePurchase, decimal pieceSale, decimal packSale)
    {
        if (HasPack)
        {
            // At load, the pack cost is always derived from the piece purchase, never read from
            // storage.
            _purchaseLarge = PackCost.FromPiece(piecePurchase, units).ToString("F3", Inv);
            // An independent pack shows its own stored sale rounded to two places; otherwise the
            // pack sale is the proportional piece figure.
            _saleLarge = (Independent
                ? Math.Round(packSale, 2)
                : PackagingListRule.Proportional(pieceSale, units)).ToString("F2", Inv);
        }
        _loadedSaleLarge = _saleLarge;
        return this;
    }

    public string VisiblePurchase => IsLargest ? _purchaseLarge : _purchaseSmall;
    public string VisibleSale => IsLargest ? _saleLarge : _saleSmall;

    /// <summary>The other card's reading — the company checks labels in both.</summary>
    public string OtherPurchase => HasPack
        ? Shown(IsLargest ? _purchaseSmall : _purchaseLarge, 3)
        : string.Empty;
    /// <summary>
    /// Like OtherPurchase, the text is re-formatted to fixed decimals, so a typed '12' shows as
    /// '12.00', and unreadable text shows as empty.
    /// </summary>
    public string OtherSale => HasPack
        ? Shown(IsLargest ? _saleSmall : _saleLarge, 2)
        : string.Empty;

    /// <summary>Piece readings for the caller-owned fields (the read-only
    /// purchase/sale box metrics behind the pack step, or the bulk row's
    /// small cells). The purchase reads the EXACT typed figure when the
    /// pack's small price was derived — F3 display rounding is never
    /// mistaken for a typed change (see _purchaseSmallExact).</summary>
    public string PiecePurchaseText => _purchaseSmallExact ?? _purchaseSmall;
    /// <summary>
    /// The sale has no exact twin, because a derived small sale is always rounded to cents.
    /// </summary>
    public string PieceSaleText => _saleSmall;

    /// <summary>Pack sale truth for the save path. Null when there's no
    /// pack or the large field doesn't read as a number.</summary>
    public decimal? PackSale => HasPack ? Read(_saleLarge) : null;

    /// <summary>Switch cards — picture only, never converts (conversion
    /// happens at entry; packs.md). Two taps is the question "show the
    /// other unit too", not a conversion.</summary>
    public void SwitchTo(PackView view) => Preferred = view;

    /// <summary>The smallest unit's purchase cost changed — the large is
    /// DERIVED pack math, and it WRITES (corrected: a read-only derived
    /// value is a lie droplet). Does not touch the caller's purchase box.</summary>
    public void SetPiecePurchase(string text)
    {
        text ??= string.Empty;
        _purchaseSmall = text;
        // A piece entry replaces any exact figure kept from a pack entry.
        _purchaseSmallExact = null;
        // Unreadable text is copied into the large box as it is, so both boxes show the same
        // partial entry.
        if (HasPack)
            _purchaseLarge = (Read(text) is { } p
                ? PackCost.FromPiece(p, Units)
                : (decimal?)null)?.ToString("F3", Inv) ?? text;
    }

    /// <summary>The smallest unit's sale changed — the large recomputes
    /// from it unless pinned (Independent; the company pressed × then
    /// edited the large).</summary>
    public void SetPieceSale(string text)
    {
        text ??= string.Empty;
        _saleSmall = text;
        // A pinned pack sale keeps its typed value, while the small box still takes the new text.
        if (!HasPack || Independent) return;
        _saleLarge = (Read(text) is { } r
            ? PackagingListRule.Proportional(r, Units)
            : (decimal?)null)?.ToString("F2", Inv) ?? text;
        // The large sale is derived again, so it no longer counts as the user's own pack entry.
        PackSaleTouched = false;
    }

    /// <summary>The purchase price the COMPANY typed — the visible card is
    /// their entry; the other card derives equally from it (truncate-to-
    /// derive, packs.md).</summary>
    public void TypePurchase(string text)
    {
        text ??= string.Empty;
        if (!IsLargest) { SetPiecePurchase(text); return; }
        // This path runs only while a pack is showing, so Units >= 2 here.
        _purchaseLarge = text;
        if (Read(text) is { } p)
        {
            // Example: a pack of 2.5 over 7 units gives a piece of 0.357142857…. The box shows
            // 0.357, and the exact text keeps 0.357142857143, which PiecePurchaseText then
            // returns.
            var piece = PackCost.Piece(p, Units);
            _purchaseSmall = Math.Round(piece, 3, MidpointRounding.AwayFromZero)
                .ToString("F3", Inv);
            _purchaseSmallExact = piece.ToString("0.############", Inv);
        }
        else
        {
            _purchaseSmall = text; // garbage mid-typing — both boxes mirror until readable
            _purchaseSmallExact = null;
        }
    }

    /// <summary>The sale price the COMPANY typed — exact proportional
    /// recompute unless the company ×-pressed (Independent).</summary>
    public void TypeSale(string text)
    {
        text ??= string.Empty;
        if (!IsLargest) { SetPieceSale(text); return; }
        _saleLarge = text;
        // Any typed pack sale marks the entry, even one equal to the derived value; PackSaleToSave
        // filters out unchanged amounts.
        PackSaleTouched = true;
        // Divides by Units, which is at least 2 on this path. Example: 12 over 5 units gives 2.40
        // per piece.
        if (!Independent)
            _saleSmall = (Read(text) is { } s
                ? Math.Round(s / Units, 2, MidpointRounding.AwayFromZero)
                : (decimal?)null)?.ToString("F2", Inv) ?? text;
    }

    /// <summary>The pack size changed mid-edit (the small unit's ⚙ popup or
    /// a catalog pick): re-derive the large card from the current small
    /// truth — the company's typed small entry stands (packs.md: the large
    /// is derived; in-flight typing is remembered as the new pack price's
    /// source). 0/1 = the pack was removed; the small values stand.</summary>
    public void SetUnits(int units)
    {
        // Read before Units changes, because the visible card can flip to the smallest once the
        // pack is gone.
        var sp = VisiblePurchase; var ss = VisibleSale; // common truth at width change
        Units = units >= 2 ? units : 0;
        Independent = false;
        PackSaleTouched = false;
        _purchaseSmallExact = null;
        if (!HasPack)
        {
            // The figures captured from whichever card was showing become the piece figures.
            _purchaseSmall = sp; _saleSmall = ss;
            _purchaseLarge = _saleLarge = string.Empty;
            return;
        }
        // On the large card, the captured figures are re-entered as pack entries so the small card
        // derives from them. TypeSale sets PackSaleTouched, so it is cleared again afterwards.
        if (IsLargest) { TypePurchase(sp); TypeSale(ss); PackSaleTouched = false; }
        else { _purchaseSmall = sp; _saleSmall = ss; FromSmall(null); }
    }

    /// <summary>Load a catalog package verbatim: its price IS the pack's
    /// sale regardless of what a naive ÷ would show.</summary>
    public void SetCatalogPack(int units, decimal packSale)
    {
        Units = units >= 2 ? units : 0;
        Independent = false;
        PackSaleTouched = false;
        // The piece figures are kept, and only the large card is cleared.
        if (!HasPack) { _purchaseLarge = _saleLarge = string.Empty; return; }
        FromSmall(packSale);
    }

    /// <summary>The pack went away: both boxes revert to the piece truth.</summary>
    public void RemovePack()
    {
        // Unlike SetUnits(0), this keeps the small texts as they are instead of replacing them
        // with the visible card's.
        Units = 0;
        Independent = false;
        PackSaleTouched = false;
        _purchaseLarge = _saleLarge = string.Empty;
    }

    /// <summary>Recompute the large card from the small truth — equally from the purchase
    /// price; the sale follows the pack's own price when this size is in the official list
    /// (catalog), else the proportional piece × units.</summary>
    private void FromSmall(decimal? packSale)
    {
        // An unreadable small purchase is copied into the large box as it is.
        _purchaseLarge = (Read(_purchaseSmall) is { } p
            ? PackCost.FromPiece(p, Units)
            : (decimal?)null)?.ToString("F3", Inv) ?? _purchaseSmall;
        // A missing or zero catalog price falls back to the proportional sale.
        if (packSale is { } fixedSale && fixedSale > 0)
        {
            _saleLarge = Math.Round(fixedSale, 2).ToString("F2", Inv);
            // The pack stays unpinned only when Proportional of a readable small sale equals the
            // catalog price at two places; an unreadable small sale pins it.
            Independent = Read(_saleSmall) is not { } small
                || PackagingListRule.Proportional(small, Units) != Math.Round(fixedSale, 2);
        }
        else _saleLarge = (Read(_saleSmall) is { } s
            ? PackagingListRule.Proportional(s, Units)
            : (decimal?)null)?.ToString("F2", Inv) ?? _saleSmall;
    }

    public PackSaleEdit? PackSaleToSave(decimal pieceSaleAfterSave)
    {
        // There is nothing to save when there is no pack, the pack sale was not typed, or it does
        // not read as a number.
        if (!HasPack || !PackSaleTouched || Read(_saleLarge) is not { } packSale) return null;
        packSale = Math.Round(packSale, 2);
        // The base for comparison: for a derived pack, the proportional figure from the piece sale
        // being saved; for an independent pack, the loaded pack sale, or -1 when that text did not
        // read.
        var stored = !Independent
            ? PackagingListRule.Proportional(pieceSaleAfterSave, Units)
            : Read(_loadedSaleLarge) is { } loaded ? Math.Round(loaded, 2) : -1m; // not a valid amount
        // Returns an edit only when the rounded typed sale differs from that base.
        return packSale == stored ? null : new PackSaleEdit(Units, packSale);
    }

    /// <summary>
    /// True for an empty, unreadable, zero or negative typed pack sale; an untouched pack sale is
    /// never invalid.
    /// </summary>
    public bool PackSaleInvalid =>
        HasPack && PackSaleTouched && Read(_saleLarge) is not > 0m;

    /// <summary>
    /// Blank reads as null here, whereas ProductEditForm's readers have 0 substituted for blanks.
    /// </summary>
    private static decimal? Read(string text) =>
        string.IsNullOrWhiteSpace(text) ? null : ProductEditForm.ReadDecimal(text);

    /// <summary>
    /// Any decimals value other than 3 formats with two places.
    /// </summary>
    private static string Shown(string text, int decimals) =>
        Read(text) is { } v ? v.ToString(decimals == 3 ? "F3" : "F2", Inv) : string.Empty;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
