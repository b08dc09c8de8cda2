/*
 * Builds flavor labels for one product's variants and stores and reads lists of flavors. A
 * variant's label is its trimmed name, or the tail of its barcode when the name is blank or a
 * placeholder word, and labels are made unique in input order. Flavor lists are saved as one
 * comma-joined string by ToStorage and read back by FromStorage. FromStorage also accepts a JSON
 * array and falls back to splitting on commas, middle dots or newlines. The print resolvers return
 * nothing when fewer than two distinct flavors exist, otherwise the requested flavors that match,
 * or all flavors if none match. Name matching is case-insensitive throughout, and the only shared
 * state is the constant placeholder set.
 */
using System.Text.Json;

namespace pos_app.Shared.Helpers;

/// <summary>
/// نكهة/نوع داخل منتج واحد: تسميات العرض والطباعة، وتخزين قوائم النكهات المطلوبة/المشتراة وقراءتها.
/// </summary>
public static class VariantFlavorHelper
{
    // ==================== ثوابت التخزين / العرض ====================

    public const string Separator = " · ";

    /// <summary>الفاصل المخزَّن في الأعمدة المفردة (نكهات مطلوبة / نكهات مشتراة).</summary>
    public const char StorageSeparator = ',';

    /// <summary>لا نعرض سطر النكهات إن وُجد نوع واحد فقط (مثل «أصلي»).</summary>
    public const int MinFlavorsToShow = 2;

