/*
 * Builds monthly document numbers of the form kind-yyyyMM-sequence and sorts save exceptions into
 * categories and user messages, all without touching a database. A caller forms the month prefix,
 * reads the existing numbers, passes them to HighestSequence, and hands that result with an
 * isTaken check to NextFree. When a save fails, ErrorText flattens the exception chain. That text
 * is then matched by case-insensitive substring to tell number clashes, barcode clashes, lost
 * connections and full disks apart. Each case has its own message builder.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace pos_app.Shared.Services;

/// <summary>
/// منطق توليد أرقام المستندات (مشتريات/مرتجعات) وتصنيف أخطاء الحفظ — نقي وبلا قاعدة بيانات ليظل قابلاً للاختبار.
///
/// الشكل: <c>P-202612-01234</c> — بادئة نوع المستند + شهر الإنشاء + تسلسل الشهر.
///
/// <para>الرقم الجديد: (أكبر تسلسل مُستخدم في الشهر) + 1، مع تخطّي أي رقمٍ مأخوذ.</para>
/// </summary>
public static class DocumentNumberRule
{
    public const string PurchaseKind = "P";
    public const string PurchaseReturnKind = "PR";

    /// <summary>أقصى عدد لمحاولات الحفظ عند اصطدام الرقم.</summary>
    public const int MaxSaveAttempts = 3;

    /// <summary>
    /// Accepts only P or PR, exactly six digits of month and exactly five of sequence; a sequence
    /// past 99999 formats with six digits and no longer matches.
    /// </summary>
    private static readonly Regex SystemPattern = new(@"^(P|PR)-\d{6}-\d{5}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// بادئة الشهر حسب نوع المستند: <c>P-yyyyMM-</c> للشراء و<c>PR-yyyyMM-</c> للمرتجع.
    /// </summary>
    public static string MonthPrefix(string kind, DateTime now)
        => kind + "-" + now.ToString("yyyyMM", CultureInfo.InvariantCulture) + "-";

    /// <summary>
    /// D5 pads to at least five digits: the prefix "P-202612-" with sequence 1234 gives
    /// "P-202612-01234".
    /// </summary>
    public static string Format(string monthPrefix, int sequence)
        => monthPrefix + sequence.ToString("D5", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null, empty and whitespace text, and any text holding five X's in a row, count as not being
    /// a real number.
    /// </summary>
    public static bool IsPlaceholder(string number)
        => string.IsNullOrWhiteSpace(number) || number.Contains("XXXXX", StringComparison.Ordinal);

    /// <summary>
    /// هل الرقم مُولَّدٌ من النظام بالشكل <c>P-yyyyMM-#####</c> ومن النوع المعطى؟
    /// </summary>
    public static bool IsSystemNumber(string number, string kind)
    {
        if (string.IsNullOrWhiteSpace(number)) return false;
        var n = number.Trim();
        // The kind check is needed because the pattern accepts both kinds: with kind "P", a
        // "PR-..." number fails because it does not start with "P-". Trimming first keeps
        // surrounding spaces from breaking the match.
        return SystemPattern.IsMatch(n) && n.StartsWith(kind + "-", StringComparison.Ordinal);
    }

    /// <summary>
    /// تسلسل الرقم داخل الشهر المعطى — 0 إن لم يكن الرقم من هذا الشهر.
    /// </summary>
    public static int SequenceOf(string number, string monthPrefix)
    {
        if (string.IsNullOrWhiteSpace(number)) return 0;
        var n = number.Trim();
        if (!n.StartsWith(monthPrefix, StringComparison.Ordinal)) return 0;
        // NumberStyles.None rejects signs, spaces and separators, so only plain digits after the
        // prefix count. With prefix "P-202612-", "P-202612-01234" gives 1234. A number from
        // another month, trailing text, a zero sequence or an overflowing value all give 0.
        return int.TryParse(n[monthPrefix.Length..], NumberStyles.None,
            CultureInfo.InvariantCulture, out var v) && v > 0 ? v : 0;
    }

    /// <summary>أكبر تسلسل من بين أرقامٍ مُعطاة — عند انعدامها يُرجع 0 فيبدأ الشهر من 1.</summary>
    public static int HighestSequence(string monthPrefix, System.Collections.Generic.IEnumerable<string> numbers)
    {
        // Numbers from other months or that cannot be parsed contribute 0, so an empty sequence
        // returns 0 and the month starts at 1.
        int max = 0;
        foreach (var n in numbers)
            max = Math.Max(max, SequenceOf(n, monthPrefix));
        return max;
    }

    /// <summary>
    /// الرقم الحرّ التالي: (أكبر تسلسل مُستخدم) + 1، ثم تخطٍّ لأيّ رقمٍ يُعيد
    /// <paramref name="isTaken"/> أنه مأخوذ — بحدّ أقصى قبل الإجهاض.
    /// </summary>
    public static string NextFree(string monthPrefix, int highestUsedSequence,
        Func<string, bool> isTaken)
    {
        // A negative highest value is clamped to 0, so the first candidate is sequence 1. For
        // example, if the highest is 7 and 00008 is taken, the loop tries 00008 and then returns
        // ...-00009.
        var start = Math.Max(0, highestUsedSequence);
        // Stops after 100,000 candidates and throws, instead of looping forever when isTaken keeps
        // returning true.
        for (int guard = 0; guard < 100_000; guard++)
        {
            start++;
            var candidate = Format(monthPrefix, start);
            if (!isTaken(candidate)) return candidate;
        }
        throw new InvalidOperationException("تعذّر إيجاد رقم مستندٍ حرّ لهذا الشهر");
    }

    /// <summary>
    /// الرقم المعتمد عند استعادة مسودّة: يبقى الرقم الحالي إن كان فعلياً،
    /// وإلا رقم المسودّة إن كان فعلياً، وإلا الحالي كما هو.
    /// </summary>
    public static string OnRestore(string currentNumber, string draftNumber)
    {
        // A real current number always wins; the draft's number, trimmed, fills in only a
        // placeholder. If both are placeholders, the current value is returned, with null turned
        // into an empty string.
        if (!IsPlaceholder(currentNumber)) return currentNumber;
        return !IsPlaceholder(draftNumber) ? draftNumber.Trim() : (currentNumber ?? string.Empty);
    }

    /// <summary>
    /// هل الخطأ تعارضُ رقم مستند (فريدة على الرقم دون الباركود)؟
    /// </summary>
    public static bool IsNumberConflictError(string errorText)
    {
        if (string.IsNullOrEmpty(errorText)) return false;
        // The barcode test runs first, so a product-constraint clash is never also reported as a
        // number clash, even when the error text also names a purchase table.
        if (!IsUniqueViolation(errorText)) return false;
        if (IsBarcodeConflictError(errorText)) return false;
        return Has(errorText, "PurchaseNumber") || Has(errorText, "ReturnNumber")
            || Has(errorText, "TransactionNumber")
            || Has(errorText, "IX_Purchases") || Has(errorText, "IX_PurchaseReturns")
            || Has(errorText, "IX_SupplierTransactions") || Has(errorText, "SupplierTransactions")
            || Has(errorText, "Purchase");
    }

    /// <summary>
    /// هل الخطأ تعارض باركود (<c>IX_Products</c> والأصناف المتعددة)؟
    /// </summary>
    public static bool IsBarcodeConflictError(string errorText)
    {
        if (string.IsNullOrEmpty(errorText)) return false;
        if (!IsUniqueViolation(errorText)) return false;
        // Only a unique violation whose text names Barcode, IX_Products or ProductVariants counts
        // as a barcode clash.
        return Has(errorText, "Barcode") || Has(errorText, "IX_Products")
            || Has(errorText, "ProductVariants");
    }

    /// <summary>
    /// نصّ كلّ سلسلة الأخطاء الداخلية لخطأ الحفظ، بعمقٍ أقصاه تسع طبقات.
    /// </summary>
    public static string ErrorText(Exception ex)
    {
        var sb = new StringBuilder();
        // Writes one "TypeName: message" line per exception, depth first. An AggregateException
        // follows every inner exception; any other type follows only InnerException. Depth starts
        // at 0 and stops past 8, so a single chain yields at most nine lines.
        Append(ex, 0);
        return sb.ToString();

        void Append(Exception? e, int depth)
        {
            if (e == null || depth > 8) return;
            sb.Append(e.GetType().Name).Append(": ").Append(e.Message).Append('\n');
            if (e is AggregateException agg)
                foreach (var inner in agg.InnerExceptions) Append(inner, depth + 1);
            else
                Append(e.InnerException, depth + 1);
        }
    }

    /// <summary>
    /// هل نصّ الخطأ انتهاكُ قيدٍ فريد؟
    /// </summary>
    public static bool IsUniqueViolation(string errorText)
        => !string.IsNullOrEmpty(errorText)
           && (Has(errorText, "UNIQUE") || Has(errorText, "duplicate"));

    /// <summary>
    /// هل الخطأ انقطاعَ اتصالٍ بقاعدة البيانات أو تعذّرَ الوصول إليها (SQL Server أو SQLite)؟
    /// </summary>
    public static bool IsConnectionError(string errorText)
    {
        if (string.IsNullOrEmpty(errorText)) return false;
        // Combines SQL Server network and timeout texts with SQLite locked, open and I/O texts.
        // The SQLite codes are matched with their colon so that, for example, "SQLite Error 50:"
        // does not count as "SQLite Error 5:".
        return Has(errorText, "network-related")
               || Has(errorText, "transport-level")
               || Has(errorText, "Timeout expired")
               || Has(errorText, "timeout period elapsed")
               || Has(errorText, "server was not found")
               || Has(errorText, "Unable to connect")
               || Has(errorText, "forcibly closed")
               || Has(errorText, "semaphore timeout")
               || Has(errorText, "TCP Provider")
               || Has(errorText, "Named Pipes Provider")
               || Has(errorText, "connection is broken")
               || Has(errorText, "The connection is closed")
               || Has(errorText, "database is locked")
               || Has(errorText, "SQLite Error 5:")
               || Has(errorText, "SQLite Error 14:")
               || Has(errorText, "unable to open database")
               || Has(errorText, "disk I/O error")
               || Has(errorText, "SQLite Error 10:");
    }

    /// <summary>
    /// هل الخطأ امتلاءُ حيّز التخزين (قرص أو ملف قاعدة بيانات أو سجلّ معاملات)؟
    /// </summary>
    public static bool IsDiskFull(string errorText)
    {
        if (string.IsNullOrEmpty(errorText)) return false;
        // Disk-full texts are tested here apart from connection errors, so a caller can show a
        // storage message instead of a retry prompt.
        return Has(errorText, "SQLite Error 13:")
               || Has(errorText, "database or disk is full")
               || Has(errorText, "transaction log for database")
               || Has(errorText, "Could not allocate space")
               || Has(errorText, "not enough space on the disk");
    }

    /// <summary>
    /// رسالة انقطاع الاتصال أثناء حفظٍ: لم يُحفظ شيء، مع ما لم يُكتب وهل بقي المُدخل على الشاشة.
    /// </summary>
    public static string ConnectionLostMessage(string documentName, string notWritten,
        bool stillOnScreen = true)
        => "تعذّر الوصول إلى قاعدة البيانات أثناء حفظ " + documentName + ".\n"
           + (stillOnScreen
               ? "لم يُحفظ شيء — " + notWritten + " — وما أدخلته باقٍ على الشاشة كما هو.\n"
               : "لم يُحفظ شيء — " + notWritten + ".\n")
           + (stillOnScreen
               ? "تحقّق من الاتصال بالخادم ثم أعد المحاولة."
               : "تحقّق من الاتصال بالخادم ثم أعد إدخالها من جديد.");

    /// <summary>
    /// This short form always states that neither stock nor the supplier account was written and
    /// that the document stays on screen. It then asks the user to press Save again.
    /// </summary>
    public static string ConnectionLostMessage(string documentName)
        => "تعذّر الوصول إلى قاعدة البيانات أثناء حفظ " + documentName + ".\n"
           + "لم يُحفظ شيء — لا مخزون ولا حساب مورد — و" + documentName + " باقيةٌ على الشاشة كما هي.\n"
           + "تحقّق من الاتصال بالخادم ثم اضغط «حفظ» مرةً أخرى.";

    /// <summary>
    /// رسالة انقطاع الاتصال لحظة تأكيد الحفظ: قد يكون الحفظ تمّ وقد لا يكون،
    /// فيُطلب التحقّق (بالرقم إن وُجد) قبل الإعادة.
    /// </summary>
    public static string CommitUnknownMessage(string documentName, string whereToCheck,
        string? number = null)
        => $"تعذّر التأكد من الحفظ، راجع {whereToCheck} قبل الإعادة.\n"
           + $"انقطع الاتصال بقاعدة البيانات لحظة حفظ {documentName}"
           + (string.IsNullOrWhiteSpace(number) ? string.Empty : " رقم " + number)
           + "، فقد يكون الحفظ تمّ وقد لا يكون.\n"
           + (string.IsNullOrWhiteSpace(number)
               ? "راجع ما هو محفوظ الآن: إن وجدت العملية تمّت فلا تُعدها، وإلا فأعدها."
               : "ابحث عن هذا الرقم: إن وجدته فلا تُعد الحفظ، وإن لم تجده فأعد الحفظ.");

    /// <summary>
    /// سطر الملاحظة حين يُحفظ المستند برقمٍ غير الرقم المطلوب — فارغ إن تطابقا.
    /// </summary>
    public static string RenumberNote(string requested, string used)
        => !string.Equals(requested?.Trim(), used, StringComparison.Ordinal)
            ? $"\nملاحظة: الرقم {requested?.Trim()} كان مستخدماً، فحُفظت بالرقم {used} تلقائياً."
            : string.Empty;

    /// <summary>
    /// Every matcher uses this ordinal, case-insensitive containment test, so a token also matches
    /// inside longer names: "Purchase" matches "IX_PurchaseReturns" or "purchases".
    /// </summary>
    private static bool Has(string text, string token)
        => text.Contains(token, StringComparison.OrdinalIgnoreCase);
}
