/*
 * Builds the import plan from the file that was read and a snapshot of the stock. Each row is kept
 * or rejected, and every reason a row is rejected is collected for it. The plan also works out
 * which categories would be new, all before anything is saved. ImportFacts holds the live
 * barcodes, names and categories that Build checks rows against. ImportPlan exposes computed
 * counts and flags that show whether adding can go ahead.
 */
namespace pos_app.Shared.Helpers.ProductImport;

/// <summary>
/// الحقائق التي يحتاجها التحقق من المخزون: ما يشغله الأصناف الحيّة من باركود وأسماء،
/// والتصنيفات الموجودة، وباركود الصفوف الميّتة.
/// مبنيّةٌ تُعبّأ بالخصائص.
/// </summary>
public sealed class ImportFacts
{
    /// <summary>الباركود الخام الذي يشغله صنف حيّ ⟼ صاحبته.</summary>
    public IReadOnlyDictionary<string, string> LiveBarcodes { get; init; } =
        new Dictionary<string, string>();

    /// <summary>مفتاح الاسم الموحّد ⟼ اسم المالك.</summary>
    public IReadOnlyDictionary<string, string> LiveNames { get; init; } =
        new Dictionary<string, string>();

    /// <summary>
    /// مفتاح اسم التصنيف ⟼ (الرقم, الاسم المعروض) — تكشف به الخطّة أيّ تصنيف
    /// سيُنشأ وأيّها موجود.
    /// </summary>
    public IReadOnlyDictionary<string, (int Id, string Name)> Categories { get; init; } =
        new Dictionary<string, (int Id, string Name)>();

    /// <summary>الباركود الخام لصفوف الميت.</summary>
    public IReadOnlyCollection<string> DeadRawBarcodes { get; init; } = Array.Empty<string>();
}

/// <summary>
/// الصفّ الذي رفضه التحقق مع أسباب رفضه (الموظف يفهم لماذا رُفض ويصوّب
/// على الإكسل).
/// </summary>
/// <param name="Row">الصفّ المرفوض ببياناته.</param>
/// <param name="Problems">المشاكل التي خرق بها.</param>
public sealed record ImportRejectedRow(ImportRow Row, IReadOnlyList<string> Problems)
{
    /// <summary>رقم السطر في الملف.</summary>
    public int Line => Row.Line;

    /// <summary>العنوان: «السطر 12 · اسم الصنف» — السطر وحده لصفّ بلا اسم.</summary>
    public string Title => Row.Name.Length > 0
        ? $"السطر {Row.Line} · {Row.Name}"
        : $"السطر {Row.Line}";

    /// <summary>نصّ التقرير: المشاكل كلّها لا أوّل واحدة.</summary>
    public string Text => string.Join(" · ", Problems);
}

/// <summary>
/// خطّة الاستيراد المحسوبة قبل لمس المخزون: الصفوف الجاهزة، والمرفوضة بأسبابها،
/// والتصنيفات التي ستُنشأ.
/// </summary>
public sealed class ImportPlan
{
    /// <summary>سبب تعذّر قراءة الملف، أم <see langword="null"/> حين قُرئ.</summary>
    public string? FileError { get; init; }

    /// <summary>اسم الملف كما قُرئ.</summary>
    public string FileName { get; init; } = string.Empty;

    /// <summary>عدد صفوف الملف قبل الفصل إلى <see cref="Ready"/> و<see cref="Rejected"/>.</summary>
    public int RowCount { get; init; }

    /// <summary>الصفوف التي تمرّ للحفظ.</summary>
    public IReadOnlyList<ImportRow> Ready { get; init; } = Array.Empty<ImportRow>();

    /// <summary>الصفوف المرفوضة مرفقاً بسبب كلٍّ منها.</summary>
    public IReadOnlyList<ImportRejectedRow> Rejected { get; init; } = Array.Empty<ImportRejectedRow>();

    /// <summary>أسماء التصنيفات التي سيُنشئها العملُ (بلا رقم — لا يُكتب قبل الحفظ).</summary>
    public IReadOnlyList<string> NewCategories { get; init; } = Array.Empty<string>();

