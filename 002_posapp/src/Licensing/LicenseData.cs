// الملف: pos_app/Licensing/LicenseData.cs
using System;

namespace pos_app.Licensing
{
    /// <summary>
    /// يمثل بيانات الترخيص المخزنة
    /// </summary>
    public class LicenseData
    {
        /// <summary>
        /// No code shown here reads this value; it stays at default(DateTime) unless it is
        /// assigned.
        /// </summary>
        public DateTime ActivationDate { get; set; }
        /// <summary>
        /// Becomes LicenseManager.Edition when validation succeeds. Compute still falls back to an
        /// empty string when LicenseData itself is null.
        /// </summary>
        public string LicenseType { get; set; } = string.Empty;
        /// <summary>
        /// Starts as a fresh instance, so a new LicenseData never holds a null HardwareInfo.
        /// </summary>
        public HardwareInfo HardwareInfo { get; set; } = new HardwareInfo();
        /// <summary>
        /// Unlike the strings above, this and AllowedServerIP have no initializer, so they are null
        /// until assigned.
        /// </summary>
        public string ServerDatabaseHash { get; set; }
        public string AllowedServerIP { get; set; }
    }

    /// <summary>
    /// النتيجة التي يرجعها التحقق من الترخيص
    /// </summary>
    public class LicenseValidationResult
    {
        /// <summary>
        /// When this is true, LicenseManager.Compute reports Activated and skips every clock and
        /// trial check.
        /// </summary>
        public bool IsValid { get; set; }
        /// <summary>
        /// When IsValid is false, Compute reports this text as the error unless a later clock or
        /// trial rule replaces it.
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;
        /// <summary>
        /// May be null; Compute reads it only through a null-conditional access.
        /// </summary>
        public LicenseData LicenseData { get; set; }
    }

    /// <summary>
    /// النتيجة التي تُرجع عند تفعيل الترخيص
    /// </summary>
    public class LicenseActivationResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// Message and ErrorMessage both default to empty, so a result that sets only one still has
        /// non-null text in the other.
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public LicenseData LicenseData { get; set; }
    }
}
