/*
 * Builds the product-import workbook and reads uploaded workbooks back into typed cells. Build
 * serves both the empty template and the rejected-rows file: it lays out the products sheet from
 * ProductImportColumns.All with a header band and a validation rule per column, then adds the help
 * sheet, and adds the categories sheet only when there are categories for the dropdown to point
 * at. Rejected rows are written back from the raw cells they were read as, so ToCell and WriteBack
 * form a round trip. Reading goes from a path through extension, size and access checks into
 * bytes, then opens the bytes as a workbook. It turns each visible sheet's cells into ImportCell
 * values, handling formulas, shown leading zeros and merged ranges on the way, and passes the
 * sheets to ProductImportRules.Read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace pos_app.Shared.Helpers.ProductImport;

/// <summary>
/// The two Excel artifacts of the import: the empty template the shop fills in, and the
/// rejected-rows file. Both are built from <see cref="ProductImportColumns.All"/>.
///
/// Building it: header band, a validation rule per column, the seller-facing ورقة «طريقة التعبئة»,
/// and a very hidden categories sheet the category dropdown reads off. A Barcode cell is text,
/// so a shop's leading zero survives.
///
/// Reading back: the file is read once into memory and opened as a snapshot, every cell of each
/// visible sheet is translated to the typed shape the rules take, then the sheets are handed to
/// <see cref="ProductImportRules"/>.
/// </summary>
public static class ProductExcelFile
{
    public const string TemplateFileName = "نموذج المنتجات.xlsx";
    public const string RejectedFileName = "المنتجات المرفوضة.xlsx";
    /// <summary>
    /// Name of the second sheet, which is added right after the products sheet on every build.
    /// </summary>
    public const string HelpSheetName = "طريقة التعبئة";
    /// <summary>
    /// This sheet exists only when at least one non-blank category was passed in.
    /// </summary>
    public const string CategoriesSheetName = "التصنيفات";

    /// <summary>A file this big is never a products sheet — corruption or the wrong document.</summary>
    public const long MaxFileBytes = 30L << 20;

    /// <summary>Data rows read from one sheet; a sheet with more is marked truncated.</summary>
    internal const int RowReadLimit = 20050;

    /// <summary>
    /// Barcode digits, error text and stringified cell values are formatted with this, so the
    /// output does not change with the machine's regional settings.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Also used as the font colour of the help sheet's required markers and of its rejects
    /// heading, so changing it changes all three.
    /// </summary>
    static readonly XLColor RequiredFill = XLColor.FromHtml("#C62828");
    static readonly XLColor OptionalFill = XLColor.FromHtml("#E2E8F0");
    static readonly XLColor HeaderBorder = XLColor.FromHtml("#94A3B8");
    static readonly XLColor ReasonFill = XLColor.FromHtml("#FEE2E2");
    /// <summary>
    /// Also the fill of the rejection-reason header cell, with white text.
    /// </summary>
    static readonly XLColor ReasonText = XLColor.FromHtml("#991B1B");

    /// <summary>What the programme refuses, as listed on the help sheet.</summary>
    internal static readonly string[] RejectRules =
    {
        "خانةٌ إجبارية فارغة: اسم المنتج · سعر الشراء · سعر البيع.",
        "سعرٌ ليس رقماً أو صفر، أو سعر بيعٍ أقل من سعر الشراء.",
        "باركودٌ موجودٌ في المخزون، أو مكرّرٌ في الملف.",
        "اسمٌ موجودٌ في المخزون، أو مكرّرٌ في الملف.",
        "تعبئةٌ صفر أو فيها كسر — الفارغة و1 تعنيان أنه يُباع بالقطعة وحدها.",
        "كميةٌ سالبة — الفارغة تُحسب صفراً."
    };

    /// <summary>The empty template, its category dropdown filled from <paramref name="categories"/>.</summary>
    public static byte[] TemplateBytes(IEnumerable<string> categories) => Build(categories, null);

    /// <summary>
    /// The rejected rows, each in the shape it was read in plus its own reason — the seller
    /// fixes them and uploads this very file again, so an amount stays an amount and a barcode
    /// keeps its leading zero.
    /// </summary>
    public static byte[] RejectedBytes(IEnumerable<string> categories,
        IReadOnlyList<ImportRejectedRow> rejected) => Build(categories, rejected);

    /// <summary>
    /// File.WriteAllBytes replaces any file already at the path.
    /// </summary>
    public static void Save(string path, byte[] bytes) => File.WriteAllBytes(path, bytes);

    static byte[] Build(IEnumerable<string> categories, IReadOnlyList<ImportRejectedRow>? rejected)
    {
        // Categories are trimmed, null and blank entries are dropped, and exact duplicates are
        // removed with the default ordinal comparer, keeping first-seen order. For example ["
        // Drinks", "Drinks", null, ""] becomes ["Drinks"].
        List<string> cats = categories.Select(c => (c ?? "").Trim()).Where(c => c.Length > 0).Distinct().ToList();
        var cols = ProductImportColumns.All;
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("المنتجات");
        var help = wb.Worksheets.Add(HelpSheetName);
        IXLRange? catSource = null;
        // With no categories there is no source range, and AddRule falls back to a length limit
        // for the category column.
        if (cats.Count > 0)
        {
            var catsSheet = wb.Worksheets.Add(CategoriesSheetName);
            for (int i = 0; i < cats.Count; i++)
                catsSheet.Cell(i + 1, 1).Value = cats[i];
            // One category per row in column A, so three categories give A1:A3, the list the
            // dropdown reads.
            catSource = catsSheet.Range(1, 1, cats.Count, 1);
            // Any non-Visible sheet counts as hidden in ReadSheets, so when this file is uploaded
            // again the category list is listed but its rows are never read as products.
            catsSheet.Visibility = XLWorksheetVisibility.VeryHidden;
        }

        ws.RightToLeft = true;
        for (int i = 0; i < cols.Count; i++)
        {
            int col = i + 1;
            var hdrCell = ws.Cell(1, col);
            hdrCell.Value = ProductImportColumns.TemplateHeader(cols[i]);
            StyleHeader(hdrCell, cols[i].Required ? RequiredFill : OptionalFill,
                cols[i].Required ? XLColor.White : XLColor.FromHtml("#1E293B"));
            ws.Column(col).Width = WidthOf(cols[i].Key);
            // Each rule covers rows 2 to 20001, which is 20,000 data rows under the header. Rows
            // below that carry no validation.
            AddRule(ws.Range(2, col, 20001, col), cols[i], catSource);
        }
        // Text format on the whole Barcode column keeps leading zeros that a seller types. Index
        // throws if Barcode is missing from ProductImportColumns.All.
        ws.Column(Index(ImportColumn.Barcode)).Style.NumberFormat.Format = "@";
        ws.Row(1).Height = 34;
        ws.SheetView.FreezeRows(1);

        // Rejected rows go in only after the rules and the text format are in place, so the
        // products sheet is fully laid out before values land in it.
        if (rejected is not null) WriteRejectedRows(ws, cols, rejected);
        WriteHelp(help, cols, rejected is not null);
        // The help sheet is added after the products sheet. These two calls make the file open on
        // the products sheet with the first data cell selected.
        ws.SetTabActive();
        ws.Cell(2, 1).SetActive();

        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    static void WriteRejectedRows(IXLWorksheet ws, IReadOnlyList<ImportColumnInfo> cols,
        IReadOnlyList<ImportRejectedRow> rejected)
    {
        // The reason column sits just after the last import column. With seven import columns, for
        // example, it is column 8.
        int reasonCol = cols.Count + 1;
        var hdr = ws.Cell(1, reasonCol);
        hdr.Value = "سبب الرفض";
        StyleHeader(hdr, ReasonText, XLColor.White);
        ws.Column(reasonCol).Width = 70;

        for (int i = 0; i < rejected.Count; i++)
        {
            // Rejected rows are packed from row 2 in list order. The line number they had in the
            // uploaded file survives only in the reason text.
            int r = i + 2;
            var row = rejected[i].Row;
            for (int c = 0; c < cols.Count; c++)
            {
                // A column the row has no raw cell for is treated as blank, and WriteBack writes
                // nothing for a blank.
                var raw = row.Raw.TryGetValue(cols[c].Key, out var cell) ? cell : ImportCell.Blank;
                WriteBack(ws.Cell(r, c + 1), raw, cols[c].Key == ImportColumn.Barcode);
            }
            var reason = ws.Cell(r, reasonCol);
            reason.Value = $"السطر {rejected[i].Line} في الملف المرفوع: {rejected[i].Text}";
            reason.Style.Font.FontColor = ReasonText;
            reason.Style.Fill.BackgroundColor = ReasonFill;
            reason.Style.Alignment.WrapText = true;
            reason.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
        }
    }

    /// <summary>
    /// Reverses ToCell and WithShownZeros so a cell goes back in the shape it was read in. The
    /// barcode flag decides whether a number is written as text.
    /// </summary>
    static void WriteBack(IXLCell cell, ImportCell raw, bool barcode)
    {
        switch (raw.Kind)
        {
            case ImportCellKind.Blank:
                return;
            case ImportCellKind.Number:
                // A barcode that kept its shown digits (for example "00123" from WithShownZeros)
                // is written as that text. Any other whole barcode from 0 up to but not including
                // 1e15 is written as plain digits, so 4006381333931.0 becomes "4006381333931".
                // Every other number stays a number.
                if (barcode && raw.Text.Length > 0) cell.Value = raw.Text;
                else if (barcode && raw.Number >= 0 && raw.Number < 1e15 && Math.Floor(raw.Number) == raw.Number)
                    cell.Value = ((long)raw.Number).ToString(Inv);
                else cell.Value = raw.Number;
                return;
            case ImportCellKind.Date:
                // A serial of 1 or more is a date and is written as a date shown year-month-day.
                // Anything below 1 is a time of day, so 0.5 becomes a 12-hour TimeSpan. A negative
                // value is clamped to zero.
                if (raw.Number >= 1) { cell.Value = DateTime.FromOADate(raw.Number); cell.Style.DateFormat.Format = "yyyy-mm-dd"; }
                else cell.Value = TimeSpan.FromDays(Math.Max(0.0, raw.Number));
                return;
            case ImportCellKind.Error:
                cell.Value = ErrorValue(raw.Text); // the shop sees the error it left, not a string
                return;
            default:
                // Every other kind, text included, is written as its Text.
                cell.Value = raw.Text;
                return;
        }
    }

    /// <summary>
    /// The text is trimmed and upper-cased before matching, so " #div/0! " maps to DivisionByZero.
    /// Any text not listed, "#N/A" included, becomes NoValueAvailable.
    /// </summary>
    static XLError ErrorValue(string text) => text.Trim().ToUpperInvariant() switch
    {
        "#DIV/0!" => XLError.DivisionByZero,
        "#VALUE!" => XLError.IncompatibleValue,
        "#REF!" => XLError.CellReference,
        "#NAME?" => XLError.NameNotRecognized,
        "#NUM!" => XLError.NumberInvalid,
        "#NULL!" => XLError.NullValue,
        _ => XLError.NoValueAvailable,
    };

    /// <summary>
    /// Lays out the help sheet top to bottom with a running row counter, merging wide text across
    /// its four columns. With seven import columns, for example: title in row 1, intro in row 2,
    /// table header in row 4, one row per column in rows 5–11, the rejects heading in row 13, the
    /// six RejectRules in rows 14–19 and the closing note in row 21.
    /// </summary>
    static void WriteHelp(IXLWorksheet help, IReadOnlyList<ImportColumnInfo> cols, bool rejectedFile)
    {
        help.RightToLeft = true;
        help.Column(1).Width = 18;
        help.Column(2).Width = 11;
        help.Column(3).Width = 72;
        help.Column(4).Width = 22;
        int row = 1;
        var title = help.Cell(row, 1);
        title.Value = rejectedFile ? "ملف المنتجات المرفوضة — صحّحها ثم ارفع هذا الملف"
                                   : "طريقة تعبئة ملف المنتجات";
        title.Style.Font.Bold = true;
        title.Style.Font.FontSize = 16;
        help.Range(row, 1, row, 4).Merge();
        row++;
        var intro = help.Cell(row, 1);
        intro.Value = rejectedFile
            ? "هذه السطور لم تُضف إلى المخزون. صحّح كل سطرٍ في ورقة «المنتجات» بحسب عمود «سبب الرفض» ثم ارفع هذا الملف نفسه — عمود «سبب الرفض» يُتجاهل عند الرفع."
            : "اكتب كل منتجٍ في سطرٍ واحد في ورقة «المنتجات» تحت العناوين، ولا تغيّر العناوين. الأعمدة الحمراء إجبارية والرمادية اختيارية.";
        intro.Style.Alignment.WrapText = true;
        help.Range(row, 1, row, 4).Merge();
        help.Row(row).Height = 36;
        // Skips one row to leave a blank line before the column table.
        row += 2;

        string[] heads = { "العمود", "إجباري؟", "ماذا تكتب فيه", "مثال" };
        for (int i = 0; i < heads.Length; i++)
        {
            var cell = help.Cell(row, i + 1);
            cell.Value = heads[i];
            StyleHeader(cell, XLColor.FromHtml("#1E3A8A"), XLColor.White);
        }
        row++;
        // One row per import column, in the same order as the products sheet.
        foreach (var info in cols)
        {
            help.Cell(row, 1).Value = info.Header;
            help.Cell(row, 1).Style.Font.Bold = true;
            var marker = help.Cell(row, 2);
            marker.Value = info.Required ? "إجباري" : "اختياري";
            marker.Style.Font.FontColor = info.Required ? RequiredFill : XLColor.FromHtml("#475569");
            marker.Style.Font.Bold = info.Required;
            help.Cell(row, 3).Value = info.Hint;
            help.Cell(row, 3).Style.Alignment.WrapText = true;
            help.Cell(row, 4).Value = info.Example;
            row++;
        }

        // Leaves a blank row before the list of refusals.
        row++;
        var rejects = help.Cell(row, 1);
        rejects.Value = "ما لا يقبله البرنامج (يُرفض السطر ويُذكر سببه، ولا يُضاف إلى المخزون):";
        rejects.Style.Font.Bold = true;
        rejects.Style.Font.FontColor = RequiredFill;
        help.Range(row, 1, row, 4).Merge();
        row++;
        foreach (string line in RejectRules)
        {
            help.Cell(row, 1).Value = "• " + line;
            help.Range(row, 1, row, 4).Merge();
            row++;
        }
        row++;
        var note = help.Cell(row, 1);
        note.Value = "بعد الرفع يعرض البرنامج كل سطرٍ ومشكلته قبل أن يُضيف شيئاً. السليمة تُضاف بزرّ، والمرفوضة تحفظها في ملفٍ تصحّحه وترفعه وحده.";
        note.Style.Alignment.WrapText = true;
        help.Range(row, 1, row, 4).Merge();
        help.Row(row).Height = 36;
    }

    /// <summary>
    /// Shared by the template headers, the reason header and the help table header, so all of them
    /// have the same look apart from their colours.
    /// </summary>
    static void StyleHeader(IXLCell cell, XLColor fill, XLColor text)
    {
        cell.Style.Fill.BackgroundColor = fill;
        cell.Style.Font.FontColor = text;
        cell.Style.Font.Bold = true;
        cell.Style.Font.FontSize = 12;
        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        cell.Style.Alignment.WrapText = true;
        cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        cell.Style.Border.OutsideBorderColor = HeaderBorder;
    }

    /// <summary>
    /// Returns the 1-based sheet column of a key, which is its position in ProductImportColumns.All
    /// plus one. It throws for a key that is not listed.
    /// </summary>
    static int Index(ImportColumn key)
    {
        for (int i = 0; i < ProductImportColumns.All.Count; i++)
            if (ProductImportColumns.All[i].Key == key) return i + 1;
        throw new ArgumentOutOfRangeException(nameof(key));
    }

    /// <summary>
    /// Any key not named here, prices and quantities included, gets width 16.
    /// </summary>
    static double WidthOf(ImportColumn key) => key switch
    {
        ImportColumn.Barcode => 20,
        ImportColumn.Name => 38,
        ImportColumn.Category => 22,
        _ => 16,
    };

    /// <summary>
    /// The column's validation rule down to the template's last row: a dropdown for the
    /// category when there are categories, limits for the rest. Blanks are allowed.
    /// </summary>
    static void AddRule(IXLRange range, ImportColumnInfo c, IXLRange? categories)
    {
        // Only Barcode, Name, the two prices, Packaging and Quantity have their own cases. The
        // default branch covers Category and any other key.
        var dv = range.CreateDataValidation();
        string detail;
        switch (c.Key)
        {
            case ImportColumn.Barcode:
                dv.TextLength.EqualOrLessThan(50);
                detail = "الباركود لا يزيد عن 50 خانة.";
                break;
            case ImportColumn.Name:
                dv.TextLength.Between(2, 200);
                detail = "اسم المنتج من حرفين إلى 200 حرف.";
                break;
            case ImportColumn.PurchasePrice:
                dv.Decimal.GreaterThan(0);
                detail = "سعر شراء القطعة رقمٌ أكبر من صفر.";
                break;
            case ImportColumn.SalePrice:
                dv.Decimal.GreaterThan(0);
                detail = "سعر بيع القطعة رقمٌ أكبر من صفر — ولا يقلّ عن سعر الشراء.";
                break;
            case ImportColumn.Packaging:
                // This rule allows 1, while the detail text asks for 2 or more or a blank. Both
                // describe selling by the piece, since the help sheet's rules treat blank and 1
                // alike.
                dv.WholeNumber.Between(1, ProductImportColumns.MaxPackUnits);
                detail = "التعبئة عدد قطعٍ صحيح (2 فأكثر) — أو اتركها فارغة إن كان يُباع بالقطعة وحدها.";
                break;
            case ImportColumn.Quantity:
                dv.Decimal.EqualOrGreaterThan(0);
                detail = "الكمية رقمٌ لا يقلّ عن صفر — أو اتركها فارغة.";
                break;
            default:
                // With categories, the rule is an in-cell dropdown over the hidden sheet's range.
                // Without them, only the 100-character limit applies.
                if (categories is not null) dv.List(categories, true);
                else dv.TextLength.EqualOrLessThan(100);
                detail = "التصنيف لا يزيد عن 100 حرف.";
                break;
        }
        // Empty cells always pass, so optional columns can be left blank and rows can be cleared.
        dv.IgnoreBlanks = true;
        dv.ShowInputMessage = true;
        dv.InputTitle = Clip(ProductImportColumns.TemplateHeader(c), 32);
        dv.InputMessage = Clip(c.Hint, 250);
        // Stop style refuses the entry rather than only warning about it.
        dv.ErrorStyle = XLErrorStyle.Stop;
        dv.ErrorTitle = Clip(c.Header, 32);
        dv.ErrorMessage = Clip(detail, 220);
        // With a category list the detail text about 100 characters is never shown, because the
        // error message is switched off for that case.
        dv.ShowErrorMessage = c.Key != ImportColumn.Category || categories is null; // never fight the list control's own notice
    }

    /// <summary>
    /// Cuts to the first max characters. For example Clip("abcdef", 4) returns "abcd".
    /// </summary>
    static string Clip(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>Opens the chosen file and turns it into rows the programme can be built from.</summary>
    public static ImportFileRead Read(string path)
    {
        // The extension is lowercased first, so ".XLSX" is accepted. The legacy, text and unknown
        // formats each get their own message before the file is ever opened.
        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension == ".xls")
            return Fail("هذا ملف Excel بالصيغة القديمة (xls). افتحه في Excel واحفظه من «حفظ باسم» بنوع «مصنّف Excel» (xlsx) ثم ارفعه.");
        if (extension is ".csv" or ".txt")
            return Fail("هذا ملفٌ نصّي (csv) لا ملف Excel. افتحه في Excel واحفظه من «حفظ باسم» بنوع «مصنّف Excel» (xlsx) ثم ارفعه.");
        if (extension is not (".xlsx" or ".xlsm"))
            return Fail("ارفع ملف Excel بصيغة xlsx — نزّل النموذج واملأه ثم ارفعه.");
        byte[] bytes;
        try
        {
            // Share the file with Excel itself: a sheet left open in Excel must not block the import.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // A zero-length file is refused here, before any workbook parsing.
            if (stream.Length == 0) return Fail("الملف فارغ — احفظه في Excel ثم ارفعه من جديد.");
            // The limit is 30 << 20 = 31,457,280 bytes. Sizes are shown in whole megabytes by
            // integer division, so a 45.9 MB file reports 45 against a limit of 30.
            if (stream.Length > MaxFileBytes)
                return Fail($"الملف كبيرٌ جدّاً ({stream.Length / (1L << 20):N0} ميغابايت) والحدّ {MaxFileBytes / (1L << 20):N0} — هل هو ملف المنتجات؟");
            // The size check above keeps the length within 30 MB, so the cast to an array length
            // fits.
            bytes = new byte[stream.Length]; // one read of the picked file, then the workbook is opened as a snapshot
            stream.ReadExactly(bytes);
        }
        catch (FileNotFoundException) { return Fail("الملف غير موجود — ربما نُقل أو حُذف. اختره من جديد."); }
        catch (DirectoryNotFoundException) { return Fail("الملف غير موجود — ربما نُقل أو حُذف. اختره من جديد."); }
        catch (UnauthorizedAccessException) { return Fail("لا يُسمح بفتح هذا الملف — انسخه إلى سطح المكتب ثم ارفعه من هناك."); }
        catch (IOException) { return Fail("الملف مقفلٌ في برنامجٍ آخر — أغلقه ثم أعد المحاولة."); }
        // The stream is closed by now, so the file is released before any parsing starts.
        return Read(bytes);
    }

    /// <summary>Opens the workbook held in <paramref name="bytes"/> and hands its sheets to the rules.</summary>
    public static ImportFileRead Read(byte[] bytes)
    {
        List<ImportSheet> sheets;
        try
        {
            // Any exception from opening the workbook or reading its sheets becomes the single
            // generic message. ProductImportRules.Read runs outside the try, so its exceptions are
            // not caught here.
            using var ms = new MemoryStream(bytes, writable: false);
            using var wb = new XLWorkbook(ms);
            sheets = ReadSheets(wb);
        }
        catch (Exception)
        {
            return Fail("تعذّرت قراءة الملف — تأكّد أنه ملف Excel (xlsx) سليم وغير محميٍّ بكلمة سرّ، ثم احفظه في Excel وارفعه من جديد.");
        }
        return ProductImportRules.Read(sheets);
    }

    /// <summary>
    /// Every sheet of the workbook in the shape the rules take. A hidden sheet is listed but its
    /// rows are not read. A sheet with more than <see cref="RowReadLimit"/> non-empty rows is
    /// marked truncated; otherwise its merged ranges are marked. Hidden columns holding data are
    /// recorded.
    /// </summary>
    internal static List<ImportSheet> ReadSheets(XLWorkbook wb)
    {
        // Rows are keyed by their real sheet row number and cells by their 1-based column number,
        // so the rules can report exact positions.
        var sheets = new List<ImportSheet>();
        foreach (var ws in wb.Worksheets)
        {
            // Both Hidden and VeryHidden count as hidden.
            bool hidden = ws.Visibility != XLWorksheetVisibility.Visible;
            var rows = new List<ImportSheetRow>();
            var hiddenColumns = new HashSet<int>();
            bool truncated = false;
            if (!hidden)
            {
                // NormalFormats also visits rows that only carry formatting. Their cells read as
                // blank, so such rows are dropped below.
                foreach (IXLRow xlRow in ws.RowsUsed(XLCellsUsedOptions.NormalFormats))
                {
                    var sheetRow = new ImportSheetRow { Number = xlRow.RowNumber(), Hidden = xlRow.IsHidden };
                    foreach (IXLCell cell in xlRow.CellsUsed(XLCellsUsedOptions.NormalFormats))
                    {
                        // Formulas go through FormulaCell. Every other cell is converted from its
                        // value.
                        ImportCell v = cell.HasFormula ? FormulaCell(cell) : ToCell(cell.Value);
                        if (v.Kind == ImportCellKind.Number) v = WithShownZeros(cell, v);
                        // Blank results are never stored, so an empty Cells means the row had no
                        // data.
                        if (!v.IsBlank) sheetRow.Cells[cell.Address.ColumnNumber] = v;
                    }
                    // Empty rows are skipped before the limit check, so they never count toward
                    // RowReadLimit. The 20,051st non-empty row sets truncated and stops the read,
                    // which leaves exactly 20,050 rows.
                    if (sheetRow.Cells.Count == 0) continue;
                    if (rows.Count >= RowReadLimit) { truncated = true; break; }
                    rows.Add(sheetRow);
                }
                // A truncated sheet gets no merge markers, because its rows are incomplete.
                if (!truncated) MarkMerged(ws, rows);
                // Runs after MarkMerged, so columns that hold only merge markers count too. A
                // hidden column holding no data is not recorded.
                foreach (int column in rows.SelectMany(r => r.Cells.Keys).Distinct())
                    if (ws.Column(column).IsHidden) hiddenColumns.Add(column);
            }
            var sheet = new ImportSheet
            {
                Name = ws.Name,
                Hidden = hidden,
                Truncated = truncated,
                HiddenColumns = hiddenColumns,
            };
            sheet.Rows.AddRange(rows);
            sheets.Add(sheet);
        }
        return sheets;
    }

    /// <summary>
    /// A totals-row formula (<see cref="IsTotalsFormula"/>) is refused. Otherwise the value the
    /// file cached is used; failing that the formula is evaluated, and one that cannot be is
    /// read as an error.
    /// </summary>
    static ImportCell FormulaCell(IXLCell cell)
    {
        // The totals check runs first, so a totals row is refused even when it has a cached value.
        if (IsTotalsFormula(cell.FormulaA1))
            return ImportCell.Err("مجموعُ سطورٍ أخرى (سطر المجموع) — لا يُضاف صنفاً؛ احذفه من الملف");
        XLCellValue cached = cell.CachedValue;
        // The value cached in the file wins. Evaluating the formula is the fallback, and it can
        // throw for a formula that cannot be evaluated.
        if (cached.Type != XLDataType.Blank) return ToCell(cached);
        try { return ToCell(cell.Value); }
        catch { return ImportCell.Err("صيغةٌ لم تُحسب — افتح الملف في Excel واحفظه ثم ارفعه"); }
    }

    // ----- Totals-row detection -------------
    static readonly Regex AggregateCall = new(
        @"\b(SUM|SUMIF|SUMIFS|SUMPRODUCT|SUBTOTAL|AGGREGATE|AVERAGE|AVERAGEA|AVERAGEIF|AVERAGEIFS|" +
        @"COUNT|COUNTA|COUNTIF|COUNTIFS|MAX|MAXA|MIN|MINA|PRODUCT)\s*\(",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Captures the two row numbers of an A1-style range, with or without $ signs.
    /// </summary>
    static readonly Regex CellRange = new(
        @"\$?[A-Z]{1,3}\$?(\d+)\s*:\s*\$?[A-Z]{1,3}\$?(\d+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a column span such as B:B or $A:$C. It must not come after a letter, digit,
    /// underscore, $ or !, and must not be followed by a letter, digit, underscore or "(".
    /// </summary>
    static readonly Regex WholeColumns = new(
        @"(?<![A-Z0-9_$!])\$?[A-Z]{1,3}\s*:\s*\$?[A-Z]{1,3}(?![A-Z0-9_(])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // A totals row aggregates other rows: an aggregate call over a range that spans more than
    // one row, or over whole columns, is one.
    internal static bool IsTotalsFormula(string? formula)
    {
        // Without an aggregate call there is nothing to total. Worked cases: "=SUM(D2:D40)"
        // compares rows "2" and "40", which differ, so true. "=SUM(C5:F5)" has the same row on
        // both ends and no column span, so false. "=SUM(B:B)" is true. "=B2*C2" is false.
        if (string.IsNullOrEmpty(formula) || !AggregateCall.IsMatch(formula)) return false;
        foreach (Match m in CellRange.Matches(formula))
            if (m.Groups[1].Value != m.Groups[2].Value) return true;
        // Ranges already judged are removed first, so only the remaining text is searched for
        // whole-column spans.
        return WholeColumns.IsMatch(CellRange.Replace(formula, string.Empty));
    }

    /// <summary>
    /// A whole number shown with leading zeros by a format made only of zeros (such as 00000)
    /// keeps the digits the cell shows, so a code's leading zeros survive.
    /// </summary>
    static ImportCell WithShownZeros(IXLCell cell, ImportCell v)
    {
        // Applies only to whole numbers from 1 up to but not including 1e15. Zero, fractions and
        // larger values are returned unchanged.
        if (v.Number < 1 || v.Number >= 1e15 || Math.Floor(v.Number) != v.Number) return v;
        string format = cell.Style.NumberFormat.Format;
        // The format must be at least two characters and nothing but zeros. "General", "0" and
        // "0.00" all fail this test.
        if (format.Length < 2 || format.Any(ch => ch != '0')) return v;
        string shown = cell.GetFormattedString();
        // For example, 123 under the format "00000" shows as "00123", which starts with 0 and is
        // all ASCII digits. The cell keeps 123 and remembers "00123".
        if (shown.Length <= 1 || shown[0] != '0' || !shown.All(char.IsAsciiDigit)) return v;
        return ImportCell.NumShown(v.Number, shown);
    }

    /// <summary>
    /// A range merged over several cells reads as its TOP-LEFT value; every other cell of the
    /// range is overlaid with a marker naming the merge, so the rules can report it. Rows the
    /// merge reaches that held no data are added, and the rows are kept in sheet order.
    /// </summary>
    static void MarkMerged(IXLWorksheet ws, List<ImportSheetRow> rows)
    {
        // Only rows already read are indexed here. Each row number appears once, which the
        // dictionary relies on.
        var byNumber = rows.ToDictionary(r => r.Number);
        bool grew = false;
        foreach (IXLRange merged in ws.MergedRanges)
        {
            IXLCell first = merged.FirstCell();
            // Merges whose top-left cell is blank are skipped, and their cells stay as they were
            // read.
            ImportCell value = first.HasFormula ? FormulaCell(first) : ToCell(first.Value);
            if (value.IsBlank) continue;
            int top = merged.RangeAddress.FirstAddress.RowNumber;
            int bottom = merged.RangeAddress.LastAddress.RowNumber;
            int left = merged.RangeAddress.FirstAddress.ColumnNumber;
            int right = merged.RangeAddress.LastAddress.ColumnNumber;
            // A merge spanning several rows names its top row. A merge inside one row names its
            // top-left cell, for example C2 for C2:E2. Master is the top row in both cases.
            ImportCell marker = ImportCell.Merged(bottom > top
                    ? $"مدموجة مع السطر {top} — افصل الدمج واكتب القيمة في كل سطر"
                    : $"مدموجة مع الخانة {ProductImportRules.ColumnLetter(left)}{top} — افصل الدمج واكتب كل قيمةٍ في عمودها",
                master: top);
            for (int r = top; r <= bottom; r++)
            {
                if (!byNumber.TryGetValue(r, out var sheetRow))
                {
                    sheetRow = new ImportSheetRow { Number = r, Hidden = ws.Row(r).IsHidden };
                    byNumber[r] = sheetRow;
                    rows.Add(sheetRow);
                    grew = true;
                }
                // Every cell except the top-left one is overwritten with the marker, even if a
                // value was read there. For A2:A4, cells A3 and A4 get the marker and A2 keeps its
                // value.
                for (int c = left; c <= right; c++)
                    if (r != top || c != left) sheetRow.Cells[c] = marker;
            }
        }
        // Added rows were appended at the end, so the list is re-sorted by row number, but only
        // when something was added.
        if (grew) rows.Sort((a, b) => a.Number.CompareTo(b.Number));
    }

    /// <summary>A worksheet cell's value as the rules see it.</summary>
    internal static ImportCell ToCell(XLCellValue v) => v.Type switch
    {
        XLDataType.Blank => ImportCell.Blank,
        XLDataType.Number => ImportCell.Num(v.GetNumber()),
        XLDataType.Text => ImportCell.Str(v.GetText()),
        XLDataType.Boolean => ImportCell.Str(v.GetBoolean() ? "TRUE" : "FALSE"),
        XLDataType.DateTime => ImportCell.DateText(v.GetDateTime().ToString("yyyy-MM-dd", Inv), v.GetDateTime().ToOADate()),
        XLDataType.TimeSpan => ImportCell.DateText(v.GetTimeSpan().ToString(), v.GetTimeSpan().TotalDays),
        XLDataType.Error => ImportCell.Err(v.ToString(Inv)),
        _ => ImportCell.Str(v.ToString(Inv)),
    };

    /// <summary>
    /// The result carries only the message, with no sheets.
    /// </summary>
    static ImportFileRead Fail(string message) => new() { FileError = message };
}
