/*
 * WPF value converters for grid row numbers, price and stock-difference colours, status brushes,
 * colour strings and numeric text. The numeric converters format values for display and parse
 * typed text back. SmartNumberConverter forces any missing, invalid or non-positive entry to 1.
 * ZeroToDecimalConverter and ZeroToEmptyStringConverter show zero as an empty cell and read blank
 * text back as 0. The two parsing converters carry matching normalisers that decide whether a
 * comma is a thousands separator or a decimal point. Brushes are frozen and shared where they are
 * cached, but SalePriceColorConverter builds a new one on every call.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Converters;

/// <summary>
/// Numbers are 1-based and found with IndexOf, which uses equality, so duplicate or equal items all
/// get the number of the first match. For example, an item at index 0 shows "1", and an item
/// missing from the list shows blank.
/// </summary>
public class RowNumberConverter : IValueConverter, IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // The multi-binding form expects the row item first and the list second; anything shorter
        // yields blank.
        if (values == null || values.Length < 2)
            return string.Empty;

        var rowItem = values[0];
        // UnsetValue arrives while a multi-binding source is not yet resolved, so the cell stays
        // blank rather than numbering a placeholder.
        if (rowItem == null || rowItem == DependencyProperty.UnsetValue)
            return string.Empty;

        // Any IList works here, but a non-list second value leaves the cell blank.
        if (values[1] is IList list)
        {
            var index = list.IndexOf(rowItem);
            if (index >= 0)
                return (index + 1).ToString(CultureInfo.InvariantCulture);
        }

        return string.Empty;
    }

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter,
        CultureInfo culture)
    {
        throw new NotImplementedException();
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
    {
        // In the single-binding form the value is the row itself, and the grid is found by walking
        // up the visual tree.
        if (value is DataGridRow row)
        {
            var dataGrid = VisualTreeHelpers.GetParent<DataGrid>(row);
            var item = row.Item;
            if (dataGrid?.ItemsSource != null && item != null)
            {
                // Items is the grid's view rather than ItemsSource, so numbers follow the
                // displayed sort and filter order.
                var index = dataGrid.Items.IndexOf(item);
                if (index >= 0)
                    return (index + 1).ToString(CultureInfo.InvariantCulture);
            }
        }

        return string.Empty;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter,
        CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}

public static class VisualTreeHelpers
{
    /// <summary>
    /// Recursively climbs visual parents and returns the nearest ancestor of type T, or null at the
    /// root. The starting element itself is never tested.
    /// </summary>
    public static T? GetParent<T>(this DependencyObject child) where T : DependencyObject
    {
        var parent = System.Windows.Media.VisualTreeHelper.GetParent(child);
        if (parent is null) return null;
        if (parent is T typed) return typed;

        return GetParent<T>(parent);
    }
}

/// <summary>
/// Colors the sale price red (loss-making / negative) or green (profitable).
/// Bound to a <see cref="Product"/> (the whole row is available).
/// </summary>
public class SalePriceColorConverter : IValueConverter
{
    /// <summary>
    /// Non-Product values fall back to green. Examples: sale 8 with cost 10 is red, sale -1 is red,
    /// sale 8 with cost 0 is green, and sale 0 is green.
    /// </summary>
    public object Convert(object? value, Type targetType,
        object? parameter, CultureInfo? culture)
    {
        if (value is not Product p)
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16a34a"));

        // Below cost or negative sale price → loss. No cost recorded keeps defaults.
        if (p.SalePrice < 0 || (p.SalePrice > 0 && p.PurchasePrice > 0 && p.SalePrice < p.PurchasePrice))
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#dc2626")); // red

        return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16a34a")); // green
    }

    public object? ConvertBack(object? value, Type targetType,
        object? parameter, CultureInfo? culture)
        => throw new NotImplementedException("SalePriceColorConverter هو One-Way فقط");
}

/// <summary>
/// Formats a numeric value as a stock difference.
/// Usage: {Binding Value, Converter={StaticResource SignedNumberConverter}}
/// With two-decimal precision: {Binding Value, Converter={StaticResource SignedNumberConverter}, ConverterParameter=2}
/// </summary>
public class SignedNumberConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The precision parameter defaults to 2 and reaches only the decimal branch; all other
        // numeric types go through Quantity, which ignores it.
        int precision = parameter != null && int.TryParse(parameter.ToString(), out var p) ? p : 2;

        // Other values are parsed as invariant text, so "1.5" becomes a quantity, while
        // unparseable text or null shows "0".
        return value switch
        {
            decimal d => StockDifference.Money(d, precision),
            double dbl => StockDifference.Quantity(dbl),
            float f => StockDifference.Quantity(f),
            int i => StockDifference.Quantity(i),
            long l => StockDifference.Quantity(l),
            _ => double.TryParse(value?.ToString(), System.Globalization.NumberStyles.Float,
                 CultureInfo.InvariantCulture, out var dd)
                 ? StockDifference.Quantity(dd)
                 : "0"
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}

/// <summary>
/// Colours a stock-difference value red when it is a deficit, green when a
/// surplus, and neutral when there is none. Direction is read with
/// <see cref="StockDifference.Kind"/>, so a change smaller than its display
/// precision is treated as "none" rather than coloured as if it mattered.
/// </summary>
public class DifferenceBrushConverter : IValueConverter
{
    /// <summary>
    /// Created once and frozen, so every cell shares the same three brush instances.
    /// </summary>
    private static readonly Brush Deficit = Make("#EF4444");
    private static readonly Brush Surplus = Make("#10B981");
    private static readonly Brush None = Make("#6B7280");

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only decimal, double and int carry a direction. Float, long, strings and null all give
        // 0, which selects the neutral brush.
        var kind = value switch
        {
            decimal d => StockDifference.Kind(d),
            double dbl => StockDifference.Kind(dbl),
            int i => Math.Sign(i),
            _ => 0
        };

        // A positive kind is treated as a deficit. For example, 3 is red, -2 is green and 0 is
        // grey.
        return kind switch
        {
            > 0 => Deficit,
            < 0 => Surplus,
            _ => None
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();

    private static Brush Make(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Frozen brushes are immutable, which lets one static instance be shared across every
        // binding.
        brush.Freeze();
        return brush;
    }
}

/// <summary>
/// Smart number-to-string converter. Shows a plain integer when the value has
/// no fractional part (e.g. quantity 2 → "2"), otherwise up to three decimals
/// (e.g. 2.048 → "2.048").
/// Converts back with a default of "1", never "0", so an empty row's quantity is
/// never stored as zero.
/// </summary>
public class SmartNumberConverter : IValueConverter
{
    /// <summary>
    /// Matches grouped numbers such as "1,234" or "-12,345.6", where every comma is followed by
    /// exactly three digits.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ThousandsSeparatorRegex =
        new(@"^-?\d{1,3}(,\d{3})+(\.\d+)?$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Applied after normalisation: an optional minus, digits and at most one dot, so "1.2.3" is
    /// rejected.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ValidNumberRegex =
        new(@"^-?\d+(\.\d+)?$", System.Text.RegularExpressions.RegexOptions.Compiled);

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        try
        {
            // Whole doubles within long range print without decimals, so 2.0 gives "2"; NaN and
            // infinity show "0"; fractions go to QuantityDisplay.
            if (value is double doubleValue)
            {
                if (double.IsNaN(doubleValue) || double.IsInfinity(doubleValue))
                    return "0";

                if (doubleValue == Math.Floor(doubleValue) &&
                    doubleValue <= long.MaxValue && doubleValue >= long.MinValue)
                    return ((long)doubleValue).ToString(CultureInfo.InvariantCulture);

                return QuantityDisplay.Text(doubleValue);
            }
            if (value is decimal decimalValue)
            {
                if (decimalValue == Math.Floor(decimalValue) &&
                    decimalValue <= long.MaxValue && decimalValue >= long.MinValue)
                    return ((long)decimalValue).ToString(CultureInfo.InvariantCulture);

                // "0.###" rounds to three places and drops trailing zeros, so 1.23456 gives
                // "1.235" and 2.0480 gives "2.048".
                return decimalValue.ToString("0.###", CultureInfo.InvariantCulture);
            }
            if (value is int intValue)
                return intValue.ToString(CultureInfo.InvariantCulture);
            if (value is long longValue)
                return longValue.ToString(CultureInfo.InvariantCulture);
            if (value is float floatValue)
            {
                if (float.IsNaN(floatValue) || float.IsInfinity(floatValue))
                    return "0";
                return floatValue.ToString("0.###", CultureInfo.InvariantCulture);
            }
            return value?.ToString() ?? string.Empty;
        }
        catch (Exception) { return "0"; }
    }

    /// <summary>
    /// Text goes through trim, CleanNumberString, NormalizeNumberFormat, validation, parse, then a
    /// floor of 1. For example, "1,5" becomes 1.5, "abc" cleans to empty and becomes 1, and "-5" or
    /// "0" becomes 1.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        try
        {
            if (value == null)
                return GetDefaultValue(targetType);

            var stringValue = value.ToString() ?? string.Empty;
            stringValue = stringValue.Trim();

            if (string.IsNullOrEmpty(stringValue))
                return GetDefaultValue(targetType);

            stringValue = CleanNumberString(stringValue);
            if (string.IsNullOrEmpty(stringValue))
                return GetDefaultValue(targetType);

            stringValue = NormalizeNumberFormat(stringValue);

            if (!ValidNumberRegex.IsMatch(stringValue))
                return GetDefaultValue(targetType);

            if (decimal.TryParse(stringValue, System.Globalization.NumberStyles.Any,
                CultureInfo.InvariantCulture, out var result))
            {
                // Zero and negatives are lifted to 1, so the bound quantity is never stored below
                // 1.
                if (result <= 0)
                    result = GetMinimumValue(targetType);
                return ConvertToTargetType(result, targetType);
            }

            return GetDefaultValue(targetType);
        }
        catch (Exception) { return GetDefaultValue(targetType); }
    }

    /// <summary>
    /// Keeps digits, commas, only the first dot and a minus only at the very start of the output;
    /// every other character is dropped. A comma never sets hasDecimal, so several commas survive.
    /// For example, "12.3.4" becomes "12.34", "a-5" becomes "-5" and "5-" becomes "5".
    /// </summary>
    private static string CleanNumberString(string input)
    {
        var result = new System.Text.StringBuilder();
        bool hasDecimal = false;
        bool hasNegative = false;

        foreach (char c in input)
        {
            if (char.IsDigit(c))
            {
                result.Append(c);
            }
            else if ((c == '.' || c == ',') && !hasDecimal)
            {
                result.Append(c);
                if (c == ',') hasDecimal = false;
                else hasDecimal = true;
            }
            else if (c == ',' && hasDecimal)
            {
                result.Append(c);
            }
            else if (c == '-' && !hasNegative && result.Length == 0)
            {
                result.Append(c);
                hasNegative = true;
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// Decides whether commas group thousands or mark decimals. "1,234.5" loses its commas. When
    /// both marks appear, whichever comes last is the decimal, so "1.234,5" becomes "1234.5". A
    /// single comma followed by three digits is a thousands mark unless the integer part is "0", so
    /// "1,250" becomes "1250" while "0,250" and "1,25" become decimals.
    /// </summary>
    private static string NormalizeNumberFormat(string input)
    {
        if (!input.Contains(',')) return input;
        if (ThousandsSeparatorRegex.IsMatch(input))
            return input.Replace(",", "");

        if (input.Contains('.') && input.Contains(','))
        {
            int lastDotIndex = input.LastIndexOf('.');
            if (input.LastIndexOf(',') < lastDotIndex)
                return input.Replace(",", "");
            return input.Replace(".", "").Replace(',', '.');
        }

        // Only the first comma is examined. In "1,2,3" the tail "2,3" contains a comma, so every
        // comma becomes a dot and validation later rejects "1.2.3".
        int commaIndex = input.IndexOf(',');
        string decimalPart = input.Substring(commaIndex + 1);
        if (decimalPart.Length == 3 && decimalPart.All(char.IsDigit))
        {
            string integerPart = input.Substring(0, commaIndex);
            if (integerPart.Length >= 1 && integerPart != "0")
                return input.Replace(",", "");
        }

        return input.Replace(',', '.');
    }

    /// <summary>
    /// The fallback is 1 in the target's own type, and 1.0 for any unlisted type, so an empty entry
    /// never becomes zero.
    /// </summary>
    private static object GetDefaultValue(Type targetType)
    {
        if (targetType == typeof(decimal) || targetType == typeof(decimal?)) return 1m;
        if (targetType == typeof(double) || targetType == typeof(double?)) return 1.0;
        if (targetType == typeof(float) || targetType == typeof(float?)) return 1f;
        if (targetType == typeof(int) || targetType == typeof(int?)) return 1;
        if (targetType == typeof(long) || targetType == typeof(long?)) return 1L;
        return 1.0;
    }

    private static decimal GetMinimumValue(Type targetType) => 1m;

    /// <summary>
    /// Integer targets round with Math.Round's default to-even mode, so 2.5 becomes 2 and 3.5
    /// becomes 4. Decimal casts that overflow int or long throw and fall back to 1.
    /// </summary>
    private static object ConvertToTargetType(decimal value, Type targetType)
    {
        try
        {
            if (targetType == typeof(decimal) || targetType == typeof(decimal?)) return value;
            if (targetType == typeof(double) || targetType == typeof(double?)) return (double)value;
            if (targetType == typeof(float) || targetType == typeof(float?)) return (float)value;
            if (targetType == typeof(int) || targetType == typeof(int?)) return (int)Math.Round(value);
            if (targetType == typeof(long) || targetType == typeof(long?)) return (long)Math.Round(value);
            return (double)value;
        }
        catch { return GetDefaultValue(targetType); }
    }
}

/// <summary>
/// Status text is mapped to a colour by StatusPalette, and one frozen brush is cached per colour.
/// Statuses that share a colour therefore share a brush instance.
/// </summary>
public class StatusBrushConverter : IValueConverter
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<Color,
        SolidColorBrush> Cache = new();

    public static SolidColorBrush BrushFor(string? status) =>
        Cache.GetOrAdd(StatusPalette.For(status), c =>
        {
            var brush = new SolidColorBrush(c);
            brush.Freeze();
            return brush;
        });

    public static SolidColorBrush NeutralBrush => BrushFor(null);

    /// <summary>
    /// Non-string values arrive here as null and get the same brush as NeutralBrush.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => BrushFor(value as string);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public class StringToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType,
        object parameter, CultureInfo culture)
    {
        // Blank or unparseable colour strings both give black instead of throwing.
        if (value is string colorCode && !string.IsNullOrWhiteSpace(colorCode))
        {
            try
            {
                return (Color)ColorConverter.ConvertFromString(colorCode);
            }
            catch
            {
                return Colors.Black;
            }
        }
        return Colors.Black;
    }

    public object ConvertBack(object value, Type targetType,
        object parameter, CultureInfo culture)
    {
        // Color.ToString yields "#AARRGGBB"; a non-Color value writes back "#000000".
        if (value is Color color)
            return color.ToString();
        return "#000000";
    }
}

/// <summary>
/// Maps a string to Visibility: a non-empty string is Visible, null or empty is Collapsed.
/// </summary>
public class StringToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
        => string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture)
        => throw new NotImplementedException();
}

/// <summary>
/// Zero displays as an empty cell. An integer parameter selects "N" formatting with group
/// separators, so 1234.5 with parameter 2 gives "1,234.50". ConvertBack's thousands handling reads
/// that text back as 1234.50.
/// </summary>
public class ZeroToDecimalConverter : IValueConverter
{
    private static readonly System.Text.RegularExpressions.Regex ThousandsSeparatorRegex =
        new(@"^-?\d{1,3}(,\d{3})+(\.\d+)?$", System.Text.RegularExpressions.RegexOptions.Compiled);

    public object? Convert(object? value, Type targetType,
        object? parameter, CultureInfo? culture)
    {
        if (value == null)
            return string.Empty;

        decimal decimalValue = 0m;

        if (value is decimal decimal_val)
        {
            decimalValue = decimal_val;
        }
        else if (value is double dbl_val)
        {
            decimalValue = (decimal)dbl_val;
        }
        else if (value is int int_val)
        {
            decimalValue = int_val;
        }
        else if (value is float float_val)
        {
            decimalValue = (decimal)float_val;
        }
        else if (!decimal.TryParse(
            value.ToString(), System.Globalization.NumberStyles.Any,
            CultureInfo.InvariantCulture, out decimalValue))
        {
            return value.ToString() ?? string.Empty;
        }

        if (decimalValue == 0)
            return string.Empty;

        if (parameter is not null && int.TryParse(
            parameter.ToString(), out var decimalPlaces))
        {
            return decimalValue.ToString(
                $"N{decimalPlaces}", CultureInfo.InvariantCulture);
        }

        return FormatSmartNumber(decimalValue);
    }

    public object? ConvertBack(object? value, Type targetType,
        object? parameter, CultureInfo? culture)
    {
        try
        {
            // Always returns a decimal. Blank, non-string and unparseable input all give 0m.
            if (value is string stringValue)
            {
                if (string.IsNullOrWhiteSpace(stringValue))
                    return 0m;

                stringValue = stringValue.Trim();
                stringValue = NormalizeNumberFormat(stringValue);

                if (decimal.TryParse(
                    stringValue, System.Globalization.NumberStyles.Any,
                    CultureInfo.InvariantCulture, out var result))
                {
                    return result;
                }
            }
            return 0m;
        }
        catch (Exception) { return 0m; }
    }

    private static string NormalizeNumberFormat(string input)
    {
        if (string.IsNullOrEmpty(input)) return input;
        if (!input.Contains(',')) return input;
        if (ThousandsSeparatorRegex.IsMatch(input))
            return input.Replace(",", "");

        if (input.Contains('.') && input.Contains(','))
        {
            int lastDotIndex = input.LastIndexOf('.');
            if (input.LastIndexOf(',') < lastDotIndex)
                return input.Replace(",", "");
            return input.Replace(".", "").Replace(',', '.');
        }

        int commaIndex = input.IndexOf(',');
        if (commaIndex < 0) return input;

        string decimalPart = input.Substring(commaIndex + 1);
        if (decimalPart.Length == 3 && IsAllDigits(decimalPart))
        {
            string integerPart = input.Substring(0, commaIndex);
            // Excluding "0" and "-0" keeps "0,500" as the decimal 0.5 instead of the number 500.
            if (integerPart.Length >= 1 && integerPart != "0" && integerPart != "-0")
                return input.Replace(",", "");
        }

        return input.Replace(',', '.');
    }

    private static bool IsAllDigits(string str)
    {
        foreach (char c in str)
        {
            if (!char.IsDigit(c)) return false;
        }
        return true;
    }

    /// <summary>
    /// "G29" prints every significant digit with no trailing zeros or grouping, so 2.500m gives
    /// "2.5".
    /// </summary>
    private static string FormatSmartNumber(decimal number)
        => number.ToString("G29", CultureInfo.InvariantCulture);
}

/// <summary>
/// Zero displays as empty. Whole numbers print bare and fractions round to three places, so 3.0
/// gives "3" and 1.23456 gives "1.235".
/// </summary>
public class ZeroToEmptyStringConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType,
            object? parameter, CultureInfo? culture)
    {
        if (value == null)
            return string.Empty;

        var decimalValue = 0m;

        if (value is decimal decimal_val)
        {
            decimalValue = decimal_val;
        }
        else if (value is double dbl_val)
        {
            decimalValue = (decimal)dbl_val;
        }
        else if (value is int int_val)
        {
            decimalValue = int_val;
        }
        else if (value is float float_val)
        {
            decimalValue = (decimal)float_val;
        }
        else if (!decimal.TryParse(
            value.ToString(), System.Globalization.NumberStyles.Any,
            CultureInfo.InvariantCulture, out decimalValue))
        {
            return value.ToString() ?? string.Empty;
        }

        if (decimalValue == 0)
            return string.Empty;

        if (decimalValue == Math.Floor(decimalValue))
        {
            return decimalValue.ToString("0", CultureInfo.InvariantCulture);
        }

        return decimalValue.ToString("0.###", CultureInfo.InvariantCulture);
    }

    public object ConvertBack(object? value, Type targetType,
        object? parameter, CultureInfo? culture)
    {
        if (value is string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 0m;

            // Every comma becomes a dot with no thousands handling, so "1,5" reads as 1.5;
            // anything that will not parse gives 0m.
            text = text.Replace(',', '.');

            if (decimal.TryParse(text, System.Globalization.NumberStyles.Any,
                CultureInfo.InvariantCulture, out var result))
                return result;
        }
        return 0m;
    }
}
