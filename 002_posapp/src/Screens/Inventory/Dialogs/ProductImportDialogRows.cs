/*
 * Immutable records hold spreadsheet import preview rows, keeping prices and quantity as unparsed
 * text, plus column legends.
 */
namespace pos_app.Screens.Inventory.Dialogs
{
    public sealed record ImportPreviewRow(
        int Line,
        string Barcode,
        bool AutoBarcode,
        string Name,
        string PurchasePrice,
        string SalePrice,
        string Packaging,
        string QuantityText,
        string Category);

    public sealed record ImportColumnLegend(string Header, bool Required, string Hint)
    {
        /// <summary>
        /// Derived from Required on each read, never stored.
        /// </summary>
        public string Tag => Required ? "إجباري" : "اختياري";
    }
}
