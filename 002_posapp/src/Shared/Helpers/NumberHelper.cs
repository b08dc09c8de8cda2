/*
 * Formats and computes shop figures: NotesHelper removes or reads a bracketed tag at the start of
 * a notes text, and NumberHelper turns decimals and doubles into display strings and does price
 * arithmetic. Formatting uses the N0, N2 or N3 patterns, either with ArabicCulture or, in the
 * interpolated strings, with the thread's current culture. The label helpers such as FormatBalance
 * and FormatProfit build on FormatCurrency, and RoundPriceCeiling alone depends on outside state,
 * a setting read on each call.
 */
using System;
using System.Globalization;

namespace pos_app.Shared.Helpers;

public static class NotesHelper
{
    /// <summary>
    /// Matches optional leading whitespace, one bracketed segment with no closing bracket inside
    /// it, and the whitespace after it; the ^ anchor means only a tag at the very start counts.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex LegacyServiceTag =
        new(@"^\s*\[[^\]]*\]\s*", System.Text.RegularExpressions.RegexOptions.Compiled);

    public static string StripLegacyServiceTag(string? notes)
    {
        // Null or empty input is returned unchanged; "  [x]  rest" becomes "rest", while "rest
        // [x]" is left alone.
        if (string.IsNullOrEmpty(notes)) return notes!;
        return LegacyServiceTag.Replace(notes, string.Empty);
    }

    public static string ExtractLegacyServiceTag(string? notes)
    {
        if (string.IsNullOrEmpty(notes)) return string.Empty;
        // Same anchored pattern, but the group captures the bracket contents, so "[ a b ] note"
        // yields "a b" and an unclosed "[abc" yields an empty string.
        var match = System.Text.RegularExpressions.Regex.Match(notes, @"^\s*\[([^\]]*)\]");
        return match.Success ? match.Groups[1].Value.Trim() : string.Empty;
    }
}

public static class NumberHelper
{
    private const string DefaultCurrencySymbol = "د.ل";

    // الثقافة العربية (ar-SA) لتنسيق الأرقام بفواصل الآلاف مع الحفاظ على الأرقام اللاتينية
    private static readonly CultureInfo ArabicCulture = new CultureInfo("ar-SA");
    private static readonly CultureInfo LibyanCulture = new CultureInfo("ar-LY");

    /// <summary>
    /// The interpolation formats with the current thread culture, not ArabicCulture, so separators
    /// follow the culture the process runs under.
    /// </summary>
    public static string FormatCurrency(decimal amount, string currencySymbol = DefaultCurrencySymbol)
    {
        // Format with Western numerals (0-9) and thousands separators
        return $"{amount:N2} {currencySymbol}";
    }

    public static string FormatCurrencyWithoutSymbol(decimal amount)
    {
        // Format with Western numerals (0-9) and thousands separators
        return amount.ToString("N2", ArabicCulture);
    }

    /// <summary>سعر الشراء بثلاثة أرقام عشرية، بلا رمز العملة.</summary>
    public static string FormatPurchasePrice(decimal amount)
    {
        return amount.ToString("N3", ArabicCulture);
    }

    public static string FormatPurchasePriceWithSymbol(decimal amount, string currencySymbol = DefaultCurrencySymbol)
    {
        return $"{amount:N3} {currencySymbol}";
    }

    public static string FormatCurrencyWhole(decimal amount, string currencySymbol = DefaultCurrencySymbol)
    {
        return $"{amount:N0} {currencySymbol}";
    }

    public static string FormatNumber(double number)
    {
        // Format with Western numerals (0-9) and thousands separators
        return number.ToString("N0", ArabicCulture);
    }

    public static string FormatNumberWithDecimals(double number)
    {
        // Format with Western numerals (0-9) and thousands separators
        return number.ToString("N2", ArabicCulture);
    }

    public static string FormatNumber(decimal number)
    {
        // Format with Western numerals (0-9) and thousands separators
        return number.ToString("N0", ArabicCulture);
    }

    public static string FormatNumberWithDecimals(decimal number)
    {
        // Format with Western numerals (0-9) and thousands separators
        return number.ToString("N2", ArabicCulture);
    }

    public static string FormatPercentage(double value)
    {
        return $"{value:N0}%";
    }

    public static string FormatPercentageWithDecimals(double value)
    {
        return $"{value:N2}%";
    }

    /// <summary>
    /// A zero total yields 0 instead of dividing; 25 of 200 gives 12.5, which FormatPercentageOf
    /// shows as 12.50%.
    /// </summary>
    public static double CalculatePercentage(double value, double total)
    {
        if (total == 0) return 0;
        return (value / total) * 100;
    }

    public static string FormatPercentageOf(double value, double total)
    {
        return FormatPercentageWithDecimals(CalculatePercentage(value, total));
    }

    public static string FormatQuantity(double quantity, string unit = "قطعة")
    {
        return $"{FormatNumber(quantity)} {unit}";
    }

    public static string FormatQuantityWithDecimals(double quantity, string unit = "قطعة")
    {
        return $"{FormatNumberWithDecimals(quantity)} {unit}";
    }

