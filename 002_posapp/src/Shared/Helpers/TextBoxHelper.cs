/*
 * Attached properties that wire TextBox events: SelectAllOnFocus selects all text when the box
 * gains keyboard focus and stops the first mouse click from undoing that selection, and
 * NormalizeSpaces rewrites the text through ArabicTextHelper.CollapseSpaces when the box loses
 * focus. Each property's change callback adds its handlers when the value becomes true and removes
 * them when it becomes false. On anything other than a TextBox the properties have no effect.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace pos_app.Shared.Helpers
{
    /// <summary>Attached text box behaviours: select all on focus, and tidy spaces when the field is left.</summary>
    public static class TextBoxHelper
    {
        public static readonly DependencyProperty SelectAllOnFocusProperty =
            DependencyProperty.RegisterAttached(
                "SelectAllOnFocus",
                typeof(bool),
                typeof(TextBoxHelper),
                new PropertyMetadata(false, OnSelectAllOnFocusChanged));

        public static bool GetSelectAllOnFocus(DependencyObject obj)
        {
            return (bool)obj.GetValue(SelectAllOnFocusProperty);
        }

        public static void SetSelectAllOnFocus(DependencyObject obj, bool value)
        {
            obj.SetValue(SelectAllOnFocusProperty, value);
        }

        private static void OnSelectAllOnFocusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBox textBox)
            {
                // The callback runs only when the value actually changes, so setting true twice
                // does not add the handlers twice.
                if ((bool)e.NewValue)
                {
                    textBox.GotKeyboardFocus += SelectAllText;
                    textBox.PreviewMouseLeftButtonDown += SelectivelyIgnoreMouseButton;
                }
                else
                {
                    textBox.GotKeyboardFocus -= SelectAllText;
                    textBox.PreviewMouseLeftButtonDown -= SelectivelyIgnoreMouseButton;
                }
            }
        }

        private static void SelectAllText(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                textBox.SelectAll();
            }
        }

        private static void SelectivelyIgnoreMouseButton(object sender, MouseButtonEventArgs e)
        {
            // The first click on an unfocused box is marked handled so it does not place the caret
            // and clear the selection; Focus raises GotKeyboardFocus, which selects all. Once the
            // box has focus, clicks pass through as usual.
            if (sender is TextBox textBox && !textBox.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                textBox.Focus();
            }
        }


        /// <summary>
        /// Collapses the spaces of the text when the field is left. The value is written back
        /// ONLY if it actually changed, so the caret does not jump while the cashier is still typing.
        /// </summary>
        public static readonly DependencyProperty NormalizeSpacesProperty =
            DependencyProperty.RegisterAttached(
                "NormalizeSpaces",
                typeof(bool),
                typeof(TextBoxHelper),
                new PropertyMetadata(false, OnNormalizeSpacesChanged));

        public static bool GetNormalizeSpaces(DependencyObject obj)
        {
            return (bool)obj.GetValue(NormalizeSpacesProperty);
        }

        public static void SetNormalizeSpaces(DependencyObject obj, bool value)
        {
            obj.SetValue(NormalizeSpacesProperty, value);
        }

        private static void OnNormalizeSpacesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBox textBox)
            {
                if ((bool)e.NewValue)
                {
                    textBox.LostFocus += NormalizeSpacesOnLostFocus;
                }
                else
                {
                    textBox.LostFocus -= NormalizeSpacesOnLostFocus;
                }
            }
        }

        private static void NormalizeSpacesOnLostFocus(object? sender, RoutedEventArgs e)
        {
            if (sender is not TextBox textBox)
            {
                return;
            }

            string normalized = ArabicTextHelper.CollapseSpaces(textBox.Text);
            // Compared ordinally, so only an exact character difference causes a write; setting
            // Text would also raise TextChanged, which is avoided when nothing changed.
            if (!string.Equals(normalized, textBox.Text, StringComparison.Ordinal))
            {
                textBox.Text = normalized;
            }
        }
    }
}
