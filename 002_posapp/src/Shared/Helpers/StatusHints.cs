/*
 * Builds Arabic explanation cards, each with a title, labelled rows, a note and advice, for an
 * item's status text and for the category filter tiles, plus a one-line sentence for an item's
 * purchase rank. Card switches on the status text. Most cases fill rows straight from StatusFacts,
 * while the proven statuses share WithPulse. The running-low case takes WithPulse's rows and
 * inserts cover rows into them. Day gaps are measured against a today value cut to midnight, so a
 * caller can pass a fixed day. Small helpers format amounts, quantities and Arabic counted nouns,
 * and negative numbers get direction marks so their sign stays in place inside right-to-left text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pos_app.Models;

namespace pos_app.Shared.Helpers;

/// <summary>
/// النصوص الموحّدة لكل أحكام الأصناف — لا يصوغ جملها مسارٌ في شاشةٍ بعينها.
/// </summary>
public static class StatusHints
{
    /// <summary>
    /// Invariant culture keeps Latin digits, a '.' decimal point and ',' group separators on every
    /// machine, and keeps the Gregorian calendar in Date.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    // يغلق أطراف النصوص المختلطة العربية/اللاتينية: أرقامٌ مثل «90 يوماً»
    // محايدةُ الاتجاه تتبع الحرف الأخير.
    internal const string Lrm = "\u200E";

    /// <summary>مبلغٌ بخانتين عشريتين، والسالب يُغلَّف بعلامتَي اتجاه.</summary>
    /// <remarks>
    /// قيمةٌ غير صفرية تصغُر عن 0.005 تُكتب «أقلّ من 0.01» لئلا تظهر 0.00.
    /// </remarks>
    internal static string Amount(double v)
    {
        // Example: 0.003 gives the "less than 0.01" text and -0.003 gives the loss wording. Exact
        // zero skips this branch and prints "0.00". From 0.005 upward, N2 rounds normally, so
        // 0.005 prints as 0.01.
        if (v != 0 && Math.Abs(v) < 0.005)
        {
            return v > 0 ? "أقلّ من 0.01" : "خسارةٌ أقلّ من 0.01";
        }
        var text = v.ToString("N2", Inv);
        // Only negatives are wrapped, so the minus sign stays attached to its digits in
        // right-to-left text. Positive amounts carry no marks.
        return v < 0 ? $"{Lrm}{text}{Lrm}" : text;
    }

    /// <summary>
    /// Percentages are always wrapped, whatever their sign, so the % sign stays beside its number.
    /// </summary>
    internal static string Percent(int pct) => $"{Lrm}{pct.ToString(Inv)}%{Lrm}";


    /// <summary>
    /// The decimal is cast to double, so the same small-value rule and negative wrapping apply to
    /// decimal amounts.
    /// </summary>
    internal static string Amount(decimal v) => Amount((double)v);

    private static string Dinar(double v) => $"{Amount(v)} دينار";
    private static string Dinar(decimal v) => $"{Amount(v)} دينار";
    private static string PerDay(double v) => $"{Amount(v)} دينار يومياً";
    /// <summary>
    /// Prices do not go through Amount: the sale price always shows two decimals and the purchase
    /// price three, with no small-value wording and no direction marks.
    /// </summary>
    private static string SalePrice(decimal v) => v.ToString("N2", Inv);
    private static string PurchasePrice(decimal v) => v.ToString("N3", Inv);
    /// <summary>كميةٌ للعرض، والسالبة تُغلَّف بعلامتَي اتجاه.</summary>
    internal static string Qty(double q) => q < 0 ? $"{Lrm}{QuantityDisplay.Text(q)}{Lrm}" : QuantityDisplay.Text(q);

    private static string Date(DateTime d) => d.ToString("yyyy-MM-dd", Inv);

    /// <summary>مدّة التغطية بالأيام.</summary>
    internal static string Cover(double coverDays) => double.IsPositiveInfinity(coverDays)
        ? "بلا حدّ"
        : coverDays < 1
            ? "أقلّ من يوم"
            : Days((int)Math.Floor(coverDays));

    /// <summary>«يوم / يومين / ن أيام / ن يوماً» في الرسالة العربية.</summary>
    internal static string Days(int n, bool afterPreposition = false)
    {
        // One and two have their own words. afterPreposition picks the dual form used after a
        // preposition, "يومين" instead of "يومان".
        if (n == 1) return "يوم واحد";
        if (n == 2) return afterPreposition ? "يومين" : "يومان";
        // The noun form follows the last two digits of the absolute value. 0, 100, 101 and 102
        // take the singular, 3 to 10 and 105 take the plural, and 11 to 99, such as 30 or 90, take
        // the accusative singular "يوماً".
        var r = Math.Abs(n) % 100;
        if (r <= 2) return $"{n} يوم";
        return r <= 10 ? $"{n} أيام" : $"{n} يوماً";
    }

    // عدد الأصناف بالأرقام اللاتينية بفاصلة آلاف.
    internal static string Items(int n)
    {
        // Same noun rule as Days, but numbers of three digits or more get thousands separators.
        // Example: 1500 has remainder 0 and gives "1,500 صنف", and 12 gives "12 صنفاً".
        if (n == 1) return "صنفٌ واحد";
        if (n == 2) return "صنفان";
        var r = Math.Abs(n) % 100;
        var w = n.ToString("N0", Inv);
        if (r <= 2) return $"{w} صنف";
        return r <= 10 ? $"{w} أصناف" : $"{w} صنفاً";
    }

    //مصطلح واحد للأمس: الأيام 0-1 تظهر أمس/اليوم، ما بعدها «قبل N يوماً».
    private static string Ago(int days) =>
        days <= 0 ? "اليوم" :
        days == 1 ? "أمس" :
        $"قبل {Days(days, true)}";

    /// <summary>بطاقة شرح حكم الصنف.</summary>
    public static StatusCard Card(string statusKind, StatusFacts f, double availableDays)
        => Card(statusKind, f, availableDays, DateTime.Now.Date);

    /// <summary>
    /// today is cut to its date first, so the time of day never changes a day count. A fixed today
    /// makes the output repeatable for a given set of facts.
    /// </summary>
    public static StatusCard Card(string statusKind, StatusFacts f, double availableDays, DateTime today)
    {
        today = today.Date;
        // Days from the last sale's date to today, e.g. 3 for a sale three days ago. It is
        // int.MaxValue when there is no last sale, so the كتالوج and راكد cases check LastSale
        // before showing it.
        var liveDays = f.LastSale is { } ls ? (today - ls.Date).Days : int.MaxValue;
        var rows = new List<StatusCardRow>();

        // Any status text not listed below returns StatusCard.Empty.
        switch (statusKind)
        {
            case "خسارة":
                // When the prices themselves make every sale a loss, the card shows the two prices
                // and returns early. Otherwise it explains the loss through recent profit and sale
                // days.
                if (ProductStatusRule.IsPricedForLoss(f.SalePrice, f.PurchasePrice))
                {
                    rows.Add(new StatusCardRow("سعر البيع", SalePrice(f.SalePrice), true));
                    rows.Add(new StatusCardRow("سعر الشراء", PurchasePrice(f.PurchasePrice), false));
                    return new StatusCard { Status = statusKind, Title = "سعر بيعه لا يزيد على سعر شرائه", Rows = rows, Advice = "صحّح سعر البيع قبل أيّ شراء" };
                }
                rows.Add(new StatusCardRow("ربحه", Dinar(f.ProfitRecent), true));
                rows.Add(new StatusCardRow("أيام بيعه", Days(f.SaleDaysRecent), false));
                return new StatusCard { Status = statusKind, Title = "يُباع بخسارة", Rows = rows, Note = "عن آخر 90 يوماً", Advice = "لا تشترِه ولا تعتمد ترتيبه حتى يُصحَّح سعره" };
            case "تجربة":
                // Trial age counts from the last purchase. With no purchase it is 0, so the full
                // 30 days remain. Example: bought 12 days ago leaves 18, and 40 days ago clamps to
                // 0.
                var tryDays = f.LastPurchase is { } lp ? (today - lp.Date).Days : 0;
                rows.Add(new StatusCardRow("اشتُري", f.LastPurchase is { } lpd ? $"{Ago(tryDays)} · {Date(lpd.Date)}" : "—", false));
                // The gap row needs both a last sale and a last purchase. It counts the days from
                // the sale to the purchase. If either date is missing, the row says the item was
                // not sold in the last two years.
                rows.Add(f.LastSale is { } ls2 && f.LastPurchase is { } lp2
                    ? new StatusCardRow("غاب قبل الشراء", Days((lp2.Date - ls2.Date).Days), false)
                    : new StatusCardRow("قبل الشراء", "لم يُبع في آخر سنتين", false));
                var leftToTry = 30 - tryDays;
                rows.Add(new StatusCardRow("مدة التجربة", $"{Days(30)} — بقي منها {Days(Math.Max(leftToTry, 0))}", false));
                return new StatusCard { Status = statusKind, Title = "اشتُري من جديدٍ بعد غيابٍ — في مهلة تجربة", Rows = rows, Advice = "إن باع صار «للبيع»، وإن انتهت المهلة بلا بيعٍ عاد إلى حكمه القديم" };
            case "غالباً نافد":
                // With a last sale, the silence is measured to ReferenceDay(f.AsOf, today) rather
                // than to today. Without one it falls back to liveDays.
                var stockThreshold = ProductStatusRule.SilenceThresholdDays(f.SaleDaysRecent, f.FirstSaleRecent, f.LastSale);
                var stockAway = f.LastSale is { } stockLast
                    ? (ProductStatusRule.ReferenceDay(f.AsOf, today) - stockLast.Date).Days
                    : liveDays;
                rows.Add(new StatusCardRow("الرصيد المسجَّل", Qty(f.Quantity), false));
                rows.Add(new StatusCardRow("صامتٌ منذ", Days(stockAway), true));
                rows.Add(new StatusCardRow("أطول صمتٍ معتادٍ له", Days(stockThreshold), false));
                rows.Add(new StatusCardRow("أيام البيع", Days(f.SaleDaysRecent), false));
                return new StatusCard { Status = statusKind, Title = "رصيدُه مسجَّل لكنه صمت أطول من عادته", Rows = rows, Note = "أيام البيع عن آخر 90 يوماً", Advice = "غالباً نافد: تحقّق من الرف — إن نفد فاشترِه، وإن وجدته فعُدّه في الجرد" };
            case "سينفد قريباً":
                // Starts from the pulse card's rows, then inserts the cover and purchase-round
                // rows just before the first daily-profit or sale-days row. If neither label
                // exists, they go at the end.
                var nearCard = WithPulse(statusKind, f, availableDays, today, false);
                var nearRows = new List<StatusCardRow>(nearCard.Rows);
                var nearAt = nearRows.FindIndex(r => r.Label == "ربحه اليومي" || r.Label == "أيام البيع");
                if (nearAt < 0) nearAt = nearRows.Count;
                nearRows.Insert(nearAt, new StatusCardRow("يغطيني", Cover(f.CoverDays), true));
                nearRows.Insert(nearAt + 1, new StatusCardRow("جولة الشراء", $"كل {Days(7)}", false));
                // True when returns and damages ate all recent profit, e.g. profit 20 and
                // deductions 25. The advice then adds a warning about waste.
                var burnish = f.DeductedRecent > 0 && f.ProfitRecent - f.DeductedRecent <= 0;
                // The pulse card's note is empty on its no-sales path, so that length check picks
                // the separate cover note.
                return new StatusCard { Status = statusKind, Title = "أثبت جدواه ورصيده لا يكفي حتى جولة الشراء", Rows = nearRows, Note = nearCard.Note.Length > 0 ? $"{nearCard.Note}، والتغطية بمعدّل سحبها" : "التغطية بمعدّل سحب آخر 90 يوماً", Advice = burnish ? "سينفد قبل الجولة القادمة — اشترِه، وقلّل الفاقد: مرتجعاته وتوالفه أكلت ربح بيعه" : "سينفد قبل الجولة القادمة — اشترِه في هذه الجولة" };
            case "منسيّ":
                rows.Add(new StatusCardRow("ربحه", Dinar(f.ProfitAll), false));
                rows.Add(new StatusCardRow("أيام بيعه", Days(f.SaleDaysAll), false));
                rows.Add(new StatusCardRow("غائب منذ", Days(liveDays), true));
                rows.Add(new StatusCardRow("الرصيد الآن", Qty(f.Quantity), false));
                return new StatusCard { Status = statusKind, Title = "أثبت جدواه يوماً ثم غاب", Rows = rows, Note = "الربح وأيام البيع عن آخر سنتين", Advice = "يستحقّ تجربةً جديدةً بحذر — كميةٌ صغيرةٌ تكفي" };
            case "جديد":
                // The age reference comes from ProductStatusRule.AgeReference. With no reference,
                // age is 0, and a reference date after today is clamped to 0.
                var age = ProductStatusRule.AgeReference(f.CreatedAt, f.FirstSaleAll) is { } ar
                    ? Math.Max(0, (today - ar.Date).Days)
                    : 0;
                // The remaining wait never shows zero. Example: age 10 leaves 20 days, and age 35
                // still shows 1.
                var left = Math.Max(1, 30 - age);
                rows.Add(new StatusCardRow("في المحل منذ", age <= 0 ? "اليوم" : Days(age, true), false));
                rows.Add(new StatusCardRow("يُحكم عليه بعد", Days(left, true), false));
                rows.Add(new StatusCardRow("أيام البيع", f.SaleDaysAll > 0 ? Days(f.SaleDaysAll) : "لم يُبع بعد", false));
                return new StatusCard { Status = statusKind, Title = "صنفٌ جديدٌ في مهلة التجربة", Rows = rows, Advice = "انتظر: إن باع بربحٍ صار «للبيع» فوراً" };
            case "كتالوج":
                rows.Add(new StatusCardRow("الرصيد الآن", Qty(f.Quantity), false));
                if (f.LastSale is not null) rows.Add(new StatusCardRow("آخر بيعة", Ago(liveDays), false));
                return new StatusCard { Status = statusKind, Title = "بلا رصيدٍ ولم يُثبت جدواه", Rows = rows, Advice = "لا حكم عليه — سطرٌ في الكتالوج متاحٌ للجلب متى أردت" };
            case "راكد":
                rows.Add(new StatusCardRow("الرصيد الآن", Qty(f.Quantity), false));
                // The stock value row appears only when both price and quantity are positive.
                // Example: 12 units at 1.250 give 15.00.
                if (f.PurchasePrice > 0 && f.Quantity > 0)
                    // قيمةُ ما فيه بسعر الشراء.
                    rows.Add(new StatusCardRow("قيمته بسعر الشراء", Dinar((decimal)f.Quantity * f.PurchasePrice), false));
                // With a last sale, the card shows year sale days and the last sale. Without one
                // it shows a single highlighted "no sales" row. The note about the year appears
                // only when sold with year sale days above 0.
                if (f.LastSale is { } lsSold)
                {
                    rows.Add(new StatusCardRow("أيام البيع", f.SaleDaysYear > 0 ? Days(f.SaleDaysYear) : "لم يُبع في آخر سنة", false));
                    rows.Add(new StatusCardRow("آخر بيعة", Ago(liveDays), true));
                }
                else rows.Add(new StatusCardRow("المبيعات", "لم يُبع في آخر سنتين", true));
                return new StatusCard
                {
                    Status = statusKind,
                    Title = "له رصيدٌ ولم يُثبت جدواه — مالٌ متجمّد",
                    Rows = rows,
                    Note = f.LastSale is not null && f.SaleDaysYear > 0 ? "أيام البيع عن آخر سنة" : string.Empty,
                    Advice = "لا تشترِ منه — حرّكه بخصمٍ أو أرجعه للمورّد",
                };
            // ناقص and نشط share WithPulse. The shortage flag alone changes the title, the advice
            // and the highlight on the stock row.
            case "ناقص":
                return WithPulse(statusKind, f, availableDays, today, true);
            case "نشط":
                return WithPulse(statusKind, f, availableDays, today, false);
            default:
                return StatusCard.Empty;
        }
    }

    /// <summary>الحكم الذي أثبت جدواه: رصيدٌ وحدٌّ ونبضٌ، فرقُهما النصّ والتوصية.</summary>
    private static StatusCard WithPulse(string statusKind, StatusFacts f, double availableDays, DateTime today, bool shortage)
    {
        // The stock row is highlighted only on a shortage card whose quantity is zero or below.
        var rows = new List<StatusCardRow>
        {
            new("الرصيد الآن", Qty(f.Quantity), shortage && f.Quantity <= 0),
        };
        // The minimum-quantity row appears only when a minimum is set and above zero.
        if (f.MinimumQuantity is { } min && min > 0) rows.Add(new StatusCardRow("الحدّ الأدنى", Qty(min), false));

        // A shaky shortage is a shortage item that ProductStatusRule.IsPromisingOut accepts but
        // IsProven rejects. It switches the title and advice to a small trial purchase.
        var shakyShortage = shortage && ProductStatusRule.IsPromisingOut(f) && !ProductStatusRule.IsProven(f.ProfitYear, f.DailyProfit, f.SaleDaysYear, f.LastSale, today);
        // Titles are checked in order: not a shortage, then shaky, then out of stock (quantity
        // zero or below), and otherwise reached the minimum.
        var title = !shortage ? "أثبت جدواه ورصيده كافٍ"
            : shakyShortage ? $"واعدٌ باع {Days(f.SaleDaysRecent)} ثم نفد قبل أن يُثبت جدواه"
            : f.Quantity <= 0 ? "أثبت جدواه ونفد رصيده"
            : "أثبت جدواه وبلغ رصيده الحدّ الأدنى";
        var advice = shakyShortage ? "يستحق شراءً تجريبياً — كميةٌ صغيرة تكفي"
            : shortage ? "يستحق الشراء الآن"
            : "رصيده كافٍ — لا يحتاج شراءً الآن";
        //لا يُعرض الربح ولا التوقّع حيث لا أيام بيع.
        if (f.SaleDaysRecent <= 0 || availableDays <= 0)
        {
            rows.Add(new StatusCardRow("أيام البيع", "لم يُبع في آخر 90 يوماً", false));
            if (f.LastSale is { } ls)
                rows.Add(new StatusCardRow("آخر بيعة", Date(ls), false));
            // This empty note is what the running-low case in Card tests to choose its own note.
            return new StatusCard { Status = statusKind, Title = title, Rows = rows, Note = string.Empty, Advice = advice };
        }

        // Available days are rounded for display only. Example: 9 sale days over 44.6 available
        // days reads "9 من 45 يوماً".
        var days = (int)Math.Round(availableDays);
        rows.Add(new StatusCardRow("ربحه اليومي", Dinar(f.DailyProfit), f.DailyProfit <= 0));
        rows.Add(new StatusCardRow("أيام البيع", $"{f.SaleDaysRecent} من {Days(days)} على الرف", false));
        // With no last sale the silence is 0. The last-sale row appears only after seven or more
        // silent days, measured to the reference day.
        var pulseLastAway = f.LastSale is { } pl ? (ProductStatusRule.ReferenceDay(f.AsOf, today) - pl.Date).Days : 0;
        if (pulseLastAway >= 7)
            rows.Add(new StatusCardRow("آخر بيعة", $"قبل {Days(pulseLastAway, afterPreposition: true)}", false));
        var monetarysNote = "الربح وأيام البيع عن آخر 90 يوماً";
        // When deductions reach or pass recent profit, the card adds the gross-profit row and
        // replaces the advice, even the shaky-shortage advice. A shortage card keeps a buy prefix
        // in front of it.
        if (f.DeductedRecent > 0)
        {
            var eaten = f.ProfitRecent - f.DeductedRecent <= 0;
            rows.Add(new StatusCardRow("مرتجعات وتوالف", Dinar(f.DeductedRecent), eaten));
            if (eaten)
            {
                rows.Add(new StatusCardRow("ربح بيعه قبل خصمها", Dinar(f.ProfitRecent), false));
                advice = (shortage ? "يستحق الشراء — و" : "") + "قلّل الفاقد: مرتجعاته وتوالفه أكلت ربح بيعه";
            }
            monetarysNote = "عن آخر 90 يوماً، والربح اليومي بعد خصم المرتجعات والتوالف";
        }
        return new StatusCard { Status = statusKind, Title = title, Rows = rows, Note = monetarysNote, Advice = advice };
    }

    /// <summary>يضيف صفوف الربح المتوقّع إلى البطاقة.</summary>
    public static StatusCard WithExpectation(StatusCard card, double expectedDailyProfit, double score, int shelfDays)
    {
        // The card comes back unchanged when the expected profit is zero or below, or the card is
        // empty.
        if (expectedDailyProfit <= 0 || card.IsEmpty) return card;
        var rows = new List<StatusCardRow> { new("ربحه المتوقّع", PerDay(expectedDailyProfit), false) };
        // An item not yet on the shelf gets a "not entered yet" row, and the ranking score row is
        // left out.
        if (shelfDays <= 0)
        {
            rows.Add(new StatusCardRow("على الرف", "لم يدخل بعد", false));
        }
        else
        {
            rows.Add(new StatusCardRow("أيامه على الرف", Days(shelfDays), false));
            rows.Add(new StatusCardRow("ترتيبه في «مدير المشتريات»", PerDay(score), false));
        }
        // The expectation rows are passed to the card's own WithExpectation, which builds the
        // returned card.
        return card.WithExpectation(rows);
    }

    /// <summary>نصّ بطاقة الحكم.</summary>
    public static string Describe(string statusKind, StatusFacts f, double availableDays) => Card(statusKind, f, availableDays).Text;

    /// <summary>
    /// شارح الصفّ: الشارة (المفعّلة هي «واعد») والرتبة في جدول المشتريات.
    /// </summary>
    public static string DescribeRank(int rank, bool promising, StatusFacts f, double availableDays, double regularity)
    {
        // A positive rank gives the ranked sentence. Otherwise a promising item gets the promising
        // sentence, and any other item gets an empty string.
        if (rank > 0)
        {
            // Regularity is a fraction turned into a whole percent, e.g. 0.456 gives 46.
            var regPct = Math.Round(regularity * 100);
            return $"رتبته {rank} بين كل أصناف المحل — ربح/يوم على {N(availableDays)} يوم توفّر = {N(f.DailyProfit)} د، انتظامه {regPct}% ({f.SaleDaysRecent} أيام بيع)";
        }
        return promising ? $"واعد: باع {f.SaleDaysRecent} أيام من {N(availableDays)} بربح {N(f.DailyProfit)} د/يوم" : string.Empty;
    }

    /// <summary>
    /// Shows up to two decimals and drops trailing zeros: 12.50 gives "12.5" and 3 gives "3".
    /// </summary>
    private static string N(double v) => v.ToString("0.##", Inv);

    /// <summary>بطاقة شرح بطاقة تصفيةٍ من بطاقات الأحكام (الكل/نشط/جديد/ناقص/راكد/منسيّ/خسارة).</summary>
    public static StatusCard FilterCard(string filter, StatusCounts c)
    {
        var rows = new List<StatusCardRow>();

        // السطران المشتركان: العدد ونسبته.
        void Share(int n, int pct)
        {
            // Share reads c.Judged with no null check, so every call below sits inside a c is not
            // null test.
            rows.Add(new StatusCardRow("الأصناف", $"{Items(n)} من {c.Judged.ToString("N0", Inv)} محكوماً", false));
            // The share row is skipped when nothing is judged, so no percentage is shown over a
            // zero total.
            if (c.Judged > 0) rows.Add(new StatusCardRow("نسبتها", StatusHints.Percent(pct), false));
        }

        // الكل, خسارة and كتالوج show plain counts without Share, so these cards carry no
        // percentage.
        switch (filter)
        {
            case "الكل":
                if (c is not null)
                {
                    rows.Add(new StatusCardRow("الأصناف النشطة", Items(c.Total), false));
                    // The catalogue sub-count row and its note appear only when there are
                    // catalogue items.
                    if (c.Catalog > 0) rows.Add(new StatusCardRow("منها «كتالوج»", Items(c.Catalog), false));
                }
                return new StatusCard { Status = filter, Title = "كل الأصناف النشطة", Rows = rows,
                    Note = (c is not null && c.Catalog > 0)
                        ? "«كتالوج» بلا رصيدٍ ولا حكم — خارج النسب، متاحٌ للجلب"
                        : string.Empty,
                    Action = "اضغط لعرض الكل" };
            case "نشط":
                if (c is not null)
                {
                    Share(c.Alive, c.AlivePct);
                    // «تجربة» تندرج تحت النشط.
                    if (c.Trial > 0) rows.Add(new StatusCardRow("منها في «تجربة»", Items(c.Trial), false));
                }
                return Filter(filter, "أثبت جدواه ورصيده كافٍ", rows, c is not null && c.Trial > 0 ? "«تجربة» = اشتُري من جديد بعد غياب" : "", "");
            case "جديد":
                if (c is not null) Share(c.New, c.NewPct);
                return Filter(filter, $"أُضيف خلال آخر {Days(30)} وما زال في مهلة التجربة", rows, "", "");
            case "ناقص":
                if (c is not null)
                {
                    Share(c.Shortage, c.ShortagePct);
                    if (c.ProbablyOut > 0) rows.Add(new StatusCardRow("منها «غالباً نافد»", Items(c.ProbablyOut), false));
                    if (c.RunningOut > 0) rows.Add(new StatusCardRow("منها «سينفد قريباً»", Items(c.RunningOut), false));
                }
                // The note joins only the non-empty explanations with a middle dot. It is empty
                // when neither sub-count is positive.
                return Filter(filter, "أثبت جدواه ونفد رصيده أو بلغ حدّه أو لا يكفي حتى جولة الشراء", rows,
                    string.Join(" · ", new[]
                    {
                        (c is not null && c.ProbablyOut > 0) ? "«غالباً نافد» = رصيدٌ مسجَّل وصمتٌ يقول نفد — تحقّق من الرف" : "",
                        (c is not null && c.RunningOut > 0) ? "«سينفد قريباً» = فوق حدّه لكنه ينفد قبل الجولة" : "",
                    }.Where(s => s.Length > 0)), "هذا ما يستحق الشراء");
            case "راكد":
                if (c is not null) Share(c.Stagnant, c.StagnantPct);
                return Filter(filter, "له رصيدٌ ولم يُثبت جدواه — مالٌ متجمّد", rows, "", "يستحق قراراً: خصمٌ يحرّكه أو إرجاعٌ للمورد");
            case "منسيّ":
                if (c is not null) Share(c.Forgotten, c.ForgottenPct);
                return Filter(filter, $"أثبت جدواه يوماً ثم غاب {Days(60)} فأكثر ورصيده لا يُعتدّ به", rows, "مرتَّبةٌ بمعدّل ربحها أيام حياتها", "يستحق تجربةً جديدة بحذر");
            case "خسارة":
                if (c is not null) rows.Add(new StatusCardRow("الأصناف", Items(c.Loss), false));
                return Filter(filter, "يُباع بخسارة أو سعر بيعه لا يزيد على سعر الشراء", rows, "", "صحّح السعر قبل أي شراء");
            case "كتالوج":
                if (c is not null)
                {
                    rows.Add(new StatusCardRow("الأصناف", Items(c.Catalog), false));
                }
                return Filter(filter, "بطاقةٌ بلا رصيدٍ ولم تُثبت جدواها — لا حكم عليها", rows, "خارج النسب: لا بضاعة يُحكم عليها", "سطرٌ في الكتالوج متاحٌ للجلب متى أردت");
            default:
                return StatusCard.Empty;
        }

        // Every filter card built here gets the same "press to view" action. The الكل card sets
        // its own action text instead.
        StatusCard Filter(string status, string title, List<StatusCardRow> rowsIn, string note, string advice) => new()
        {
            Status = status, Title = title, Rows = rowsIn, Note = note, Advice = advice, Action = "اضغط لعرضها",
        };
    }
}
