/*
 * Tells a barcode scanner's keystrokes from typing by their timing. A scanner types its characters
 * a few milliseconds apart and ends with Enter; a person types slower. OnChar is called for each
 * character key with the key event's timestamp and says when a new burst starts (so the caller can
 * take a snapshot of the field before the scan typed into it); IsScanEnter says whether an Enter
 * ends a burst long and fast enough to be a scan. ScanEntrySpan remembers where in a text box a
 * burst began, so the scanned text can be cut out of whatever the box held before.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;

namespace pos_app.Shared.Helpers
{
    public sealed class ScanBurstDetector
    {
        /// <summary>Longest gap between two characters of one burst, as in <see cref="FieldScanGate"/>.</summary>
        public const int MaxGapMs = FieldScanGate.MaxGapMs;

        /// <summary>Fewest characters a burst needs before its Enter counts as a scan.</summary>
        public const int MinChars = FieldScanGate.MinChars;

        /// <summary>A gap inside a burst slower than this is a hiccup worth logging.</summary>
        const int HiccupMs = 30;

        int _count;
        int _start;
        int _last;
        int _slowest;
        int _hiccups;

        /// <summary>
        /// One character key. Returns true when it starts a new burst: the first character, one after
        /// a pause longer than <see cref="MaxGapMs"/>, or any auto-repeat (a held key is no scanner).
        /// </summary>
        public bool OnChar(int timestamp, bool isRepeat)
        {
            if (isRepeat || _count == 0 || unchecked(timestamp - _last) > MaxGapMs)
            {
                _count = isRepeat ? 0 : 1;
                _start = _last = timestamp;
                _slowest = _hiccups = 0;
                return true;
            }
            int gap = unchecked(timestamp - _last);
            if (gap > _slowest) _slowest = gap;
            if (gap > HiccupMs) _hiccups++;
            _count++;
            _last = timestamp;
            return false;
        }

        /// <summary>Whether an Enter at this time ends a scanner burst.</summary>
        public bool IsScanEnter(int timestamp) =>
            _count >= MinChars && unchecked(timestamp - _last) <= MaxGapMs;

        /// <summary>
        /// For the log: a line about the current burst when some of its gaps were slow (a scanner
        /// that stutters), else null.
        /// </summary>
        public string HiccupSummary => _hiccups == 0
            ? null
            : string.Format(CultureInfo.InvariantCulture,
                "دفقة {0} حرفاً في {1} ms، فيها {2} فاصلٌ بطيء (أبطأها {3} ms)",
                _count, unchecked(_last - _start), _hiccups, _slowest);

        public void Reset()
        {
            _count = 0;
            _slowest = _hiccups = 0;
        }

        /// <summary>Shift, Ctrl, Alt, Windows and the lock keys: they neither add to nor end a burst.</summary>
        public static bool IsModifierKey(Key key) => key is
            Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or
            Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin or
            Key.CapsLock or Key.NumLock or Key.Scroll;

        /// <summary>Keys that type a character a barcode can hold.</summary>
        public static bool IsCharKey(Key key) =>
            key is >= Key.A and <= Key.Z
            || key is >= Key.D0 and <= Key.D9
            || key is >= Key.NumPad0 and <= Key.NumPad9
            || key is >= Key.Oem1 and <= Key.OemBackslash
            || key is Key.Space or Key.Multiply or Key.Add or Key.Subtract or Key.Decimal or Key.Divide;
    }

    /// <summary>
    /// The text around the caret when a burst began: what stood before and after the point the
    /// scanner typed into (a selection is replaced by the typing, so it is left out).
    /// </summary>
    public readonly record struct ScanEntrySpan(string Before, string After)
    {
        public static ScanEntrySpan At(TextBox box)
        {
            var text = box?.Text ?? string.Empty;
            int start = Math.Clamp(box?.SelectionStart ?? text.Length, 0, text.Length);
            int length = Math.Clamp(box?.SelectionLength ?? 0, 0, text.Length - start);
            return new ScanEntrySpan(text[..start], text[(start + length)..]);
        }

        /// <summary>
        /// The part of <paramref name="text"/> typed since the span was taken; the whole text when it
        /// no longer holds what stood around the caret.
        /// </summary>
        public string Cut(string text)
        {
            text ??= string.Empty;
            var before = Before ?? string.Empty;
            var after = After ?? string.Empty;
            if (text.Length < before.Length + after.Length
                || !text.StartsWith(before, StringComparison.Ordinal)
                || !text.EndsWith(after, StringComparison.Ordinal))
                return text;
            return text.Substring(before.Length, text.Length - before.Length - after.Length);
        }
    }
}
