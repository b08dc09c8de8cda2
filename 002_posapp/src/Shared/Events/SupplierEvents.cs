/*
 * Announces saved purchase invoices, saved purchase returns and supplier list changes through
 * UiEventDispatch so open windows can refresh. The two document events carry the saved record,
 * while SuppliersChanged carries nothing, so its handlers reload suppliers themselves.
 */
using System;
using pos_app.Models;

namespace pos_app.Shared.Events;

/// <summary>
/// أحداث الموردين والمشتريات — تُطلق بعد حفظ فاتورة شراء أو مرتجع شراء أو تغيّر الموردين
/// كي تحدّث النوافذ المفتوحة عرضها فور الحفظ.
/// </summary>
public static class SupplierEvents
{
    public static event EventHandler<PurchaseCompletedEventArgs>? PurchaseCompleted;

    /// <summary>حدث إتمام حفظ فاتورة مرتجع شراء.</summary>
    public static event EventHandler<PurchaseReturnCompletedEventArgs>? PurchaseReturnCompleted;

    /// <summary>بثّ عام للموردين بعد إضافة/تعديل/حذف/دمج مورد.</summary>
    public static event EventHandler? SuppliersChanged;

    public static void RaisePurchaseCompleted(Purchase purchase)
    {
        // The args are built before UiEventDispatch checks for subscribers, so a null purchase
        // throws ArgumentNullException to the caller even when nobody listens; the same holds for
        // purchase returns.
        UiEventDispatch.Raise(PurchaseCompleted, new PurchaseCompletedEventArgs(purchase));
    }

    public static void RaisePurchaseReturnCompleted(PurchaseReturn purchaseReturn)
    {
        UiEventDispatch.Raise(PurchaseReturnCompleted, new PurchaseReturnCompletedEventArgs(purchaseReturn));
    }

    public static void RaiseSuppliersChanged() => UiEventDispatch.Raise(SuppliersChanged, EventArgs.Empty);
}

/// <summary>
/// فاتورة الشراء التي اكتمل حفظها.
/// </summary>
public class PurchaseCompletedEventArgs : EventArgs
{
    public Purchase Purchase { get; }

    public PurchaseCompletedEventArgs(Purchase purchase)
    {
        Purchase = purchase ?? throw new ArgumentNullException(nameof(purchase));
    }
}

/// <summary>
/// فاتورة مرتجع الشراء التي اكتمل حفظها.
/// </summary>
public class PurchaseReturnCompletedEventArgs : EventArgs
{
    public PurchaseReturn PurchaseReturn { get; }

    public PurchaseReturnCompletedEventArgs(PurchaseReturn purchaseReturn)
    {
        PurchaseReturn = purchaseReturn ?? throw new ArgumentNullException(nameof(purchaseReturn));
    }
}
