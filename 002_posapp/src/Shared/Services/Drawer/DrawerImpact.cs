/*
 * Immutable records that carry the effect of a document event on the cash drawer. DrawerImpact
 * pairs a signed Delta with its owner, date and an optional closed shift, and NeedsChoice holds
 * only when both a nonzero Delta and a closed shift are present. ShiftMove groups up to four
 * impacts for moving cash between shifts. Its Left and Entered properties read the plain impact
 * first and fall back to the pinned one. DrawerChoice, DrawerDocument and DrawerOwner are plain
 * records for the landing, the document and the credited person.
 */
using System;
using pos_app.Models;

namespace pos_app.Shared.Services.Drawer;


/// <summary>
/// The money movement a document event causes on the cash drawer.
/// </summary>
/// <remarks>
/// Sign convention: +Delta when the drawer gained cash, -Delta when it lost cash. A movement that
/// touches no cash has a Delta of zero.
/// </remarks>
public sealed record DrawerImpact(decimal Delta, int? OwnerUserId, DateTime DocumentDate, ClosedShiftRef ClosedShift)
{
    /// <summary>
    /// An impact that moves nothing, has no owner, no document date and no closed shift.
    /// </summary>
    public static readonly DrawerImpact None = new(0m, null, default, null);

    /// <summary>
    /// True when this event moved the drawer cash.
    /// </summary>
    public bool TouchesDrawer => Delta != 0m;

    /// <summary>
    /// True when the cashier has to be asked which drawer the cash goes to: the event moves cash
    /// and a shift it relates to is already closed.
    /// </summary>
    public bool NeedsChoice => Delta != 0m && ClosedShift != null;
}

/// <summary>
/// A closed shift, identified by its session number and when it was closed.
/// </summary>
public sealed record ClosedShiftRef(int SessionId, DateTime ClosedAt);

/// <summary>
/// What moving cash from one shift to another does to the drawer.
/// </summary>
public sealed record ShiftMove(DrawerImpact Out, DrawerImpact In, DrawerImpact PinnedOut, DrawerImpact PinnedIn, decimal OpenChange, decimal Pinned)
{
    /// <summary>
    /// All four impacts are null here, not DrawerImpact.None, so WritesRows is false and Left and
    /// Entered are null. A move built with DrawerImpact.None would count as writing rows, because
    /// that value is a non-null object.
    /// </summary>
    public static readonly ShiftMove None = new(null, null, null, null, 0m, 0m);

    /// <summary>
    /// The closed shift the cash leaves, or null when there is no departing impact.
    /// </summary>
    public ClosedShiftRef Left => (Out ?? PinnedOut)?.ClosedShift;

    /// <summary>
    /// The closed shift the cash enters, or null when there is no arriving impact.
    /// </summary>
    public ClosedShiftRef Entered => (In ?? PinnedIn)?.ClosedShift;

    /// <summary>
    /// True when the move has anything to write.
    /// </summary>
    public bool WritesRows => Out != null || In != null || PinnedOut != null || PinnedIn != null;
}

/// <summary>Where a document's cash went.</summary>
public sealed record DrawerChoice(DrawerLanding Landing, int? DrawerUserId);

/// <summary>
/// The document a drawer event belongs to.
/// </summary>
public sealed record DrawerDocument(string Type, int Id, string Number, string PartyName);

/// <summary>
/// The person a drawer event is credited to.
/// </summary>
public sealed record DrawerOwner(int? UserId, string Name);
