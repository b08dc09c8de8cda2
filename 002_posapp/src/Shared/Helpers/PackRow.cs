namespace pos_app.Shared.Helpers;

/// <summary>صف تنسيق في واجهة الأسعار.</summary>
public sealed record PackRow(
    int Id, int Units, decimal SalePrice,
    string? Barcode, bool IsDefault, bool ShowInSales, bool ShowInPurchases,
    decimal? LockedMargin = null,
    bool PriceLocked = false,
    bool IsDefaultPurchases = false);
