/*
 * Carries the outcome of a product import: a success flag and message, the products added, any
 * categories created, counts of generated barcodes and packaged items, and an optional changed
 * plan.
 */
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services;

public sealed class ProductImportResult
{
    public pos_app.Shared.Helpers.ProductImport.ImportPlan? ChangedPlan { get; init; }
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public IReadOnlyList<Product> Added { get; init; } = Array.Empty<Product>();
    public IReadOnlyList<string> CreatedCategories { get; init; } = Array.Empty<string>();
    public int GeneratedBarcodes { get; init; }
    public int WithPackaging { get; init; }
}
