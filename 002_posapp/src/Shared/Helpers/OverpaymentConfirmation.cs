/*
 * Decides when a typed payment exceeds the current debt and builds the confirmation text for that
 * case, for customers and suppliers alike. Needed is the check; CustomerMessage and
 * SupplierMessage only supply role wording to the shared Message builder, which picks between a
 * no-debt text and a text showing the excess.
 */
using System;
using System.Globalization;

namespace pos_app.Shared.Helpers
{
    /// <summary>
    /// رسالة تأكيد قبل الحفظ عندما يتجاوز المبلغ المكتوب الدين —
    /// للسداد والتحصيل في الحالتين (زبون/مورد).
    /// </summary>
    public static class OverpaymentConfirmation
    {
        public const string Title = "المبلغ أكبر من الدين";
        public const string ConfirmButtonText = "حفظ السداد";

        /// <summary>أدنى تفاوت يُعدّ زيادة فعلية (0.005).</summary>
        public const decimal DisplayTolerance = 0.005m;

        /// <summary>
        /// Only an excess above 0.005 counts: debt 100 with amount 100.004 needs no prompt, while
        /// 100.01 does.
        /// </summary>
        public static bool Needed(decimal currentDebt, decimal amount) =>
            amount - currentDebt > DisplayTolerance;

        public static string CustomerMessage(string? name, decimal currentDebt, decimal amount) =>
            Message("الزبون", name, currentDebt, amount,
                "تصير رصيداً للزبون عندك", "ليس عليه دين", "وله عندك رصيد", "يصير رصيداً للزبون عندك");

        public static string SupplierMessage(string? name, decimal currentDebt, decimal amount) =>
            Message("المورد", name, currentDebt, amount,
                "تصير رصيداً لك عند المورد", "ليس له دينٌ عليك", "ولك عنده رصيد", "يصير رصيداً لك عند المورد");

        private static string Message(
            string who, string? name, decimal currentDebt, decimal amount,
            string consequence, string noDebt, string hasCredit, string wholeConsequence)
        {
            var title = string.IsNullOrWhiteSpace(name) ? who : $"{who} «{name.Trim()}»";
            // لا دين ⇒ المبلغ كلّه يصير رصيداً
            if (currentDebt <= DisplayTolerance)
            {
                // A debt below -0.005 means the party already holds credit, shown as a positive
                // amount: debt -20 adds 20.00 after the hasCredit phrase.
                var credit = currentDebt < -DisplayTolerance
                    ? $" {hasCredit} {Money(-currentDebt)}" : "";
                return $"{title} {noDebt}{credit}.\n" +
                       $"المبلغ المكتوب: {Money(amount)}\n" +
                       $"المبلغ كلّه {wholeConsequence}.\n\n" +
                       "هل تريد حفظه بهذا المبلغ؟";
            }
            // Debt is above tolerance here, so debt 80 and amount 100 report an excess of 20.00.
            var extra = amount - currentDebt;
            return $"دين {title}: {Money(currentDebt)}\n" +
                   $"المبلغ المكتوب: {Money(amount)}\n" +
                   $"الزيادة {Money(extra)} {consequence}.\n\n" +
                   "السداد لا يُحذف بعد حفظه — هل تريد حفظه بهذا المبلغ؟";
        }

        /// <summary>
        /// Invariant culture keeps the separators fixed whatever the machine culture: 1234.5 gives
        /// 1,234.50.
        /// </summary>
        private static string Money(decimal value) =>
            value.ToString("N2", CultureInfo.InvariantCulture) + " د.ل";
    }
}
