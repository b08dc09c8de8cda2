/*
 * Turns a stocktake phone's counted items into what its list screen shows. It clamps the page
 * limit, builds a search query once and tests rows against it, orders rows newest change first,
 * and writes Arabic labels for counts, times and replacements. History rebuilds one line's chain
 * of figures from its current count and its replaced counts. FateText reads that chain back and
 * relies on History setting You as the replacer whenever the signed-in person made the next
 * figure. Everything is static and keeps no state.
 */
using System.Globalization;
using pos_app.Models;

namespace pos_app.Shared.Helpers;

/// <summary>
/// What one page of the phone's counted list holds and whether a typed search finds a
/// counted item. It gives one answer for the phone's paging and its search, and it is pure
/// so it can be unit-tested off the device.
/// </summary>
public static class PhoneCountedListRules
{
    public const string ScopeMine = "mine";
    public const string ScopeAll = "all";

    /// <summary>أنت — the word shown for the signed-in person.</summary>
    public const string You = "أنت";

    /// <summary>One page is a hundred articles by default. A requested limit is clamped to
    /// <see cref="MaxLimit"/>.</summary>
    public const int PageSize = 100;

    public const int MaxLimit = 3000;

    /// <summary>
    /// A missing, zero or negative limit falls back to PageSize, and anything else is held to
    /// 1..MaxLimit, so 5000 gives 3000 and -3 gives 100.
    /// </summary>
    public static int ClampLimit(int? limit) =>
        Math.Clamp(limit is > 0 ? limit.Value : PageSize, 1, MaxLimit);

    /// <summary>
    /// Group separators come from the invariant culture, so 1500 always prints as 1,500 whatever
    /// the device's culture is.
    /// </summary>
    private static string N(int value) => value.ToString("N0", Inv);

    /// <summary>
    /// Every figure the line stood as, newest first. Each one says who counted it (أنت for
    /// the signed-in person), when it was counted, whether it is the current one, and who
    /// replaced it and when.
    /// </summary>
    public static IReadOnlyList<CountedListEntry> History(
        IEnumerable<StocktakeReplacedCount> replaced, double quantity, string? counter,
        int? counterId, string? source, DateTime? at, Func<string, int?, bool> isMine)
    {
        // The replaced figures are sorted oldest first, with Id breaking ties on equal ReplacedAt
        // times, so walking backwards from the end reaches the most recently replaced figure
        // first.
        var span = (replaced ?? Enumerable.Empty<StocktakeReplacedCount>())
            .OrderBy(r => r.ReplacedAt).ThenBy(r => r.Id).ToList();
        var mine = isMine(source, counterId);
        // The current figure is numbered one past the replaced ones and goes first. With two
        // replaced figures the lines are numbered 3, 2, 1, newest first.
        var lines = new List<CountedListEntry>(span.Count + 1)
        {
            new(span.Count + 1, quantity, Who(mine, counter, source), mine, SourceNote(mine, counter, source),
                at, true, null, null),
        };
        for (var i = span.Count - 1; i >= 0; i--)
        {
            var r = span[i];
            // The line added just before is the figure that replaced this one, because the newest
            // replaced figure was superseded by the current count and each older one by the next
            // newer.
            var successor = lines[^1];
            var rowMine = isMine(r.CountedBySource, r.CountedById);
            // If the replacing figure belongs to the signed-in person it always reads as You,
            // whatever name was stored. Otherwise a blank stored replacer name falls back to the
            // replacing figure's own counter wording.
            var by = successor.Mine ? You
                : string.IsNullOrWhiteSpace(r.ReplacedByName) ? successor.Who : r.ReplacedByName!.Trim();
            lines.Add(new CountedListEntry(i + 1, r.ActualQuantity, Who(rowMine, r.CountedByName, r.CountedBySource),
                rowMine, SourceNote(rowMine, r.CountedByName, r.CountedBySource), r.CountedAt,
                false, by, r.ReplacedAt));
        }
        return lines;
    }

