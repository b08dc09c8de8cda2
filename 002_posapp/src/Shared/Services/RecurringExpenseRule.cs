/*
 * Holds the date and text rules for monthly fixed expenses, with no database access. DueDate and
 * DueAt turn a rule's day and hour into a concrete moment in a given month. Period turns that
 * moment into the yyyy-MM key used to recognise months already posted. DuePeriods and NextDue walk
 * the months starting one month back and compare against those keys. The label methods build the
 * Arabic text shown to the manager and written into descriptions, and Validate checks a rule's
 * fields before it is saved.
 */
using System.Globalization;
using pos_app.Models;

namespace pos_app.Shared.Services;

/// <summary>
/// توقيت المصروفات الثابتة: يوم الشهر والساعة، والفترات المستحقّة، والتسميات
/// المعروضة، والتحقّق من القاعدة.
/// </summary>
public static class RecurringExpenseRule
{
    public const int MinDay = 1;
    /// <summary>
    /// Day 31 also means the last day of the month: DueDate clamps it to the month's length, and
    /// DayLabel shows it as the last day.
    /// </summary>
    public const int MaxDay = 31;

    /// <summary>الدرج الذي تُدفع منه المصاريف الثابتة.</summary>
    public const string PaidFrom = "نقداً من درج المدير";

    public const int MinHour = 0;
    public const int MaxHour = 23;

    public const int DefaultHour = 9;

    /// <summary>عدد الأشهر السابقة التي يُنظر فيها مع الشهر الحالي.</summary>
    public const int LookbackMonths = 1;

    /// <summary>قيد مصروف ثابت بلا مستخدم.</summary>
    public static bool IsManagerRow(Expense e)
        => e.RecurringExpenseId != null && e.UserId == null;

    /// <summary>اليوم في شهرٍ بعينه، محصوراً في عدد أيام ذلك الشهر.</summary>
    public static DateTime DueDate(int year, int month, int dayOfMonth)
        => new(year, month, Math.Clamp(dayOfMonth, MinDay, Math.Min(MaxDay, DateTime.DaysInMonth(year, month))));

    /// <summary>الموعد الكامل في شهرٍ واحدٍ: اليوم والساعة المحدّدين. الساعة تُحصر في
    /// 0..23.</summary>
    public static DateTime DueAt(int year, int month, int dayOfMonth, int hour)
        => DueDate(year, month, dayOfMonth).AddHours(Math.Clamp(hour, 0, MaxHour));

    /// <summary>
    /// Reads the day and hour from the rule. For example, DayOfMonth 31 and PostHour 9 in February
    /// of a non-leap year gives the 28th at 09:00.
    /// </summary>
    private static DateTime DueAt(DateTime anyDayInMonth, RecurringExpense item)
        => DueAt(anyDayInMonth.Year, anyDayInMonth.Month, item.DayOfMonth, item.PostHour);

    /// <summary>يعرض الساعة بالعربية كما يرى عليها مدير: 12:00 منتصف الليل،
    /// 1 صباحاً … 11 صباحاً، 12 ظهراً، 1 مساء … 11 مساء.</summary>
    public static string HourLabel(int hour)
    {
        // Out-of-range hours are clamped before a label is chosen, so 25 shows as 11 in the
        // evening and -1 shows as midnight.
        hour = Math.Clamp(hour, MinHour, MaxHour);
        return hour == 0 ? "12:00 منتصف الليل"
             : hour == 12 ? "12:00 ظهراً"
             : hour > 12 ? $"{hour - 12}:00 مساءً"
             : $"{hour}:00 صباحاً";
    }

    /// <summary>يعرض اليوم: «يوم N»، أو «آخر يوم في الشهر» من اليوم 31.</summary>
    public static string DayLabel(int day)
        => day < MaxDay ? $"يوم {day}" : "آخر يوم في الشهر";

    /// <summary>التاريخ بالعربية: اسم اليوم ثم اليوم والشهر والسنة.</summary>
    public static string DateLabel(DateTime d)
        => $"{DayNames[(int)d.DayOfWeek]} {d.Day} {MonthNames[d.Month - 1]} {d.Year.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>الشهر الذي يُدفع الآن: الشهر الحالي، أو الشهر التالي لآخر فترة
    /// مسجّلة إن كانت من الشهر الحالي أو بعده.</summary>
    public static DateTime PayNowMonth(DateTime now, string? lastPostedPeriod)
    {
        var month = new DateTime(now.Year, now.Month, 1);
        // Months are compared as first-of-month dates. With now in May, a last posted period of
        // May gives June, while March or an unparsable value gives May.
        return TryParsePeriod(lastPostedPeriod, out var posted) && posted >= month
            ? posted.AddMonths(1)
            : month;
    }

    /// <summary>
    /// Accepts only the exact yyyy-MM form that Period produces. Null or any other form returns
    /// false, and PayNowMonth then falls back to the current month.
    /// </summary>
    public static bool TryParsePeriod(string? period, out DateTime firstOfMonth)
        => DateTime.TryParseExact(period, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out firstOfMonth);

    /// <summary>مفتاح الفترة «سنة-شهر» (yyyy-MM)، بالصيغة نفسها دائماً.</summary>
    public static string Period(DateTime anyDayInMonth)
        => anyDayInMonth.ToString("yyyy-MM", CultureInfo.InvariantCulture);

