/*
 * The trial clock checks the header bar runs: the server refresh when it is due, and the check
 * of the device clock against the furthest time seen in every layer the trial marker is kept in
 * (the marker files, the registry copy and the device anchor in the database, which
 * TrialStore.Read merges). A clock set back below that time turns the state to ClockTampered.
 */
using System;
using System.Threading.Tasks;
using pos_app.Licensing;

namespace pos_app.Shared.Services
{
    public static class TrialTimeClockService
    {
        /// <summary>Refreshes the signed trial from the server when it is due (TrialSessionService's throttle).</summary>
        public static Task RefreshIfDueAsync() => TrialSessionService.EnsureRefreshAsync();

        /// <summary>
        /// Reloads the device anchor from the database, then re-evaluates the licence state, whose
        /// clock check reads the marker merged across all layers.
        /// </summary>
        public static Task AuditBackwardInAllLayersAsync() => Task.Run(() =>
        {
            try
            {
                DeviceAnchorService.LoadAnchor();
                LicenseManager.Reevaluate();
            }
            catch (Exception ex) { StartupLog.Write("TrialClock", ex.Message); }
        });

        /// <summary>True when the state says the device clock was set back.</summary>
        public static bool SystemClockLooksWound(LicenseMode mode) => mode == LicenseMode.ClockTampered;
    }
}
