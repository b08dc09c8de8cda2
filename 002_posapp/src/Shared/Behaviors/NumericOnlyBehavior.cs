/*
 * Filters what a TextBox accepts: for each typed character or paste it builds the text that would
 * result and rejects the input unless the whole result still fits a numeric pattern chosen by
 * AllowDecimal and AllowNegative. Typing and pasting share the same GetProposedText and
 * IsValidNumericInput path, and the space key is blocked separately at key-down. Because the whole
 * proposed text is checked, partial entries such as "-", "." or "12." are accepted while a number
 * is being typed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace pos_app.Shared.Behaviors;

/// <summary>
/// Behavior attached property that restricts TextBox input to numeric values only.
/// Allows: digits (0-9), decimal point (.), minus sign (-)
/// </summary>
public static class NumericOnlyBehavior
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(NumericOnlyBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    /// <summary>
    /// Defaults to false. Like AllowDecimal, it is read on every keystroke and paste, so changing
    /// it later takes effect without re-enabling.
    /// </summary>
    public static readonly DependencyProperty AllowNegativeProperty =
        DependencyProperty.RegisterAttached(
            "AllowNegative",
            typeof(bool),
            typeof(NumericOnlyBehavior),
            new PropertyMetadata(false));

    public static bool GetAllowNegative(DependencyObject obj) => (bool)obj.GetValue(AllowNegativeProperty);
    public static void SetAllowNegative(DependencyObject obj, bool value) => obj.SetValue(AllowNegativeProperty, value);

    public static readonly DependencyProperty AllowDecimalProperty =
        DependencyProperty.RegisterAttached(
            "AllowDecimal",
            typeof(bool),
            typeof(NumericOnlyBehavior),
            new PropertyMetadata(true));

    public static bool GetAllowDecimal(DependencyObject obj) => (bool)obj.GetValue(AllowDecimalProperty);
    public static void SetAllowDecimal(DependencyObject obj, bool value) => obj.SetValue(AllowDecimalProperty, value);

    /// <summary>
    /// Only TextBox targets get the three handlers; setting IsEnabled on any other element does
    /// nothing.
    /// </summary>
    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TextBox textBox)
        {
            if ((bool)e.NewValue)
            {
                textBox.PreviewTextInput += OnPreviewTextInput;
                textBox.PreviewKeyDown += OnPreviewKeyDown;
                DataObject.AddPastingHandler(textBox, OnPasting);
            }
            else
            {
                textBox.PreviewTextInput -= OnPreviewTextInput;
                textBox.PreviewKeyDown -= OnPreviewKeyDown;
                DataObject.RemovePastingHandler(textBox, OnPasting);
            }
        }
    }

    private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox textBox)
            return;

        bool allowDecimal = GetAllowDecimal(textBox);
        bool allowNegative = GetAllowNegative(textBox);

        var proposedText = GetProposedText(textBox, e.Text);
        if (!IsValidNumericInput(proposedText, allowDecimal, allowNegative))
        {
            // Marking the preview event handled drops the character, so the text stays as it was.
            e.Handled = true;
        }
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Block space key
        if (e.Key == Key.Space)
        {
            e.Handled = true;
        }
    }

    private static void OnPasting(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox textBox)
            return;

        // Only plain string data is checked; a paste with no string format is cancelled outright.
        if (e.DataObject.GetDataPresent(typeof(string)))
        {
            var pasteText = (string)e.DataObject.GetData(typeof(string));
            var proposedText = GetProposedText(textBox, pasteText);

            bool allowDecimal = GetAllowDecimal(textBox);
            bool allowNegative = GetAllowNegative(textBox);

            if (!IsValidNumericInput(proposedText, allowDecimal, allowNegative))
            {
                // CancelCommand aborts the whole paste and never trims it to its valid part, so
                // pasting "12a" into an empty box inserts nothing.
                e.CancelCommand();
            }
        }
        else
        {
            e.CancelCommand();
        }
    }

    /// <summary>
    /// Simulates the edit the TextBox is about to make. Example: with "12.5", selection start 1 and
    /// length 2, and newText "9", the result is "1" + "9" + "5" = "195". With no selection and the
    /// caret at 2 in "12", typing "." gives "12.".
    /// </summary>
    private static string GetProposedText(TextBox textBox, string newText)
    {
        var currentText = textBox.Text;
        var selectionStart = textBox.SelectionStart;
        var selectionLength = textBox.SelectionLength;

        if (selectionLength > 0)
        {
            // Replace selected text
            return currentText.Substring(0, selectionStart) + newText + currentText.Substring(selectionStart + selectionLength);
        }
        else
        {
            // Insert at cursor position
            return currentText.Insert(selectionStart, newText);
        }
    }

    /// <summary>
    /// An empty result is valid, so the box can be cleared. A minus is allowed only as the first
    /// character and at most one point anywhere, so with both flags on "1.2.3" and "5-" fail while
    /// "-" and "-.5" pass.
    /// </summary>
    private static bool IsValidNumericInput(string text, bool allowDecimal, bool allowNegative)
    {
        if (string.IsNullOrEmpty(text))
            return true;

        string pattern;

        if (allowDecimal && allowNegative)
        {
            // Pattern: optional minus at start, digits with optional decimal point
            pattern = @"^-?\d*\.?\d*$";
        }
        else if (allowDecimal)
        {
            // Pattern: digits with optional decimal point, no minus
            pattern = @"^\d*\.?\d*$";
        }
        else if (allowNegative)
        {
            // Pattern: optional minus at start, digits only
            pattern = @"^-?\d*$";
        }
        else
        {
            // Pattern: digits only
            pattern = @"^\d*$";
        }

        return System.Text.RegularExpressions.Regex.IsMatch(text, pattern);
    }
}
