using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using pos_app.Models;
using pos_app.Shared.Services.Diagnostics;

namespace pos_app.Shared.Services.DocumentChanges;

/// <summary>
/// مخزن «المقروء» على الجهاز.
///
/// الهويّة: ملفّ محلّي لكل قاعدة (بصمة هويّة القاعدة) ولكل حساب مستخدم.
///
/// المكان: JSON محلّي داخل <c>LocalApplicationData\Torromex\changes-read</c>
/// مجلّداً لكل قاعدة ثم ملفّاً لكل حساب. كتابة واحدة بعد كل علامة.
/// والملف يُكتب عبر ملفّ مؤقّت وتُحفظ نسخته السابقة <c>.bak</c>، وعند التلف لا يُحذَف.
/// </summary>
public static class ChangeReadStore
{
    /// <summary>
    /// مستمعو التغيير. يُحفظون بمراجع <b>ضعيفة</b> فلا يُمسِك المخزن بما
    /// يسمعه، ويُزال المستمع بـ«-=».
    /// </summary>
    public static event Action Changed
    {
        add { if (value is null) return; lock (Gate) Listeners.Add(new System.WeakReference<Action>(value)); }
        remove { if (value is null) return; lock (Gate) Listeners.RemoveAll(w => !w.TryGetTarget(out var a) || a == value); }
    }

    internal static string? FolderOverrideForTest;

    internal static Func<string> AccountKey = DefaultAccount;

    internal static string DefaultAccount() =>
        App.CurrentUser is { Id: var ui64 }
            ? "u" + ui64.ToString(CultureInfo.InvariantCulture)
            : "admin";

    private static readonly object Gate = new();
    private static readonly Dictionary<string, ChangeReadState> Cache = new(StringComparer.Ordinal);
    private static readonly List<System.WeakReference<Action>> Listeners = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    private static string _dbTag = string.Empty;
    private static readonly bool GuardCommandLine = IsGuardCommandLine();

