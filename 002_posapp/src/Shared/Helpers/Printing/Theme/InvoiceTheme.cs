/*
 * Formats money, quantities and dates as strings with a fixed en-US culture, and builds themed WPF
 * elements (text blocks, fit-to-width cells, cards, rules) for invoice layouts. Money precision is
 * a per-thread setting that stays at 2 decimals unless a PurchasePrecision scope sets it to 3.
 * Currency, Money, Price and AmountInWords all read that setting, while the P-suffixed variants
 * always use 3. The element builders share one font family and the nested colour, font-size,
 * spacing and page-size constants. CellAuto chooses its alignment by scanning the text for
 * letters.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Globalization;

namespace pos_app.Shared.Helpers.Printing.Theme;

public static class InvoiceTheme
{
    // Per-thread override of the money precision; 0 means the default (2 dp).
    [System.ThreadStatic] private static int _moneyDecimals = 0;
    /// <summary>
    /// Any value of zero or below falls back to 2, so the precision used is never zero or negative.
    /// </summary>
    private static int MoneyDecimals => _moneyDecimals > 0 ? _moneyDecimals : 2;

    /// <summary>
    /// Switches money formatting to 3 decimals (purchase documents) until disposed.
    /// Always dispose the returned scope.
    /// </summary>
    public static IDisposable PurchasePrecision() => new PrecisionScope(3);
    /// <summary>
    /// The constructor saves the previous value and Dispose restores it, so nested scopes must be
    /// disposed in reverse order. For example, the outer scope saves 0 and sets 3, and the inner
    /// scope saves 3 and sets 3. Disposing the inner one leaves 3, and disposing the outer one
    /// restores 0, which reads as 2 dp; disposing them out of order would restore a stale value.
    /// </summary>
    private sealed class PrecisionScope : IDisposable
    {
        private readonly int _prev;
        public PrecisionScope(int decimals) { _prev = _moneyDecimals; _moneyDecimals = decimals; }
        public void Dispose() { _moneyDecimals = _prev; }
    }

    /// <summary>
    /// Arabic-locale currency symbol for Libyan Dinar.
    /// </summary>
    public const string CurrencySymbol = "د.ل";

    /// <summary>
    /// The format "N" plus MoneyDecimals becomes "N2" or "N3", which gives thousands separators and
    /// fixed decimals. For example, 2500.5 becomes "2,500.50" by default and "2,500.500" inside a
    /// purchase scope, followed by a space and CurrencySymbol.
    /// </summary>
    public static string Currency(decimal v) => $"{v.ToString("N" + MoneyDecimals, NumberCulture)} {CurrencySymbol}";

    /// <summary>
    /// Converts a decimal amount to Arabic words and appends "فقط" (only).
    /// The number is rounded to the current display precision (2 or 3 dp)
    /// so the words always match the printed figures.
    /// </summary>
    public static string AmountInWords(decimal v)
    {
        // Rounding uses the same precision as the printed figure, with midpoints going away from
        // zero. For example, 1.005 becomes 1.01 at 2 dp and 1.0005 becomes 1.001 at 3 dp, and only
        // that rounded value reaches the converter.
        var r = Math.Round(v, MoneyDecimals, MidpointRounding.AwayFromZero);
        return $"{NumberToWordsConverter.ConvertToArabicWords(r)} فقط";
    }

    /// <summary>
    /// Money and Price give the same output as Currency without the symbol, and they follow the
    /// scope's precision.
    /// </summary>
    public static string Money(decimal v) => v.ToString("N" + MoneyDecimals, NumberCulture);
    public static string Price(decimal v) => v.ToString("N" + MoneyDecimals, NumberCulture);

    /// <summary>
    /// These three always use 3 decimals whatever the current scope is, e.g. 7.5 becomes "7.500".
    /// </summary>
    public static string CurrencyP(decimal v) => $"{v.ToString("N3", NumberCulture)} {CurrencySymbol}";
    public static string MoneyP(decimal v) => v.ToString("N3", NumberCulture);
    public static string PriceP(decimal v) => v.ToString("N3", NumberCulture);

    /// <summary>
    /// Quantity formatted through QuantityDisplay,
    /// independent of the invoice money precision.
    /// </summary>
    public static string QtySmart(double v) => QuantityDisplay.Text(v);

    /// <summary>
    /// N0 rounds to a whole number and adds separators, e.g. 12345 becomes "12,345".
    /// </summary>
    public static string Int(int v) => v.ToString("N0", NumberCulture);

    /// <summary>
    /// Using en-US keeps Western digits and Gregorian dates no matter what the thread culture is.
    /// </summary>
    public static string Date(DateTime d) => d.ToString("yyyy-MM-dd", NumberCulture);
    public static string DateTime(DateTime d) => d.ToString("yyyy-MM-dd HH:mm", NumberCulture);
    public static string Time(DateTime d) => d.ToString("HH:mm", NumberCulture);

    /// <summary>
    /// Null or empty input gives "". A string longer than max keeps max-1 characters and adds one
    /// ellipsis, so the result has length max; for example, "Chocolate" with max 5 becomes "Choc…".
    /// Math.Max keeps at least one character, so with max of 1 or less a longer string becomes its
    /// first character plus "…". Strings no longer than max come back unchanged.
    /// </summary>
    public static string Truncate(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Single-character ellipsis keeps cells compact.
        return s.Length > max ? s[..Math.Max(1, max - 1)] + "…" : s;
    }

    /// <summary>
    /// Creates a basic text element with consistent theme properties
    /// </summary>
    public static TextBlock Text(
        string text,
        double fontSize = FontSize.TableCell,
        FontWeight? weight = null,
        Color? color = null,
        TextAlignment align = TextAlignment.Right,
        bool noWrap = false,
        double? size = null, FontWeight? fontWeight = null,
        TextAlignment? alignment = null, TextAlignment? textAlignment = null,
        bool? wrap = null, bool? wordWrap = null, bool? single = null)
    {
        // The builders name the same settings in several ways: size for fontSize, fontWeight for
        // weight, alignment or textAlignment for align, and wrap / wordWrap false or single true
        // for noWrap.
        fontSize = size ?? fontSize;
        weight = fontWeight ?? weight;
        align = alignment ?? textAlignment ?? align;
        if ((wrap ?? wordWrap) is bool wraps) noWrap = !wraps;
        if (single is bool one) noWrap = one;
        // Null text becomes "". Each call creates a new brush. With noWrap, text stays on one line
        // and is cut with a character ellipsis; otherwise it wraps and is never trimmed.
        return new TextBlock
        {
            Text = text ?? "",
            FontFamily = FontFamily,
            FontSize = fontSize,
            FontWeight = weight ?? FontWeights.Normal,
            Foreground = new SolidColorBrush(color ?? Colors.TextPrimary),
            TextAlignment = align,
            TextWrapping = noWrap ? TextWrapping.NoWrap : TextWrapping.Wrap,
            TextTrimming = noWrap ? TextTrimming.CharacterEllipsis : TextTrimming.None,
        };
    }

    /// <summary>
    /// This is Text with noWrap forced on, so text that overflows ends in an ellipsis instead of
    /// wrapping.
    /// </summary>
    public static TextBlock TextSingle(
        string text,
        double fontSize = FontSize.TableCell,
        FontWeight? weight = null,
        Color? color = null,
        TextAlignment align = TextAlignment.Right,
        double? size = null, FontWeight? fontWeight = null, TextAlignment? alignment = null)
        => Text(text, size ?? fontSize, fontWeight ?? weight, color, alignment ?? align, noWrap: true);

    /// <summary>
    /// Text that scales down to fit its column instead of wrapping or being
    /// cut off with “…”. Use for numeric / quantity cells. When the string is
    /// wider than the cell it shrinks the whole value (kept centered)
    /// rather than truncating it.
    /// </summary>
    public static Viewbox TextFit(
        string text,
        double fontSize = FontSize.TableCell,
        FontWeight? weight = null,
        Color? color = null)
    {
        var tb = Text(text, fontSize, weight, color, align: TextAlignment.Center, noWrap: true);
        // Text sets CharacterEllipsis when noWrap is on, so it is reset here; the Viewbox does the
        // fitting instead.
        tb.TextTrimming = TextTrimming.None;   // never “…”
        // With DownOnly, text that fits keeps its fontSize, and text wider than the cell is scaled
        // uniformly, height included, until it fits.
        return new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,   // no-wrap: only shrink to fit, never upscale
            Child = tb,
        };
    }

    /// <summary>
    /// Auto-detect alignment based on text content:
    /// - Numbers (only digits, dots, commas, currency) → Center
    /// - Text with letters (Arabic/English) → Right
    /// </summary>
    public static TextAlignment AutoAlign(string text)
    {
        // Strip the currency symbol so a number like "2,500.000 د.ل"
        // is still treated as a number.
        if (string.IsNullOrWhiteSpace(text)) return TextAlignment.Center;
        // Every occurrence of the symbol is removed because the symbol itself contains letters and
        // would otherwise force Right alignment. For example, "2,500.000" plus the symbol leaves
        // "2,500.000", which is centred. Text that is only the symbol also ends up Center.
        var cleaned = text.Replace(CurrencySymbol, "").Trim();
        if (cleaned.Length == 0) return TextAlignment.Center;

        // char.IsLetter matches Arabic and Latin letters alike, so "12 kg" aligns Right. Digits,
        // separators, signs and percent keep Center.
        foreach (var c in cleaned)
            if (char.IsLetter(c))
                return TextAlignment.Right;

        return TextAlignment.Center;
    }

    /// <summary>
    /// Unlike Text, noWrap defaults to true here, so automatically aligned cells stay on one line
    /// with an ellipsis.
    /// </summary>
    public static TextBlock CellAuto(
        string text,
        double fontSize = FontSize.TableCell,
        FontWeight? weight = null,
        Color? color = null,
        bool noWrap = true)
    {
        var align = AutoAlign(text);
        return Text(text, fontSize, weight, color, align, noWrap);
    }

    /// <summary>
    /// Creates a card-like border with theme styling
    /// </summary>
    public static Border Card(
        UIElement child,
        Color? bg = null,
        Color? border = null,
        double cornerRadius = 4,
        Thickness? padding = null,
        Thickness? margin = null,
        double borderThickness = 1)
    {
        // The defaults are a white fill, a soft border, 12/8 padding and no margin; a
        // borderThickness of 0 draws no border.
        return new Border
        {
            Background = new SolidColorBrush(bg ?? Colors.White),
            BorderBrush = new SolidColorBrush(border ?? Colors.BorderSoft),
            BorderThickness = new Thickness(borderThickness),
            CornerRadius = new CornerRadius(cornerRadius),
            Padding = padding ?? new Thickness(12, 8, 12, 8),
            Margin = margin ?? new Thickness(0),
            Child = child,
        };
    }

    /// <summary>
    /// Creates a horizontal rule border
    /// </summary>
    public static Border HRule(
        Color? color = null,
        double thickness = 1,
        double topMargin = 0,
        double bottomMargin = 0)
    {
        // The rule is an empty Border whose height is the thickness, stretched to its container's
        // width, with margins only above and below.
        return new Border
        {
            Height = thickness,
            Background = new SolidColorBrush(color ?? Colors.BorderSoft),
            Margin = new Thickness(0, topMargin, 0, bottomMargin),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
    }

    // Typography — single family across the entire document.
    public static readonly FontFamily FontFamily = new FontFamily("Tahoma");

    // Force Western Arabic digits (0-9) in all numeric strings
    public static readonly CultureInfo NumberCulture = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Inside InvoiceTheme the name Colors resolves to this nested class rather than
    /// System.Windows.Media.Colors, so defaults such as Colors.White and Colors.TextPrimary read
    /// these values.
    /// </summary>
    public static class Colors
    {
        public static readonly Color BrandPrimary = Color.FromRgb(30, 58, 138);
        public static readonly Color BrandPrimaryDark = Color.FromRgb(15, 35, 95);
        public static readonly Color BrandPrimaryLight = Color.FromRgb(219, 234, 254);
        public static readonly Color Success = Color.FromRgb(5, 150, 105);
        public static readonly Color SuccessBg = Color.FromRgb(220, 252, 231);
        public static readonly Color Danger = Color.FromRgb(220, 38, 38);
        public static readonly Color DangerBg = Color.FromRgb(254, 226, 226);
        public static readonly Color Warning = Color.FromRgb(217, 119, 6);
        public static readonly Color WarningBg = Color.FromRgb(254, 243, 199);
        public static readonly Color TextPrimary = Color.FromRgb(15, 23, 42);
        public static readonly Color TextSecondary = Color.FromRgb(51, 65, 85);
        public static readonly Color TextMuted = Color.FromRgb(100, 116, 139);
        public static readonly Color TextWhite = Color.FromRgb(255, 255, 255);
        public static readonly Color CardBg = Color.FromRgb(248, 250, 252);
        public static readonly Color HeaderBg = Color.FromRgb(241, 245, 249);
        public static readonly Color StripeBg = Color.FromRgb(249, 250, 251);
        public static readonly Color BorderSoft = Color.FromRgb(226, 232, 240);
        public static readonly Color BorderStrong = Color.FromRgb(148, 163, 184);
        public static readonly Color White = Color.FromRgb(255, 255, 255);
    }

    /// <summary>
    /// The sizes are in WPF units of 1/96 inch, where 794 by 1123 matches A4. The content width is
    /// 794 minus two 40-unit margins.
    /// </summary>
    /// <summary>The width a page's content spans: the A4 content width.</summary>
    public const double EffectiveWidth = A4.ContentWidth;

    public static class A4
    {
        public const double Width = 794;
        public const double Height = 1123;
        public const double MarginHorizontal = 40;
        public const double MarginVertical = 28;
        public const double ContentWidth = Width - MarginHorizontal * 2; // 714
    }

    /// <summary>
    /// The TableCell size of 11 is the default font size for Text, TextSingle, TextFit and
    /// CellAuto.
    /// </summary>
    public static class FontSize
    {
        public const double DocumentTitle = 23;
        public const double CompanyName = 19;
        public const double SectionHeader = 14;
        public const double Body = 12;
        public const double Small = 10;
        public const double Tiny = 9;
        public const double TableHeader = 11;
        public const double TableCell = 11;

        // Totals block (shared by page 1 and summary page)
        public const double TotalLabel = 14;
        public const double TotalValue = 23;
        public const double WordsAmount = 13;

        // Footer / signature block
        public const double Footer = 10;

        public const double ThermalTitle = 14;
        public const double ThermalCompany = 13;
        public const double ThermalBody = 10;
        public const double ThermalSmall = 9;
        public const double ThermalTotalLabel = 11;
        public const double ThermalTotalValue = 14;
    }

    public static class Spacing
    {
        public const double Xs = 2;
        public const double Sm = 4;
        public const double Md = 8;
        public const double Lg = 12;
        public const double Xl = 16;
        public const double Xxl = 24;
        public const double SectionGap = 14;   // space between main sections
        public const double RowGap = 3;        // vertical gap between rows
    }

    /// <summary>
    /// The widths use the same 1/96-inch units, so 80 mm works out to about 302 and 58 mm to about
    /// 219. After the 8-unit side margins, an 80 mm receipt has 286 units of content.
    /// </summary>
    public static class Thermal
    {
        public const double Width80mm = 302;
        public const double Width58mm = 219;
        public const double MarginHorizontal = 8;
        public const double MarginVertical = 6;
    }

    /// <summary>
    /// Nothing here enforces how these values relate; ItemsSinglePageMax (26) sits between the
    /// first-page capacity (22) and the later-page capacity (32).
    /// </summary>
    public static class Pagination
    {
        // Usable rows per A4 page after header/footer/totals and the "page X of Y" caption.
        public const int ItemsFirstPage = 22;
        public const int ItemsPerPage = 32;
        /// <summary>When total items ≤ this, everything stays on a single page (no summary page).</summary>
        public const int ItemsSinglePageMax = 26;
    }
}
