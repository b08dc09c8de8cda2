/*
 * Enums for line-link actions and for product-import cell kinds and columns.
 */
namespace pos_app.Shared.Helpers
{
    public enum LineLinkAction { Keep, LinkExisting, MarkNew, Attention }
}

namespace pos_app.Shared.Helpers.ProductImport
{
    public enum ImportCellKind { Blank, Number, Text, Date, Error }

    public enum ImportColumn
    {
        Barcode,
        Name,
        PurchasePrice,
        SalePrice,
        Packaging,
        Quantity,
        Category,
    }
}