    public static string TagOf(string? databaseIdentity) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((databaseIdentity ?? string.Empty).Trim().ToLowerInvariant())), 0, 8).ToLowerInvariant();

    /// <summary>
    /// القاعدة العاملة. عند التبديل ينتقل التخزين إلى ملفّها مع حسابها.
    /// </summary>
    public static void Use(string? databaseIdentity)
    {
        var tag = TagOf(databaseIdentity);
        lock (Gate) _dbTag = tag;
    }

    /// <summary>
    /// هل ثُبِّت خطّ أساسٍ لتدفّق.
    /// </summary>
    public static bool HasBaseline(char stream)
    {
        lock (Gate)
        {
            var s = Current();
            return s != null && s.Floors.ContainsKey(stream.ToString());
        }
    }

    /// <summary>
    /// ثبّت خطّ أساسٍ من رأسٍ ظاهرة لتدفّقٍ لم يُثبَّت له بعد: التغييرات
    /// السابقة على التثبيت مقروءة.
    /// </summary>
    public static void SetBaseline(char stream, long maxId, DateTime maxAt)
    {
        lock (Gate)
        {
            var s = Current();
            if (s != null && ChangeReadRules.Baseline(s, stream, maxId, maxAt))
                Save(s);
        }
    }

    /// <summary>
    /// خط الأساس لتدفّق: تغييرات ذلك المصدر وقت ثبوته أو قبله = مقروءة.
    /// إن لم يثبت المصدر يُعاد <c>long.MaxValue</c> فيبقى كلّه مقروءاً.
    /// </summary>
    public static (long Id, DateTime At) Floor(char stream)
    {
        lock (Gate)
        {
            var s = Current();
            if (s == null || !s.Floors.TryGetValue(stream.ToString(), out var f) || f == null)
                return (long.MaxValue, DateTime.MaxValue);
            var sec = Math.Min(f.Second, DateTime.MaxValue.Ticks / TimeSpan.TicksPerSecond) * TimeSpan.TicksPerSecond;
            return (f.Id, new DateTime(Math.Max(0, sec)));
        }
    }

    public static bool IsRead(ChangeKey key)
    {
        lock (Gate)
        {
            var s = Current();
            return s == null || ChangeReadRules.IsRead(s, key);
        }
    }

    /// <summary>
    /// عدد المسجّلات غير المقروءة (لا الصفوف — التغيير الواحد قد يمسّ عدّة
    /// مستندات فيُعدّ مرّة واحدة).
    /// </summary>
    public static int CountUnread(IEnumerable<ChangeKey> keys)
    {
        lock (Gate)
        {
            var s = Current();
            if (s == null) return 0;
            var ids = new HashSet<(char, long)>();
            foreach (var k in keys)
                if (!ChangeReadRules.IsRead(s, k))
                    ids.Add((k.Stream, k.Id));
            return ids.Count;
        }
    }

    /// <summary>
    /// وضع علامة قراءة على مسجّلات، ثم الحفظ وإبلاغ المستمعين إن تغيّر شيء.
    /// </summary>
    public static void MarkRead(IEnumerable<ChangeKey> keys)
    {
        bool changed;
        lock (Gate)
        {
            var s = Current();
            changed = s != null && ChangeReadRules.Mark(s, keys);
            if (changed) Save(s!);
        }
        if (changed)
            Raise();
    }

    /// <summary>
    /// بعد تسجيل الدخول/تبديل الحساب: أبلِغ المستمعين.
    /// </summary>
    public static void NotifyAccountChanged()
    {
        Raise();
    }

    internal static void ForgetForTest()
    {
        lock (Gate) Cache.Clear();
    }

    internal static void CleanSelfTestFolder()
    {
        try { if (Directory.Exists(SelfTestFolder)) Directory.Delete(SelfTestFolder, true); } catch { /* تنظيف */ }
    }

    private static string SelfTestFolder =>
        Path.Combine(Path.GetTempPath(), "ralvarex-guard-changes-read-" + Environment.ProcessId);

    private static bool IsGuardCommandLine()
    {
        return false;
    }

    private static string Root
    {
        get
        {
            var folder = FolderOverrideForTest;
            if (folder is null)
            {
                folder = GuardCommandLine || pos_app.Shared.Diagnostics.SelfTestRegistry.Running ? SelfTestFolder : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Torromex",
                    "changes-read");
            }
            return folder;
        }
    }

    internal static string FilePath(string dbTag, string account) =>
        Path.Combine(Root, dbTag, account + ".json");

    private static string SafeAccount()
    {
        string key;
        try { key = AccountKey() ?? "admin"; } catch { key = "admin"; }
        var safe = new string(key.Where(char.IsLetterOrDigit).ToArray());
        return safe.Length == 0 ? "admin" : safe;
    }

    private static ChangeReadState? Current()
    {
        if (_dbTag.Length == 0) return null;
        var account = SafeAccount();
        var key = Root + "|" + _dbTag + "|" + account;
        if (Cache.TryGetValue(key, out var s))
            return s;
        s = Load(FilePath(_dbTag, account));
        Cache[key] = s;
        return s;
    }

    private static ChangeReadState Load(string path)
    {
        var damaged = false;
        foreach (var file in new[] { path, path + ".bak" })
        {
            try
            {
                if (!File.Exists(file)) continue;
                var raw = File.ReadAllText(file);
                var s = JsonSerializer.Deserialize<ChangeReadState>(raw, Json);
                if (s is null) { damaged = true; continue; }
                if (damaged) Warn("ملفّ المقروء لا يُقرأ — أُخذت نسخته الاحتياطية", null);
                return s.Normalize();
            }
            catch (Exception ex)
            {
                damaged = true;
                Warn("تعذّرت قراءة ملفّ المقروء: " + Path.GetFileName(file), ex);
            }
        }
        // لا يُحذَف الملفّ التالف حتى لو فشل الملف والنسخة الاحتياطية معاً؛
        // يُكتب الجديد فوقه عند أول حفظ.
        if (damaged)
            Warn("ملفّ المقروء ونسخته لا يُقرآن — خطّ أساسٍ جديد (كل ما سبق مقروء)", null);
        return new ChangeReadState();
    }

    private static void Save(ChangeReadState state)
    {
        try
        {
            var path = FilePath(_dbTag, SafeAccount());
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(state, Json));
            if (File.Exists(path))
            {
                try { File.Replace(tmp, path, path + ".bak", true); }
                catch { File.Copy(path, path + ".bak", true); File.Move(tmp, path, true); }
            }
            else File.Move(tmp, path, true);
        }
        catch (Exception ex)
        {
            // فشل الحفظ يُسجَّل ولا يُبتلَع بصمت.
            Warn("تعذّر حفظ ملفّ المقروء", ex);
        }
    }

    private static void Warn(string message, Exception? ex)
    {
        try { AppLog.Warn("Changes", message, ex); } catch { /* المسجّل آمن: سجّل إن استطعت */ }
    }

    private static void Raise()
    {
        List<Action> listeners;
        lock (Gate)
        {
            Listeners.RemoveAll(w => !w.TryGetTarget(out _));
            listeners = new();
            foreach (var w in Listeners)
                if (w.TryGetTarget(out var a)) listeners.Add(a);
        }
        foreach (var a in listeners)
            try { a(); } catch { /* مستمعٌ معطوب لا يوقف الباقين */ }
    }
}
