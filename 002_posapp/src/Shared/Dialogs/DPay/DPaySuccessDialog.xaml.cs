/*
 * Confirms a completed card payment. The constructor fills in the amount, the shortened
 * transaction id with the full id on hover, and the local time at construction. On Loaded it plays
 * the system asterisk sound, starts a one-shot pop-in of the circle and check mark, starts a halo
 * pulse that repeats forever, and focuses OK. The OK click, Escape, Enter and Space all close with
 * true; only background clicks are ignored. The animations target the ScaleTransform and element
 * names declared in the XAML, so renaming any of them there breaks the calls here.
 */
using System;
using System.Media;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using pos_app.Shared.Base;
using pos_app.Shared.Services.DPay;

namespace pos_app.Shared.Dialogs.DPay
{
    /// <summary>
    /// Success dialog for DPay payment confirmation.
    /// Animations (in-process WPF only, no third-party lib):
    ///   • main circle scale 0 → 1 with BackEase, checkmark scale 0 → 1 with ElasticEase
    ///   • halo ellipse opacity 0.45 ⇄ 0.15 and scale 0.5 ⇄ 1.3 in a 2.6s loop
    /// Sound: SystemSounds.Asterisk.Play() (built-in .NET).
    /// </summary>
    public partial class DPaySuccessDialog : BaseResponsiveDialog
    {
        /// <summary>
        /// Obsolete makes direct calls from code warn; this constructor sets no text and hooks no
        /// Loaded or KeyDown handlers, so nothing animates.
        /// </summary>
        [Obsolete("XAML self-test only")]
        public DPaySuccessDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Construct with payment details.
        /// </summary>
        public DPaySuccessDialog(decimal amount, string txId)
        {
            InitializeComponent();
            // "N2" uses the current culture with two decimals; for example 1234.5 becomes
            // "1,234.50" where comma groups and dot separates decimals.
            AmountText.Text = amount.ToString("N2");
            // Short reference is shown; the full id appears on hover.
            TxIdText.Text = DPayDisplayHelper.FormatShortTxId(txId);
            // Unlike the queued dialog, a blank id is still passed to FormatShortTxId and its
            // result is shown; only the tooltip is skipped.
            if (!string.IsNullOrWhiteSpace(txId))
                TxIdText.ToolTip = "النَّسخة الكامِلة: " + txId;
            // Read at construction, not at Loaded, as local time on a 24-hour clock.
            TimeText.Text = DateTime.Now.ToString("HH:mm:ss");

            // Sound, animations and focus wait for Loaded, so they start when the window appears
            // rather than when it is built.
            Loaded += DPaySuccessDialog_Loaded;
            KeyDown += DPaySuccessDialog_KeyDown;
        }

        /// <summary>
        /// Here Escape counts as acknowledgement and closes with the same true result as OK.
        /// </summary>
        protected override void OnEscapePressed()
        {
            SafeClose(true);
        }

        protected override void OnBackgroundClick() { /* not dismissible by background click */ }

        /// <summary>
        /// The empty catch means a failure to play the sound never stops the animations or the
        /// focus call that follow.
        /// </summary>
        private void DPaySuccessDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Play the success sound.
            try { SystemSounds.Asterisk.Play(); } catch { /* mute if audio unavailable */ }

            PlayCheckAnimation();
            PlayHalo();
            OkButton.Focus();
        }

        /// <summary>
        /// Timeline: the circle scales over 0–260 ms; the mark scales over 180–400 ms and fades in
        /// over 180–280 ms. The mark is therefore fully opaque well before its elastic scale
        /// settles.
        /// </summary>
        private void PlayCheckAnimation()
        {
            // Scale-in for the main circle; a finite timeline (no RepeatBehavior).
            var scaleIn = new DoubleAnimation
            {
                From = 0.0,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(260),
                EasingFunction = new BackEase
                {
                    EasingMode = EasingMode.EaseOut,
                    Amplitude = 0.35
                }
            };
            // One animation instance drives both axes, so X and Y stay equal even through the
            // BackEase overshoot above 1.0. Amplitude 0.35 controls how far past 1.0 it goes.
            CheckScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleIn);
            CheckScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleIn);

            // Slight delay so the circle scale is visible before the mark pops in.
            var markScale = new DoubleAnimation
            {
                From = 0.0,
                To = 1.0,
                BeginTime = TimeSpan.FromMilliseconds(180),
                Duration = TimeSpan.FromMilliseconds(220),
                EasingFunction = new ElasticEase
                {
                    EasingMode = EasingMode.EaseOut,
                    Oscillations = 1,
                    Springiness = 5.0
                }
            };
            MarkScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, markScale);
            MarkScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, markScale);

            var markOpacity = new DoubleAnimation
            {
                From = 0.0,
                To = 1.0,
                BeginTime = TimeSpan.FromMilliseconds(180),
                Duration = TimeSpan.FromMilliseconds(100)
            };
            CheckMark.BeginAnimation(OpacityProperty, markOpacity);
        }

        /// <summary>
        /// Both pulses last 2.6 s with key times at 0, 1.3 and 2.6 s, so the halo is faintest
        /// (0.15) exactly when it is largest (1.3) and fades as it grows.
        /// </summary>
        private void PlayHalo()
        {
            // Opacity pulse on the outer halo ellipse — gentle "alive" cue.
            var pulse = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(2.6),
                RepeatBehavior = RepeatBehavior.Forever
            };
            // These key frames have no easing function, so opacity changes linearly. The first and
            // last values match, so each repeat starts without a jump.
            pulse.KeyFrames.Add(new EasingDoubleKeyFrame(0.45, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            pulse.KeyFrames.Add(new EasingDoubleKeyFrame(0.15, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.3))));
            pulse.KeyFrames.Add(new EasingDoubleKeyFrame(0.45, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.6))));
            HaloEllipse.BeginAnimation(OpacityProperty, pulse);

            // Halo scale pulse 0.5 → 1.3 → 0.5, over the same period as the opacity pulse.
            var scalePulse = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(2.6),
                RepeatBehavior = RepeatBehavior.Forever
            };
            // SineEase EaseInOut on each segment slows the scale near 0.5 and 1.3. Matching end
            // values again keep the loop seamless.
            scalePulse.KeyFrames.Add(new EasingDoubleKeyFrame(0.5, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            scalePulse.KeyFrames.Add(new EasingDoubleKeyFrame(1.3, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.3)),
                new SineEase { EasingMode = EasingMode.EaseInOut }));
            scalePulse.KeyFrames.Add(new EasingDoubleKeyFrame(0.5, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.6)),
                new SineEase { EasingMode = EasingMode.EaseInOut }));
            // Sharing one animation across both axes keeps the halo circular while it pulses.
            HaloScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scalePulse);
            HaloScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scalePulse);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            SafeClose(true);
        }

        /// <summary>
        /// Escape is handled here as well as in OnEscapePressed. Both paths call SafeClose(true),
        /// so the result is the same whichever runs.
        /// </summary>
        private void DPaySuccessDialog_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape || e.Key == Key.Enter || e.Key == Key.Space)
            {
                SafeClose(true);
                e.Handled = true;
            }
        }
    }
}
