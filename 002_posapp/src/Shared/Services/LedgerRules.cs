/*
 * Holds the rules the ledger savers apply, as pure functions that can be tested on their own.
 * Document numbers take the form prefix plus five digits; the next number is read from the highest
 * existing one in the month, and a unique-key clash on the number is recognised from the error
 * text so a save can stop with a clear message. Each transaction type has a signed effect on a
 * customer or supplier balance, and PeriodBalances walks those effects back from the current
 * balance to find the balances at the start and end of a period.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// One movement on a party ledger: its date and its effect on the balance.
    /// </summary>
    public readonly record struct LedgerMove(DateTime Date, decimal Effect);

    /// <summary>
    /// Opening is the balance before the first day of the period and Closing the balance after its
    /// last day.
    /// </summary>
    public readonly record struct LedgerPeriodBalances(decimal Opening, decimal Closing);

    /// <summary>
    /// Rules the detail windows save by, kept here where a test can reach them.
    /// </summary>
    public static class LedgerRules
    {
        /// <summary>
        /// Every saver picks its paper's next number from the month's own highest, so two writing the
        /// same figure can only be two devices writing at once. Stopping is safer than writing the
        /// second copy.
        /// </summary>
        public const int MaxSaveAttempts = 2;

        /// <summary>Messages the savers show, kept with the rule that raises them.</summary>
        public const string ZeroOldDebtMessage = "المبلغ لا يكون صفراً — اكتبه موجباً للدين، أو سالباً للرصيد السابق.";

        /// <summary>Shown when a negative old debt is marked as cash.</summary>
        public const string NegativeCashOldDebtMessage =
            "الدين القديم بالسالب (رصيدٌ سابق للزبون) لا يكون نقدياً — النقد الذي يدفعه الزبون يُسجَّل «سداد».";

        /// <summary>
        /// An old debt's sign is its meaning: positive is a debt, negative is a balance the person
        /// already carried. Zero is refused, and a negative amount cannot be cash.
        /// Returns null when the amount is acceptable.
        /// </summary>
        public static string OldDebtAmountError(decimal amount, bool isCash)
        {
            // Zero is checked first, so a zero amount gets the zero message even when marked as
            // cash.
            if (amount == 0m) return ZeroOldDebtMessage;
            // Positive amounts pass whether cash or not; only a negative cash amount is refused.
            if (amount < 0m && isCash) return NegativeCashOldDebtMessage;
            return null;
        }

        /// <summary>Prefix of the month's numbers, as every saver writes them: CODE-yyyyMM-NNNNN.</summary>
        public static string MonthPrefix(string code, DateTime now)
            => code + "-" + now.ToString("yyyyMM", CultureInfo.InvariantCulture) + "-";

        /// <summary>
        /// Exactly five digits right after the prefix, optionally followed by a dash and anything;
        /// four or six digits do not match.
        /// </summary>
        static readonly Regex SequencePattern = new Regex(
            "^([0-9]{5})(?:-.*)?$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

        /// <summary>
        /// The sequence part of a number in the given month, or 0 when the number does not belong to it.
        /// Parsed with the invariant culture.
        /// </summary>
        public static int SequenceOf(string number, string monthPrefix)
        {
            // Prefixes are compared ordinally, so numbers from another month or another code give
            // 0 and never raise the maximum.
            if (string.IsNullOrEmpty(number) || !number.StartsWith(monthPrefix, StringComparison.Ordinal)) return 0;
            // With the month's prefix removed, "00042" and "00042-2" both give 42;
            // NumberStyles.None allows digits only.
            Match run = SequencePattern.Match(number.Substring(monthPrefix.Length));
            return run.Success
                ? int.Parse(run.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture)
                : 0;
        }

        /// <summary>
        /// Next number of the month after the month's highest, reading each finished
        /// number rather than COUNT(*), so two saves reading the same count cannot write the same
        /// number.
        /// </summary>
        public static string NextNumber(string monthPrefix, IEnumerable<string> existingNumbers)
        {
            // With no existing numbers, or none from this month, the highest is 0 and the result
            // ends in 00001.
            int highest = 0;
            foreach (string number in existingNumbers)
                highest = Math.Max(highest, SequenceOf(number, monthPrefix));
            // D5 pads the sequence to five digits, so 42 becomes 00042, matching what SequenceOf
            // reads back.
            return monthPrefix + (highest + 1).ToString("D5", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Whether a save failed because another save wrote the same transaction number.
        /// </summary>
        public static bool IsNumberConflict(string errorText)
        {
            // Only a unique violation as DocumentNumberRule judges it counts, and its text must
            // also name the number column or one of the two transaction tables, in any letter
            // case.
            if (!DocumentNumberRule.IsUniqueViolation(errorText)) return false;
            string text = errorText;
            return text.Contains("TransactionNumber", StringComparison.OrdinalIgnoreCase)
                || text.Contains("CustomerTransactions", StringComparison.OrdinalIgnoreCase)
                || text.Contains("SupplierTransactions", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Message when a save stops, naming both that nothing was recorded and what to do next,
        /// with the innermost error's text as detail.
        /// </summary>
        public static string UnexpectedFailureMessage(string operation, Exception ex)
        {
            // Walks to the innermost exception, because that one usually carries the database's
            // own message.
            Exception root = ex;
            while (root.InnerException != null) root = root.InnerException;

            return $"تعذّر حفظ {operation} — لم يُسجَّل شيء ولم يتغيّر أي رصيد.\n"
                 + $"أعد المحاولة، وإن تكرّر فأبلغ الدعم.\n"
                 + $"(التفاصيل: {root.Message})";
        }

        /// <summary>
        /// Tells the user that another device saved the same number at the same moment, that
        /// nothing was recorded, and to try again.
        /// </summary>
        public static string NumberConflictMessage(string operation)
            => $"تعذّر حفظ {operation}: جهازٌ آخر سجّل حركةً بالرقم نفسه في اللحظة ذاتها.\n"
             + $"لم يُسجَّل شيء ولم يتغيّر أي رصيد — أعد المحاولة.";

        /// <summary>
        /// A debt increases what a customer owes, a payment or return decreases it, and any other
        /// type has no effect.
        /// </summary>
        public static decimal CustomerEffect(string type, decimal amount)
        {
            // Type names are matched exactly; any other text, including null, falls to the default
            // and changes nothing.
            switch (type)
            {
                case "دين قديم":
                case "آجل":
                case "بيع آجل":
                    return amount;
                case "سداد":
                case "سداد نقدي":
                case "مرتجع آجل":
                case "سداد خدمات":
                case "سداد متعدد":
                    return -amount;
                default:
                    return 0m;
            }
        }

        /// <summary>See <see cref="CustomerEffect"/>; the same rule from the supplier's side.</summary>
        public static decimal SupplierEffect(string type, decimal amount)
        {
            // Matches the customer rule except that the credit purchase type raises the balance
            // where the customer side has the credit sale type.
            switch (type)
            {
                case "دين قديم":
                case "شراء آجل":
                case "آجل":
                    return amount;
                case "سداد":
                case "سداد نقدي":
                case "مرتجع آجل":
                case "سداد خدمات":
                case "سداد متعدد":
                    return -amount;
                default:
                    return 0m;
            }
        }

        /// <summary>
        /// The balance before a period and the balance at its end, given the current balance and the moves.
        ///
        /// <para>
        /// Moves after the period are taken back from the current balance to give the closing balance;
        /// moves inside the period are taken back from that to give the opening balance.
        /// </para>
        /// </summary>
        public static LedgerPeriodBalances PeriodBalances(
            decimal currentBalance, IEnumerable<LedgerMove> moves, DateTime? fromDay, DateTime? toDay)
        {
            // The end bound is the day after toDay, so moves at any time on toDay itself still
            // fall inside the period.
            DateTime? fromDate = fromDay.HasValue ? fromDay.Value.Date : (DateTime?)null;
            DateTime? after = toDay.HasValue ? toDay.Value.Date.AddDays(1) : (DateTime?)null;

            decimal afterEnd = 0m, inside = 0m;
            foreach (LedgerMove move in moves)
            {
                // Zero effects, such as types the effect rules ignore, are skipped.
                if (move.Effect == 0) continue;
                // A move on or after the day after the end counts as later; a move before fromDay
                // falls in neither sum, and with no toDay nothing counts as later.
                if (after.HasValue && move.Date >= after.Value)
                    afterEnd += move.Effect;
                else if (!fromDate.HasValue || move.Date >= fromDate.Value)
                    inside += move.Effect;
            }

            // Example: a current balance of 500, later moves of +100 and period moves of +50 and
            // −20 give closing 400 and opening 370.
            decimal closing = currentBalance - afterEnd;
            return new LedgerPeriodBalances(closing - inside, closing);
        }
    }
}
