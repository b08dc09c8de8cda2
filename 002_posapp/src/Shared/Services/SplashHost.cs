/*
 * Runs the startup splash window on its own STA thread with its own dispatcher loop, so it keeps
 * responding while startup work runs elsewhere. Other threads post status text and close-button
 * state to it with BeginInvoke and never wait on it. Critical returns a scope that raises a shared
 * depth counter. Close requests work only while that counter is zero, and they end the process
 * through ExitAction.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using pos_app.Shared.Windows;

namespace pos_app.Shared.Services;

/// <summary>
/// مُضيفُ شاشة التحميل — خيطٌ (STA) مخصَّصٌ لها وحدها، تُغذِّيها خيوط الإقلاع الأخرى برسائل.
/// أثناء القسم الحرج يُعطَّل زرّ «إغلاق».
/// </summary>
public sealed class SplashHost
{
    private static SplashHost? _instance;
    public static SplashHost Instance => _instance ??= new SplashHost();

    internal static Action ExitAction { get; set; } = DefaultExit;

    internal static Action<SplashWindow>? ConfigureForTest { get; set; }

    private SplashWindow? _window;

    private Thread? _thread;
    private int _criticalDepth;

    /// <summary>
    /// Read with Volatile because the counter changes on startup threads and is read on the splash
    /// thread.
    /// </summary>
    internal bool CloseAllowed => Volatile.Read(ref _criticalDepth) == 0;

    internal SplashWindow? WindowForTest => _window;

    public void Show()
    {
        // A running thread with a window means the splash is already up. A live thread without a
        // window may still be ending after Close, so Show waits up to 1.5 s and gives up rather
        // than start a second splash.
        if (_thread != null && _thread.IsAlive)
        {
            if (_window != null) return;
            _thread.Join(TimeSpan.FromMilliseconds(1500));
            if (_thread.IsAlive) return;
        }
        // _ready was left set by any earlier Show, so it is reset for this window.
        _ready.Reset();
        _thread = new Thread(() =>
        {
            try
            {
                var w = new SplashWindow();
                ConfigureForTest?.Invoke(w);
                w.CloseRequested += (_, _) => OnCloseRequested();
                _window = w;
                // Applies any Critical scope that was entered before the window existed.
                w.SetCloseAllowed(CloseAllowed);
                // الإشارة بعد تحميل النافذة لا قبله.
                w.Loaded += (_, _) => _ready.Set();
                w.Show();
                // Blocks this thread in the message loop until Close calls InvokeShutdown.
                Dispatcher.Run();
            }
            catch
            {
                // لو تعذّرت الشاشة فالتطبيق يُكمل الإقلاع دونها.
                _ready.Set();
            }
        });
        _thread.SetApartmentState(ApartmentState.STA);
        // A background thread, so an open splash never keeps the process alive.
        _thread.IsBackground = true;
        _thread.Name = "SplashUI";
        _thread.Start();
        // Bounded wait: if the window is slow or fails to load, startup continues after two
        // seconds anyway.
        _ready.Wait(TimeSpan.FromSeconds(2));
    }

    /// <summary>حالة النافذة — تُستدعى من الخيوط الأخرى. لا أثر إن لم تكن النافذة ظاهرة.</summary>
    public void SetStatus(string text)
    {
        try
        {
            var w = _window; if (w == null) return;
            // BeginInvoke لا Invoke: لا نريد انتظار واجهةٍ ربما شغلتها عمليةٌ ثقيلة.
            w.Dispatcher.BeginInvoke(new Action(() => w.SetStatus(text)));
        }
        catch { }
    }

    /// <summary>
    /// يُعطِّل زرّ «إغلاق» حتى يُتخلَّص من النطاق المُعاد.
    /// </summary>
    public IDisposable Critical(string reason)
    {
        // Nested scopes only raise the depth. The button comes back only after every scope has
        // been disposed.
        Interlocked.Increment(ref _criticalDepth);
        try { StartupLog.Write("قسمٌ حرج — زرّ «إغلاق» معطَّل", reason); } catch { }
        ApplyCloseState();
        return new CriticalScope(this);
    }

    private sealed class CriticalScope : IDisposable
    {
        private SplashHost? _host;

        public CriticalScope(SplashHost host)
        {
            _host = host;
        }

        public void Dispose()
        {
            // Swapping the host reference to null makes a second Dispose a no-op, so the depth is
            // never decremented twice.
            var host = Interlocked.Exchange(ref _host, null);
            if (host == null) return;
            Interlocked.Decrement(ref host._criticalDepth);
            host.ApplyCloseState();
        }
    }

    private void ApplyCloseState()
    {
        try
        {
            var w = _window; if (w == null) return;
            // The state is read now, on the calling thread, and that value is posted to the
            // window.
            bool allowed = CloseAllowed;
            w.Dispatcher.BeginInvoke(new Action(() => w.SetCloseAllowed(allowed)));
        }
        catch { }
    }

    private readonly System.Threading.ManualResetEventSlim _ready = new(false);

    private void OnCloseRequested()
    {
        if (!CloseAllowed) return;
        try { ExitAction(); } catch { }
    }

    /// <summary>
    /// الخروج اليدويُّ القسريُّ في عملية التشغيل هذه — يُستبدل في الاختبارات.
    /// </summary>
    private static void DefaultExit()
    {
        try { StartupLog.Write("المستخدم ضغط «إغلاق» على شاشة التحميل — خروج", ""); } catch { }
        new Thread(() =>
        {
            // If Environment.Exit has not ended the process within four seconds, this thread kills
            // it.
            Thread.Sleep(4000);
            try { Process.GetCurrentProcess().Kill(); } catch { }
        }) { IsBackground = true, Name = "SplashExitKiller" }.Start();
        Environment.Exit(0);
    }

    public void Close()
    {
        // تُغلق النافذة على خيط الواجهة ثم يُوقَف مُرسِلها.
        try
        {
            var w = _window; if (w == null) return;
            // Invoke waits until the window is closed before the dispatcher shuts down. Clearing
            // _window afterwards turns later status and close-state calls into no-ops.
            w.Dispatcher.Invoke(() => { try { w.Close(); } catch { } });
            w.Dispatcher.InvokeShutdown();
            _window = null;
        }
        catch { }
    }
}
