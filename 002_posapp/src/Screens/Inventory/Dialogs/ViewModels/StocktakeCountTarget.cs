/*
 * Describes the product a count card opens for, with its audit, live stock, packaging and any
 * earlier count, and the data reported when the card saves a count.
 */
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.Dialogs.ViewModels;

/// <summary>
/// المنتج الذي تُفتَح له بطاقة العدّ في جلسة الجرد.
/// </summary>
/// <param name="LiveStock">رصيده الحالي.</param>
/// <param name="PackagingUnits">عدد وحدات التغليف.</param>
/// <param name="Existing">
/// عدّته السابقة في هذه الجلسة، أو <c>null</c> لأوّل عدّة.
/// </param>
/// <param name="MergedNote">
/// ملاحظة الجرد المدمج، أو <c>null</c> في غيره.
/// </param>
public sealed record StocktakeCountTarget(int AuditId, int ProductId, string Name, string Barcode, double? LiveStock, int PackagingUnits, int GroupedVariants, CountedInfo? Existing, string? MergedNote = null, int BoxUnits = 0, string? BoxName = null);

/// <summary>بيانات حفظ العدّ من البطاقة.</summary>
public sealed class CountCardSavedEventArgs : EventArgs
{
    public int ProductId { get; init; }

    public double Quantity { get; init; }

    /// <summary>
    /// Starts as a new, empty result, so it is not null unless something sets it.
    /// </summary>
    public AuditCountSaveResult Result { get; init; } = new();
}
