/*
 * Modal prompt for a single phone number. Typing is limited to digits and the value is checked
 * only on send. On success, the normalized number is exposed through PhoneNumber and DialogResult
 * is true.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using pos_app.Shared.Validators;

namespace pos_app.Shared.Dialogs
{
    /// <summary>
    /// Phone prompt. The entered value is normalized by
    /// <see cref="CustomerValidator.NormalizePhone"/> and must then be a
    /// 10-digit number starting with 09.
    /// </summary>
    public partial class PhoneInputDialog : Window
    {
        /// <summary>
        /// Matches both ASCII digits and Arabic-Indic digits, so the number can be typed with
        /// either keyboard layout.
        /// </summary>
        private static readonly Regex DigitRegex = new(@"^[0-9٠-٩]+$", RegexOptions.Compiled);

        public string PhoneNumber { get; private set; } = string.Empty;

        public PhoneInputDialog()
        {
            InitializeComponent();
            // Focus waits for Loaded so the box is shown before it is focused.
            Loaded += (_, _) => PhoneTextBox.Focus();
        }

        private void PhoneTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects any typed composition that is not made entirely of digits, so typed letters
            // and spaces never reach the box.
            e.Handled = !DigitRegex.IsMatch(e.Text);
        }

        private void PhoneTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Any keystroke hides a visible error, so the message does not stay up while the user
            // corrects the input.
            if (ErrorText.Visibility == Visibility.Visible)
                ErrorText.Visibility = Visibility.Collapsed;
        }

        private void Send_Click(object sender, RoutedEventArgs e)
        {
            string input = (PhoneTextBox.Text ?? string.Empty).Trim();

            // Normalize first, then validate the normalized form.
            string p = CustomerValidator.NormalizePhone(input);

            // For example, 0912345678 passes, while 912345678 or 09123456789 fails.
            if (!Regex.IsMatch(p, @"^09\d{8}$"))
            {
                ErrorText.Text = "رقم الهاتف يجب أن يبدأ بـ 09 ويتكون من 10 أرقام بالضبط";
                ErrorText.Visibility = Visibility.Visible;
                PhoneTextBox.Focus();
                // Selecting all the text lets the next keystroke replace the rejected number.
                PhoneTextBox.SelectAll();
                return;
            }

            // Report the normalized value so callers persist only that form.
            PhoneNumber = p;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
