/*
 * Holds the options and the row data for printed invoice item tables. TableConfig chooses the
 * header colour, zebra striping, which optional columns appear (index, packaging, piece price),
 * whether names wrap, and the Arabic header captions. ItemRow carries one line's values. Both are
 * plain mutable property bags with no logic.
 */
using System.Windows;
using System.Windows.Controls;
using pos_app.Shared.Helpers.Printing.Theme;
using static pos_app.Shared.Helpers.Printing.Theme.InvoiceTheme;

namespace pos_app.Shared.Helpers.Printing.Theme;

public class TableConfig
{
    /// <summary>
    /// HeaderColor has no initializer, so it keeps its type's default unless it is set.
    /// </summary>
    public InvoiceComponents.DocColor HeaderColor { get; set; }
    public bool ZebraRows { get; set; } = true;
    public bool ShowPackaging { get; set; }
    public bool ShowPiecePrice { get; set; }
    public string PriceLabel { get; set; } = "السِّعر";
    public string TotalLabel { get; set; } = "الإجمالي";
    public string QtyLabel { get; set; } = "الكمية";
    public string NameLabel { get; set; } = "المنتج";
    public string BarcodeLabel { get; set; } = "الباركود";
    /// <summary>رقم تسلسلي (#).</summary>
    public bool ShowIndex { get; set; } = true;
    public string PackagingLabel { get; set; } = "التَّعبئة";
    /// <summary>سِعر القِطعة (عند الدُّفعة).</summary>
    public string PiecePriceLabel { get; set; } = "سِعر\nالقِطعة";
    public bool WrapNames { get; set; }
}

/// <summary>
/// Quantity is a double, while the money fields are decimals. Nothing here derives Total from
/// Quantity and UnitPrice, so the caller must set it; PackagingUnits starts at 1.
/// </summary>
public class ItemRow
{
    public int Index { get; set; }
    public string Barcode { get; set; } = "";
    public string Name { get; set; } = "";
    public double Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Total { get; set; }
    public string? PackagingNote { get; set; }
    public int PackagingUnits { get; set; } = 1;
    public decimal PiecePrice { get; set; }
}
