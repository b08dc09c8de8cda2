/*
 * Maps pack-display mode onto A4 table settings: Apply sets three flags on the given config only
 * while the mode is on, and Piece splits a line price per unit.
 */
using pos_app.Shared.Services;

namespace pos_app.Shared.Helpers.Printing.Theme;

/// <summary>
/// Bridges the pack-display mode into an A4 <see cref="TableConfig"/>.
/// When the mode is on, the line table gets the packaging column, a per-piece
/// price and wrapped names. Off ⇒ the config is returned unchanged.
/// </summary>
public static class A4PackColumns
{
    public static bool On => PackQuantityMode.On;

    /// <summary>Applies the pack trio in place and returns the same config. No-op when off.</summary>
    public static TableConfig Apply(TableConfig config)
    {
        if (!On) return config;
        config.ShowPackaging = true;
        config.ShowPiecePrice = true;
        config.WrapNames = true;
        return config;
    }

    /// <summary>
    /// Example: 120 over 12 units gives 10, while 0 or 1 unit returns the price unchanged.
    /// </summary>
    public static decimal Piece(decimal linePrice, int units) =>
        units > 1 ? linePrice / units : linePrice;
}
