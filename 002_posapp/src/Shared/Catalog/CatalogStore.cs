/*
 * Loads the catalogue file once on a thread-pool thread, publishes the resulting index under one
 * lock, and answers barcode lookups from that index through a small cache of recent answers.
 * EnsureLoadedAsync hands every concurrent caller the same pending load. FindAsync and
 * InternalBarcodesAsync start that load on first use, so callers need no setup step. The index,
 * cache, flags and error are all read and written under Gate. CatalogRow is the compact serialized
 * form of a CatalogItem and rebuilds a CatalogHit from it.
 */
using System.IO;
using System.Diagnostics;
using System.Text.Json.Serialization;
using pos_app.Shared.Services;

namespace pos_app.Shared.Catalog;

/// <summary>
/// مخزن كتالوج مخصص للبحث بالباركود: يُحمَّل الملف مرة واحدة في الخلفية،
/// ثم يجري البحث في الفهرس المبني في الذاكرة مع ذاكرة مؤقتة لآخر النتائج.
/// </summary>
public static class CatalogStore
{
    /// <summary>
    /// The cache is emptied all at once when it reaches this size, not trimmed. A lookup into a
    /// full cache of 256 clears it and leaves one entry.
    /// </summary>
    private const int RecentLimit = 256;
    private static readonly object Gate = new();
    /// <summary>
    /// Keys are trimmed barcodes. A null value records a known miss, so an unknown code that is
    /// scanned again skips the index search.
    /// </summary>
    private static readonly Dictionary<string, CatalogHit?> _recent = new();
    private static CatalogIndex? _index;
    private static Task? _load;
    /// <summary>
    /// Set after every finished load, including a missing file or a failed read, so a failed load
    /// is not retried until Reset.
    /// </summary>
    private static bool _loaded;
    /// <summary>
    /// Advanced by Reset, so a load started before it does not publish its result.
    /// </summary>
    private static int _generation;

    /// <summary>مسار بديل لملف الكتالوج (للاختبار).</summary>
    public static string? PathOverride { get; set; }

    /// <summary>
    /// LoadAsync reads this path inside its background task, so PathOverride must be set before the
    /// load starts or followed by Reset.
    /// </summary>
    public static string FilePath => PathOverride ?? CatalogSyncService.CatalogPath;

    /// <summary>رسالة خطأ آخر تحميل (غياب الملف ليس خطأ).</summary>
    public static string? LoadError { get; private set; }

    public static bool IsLoaded => _loaded;

    /// <summary>عدد المنتجات المفهرسة، أو 0 إن لم يُحمَّل الكتالوج.</summary>
    public static int Count
    {
        get
        {
            lock (Gate) return _index?.ItemCount ?? 0;
        }
    }

    /// <summary>مدة آخر تحميل، للعرض التشخيصي.</summary>
    public static TimeSpan LastLoadTime { get; private set; }


    /// <summary>
    /// يبدأ تحميل الملف وبناء الفهرس مرة واحدة ويعيد مهمة التحميل الجارية.
    /// عند الفشل يبقى الفهرس فارغاً و"LoadError" يحمل السبب.
    /// </summary>
    public static Task EnsureLoadedAsync()
    {
        lock (Gate)
        {
            if (_loaded) return Task.CompletedTask;
            // A load that is still running is reused, so concurrent callers share one read. A new
            // load starts only when there is none or the last one has finished.
            if (_load == null || _load.IsCompleted)
                _load = LoadAsync();
            return _load;
        }
    }

    private static async Task LoadAsync()
    {
        // The measured time covers the background read and the index build and is stored as
        // LastLoadTime.
        var sw = Stopwatch.StartNew();
        int generation;
        lock (Gate) generation = _generation;
        CatalogIndex? index = null;
        string? error = null;
        try
        {
            index = await Task.Run(() =>
            {
                // A missing file gives a null index with no error, so lookups then return null.
                if (!File.Exists(FilePath)) return null; // الكتالوج لم يُبنَ بعد
                return CatalogSyncService.LoadCatalog(FilePath);
            });
        }
        catch (Exception ex)
        {
            // Only the message is kept, and the index stays null.
            error = ex.Message;
        }

        // The new index, the cleared cache and the flags are published together, so a lookup never
        // pairs the new index with results cached from the old one.
        lock (Gate)
        {
            if (generation != _generation) return;
            _index = index;
            _recent.Clear();
            _loaded = true;
            LoadError = error;
            LastLoadTime = sw.Elapsed;
        }
    }

