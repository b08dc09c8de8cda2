/*
 * Loads and saves the wallet payment settings as JSON on the single CompanySettings row. Tokens
 * are kept encrypted in the database and in cleartext in memory. Get returns a clone of a
 * 30-second cache while it is fresh; otherwise it reads the row, decrypts the tokens, moves a
 * legacy ApiToken into ProductionToken and refills the cache. Save encrypts a copy for the
 * database and puts the caller's cleartext values straight into the cache, and Invalidate sends
 * the next Get back to the database. A lock guards the cache fields, while database reads and
 * writes run outside it.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Services.DPay
{
    /// <summary>
    /// Loader/saver for the DPay connection settings. Internally the row is
    /// stored on <see cref="CompanySettings.DPaySettingsJson"/>.
    ///
    /// Tokens are encrypted at rest via <see cref="EncryptionService"/>.
    /// Decryption failures (e.g. value moved across machines) are tolerated —
    /// the token just comes back blank and the admin re-enters it.
    /// </summary>
    public static class DPaySettingsStore
    {
        /// <summary>
        /// Guards _cache and _cacheExpiry together, so a reader never pairs a new expiry with an
        /// old value.
        /// </summary>
        private static readonly object _lock = new();
        /// <summary>
        /// Starts at MinValue, so the first Get always reads the database.
        /// </summary>
        private static DateTime _cacheExpiry = DateTime.MinValue;
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Case-insensitive names let stored JSON bind whatever casing its keys carry.
        /// JsonIgnoreCondition.Never writes every property, empty tokens included.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        {
            WriteIndented = false,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never
        };

        private static DPaySettings? _cache;

        public static DPaySettings Get()
        {
            lock (_lock)
            {
                // Returning a clone keeps callers from changing the cached object through the
                // instance they receive.
                if (_cache != null && _cacheExpiry > DateTime.UtcNow)
                    return Clone(_cache);
            }

            DPaySettings settings;
            try
            {
                // Any exception other than malformed JSON, such as a database error, lands in the
                // catch below and yields default settings. Those defaults are then cached for 30
                // seconds like a real load.
                settings = LoadFromDb() ?? new DPaySettings();
            }
            catch (Exception)
            {
                settings = new DPaySettings();
            }

            // Decrypt tokens (best-effort; bad ciphertext → blank token).
            settings.ProductionToken = SafeDecrypt(settings.ProductionToken);
            settings.SandboxToken    = SafeDecrypt(settings.SandboxToken);
            settings.ApiToken        = SafeDecrypt(settings.ApiToken);

            // Promote a legacy single ApiToken into the right per-mode slot.
            if (string.IsNullOrEmpty(settings.ProductionToken) &&
                !string.IsNullOrEmpty(settings.ApiToken))
            {
                // Example: a row holding ApiToken "abc" and no ProductionToken comes back with
                // ProductionToken "abc" and a blank ApiToken. A row that already has a
                // ProductionToken keeps both tokens as loaded.
                settings.ProductionToken = settings.ApiToken;
                settings.ApiToken = "";
            }

            lock (_lock)
            {
                // The lock is taken again only to store the result. Two Gets after expiry can both
                // read the database, and whichever stores last is what stays cached.
                _cache = Clone(settings);
                _cacheExpiry = DateTime.UtcNow.Add(CacheTtl);
            }
            return settings;
        }

        private static string SafeDecrypt(string? cipherText)
        {
            if (string.IsNullOrEmpty(cipherText)) return "";
            // Any exception from Decrypt becomes a blank token, so one bad value never stops the
            // settings from loading.
            try { return EncryptionService.Decrypt(cipherText); }
            catch { return ""; }
        }

        private static string SafeEncrypt(string? plain)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            // An encryption error stores the token blank, so a failed encrypt never writes
            // cleartext to the database.
            try { return EncryptionService.Encrypt(plain); }
            catch { return ""; }
        }

        public static void Save(DPaySettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            // Encrypt tokens. Empty tokens are stored as empty strings.
            var to = Clone(settings);
            // Working on the clone leaves the caller's object in cleartext; that object is also
            // what fills the cache below.
            to.ProductionToken = SafeEncrypt(to.ProductionToken);
            to.SandboxToken    = SafeEncrypt(to.SandboxToken);
            to.ApiToken        = "";   // legacy slot is now unused

            SaveToDb(to);

            // Refresh the in-memory cache with the cleartext version
            lock (_lock)
            {
                _cache = Clone(settings);
                _cacheExpiry = DateTime.UtcNow.Add(CacheTtl);
            }
        }

        public static void Invalidate()
        {
            // Only the expiry is reset. The old _cache stays in memory, but the freshness check in
            // Get ignores it.
            lock (_lock) { _cacheExpiry = DateTime.MinValue; }
        }

        // ── DB persistence (saved on the singleton CompanySettings row) ──

        private static DPaySettings? LoadFromDb()
        {
            // Returning null here makes Get fall back to default settings.
            if (App.ServiceProvider == null) return null;
            using var scope = App.ServiceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // Reads without tracking and takes the first row; the store treats CompanySettings as
            // a single row.
            var cs = db.CompanySettings.AsNoTracking().FirstOrDefault();
            if (cs == null || string.IsNullOrWhiteSpace(cs.DPaySettingsJson))
                return null;
            try
            {
                return JsonSerializer.Deserialize<DPaySettings>(cs.DPaySettingsJson, Json);
            }
            catch (JsonException)
            {
                // Malformed JSON is treated like a missing row. Other exceptions propagate to the
                // catch in Get.
                return null;
            }
        }

        private static void SaveToDb(DPaySettings settings)
        {
            // With no container the save is skipped silently, yet Save still refreshes the cache
            // with the new values.
            if (App.ServiceProvider == null) return;
            using var scope = App.ServiceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var json = JsonSerializer.Serialize(settings, Json);
            // This read is tracked, so the changes below are written by SaveChanges. On an
            // existing row only DPaySettingsJson and UpdatedAt change.
            var cs = db.CompanySettings.FirstOrDefault();
            if (cs == null)
            {
                cs = new CompanySettings
                {
                    CreatedAt = DateTime.Now,
                    UpdatedAt = DateTime.Now,
                    DPaySettingsJson = json
                };
                db.CompanySettings.Add(cs);
            }
            else
            {
                cs.DPaySettingsJson = json;
                cs.UpdatedAt = DateTime.Now;
            }
            db.SaveChanges();
        }

        /// <summary>
        /// Null tokens become empty strings, so every copy handed out or cached has non-null
        /// tokens.
        /// </summary>
        private static DPaySettings Clone(DPaySettings s) => new()
        {
            EdfaliEnabled      = s.EdfaliEnabled,
            MobiCashEnabled    = s.MobiCashEnabled,
            SandboxMode        = s.SandboxMode,
            ProductionToken    = s.ProductionToken ?? "",
            SandboxToken       = s.SandboxToken    ?? "",
            ApiToken           = s.ApiToken        ?? ""
        };
    }
}
