/*
 * The date rule of documents entered by hand (purchases, purchase returns, expenses, edited
 * documents): a future day is refused, today means now, and a past day is allowed after an explicit
 * confirmation that names the day (and warns when it falls in a shift already closed). A past day
 * keeps the time of day it was entered at, so documents of one day stay in entry order.
 */
using System.Globalization;

namespace pos_app.Shared.Helpers
{
    public static class PurchaseDateRule
    {
        /// <summary>The wording of one kind of document.</summary>
        public sealed record Kind(string Noun, string FutureMessage, string ConfirmTitle);

        public static readonly Kind Purchase = new("فاتورة الشراء",
            "لا تُحفظ فاتورة شراء بتاريخٍ لاحقٍ لليوم.\nاختر تاريخ اليوم أو يوماً سابقاً.",
            "شراء بتاريخ سابق");

        public static readonly Kind PurchaseReturn = new("مرتجع الشراء",
            "لا يُحفظ مرتجع شراء بتاريخٍ لاحقٍ لليوم.\nاختر تاريخ اليوم أو يوماً سابقاً.",
            "مرتجع بتاريخ سابق");

        public static string FutureMessage => Purchase.FutureMessage;
        public static string ConfirmTitle => Purchase.ConfirmTitle;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>A picker left empty gives the default date.</summary>
        public static bool IsUnset(DateTime day) => day.Date == DateTime.MinValue.Date;

        public static bool IsFuture(DateTime day, DateTime now) => !IsUnset(day) && day.Date > now.Date;

        public static bool IsBackDated(DateTime day, DateTime now) => !IsUnset(day) && day.Date < now.Date;

        /// <summary>Today (or no day) is now; a past day keeps now's time of day.</summary>
        public static DateTime Resolve(DateTime day, DateTime now) =>
            IsUnset(day) || day.Date >= now.Date ? now : day.Date + now.TimeOfDay;

        /// <summary>The date the service records for a back-dated document, or null when it is not back-dated.</summary>
        public static DateTime? ForService(DateTime day, DateTime now) =>
            IsBackDated(day, now) ? Resolve(day, now) : null;

        /// <summary>The confirm button: «حفظ بتاريخ 2026-12-01».</summary>
        public static string ConfirmText(DateTime day) => "حفظ بتاريخ " + day.ToString("yyyy-MM-dd", Inv);

        /// <summary>
        /// The question before a back-dated save: the day and how far back it is, and a warning when
        /// the day falls in a shift the user already closed.
        /// </summary>
        public static string ConfirmMessage(DateTime day, DateTime now, DateTime? lastClose, Kind kind = null)
        {
            kind ??= Purchase;
            int days = (now.Date - day.Date).Days;
            var text = $"تاريخ {kind.Noun} {day.ToString("yyyy-MM-dd", Inv)} — قبل {days.ToString(Inv)} يوم.";
            if (lastClose is { } closed && Resolve(day, now) <= closed)
                text += "\n\n" + ClosedShiftWarning(closed, "سيُسجَّل في الوردية المفتوحة لا في الوردية المغلقة");
            return text + "\n\nهل تريد الحفظ بهذا التاريخ؟";
        }

        /// <summary>A day before the user's last shift close: the close time and what follows from it.</summary>
        public static string ClosedShiftWarning(DateTime lastClose, string clause) =>
            $"⚠ هذا التاريخ قبل إغلاق ورديتك الأخيرة ({lastClose.ToString("yyyy-MM-dd HH:mm", Inv)}) — {clause}.";
    }
}
