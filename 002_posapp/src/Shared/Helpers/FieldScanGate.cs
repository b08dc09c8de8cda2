/*
 * Buffers the characters typed into a field and decides, from their timing and count, whether they
 * were human typing or a scanner burst. Each keystroke goes through OnChar with its timestamp, and
 * characters no more than MaxGapMs apart build up one held payload. The payload is settled by a
 * slower character, an auto-repeat, Enter, or an outside Flush. A settled payload of at least
 * MinChars characters becomes a Scan; a shorter one becomes a Release that is meant to go back
 * into the field. The class keeps only the buffer and the last timestamp; the caller applies each
 * verdict and drives Flush from its own timer.
 */
using System.Text;

namespace pos_app.Shared.Helpers
{
    /// <summary>
    /// بوابة حقل الإدخال — تفصل ما يكتبه الإنسان في حقل عن ما يبعثه قارئ الباركود:
    /// تحتجز الضربات الحرفية داخل الحقل، تطلقها للحقل إن كانت كتابة إنسان، وتسلّم
    /// الحمولة للضاغط إن كانت سريعة وطويلة بما يكفي لتكون مسحًا.
    /// </summary>
    public sealed class FieldScanGate
    {
        /// <summary>
        /// أقصى فاصل زمني بين ضربتين متتاليتين ضمن حمولة واحدة.
        /// </summary>
        public const int MaxGapMs = 50;

        /// <summary>
        /// أقل عدد من الأحرف لتُعدّ الحمولة مسحًا؛ ما دونه يُعاد إلى الحقل كتابةً.
        /// </summary>
        public const int MinChars = 4;

        /// <summary>
        /// المهلة بعد آخر ضربة محتجزة قبل حسم الحمولة.
        /// </summary>
        public const int VerdictMs = 70;

        /// <summary>
        /// نوع التصرف الذي تعيده البوابة.
        /// </summary>
        public enum Kind
        {
            /// <summary>
            /// لا شيء محتجز؛ تمر الضربة كما هي.
            /// </summary>
            Pass,

            /// <summary>
            /// الضربة احتُجزت ضمن الحمولة.
            /// </summary>
            Hold,

            /// <summary>
            /// الحمولة كتابة إنسان تُعاد إلى الحقل.
            /// </summary>
            Release,

            /// <summary>
            /// الحمولة مسح قارئ تُسلَّم للضاغط.
            /// </summary>
            Scan,
        }

        /// <summary>
        /// التصرف الذي تعيده البوابة: النوع، الحمولة، احتجاز الضربة الجارية،
        /// وهل انتهت الحمولة بـ Enter.
        /// </summary>
        /// <param name="Kind">النوع الناتج.</param>
        /// <param name="Text">الحمولة التي حسمتها البوابة.</param>
        /// <param name="HoldsCurrent">
        /// هل احتُجز الحرف الجاري بداية لحمولة جديدة
        /// (نوع <see cref="Kind.Release"/> فقط).
        /// </param>
        /// <param name="Submit">
        /// هل انتهى المسح بـ Enter (نوع <see cref="Kind.Scan"/> فقط).
        /// </param>
        public readonly record struct Verdict(
            Kind Kind, string Text = "", bool HoldsCurrent = false, bool Submit = false);

        /// <summary>
        /// These shared instances are used for the two outcomes that carry no text, so returning
        /// them does not allocate.
        /// </summary>
        static readonly Verdict PassVerdict = new(Kind.Pass);
        static readonly Verdict HoldVerdict = new(Kind.Hold);

        readonly StringBuilder _held = new();

        /// <summary>
        /// This is the timestamp of the last held character. It matters only while _held is
        /// non-empty, because the first character of a payload is held whatever its time.
        /// </summary>
        int _lastTimestamp;

        /// <summary>
        /// هل توجد أحرف محتجزة حاليًا.
        /// </summary>
        public bool HasHeld => _held.Length > 0;

        /// <summary>
        /// هل تواصل الضربة الحمولة المحتجزة زمنيًا.
        /// </summary>
        /// <param name="timestamp">زمن الضربة.</param>
        /// <returns>صحيح إذا كان هناك ما هو محتجز والضربة ضمن المهلة.</returns>
        public bool ContinuesBurst(int timestamp) => HasHeld && Within(timestamp);

