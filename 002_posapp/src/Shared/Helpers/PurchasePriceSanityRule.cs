/*
 * Flags a purchase (or purchase return) unit price far from the product's last recorded purchase
 * price — most often a typing slip (an extra zero) or a price entered per box instead of per piece.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace pos_app.Shared.Helpers;

/// <summary>فحص سعر الشراء البعيد عن آخر سعر مسجَّل.</summary>
public static class PurchasePriceSanityRule
{
    /// <summary>النسبة التي يُعدّ عندها الفرق كبيراً جداً (ثلاثة أضعاف أو الثلث).</summary>
    public const decimal Factor = 3m;

    /// <summary>صنفٌ ابتعد سعره: الاسم، السعر الجديد، والسعر المسجَّل.</summary>
    public sealed record Flag(string Name, decimal New, decimal Old);

    /// <summary>Flag إن كان السعر الجديد ≥ ثلاثة أضعاف المسجَّل أو ≤ ثلثه، وإلا null.</summary>
    public static Flag? Check(string name, decimal price, decimal oldCost)
    {
        if (price <= 0 || oldCost <= 0) return null;
        return price >= oldCost * Factor || price * Factor <= oldCost
            ? new Flag(name ?? string.Empty, price, oldCost)
            : null;
    }

    /// <summary>رسالة التأكيد: سطرٌ لكل صنف.</summary>
    public static string Message(IReadOnlyList<Flag> flags, bool isReturn)
    {
        var sb = new StringBuilder(isReturn
            ? "سعر الوحدة في المرتجع بعيدٌ جداً عن آخر سعر شراء:\n"
            : "سعر الشراء بعيدٌ جداً عن آخر سعر شراء مسجَّل:\n");
        foreach (var f in flags ?? new List<Flag>())
            sb.Append("• ").Append(f.Name).Append(": ")
              .Append(f.New.ToString("N3", CultureInfo.InvariantCulture)).Append(" بدل ")
              .Append(f.Old.ToString("N3", CultureInfo.InvariantCulture)).Append('\n');
        sb.Append("\nقد يكون في الفاتورة خطأ أو فرق كبير جداً. هل الأسعار صحيحة؟");
        return sb.ToString();
    }
}
