/*
 * Pairs the drawer impact at an expense row's own shift with a shift move; MovedOut, MovedIn and
 * Moves store nothing themselves and read straight through to that move.
 */
using pos_app.Shared.Services.Drawer;

namespace pos_app.Shared.Services;

/// <summary>
/// How an expense edit classifies against the drawer: the full
/// <see cref="DrawerImpact"/> at the row's own shift, plus the <see cref="ShiftMove"/>
/// when the edit relocates the row between shifts.
/// </summary>
public sealed record ExpenseEditDrawer(DrawerImpact Same, ShiftMove Move)
{
    /// <summary>
    /// Shared result for an edit that changes neither the drawer nor the shift.
    /// </summary>
    public static readonly ExpenseEditDrawer None =
        new(DrawerImpact.None, ShiftMove.None);

    /// <summary>The impact at the row's ORIGINAL sale-date shift (effective leg).</summary>
    public DrawerImpact MovedOut => Move.Out;

    /// <summary>The impact at the row's NEW sale-date shift (effective leg).</summary>
    public DrawerImpact MovedIn => Move.In;

    /// <summary>True when the edit relocates the row's date-shift — both legs write.</summary>
    public bool Moves => Move.WritesRows;
}
