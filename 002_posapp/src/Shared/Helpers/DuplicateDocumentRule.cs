/*
 * Flags a purchase or return that likely repeats one saved shortly before: both documents are
 * reduced to a sorted product-to-total-quantity signature, compared within a small tolerance, and
 * the earlier one must fall inside the eight-hour window. Message then builds the warning with the
 * earlier document's age, number, supplier and total.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace pos_app.Shared.Helpers;

/// <summary>
/// قاعدة اكتشاف المستند المكرّر: مستندٌ بالأصناف والكميات نفسها حُفظ قبل قليل.
/// </summary>
public static class DuplicateDocumentRule
{
    public const string PurchaseTitle = "فاتورة مكرّرة؟";
    public const string ReturnTitle = "مرتجع مكرّر؟";
    public const string ConfirmText = "ليست تكراراً — احفظ";

    /// <summary>النافذة: مستندٌ أقدم من 8 ساعات لا يُعدّ تكراراً.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromHours(8);

    // التوقيع: الصنف ← مجموع كمّيته، مرتّباً بالصنف فتُجمع السطور المكرّرة.
    public static SortedDictionary<int, decimal> Signature(
        IEnumerable<(int ProductId, decimal Qty)> lines)
    {
        var map = new SortedDictionary<int, decimal>();
        foreach (var (id, qty) in lines)
        {
            // Lines with a non-positive product id or quantity are ignored and never enter the
            // signature.
            if (id <= 0 || qty <= 0) continue;
            // Repeated lines for one product are summed; (5, 2), (5, 1.5) and (3, 1) give {3: 1,
            // 5: 3.5}.
            map[id] = (map.TryGetValue(id, out var q) ? q : 0) + qty;
        }
        return map;
    }

    public static bool Same(SortedDictionary<int, decimal> a, SortedDictionary<int, decimal> b)
    {
        const decimal Tol = 0.001m;
        // An empty signature never matches; equal counts plus every key of a found in b mean both
        // hold the same products, each quantity within 0.001.
        return a.Count > 0 && a.Count == b.Count && a.All(kv =>
            b.TryGetValue(kv.Key, out var q) && Math.Abs(q - kv.Value) < Tol);
    }

    /// <summary>
    /// A creation time after now is never within the window, and exactly eight hours still counts.
    /// </summary>
    public static bool WithinWindow(DateTime earlierCreatedAt, DateTime now) =>
        earlierCreatedAt <= now && (now - earlierCreatedAt) <= Window;

    public static string Message(string number, string supplierName, decimal total,
        DateTime createdAt, DateTime now, bool isReturn)
    {
        var age = now - createdAt;
        // Under an hour the age is shown in whole minutes, at least 1: 0.3 minutes gives the
        // singular word alone, 5 gives the number with the plural form, and 25 gives the number
        // with the singular word.
        var when = age.TotalMinutes < 60
            ? $"قبل {Count(Math.Max(1, (int)Math.Round(age.TotalMinutes)), "دقيقة", "دقيقتين", "دقائق")}"
            : $"قبل {Hours(age.TotalHours)}";
        string head = isReturn
            ? $"مرتجعٌ بالأصناف والكميات نفسها حُفظ {when}:"
            : $"فاتورةٌ بالأصناف والكميات نفسها حُفظت {when}:";
        string question = isReturn
            ? "هل هو هذا المرتجع نفسه أُدخل مرّتين؟ التكرار ينقص المخزون ويعيد النقد مرّتين."
            : "هل هي هذه الفاتورة نفسها أُدخلت مرّتين؟ التكرار يضاعف المخزون ويخصم النقد مرّتين.";
        string save = isReturn
            ? "إن كان مرتجعاً جديداً فعلاً فاحفظ."
            : "إن كان شراءً جديداً فعلاً فاحفظ.";
        return head + "\n\n"
            + $"• {number} — {supplierName} — {total.ToString("N3", CultureInfo.InvariantCulture)} د.ل\n\n"
            + question + "\n" + save;
    }

    // صيغ العدد: 1 مفرد، 2 مثنّى، 3–10 جمع، وما فوق 10 مفرد.
    private static string Count(int n, string one, string two, string few) =>
        n == 2 ? two : (n == 1 ? one : (n > 10 ? $"{n} {one}" : $"{n} {few}"));

    // تقريبٌ إلى أقرب نصف ساعة؛ الكسر يُعرض رقماً.
    private static string Hours(double h)
    {
        // Rounds to the nearest half hour: 1.3 hours gives 1.5 and is shown as a decimal, while
        // 2.1 hours gives 2 and goes to Count, which returns the dual word alone.
        var rounded = Math.Round(h * 2) / 2;
        if (rounded != Math.Floor(rounded))
            return rounded.ToString("0.#", CultureInfo.InvariantCulture) + " ساعة";
        return Count((int)rounded, "ساعة", "ساعتين", "ساعات");
    }
}
