/*
 * Carries stock count changes between the pen, phone and desktop surfaces through UiEventDispatch.
 * List-level changes, line changes and phone-session changes each have their own event, and the
 * last two are tagged with the audit id. Product merges add a fourth event whose args record where
 * the merge came from. That origin is read from the AsyncLocal MergeOrigin, which the request
 * layer sets before calling the merge service.
 */
using System;
using System.Threading;
using pos_app.Shared;

namespace pos_app.Shared.Events;

/// <summary>
/// بثّ تغيّرات عدّ الجرد — يشترك فيها كلّ من سطوح القلم والهاتف ونافذة سطح المكتب
/// بحيث يُنشر أيّ تحديث (منتج جديد، إلغاء، تعديل كمّيّة) إلى النافذة الأخرى
/// فوراً دون الحاجة إلى تحديث يدويّ. الأحداث تُثار على خيط الواجهة
/// تلقائياً عبر <see cref="UiEventDispatch"/>.
/// </summary>
public static class InventoryAuditEvents
{
    /// <summary>
    /// تغيّر في قائمة الجردات أو خصائصها الرئيسيّة (إنشاء جلسة جديدة من الهاتف،
    /// إكمال/إلغاء جلسة عبر أيّ سطح، دمج منتج بمنتج آخر).
    /// </summary>
    public static event EventHandler? AuditsChanged;

    /// <summary>
    /// تغيّر في سطور إحدى الجلسات (إضافة سطر جديد، تعديل/مسح كمّيّة، حذف).
    /// المعامل هو معرّف الجلسة.
    /// </summary>
    public static event EventHandler<int>? ItemsChanged;

    /// <summary>تغيّر في الجلسات المرتبطة بهواتف (إنشاء/إكمال/إلغاء).</summary>
    public static event EventHandler<int>? PhonesChanged;

    /// <summary>مصدر الدمج — "Phone" من تطبيق الهاتف أو null من القلم.</summary>
    public const string OriginPhone = "Phone";

    public static void RaiseAuditsChanged() => UiEventDispatch.Raise(AuditsChanged, EventArgs.Empty);

    /// <summary>
    /// The audit id travels as the bare int event argument, so handlers compare it with the session
    /// they show.
    /// </summary>
    public static void RaiseItemsChanged(int auditId) => UiEventDispatch.Raise(ItemsChanged, auditId);

    public static void RaisePhonesChanged(int auditId) => UiEventDispatch.Raise(PhonesChanged, auditId);

    /// <summary>تغيّر في كتالوج المنتجات بسبب دمج — يحمل معرّف المنتج الذي بقي بعد الدمج.</summary>
    public static event EventHandler<ProductMergedEventArgs>? ProductMerged;

    /// <summary>أطلق بعد إتمام دمج المنتج — يحمل تفاصيل العمليّة.</summary>
    public static void RaiseProductMerged(int hostProductId, string absorbedName, double movedQuantity)
        => UiEventDispatch.Raise(ProductMerged, new ProductMergedEventArgs(hostProductId, absorbedName, movedQuantity, MergeOrigin.Value));

    /// <summary>
    /// علامة المنشأ للدمج الجاري — تُضبط من طبقة الطلب قبل نداء الخدمة،
    /// و<see cref="AsyncLocal{T}"/> يحملها عبر السياق غير المتزامن حتى
    /// <see cref="RaiseProductMerged"/>.
    /// </summary>
    public static readonly AsyncLocal<string?> MergeOrigin = new();
}

public sealed class ProductMergedEventArgs : EventArgs
{
    /// <summary>
    /// origin is optional here, but RaiseProductMerged always passes MergeOrigin.Value. That value
    /// is read while the args are built on the raising call's own async flow, before any hop to the
    /// UI thread, so the tag survives the marshalling.
    /// </summary>
    public ProductMergedEventArgs(int hostProductId, string absorbedName, double movedQuantity, string? origin = null)
    {
        HostProductId = hostProductId;
        AbsorbedName = absorbedName;
        MovedQuantity = movedQuantity;
        Origin = origin;
    }

    public int HostProductId { get; }
    public string AbsorbedName { get; }
    public double MovedQuantity { get; }

    /// <summary>"Phone" إن جاء الدمج من تطبيق الهاتف، و<see langword="null"/> من القلم.</summary>
    public string? Origin { get; }

    /// <summary>
    /// Only an exact match with OriginPhone counts; null from the pen, or any other string, gives
    /// false.
    /// </summary>
    public bool FromPhone => Origin == InventoryAuditEvents.OriginPhone;
}
