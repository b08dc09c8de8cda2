/*
 * Attached properties that move keyboard focus into an element and select a TextBox's text.
 * IsFocused tries to focus at once and falls back to the element's Loaded event. FocusOnLoad
 * always defers focus through the dispatcher until the element is loaded. SelectAllOnFocus hooks
 * three TextBox events so that tabbing in or clicking in selects the whole text. Each one-shot
 * Loaded handler removes itself when it runs, and setting a property to false detaches its
 * handlers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using TextBox = System.Windows.Controls.TextBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

/// <summary>
/// يضمن التركيز على TextBox بعد اكتمال تحميل الـ Window.
/// استخدام: <TextBox behaviors:AutoFocusBehavior.IsFocused="True" />
/// </summary>
namespace pos_app.Shared.Behaviors
{
    public static class AutoFocusBehavior
    {
        /// <summary>
        /// The property binds two-way by default with PropertyChanged updates, so a binding needs
        /// no Mode setting. Only a change to true does anything.
        /// </summary>
        public static readonly DependencyProperty IsFocusedProperty =
            DependencyProperty.RegisterAttached(
                "IsFocused",
                typeof(bool),
                typeof(AutoFocusBehavior),
                new FrameworkPropertyMetadata(false, OnIsFocusedChanged)
                {
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
                });

        public static bool GetIsFocused(DependencyObject obj) => (bool)obj.GetValue(IsFocusedProperty);
        public static void SetIsFocused(DependencyObject obj, bool value) => obj.SetValue(IsFocusedProperty, value);

        private static void OnIsFocusedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement element) return;

            if ((bool)e.NewValue)
            {
                // نتحقق من وجود التركيز فوراً
                if (element is UIElement uiElement && !uiElement.Focus())
                {
                    // إذا فشل، ننتظر تحميل العنصر بالكامل
                    element.Loaded += OnElementLoaded;
                }

                // The text is selected whether or not focus succeeded.
                if (element is TextBox tb)
                    tb.SelectAll();
            }
        }

        private static void OnElementLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                // The handler removes itself first, so it runs once for each subscription even if
                // Loaded fires again.
                element.Loaded -= OnElementLoaded;
                (element as UIElement)?.Focus();
                if (element is TextBox tb) tb.SelectAll();
            }
        }

        /// <summary>
        /// يضمن التركيز على العنصر بعد تحميل الصفحة بالكامل.
        /// استخدام: <TextBox behaviors:AutoFocusBehavior.FocusOnLoad="True" />
        /// </summary>
        public static readonly DependencyProperty FocusOnLoadProperty =
            DependencyProperty.RegisterAttached(
                "FocusOnLoad",
                typeof(bool),
                typeof(AutoFocusBehavior),
                new PropertyMetadata(false, OnFocusOnLoadChanged));

        public static bool GetFocusOnLoad(DependencyObject obj) => (bool)obj.GetValue(FocusOnLoadProperty);
        public static void SetFocusOnLoad(DependencyObject obj, bool value) => obj.SetValue(FocusOnLoadProperty, value);

        private static void OnFocusOnLoadChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement element) return;

            if ((bool)e.NewValue)
            {
                // إذا كان العنصر محمّلاً بالفعل، نركز عليه مباشرة
                if (element.IsLoaded)
                {
                    SetFocusWithDelay(element);
                }
                else
                {
                    // إذا لم يكن محمّلاً بعد، ننتظر Loaded
                    element.Loaded += OnFocusOnLoadElementLoaded;
                }
            }
            else
            {
                // Setting the property to false drops a Loaded handler that is still waiting.
                // Removing a handler that was never added does nothing.
                element.Loaded -= OnFocusOnLoadElementLoaded;
            }
        }

        private static void OnFocusOnLoadElementLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                element.Loaded -= OnFocusOnLoadElementLoaded;
                SetFocusWithDelay(element);
            }
        }

        private static void SetFocusWithDelay(FrameworkElement element)
        {
            // BeginInvoke بأولوية Input لتأجيل التركيز حتى يفرغ المرسل من العمل الجاري
            element.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (element is UIElement uiElement)
                {
                    Keyboard.Focus(uiElement);
                    if (element is TextBox tb)
                        tb.SelectAll();
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        public static readonly DependencyProperty SelectAllOnFocusProperty =
            DependencyProperty.RegisterAttached(
                "SelectAllOnFocus",
                typeof(bool),
                typeof(AutoFocusBehavior),
                new PropertyMetadata(false, OnSelectAllOnFocusChanged));

        public static bool GetSelectAllOnFocus(DependencyObject obj) => (bool)obj.GetValue(SelectAllOnFocusProperty);
        public static void SetSelectAllOnFocus(DependencyObject obj, bool value) => obj.SetValue(SelectAllOnFocusProperty, value);

        private static void OnSelectAllOnFocusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBox textBox) return;

            if ((bool)e.NewValue)
            {
                // GotKeyboardFocus handles tabbing in. The two mouse handlers handle clicking in,
                // where the click would otherwise place the caret and drop the selection.
                textBox.GotKeyboardFocus += OnTextBoxGotKeyboardFocus;
                textBox.PreviewMouseLeftButtonDown += OnTextBoxPreviewMouseLeftButtonDown;
                textBox.GotMouseCapture += OnTextBoxGotMouseCapture;
            }
            else
            {
                textBox.GotKeyboardFocus -= OnTextBoxGotKeyboardFocus;
                textBox.PreviewMouseLeftButtonDown -= OnTextBoxPreviewMouseLeftButtonDown;
                textBox.GotMouseCapture -= OnTextBoxGotMouseCapture;
            }
        }

        private static void OnTextBoxGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                textBox.SelectAll();
            }
        }

        private static void OnTextBoxPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox textBox) return;

            // نتحقق من وجود التركيز مباشرة أولاً
            bool wasFocused = textBox.IsKeyboardFocusWithin;

            // ننتظر حتى يكتمل click ثم نحدد الكل - هذا هو التدبير الذي يعمل
            // لأن PreviewMouseLeftButtonDown يحدث قبل تلقي التركيز
            textBox.Dispatcher.BeginInvoke(new Action(() =>
            {
                // This deferred step runs even when the box was already focused, so every left
                // click ends with the whole text selected.
                textBox.Focus();
                textBox.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);

            if (!wasFocused)
            {
                // Handling only the first click keeps the TextBox from placing the caret, which
                // would undo the deferred selection. Clicks in an already focused box reach the
                // TextBox as usual.
                e.Handled = true;
            }
        }

        private static void OnTextBoxGotMouseCapture(object sender, MouseEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // The text is selected again when the box captures the mouse.
                textBox.SelectAll();
            }
        }
    }
}
