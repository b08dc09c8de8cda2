/*
 * Holds one fixed visual identity per phone carrier as three static instances. Each instance turns
 * hex strings into frozen brushes and colours, builds a horizontal header gradient from primary to
 * dark, and loads its logo from application resources. ByCode maps an exact, case-sensitive code
 * to one of these instances and returns null for anything else, null included. Every brush and
 * bitmap is frozen, so the shared instances can't be changed through them.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace pos_app.Shared.Dialogs;

/// <summary>
/// هوية بصرية لشركة الاتصال (لون + شعار) — الشعارات من موارد التطبيق
/// (Assets/Logos/Carriers). الهوية محلية بحتة ولا تطلب شيئاً من الخارج.
/// </summary>
public sealed class CardCompanyBrand
{
    private CardCompanyBrand(string code, string nameAr, string nameEn,
        string logoFile, string primary, string dark, string tint, string accent)
    {
        Code = code;
        NameAr = nameAr;
        NameEn = nameEn;
        // A missing or unreadable logo gives a null Logo instead of an exception, so anything that
        // shows it must allow for null.
        Logo = LoadLogo(logoFile);
        Primary = Brush(primary);
        Dark = Brush(dark);
        Tint = Brush(tint);
        Accent = Brush(accent);
        PrimaryColor = Color(primary);
        DarkColor = Color(dark);
        // With an angle of 0 the gradient runs left to right, from PrimaryColor to DarkColor.
        var hb = new LinearGradientBrush(PrimaryColor, DarkColor, 0); // 0° = أفقي
        hb.Freeze();
        HeaderBrush = hb;
    }

    public string Code { get; }
    public string NameAr { get; }
    public string NameEn { get; }
    public ImageSource? Logo { get; }          // null إن تعذر التحميل
    public SolidColorBrush Primary { get; }
    public SolidColorBrush Dark { get; }
    public SolidColorBrush Tint { get; }
    public SolidColorBrush Accent { get; }
    public Color PrimaryColor { get; }
    public Color DarkColor { get; }
    public Brush HeaderBrush { get; }          // تدرّج الهيدر (مجمّد — آمن بين الخيوط)

    /// <summary>البحث بالكود — null لكودٍ مجهول.</summary>
    public static CardCompanyBrand? ByCode(string? code)
    {
        return code switch
        {
            "Almadar" => Almadar,
            "Libyana" => Libyana,
            "LTT" => Ltt,
            _ => null,
        };
    }

    /// <summary>
    /// Accepts any string WPF's ColorConverter understands, such as #RRGGBB; each hex is parsed
    /// once for its brush and again for its Color value.
    /// </summary>
    private static Color Color(string hex)
        => (Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);

    private static SolidColorBrush Brush(string hex)
    {
        var b = new SolidColorBrush(Color(hex));
        b.Freeze();
        return b;
    }

    private static ImageSource? LoadLogo(string file)
    {
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri("pack://application:,,,/Assets/Logos/Carriers/" + file);
            // OnLoad reads the whole image during EndInit, so load errors are raised inside this
            // try, and no stream is held afterwards.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch (Exception) // لا يجوز التعطل بسبب شعار
        {
            return null;
        }
    }

    /// <summary>
    /// The static initializers run in declaration order when the class is first used, so all three
    /// logos are loaded at that moment.
    /// </summary>
    public static CardCompanyBrand Almadar { get; } = new(
        "Almadar", "المدار الجديد", "Almadar Aljadid", "almadar.png",
        "#5E9E2E", "#3B6B1A", "#F2F8EC", "#83BB41");

    public static CardCompanyBrand Libyana { get; } = new(
        "Libyana", "ليبيانا", "Libyana", "libyana.png",
        "#92278F", "#6B1C69", "#F8EEF8", "#B44FB1");

    public static CardCompanyBrand Ltt { get; } = new(
        "LTT", "ليبيا للاتصالات", "Libya Telecom", "ltt.png",
        "#005FBE", "#024674", "#EDF4FC", "#EB6B13");
}
