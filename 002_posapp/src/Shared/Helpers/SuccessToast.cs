/*
 * Shows a success card centred over the active window by adding an adorner to that window's top
 * adorner layer, and falls back to a ToastNotification popup when the window cannot carry one.
 * Show runs on the UI thread, hides any previous card, works out a display time from the message
 * length, presents the card and starts one timer that hides it. The card, its layer, its host
 * window, the timer and the end time all live in static fields, so at most one card exists at a
 * time. If the host closes or is hidden before the time is up, the card moves to the owner window
 * or another target for the time that is left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace pos_app.Shared.Helpers
{
    /// <summary>Success flash shown with an animated check.</summary>
    internal static class SuccessToast
    {
        /// <summary>
        /// The card currently shown, together with the layer it was added to and the window whose
        /// Closed and IsVisibleChanged events are hooked; Detach always clears all three together.
        /// </summary>
        private static ToastAdorner? _current;
        private static AdornerLayer? _layer;
        private static Window? _host;
        private static DispatcherTimer? _timer;
        /// <summary>
        /// Wall-clock moment the timer is due to fire; OnHostGone reads it to decide whether moving
        /// the card to another window is still worth it.
        /// </summary>
        private static DateTime _endsAt;

        /// <summary>
        /// Returns null whenever no card is up, whatever the host field holds.
        /// </summary>
        internal static Window? CurrentHost => _current == null ? null : _host;
        internal static string? CurrentText => _current?.Text;
        internal static FrameworkElement? CurrentCard => _current?.Card;

        /// <summary>The badge (ring + check).</summary>
        internal static FrameworkElement? CurrentBadge => _current?.Badge;

        /// <summary>The check mark on its own, for the path-drawing test.</summary>
        internal static Path? CurrentCheck => _current?.Check;

        /// <summary>Counts toasts of ours on the window - the test checks the old one goes away first.</summary>
        internal static int CountOn(Window window)
        {
            // Uses the same decorator lookup as Present, so it counts exactly the layer a card
            // would be added to; any missing link in that chain gives 0.
            AdornerDecorator deco = FindDecorator(window);
            var adorned = deco?.Child;
            AdornerLayer? layer;
            if (adorned == null || (layer = deco!.AdornerLayer) == null) return 0;
            Adorner[]? adorners = layer.GetAdorners(adorned);
            return adorners == null ? 0 : adorners.OfType<ToastAdorner>().Count();
        }

        /// <summary>How long the toast stays for a message - long enough to read Arabic.</summary>
        internal static TimeSpan DurationFor(string? message)
        {
            // Each character past the thirtieth adds 50 ms to a 2 second base, capped at 8
            // seconds: null or 30 characters or fewer give 2000 ms, 50 characters give 2000 + 20 ×
            // 50 = 3000 ms, and 150 or more reach the 8000 ms cap.
            int extra = Math.Max(0, (message?.Length ?? 0) - 30) * 50;
            return TimeSpan.FromMilliseconds(Math.Min(8000, 2000 + extra));
        }

        /// <summary>
        /// Can be called from any thread; a call off the UI thread is queued onto the application
        /// dispatcher and returns at once, so the card appears later. With no application or
        /// dispatcher it does nothing.
        /// </summary>
        public static void Show(string message)
        {
            Application? app = Application.Current;
            if (app?.Dispatcher == null) return;
            if (!app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.BeginInvoke(new Action(() => Show(message)));
                return;
            }

            try
            {
                // Removes the previous card and stops its timer first, so a new message replaces
                // the old one and the old timer cannot hide the new card.
                Hide();
                // Kept in a static field because both Present and a later move by OnHostGone build
                // the card from it.
                _message = message ?? string.Empty;
                _endsAt = DateTime.Now + DurationFor(_message);

                // The fallback popup takes whole seconds, so the duration is rounded up, 3000 ms
                // becoming 3; no timer is started on this path because the popup runs its own.
                if (!Present(DialogHelper.TargetWindow())) ToastNotification.Show(_message, ToastKind.Success, seconds: (int)Math.Ceiling(DurationFor(_message).TotalSeconds));
                else
                {
                    // This one timer covers the whole display time even if the card later changes
                    // window, since OnHostGone presents again without restarting it.
                    _timer = new DispatcherTimer(DurationFor(_message), DispatcherPriority.Normal,
                        delegate { Hide(); }, app.Dispatcher);
                    _timer.Start();
                }
            }
            catch
            {
                /* a broken toast must never break the action that raised it */
            }
        }

        /// <summary>Shows on a window; false means the window cannot carry a toast.</summary>
        private static bool Present(Window? window)
        {
            // A window that is not loaded or not visible is refused, which sends Show to the popup
            // fallback and makes OnHostGone stop the timer.
            if (window == null || !window.IsLoaded || !window.IsVisible) return false;
            AdornerDecorator deco = FindDecorator(window);
            var adorned = deco?.Child;
            AdornerLayer? layer;
            // Needs both an element inside the decorator and its adorner layer; without either
            // there is nothing to draw over.
            if (adorned == null || (layer = deco!.AdornerLayer) == null) return false;

            var toast = new ToastAdorner(adorned, _message);
            layer.Add(toast);
            _current = toast;
            _layer = layer;
            _host = window;
            // Both handlers are removed again in Detach, so a window does not keep hold of a card
            // that has gone.
            window.Closed += OnHostGone;
            window.IsVisibleChanged += OnHostVisibilityChanged;
            toast.FadeIn();
            return true;
        }

        /// <summary>A window can be HIDDEN instead of closed - hiding counts as leaving, so the toast moves on instead of waiting on it.</summary>
        private static void OnHostVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only a change to hidden counts; becoming visible again does nothing.
            if (e.NewValue is bool visible && !visible) OnHostGone(sender, EventArgs.Empty);
        }

        private static void OnHostGone(object? sender, EventArgs e)
        {
            // Ignores events from a window that is no longer the host, such as a late event after
            // the card has already moved.
            if (sender is not Window closed || !ReferenceEquals(closed, _host)) return;
            Detach();
            // what is left of the timer is the reader's only chance - inside the window, or the toast goes with its dialog.
            if (_endsAt - DateTime.Now < TimeSpan.FromMilliseconds(300)) { StopTimer(); return; }
            Window? owner = closed.Owner;
            // The owner is preferred only while it is loaded and visible; otherwise
            // DialogHelper.TargetWindow is asked, given the window that went away.
            bool ownerUp = owner != null && owner.IsLoaded && owner.IsVisible;
            // If no window takes the card, the timer is stopped so no later Hide is left pending.
            if (!Present(ownerUp ? owner : DialogHelper.TargetWindow(closed))) StopTimer();
        }

        /// <summary>
        /// Stops the timer before removing the card; calling it with nothing shown does nothing, as
        /// every step checks for null.
        /// </summary>
        internal static void Hide() { StopTimer(); Detach(); }

        private static void StopTimer() { _timer?.Stop(); _timer = null; }

        private static void Detach()
        {
            // Errors from removal are swallowed so the event hooks and fields below are always
            // reset.
            try { if (_current != null) _layer?.Remove(_current); } catch { }
            if (_host != null)
            {
                _host.Closed -= OnHostGone;
                _host.IsVisibleChanged -= OnHostVisibilityChanged;
            }
            _current = null;
            _layer = null;
            _host = null;
        }

        /// <summary>Breadth-first search for the AdornerDecorator, the shell of most themed windows.</summary>
        private static AdornerDecorator? FindDecorator(DependencyObject root)
        {
            // Each entry carries its depth; the root is depth 0, and nodes at depth 4 are still
            // tested but their children are not queued, so the search looks at most five levels
            // down and returns the first decorator in breadth order.
            var queue = new Queue<(DependencyObject Node, int Depth)>();
            queue.Enqueue((root, 0));
            while (queue.Count > 0)
            {
                (DependencyObject node, int depth) = queue.Dequeue();
                if (node is AdornerDecorator deco) return deco;
                if (depth >= 4) continue; // too far in means not the window's decorator
                int count = VisualTreeHelper.GetChildrenCount(node);
                for (int index = 0; index < count; index++)
                {
                    queue.Enqueue((VisualTreeHelper.GetChild(node, index), depth + 1));
                }
            }
            return null;
        }

        private static string _message = string.Empty;

        /// <summary>Draws over its window, so a dialog gets its say ABOVE itself - an owned popup could never be above the modal that owns it.</summary>
        private sealed class ToastAdorner : Adorner
        {
            /// <summary>
            /// Width and height of the badge grid in device-independent units; the check path's
            /// coordinates lie inside this square.
            /// </summary>
            private const double BadgeSize = 76;
            private readonly Border _card;
            private readonly TextBlock _text;
            private readonly Grid _badge;
            private readonly Path _check;
            /// <summary>
            /// Shared by the ScaleX and ScaleY animations in FadeIn; the card's render origin is
            /// set to its centre so it grows from the middle.
            /// </summary>
            private readonly ScaleTransform _scale = new ScaleTransform(1, 1);

            public ToastAdorner(UIElement adorned, string message) : base(adorned)
            {
                IsHitTestVisible = false; // must never steal a click from the screen under it
                Focusable = false;
                // the card speaks RIGHT-TO-LEFT; the badge is not letters, so it is shielded back to left-to-right or the mark would draw backwards
                FlowDirection = FlowDirection.RightToLeft;

                ResourceDictionary? resources = Application.Current?.Resources;
                // Colours come from application resources when present; a missing key or a value
                // that is not a brush falls back to the fixed colour.
                Brush success = (resources?["SuccessBrush"] as Brush) ?? new SolidColorBrush(Color.FromRgb(16, 185, 129));
                Brush textColor = (resources?["TextPrimaryBrush"] as Brush) ?? new SolidColorBrush(Color.FromRgb(30, 41, 59));

                // the check draws itself - Data + a dash animation is the whole trick
                _check = new Path { Data = Geometry.Parse("M 22,39 L 33,50 L 54,28") };
                _check.Stroke = Brushes.White;
                _check.StrokeThickness = 6;
                _check.StrokeStartLineCap = PenLineCap.Round;
                _check.StrokeEndLineCap = PenLineCap.Round;
                _check.StrokeLineJoin = PenLineJoin.Round;

                // the badge comes first - a filled ring with the check in it, above the text
                _badge = new Grid { Width = BadgeSize, Height = BadgeSize, FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Center };
                // The ellipse fills the grid and the path is added after it, so the check draws on
                // top of the ring.
                _badge.Children.Add(new System.Windows.Shapes.Ellipse { Fill = success });
                _badge.Children.Add(_check);

                _text = new TextBlock
                {
                    Text = message,
                    FontFamily = (resources?["ArabicFontFamily"] as FontFamily) ?? new FontFamily("Segoe UI"),
                    FontSize = 20,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = textColor,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    LineHeight = 30,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 18, 0, 0),
                };
                var stack = new StackPanel { Orientation = Orientation.Vertical };
                stack.Children.Add(_badge);
                stack.Children.Add(_text);

                _card = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(20),
                    Padding = new Thickness(44, 30, 44, 28),
                    MinWidth = 260,
                    Child = stack,
                    Focusable = false,
                    IsHitTestVisible = false,
                    SnapsToDevicePixels = true,
                    RenderTransform = _scale,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                };
                // The drop shadow is left off entirely when GraphicsMode.IsLow is set.
                if (!GraphicsMode.IsLow)
                {
                    _card.Effect = new DropShadowEffect
                    {
                        Color = Colors.Black,
                        BlurRadius = 30,
                        ShadowDepth = 6,
                        Direction = 270,
                        Opacity = 0.28,
                    };
                }

                // Registers the card as the adorner's only visual child; VisualChildrenCount and
                // GetVisualChild below must agree with this single child.
                AddVisualChild(_card);
            }

            public string Text => _text.Text;

            // hand the OWNER the card, the badge, and the check - the tests measure THESE, the places the eye lands
            public FrameworkElement Card => _card;
            public FrameworkElement Badge => _badge;
            public Path Check => _check;

            public void FadeIn()
            {
                // In this mode the card appears at once: opacity and scale stay at 1, and with no
                // dash array set the check is drawn whole.
                if (GraphicsMode.IsLow) return;
                _card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));

                // the card settles in with a small spring
                var scale = new DoubleAnimation(0.86, 1, TimeSpan.FromMilliseconds(220))
                {
                    EasingFunction = new BackEase { Amplitude = 0.4, EasingMode = EasingMode.EaseOut },
                };
                // The same animation object drives both axes, so the card keeps its proportions
                // while it springs from 0.86 to full size.
                _scale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
                _scale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);

                // the check draws itself
                _check.StrokeDashArray = new DoubleCollection { 9, 9 };
                // WPF scales dash lengths by the stroke thickness, so one dash and one gap of 9
                // are each longer than the mark; at offset 9 the path lies in the gap, and as the
                // offset falls to 0 the dash slides over it, starting 120 ms in and held at the
                // end.
                _check.BeginAnimation(Shape.StrokeDashOffsetProperty, new DoubleAnimation(9, 0, TimeSpan.FromMilliseconds(260))
                {
                    BeginTime = TimeSpan.FromMilliseconds(120),
                    FillBehavior = FillBehavior.HoldEnd,
                });
            }

            protected override int VisualChildrenCount => 1;
            /// <summary>
            /// The index is not checked because VisualChildrenCount is always 1.
            /// </summary>
            protected override Visual GetVisualChild(int index) => _card;

            protected override Size MeasureOverride(Size constraint)
            {
                // The adorner takes the adorned element's full size so it can centre the card over
                // it; the card gets 70% of the width, kept between 200 and 560, and 80% of the
                // height, at least 80: a 1000-wide window gives 560, a 600-wide one 420, a
                // 200-wide one 200.
                Size size = AdornedElement.RenderSize;
                double maxWidth = Math.Max(200, Math.Min(560, size.Width * 0.7));
                _card.Measure(new Size(maxWidth, Math.Max(80, size.Height * 0.8)));
                return size;
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                Size card = _card.DesiredSize;
                // Centres the card; when it is larger than the area, the offset is clamped to 0 so
                // it starts at the left or top edge instead of going negative.
                double x = Math.Max(0, (finalSize.Width - card.Width) / 2);
                double y = Math.Max(0, (finalSize.Height - card.Height) / 2);
                _card.Arrange(new Rect(new Point(x, y), card));
                return finalSize;
            }
        }
    }
}
