/*
 * Decides what time a shift is closed at, parses the operator's 12-hour time entry, checks whether
 * the device clock has drifted from the server's, and builds the matching Arabic warning and
 * rejection texts. All members are pure static functions: callers pass in the current time and
 * clock readings, so nothing here reads a clock or keeps state. ChosenMinute turns the entered
 * text into a minute, and Resolve or ClampToNow then keep it from landing in the future.
 */
using System;
using System.Globalization;

namespace pos_app.Shared.Services;

/// <summary>
/// C3 — قاعدة وقت إقفال الوردية: يُغلَق بالوقت الذي يختاره المالك، لا بساعة السيرفر وحدها.
/// <para>القاعدة المعتمدة:</para>
/// <list type="bullet">
/// <item>إن اختار المالك وقتاً في الماضي ⇒ يُقبَل ويُسجَّل كما اختاره (مقرَّباً إلى الدقيقة).</item>
/// <item>إن اختار الدقيقة الحالية أو وقتاً في المستقبل ⇒ <b>يُسقَط إلى «الآن»</b>.</item>
/// </list>
/// </summary>
public static class ShiftCloseTimeRule
{
    /// <summary>
    /// سقف «الساعة المُعانِدة» بالثواني: حتى هذا الفرق بين ساعة هذا الجهاز وساعة السيرفر يُسكَت.
    /// الفرق الأكبر يُحذَّر منه.
    /// </summary>
    public const int MaxClockGapSeconds = 60;

    /// <summary>
    /// Shared by AlreadyClosedMessage and IsAlreadyClosed, so a message built here is always
    /// recognised by the ordinal prefix test.
    /// </summary>
    private const string AlreadyClosedPrefix = "لم تُغلق الوردية: أُغلقت هذه الوردية للتوّ";

    /// <summary>
    /// نصّ تحذير فرق الساعة: يعرض وقتي الجهاز والسيرفر معاً (مع التاريخ إن اختلف اليوم بينهما).
    /// </summary>
    public static string ClockGapWarning(DateTime pcNow, DateTime serverNow)
    {
        // The "hh" format is 12-hour, so the morning/evening marker is added from Hour instead.
        // For example, 13:05:09 shows as 01:05:09 plus the evening marker. The date is shown only
        // when the two clocks fall on different days.
        string Show(DateTime t) =>
            (pcNow.Date == serverNow.Date ? "" : t.ToString("yyyy/MM/dd ", CultureInfo.InvariantCulture))
            + t.ToString("hh:mm:ss", CultureInfo.InvariantCulture)
            + (t.Hour >= 12 ? " م" : " ص");

        return "⚠️ ساعة هذا الجهاز تختلف عن ساعة السيرفر بأكثر من دقيقة:\n"
            + $"ساعة هذا الجهاز {Show(pcNow)}، وساعة السيرفر {Show(serverNow)}.\n"
            + "قد يخرج من حساب الدرج بيعٌ يُسجَّل في هذه اللحظات، فاضبط الساعة الخطأ منهما قريباً.";
    }

    /// <param name="chosenMinute">الوقت الذي اختاره المالك.</param>
    /// <param name="now">الوقت الحالي (يُمرَّر من مصدر الزمن؛ لا يُقرأ هنا).</param>
    /// <returns>وقت الإقفال المعتمد: عند الدقيقة الحالية أو المستقبل يُسقَط إلى <paramref name="now"/>.</returns>
    public static DateTime Resolve(DateTime chosenMinute, DateTime now)
    {
        // Building a new DateTime drops seconds, sub-second ticks and Kind. Example: with now at
        // 10:29:10, a choice of 10:29:45 becomes 10:29 and equals the current minute, so now is
        // returned; a choice of 10:28:45 returns 10:28:00.
        var chosen = new DateTime(chosenMinute.Year, chosenMinute.Month, chosenMinute.Day, chosenMinute.Hour, chosenMinute.Minute, 0);
        var nowAtMinute = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
        // الدقيقة الحالية أو المستقبل ⇒ «الآن»؛ وإلا الاختيار مقرَّباً إلى الدقيقة.
        return chosen >= nowAtMinute ? now : chosen;
    }

