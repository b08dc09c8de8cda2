/*
 * Turns money typed by the user into a decimal. Normalize rewrites the text as ASCII digits with
 * at most one '.' and an optional leading sign, and returns null for anything else. TryParse
 * parses that result with the invariant culture, and ParseOrZero turns every failure into zero.
 */
using System;
using System.Globalization;
using System.Text;

namespace pos_app.Shared.Helpers
{
    public static class MoneyInput
    {
        public static bool TryParse(string? text, out decimal value)
        {
            value = 0;
            var s = Normalize(text);
            // Only normalised ASCII reaches the parse. A value too large for decimal still fails
            // here and leaves value at 0.
            return s != null &&
                   decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                       CultureInfo.InvariantCulture, out value);
        }

        // للحساب والحفظ: الفارغ أو غير العدديّ يعني صفراً
        public static decimal ParseOrZero(string? text)
            => TryParse(text, out var value) ? value : 0m;

        // null ⇐ ما لا يُقبل (فارغ، فاصلتان، بلا أرقام، حرفٌ دخيل)
        public static string? Normalize(string? text)
        {
            if (text is null) return null;
            var s = TrimInvisible(text);
            if (s.Length == 0) return null;
            var sb = new StringBuilder(s.Length);
            int sep = 0, digits = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch is >= '0' and <= '9') { sb.Append(ch); digits++; continue; }
                // Arabic-Indic and Extended Arabic-Indic digits are mapped by their offset from
                // their own zero, so U+0663 becomes '3'.
                if (ch is >= '\u0660' and <= '\u0669') { sb.Append((char)('0' + (ch - '\u0660'))); digits++; continue; }
                if (ch is >= '\u06F0' and <= '\u06F9') { sb.Append((char)('0' + (ch - '\u06F0'))); digits++; continue; }
                // Every separator counts as the decimal point, so "1,234" reads as 1.234, and a
                // second separator as in "1.2.3" rejects the text.
                if (ch is '.' or ',' or '\u060C' or '\u066B')       // فاصلة عشريةٌ (.,٫) أو فاصلة عربية
                {
                    if (++sep > 1) return null;
                    sb.Append('.');
                    continue;
                }
                // Index 0 is counted after trimming, so " -5" is accepted while "5-" and "1-2" are
                // rejected.
                if (ch is '-' or '+' or '\u2212')            // سالب أو موجب أو U+2212 (علامة الناقص)
                {
                    // الإشارة مقبولةٌ في أوّل الحقل فقط
                    if (i == 0) { sb.Append(ch == '+' ? '+' : '-'); continue; }
                    return null;
                }
                if (IsInvisibleMark(ch)) continue;           // علامات الاتجاه غير المرئية تُتجاهل
                return null;                                // دخيلٌ حقيقيٌّ
            }
            // A sign or separator alone, such as "-" or ".", has no digits and is rejected. A
            // space inside, as in "1 000", has already returned null above.
            return digits == 0 ? null : sb.ToString();
        }

        // Trim العاديّ لا يزيل علامات الاتجاه غير المرئية الملصقة مع النص
        private static string TrimInvisible(string s)
        {
            int start = 0, end = s.Length - 1;
            while (start <= end && (char.IsWhiteSpace(s[start]) || IsInvisibleMark(s[start]))) start++;
            while (end >= start && (char.IsWhiteSpace(s[end]) || IsInvisibleMark(s[end]))) end--;
            return start <= end ? s.Substring(start, end - start + 1) : "";
        }

        private static bool IsInvisibleMark(char ch)
            => ch is '\u200E' or '\u200F' or '\u061C' or '\uFEFF' or '\u200B'    // LRM,RLM,ALM,BOM,ZWSP
               || ch is >= '\u202A' and <= '\u202E'                              // تضمينات وتجاوزات BiDi
               || ch is >= '\u2066' and <= '\u2069';                             // عزلات BiDi
    }
}
