/*
 * Pure text and list rules for the change log, with no database access. Plain cleans display text,
 * and the other helpers build on it. Brief picks one short summary for a change: its stored
 * BriefText, a delete total, a "from ← to" taken from the Summary or from a payment line, or an
 * old ← new total. AreaLabels, LabelOf, LabelsFromLines and LabelsFromPurchase derive area labels,
 * and Ordered deduplicates and ranks them by LabelOrder. PickForWindow chooses which change keys
 * fill a limited window, placing unread keys first.
 */
using pos_app.Shared.Services.DocumentDelete;
using pos_app.Shared.Services.DocumentEdit;

namespace pos_app.Shared.Services.DocumentChanges;

/// <summary>
/// القواعد السلوكية لسجل التغييرات، نقية ولا تلمس قاعدة. مجموعها واحد على الطرف والشاشة لا اثنان:
/// العدّ والآلية وملخّص الشاشة. البراء الإداري مع التوازن غير مغرق للسجل.
/// </summary>
public static class ChangeLogRules
{
    public const string DrawerLabel = "الخزينة";
    public const string BankingLabel = "الخدمات المصرفية";
    public const string CustomerLabel = "حساب الزبون";
    public const string SupplierLabel = "حساب المورد";
    public const string StockLabel = "المخزون";

    private const string Arrow = " ← ";

    /// <summary>
    /// نصّ صالح في العرض. الرموز القديمة الغلط مخزّنة في قواعد قائمة كتبها برنامج مكسور، فلا يُمحى السجل: يُستر ما لا يُرى ويُقرأ وما خلف العرض منها.
    /// رمز رقابي في الوسط — لصق صدفة في الملف — نتيجة مخرّبة لا تُرتَّق بالستر فيُجاوز.
    /// دالة عرض لا معرّف: لا تُغيّر الرموز وإلا ضاع الربط مع الطرف.
    /// </summary>
    public static string Plain(string? text)
    {
        // Null or empty input yields an empty string, never null.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var keep = new System.Text.StringBuilder(text.Length);
        // Pattern precedence makes this "below U+064B, or above U+0650 and not U+0652". It drops
        // the Arabic vowel marks U+064B–U+0650 and U+0652 while keeping U+0651 and everything
        // else.
        foreach (var ch in text)
            if (ch is < '\u064B' or > '\u0650' and not '\u0652') keep.Append(ch);
        // Spaced and bare em dashes both become a middle dot, so "a — b" turns into "a · b".
        return keep.Replace(" \u2014 ", " · ").Replace("\u2014", "·").ToString();
    }

    /// <summary>بادج زر «السجل». لا يخفى عن 0، وفوق التسعة والتسعين «99+» والعدد الحقيقي في التلميح.</summary>
    public static string BadgeText(int unread)
        => unread > 0 ? (unread <= 99 ? unread.ToString(System.Globalization.CultureInfo.InvariantCulture) : "99+") : string.Empty;

    /// <summary>
    /// اختيار مصفّفة السجل باختيار إجابي لا مقصي: لا تُحسم «ما الأهمّ» بترتيب واحد على المجموعة، فهي ليست متجانسة وما يرى ببيانه قد لا يُرى بعدده.
    /// يعيد الزمن قيمته: سجلّ بلا قراءة يبقى حيث كتبه الطرف، لا يُتخيّر له زمن. غير المقروء يُقدَّم على الأحدث حتى لا يُترك جديد هادئ بعد صخب.
    /// </summary>
    public static List<ChangeKey> PickForWindow(IEnumerable<ChangeKey> keys, Func<ChangeKey, bool> isUnread, int max)
    {
        // Keys with no stream are dropped. Duplicates by (Stream, Id) keep their first occurrence
        // in input order, not the newest. Unread keys sort first, then later At, then higher Id,
        // and only max are kept. For example, read E1 at 10:00 and unread D2 at 09:00 with max 1
        // gives D2. A max of 0 or less gives an empty list.
        return keys.Where(k => !k.IsNone).GroupBy(k => (k.Stream, k.Id)).Select(g => g.First())
            .OrderByDescending(isUnread)
            .ThenByDescending(k => k.At)
            .ThenByDescending(k => k.Id)
            .Take(max).ToList();
    }

    /// <summary>شريط «جديد N» في السجل. العدود تقيس ما بعد آخر مشاهدة، لا القديم.</summary>
    public static string NewText(int unread)
        => unread > 0 ? "جديد " + unread.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;

