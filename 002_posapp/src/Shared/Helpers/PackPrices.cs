/*
 * Derives a packaging's cost, its sale price and other per-box values from per-piece values,
 * treating one unit or fewer as the piece itself; a box sale price follows
 * PackagingListRule.Proportional unless the stored price is fixed.
 */
using pos_app.Screens.Inventory.Dialogs;

namespace pos_app.Shared.Helpers;

/// <summary>
/// أسعار التعبئة المحسوبة من الصف البسيط (التكلفة والبيع للقطعة) —
/// ذاتها لشاشة الإضافة السريعة وشاشة التعديل.
/// </summary>
public static class PackPrices
{
    public static decimal BoxCost(decimal pieceCost, int units)
        => units <= 1 ? pieceCost : PackCost.FromPiece(pieceCost, units);

    /// <summary>تتبع سعر القطعة، إلا إن كان سعر التعبئة ثابتاً.</summary>
    public static decimal BoxSale(decimal pieceSale, int units, decimal storedPackSale, bool fixedPrice)
        => units > 1
            ? (fixedPrice
                ? storedPackSale
                : PackagingListRule.Proportional(pieceSale, units))
            : pieceSale;

    /// <summary>
    /// Example: 0.5 per piece over 12 units gives 6.0; unlike Proportional, this applies no
    /// rounding.
    /// </summary>
    public static decimal PerBox(decimal perPieceValue, int units)
        => units <= 1 ? perPieceValue : perPieceValue * units;
}
