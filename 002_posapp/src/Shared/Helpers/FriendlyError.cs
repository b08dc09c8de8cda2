/*
 * Checks whether a message shown to staff contains technical text, and if so rebuilds it: the
 * Arabic text stays and the technical parts are replaced. Clean and ForPanel both go through
 * Rewrite. Rewrite replaces disk-full messages whole. Otherwise it strips Latin runs line by line
 * through StripTechnical and KeepFromRun, then inserts one replacement where the first cut
 * happened. When nothing was cut, Rewrite returns the same string instance, and Clean uses that to
 * report whether the message changed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using pos_app.Shared.Services.Diagnostics;

namespace pos_app.Shared.Helpers;

/// <summary>
/// يَحجب النصوص التقنيّة (أسماء الأنواع، HRESULT، نصوص SQL، رموز الاستثناءات، أسماء الجداول) من
/// نوافذ المستخدم ولوحات الشاشة ويستبدلها برسالة عربيّة.
/// </summary>
public static class FriendlyError
{
    public const string Generic = "حدث خطأ غير متوقّع. أعد المحاولة، وإن تكرّر راسل الدعم";

    public const string DiskFull = "القرص ممتلئ: أفرغ مساحة ثم أعد المحاولة";

    /// <summary>
    /// Any match marks text as technical on its own. Multiline lets the "at …(" alternative catch
    /// stack-frame lines anywhere in the text. The last alternative is broad, so a single word such
    /// as null or error is enough.
    /// </summary>
    private static readonly Regex Signature = new(
        "\\b\\w+Exception\\b"
        + "|\\b(System|Microsoft)\\.[A-Z]\\w+"
        + "|\\bSQLite Error\\b|\\bHRESULT\\b|\\b0x[0-9A-Fa-f]{8}\\b|^\\s*at [\\w.<>`]+\\("
        + "|\\b(constraint|foreign key|primary key|duplicate key|unique index|deadlock(ed)?|syntax error|savepoint)\\b"
        + "|\\bno such (table|column)\\b|\\binvalid (column|object) name\\b"
        + "|\\b(INSERT|UPDATE|DELETE) statement\\b|\\bstatement (conflicted|has been terminated)\\b"
        + "|\\bobject reference\\b|\\bsequence contains\\b|\\bcannot be null\\b|\\bvalue cannot\\b"
        + "|\\bnullable object\\b|\\bout of (range|memory|bounds)\\b|\\bcorrect format\\b"
        + "|\\binput string\\b|\\bcollection was modified\\b|\\bgiven key\\b|\\bspecified cast\\b"
        + "|\\bunable to\\b|\\bfailed to\\b|\\bcould not\\b"
        + "|\\bcannot (access|open|insert|find|convert|load|read|write|create|delete|perform)\\b"
        + "|\\baccess to the path\\b|\\bis denied\\b|\\baccess denied\\b"
        + "|\\bused by another process\\b|\\bbeing used by\\b|\\ban error occurred\\b"
        + "|\\binner exception\\b|\\bstack trace\\b|\\bexception of type\\b|\\btype initializer\\b"
        + "|\\btimed out\\b|\\btimeout\\b"
        + "|\\bnot (found|supported|implemented|valid|allowed|responding)\\b"
        + "|\\bdoes not (exist|contain|have)\\b|\\balready (exists|open|been)\\b"
        + "|\\bsecond operation\\b|\\bcalling thread\\b|\\(Parameter '|\\bparameter name\\b"
        + "|\\bdivide by zero\\b|\\bnetwork-related\\b"
        + "|\\bconnection (was|is|to|string|attempt|refused|reset|closed)\\b"
        + "|\\bdatabase (is|or|file|disk)\\b|\\bdisk is full\\b|\\bnot enough space\\b"
        + @"|\b(invalid|unknown|unexpected|errors?|failed|failure|denied|refused|aborted|overflow|corrupt(ed)?|malformed|mismatch|unhandled|unsupported|unavailable|unauthori[sz]ed|forbidden|null|undefined|cancel(l)?ed)\b",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>كلمة لاتينيّة.</summary>
    private static readonly Regex LatinWord = new("[A-Za-z][A-Za-z']*", RegexOptions.Compiled);

    /// <summary>
    /// Requires two Latin letters in a row, so a lone letter as in A4 does not count and such text
    /// skips all stripping.
    /// </summary>
    private static readonly Regex HasLatin = new("[A-Za-z]{2,}", RegexOptions.Compiled);

    /// <summary>كلمات وظيفيّة إنجليزيّة تدلّ على جملة تقنيّة.</summary>
    private static readonly HashSet<string> FunctionWords = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "the", "is", "are", "was", "were", "be", "been", "not", "no", "to", "of", "in", "on",
        "at", "for", "from", "with", "by", "a", "an", "and", "or", "that", "this", "it", "as",
        "has", "have", "had", "cannot", "can't", "could", "would", "should", "must", "because",
        "when", "while", "but", "if", "does", "did", "do"
    };

    /// <summary>ملصقات التفاصيل التي لا تُعرض وحدها بعد القصّ.</summary>
    private static readonly string[] SupportLabels =
        { "التفاصيل للدعم", "التفاصيل", "تفاصيل", "تفاصيل الخطأ", "التفاصيل التقنية",
          "رسالة الخطأ", "السبب التقني" };

    /// <summary>رؤوس خالية من المحتوى — «خطأ:» وحدها اسم لا تفسير.</summary>
    private static readonly string[] BareHeads = { "خطأ", "حدث خطأ", "فشل", "خطأ غير متوقع", "خطأ غير متوقّع" };

    /// <summary>
    /// نصّ تقنيّ: يطابق التواقيع، أو فيه أربع كلمات لاتينيّة فأكثر منها كلمتان وظيفيّتان على الأقل.
    /// </summary>
    internal static bool LooksTechnical(string text)
    {
        if (Signature.IsMatch(text))
        {
            return true;
        }
        // Fallback for plain English sentences: "the file is not there" has five Latin words,
        // three of them function words, so it counts; a two-word label such as Cash Drawer does
        // not.
        int latin = 0, functionWords = 0;
        foreach (Match m in LatinWord.Matches(text))
        {
            latin++;
            if (FunctionWords.Contains(m.Value))
            {
                functionWords++;
            }
        }
        return latin >= 4 && functionWords >= 2;
    }

    /// <summary>
    /// يزيل ما يتدلّى في طرف السطر بعد القصّ من فواصل وأقواس ووصلات، ويُعيد فارغاً إن لم يبقَ حرف.
    /// </summary>
    private static string TrimDangling(string line)
    {
        line = line.Trim();
        // Drops openers and separators left where a cut ended, and any surrogate half, so no
        // broken pair is left at the end.
        while (line.Length > 0 && (line[^1] is '(' or ',' or '-' or ':' or '،' or '–' or '—'
               || char.IsWhiteSpace(line[^1]) || char.IsSurrogate(line[^1])))
        {
            line = line[..^1];
        }
        // A line with no letter left becomes empty, so Rewrite drops it. Otherwise doubled spaces
        // and gaps before a comma or after a bracket are tidied, and an emptied pair of brackets
        // is removed.
        return line.Any(char.IsLetter) ? line.Replace("  ", " ").Replace(" ،", "،").Replace("( ", "(").Replace("()", "").Trim() : "";
    }

    /// <summary>
    /// يعقّم الرسالة المعروضة. إن كانت سليمة تُعاد كما هي. وإن اشتملت نصاً تقنيّاً تُستبدل برسالة عربيّة
    /// والنصّ الأصلي يبقى في السجل — فلا یُضيع التشخيص.
    /// </summary>
    public static string Clean(string message)
        => Clean(message, out _);

    /// <summary>
    /// مثل <see cref="Clean(string)"/>، ويُبلغ إن تغيّرت الرسالة.
    /// </summary>
    public static string Clean(string message, out bool changed)
    {
        changed = false;
        // Null, blank or Latin-free messages are returned without a scan, with null becoming
        // empty, so pure Arabic text never changes.
        if (string.IsNullOrWhiteSpace(message) || !HasLatin.IsMatch(message))
        {
            return message ?? "";
        }
        string comms = Rewrite(message, Generic);
        if (ReferenceEquals(comms, message))
        {
            return message;
        }
        changed = true;
        AppLog.Warn("UiError", "نصّ تقني حُجب عن المستخدم ⇐ " + message);
        return comms;
    }

    /// <summary>
    /// يعقّم رسالة اللوحة؛ انقطاع الاتصال يُبلَّغ ويُستبدل بنصّ الانقطاع.
    /// </summary>
    public static string ForPanel(string message)
    {
        // A connection failure is passed raw to DialogHelper.ConnectionNotice and rewritten with
        // the outage text instead of Generic. This path calls Rewrite directly, so it skips
        // Clean's Latin check and its AppLog.Warn entry.
        if (ConnectionErrorPolicy.IsConnectionFailure(message))
        {
            DialogHelper.ConnectionNotice(message);
            return Rewrite(message,
                "انقطع الاتصال بخادم البيانات. تحقّق من الشبكة — سيعود العرض تلقائياً عند رجوعها.");
        }
        return Clean(message);
    }

    private static string Rewrite(string message, string replacement)
    {
        if (pos_app.Shared.Services.DocumentNumberRule.IsDiskFull(message))
        {
            // Adds the extra clause only when the message says something was not saved or
            // everything was cancelled. A return is checked before an invoice, so text naming both
            // gets the return clause.
            bool unsaved = message.Contains("لم يُحفظ") || message.Contains("لم تُحفظ")
                                                       || message.Contains("تم إلغاء جميع العمليات");
            return DiskFull + (unsaved
                ? (message.Contains("مرتجع")
                    ? "، ولم يُحفظ المرتجع"
                    : message.Contains("فاتورة")
                        ? "، ولم تُحفظ الفاتورة"
                        : "")
                : "");
        }
        var rebuilt = new List<string>();
        int firstCut = -1;
        // Untouched lines are kept exactly as they were. A cut line keeps its trimmed remainder
        // unless no letter is left or only a details label remains.
        foreach (var line in message.Replace("\r\n", "\n").Split('\n'))
        {
            var kept = StripTechnical(line, out bool cut, out bool midLine);
            if (!cut)
            {
                rebuilt.Add(line);
                continue;
            }
            kept = TrimDangling(kept);
            if (kept.Length > 0 && !SupportLabels.Contains(kept))
            {
                // The remainder gets a colon so it reads as a heading for the replacement, unless
                // Arabic text followed the cut or it already ends a sentence.
                rebuilt.Add(midLine || kept[^1] is '.' or '!' or '؟'
                    ? kept
                    : kept + ":");
            }
            // firstCut is the index just after the first cut line's remainder, so the replacement
            // lands there. Later cut lines are stripped but get no second replacement.
            firstCut = firstCut < 0 ? rebuilt.Count : firstCut;
        }
        if (firstCut < 0)
        {
            return message;
        }
        // Removes a remainder that is only a bare heading. Trace: "خطأ: Object reference not set"
        // strips to "خطأ", gains a colon, matches BareHeads and is dropped, leaving Generic alone.
        if (firstCut > 0 && BareHeads.Contains(rebuilt[firstCut - 1].Trim().TrimEnd(':').Trim()))
        {
            rebuilt.RemoveAt(firstCut - 1);
            firstCut--;
        }
        rebuilt.Insert(firstCut, replacement);
        // Runs of blank lines collapse to one and leading blanks go; the loop below removes
        // trailing blanks.
        var collapsed = new List<string>();
        foreach (var l in rebuilt)
        {
            if (!string.IsNullOrWhiteSpace(l) || (collapsed.Count > 0 && !string.IsNullOrWhiteSpace(collapsed[^1])))
            {
                collapsed.Add(l);
            }
        }
        while (collapsed.Count > 0 && string.IsNullOrWhiteSpace(collapsed[^1]))
        {
            collapsed.RemoveAt(collapsed.Count - 1);
        }
        return string.Join("\n", collapsed);
    }

    /// <summary>
    /// يقصّ المقاطع التقنيّة اللاتينيّة من داخل السطر ويُبقي العربيّ.
    /// </summary>
    /// <param name="cut">هل قُصّ شيء من السطر.</param>
    /// <param name="midLine">هل بقي نصّ عربيّ بعد موضع القصّ.</param>
    private static string StripTechnical(string line, out bool cut, out bool midLine)
    {
        cut = false;
        midLine = false;
        if (!HasLatin.IsMatch(line))
        {
            return line;
        }
        var sb = new System.Text.StringBuilder(line.Length);
        int i = 0;
        while (i < line.Length)
        {
            // Splits the line into alternating non-Arabic runs (Latin, digits, spaces,
            // punctuation) and Arabic runs; only non-Arabic runs can be cut.
            int b = i;
            while (i < line.Length && !IsArabic(line[i]) && line[i] != '«')
            {
                i++;
            }
            var run = line[b..i];
            if (run.Length > 0)
            {
                var k = KeepFromRun(run);
                if (k.Length != run.Length)
                {
                    // A shortened run is followed by a space so kept parts do not fuse together;
                    // TrimDangling removes doubled spaces later.
                    cut = true;
                    sb.Append(k);
                    sb.Append(' ');
                }
                else
                {
                    sb.Append(run);
                }
            }
            b = i;
            while (i < line.Length && (IsArabic(line[i]) || line[i] == '«'))
            {
                // A « keeps everything up to its » even if that text is Latin; without a closing »
                // only the « itself is passed.
                int close = line[i] == '«' ? line.IndexOf('»', i) : -1;
                i = close > 0 ? close + 1 : i + 1;
            }
            // Arabic text after a cut marks the remainder as mid-sentence, which stops Rewrite
            // from adding a colon.
            if (cut && i > b)
            {
                midLine = true;
            }
            sb.Append(line, b, i - b);
        }
        if (!cut)
        {
            return line;
        }
        return sb.ToString();
    }

    /// <summary>يُبقي ما قبل الفاصل إن كان ما بعده تقنيّاً وما قبله ليس كذلك، وإلّا يقصّ المقطع كلّه.</summary>
    private static string KeepFromRun(string run)
    {
        if (!HasLatin.IsMatch(run) || IsQuotedName(run) || !LooksTechnical(run))
        {
            return run;
        }
        // The first separator with a technical tail and a non-technical head wins: "Sales Report:
        // SQLite Error 5" keeps "Sales Report". If no separator qualifies, the whole run is
        // dropped.
        for (int c = 0; c < run.Length; c++)
        {
            if (run[c] is '(' or ':' or ';' or '|' or '–' or '—')
            {
                var head = run[..c];
                if (LooksTechnical(run[(c + 1)..]) && !LooksTechnical(head))
                {
                    return head;
                }
            }
        }
        return "";
    }

    /// <summary>اسم مُحاط بعلامتي اقتباس لا يُعدّ تفصيلاً تقنيّاً.</summary>
    private static bool IsQuotedName(string run)
    {
        // Ignores trailing commas, periods and colons, so a quoted name such as "Not Found", is
        // kept even though its words match Signature.
        string t = run.Trim().TrimEnd(',', '.', ':', '،');
        return t.Length >= 2 && (
            (t[0] == '"' && t[^1] == '"') || (t[0] == '\'' && t[^1] == '\'')
            || (t[0] == '«' && t[^1] == '»') || (t[0] == '“' && t[^1] == '”')
            || (t[0] == '`' && t[^1] == '`'));
    }

    /// <summary>حروف العربيّة وأشكالها العرضيّة.</summary>
    private static bool IsArabic(char c) => c is >= '\u0600' and <= '\u06FF' or >= '\u0750' and <= '\u077F'
        or >= '\uFB50' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF';
}
