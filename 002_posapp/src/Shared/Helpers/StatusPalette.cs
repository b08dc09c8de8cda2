/*
 * Maps a product-status string to one fixed WPF colour, so the same status always shows the same
 * hue. Matching is by exact string. Several statuses share a hue, and anything unmatched, null
 * included, gets Neutral.
 */
namespace pos_app.Shared.Helpers;

using System.Windows.Media;
using pos_app.Models;

/// <summary>
/// Product-status colour: one hue per status, so the hue names the same lens on every screen.
/// </summary>
public static class StatusPalette
{
    public static readonly Color Active = Color.FromRgb(21, 128, 61);    // green
    public static readonly Color New = Color.FromRgb(29, 78, 216);        // blue
    public static readonly Color Shortage = Color.FromRgb(185, 28, 28);  // red
    public static readonly Color Stagnant = Color.FromRgb(100, 116, 139);// slate
    public static readonly Color Forgotten = Color.FromRgb(15, 118, 110);// teal
    public static readonly Color Loss = Color.FromRgb(157, 23, 77);      // crimson — red is the shortage's
    public static readonly Color Catalog = Color.FromRgb(148, 163, 184); // light gray
    /// <summary>
    /// The colour for every status that For does not recognise.
    /// </summary>
    public static readonly Color Neutral = Color.FromRgb(51, 65, 85);

    /// <summary>
    /// Active and Trial share green. Shortage, RunningOut and one literal status string share
    /// red. The literal status string is matched directly rather than through ProductStatusRule.
    /// </summary>
    public static Color For(string status) => status switch
    {
        ProductStatusRule.StatusActive or ProductStatusRule.StatusTrial => Active,
        ProductStatusRule.StatusNew => New,
        ProductStatusRule.StatusShortage or "غالباً نافد" or ProductStatusRule.StatusRunningOut => Shortage,
        ProductStatusRule.StatusStagnant => Stagnant,
        ProductStatusRule.StatusForgotten => Forgotten,
        ProductStatusRule.StatusLoss => Loss,
        ProductStatusRule.StatusCatalog => Catalog,
        _ => Neutral,
    };
}