    /// <summary>اسم الشهر والسنة كما يُعرض: «نوفمبر 2025».</summary>
    public static string MonthLabel(DateTime anyDayInMonth)
        => MonthNames[anyDayInMonth.Month - 1] + " " + anyDayInMonth.Year.ToString(CultureInfo.InvariantCulture);

    /// <summary>وصف القيد: الاسم زائد شهر الاستحقاق.</summary>
    public static string Description(string name, DateTime dueDate)
        => name.Trim() + " — " + MonthLabel(dueDate);

    /// <summary>رسالة رفض حذف مصروف سجّله النظام تلقائياً، مع طريقة حذفه.</summary>
    public static string DeleteRefusedMessage(string name)
        => $"سجّل النظام هذا المصروف تلقائياً من «{name}» في المصروفات الثابتة، فلو حُذف الآن عاد من جديد.\n\n"
         + $"لحذفه: اضغط «المصروفات الثابتة» ثم «تعديل» بجانب «{name}» وأطفئ «يُسجَّل تلقائياً كل شهر» واحفظ، ثم احذف المصروف.\n"
         + "وبعدها تعيد تشغيله إن شئت.";

    /// <summary>تسمية قيد راتب الموظف.</summary>
    public static string SalaryName(string employeeName) => "راتب " + employeeName.Trim();

    /// <summary>مواعيد الاستحقاق التي تحتاج تسجيلاً الآن، من الأقدم إلى الأحدث، في
    /// حدود المهلة: ما حلّ موعده، ولم يسبق إنشاء القاعدة، ولم تُسجَّل فترته.</summary>
    public static List<DateTime> DuePeriods(RecurringExpense item, DateTime now, ISet<string> postedPeriods)
    {
        var periods = new List<DateTime>();
        // Inactive rules and zero or negative amounts give an empty list, not an error.
        if (!item.IsActive || item.Amount <= 0) return periods;

        // Starts LookbackMonths before the current month, so a due moment missed last month is
        // still posted. With a value of 1, the loop checks last month and then this month, which
        // keeps the list oldest first.
        var month = new DateTime(now.Year, now.Month, 1).AddMonths(-LookbackMonths);
        for (var lag = 0; lag <= LookbackMonths; lag++, month = month.AddMonths(1))
        {
            var due = DueAt(month, item);
            // Skipped when this month's day or hour has not been reached yet.
            if (due > now) continue;
            // Skips due moments earlier than the rule's creation, so a new rule does not back-fill
            // earlier months.
            if (due < item.CreatedAt) continue;
            // Keys are yyyy-MM, so a posted month is skipped no matter what time of day it was
            // posted.
            if (postedPeriods.Contains(Period(due))) continue;

            periods.Add(due);
        }
        return periods;
    }

    /// <summary>الموعد التالي: أوّل موعد لا يسبق إنشاء القاعدة وفترته بعد آخر
    /// فترة مسجّلة.</summary>
    public static DateTime NextDue(RecurringExpense item, DateTime now, string? lastPostedPeriod)
    {
        var month = new DateTime(now.Year, now.Month, 1).AddMonths(-LookbackMonths);
        // Scans up to 36 months from one month back and returns the first due moment that is not
        // before CreatedAt and whose period is later than lastPostedPeriod.
        for (var lag = 0; lag < 36; lag++, month = month.AddMonths(1))
        {
            var due = DueAt(month, item);
            if (due < item.CreatedAt) continue;
            // Ordinal comparison of yyyy-MM strings follows date order because both strings are
            // fixed-width and zero-padded.
            if (lastPostedPeriod == null || string.CompareOrdinal(Period(due), lastPostedPeriod) > 0)
                return due;
        }
        // Reached only when no month in the window qualifies; it then gives the due moment of the
        // month after the last one scanned.
        return DueAt(month, item);
    }

    /// <summary>
    /// Returns the first failing message in the order checked, or null when the rule is valid. The
    /// name limit counts characters after trimming.
    /// </summary>
    public static string? Validate(RecurringExpense item)
    {
        if (string.IsNullOrWhiteSpace(item.Name)) return "اكتب اسم المصروف";
        if (item.Name.Trim().Length > 200) return "اسم المصروف طويل (الحدّ 200 حرفاً)";
        if (item.Amount <= 0) return "المبلغ يجب أن يكون أكبر من صفر";
        if (item.DayOfMonth < MinDay || item.DayOfMonth > MaxDay) return "يوم الشهر بين 1 و31";
        if (item.PostHour < MinHour || item.PostHour > MaxHour) return "الساعة بين 0 و23";
        return null;
    }

    /// <summary>
    /// Indexed by month number minus one, so it must keep exactly twelve entries in calendar order.
    /// </summary>
    public static readonly string[] MonthNames =
        ["يناير", "فبراير", "مارس", "أبريل", "مايو", "يونيو",
         "يوليو", "أغسطس", "سبتمبر", "أكتوبر", "نوفمبر", "ديسمبر"];

    /// <summary>
    /// Indexed by DayOfWeek, which starts at Sunday, so the entries must begin with Sunday.
    /// </summary>
    private static readonly string[] DayNames =
        ["الأحد", "الاثنين", "الثلاثاء", "الأربعاء", "الخميس", "الجمعة", "السبت"];
}
