/*
 * Declares how per-employee settings sit on top of the shared system defaults. A user's effective
 * settings come from their custom row when it is enabled, otherwise from the system default. Setup
 * members create the default and admin rows, normalize stored rows and migrate from the legacy
 * store. The updater members hand an AppSettings instance to a callback, either for one user's row
 * or for every row.
 */
using System.Threading.Tasks;
using pos_app.Models;

namespace pos_app.Shared.Services;

public interface IEmployeeSettingsService
{
    /// <summary>
    /// Effective settings for the given user: their custom settings if enabled, else the system defaults.
    /// </summary>
    Task<AppSettings> GetEffectiveSettingsAsync(int userId);

    /// <summary>The shared system default settings.</summary>
    Task<AppSettings> GetSystemDefaultSettingsAsync();

    /// <summary>The employee's stored custom settings.</summary>
    Task<AppSettings> GetUserSettingsAsync(int userId);

    Task SaveSystemDefaultSettingsAsync(AppSettings settings);

    /// <summary>Stores a single employee's custom settings.</summary>
    Task SaveUserSettingsAsync(int userId, AppSettings settings);

    /// <summary>
    /// Turns on or off the flag that decides whether GetEffectiveSettingsAsync returns this user's
    /// custom settings or the system defaults.
    /// </summary>
    Task SetUseCustomSettingsAsync(int userId, bool useCustom);

    Task<bool> HasCustomSettingsAsync(int userId);

    /// <summary>Transfers settings from the legacy settings storage.</summary>
    Task MigrateFromLegacyAsync();

    /// <summary>Ensures the system default settings exist.</summary>
    Task EnsureSystemDefaultExistsAsync();

    /// <summary>Ensures the admin's settings row exists.</summary>
    Task EnsureAdminSettingsRowAsync();

    /// <summary>Normalizes the stored settings rows.</summary>
    Task NormalizeAllSettingsRowsAsync();

    /// <summary>
    /// Writes a settings section via the given updater for the given user.
    /// </summary>
    Task UpdateSettingsSectionAsync(int? userId, System.Action<AppSettings> updater);

    /// <summary>
    /// Writes to every settings row (admin + every employee) via the given updater.
    /// </summary>
    Task UpdateAllSettingsRowsAsync(System.Action<AppSettings> updater);
}
