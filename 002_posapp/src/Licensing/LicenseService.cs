/*
 * The licence state under the names the activation window, the header bar and the database
 * binding read it by. The state itself is LicenseManager's, the one the start-up gate decides on
 * (App.PassLicense: Reevaluate, then IsLocked opens the activation window), so the window, the
 * header chip and the gate never disagree. The hardware identity is HardwareFingerprint's.
 */
using System;
using pos_app.Shared.Services;

namespace pos_app.Licensing
{
    public static class LicenseService
    {
        /// <summary>Raised when the licence state changes (LicenseManager.OnStateChanged).</summary>
        public static event Action StateChanged
        {
            add => LicenseManager.OnStateChanged += value;
            remove => LicenseManager.OnStateChanged -= value;
        }

        /// <summary>The same change, as the header bar's seal and chip follow it.</summary>
        public static event Action SealChanged
        {
            add => LicenseManager.OnStateChanged += value;
            remove => LicenseManager.OnStateChanged -= value;
        }

        /// <summary>True once the state has been evaluated.</summary>
        public static bool IsLoaded => LicenseManager.Initialized;

        /// <summary>Evaluates the state from what is stored now.</summary>
        public static void Load() => LicenseManager.Reevaluate();

        /// <summary>
        /// Re-evaluates on the UI thread after an activation, so the change reaches the bound
        /// windows there; without an application dispatcher it runs at once.
        /// </summary>
        public static void ScheduleUi()
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) Load();
            else dispatcher.BeginInvoke(new Action(Load));
        }

        public static bool IsActivated => LicenseManager.IsActivated;

        /// <summary>The explanation shown with the state.</summary>
        public static string HeadlineAr => LicenseManager.ModeHint;

        /// <summary>The short state badge.</summary>
        public static string ChipTextAr => LicenseManager.ModeBadge;

        /// <summary>The licence mode.</summary>
        public static LicenseMode FocusedStatus => LicenseManager.Mode;

        /// <summary>Days left in the trial or the grace period (zero when activated or locked).</summary>
        public static int LastError => LicenseManager.DaysLeft;

        /// <summary>The device clock runs ahead of the server's during the trial.</summary>
        public static bool IsLocalMode => LicenseManager.TrialClockWarning;

        /// <summary>The header chip's tip: the same explanation as HeadlineAr.</summary>
        public static string PlanName => LicenseManager.ModeHint;

        /// <summary>How the licence server was last reached.</summary>
        public static ServerReach ProductFamily => LicenseManager.Reach;

        /// <summary>This PC's hardware identity; null when it could not be read.</summary>
        public static HardwareInfo GetHardwareInfo() => HardwareFingerprint.GetHardwareInfo();

        /// <summary>True when any part of the identity is unknown.</summary>
        public static bool IsIncompleteIdentity(HardwareInfo info) => HardwareFingerprint.IsIncomplete(info);
    }
}
