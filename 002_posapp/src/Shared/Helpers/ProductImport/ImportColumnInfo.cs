/*
 * Defines the import template's columns in one list and maps header text from a sheet back to
 * those columns. Each column record carries its header, whether it is required, and the hint and
 * example shown with it. Headers are compared only after HeaderKey normalizes them, so required or
 * optional marks, colons, tatweel, diacritics, invisible characters and Arabic letter variants do
 * not stop a match. The same normalization is used to recognize the rejection-reason column, so a
 * rejected-rows sheet that is loaded again can have that column told apart.
 */
namespace pos_app.Shared.Helpers.ProductImport;

/// <summary>
/// معرفة عمودٍ واحد من نموذج الاستيراد: رأسه في النموذج، هل تجب تعبئته، والتلميح
/// والمثال اللذان يُعرضان معه.
/// </summary>
/// <param name="Key">العمود بذاته.</param>
/// <param name="Header">رأسه في الصفّ الأول من النموذج.</param>
/// <param name="Required">هل تجب تعبئته في كل صنف.</param>
/// <param name="Hint">نصّ التلميح تحت الحقل في الشاشة.</param>
/// <param name="Example">مثالٌ جاهز في النموذج.</param>
public sealed record ImportColumnInfo(
    ImportColumn Key,
    string Header,
    bool Required,
    string Hint,
    string Example);

/// <summary>
/// أعمدة نموذج الاستيراد — الاسم والشكل والمعنى في مكانٍ واحد.
/// </summary>
public static class ProductImportColumns
{
    /// <summary>علامة الإجبار في رأس العمود.</summary>
    public const string RequiredMark = "(إجباري)";

    /// <summary>أقصى عدد قطع في العبوة الواحدة.</summary>
    public const int MaxPackUnits = 100000;

    /// <summary>رأس عمود السبب في صفحة المرفوضات.</summary>
    public const string ReasonHeader = "سبب الرفض";

    /// <summary>
    /// هل رأسُ العمود هو عمود «سبب الرفض»؟ المقارنة بالتسوية ذاتها
    /// <see cref="HeaderKey"/> التي تُطابق بها بقيّة الرؤوس.
    /// </summary>
    public static bool IsReasonHeader(string headerText)
    {
        var key = HeaderKey(headerText);
        // A blank or whitespace header gives an empty key, and the length test stops it from ever
        // being taken as the reason column.
        return key is not null && key.Length > 0 && key == HeaderKey(ReasonHeader);
    }

    /// <summary>معرفة العمود بمفتاحه (لا خريطة بمفتاح نصّيّ تُكسر صامتاً عند التسمية).</summary>
    public static ImportColumnInfo Of(ImportColumn key) =>
        All.First(c => c.Key == key);

    /// <summary>الأعمدة الإجباريّة.</summary>
    public static IEnumerable<ImportColumnInfo> Required => All.Where(c => c.Required);

    /// <summary>رأسُ العمود في النموذج: الاختياري كما هو، والإجباري به علامته.</summary>
    public static string TemplateHeader(ImportColumnInfo c) =>
        c.Required ? $"{c.Header} {RequiredMark}" : c.Header;

    /// <summary>
    /// العمودُ الذي يطابقه الرأس، أم <see langword="null"/> لرأسٍ لا يطابق عموداً.
    /// المطابقة بالتسوية وحدها — «اسم المنتج (إجباري)» كرأس النموذج يطابق «اسم المنتج».
    /// </summary>
    public static ImportColumn? Match(string headerText)
    {
        var key = HeaderKey(headerText);
        // A header that normalizes to nothing matches no column, so blank cells in the header row
        // are ignored.
        if (key.Length == 0)
            return null;

        foreach (var c in All)
        {
            // Each call normalizes every column header again and returns the first match in All
            // order, so two columns whose headers normalize to the same key would make the later
            // one unreachable.
            if (HeaderKey(c.Header) == key)
                return c.Key;
        }
        return null;
    }

