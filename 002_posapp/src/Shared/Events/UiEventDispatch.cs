/*
 * Runs static-event handlers on the WPF UI thread for all the event hubs. Raise posts without
 * waiting, while RaiseAndWait blocks until the handlers finish. Both call inline when already on
 * the UI thread or when no dispatcher is chosen. The caller reads the handler delegate when it
 * passes the event in, so subscribers added after that call miss the raise.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace pos_app.Shared.Events;

/// <summary>
/// مرسل آمن الخيط لأحداث الواجهة الثابتة: يُشغِّل المشتركين على خيط الواجهة
/// (<see cref="Dispatcher"/>) تلقائياً حين يُطلق الحدث من خيط آخر (مثل خيط
/// الخادم المحلي لتطبيق الهاتف)، ومباشرةً حين يُطلق على خيط الواجهة نفسه.
/// </summary>
public static class UiEventDispatch
{
    /// <summary>تجاوز المرجع — اختبارات الخيوط فقط.</summary>
    internal static Dispatcher? DispatcherOverride { get; set; }

    /// <summary>
    /// Until App.IsMainWindowReady is true the target is null, so handlers run inline on whatever
    /// thread raised the event; the override wins over both.
    /// </summary>
    private static Dispatcher? Target
        => DispatcherOverride ?? (App.IsMainWindowReady ? Application.Current?.Dispatcher : null);

    public static void Raise(EventHandler? handler)
        => Raise(handler, EventArgs.Empty);

    public static void Raise(EventHandler? handler, EventArgs args)
    {
        if (handler == null) return;
        Run(() => handler(null, args));
    }

    public static void Raise<T>(EventHandler<T>? handler, T args)
    {
        if (handler == null) return;
        Run(() => handler(null, args));
    }

    /// <summary>
    /// إطلاق متزامن: من خيط آخر ينتظر تنفيذ المشتركين على خيط الواجهة عبر
    /// <see cref="Dispatcher.Invoke(System.Action)"/>.
    /// </summary>
    public static void RaiseAndWait<T>(EventHandler<T>? handler, T args)
    {
        if (handler == null) return;
        var dispatcher = Target;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            handler(null, args);
            return;
        }
        // Invoke blocks the calling thread until every handler returns, and a handler exception
        // comes back to that caller.
        dispatcher.Invoke(() => handler(null, args));
    }

    /// <summary>
    /// ينفّذ مباشرةً على خيط الواجهة أو حين لا يوجد خيط واجهة جاهز،
    /// وإلا يرحّله إلى خيط الواجهة دون انتظار.
    /// </summary>
    private static void Run(System.Action invoke)
    {
        var dispatcher = Target;
        // On the inline path a handler exception reaches the raiser directly.
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            invoke();
            return;
        }
        // غير متزامن لا ينتظر إتمام معالجة الحدث؛ خطأ المشترك يُسجَّل ولا يُنشر.
        dispatcher.BeginInvoke(() =>
        {
            try { invoke(); }
            catch (Exception ex)
            {
                // The inner catch keeps a failing log call from escaping into the dispatcher. As
                // with any multicast delegate, a throwing handler stops the handlers after it in
                // the list.
                try { Services.Diagnostics.AppLog.Error("Events", "مشترك حدثٍ مُرحَّل إلى خيط الواجهة فشل", ex); } catch { }
            }
        });
    }
}
