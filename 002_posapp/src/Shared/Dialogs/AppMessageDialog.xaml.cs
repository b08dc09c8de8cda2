/*
 * Builds a message card whose strip colour, badge colour, icon glyph and fallback title all come
 * from the message kind through Look, then paints them onto the named elements of the XAML card.
 * The constructor must call InitializeComponent before it touches those elements. It then wires up
 * Ctrl+C copying. When the dialog initializes, focus goes to OK; clicks outside the card are
 * ignored, and the OK button is the only way in this class to close it, through SafeClose(true).
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using pos_app.Shared.Base;

namespace pos_app.Shared.Dialogs;

/// <summary>بطاقة رسائل ناعمة بدل صندوق الرسائل الأبيض، بشريط لون/أيقونة حسب النوع
/// وزر موافق واحد. يدعم الأنواع الثلاثة.</summary>
public partial class AppMessageDialog : BaseResponsiveDialog
{
    /// <summary>اختبار XAML فقط — لا يُنادى من الكود.</summary>
    [Obsolete("XAML self-test only")]
    public AppMessageDialog()
    {
        InitializeComponent();
    }

    public AppMessageDialog(AppMessageKind kind, string title, string message)
    {
        InitializeComponent();
        Kind = kind;
        // Any kind other than Warning or Info, including an undefined enum value, falls to the
        // switch's default branch and gets the error look.
        var (strip, badge, glyph, defTitle) = Look(kind);
        // A null, empty or whitespace-only title is replaced by the kind's default title, and the
        // window Title then mirrors whatever is shown.
        TitleText.Text = string.IsNullOrWhiteSpace(title) ? defTitle : title;
        MessageText.Text = message ?? string.Empty;
        Title = TitleText.Text;
        // One frozen brush is shared by the strip, the glyph and the button; freezing makes it
        // read-only, so no element can change the colour for the others.
        var accent = Frozen(strip);
        AccentStrip.Background = accent;
        IconBadge.Background = Frozen(badge);
        IconGlyph.Text = glyph;
        IconGlyph.Foreground = accent;
        OkButton.Background = accent;
        // Ctrl+C ينسخ العنوان والنص إلى الحافظة.
        PreviewKeyDown += OnPreviewKeyDown;
    }

    public AppMessageKind Kind { get; }

    /// <summary>لون الشريط + دائرة الأيقونة + رمز Segoe MDL2 + العنوان الافتراضي.</summary>
    internal static (Color Strip, Color Badge, string Glyph, string DefaultTitle) Look(AppMessageKind kind) => kind switch
    {
        AppMessageKind.Warning => (Color.FromRgb(0xD9, 0x77, 0x06), Color.FromRgb(0xFE, 0xF3, 0xC7), "\uE7BA", "تنبيه"),
        AppMessageKind.Info => (Color.FromRgb(0x25, 0x63, 0xEB), Color.FromRgb(0xDB, 0xEA, 0xFE), "\uE946", "معلومة"),
        _ => (Color.FromRgb(0xDC, 0x26, 0x26), Color.FromRgb(0xFE, 0xE2, 0xE2), "\uE711", "خطأ"),
    };

    private static SolidColorBrush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    protected override void OnDialogInitialized()
    {
        OkButton.Focus();
    }

    protected override void OnBackgroundClick()
    {
        /* رسالة — لا إغلاق بالنقر خارج البطاقة */
    }

    /// <summary>Ctrl+C ينسخ العنوان والرسالة إلى الحافظة.</summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The bitwise test still counts Ctrl+C when Shift or Alt is held as well.
        if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            try { Clipboard.SetText(TitleText.Text + Environment.NewLine + MessageText.Text); }
            catch { /* الحافظة قد تكون مشغولة — لا يُسقط الحوار */ }
            // The key is marked handled whether or not the copy succeeded, so the press goes no
            // further.
            e.Handled = true;
        }
    }

    private void OnOk_Click(object sender, RoutedEventArgs e) => SafeClose(true);
}
