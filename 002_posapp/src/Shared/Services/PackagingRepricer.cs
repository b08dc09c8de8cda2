/*
 * Reprices a product's pack rows and its unit sale price when the unit cost or price changes.
 * `Plan` works only in memory: it has PackagingListRule rewrite each row's SalePrice in place,
 * collects the rows whose price changed along with their prior price, and decides the unit price,
 * the lock flag and whether the product row needs writing. `RepriceAsync` loads the rows, runs
 * `Plan` with PackagingListRule.CurrentStep() and marks the moved rows for update. It then writes the
 * product through ExecuteUpdateAsync, which runs at once, while the pack updates wait for the
 * caller's SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services
{
    // One place that moves all of a product's prices - unit, box and
    // everything in between. Prices ride the purchase price unless the owner
    // has set them by hand.
    //
    // WHY ONE PLACE: the unit price is typed from several screens. `Plan` is
    // the rule and nothing else - no storage, no dialogs, so it is testable
    // without a database. `RepriceAsync` is the only thing allowed to
    // perform what `Plan` decides.
    public static class PackagingRepricer
    {
        /// <summary>
        /// Carry the change out: re-price every pack off its own recorded
        /// markup and write the product's unit price. The packs are saved by
        /// the caller's save.
        /// </summary>
        public static async Task RepriceAsync(
            AppDbContext context,
            int productId,
            decimal oldPiece,
            decimal newPiece,
            decimal newPurchase,
            bool wasFixed)
        {
            // The rows are tracked entities, so the in-place price changes made by `Plan` are the
            // values the caller's save writes.
            List<ProductPackaging> rows = await context.ProductPackagings
                .Where(p => p.ProductId == productId)
                .ToListAsync();

            RepricePlan plan = Plan(rows, oldPiece, newPiece, newPurchase, wasFixed, PackagingListRule.CurrentStep());

            // Only rows whose price changed are marked modified; untouched rows produce no UPDATE.
            foreach ((ProductPackaging row, _) in plan.Moved)
                context.ProductPackagings.Update(row);

            // Nothing to write when no pack moved and the price obeys the rule.
            if (plan.WriteProduct)
            {
                // ExecuteUpdateAsync skips the change tracker and hits the database immediately,
                // independent of the caller's later save.
                await context.Products
                    .Where(p => p.Id == productId)
                    .ExecuteUpdateAsync(s => s
                        .SetProperty(p => p.SalePrice, plan.ProductSale)
                        .SetProperty(p => p.IsFixedPrice, plan.FixedNow));
            }
        }

        // What the pack rows must read after `newPurchase` is typed in,
        // and whether the unit price is now "set by the user".
        //
        // Each pack is repriced off its own recorded markup; the rows that
        // changed are reported with the price they had before.
        //
        // NEVER "repair" a pack's markup here: rounding can make a computed
        // markup vanish and read as one the user typed, and every later save
        // would then rewrite the prices.
        public static RepricePlan Plan(
            List<ProductPackaging> rows,
            decimal oldPiece,
            decimal newPiece,
            decimal newPurchase,
            bool wasFixed,
            decimal step)
        {
            bool pricedFromBox = false;
            // With no pack rows this stays `newPiece`. For example, 2.50 equals its 2-place
            // rounding, so `productRetains` is false and the typed price is written unchanged.
            decimal basePrice = newPiece;
            var moved = new List<(ProductPackaging Row, decimal Old)>();
            if (rows.Count > 0)
            {
                // What every row read before this change.
                var before = rows.Select(r => r.SalePrice).ToList();
                // The unit price the packaging leaves after the repricing below.
                basePrice = PackagingListRule.PieceAfterReprice(rows, oldPiece, newPiece, newPurchase, step);

                // This mutates `rows` in place, so `before` must be captured first. Its result
                // alone becomes `FixedNow`; `wasFixed` only feeds the rule and the write decision.
                pricedFromBox = PackagingListRule.Reprice(rows, oldPiece, newPiece, newPurchase, wasFixed, step);

                // A row moved when its price differs from what it read before.
                for (int i = 0; i < rows.Count; i++)
                {
                    // Pairs each row with its snapshot by index, so Reprice must keep the list's
                    // order and length.
                    if (rows[i].SalePrice != before[i])
                        moved.Add((rows[i], before[i]));
                }
            }

            // `basePrice` compares unrounded against the rounded unit price.
            bool productRetains = basePrice != Math.Round(newPiece, 2);
            // The lock is recomputed from this change only. A product that was fixed and is no
            // longer priced from the box becomes unlocked.
            bool fixedNow = pricedFromBox;

            // Writes when the lock flips, when the unit price differs from its rounded form, or
            // when any pack moved. For example, wasFixed true, no moves and an equal basePrice
            // still writes to clear the lock.
            return new RepricePlan(
                productRetains ? basePrice : newPiece,
                fixedNow,
                fixedNow != wasFixed || productRetains || moved.Count > 0,
                moved);
        }

        /// <summary>
        /// The result of `Plan`: the unit price to store, the new lock flag, whether the product
        /// row must be written, and each moved row with its old price.
        /// </summary>
        public sealed record RepricePlan(
            decimal ProductSale,
            bool FixedNow,
            bool WriteProduct,
            IReadOnlyList<(ProductPackaging Row, decimal Old)> Moved);
    }
}
