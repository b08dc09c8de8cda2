/*
 * Holds preview data for adopting a product: its id, name, quantity, sale price, packaging count
 * and its barcodes, each with a name and the quantity sold.
 */
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Services;

/// <summary>
/// A barcode of the product with its name and the quantity sold on it.
/// </summary>
public sealed record AdoptBarcode(string Barcode, string Name, int SoldQuantity);

public sealed class ProductAdoptPreview {
    public int ProductId { get; init; }
    public string Name { get; init; } = string.Empty;
    public double Quantity { get; init; }
    public decimal SalePrice { get; init; }
    public int PackagingCount { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add barcodes without a null check.
    /// </summary>
    public List<AdoptBarcode> Barcodes { get; set; } = new();
}