    /// <summary>
    /// The counter that reaches the phone: أنت for the signed-in person, otherwise the
    /// counter's name, or the source's word when there is no name.
    /// </summary>
    public static string Who(bool mine, string? counter, string? source)
    {
        if (mine)
            return You;
        // A name is used only after trimming, and a name that is only a dash counts as no name.
        if (!string.IsNullOrWhiteSpace(counter) && counter!.Trim() is not "—" and var named)
            return named;
        var word = StocktakeCountHistory.SourceWord(source);
        // If the source has no word either, a dash is shown, so the result is never empty.
        return word.Length > 0 ? word : "—";
    }

    /// <summary>
    /// The source is noted only for someone else's count that did not come from "Phone", and only
    /// when the source word differs from the counter label. This avoids printing the source word
    /// twice when Who already fell back to it.
    /// </summary>
    public static string SourceNote(bool mine, string? counter, string? source) =>
        !mine && !string.Equals(source, "Phone", StringComparison.Ordinal)
                && StocktakeCountHistory.SourceWord(source) is var word && word != Who(false, counter, source)
            ? word : string.Empty;

    /// <summary>
    /// The arms are tried in order, so 2 takes the dual form, 3 to 10 reach the plural arm, more
    /// than 10 takes the singular, and 1 or less gives nothing.
    /// </summary>
    public static string TimesText(int times) => times switch
    {
        > 10 => "عُدّ " + N(times) + " مرّة",
        2 => "عُدّ مرّتين",
        > 1 => "عُدّ " + N(times) + " مرّات",
        _ => string.Empty,
    };

    /// <summary>The count's time, by the same rule as the count screen's log.</summary>
    public static string WhenText(DateTime? at, DateTime now) =>
        at is { } t ? StocktakeCountHistory.TimeText(t, now) : string.Empty;

    /// <summary>What became of one figure: either it is the current one, or the text names who
    /// replaced it and when.</summary>
    public static string FateText(CountedListEntry e, DateTime now)
    {
        if (e.Current) return "المعتمدة الآن";
        var when = e.ReplacedAt is { } t ? " " + StocktakeCountHistory.TimeText(t, now) : string.Empty;
        // The test against You works because History stores exactly You as the replacer when the
        // replacing figure was the signed-in person's.
        return e.ReplacedBy == You ? "استبدلتَها أنت" + when
            : "استبدلها " + (string.IsNullOrWhiteSpace(e.ReplacedBy) ? "—" : e.ReplacedBy) + when;
    }

    /// <summary>
    /// The number of articles in Arabic wording, with the dual and the plural forms.
    /// </summary>
    public static string ProductsText(int n) => n switch
    {
        > 0 and 1 => "صنفٌ واحد",
        2 => "صنفان",
        > 2 and <= 10 => N(n) + " أصناف",
        > 10 => N(n) + " صنفاً",
        _ => "لا أصناف",
    };

    /// <summary>
    /// The same number forms as ProductsText, applied to counts.
    /// </summary>
    public static string CountsText(int n) => n switch
    {
        > 0 and 1 => "عدّةٌ واحدة",
        2 => "عدّتان",
        > 2 and <= 10 => N(n) + " عدّات",
        > 10 => N(n) + " عدّة",
        _ => "لا عدّات",
    };

    /// <summary>
    /// The header's count: the articles, followed by the counts when there are more counts
    /// than articles. Empty when nothing is counted.
    /// </summary>
    public static string Summary(int products, int counts) =>
        products <= 0 ? string.Empty
        : ProductsText(products) + (counts > products ? " · " + CountsText(counts) : string.Empty);

    /// <summary>
    /// How many articles the search matched, and out of how many. Empty when none matched.
    /// </summary>
    public static string FoundText(int found, int of) =>
        found <= 0 ? string.Empty
        : "يطابق البحث " + ProductsText(found) + (of > found ? " من " + N(of) : string.Empty);

    /// <summary>
    /// How many of the counter's counts the manager deleted from the stocktake. Empty when
    /// none were deleted.
    /// </summary>
    public static string MissingText(int missing) =>
        missing <= 0 ? string.Empty
        : missing == 2 ? "عدّتان من عدّاتك حذفهما المدير من الجرد"
        : (missing switch { 1 => "عدّةٌ واحدة", <= 10 => N(missing) + " عدّات", _ => N(missing) + " عدّة" })
          + " من عدّاتك حذفها المدير من الجرد";

