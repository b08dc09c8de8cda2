/*
 * Sorts one status lens's products with that lens's own multi-key order, and any null or unknown
 * lens with a universal order: expected score when expectations exist, otherwise rank score, with
 * daily profit and update time as tie-breaks. The small static helpers turn raw product fields
 * into sort keys: frozen money, days since the last sale, shelf age and underpricing per unit.
 * PhoneOrders first numbers the whole set in the universal order. It then numbers each own-order
 * lens separately over the products whose status matches it. Label gives the screen's wording for
 * whichever order is in use.
 */
namespace pos_app.Shared.Helpers;

using pos_app.Models;

/// <summary>
/// Pure order of one lens's products — the own, per-lens sort mode of every status screen, with
/// the universal order as the fallback for any lens that has none of its own.
/// </summary>
public static class StatusOrderRule
{
    /// <summary>Lenses with their own order inside the status screen.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> OwnOrderLenses =
        new[]
        {
            ProductStatusRule.StatusShortage, ProductStatusRule.StatusForgotten,
            ProductStatusRule.StatusStagnant, ProductStatusRule.StatusNew, ProductStatusRule.StatusLoss,
            ProductStatusRule.StatusCatalog,
        };

    /// <summary>One item's frozen money: its quantity at its purchase cost.</summary>
    public static double FrozenValue(double quantity, decimal purchasePrice) =>
        quantity > 0 && purchasePrice > 0m ? quantity * (double)purchasePrice : 0.0;

    /// <summary>Days since an item last sold — the oldest possible when it never sold, one total case.</summary>
    public static int AbsentDays(System.DateTime? lastSale, System.DateTime today) =>
        lastSale is null ? int.MaxValue : System.Math.Max(0, (today.Date - lastSale.Value.Date).Days);

    /// <summary>How long an item has sat on the shelf since its age reference — 0 when it has none.</summary>
    public static int ShelfAgeDays(System.DateTime? createdAt, System.DateTime? firstSaleAll, System.DateTime today)
    {
        // The reference comes from ProductStatusRule.AgeReference, which is given the creation
        // date and the first sale. When it returns null the item has no age and reads 0.
        var reference = ProductStatusRule.AgeReference(createdAt, firstSaleAll);
        // Only calendar dates are compared, so the time of day is ignored. A reference at 23:59
        // yesterday is 1 day old at 00:01 today. A reference dated after today is clamped to 0
        // rather than going negative.
        return reference is null ? 0 : System.Math.Max(0, (today.Date - reference.Value.Date).Days);
    }

    /// <summary>How much an item sells BELOW what it cost, per unit — 0 when it sells at or above
    /// cost.</summary>
    public static double UnderpricingPerUnit(decimal salePrice, decimal purchasePrice) =>
        purchasePrice > 0m && salePrice < purchasePrice ? (double)(purchasePrice - salePrice) : 0.0;

    /// <summary>Most recently updated first, ties by the higher id.</summary>
    public static System.Collections.Generic.IEnumerable<Product> Newest(
        System.Collections.Generic.IEnumerable<Product> products) =>
        products.OrderByDescending(p => p.UpdatedAt).ThenByDescending(p => p.Id);

