/*
 * Holds send rules for WhatsApp that use no UI or database. NormalizePhone pulls one international
 * mobile number out of a free-text phone field, rewriting Libyan local forms to the 218 prefix.
 * MaybeDelivered and IsPermanent sort failure codes, and ToArabic maps a code to operator-facing
 * Arabic text. The same reason-code constants are shared by all of these.
 */
using System;
using System.Text;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// Pure send-rule logic for the WhatsApp integration. Deliberately free of every
    /// UI / WPF / DbContext / HTTP dependency so it can be unit-tested without
    /// booting the POS.
    /// </summary>
    public static class WhatsAppSendRules
    {
        // ── Reason codes ──
        /// <summary>The Local Service is not responding.</summary>
        public const string ServiceDown = "SERVICE_DOWN";

        /// <summary>
        /// The client gave up waiting for the send; the message may still have been
        /// delivered, so a bare retry can double-send.
        /// </summary>
        public const string Timeout = "TIMEOUT";

        /// <summary>The phone number is not a usable WhatsApp number.</summary>
        public const string InvalidPhone = "INVALID_PHONE";

        /// <summary>
        /// Normalizes a customer phone field to an international mobile number
        /// (Libyan mobiles as 2189XXXXXXXX). The field is split on separators and
        /// each part is tried in turn; within a part, pieces split by spaces or
        /// dashes are joined progressively until a number resolves. Returns null
        /// when nothing resolves.
        /// </summary>
        public static string? NormalizePhone(string? raw)
        {
            // Null, empty or whitespace input gives null without splitting.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            foreach (var part in raw.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
            {
                // The whole part is tried first, with all its non-digits dropped. For example
                // "0912345678" becomes "218912345678".
                if (NormalizeOne(part) is string individual) return individual;   // one separated number
                var joined = new StringBuilder();
                // Fallback for parts holding several numbers with spaces between them. For
                // "0912345678 0923456789" the whole part gives 20 digits and is rejected. The
                // joined prefix "0912345678" then resolves.
                foreach (var piece in part.Split(new[] { ' ', '\t', '-', '–' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    joined.Append(piece);
                    // The first prefix that resolves wins, even if later pieces would have made a
                    // different number.
                    if (NormalizeOne(joined.ToString()) is string fromJoined) return fromJoined;
                }
            }
            return null;
        }

        private static string? NormalizeOne(string part)
        {
            // Keep ASCII digits, and map any other Unicode decimal digit (e.g. Arabic-Indic) to ASCII.
            var digits = new StringBuilder(part.Length);
            // Every character other than a digit, including "+" and brackets, is dropped.
            foreach (char ch in part)
            {
                if (ch >= '0' && ch <= '9')
                {
                    digits.Append(ch);
                }
                else if (char.IsDigit(ch))
                {
                    // GetNumericValue is checked against 0 to 9, so only single-digit values are
                    // mapped to ASCII.
                    int value = (int)char.GetNumericValue(ch);
                    if (value >= 0 && value <= 9) digits.Append((char)('0' + value));
                }
            }
            string number = digits.ToString();
            // A 00 international prefix is stripped, so "00218912345678" becomes "218912345678".
            if (number.StartsWith("00")) number = number.Substring(2);
            // Removes the trunk zero written after the country code. For example "2180912345678"
            // (13 digits) becomes "218912345678".
            if (number.StartsWith("2180") && number.Length == 13) number = "218" + number.Substring(4);
            // Local forms: "0912345678" drops the 0 and "912345678" keeps all digits, and both
            // gain 218.
            if (number.Length == 10 && number.StartsWith("09")) number = "218" + number.Substring(1);
            else if (number.Length == 9 && number.StartsWith("9")) number = "218" + number;

            // Any 218 number must be exactly 12 digits with 9 right after the country code. Other
            // 218 numbers are rejected.
            if (number.StartsWith("218"))
                return number.Length == 12 && number[3] == '9' ? number : null;
            // Numbers with other country codes pass unchanged if they have 11 to 15 digits and do
            // not start with 0, for example "12025550123".
            if (number.Length < 11 || number.Length > 15 || number[0] == '0') return null;
            return number;
        }

        /// <summary>
        /// Both timeout spellings match, ignoring case. A null code gives false.
        /// </summary>
        public static bool MaybeDelivered(string? code)
            => string.Equals(code, Timeout, StringComparison.OrdinalIgnoreCase)
            || string.Equals(code, "SEND_TIMEOUT", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Matches the invalid-phone code and the two not-on-WhatsApp spellings, ignoring case.
        /// </summary>
        public static bool IsPermanent(string? code)
            => string.Equals(code, InvalidPhone, StringComparison.OrdinalIgnoreCase)
            || string.Equals(code, "NOT_ON_WHATSAPP", StringComparison.OrdinalIgnoreCase)
            || string.Equals(code, "phone_not_on_whatsapp", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Arabic UI text for a reason code. Lives here (not in a WPF codebehind) so
        /// the whole matrix is testable. <paramref name="phoneAsTyped"/> lets the
        /// message quote the operator's own text back at them.
        /// </summary>
        public static string ToArabic(string? code, string? phoneAsTyped = null,
                                      bool isCashier = false)
        {
            // The typed phone is trimmed, wrapped in «» and given a leading space. It is empty
            // when blank, so the message still reads correctly.
            string shown = string.IsNullOrWhiteSpace(phoneAsTyped)
                ? "" : " «" + phoneAsTyped!.Trim() + "»";
            // The code is trimmed and upper-cased before matching, so "whatsapp_not_ready" hits
            // the not-connected line. Null becomes empty and gets the unknown-reason text. The
            // default branch quotes the original, unmodified code.
            return (code ?? "").Trim().ToUpperInvariant() switch
            {
                "PHONE_REQUIRED" or "NO_PHONE"
                                => "لا يوجد رقم هاتف مسجَّل لهذا الزبون — أضِفه من شاشة الزبائن.",
                InvalidPhone    => "رقم هاتف الزبون" + shown + " غير صحيح — صحّحه من شاشة الزبائن (مثال: 0912345678).",
                "NOT_ON_WHATSAPP" or "PHONE_NOT_ON_WHATSAPP"
                                => "رقم الزبون" + shown + " غير مسجَّل في واتساب.",
                "NOT_READY" or "WHATSAPP_NOT_READY"
                                => "الواتساب غير متصل الآن (انقطع الإنترنت أو فُصل الهاتف المربوط).\nافتح الإعدادات ← الواتساب وتأكّد أنه «متصل»، ثم أعد الإرسال.",
                ServiceDown     =>
                    isCashier
                        ? "خدمة الواتساب على جهاز السيرفر لا تردّ — تأكّد أن السيرفر يعمل وأنه على الشبكة."
                        : "خدمة الواتساب متوقّفة على هذا الجهاز — أعد تشغيل البرنامج، وإن تكرّر افتح الإعدادات ← الواتساب.",
                "INVALID_API_KEY"
                                => "هذا الجهاز غير مربوط بخدمة الواتساب (مفتاح الربط) — أعد تشغيل البرنامج.",
                "SEND_TIMEOUT" or Timeout
                                => "لم يصل ردّ الواتساب في الوقت (الإنترنت بطيء).\nقد تكون الرسالة وصلت — تأكّد من الزبون قبل إعادة الإرسال.",
                "MESSAGE_TOO_LONG"
                                => "الرسالة أطول من المسموح في واتساب.",
                ""              => "تعذّر الإرسال لسببٍ غير معروف.",
                _               => "تعذّر الإرسال (" + code + ").",
            };
        }

        // Characters that separate multiple numbers within one phone field.
        static readonly char[] Separators = { '/', '\\', ',', '،', ';', '؛', '|', '\n', '\r', '&' };
    }
}
