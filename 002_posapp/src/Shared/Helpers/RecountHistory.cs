namespace pos_app.Shared.Helpers;

/// <summary>One count of an inventory line (a recount), with who made it, where it came from and when.</summary>
/// <param name="Order">where this count is in the line</param>
/// <param name="Quantity">the value this count set</param>
/// <param name="Who">who made it - the display name</param>
/// <param name="Mine">made by the operator using this install</param>
/// <param name="Source">where the count came from</param>
/// <param name="At">when it was made</param>
/// <param name="Current">currently the most trusted count</param>
/// <param name="ReplacedBy">who replaced it, if it has been</param>
/// <param name="ReplacedAt">when it was replaced</param>
public sealed record CountedListEntry(int Order, double Quantity, string Who, bool Mine, string Source,
            DateTime? At, bool Current, string? ReplacedBy, DateTime? ReplacedAt);

/// <summary>A counted line with its whole story: the current count, how many counts it has had, whether the
/// current count is the operator's, whether they ever made one, and how many counts are theirs
/// (<see cref="CountedListEntry"/>).</summary>
/// <param name="ItemId">the inventory line</param>
/// <param name="ProductId">the inventory product</param>
/// <param name="Name">the name the Counted list shows</param>
/// <param name="Barcode">the barcode the Counted list shows</param>
/// <param name="History">every count of the line; the first is the current one</param>
/// <param name="Note">the note on the line</param>
/// <param name="Recount">the line is marked for a recount</param>
/// <param name="Live">the line is still live</param>
public sealed record CountedListRow(int ItemId, int ProductId, string Name, string? Barcode, IReadOnlyList<CountedListEntry> History,
            string? Note = null, bool Recount = false, bool Live = true)
{
    /// <summary>the current count</summary>
    public CountedListEntry Current => History[0];

    /// <summary>how many times the line has been counted</summary>
    public int Times => History.Count;

    /// <summary>the operator made the current count</summary>
    public bool MineNow => Current.Mine;

    /// <summary>the operator ever made one of those counts</summary>
    public bool MineEver => History.Any(e => e.Mine);

    /// <summary>how many of those counts the operator made</summary>
    public int MyCounts => History.Count(e => e.Mine);

    /// <summary>when the operator last made a count</summary>
    public DateTime? MyLastAt { get => History.Where(e => e.Mine).Select(e => e.At).Max(); }
}