    /// <summary>
    /// ثنائي ما تغيّر في العمود اللاتيني، يستوي فيه الحذف مع المحرّر. خالٍ حين لا حرف فيه فتلتجئ الشاشة إلى العمود الملوّن.
    /// البديل عن التوازن هو نزر بعدّ. مبلغ يُجمَّع بلا صنف ولا آجل ولا المورد منه، فخطّ تحت الظاهر ولا يُنسب له ما لا يقفل.
    /// الفتح «ظاهر ← جديد» ففي المحرّر الظاهر هو بعد التعديل.
    /// </summary>
    public static string Brief(DocumentChange change)
    {
        // A stored BriefText always wins and is only passed through Plain.
        if (!string.IsNullOrWhiteSpace(change.BriefText)) return Plain(change.BriefText);
        // A delete never gets a from/to summary: it shows its NewTotal through
        // DocumentDeleteRules.Money, or nothing when the total is null.
        if (change.IsDelete)
            // الحذف يُعرَض، فإن الحذف دون أن يظهر نسب العمل لمحرّر لا علاقة له به، وفي وقت المشاهدة لا وقت التصليح.
            return change.NewTotal is null ? string.Empty : pos_app.Shared.Services.DocumentDelete.DocumentDeleteRules.Money(change.NewTotal.Value);
        // طريقة الدفع تقف بثنائي من في «البيع التقسيطي». والتاريخ لا ينتقل: مبلغ واحد يُجمّع من أسطر زمنها مختلف.
        if (!string.IsNullOrWhiteSpace(change.BadgeText)
            && FocusBadges.Contains(change.BadgeText))
            return FromTo(change.Summary);
        // This is reached only when BadgeText is not a FocusBadges entry. Both totals must be
        // present and differ, for example 100 and 120 giving "100 ← 120" as formatted by Money.
        // Equal totals fall through to the payment line.
        if (change.OldTotal is decimal oldTotal && change.NewTotal is decimal newTotal
            && oldTotal != newTotal)
            return pos_app.Shared.Services.DocumentDelete.DocumentDeleteRules.Money(oldTotal) + Arrow + pos_app.Shared.Services.DocumentDelete.DocumentDeleteRules.Money(newTotal);
        // وإلا المبلغ غير اللاتيني: الوارد نقداً أو نزرٌ بالزبون لا وسيلة فيه، فيلتقطه قسم المبلغ مما تبقّى.
        return PaymentBrief(change.Lines);
    }

    /// <summary>
    /// القسم من سطر المبلغ الذي جاء مع التغيير، لا بنيته الداخلية. يقف بثنائي من وهو لا يدل على ما جعل السطر يُعدّ في الزماني ولا في النقديات.
    /// دالة عرض وكاشف في آن: السطر يُبنى في واجهاته، ولبنى من غيره تلتقط.
    /// </summary>
    private static string PaymentBrief(IEnumerable<string> lines)
    {
        // Blank lines are removed before DocumentEditPlanner.PaymentLine picks a line, and its
        // result may be null.
        var line = DocumentEditPlanner.PaymentLine(lines.Where(l => !string.IsNullOrWhiteSpace(l)));
        // A null line gives -1. Slicing from cut + 1 keeps the "من " prefix, so FromTo receives
        // text starting with "من ". A match at index 0 or no match returns empty.
        var cut = line?.IndexOf(" من ", StringComparison.Ordinal) ?? -1;
        return cut > 0 ? FromTo(line![(cut + 1)..]) : string.Empty;
    }

    /// <summary>الملخص يطابق الخلاصة، فما هو إلا بيان زماني ما أخذ خلاصته. الشذب يُعمى دون الملخص.</summary>
    public static bool BriefSaysSummary(DocumentChange change)
        => !string.IsNullOrWhiteSpace(change.BriefText) && Plain(change.BriefText) == Plain(change.Summary);

