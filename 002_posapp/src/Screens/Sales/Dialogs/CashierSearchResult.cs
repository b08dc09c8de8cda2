/*
 * Wraps a name-search product for manual shortage-order entry, linking it to its list row when
 * present and deriving stock and label text.
 */
using pos_app.Models;

namespace pos_app.Screens.Sales.Dialogs;
/// <summary>
/// الادراج اليدوي — نتيجة بحث أسماء الأصناف لإرفاقها لطلبية صنف جديد.
/// </summary>
public sealed class CashierSearchResult
{
    public required Product Product { get; init; }
    public CashierShortageRow? Row { get; init; }        // null = جديد لا توجد في القائمة
    public string? Category { get; init; }
    public bool InList => Row != null;
    public string Name => Product.Name;
    public string StockText => "المخزون " +
        CashierShortageRow.BoxStockText(Product.Quantity, Row?.Item.PackUnits ?? Product.LargestPackaging);
    /// <summary>
    /// Unlisted products get the add label; listed ones append the category only when it is
    /// non-empty.
    /// </summary>
    public string Badge =>
        !InList ? "＋ أدرج"
        : string.IsNullOrEmpty(Category) ? "في القائمة"
        : "في القائمة · " + Category;
}