    /// <summary>
    /// Thresholds are checked from largest down, so 2,345,000 becomes 2.3 with the million word;
    /// anything below 1,000, including every negative, falls through to FormatNumber with no unit
    /// word.
    /// </summary>
    public static string FormatLargeNumber(decimal number)
    {
        if (number >= 1_000_000_000)
            return $"{number / 1_000_000_000:N1} مليار";
        if (number >= 1_000_000)
            return $"{number / 1_000_000:N1} مليون";
        if (number >= 1_000)
            return $"{number / 1_000:N1} ألف";
        
        return FormatNumber(number);
    }

    public static decimal CalculateProfit(decimal salePrice, decimal purchasePrice)
    {
        return salePrice - purchasePrice;
    }

    /// <summary>
    /// Margin divides by the sale price, while CalculateProfitPercentage divides by the purchase
    /// price: sale 125 and purchase 100 give 20 here and 25 there; a zero divisor returns 0 in
    /// both.
    /// </summary>
    public static decimal CalculateProfitMargin(decimal salePrice, decimal purchasePrice)
    {
        if (salePrice == 0) return 0;
        return ((salePrice - purchasePrice) / salePrice) * 100;
    }

    public static decimal CalculateProfitPercentage(decimal salePrice, decimal purchasePrice)
    {
        if (purchasePrice == 0) return 0;
        return ((salePrice - purchasePrice) / purchasePrice) * 100;
    }

    public static decimal CalculateDiscount(decimal originalPrice, decimal discountedPrice)
    {
        return originalPrice - discountedPrice;
    }

    public static decimal CalculateDiscountPercentage(decimal originalPrice, decimal discountedPrice)
    {
        if (originalPrice == 0) return 0;
        return ((originalPrice - discountedPrice) / originalPrice) * 100;
    }

    /// <summary>
    /// Percentages are whole numbers, not fractions: 200 with 15 gives 200 - 30 = 170, and ApplyTax
    /// adds the same share, so 100 with 15 gives 115.
    /// </summary>
    public static decimal ApplyDiscount(decimal price, decimal discountPercentage)
    {
        return price - (price * (discountPercentage / 100));
    }

    public static decimal ApplyTax(decimal price, decimal taxPercentage)
    {
        return price + (price * (taxPercentage / 100));
    }

    public static decimal RoundToNearest5(decimal value)
    {
        // Math.Round on decimal rounds halves to even, so 12.5 (2.5 fives) becomes 10 while 17.5
        // (3.5 fives) becomes 20; the 10 and 50 variants behave alike.
        return Math.Round(value / 5) * 5;
    }

    public static decimal RoundToNearest10(decimal value)
    {
        return Math.Round(value / 10) * 10;
    }

    public static decimal RoundToNearest50(decimal value)
    {
        return Math.Round(value / 50) * 50;
    }

    /// <summary>
    /// تقريب سعر البيع حسب إعداد inventory.PriceRoundingValue (SettingsService):
    /// قيمة 0 أو أقل = بلا تقريب (تُرجَع القيمة كما هي)، وإلا يُقرَّب إلى أقرب مضاعف لها.
    /// التقريب «للأعلى» (Ceiling) دائماً ليس للأدنى.
    /// أمثلة مع الإعداد 5: 93.25 → 95 ، 90.00 ↔ 90.00 ، 90.04 → 95.
    /// </summary>
    public static decimal RoundPriceCeiling(decimal value)
    {
        // The setting is looked up on every call rather than kept in this class, so a changed
        // rounding value applies to the next price.
        var roundTo = pos_app.Shared.Services.SettingsService.GetSetting<decimal>(s => s.Inventory.PriceRoundingValue);
        if (roundTo <= 0m) return value;
        return Math.Ceiling(value / roundTo) * roundTo;
    }

    public static decimal RoundUp(decimal value, int decimals = 2)
    {
        // With the default 2 the multiplier is 100, so RoundUp(1.231) is ceiling(123.1)/100 = 1.24
        // and RoundDown(1.239) gives 1.23; Ceiling moves negatives toward zero, so RoundUp(-1.239)
        // is -1.23.
        var multiplier = (decimal)Math.Pow(10, decimals);
        return Math.Ceiling(value * multiplier) / multiplier;
    }

    public static decimal RoundDown(decimal value, int decimals = 2)
    {
        var multiplier = (decimal)Math.Pow(10, decimals);
        return Math.Floor(value * multiplier) / multiplier;
    }

    public static bool IsPositive(decimal value)
    {
        return value > 0;
    }

    public static bool IsNegative(decimal value)
    {
        return value < 0;
    }

    public static bool IsZero(decimal value)
    {
        return value == 0;
    }

    /// <summary>
    /// Both bounds are inclusive; if min exceeds max no value passes.
    /// </summary>
    public static bool IsInRange(decimal value, decimal min, decimal max)
    {
        return value >= min && value <= max;
    }

    public static string FormatInvoiceTotal(decimal total)
    {
        return $"الإجمالي: {FormatCurrency(total)}";
    }

    public static string FormatBalance(decimal balance)
    {
        // The sign picks the label and the amount is shown without sign; only an exact zero gets
        // the balanced text.
        if (balance > 0)
            return $"له: {FormatCurrency(Math.Abs(balance))}";
        if (balance < 0)
            return $"عليه: {FormatCurrency(Math.Abs(balance))}";
        return "متعادل";
    }

    public static string FormatProfit(decimal profit)
    {
        if (profit > 0)
            return $"ربح: {FormatCurrency(profit)}";
        if (profit < 0)
            return $"خسارة: {FormatCurrency(Math.Abs(profit))}";
        return "بدون ربح أو خسارة";
    }
}
