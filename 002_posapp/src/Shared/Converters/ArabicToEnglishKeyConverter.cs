/*
 * A barcode scanner types as a keyboard. When the Arabic keyboard layout is active, the keys it
 * presses arrive as Arabic letters (a scanner's "ABC123" arrives as "شلاؤ١٢٣" and the like). This
 * maps each character back to the key of the US layout that produces it on the Arabic (101)
 * layout, and Arabic-Indic digits to Latin digits. Characters the two layouts share stay as they are.
 */
using System.Collections.Generic;
using System.Text;

namespace pos_app.Shared.Converters
{
    public static class ArabicToEnglishKeyConverter
    {
        private static readonly Dictionary<char, char> Keys = new()
        {
            // unshifted letter row keys
            ['ض'] = 'q', ['ص'] = 'w', ['ث'] = 'e', ['ق'] = 'r', ['ف'] = 't', ['غ'] = 'y',
            ['ع'] = 'u', ['ه'] = 'i', ['خ'] = 'o', ['ح'] = 'p', ['ج'] = '[', ['د'] = ']',
            ['ش'] = 'a', ['س'] = 's', ['ي'] = 'd', ['ب'] = 'f', ['ل'] = 'g', ['ا'] = 'h',
            ['ت'] = 'j', ['ن'] = 'k', ['م'] = 'l', ['ك'] = ';', ['ط'] = '\'',
            ['ئ'] = 'z', ['ء'] = 'x', ['ؤ'] = 'c', ['ر'] = 'v', ['ى'] = 'n', ['ة'] = 'm',
            ['و'] = ',', ['ز'] = '.', ['ظ'] = '/', ['ذ'] = '`',
            // shifted keys that give a character of their own
            ['\u064E'] = 'Q', ['\u064B'] = 'W', ['\u064F'] = 'E', ['\u064C'] = 'R', ['إ'] = 'Y',
            ['÷'] = 'I', ['×'] = 'O', ['؛'] = 'P', ['\u0650'] = 'A', ['\u064D'] = 'S', ['أ'] = 'H',
            ['ـ'] = 'J', ['،'] = 'K', ['\u0652'] = 'X', ['آ'] = 'N', ['؟'] = '?',
        };

        /// <summary>Whether the text holds any character typed on the Arabic layout.</summary>
        public static bool ContainsArabic(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (var ch in text)
                if (ch is >= '\u0600' and <= '\u06FF' || ch is '÷' or '×') return true;
            return false;
        }

        /// <summary>The text as the same keys give it on the English layout.</summary>
        public static string ConvertText(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                // The B key gives the two letters lam-alef (and with shift lam-alef with hamza).
                if (ch == 'ل' && i + 1 < text.Length && text[i + 1] is 'ا' or 'أ' or 'إ' or 'آ')
                {
                    sb.Append(text[i + 1] switch { 'ا' => 'b', 'أ' => 'G', 'إ' => 'T', _ => 'B' });
                    i++;
                    continue;
                }
                if (ch is >= '\u0660' and <= '\u0669') sb.Append((char)('0' + (ch - '\u0660')));
                else if (ch is >= '\u06F0' and <= '\u06F9') sb.Append((char)('0' + (ch - '\u06F0')));
                else sb.Append(Keys.TryGetValue(ch, out var key) ? key : ch);
            }
            return sb.ToString();
        }
    }
}
