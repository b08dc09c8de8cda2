/*
 * Shows a message with a close action while IsOpen is true, leaving both IsOpen and Message to the
 * caller. The close button handler and the Enter key share one close path that resets IsOpen and
 * clears Message. Whenever the dialog is open, keyboard focus is pulled onto the control, both
 * when it loads and each time IsOpen turns true, so that Enter reaches the key handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace pos_app.Shared.Components
{
    /// <summary>
    /// Reusable in-app alert dialog.
    /// Replaces the native MessageBox for user-facing notifications.
    /// Separation of concerns: this control only renders a message and a close button;
    /// callers own the open/close state (IsOpen) and the message text (Message).
    /// </summary>
    public partial class AlertDialog : UserControl
    {
        /// <summary>
        /// The change callback fires only on real transitions, which is what triggers the focus
        /// grab in OnIsOpenChanged.
        /// </summary>
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register(
                nameof(IsOpen),
                typeof(bool),
                typeof(AlertDialog),
                new PropertyMetadata(false, OnIsOpenChanged));

        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register(
                nameof(Message),
                typeof(string),
                typeof(AlertDialog),
                new PropertyMetadata(string.Empty));

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public string Message
        {
            get => (string)GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        public AlertDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Covers the case where IsOpen was already true before the control loaded, when the change
        /// callback's focus attempt had nothing to focus yet.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (IsOpen)
            {
                Focus();
                Keyboard.Focus(this);
            }
        }

        /// <summary>
        /// Enter closes only an open dialog; marking it handled stops the same key press from also
        /// acting on ancestors.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && IsOpen)
            {
                CloseDialog();
                e.Handled = true;
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            CloseDialog();
        }

        /// <summary>
        /// Clearing Message means a later open shows blank text unless the caller supplies a new
        /// message.
        /// </summary>
        private void CloseDialog()
        {
            IsOpen = false;
            Message = string.Empty;
        }

        private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AlertDialog dialog && (bool)e.NewValue)
            {
                // Input priority runs this after higher-priority dispatcher work such as layout
                // and render, so focus is requested once the newly shown dialog can take it.
                dialog.Dispatcher.InvokeAsync(() =>
                {
                    dialog.Focus();
                    Keyboard.Focus(dialog);
                }, DispatcherPriority.Input);
            }
        }
    }
}
