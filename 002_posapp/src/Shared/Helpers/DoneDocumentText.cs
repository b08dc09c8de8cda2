/*
 * Builds the payment-done banner from the document label, the total with two decimals and the
 * payment wording, then appends exactly one print-result suffix. WithPrintResult first strips any
 * earlier suffix, so marking a banner printed after a failure replaces the failure text instead of
 * stacking both.
 */
using System;
using System.Globalization;

namespace pos_app.Shared.Helpers
{
    /// <summary>
    /// <para>نصّ لافتة «تمّ الدفع».</para>
    /// <para>مثاله: «فاتورة مبيعات — ١٬٢٣٤٫٥٠ د.ل نقداً · طُبعت».</para>
    /// <para>لاحقة نتيجة الطباعة تُستبدل ولا تتراكم.</para>
    /// </summary>
    public static class DoneDocumentText
    {
        /// <summary>لاحقة «طُبعت».</summary>
        public const string PrintedSuffix = " · طُبعت";

        /// <summary>لاحقة فشل الطباعة.</summary>
        public const string PrintFailedSuffix = " · تعذّرت الطباعة — تحقّق من الطابعة";

        /// <param name="verb">فعل العمليّة: «فاتورة مبيعات» / «فاتورة شراء» / «مرتجع بيع» / «مرتجع شراء».</param>
        /// <param name="total">الإجمالي.</param>
        /// <param name="paymentMethod">طريقة الدفع (نقدي/آجل/خدمات/متعدد).</param>
        /// <param name="electronic">هل الدفع إلكتروني (يغلب العرض «إلكترونياً» على طريقة الدفع الخام).</param>
        public static string Build(string verb, decimal total, string paymentMethod, bool electronic)
        {
            // Electronic payment overrides the method; a method outside the four known values is
            // shown as given.
            string how = electronic ? "إلكترونياً" : paymentMethod switch
            {
                "نقدي" => "نقداً",
                "آجل" => "آجلاً",
                "خدمات" => "بالخدمات",
                "متعدد" => "بدفعٍ متعدد",
                _       => paymentMethod,
            };
            // Invariant N2 formatting gives digit grouping and two decimals, so 1234.5 becomes
            // 1,234.50.
            return $"{verb} — {total.ToString("N2", CultureInfo.InvariantCulture)} د.ل {how}";
        }

        /// <summary>ألصق لاحقة نتيجة الطباعة بعد إزالة أيّ لاحقةٍ سابقة، فلا تتراكم لو استُدعيت مرّتين.</summary>
        public static string WithPrintResult(string text, bool printed)
        {
            return (StripPrintResult(text)) + (printed ? PrintedSuffix : PrintFailedSuffix);
        }

        private static string StripPrintResult(string text)
        {
            // At most one suffix is removed per call, which suffices because WithPrintResult never
            // leaves more than one.
            foreach (var suffix in new[] { PrintedSuffix, PrintFailedSuffix })
            {
                if (text.EndsWith(suffix, StringComparison.Ordinal))
                    return text.Substring(0, text.Length - suffix.Length);
            }
            return text;
        }
    }
}