    /// <summary>
    /// One candidate scope in its lens's own order; any other lens gets the universal order —
    /// by expected score when expectations exist, otherwise by rank score.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<Product> ForLens(
        string? lens, System.Collections.Generic.IEnumerable<Product> scope,
        bool hasExpectations, System.DateTime today) =>
        // An unknown lens wears no assumed order — the no-lens fallback too.
        lens switch
        {
            ProductStatusRule.StatusShortage => scope
                .OrderByDescending(p => p.PurchasePriority).ThenByDescending(p => p.DailyProfit),
            ProductStatusRule.StatusForgotten => scope
                .OrderByDescending(p => p.ForgottenRate).ThenByDescending(p => p.ProfitAll),
            ProductStatusRule.StatusStagnant => scope
                .OrderByDescending(p => FrozenValue(p.Quantity, p.PurchasePrice))
                .ThenByDescending(p => AbsentDays(p.LastSaleDate, today)).ThenBy(p => p.Id),
            ProductStatusRule.StatusNew => scope
                .OrderByDescending(p => ShelfAgeDays(p.CreatedAt, p.FirstSaleAll, today))
                .ThenByDescending(p => FrozenValue(p.Quantity, p.PurchasePrice)).ThenBy(p => p.Id),
            ProductStatusRule.StatusLoss => scope
                .OrderBy(p => p.ProfitRecent)
                .ThenByDescending(p => UnderpricingPerUnit(p.SalePrice, p.PurchasePrice))
                .ThenByDescending(p => p.SaleDaysRecent).ThenBy(p => p.Id),
            ProductStatusRule.StatusCatalog => scope
                .OrderByDescending(p => p.DailyProfit).ThenByDescending(p => p.SaleDaysAll)
                .ThenByDescending(p => p.LastSaleDate ?? System.DateTime.MinValue).ThenBy(p => p.Id),
            _ => hasExpectations
                ? scope.OrderByDescending(p => p.ExpectedScore).ThenByDescending(p => p.DailyProfit)
                    .ThenByDescending(p => p.UpdatedAt)
                : scope.OrderByDescending(p => p.RankScore).ThenByDescending(p => p.DailyProfit)
                    .ThenByDescending(p => p.UpdatedAt),
        };

    /// <summary>
    /// Phone order numbers for one package: every product's position in the universal order, and
    /// its position within its own lens (0 when it belongs to none). Status = the product's
    /// <see cref="Product.StatusKind"/>.
    /// </summary>
    public static System.Collections.Generic.Dictionary<int, (int Universal, int Own)> PhoneOrders(
        System.Collections.Generic.IReadOnlyCollection<Product> products, bool hasExpectations,
        System.DateTime today) =>
        PhoneOrders(products, p => p.StatusKind, hasExpectations, today);

    /// <summary>
    /// The same phone order numbers, reading each product's status through <paramref name="statusOf"/>.
    /// Own-lens numbers count within the passed set.
    /// </summary>
    internal static System.Collections.Generic.Dictionary<int, (int Universal, int Own)> PhoneOrders(
        System.Collections.Generic.IReadOnlyCollection<Product> products,
        System.Func<Product, string?> statusOf, bool hasExpectations, System.DateTime today)
    {
        // One entry per product Id, holding its universal position and its own-lens position.
        var result = new System.Collections.Generic.Dictionary<int, (int Universal, int Own)>(products.Count);
        // Positions start at 1 because the counter is pre-incremented. Every product is first
        // given Own = 0, so a product that matches no own-order lens keeps 0.
        int position = 0;
        // Passing a null lens always falls through to the universal branch of ForLens.
        foreach (var product in ForLens(lens: null, products, hasExpectations, today))
            result[product.Id] = (++position, 0);
        // Lenses are visited in OwnOrderLenses order. If a product matched two lenses, the later
        // lens's position would replace the earlier one's Own value.
        foreach (var lens in OwnOrderLenses)
        {
            // The counter restarts for each lens, so every lens numbers its own members from 1.
            position = 0;
            // Only products whose status (read through statusOf) matches the lens are sorted here.
            // They are a subset of the set numbered above, so the result indexer always finds
            // their Id. Example: products with universal positions 1, 2 and 3, where 2 and 3 are
            // stalled and 3 holds more frozen money, end as 1→(1,0), 2→(2,2) and 3→(3,1).
            foreach (var product in ForLens(lens,
                products.Where(p => ProductStatusRule.MatchesFilter(statusOf(p), lens)), hasExpectations, today))
                result[product.Id] = (result[product.Id].Universal, ++position);
        }
        return result;
    }

    /// <summary>
    /// What a screen says about its own order; the universal mode reads "newest".
    /// </summary>
    public static string Label(string lens, bool byProfit)
    {
        // When the screen is not sorted by profit, every lens shows the same "newest" label,
        // whatever the lens.
        if (!byProfit) return "مرتّبة بالأحدث";
        // Catalog has no case of its own here, so it shares the fallback label with any unknown
        // lens.
        return lens switch
        {
            ProductStatusRule.StatusShortage => "مرتّبة بأولوية الشراء",
            ProductStatusRule.StatusForgotten => "مرتّبة بمعدّل ربح العمر",
            ProductStatusRule.StatusStagnant => "مرتّبة بالمال المتجمّد",
            ProductStatusRule.StatusNew => "مرتّبة بالأقدم على الرف",
            ProductStatusRule.StatusLoss => "مرتّبة بالأكبر خسارة",
            _ => "مرتّبة بمدير المشتريات",
        };
    }
}
