/*
 * Shows a short message in a small borderless popup window near the bottom of the main window, or
 * of the screen work area when the main window is hidden, minimised or maximised. Show hands the work to the
 * UI thread; Render closes any earlier popup, styles the card by ToastKind, opens the window
 * without taking focus and starts a timer that closes it. The open window and its timer sit in
 * static fields, so only one popup shows at a time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace pos_app.Shared.Helpers
{
    public static class ToastNotification
    {
        /// <summary>
        /// The popup currently open and the timer that will close it; Close stops and clears both.
        /// </summary>
        private static Window? _current;
        private static DispatcherTimer? _timer;

        public static void Show(string message, ToastKind kind = ToastKind.Info, int seconds = 6)
        {
            Application? app = Application.Current;
            if (app == null || app.Dispatcher == null)
            {
                return;
            }

            // Called from another thread, the work is queued and Show returns before the popup
            // exists.
            if (app.Dispatcher.CheckAccess())
            {
                Render(message, kind, seconds);
            }
            else
            {
                app.Dispatcher.BeginInvoke(new Action(() => Render(message, kind, seconds)));
            }
        }

        private static void Render(string message, ToastKind kind, int seconds)
        {
            try
            {
                // Any earlier popup is closed first so its timer cannot close the new one.
                Close();

                (Color background, Color accent, string glyph) = kind switch
                {
                    ToastKind.Offline => (Color.FromRgb(69, 26, 26), Color.FromRgb(239, 68, 68), "⚠"),
                    ToastKind.Success => (Color.FromRgb(20, 54, 34), Color.FromRgb(34, 197, 94), "✓"),
                    _ => (Color.FromRgb(30, 41, 59), Color.FromRgb(56, 189, 248), "•"),
                };

                // Offline and Success get their own background, accent and glyph, and every other
                // kind uses the last row of the switch; under the window's right-to-left flow the
                // glyph, added first, sits at the right of the message.
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(new TextBlock
                {
                    Text = glyph,
                    FontSize = 15,
                    Foreground = new SolidColorBrush(accent),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0),
                });
                row.Children.Add(new TextBlock
                {
                    Text = message,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 520,
                    FontFamily = new FontFamily("Segoe UI"),
                });

                var card = new Border
                {
                    Background = new SolidColorBrush(background),
                    BorderBrush = new SolidColorBrush(accent),
                    BorderThickness = new Thickness(0, 0, 0, 3),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(18, 12, 18, 12),
                    Child = row,
                    Effect = new DropShadowEffect
                    {
                        Color = Colors.Black,
                        BlurRadius = 18,
                        ShadowDepth = 2,
                        Opacity = 0.45,
                    },
                };

                // ShowActivated and Focusable set to false keep keyboard focus in the window the
                // cashier is using, while Topmost keeps the popup above other windows.
                var win = new Window
                {
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    ShowInTaskbar = false,
                    Topmost = true,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    FlowDirection = FlowDirection.RightToLeft,
                    Focusable = false,
                    ShowActivated = false,
                    Content = new Border { Padding = new Thickness(10), Child = card },
                };

                // Placement waits for Loaded because with SizeToContent the ActualWidth and
                // ActualHeight are known only after layout.
                win.Loaded += (s, ev) =>
                {
                    try
                    {
                        Window? main = Application.Current?.MainWindow;
                        double left;
                        double top;
                        if (main != null && main.IsVisible && main.WindowState == WindowState.Normal)
                        {
                            // Anchors on the middle of the main window's bottom edge.
                            left = main.Left + main.Width / 2;
                            top = main.Top + main.Height;
                        }
                        else
                        {
                            // Falls back to the middle of the bottom of the screen work area.
                            left = SystemParameters.WorkArea.Left + SystemParameters.WorkArea.Width / 2;
                            top = SystemParameters.WorkArea.Bottom;
                        }

                        // A main window at Left 100 and Width 1200 with a 400-wide popup gives
                        // Left = 100 + 600 − 200 = 500; the popup's bottom then sits 28 units
                        // above the anchor's bottom edge.
                        win.Left = left - win.ActualWidth / 2;
                        win.Top = top - win.ActualHeight - 28;

                        var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160));
                        win.BeginAnimation(UIElement.OpacityProperty, anim);
                    }
                    catch
                    {
                        // ignore placement problems, toast will still show
                    }
                };

                _current = win;
                win.Show();

                // At least 2 seconds: a value of 0 or below still shows for 2 seconds, and the
                // default is 6.
                _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(2, seconds)) };
                _timer.Tick += (s, ev) => Close();
                _timer.Start();
            }
            catch (Exception)
            {
                // toast must never break the caller
            }
        }

        private static void Close()
        {
            try
            {
                _timer?.Stop();
                _timer = null;
                // Errors while closing are ignored, and the finally block always clears the window
                // reference, so the next Render starts with no window recorded.
                _current?.Close();
            }
            catch
            {
                // ignore
            }
            finally
            {
                _current = null;
            }
        }
    }
}
