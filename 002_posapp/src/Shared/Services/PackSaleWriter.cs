/*
 * Records the sale price of one packaging of a product, found by its units count, and says
 * whether the product's packs now carry a fixed price (PackagingListRule.DeriveFixedPrice). If no
 * pack matches, it adds one, but only for the piece pack. Changes are only tracked here, so the
 * caller's save persists them. Callers get back the pack kind, fixed-price flag and piece price.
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
        /// <summary>
        /// Sets the sale price of the product's pack of <paramref name="units"/> pieces and returns
        /// the pack kind ("Piece" or "Box"), whether the product's packs now carry a fixed price
        /// (a locked pack or a box not priced in proportion to the piece) and the piece price.
        /// A missing piece pack is added; a missing box is refused. Changes are tracked only.
        /// </summary>
        public static async Task<(string Kind, bool FixedNow, decimal ProductSale)> ApplyAsync(
            AppDbContext context, int productId, int units, decimal packPrice, DateTime stamp)
        {
            List<ProductPackaging> packs = await context.ProductPackagings
                .Where(p => p.ProductId == productId)
                .ToListAsync();

            // When several packs share a units count, only the first one found is written.
            ProductPackaging? pack = packs.FirstOrDefault(p => p.UnitsCount == units);
            bool isPiece = units <= 1;
            if (pack is null && !isPiece)
                throw new InvalidOperationException($"Product {productId} has no packaging of {units} units.");

            if (pack is null)
            {
                pack = new ProductPackaging
                {
                    ProductId = productId, Name = "قطعة", UnitsCount = 1, SalePrice = packPrice,
                    IsActive = true, IsDefault = packs.Count == 0, ShowInPurchases = true,
                };
                context.ProductPackagings.Add(pack);
                packs.Add(pack);
            }
            else
            {
                pack.SalePrice = packPrice;
            }

            // The piece price: the one just written, else the piece pack's, else the product's.
            decimal piece = isPiece
                ? packPrice
                : packs.FirstOrDefault(p => p.UnitsCount <= 1)?.SalePrice
                  ?? (await context.Products.Where(p => p.Id == productId).Select(p => (decimal?)p.SalePrice).FirstOrDefaultAsync())
                  ?? 0m;
            bool fixedNow = PackagingListRule.DeriveFixedPrice(piece, packs);
            return (isPiece ? "Piece" : "Box", fixedNow, piece);
        }
    }
}
