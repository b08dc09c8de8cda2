/*
 * Gives search text boxes a blue frame and pale background while they hold keyboard focus, and
 * puts the frame back as it was when focus leaves. Install registers app-wide TextBox focus
 * handlers once. OnGot finds the enclosing Border through FrameOf, saves its local values in
 * Highlighted and paints it; OnLost looks up the same Border, removes the entry and restores it. A
 * box counts only if its Name ends in one of three suffixes, and only a Border ancestor is ever
 * changed.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace pos_app.Shared.Behaviors
{

    public static class SearchFocusHighlight
    {
        /// <summary>
        /// Frozen so one brush instance can be shared by every highlighted frame and can't be
        /// changed through any of them.
        /// </summary>
        public static readonly Brush FocusBorder = Freeze(new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB)));
        public static readonly Brush FocusBackground = Freeze(new SolidColorBrush(Color.FromRgb(0xDB, 0xEA, 0xFE)));
        public static readonly Thickness FocusThickness = new(2.5);

        /// <summary>
        /// Makes Install run once, so repeated calls don't register the class handlers again and
        /// run each focus handler twice.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// Holds an entry only while a frame is highlighted, keyed by the frame rather than the
        /// text box; OnLost removes it.
        /// </summary>
        private static readonly Dictionary<Border, Saved> Highlighted = new();

        public static bool IsSearchBox(DependencyObject d)
        {
            return d is TextBox tb
                && (tb.Name.EndsWith("SearchBox", System.StringComparison.Ordinal)
                    || tb.Name.EndsWith("SearchTextBox", System.StringComparison.Ordinal)
                    || tb.Name.EndsWith("SearchInput", System.StringComparison.Ordinal));
        }

        public static void Install()
        {
            if (_installed) return;
            _installed = true;
            // Class handlers reach every TextBox in the app, and handledEventsToo keeps the
            // highlight in step with focus even when another handler marked the event handled.
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.GotKeyboardFocusEvent,
                new KeyboardFocusChangedEventHandler(OnGot), handledEventsToo: true);
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.LostKeyboardFocusEvent,
                new KeyboardFocusChangedEventHandler(OnLost), handledEventsToo: true);
        }

        public static Border? FrameOf(TextBox box)
        {
            if (!IsSearchBox(box)) return null;
            // Climbs from the box's visual parent to the first Border, so the frame is the nearest
            // enclosing Border; without one the result is null and nothing is changed.
            DependencyObject? parent = VisualTreeHelper.GetParent(box);
            while (parent is not null && parent is not Border) parent = VisualTreeHelper.GetParent(parent);
            return parent as Border;
        }

        public static bool IsHighlighted(Border frame) => Highlighted.ContainsKey(frame);

        private static void OnGot(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is not TextBox tb) return;
            Border? frame = FrameOf(tb);
            // Skipping a frame that is already highlighted keeps the first saved state, so a
            // repeated focus event can't record the focus brushes as the values to restore.
            if (frame is null || Highlighted.ContainsKey(frame)) return;

            // ReadLocalValue separates a locally set value from one given by a style or default,
            // and the Had flags record which it was, so OnLost can clear instead of pinning a
            // style value as local.
            Highlighted[frame] = new Saved(
                BorderBrush: frame.ReadLocalValue(Border.BorderBrushProperty) as Brush,
                Background: frame.ReadLocalValue(Border.BackgroundProperty) as Brush,
                Thickness: frame.BorderThickness,
                HadLocalBorder: frame.ReadLocalValue(Border.BorderBrushProperty) != DependencyProperty.UnsetValue,
                HadLocalBackground: frame.ReadLocalValue(Border.BackgroundProperty) != DependencyProperty.UnsetValue,
                HadLocalThickness: frame.ReadLocalValue(Border.BorderThicknessProperty) != DependencyProperty.UnsetValue);

            frame.BorderBrush = FocusBorder;
            frame.Background = FocusBackground;
            frame.BorderThickness = FocusThickness;
        }

        private static void OnLost(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is not TextBox tb) return;
            Border? frame = FrameOf(tb);
            if (frame is null || !Highlighted.TryGetValue(frame, out Saved saved)) return;

            Highlighted.Remove(frame);
            Restore(frame, Border.BorderBrushProperty, saved.HadLocalBorder, saved.BorderBrush);
            Restore(frame, Border.BackgroundProperty, saved.HadLocalBackground, saved.Background);
            if (saved.HadLocalThickness)
                frame.BorderThickness = saved.Thickness;
            else
                frame.ClearValue(Border.BorderThicknessProperty);
        }

        /// <summary>
        /// Puts a saved local value back, or clears the property so the style or default applies
        /// again; a local value that wasn't a Brush was saved as null and is cleared here.
        /// </summary>
        private static void Restore(Border frame, DependencyProperty p, bool hadLocal, object? value)
        {
            if (hadLocal && value is not null)
                frame.SetValue(p, value);
            else
                frame.ClearValue(p);
        }

        private static Brush Freeze(Brush b)
        {
            b.Freeze();
            return b;
        }

        private sealed record Saved(Brush? BorderBrush, Brush? Background, Thickness Thickness,
            bool HadLocalBorder, bool HadLocalBackground, bool HadLocalThickness);
    }
}
