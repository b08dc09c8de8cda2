/*
 * Holds the logic behind the label-copies dialog. It turns typed or pasted text into a copy count,
 * keeps that count in range, and builds the Arabic button, confirmation and sent messages with the
 * plural form that fits the count.
 */
using System;
using System.Globalization;
using pos_app.Shared.Services.PhoneStocktake;

namespace pos_app.Shared.Helpers.Printing;

/// <summary>
/// عدد نسخ الملصق — منطق النافذة الصافي: تحليل النصّ بأرقام عربية أو شرقية (النصّ غير الصالح
/// يُعطي معدومًا)، والحدّ الأدنى والأعلى، وصيغ العدد العربية، ونصوص الأزرار والتأكيد.
/// </summary>
public static class LabelCopies
{
    public const int Min = 1;
    public const int Max = 999;

    /// <summary>أقصى عدد أرقام مقبول في حقل العدد (999)</summary>
    public const int MaxDigits = 3;

    /// <summary>العدد الذي يُطلب عنده تأكيد المستخدم قبل الطباعة</summary>
    public const int ConfirmAt = 100;

    /// <summary>تحليل النصّ: null يعني أن النصّ ليس عددًا صالحًا.</summary>
    public static int? Parse(string? text)
    {
        var digits = PhoneStocktakeRules.NormalizeDigits(text);
        // Digits are normalized first because AllDigits accepts only 0–9. Text longer than nine
        // digits is rejected so int.Parse cannot overflow, since 999,999,999 fits in an int.
        if (!AllDigits(digits) || digits.Length > 9) return null;
        return int.Parse(digits, CultureInfo.InvariantCulture);
    }

    /// <summary>ما يُطبع فعلًا: من 1 إلى 999</summary>
    public static int Clamp(int count) => Math.Clamp(count, Min, Max);

    /// <summary>
    /// Invalid text counts as 1. For example, "0" becomes 1 and "5000" becomes 999.
    /// </summary>
    public static int Effective(string? text) => Clamp(Parse(text) ?? Min);

    /// <summary>أرقامٌ عربيةٌ وشرقيةٌ فقط: المسافة والإشارة والحرف لا تُقبل</summary>
    public static bool IsDigits(string? text) =>
        AllDigits(PhoneStocktakeRules.NormalizeDigits(text));

    /// <summary>اللصق مقبول إن كان أرقامًا فقط لا تتجاوز <see cref="MaxDigits"/></summary>
    public static bool IsPlausiblePaste(string? text)
    {
        var d = PhoneStocktakeRules.NormalizeDigits(text);
        return d.Length <= MaxDigits && AllDigits(d);
    }

    /// <summary>آخر 100: 3–10 ملصقات، 11–99 ملصقًا، والباقي ملصق</summary>
    public static string Phrase(int count)
    {
        // Counts of 1 or less, including zero and negatives, all use the singular wording with no
        // number.
        if (count <= 1) return "الملصق";
        if (count == 2) return "ملصقين";
        // The plural form depends on the last two digits. For example, 103 gets the 3–10 form, 111
        // the 11–99 form, and both 100 and 102 the plain form.
        int n = count % 100;
        string tail = n is >= 3 and <= 10 ? "ملصقات" : n >= 11 ? "ملصقاً" : "ملصق";
        return $"{count} {tail}";
    }

    /// <summary>نصّ زرّ الطباعة مع العدد</summary>
    public static string ButtonText(int count) => $"طباعة {Phrase(count)}";

    /// <summary>تمّ الإرسال للطابعة — الفعل ماضيًا والعدد عينه</summary>
    public static string SentText(int count) => $"تمّ إرسال {Phrase(count)} إلى الطابعة";

    /// <summary>رسالة التأكيد: ستطبع «العدد» لـ«الاسم» (الاسم فارغًا يُحذف)</summary>
    public static string ConfirmText(int count, string? name)
    {
        var subject = string.IsNullOrWhiteSpace(name) ? "" : $" لـ«{name.Trim()}»";
        return $"ستطبع {Phrase(count)}{subject}.\n\nهل العدد صحيح؟";
    }

    private static bool AllDigits(string text)
    {
        // An empty string is not a number, so Parse and IsDigits reject it.
        if (text.Length == 0) return false;
        foreach (char ch in text)
        {
            if (ch < '0' || ch > '9') return false;
        }
        return true;
    }
}
