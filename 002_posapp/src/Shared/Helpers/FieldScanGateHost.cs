/*
 * Hooks a FieldScanGate into a WPF screen's keyboard routing, so a scanner burst that arrives
 * while a text field has focus is taken out of that field. PreviewKeyDown records each character
 * key's timestamp and repeat flag, and settles the gate on Enter and other non-character keys.
 * PreviewTextInput feeds the text to the gate, suppresses held characters, and acts on the
 * verdict. A background DispatcherTimer, restarted on every held character, flushes the gate after
 * VerdictMs of silence. Released text is replayed into its field, scans go to the scan callback,
 * and text with no usable field is typed into the search box.
 */
using pos_app.Shared.Converters;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace pos_app.Shared.Helpers
{
    /// <summary>
    /// يركّب <see cref="FieldScanGate"/> على شاشة ويوصلها بلوحة المفاتيح:
    /// <list type="bullet">
    ///   <item>نص بطيء في حقل قابل للكتابة → يُعاد إلى الحقل عبر
    ///         <see cref="TextCompositionManager.StartComposition(TextComposition)"/>.</item>
    ///   <item>نص سريع وطويل بما يكفي → لا يبقى في الحقل، ويُسلَّم للضاغط
    ///         (<see cref="FieldScanGate.Kind.Scan"/>)، مع إشارة إن انتهى بـ Enter.</item>
    /// </list>
    /// </summary>
    public sealed class FieldScanGateHost
    {
        readonly FieldScanGate _gate = new();
        readonly Func<TextBox> _searchBox;
        /// <summary>
        /// This is asked on every text input; while it returns true nothing is held, and any
        /// earlier payload is settled.
        /// </summary>
        readonly Func<bool> _suspended;
        /// <summary>
        /// The callback receives the barcode and whether the burst ended with Enter.
        /// </summary>
        readonly Action<string, bool> _scan;
        readonly DispatcherTimer _verdictTimer;

        /// <summary>
        /// The field that the held payload belongs to; a Release is replayed into it, or into the
        /// search box when it is null or not loaded.
        /// </summary>
        TextBox? _field;
        /// <summary>
        /// This is true while Replay runs, because replayed text raises PreviewTextInput again and
        /// must not be fed back into the gate.
        /// </summary>
        bool _replaying;
        /// <summary>
        /// These three fields carry data from a KeyDown to the text input that follows it, so the
        /// gate sees the key's own timestamp and repeat flag.
        /// </summary>
        bool _hasCharKey;
        int _charKeyTimestamp;
        bool _charKeyRepeat;

        public FieldScanGateHost(
            FrameworkElement screen,
            Func<TextBox> resolve,
            Func<bool> dialogScansCodes,
            Action<string, bool> onScan)
        {
            _searchBox = resolve;
            _suspended = dialogScansCodes;
            _scan = onScan;

            // The 70 ms interval is longer than the 50 ms gap, so when the timer fires, no later
            // character could still continue the payload.
            _verdictTimer = new DispatcherTimer(DispatcherPriority.Background, screen.Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(FieldScanGate.VerdictMs),
            };
            // Each tick settles whatever is held, as Scan or Release by length, and stops the
            // timer.
            _verdictTimer.Tick += (_, _) => Settle(_gate.Flush());

            // With handledEventsToo, keys that other handlers mark as handled still record
            // timestamps and still settle the gate.
            screen.AddHandler(Keyboard.PreviewKeyDownEvent,
                new KeyEventHandler(OnPreviewKeyDown), handledEventsToo: true);
            screen.AddHandler(TextCompositionManager.PreviewTextInputEvent,
                new TextCompositionEventHandler(OnPreviewTextInput));
            // On unload, held characters are dropped rather than replayed, and the timer is
            // stopped so it cannot fire for a screen that has gone.
            screen.Unloaded += (_, _) =>
            {
                _verdictTimer.Stop();
                _gate.Reset();
                _hasCharKey = false;
            };
        }

        void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Alt combinations and IME keys are mapped to their underlying key, so they are
            // classified like ordinary keys.
            Key key = e.Key == Key.System ? e.SystemKey
                : e.Key == Key.ImeProcessed ? e.ImeProcessedKey
                : e.Key;

            // مفتاح التعديل لا يخص النبضة.
            if (ScanBurstDetector.IsModifierKey(key)) return;

            // Keys pressed with Ctrl or Alt are treated as shortcuts, not as characters, even if
            // the key is a character key.
            bool chord = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) != 0;

            // مفتاح حرفي بلا Ctrl/Alt: يُسجَّل زمنه ليقترن بالنص الذي يليه.
            if (ScanBurstDetector.IsCharKey(key) && !chord)
            {
                _hasCharKey = true;
                _charKeyTimestamp = e.Timestamp;
                _charKeyRepeat = e.IsRepeat;

                // حرف لا يواصل الحمولة الجارية زمنيًا يحسمها قبل أن يُضاف.
                if (_gate.HasHeld && !_gate.ContinuesBurst(e.Timestamp))
                    Settle(_gate.Flush());
                return;
            }
            // Any other key breaks the pairing, so the next text input uses its own timestamp and
            // is not marked as a repeat.
            _hasCharKey = false;
            if (!_gate.HasHeld) return;

            if (key == Key.Enter)
            {
                FieldScanGate.Verdict verdict = _gate.OnEnter();
                Settle(verdict);
                // Enter is swallowed only after a scan; after a Release, it still reaches the
                // field once the text has been replayed.
                if (verdict.Kind == FieldScanGate.Kind.Scan) e.Handled = true;
                return;
            }
            // أي مفتاح آخر يحسم الحمولة المحتجزة.
            Settle(_gate.Flush());
        }

        void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Text re-sent by Replay passes straight through to its target.
            if (_replaying) return;

            bool charKeyPresent = _hasCharKey;
            _hasCharKey = false;
            string text = e.Text;
            // Control characters, such as those from Enter or Backspace, are left alone here;
            // their keys are handled in PreviewKeyDown.
            if (string.IsNullOrEmpty(text) || char.IsControl(text[0])) return;

            // عند الإيقاف أو الكتابة في حقل البحث نفسه لا احتجاز، ويُحسم ما سبق.
            TextBox? search = _searchBox();
            IInputElement? focused = Keyboard.FocusedElement;
            if (_suspended() || (search != null && ReferenceEquals(focused, search)))
            {
                if (_gate.HasHeld) Settle(_gate.Flush());
                return;
            }

            // الهدف هو الحقل المركّز إن كان قابلًا للكتابة.
            TextBox? field = focused as TextBox;
            // A read-only box cannot take text back, so it is treated as no field, and released
            // text goes to the search box.
            if (field is { IsReadOnly: true }) field = null;

            // تغيّر الهدف يحسم الحمولة على الحقل السابق قبل متابعة الكتابة.
            if (_gate.HasHeld && !ReferenceEquals(field, _field))
                Settle(_gate.Flush());

            _field = field;
            // زمن الضربة من KeyDown الذي سبق النص إن وُجد، وإلا من حدث النص نفسه.
            FieldScanGate.Verdict verdict = _gate.OnChar(text,
                charKeyPresent ? _charKeyTimestamp : e.Timestamp,
                charKeyPresent && _charKeyRepeat);

            switch (verdict.Kind)
            {
                case FieldScanGate.Kind.Pass:
                    return;
                case FieldScanGate.Kind.Hold:
                    // The held character is kept out of the field, and the silence timer is
                    // restarted from this keystroke.
                    e.Handled = true;
                    Arm();
                    return;
                case FieldScanGate.Kind.Release:
                    Apply(verdict);
                    if (verdict.HoldsCurrent)
                    {
                        // The character that started the new payload is suppressed like any held
                        // character.
                        e.Handled = true;
                        Arm();
                    }
                    return;
                case FieldScanGate.Kind.Scan:
                    Apply(verdict);
                    e.Handled = true;
                    // Here the current character ended a long burst but is not part of it, so
                    // after the scan it is typed into the search box.
                    TypeIntoSearch(text);
                    return;
            }
        }

        void Arm()
        {
            _verdictTimer.Stop();
            _verdictTimer.Start();
        }

        void Settle(FieldScanGate.Verdict verdict)
        {
            _verdictTimer.Stop();
            Apply(verdict);
        }

        void Apply(FieldScanGate.Verdict verdict)
        {
            switch (verdict.Kind)
            {
                case FieldScanGate.Kind.Release:
                    // The field must still be loaded; otherwise the released text goes to the
                    // search box so it is not lost.
                    if (_field is { IsLoaded: true }) Replay(_field, verdict.Text);
                    else TypeIntoSearch(verdict.Text);
                    break;
                case FieldScanGate.Kind.Scan:
                    // قارئ يعمل بتخطيط لوحة مفاتيح عربية يرسل أحرفًا عربية: تُحوَّل إلى مقابلها اللاتيني.
                    string barcode = ArabicToEnglishKeyConverter.ContainsArabic(verdict.Text)
                        ? ArabicToEnglishKeyConverter.ConvertText(verdict.Text)
                        : verdict.Text;
                    _scan(barcode, verdict.Submit);
                    break;
            }
        }

        /// <summary>
        /// يركّز حقل البحث ويبعث إليه النص عبر مسار الكتابة الطبيعي.
        /// </summary>
        void TypeIntoSearch(string text)
        {
            TextBox? search = _searchBox();
            if (search == null) return;
            search.Focus();
            Replay(search, text);
        }

        /// <summary>
        /// يعيد إرسال كل حرف عبر <see cref="TextCompositionManager.StartComposition"/>
        /// على العنصر المستهدف، فيمر عبر مسار الإدخال العادي بدلًا من تعديل نص الحقل مباشرة.
        /// </summary>
        void Replay(UIElement target, string text)
        {
            // The finally block clears the flag even if a composition throws; otherwise later
            // typing would bypass the gate.
            _replaying = true;
            try
            {
                foreach (char c in text)
                {
                    TextCompositionManager.StartComposition(new TextComposition(
                        InputManager.Current, target, c.ToString()));
                }
            }
            finally
            {
                _replaying = false;
            }
        }
    }
}
