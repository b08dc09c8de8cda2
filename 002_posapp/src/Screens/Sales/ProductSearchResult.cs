/*
 * Exposes a Product's name, barcode, sale price and quantity as a box search result, with
 * null-safe defaults when Product is missing, and tracks a separate notifying available quantity.
 */
using pos_app.Models;

namespace pos_app.Screens.Sales;

public class ProductSearchResult : BoxSearchResult
{
    private decimal _availableQuantity;

    public required Product Product { get; set; }

    /// <summary>
    /// The base class prices a single piece at this product's own sale price.
    /// </summary>
    protected override decimal PieceSalePrice => SalePrice;

    public decimal AvailableQuantity
    {
        get => _availableQuantity;
        set => SetProperty(ref _availableQuantity, value, nameof(AvailableQuantity));
    }

    public string Name => Product?.Name ?? string.Empty;

    public string Barcode => Product?.Barcode ?? string.Empty;

    public decimal SalePrice => Product?.SalePrice ?? 0m;

    public double Quantity => Product?.Quantity ?? 0d;
}
