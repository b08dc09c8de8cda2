/*
 * Turns the thermal paper setting into the receipt page width and margins that printing layouts
 * use. Every property is recomputed on each read from SettingsService.PrintSection, so a saved
 * change applies to the next print without any reset. A missing print section falls back to 80 mm,
 * and Normalize treats any stored value other than 58, such as 0 or 76, as 80. IsNarrow is the
 * single switch that Width, MarginHorizontal, MarginStart and ContentWidth all branch on.
 */
using pos_app.Shared.Services;
namespace pos_app.Shared.Helpers.Printing.Theme;

/// <summary>
/// المحاور المشتقة من حجم ورق الحرارية المختار في الإعدادات
/// (سطر «ورق الحرارية» في قائمة طباعة النظام) — مركز واحد للهامش والعرض.
///
/// 80 مم هو المحور المرجعي (الهامش 8 والعرض 302).
/// </summary>
public static class ThermalPaper
{
    public const int Mm80 = 80;
    public const int Mm58 = 58;

    /// <summary>عرض منطقة الطباعة الفعلية على رقاقة 58 مم.</summary>
    public const double PrintableWidth58 = 181;

    /// <summary>
    /// الهامش المحفوظ أمام حروف العربية على الحرارية (قبل التفاف السطور)
    /// للسطور ذات المحاذاة اليسرى — ورق 80 مم فقط؛ 58 مم ينفيه.
    /// </summary>
    public const double StartSafety80 = 12;

    /// <summary>
    /// الحجم الصالح من الإعداد: 58 إن اختاره صراحةً، وإلا 80.
    /// </summary>
    public static int Normalize(int millimetres) =>
        millimetres == Mm58 ? Mm58 : Mm80;

    /// <summary>الحجم المعتمد حالياً (يُقرأ من الإعداد وقت الطلب).</summary>
    public static int Millimetres =>
        Normalize(SettingsService.PrintSection?.ThermalPaperMm ?? Mm80);

    public static bool IsNarrow => Millimetres == Mm58;

    /// <summary>
    /// عرض صفيحة الطباعة بالبكسل: 80 مم ← 302، و58 مم ← 219.
    /// </summary>
    public static double Width => IsNarrow ? 219 : 302;

    /// <summary>
    /// On 58 mm the same 19 serves both sides and MarginStart equals it; on 80 mm the far side
    /// keeps 8 while the start side adds StartSafety80.
    /// </summary>
    public static double MarginHorizontal => IsNarrow ? 19 : 8;

    /// <summary>
    /// الهامش الفعلي في بداية الطباعة:
    /// - 58mm: 19.
    /// - 80mm: 8 + 12 = 20.
    /// </summary>
    public static double MarginStart => IsNarrow ? 19 : MarginHorizontal + StartSafety80;

    /// <summary>
    /// عرض المحتوى بعد الهامشين:
    /// مثلاً: 219 - 19*2 = 181px.
    /// أما 80mm: 302 - 20 - 8 = 274px.
    /// </summary>
    public static double ContentWidth => Width - MarginStart - MarginHorizontal;
}
