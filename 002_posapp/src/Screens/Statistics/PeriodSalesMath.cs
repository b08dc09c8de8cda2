/*
 * Turns hourly sales cells into the data for a period-sales chart: totals, tiles, bars with their
 * fill, tone and tooltip text, and an optional trend against an earlier window. WithProfit folds
 * sales, costs and returns into one cell per day and hour. Build then filters cells to the chosen
 * range, sums them per day, picks the days to average over, and hands off to one of four bar
 * builders by view kind. Every builder ends in Finish, which fills the shared bar and average
 * fields. ApplyTrend runs last because it rewrites the total tile. All state travels in the
 * PeriodSalesResult argument; the class holds only constant text tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using pos_app.Models;

namespace pos_app.Screens.Statistics;

/// <summary>
/// حساب قسم «المبيعات خلال فترة» — حساب بحت، بلا واجهة المستخدم.
/// 
/// التجميع: المخزن الموحَّد GetSalesByHour يُفرز بالمنطقة الزمنية المحلية (setup.fromTimeZone)، فيُعاد تجميعه يومياً أو شهرياً أو سنوياً، ويبقى صافي المعالم Amount = Σ Bucket.
/// 
/// المتوسطات تُحسب على أيامٍ اكتملت مبيعاتها حتى اللحظة؛ يومُ اليوم الجاري لا يزال ينمو ولا يُدخَل في المتوسط.
/// </summary>
public static class PeriodSalesMath
{
    /// <summary>النصّ عن فترةٍ بلا مبيعات إطلاقاً.</summary>
    public const string EmptyMessage = "لا توجد مبيعات في هذه الفترة";

    /// <summary>الحدّ الأدنى للارتفاع كنسبةٍ من أعلى عمود — وإلا بقي الجدولُ نفسُه دون وحدةِ تعريف.</summary>
    internal const double MinBarFill = 0.03;

    /// <summary>أدنى طول منطوق يبقى قبل اسم المعلم إن توافر — بأقلّ من هذا يركب الرقم على المعلم والسهم ولا يُقرأ.</summary>
    internal const double ProfitLabelRoom = 0.06;

    /// <summary>
    /// متوسط الساعة — الفترة مجمَّعةٌ أصلاً بالساعات فلا نُصغِّر شيئاً؛ يُقيَّد بوسم «متوسط الساعة» عند أكثر من يوم.
    /// 
    /// الإغلاق المسجَّل بالمخزن الموحَّد: متوسط كل ساعة يُقسَم على عدد أيام الفترة دائماً — ساعةٌ دون مبيعةٍ يومها تُحسَب صفراً في المجموع فيُخفِضها المتوسط؛ وهذا ما يُقاس لا يُلغى.
    /// </summary>
    private static void BuildDailyAverage(PeriodSalesResult r, List<SalesHourCell> cells, List<DateTime> basis)
    {
        // Cells are kept only for basis days, so a still-growing today and days with no positive
        // total never reach the hour sums.
        var days = new HashSet<DateTime>(basis);
        var basisDays = basis.Count;
        // Indexed by hour 0–23; each slot accumulates amount, invoices and profit across all basis
        // days.
        var totals = new (decimal Amount, int Invoices, decimal Profit)[24];
        var soldDays = new int[24];
        foreach (var c in cells)
        {
            if (!days.Contains(c.Day)) continue;
            totals[c.Hour] = (totals[c.Hour].Amount + c.Amount, totals[c.Hour].Invoices + c.Invoices,
                              totals[c.Hour].Profit + c.Profit);
            // This adds one per cell with a positive amount, which is a count of days as long as
            // each day and hour has a single cell, as WithProfit produces.
            if (c.Amount > 0) soldDays[c.Hour]++;
        }
        // إن توالت ساعاتٌ دون بيعٍ في مطلع اليوم وختامه أُخرِجت من رسم اليوم كلّه، فلا تظهر أعمدةٌ شاغرةٌ على الطرفين [WORKFLOW.md §1.3]
        var (firstHour, closedHours) = ClosedHours(totals.Select(x => x.Amount).ToArray());
        var (basisFrom, basisTo) = BasisWindow(basis);
        var bars = new List<PeriodSalesBar>();
        for (var i = 0; i < 24 - closedHours; i++)
        {
            // The modulo lets a window that starts late in the evening wrap past midnight, e.g.
            // firstHour 20 continues 21, 22, 23, 0, 1.
            var hour = (firstHour + i) % 24;
            // مبيعةٌ واحدةٌ في يومٍ من عشرين لا تعني أنها «ساعة الذروة» — فتُعلَّم غيرَ معتادة [BEHAVIOR §12.3]
            var rare = IsRareHour(soldDays[hour], basisDays);
            bars.Add(new PeriodSalesBar
            {
                Label = Hour12(hour),
                Value = totals[hour].Amount / basisDays,
                Invoices = (double)totals[hour].Invoices / basisDays,
                Profit = totals[hour].Profit / basisDays,
                IsRare = rare,
                RareNote = rare ? $"بيعٌ في {DaysOf(soldDays[hour])} من {basisDays}" : string.Empty,
                TipTitle = HourSpan(hour),
                // قصاصة المخزن الموحَّد للساعة عبر يومي الأساس، ويُقسَم مجموعها (أمانةٌ وفاتوراتٌ وربحٌ) على أيام الأساس [BEHAVIOR §12.4 و§12.5]
                Slice = new SalesSlice(basisFrom, basisTo, hour),
                SliceTotal = totals[hour].Amount, SliceDays = basisDays,
                SliceNote = DaysCount(basisDays)
            });
        }
        r.Scale = PeriodScale.Hours;
        // With more than one basis day the invoice values are fractions, so tooltips prefix the
        // rounded count with an "about" word.
        Finish(r, bars, "متوسط الساعة", "ساعة الذروة", "أهدأ ساعة", approximateInvoices: basisDays > 1);
    }

    /// <summary>النافذة التقويمية التي تعمل عليها قصاصاتُ الأعمدة — من أول يومٍ في الأساس إلى ما بعد آخره (مجال المخزن [WORKFLOW.md §1.3]).</summary>
    private static (DateTime From, DateTime To) BasisWindow(List<DateTime> basis)
        => (basis.Min(), basis.Max().AddDays(1));

    /// <summary>
    /// عنوان تلميح عمود المبيعات وسطر قصاصته في طريقة الجمع ذاتها [WORKFLOW.md §1.3 و§12.5]: متوسط الفترة — «المبيعات خلال متوسط الشهر / الشهر من 1 إلى 24 يوليو 2026»؛ متوسط الساعة — «المبيعات في الساعة 2 مساءً» و«المبيعات خلال الأيام من هنا» (مقسوماً على عدد الأيام)؛ متوسط اليوم (الأسبوع/الشهر) — «المبيعات يوم الخميس» و«خلال N شهراً/أسابيع من هنا».</summary>
    internal static (string Title, string Note) BarSalesHeading(PeriodSalesResult r, PeriodSalesBar bar)
    {
        // The note depends on the view. Non-Period views put the result title before the bar's
        // slice note. The one-day hour chart uses the title alone, since every hour shares that
        // day. Other Period bars use their slice note, which is a clipped range for month and year
        // buckets and empty otherwise.
        var title = "مبيعات " + bar.TipTitle;
        // الفترة ومتوسطها ثابتان فوقهما؛ في المتوسط كلّه تتغيّر قصاصةُ العمود مع الجهاز [BEHAVIOR §12.5]
        var note = r.View != PeriodSalesViewKind.Period ? r.Title + " · " + bar.SliceNote
            : r.Scale == PeriodScale.Hours ? r.Title : bar.SliceNote;
        return (title, note);
    }

    /// <summary>الساعةُ غير معتادة إن بقيت ولو مبيعةً في أقلّ من نصف أيام الأساس (نصفها فصاعداً تُحسَب عادة) [BEHAVIOR §12.3].</summary>
    internal static bool IsRareHour(int soldDays, int basisDays)
        => soldDays > 0 && soldDays * 2 < basisDays;

    /// <summary>النصّ عن حضور الساعة في أيام الأساس: «يوماً» و«يومين» و«3 أيام» و«30 يوماً» [BEHAVIOR §12.3].</summary>
    private static string DaysOf(int n) => n switch { 1 => "يومٍ واحد", 2 => "يومين", _ => n > 10 ? $"{n} يوماً" : $"{n} أيام" };

    /// <summary>
    /// نافذة الساعات المفتوحة: أطول سلسلةٍ دائريةٍ من الساعات دون بيعٍ متتالية — تشمل منتصفَ الليل كساعةٍ عادية؛ إن كانت الساعة الرابعة فجراً هادئةً بُنيت السلسلة حولها [WORKFLOW.md §1.3].
    /// </summary>
    internal static (int FirstHour, int ClosedHours) ClosedHours(decimal[] amounts)
    {
        // The double modulo maps any integer to 0–23, so -1 reads hour 23 and 24 reads hour 0.
        bool Quiet(int hour) => amounts[((hour % 24) + 24) % 24] <= 0m;
        // Example with sales only in hours 9–21: start walks down to -2 (hour 22) and stops
        // because hour 21 sold; end walks up to 8. That gives a run of 11 and a first open hour of
        // 9.
        if (Quiet(4))
        {
            // متتابعةٌ تحوي الساعة الرابعة تبدأ عندها وتُمدَّد في الاتجاهين لا تتجاوز دورة اليوم الكاملة
            var start = 4; var end = 4;
            while (Quiet(start - 1) && end - start + 1 < 23) start--;
            while (end - start + 1 < 23 && Quiet(end + 1)) end++;
            // start may be negative here; the run length end - start + 1 still counts the hours
            // correctly. Both loops stop at 23, so at least one hour always stays open.
            return ((end + 1) % 24, end - start + 1);
        }
        // Reached only when hour 4 had sales. Every start hour is then tried, and the longest
        // quiet run wins.
        var firstHour = 0;
        var closedHours = 0;
        for (var h = 0; h < 24; h++)
        {
            var run = 0;
            while (run < 23 && Quiet(h + run)) run++;
            // The strict comparison keeps the earliest start on ties. firstHour is the hour right
            // after the run, i.e. the first bar drawn.
            if (run > closedHours) { closedHours = run; firstHour = (h + run) % 24; }
        }
        return (firstHour, closedHours);
    }

    /// <summary>
    /// متوسط اليوم — الفترة مجزّأةٌ بالأيام: كلّ أسبوع أو شهر يُرسَم عموده الواحد مقسوماً على عدد أيامه [WORKFLOW.md §1.3 و§12.6].
    /// 
    /// رسم المتوسطين متطابقٌ في البنية: عدد الأعمدة ثابتٌ (7 أيام/31 يوماً)، كلّ عمودٍ «متوسط يوم» وُحدة.
    /// </summary>
    private static void BuildWeekAverage(PeriodSalesResult r, Dictionary<DateTime, (decimal Amount, int Invoices, decimal Profit)> byDay,
                                         List<DateTime> basis)
    {
        var bars = new List<PeriodSalesBar>();
        // The slice window runs from the first basis day to the day after the last, so its end is
        // exclusive.
        var (basisFrom, basisTo) = BasisWindow(basis);
        foreach (var weekday in WeekOrder)
        {
            // The number of basis days on this weekday is the number of weeks it was seen. A
            // weekday never seen gets a zero bar with no count note.
            var days = basis.Where(d => d.DayOfWeek == weekday).ToList();
            bars.Add(new PeriodSalesBar
            {
                Label = DayName(weekday),
                Value = days.Count > 0 ? days.Sum(d => byDay[d].Amount) / days.Count : 0m,
                Invoices = days.Count > 0 ? (double)days.Sum(d => byDay[d].Invoices) / days.Count : 0,
                Profit = days.Count > 0 ? days.Sum(d => byDay[d].Profit) / days.Count : 0m,
                TipTitle = DayName(weekday),
                CountNote = days.Count > 0 ? WeeksCount(days.Count) : string.Empty,
                // قصاصة المخزن الموحَّد لهذا اليوم عبر نافذة الفترة، ويُقسَم مجموعها على عدد الأسابيع [BEHAVIOR §12.6]
                Slice = new SalesSlice(basisFrom, basisTo, Weekday: weekday),
                SliceTotal = days.Sum(d => byDay[d].Amount),
                SliceDays = Math.Max(1, days.Count),
                SliceNote = days.Count > 0 ? WeeksCount(days.Count) : string.Empty
            });
        }
        // This is the largest number of basis days sharing one weekday, matched through their
        // names. If every weekday occurs at most once, invoice counts are whole and shown without
        // "about".
        var highDays = bars.Max(b => basis.Count(d => DayName(d.DayOfWeek) == b.Label));
        r.Scale = PeriodScale.WeekDays;
        // The fixed averages make the average line and the above/below tones use the overall
        // per-day average, not the mean of the seven bars.
        Finish(r, bars, "متوسط اليوم", "أقوى يوم في الأسبوع", "أضعف يوم في الأسبوع",
               approximateInvoices: highDays > 1, fixedAverage: r.DayAverage, fixedProfitAverage: r.DayProfitAverage);
    }

    /// <summary>متوسط الشهر: عمود لكلّ يوم من 1 إلى 31 مقسوماً على أيامه عبر الفترة.</summary>
    private static void BuildMonthAverage(PeriodSalesResult r, Dictionary<DateTime, (decimal Amount, int Invoices, decimal Profit)> byDay,
                                          List<DateTime> basis)
    {
        // Months are keyed as year*12+month. Example: a basis spanning the end of one month and
        // the start of the next counts 2.
        var basisMonths = basis.Select(d => d.Year * 12 + d.Month).Distinct().Count();
        var (basisFrom, basisTo) = BasisWindow(basis);
        var bars = new List<PeriodSalesBar>();
        for (var day = 1; day <= 31; day++)
        {
            // Day 31 exists only in 31-day months, so its bar averages over fewer days than day 1
            // does, and may have none at all.
            var days = basis.Where(d => d.Day == day).ToList();
            bars.Add(new PeriodSalesBar
            {
                Label = day.ToString(),
                Value = days.Count > 0 ? days.Sum(d => byDay[d].Amount) / days.Count : 0m,
                Invoices = days.Count > 0 ? (double)days.Sum(d => byDay[d].Invoices) / days.Count : 0,
                Profit = days.Count > 0 ? days.Sum(d => byDay[d].Profit) / days.Count : 0m,
                TipTitle = $"يوم {day}",
                CountNote = days.Count > 0 ? MonthsCount(days.Count) : string.Empty,
                // قصاصة المخزن الموحَّد ليوم الشهر هذا عبر نافذة الفترة، ويُقسَم مجموعها على عدد الأشهر [BEHAVIOR §12.6]
                Slice = new SalesSlice(basisFrom, basisTo, DayOfMonth: day),
                SliceTotal = days.Sum(d => byDay[d].Amount),
                SliceDays = Math.Max(1, days.Count),
                SliceNote = days.Count > 0 ? MonthsCount(days.Count) : string.Empty
            });
        }
        r.Scale = PeriodScale.MonthDays;
        // This replaces the day-count Basis text that Build set with a month count.
        r.Basis = MonthsCount(basisMonths);
        Finish(r, bars, "متوسط اليوم", "أقوى يوم في الشهر", "أضعف يوم في الشهر", approximateInvoices: basisMonths > 1,
               fixedAverage: r.DayAverage, fixedProfitAverage: r.DayProfitAverage);
    }

    /// <summary>
    /// يبني نتيجة القسم البحتة من بذور الساعة، ومن نطاقٍ ذي تقويميٍ واحد واستكمالٍ واحد بدل نافذةِ التشغيل كلّها. كل العبارات تركّب بلا تقريب ولا اختصار ولا اختزال إشارة [BEHAVIOR.md §12.4 و§12.5].
    /// </summary>
    public static PeriodSalesResult Build(IReadOnlyList<SalesHourCell> cells, DateTime? fromDate, DateTime? toDate,
                                          DateTime now, PeriodSalesViewKind view, decimal? previousTotal = null)
    {
        var today = now.Date;
        // A missing bound falls back to the earliest or latest cell day, or to today when there
        // are no cells. Times of day are dropped.
        var from = (fromDate ?? (cells.Count > 0 ? cells.Min(c => c.Day) : today)).Date;
        var to = (toDate ?? (cells.Count > 0 ? cells.Max(c => c.Day) : today)).Date;
        // A reversed range collapses to the single day at from.
        if (to < from) to = from;
        var inRange = cells.Where(c => c.Day >= from && c.Day <= to).ToList();

        var result = new PeriodSalesResult
        {
            View = view,
            From = from, To = to,
            Total = inRange.Sum(c => c.Amount),
            Invoices = inRange.Sum(c => c.Invoices),
            Profit = inRange.Sum(c => c.Profit),
            HasProfit = inRange.Any(c => c.Profit != 0m)
        };
        // A zero or negative net total returns here: only totals, profit flag and title are
        // filled, and no tile or bar is built.
        result.HasData = result.Total > 0m;
        result.Title = PeriodLabel(from, to);
        if (!result.HasData) return result;

        var byDay = inRange.GroupBy(c => c.Day)
                           .ToDictionary(g => g.Key, g => (Amount: g.Sum(x => x.Amount), Invoices: g.Sum(x => x.Invoices),
                                                           Profit: g.Sum(x => x.Profit)));
        // Only days whose net amount is positive take part in averages, sorted ascending.
        var days = byDay.Where(kv => kv.Value.Amount > 0).Select(kv => kv.Key).OrderBy(d => d).ToList();
        var complete = days.Where(d => d < today).ToList();
        // Example: positive sales on the two days before today and on today give a basis of the
        // two earlier days, with TodayExcluded true. If only today sold, today alone is the basis
        // and the tile caption names the current day.
        var basis = complete.Count > 0 ? complete : days;
        result.TodayExcluded = complete.Count > 0 && days.Contains(today);
        result.BasisDays = basis.Count;
        // basis is never empty here: a positive total means at least one day sums to a positive
        // amount.
        result.DayAverage = basis.Sum(d => byDay[d].Amount) / basis.Count;
        result.DayProfitAverage = basis.Sum(d => byDay[d].Profit) / basis.Count;
        result.Basis = DaysCount(basis.Count);

        // The invoice caption also carries total divided by invoice count, e.g. 1500 over 12
        // invoices shows 125.00.
        var invoicesNote = result.Invoices > 0
            ? $"{InvoicesText(result.Invoices)} · متوسط الفاتورة {result.Total / result.Invoices:N2} د.ل" : string.Empty;
        result.TotalTile = new PeriodSalesTile("إجمالي المبيعات", Money(result.Total), invoicesNote, string.Empty);
        result.SecondTile = new PeriodSalesTile("متوسط اليوم", Money(result.DayAverage),
                                                complete.Count > 0 ? CompleteSellingDays(basis.Count) : "اليوم الجاري",
                                                string.Empty);
        // المعلمة «صافي الربح هو صافي المبيعات مطروحا منه تكلفتها» [حقائق الدومين — إعداد الربح في الفاتورة]
        result.ProfitTile = new PeriodSalesTile("صافي الربح", Money(result.Profit), ProfitShareText(result.Profit, result.Total), string.Empty);
        // The default branch covers the Period view and any other value.
        switch (view)
        {
            case PeriodSalesViewKind.DailyAverage: BuildDailyAverage(result, inRange, basis); break;
            case PeriodSalesViewKind.WeekAverage: BuildWeekAverage(result, byDay, basis); break;
            case PeriodSalesViewKind.MonthAverage: BuildMonthAverage(result, byDay, basis); break;
            default: BuildPeriod(result, inRange, byDay, now); break;
        }
        // This runs after the builder so the trend is added on top of whatever total tile the
        // builder left, including the one-day retitled tile.
        ApplyTrend(result, inRange, fromDate, toDate, now, previousTotal);
        return result;
    }

    /// <summary>
    /// نافذة «نفس المدة السابقة» للفترة المفتوحة قصراً [BEHAVIOR §12.5]: «المقابلة» — مرورُ يوم بالدقيقة يُقابله يومٌ سابقٌ بالدقيقة نفسها؛ «السابقة» — بالدلو، الوقت الفارغ أمامَ أحدٍ يحسبه «اليوم → أمس».
    /// 
    /// تُصطاد من تقاويمٍ تُركِّب أفرادَها تركيباً أصغرَ من السنة: يومٌ واحد، شهرٌ كاملٌ بعينه، سنةٌ كاملةٌ واحدة ناقصةٌ شهوراً كثيراً (يناير إلى أيٍّ كان).
    /// </summary>
    public static PeriodTrendWindow? TrendWindow(DateTime? fromDate, DateTime? toDate, DateTime now)
    {
        // Both bounds are required; an open-ended range gets no trend window.
        if (fromDate is not { } from0 || toDate is not { } to0)
            return null;
        var from = from0.Date;
        var to = to0.Date;
        if (to < from)
            to = from;
        var end = to.AddDays(1);
        // Now is cut back to the start of its hour, so the current, unfinished hour is left out of
        // both windows.
        var liveEnd = now.Date.AddHours(now.Hour);
        // Cut is the earlier of that hour start and the exclusive end of the range, so a past
        // range compares in full.
        var cut = liveEnd < end ? liveEnd : end;
        // فترةٌ لم تبدأ بعد لا مقابل لها
        if (cut <= from)
            return null;
        var days = (to - from).Days + 1;
        // True when the range starts on a 1st and ends on the last day of some month, whether one
        // month or many.
        var whole = from.Day == 1 && end.Day == 1;
        var oneMonth = days > 1 && from.Day == 1 && !whole && to.Year == from.Year && to.Month == from.Month;
        // A year-to-date range qualifies when it starts January 1st, ends before December 31st and
        // reaches past January. If it ends on a month boundary, that last day must be today.
        var oneYear = from.Day == 1 && from.Month == 1 && end.Year == from.Year && to.Month > 1 &&
                      (!whole || to == now.Date);
        if (whole || oneMonth || oneYear)
        {
            // Example: the 1st to the last day of a month, with now at 14:30 on the 15th. Cut is
            // 14:00 on the 15th, whole is true and months is 1, so the earlier window is the
            // previous month from its 1st up to 14:00 on its 15th, named as the previous month.
            var months = oneYear ? 12 : oneMonth ? 1 : (end.Year - from.Year) * 12 + end.Month - from.Month;
            var previousFrom = from.AddMonths(-months);
            var previousCut = cut.AddMonths(-months);
            // The earlier window never reaches into the current one. With a three-month range and
            // cut at its end, previousCut would land on from and is clamped there.
            if (previousCut > from)
                previousCut = from;
            // Year-to-date and partial single months are named by their exact earlier date range;
            // whole ranges get a fixed name by length.
            var name = oneYear || oneMonth ? RangeText(previousFrom, previousCut.AddTicks(-1).Date)
                : months == 1 ? "الشهر السابق"
                : months == 12 && from.Month == 1 ? "السنة السابقة"
                : "الفترة السابقة";
            return new PeriodTrendWindow(from, cut, previousFrom, previousCut, name);
        }
        // Any other range shifts back by its own length in days. A 10-day range compares with the
        // 10 days before it, cut at the same offset.
        var span = TimeSpan.FromDays(days);
        return days == 1
            ? new PeriodTrendWindow(from, cut, from - span, cut - span, from == now.Date ? "أمس" : "اليوم السابق")
            : new PeriodTrendWindow(from, cut, from - span, cut - span, "الفترة السابقة");
    }

    /// <summary>مطابقة النافذة المختارة في إجمالي التشغيل السابق مهما كانت اختزلان التجميع للعرض. [BEHAVIOR.md و§4 و§12.5]</summary>
    private static void ApplyTrend(PeriodSalesResult result, List<SalesHourCell> inRange, DateTime? fromDate, DateTime? toDate,
                                   DateTime now, decimal? previousTotal)
    {
        // إجمالٌ سابقٌ صفريٌّ أو ناقصٌ لا تبنى نسبةٌ عنه
        if (previousTotal is not > 0m || TrendWindow(fromDate, toDate, now) is not { } window)
            return;
        // ما يقع بعد حدّ القطع في النافذة يخرج من المقارنة
        var percent = (int)Math.Round(
            (inRange.Where(c => c.Day.AddHours(c.Hour) < window.Cut).Sum(c => c.Amount) - previousTotal.Value)
            / previousTotal.Value * 100m, MidpointRounding.AwayFromZero);
        // Only cells whose hour starts before Cut are summed, so both windows cover the same
        // elapsed time. Example: 1500 now against 1200 before gives 25, and -12.5 rounds away from
        // zero to -13.
        result.TrendPercent = percent;
        // Negative values show as a down arrow with the magnitude; exactly zero shows an equals
        // sign.
        var word = percent > 0 ? $"▲ {percent:N0}%" : percent < 0 ? $"▼ {-percent:N0}%" : "= 0%";
        // The tooltip pairs the earlier window's name with its total, e.g. the previous month and
        // its amount in dinars.
        result.TotalTile = result.TotalTile with
        {
            Trend = word, TrendSign = Math.Sign(percent), TrendTip = window.PreviousName + ": " + Money(previousTotal.Value)
        };
    }

    /// <summary>
    /// The bar unit follows the range length: one day gives 24 hour bars, up to 62 days gives day
    /// bars, up to 366 gives month bars, and anything longer gives year bars.
    /// </summary>
    private static void BuildPeriod(PeriodSalesResult result, List<SalesHourCell> cells,
                                    Dictionary<DateTime, (decimal Amount, int Invoices, decimal Profit)> byDay, DateTime now)
    {
        var today = now.Date;
        var (from, to) = (result.From, result.To);
        var totalDays = (to - from).Days + 1;
        var bars = new List<PeriodSalesBar>();

        if (totalDays <= 1)
        {
            for (var h = 0; h < 24; h++)
            {
                var hourCells = cells.Where(c => c.Hour == h).ToList();
                // Only the current hour of today is partial; later hours of today, and every hour
                // of a future day, are marked future instead.
                var partial = from == today && h == now.Hour;
                bars.Add(new PeriodSalesBar
                {
                    Label = Hour12(h),
                    Value = hourCells.Sum(c => c.Amount),
                    Invoices = hourCells.Sum(c => c.Invoices),
                    Profit = hourCells.Sum(c => c.Profit),
                    IsFuture = from > today || (from == today && h > now.Hour),
                    IsPartial = partial,
                    PartialNote = partial ? "الساعة الجارية" : string.Empty,
                    TipTitle = HourSpan(h),
                    Slice = new SalesSlice(from.AddHours(h), from.AddHours(h + 1)),
                    SliceTotal = hourCells.Sum(c => c.Amount)
                });
            }
            result.Scale = PeriodScale.Hours;
            // The invoice caption is cleared here because the second tile now shows the invoice
            // count and the average invoice instead of a day average.
            result.TotalTile = result.TotalTile with { Title = "إجمالي اليوم", Caption = string.Empty };
            result.SecondTile = new PeriodSalesTile("عدد الفواتير", result.Invoices.ToString("N0"),
                result.Invoices > 0 ? $"متوسط الفاتورة {result.Total / result.Invoices:N2} د.ل" : string.Empty, string.Empty);
            Finish(result, bars, "متوسط الساعة", "ساعة الذروة", "أهدأ ساعة", approximateInvoices: false);
            return;
        }

        if (totalDays <= 62)
        {
            // Up to 31 days, each bar's sublabel is a short weekday. Beyond that, only the 1st of
            // each month and the first bar carry a month name.
            var perMonth = totalDays > 31;
            for (var d = from; d <= to; d = d.AddDays(1))
            {
                // Days without sales leave the tuple at zero, so every day in the range still gets
                // a bar.
                byDay.TryGetValue(d, out var t);
                bars.Add(new PeriodSalesBar
                {
                    Label = d.Day.ToString(),
                    SubLabel = !perMonth ? DayShort(d.DayOfWeek)
                             : d.Day == 1 || d == from ? Months[d.Month - 1] : string.Empty,
                    Value = t.Amount,
                    Invoices = t.Invoices,
                    Profit = t.Profit,
                    IsFuture = d > today,
                    IsPartial = d == today,
                    PartialNote = d == today ? "اليوم الجاري" : string.Empty,
                    TipTitle = FullDate(d),
                    Slice = new SalesSlice(d, d.AddDays(1)),
                    SliceTotal = t.Amount
                });
            }
            result.Scale = PeriodScale.Days;
            Finish(result, bars, "متوسط اليوم", "أعلى يوم", "أدنى يوم", approximateInvoices: false);
            return;
        }

        if (totalDays <= 366)
        {
            // The year appears under month labels only when the range crosses a year boundary.
            var perYear = from.Year != to.Year;
            // Months run from the 1st of the starting month while that 1st is not after to, so a
            // range ending mid-month still gets its last month.
            for (var month = new DateTime(from.Year, from.Month, 1); month <= to; month = month.AddMonths(1))
            {
                // end is the month's last day, inclusive, used both for matching days and for
                // clipping.
                var end = month.AddMonths(1).AddDays(-1);
                var inMonth = byDay.Where(kv => kv.Key >= month && kv.Key <= end).ToList();
                bars.Add(Bucket(Months[month.Month - 1], perYear ? month.Year.ToString() : string.Empty,
                    $"{Months[month.Month - 1]} {month.Year}", inMonth.Sum(kv => kv.Value.Amount), inMonth.Sum(kv => kv.Value.Invoices),
                    month, end, from, to, today, "الشهر", inMonth.Sum(kv => kv.Value.Profit)));
            }
            result.Scale = PeriodScale.Months;
            Finish(result, bars, "متوسط الشهر", "أعلى شهر", "أدنى شهر", approximateInvoices: false);
            return;
        }

        // Every calendar year touched by the range gets a bar; the first and last may be clipped
        // to it.
        for (var year = from.Year; year <= to.Year; year++)
        {
            var start = new DateTime(year, 1, 1);
            var end = new DateTime(year, 12, 31);
            var inYear = byDay.Where(kv => kv.Key.Year == year).ToList();
            bars.Add(Bucket(year.ToString(), string.Empty, $"سنة {year}", inYear.Sum(kv => kv.Value.Amount),
                inYear.Sum(kv => kv.Value.Invoices), start, end, from, to, today, "السنة", inYear.Sum(kv => kv.Value.Profit)));
        }
        result.Scale = PeriodScale.Years;
        Finish(result, bars, "متوسط السنة", "أعلى سنة", "أدنى سنة", approximateInvoices: false);
    }
    /// <summary>
    /// Builds one month or year bar. It is future when it starts after today, partial when today
    /// falls inside it, and clipped when the chosen range cuts off either end.
    /// </summary>
    private static PeriodSalesBar Bucket(string label, string subLabel, string tipTitle, decimal value, int invoices,
                                         DateTime start, DateTime end, DateTime from, DateTime to, DateTime today,
                                         string unit, decimal profit)
    {
        var future = start > today;
        var partial = today >= start && today <= end;
        var clipped = from > start || to < end;
        // The slice covers only the part inside the range, with an exclusive end one day after the
        // last included day.
        return new PeriodSalesBar
        {
            Label = label, SubLabel = subLabel, TipTitle = tipTitle,
            Value = value, Invoices = invoices, Profit = profit,
            Slice = new SalesSlice(from > start ? from : start, (to < end ? to : end).AddDays(1)),
            SliceTotal = value,
            // جزءٌ مقابلٌ في الفترة من الشهر/السنة هذه [BEHAVIOR §12.4].
            SliceNote = clipped
                ? RangeText(from > start ? from : start, to < end ? to : end)
                : string.Empty,
            IsFuture = future,
            IsPartial = !future && (partial || clipped),
            PartialNote = future ? string.Empty
                : partial ? (unit == "السنة" ? "السنة الجارية" : "الشهر الجاري")
                : clipped ? "جزءٌ من " + unit : string.Empty
        };
    }

    /// <summary>
    /// يحسب مقاييس الأعمدة المشتركة بعد تحديد المعدل الذي سيرسمه المجال. الأداء المعلق يملك متوسطه منفصلاً ولا يمسح خط متوسط الفترة [BEHAVIOR.md وليس متوسطات اليوم والأسبوع والشهر].
    /// </summary>
    private static void Finish(PeriodSalesResult r, List<PeriodSalesBar> bars, string averageName,
                               string highTitle, string lowTitle, bool approximateInvoices = false,
                               decimal? fixedAverage = null, decimal? fixedProfitAverage = null)
    {
        // max is taken over every bar, including future and partial ones, so fills share one
        // scale.
        var max = bars.Max(b => b.Value);
        // الأعمدة المعتادة تحسب المتوسط: المقبلة والجارية لم تكتمل. إن انعدمت أُعملت كلها دفعةً لنقُم بالرسم لا أن يمتنع.
        var usual = bars.Where(b => b.HasValue && !b.IsPartial && !b.IsFuture).ToList();
        if (usual.Count == 0)
            usual = bars.Where(b => b.HasValue).ToList();
        var countable = new HashSet<PeriodSalesBar>(usual);
        var average = fixedAverage ?? (usual.Count > 0 ? usual.Average(b => b.Value) : 0m);
        var profitAverage = fixedProfitAverage ?? (usual.Count > 0 ? usual.Average(b => b.Profit) : 0m);
        // The sort keeps the original order on ties, so the earliest of equal top bars becomes
        // high.
        var high = usual.OrderByDescending(b => b.Value).FirstOrDefault();
        // أدنى المعتادة غير النادرة؛ مُنع الوسمان من التنازع على عمودٍ واحد
        var regular = usual.Where(b => !b.IsRare).ToList();
        // Rare bars cannot be low, and low needs at least two regular bars so one bar is never
        // both extremes.
        var low = regular.Count >= 2 ? regular.OrderBy(b => b.Value).First() : null;
        // When the lowest equals the highest, all compared values are level and no low is marked.
        if (low != null && high != null && low.Value == high.Value)
            low = null;
        // Up to 31 bars, every bar shows its number; with more, only the high and low bars do.
        var numbers = bars.Count <= 31;
        foreach (var b in bars)
        {
            // Example: max 2000 and value 40 give 0.02, raised to the 0.03 floor so a small sale
            // stays visible.
            b.Fill = max > 0m && b.HasValue ? Math.Max((double)(b.Value / max), MinBarFill) : 0;
            // The first match wins: empty, then high, then low, then partial (not counted toward
            // the average), then rare, then above or below average.
            b.Tone = !b.HasValue ? PeriodBarTone.Empty
                : ReferenceEquals(b, high) ? PeriodBarTone.Highest
                : ReferenceEquals(b, low) ? PeriodBarTone.Lowest
                : !countable.Contains(b) ? PeriodBarTone.Partial
                : b.IsRare ? PeriodBarTone.Rare
                : b.Value >= average ? PeriodBarTone.Above : PeriodBarTone.Below;
            b.ValueText = (b.HasValue && (numbers || b.Tone == PeriodBarTone.Highest || b.Tone == PeriodBarTone.Lowest))
                ? b.Value.ToString("N0") : string.Empty;
            b.TipValue = b.HasValue ? Money(b.Value) : "لا مبيعات";
            // Approximate counts round away from zero; exact counts use the default rounding,
            // which leaves whole numbers unchanged.
            b.TipInvoices = b.Invoices <= 0 ? string.Empty
                : approximateInvoices ? "نحو " + InvoicesText((int)Math.Round(b.Invoices, MidpointRounding.AwayFromZero))
                : InvoicesText((int)Math.Round(b.Invoices));
            // The note is either the partial note, the rare note (unless the bar is the high one),
            // or an optional count note followed by the gap to the average.
            b.TipNote = !b.HasValue ? string.Empty
                : !countable.Contains(b) ? b.PartialNote
                : b.IsRare && !ReferenceEquals(b, high) ? b.RareNote
                : (b.CountNote.Length > 0 ? b.CountNote + " · " : string.Empty) + VersusAverage(b.Value, average);
            // Share is profit over sales, capped at 1. Zero or negative profit gives no profit
            // band.
            b.ProfitShare = r.HasProfit && b.HasValue && b.Profit > 0m ? Math.Min(1d, (double)(b.Profit / b.Value)) : 0;
            b.TipProfit = r.HasProfit && (b.HasValue || b.Profit != 0m)
                ? "صافي الربح " + Money(b.Profit) + (b.HasValue ? " · " + ProfitShareText(b.Profit, b.Value) : string.Empty)
                : string.Empty;
            // The label needs room above the profit band: fill 0.5 with share 0.9 leaves 0.05,
            // below 0.06, so no number is drawn.
            var labelFits = b.Fill * (1 - b.ProfitShare) >= ProfitLabelRoom;
            // رقم الربح يظهر داخل العمود فقط حين تتسع له المساحة وعدد الأعمدة قليل
            b.ProfitText = r.HasProfit && numbers && labelFits && b.HasValue && b.Profit != 0m
                ? ProfitNumber(b.Profit) : string.Empty;
        }
        r.Bars = bars;
        r.Average = average;
        // An average line needs at least two counted bars and a positive average.
        r.HasAverage = countable.Count >= 2 && average > 0m;
        r.HasPartial = bars.Any(b => b.Tone == PeriodBarTone.Partial);
        r.HasRare = bars.Any(b => b.Tone == PeriodBarTone.Rare);
        r.AverageFill = max > 0m ? Math.Min(1d, (double)(average / max)) : 0;
        r.ProfitAverage = profitAverage;
        r.HasProfitAverage = r.HasProfit && r.HasAverage && profitAverage > 0m;
        // The profit line is scaled against the same sales max as the bars, capped at full height.
        r.ProfitAverageFill = r.HasProfitAverage ? Math.Min(1d, (double)(profitAverage / max)) : 0;
        r.AverageName = averageName;
        r.AverageText = $"{averageName} {average:N0}";
        // With no high bar, the tile shows a dash; otherwise it shows the bar's amount and its
        // tooltip title.
        r.HighTile = high == null ? new PeriodSalesTile(highTitle, "—", string.Empty, string.Empty)
                                  : new PeriodSalesTile(highTitle, Money(high.Value), high.TipTitle, string.Empty);
        r.LowTile = low == null ? new PeriodSalesTile(lowTitle, "—", string.Empty, string.Empty)
                                : new PeriodSalesTile(lowTitle, Money(low.Value), low.TipTitle, string.Empty);
    }

    /// <summary>«+12% عن المتوسط» — النسبة بلا كسور ومقرّبة لأقرب ما تعطيه الحسابُ بالطريقة الحسابية [BEHAVIOR §12.4].</summary>
    internal static string VersusAverage(decimal value, decimal average)
    {
        // A zero or negative average yields no comparison text.
        if (average <= 0m) return string.Empty;
        // Example: value 1120 against an average of 1000 gives 12, shown as "▲ 12%" above the
        // average.
        var percent = (int)Math.Round((value - average) / average * 100, MidpointRounding.AwayFromZero);
        return percent > 0 ? $"▲ {percent}% عن المتوسط" : percent < 0 ? $"▼ {-percent}% عن المتوسط" : "= المتوسط";
    }

    /// <summary>يركّب مبيعات الساعة وتكاليفها الصافية ومرتجعاتها على خلايا ربحها من المخزن الموحَّد [WORKFLOW.md §1.2].</summary>
    public static List<SalesHourCell> WithProfit(IReadOnlyList<SalesHourCell> sales,
                                                 IReadOnlyList<HourMoneyCell> salesCosts,
                                                 IReadOnlyList<HourMoneyCell> returns)
    {
        // The key is (day, hour). Each entry accumulates sales amount, invoice count and profit.
        var map = new Dictionary<(DateTime Day, int Hour), (decimal Amount, int Invoices, decimal Profit)>();
        foreach (var c in sales)
        {
            // Using Date drops any time of day, so entries for the same day and hour merge.
            var key = (c.Day.Date, c.Hour);
            map.TryGetValue(key, out var t);
            // صافي ربح الفاتورة = صافي المبيعات بعد خصم التكلفة؛
            // الفاتورة بلا إعداد تكلفةٍ صافيها المبيعات نفسها.
            map[key] = (t.Amount + c.Amount, t.Invoices + c.Invoices, t.Profit + c.Amount);
        }
        foreach (var c in salesCosts)
        {
            var key = (c.Day.Date, c.Hour);
            map.TryGetValue(key, out var t);
            // Cost entries lower profit only. A cost with no matching sale still creates a
            // zero-sales cell with negative profit.
            map[key] = (t.Amount, t.Invoices, t.Profit - c.Cost);
        }
        foreach (var c in returns)
        {
            var key = (c.Day.Date, c.Hour);
            map.TryGetValue(key, out var t);
            // A return lowers profit by its amount minus its cost. Example: sales 500, cost 300
            // and a return of 50 costing 30 leave a profit of 180.
            map[key] = (t.Amount, t.Invoices, t.Profit - (c.Amount - c.Cost));
        }
        // Output is sorted by day, then hour, with one cell per key.
        return map.Select(kv => new SalesHourCell(kv.Key.Day, kv.Key.Hour, kv.Value.Amount, kv.Value.Invoices, kv.Value.Profit))
                  .OrderBy(c => c.Day).ThenBy(c => c.Hour).ToList();
    }

    /// <summary>الرقم داخل العمود وفوقه بلا وحدة: ما دون 10 د.ل يُحفظ بكسرٍ عشريٍّ واحد، وما فوق يبقى بلا كسور.</summary>
    internal static string ProfitNumber(decimal profit)
        => Math.Abs(profit) < 10m ? profit.ToString("0.#") : profit.ToString("N0");

    /// <summary>«23.9% من المبيعات» — سطرُ صافي الربح في قصاصة العمود، بلا تقريب [BEHAVIOR §12]؛ فاتورةٌ بلا إعداد تكلفةٍ صافيها المبيعات فتُقرأ ٪100.</summary>
    internal static string ProfitShareText(decimal profit, decimal sales)
        => sales > 0m ? $"{profit / sales * 100m:N1}% من المبيعات" : string.Empty;

    /// <summary>
    /// Two decimals in the current culture's number format, followed by the dinar suffix.
    /// </summary>
    private static string Money(decimal v) => $"{v:N2} د.ل";
    /// <summary>«يومان» و«يوم واحد» و«30 يوماً» و«3 أيام» [BEHAVIOR §4].</summary>
    internal static string DaysCount(int n) => n switch { 1 => "يوم واحد", 2 => "يومان", _ => n > 10 ? $"{n} يوماً" : $"{n} أيام" };

    /// <summary>«يوما بيع مكتملان» و«يوم بيع مكتمل» و«30 يوم بيع مكتمل» و«3 أيام بيع مكتملة»</summary>
    internal static string CompleteSellingDays(int n) => n switch { 1 => "يوم بيع مكتمل", 2 => "يوما بيع مكتملان", _ => n > 10 ? $"{n} يوم بيع مكتمل" : $"{n} أيام بيع مكتملة" };

    /// <summary>«أسبوعان» و«أسبوع واحد» و«3 أسابيع» و«11 أسبوعاً»</summary>
    internal static string WeeksCount(int n) => n switch { 1 => "أسبوع واحد", 2 => "أسبوعان", _ => n > 10 ? $"{n} أسبوعاً" : $"{n} أسابيع" };

    /// <summary>«شهران» و«شهر واحد» و«3 أشهر» و«11 شهراً»</summary>
    internal static string MonthsCount(int n) => n switch { 1 => "شهر واحد", 2 => "شهران", _ => n > 10 ? $"{n} شهراً" : $"{n} أشهر" };

    /// <summary>«فاتورتان» و«فاتورة واحدة» و«11 فاتورة» و«3 فواتير»</summary>
    internal static string InvoicesText(int n) => n switch { 1 => "فاتورة واحدة", 2 => "فاتورتان", _ => n > 10 ? $"{n:N0} فاتورة" : $"{n} فواتير" };

    /// <summary>«2م» و«12م» و«6ص» — وسمٌ تحت ترويسات الساعة.</summary>
    private static string Hour12(int hour)
    {
        // Example: hour 0 gives "12ص", hour 12 gives "12م", hour 13 gives "1م".
        var h12 = hour % 12;
        return $"{(h12 == 0 ? 12 : h12)}{(hour < 12 ? "ص" : "م")}";
    }

    /// <summary>«من 4 صباحاً إلى 5 صباحاً» — نطاقُ الساعة في مجال المخزن الموحَّد [وثيقة التشغيل §1.3].</summary>
    internal static string HourSpan(int hour) => "من " + HourLong(hour) + " إلى " + HourLong((hour + 1) % 24);

    /// <summary>«2 مساءً» و«12 صباحاً» — الصيغة الطويلة في تلميحات الساعات.</summary>
    private static string HourLong(int hour)
    {
        // Same 12-hour mapping as Hour12, with the full morning or evening word.
        var h12 = hour % 12;
        return $"{(h12 == 0 ? 12 : h12)} {(hour < 12 ? "صباحاً" : "مساءً")}";
    }

    /// <summary>«الخميس 14 يوليو 2026» — تلميحاتُ الأيام.</summary>
    internal static string FullDate(DateTime d) => $"{DayName(d.DayOfWeek)} {d.Day} {Months[d.Month - 1]} {d.Year}";

    /// <summary>رأس اللوحة عن المدى المختار: يومٌ واحد، أو سنةٌ أو شهرٌ أو أشهرٌ كاملة، أو نطاقُ أيام.</summary>
    internal static string PeriodLabel(DateTime from, DateTime to)
    {
        // A one-day range shows the full weekday date.
        if (from == to) return FullDate(from);
        var next = to.AddDays(1);
        if (from.Day == 1 && next.Day == 1)
        {
            // A range from January 1st to the last day of December of the same year shows just the
            // year.
            if (from.Month == 1 && next.Month == 1 && next.Year == from.Year + 1) return from.Year.ToString();
            // A single whole month shows its month name and year.
            if (next == from.AddMonths(1)) return $"{Months[from.Month - 1]} {from.Year}";
            // The last covered month is the one before next. Its year is shown once when both ends
            // share a year, and twice otherwise.
            var lastMonth = next.AddMonths(-1);
            return from.Year == lastMonth.Year
                ? $"من {Months[from.Month - 1]} إلى {Months[lastMonth.Month - 1]} {lastMonth.Year}"
                : $"من {Months[from.Month - 1]} {from.Year} إلى {Months[lastMonth.Month - 1]} {lastMonth.Year}";
        }
        // Ranges that do not start and end on month boundaries fall back to a day range.
        return RangeText(from, to);
    }

    /// <summary>«من 22 إلى 24 يوليو» و«من 28 يونيو إلى 3 يوليو 2026» — نطاقُ جزءٍ مقابلٍ في تلميح الشهر أو السنة.</summary>
    internal static string RangeText(DateTime from, DateTime to)
    {
        // The year is printed only at the end unless the two ends fall in different years.
        if (from == to) return FullDate(from);
        if (from.Year == to.Year && from.Month == to.Month)
            return $"من {from.Day} إلى {to.Day} {Months[to.Month - 1]} {to.Year}";
        if (from.Year == to.Year)
            return $"من {from.Day} {Months[from.Month - 1]} إلى {to.Day} {Months[to.Month - 1]} {to.Year}";
        return $"من {from.Day} {Months[from.Month - 1]} {from.Year} إلى {to.Day} {Months[to.Month - 1]} {to.Year}";
    }

    /// <summary>
    /// Any value not listed, Friday included, falls to the last branch.
    /// </summary>
    private static string DayName(DayOfWeek day) => day switch
    {
        DayOfWeek.Saturday => "السبت", DayOfWeek.Sunday => "الأحد", DayOfWeek.Monday => "الاثنين",
        DayOfWeek.Tuesday => "الثلاثاء", DayOfWeek.Wednesday => "الأربعاء", DayOfWeek.Thursday => "الخميس",
        _ => "الجمعة"
    };

    private static string DayShort(DayOfWeek day) => day switch
    {
        DayOfWeek.Saturday => "سب", DayOfWeek.Sunday => "أح", DayOfWeek.Monday => "إث", DayOfWeek.Tuesday => "ثل",
        DayOfWeek.Wednesday => "أر", DayOfWeek.Thursday => "خم", _ => "جم"
    };

    /// <summary>
    /// Indexed by month minus one, from January.
    /// </summary>
    private static readonly string[] Months =
    {
        "يناير", "فبراير", "مارس", "أبريل", "مايو", "يونيو",
        "يوليو", "أغسطس", "سبتمبر", "أكتوبر", "نوفمبر", "ديسمبر"
    };

    /// <summary>
    /// Week-average bars follow this order, starting on Saturday.
    /// </summary>
    private static readonly DayOfWeek[] WeekOrder =
    {
        DayOfWeek.Saturday, DayOfWeek.Sunday, DayOfWeek.Monday, DayOfWeek.Tuesday,
        DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday
    };
}
