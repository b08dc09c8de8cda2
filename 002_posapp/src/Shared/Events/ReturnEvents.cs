/*
 * Tells open screens that a return finished, carrying the saved return record. It marshals to the
 * WPF dispatcher by itself rather than through UiEventDispatch.
 */
using System;
using System.Windows;

namespace pos_app.Shared.Events;

/// <summary>
/// بثّ عمليّات الاسترجاع المكتملة — السطوح التي تنفّذ الاسترجاع خارج الشاشة (مثل تطبيق
/// الهاتف) تُطلقه كي تُحدَّث قائمة الفواتير المفتوحة فوراً دون إغلاق الشاشة وإعادة فتحها.
/// </summary>
public static class ReturnEvents
{
    public static event EventHandler<ReturnCompletedEventArgs>? ReturnCompleted;

    /// <summary>إطلاق آمن الخيط: يُحوّل إلى خيط الواجهة تلقائياً إن رُفع من خيط آخر
    /// (مثل خيط الخادم المحلي لتطبيق الهاتف).</summary>
    public static void RaiseReturnCompleted(Models.Return returnRecord)
    {
        var handler = ReturnCompleted;
        if (handler == null) return;

        // The args are built only after a subscriber is found, so a null record throws
        // ArgumentNullException only when someone is listening.
        var args = new ReturnCompletedEventArgs(returnRecord);
        // BeginInvoke queues the call and returns at once; on the UI thread, or with no
        // Application, handlers run inline before the method returns.
        if (Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke(() => handler.Invoke(null, args));
        else
            handler.Invoke(null, args);
    }
}

/// <summary>
/// الاسترجاع المكتمل — يحمل سجلّه ليعرف المشترك أن القائمة تحتاج إلى تحديث.
/// </summary>
public class ReturnCompletedEventArgs : EventArgs
{
    public Models.Return Return { get; }

    public ReturnCompletedEventArgs(Models.Return returnRecord)
    {
        Return = returnRecord ?? throw new ArgumentNullException(nameof(returnRecord));
    }
}