    /// <summary>
    /// يبحث عن باركود، أولاً في الذاكرة المؤقتة لآخر النتائج ثم في الفهرس.
    /// يعيد null إن لم يوجد الباركود أو لم يتوفر الكتالوج.
    /// </summary>
    public static async Task<CatalogHit?> FindAsync(string barcode)
    {
        // Null or blank input returns null without starting a load.
        if (string.IsNullOrWhiteSpace(barcode)) return null;
        if (!_loaded) await EnsureLoadedAsync();

        // Trimming comes before the cache lookup, so " 123 " and "123" share one cache entry and
        // one index search.
        var code = barcode.Trim();
        CatalogIndex? index;
        lock (Gate)
        {
            // A stored null also counts as a hit here, because TryGetValue succeeds for null
            // values, and it is returned as a miss.
            if (_recent.TryGetValue(code, out var cached))
                return cached;
            // The index reference is taken under the lock and searched outside it, so a slow
            // search does not block other callers.
            index = _index;
        }
        if (index == null) return null; // الكتالوج غير موجود أو تعذّر تحميله

        var hit = await Task.Run(() => index.Find(code));

        lock (Gate)
        {
            // تُخزَّن النتيجة (حتى الفارغة) مؤقتاً، وتُفرَّغ الذاكرة المؤقتة عند امتلائها.
            if (_recent.Count >= RecentLimit) _recent.Clear();
            _recent[code] = hit;
        }
        return hit;
    }

    /// <summary>باركودات المعرف الداخلي من الفهرس.</summary>
    public static async Task<List<string>> InternalBarcodesAsync()
    {
        if (!_loaded) await EnsureLoadedAsync();
        // With no index, from a missing file or a failed load, the result is an empty list rather
        // than null.
        lock (Gate) return _index?.InternalBarcodes ?? new List<string>(0);
    }

    /// <summary>يفرغ الحالة الثابتة (للاختبارات أو عند تبديل الملف).</summary>
    public static void Reset()
    {
        // Clearing _load as well as _loaded makes the next EnsureLoadedAsync start a fresh read,
        // possibly of a new PathOverride file.
        lock (Gate)
        {
            _generation++;
            _loaded = false;
            _load = null;
            _index = null;
            _recent.Clear();
            LoadError = null;
        }
    }
}

/// <summary>صف بحقول مختصرة لتسلسل الكتالوج وإعادة بناء الصنف منه.</summary>
internal sealed class CatalogRow
{
    /// <summary>
    /// These one-letter JSON names are the keys written in the catalogue file. Renaming one means
    /// existing files no longer fill that field.
    /// </summary>
    [JsonPropertyName("i")] public int Id { get; set; }
    [JsonPropertyName("n")] public string Name { get; set; } = "";
    [JsonPropertyName("p")] public decimal Purchase { get; set; }
    [JsonPropertyName("s")] public decimal Sale { get; set; }
    [JsonPropertyName("g")] public bool Grouped { get; set; }
    [JsonPropertyName("b")] public List<Code> Barcodes { get; set; } = new();
    [JsonPropertyName("k")] public List<Pack> Packagings { get; set; } = new();
    /// <summary>
    /// Position in Barcodes of the barcode that matched the lookup.
    /// </summary>
    [JsonPropertyName("m")] public int Matched { get; set; }

    internal sealed class Code
    {
        [JsonPropertyName("c")] public string Barcode { get; set; } = "";
        [JsonPropertyName("v")] public string? Variant { get; set; }
    }

    internal sealed class Pack
    {
        [JsonPropertyName("n")] public string Name { get; set; } = "";
        [JsonPropertyName("u")] public int Units { get; set; }
        [JsonPropertyName("s")] public decimal Sale { get; set; }
    }

