/*
 * Reads, writes and seeds the EmployeeSettings rows, each holding one AppSettings object as JSON.
 * A UserId of null marks the shared template, -1 the administrator, and any other value one
 * employee. Readers resolve effective settings by falling from an employee's own row to the
 * template and then to built-in defaults. Every load passes through DeserializeSettings and every
 * write through SerializeSettings or SerializeKeeping, so the visibility policy and carried
 * unknown fields apply in both directions. Writers share one process-wide semaphore and refresh
 * open windows only after releasing it. MigrateFromLegacyAsync acts only on an empty table, so it
 * must run before EnsureSystemDefaultExistsAsync or EnsureAdminSettingsRowAsync, which add rows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using System.IO;

namespace pos_app.Shared.Services
{
    public class EmployeeSettingsService : IEmployeeSettingsService
    {
        // SemaphoreSlim instead of lock so that await is allowed inside
        private static readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Readers query with AsNoTracking and hand back fresh deserialized objects. Writers load
        /// tracked entities so that assigning SettingsJson and UpdatedAt is picked up by
        /// SaveChangesAsync.
        /// </summary>
        private readonly AppDbContext _context;

        /// <summary>
        /// Because nulls are skipped when writing, a nullable setting left unset is absent from the
        /// stored JSON. NormalizeAllSettingsRowsAsync relies on that absence to fill such keys from
        /// company defaults. Case-insensitive reading accepts rows whose property names differ only
        /// in case.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = false,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };

        // Cache property info to avoid reflection on every request
        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> _boolPropertiesCache = new();

        public EmployeeSettingsService(AppDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Appends one timestamped line to settings_debug.log in the application base directory.
        /// Any I/O failure is swallowed, so logging can never break a settings read or write.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                File.AppendAllText(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings_debug.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [EmpSettingsSvc] {msg}\n");
            }
            catch { }
        }

        // ════════════════════════════════════════════════════════════════
        // قراءة الإعدادات — تَسلسُل: تَخصيص المستخدِم ← القالب العام ← الافتراضي
        //
        // • المدير (userId == -1) له صَفٌّ خاصٌّ به (UserId == -1) ولا يَخضَع
        //   لإعدادات النِّظام العامة أبَداً. فإذا لم يكن له صفّ، يَحصُل على كُل
        //   الصَّلاحيات بِلا تَقييد.
        // • لو كان المُسجَّل موظفاً (userId >= 0) يُفَضِّل تَخصيص المستخدِم؛ فإن
        //   لم يكن له تَخصيص ← القالب العام (UserId == null) ← الافتراضي.
        // ════════════════════════════════════════════════════════════════
        public async Task<AppSettings> GetEffectiveSettingsAsync(int userId)
        {
            Log($"GetEffectiveSettingsAsync(userId={userId})");

            // ── المدير: صفّه الخاصّ (UserId == -1) له الأولَويَّة المُطلقَة. ─
            // المدير لا يَخضَع لإعدادات النِّظام العامة مُطلقاً؛ فإن لم يكن له
            // صفٌّ، يَحصُل على كُل الصَّلاحيات بلا أيِّ تَقييد.
            if (userId == -1)
            {
                // The administrator path never consults the Users table or UseCustomSettings; only
                // the row with UserId -1 matters.
                EmployeeSettings? adminRow = await _context.EmployeeSettings
                    .AsNoTracking()
                    .FirstOrDefaultAsync(es => es.UserId == -1);

                AppSettings adminSettings;
                if (adminRow != null)
                {
                    Log("  -> ADMIN — تَحميل تَخصيص المُدير (صَف -1)");
                    adminSettings = DeserializeSettings(adminRow.SettingsJson);
                    // When the admin row exists, its Access page flags follow its own Sidebar, so
                    // hiding a page in that row also blocks it. The only flag forced afterwards is
                    // CanAccessSettings.
                    SyncAccessWithSidebar(adminSettings);
                }
                else
                {
                    // لم يُخصِّص المدير إعداداته بَعدُ → كُل الصَّلاحيات مُفَعَّلة:
                    // نُحَمِّل القالب العام (لِإبقاء تَخصيصات المدير الجزئية على قالب
                    // النِّظام) ثُمَّ نَفرِض كُل حُقول العَرض/الصَّلاحيات مَقبولةً = true.
                    Log("  -> ADMIN — لا تَخصيص بَعد → كُل الصَّلاحيات مُفَعَّلة");
                    // The template is read raw, without the Sidebar-to-Access sync, because
                    // ForceAllPermissionsTrue overwrites every bool in Sidebar and Access anyway.
                    // All other sections, such as Sales or Expenses, still come from the template.
                    adminSettings = await LoadRawSystemDefaultsAsync();
                    ForceAllPermissionsTrue(adminSettings);
                }

                // المدير لا يَخضَع أبَداً لإعدادات النِّظام العامة: يَبقى مُفَعَّلاً دائماً.
                adminSettings.Access.CanAccessSettings = true;
                return adminSettings;
            }

            // An id with no matching user yields null and falls through to the template, just like
            // a user with UseCustomSettings off.
            User? user = await _context.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId);
            Log($"  User found: {user != null}, UseCustomSettings: {user?.UseCustomSettings}");

            // Priority 1: User-specific custom settings
            if (user != null && user.UseCustomSettings)
            {
                Log($"  -> Loading CUSTOM settings for userId={userId}");
                // If the user has UseCustomSettings on but no row, GetUserSettingsAsync returns
                // the synced template. For example, user 7 with the flag set and no row gets the
                // template. Syncing again here only recopies the same Sidebar values, so it
                // changes nothing.
                AppSettings customSettings = await GetUserSettingsAsync(userId);
                // Sync the Sidebar visibility into the Access flags so both agree.
                SyncAccessWithSidebar(customSettings);
                Log($"  -> Custom Access (after sync): Sales={customSettings.Access.CanAccessSales}, Inv={customSettings.Access.CanAccessInventory}, Cust={customSettings.Access.CanAccessCustomers}");
                return customSettings;
            }

            // Priority 2/3: System default (or full default if nothing saved)
            Log("  -> Loading SYSTEM DEFAULTS (UseCustomSettings is false or user not found)");
            // A user who has a stored row but UseCustomSettings false still gets the template
            // here; the row is kept but ignored until the flag is turned on.
            return await GetSystemDefaultSettingsAsync();
        }

        // ════════════════════════════════════════════════════════════════
        // HELPERS
        // ════════════════════════════════════════════════════════════════


        /// <summary>قراءة الصف العام (UserId == null) كما هو، بلا مُعالجة.</summary>
        private async Task<AppSettings> LoadRawSystemDefaultsAsync()
        {
            EmployeeSettings? systemRow = await _context.EmployeeSettings
                .AsNoTracking()
                .FirstOrDefaultAsync(es => es.UserId == null);
            // A missing template gives built-in defaults; a present one is deserialized with the
            // usual policy fixes but without the Sidebar-to-Access sync.
            return systemRow == null ? new AppSettings() : DeserializeSettings(systemRow.SettingsJson);
        }

        /// <summary>
        /// يَفرض كُل مَجموعات العَرض والصَّلاحيات الثُّنائية إلى <c>true</c>،
        /// فلا يَبقى أيُّ زِرٍّ أو قائمة مَخفيَّة أو مُقَيَّدة — وهذا ما يَحصُل
        /// عليه المدير حين لا يكون له صفٌّ تَخصيصي في الجدول.
        /// </summary>
        private static void ForceAllPermissionsTrue(AppSettings? settings)
        {
            if (settings == null) return;
            // Only the Sidebar and Access groups are forced on, plus whatever EnforceAlwaysVisible
            // sets. Sections such as Permissions, Sales or Customers keep their loaded values.
            SettingsVisibilityPolicy.EnforceAlwaysVisible(settings);
            ForceAllBoolPropertiesTrue(settings.Sidebar);
            ForceAllBoolPropertiesTrue(settings.Access);
        }

        /// <summary>يَضبط كُل خاصيَّة bool قابلة لِلكتابة في هذا الكائن إلى true.</summary>
        private static void ForceAllBoolPropertiesTrue(object? obj)
        {
            if (obj == null) return;
            // The cache is keyed by the object's runtime type. Only properties of exactly type
            // bool qualify, so nullable bool settings are never touched. Under concurrent first
            // use, ConcurrentDictionary may run the factory more than once, but every run builds
            // the same array.
            foreach (var p in _boolPropertiesCache.GetOrAdd(obj.GetType(), t =>
                     {
                         // Cache bool properties on first access to avoid repeated reflection
                         List<PropertyInfo> props = new List<PropertyInfo>();
                         foreach (var prop in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                         {
                             if (prop.PropertyType == typeof(bool) && prop.CanRead && prop.CanWrite)
                                 props.Add(prop);
                         }
                        return props.ToArray();
                    }))
            {
                // A failing setter is ignored, so one property that throws does not stop the rest
                // from being set.
                try { p.SetValue(obj, true); } catch { }
            }
        }

        /// <summary>الإعدادات العامة (UserId = null)</summary>
        public async Task<AppSettings> GetSystemDefaultSettingsAsync()
        {
            EmployeeSettings? systemRow = await _context.EmployeeSettings
                .AsNoTracking()
                .FirstOrDefaultAsync(es => es.UserId == null);

            // With no template row, fresh defaults are returned without the sync step; once a row
            // exists, Access is rebuilt from its Sidebar.
            if (systemRow == null)
                return new AppSettings();

            AppSettings settings = DeserializeSettings(systemRow.SettingsJson);

            // Sync Sidebar→Access for system defaults too, so users without a
            // custom row inherit Access flags that match the Sidebar.
            SyncAccessWithSidebar(settings);

            return settings;
        }

        /// <summary>تَخصيص المستخدم — يَعود للقالب العام إذا لم يكن له شيء</summary>
        public async Task<AppSettings> GetUserSettingsAsync(int userId)
        {
            EmployeeSettings? userRow = await _context.EmployeeSettings
                .AsNoTracking()
                .FirstOrDefaultAsync(es => es.UserId == userId);

            if (userRow == null)
            {
                // Falls back to the template (or defaults) so a user switched to custom settings
                // before any row was saved still gets a usable object.
                return await GetSystemDefaultSettingsAsync();
            }

            AppSettings settings = DeserializeSettings(userRow.SettingsJson);

            SyncAccessWithSidebar(settings);

            return settings;
        }

        private static void SyncAccessWithSidebar(AppSettings settings)
        {
            // A null settings object or a missing Sidebar or Access group leaves the object
            // unchanged rather than throwing.
            if (settings?.Sidebar == null || settings.Access == null) return;
            // Sidebar visibility overrides whatever Access flags were stored. For example, a row
            // storing CanAccessSales true and ShowSales false ends with CanAccessSales false.
            // ShowSuppliers drives CanAccessPurchases, ShowUsers has no counterpart here, and
            // Access flags not listed, such as CanAccessSettings, keep their stored values.
            settings.Access.CanAccessInventory = settings.Sidebar.ShowInventory;
            settings.Access.CanAccessSales = settings.Sidebar.ShowSales;
            settings.Access.CanAccessReturns = settings.Sidebar.ShowReturns;
            settings.Access.CanAccessPurchases = settings.Sidebar.ShowSuppliers;
            settings.Access.CanAccessCustomers = settings.Sidebar.ShowCustomers;
            settings.Access.CanAccessExpenses = settings.Sidebar.ShowExpenses;
            settings.Access.CanAccessInvoices = settings.Sidebar.ShowInvoices;
            settings.Access.CanAccessTreasury = settings.Sidebar.ShowTreasury;
            settings.Access.CanAccessStatistics = settings.Sidebar.ShowStatistics;
        }

        /// <summary>هل يَستخدم هذا المستخدم إعدادات مُخصَّصة؟</summary>
        public async Task<bool> HasCustomSettingsAsync(int userId)
        {
            User? user = await _context.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId);
            // An unknown user id counts as not using custom settings.
            return user?.UseCustomSettings ?? false;
        }

        // ════════════════════════════════════════════════════════════════
        // حفظ الإعدادات العامة
        // ════════════════════════════════════════════════════════════════
        public async Task SaveSystemDefaultSettingsAsync(AppSettings settings)
        {
            await _semaphore.WaitAsync();
            try
            {
                DateTime now = DateTime.Now;
                // Loaded tracked so the existing row can be updated in place. The same read also
                // supplies the stored JSON whose unknown fields SerializeKeeping carries over.
                EmployeeSettings? systemRow = await _context.EmployeeSettings
                    .FirstOrDefaultAsync(es => es.UserId == null);

                // يَحفظ الحُقول غيرَ المَعروفة للإصدار فلا يُحَوِّل ترقيةٌ القالب لافتراضي
                string json = SerializeKeeping(settings, systemRow?.SettingsJson);

                // The first save of the template inserts its row; later saves overwrite the JSON
                // and UpdatedAt but keep CreatedAt.
                if (systemRow == null)
                {
                    _context.EmployeeSettings.Add(new EmployeeSettings
                    {
                        UserId = null,
                        SettingsJson = json,
                        CreatedAt = now,
                        UpdatedAt = now
                    });
                    await _context.SaveChangesAsync();
                }
                else
                {
                    systemRow.SettingsJson = json;
                    systemRow.UpdatedAt = now;
                    await _context.SaveChangesAsync();
                }
                // The audit entry is written only after a successful save. If SaveChangesAsync
                // throws, the finally block releases the semaphore and the exception propagates,
                // so neither the audit nor the refresh below runs.
                AuditService.Log("SettingsUpdate", "Settings", null, "إعدادات النظام الافتراضية");
            }
            finally
            {
                _semaphore.Release();
            }

            // القالب العام يُطبَّق على كُل مَن لا تَخصيصَ له — فيَلزَم نَشرُ
            // التَّغيير لَحظيًّا لهم أيضاً. التَّنسيق مَركَزيٌ في
            // <see cref="SettingsService.RefreshEffectiveAndNotifyAsync"/>.
            try { await SettingsService.RefreshEffectiveAndNotifyAsync(); } catch { }
        }

        /// <summary>
        /// Saving a row does not turn on UseCustomSettings. GetEffectiveSettingsAsync ignores this
        /// row for the user until SetUseCustomSettingsAsync(userId, true) is called.
        /// </summary>
        public async Task SaveUserSettingsAsync(int userId, AppSettings settings)
        {
            await _semaphore.WaitAsync();
            try
            {
                DateTime now = DateTime.Now;
                EmployeeSettings? existing = await _context.EmployeeSettings
                    .FirstOrDefaultAsync(es => es.UserId == userId);

                // Stored unknown fields are carried into the new JSON, the same as for the
                // template.
                string json = SerializeKeeping(settings, existing?.SettingsJson);

                if (existing == null)
                {
                    _context.EmployeeSettings.Add(new EmployeeSettings
                    {
                        UserId = userId,
                        SettingsJson = json,
                        CreatedAt = now,
                        UpdatedAt = now
                    });
                    await _context.SaveChangesAsync();
                }
                else
                {
                    existing.SettingsJson = json;
                    existing.UpdatedAt = now;
                    await _context.SaveChangesAsync();
                }
                // The user id goes into the audit record, distinguishing this save from a template
                // save, which logs null.
                AuditService.Log("SettingsUpdate", "Settings", userId, $"إعدادات الموظف #{userId}");
            }
            finally
            {
                _semaphore.Release();
            }

            // يَسري التَّغيير الذي يَخُصُّ هذا المستخدِم فَوراً على الإعدادات المَعروضة.
            try { await SettingsService.RefreshEffectiveAndNotifyAsync(); } catch { }
        }

        public async Task SetUseCustomSettingsAsync(int userId, bool useCustom)
        {
            await _semaphore.WaitAsync();
            try
            {
                User? user = await _context.Users.FirstOrDefaultAsync(u => u.Id == userId);
                // An unknown user id saves nothing and writes no audit entry, yet the refresh
                // below still runs.
                if (user != null)
                {
                    // Flipping only this flag switches the user between their own row and the
                    // template without touching either row's JSON.
                    user.UseCustomSettings = useCustom;
                    await _context.SaveChangesAsync();
                    AuditService.Log("SetUseCustomSettings", "User", userId, $"تَخصيص إعدادات: {user.Username}", $@"{{""UseCustomSettings"":{(useCustom ? "true" : "false")}}}");
                }
            }
            finally
            {
                _semaphore.Release();
            }
            // تَطبيق فَوري لِلإعدادات أو لِلقالب العام حَسَب الحالة الجَديدة
            try { await SettingsService.RefreshEffectiveAndNotifyAsync(); } catch { }
        }

        // ════════════════════════════════════════════════════════════════
        // إنشاء إعدادات النظام العامة تلقائياً (UserId = null)
        // ════════════════════════════════════════════════════════════════
        public async Task EnsureSystemDefaultExistsAsync()
        {
            // إنشاء القالب العام إذا لم يكن له صف في قاعدة البيانات.
            if (!await _context.EmployeeSettings.AsNoTracking().AnyAsync(es => es.UserId == null))
            {
                // This method does not take the semaphore. The new template goes through
                // SerializeSettings, so the always-visible policy applies to it just as it does to
                // later saves.
                AppSettings defaults = new AppSettings();
                DateTime now = DateTime.Now;

                _context.EmployeeSettings.Add(new EmployeeSettings
                {
                    UserId = null,
                    SettingsJson = SerializeSettings(defaults), // Serialize once here
                    CreatedAt = now,
                    UpdatedAt = now
                });
                await _context.SaveChangesAsync();
            }

            // إنشاء مُستخدِم المدير الوهمي (Id = -1) إن لم يكن موجوداً.
            if (!await _context.Users.AsNoTracking().AnyAsync(u => u.Id == -1))
            {
                // The administrator needs a Users row with Id -1, matching the settings row keyed
                // by UserId -1. It is inserted with raw SQL because a fixed negative Id cannot
                // come from the key generator.
                DateTime now = DateTime.Now;

                // Only SQL Server needs IDENTITY_INSERT switched on around the insert. The ON and
                // OFF statements run in the same batch, so the setting does not outlive this
                // command.
                if (_context.Database.IsSqlServer())
                {
                    // SQL Server creates Ids as IDENTITY, so an explicit Id needs IDENTITY_INSERT.
                    await _context.Database.ExecuteSqlRawAsync(
                        "SET IDENTITY_INSERT Users ON;\r\n                          INSERT INTO Users (Id, Username, Password, Role, IsActive, DefaultDrawerFloat, UseCustomSettings, CreatedAt, UpdatedAt)\r\n                          VALUES (-1, N'__admin_system_placeholder__', N'', N'Admin', 0, 0, 1, {0}, {0});\r\n                          SET IDENTITY_INSERT Users OFF;",
                        now);
                }
                else
                {
                    // Other providers accept an explicit Id in a plain INSERT. In both branches
                    // the single {0} placeholder becomes one parameter used for both CreatedAt and
                    // UpdatedAt.
                    await _context.Database.ExecuteSqlRawAsync(
                        "INSERT INTO Users (Id, Username, Password, Role, IsActive, DefaultDrawerFloat, UseCustomSettings, CreatedAt, UpdatedAt)\r\n                          VALUES (-1, '__admin_system_placeholder__', '', 'Admin', 0, '0', 1, {0}, {0})",
                        now);
                }
            }
        }

        // ════════════════════════════════════════════════════════════════
        // Ensure the admin's own settings row exists (UserId == -1) with full access
        // ════════════════════════════════════════════════════════════════

        public async Task EnsureAdminSettingsRowAsync()
        {
            await _semaphore.WaitAsync();
            try
            {
                // When the row already exists, the early return still runs the finally block, so
                // the semaphore is released.
                EmployeeSettings? existing = await _context.EmployeeSettings
                    .AsNoTracking()
                    .FirstOrDefaultAsync(es => es.UserId == -1);

                // Already has a row — nothing to do.
                if (existing != null)
                    return;

                // No admin row yet: build one from the current template (or
                // built-in defaults if no template exists) and force every permission on.
                EmployeeSettings? systemRow = await _context.EmployeeSettings
                    .AsNoTracking()
                    .FirstOrDefaultAsync(es => es.UserId == null);

                // The template is taken raw, because ForceAllPermissionsTrue then sets every
                // Sidebar and Access bool to true. The admin row starts with the template's other
                // sections but full page access.
                AppSettings adminSettings = systemRow != null
                    ? DeserializeSettings(systemRow.SettingsJson)
                    : new AppSettings();

                // Force all permissions and UI visibility flags ON.
                ForceAllPermissionsTrue(adminSettings);

                DateTime now = DateTime.Now;
                // Plain SerializeSettings is enough here, since there is no stored admin row whose
                // unknown fields need keeping.
                _context.EmployeeSettings.Add(new EmployeeSettings
                {
                    UserId = -1,
                    SettingsJson = SerializeSettings(adminSettings),
                    CreatedAt = now,
                    UpdatedAt = now
                });
                await _context.SaveChangesAsync();
            }
            finally
            {
                _semaphore.Release();
            }
        }

        // ════════════════════════════════════════════════════════════════
        // NormalizeAllSettingsRowsAsync — re-serializes every readable row in
        // the EmployeeSettings table so it carries every key of the current
        // settings model. Rows that cannot be read are left untouched, and a
        // row is only written when its JSON actually changes.
        // ════════════════════════════════════════════════════════════════
        public async Task NormalizeAllSettingsRowsAsync()
        {
            await _semaphore.WaitAsync();
            try
            {
                // All rows are loaded tracked so every changed row is written by one
                // SaveChangesAsync at the end.
                List<EmployeeSettings> rows = await _context.EmployeeSettings.ToListAsync();
                int changed = 0;
                DateTime now = DateTime.Now;

                // Pull company-wide defaults once: they seed settings that were never
                // set per-user (keys still missing from the stored row).
                CompanySettings? companySettings = await _context.CompanySettings.AsNoTracking().FirstOrDefaultAsync();

                foreach (EmployeeSettings row in rows)
                {
                    // Skip rows that cannot be read (e.g. they were written by a
                    // NEWER build and hold unknown sections/enum names): deserializing
                    // would throw/downgrade the JSON, so leave them exactly as they are.
                    if (!CanRead(row.SettingsJson))
                    {
                        // Unreadable text is left byte-for-byte, unlike the readers, which
                        // silently replace such a row with defaults in memory.
                        Log($"NormalizeAllSettingsRows: صَفّ {row.Id} لا يُقرَأ، تُرِكَ كما هو");
                        continue;
                    }

                    // Deserialize the stored settings — this fills any missing keys
                    // with the current model defaults (C# object initializers).
                    AppSettings normalized = DeserializeSettings(row.SettingsJson);

                    // Unset values take the company-wide defaults; explicit values stay.
                    if (companySettings != null)
                    {
                        // Only values still null are filled; an explicit true or false in a row
                        // always wins. For example, a row saved with Sales.OilChangeFeatureEnabled
                        // unset has no such key, takes the company value here, and so serializes
                        // differently and gets written.
                        if (!normalized.Sales.OilChangeFeatureEnabled.HasValue) normalized.Sales.OilChangeFeatureEnabled = companySettings.OilChangeFeatureEnabled;
                        if (!normalized.Sales.UseLargestPackaging.HasValue) normalized.Sales.UseLargestPackaging = companySettings.SalesUseLargestPackaging;
                        if (!normalized.Returns.UseLargestPackaging.HasValue) normalized.Returns.UseLargestPackaging = companySettings.ReturnsUseLargestPackaging;
                        if (!normalized.Purchases.UseLargestPackaging.HasValue) normalized.Purchases.UseLargestPackaging = companySettings.PurchasesUseLargestPackaging;
                        if (!normalized.Inventory.TransferUseLargestPackaging.HasValue) normalized.Inventory.TransferUseLargestPackaging = companySettings.TransferUseLargestPackaging;
                    }

                    // Re-serialize so the stored JSON now has all current keys.
                    var normalizedJson = SerializeSettings(normalized);

                    // Only save if the JSON actually changed (avoids unnecessary DB writes).
                    if (!string.Equals(normalizedJson, row.SettingsJson, StringComparison.Ordinal))
                    {
                        // Only rows whose text changed get a new UpdatedAt. Re-running over
                        // already normalized rows changes nothing and skips the database write.
                        row.SettingsJson = normalizedJson;
                        row.UpdatedAt = now;
                        changed++;
                    }
                }

                // Unlike the user-facing writers, normalization writes no audit entry and does not
                // refresh open windows.
                if (changed > 0)
                {
                    await _context.SaveChangesAsync();
                    Log($"NormalizeAllSettingsRows: طُبِّع {changed} مِن {rows.Count} صَف");
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }

        // ════════════════════════════════════════════════════════════════
        // One-time migration from legacy settings → EmployeeSettings
        // Only runs if EmployeeSettings has zero rows.
        // ════════════════════════════════════════════════════════════════
        public async Task MigrateFromLegacyAsync()
        {
            await _semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                // 1) Only migrate if EmployeeSettings is empty
                bool hasRows =  await _context.EmployeeSettings.AnyAsync();
                // Any existing row, including one added by EnsureSystemDefaultExistsAsync or
                // EnsureAdminSettingsRowAsync, makes migration a no-op.
                if (hasRows) return;

                // 2) Copy global settings → Admin account (UserId = -1) + Default Template (UserId = null)
                AppSettings migrated = new AppSettings
                {
                    Sidebar = new SidebarSettings
                    {
                        ShowInventory = true, ShowSales = true, ShowReturns = true,
                        ShowSuppliers = true, ShowCustomers = true, ShowExpenses = true,
                        ShowInvoices = true, ShowTreasury = true, ShowStatistics = true
                    },
                    Inventory = new InventorySettings(),
                    Sales = new SalesSettings { AllowNegativeStock = false },
                    Returns = new ReturnsSettings(),
                    Purchases = new PurchasesSettings(),
                    Customers = new CustomersSettings(),
                    Suppliers = new SuppliersSettings(),
                    Expenses = new ExpensesSettings(),
                    Invoices = new InvoicesSettings(),
                    Permissions = new PermissionsSettings()
                };

                // Builds a fixed preset and serializes it once. The administrator row and the
                // template therefore start with identical JSON; the admin row is not passed
                // through ForceAllPermissionsTrue, and its Sidebar entries are simply set true in
                // the preset.
                string json = SerializeSettings(migrated);
                DateTime now = DateTime.Now;

                // نَحفظ الإعدادات للمدير (UserId = -1) وللقالب العام (UserId = null)
                _context.EmployeeSettings.Add(new EmployeeSettings { UserId = -1, SettingsJson = json, CreatedAt = now, UpdatedAt = now });
                _context.EmployeeSettings.Add(new EmployeeSettings { UserId = null, SettingsJson = json, CreatedAt = now, UpdatedAt = now });

                // Both rows are inserted by one SaveChangesAsync call, so the table holds both of
                // them or neither.
                await _context.SaveChangesAsync();
            }
            finally
            {
                _semaphore.Release();
            }
        }

        // Shared helper: loads one settings row (the system template when userId is
        // null), applies the updater, and saves it only when the JSON changed, so the
        // load→mutate→check-changed→save sequence lives in one place.
        public async Task UpdateSettingsSectionAsync(int? userId, Action<AppSettings> updater)
        {
            await _semaphore.WaitAsync();
            try
            {
                DateTime now = DateTime.Now;
                // A null id selects the template row; any other value, including -1, selects that
                // user's row.
                EmployeeSettings? row = userId == null
                    ? await _context.EmployeeSettings.FirstOrDefaultAsync(es => es.UserId == null)
                    : await _context.EmployeeSettings.FirstOrDefaultAsync(es => es.UserId == userId);

                userId ??= row?.UserId;

                // A stored row this build cannot read is left exactly as it is.
                if (row != null && !CanRead(row.SettingsJson))
                {
                    Log($"UpdateSettingsSection: صَفّ {row.Id} لا يُقرَأ، تُرِكَ كما هو");
                    return;
                }

                // With no row, the updater starts from built-in defaults, and the result is
                // inserted under the requested id.
                AppSettings settings = row == null ? new AppSettings() : DeserializeSettings(row.SettingsJson);
                updater(settings);
                // Applied after the updater, so no section update can switch an administrator
                // permission off; the admin row always saves with Sidebar and Access all true.
                if (userId == -1)
                {
                    // The admin row always keeps every permission switched on.
                    ForceAllPermissionsTrue(settings);
                }
                // Unknown fields from the stored row are carried over before comparing, so a save
                // that changes nothing known produces the same text and the row is left
                // unmodified.
                string newJson = SerializeKeeping(settings, row?.SettingsJson);

                if (row == null)
                {
                    _context.EmployeeSettings.Add(new EmployeeSettings
                    {
                        UserId = userId,
                        SettingsJson = newJson,
                        CreatedAt = now,
                        UpdatedAt = now
                    });
                }
                else if (!string.Equals(newJson, row.SettingsJson, StringComparison.Ordinal))
                {
                    row.SettingsJson = newJson;
                    row.UpdatedAt = now;
                }

                // Runs on every path; when nothing was added or changed, it has nothing to write.
                await _context.SaveChangesAsync();
            }
            finally
            {
                _semaphore.Release();
            }

            // Every section save (system template or a user's own row) funnels here,
            // so the effective settings in memory are refreshed right away.
            try { await SettingsService.RefreshEffectiveAndNotifyAsync(); } catch { }
        }

        /// <summary>
        /// Applies one updater to every row, administrator row included. Unlike
        /// UpdateSettingsSectionAsync, the admin row is not forced back to full access here, so the
        /// updater's result is stored as is.
        /// </summary>
        public async Task UpdateAllSettingsRowsAsync(Action<AppSettings> updater)
        {
            await _semaphore.WaitAsync();
            try
            {
                DateTime now = DateTime.Now;
                List<EmployeeSettings> rows = await _context.EmployeeSettings.ToListAsync();

                // Guarantees a template row exists first, so a change meant for everyone also
                // reaches users who fall back to the template.
                if (!rows.Any(r => r.UserId == null))
                {
                    var newRow = new EmployeeSettings
                    {
                        UserId = null,
                        SettingsJson = SerializeSettings(new AppSettings()),
                        CreatedAt = now,
                        UpdatedAt = now
                    };
                    _context.EmployeeSettings.Add(newRow);
                    // The new row is added to the local list so the loop below applies the updater
                    // to it too. Because it is still pending insertion, changing its JSON only
                    // alters what gets inserted.
                    rows.Add(newRow);
                }

                foreach (var row in rows)
                {
                    // Rows that cannot be read are left untouched, as in normalization.
                    if (!CanRead(row.SettingsJson))
                    {
                        Log($"UpdateAllSettingsRows: صَفّ {row.Id} لا يُقرَأ، تُرِكَ كما هو");
                        continue;
                    }
                    // Each row is read through DeserializeSettings, so policy fixes and kept
                    // defaults apply before the updater sees the settings.
                    AppSettings settings = DeserializeSettings(row.SettingsJson);
                    updater(settings);
                    string newJson = SerializeKeeping(settings, row.SettingsJson);
                    // Rows whose text is unchanged keep their old UpdatedAt.
                    if (!string.Equals(newJson, row.SettingsJson, StringComparison.Ordinal))
                    {
                        row.SettingsJson = newJson;
                        row.UpdatedAt = now;
                    }
                }

                await _context.SaveChangesAsync();
            }
            finally
            {
                _semaphore.Release();
            }

            try { await SettingsService.RefreshEffectiveAndNotifyAsync(); } catch { }
        }

        // ════════════════════════════════════════════════════════════════
        // SERIALIZATION HELPERS
        // Shared serialize/deserialize logic used across the service.
        // ════════════════════════════════════════════════════════════════

        private static string SerializeSettings(AppSettings settings)
        {
            // يُكتَب ما يَعرِفه هذا الإصدار من الأقسام، مع الحُقول غير المَعروفة
            // المَحمولة في ExtensionData.
            SettingsVisibilityPolicy.EnforceAlwaysVisible(settings);
            // Only the listed sections and ExtensionData are copied into the object that gets
            // written. Any other AppSettings property is written with a fresh instance's value.
            // The sections are shared by reference, and EnforceAlwaysVisible above has already
            // changed the caller's own object.
            var valid = new AppSettings
            {
                Sidebar = settings.Sidebar,
                Inventory = settings.Inventory,
                Sales = settings.Sales,
                Returns = settings.Returns,
                Purchases = settings.Purchases,
                Customers = settings.Customers,
                Suppliers = settings.Suppliers,
                Expenses = settings.Expenses,
                Statistics = settings.Statistics,
                Treasury = settings.Treasury,
                Invoices = settings.Invoices,
                Permissions = settings.Permissions,
                General = settings.General,
                Access = settings.Access,
                ExtensionData = settings.ExtensionData
            };
            return JsonSerializer.Serialize(valid, JsonOptions);
        }

        private static AppSettings DeserializeSettings(string? json)
        {
            AppSettings result;
            // Blank text and an empty object skip parsing and start from defaults before the
            // policy steps below.
            if (string.IsNullOrWhiteSpace(json) || json == "{}")
            {
                result = new AppSettings();
            }
            else
            {
                try
                {
                    result = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
                }
                catch (Exception)
                {
                    // Any parse failure gives defaults, so readers cannot tell a corrupt row from
                    // an empty one; only CanRead makes that distinction.
                    result = new AppSettings();
                }
            }

            // Keep the previous defaults for rows that predate newer keys, then
            // apply the visibility policy of <see cref="SettingsVisibilityPolicy"/>.
            NewShopDefaults.KeepPreviousDefaults(result, json);
            // These helpers receive the original stored text alongside the result, including when
            // it was blank or failed to parse.
            SettingsVisibilityPolicy.KeepInventoryBarButtonsOfOlderRow(result, json);
            // EnforceAlwaysVisible runs last, so its settings win over anything the stored JSON or
            // the earlier helpers produced.
            SettingsVisibilityPolicy.EnforceAlwaysVisible(result);
            return result;
        }

        /// <summary>
        /// تَسلسُل للحفظ يَنقل الحُقول غيرَ المَعروفة لهذا الإصدار من الصَّف المُخَزّن
        /// (عبر <see cref="AppSettings.ExtensionData"/>) إلى الإعدادات الجديدة قبل الكتابة،
        /// فلا يُضيِّع حفظٌ من إصدار أقدَم ما كتبه إصدارٌ أحدَث.
        /// </summary>
        private static string SerializeKeeping(AppSettings settings, string? storedJson)
        {
            // Stored text that is blank or unreadable contributes nothing, and the new settings
            // are written as they are. The stored row is parsed raw, not through
            // DeserializeSettings, so no policy fixes touch the source of carried fields.
            if (!string.IsNullOrWhiteSpace(storedJson) && CanRead(storedJson))
                Models.SettingsSection.CarryUnknown(JsonSerializer.Deserialize<AppSettings>(storedJson, JsonOptions) ?? new AppSettings(), settings);
            return SerializeSettings(settings);
        }

        /// <summary>هل يُقرَأ النَّص المُخَزّن كإعدادات؟ النَّص الفارغ يُعَدّ مَقروءاً.</summary>
        private static bool CanRead(string? json)
        {
            // Blank text counts as readable, so normalization deserializes such rows into defaults
            // and writes them back.
            if (string.IsNullOrWhiteSpace(json)) return true;
            // Only a JsonException marks the text unreadable; any other exception type thrown
            // during parsing escapes to the caller.
            try { JsonSerializer.Deserialize<AppSettings>(json, JsonOptions); return true; }
            catch (JsonException) { return false; }
        }
    }
}
