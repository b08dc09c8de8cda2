/*
 * Builds one product's count history as CountHistoryEntry rows, and each row formats its own
 * order, quantity, counter, time and fate text. Build sorts the superseded counts by replacement
 * time, then by id. The current count gets the highest Order but is listed first, followed by the
 * superseded counts from newest to oldest. Counter names pass through one normaliser so that blank
 * names read with the caller's unknown word.
 */
namespace pos_app.Shared.Helpers;

using System.Globalization;
using pos_app.Models;

/// <summary>
/// One count-history row, one shape on every surface that reads it.
/// </summary>
public sealed record CountHistoryEntry(
    int Order,
    double Quantity,
    string Counter,
    string Source,
    DateTime? At,
    bool IsCurrent,
    string? ReplacedBy,
    DateTime? ReplacedAt)
{
    /// <summary>
    /// Invariant culture keeps the digits Western on every surface.
    /// </summary>
    public string OrderText => Order.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Quantity formatting is delegated to StocktakeProgressRules.Qty.
    /// </summary>
    public string QuantityText => StocktakeProgressRules.Qty(Quantity);

    /// <summary>"الاسم · مصدر" — the counter's name, and where the reading came from when known.</summary>
    public string WhoText => Source.Length > 0 ? $"{Counter} · {Source}" : Counter;

    /// <summary>"14:32" — TODAY; "2026-08-10 14:32" any other day.</summary>
    public string WhenText => At is { } t ? StocktakeCountHistory.TimeText(t, System.DateTime.Now) : "—";

    /// <summary>
    /// The current row says it is the one in force. A superseded row names its replacer, or a dash
    /// when there is none, followed by the replacement time when known. Time texts are computed
    /// against DateTime.Now on each read, so a row switches from HH:mm to the full date after
    /// midnight.
    /// </summary>
    public string FateText => IsCurrent
        ? "المعتمدة الآن"
        : $"استبدلها {(string.IsNullOrWhiteSpace(ReplacedBy) ? "—" : ReplacedBy)}" +
          (ReplacedAt is { } a ? $" {StocktakeCountHistory.TimeText(a, System.DateTime.Now)}" : string.Empty);
}

/// <summary>
/// A product's count history: the superseded counts and the current count merged into one list
/// that every surface renders from.
/// </summary>
public static class StocktakeCountHistory
{
    /// <summary>Whether the row offers the full history at all — three or more counts.</summary>
    public static bool ShowMore(int totalCounts) => totalCounts >= 3;

    /// <summary>"المزيد (5)" — the count of ALL counts, current one included.</summary>
    public static string MoreText(int totalCounts) => $"المزيد ({StocktakeProgressRules.N(totalCounts)})";

    /// <summary>HH:mm when the date is today, yyyy-MM-dd HH:mm when it is not.</summary>
    public static string TimeText(DateTime at, DateTime now) =>
        at.Date == now.Date
            ? at.ToString("HH:mm", CultureInfo.InvariantCulture)
            : at.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>The words behind one recorded source token.</summary>
    public static string SourceWord(string? source) => source switch
    {
        "Desktop" => "الكمبيوتر",
        "Phone" => "هاتف QR",
        "Mobile" => "التطبيق القديم",
        _ => string.Empty,
    };

    /// <summary>
    /// Build the merged list: the current count first, numbered last, then every superseded count
    /// (its own quantity, counter, source and time, and who replaced it when) from the latest
    /// replaced back to the first. <paramref name="unknownCounter"/> is the surface's own word for
    /// a counter whose name is missing.
    /// </summary>
    public static IReadOnlyList<CountHistoryEntry> Build(
        IReadOnlyList<StocktakeReplacedCount>? replaced, double currentQuantity, string? currentCounter,
        string? currentSource, DateTime? currentAt, string unknownCounter = "—")
    {
        // Replacement order, ties broken by id.
        var superseded = (replaced ?? System.Array.Empty<StocktakeReplacedCount>())
            .OrderBy(r => r.ReplacedAt).ThenBy(r => r.Id).ToList();
        // The total includes the current count, so an empty or null replaced list gives total 1.
        int total = superseded.Count + 1;
        // The current count is added first, numbered total, and carries no replacer.
        var entries = new List<CountHistoryEntry>(total) { new(
            total,
            currentQuantity,
            Name(currentCounter, unknownCounter),
            SourceWord(currentSource),
            currentAt, IsCurrent: true, ReplacedBy: null, ReplacedAt: null) };
        // Walking backwards lists the latest replaced count first, while i + 1 keeps its
        // chronological number. With two superseded counts the rows read 3 (current), 2, 1.
        for (int i = superseded.Count - 1; i >= 0; i--)
        {
            var r = superseded[i];
            // A blank replacer name is stored as null, which FateText shows as a dash. Otherwise
            // the name is stored trimmed.
            entries.Add(new CountHistoryEntry(
                i + 1,
                r.ActualQuantity,
                Name(r.CountedByName, unknownCounter), SourceWord(r.CountedBySource), r.CountedAt,
                IsCurrent: false,
                string.IsNullOrWhiteSpace(r.ReplacedByName) ? null : r.ReplacedByName!.Trim(),
                r.ReplacedAt));
        }
        // The list always has at least one row, the current count.
        return entries;
    }

    /// <summary>
    /// A blank name, or one that is only a dash after trimming, becomes the caller's unknown word.
    /// Any other name is returned trimmed.
    /// </summary>
    private static string Name(string? counter, string unknown) =>
        !string.IsNullOrWhiteSpace(counter) && counter!.Trim() != "—" ? counter.Trim() : unknown;
}
