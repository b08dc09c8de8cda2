/*
 * Keeps per-screen drafts as JSON files in a drafts folder, with each string key turned into a
 * file name. ScheduleSave waits 700 ms and is restarted by each newer call for the same key;
 * SaveNow writes at once, and Clear deletes the draft. All three bump a per-key generation
 * counter. A write proceeds only if its generation is still the latest once it holds the shared
 * I/O lock, so a delayed save cannot bring back a draft after Clear. Load moves unreadable files
 * aside, and screens register flush callbacks that FlushAll runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace pos_app.Shared.Services;

/// <summary>
/// تخزين موحّد لمسودّات الشاشات كملفات JSON: حفظ فوري أو مؤجّل (debounce)،
/// كتابة ذرّية عبر ملف مؤقت، وعدّاد جيل لكل مفتاح يمنع حفظاً معلّقاً من إعادة مسودّة بعد حذفها.
/// </summary>
public static class DraftStore
{
    /// <summary>
    /// The delay each ScheduleSave waits; any newer call for the same key within this time cancels
    /// the older one.
    /// </summary>
    private const int DebounceMs = 700;
    /// <summary>
    /// Holds at most one pending token per key; a finished task removes only its own entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CancellationTokenSource> _pending = new();
    private static readonly object _ioLock = new();
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    private static string? _dir;

    // generation per key: منع استعادة الحفظ المعلّق (debounce) بعد Clear
    private static readonly ConcurrentDictionary<string, long> _generation = new();

    /// <summary>
    /// The first call for a key stores 1 and each later call adds one and returns the new value:
    /// SaveNow, then Clear, then SaveNow gives generations 1, 2 and 3.
    /// </summary>
    private static long NextGeneration(string key)
        => _generation.AddOrUpdate(key, 1L, static (_, v) => v + 1L);

    /// <summary>هل هذا الحفظ ما يزال الأحدث لمفتاحه؟</summary>
    private static bool IsCurrent(string key, long gen)
        => _generation.TryGetValue(key, out var g) && g == gen;

    // مجلد drafts بجانب البرنامج إن أمكنت الكتابة فيه، وإلا تحت LocalApplicationData
    private static string Dir
    {
        get
        {
            if (_dir != null) return _dir;
            var beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drafts");
            try
            {
                Directory.CreateDirectory(beside);
                // كتابة اختبارية: قد يكون المجلد للقراءة فقط
                var probe = Path.Combine(beside, ".w");
                // The probe write proves the folder is writable and not merely creatable.
                File.WriteAllText(probe, "1");
                File.Delete(probe);
                _dir = beside;
            }
            catch
            {
                try
                {
                    // If even this folder cannot be created, the folder beside the program is kept
                    // anyway, and later failed writes are swallowed in WriteAtomic.
                    var la = Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData), "Torromex", "drafts");
                    Directory.CreateDirectory(la);
                    _dir = la;
                }
                catch { _dir = beside; }
            }
            return _dir;
        }
    }

    private static string PathOf(string key)
        => Path.Combine(Dir, SanitizeKey(key) + ".json");

    // للاختبارات: مسار ملف المسودّة لمفتاحٍ معطى
    internal static string PathForTest(string key) => PathOf(key);

    private static string SanitizeKey(string key)
    {
        // Each invalid file-name character becomes an underscore, so keys such as "a/b" and "a_b"
        // map to the same file.
        foreach (var c in Path.GetInvalidFileNameChars())
            key = key.Replace(c, '_');
        return key;
    }

    /// <summary>حفظ فوريّ (يُلغي أي حفظ مؤجّل لنفس المفتاح)</summary>
    public static void SaveNow<T>(string key, T data) where T : class
    {
        CancelPending(key);
        var gen = NextGeneration(key);
        WriteAtomic(key, data, gen);
    }

    /// <summary>حفظ مؤجّل بعد توقّف الكتابة (debounce)</summary>
    public static void ScheduleSave<T>(string key, T data) where T : class
    {
        CancelPending(key);
        var cts = new CancellationTokenSource();
        // The token is registered before the generation bump and the task start, so a following
        // SaveNow, ScheduleSave or Clear finds and cancels it.
        _pending[key] = cts;
        var gen = NextGeneration(key);
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(DebounceMs, cts.Token);
                if (cts.IsCancellationRequested) return;
                WriteAtomic(key, data, gen);
            }
            catch (OperationCanceledException) { }
            catch { }
            finally
            {
                // Removes the entry only while it still maps to this token, so a newer call's
                // token stays registered.
                _pending.TryRemove(new KeyValuePair<string, CancellationTokenSource>(key, cts));
                cts.Dispose();
            }
        });
    }

    /// <summary>
    /// يُحمّل المسودّة إن وُجدت؛ الملف التالف يُنقل إلى <c>.bad</c> ويُرجع <c>null</c>.
    /// </summary>
    public static T? Load<T>(string key) where T : class
    {
        try
        {
            var path = PathOf(key);
            if (!File.Exists(path)) return null;
            var json = File.ReadAllText(path);
            // An empty or whitespace-only file gives null and is left in place.
            return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<T>(json, JsonOptions);
        }
        catch
        {
            // ملف تالف: يُنقل جانباً بدل حذفه
            try
            {
                var bad = PathOf(key);
                // Any read or parse failure renames the file to .bad, replacing an older .bad, so
                // the next Load finds no draft.
                if (File.Exists(bad)) File.Move(bad, bad + ".bad", true);
            }
            catch { }
            return null;
        }
    }

    /// <summary>حذف المسودّة (بعد حفظ/تصفية/تحويل/استعادة)</summary>
    public static void Clear(string key)
    {
        CancelPending(key);
        NextGeneration(key);           // حفظ معلّق يصير قديماً فلا يُكتب
        lock (_ioLock) TryDelete(PathOf(key));
    }

    /// <summary>هل توجد مسودّة محفوظة لهذا المفتاح؟</summary>
    public static bool Exists(string key)
    {
        try { return File.Exists(PathOf(key)); }
        catch { return false; }
    }

    private static void CancelPending(string key)
    {
        if (_pending.TryRemove(key, out var cts))
        {
            try { cts.Cancel(); } catch { }
        }
    }

    /// <summary>كتابة ذرّية عبر ملف مؤقت ثم استبدال الملف الأصلي</summary>
    private static void WriteAtomic<T>(string key, T data, long generation) where T : class
    {
        try
        {
            var path = PathOf(key);
            var tmp = path + ".tmp";
            var json = JsonSerializer.Serialize(data, JsonOptions);
            lock (_ioLock)
            {
                // تحقّق تحت قفل الكتابة: قد يكون حفظٌ أحدث أو حذفٌ قد جرى
                if (!IsCurrent(key, generation)) return;
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None,
                    4096, FileOptions.WriteThrough))
                {
                    // Writes UTF-8 without a byte-order mark. WriteThrough and Flush(true) push
                    // the bytes to disk before the rename, so the draft path never shows a
                    // half-written file.
                    var bytes = new UTF8Encoding(false).GetBytes(json);
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }
                // The move overwrites the existing draft.
                File.Move(tmp, path, true);
            }
        }
        catch { /* فشل الحفظ لا يعطّل الشاشة */ }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// يستدعي كل دوال تفريغ المسودّات المسجّلة، متجاهلاً أخطاءها.
    /// </summary>
    public static void FlushAll()
    {
        // Runs every registered handler and ignores their exceptions, so one failing screen does
        // not stop the others from flushing.
        foreach (var h in _flushHandlers.Values)
        {
            try { h(); } catch { }
        }
    }

    // دوال التفريغ المسجّلة من الشاشات حسب المفتاح، تُستدعى في <see cref="FlushAll"/>
    private static readonly ConcurrentDictionary<string, Action> _flushHandlers = new();

    /// <summary>
    /// Registering the same key again replaces its earlier handler.
    /// </summary>
    public static void RegisterFlush(string key, Action flush) => _flushHandlers[key] = flush;

    public static void UnregisterFlush(string key)
    {
        _flushHandlers.TryRemove(key, out _);
    }
}
