/*
 * Keeps the denomination list as a JSON array of decimals in a file beside the executable, and
 * turns typed input into valid values and display text. Load and Save both pass values through
 * Normalize, so the file and the loaded list hold only positive, capped, distinct values with at
 * most three decimals, and at most MaxCount of them. Both swallow every exception, so a bad file
 * or a failed write gives the defaults or an unsaved change instead of stopping the count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace pos_app.Screens.Treasury;

/// <summary>
/// تخزين فئات النقد في ملفٍّ محلّيٍّ بجانب البرنامج: محلّيّ لا يتوحّد، ولا
/// يمسّ قاعدة نقطة البيع. القيم بالدينار، والدرهم جزءٌ من ألف.
/// </summary>
public static class CashDenominationsStore
{
    /// <summary>أكبر قيمة لفئة واحدة بالدينار.</summary>
    public const decimal MaxValue = 1000m;

    /// <summary>أكبر عدد من الفئات.</summary>
    public const int MaxCount = 15;

    /// <summary>الفئات الافتراضية: 20، 10، 5، 1.</summary>
    public static readonly IReadOnlyList<decimal> Defaults = new decimal[] { 20, 10, 5, 1 };

    /// <summary>مسار بديل لملف الحفظ (للاختبارات).</summary>
    internal static string? PathOverride;

    /// <summary>
    /// When PathOverride is set it replaces the whole path, including the base of the temporary
    /// file used by Save.
    /// </summary>
    private static string FilePath =>
        PathOverride ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cash-denominations.json");

    /// <summary>فئات نقديّة من الملفّ، مرشّحةً: موجبة وحتّى سقفها وبدقّة
    /// درهم. ملفٌّ فاسدٌ أو فارغٌ ⇒ الافتراضية، فالصندوق لا يتعطّل.</summary>
    public static List<decimal> Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding JSON null deserializes to null, which Normalize turns into an
                // empty list, so it falls back to the defaults just like an empty array.
                var saved = Normalize(JsonSerializer.Deserialize<List<decimal>>(File.ReadAllText(FilePath)));
                if (saved.Count > 0)
                {
                    return saved;
                }
            }
        }
        catch { }

        // ToList returns a fresh copy, so callers that change the list leave Defaults untouched.
        return Defaults.ToList();
    }

    /// <summary>حفظ الفئات مرشّحةً ومتمايزةً، بكتابةٍ إلى ملفٍّ مؤقّتٍ ثمّ
    /// استبداله بالملفّ. خطأ الكتابة لا يوقف العدّ.</summary>
    public static void Save(IEnumerable<decimal> values)
    {
        try
        {
            // Writing to a sibling temporary file and then moving it over the target means an
            // interrupted write leaves the previous file whole rather than truncated.
            string temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(Normalize(values)));
            File.Move(temp, FilePath, true);
        }
        catch { }
    }

    /// <summary>
    /// Take runs after Distinct, so the cap counts unique values; for example [5, 5, 0, 1000.5,
    /// 0.0005, 1] becomes [5, 1].
    /// </summary>
    internal static List<decimal> Normalize(IEnumerable<decimal>? values) =>
        (values ?? Enumerable.Empty<decimal>())
            .Where(v => v > 0 && v <= MaxValue && decimal.Round(v, 3) == v)
            .Distinct()
            .Take(MaxCount)
            .ToList();

    /// <summary>
    /// تحليل نصّ الفئة الجديدة: الفاصلة العربيّة أو الفاصلة فاصلٌ عشريّ،
    /// والأرقام العربيّة تُحوَّل. «نصف» = 0.5 و«ربع» = 0.25. النتيجة
    /// بالدينار بثلاث منازل عشرية على الأكثر؛ نصّ الخطأ للواجهة، والقيمة
    /// null حين الفساد.
    /// </summary>
    public static decimal? Parse(string? text, out string error)
    {
        error = "";
        string s = text?.Trim() ?? "";
        // Both the Arabic decimal separator and the comma become points before the
        // invariant-culture parse, so "2,5" means 2.5, not 25.
        s = s.Replace('٫', '.').Replace(',', '.');
        // Arabic-Indic digits U+0660 to U+0669 map to ASCII digits by offset; for example U+0663
        // minus U+0660 is 3, giving '3'.
        s = new string(s.Select(c => c switch
        {
            >= '\u0660' and <= '\u0669' => (char)('0' + (c - '\u0660')),
            _ => c,
        }).ToArray());

        if (s.Length == 0)
        {
            error = "اكتب قيمة الفئة بالدينار، مثل 50 أو 0.5";
            return null;
        }

        // These word checks run before numeric parsing, so such input skips the range and
        // precision tests; both values already pass them.
        if (s.Split(' ').Contains("نصف")) return 0.5m;
        if (s.Split(' ').Contains("ربع")) return 0.25m;
        // NumberStyles.Number allows surrounding whitespace, a sign and a decimal point, but no
        // exponent; zero and negative values are rejected here.
        if (!decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v) ||
            v <= 0)
        {
            error = "القيمة رقمٌ موجب بالدينار، مثل 50 أو 0.5";
            return null;
        }

        if (v > MaxValue)
        {
            error = $"أكبر فئة {MaxValue:0} دينار";
            return null;
        }

        // Rejects anything finer than one dirham: 0.0005 rounds to a different value and fails,
        // while 0.005 is kept.
        if (decimal.Round(v, 3) != v)
        {
            error = "ثلاث منازل عشرية على الأكثر (الدرهم)";
            return null;
        }
        return v;
    }

    /// <summary>
    /// تسمية فئة معروضة: 0.5 «نصف دينار» و0.25 «ربع دينار»، وما دون
    /// الدينار بالدرهم.
    /// </summary>
    public static string LabelOf(decimal value)
    {
        if (value == 0.5m) return "نصف دينار";
        if (value == 0.25m) return "ربع دينار";
        // Values below one dinar are shown in dirham, so 0.1 becomes 100 and 0.05 becomes 50; the
        // half and quarter tests come first so those two keep their names.
        if (value < 1m) return $"{value * 1000m:0.##} درهم";
        if (value == 1m) return "دينار واحد";
        if (value == 2m) return "ديناران";
        // Fractional values above one, such as 1.5, keep up to three decimals in dinar, so only
        // whole values reach the plural rules below.
        if (value % 1m != 0m) return $"{value:0.###} دينار";
        if (value is >= 3m and <= 10m) return $"{value:0} دنانير";
        return $"{value:0} دينار";
    }

    /// <summary>شارة مربّع الفئة الصغير: الرقم وحده، بالدرهم لما دون الدينار.</summary>
    public static string BadgeOf(decimal value)
    {
        if (value == 0.5m) return "½";
        if (value == 0.25m) return "¼";
        // For example, 0.1 gives the badge "100" and 1.25 gives "1.25".
        if (value < 1m) return (value * 1000m).ToString("0.##", CultureInfo.InvariantCulture);
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>كلمة الوحدة وحدها بجانب الشارة: دينار في الأوراق والنصف
    /// والربع، ودرهم فيما دون ذلك.</summary>
    public static string UnitOf(decimal value) =>
        value >= 1m || value == 0.5m || value == 0.25m ? "دينار" : "درهم";
}
