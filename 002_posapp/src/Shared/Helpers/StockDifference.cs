/*
 * Formats a signed stocktake difference where a positive value is a deficit and a negative value
 * is a surplus. The printed sign is inverted: 2.5 reads as mark + "-2.5" and −3 reads as mark +
 * "+3". Color takes Kind's sign, so the colour and the text always agree.
 */
namespace pos_app.Shared.Helpers;

using System.Globalization;

/// <summary>
/// One stocktake difference, stated one way on every surface: the text and the colour derive from
/// one sign, numbers use the invariant culture, and every signed number follows a left-to-right mark.
/// </summary>
public static class StockDifference
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>A left-to-right mark that keeps RTL surfaces from moving the sign away from the number.</summary>
    public const string Ltr = "\u200E";

    public const string DeficitColor = "#EF4444";
    public const string SurplusColor = "#10B981";
    public const string NoneColor = "#6B7280";

    /// <summary>1 for a positive difference (a deficit), 0 none, −1 for a negative one (a surplus).</summary>
    /// <summary>The kinds <see cref="Kind(double)"/> gives: a deficit, a match, a surplus.</summary>
    public const int Deficit = 1, Match = 0, Surplus = -1;

    public static int Kind(double difference) => double.IsNaN(difference) ? 0 : System.Math.Sign(difference);

    /// <summary>
    /// Decimal has no NaN, so unlike the double overload there is no guard.
    /// </summary>
    public static int Kind(decimal difference) => System.Math.Sign(difference);

    // Never "-0": a negative that rounds to zero (e.g. −0.0001) reads "0".
    public static string Quantity(double difference) =>
        double.IsNaN(difference) || double.IsInfinity(difference) ? "0"
        : FormatQuantity(System.Math.Abs(difference).ToString("#,0.###", Inv), difference > 0);

    public static string Money(decimal difference, int decimals = 2)
    {
        // The magnitude is rounded before the zero check. With 2 decimals, −0.004 becomes 0 and
        // prints an unsigned "0.00".
        var abs = System.Math.Round(System.Math.Abs(difference), decimals, System.MidpointRounding.AwayFromZero);
        var text = abs.ToString("N" + decimals, Inv);
        return abs == 0 ? text : FormatQuantity(text, difference > 0);
    }

    /// <summary>
    /// Receives text that is already formatted and unsigned, and adds the mark and the inverted
    /// sign.
    /// </summary>
    private static string FormatQuantity(string absText, bool positive)
    {
        // The zero test is on the text, so any value that formats to "0" (e.g. 0.0001 with
        // "#,0.###") stays unsigned. Money's "0.00" never reaches this line because Money returns
        // early.
        if (absText == "0") return "0";
        return Ltr + (positive ? "-" : "+") + absText;
    }

    /// <summary>
    /// Any negative kind is the surplus colour and any positive kind is the deficit colour.
    /// </summary>
    public static string Color(int kind) => kind < 0 ? SurplusColor : kind > 0 ? DeficitColor : NoneColor;
}
