/*
 * Shared checks for document lines: stock comparisons that absorb floating-point noise, quantity
 * formatting, and the blocking messages for short stock and non-positive prices.
 */
using System;
using System.Collections.Generic;

namespace pos_app.Shared.Helpers;

/// <summary>
/// قواعد سطر المستند المشتركة بين البيع والشراء.
/// </summary>
public static class DocumentLineRule
{
    /// <summary>
    /// سماحية مقارنة المخزون.
    /// سطر مكرّر على نفس الصنف الناقص: مجموع السطرين قد يزيد بكسرٍ ضئيل بفعل
    /// الجمع الثنائي، فبلا هذه السماحية يُرفض تقديم صحيح كان ليُقبل بسطر واحد.
    /// </summary>
    public const double StockTolerance = 1e-6;

    /// <summary>هل المخزون يغطي الطلب ضمن السماحية.</summary>
    public static bool StockCovers(double available, double requested) =>
        available >= requested - StockTolerance;

    /// <summary>ما يبقى بعد خصم ما أخذه مستندٌ آخر، صفر لو كان الباقي دون السماحية.</summary>
    public static double StockLeft(double stock, double taken)
    {
        // Example: stock 5 minus taken 4.9999999 leaves 1e-7, below the tolerance, so 0 is
        // returned; a real shortfall such as -0.5 is returned unchanged.
        double left = stock - taken;
        return Math.Abs(left) < StockTolerance ? 0.0 : left;
    }

    /// <summary>عرض الكمية بلا ذيلٍ عشريّ — 12.750000000000002 من عمليات الجمع تُعرض 12.75.</summary>
    public static string ShowQuantity(double quantity) =>
        quantity.ToString("#,0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// رسالة نقص المخزون — متنٌ واحد للمنتجات والمشتقات.
    /// </summary>
    public static string ShortStockMessage(string name, double available, double requested) =>
        available <= 0
            ? $"⚠️ المنتج \"{name}\" نفذ من المخزون\n\nالكمية المتوفرة: 0\nالكمية المطلوبة: {ShowQuantity(requested)}"
            : $"⚠️ الكمية المطلوبة من \"{name}\" غير متوفرة\n\nالكمية المتوفرة: {ShowQuantity(available)}\nالكمية المطلوبة: {ShowQuantity(requested)}";

    /// <summary>
    /// رسالة السعر الصفريّ — قاعدةٌ واحدة للمرتجع وغيره.
    /// </summary>
    /// <returns>نصّ رسالة منع الحفظ، أو <c>null</c> إن كان السعر صالحاً.</returns>
    public static string? BadPriceMessage(string name, decimal price, bool isReturn)
    {
        // Zero and negative prices both produce a message; any positive price, however small,
        // passes.
        if (price > 0) return null;
        // Only the wording differs between a return and a sale; both name the product and block
        // saving.
        return isReturn
            ? $"لم يُحفظ المرتجع: سعر \"{name}\" يجب أن يكون أكبر من صفر.\nصحّح السعر في سطره ثم أعد المحاولة."
            : $"لم يُحفظ البيع: سعر \"{name}\" يجب أن يكون أكبر من صفر.\nصحّح السعر في سطره ثم أعد الدفع.";
    }

    /// <summary>أوّل سطرٍ سعره صفريٌّ فتُقدَّم رسالته، أو <c>null</c> إن كانت الأسعار كلّها صالحة.</summary>
    public static string? FirstBadPrice(IEnumerable<(string Name, decimal Price)> lines, bool isReturn)
    {
        // Lines are checked in the caller's order and the loop stops at the first bad price, so
        // only that line's message is returned.
        foreach (var (name, price) in lines)
        {
            var snippet = BadPriceMessage(name, price, isReturn);
            if (snippet is not null) return snippet;
        }
        return null;
    }
}
