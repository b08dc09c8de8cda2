/*
 * Holds the data shape of unfinished screen drafts. A ScreenDraft lists numbered documents, and
 * each document has a shared header and lines. Both documents and lines keep screen-specific
 * values in optional string dictionaries, created only when first written.
 */
namespace pos_app.Shared.Drafts;

using System;
using System.Collections.Generic;

/// <summary>سطر في قائمة مسودة مستندية — الحقول المشتركة بين أنواع الشاشات بأسماء موحدة، والحقول الفرعية كل شاشة في <see cref="Extra"/>.</summary>
public class DraftLine
{
    public string Barcode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public double Quantity { get; set; }
    public decimal Price { get; set; }
    public decimal PurchasePrice { get; set; }
    public int? PackagingId { get; set; }
    public string? PackagingName { get; set; }
    public int PackagingUnits { get; set; } = 1;
    public double StockQuantity { get; set; }
    public int? ProductId { get; set; }
    public Dictionary<string, string>? Extra { get; set; }

    /// <summary>
    /// Returns null both for a missing key and when Extra was never created.
    /// </summary>
    public string? Get(string key) => Extra != null && Extra.TryGetValue(key, out var v) ? v : null;
    public void Set(string key, string? value)
    {
        // A null value is ignored rather than stored, so Set cannot remove a key and any earlier
        // value stays.
        if (value == null) return;
        Extra ??= new Dictionary<string, string>();
        Extra[key] = value;
    }
}

/// <summary>مستند واحد في المسودة: رأس موحد (عميل/مورد/خصم) وقائمة سطور ورقم ترقيم داخل النافذة نفسها.</summary>
public class DraftDocument
{
    public int Number { get; set; } = 1;
    public decimal DiscountAmount { get; set; }
    public int? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public int? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public string? Notes { get; set; }
    public List<DraftLine> Lines { get; set; } = new();
    public Dictionary<string, string>? Context { get; set; }

    public string? GetContext(string key) => Context != null && Context.TryGetValue(key, out var v) ? v : null;
    public void SetContext(string key, string? value)
    {
        // Same rule as DraftLine.Set: null leaves any existing context value in place.
        if (value == null) return;
        Context ??= new Dictionary<string, string>();
        Context[key] = value;
    }
}

/// <summary>مسودة شاشة واحدة — مستندات مرقّمة داخل النافذة ورقم المستند النشط.</summary>
public class ScreenDraft
{
    public int Version { get; set; } = 1;
    /// <summary>
    /// Stamped with local time when the object is built, not when it is saved, unless the caller
    /// sets it.
    /// </summary>
    public DateTime SavedAt { get; set; } = DateTime.Now;
    public List<DraftDocument> Documents { get; set; } = new();
    public int ActiveNumber { get; set; } = 1;

    /// <summary>
    /// True only when some document has at least one line. Documents with just a customer, notes or
    /// discount count as empty, and null documents are skipped.
    /// </summary>
    public bool HasContent()
    {
        if (Documents == null) return false;
        foreach (var d in Documents)
            if (d?.Lines != null && d.Lines.Count > 0) return true;
        return false;
    }
}
