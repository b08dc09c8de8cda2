/*
 * Resolves the header's view model from the app's service provider, and turns licence state,
 * server route and update version into ready-to-show display values. ForLicense folds the
 * evaluation flag, licence mode, days left, clock check and server reach into one
 * HeaderLicenseView, so look, chip kind, text, glyph, action label and tip always change together.
 * ForRoute and UpdateText do the same for the route badge and the update button. The mapping
 * methods are static and keep no state, so callers may use them in any order.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Licensing;
using pos_app.Shared.Services;

namespace pos_app.Shared.Components;

/// <summary>
/// مكوّن شريط الهوية العلوي (رأس شيل البرنامج).
/// </summary>
public partial class HeaderBar : UserControl
{
    public HeaderBar()
    {
        InitializeComponent();

        // GetRequiredService throws when HeaderBarViewModel is not registered, so this control can
        // only be created after the service provider holds that type.
        DataContext = App.ServiceProvider.GetRequiredService<HeaderBarViewModel>();
    }

    /// <summary>
    /// The cast throws InvalidCastException if DataContext is later replaced with an object of
    /// another type.
    /// </summary>
    public HeaderBarViewModel ViewModel => (HeaderBarViewModel)DataContext;
}

/// <summary>
/// وصفُ شارة الترخيص كاملة في الترويسة.
/// </summary>
public sealed record HeaderLicenseView(
    string Look,      // "lit" | "unlit" | "alert"
    bool Seal,        // ختم النسخة المفعّلة
    string Subtitle,  // نصّ العنوان الفرعي تحت الاسم
    string ChipKind,  // نمط أيقونة الشارة: "" | "trial" | "warn" | "locked"
    string ChipText,  // نصّ الشارة
    string ChipGlyph, // رمز Segoe MDL2 للشارة
    string ActionText, // نصّ الزر الجانبي
    string Tip);      // التلميحة

public static class HeaderBarStatus
{
    /// <summary>
    /// These three values are the only Look strings that ForLicense returns.
    /// </summary>
    public const string Lit = "lit";
    public const string Unlit = "unlit";
    public const string Alert = "alert";

    // رموز Segoe MDL2 — مشتركة في الشارة وزرها والتلميحة
    public const string GlyphClock = "\uE823";   // Clock
    public const string GlyphWarning = "\uE7BA"; // Warning
    public const string GlyphLock = "\uE72E";    // Lock
    public const string GlyphGlobe = "\uE774";   // Globe

    // نصوص الإصدار القديم والتحديث
    public const string TooOldText = "إصدارك قديم";
    public const string TooOldTip = "إصدارك قديم ولا يُحدَّث من هنا — اضغط لمعرفة طريقة التحديث";
    public const string UpdateTip = "إصدارٌ أحدث من belrolor جاهز — اضغط لرؤية الجديد وتثبيته";

    public static HeaderLicenseView ForLicense(
        bool evaluated,
        LicenseMode mode,
        int daysLeft,
        bool clockAhead,
        string headline,
        ServerReach reach = ServerReach.Normal)
    {
        // Before the first evaluation every text, including the headline tip, stays empty, so no
        // chip, action or tooltip is shown.
        if (!evaluated)
        {
            // حالة البداية (قبل أول تقييم) — بلا زر ولا تلميحة
            return new HeaderLicenseView(Lit, false, "", "", "", "", "", "");
        }

        // The remaining-days text is computed once here, even for modes that never show it.
        var left = LicenseManager.DayWord(daysLeft);
        var wrong = reach == ServerReach.WrongDate;

        switch (mode)
        {
            case LicenseMode.Activated:
                // Activated ignores daysLeft, clockAhead and reach entirely; only the seal and the
                // headline tip are set.
                return new HeaderLicenseView(Lit, Seal: true, "نسخة مفعّلة", "", "", "", "", headline);

            case LicenseMode.Trial:
            {
                // ساعة الجهاز متقدّمة أو تاريخه خاطئ بحسب الخادم
                if (clockAhead || wrong)
                {
                    // The clock check comes before the days check, so with daysLeft 3 and
                    // clockAhead true the chip asks to fix the date instead of warning about
                    // expiry.
                    return new HeaderLicenseView(Unlit, false, "نسخة تجريبية", "warn", "صحّح تاريخ الجهاز — باقي " + left, HeaderBarStatus.GlyphWarning, "التفاصيل", headline);
                }

                // التجربة توشك على الانتهاء
                if (daysLeft <= 5)
                {
                    // The threshold is inclusive: daysLeft 5 gives the "warn" kind, while 6 falls
                    // through to the plain "trial" kind.
                    return new HeaderLicenseView(Unlit, false, "نسخة تجريبية", "warn", "تنتهي التجربة بعد " + left, HeaderBarStatus.GlyphClock, "تفعيل", headline);
                }

                return new HeaderLicenseView(Unlit, false, "نسخة تجريبية", "trial", "تجريبية — باقي " + left, HeaderBarStatus.GlyphClock, "تفعيل", headline);
            }

            case LicenseMode.Provisional:
                // صلاحيةٌ مؤقتةٌ من الخادم
                if (wrong)
                {
                    // For provisional mode a wrong date outranks a busy server, and both outrank
                    // the plain connect-within message.
                    return new HeaderLicenseView(Unlit, false, "نسخة تجريبية", "warn", "صحّح تاريخ الجهاز", HeaderBarStatus.GlyphWarning, "التفاصيل", headline);
                }
                if (reach == ServerReach.Busy)
                {
                    return new HeaderLicenseView(Unlit, false, "نسخة تجريبية", "warn", "خادمنا مشغول — نعيد المحاولة", HeaderBarStatus.GlyphGlobe, "تفعيل", headline);
                }
                return new HeaderLicenseView(
                    Unlit, false, "نسخة تجريبية", "warn",
                    "اتصل بالإنترنت خلال " + left,
                    HeaderBarStatus.GlyphGlobe, "تفعيل", headline);

            // تاريخ الجهاز خاطئ بحسب الخادم — يغلب بقية الحالات
            case var _ when wrong:
                // This guard comes after Activated, Trial and Provisional, so a wrong date only
                // overrides the expired, tampered, elsewhere and unknown modes, giving them the
                // same output as ClockTampered.
                return new HeaderLicenseView(Alert, false, "نسخة غير مفعّلة", "locked", "ساعة الجهاز غير صحيحة", HeaderBarStatus.GlyphWarning, "التفاصيل", headline);

            case LicenseMode.ProvisionalExpired:
                // انتهت الصلاحية المؤقتة — اتصل بالإنترنت لبدء التجربة
                return new HeaderLicenseView(Alert, false, "نسخة غير مفعّلة", "locked", "اتصل بالإنترنت لبدء التجربة", HeaderBarStatus.GlyphGlobe, "تفعيل", headline);

            case LicenseMode.TrialExpired:
                return new HeaderLicenseView(Alert, false, "نسخة غير مفعّلة", "locked", "انتهت الفترة التجريبية", HeaderBarStatus.GlyphLock, "تفعيل", headline);

            case LicenseMode.ClockTampered:
                return new HeaderLicenseView(Alert, false, "نسخة غير مفعّلة", "locked", "ساعة الجهاز غير صحيحة", HeaderBarStatus.GlyphWarning, "التفاصيل", headline);

            case LicenseMode.LicensedElsewhere:
                return new HeaderLicenseView(Alert, false, "نسخة غير مفعّلة", "locked", "الجهاز مفعّل سابقاً", HeaderBarStatus.GlyphLock, "أدخل الكود", headline);

            // Any other mode value shows the unlit trial subtitle with no chip, glyph or action.
            default:
                return new HeaderLicenseView(Unlit, false, "نسخة تجريبية", "", "", "", "", headline);
        }
    }

    /// <summary>
    /// شارة مسار الاتصال بالسيرفر: نمطها ونصّها وتلميحتها.
    /// </summary>
    public static (string look, string text, string tip) ForRoute(string route)
    {
        // The match is exact, so any other route string, null included, falls to the local-network
        // badge.
        switch (route)
        {
            case "منقطع":
                return ("down", "انقطع الاتصال", "تعذّر الوصول إلى السيرفر — البرنامج يعيد المحاولة وحده");
            case "VPN":
                return ("vpn", "VPN", "الشبكة المحلية متعذّرة — الاتصال عبر VPN (أبطأ)");
            default:
                return ("local", "محلي", "متصل بسيرفر الشبكة المحلية");
        }
    }

    /// <summary>
    /// نص زر تحديث البرنامج: "تحديث {رقم الإصدار}". إن لم يوجد رقم نعرض "تحديث جديد".
    /// </summary>
    public static string UpdateText(string version)
    {
        // A null, empty or whitespace-only version gives the generic text; "1.2" gives the word
        // followed by " 1.2", and the version is not trimmed.
        if (!string.IsNullOrWhiteSpace(version))
        {
            return "تحديث " + version;
        }
        return "تحديث جديد";
    }
}