    /// <summary>
    /// تسوية الرأس للمطابقة: علامتا الإجبار والاختيار تُحذفان، والأقواس العريضة تصير
    /// عاديّة، وصور الألف والتاء المربوطة والألف المقصورة توحَّد، والتطويل والتشكيل
    /// والمحارف غير المرئيّة تُنزع، وكلّ مسافة تصير مسافةً واحدة.
    /// </summary>
    internal static string HeaderKey(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        // The marks are removed as whole strings before the per-character pass, because that pass
        // would drop their colons or asterisks but keep their words. Each mark becomes a space, so
        // "اسم المنتج (إجباري)" keeps only a trailing space, and that space is then collapsed.
        var stripped = text
            .Replace("（", "(")
            .Replace("）", ")")
            .Replace(RequiredMark, " ")
            .Replace("(اختياري)", " ");

        var sb = new System.Text.StringBuilder(stripped.Length);
        foreach (var ch in stripped)
        {
            switch (ch)
            {
                case '*':
                case ':':
                case 'ـ':                // التطويل
                case '\u200B':           // المسافة الصفريّة ومحارف الاتجاه: غير مرئيّة
                case '\u200E':
                case '\u200F':
                case '：':
                    continue;
                // Every alef form becomes a bare alef, so a header typed "أسم المنتج" gets the
                // same key as "اسم المنتج".
                case 'آ' or 'أ' or 'إ' or 'ٱ':
                    sb.Append('ا');
                    continue;
                // Teh marbuta becomes heh, so "الكمية" and "الكميه" match each other.
                case 'ة':
                    sb.Append('ه');
                    continue;
                case 'ى':
                    sb.Append('ي');
                    continue;
            }
            // التشكيل يُنزع، وكلّ محرف مسافة (ومنه المسافة غير القاطعة) يصير مسافة عاديّة.
            if (ch is < '\u064B' or > '\u0652')
                sb.Append(char.IsWhiteSpace(ch) ? ' ' : ch);
        }
        // Whitespace characters were already mapped to plain spaces, and runs of them are then
        // reduced through ArabicTextHelper.CollapseSpaces.
        return ArabicTextHelper.CollapseSpaces(sb.ToString());
    }

    /// <summary>
    /// Every ImportColumn passed to Of must appear here, because First throws when no entry
    /// matches. The order of entries is also the order in which Match tries them.
    /// </summary>
    public static readonly IReadOnlyList<ImportColumnInfo> All = new[]
    {
        new ImportColumnInfo(ImportColumn.Barcode, "الباركود", false,
            "إن تركته فارغاً يعطي البرنامج المنتج باركوداً تلقائياً", "6281007000011"),
        new ImportColumnInfo(ImportColumn.Name, "اسم المنتج", true,
            "اسم المنتج كما يظهر في الفاتورة — لا يتكرّر", "حليب المراعي 1 لتر"),
        new ImportColumnInfo(ImportColumn.PurchasePrice, "سعر الشراء", true,
            "سعر شراء القطعة الواحدة (لا الكرتونة) — رقمٌ أكبر من صفر", "4.250"),
        new ImportColumnInfo(ImportColumn.SalePrice, "سعر البيع", true,
            "سعر بيع القطعة الواحدة — لا يقلّ عن سعر الشراء", "5"),
        new ImportColumnInfo(ImportColumn.Packaging, "التعبئة", false,
            "عدد القطع في الكرتونة — اتركه فارغاً أو 1 إن كان يُباع بالقطعة وحدها", "12"),
        new ImportColumnInfo(ImportColumn.Quantity, "الكمية", false,
            "عدد القطع الموجودة عندك الآن (بالقطعة) — الفارغ يُحسب صفراً", "24"),
        new ImportColumnInfo(ImportColumn.Category, "التصنيف", false,
            "اختر من القائمة أو اكتب اسماً جديداً فيُنشأ", "ألبان"),
    };
}
