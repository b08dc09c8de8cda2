// الملف: pos_app/Licensing/LicenseState.cs
using System;
using System.IO;

namespace pos_app.Shared.Services
{
    /// <summary>مسارات ملفّات الترخيص والتجربة.</summary>
    public static class LicenseStateStore
    {
        /// <summary>مجلّد التطبيق.</summary>
        public static string AppFolder => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// LicenseManager checks only that this file exists, to decide whether a failed validation
        /// is a bind issue.
        /// </summary>
        public static string ClientLicensePath => Path.Combine(AppFolder, "license.lic");
        /// <summary>
        /// Resolved against the application base directory, like the other paths here.
        /// </summary>
        public static string ClientTrialPath => Path.Combine(AppFolder, "trial.lic");

        public static string CloudEnvPath => Path.Combine(AppFolder, "cloud.env");
    }
}
