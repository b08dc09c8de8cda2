/*
 * Copies per-product sales, profit, stock-cover and purchase figures from a ProductPulse map onto
 * Product models, and adds expected-profit results when an ExpectationSet is present. Products
 * without a pulse entry get neutral values, with an unbounded cover. The first call on a product
 * only marks it as filled, and later calls raise a refresh notification.
 */
using pos_app.Models;
using pos_app.Shared.Services;


namespace pos_app.Shared.Helpers
{
    /// <summary>
    /// Fills product model from ProductPulse object.
    /// </summary>
    public static class ProductPulseFields
    {
        public static void Apply(
            List<Product> products,
            Dictionary<int, ProductPulse> pulse,
            HashSet<int> shortages,
            Dictionary<int, int> ranks,
            ExpectationSet expect,
            DateTime today)
        {
            // مراجع التواريخ للجميع لازم تكون من آخر بيع في المحل
            DateTime? shopLastSale = null;
            // Takes the shop-wide last-sale date from the first enumerated pulse entry. When the
            // map is empty it stays null, and ReferenceDay receives null.
            foreach (var p in pulse.Values) { shopLastSale = p.ShopLastSale; break; }
            DateTime referenceDay = ProductStatusRule.ReferenceDay(shopLastSale, today);

            foreach (var product in products)
            {
                // Shortage and profit rank are set for every product, with or without a pulse
                // entry. A product missing from ranks gets rank 0.
                product.IsShortage = shortages.Contains(product.Id);
                product.ProfitRank = ranks.TryGetValue(product.Id, out var r) ? r : 0;

                if (pulse.TryGetValue(product.Id, out var ci))
                {
                    product.LastSaleDate = ci.LastSale;
                    // Several figures are computed from today and the product's current quantity,
                    // so they change as stock changes, not only when the pulse changes.
                    product.DailyProfit = ci.DailyProfit(today, product.Quantity);
                    product.ProfitYear = ci.ProfitYear;
                    product.SaleDaysYear = ci.SaleDaysYear;
                    product.CoverDays = ci.CoverDays(product.Quantity, today);
                    product.PurchasePriority = ci.LostPerCycle(product.Quantity, today, 7);
                    product.ProfitRecent = ci.Profit;
                    product.SaleDaysRecent = ci.SaleDays;
                    product.FirstSaleRecent = ci.FirstSale;
                    product.ProfitAll = ci.ProfitAll;
                    product.SaleDaysAll = ci.SaleDaysAll;
                    product.FirstSaleAll = ci.FirstSaleAll;
                    product.LastPurchaseDate = ci.LastPurchase;
                    product.LastCountDate = ci.LastCount;
                    product.PulseAsOf = ci.ShopLastSale;

                    product.ProfitRecent = ci.GrossProfit;
                    product.DeductedRecent = ci.Deducted;

                    // قيم جديدة
                    product.AvailableDays = ci.AvailableDays(today, product.Quantity);
                    product.Regularity = ci.Regularity(today, product.Quantity);
                    product.RankScore = ci.RankScore(today, product.Quantity, product.SalePrice, product.PurchasePrice);
                    product.IsPromising = ci.IsPromising(today, product.Quantity, product.SalePrice, product.PurchasePrice);

                    product.ForgottenRate = ci.ForgottenRate();
                }
                else
                {
                    product.LastSaleDate = null;
                    product.DailyProfit = 0;
                    product.ProfitYear = 0;
                    product.SaleDaysYear = 0;
                    // With no pulse entry, cover days are positive infinity while the other
                    // numbers are zeroed.
                    product.CoverDays = double.PositiveInfinity;
                    product.PurchasePriority = 0;
                    product.ProfitRecent = 0;
                    product.SaleDaysRecent = 0;
                    product.FirstSaleRecent = null;
                    product.ProfitAll = 0;
                    product.SaleDaysAll = 0;
                    product.FirstSaleAll = null;
                    product.LastPurchaseDate = null;
                    product.LastCountDate = null;
                    product.PulseAsOf = null;

                    product.DeductedRecent = 0;

                    product.AvailableDays = 0;
                    product.Regularity = 0;
                    product.RankScore = 0;
                    product.IsPromising = false;
                    product.ForgottenRate = 0;
                }

                // ---- القيم المتوقعة ----
                if (expect.Any)
                {
                    // When a product has no daily-sales entry, av keeps the default value of the
                    // dictionary's value type.
                    expect.DailySales.TryGetValue(product.Id, out var av);
                    DateTime? first = expect.FirstPositiveCount.TryGetValue(product.Id, out var f) ? f : null;
                    // ci is in scope here from the earlier TryGetValue and is null for products
                    // without a pulse entry. In that case the shelf check falls back to quantity
                    // greater than zero.
                    bool onShelf = ci != null ? ci.IsOnShelf(product.Quantity, today) : product.Quantity > 0;

                    var res = ExpectedProfitRule.For(
                        av, product.SalePrice, product.PurchasePrice,
                        ci?.FirstSaleAll, ci?.FirstPurchase, first ,
                        ci?.LastSale,
                        onShelf,
                        (double)(ci?.Profit ?? 0m), referenceDay, today
                        );

                    product.ExpectedDailyProfit = res.ExpectedDailyProfit;
                    product.ShelfDays = res.ShelfDays;
                    product.ExpectedScore = res.Score;
                }
                else
                {
                    product.ExpectedDailyProfit = 0;
                    product.ShelfDays = 0;
                    product.ExpectedScore = 0;
                }

                // ---- إعلام الشاشة بالقيم (فقط لو وُضعت قيم غَير الافتراضية) ----
                if (product.PulseApplied)
                    product.NotifyPulseRefreshed();
                else
                    product.PulseApplied = true;
            }
        }
    }
}
