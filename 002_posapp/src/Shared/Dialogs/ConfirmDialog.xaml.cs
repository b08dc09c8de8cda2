/*
 * Shows a title, a message and two or three buttons, records in Choice which button closed the
 * dialog, and closes through the base SafeClose, with a true result only for confirm. Constructor
 * arguments choose the texts, the red or blue scheme, and whether the third button and the wider
 * card appear. MakeConfirmDefault and ShowDrawerQuestion are optional setup calls. After closing,
 * the caller reads Choice and, if a drawer question was added, DrawerChoice from the embedded
 * panel.
 */
using System.Windows;
using System.Windows.Media;
using pos_app.Shared.Base;
using pos_app.Shared.Components;
using pos_app.Shared.Services.Drawer;

namespace pos_app.Shared.Dialogs;

/// <summary>
/// حوار تأكيد موحّد: زرّا إلغاء وتأكيد، وزرّ بديل ثالث اختياري يوسّع الكرت،
/// وسؤال الدرج عند الحاجة. الإغلاق كله عبر الأساس SafeClose.
/// </summary>
public partial class ConfirmDialog : BaseResponsiveDialog
{
    /// <summary>
    /// عرض الكرت حين تظهر الأزرار الثلاثة.
    /// </summary>
    private const double ThreeButtonsCardWidth = 600.0;
    /// <summary>
    /// Read by OnDialogInitialized to choose which button gets the first focus; only
    /// MakeConfirmDefault sets it.
    /// </summary>
    private bool _confirmIsDefault;
    private DrawerQuestionPanel? _drawerPanel;

    /// <summary>
    /// This constructor keeps the XAML defaults: danger styling, two buttons and the default
    /// labels.
    /// </summary>
    [Obsolete("XAML self-test only")]
    public ConfirmDialog()
    {
        InitializeComponent();
    }

    /// <summary>عنوان + رسالة + نصّ زر التأكيد (زر خطر أحمر).</summary>
    public ConfirmDialog(string title, string message, string confirmText = "حذف")
        : this(title, message, confirmText, null, null, danger: true)
    {
    }

    /// <summary>
    /// الحوار الكامل: نصوص اختيارية + ألوان عادية/خطرة + زرّ بديلٌ ثالثٌ اختياريّ
    /// (بلا نصّ للزرّ البديل يبقى الحوار بزرّين).
    /// </summary>
    public ConfirmDialog(string title, string message, string confirmText,
                         string? cancelText, string? alternativeText, bool danger)
    {
        InitializeComponent();
        // A blank or whitespace title, confirm text or cancel text falls back to a default label,
        // and a null message becomes empty.
        TitleText.Text = string.IsNullOrWhiteSpace(title) ? "تأكيد" : title;
        MessageText.Text = message ?? string.Empty;
        ConfirmLabel.Text = string.IsNullOrWhiteSpace(confirmText) ? "تأكيد" : confirmText;
        CancelLabel.Text = string.IsNullOrWhiteSpace(cancelText) ? "إلغاء" : cancelText!;

        // خطر = أحمر، عادي = أزرق.
        IsDanger = danger;
        // Danger keeps the red styles from the XAML; otherwise the confirm button, the icon badge
        // and the icon glyph switch to the blue scheme.
        if (!danger)
        {
            ConfirmButton.Style = (Style)FindResource("ConfirmPrimaryButton");
            IconBadge.Background = new SolidColorBrush(Color.FromRgb(0xDB, 0xEA, 0xFE));
            IconText.Foreground = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB));
            IconText.Text = "؟";
        }

        // Whitespace-only alternative text counts as none, so both extra columns stay at zero
        // width and the button stays collapsed.
        if (!string.IsNullOrWhiteSpace(alternativeText))
        {
            // الزرّ الثالث يظهر بعرض مساوٍ للآخرين ويتّسع الكرت له.
            AlternativeLabel.Text = alternativeText;
            AlternativeButton.Visibility = Visibility.Visible;
            AlternativeGapColumn.Width = new GridLength(12);
            AlternativeColumn.Width = new GridLength(1, GridUnitType.Star);
            CardBorder.Width = ThreeButtonsCardWidth;
        }
    }

    /// <summary>
    /// Only the three click handlers set this, so a dialog closed any other way keeps the enum's
    /// default value.
    /// </summary>
    public ConfirmChoice Choice { get; private set; }
    public bool IsDanger { get; }

    /// <summary>نقل التركيز والزرّ الافتراضي (Enter) إلى التأكيد.</summary>
    public void MakeConfirmDefault()
    {
        // OnDialogInitialized reads this flag, so a call made after that hook has run moves Enter
        // to confirm but does not move the focus.
        _confirmIsDefault = true;
        CancelButton.IsDefault = false;
        ConfirmButton.IsDefault = true;
    }

    protected override void OnDialogInitialized()
    {
        if (_confirmIsDefault)
        {
            ConfirmButton.Focus();
            return;
        }
        // By default both the focus and Enter, through IsDefault in the XAML, go to cancel.
        CancelButton.Focus();
    }

    // ========================================================================
    // سؤال الدرج — يُعرض في الحوار تحت الرسالة
    // ========================================================================
    public void ShowDrawerQuestion(DrawerQuestion question)
    {
        // Each call builds a new panel and replaces any earlier one; if this is never called,
        // DrawerChoice stays null.
        _drawerPanel = new DrawerQuestionPanel(question);
        ExtraHost.Content = _drawerPanel;
        ExtraHost.Visibility = Visibility.Visible;
    }

    /// <summary>اختيار السؤال بعد الإغلاق (null = بلا سؤال).</summary>
    public DrawerChoice? DrawerChoice => _drawerPanel?.Choice;

    internal DrawerQuestionPanel? DrawerPanel => _drawerPanel;

    private void OnConfirm_Click(object sender, RoutedEventArgs e)
    {
        Choice = ConfirmChoice.Confirm;
        SafeClose(true);
    }

    /// <summary>
    /// الخيار الثالث — نتيجته الحوار false والمستدعي يميّزه باختياره هذا.
    /// </summary>
    private void OnAlternative_Click(object sender, RoutedEventArgs e)
    {
        // This closes with false just as cancel does, so a caller that offers a third choice must
        // check Choice and not the dialog result.
        Choice = ConfirmChoice.Alternative;
        SafeClose(false);
    }

    private void OnCancel_Click(object sender, RoutedEventArgs e)
    {
        Choice = ConfirmChoice.Cancel;
        SafeClose(false);
    }
}
