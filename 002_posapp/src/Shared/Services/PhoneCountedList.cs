/*
 * Carries one built result of the phone's counted-items list: the rows, product and count totals
 * for this user and for everyone, and search state.
 */
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services;

/// <summary>Rows for the phone's simplified counted-items list.</summary>
public sealed class PhoneCountedList
{
    public bool Mine { get; init; }
    /// <summary>
    /// Defaults to an empty array, so readers never meet null when no rows are set.
    /// </summary>
    public IReadOnlyList<CountedListRow> Rows { get; init; } = Array.Empty<CountedListRow>();
    public int MineProducts { get; init; }
    public int MineCounts { get; init; }
    public int AllProducts { get; init; }
    public int AllCounts { get; init; }
    public int Total { get; init; }
    public bool Searched { get; init; }
    public string Sig { get; init; } = string.Empty;
}
