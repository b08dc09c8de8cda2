/*
 * Decides whether a text box's input came from a barcode scanner by timing its TextChanged events,
 * then reports the result through a shared flag, can select the text and converts Arabic digits.
 * Setting IsEnabled hooks TextChanged and PreviewKeyDown. OnTextChanged keeps a DetectionState per
 * box with char intervals and a stopwatch and applies three timing rules; a 300 ms quiet timer or
 * the Enter key then settles the result. Both settling paths remove the state, so the next input
 * opens a fresh window, and emptying the text also drops it and clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using pos_app.Shared.Converters;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace pos_app.Shared.Behaviors;

/// <summary>
/// Scanner barcode detection. Barcode scanners emit chars at short, steady
/// intervals; normal typing is slower, so a text box is only treated as
/// scanned when the timing pattern of its characters says so.
/// </summary>
public static class SmartBarcodeInputBehavior
{
    /// <summary>
    /// Shared so consumers that can't easily be wired to a scan event (a
    /// centralized keyboard handler, an async search) can still tell the two
    /// apart. Timestamp-based: the flag stays true for a short lifetime after
    /// the last detected scanner burst.
    /// </summary>
    public static bool WasLastInputFromScanner
    {
        // Setting true stamps the current time and false stores MinValue, so the getter is true
        // only within 500 ms of the last true: read 400 ms after a burst it gives true, 600 ms
        // after it gives false.
        get => DateTime.UtcNow - _lastScannerBurstAt <= ScannerFlagLifetime;
        private set => _lastScannerBurstAt = value ? DateTime.UtcNow : DateTime.MinValue;
    }

    // Lifetime covers the time from the last scanned char to the consumer's
    // handler.
    private static DateTime _lastScannerBurstAt = DateTime.MinValue;
    private static readonly TimeSpan ScannerFlagLifetime = TimeSpan.FromMilliseconds(500);

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(SmartBarcodeInputBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static readonly DependencyProperty SelectAllAfterScanProperty =
        DependencyProperty.RegisterAttached(
            "SelectAllAfterScan",
            typeof(bool),
            typeof(SmartBarcodeInputBehavior),
            new PropertyMetadata(false));

    /// <summary>
    /// Per-text-box detection state. The events unsubscribe when the behavior
    /// is disabled, so a weak table is all that's needed to avoid pinning
    /// removed TextBoxes.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBox, DetectionState> States = new();

    /// <summary>
    /// Timing thresholds shared by OnTextChanged and OnPreviewKeyDown; all are milliseconds except
    /// MinCharactersForDetection, which is a character count.
    /// </summary>
    private const int MaxTimeBetweenCharsMs = 30; // cross-interval detection
    private const int MaxTotalTimeMs = 200;       // total detection time window
    private const int MinCharactersForDetection = 3; // minimum characters to detect
    private const int NewBurstGapMs = 500;        // gap that starts a fresh scan

    private sealed class DetectionState
    {
        /// <summary>
        /// Milliseconds on TotalTimer, which restarts at each new burst, so these times are
        /// relative to the burst's first char.
        /// </summary>
        public long LastCharTime { get; set; }
        public int CharacterCount { get; set; }   // full text length
        public bool IsBarcodeScanner { get; set; }
        // A new burst after a long quiet gap starts its character counter here,
        // so the 3-char fast burst can't be satisfied by leftover text from an
        // earlier, slower input.
        public int BurstBaseCount { get; set; }
        public List<long> CharacterTimings { get; set; } = [];
        public Stopwatch TotalTimer { get; set; } = new();
        public DispatcherTimer? QuietTimer { get; set; }
    }

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    public static bool GetSelectAllAfterScan(DependencyObject obj) => (bool)obj.GetValue(SelectAllAfterScanProperty);
    public static void SetSelectAllAfterScan(DependencyObject obj, bool value) => obj.SetValue(SelectAllAfterScanProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox textBox) return;

        // Unsubscribe first so enabling it twice (or disabling after enabling)
        // can't leave a pair of stale handlers behind.
        textBox.TextChanged -= OnTextChanged;
        textBox.PreviewKeyDown -= OnPreviewKeyDown;

        if ((bool)e.NewValue)
        {
            textBox.TextChanged += OnTextChanged;
            textBox.PreviewKeyDown += OnPreviewKeyDown;
        }
        else
        {
            // Disabling forgets any partial detection, so enabling again starts from a first
            // character.
            States.Remove(textBox);
        }
    }

    private static void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox textBox) return;

        // Emptied text ends detection: the quiet timer is stopped so it can't select or set the
        // flag later, and the flag is cleared at once.
        if (string.IsNullOrEmpty(textBox.Text))
        {
            if (States.TryGetValue(textBox, out var oldState))
                oldState.QuietTimer?.Stop();
            States.Remove(textBox);
            WasLastInputFromScanner = false;
            return;
        }

        // The first change only records a starting point; with no interval yet, none of the rules
        // can fire on it.
        if (!States.TryGetValue(textBox, out var state))
        {
            // First character — start the detection window here.
            state = new DetectionState();
            States.AddOrUpdate(textBox, state);

            state.TotalTimer.Start();
            state.LastCharTime = state.TotalTimer.ElapsedMilliseconds;
            state.CharacterCount = textBox.Text.Length;
            // Text left from an earlier window doesn't count toward this burst.
            state.BurstBaseCount = textBox.Text.Length - 1;
            return;
        }

        long currentTime = state.TotalTimer.ElapsedMilliseconds;
        long timeSinceLastChar = currentTime - state.LastCharTime;

        // A long quiet pause starts a fresh burst: reset interval stats and
        // count the new burst from the current text length.
        if (timeSinceLastChar > NewBurstGapMs)
        {
            state.QuietTimer?.Stop();
            state.CharacterTimings.Clear();
            state.IsBarcodeScanner = false;
            // Example: 5 chars left from slow typing, then a char after the gap makes 6, so the
            // base is min(5, 5) = 5 and the burst counts 1, needing two more chars inside 200 ms.
            // The Length - 1 term keeps the base below the new length when the text shrank.
            state.BurstBaseCount = Math.Min(state.CharacterCount, textBox.Text.Length - 1);
            // Restarting puts rule 2's 200 ms window at the burst's first char, and LastCharTime 0
            // matches the restarted stopwatch.
            state.TotalTimer.Restart();
            state.LastCharTime = 0;
            state.CharacterCount = textBox.Text.Length;
            return;
        }

        state.CharacterTimings.Add(timeSinceLastChar);
        state.LastCharTime = currentTime;
        state.CharacterCount = textBox.Text.Length;

        // Detection rule 1: at least two intervals whose average is under the
        // interval threshold.
        if (state.CharacterTimings.Count >= 2 &&
            state.CharacterTimings.Average() < MaxTimeBetweenCharsMs)
        {
            state.IsBarcodeScanner = true;
        }

        // Detection rule 2: 3+ chars arrived in a sub-200ms window.
        long totalElapsed = state.TotalTimer.ElapsedMilliseconds;
        // Chars added since the burst began; a state opened on the first char has base 0, so text going from 1 to 3
        // chars within 200 ms of the first change fires this rule.
        long burstLength = state.CharacterCount - state.BurstBaseCount;
        if (burstLength >= MinCharactersForDetection && totalElapsed < MaxTotalTimeMs)
        {
            state.IsBarcodeScanner = true;
        }

        // Detection rule 3: fast characters — fewer than 50 ms apart.
        if (state.CharacterTimings.Count >= 3)
        {
            // Catches steady bursts that rule 1 misses: intervals of 40, 45 and 35 ms average 40,
            // over 30, yet all are under 50.
            bool allCharactersFast = state.CharacterTimings.All(t => t < 50);
            if (allCharactersFast)
            {
                state.IsBarcodeScanner = true;
            }
        }

        // Quiet timer: once the char stream has gone silent for 300 ms, settle
        // detection — selects all and stops watching for more chars.
        if (state.IsBarcodeScanner && GetSelectAllAfterScan(textBox))
        {
            // Created once per state and reused; the Stop and Start below restart the 300 ms
            // countdown on every char seen while marked as scanned, so it fires 300 ms after the
            // last one.
            if (state.QuietTimer is null)
            {
                var timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(300)
                };

                // The tick removes the state, so later typing starts a new detection window, and
                // sets the shared flag before any selection.
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    States.Remove(textBox);
                    WasLastInputFromScanner = true;

                    // Only select when the box is still focused and has a
                    // meaningful value.
                    if (textBox.Text.Length >= 3 && textBox.IsKeyboardFocused)
                    {
                        textBox.SelectAll();
                    }
                };

                state.QuietTimer = timer;
            }

            state.QuietTimer.Stop();
            state.QuietTimer.Start();
        }
    }

    // Final decision at Enter.
    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (sender is not TextBox textBox) return;
        if (string.IsNullOrEmpty(textBox.Text)) return;

        if (!States.TryGetValue(textBox, out var state)) return;

        // Stopping both freezes the elapsed time for the check below and keeps the quiet timer
        // from acting after this decision.
        state.TotalTimer.Stop();
        state.QuietTimer?.Stop();

        bool wasScanner = state.IsBarcodeScanner;
        long elapsedTime = state.TotalTimer.ElapsedMilliseconds;

        // A fast burst that ends on Enter within the window still counts.
        if (!wasScanner && elapsedTime < MaxTotalTimeMs)
        {
            int burstLength = state.CharacterCount - state.BurstBaseCount;
            if (burstLength >= MinCharactersForDetection)
            {
                wasScanner = true;
            }
        }

        // Removed before the text is changed below, so assigning the converted Text starts a new
        // state instead of extending this burst.
        States.Remove(textBox);

        WasLastInputFromScanner = wasScanner;

        if (!wasScanner) return;

        if (GetSelectAllAfterScan(textBox))
        {
            // Queued rather than run now, so the selection happens after this key handler returns.
            textBox.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (textBox.Text.Length > 0)
                {
                    textBox.SelectAll();
                }
            });
        }

        // Normalize Arabic barcodes to English now, before downstream code
        // inspects the text, and restore the caret so the cursor doesn't jump.
        if (!ArabicToEnglishKeyConverter.ContainsArabic(textBox.Text)) return;

        _ = textBox.Text;
        // Assigning Text moves the caret, so its index is saved first and clamped to the converted
        // length in case that is shorter.
        string normalized = ArabicToEnglishKeyConverter.ConvertText(textBox.Text);
        int caret = textBox.CaretIndex;
        textBox.Text = normalized;
        textBox.CaretIndex = Math.Min(caret, textBox.Text.Length);
    }
}
