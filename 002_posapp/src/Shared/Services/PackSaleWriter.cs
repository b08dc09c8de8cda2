/*
 * Records the sale price of one packaging of a product, found by its units count. It loads all the
 * product's packs, passes every other pack plus the new price to PackagingListRule.Apply to get
 * the lock flag and unit price, and then updates the matching pack. If no pack matches, it adds
 * one, but only for the unit pack. Changes are only tracked here, so the caller's save persists
 * them. Callers get back the pack kind, lock flag and unit sale price.
 */
using Microsoft.EntityFrameworkCore;

using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services
{
    // Writes a packaging's recorded sale price.
    //
    // The pack is found by its units count. Only the unit pack may be created
    // here; a box that does not exist is a refusal and throws - a successful
    // save has to have written its packs.
    public static class PackSaleWriter
    {
        public static async Task<(string Kind, bool FixedNow, decimal ProductSale)> ApplyAsync(
            AppDbContext context, int productId, int units, decimal packPrice, DateTime stamp)
        {
            List<ProductPackaging> packs = await context.ProductPackagings
                .Where(p => p.ProductId == productId)
                .ToListAsync();

            // When several packs share a units count, only the first one found is written.
            ProductPackaging? pack = packs.FirstOrDefault(p => p.UnitsCount == units);
            if (pack is null && !PackagingListRule.IsUnit(units))
                throw new InvalidOperationException($"Product {productId} has no packaging of {units} units.");

            // The saved price of every OTHER packaging - the pack being written
            // is compared by its new price only.
            List<ProductPackaging> siblings = new(packs);
            // Remove matches by reference, so only this one entity is excluded from the siblings.
            if (pack is not null)
                siblings.Remove(pack);
            (bool fixedNow, decimal productSale) = PackagingListRule.Apply(siblings, packPrice);

            if (pack is null)
            {
                // An unsaved product (id 0) or a missing product both give a purchase of 0, so the
                // new pack's cost becomes 0.
                decimal purchase = productId != 0
                    ? (await context.Products.FirstOrDefaultAsync(p => p.Id == productId))?.Purchase ?? 0
                    : 0;
                context.ProductPackagings.Add(new ProductPackaging
                {
                    ProductId = productId,
                    PackagingName = PackagingListRule.DisplayName(units),
                    UnitsCount = units,
                    PurchasePrice = Math.Round(purchase * units, 2, MidpointRounding.AwayFromZero),
                    SalePrice = packPrice,
                    ModifyDate = stamp,
                });
            }
            else
            {
                pack.SalePrice = packPrice;
                pack.ModifyDate = stamp;
            }

            return (PackagingListRule.KindOf(units), fixedNow, productSale);
        }
    }
}
