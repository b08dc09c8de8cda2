/*
 * Formats purchase stock and return quantities in tables either as plain numbers or as
 * box-and-piece text. PurchaseBoxStock holds the shared helpers. The two multi-value converters
 * unpack their binding arrays by position and fall back to plain output when the switch is off or
 * a value has an unexpected type; otherwise they hand off to PurchaseBoxStock. The switch comes
 * from a binding slot, or from PackQuantityMode.On when that slot is missing or not a bool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using pos_app.Models;
using pos_app.Screens.Sales;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Purchases;

/// <summary>
/// Shared box/piece presentation for the purchase tables.
/// </summary>
public static class PurchaseBoxStock
{
    public static async Task FillAsync(IProductService service, IReadOnlyCollection<Product>? products)
    {
        // Returns without work when either argument is null, and nothing is applied when
        // PacksForAsync yields null.
        if (service is null || products is null) return;
        var packs = await BoxStockDisplay.PacksForAsync(service, products);
        if (packs is not null) LargestPackFill.Apply(products, packs);
    }

    public static string Formatted(object? value, string format, CultureInfo culture)
    {
        // Builds a composite format from the format argument. For format "0.##" and value 12.5
        // this becomes "{0:0.##}" and gives "12.5"; null gives an empty string.
        return value is null ? string.Empty : string.Format(culture, "{0:" + format + "}", value);
    }

    /// <summary>Stock text for a header-row piece count.</summary>
    public static string StockText(double pieces, int units, string? name, bool on, string format, CultureInfo culture)
    {
        // Plain numeric text is used when the switch is off or PackQuantity.CanSplit rejects the
        // pieces and units pair.
        return !on || !PackQuantity.CanSplit(pieces, units)
            ? Formatted(pieces, format, culture)
            : PackQuantity.Text(pieces, units, name);
    }

    /// <summary>
    /// Badge for a detail line.
    /// </summary>
    public static string LineBadge(
        object? byPackaging,
        double pieces,
        int lineUnits,
        string? lineName,
        IEnumerable<ProductPackaging>? packagings,
        bool on)
    {
        // With the switch off the plain value is shown without looking at any packaging.
        if (!on) return BoxStockDisplay.Plain(byPackaging);
        // The split test uses the units that BadgePack chooses from the line and its packagings,
        // not lineUnits directly.
        var (units, name) = BoxStockDisplay.BadgePack(lineUnits, lineName, packagings);
        return PackQuantity.CanSplit(pieces, units)
            ? PackQuantity.Text(pieces, units, name)
            : BoxStockDisplay.Plain(byPackaging);
    }

    internal static bool IsOn(object[] values, int index)
    {
        // With a 3-element array and index 3, the result is PackQuantityMode.On; a false in that
        // slot gives false, and an UnsetValue falls back to the mode.
        return values.Length > index && values[index] is bool on ? on : PackQuantityMode.On;
    }
}

public sealed class PurchaseStockConverter : IMultiValueConverter
{
    // [0] pieces, [1] packaging units per box (int), [2] packaging name,
    // [3] the page switch.
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // "0.##" is the default whenever the converter parameter is not a string.
        var format = parameter as string ?? "0.##";
        // The first slot holds UnsetValue while its binding is unresolved, and that case shows
        // nothing.
        if (values.Length == 0 || values[0] == DependencyProperty.UnsetValue || values[0] is null)
            return string.Empty;

        // Pieces that arrive as anything other than double, such as int or decimal, are formatted
        // plainly even with the switch on.
        if (!PurchaseBoxStock.IsOn(values, 3)
            || values[0] is not double pieces)
        {
            return PurchaseBoxStock.Formatted(values[0], format, culture);
        }

        // Missing or non-int units become 0, and a missing or non-string name becomes null.
        var units = values.Length > 1 && values[1] is int u ? u : 0;
        var name = values.Length > 2 ? values[2] as string : null;
        // Passes true because the switch was already checked above.
        return PurchaseBoxStock.StockText(pieces, units, name, true, format, culture);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        // Display-only, so converting back is not supported.
        throw new NotSupportedException();
    }
}

/// <summary>
/// The return-editor Stock column: delegates to PurchaseBoxStock.LineBadge.
/// </summary>
public sealed class PurchaseReturnStockBadgeConverter : IMultiValueConverter
{
    // [0] plain stock value, [1] invoice quantity, [2] packaging units per box (int),
    // [3] packaging name, [4] the line's packaging choices, [5] the page
    // switch.
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // The stock and quantity slots must both be present.
        if (values.Length < 2 || values[0] == DependencyProperty.UnsetValue)
            return string.Empty;

        // The quantity must be a decimal; any other type shows the plain stock value.
        if (!PurchaseBoxStock.IsOn(values, 5)
            || values[1] is not decimal quantity)
        {
            return BoxStockDisplay.Plain(values[0]);
        }

        var units = values.Length > 2 && values[2] is int u ? u : 0;
        var name = values.Length > 3 ? values[3] as string : null;
        var packagings = values.Length > 4
            ? values[4] as IEnumerable<ProductPackaging> : null;
        // The box badge is computed from the invoice quantity, cast to double, while the plain
        // fallback shows the stock value in slot 0.
        return PurchaseBoxStock.LineBadge(values[0], (double)quantity, units, name, packagings, true);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        // Display-only, so converting back is not supported.
        throw new NotSupportedException();
    }
}
