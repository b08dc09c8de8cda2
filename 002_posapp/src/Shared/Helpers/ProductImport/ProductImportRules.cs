/*
 * Turns sheets already read into ImportSheet and ImportCell values into checked product rows, or
 * into a single file-level rejection message. Read picks the sheet to use: a visible sheet named
 * ProductsSheetName is used alone, and otherwise every visible sheet is tried. It also finds the
 * header row. ReadUnder then maps the header titles to template columns and rejects the whole file
 * for missing, unknown, duplicated or untitled columns, or for hidden columns that hold data. It
 * hands each non-blank row to ParseRow, which reads every field through ReadBarcode, ReadNumber
 * and ReadPrice and appends messages to the row's error list instead of throwing.
 * MarkDuplicatesInFile runs last, over the finished list, adding errors that compare rows with one
 * another.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using pos_app.Screens.Inventory.Dialogs;

namespace pos_app.Shared.Helpers.ProductImport;

/// <summary>
/// قواعد قراءة ورقة «إدخال منتجات» ومطابقتها للنموذج: عمودُ الباركود وعمودُ
/// اسم المنتج إلزاميان. الملفّاتُ التي لا تطابق النموذج <b>تُرفض ولا تُترجم</b>.
///
/// كلُّ ما هنا <b>خالصٌ</b>: لا ملفَّ ولا قاعدةَ بيانات — يعمل على
/// <see cref="ImportSheet"/> و<see cref="ImportCell"/> فقط.
/// </summary>
public static class ProductImportRules
{
    // ═══════════════════ الباركود ═══════════════════

    private const string LostDigits =
        "«الباركود» طويل فحوّله Excel إلى رقمٍ وضاعت خاناته الأخيرة — " +
        "اجعل العمود «نصّاً» واكتبه من جديد";
    /// <summary>الورقة التي إن وُجدت ظاهرةً قرّر ما فيها كلَّ ما في الملف.</summary>
    public const string ProductsSheetName = "المنتجات";

    // ───────── حدودٌ كما في النموذج ─────────

    /// <summary>سقفُ عدد المنتجات في الملف الواحد.</summary>
    public const int MaxRows = 20000;

    /// <summary>كم صفّاً نقرأه بحثاً عن العناوين.</summary>
    private const int HeaderSearchRows = 10;
    /// <summary>سقفٌ عمليٌّ للكمية والسعر.</summary>
    private const double MaxQuantity = 1_000_000_000;

    private const decimal MaxMoney = 1_000_000_000m;

    /// <summary>
    /// Invariant formatting keeps numbers in messages and barcodes independent of the machine's
    /// culture, so 70.5 always prints with a dot.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>نداءٌ واحد لكلِّ إصلاحٍ في الباب: من هنا.</summary>
    public const string FixHint =
        "نزّل النموذج من جديد وانسخ منتجاتك تحت عناوينه كما هي.";

    /// <summary>سببُ الخطأ للصفّ المخفيّ.</summary>
    public const string HiddenRowReason =
        "السطر مخفيّ في Excel (بالإخفاء أو بالتصفية) فلا تراه — أظهره وراجعه ثم ارفعه، " +
        "أو احذفه من الملف";

    /// <summary>
    /// Returns the barcode text, or empty with no error for a blank cell or zero, or empty after
    /// adding one message to errors; callers tell these apart only through the error list.
    /// </summary>
    internal static string ReadBarcode(ImportCell c, List<string> errors)
    {
        switch (c.Kind)
        {
            case ImportCellKind.Blank:
                return string.Empty;
            case ImportCellKind.Error:
                errors.Add(CellError("الباركود", c));
                return string.Empty;
            case ImportCellKind.Date:
                errors.Add("«الباركود» حوّله Excel إلى تاريخ «" + Show(c) + "» — اجعل العمود «نصّاً» واكتبه من جديد");
                return string.Empty;

            case ImportCellKind.Number:
                // Negative or fractional numbers such as 123.5 are rejected before any conversion
                // to long.
                if (c.Number < 0 || Math.Floor(c.Number) != c.Number)
                {
                    errors.Add($"«الباركود» ليس رقماً صحيحاً: «{Show(c)}»");
                    return string.Empty;
                }
                // Excel keeps 15 significant digits, so any number from 1e15 (16 digits) upward
                // may already have lost its last digits and is refused.
                if (c.Number >= 1e15)
                {
                    errors.Add(LostDigits);
                    return string.Empty;
                }
                // A numeric zero counts as no barcode, the same as a blank cell.
                if (c.Number == 0) return string.Empty;
                // The cast is exact because the value is below 1e15. Example: number 12345 shown
                // as "0012345" gives "0012345", since the text is longer, all digits and equals
                // "12345" once the leading zeros are trimmed; text such as "12,345" fails the
                // digit test and yields "12345".
                var fromNumber = ((long)c.Number).ToString(Inv);
                // نصُّ الخلية يحفظ الأصفار البادئة إن كان هو الرقم نفسه.
                return c.Text.Length > fromNumber.Length
                       && c.Text.All(char.IsAsciiDigit)
                       && c.Text.TrimStart('0') == fromNumber
                    ? c.Text
                    : fromNumber;

            default:
                // بلا مسافاتٍ ولا حروف تنسيق، والأرقامُ العربية والفارسية لاتينيّة.
                var fromText = new StringBuilder();
                foreach (var ch in c.Text)
                {
                    // Whitespace and Unicode format characters are removed anywhere in the text,
                    // so "628 123" becomes "628123".
                    if (char.IsWhiteSpace(ch) || char.GetUnicodeCategory(ch) == UnicodeCategory.Format) continue;
                    fromText.Append(ch is >= '\u0660' and <= '\u0669' ? (char)('0' + (ch - '\u0660'))
                               : ch is >= '\u06F0' and <= '\u06F9' ? (char)('0' + (ch - '\u06F0'))
                               : ch);
                }
                var text = fromText.ToString();
                // Catches a digit run followed by only zeros after a dot, comma or Arabic decimal
                // separator, e.g. "6281234.00" becomes "6281234".
                var sci = Regex.Match(text, @"^(\d+)[.,٫]0+$");
                if (sci.Success)
                {
                    text = sci.Groups[1].Value;
                    // Applies the same limit as the number branch: 16 or more significant digits
                    // after the leading zeros are trimmed is rejected.
                    if (text.TrimStart('0').Length >= 16) { errors.Add(LostDigits); return string.Empty; }
                }
                // Text made only of zeros, such as "000", means no barcode.
                if (text.Length > 0 && text.All(ch => ch == '0')) return string.Empty;
                // Scientific text such as "6.28E+12" is refused. The checks run in order and only
                // the first one that fails is reported.
                if (Regex.IsMatch(text, @"^\d+([.,٫]\d+)?[eE][+]?\d+$"))
                    errors.Add("«الباركود» مكتوبٌ بصيغة Excel المختصرة «" + text + "» فضاعت خاناته — اكتبه كاملاً");
                else if (text.Length > 50)
                    errors.Add("«الباركود» أطول من 50 حرفاً");
                else if (DeadBarcode.IsDead(text))
                    errors.Add("«الباركود» بصيغة صنفٍ محذوف — اكتب الباركود الأصلي");
                else return text;
                // Reached only after one of the error branches above has added its message.
                return string.Empty;
        }
    }

    // ═══════════════════ الأسعار والسطور ═══════════════════

    private static decimal ReadPrice(ImportCell c, string label, List<string> errors)
    {
        // ReadNumber has already recorded why the cell is blank or not numeric; 0 is the failure
        // value every caller checks for.
        if (ReadNumber(c, label, errors, required: true) is not { } n)
            return 0m;
        if (n <= 0) { errors.Add($"«{label}» يجب أن يكون أكبر من صفر"); return 0m; }
        // This limit is written as a literal here, not taken from a constant.
        if (n > 1_000_000_000) { errors.Add($"«{label}» رقمٌ كبيرٌ جدّاً"); return 0m; }
        // Money rounds to three decimals, away from zero.
        var m = Money(n);
        // Example: 0.0005 rounds to 0.001 and is accepted, while 0.0004 rounds to 0 and gets the
        // message below.
        if (m > 0) return m;
        errors.Add($"«{label}» «{Show(c)}» يصير صفراً عند حفظه بثلاث منازل — أصغر سعرٍ 0.001");
        return 0m;
    }

    /// <summary>رسالةُ خانةٍ فيها خطأٌ من Excel.</summary>
    private static string CellError(string label, ImportCell c)
        => c.Text.StartsWith('#')
            ? $"خانة «{label}» فيها خطأٌ من Excel ({c.Text})"
            : $"خانة «{label}»: {c.Text}";

    // ═══════════════════ سطور المجموع ═══════════════════

    /// <summary>
    /// أسماءُ سطور المجموع المعروفة. تُطابَق كاملةً: «مجموعة كراسات» صنفٌ لا سطر.
    /// </summary>
    private static readonly HashSet<string> TotalsNames =
        new(StringComparer.Ordinal)
        {
            "المجموع", "مجموع", "المجموع الكلي", "المجموع العام",
            "الاجمالي", "اجمالي", "الاجمالي الكلي", "الاجمالي العام", "الاجماليات",
            "total", "totals", "grand total", "sum", "subtotal", "sub total", "sub-total",
        };

    /// <summary>
    /// هل الاسمُ اسمَ سطر مجموعٍ معروف، بعد حذف علامات الترقيم من طرفيه.
    /// </summary>
    internal static bool IsTotalsName(string name)
        => TotalsNames.Contains(NameKey(name).Trim(':', '：', '.', '-', '—', '=', '*', ' '));

    // ═══════════════════ القراءة ═══════════════════

    /// <summary>
    /// يقرأ صفحاتِ الملف باحثاً عن نموذج «إدخال منتجات» فيها. الورقة الافتراضية
    /// لنسخة الإدخال هي <see cref="ProductsSheetName"/> («المنتجات»)؛ لو كانت موجودة
    /// فهي المصدر وحدها، و إلا تُجرّب باقي الصفحات الظاهرة.
    /// </summary>
    public static ImportFileRead Read(IReadOnlyList<ImportSheet> sheets)
    {
        // Hidden sheets are never considered, even one named ProductsSheetName.
        var candidates = sheets.Where(s => !s.Hidden).ToList();
        // The name is compared exactly after trimming surrounding spaces.
        var preferred = candidates.FirstOrDefault(s => s.Name.Trim() == ProductsSheetName);
        // When the preferred sheet exists, no other sheet is tried, even if its headers are not
        // found; the file is then rejected.
        var toTry = preferred is null ? candidates : new List<ImportSheet> { preferred };
        foreach (var sheet in toTry)
        {
            // Scans at most HeaderSearchRows rows, counted by position in Rows rather than by
            // sheet row number.
            for (var headerIndex = 0; headerIndex < Math.Min(HeaderSearchRows, sheet.Rows.Count); headerIndex++)
            {
                var header = sheet.Rows[headerIndex];
                var keys = header.Cells.Values
                    .Select(c => ProductImportColumns.Match(CellText(c)))
                    .ToList();
                // The first row holding every required key wins, and later rows and sheets are not
                // examined. ReadUnder then demands the full column set.
                if (ProductImportColumns.Required.All(r => keys.Contains(r.Key)))
                    return ReadUnder(sheet, headerIndex);
            }
        }
        // The rejection lists every template header, not only the required ones.
        var names = string.Join(" · ", ProductImportColumns.All.Select(c => c.Header));
        return new ImportFileRead
        {
            FileError =
                $"الملف لا يطابق النموذج: لم نجد عناوين الأعمدة ({names}) في أوّل الورقة.\n" +
                FixHint,
        };
    }

    /// <summary>
    /// headerIndex is a position in sheet.Rows; header.Number is that row's sheet row number and is
    /// used for the merge test below.
    /// </summary>
    private static ImportFileRead ReadUnder(ImportSheet sheet, int headerIndex)
    {
        var header = sheet.Rows[headerIndex];

        // ═══════════════════ العناوين ═══════════════════

        var map = new Dictionary<ImportColumn, int>();
        var unknown = new List<string>();
        var duplicates = new List<string>();
        // Columns are visited in ascending order, so the leftmost copy of a repeated title is the
        // one mapped.
        foreach (var (number, cell) in header.Cells.OrderBy(kv => kv.Key))
        {
            var title = CellText(cell).Trim();
            // Blank titles and reason-column titles are skipped silently, counting neither as
            // known nor as unknown.
            if (title.Length == 0 || ProductImportColumns.IsReasonHeader(title)) continue;
            if (ProductImportColumns.Match(title) is not { } key)
            {
                unknown.Add(title);
                continue;
            }
            // TryAdd keeps the first column; every later copy is recorded, and Distinct below
            // collapses three copies into one mention.
            if (!map.TryAdd(key, number))
                duplicates.Add(ProductImportColumns.Of(key).Header);
        }
        // Every column in All must be present, not only Required, so a header accepted by Read can
        // still be rejected here. This also ensures map[key] in ParseRow never misses.
        var missing = ProductImportColumns.All
            .Where(c => !map.ContainsKey(c.Key))
            .Select(c => c.Header).ToList();

        // خليةٌ مدموجةٌ من صفّ العنوان أو ممّا فوقه ليست بياناتٍ في صفّها.
        ImportCell CellFor(ImportSheetRow r, int c)
        {
            // Example: a header cell merged down over the next two rows reads as blank in those
            // rows instead of repeating the title as data.
            var got = r[c];
            return got.MergedFromRow > 0 && got.MergedFromRow <= header.Number
                ? ImportCell.Blank
                : got;
        }

        // Yields the columns where this row has data but the header cell is blank.
        IEnumerable<int> HeaderlessColumns(ImportSheetRow r) => r.Cells
            .Where(kv => CellFor(r, kv.Key).IsBlank == false
                         && header[kv.Key].IsBlank)
            .Select(kv => kv.Key);

        // Data starts right after the header, by list position.
        var dataRows = sheet.Rows.Skip(headerIndex + 1).ToList();

        // ═══════════════════ بياناتٌ تحت أعمدةٍ بلا عنوان ═══════════════════

        var bare = dataRows
            .Where(r => !r.Hidden)
            .SelectMany(HeaderlessColumns)
            .Distinct().OrderBy(c => c).ToList();

        // ═══════════════════ القاطعة ═══════════════════

        var problems = new List<string>();
        // Problems are collected rather than returned one by one, so a single message lists every
        // header problem.
        if (missing.Count > 0) problems.Add("أعمدةٌ ناقصة: " + Quoted(missing));
        if (unknown.Count > 0) problems.Add("أعمدةٌ ليست في النموذج: " + Quoted(unknown));
        if (duplicates.Count > 0) problems.Add("عمودٌ مكرّر: " + Quoted(duplicates.Distinct()));
        if (bare.Count > 0)
            problems.Add("بياناتٌ تحت عمودٍ بلا عنوان: " +
                         string.Join("، ", bare.Select(ColumnLetter)));
        // Any header problem rejects the file before a single row is parsed.
        if (problems.Count > 0)
        {
            var formatted = string.Join("\n", problems.Select(p => "• " + p));
            return new ImportFileRead
            {
                SheetName  = sheet.Name,
                FileError  = "الملف لا يطابق النموذج:\n" + formatted + "\n" + FixHint,
            };
        }

        // ═══════════════════ الصفوف ═══════════════════

        // عمودٌ مخفيٌّ فيه قيمٌ في صفوفٍ ظاهرة يُرفض الملفّ به.
        var hiddenColumns = map
            .Where(kv => sheet.HiddenColumns.Contains(kv.Value)
                         && dataRows.Any(r => !r.Hidden && CellFor(r, kv.Value).IsBlank == false))
            .OrderBy(kv => kv.Value)
            .Select(kv => ProductImportColumns.Of(kv.Key).Header)
            .ToList();
        // Only template columns are checked, and only data in visible rows counts; a hidden column
        // that is empty in visible rows passes.
        if (hiddenColumns.Count > 0)
            return new ImportFileRead
            {
                SheetName = sheet.Name,
                FileError = hiddenColumns.Count == 1
                    ? "عمود " + Quoted(hiddenColumns) + " مخفيّ في الملف "
                      + "وفيه قيمٌ لا تراها — أظهره في Excel وراجع ما فيه ثم ارفع الملف."
                    : "أعمدةٌ مخفيّة في الملف وفيها قيمٌ لا تراها: " + Quoted(hiddenColumns)
                      + " — أظهرها في Excel وراجع ما فيها ثم ارفع الملف.",
            };

        var rows = new List<ImportRow>();
        foreach (var r in dataRows)
        {
            // صفٌّ فارغٌ في كلِّ أعمدة النموذج يُتجاوز بلا ذكر.
            if (map.Values.All(c => CellFor(r, c).IsBlank)) continue;
            // ParseRow receives a lookup by column, so it never needs the sheet's column numbers;
            // CellFor keeps merged header cells out of the data.
            var row = ParseRow(r.Number, key => CellFor(r, map[key]));
            // Hidden rows are still parsed and kept; the hidden-row reason is inserted first so it
            // heads that row's messages.
            if (r.Hidden) row.Errors.Insert(0, HiddenRowReason);
            // Rows with errors stay in the list alongside valid ones; only file-level failures
            // return a FileError.
            rows.Add(row);
        }

        // Reached when every row below the header is blank in all template columns.
        if (rows.Count == 0)
            return new ImportFileRead
            {
                SheetName = sheet.Name,
                FileError = $"لا توجد منتجات في الملف — اكتب منتجاتك تحت العناوين في ورقة «{sheet.Name}» ثم احفظ الملف وارفعه.",
            };

        // Truncated comes from the reader and still rejects when it is set, even if fewer than
        // MaxRows rows were parsed.
        if (sheet.Truncated || rows.Count > MaxRows)
            return new ImportFileRead
            {
                SheetName = sheet.Name,
                FileError = $"الملف فيه أكثر من {MaxRows:N0} سطر — الحدّ في المرّة الواحدة {MaxRows:N0} منتج. " +
                            "قسّمه إلى ملفّين وارفع كلّاً وحده.",
            };

        // Must run after all rows exist, because each duplicate message names the other rows'
        // lines; hidden rows take part too.
        MarkDuplicatesInFile(rows);

        return new ImportFileRead { SheetName = sheet.Name, Rows = rows };
    }

    /// <summary>
    /// يترجم صفّاً واحداً. يأخذ الخلايا من دالّةٍ بحسب العمود لا من صفٍّ بعينه.
    /// </summary>
    public static ImportRow ParseRow(int line, Func<ImportColumn, ImportCell> cell)
    {
        var row = new ImportRow { Line = line };
        // Raw is filled for every template column, so the cell delegate must answer for each
        // ImportColumn in All.
        foreach (var info in ProductImportColumns.All)
            row.Raw[info.Key] = cell(info.Key);

        row.Barcode = ReadBarcode(row.Raw[ImportColumn.Barcode], row.Errors);

        var nameCell = row.Raw[ImportColumn.Name];
        // Error and date cells add one message and skip the length and totals checks.
        if (nameCell.Kind == ImportCellKind.Error)
        {
            row.Errors.Add(CellError("اسم المنتج", nameCell));
        }
        else if (nameCell.Kind == ImportCellKind.Date)
        {
            row.Errors.Add("«اسم المنتج» حوّله Excel إلى تاريخ «" + Show(nameCell) + "» — اجعل الخانة «نصّاً» واكتبه من جديد");
        }
        else
        {
            row.Name = ArabicTextHelper.CollapseSpaces(CellText(nameCell));
            // Length is measured after spaces are collapsed, and only the first failing rule is
            // reported; a single character is too short.
            if (row.Name.Length == 0) row.Errors.Add("«اسم المنتج» فارغ");
            else if (row.Name.Length < 2) row.Errors.Add("«اسم المنتج» قصيرٌ جدّاً — حرفان على الأقل");
            else if (row.Name.Length > 200) row.Errors.Add("«اسم المنتج» أطول من 200 حرف");
            else if (IsTotalsName(row.Name))
                row.Errors.Add("«" + row.Name + "» سطر مجموعٍ لا صنف — احذفه من الملف");
        }

        // Both prices are read even if the first fails, so both messages appear together.
        row.PurchasePrice = ReadPrice(row.Raw[ImportColumn.PurchasePrice], "سعر الشراء", row.Errors);
        row.SalePrice = ReadPrice(row.Raw[ImportColumn.SalePrice], "سعر البيع", row.Errors);

        // The comparison runs only when both prices are valid; equal prices pass.
        if (row.PurchasePrice > 0 && row.SalePrice > 0 && row.SalePrice < row.PurchasePrice)
            row.Errors.Add($"«سعر البيع» {Amount(row.SalePrice)} أقل من «سعر الشراء» {Amount(row.PurchasePrice)} — يُباع بخسارة");

        var packaging = row.Raw[ImportColumn.Packaging];
        // A blank packaging cell means no packaging and adds no error; required is passed so that
        // only filled cells are parsed.
        if (!packaging.IsBlank
            && ReadNumber(packaging, "التعبئة", row.Errors, required: true) is { } pkg)
        {
            // Example: 12.5 fails the whole-number test, and 0 or a negative value is rejected
            // before it.
            if (pkg == 0)
                row.Errors.Add("«التعبئة» صفر — اكتب عدد القطع في الكرتونة (2 فأكثر) أو اترك الخانة فارغة");
            else if (pkg < 0)
                row.Errors.Add("«التعبئة» لا تكون سالبة");
            else if (Math.Floor(pkg) != pkg)
                row.Errors.Add($"«التعبئة» عدد قطعٍ صحيح بلا كسر — المكتوب «{Show(packaging)}»");
            else if (pkg > ProductImportColumns.MaxPackUnits)
                row.Errors.Add($"«التعبئة» أكبر من {ProductImportColumns.MaxPackUnits:N0} قطعة");
            else
                row.Packaging = (int)pkg;
        }
        // Quantity is optional: a blank cell comes back as 0, which passes the checks and is
        // stored as zero.
        if (ReadNumber(row.Raw[ImportColumn.Quantity], "الكمية", row.Errors, required: false) is { } qty)
        {
            // Valid values are rounded to three decimals, e.g. 1.23456 becomes 1.235.
            if (qty < 0)
                row.Errors.Add("«الكمية» لا تكون سالبة");
            else if (qty > MaxQuantity)
                row.Errors.Add("«الكمية» رقمٌ كبيرٌ جدّاً");
            else
                row.Quantity = Math.Round(qty, 3, MidpointRounding.AwayFromZero);
        }

        var cat = row.Raw[ImportColumn.Category];
        if (cat.Kind == ImportCellKind.Error)
        {
            row.Errors.Add(CellError("التصنيف", cat));
        }
        else if (cat.Kind == ImportCellKind.Date)
        {
            row.Errors.Add("«التصنيف» حوّله Excel إلى تاريخ «" + Show(cat) + "» — اجعل الخانة «نصّاً» واكتبه من جديد");
        }
        else
        {
            // The category may be empty; only its length is limited.
            row.Category = ArabicTextHelper.CollapseSpaces(CellText(cat));
            if (row.Category.Length > 100)
                row.Errors.Add("«التصنيف» أطول من 100 حرف");
        }

        return row;
    }

    /// <summary>
    /// يقرأ رقماً من خلية. الخليةُ الفارغة خطأٌ إن كانت <c>required</c>، وإلا فهي صفر.
    /// </summary>
    private static double? ReadNumber(ImportCell c, string label, List<string> errors, bool required)
    {
        // Returns null after adding exactly one message, or a value with no message.
        switch (c.Kind)
        {
            case ImportCellKind.Blank:
                if (required) errors.Add($"«{label}» فارغ");
                // A blank optional cell yields 0, not null, so callers treat it as a real number.
                return required ? null : 0;

            case ImportCellKind.Number:
                // NaN or infinity falls through to the generic not-a-number message after the
                // switch.
                if (double.IsNaN(c.Number) || double.IsInfinity(c.Number)) break;
                return c.Number;

            case ImportCellKind.Error:
                errors.Add(CellError(label, c));
                return null;

            case ImportCellKind.Date:
                errors.Add($"«{label}» حوّله Excel إلى تاريخ «{Show(c)}» — اكتب الرقم من جديد");
                return null;

            default:
                // Text cells are parsed by ProductEditForm.ReadDouble; a null result also falls
                // through to the message after the switch.
                var n = ProductEditForm.ReadDouble(c.Text);
                if (n is { } d) return d;
                break;
        }
        errors.Add($"«{label}» ليس رقماً: «{Show(c)}» — اكتب الرقم وحده");
        return null;
    }

    // ═══════════════════ النسخة المحفوظة ═══════════════════

    /// <summary>التدوير كما في كلّ المالية: <see cref="MidpointRounding.AwayFromZero"/>.</summary>
    private static decimal Money(double value)
        => Math.Round(Convert.ToDecimal(value, Inv), 3, MidpointRounding.AwayFromZero);

    // ═══════════════════ العرض ═══════════════════

    /// <summary>عرضاً نقيّاً: <c>70</c> لا <c>70.000</c>.</summary>
    internal static string Amount(decimal value) => value.ToString("0.###", Inv);

    /// <summary>جمعٌ بالعربية: واحد، اثنان، من ثلاثة إلى عشرة، ثم ما فوقها.</summary>
    public static string Many(int n, string one, string two, string few, string many)
        => n == 1 ? one : n == 2 ? two : n <= 10 ? $"{n} {few}" : n.ToString("N0", Inv) + " " + many;

    /// <summary>
    /// يعلّم مكرّراتِ الملف بالباركود (بلا اعتبار حالة الأحرف) وبالاسم بعد
    /// <see cref="NameKey"/>، ويذكر في كلِّ صفٍّ السطورَ الأخرى.
    /// </summary>
    public static void MarkDuplicatesInFile(IReadOnlyList<ImportRow> rows)
    {
        // Barcodes are compared ignoring case, so "abc1" and "ABC1" collide; rows with no barcode
        // are skipped.
        foreach (var group in rows.Where(r => r.Barcode.Length > 0)
                                   .GroupBy(r => r.Barcode, StringComparer.OrdinalIgnoreCase)
                                   .Where(g => g.Count() > 1))
            foreach (var row in group)
                row.Errors.Add($"الباركود {row.Barcode} مكرّر في الملف — في {OtherLines(group, row)} أيضاً");
        // Names are grouped by NameKey, so names that differ only in hamza form, diacritics,
        // tatweel or spacing count as the same. A row can receive both a barcode and a name
        // message.
        foreach (var group in rows.Where(r => r.Name.Length > 0)
                                   .GroupBy(r => NameKey(r.Name), StringComparer.Ordinal)
                                   .Where(g => g.Count() > 1))
            foreach (var row in group)
                row.Errors.Add($"الاسم «{row.Name}» مكرّر في الملف — في {OtherLines(group, row)} أيضاً");
    }

    /// <summary>أرقامُ السطور الأخرى في مجموعة التكرار، خمسةٌ على الأكثر.</summary>
    private static string OtherLines(IEnumerable<ImportRow> group, ImportRow self)
    {
        // ReferenceEquals excludes only the row itself, so another row with the same Line value
        // would still be listed.
        var lines = group.Where(x => !ReferenceEquals(x, self)).Select(x => x.Line).ToList();
        if (lines.Count == 1) return $"السطر {lines[0]}";
        var shown = string.Join("، ", lines.Take(5));
        // Example: eight other rows show the first five lines followed by a count of the remaining
        // three.
        return lines.Count > 5 ? $"السطور {shown} و{lines.Count - 5} غيرها" : "السطور " + shown;
    }

    // ═══════════════════ الأدوات ═══════════════════

    /// <summary>
    /// مفتاحُ مقارنة الأسماء: يحذف التطويل والتشكيل وحروف التنسيق، ويوحّد الهمزات
    /// والتاء المربوطة والياء والكاف، ويجعل الأرقام العربية والفارسية لاتينيّة.
    /// </summary>
    public static string NameKey(string name)
    {
        var s = new StringBuilder();
        // FormKC first folds compatibility forms, such as Arabic presentation forms, into base
        // letters, and lowercasing then makes Latin letters compare without case.
        foreach (var ch in (name ?? string.Empty).Normalize(NormalizationForm.FormKC).ToLowerInvariant())
        {
            switch (ch)
            {
                case 'ـ':                       // التطويل زينةٌ لا حرف
                    break;
                case 'آ' or 'أ' or 'إ' or 'ٱ':  // توحيد الهمزات
                    s.Append('ا');
                    break;
                case 'ة':
                    s.Append('ه');
                    break;
                case 'ى' or 'ی':
                    s.Append('ي');
                    break;
                case 'ک':
                    s.Append('ك');
                    break;
                default:
                    // Besides the diacritic range, the superscript alef and the soft hyphen are
                    // dropped.
                    if (ch is >= '\u064B' and <= '\u065F' or '\u0670' or '\u00AD' || // التشكيل
                        char.GetUnicodeCategory(ch) == UnicodeCategory.Format)
                        break;
                    if (ch is >= '\u0660' and <= '\u0669') s.Append((char)('0' + (ch - '\u0660')));
                    else if (ch is >= '\u06F0' and <= '\u06F9') s.Append((char)('0' + (ch - '\u06F0')));
                    else s.Append(ch);
                    break;
            }
        }
        // Collapsing spaces makes spacing differences vanish for both the duplicate check and
        // IsTotalsName.
        return ArabicTextHelper.CollapseSpaces(s.ToString());
    }

    /// <summary>نصُّ الخلية: الرقمُ بلا أصفارٍ زائدة، والفارغةُ نصٌّ فارغ.</summary>
    internal static string CellText(ImportCell c) => c.Kind switch
    {
        ImportCellKind.Number => c.Number.ToString("0.###############", Inv),
        ImportCellKind.Blank => string.Empty,
        _ => c.Text,
    };

    /// <summary>قيمة الخلية كما يكتبها صاحب الملف، مقطوعةً لئلّا تطغى على الرسالة.</summary>
    private static string Show(ImportCell c)
    {
        var t = CellText(c).Trim();
        // Example: a 40-character value shows its first 30 characters followed by an ellipsis.
        return t.Length <= 30 ? t : t[..30] + "…";
    }

    /// <summary>
    /// Each name is wrapped in guillemets and joined with the Arabic comma.
    /// </summary>
    private static string Quoted(IEnumerable<string> names) => string.Join("، ", names.Select(n => $"«{n}»"));

    /// <summary>حرفُ عمودٍ بصيغة Excel (1 → A، 27 → AA) لرسالة «بياناتٌ تحت عمودٍ بلا عنوان».</summary>
    public static string ColumnLetter(int column)
    {
        var letters = string.Empty;
        // Works in base 26 with no zero digit: for 28, (28-1)%26 gives 'B', then n becomes 1 and
        // gives 'A', producing "AB". A column of zero or less gives an empty string.
        for (var n = column; n > 0; n = (n - 1) / 26)
            letters = (char)('A' + (n - 1) % 26) + letters;
        return letters;
    }
}
