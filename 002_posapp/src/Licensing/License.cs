using System.Net.Sockets;
using System.Text.Json;
using System.Windows;

namespace pos_app.Licensing
{
    /// <summary>
    /// ملخص الحالة التي تعرضها شاشة الترخيص.
    /// </summary>
    public enum LicenseMode
    {
        Activated,         // مُفعَّل
        Trial,             // فترة تجريبية نشطة
        TrialExpired,      // التجربة منتهية
        Provisional,       // تفعيل مؤقت
        ProvisionalExpired,// انتهت المهلة المؤقتة
        ClockTampered,     // تم التلاعب بساعة الجهاز
        LicensedElsewhere, // الترخيص مستخدم على جهاز آخر
    }

    /// <summary>قرار ربط الترخيص بالجهاز.</summary>
    internal enum BindingDecision
    {
        Open,
        OpenFirstUse,
        Rebind,
        BindNow,
        Refuse,
    }

    /// <summary>حكم التحقق من ترخيص قديم.</summary>
    internal enum LegacyVerdict
    {
        Pending,
        Proven,
        Denied,
    }

    /// <summary>
    /// نوع الترخيص الموجود على هذا الجهاز.
    /// </summary>
    internal enum LicenseOnThisPc
    {
        None,    // لا يوجد ترخيص
        Signed,  // وثيقة موقّعة
        Legacy,  // ملف بالصيغة القديمة
    }

    /// <summary>
    /// سلامة ملف الترخيص.
    /// </summary>
    internal enum LicenseFileHealth
    {
        Good,     // سليم
        Rejected, // مرفوض
        Damaged,  // تالف
    }

    /// <summary>
    /// حالة الوصول إلى الخادم.
    /// </summary>
    public enum ServerReach
    {
        Normal,
        Busy,
        WrongDate,
    }
}