    /// <summary>تثبيت اختياري في الماضي فقط (أو الآن بالضبط): مستقبلٌ ⇒ يُلحَق بالحاضر.</summary>
    public static DateTime ClampToNow(DateTime closeAt, DateTime now) =>
        closeAt > now ? now : closeAt;

    /// <summary>
    /// تحليل نصّ وقت الإقفال (ساعة من 1 إلى 12 ودقائق) والفترة (صباحاً/مساءً) إلى دقيقة مطلقة
    /// في يوم <paramref name="date"/>. المدخلات غير الصالحة تُرفَض بـ<c>null</c>.
    /// </summary>
    public static DateTime? ChosenMinute(DateTime date, string? timeText, string? period)
    {
        // Only hours 1–12 with a zero day part pass. "7:30" is accepted, while "0:15", "13:00" and
        // "1.02:00" give null. Seconds in the text are parsed but never used.
        if (!TimeSpan.TryParse(timeText, CultureInfo.InvariantCulture, out TimeSpan span)
            || span.Days != 0 || span.Hours is < 1 or > 12)
            return null; // مدخلات غير صالحة ⇒ null (لا تقريب)
        // Any period other than the exact evening text, including null, counts as morning. So 12
        // in the morning becomes 0 (midnight), and 12 in the evening becomes 12 (noon).
        int h = span.Hours % 12; // 12 ⇒ 0 قبل إضافة الفترة
        if (period == "مساءً") h += 12;
        return date.Date.AddHours(h).AddMinutes(span.Minutes);
    }

    /// <summary>
    /// هل يبتعد وقت السيرفر عن قراءتي ساعة الجهاز <paramref name="pcBefore"/> و
    /// <paramref name="pcAfter"/> (حول طلب الوقت من السيرفر) بأكثر من <see cref="MaxClockGapSeconds"/>؟
    /// وقتٌ يقع بين القراءتين لا فرق فيه.
    /// </summary>
    public static bool ClockTooFar(DateTime pcBefore, DateTime pcAfter, DateTime serverNow)
    {
        // The gap is measured to the nearer edge of the device-clock window. Example: with
        // readings 10:00:00 and 10:00:02, a server time of 10:01:05 gives 63 seconds.
        double gap =
            serverNow < pcBefore ? (pcBefore - serverNow).TotalSeconds
            : serverNow > pcAfter ? (serverNow - pcAfter).TotalSeconds
            : 0;
        // The test is strictly greater than, so a gap of exactly 60 seconds raises no warning.
        return gap > MaxClockGapSeconds;
    }

    /// <summary>هل الرسالة رسالةُ «أُغلقت هذه الوردية للتوّ»؟</summary>
    public static bool IsAlreadyClosed(string? message) =>
        message != null && message.StartsWith(AlreadyClosedPrefix, StringComparison.Ordinal);

    /// <summary>رسالة رفض إقفالٍ ثانٍ لوردية أُغلقت للتوّ، مع وقت آخر إقفال إن عُرف.</summary>
    public static string AlreadyClosedMessage(DateTime? lastClose) =>
        AlreadyClosedPrefix + " (بضغطةٍ سابقة أو من جهازٍ آخر)"
        + (lastClose.HasValue
            ? " عند " + lastClose.Value.ToString("yyyy/MM/dd hh:mm", CultureInfo.InvariantCulture)
              + " " + (lastClose.Value.Hour >= 12 ? "م" : "ص")
            : "")
        + ".\nلم يُسجَّل إغلاقٌ ثانٍ — حُدِّثت الشاشة لتعرض الوردية الحالية؛ راجعها ثم أغلقها إن لزم.";
}
