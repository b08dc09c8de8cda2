/*
 * Checks and formats wallet phone numbers by first reducing the input to its digits, so spaces,
 * dashes and parentheses never matter. IsValid gives a yes or no, Validate gives an Arabic message
 * for the first rule broken, and FormatForDisplay groups a ten-digit number for display.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace pos_app.Shared.Services.DPay
{
    /// <summary>
    /// Validator for Edfali wallet phone numbers. Strict mode is "10 digits
    /// starting with 09", the Libyan mobile format.
    /// </summary>
    public static class EdfaliPhoneValidator
    {
        /// <summary>
        /// Matches exactly ten ASCII digits beginning with 09. Anchors at both ends make longer
        /// input fail.
        /// </summary>
        private static readonly Regex LibyanMobile = new(@"^09[0-9]{8}$", RegexOptions.Compiled);

        /// <summary>Returns just the digits in the input, dropping any spaces / dashes / parentheses.</summary>
        public static string Sanitize(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            // char.IsDigit also accepts non-ASCII decimal digits, such as Arabic-Indic ones, which
            // the regex's [0-9] later rejects. Example: "(091) 234-5678" becomes "0912345678".
            return new string(raw.Where(char.IsDigit).ToArray());
        }

        public static bool IsValid(string raw)
        {
            var sanitized = Sanitize(raw);
            return LibyanMobile.IsMatch(sanitized);
        }

        /// <summary>
        /// Validate and return a user-facing error message (null when valid).
        /// </summary>
        public static string? Validate(string raw)
        {
            // Checks run from broadest to narrowest, so the user sees the first rule the input
            // breaks: blank, no digits, wrong length, wrong prefix, then anything else.
            if (string.IsNullOrWhiteSpace(raw))
                return "يَجِب إدخال رَقم الهاتف";

            var sanitized = Sanitize(raw);
            if (sanitized.Length == 0)
                return "أَدخِل أَرقامًا فَقط";

            if (sanitized.Length != 10)
                return $"الرَّقم يَجِب أن يَكون 10 أَرقام (أَدخَلتَ {sanitized.Length})";

            if (!sanitized.StartsWith("09"))
                return "الرَّقم يَجِب أن يَبدأ بِـ 09";

            // Only ten digits starting with 09 reach this check, so it catches non-ASCII digits
            // that passed char.IsDigit.
            if (!LibyanMobile.IsMatch(sanitized))
                return "صيغة الرَّقم غَير صَحيحة";

            return null; // valid
        }

        /// <summary>
        /// Pretty-print with spaces for display, grouped 3-3-4.
        /// </summary>
        public static string FormatForDisplay(string raw)
        {
            var d = Sanitize(raw);
            // Input without exactly ten digits comes back unchanged, with null returned as empty.
            // Example: "0912345678" displays as "091 234 5678".
            if (d.Length != 10) return raw ?? "";
            return $"{d.Substring(0, 3)} {d.Substring(3, 3)} {d.Substring(6, 4)}";
        }
    }
}
