/*
 * Keeps one shared copy of the chat-messaging settings in memory for all callers, read from the
 * JSON column of the first company-settings row. Entries live for ten seconds; after that a caller
 * still gets the old copy at once while a single background task reloads it. Only the first call
 * blocks on the database. If the database has nothing usable, the first call falls back to the
 * local appsettings file or to defaults and writes the result back once. All cache fields are read
 * and written only under one lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Services
{
    public static class WhatsAppCentralSettings
    {
        /// <summary>
        /// Guards the cache, expiry, seed and refresh flags, both in Get and in the background
        /// reload.
        /// </summary>
        private static readonly object _lock = new();
        /// <summary>
        /// MinValue means already expired, so the first Get never takes the fast path.
        /// </summary>
        private static DateTime _cacheExpiry = DateTime.MinValue;
        private static WhatsAppSettings? _cache;
        /// <summary>
        /// Set only after a seed write succeeds or after Save, so a failed seed is retried on a
        /// later cold load.
        /// </summary>
        private static bool _seedAttempted = false;
        // Only one background refresh runs at a time — see Get().
        private static bool _refreshing = false;

        /// <summary>
        /// Used for both reading and writing the database column, so names written by SaveToDb read
        /// back the same way. Case-insensitive matching also accepts JSON whose casing differs.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = false,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            ReferenceHandler = null,
        };

        // Short TTL so settings edits reach callers quickly without a DB hit on every call.
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Returns the current central settings. If none in DB, seeds it
        /// from any existing local settings file (one-time migration helper).
        /// </summary>
        public static WhatsAppSettings Get()
        {
            lock (_lock)
            {
                // Fast path: a cached value younger than CacheTtl is returned without touching the
                // database.
                if (_cache != null && _cacheExpiry > DateTime.UtcNow)
                    return _cache;

                // Stale-while-revalidate: on expiry return the cached value immediately
                // and let ONE background refresh reload it from the DB. Only the first
                // call (no cache yet) blocks to load.
                if (_cache != null)
                {
                    // Only the first caller after expiry starts a reload. Callers that arrive
                    // while it runs just get the stale copy.
                    if (!_refreshing)
                    {
                        _refreshing = true;
                        // Pushing expiry forward here stops the following calls from reaching this
                        // branch until the TTL passes again, even if the reload hangs or fails.
                        _cacheExpiry = DateTime.UtcNow.Add(CacheTtl); // throttle retries on failure
                        // The reload runs on the thread pool outside the lock, so the database
                        // read never holds up other Get calls.
                        _ = System.Threading.Tasks.Task.Run(() =>
                        {
                            try
                            {
                                var fresh = LoadFromDb();
                                lock (_lock)
                                {
                                    // A null result means no row, an empty column or bad JSON. In
                                    // that case the old settings are kept instead of being
                                    // replaced with defaults.
                                    if (fresh != null) _cache = fresh;
                                    _cacheExpiry = DateTime.UtcNow.Add(CacheTtl);
                                    _refreshing = false;
                                }
                            }
                            catch
                            {
                                // On failure the refresh flag must still be cleared, or no reload
                                // would ever start again.
                                lock (_lock) { _cacheExpiry = DateTime.UtcNow.Add(CacheTtl); _refreshing = false; }
                            }
                        });
                    }
                    return _cache;   // stale-while-revalidate — instant, no DB
                }

                // Cold start (no cache) — this first call seeds and must block once.
                WhatsAppSettings? s = null;
                // Any exception other than bad JSON reaches here from LoadFromDb and is treated
                // like "no settings".
                try { s = LoadFromDb(); }
                catch { /* DB locked / corrupt — fall back to local file */ }

                if (s == null)
                {
                    // Fallback order: the WhatsApp section of the local file, otherwise a
                    // default-constructed settings object.
                    s = LoadFromLocalJson() ?? new WhatsAppSettings();
                    if (!_seedAttempted)
                    {
                        // Copies the fallback into the database so later loads read it from there.
                        try { SaveToDb(s); _seedAttempted = true; }
                        catch { /* will retry on next call */ }
                    }
                }
                _cache = s;
                _cacheExpiry = DateTime.UtcNow.Add(CacheTtl);
                return _cache;
            }
        }

        /// <summary>
        /// Held by Save and by today's count (WhatsAppService.Central.cs), so a count never writes
        /// back settings older than the last save.
        /// </summary>
        internal static readonly object SaveLock = new();

        /// <summary>
        /// The database write comes first and runs outside the cache lock. If it throws, the cache
        /// and seed flag stay as they were.
        /// </summary>
        public static void Save(WhatsAppSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            lock (SaveLock)
            {
                SaveToDb(settings);
                lock (_lock)
                {
                    _cache = settings;
                    _cacheExpiry = DateTime.UtcNow.Add(CacheTtl);
                    _seedAttempted = true;
                }
            }
        }

        /// <summary>
        /// Marks the cache as expired so the next Get() call refreshes from the database.
        /// </summary>
        public static void Invalidate()
        {
            // The cache object is kept. The next Get still returns it immediately and starts a
            // background reload, rather than blocking.
            lock (_lock) { _cacheExpiry = DateTime.MinValue; }
        }

        internal static WhatsAppSettings? LoadFromDb()
        {
            try
            {
                // With no service provider yet there is no database to read, which Get treats like
                // an empty row.
                if (App.ServiceProvider == null) return null;
                using var scope = App.ServiceProvider.CreateScope();
                var ctx = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                // Settings live on the first CompanySettings row. AsNoTracking is used because the
                // row is only read.
                var row = ctx.CompanySettings.AsNoTracking().FirstOrDefault();
                if (row == null) return null;
                if (string.IsNullOrWhiteSpace(row.WhatsAppSettingsJson)) return null;
                // Only malformed JSON is caught here. Database exceptions propagate to the caller.
                return JsonSerializer.Deserialize<WhatsAppSettings>(row.WhatsAppSettingsJson, JsonOptions);
            }
            catch (JsonException) { return null; }
        }

        private static void SaveToDb(WhatsAppSettings settings)
        {
            if (App.ServiceProvider == null) return;
            using var scope = App.ServiceProvider.CreateScope();
            var ctx = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            string json = JsonSerializer.Serialize(settings, JsonOptions);
            // Upserts the first row: creates it with both timestamps when the table is empty,
            // otherwise overwrites only the JSON and UpdatedAt.
            var existing = ctx.CompanySettings.FirstOrDefault();
            if (existing == null)
            {
                existing = new CompanySettings
                {
                    CreatedAt = DateTime.Now,
                    UpdatedAt = DateTime.Now,
                    WhatsAppSettingsJson = json,
                };
                ctx.CompanySettings.Add(existing);
            }
            else
            {
                existing.WhatsAppSettingsJson = json;
                existing.UpdatedAt = DateTime.Now;
            }
            ctx.SaveChanges();
        }

        /// <summary>
        /// Reads the WhatsApp section of appsettings.json beside the executable. A missing file,
        /// unreadable file or bad JSON all give null.
        /// </summary>
        private static WhatsAppSettings? LoadFromLocalJson()
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
                if (!File.Exists(path)) return null;
                string text = File.ReadAllText(path);
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var root = JsonSerializer.Deserialize<AppSettings>(text, opts);
                return root?.WhatsApp;
            }
            catch { return null; }
        }
    }
}