    /// <summary>قسم الفتح من الملخص. يقف بما تلاه من تفصيل. وقف بلا فتح لا شيء.</summary>
    public static string FromTo(string summary)
    {
        // A null summary is treated as empty, and surrounding whitespace is trimmed before any
        // prefix test.
        var text = (summary ?? string.Empty).Trim();
        // Quoted form: "من «X» إلى «Y»". The from part lies between the opening quote and this
        // separator.
        var to = text.IndexOf("» إلى «", StringComparison.Ordinal);
        if (text.StartsWith("من «", StringComparison.Ordinal) && to > 0)
        {
            var after = text[(to + "» إلى «".Length)..];
            // LastIndexOf takes Y up to the last closing quote in the rest. For example, "من «نقد»
            // إلى «آجل» — تفصيل" yields "نقد ← آجل". If no closing quote is found, the unquoted
            // path below is tried.
            var close = after.LastIndexOf('»');
            if (close >= 0)
                return Plain($"{text["من «".Length..to].Trim()}" + Arrow + $"{after[..close].Trim()}");
        }
        // Anything after the first " — " is detail and is cut before the unquoted form is parsed.
        var cut = text.IndexOf(" — ", StringComparison.Ordinal);
        if (cut >= 0) text = text[..cut];
        to = text.IndexOf(" إلى ", StringComparison.Ordinal);
        // Unquoted form: "من X إلى Y", with each side passed through Bare. For example, "من (نقد)
        // إلى آجل" gives "نقد ← آجل".
        if (text.StartsWith("من ", StringComparison.Ordinal) && to > 0)
            return Plain($"{Bare(text["من ".Length..to])}" + Arrow + $"{Bare(text[(to + " إلى ".Length)..])}");
        // Text without a from/to shape is returned cleaned and shortened to before its detail.
        return Plain(text);
    }

    private static string Bare(string part)
    {
        part = part.Trim();
        // Exactly one matching outer pair, « » or ( ), is removed, and only when the part has at
        // least two characters. && binds tighter than ||, so each pair is checked on its own.
        if (part.Length >= 2 && (part[0] == '«' && part[^1] == '»' || part[0] == '(' && part[^1] == ')'))
            part = part[1..^1].Trim();
        return part;
    }

    /// <summary>الخزن المتصلة وتحالفات الموظفين والتنبيهات.</summary>
    public static IReadOnlyList<string> AreaLabels(DocumentChange change)
        => Ordered(change.AreaLabels.Count > 0 ? change.AreaLabels : change.Areas.Select(LabelOf));

    /// <summary>يجمع ما يخصّ الخدمات المصرفية. يُبنى من مسارات التغيير لا من السجل، فبدونها يسلم محرّر الحركة نفسه وحدود المحفظة مرتين ولا يصل تعريف واحد ولا تنبيه.</summary>
    public static bool TouchesBanking(DocumentChange change)
        => change.IsDelete ? change.AreaLabels.Contains(BankingLabel)
                           : change.Areas.Any(a => a.Area == "banking");

