/*
 * Turns a bound display value, plus the header property name passed as the converter parameter,
 * into a brush from HeaderPalette. A missing parameter becomes an empty name, and a null value is
 * passed on as null.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace pos_app.Shared.Components;

/// <summary>
/// Converts a header property name (parameter) and its display value into
/// the header brush supplied by <see cref="HeaderPalette"/>.
/// </summary>
public sealed class HeaderBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var propertyName = parameter as string ?? "";
        var displayValue = value?.ToString();
        return HeaderPalette.Get(propertyName, displayValue);
    }

    /// <summary>
    /// Returning Binding.DoNothing leaves the source unchanged when the target is edited, so the
    /// converter only works one way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
