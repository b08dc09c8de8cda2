/*
 * Turns the days since the last purchase into a short Arabic phrase, with separate forms for 1, 2,
 * 3 to 10 and larger counts. A null date gives an empty string, and dates on or after today share
 * the same-day phrase.
 */
using System;

namespace pos_app.Shared.Helpers
{

    public static class PurchaseAgo
    {
        public static string Short(DateTime? lastPurchase, DateTime today)
        {
            if (!lastPurchase.HasValue) return string.Empty;

            var days = (int)(today.Date - lastPurchase.Value.Date).TotalDays;
            if (days <= 0) return "اليوم";
            if (days == 1) return "أمس";
            if (days == 2) return "قبل يومين";
            if (days <= 10) return $"قبل {days} أيام";
            if (days < 60) return $"قبل {days} يوم";
            if (days < 365)
            {
                // Months are 30-day blocks, so 60 to 364 days give 2 to 12. Years are 365-day
                // blocks, so 400 days gives 1.
                var months = days / 30;
                return months == 2 ? "قبل شهرين" :
                    months <= 10 ? $"قبل {months} شهور" : $"قبل {months} شهر";
            }

            var years = days / 365;
            if (years == 2) return "قبل سنتين";
            if (years == 1) return "قبل سنة";
            return years <= 10 ? $"قبل {years} سنوات" : $"قبل {years} سنة";
        }
    }
}
