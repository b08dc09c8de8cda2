using pos_app.Shared.Services;
using System.Windows;

namespace pos_app.Shared.Dialogs
{
    /// <summary>
    /// نوع الرسالة — يحدد الأيقونة واللون
    /// </summary>
    public enum AppMessageKind
    {
        /// <summary>خطأ</summary>
        Error,
        /// <summary>تحذير</summary>
        Warning,
        /// <summary>معلومة</summary>
        Info
    }

    /// <summary>
    /// نتيجة رسالة التأكيد:
    /// - Confirm: تأكيد الإجراء
    /// - Cancel: إلغاء
    /// - Alternative: الخيار البديل
    /// </summary>
    public enum ConfirmChoice
    {
        Cancel,
        Confirm,
        Alternative
    }
}