    /// <summary>The search as the list acts on it. It holds the collapsed text (blank when
    /// nothing was typed), its words in the two Arabic normal forms (KeepAl and Full), and
    /// the product a barcode resolved to, if any.</summary>
    public sealed record Query(string Raw, IReadOnlyList<string> KeepAl,
        IReadOnlyList<string> Full, int? ProductId)
    {
        public bool IsEmpty => Raw.Length == 0;

        /// <summary>Whether the row matches this search (<see cref="PhoneCountedListRules.Matches"/>).</summary>
        public bool Matches(CountedListRow row) => PhoneCountedListRules.Matches(row, this);
    }

    /// <summary>
    /// The query with its spaces collapsed and capped at 60 characters, together with its
    /// words in the two Arabic normal forms. The paging loop and the filter both get their
    /// words from here, so they always see the same ones.
    /// </summary>
    public static Query MakeQuery(string? text, int? resolvedProductId = null)
    {
        static IReadOnlyList<string> Words(string s) =>
            s.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        var raw = ArabicTextHelper.CollapseSpaces(text);
        // The text is capped before it is normalized, so a word cut at the 60th character is
        // searched as that shorter fragment.
        if (raw.Length > 60)
            raw = raw[..60];
        return new Query(raw, Words(ArabicTextHelper.NormalizeKeepAl(raw)),
            Words(ArabicTextHelper.Normalize(raw)), resolvedProductId);
    }

    /// <summary>
    /// What the scanner sends for a barcode: four to sixty ASCII letters, digits and
    /// hyphens. Arabic letters are not ASCII, so an Arabic query is never taken for one.
    /// </summary>
    public static bool LooksLikeBarcode(string? text)
    {
        var t = (text ?? string.Empty).Trim();
        // The ch < 128 test limits IsLetterOrDigit to ASCII. For example, "AB-12" passes and "123"
        // is too short.
        return t.Length is >= 4 and <= 60
               && t.All(ch => ch < 128 && (char.IsLetterOrDigit(ch) || ch == '-'));
    }

    /// <summary>
    /// Whether one counted article matches the search. It matches when it is the resolved
    /// product, when its barcode contains the text, or when its name holds every word in
    /// either Arabic normal form.
    /// </summary>
    public static bool Matches(CountedListRow row, Query q)
    {
        // An empty query keeps every row, which is why the unfiltered list and the search share
        // this one path.
        if (q.IsEmpty)
            return true;
        if (q.ProductId == row.ProductId)
            return true;
        // The barcode is tested against the raw collapsed text, not against the normalized words.
        if ((row.Barcode ?? string.Empty).Contains(q.Raw, StringComparison.OrdinalIgnoreCase))
            return true;
        var name = row.Name ?? string.Empty;
        // If normalization leaves no words, neither branch can match, because AllIn needs at least
        // one word.
        return AllIn(ArabicTextHelper.NormalizeKeepAl(name), q.KeepAl)
            || AllIn(ArabicTextHelper.Normalize(name), q.Full);
    }

    /// <summary>
    /// Whether the text holds every one of the words.
    /// </summary>
    private static bool AllIn(string text, IReadOnlyList<string> words) =>
        words.Count > 0 && words.All(w => text.Contains(w, StringComparison.Ordinal));

    /// <summary>
    /// Newest change first, with a stable tie-breaker so that two runs reading the same rows
    /// give the same order. The mine list is ordered by the user's own last count.
    /// </summary>
    public static IEnumerable<CountedListRow> Order(IEnumerable<CountedListRow> rows, bool mine) =>
        mine
            ? rows.OrderByDescending(r => r.MyLastAt ?? DateTime.MinValue).ThenByDescending(r => r.ItemId)
            : rows.OrderByDescending(r => r.Current.At ?? DateTime.MinValue).ThenByDescending(r => r.ItemId);

    /// <summary>
    /// This field is read only when N is called, so it is set by then even though it is declared
    /// last.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
