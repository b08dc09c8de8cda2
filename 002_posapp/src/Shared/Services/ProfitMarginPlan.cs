/*
 * Defines the data of a profit-margin plan: the plan holds the margin settings and one row per
 * product, and each row lists its old and new pack prices and a kind that Count tallies.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services;

/// <summary>
/// This is a value type, and the four trailing flags are false when they are left out.
/// </summary>
public readonly record struct LargestPack(int Units, string Name, decimal SalePrice, bool Locked, bool SaleHidden = false, bool OtherDefault = false, bool PurchaseHidden = false, bool OtherPurchaseDefault = false);

public sealed record ProfitPlanPack(int Units, decimal OldPrice, decimal NewPrice);

public sealed class ProfitPlanRow
{
    public int ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<ProfitPlanPack> Packs { get; set; } = [];
    public ProfitPlanKind Kind { get; set; }
    public decimal Purchase { get; set; }
    public decimal OldSale { get; set; }
    public decimal? MarginPrice { get; set; }
    public decimal? NewSale { get; set; }
    public decimal? EffectiveMargin { get; set; }
    public decimal? LockedMargin { get; set; }
}

public sealed class ProfitMarginPlan
{
    public List<ProfitPlanRow> Rows { get; } = [];
    public double MarginPercent { get; set; }
    public decimal Step { get; set; }
    public bool LockMargin { get; set; }

    /// <summary>
    /// Scans Rows on every call and returns 0 for an empty plan.
    /// </summary>
    public int Count(ProfitPlanKind kind) => Rows.Count(r => r.Kind == kind);
}
