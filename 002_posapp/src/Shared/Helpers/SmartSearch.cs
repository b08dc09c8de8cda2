/*
 * Parses a search string once into a Query and matches that Query against record fields. Parse
 * trims the text and normalizes it. It then splits it on spaces, commas, hyphens and underscores
 * into lower-case words, and takes the search type from the original text. Matches routes by that
 * type: substring matching of the original against number fields, word matching against normalized
 * text fields, or both.
 */
namespace pos_app.Shared.Helpers;

/// <summary>
/// البحث الذكي في تبويبات الأرشيف والتقارير: النص يُطبَّع ثم يُفرَد إلى كلمات،
/// والمطابقة «كل الكلمات» على الخليط المطبَّع للحقول — فمقلوب الكلمات وجزؤها يجدان.
/// </summary>
public static class SmartSearch
{
    public sealed class Query
    {
        public ArabicTextHelper.SearchType Type { get; init; }
        public IReadOnlyList<string> Words { get; init; } = Array.Empty<string>();
        public string Original { get; init; } = string.Empty;
        public bool IsEmpty { get; init; }
    }

    public static Query Parse(string? query)
    {
        var q = (query ?? string.Empty).Trim();
        // A blank query becomes IsEmpty, which every matcher treats as matching everything.
        if (q.Length == 0)
            return new Query { IsEmpty = true };

        var words = ArabicTextHelper.Normalize(q)
            .Split(new[] { ' ', ',', '،', '-', '_' },
                   StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(w => !string.IsNullOrWhiteSpace(w))
            .Select(w => w.ToLower())
            .ToList();

        return new Query
        {
            Original = q,
            Type = ArabicTextHelper.GetSearchType(q),
            Words = words,
            IsEmpty = false
        };
    }

    /// <summary>
    /// النص العربي: كل كلمة تظهر بين الحقول بأي ترتيب. الأرقام والأكواد اللاتينية
    /// تمر من هنا أيضاً.
    /// </summary>
    public static bool MatchesText(Query q, params string?[] texts)
    {
        if (q.IsEmpty) return true;
        // Words can be empty even when the query is not, for example a query made only of
        // separators such as '- ,'; then nothing matches.
        if (q.Words.Count == 0) return false;

        // Words never contain spaces, so joining fields with a space lets a word match inside one
        // field but never across two.
        var combined = string.Join(" ", texts
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => ArabicTextHelper.Normalize(t!)));
        if (combined.Length == 0) return false;

        // Plain Contains lets a partial word match inside a longer one, and All ignores the order
        // of the words.
        return q.Words.All(word => combined.Contains(word));
    }

    /// <summary>الأرقام والكود: احتواء بسيط للنص الأصلي.</summary>
    public static bool MatchesNumber(Query q, params string?[] numbers)
    {
        if (q.IsEmpty) return true;
        // Number fields are checked against the trimmed original query, not the normalized words,
        // ignoring case.
        return numbers.Any(n => !string.IsNullOrWhiteSpace(n)
            && n!.Contains(q.Original, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>نوع الاستعلام يحدّد المحرك؛ المختلط يجرّب الاثنين.</summary>
    public static bool Matches(Query q, string?[] numberFields, params string?[] textFields)
    {
        if (q.IsEmpty) return true;

        // Any other search type tries the number fields first and falls back to the text fields.
        return q.Type switch
        {
            ArabicTextHelper.SearchType.NumericOnly => MatchesNumber(q, numberFields),
            ArabicTextHelper.SearchType.Arabic => MatchesText(q, textFields),
            _ => MatchesNumber(q, numberFields) || MatchesText(q, textFields)
        };
    }
}
