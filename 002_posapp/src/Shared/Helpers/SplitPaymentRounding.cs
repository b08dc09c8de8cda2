/*
 * Absorbs a rounding gap of at most Tolerance between a sale total and its cash, credit and
 * service parts into a single part. A zero gap or a larger one leaves every part unchanged.
 */
namespace pos_app.Shared.Helpers;

/// <summary>
/// في الدفع المجزّأ قد يبقى بين الإجمالي ومجموع الحقول فرق صغير بسبب التقريب.
/// يُضاف الفرق (حتى <see cref="Tolerance"/>) إلى الحقل الأكبر — الكاش، ثمّ الآجل، ثمّ
/// الخدمة — ما لم يصِر سالباً؛ وإن كانت كلها صفراً والفرق موجباً ذهب إلى الكاش.
/// </summary>
public static class SplitPaymentRounding
{
    /// <summary>أقصى فرق يُعاد إلى أحد الحقول.</summary>
    public const decimal Tolerance = 0.01m;

    public static (decimal cash, decimal credit, decimal service) FixUp(decimal total, decimal cash, decimal credit, decimal service)
    {
        var diff = total - (cash + credit + service);
        if (diff == 0m || Math.Abs(diff) > Tolerance) return (cash, credit, service);
        // The largest part takes the gap, with ties going to cash, then credit. Example: total 100
        // with parts 60.01, 40, 0 gives diff -0.01, and cash becomes 60.00. A part that would turn
        // negative is left as is, and no other part is tried.
        if (cash > 0m && cash >= credit && cash >= service)
        {
            if (cash + diff >= 0m) cash += diff;
        }
        else if (credit > 0m && credit >= service)
        {
            if (credit + diff >= 0m) credit += diff;
        }
        else if (service > 0m)
        {
            if (service + diff >= 0m) service += diff;
        }
        else if (diff > 0m) cash += diff;
        return (cash, credit, service);
    }
}
