/*
 * Tells open screens that a sale finished, carrying the completed Sale. It marshals to the WPF
 * dispatcher itself, in the same inline way as ReturnEvents.
 */
using System;
using System.Windows;

namespace pos_app.Shared.Events;

/// <summary>
/// بثّ عمليّات البيع المكتملة — السطوح التي تنفّذ البيع (مثل تطبيق الهاتف) تُطلقه كي تظهر
/// الفاتورة في الشاشات المفتوحة فور الإتمام، بلا حاجة إلى إغلاق تلك الشاشات وإعادة فتحها.
/// </summary>
public static class SalesEvents
{
    public static event EventHandler<SaleCompletedEventArgs>? SaleCompleted;

    /// <summary>إطلاق آمن الخيط: يُحوّل إلى خيط الواجهة تلقائياً إن رُفع من خيط آخر
    /// (مثل خيط الخادم المحلي لتطبيق الهاتف).</summary>
    public static void RaiseSaleCompleted(Models.Sale sale)
    {
        var handler = SaleCompleted;
        if (handler == null) return;

        // As with returns, a null sale throws from the args constructor only when there is at
        // least one subscriber.
        var args = new SaleCompletedEventArgs(sale);
        if (Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke(() => handler.Invoke(null, args));
        else
            handler.Invoke(null, args);
    }
}

/// <summary>
/// الفاتورة التي اكتمل بيعها.
/// </summary>
public class SaleCompletedEventArgs : EventArgs
{
    public Models.Sale Sale { get; }

    public SaleCompletedEventArgs(Models.Sale sale)
    {
        Sale = sale ?? throw new ArgumentNullException(nameof(sale));
    }
}