        /// <summary>
        /// يعالج نصًا مطبوعًا.
        /// </summary>
        /// <param name="text">الحرف المطبوع.</param>
        /// <param name="timestamp">زمن الضربة.</param>
        /// <param name="isRepeat">هل كانت الضربة تكرارًا تلقائيًا لمفتاح مضغوط.</param>
        /// <returns>التصرف الناتج.</returns>
        public Verdict OnChar(string text, int timestamp, bool isRepeat = false)
        {
            // Empty text never reaches the buffer, and any held payload stays untouched.
            if (string.IsNullOrEmpty(text)) return PassVerdict;

            // التكرار التلقائي لمفتاح مضغوط ليس من قارئ: يحسم الحمولة المحتجزة
            // ولا يُحتجز هو نفسه.
            if (isRepeat)
                return _held.Length == 0
                    ? PassVerdict
                    : new Verdict(HumanOrScan(), Take());

            // The first character is always held; later characters join only if they fall within
            // the gap. For example, characters at 100, 130 and 160 ms are all held, and each one
            // moves _lastTimestamp forward.
            if (_held.Length == 0 || Within(timestamp))
            {
                _held.Append(text);
                _lastTimestamp = timestamp;
                return HoldVerdict;
            }

            // ضربة لاحقة أبطأ من مهلة التجميع.
            bool kept = _held.Length >= MinChars;
            // Take clears the buffer. The length was already captured in kept, so the decision is
            // not affected by clearing.
            string payload = Take();
            // For example, "1234" held from 100 to 130 ms followed by a character at 300 ms gives
            // a Scan of "1234". The current character is not buffered, so the caller must place
            // it.
            if (kept) return new Verdict(Kind.Scan, payload);

            // For example, "ab" followed by "c" 100 ms later releases "ab", and "c" starts a new
            // buffer with its own timestamp; HoldsCurrent tells the caller to suppress "c".
            _held.Append(text);
            _lastTimestamp = timestamp;
            return new Verdict(Kind.Release, payload, HoldsCurrent: true);
        }

        /// <summary>
        /// يعالج مفتاح Enter في نهاية الحمولة.
        /// </summary>
        /// <returns>التصرف الناتج.</returns>
        public Verdict OnEnter()
        {
            // Enter with nothing held is left alone, and Enter itself is never added to the
            // payload.
            if (_held.Length == 0) return PassVerdict;

            bool kept = _held.Length >= MinChars;
            // Submit is true only for a Scan; a short payload followed by Enter is a plain
            // Release.
            return new Verdict(kept ? Kind.Scan : Kind.Release, Take(), Submit: kept);
        }

        /// <summary>
        /// يحسم الحمولة المحتجزة فورًا دون انتظار المهلة.
        /// </summary>
        /// <returns>التصرف الناتج.</returns>
        public Verdict Flush() =>
            _held.Length == 0 ? PassVerdict : new Verdict(HumanOrScan(), Take());

        /// <summary>
        /// ينسى الحمولة المحتجزة دون تصرف.
        /// </summary>
        public void Reset() => _held.Clear();

        /// <summary>
        /// OnChar and OnEnter use the same MinChars threshold, so a payload's length classifies it
        /// the same way whichever event settles it.
        /// </summary>
        Kind HumanOrScan() =>
            _held.Length >= MinChars ? Kind.Scan : Kind.Release;

        /// <summary>
        /// The buffer is emptied as it is read, so each held character appears in exactly one
        /// verdict.
        /// </summary>
        string Take()
        {
            string text = _held.ToString();
            _held.Clear();
            return text;
        }

        /// <summary>
        /// يقرر ما إذا كان الزمن التالي يواصل حمولة البوابة: غير متراجع، ولم يمر
        /// أكثر من <see cref="MaxGapMs"/>.
        /// </summary>
        /// <param name="timestamp">زمن الضربة الحالية.</param>
        /// <returns>صحيح إذا كانت تابعة، وخاطئ إذا انقطعت.</returns>
        bool Within(int timestamp)
        {
            // A negative gap, with a timestamp earlier than the last one, counts as a break. For
            // example, a last timestamp of 1000 with a new one at 1050 gives a gap of 50 and
            // continues the payload, while 1051 breaks it.
            int gap = timestamp - _lastTimestamp;
            return gap >= 0 && gap <= MaxGapMs;
        }
    }
}
