/*
 * Lays out one permission as a labelled on/off switch with an optional hint line beneath the name,
 * and exposes its state for two-way binding.
 */
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Settings.MobileUsers.Components;

/// <summary>
/// مفتاح تشغيل لصلاحية واحدة مع اسمها وتلميح اختياري.
/// </summary>
public partial class PermToggle : UserControl
{
    public PermToggle()
    {
        InitializeComponent();
    }

    /// <summary>اسم الصلاحية.</summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(PermToggle),
            new PropertyMetadata(string.Empty));

    /// <summary>تلميح اختياري تحت الاسم.</summary>
    public static readonly DependencyProperty HintProperty =
        DependencyProperty.Register(nameof(Hint), typeof(string), typeof(PermToggle),
            new PropertyMetadata(null));

    /// <summary>حالة المفتاح؛ ربط ثنائي افتراضياً.</summary>
    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.Register(nameof(IsOn), typeof(bool), typeof(PermToggle),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>هامش الصفّ.</summary>
    public static readonly DependencyProperty RowMarginProperty =
        DependencyProperty.Register(nameof(RowMargin), typeof(Thickness), typeof(PermToggle),
            new PropertyMetadata(new Thickness(0, 3, 0, 3)));

    /// <summary>
    /// These wrappers only forward to the dependency properties, which bindings set directly
    /// without calling them.
    /// </summary>
    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string Hint { get => (string)GetValue(HintProperty); set => SetValue(HintProperty, value); }
    public bool IsOn { get => (bool)GetValue(IsOnProperty); set => SetValue(IsOnProperty, value); }
    public Thickness RowMargin { get => (Thickness)GetValue(RowMarginProperty); set => SetValue(RowMarginProperty, value); }
}
