/*
 * The date rule of purchases and purchase returns (and the expense and edit date rules built on
 * it): a future day is refused, today is saved at the current instant, a past day is allowed
 * after an explicit confirmation and is resolved to that day at the current time of day.
 */
using System;
using System.Globalization;

namespace pos_app.Shared.Helpers;

/// <summary>قاعدة تاريخ فاتورة الشراء ومرتجع الشراء.</summary>
public static class PurchaseDateRule
{
    /// <summary>نوع المستند: اسمه ونصوص رسائله.</summary>
    public sealed record DocumentKind(string Noun, string FutureMessage, string ConfirmTitle);

    public static readonly DocumentKind Purchase = new("فاتورة الشراء",
        "لا تُحفظ فاتورة شراءٍ بتاريخٍ لاحقٍ لليوم.\nاختر تاريخ اليوم أو يوماً سابقاً.",
        "فاتورة شراء بتاريخ سابق");

    public static readonly DocumentKind PurchaseReturn = new("مرتجع الشراء",
        "لا يُحفظ مرتجع شراءٍ بتاريخٍ لاحقٍ لليوم.\nاختر تاريخ اليوم أو يوماً سابقاً.",
        "مرتجع شراء بتاريخ سابق");

    public static string FutureMessage => Purchase.FutureMessage;
    public static string ConfirmTitle => Purchase.ConfirmTitle;

    /// <summary>تاريخٌ لم يُختر (القيمة الافتراضية).</summary>
    public static bool IsUnset(DateTime d) => d == default;

    /// <summary>يومٌ لاحقٌ لليوم الحالي.</summary>
    public static bool IsFuture(DateTime d, DateTime now) => !IsUnset(d) && d.Date > now.Date;

    /// <summary>يومٌ سابقٌ لليوم الحالي.</summary>
    public static bool IsBackDated(DateTime d, DateTime now) => !IsUnset(d) && d.Date < now.Date;

    /// <summary>
    /// اليوم الحالي ⇒ الآن؛ يومٌ سابق بلا وقت ⇒ ذلك اليوم بوقت الآن؛ يومٌ سابق بوقته ⇒ كما هو.</summary>
    public static DateTime Resolve(DateTime d, DateTime now)
    {
        if (IsUnset(d) || d.Date >= now.Date) return now;
        return d.TimeOfDay == TimeSpan.Zero ? d.Date + now.TimeOfDay : d;
    }

    /// <summary>التاريخ المُمرَّر للخدمة: null لليوم (تختم الخدمة الآن)، والتاريخ المحلَّل لليوم السابق.</summary>
    public static DateTime? ForService(DateTime d, DateTime now)
        => IsBackDated(d, now) ? Resolve(d, now) : null;

    /// <summary>نصّ زرّ التأكيد.</summary>
    public static string ConfirmText(DateTime d)
        => "نعم، احفظ بتاريخ " + d.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);

    /// <summary>تحذير وقوع التاريخ في ورديةٍ أُقفلت.</summary>
    public static string ClosedShiftWarning(DateTime lastClose, string clause)
        => "⚠️ هذا التاريخ يقع في ورديةٍ أُقفلت في "
           + lastClose.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture) + "، " + clause + ".";

    /// <summary>رسالة تأكيد المستند ذي التاريخ السابق.</summary>
    public static string ConfirmMessage(DateTime d, DateTime now, DateTime? lastClose, DocumentKind? kind = null)
    {
        var k = kind ?? Purchase;
        var days = (now.Date - d.Date).Days;
        var text = $"تاريخ {k.Noun} {d.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)} "
                   + $"سابقٌ لليوم بـ{days} يوم.";
        // A date inside a closed shift is not counted in the open shift's drawer.
        if (lastClose is { } close && Resolve(d, now) <= close)
            text += "\n" + ClosedShiftWarning(close, "فلن يظهر أثره في الوردية المفتوحة");
        return text + "\n\nهل تريد الحفظ بهذا التاريخ؟";
    }
}
