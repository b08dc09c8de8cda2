/*
 * Holds a product form's raw typed strings and the parsed plan of changed fields, values and
 * errors, plus category entries whose id may be null.
 */
using System.Collections.Generic;
using pos_app.Models;
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.Dialogs;

public class CategoryItem {
    public int? Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

/// Raw form input as typed by the user.
public sealed record ProductFormTexts(
    string Barcode, string Name, string Quantity, string PurchasePrice,
    string SalePrice, string MinimumQuantity, string ExpiryDay, string ExpiryMonth,
    string ExpiryYear, string ExpiryReminderDays, int? CategoryId);

/// What a parsed form changed, the parsed values and any error.
public sealed record ProductFormPlan(ProductField Fields, Product Values, string? Error) {
    // Which field is invalid, keyed by field.
    public IReadOnlyDictionary<ProductField, string> FieldErrors { get; init; } =
        new Dictionary<ProductField, string>();
    /// <summary>
    /// Validity depends only on Error, so a plan with FieldErrors entries but a null Error still
    /// counts as valid.
    /// </summary>
    public bool IsValid => Error == null;
    /// <summary>
    /// True when either price flag is set in Fields, for example when only SalePrice changed, and
    /// false when only Name changed.
    /// </summary>
    public bool PricesChanged => (Fields & (ProductField.PurchasePrice | ProductField.SalePrice)) != 0;
}
