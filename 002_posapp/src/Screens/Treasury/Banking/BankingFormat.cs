/*
 * Formats banking amounts and operation counts as ready-made display text.
 */
namespace pos_app.Screens.Treasury.Banking
{
    /// <summary>
    /// صياغة نصوص التدفق مسبقاً (كما في<see cref="BankingCard"/>):
    /// المبالغ بمنزلتين عشريتين، وعدد العمليات بصيغة العدد العربية — <c>{n} عملية</c> للصفر.
    /// </summary>
    internal static class BankingFormat
    {
        /// <summary>
        /// Invariant culture keeps the output the same on every machine: 1234.5 becomes 1,234.50.
        /// </summary>
        public static string Money(decimal v) => v.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// 1 and 2 get fixed words and 3 to 10 the plural form; 0, 11 and above, and negatives get
        /// the number with the singular noun.
        /// </summary>
        public static string Operations(int n) => n switch
        {
            0 => $"{n} عملية",
            1 => "عملية واحدة",
            2 => "عمليتان",
            >= 3 and <= 10 => $"{n} عمليات",
            _ => $"{n} عملية",
        };
    }
}
