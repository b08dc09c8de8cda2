/*
 * Formats dates and times as Arabic text and computes the day, month and year boundaries used to
 * scope queries, all relative to the local clock. Date parts go through a shared culture instance,
 * while time parts are built by hand from the hour, with ص before noon and م from noon on. The
 * range methods build on GetStartOfDay, GetEndOfDay, GetStartOfMonth and GetEndOfMonth, whose
 * inclusive ends stop one tick before the next boundary; the GetNext* methods give the exclusive
 * alternative. Each method reads DateTime.Now on its own, so two separate calls near midnight can
 * disagree about the day.
 */
using System.Globalization;

namespace pos_app.Shared.Helpers;

/// <summary>
///   <see cref="DateHelper"/> — the single seam through which POS date formatting, date scoping,
///   and date-range computation flows. Every call anchors "now" on <see cref="DateTime.Now"/>.
///
///   Arabic culture:
///     Every formatted date shares the same <see cref="ArabicCulture"/> instance. Times use a
///     12-hour clock with ص / م.
/// </summary>
public static class DateHelper {
    /// <summary>
    /// Culture objects are created once and reused by every formatting call.
    /// </summary>
    private static readonly CultureInfo ArabicCulture = CreateArabicCulture();

    private static CultureInfo CreateArabicCulture() {
        var culture = new CultureInfo("ar-SA");
        culture.DateTimeFormat.Calendar = new GregorianCalendar();
        return culture;
    }
    private static readonly CultureInfo LibyanCulture = new("ar-LY");

    /// <summary>Formats as <c>yyyy/MM/dd</c>.</summary>
    public static string FormatDate(DateTime date) => date.ToString("yyyy/MM/dd", ArabicCulture);

    /// <summary>Formats as <c>dd/MM/yyyy</c>.</summary>
    public static string FormatDateDMY(DateTime date) => date.ToString("dd/MM/yyyy", ArabicCulture);

