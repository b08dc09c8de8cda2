/*
 * Carries one snapshot of an open stock count to the supervisor screen as immutable records and an
 * init-only state class: per-product rows, counters, phones and panel totals. Every value is fixed
 * when the snapshot is built, and only Total is computed here.
 */
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services;

/// <summary>One product in the live supervisor view of an audit.</summary>
public sealed record SupervisorItem(int Id, int ProductId, string Name, string Barcode, double System, double Counted, double Diff, decimal Value, string By, string Source, DateTime? At, int History, IReadOnlyList<string> Merged, string AbsorbedInto, bool Live, double? Stock, decimal? Buy = null, decimal? Sell = null, decimal CountBuy = 0);

/// <summary>One counter on this audit — the grouping for the Counters panel.</summary>
public sealed record SupervisorCounter(string Name, string Source, int Count);

/// <summary>An enrolled phone or tablet, shown in the live supervisor view.</summary>
public sealed record SupervisorPhone(int Id, string Name, string Label, int CountsSaved, DateTime? LastSeen, bool Revoked, bool Supervisor);

/// <summary>
/// The whole live supervisor picture of one open count — the counters, the phones, and the per-product rows, plus the panel totals.
/// </summary>
public sealed class SupervisorState
{
    public int AuditId { get; init; }
    public string AuditName { get; init; } = string.Empty;
    /// <summary>Whether the count is still open.</summary>
    public bool Open { get; init; }
    /// <summary>
    /// The lists default to empty arrays, so a list left unset reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<SupervisorCounter> Counters { get; init; } = Array.Empty<SupervisorCounter>();
    public IReadOnlyList<SupervisorPhone> Phones { get; init; } = Array.Empty<SupervisorPhone>();
    public IReadOnlyList<SupervisorItem> Items { get; init; } = Array.Empty<SupervisorItem>();
    public IReadOnlyList<string> MergedUnrecounted { get; init; } = Array.Empty<string>();
    /// <summary>The change marker for this state.</summary>
    public string Sig { get; init; } = string.Empty;
    public int Counted { get; init; }
    public int Remaining { get; init; }
    /// <summary>
    /// Total is worked out from Counted and Remaining on every read rather than stored, so it
    /// cannot drift from them.
    /// </summary>
    public int Total => StocktakeProgressRules.TotalOf(Counted, Remaining);
    /// <summary>
    /// These counts and the value totals below are stored, not derived from Items, so whoever
    /// builds the state must keep them consistent with the rows.
    /// </summary>
    public int DeficitItems { get; init; }
    public int SurplusItems { get; init; }
    public int MatchedItems { get; init; }
    public decimal NetValue { get; init; }
    public decimal DeficitValue { get; init; }
    public decimal SurplusValue { get; init; }
    public decimal PurchaseTotal { get; init; }
}
