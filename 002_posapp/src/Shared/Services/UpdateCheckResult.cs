/*
 * Outcomes of a version check. They let a manual check report up to date, offline, error, or a
 * newer version this copy cannot apply in place.
 */
namespace pos_app.Shared.Services
{
    /// <summary>
    /// What a check for a newer version found, so that a manual check can say what it found.
    /// </summary>
    public enum UpdateCheckResult
    {
        UpToDate,
        UpdateAvailable,
        Offline,
        Error,

        /// <summary>There is a newer version but it cannot be applied in place by this copy.</summary>
        TooOldForUpdate,
    }
}
