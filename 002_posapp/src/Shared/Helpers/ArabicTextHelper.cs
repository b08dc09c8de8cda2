/*
 * Text rules shared by every search: Arabic letters folded to one form (the alef, waw and ya
 * hamza forms, alef maqsura and ta marbuta), tatweel and diacritics dropped, letters lower-cased,
 * spaces collapsed. Normalize also drops a word's leading "ال"; NormalizeKeepAl keeps it, and a
 * name matches when every query word is found in either form. The character folding is the same
 * table ProductService replays in SQL, so the database prefilter and this match agree.
 */
using System.Text;

namespace pos_app.Shared.Helpers
{
    public static class ArabicTextHelper
    {
        /// <summary>What a search query is: digits only (a barcode), a number with a decimal point
        /// or sign, a code with Latin letters and digits, or words.</summary>
        public enum SearchType { Arabic, NumericOnly, NumericWithEnglish, Number }

        /// <summary>Whole-word spellings searched as one another (the SQL prefilter expands each
        /// <c>spelling</c> to "spelling alternate"). The single letters that differ only in form
        /// are folded by <see cref="NormalizeKeepAl"/> already, so none are listed.</summary>
        public static readonly (string Spelling, string Alternate)[] SpellingPairs = Array.Empty<(string, string)>();

        private static readonly char[] WordSeparators = { ' ', ',', '،', '-', '_' };

        /// <summary>Trims and turns every run of white space into one space.</summary>
        public static string CollapseSpaces(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            var sb = new StringBuilder(text.Length);
            var space = false;
            foreach (var c in text.Trim())
            {
                if (char.IsWhiteSpace(c)) { space = true; continue; }
                if (space) sb.Append(' ');
                space = false;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Folded letters, no diacritics, lower case, single spaces; keeps "ال".</summary>
        public static string NormalizeKeepAl(string? text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                switch (c)
                {
                    case 'أ': case 'إ': case 'آ': case 'ء': sb.Append('ا'); break;
                    case 'ؤ': sb.Append('و'); break;
                    case 'ئ': case 'ى': sb.Append('ي'); break;
                    case 'ة': sb.Append('ه'); break;
                    case '\u0640': break;
                    default:
                        if ((c >= '\u064B' && c <= '\u0658') || c == '\u0670') break;
                        sb.Append(char.ToLowerInvariant(c));
                        break;
                }
            }
            return CollapseSpaces(sb.ToString());
        }

        /// <summary>As <see cref="NormalizeKeepAl"/>, and a leading "ال" is dropped from each word
        /// that keeps at least two letters after it.</summary>
        public static string Normalize(string? text)
        {
            var keep = NormalizeKeepAl(text);
            if (keep.Length == 0) return keep;
            var words = keep.Split(' ');
            for (var i = 0; i < words.Length; i++)
                if (words[i].Length > 3 && words[i].StartsWith("ال", StringComparison.Ordinal))
                    words[i] = words[i][2..];
            return string.Join(' ', words);
        }

        /// <summary>The query's words in the "ال"-keeping form.</summary>
        public static string[] SplitKeepAlWords(string? query)
            => NormalizeKeepAl(query).Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        /// <summary>Every word is in the normalized text, or every "ال"-keeping word is in the
        /// "ال"-keeping text; no words match nothing.</summary>
        public static bool MatchesWords(string? text, IReadOnlyCollection<string> words, IReadOnlyCollection<string>? keepAlWords = null)
        {
            if (string.IsNullOrEmpty(text)) return false;
            if (words != null && words.Count > 0)
            {
                var normalized = Normalize(text);
                if (words.All(w => normalized.Contains(w, StringComparison.Ordinal))) return true;
            }
            if (keepAlWords != null && keepAlWords.Count > 0)
            {
                var keep = NormalizeKeepAl(text);
                if (keepAlWords.All(w => keep.Contains(w, StringComparison.Ordinal))) return true;
            }
            return false;
        }

        /// <summary>Word match of a raw query against a text.</summary>
        public static bool Contains(string? text, string? query)
        {
            var words = Normalize(query).Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return words.Length > 0 && MatchesWords(text, words, SplitKeepAlWords(query));
        }

        public static SearchType GetSearchType(string? query)
        {
            var q = (query ?? string.Empty).Trim();
            if (q.Length == 0) return SearchType.Arabic;
            if (q.All(char.IsAsciiDigit)) return SearchType.NumericOnly;
            var body = q.TrimStart('-', '+');
            if (body.Length > 0 && body.All(c => char.IsAsciiDigit(c) || c == '.' || c == ',') && body.Any(char.IsAsciiDigit))
                return SearchType.Number;
            if (q.Any(char.IsAsciiLetter) && !q.Any(IsArabicLetter)) return SearchType.NumericWithEnglish;
            return SearchType.Arabic;
        }

        private static bool IsArabicLetter(char c) => c >= '\u0600' && c <= '\u06FF';
    }
}
