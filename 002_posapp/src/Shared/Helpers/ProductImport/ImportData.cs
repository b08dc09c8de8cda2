/*
 * The data an Excel product import passes between its steps: a cell as read (blank, number, text,
 * date or error, with the text Excel showed), a sheet's rows of cells, one template row parsed into
 * a product with its problems, and the outcome of reading a file (its rows, or why it was refused).
 */
namespace pos_app.Shared.Helpers.ProductImport
{
    /// <summary>One cell as read from the sheet.</summary>
    public readonly record struct ImportCell(ImportCellKind Kind, string Text, double Number, int MergedFromRow = 0)
    {
        public static readonly ImportCell Blank = new(ImportCellKind.Blank, string.Empty, 0);

        public bool IsBlank => Kind == ImportCellKind.Blank;

        public static ImportCell Str(string text) =>
            string.IsNullOrEmpty(text) ? Blank : new(ImportCellKind.Text, text, 0);
        public static ImportCell Num(double number) => new(ImportCellKind.Number, string.Empty, number);
        /// <summary>A number with the text Excel displayed for it (kept leading zeros).</summary>
        public static ImportCell NumShown(double number, string shown) => new(ImportCellKind.Number, shown ?? string.Empty, number);
        /// <summary>A date or time: its text and its serial value.</summary>
        public static ImportCell DateText(string text, double serial) => new(ImportCellKind.Date, text, serial);
        /// <summary>An error cell whose text is the message to show.</summary>
        public static ImportCell Err(string message) => new(ImportCellKind.Error, message, 0);
        /// <summary>A cell covered by a merge: an error naming the merge, the master row kept as its number.</summary>
        public static ImportCell Merged(string message, int master) => new(ImportCellKind.Error, message, 0, master);
    }

    /// <summary>One sheet row: its number in the sheet, whether hidden, and its non-blank cells by column.</summary>
    public sealed class ImportSheetRow
    {
        public int Number { get; init; }
        public bool Hidden { get; init; }
        public Dictionary<int, ImportCell> Cells { get; } = new();

        /// <summary>The cell in that column, or blank when none was read.</summary>
        public ImportCell this[int column] => Cells.TryGetValue(column, out var c) ? c : ImportCell.Blank;
    }

    public sealed class ImportSheet
    {
        public string Name { get; init; } = string.Empty;
        public bool Hidden { get; init; }
        /// <summary>The reader stopped at its row limit.</summary>
        public bool Truncated { get; init; }
        public HashSet<int> HiddenColumns { get; init; } = new();
        public List<ImportSheetRow> Rows { get; } = new();
    }

    /// <summary>One template row read as a product, with every problem found in it.</summary>
    public sealed class ImportRow
    {
        /// <summary>The row's line in the sheet.</summary>
        public int Line { get; init; }
        public Dictionary<ImportColumn, ImportCell> Raw { get; } = new();
        public string Barcode { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public decimal PurchasePrice { get; set; }
        public decimal SalePrice { get; set; }
        /// <summary>Pieces per carton; 0 when the row has none.</summary>
        public int Packaging { get; set; }
        public double Quantity { get; set; }
        public string Category { get; set; } = string.Empty;
        public List<string> Errors { get; } = new();
    }

    /// <summary>A file as read: its rows, or the reason the whole file is refused.</summary>
    public sealed class ImportFileRead
    {
        public string? SheetName { get; init; }
        public string? FileError { get; init; }
        public IReadOnlyList<ImportRow> Rows { get; init; } = Array.Empty<ImportRow>();
    }
}