    internal static CatalogRow Of(CatalogItem item, int matched) => new()
    {
        Id = item.Id,
        Name = item.Name,
        Purchase = item.PurchasePrice,
        Sale = item.SalePrice,
        Grouped = item.IsGrouped,
        Matched = matched,
        Barcodes = item.Barcodes.Select(b => new Code
        {
            Barcode = b.Barcode,
            Variant = b.VariantName,
        }).ToList(),
        Packagings = item.Packagings.Select(k => new Pack
        {
            Name = k.Name,
            Units = k.Units,
            Sale = k.SalePrice,
        }).ToList(),
    };

    /// <summary>
    /// Builds a new item with its own lists. Source and Sold are not in the row, so they keep their
    /// default values.
    /// </summary>
    internal CatalogHit ToHit()
    {
        var item = new CatalogItem
        {
            Id = Id,
            Name = Name,
            PurchasePrice = Purchase,
            SalePrice = Sale,
            IsGrouped = Grouped,
        };
        item.Barcodes.AddRange(Barcodes.Select(b => new CatalogBarcode
        {
            Barcode = b.Barcode,
            VariantName = b.Variant,
        }));
        item.Packagings.AddRange(Packagings.Select(k => new CatalogPackaging
        {
            Name = k.Name,
            Units = k.Units,
            SalePrice = k.Sale,
        }));
        // Matched is used as an index, so it must lie within 0 to Barcodes.Count-1. For example,
        // with three barcodes and Matched 1, the hit points at the second barcode.
        return new CatalogHit { Item = item, Matched = item.Barcodes[Matched] };
    }
}

/// <summary>صنف في الكتالوج.</summary>
public sealed class CatalogItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal PurchasePrice { get; set; }
    public decimal SalePrice { get; set; }
    public bool IsGrouped { get; set; }
    public string Source { get; set; } = string.Empty;
    public double Sold { get; set; }

    /// <summary>جميع الباركودات، "Barcodes[0]" هو باركود الصنف نفسه.</summary>
    public List<CatalogBarcode> Barcodes { get; } = new();
    public List<CatalogPackaging> Packagings { get; } = new();

    /// <summary>
    /// An item with no barcodes gives an empty string instead of throwing.
    /// </summary>
    public string MainBarcode => Barcodes.Count > 0 ? Barcodes[0].Barcode : string.Empty;
    /// <summary>
    /// Returns the same list as Barcodes, including the main barcode at index 0.
    /// </summary>
    public IEnumerable<CatalogBarcode> Variants => Barcodes;
}

public sealed class CatalogBarcode
{
    public string Barcode { get; set; } = string.Empty;
    public string? VariantName { get; set; }
}

public sealed class CatalogPackaging
{
    public string Name { get; set; } = string.Empty;
    public int Units { get; set; }
    public decimal SalePrice { get; set; }
}

/// <summary>نتيجة البحث: الصنف المعثور عليه والباركود الذي طابقه.</summary>
public sealed class CatalogHit
{
    public CatalogItem Item { get; init; } = null!;
    /// <summary>الباركود المطابق من باركودات الصنف.</summary>
    public CatalogBarcode? Matched { get; init; }

    /// <summary>هل الصنف ضمن مجموعة متغيرات.</summary>
    public bool IsVariantOfGroup => Item.IsGrouped;

    /// <summary>
    /// Builds the item name, then the matched variant in parentheses when it has one, then a
    /// packaging-count suffix when packagings exist. Matched is dereferenced without a check, so it
    /// must be set.
    /// </summary>
    public override string ToString()
        => $"{Item.Name}{(string.IsNullOrEmpty(Matched!.VariantName) ? "" : $" ({Matched.VariantName})")}"
           + (Item.Packagings.Count > 0 ? $" · تعبئات {Item.Packagings.Count}" : "");

    /// <summary>
    /// Compares with ==, which is an exact ordinal match. First throws InvalidOperationException
    /// when no barcode matches, so the item must own the given barcode.
    /// </summary>
    internal static CatalogHit Of(CatalogItem item, string barcode)
        => new() { Item = item, Matched = item.Barcodes.First(b => b.Barcode == barcode) };
}
