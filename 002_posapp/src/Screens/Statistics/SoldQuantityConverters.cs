/*
 * Formats sales statistics bindings as text in single units or boxes. Each multi-value converter
 * reads a quantity or price from fixed binding positions, defaults any missing pack values, and
 * hands the numbers to SoldQuantityText. Box view comes from BoxViewFlag: the last bound bool, or
 * PackQuantityMode.On when no bool is bound. All the converters work one way only.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using pos_app.Shared.Converters;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Statistics;

/// <summary>Renders sold quantities by mode (Text, Main, Rest, Total).</summary>
public sealed class SoldQuantityConverter : IMultiValueConverter
{
    public static SoldQuantityConverter Instance { get; } = new();

    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // A non-string parameter, including null, selects Text mode, and an unrecognised string
        // also ends in Text at the switch.
        var mode = parameter as string ?? "Text";
        // Without a numeric first binding, the cell shows empty text.
        if (values.Length == 0
            || !PackQuantityConverter.TryNumber(values[0], out var qty))
        {
            return string.Empty;
        }

        var boxView = BoxViewFlag.Last(values);
        var formatted = SoldQuantityText.Screen(qty);

        if (mode == "Total")
        {
            // In box view, the first non-empty string among all bound values is shown as it is.
            // Otherwise, or when there is no such string, SoldQuantityText.Total builds the text.
            return (boxView ? values.OfType<string>().FirstOrDefault(t => t.Length > 0) : null)
                ?? SoldQuantityText.Total(formatted, boxView);
        }

        // The second binding is truncated to int, so 12.9 becomes 12. It is 0 when missing or not
        // numeric.
        var ppp = values.Length > 1 && PackQuantityConverter.TryNumber(values[1], out var pppVal)
            ? (int)pppVal
            : 0;
        var unit = values.Length > 2 ? values[2] as string : null;

        return mode switch
        {
            "Main" => SoldQuantityText.Main(qty, ppp, unit, boxView, formatted),
            "Rest" => SoldQuantityText.Rest(qty, ppp, boxView),
            _ => SoldQuantityText.Text(qty, ppp, unit, boxView, formatted),
        };
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Invoice-line sold quantity.</summary>
public sealed class SoldLineQuantityConverter : IMultiValueConverter
{
    public static SoldLineQuantityConverter Instance { get; } = new();

    static readonly SmartNumberConverter Smart = new();

    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // UnsetValue means the binding has no value yet, so the cell stays blank.
        if (values.Length == 0 || values[0] == DependencyProperty.UnsetValue)
        {
            return string.Empty;
        }

        var rawText = Smart.Convert(values[0], typeof(string), null, culture) as string ?? string.Empty;
        if (!PackQuantityConverter.TryNumber(values[0], out var qty))
        {
            return rawText;
        }

        // Per defaults to 1 and ppp to 0 when their bindings are absent or not numeric. Both are
        // truncated to int.
        var per = values.Length > 1 && PackQuantityConverter.TryNumber(values[1], out var perD)
            ? (int)perD
            : 1;
        var ppp = values.Length > 2 && PackQuantityConverter.TryNumber(values[2], out var pppD)
            ? (int)pppD
            : 0;
        var unit = values.Length > 3 ? values[3] as string : null;
        var boxView = BoxViewFlag.Last(values);

        return SoldQuantityText.Line(qty, per, ppp, unit, boxView, rawText);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Invoice-line unit price.</summary>
public sealed class SoldLinePriceConverter : IMultiValueConverter
{
    public static SoldLinePriceConverter Instance { get; } = new();

    static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-US");

    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only boxed decimals pass: an int or double in the first or fourth binding gives empty
        // text, and so do fewer than four values.
        if (values.Length < 4 || values[0] is not decimal payed || values[3] is not decimal estimated)
        {
            return string.Empty;
        }

        var per = PackQuantityConverter.TryNumber(values[1], out var perD) ? (int)perD : 1;
        var ppp = PackQuantityConverter.TryNumber(values[2], out var pppD) ? (int)pppD : 0;
        var boxView = BoxViewFlag.Last(values);

        // Always formatted with en-US whatever the binding culture, so 1234.5 shows as 1,234.50.
        return SoldQuantityText.LineUnitPrice(payed, per, ppp, estimated, boxView).ToString("N2", En);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Returns the pipe-separated part of the <c>Parameter</c> matching a bool value (<c>Box|Boxes</c>).</summary>
public sealed class BoxWordConverter : IValueConverter
{
    public static BoxWordConverter Instance { get; } = new();

    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        var parts = (parameter as string ?? string.Empty).Split('|');
        // Only a boxed true picks the second part. False, null or a parameter without a pipe gives
        // the first part, and a null parameter gives empty text. With Box|Boxes, true yields
        // Boxes.
        return value is true && parts.Length > 1 ? parts[1] : parts[0];
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

internal static class BoxViewFlag
{
    /// <summary>
    /// The cast to bool? makes an empty match return null rather than false, so the
    /// PackQuantityMode.On fallback can apply. For the values 5, 12, pcs, true, the result is true.
    /// </summary>
    public static bool Last(object[] values)
        => values.OfType<bool>().Cast<bool?>().LastOrDefault() ?? PackQuantityMode.On;
}
