/*
 * Converts between the set of product statuses a filter holds and a single exclusive chip. KindsOf
 * expands a chip into the statuses ProductStatusRule maps to it. Derive goes the other way: it
 * finds the first chip in Chips that is itself in the set and covers every status in it.
 * AfterClick uses both to toggle a chip.
 */
namespace pos_app.Shared.Helpers;

/// <summary>
/// منطق مشترك لمرآة رقائق الحالة المتعدّدة في تبويبي المنتجات وجرد الفئات:
/// من الاختيار التراكمي للاختيار الحصري بلا تأثيرات جانبية.
/// </summary>
public static class StatusChipMirror
{
    /// <summary>الرقائق بترتيب فحصها عند اشتقاق الحالة.</summary>
    public static readonly string[] Chips = { "نشط", "جديد", "ناقص", "راكد", "منسيّ", "خسارة", "كتالوج" };

    /// <summary>الحالات الفعلية التي تطابقها هذه الرقيقة.</summary>
    public static IReadOnlyList<string> KindsOf(string chip)
    {
        if (string.IsNullOrEmpty(chip)) return Array.Empty<string>();
        return ProductStatusRule.AllStatuses
            .Where(kind => ProductStatusRule.MatchesFilter(kind, chip))
            .ToArray();
    }

    /// <summary>
    /// الرقيقة التي هي من الحالات المختارة وتشملها كلها،
    /// وإلا «مختلط». المجموعة الفارغة ليست حالة.
    /// </summary>
    public static (string? Chip, bool Mixed) Derive(IReadOnlyCollection<string> kinds)
    {
        if (kinds.Count == 0) return (null, false);
        foreach (var chip in Chips)
        {
            // The order of Chips decides ties: the first qualifying chip is returned, so an
            // earlier chip wins when several cover the set.
            if (kinds.Contains(chip) && kinds.All(kind => ProductStatusRule.MatchesFilter(kind, chip)))
                return (chip, false);
        }
        return (null, true);
    }

    /// <summary>
    /// حصرية: النقر يعزل الرقيقة المختارة عن «الكل» وعن غيرها،
    /// إلا إذا كانت هي الحالة المرئية فعلاً — عندها النقر تفريغ.
    /// </summary>
    public static IReadOnlyList<string> AfterClick(string? clicked, IReadOnlyCollection<string> kinds)
    {
        // A null, empty or 'الكل' click clears the selection to no statuses.
        if (string.IsNullOrEmpty(clicked) || clicked == "الكل") return Array.Empty<string>();
        var (derivedChip, mixed) = Derive(kinds);
        // Clicking the chip that already describes the whole set clears the filter. Clicking any
        // other chip, or any chip while the set is mixed, replaces the set with that chip's
        // statuses.
        return !mixed && derivedChip == clicked ? Array.Empty<string>() : KindsOf(clicked);
    }
}
