/*
 * Describes what a scanned barcode resolves to: a plain product, a variant whose ProductId points
 * at its parent, a packaging unit, or nothing. It also carries the name, quantity and price a sale
 * needs.
 */
using Microsoft.EntityFrameworkCore;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// هوية صاحب الباركود: منتج، خيار (variant) من منتج أم، أو وحدة تغليف.
    /// </summary>
    public sealed class BarcodeOwnerInfo
    {
        public BarcodeOwnerKind Kind { get; set; }
        public int ProductId { get; set; }     // للمنتجات = صاحب السطر؛ للـ variant: المنتج الأم
        public string Barcode { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string? VariantName { get; set; }
        public double Quantity { get; set; }
        public decimal SalePrice { get; set; }
        // كم خياراً في المنتج الأم — للتحذير عند بيع الأم.
        public int SourceVariantCount { get; set; }
    }
}
