/*
 * Declares a content control that carries a Label string as a dependency property, so it can be
 * bound and styled, while the setting's control goes in the inherited Content.
 */
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Settings.Components
{
    /// <summary>
    /// صف إعداد: التسمية في المكان المكتسب لغةً للعنصر نفسه — اليمين في تبويبات
    /// العربية، اليسار في تبويبات الإنجليزية — مع تحكّم متمدّد يتولاه المثيل.
    /// التسمية عمودها الذاتي لا شقيقها المجاور، فلا تتقاطع مع أي تحكّم مهما بلغ عرضه.
    /// </summary>
    public class SettingRow : ContentControl
    {
        /// <summary>
        /// With an empty-string default, Label reads as empty, not null, until it is set.
        /// </summary>
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register(nameof(Label), typeof(string), typeof(SettingRow),
                new PropertyMetadata(string.Empty));

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }
    }
}
