/*
 * Wraps a Product as a returns search result. Name, Barcode, SalePrice and Quantity read through
 * to Product, falling back to an empty string or zero when it is null. Only AvailableQuantity
 * raises change notification.
 */
using System;
using pos_app.Models;
using pos_app.Screens.Sales;

namespace pos_app.Screens.Returns
{
  public class ProductSearchResult : BoxSearchResult
  {
    private decimal _availableQuantity;

    public required Product Product { get; set; }
    protected override decimal PieceSalePrice => SalePrice;
    public decimal AvailableQuantity
    {
      get => _availableQuantity;
      set => SetProperty(ref _availableQuantity, value);
    }

    public string Name => Product?.Name ?? String.Empty;
    public string Barcode => Product?.Barcode ?? String.Empty;
    public decimal SalePrice => Product?.SalePrice ?? 0;
    public double Quantity => Product?.Quantity ?? 0;
  }
}