    // placeholders شائعة لا يراها المشتري كنوع
    private static readonly HashSet<string> PlaceholderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "أصلي", "اصلي", "الأصلي", "الاصلي",
        "أساسي", "اساسي",
        "رئيسي", "الرئيسي"
    };

    /// <summary>يزيل الرموز التعبيرية ومسافاتها الزائدة.</summary>
    public static string StripEmoji(string name)
    {
        // Null or blank input gives an empty string, so callers always get a non-null result.
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        var sb = new System.Text.StringBuilder(name.Length);
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            // Every surrogate is dropped, paired or lone, and a valid pair also skips its low
            // half, so any character outside the basic plane is removed, not only emoji.
            if (char.IsSurrogate(c))
            {
                if (char.IsHighSurrogate(c) && i + 1 < name.Length && char.IsLowSurrogate(name[i + 1]))
                    i++;
                continue;
            }
            var cat = char.GetUnicodeCategory(c);
            // OtherSymbol catches single-unit pictographs, and Format drops joiners such as
            // zero-width joiners that link emoji sequences.
            if (cat == System.Globalization.UnicodeCategory.OtherSymbol) continue;
            if (cat == System.Globalization.UnicodeCategory.Format) continue;
            if (c == '\uFE0F' || c == '\uFE0E') continue; // variation selectors
            sb.Append(c);
        }
        // A symbol removed between two words leaves two spaces, and this collapses them into one.
        // Only the ASCII space is treated as a separator here.
        return string.Join(" ", sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim();
    }

    /// <summary>يتحقق إن كان الاسم مجرد placeholder (أصلي/الأصلي…) لا نوعاً حقيقياً.</summary>
    public static bool IsPlaceholder(string name)
    {
        // The name is trimmed and compared case-insensitively, and a blank name is never a
        // placeholder. BuildLabels tests for blank names on its own.
        return !string.IsNullOrWhiteSpace(name)
            && PlaceholderNames.Contains(name.Trim());
    }

    // ==================== تسمية النكهة من الباركود ====================

    /// <summary>
    /// ذيل الباركود (آخر <paramref name="length"/> رقم)، أو الباركود كاملاً إن كان أقصر.
    /// </summary>
    public static string BarcodeTail(string? barcode, int length = 4)
    {
        var b = (barcode ?? "").Trim();
        if (b.Length == 0) return string.Empty;
        // For example, "6281007311" with length 4 gives "7311", while "12" is returned whole.
        return b.Length <= length ? b : b.Substring(b.Length - length);
    }

    /// <summary>
    /// تسميات النكهات المعروضة لمنتج:
    ///   • نكهات حقيقية → أسماؤها.
    ///   • نكهة بلا اسم أو باسم placeholder → من ذيل الباركود (7311 / 7312 …) بدل «أصلي».
    /// فريدة داخل القائمة، ومرتبة بترتيب العرض. عند <paramref name="forPrint"/> تُزال الرموز التعبيرية.
    /// </summary>
    public static List<string> BuildLabels(
        IEnumerable<(string Name, string? Barcode)>? variants, bool forPrint)
    {
        // A null sequence is treated as empty and gives an empty label list.
        var list = variants?.ToList() ?? new List<(string Name, string? Barcode)>();
        if (list.Count == 0) return new List<string>();

        bool NeedsBarcode((string Name, string? Barcode) v) =>
            string.IsNullOrWhiteSpace(v.Name) || IsPlaceholder(v.Name);

        // أقصر ذيل باركود (حتى 20) يجعل التسميات غير مكرّرة
        int tail = 4;
        // Only variants that will be labeled by barcode take part in choosing the tail width.
        // Named variants never widen it.
        var pending = list.Where(NeedsBarcode).ToList();
        // For example, barcodes ending 17311 and 27311 both give "7311" at width 4, so the width
        // grows to 5 and they give "17311" and "27311". If tails still collide at 20, for example
        // when barcodes are missing or identical, the width ends at 21 and the duplicates are
        // merged below.
        while (tail <= 20 && pending.Count > 1)
        {
            var tails = pending.Select(v => BarcodeTail(v.Barcode, tail)).ToList();
            if (tails.Distinct(StringComparer.OrdinalIgnoreCase).Count() == tails.Count) break;
            tail++;
        }

        // Output keeps input order and the first occurrence wins. A name label that equals a
        // barcode tail is merged in the same way.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var labels = new List<string>();
        foreach (var v in list)
        {
            // Display labels keep their emoji but are trimmed. Print labels are stripped, so two
            // names that differ only by an emoji merge when printing.
            string label = NeedsBarcode(v)
                ? BarcodeTail(v.Barcode, tail)
                : (forPrint ? StripEmoji(v.Name) : v.Name.Trim());
            // A variant with neither a usable name nor a barcode gets no label.
            if (string.IsNullOrWhiteSpace(label)) continue;
            if (seen.Add(label)) labels.Add(label);
        }
        return labels;
    }

    /// <summary>هل يُعرض سطر النكهات (أكثر من نكهة مميزة)؟</summary>
    public static bool ShouldShowLabels(IEnumerable<(string Name, string? Barcode)>? variants)
        => BuildLabels(variants, false).Count >= MinFlavorsToShow;

    /// <summary>
    /// نكهات الطباعة: تُزال الرموز التعبيرية. إن كان المطلوب نكهات محدّدة
    /// تُستخدم، وإلا النكهات الحالية للصنف كاملة. قد يعيد قائمة فارغة عند نكهة واحدة.
    /// </summary>
    public static List<string> ResolveLabelsForPrint(
        IEnumerable<(string Name, string? Barcode)>? variants, string? requested)
    {
        var labels = BuildLabels(variants, true);
        // With fewer than two labels the tag is printed without a flavor line, so an empty list is
        // returned.
        if (labels.Count < MinFlavorsToShow) return new List<string>();

        var reqList = FromStorage(requested);
        if (reqList.Count == 0) return labels;

        // Requested names are stripped of emoji so they can match the stripped print labels.
        var wanted = new HashSet<string>(reqList.Select(StripEmoji), StringComparer.OrdinalIgnoreCase);
        var hit = labels.Where(n => wanted.Contains(n)).ToList();
        // If no requested flavor matches the current labels, every label is printed instead of an
        // empty line.
        return hit.Count > 0 ? hit : labels;
    }

    // ==================== أسماء النكهات (للمنتجات التي بها أسماء فعلية) ====================

    /// <summary>
    /// ينظف قائمة من الأسماء: إزالة الفارغ، الرموز التعبيرية (عند forPrint)،
    /// وتصفية التكرار الحرفي (غير حساس لحالة الأحرف). ترتيب العرض يُحفظ كما هو.
    /// </summary>
    public static List<string> CleanNames(IEnumerable<string?> rawNames, bool forPrint)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var clean = new List<string>();
        foreach (var raw in rawNames ?? Enumerable.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // Names are trimmed before de-duplication, so " Mango" and "mango" merge and the first
            // spelling is kept.
            var t = forPrint ? StripEmoji(raw!) : raw!.Trim();
            if (string.IsNullOrWhiteSpace(t)) continue;
            if (seen.Add(t)) clean.Add(t);
        }
        return clean;
    }

    /// <summary>
    /// هل تستحق قائمة الأسماء أن تُعرض كسطر مميز؟
    /// عند اسم واحد فقط لا يُعرض سطر منفصل.
    /// </summary>
    public static bool ShouldShowFlavors(IEnumerable<string?>? rawNames)
        => CleanNames(rawNames, false).Count >= MinFlavorsToShow;

    /// <summary>يربط قائمة النكهات بفاصل العرض الموحّد.</summary>
    public static string Join(IEnumerable<string> names)
        => string.Join(Separator, names ?? Enumerable.Empty<string>());

    // ==================== تخزين مفرد للنكهات المطلوبة/المشتراة ====================
    // التخزين البسيط: اسم واحد أو أكثر مفصولة بفاصلة إنجليزية. JSON يُقرأ فقط كتنسيق قديم.

    /// <summary>يخزّن قائمة نكهات كنص مفرد مفصول بفاصلة.</summary>
    public static string ToStorage(IEnumerable<string>? names)
        => string.Join(", ", names ?? Enumerable.Empty<string>());

    /// <summary>
    /// يقرأ النص المخزَّن إلى قائمة أسماء. يدعم النص المفرد (المفصول بفاصلة) والتنسيق
    /// القديم JSON (قائمة كائنات أو سلاسل) بقراءة فقط، مع إزالة القيم الفارغة.
    /// </summary>
    public static List<string> FromStorage(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return new List<string>();
        var raw = stored!.Trim();

        // Only text that starts with '[' is tried as JSON. Anything else goes straight to plain
        // splitting.
        if (raw.StartsWith("[", StringComparison.Ordinal))
        {
            try
            {
                var legacy = new List<string>();
                using var doc = JsonDocument.Parse(raw);
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    string? name = null;
                    if (el.ValueKind == JsonValueKind.Object)
                    {
                        // An object entry takes the first non-blank of name, variantName and
                        // barcode. A property that is not a string makes GetString throw, and
                        // parsing then falls back to splitting.
                        if (el.TryGetProperty("name", out var n)) name = n.GetString();
                        if (string.IsNullOrWhiteSpace(name) && el.TryGetProperty("variantName", out var vn)) name = vn.GetString();
                        if (string.IsNullOrWhiteSpace(name) && el.TryGetProperty("barcode", out var bc)) name = bc.GetString();
                    }
                    else if (el.ValueKind == JsonValueKind.String)
                    {
                        name = el.GetString();
                    }
                    if (!string.IsNullOrWhiteSpace(name)) legacy.Add(name!.Trim());
                }
                // A JSON array that yields no usable names also falls through and is split as
                // plain text.
                if (legacy.Count > 0) return legacy;
            }
            catch
            {
                // JSON تالف — نكمل إلى التقسيم البسيط
            }
        }

        // The middle dot is accepted as well as the comma, so a string joined with the display
        // separator parses back too. For example, "Mango, Lemon" gives ["Mango", "Lemon"].
        return raw.Split(new[] { StorageSeparator, '·', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .ToList();
    }

    /// <summary>
    /// المتبقي من النكهات المطلوبة: يحذف من «المطلوبة» النكهات المشتراة، ويُرجع النص
    /// الأصلي إذا لم يبقَ شيء أو لم تتطابق أي نكهة.
    /// </summary>
    public static string RemainingRequested(string? requested, string? purchased)
    {
        var req = FromStorage(requested);
        // The requested text is returned exactly as given when nothing parses, so a null input
        // comes back as null.
        if (req.Count == 0) return requested!;
        var bought = new HashSet<string>(FromStorage(purchased), StringComparer.OrdinalIgnoreCase);
        if (bought.Count == 0) return requested!;
        var remaining = req.Where(n => !bought.Contains(n)).ToList();
        // For example, requested "Mango, Lemon" with purchased "mango" returns "Lemon". If every
        // requested flavor was bought, or none of them was, the original text comes back unchanged
        // rather than an empty string.
        if (remaining.Count == 0 || remaining.Count == req.Count) return requested!;
        return ToStorage(remaining);
    }

    /// <summary>
    /// نكهات الطباعة لمنتج: النكهات الموجودة في الصنف (بدون رموز تعبيرية).
    /// إن كان الطلب يحدّد نكهات تُستخدم المطابِقة منها، وإلا كل نكهات الصنف.
    /// قد تعيد قائمة فارغة عند نكهة واحدة/لا نكهات، وعندها تُطبع بطاقة بلا سطر نكهات.
    /// </summary>
    public static List<string> ResolveForPrint(IEnumerable<string>? allVariantNames, string? requested)
    {
        // Works like ResolveLabelsForPrint but on plain names with no barcode fallback, and
        // cleaning removes emoji, blanks and duplicates.
        var all = CleanNames(allVariantNames, forPrint: true);
        if (all.Count < MinFlavorsToShow) return new List<string>();

        var reqList = FromStorage(requested);
        if (reqList.Count == 0) return all;

        var wanted = new HashSet<string>(reqList.Select(StripEmoji), StringComparer.OrdinalIgnoreCase);
        var hit = all.Where(n => wanted.Contains(n)).ToList();
        // Falls back to every flavor when no requested flavor matches, so a stale request still
        // prints a flavor line.
        return hit.Count > 0 ? hit : all;
    }
}
