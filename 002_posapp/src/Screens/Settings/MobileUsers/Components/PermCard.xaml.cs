/*
 * Shows a single permission as a card with an icon, a label and an accent colour, and exposes a
 * switch state that bindings can both set and read back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace pos_app.Screens.Settings.MobileUsers.Components;

/// <summary>
/// بطاقة صلاحية واحدة بقابض تبديل: أيقونة ملوّنة بلون القسم، واسم الصلاحية، وقابض.
/// </summary>
public partial class PermCard : UserControl
{
    public PermCard()
    {
        InitializeComponent();
    }

    /// <summary>رمز الصلاحية.</summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(string), typeof(PermCard),
            new PropertyMetadata("•"));

    /// <summary>اسم الصلاحية على البطاقة.</summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(PermCard),
            new PropertyMetadata(string.Empty));

    /// <summary>لون القسم.</summary>
    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(nameof(Accent), typeof(Brush), typeof(PermCard),
            new PropertyMetadata(new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B))));

    /// <summary>حالة القابض؛ ربط ثنائي افتراضياً.</summary>
    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.Register(nameof(IsOn), typeof(bool), typeof(PermCard),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// These CLR wrappers only forward to the dependency properties. XAML bindings and styles
    /// bypass them, so logic placed here would not run for those.
    /// </summary>
    public string Icon { get => (string)GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public Brush Accent { get => (Brush)GetValue(AccentProperty); set => SetValue(AccentProperty, value); }
    public bool IsOn { get => (bool)GetValue(IsOnProperty); set => SetValue(IsOnProperty, value); }

}
