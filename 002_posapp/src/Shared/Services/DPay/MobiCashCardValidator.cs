/*
 * Checks and formats seven-digit top-up card numbers the same way as the phone validator. Input is
 * reduced to its digits first, IsValid and Validate judge that digit string, and FormatForDisplay
 * restores the dashed layout printed on the card.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace pos_app.Shared.Services.DPay
{
    /// <summary>
    /// MobiCash top-up voucher number validator. Format: 7 digits with no dashes
    /// (printed on the physical card with dashes, but the API expects the
    /// digits only). Strict mode is exactly 7 digits.
    /// </summary>
    public static class MobiCashCardValidator
    {
        /// <summary>
        /// Matches exactly seven ASCII digits, anchored at both ends.
        /// </summary>
        private static readonly Regex Format = new(@"^[0-9]{7}$", RegexOptions.Compiled);

        public static string Sanitize(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            return new string(raw.Where(c => c >= '0' && c <= '9').ToArray());
        }

        public static bool IsValid(string raw)
        {
            return Format.IsMatch(Sanitize(raw));
        }

        /// <summary>Same shape as EdfaliPhoneValidator.Validate — null when valid.</summary>
        public static string? Validate(string raw)
        {
            // Rules are checked in order: blank input, then no digits, then wrong length. The
            // length message reports how many digits were found, e.g. 8 for "1-234-5678".
            if (string.IsNullOrWhiteSpace(raw))
                return "يَجِب إدخال رَقم الكَرت";

            var sanitized = Sanitize(raw);
            if (sanitized.Length == 0)
                return "أَدخِل أَرقامًا فَقَط";

            if (sanitized.Length != 7)
                return $"رَقم الكَرت يَجِب أن يَكون 7 أَرقام (أَدخَلتَ {sanitized.Length})";

            return null;
        }

        /// <summary>Pretty-print as the physical card prints it (e.g. 1-234-567).</summary>
        public static string FormatForDisplay(string sanitizedSevenDigits)
        {
            // Expects digits that are already sanitized. Anything not exactly seven characters is
            // returned as given, with null returned as empty. Example: "1234567" becomes
            // "1-234-567".
            if (string.IsNullOrEmpty(sanitizedSevenDigits) || sanitizedSevenDigits.Length != 7)
                return sanitizedSevenDigits ?? "";
            return $"{sanitizedSevenDigits[0]}-{sanitizedSevenDigits.Substring(1, 3)}-{sanitizedSevenDigits.Substring(4, 3)}";
        }
    }
}
