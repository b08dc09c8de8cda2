/*
 * Formats sold piece counts and prices for screens and print sheets, switching between box-based
 * and raw output on one boolean setting. Every quantity formatter first asks Splits, which needs
 * the setting on and PackQuantity.CanSplit to accept the count and pack size. Otherwise the
 * caller's legacy text comes back unchanged, so turning the setting off reproduces the raw output
 * exactly. LinePieces multiplies a supplier order line by its own unit count, treating 1 or less
 * as 1. Line then formats that piece count against the screen's pack size.
 */
using System;
using System.Globalization;
using pos_app.Services;

namespace pos_app.Shared.Helpers;

/// <summary>
/// تحويل كميات القطع المباعة إلى نص بالصناديق عند تفعيل الإعداد، وإلا يبقى النص الخام
/// — انظر <see cref="PackQuantity.CanSplit"/>.
/// </summary>
public static class SoldQuantityText
{
    public const string BoxProfitHeader = "ربح الصندوق";
    public const string PieceProfitHeader = "ربح القطعة";
    public const string BoxPriceHeader = "سعر الصندوق";
    public const string PiecePriceHeader = "سعر القطعة";

    /// <summary>
    /// A fixed en-US culture keeps Latin digits and a comma separator on any machine. With
    /// '#,0.##', 1234.5 prints as '1,234.5' and 2.0 as '2'.
    /// </summary>
    private static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// الكمية للعرض: أرقام إنجليزية بمنزلتين عشريتين كحدّ أقصى.
    /// </summary>
    public static string Screen(double quantity) => quantity.ToString("#,0.##", En);

    /// <summary>هل يَحدث التحويل الصندوقي فعلاً لهذا الإعداد؟</summary>
    public static bool Splits(double pieces, int units, bool on) => on && PackQuantity.CanSplit(pieces, units);

    /// <summary>
    /// الصيغة الكاملة. إذا لم يحدث التحويل فهي الخام <paramref name="legacy"/> بالضبط.
    /// </summary>
    public static string Text(double pieces, int units, string? boxName, bool on, string legacy)
    {
        if (!Splits(pieces, units, on)) return legacy;
        return PackQuantity.Text(pieces, units, boxName);
    }

    /// <summary>
    /// الصيغة القصيرة للعمود/ورقة الطباعة، أو الخام <paramref name="legacy"/> إذا لم يحدث التحويل.
    /// </summary>
    public static string Main(double pieces, int units, string? boxName, bool on, string legacy)
    {
        if (!Splits(pieces, units, on)) return legacy;
        return PackQuantity.Main(pieces, units, boxName);
    }

    /// <summary>
    /// الباقي بعد إخراج كل الصناديق، يُعرض مع الصيغة القصيرة.
    /// إذا لم يحدث التحويل يُعاد نص فارغ.
    /// </summary>
    public static string Rest(double pieces, int units, bool on)
    {
        // Returns an empty string rather than the legacy text, so a caller showing Rest beside
        // Main adds nothing when no split happens.
        if (!Splits(pieces, units, on)) return string.Empty;
        return PackQuantity.Rest(pieces, units);
    }

    /// <summary>
    /// لاحقة «قطعة» للإجماليات عند تفعيل الصندوق؛ الخام <paramref name="legacy"/> بالضبط عند إغلاقه.
    /// </summary>
    public static string Total(string legacy, bool on) => on ? legacy + " قطعة" : legacy;

    /// <summary>سعر الوحدة: سعر الصندوق عند التفعيل، وإلا سعر القطعة.</summary>
    public static decimal Unit(decimal perPiece, int units, bool on)
        => on ? PackPrices.PerBox(perPiece, units) : perPiece;

    /// <summary>عدد القطع من بند طلب المورد: الكمية مضروبة في وحدات البند.</summary>
    public static double LinePieces(double quantity, int lineUnits) => quantity * (lineUnits > 1 ? lineUnits : 1);

    /// <summary>بند طلب المورد بالصيغة البيعية ذاتها أيّاً كان عدد الصندوق المسجَّل.</summary>
    public static string Line(double quantity, int lineUnits, int packUnits, string? boxName, bool on, string legacy)
        => Text(LinePieces(quantity, lineUnits), packUnits, boxName, on, legacy);

    /// <summary>
    /// سعر البند محوَّلاً إلى صندوق الشاشة الحالي، مقرَّباً إلى ثلاث منازل؛
    /// وسعر القطعة عند الإغلاق أو إذا لم يكن للصندوق أكثر من قطعة.
    /// </summary>
    public static decimal LineUnitPrice(decimal linePrice, int lineUnits, int packUnits, decimal piecePrice, bool on)
    {
        // Falls back to the piece price when the setting is off or the pack holds one piece or
        // fewer, so a zero or negative pack size never reaches the division.
        if (!on || packUnits <= 1) return piecePrice;
        // Scales the line price from the line's unit count to the screen pack size, treating a
        // line unit count of 1 or less as 1. Example: line price 30 for 6 units with a pack of 12
        // gives 30 × 12 / 6 = 60.000.
        return Math.Round(linePrice * packUnits / (lineUnits > 1 ? lineUnits : 1), 3, MidpointRounding.AwayFromZero);
    }
}
