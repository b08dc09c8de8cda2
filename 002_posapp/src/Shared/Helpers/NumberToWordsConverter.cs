/*
 * Writes an amount in Arabic words for the "amount in words" line of printed documents: the whole
 * dinars, then the fraction as dirhams (a Libyan dinar has 1000 dirhams), e.g. 1250.5 →
 * "ألف ومائتان وخمسون دينار و500 درهم".
 */
using System.Collections.Generic;

namespace pos_app.Shared.Helpers
{
    public static class NumberToWordsConverter
    {
        private static readonly string[] Ones =
        {
            "", "واحد", "اثنان", "ثلاثة", "أربعة", "خمسة", "ستة", "سبعة", "ثمانية", "تسعة",
            "عشرة", "أحد عشر", "اثنا عشر", "ثلاثة عشر", "أربعة عشر", "خمسة عشر", "ستة عشر",
            "سبعة عشر", "ثمانية عشر", "تسعة عشر",
        };
        private static readonly string[] Tens =
            { "", "", "عشرون", "ثلاثون", "أربعون", "خمسون", "ستون", "سبعون", "ثمانون", "تسعون" };
        private static readonly string[] Hundreds =
            { "", "مائة", "مائتان", "ثلاثمائة", "أربعمائة", "خمسمائة", "ستمائة", "سبعمائة", "ثمانمائة", "تسعمائة" };

        // (one, two, plural 3-10, singular 11+)
        private static readonly (long Size, string One, string Two, string Few, string Many)[] Scales =
        {
            (1_000_000_000, "مليار", "ملياران", "مليارات", "مليار"),
            (1_000_000, "مليون", "مليونان", "ملايين", "مليون"),
            (1_000, "ألف", "ألفان", "آلاف", "ألف"),
        };

        /// <summary>
        /// Amounts are whole dinars plus up to three decimal places of dirhams; a negative amount
        /// is converted as its absolute value, and a prefix marks it as negative.
        /// </summary>
        public static string ConvertToArabicWords(decimal amount)
        {
            bool negative = amount < 0;
            amount = Math.Abs(amount);
            long whole = (long)Math.Floor(amount);
            // The fraction is rounded to whole dirhams, so 2.9996 gives 999.6, which rounds to
            // 1000.
            int dirhams = (int)Math.Round((amount - whole) * 1000m, MidpointRounding.AwayFromZero);
            // A fraction that rounds up to 1000 dirhams carries into the dinars: 2.9996 becomes 3
            // dinars with no dirham part.
            if (dirhams == 1000) { whole++; dirhams = 0; }

            string text = (whole == 0 ? "صفر" : Words(whole)) + " دينار";
            if (dirhams > 0) text += " و" + Words(dirhams) + " درهم";
            return negative ? "سالب " + text : text;
        }

        /// <summary>
        /// Takes the largest scale first, so 2005000 gives "مليونان" and then "خمسة آلاف", joined
        /// by " و".
        /// </summary>
        private static string Words(long n)
        {
            var parts = new List<string>();
            foreach (var (size, one, two, few, many) in Scales)
            {
                long count = n / size;
                n %= size;
                if (count == 0) continue;
                // A count of 3 to 10 takes the plural form and 11 or more the singular, so 15000
                // gives "خمسة عشر ألف".
                parts.Add(count switch
                {
                    1 => one,
                    2 => two,
                    <= 10 => Below1000((int)count) + " " + few,
                    _ => Below1000((int)count) + " " + many,
                });
            }
            // The remainder below 1000 comes last, so an exact multiple such as 3000 adds no
            // trailing part.
            if (n > 0) parts.Add(Below1000((int)n));
            return string.Join(" و", parts);
        }

        private static string Below1000(int n)
        {
            var parts = new List<string>();
            // For 125, this step adds "مائة" and leaves 25 for the tens, so the result is "مائة
            // وخمسة وعشرون".
            if (n >= 100) { parts.Add(Hundreds[n / 100]); n %= 100; }
            if (n > 0 && n < 20) parts.Add(Ones[n]);
            else if (n >= 20)
            {
                // Arabic says the ones before the tens: "خمسة وعشرون".
                parts.Add(n % 10 == 0 ? Tens[n / 10] : Ones[n % 10] + " و" + Tens[n / 10]);
            }
            return string.Join(" و", parts);
        }
    }
}