    /// <summary>تُربط الشارة بالخلاصة بذيلها، لا بمكانها: في الظافر يُعرَض الجديد لا القديم.</summary>
    public static List<string> Ordered(IEnumerable<string> labels)
        => labels.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => Plain(l).Trim()).Distinct(StringComparer.Ordinal)
            .OrderBy(l => { var i = Array.IndexOf(LabelOrder, l); return i < 0 ? LabelOrder.Length : i; }).ToList();

    /// <summary>
    /// خزانة مستقلة عن القائمة. لا يُقال عنها «الخزن» انجرارا على حصر يتحالف فيه مرتبوها: الطرف يتحالف في خزينة الصانع أيضا، فيُفرّع عنها.
    /// <para>بادج يأتي من مسار التغيير يُؤخذ كما هو. بصمة يطابق الفتح سطرا فستره فتطابقا ما كتبته المحاسبة. والمشتقة بقي يُضع منها ما هو ستر مكتوب: هدية البيع بلا زبون، وسداد الدين.</para>
    /// </summary>
    public static string LabelOf(AreaEffect area)
    {
        // A null area or null text yields an empty label.
        var t = area?.Text ?? string.Empty;
        // السداد الإداري الذي لم تتغير قيمته سطر بصمة لا يُغيّر شيئاً، فلا تُنقل الشارة به إلى عملية لم تمسّ الخزينة.
        if (t.EndsWith(": لم تتغيّر", StringComparison.Ordinal) || t.EndsWith(": لم يتغيّر", StringComparison.Ordinal)) return string.Empty;
        var colon = t.IndexOf(':');
        // The label is the text before the first colon. A colon at index 0, or no colon at all,
        // keeps the whole text.
        var label = colon > 0 ? t[..colon] : t;
        // «خزينة الصانع «س»» أو «خزينة موظف الشاشة «س»»: عينها خلف القوسين لا يدخل اسمها.
        var quote = label.IndexOf(" «", StringComparison.Ordinal);
        // A quoted name after " «" is cut off, so "X «Y»: 5 ← 7" gives "X".
        return (quote > 0 ? label[..quote] : label).Trim();
    }

    /// <summary>
    /// Each non-blank line adds at most one label, and the first matching prefix wins. Duplicates
    /// are kept here, while Ordered removes them. A null sequence gives an empty list.
    /// </summary>
    public static List<string> LabelsFromLines(IEnumerable<string> lines)
    {
        var labels = new List<string>();
        foreach (var line in lines ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            if (line.StartsWith("المخزون: ", StringComparison.Ordinal)) labels.Add(StockLabel);
            else if (line.StartsWith("دين الزبون ", StringComparison.Ordinal)) labels.Add(CustomerLabel);
            else if (line.StartsWith("دينك للمورد ", StringComparison.Ordinal) || line.StartsWith("دين المورد ", StringComparison.Ordinal)) labels.Add(SupplierLabel);
            // «لم تتغيّر» لا أثر فيشمل الخزانة وإلا علم على سجل لم يمسّها.
            else if (!line.EndsWith(": لم تتغيّر", StringComparison.Ordinal) && DocumentEditPlanner.IsAreaLine(line)) labels.Add(DrawerLabel);
        }
        // Labels come back in line order, not in LabelOrder.
        return labels;
    }

    /// <summary>
    /// The rank used by Ordered. Unknown labels sort after all of these, and because OrderBy is
    /// stable they keep their input order among themselves.
    /// </summary>
    private static readonly string[] LabelOrder =
        [DrawerLabel, BankingLabel, CustomerLabel, SupplierLabel, StockLabel];

    /// <summary>البادجات التي تصف ورقتها هدف الفتح، فقسم الفتح في سطرها ما أخذ خلاصته.</summary>
    private static readonly string[] FocusBadges = ["طريقة الدفع", "التاريخ", "الزبون", "المورد"];

    /// <summary>
    /// Compares the before and after snapshots and adds labels in the fixed order drawer, supplier,
    /// stock. A missing snapshot gives an empty list.
    /// </summary>
    public static List<string> LabelsFromPurchase(pos_app.Shared.Services.PurchaseEdit.PurchaseEditRecord record)
    {
        var labels = new List<string>();
        var before = record.Before;
        var after = record.After;
        if (before == null || after == null) return labels;
        // Drawer cash is compared as PurchaseEditPlanner.DrawerOut computes it from the normalized
        // payment method, the total and the cash. A change in the total alone therefore counts
        // only if it changes that amount.
        if (CashOf(before) != CashOf(after)) labels.Add(DrawerLabel);
        // The supplier label also appears when the record has MovedToSupplier, even if Credit is
        // unchanged.
        if (before.Credit != after.Credit || record.MovedToSupplier != null) labels.Add(SupplierLabel);
        if (!SameUnits(before, after)) labels.Add(StockLabel);
        return labels;
    }

    private static decimal CashOf(pos_app.Shared.Services.PurchaseEdit.PurchaseSnapshot s)
        => pos_app.Shared.Services.PurchaseEdit.PurchaseEditPlanner.DrawerOut(
            pos_app.Shared.Services.PurchaseEdit.PurchaseEditPlanner.NormalizeMethod(s.PaymentMethod), s.Total, s.Cash);

    private static bool SameUnits(pos_app.Shared.Services.PurchaseEdit.PurchaseSnapshot before,
                                  pos_app.Shared.Services.PurchaseEdit.PurchaseSnapshot after)
    {
        // Base units per product are the sum of Quantity × max(1, PackagingUnits), so zero or
        // negative packaging counts as 1. For example, 3×12 plus 1×0 for the same product gives
        // 37.
        Dictionary<int, decimal> Units(pos_app.Shared.Services.PurchaseEdit.PurchaseSnapshot s)
            => s.Lines.GroupBy(l => l.ProductId)
                .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity * Math.Max(1, l.PackagingUnits)));
        var a = Units(before);
        var b = Units(after);
        // Both maps need the same product set and equal decimal sums, so 1.0 and 1.00 compare as
        // equal.
        return a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var q) && q == kv.Value);
    }
}
