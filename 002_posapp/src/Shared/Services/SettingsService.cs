/*
 * Keeps one process-wide copy of the shop settings in two static slots, the per-user effective
 * settings and the file cache, and Load prefers them in that order. Reads go through
 * ReadFileOrCopy, which falls back to the .bak file and rewrites the main file from it. Writes go
 * through Save and WriteFileAtomic, which refresh the .bak only from a main file that still
 * parses. LoadForCurrentUserAsync builds the effective settings from the employee service, then
 * overlays the print, backup and login sections from the local file and WhatsApp from the central
 * store. Every read path ends by forcing the always-visible switches on.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Events;

namespace pos_app.Shared.Services;

public partial class SettingsService
{
    /// <summary>
    /// When set, this replaces the default path beside the executable for both reads and writes,
    /// and the .bak path follows it.
    /// </summary>
    internal static string? SettingsFilePathOverride;

    private static string SettingsFilePath =>
        SettingsFilePathOverride ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");

    private static string BackupFilePath => SettingsFilePath + ".bak";

	    private static readonly string LogFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings_debug.log");
	    /// <summary>
	    /// Indented output keeps the saved file readable, and case-insensitive names let a file
	    /// whose keys differ only in casing still bind.
	    /// </summary>
	    private static readonly JsonSerializerOptions JsonOptions = new()
	    {
	        WriteIndented = true,
	        PropertyNameCaseInsensitive = true
	    };

	    private static void Log(string msg)
	    {
	        // Any I/O failure is swallowed, so logging never makes a load or save throw.
	        try { File.AppendAllText(LogFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {msg}\n"); } catch { }
	    }

    /// <summary>
    /// File-backed copy. After a successful per-user load it is the same object as
    /// _effectiveUserSettings.
    /// </summary>
    private static AppSettings? _cachedSettings;
    /// <summary>
    /// Set only by LoadForCurrentUserAsync, its failure path and SetEffectiveForTest, and cleared
    /// by Reset. While it is non-null, Load returns it and Save replaces it.
    /// </summary>
    private static AppSettings? _effectiveUserSettings;

    public static AppSettings Load()
    {
        AppSettings settings;
        // The shared instance itself is returned, not a copy, so a caller that mutates it changes
        // what every later Load sees.
        if (_effectiveUserSettings != null) settings = _effectiveUserSettings;
        else if (_cachedSettings != null) settings = _cachedSettings;
        else
        {
            try
            {
                _cachedSettings = ReadFileOrCopy();
                if (_cachedSettings == null)
                {
                    // When neither the main file nor the .bak parses, defaults are used. The file
                    // is written only if it is absent, so an unreadable file stays on disk instead
                    // of being overwritten.
                    _cachedSettings = new AppSettings();
                    // لا يُكتب الملف إلا إن لم يكن موجوداً أصلاً.
                    if (!File.Exists(SettingsFilePath)) Save(_cachedSettings);
                }
                // Runs only on a fresh read; settings already cached are returned without this
                // step.
                SettingsVisibilityPolicy.ShowInventoryBarButtons(_cachedSettings);
            }
            catch
            {
                // Defaults stay cached after a failure, so later calls return them without
                // retrying the file until Reload.
                _cachedSettings = new AppSettings();
            }
            settings = _cachedSettings;
        }

        // المصدر الرئيسي لإعدادات الواتساب: الجدول المركزي
        try
        {
            // Runs on every call, even against the cached object, so the central values overwrite
            // the in-memory WhatsApp section each time. A failure keeps whatever was there.
            var central = WhatsAppCentralSettings.Get();
            if (central != null) settings.WhatsApp = central;
        }
        catch { }

        // فرض الخصائص التي يجب ظهورها دائماً
        SettingsVisibilityPolicy.EnforceAlwaysVisible(settings);
        return settings;
    }

    /// <summary>إعدادات الطباعة — تُقرأ من الملف المحلّي (لا تُدار من الإدارة).</summary>
    internal static PrintSettings? PrintSection => (_effectiveUserSettings ?? _cachedSettings ?? Load())?.Print;

    /// <summary>إعدادات المخزون من الإعدادات الفعّالة الحالية.</summary>
    internal static InventorySettings? InventorySection => (_effectiveUserSettings ?? _cachedSettings ?? Load())?.Inventory;

    /// <summary>
    /// Bypasses both caches and re-reads disk on every call, returning a new object. Unlike Load,
    /// it applies no WhatsApp overlay and never writes a missing file.
    /// </summary>
    public static AppSettings LoadFromFile()
    {
        var settings = new AppSettings();
        try
        {
            settings = ReadFileOrCopy() ?? new AppSettings();
        }
        catch { }

        SettingsVisibilityPolicy.EnforceAlwaysVisible(settings);
        SettingsVisibilityPolicy.ShowInventoryBarButtons(settings);
        return settings;
    }

    public static async Task LoadForCurrentUserAsync()
    {
        Log($"======= LoadForCurrentUserAsync START =======");
        Log($"  CurrentUser: {App.CurrentUser?.Username ?? "NULL"}, Role: {App.CurrentUser?.Role ?? "NULL"}, Id: {App.CurrentUser?.Id.ToString() ?? "NULL"}");

        try
        {
            // App.ServiceProvider must already be built. If it is null, the exception ends up in
            // the catch below like any other failure.
            using var scope = App.ServiceProvider!.CreateScope();
            var employeeService = scope.ServiceProvider.GetRequiredService<IEmployeeSettingsService>();

            // نفترض الإدارة إن لم يكن هناك مستخدم مسجّل
            AppSettings settings;
            // With no logged-in user, or with the role exactly "Admin", the service is asked for
            // id -1. Every other role asks for its own Id.
            if (App.CurrentUser == null)
            {
                Log($"  -> Loading ADMIN settings (no login = admin, UserId=-1)");
                settings = await employeeService.GetEffectiveSettingsAsync(-1);
            }
            else if (App.CurrentUser.Role == "Admin")
            {
                Log($"  -> Loading ADMIN settings (UserId=-1)");
                settings = await employeeService.GetEffectiveSettingsAsync(-1);
            }
            else
            {
                Log($"  -> Loading EFFECTIVE settings for UserId={App.CurrentUser.Id}");
                settings = await employeeService.GetEffectiveSettingsAsync(App.CurrentUser.Id);
            }

            Log($"  DB Sidebar: Sales={settings.Sidebar.ShowSales}, Returns={settings.Sidebar.ShowReturns}, Inv={settings.Sidebar.ShowInventory}, Cust={settings.Sidebar.ShowCustomers}, Exp={settings.Sidebar.ShowExpenses}, Inv2={settings.Sidebar.ShowInvoices}, Treas={settings.Sidebar.ShowTreasury}, Stats={settings.Sidebar.ShowStatistics}");
            Log($"  DB Access: Sales={settings.Access.CanAccessSales}, Returns={settings.Access.CanAccessReturns}, Inv={settings.Access.CanAccessInventory}, Purch={settings.Access.CanAccessPurchases}, Cust={settings.Access.CanAccessCustomers}, Exp={settings.Access.CanAccessExpenses}, Treas={settings.Access.CanAccessTreasury}, Stats={settings.Access.CanAccessStatistics}, Settings={settings.Access.CanAccessSettings}, Invoices={settings.Access.CanAccessInvoices}");

            // نسخ الحقول المحلية التي لا تأتي من قاعدة البيانات
            var localSettings = SettingsService.LoadFromFile();
            // These three sections always come from the local file, whatever the employee service
            // returned for them.
            settings.Print = localSettings.Print;
            settings.Backup = localSettings.Backup;
            settings.Login = localSettings.Login;

            // الواتساب: الجدول المركزي يتفوّق على أي قيم محليّة قديمة.
            try
            {
                var central = WhatsAppCentralSettings.Get();
                if (central != null) settings.WhatsApp = central;
            }
            catch (Exception whEx)
            {
                // The local WhatsApp section is used only when the central store throws. A null
                // result from Get leaves the service's value in place.
                Log($"  ⚠️ WhatsAppCentralSettings.Get failed: {whEx.Message} — fallback to local JSON");
                if (localSettings.WhatsApp != null) settings.WhatsApp = localSettings.WhatsApp;
            }

            // Both slots point to the same object, so Load and Save after this work on the
            // per-user settings.
            _effectiveUserSettings = settings;
            _cachedSettings = _effectiveUserSettings;
            Log($"  _effectiveUserSettings SET successfully");
            Log($"======= LoadForCurrentUserAsync END (SUCCESS) =======");
        }
        catch (Exception ex)
        {
            Log($"  ❌ EXCEPTION: {ex.GetType().Name}: {ex.Message}");
            Log($"  StackTrace: {ex.StackTrace}");
            if (ex.InnerException != null)
                Log($"  InnerException: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");

            // Admins and a run with no user keep whatever was cached before. Only a non-admin
            // employee is switched to local-file settings with a new default AccessPermissions.
            if (App.CurrentUser != null && App.CurrentUser.Role != "Admin")
            {
                // الإغلاق آمن: يُعاد الموظف إلى الصلاحيات الافتراضية حتى التحميل الناجح التالي.
                var fallback = SettingsService.LoadFromFile();
                fallback.Access = new AccessPermissions();
                _effectiveUserSettings = fallback;
                _cachedSettings = fallback;
                Log($"  -> FAIL-CLOSED: default employee access until the next successful load");
            }

            Log($"======= LoadForCurrentUserAsync END (FAILED) =======");
        }
    }

    /// <summary>
    /// Fills both slots directly, skipping the employee service and the file.
    /// </summary>
    internal static void SetEffectiveForTest(AppSettings settings)
    {
        _effectiveUserSettings = settings;
        _cachedSettings = settings;
    }

    public static async Task RefreshEffectiveAndNotifyAsync()
    {
        // Refreshes the per-user settings, then raises SettingsChanged with the result. When there
        // is no Application dispatcher, the event is not raised at all.
        await LoadForCurrentUserAsync();
        var latest = Load();
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null) return;
        // When already on the UI thread, the event is raised inline instead of being queued.
        if (dispatcher.CheckAccess())
            SettingsEvents.RaiseSettingsChanged(latest);
        else
            await dispatcher.InvokeAsync(() => SettingsEvents.RaiseSettingsChanged(latest));
    }

    /// <summary>
    /// قراءة الملف الرئيسي، وعند تلفه يُستعان بنسخته <c>.bak</c> (وتُرمّم الرئيسية منها).
    /// إن لم تُقرأ أيّ منهما يُعاد <c>null</c>.
    /// </summary>
    private static AppSettings? ReadFileOrCopy()
    {
        var main = ParseFile(SettingsFilePath);
        if (main != null) return main;

        // Reached only when the main file is missing or does not parse. A repair failure is
        // logged, but the parsed copy is still returned.
        var copy = ParseFile(BackupFilePath);
        if (copy == null) return null;

        Log("appsettings.json لا يُقرأ: قُرئت نسخته الثانية");
        // The .bak text is passed on unchanged rather than being re-serialized from the parsed
        // object.
        try { WriteTempThenReplace(File.ReadAllText(BackupFilePath)); }
        catch (Exception ex) { Log("تعذّر إصلاح appsettings.json: " + ex.Message); }
        return copy;
    }

    private static AppSettings? ParseFile(string path)
    {
        try
        {
            // A missing file, a read error, invalid JSON and a literal null document all return
            // null, so callers treat them alike.
            if (!File.Exists(path)) return null;
            var json = File.ReadAllText(path);
            var settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions);
            // Receives the raw text as well as the parsed object.
            if (settings != null) NewShopDefaults.KeepPreviousDefaults(settings, json);
            return settings;
        }
        catch { return null; }
    }

    /// <summary>
    /// الكتابة مع حماية المحل من ملف تالف: قبل أن تستبدل نسخةٌ جديدة ملفاً <b>صالحاً</b>
    /// بصيغة سليمة، تُؤخذ منه نسخة <c>.bak</c>. إن كان الملف تالفاً فلا تُؤخذ منه نسخة،
    /// فتبقى النسخة على آخر ملف سليم.
    /// </summary>
    private static void WriteFileAtomic(string json)
    {
        // The current main file is re-parsed first. A file that fails to parse is not copied, so
        // the .bak keeps the last version that did parse.
        if (ParseFile(SettingsFilePath) != null)
        {
            // A failed backup copy is only logged, and the write still goes ahead.
            try { File.Copy(SettingsFilePath, BackupFilePath, overwrite: true); }
            catch (Exception ex) { Log("تعذّرت نسخة appsettings.json الثانية: " + ex.Message); }
        }

        WriteTempThenReplace(json);
    }

    /// <summary>
    /// Writes the text to a temporary file beside the settings file, flushes it to disk, then puts
    /// it in place of the settings file in one rename, so a crash leaves either the old file or the
    /// new one, never half of one.
    /// </summary>
    private static void WriteTempThenReplace(string json)
    {
        var target = SettingsFilePath;
        var temp = target + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
        {
            writer.Write(json);
            writer.Flush();
            stream.Flush(flushToDisk: true);
        }
        File.Move(temp, target, overwrite: true);
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            // حفظ الواتساب في الجدول المركزي
            if (settings.WhatsApp != null)
            {
                // The central WhatsApp store is written first. Its failure is only logged and does
                // not stop the file write.
                try { WhatsAppCentralSettings.Save(settings.WhatsApp); }
                catch (Exception waEx) { Log("  ⚠️ WhatsAppCentralSettings.Save failed: " + waEx.Message); }
            }

            WriteFileAtomic(JsonSerializer.Serialize(settings, JsonOptions));
            // The cache keeps the caller's object itself, so later changes to that object show
            // through Load.
            _cachedSettings = settings;

            // إذا تم حفظ الإعدادات يدوياً (مثلاً من نافذة الإعدادات)، يجب تحديث الإعدادات الفعالة للمستخدم الحالي دون التسبب في حلقة تحميل لانهائية
            if (_effectiveUserSettings != null)
            {
                // Replaced only when a per-user set is already active, so Save never creates one.
                _effectiveUserSettings = settings;
            }

            // مزامنة قيمة تقريب السعر
            if (settings.Inventory != null)
            {
                PriceRoundingStore.SyncToDb(settings.Inventory.PriceRoundingValue);
            }
            // Raised on the calling thread, unlike in RefreshEffectiveAndNotifyAsync.
            SettingsEvents.RaiseSettingsChanged(settings);
        }
        catch (Exception ex)
        {
            // Any failure, including one thrown by an event handler, is rethrown wrapped with the
            // original as InnerException. Steps that already ran are not undone.
            throw new Exception($"فشل حفظ الإعدادات: {ex.Message}", ex);
        }
    }

    public static AppSettings Reload()
    {
        // Clears only the file cache. While per-user settings are set, Load still returns them and
        // the file is not reread.
        _cachedSettings = null;
        return Load();
    }

    public static void Reset()
    {
        // Also drops the per-user settings, so after the save Load serves plain defaults until the
        // next per-user load.
        _cachedSettings = new AppSettings();
        _effectiveUserSettings = null;
        Save(_cachedSettings);
    }

    // دوال مساعدة للحصول على قيم محددة
    public static T GetSetting<T>(Func<AppSettings, T> selector)
    {
        // Goes through Load, so the selector sees the per-user settings when they are set.
        var settings = Load();
        return selector(settings);
    }

    public static void UpdateSetting(Action<AppSettings> updater)
    {
        // Mutates the shared object returned by Load before saving, so the change is visible in
        // memory even if Save throws.
        var settings = Load();
        updater(settings);
        Save(settings);
    }
}
