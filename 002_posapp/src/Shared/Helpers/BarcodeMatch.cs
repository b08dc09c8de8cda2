/*
 * What a scanned barcode resolved to (BarcodeResolver): the product, and the variant or packaging
 * that carries the code when it is not the product's own barcode.
 */
using pos_app.Models;

namespace pos_app.Shared.Helpers
{
    public sealed class BarcodeMatch
    {
        public Product Product { get; init; } = null!;
        public BarcodeMatchKind Kind { get; init; }
        public ProductVariant? Variant { get; init; }
        public ProductPackaging? Packaging { get; init; }

        public bool IsVariant => Kind == BarcodeMatchKind.Variant;
        public bool IsPackaging => Kind == BarcodeMatchKind.Packaging;
    }
}
