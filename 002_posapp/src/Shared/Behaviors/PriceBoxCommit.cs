/*
 * Decides on commit whether a cart line's price cell was really edited, by comparing the box text,
 * parsed with the invariant culture, against the line's Price rounded to two decimals. Commit then
 * either refreshes the text from the source or writes the text to it.
 */
using System.Globalization;
using System.Windows.Controls;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Behaviors;

/// <summary>
/// Commit del TextBox de precio de una linea del carrito. Si la celda sigue
/// mostrando el precio actual de la linea (sin edicion del operador), se
/// re-pinta el texto desde el binding en lugar de subirlo, para no disparar un
/// cambio de precio que nadie hizo. En cualquier otro caso el texto se sube
/// al binding.
/// </summary>
public static class PriceBoxCommit
{
    /// <summary>
    /// True si el texto se interpreta (cultura invariante) como el precio
    /// redondeado a 2 decimales.
    /// </summary>
    public static bool ShowsPrice(string? text, decimal price)
    {
        if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture,
                out var value))
            return false;
        // Example: Price 12.345 rounds away from zero to 12.35, so "12.35" and "12.350" count as
        // unedited but "12.34" does not. Null or unparsable text returns false, which leads to a
        // write.
        return value == Math.Round(price, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// True si la celda NO tiene edicion del operador pendiente contra
    /// <see cref="ICartLine.Price"/>. Solo se evalua cuando el binding vive
    /// en la propiedad <c>Price</c>; con otro binding devuelve false.
    /// </summary>
    public static bool Unedited(TextBox box)
    {
        if ((box.DataContext as ICartLine) is not { } line) return false;
        // The binding path must be exactly "Price"; a box bound to any other path, or with no
        // binding, counts as edited.
        if (box.GetBindingExpression(TextBox.TextProperty)?.ParentBinding.Path?.Path != nameof(ICartLine.Price))
            return false;
        return ShowsPrice(box.Text, line.Price);
    }

    /// <summary>
    /// Sin edicion, re-pinta el texto desde el binding; con edicion, sube el
    /// texto al binding.
    /// </summary>
    public static void Commit(TextBox box)
    {
        var be = box.GetBindingExpression(TextBox.TextProperty);
        if (Unedited(box))
        {
            // UpdateTarget rewrites the text from the unchanged Price, so the source is not
            // written. With no binding, both branches do nothing.
            be?.UpdateTarget();
        }
        else
        {
            be?.UpdateSource();
        }
    }
}
