/*
 * Holds rows and totals for a report comparing each document line's price with the item's own
 * price, for sales and returns alike. Every figure is computed on read from init-only values.
 */
namespace pos_app.Shared.Services;

/// <summary>
/// صفّ في تقرير الفروقات بين سعر المستند وسعر الصنف، للمبيع والمرتجع.
/// </summary>
public sealed class PhonePriceDifferenceRow
{
    public DateTime Date { get; init; }
    public bool IsReturn { get; init; }
    public string Number { get; init; } = string.Empty;
    public string Employee { get; init; } = string.Empty;
    public string ItemName { get; init; } = string.Empty;
    public string Note { get; init; } = string.Empty;

    public string DocumentType => IsReturn ? "مرتجع" : "بيع";

    /// <summary>سعر المستند.</summary>
    public decimal InvoicePrice { get; init; }

    /// <summary>سعر الصنف.</summary>
    public decimal ItemPrice { get; init; }

    public double Quantity { get; init; }

    public decimal UnitDifference => InvoicePrice - ItemPrice;
    /// <summary>
    /// Example: InvoicePrice 9, ItemPrice 10 and Quantity 3 give UnitDifference -1 and
    /// TotalDifference -3. As a sale, ShopEffect is -3 and IsLoss is true; as a return, ShopEffect
    /// is +3.
    /// </summary>
    public decimal TotalDifference => UnitDifference * (decimal)Quantity;

    /// <summary>
    /// أثر الفرق على المحلّ: فرق البيع كما هو، وفرق المرتجع بإشارة معكوسة.
    /// </summary>
    public decimal ShopEffect => IsReturn ? -TotalDifference : TotalDifference;
    public bool IsLoss => ShopEffect < 0;
}

public sealed class PhonePriceDifferenceReport
{
    public IReadOnlyList<PhonePriceDifferenceRow> Rows { get; init; } =
        Array.Empty<PhonePriceDifferenceRow>();

    /// <summary>
    /// A sale and a return sharing a number count as two documents.
    /// </summary>
    public int Documents => Rows.Select(r => (r.IsReturn, r.Number)).Distinct().Count();

    public decimal SalesDifference => Rows.Where(r => !r.IsReturn).Sum(r => r.TotalDifference);
    public decimal ReturnsDifference => Rows.Where(r => r.IsReturn).Sum(r => r.TotalDifference);
    /// <summary>
    /// This equals the sum of the rows' ShopEffect. Empty Rows give zero for every total.
    /// </summary>
    public decimal ShopEffect => SalesDifference - ReturnsDifference;
}