    /// <summary>Formats as ISO <c>yyyy-MM-dd</c>, independent of the current culture.</summary>
    public static string FormatDateISO(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Calculates a long human-readable date string (weekday, day, month name, year).</summary>
    public static string FormatDateLong(DateTime date) => date.ToString("dddd، dd MMMM yyyy", ArabicCulture);

    /// <summary>Calculates a medium human-readable date string (day, month name, year).</summary>
    public static string FormatDateMedium(DateTime date) => date.ToString("dd MMMM yyyy", ArabicCulture);

    /// <summary>Calculates a short human-readable date string (day, month name).</summary>
    public static string FormatDateShort(DateTime date) => date.ToString("dd MMMM", ArabicCulture);

    /// <summary>Calculates the 12-hour clock string <c>hh:mm ص|م</c> with a zero-padded hour.</summary>
    public static string FormatTime(DateTime time) {
        // Hour 0 maps to 12 ص, 12 to 12 م and 13 to 01 م; the modulo alone would give 0 for
        // midnight and noon, which is why 0 is replaced by 12.
        var period = time.Hour >= 12 ? "م" : "ص";
        int hour12 = time.Hour % 12;
        if (hour12 == 0) hour12 = 12;
        // Only the minutes come from the DateTime format string; the hour is the padded 12-hour
        // value computed above.
        return $"{hour12:D2}:{time:mm} {period}";
    }

    /// <summary>Calculates a time string with seconds, using the 12-hour clock format.</summary>
    public static string FormatTimeWithSeconds(DateTime time) {
        var period = time.Hour >= 12 ? "م" : "ص";
        int hour12 = time.Hour % 12;
        if (hour12 == 0) hour12 = 12;
        // Same hour conversion with seconds added: 13:05:09 becomes 01:05:09 م.
        return $"{hour12:D2}:{time:mm:ss} {period}";
    }

    /// <summary>Calculates the 12-hour clock string <c>h:mm ص|م</c> without padding the hour.</summary>
    public static string FormatTime12Hour(DateTime time) {
        var period = time.Hour >= 12 ? "م" : "ص";
        int hour12 = time.Hour % 12;
        if (hour12 == 0) hour12 = 12;
        // Without D2 the hour is not padded: 9:07 in the morning becomes 9:07 ص.
        return $"{hour12}:{time:mm} {period}";
    }

    /// <summary>Joins the date and 12-hour clock string into a single line.</summary>
    public static string FormatDateTime(DateTime dateTime) {
        var period = dateTime.Hour >= 12 ? "م" : "ص";
        int hour12 = dateTime.Hour % 12;
        if (hour12 == 0) hour12 = 12;
        return $"{dateTime:yyyy/MM/dd} {hour12:D2}:{dateTime:mm} {period}";
    }

    /// <summary>Joins the long date and time string into a single line, using the 12-hour clock format.</summary>
    public static string FormatDateTimeLong(DateTime dateTime) {
        var period = dateTime.Hour >= 12 ? "م" : "ص";
        int hour12 = dateTime.Hour % 12;
        if (hour12 == 0) hour12 = 12;
        // The date reuses FormatDateLong's pattern with the Arabic culture and is joined by الساعة
        // to an unpadded 12-hour time.
        return $"{dateTime.ToString("dddd، dd MMMM yyyy", ArabicCulture)} الساعة {hour12}:{dateTime:mm} {period}";
    }

    /// <summary>Joins the date and seconds-time string into a single line.</summary>
    public static string FormatDateTimeWithSeconds(DateTime dateTime) {
        var period = dateTime.Hour >= 12 ? "م" : "ص";
        int hour12 = dateTime.Hour % 12;
        if (hour12 == 0) hour12 = 12;
        return $"{dateTime:yyyy/MM/dd} {hour12:D2}:{dateTime:mm:ss} {period}";
    }

    /// <summary>
    /// Calculates a short relative time string ("منذ لحظات", "منذ دقيقة", "منذ 5 دقائق", …)
    /// measured from <see cref="DateTime.Now"/>.
    /// </summary>
    public static string GetRelativeTime(DateTime dateTime) {
        // A date in the future gives a negative span, which falls into the first branch and reads
        // as منذ لحظات.
        var timeSpan = DateTime.Now - dateTime;

        if (timeSpan.TotalSeconds < 60)
            return "منذ لحظات";
        // Thresholds are checked in order, each branch covering the gap up to the next: 90 seconds
        // is under 2 minutes and gives منذ دقيقة, while 150 seconds gives منذ 2 دقائق after
        // Math.Floor.
        if (timeSpan.TotalMinutes < 2)
            return "منذ دقيقة";
        if (timeSpan.TotalMinutes < 60)
            return $"منذ {Math.Floor(timeSpan.TotalMinutes)} دقائق";
        if (timeSpan.TotalHours < 2)
            return "منذ ساعة";
        if (timeSpan.TotalHours < 24)
            return $"منذ {Math.Floor(timeSpan.TotalHours)} ساعات";
        if (timeSpan.TotalDays < 2)
            return "أمس";
        if (timeSpan.TotalDays < 7)
            return $"منذ {Math.Floor(timeSpan.TotalDays)} أيام";
        if (timeSpan.TotalDays < 14)
            return "منذ أسبوع";
        if (timeSpan.TotalDays < 30)
            return $"منذ {Math.Floor(timeSpan.TotalDays / 7)} أسابيع";
        if (timeSpan.TotalDays < 60)
            return "منذ شهر";
        // Weeks and months count as 7 and 30 days: 45 days gives منذ شهر, 100 days gives منذ 3
        // أشهر, and 800 days falls through to منذ 2 سنوات.
        if (timeSpan.TotalDays < 365)
            return $"منذ {Math.Floor(timeSpan.TotalDays / 30)} أشهر";
        if (timeSpan.TotalDays < 730)
            return "منذ سنة";

        return $"منذ {Math.Floor(timeSpan.TotalDays / 365)} سنوات";
    }

    // =================================================================
    //  حساب حدود اليوم / الشهر / السنة
    // =================================================================

    /// <summary>Calculates the start-of-day boundary (00:00:00.000) for <paramref name="date"/>.</summary>
    public static DateTime GetStartOfDay(DateTime date) => date.Date;

    /// <summary>Calculates the inclusive end-of-day boundary (the last tick of the day) for <paramref name="date"/>.</summary>
    public static DateTime GetEndOfDay(DateTime date) => date.Date.AddDays(1).AddTicks(-1);

    /// <summary>
    /// Calculates the exclusive next-day boundary, for use as a half-open upper bound
    /// instead of <see cref="GetEndOfDay"/>.
    /// </summary>
    public static DateTime GetNextDayStart(DateTime date) => date.Date.AddDays(1);

    /// <summary>Calculates the start-of-month boundary for the month containing <paramref name="date"/>.</summary>
    public static DateTime GetStartOfMonth(DateTime date) => new(date.Year, date.Month, 1);

    /// <summary>Calculates the inclusive end-of-month boundary for the month containing <paramref name="date"/>.</summary>
    public static DateTime GetEndOfMonth(DateTime date) => GetStartOfMonth(date).AddMonths(1).AddTicks(-1);

    /// <summary>Calculates the exclusive next-month-start boundary, for use as a half-open upper bound.</summary>
    public static DateTime GetNextMonthStart(DateTime date) => GetStartOfMonth(date).AddMonths(1);

    /// <summary>Calculates the start-of-year boundary for the year containing <paramref name="date"/>.</summary>
    public static DateTime GetStartOfYear(DateTime date) => new(date.Year, 1, 1);

    /// <summary>Calculates the inclusive end-of-year boundary for the year containing <paramref name="date"/>.</summary>
    public static DateTime GetEndOfYear(DateTime date) => GetStartOfYear(date).AddYears(1).AddTicks(-1);

    /// <summary>Calculates the <em>today</em> inclusive date-range tuple.</summary>
    public static (DateTime Start, DateTime End) GetTodayRange() {
        // Reading Now once keeps both ends on the same day even if midnight passes during the
        // call.
        var now = DateTime.Now;
        return (GetStartOfDay(now), GetEndOfDay(now));
    }

    /// <summary>Calculates the <em>yesterday</em> inclusive date-range tuple.</summary>
    public static (DateTime Start, DateTime End) GetYesterdayRange() {
        // Subtracts a day from the current moment, then spans that whole calendar day.
        var yesterday = DateTime.Now.AddDays(-1);
        return (GetStartOfDay(yesterday), GetEndOfDay(yesterday));
    }

    /// <summary>Calculates the <em>last 7 days</em> inclusive date-range tuple (today inclusive, 6 days back).</summary>
    public static (DateTime Start, DateTime End) GetLast7DaysRange() {
        var now = DateTime.Now;
        // Seven calendar days counting today: the start is six days back at midnight and the end
        // is the last tick of today.
        return (GetStartOfDay(now.AddDays(-6)), GetEndOfDay(now));
    }

    /// <summary>Calculates the <em>last 30 days</em> inclusive date-range tuple (today inclusive, 29 days back).</summary>
    public static (DateTime Start, DateTime End) GetLast30DaysRange() {
        var now = DateTime.Now;
        // Thirty calendar days counting today, starting twenty-nine days back at midnight.
        return (GetStartOfDay(now.AddDays(-29)), GetEndOfDay(now));
    }

    /// <summary>Calculates the <em>current month</em> inclusive date-range tuple for the calendar month containing the system clock.</summary>
    public static (DateTime Start, DateTime End) GetCurrentMonthRange() {
        var now = DateTime.Now;
        return (GetStartOfMonth(now), GetEndOfMonth(now));
    }

    /// <summary>Calculates the <em>last month</em> inclusive date-range tuple.</summary>
    public static (DateTime Start, DateTime End) GetLastMonthRange() {
        // AddMonths clamps the day to the target month's length, so on the 31st of a month whose
        // predecessor is shorter it lands on that predecessor's last day, still in the previous
        // month, before the month boundaries are taken.
        var lastMonth = DateTime.Now.AddMonths(-1);
        return (GetStartOfMonth(lastMonth), GetEndOfMonth(lastMonth));
    }

    /// <summary>Calculates the <em>current year</em> inclusive date-range tuple for the calendar year containing the system clock.</summary>
    public static (DateTime Start, DateTime End) GetCurrentYearRange() {
        var now = DateTime.Now;
        return (GetStartOfYear(now), GetEndOfYear(now));
    }

    // =================================================================
    //  الفاصل الزمني والتحقق من الفترة
    // =================================================================

    /// <summary>Reports whether <paramref name="date"/> falls on the current calendar day (anchored to <see cref="DateTime.Now"/>).</summary>
    public static bool IsToday(DateTime date) => date.Date == DateTime.Now.Date;

    /// <summary>Reports whether <paramref name="date"/> falls on the calendar day before the current date (anchored to <see cref="DateTime.Now"/>).</summary>
    public static bool IsYesterday(DateTime date) => date.Date == DateTime.Now.Date.AddDays(-1);

    /// <summary>Reports whether <paramref name="date"/> falls in the same calendar month/year as the current system clock.</summary>
    public static bool IsThisMonth(DateTime date) {
        var now = DateTime.Now;
        // Year and month are both compared, so the same month of another year does not count.
        return date.Year == now.Year && date.Month == now.Month;
    }

    /// <summary>Reports whether <paramref name="date"/> falls in the same calendar year as the current system clock.</summary>
    public static bool IsThisYear(DateTime date) => date.Year == DateTime.Now.Year;

    /// <summary>Calculates the signed whole-day difference between <paramref name="start"/> and <paramref name="end"/> (using the calendar dates only).</summary>
    public static int GetDaysBetween(DateTime start, DateTime end) => (end.Date - start.Date).Days;

    /// <summary>Calculates the signed whole-hour difference between <paramref name="start"/> and <paramref name="end"/>.</summary>
    public static int GetHoursBetween(DateTime start, DateTime end) => (int)(end - start).TotalHours;

    /// <summary>Calculates a standard age (in whole years) given the birth date, anchored to the current system clock.</summary>
    public static int CalculateAge(DateTime birthDate) {
        // today keeps its time of day; the comparison below uses only the birth date's calendar
        // day.
        var today = DateTime.Now;
        var age = today.Year - birthDate.Year;

        // Subtracts a year when this year's birthday has not come yet: born in June and now March,
        // twenty-four years later, the year difference 24 becomes 23.
        if (birthDate.Date > today.AddYears(-age))
            age--;

        return age;
    }
}
