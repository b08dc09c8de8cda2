/*
 * Cost and profit of sale lines. A line's purchase price is per piece, so its cost is the price
 * times the pieces sold (quantity times the packaging's units), the same sum the sales and
 * returns services total in SQL. Goods profit leaves out prepaid-card lines: the sales screen caps
 * the invoice discount at it.
 */
using System.Collections.Generic;
using System.Linq;
using pos_app.Models;

namespace pos_app.Shared.Helpers;

public static class SaleLineMath
{
    /// <summary>Cost of one line: piece purchase price × quantity × units per packaging.</summary>
    public static decimal LineCost(decimal purchasePrice, double quantity, int packagingUnits) =>
        purchasePrice * (decimal)(quantity * packagingUnits);

    /// <summary>Sale total less cost over the goods lines (card lines are not goods).</summary>
    public static decimal GoodsProfit(IEnumerable<SaleItem> items) =>
        items.Where(i => !i.IsCard)
             .Sum(i => i.Total - LineCost(i.PurchasePrice, i.Quantity, i.PackagingUnits));
}
