/*
 * Describes a requested product edit: which product, which fields to change and their new values,
 * plus an optional pack sale with units and price.
 */
using pos_app.Models;

namespace pos_app.Shared.Services
{
    public sealed class ProductEdit
    {
        public int ProductId { get; init; }
        public Product? Seen { get; init; }
        public ProductField Fields { get; init; }
        public Product Values { get; init; } = new();
        public ProductField Force { get; init; }
        public string? Actor { get; init; }
        public PackSaleEdit? PackSale { get; init; }

        /// <summary>
        /// The nested initializer sets Quantity on the Product already created for Values rather
        /// than replacing it; every other member keeps its default.
        /// </summary>
        public static ProductEdit QuantityCorrection(int productId, double quantity) => new() { ProductId = productId, Fields = ProductField.Quantity, Values = { Quantity = quantity } };
    }

    public sealed record PackSaleEdit(int Units, decimal Price);
}