    /// <summary>عدد الأصناف التي سيولّد لها البرنامج باركوداً.</summary>
    public int WithoutBarcode => Ready.Count(r => r.Barcode.Length == 0);

    /// <summary>عدد الأصناف المجمَّعة في كرتونة.</summary>
    public int WithPackaging => Ready.Count(r => r.Packaging > 1);

    /// <summary>هل يُسمح بالإضافة: مسموح إن قُرئ الملف وبقي صفٌّ للحفظ.</summary>
    public bool CanAdd => FileError is null && Ready.Count > 0;

    /// <summary>كلُّ شيءٍ مقبول: القراءة نجحت وبقي صفٌّ ولا صفّ مرفوض.</summary>
    public bool AllClean => CanAdd && Rejected.Count == 0;

    /// <summary>أرقام أسطر الصفوف التي تمرّ للحفظ.</summary>
    public IReadOnlyList<int> ReadyLines => Ready.Select(r => r.Line).ToList();

    /// <summary>
    /// يبني الخطّة من الملف المقروء وحقائق المخزون: صفٌّ فيه خطأ قراءة أو باركود يشغله
    /// صنف حيّ أو اسمٌ موجود يُرفض بأسبابه، والتصنيفات غير الموجودة تُجمع بلا تكرار.
    /// </summary>
    public static ImportPlan Build(string fileName, ImportFileRead read, ImportFacts facts)
    {
        // When the file could not be read, the plan keeps only the file name and the error.
        // RowCount stays zero and Ready stays empty, so CanAdd and AllClean are both false.
        if (read.FileError is not null)
            return new ImportPlan { FileName = fileName, FileError = read.FileError };

        var ready = new List<ImportRow>();
        var rejected = new List<ImportRejectedRow>();

        foreach (var row in read.Rows)
        {
            // The row's own parse errors are copied into a new list, so adding stock conflicts
            // leaves the row's list unchanged.
            var problems = new List<string>(row.Errors);

            // A row with an empty barcode is never checked here, because the program later gives
            // it a barcode. A conflicting barcode is inserted first, so it leads the joined Text
            // of the rejection.
            if (row.Barcode.Length > 0 && facts.LiveBarcodes.TryGetValue(row.Barcode, out var owner))
                problems.Insert(0, $"الباركود {row.Barcode} موجود في المخزون للصنف «{owner}»");

            // Names are looked up by ProductImportRules.NameKey, so a row can clash with a
            // differently spelled stored name. In that case the message quotes the stored
            // spelling, and if the text is identical it just says the name exists.
            if (row.Name.Length > 0
                && facts.LiveNames.TryGetValue(ProductImportRules.NameKey(row.Name), out var liveName))
            {
                problems.Add(liveName == row.Name
                    ? "الاسم موجود في المخزون"
                    : $"الاسم موجود في المخزون باسم «{liveName}»");
            }

            // Any single problem rejects the whole row. There is no partial import of a row.
            if (problems.Count > 0)
                rejected.Add(new ImportRejectedRow(row, problems));
            else
                ready.Add(row);
        }

        // Only Ready rows feed the new-category list, so a category used only by rejected rows is
        // never announced.
        var newCategories = new List<string>();
        // Keys come from NameKey and are compared ordinally. When several rows share a key, only
        // the first row's spelling is listed.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in ready)
        {
            if (row.Category.Length == 0)
                continue;

            var key = ProductImportRules.NameKey(row.Category);
            // The && skips existing categories before they reach seen, so seen holds only keys of
            // categories that will be created.
            if (!facts.Categories.ContainsKey(key) && seen.Add(key))
                newCategories.Add(row.Category);
        }

        // RowCount always equals Ready.Count plus Rejected.Count, because every row went into
        // exactly one of the two lists.
        return new ImportPlan
        {
            FileName = fileName,
            RowCount = read.Rows.Count,
            Ready = ready,
            Rejected = rejected,
            NewCategories = newCategories,
        };
    }
}
