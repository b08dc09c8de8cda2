/*
 * Splits a whole piece count into boxes of a packaging's size plus leftover pieces, and formats
 * the result as Arabic text. CanSplit guards every split. Quantities that are fractional,
 * negative, non-finite or huge, and packagings of one unit, are not split and fall back to
 * QuantityDisplay.Text. Main, Rest and Text build one phrase from the same Split, and SignedText
 * adds a sign. Sum and TotalText combine many rows into a single box and piece total.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace pos_app.Shared.Helpers;

/// <summary>
/// تقسيم كمية من القطع إلى تعبئة وبقيتها.
/// </summary>
public static class PackQuantity
{
    public const string DefaultBoxName = "صندوق";
    public const string PieceName = "قطعة";

    /// <summary>
    /// الاسم الذي يُكتب مع العدد: اسم التعبئة إن احتوى حرفاً، وإلا «صندوق».
    /// </summary>
    public static string BoxName(string? packagingName)
    {
        var n = (packagingName ?? string.Empty).Trim();
        // Empty names and the piece name itself fall back to the box word. So do names with no
        // letter, such as a bare "12", so a numeric name never prints beside a count.
        if (n.Length == 0 || n == PieceName) return DefaultBoxName;
        return n.Any(char.IsLetter) ? n : DefaultBoxName;
    }

    /// <summary>هل الكمية تُقسَّم فعلاً؟ القطعة الواحدة والكسر لا.</summary>
    public static bool CanSplit(double pieces, int units)
        => units > 1 && pieces >= 0 && !double.IsNaN(pieces) && !double.IsInfinity(pieces)
           && Math.Abs(pieces - Math.Round(pieces)) < 0.0005 && pieces < 1e15;

    public static (long boxes, long rest) Split(double pieces, int units)
    {
        // The value is rounded first because CanSplit accepts values within 0.0005 of a whole
        // number: 29 pieces in packs of 12 gives 2 boxes and 5 pieces.
        var total = (long)Math.Round(pieces);
        return (total / units, total % units);
    }

    /// <summary>
    /// Reverses Split; a units value of 1 or less multiplies by 1, so the boxes are then counted as
    /// pieces.
    /// </summary>
    public static double Join(double boxes, double rest, int units)
        => boxes * (units > 1 ? units : 1) + rest;

    public static bool HasBoxes(double pieces, int units)
        => CanSplit(pieces, units) && Split(pieces, units).boxes > 0;

    /// <summary>
    /// الجزء الرئيسي: «4 صناديق» أو «5 قطعة» حين لا صناديق.
    /// </summary>
    public static string Main(double pieces, int units, string? boxName = null)
    {
        if (!CanSplit(pieces, units)) return QuantityDisplay.Text(pieces);
        var (boxes, rest) = Split(pieces, units);
        // With fewer pieces than one box, only the pieces are shown, and zero shows as "0".
        if (boxes == 0)
            return rest != 0 ? rest.ToString(Inv) + " قطعة" : "0";
        return boxes.ToString(Inv) + " " + BoxName(boxName);
    }

    /// <summary>الجزء الثانوي: «و 5 قطعة» أو فارغ حين البقية صفر.</summary>
    public static string Rest(double pieces, int units)
    {
        // Leftover pieces are appended only when Main has shown at least one box.
        if (!HasBoxes(pieces, units)) return string.Empty;
        var rest = Split(pieces, units).rest;
        return rest != 0 ? "و " + rest.ToString(Inv) + " قطعة" : string.Empty;
    }

    /// <summary>العرض كاملاً: «4 صناديق و 5 قطعة».</summary>
    public static string Text(double pieces, int units, string? boxName = null)
    {
        var rest = Rest(pieces, units);
        // For 53 pieces in packs of 12 this gives Main's "4" plus the box name, then "و 5 قطعة".
        return rest.Length == 0 ? Main(pieces, units, boxName) : Main(pieces, units, boxName) + " " + rest;
    }

    /// <summary>
    /// كمية بالإشارة، لحقل الكمية في نماذج المخزن.
    /// </summary>
    public static string SignedText(double pieces, int units, string? boxName = null,
        bool plus = false)
    {
        // A negative count is split on its absolute value so the sign leads the whole phrase; a
        // negative count that cannot be split goes to Text unchanged.
        if (pieces < 0 && CanSplit(-pieces, units))
            return "-" + Text(-pieces, units, boxName);
        var text = Text(pieces, units, boxName);
        return plus && pieces > 0 ? "+" + text : text;
    }

    /// <summary>
    /// مجموع كميات صفوف، وكل صف يُقسَّم بتعبئته.
    /// </summary>
    public static (long boxes, double pieces) Sum(IEnumerable<(double qty, int units)> rows)
    {
        long boxes = 0;
        double pieces = 0;
        foreach (var (q, u) in rows)
        {
            // Boxes of different sizes are added as plain box counts, and a row that cannot be
            // split adds its raw quantity to the pieces.
            if (CanSplit(q, u))
            {
                var (b, r) = Split(q, u);
                boxes += b;
                pieces += r;
            }
            else
            {
                pieces += q;
            }
        }
        // Rounded to three places to remove floating-point drift from adding fractional
        // quantities.
        return (boxes, Math.Round(pieces, 3));
    }

    /// <summary>
    /// مجموع وعاءين بعبارة واحدة: «3 صندوق و 4 قطعة».
    /// فإن لم يكن صندوق تُعرض القطع وحدها.
    /// </summary>
    public static string TotalText(long boxes, double pieces)
    {
        // With no boxes only the pieces print, even when they are zero.
        if (boxes == 0) return QuantityDisplay.Text(pieces) + " قطعة";
        var text = boxes.ToString(Inv) + " صندوق";
        return pieces != 0 ? text + " و " + QuantityDisplay.Text(pieces) + " قطعة" : text;
    }

    /// <summary>
    /// تذييل الوعائين: «7 قطعة» حين يُقسَّم الصنف، وإلا فارغ.
    /// </summary>
    public static string PiecesHint(double pieces, int units)
        => HasBoxes(pieces, units) ? QuantityDisplay.Text(pieces) + " قطعة" : string.Empty;

    /// <summary>
    /// Invariant culture keeps counts in plain Western digits whatever the interface culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
