/*
 * Appends timestamped startup steps to startup.log next to the executable, with each step's time
 * measured from when the class initialised. Write is the single line writer, and the timed runners
 * and the watchdog both go through it. One lock serialises file appends between threads. A
 * volatile completion flag lets the watchdog thread stop once the UI thread calls
 * MarkStartupCompleted.
 */
using System.IO;
using System.Text;

namespace pos_app.Shared.Services;

/// <summary>
/// سجل تشخيص الإقلاع — يكتب خطوات بدء التشغيل بزمن كل خطوة منذ التشغيل،
/// ويكشف الاختناقات الصامتة لتشخيصها لاحقاً.
/// الملف: startup.log في مجلد البرنامج.
///
/// مزايا عن الكتابة المباشرة:
///  1. محمي من تعارض الكتابة المتزامنة بقفل واحد.
///  2. خطوة بمهلة قصوى: تُتجاوز بانتهاء مهلتها — لا تعلّق الإقلاع.
///  3. مراقب: خيط خلفية يراقب الإقلاع، وإذا لم يكتمل خلال المهلة يسجّل حالة خيط الواجهة
///     (حي / محبوس) و WorkingSet — فيبقى للتشخيص شاهدٌ حتى لو قتل الزبون البرنامج يدوياً.
/// </summary>
public static class StartupLog
{
    /// <summary>
    /// The file is only ever appended to, so entries from earlier runs stay above the header of the
    /// current one.
    /// </summary>
    private static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup.log");
    /// <summary>
    /// Guards both Write and WriteHeader, so a header and a step line never interleave within this
    /// process.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Set when the class is first initialised, and every elapsed time in the log is measured from
    /// that moment.
    /// </summary>
    private static readonly DateTime _startedAt = DateTime.Now;
    /// <summary>
    /// Volatile so the watchdog thread sees a completion that was set on another thread.
    /// </summary>
    private static volatile bool _startupCompleted;

    /// <summary>علامة اكتمال الإقلاع — تُستدعى بعد رسم النافذة الرئيسية أول إطار.</summary>
    public static void MarkStartupCompleted()
    {
        // Repeated calls return here, so the completion line normally appears once.
        if (_startupCompleted) return;
        _startupCompleted = true;
        var elapsed = (DateTime.Now - _startedAt).TotalMilliseconds;
        Write($"✅ اكتمل الإقلاع — النافذة الرئيسية رسمت أول إطار ({elapsed:F0}ms من التشغيل)");
    }

    /// <summary>
    /// مراقب خيط خلفية: إذا لم يكتمل الإقلاع بعد كل مهلة (افتراضياً 60 ث، ثلاث مرات) يسجّل
    /// حالة خيط الواجهة (هل نفّذ طلباً عبر BeginInvoke خلال 5 ث) وWorkingSet.
    /// </summary>
    public static void StartWatchdog(int timeoutSeconds = 60)
    {
        // Uses a dedicated thread, so its long sleeps never occupy a thread-pool thread.
        var t = new Thread(() =>
        {
            // Reports at most three times; with the default of 60 these come at 60, 120 and 180
            // seconds, then the thread ends.
            for (var i = 1; i <= 3; i++)
            {
                Thread.Sleep(timeoutSeconds * 1000);
                // Once startup has completed, the thread exits quietly without writing anything.
                if (_startupCompleted) return;
                try
                {
                    // فحص خيط الواجهة: اطلب تنفيذ إجراء على Dispatcher.
                    // إن لم يجب خلال 5 ث — الخيط محبوس.
                    var probe = ProbeUiThread();
                    // Stays 0 if reading WorkingSet fails; integer division truncates, so
                    // 150,000,000 bytes shows as 143MB.
                    var mem = 0L;
                    try { mem = Environment.WorkingSet / (1024 * 1024); } catch { }
                    Write($"⚠ WATCHDOG {i * timeoutSeconds}s: الإقلاع لم يكتمل — خيط الواجهة: {probe} · الذاكرة: {mem}MB");
                }
                catch { }
            }
        })
        {
            // A background thread, so it never keeps the process alive after the app exits.
            IsBackground = true,
            Name = "StartupWatchdog"
        };
        t.Start();
    }

    private static string ProbeUiThread()
    {
        try
        {
            var app = System.Windows.Application.Current;
            // Before the WPF Application exists there is nothing to probe, so this state is
            // reported instead.
            if (app?.Dispatcher == null) return "لا Dispatcher بعد";
            // نطلب تنفيذاً بأعلى أولوية (Send) ونرصد الوصول.
            using var pong = new System.Threading.ManualResetEventSlim(false);
            // BeginInvoke only queues the callback and returns at once. The callback runs only
            // when the UI thread pumps its queue, and Send priority puts it ahead of other queued
            // work.
            app.Dispatcher.BeginInvoke(() => pong.Set(),
                System.Windows.Threading.DispatcherPriority.Send);
            // 5 ثوانٍ فقط — إن لم يصل الطلب فالخيط الرئيسي منشغل بانتظار متزامن
            var reached = pong.Wait(5000);
            return reached ? "حيّ (الاختناق في الخلفية/القرص)" : "محبوس (انتظار متزامن على الخيط الرئيسي)";
        }
        catch (Exception ex)
        {
            // A failing probe turns into a text result, so the watchdog still writes its line.
            return "تعذّر المجسّ: " + ex.Message;
        }
    }

    /// <summary>
    /// Never throws, so a log that cannot be written never interrupts startup.
    /// </summary>
    public static void Write(string step, string detail = "")
    {
        try
        {
            var elapsed = (DateTime.Now - _startedAt).TotalMilliseconds;
            // For example, "[+   1234ms] 14:03:07.512 | step": elapsed time is right-aligned to
            // seven characters.
            var line = $"[+{elapsed,7:F0}ms] {DateTime.Now:HH:mm:ss.fff} | {step}";
            if (!string.IsNullOrEmpty(detail)) line += " — " + detail;
            lock (_lock)
            {
                // Each line opens, appends to and closes the file, so what is written survives if
                // the process is killed afterwards.
                File.AppendAllText(LogPath, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch { }
    }

    public static void WriteHeader()
    {
        try
        {
            lock (_lock)
            {
                // The Version line shows BuildInfo.BuildDate rather than a version number.
                var header = new string('═', 70) + Environment.NewLine +
                    $"  pos_app startup — {DateTime.Now:yyyy-MM-dd HH:mm:ss}" + Environment.NewLine +
                    $"  Version: {BuildInfo.BuildDate:yyyy-MM-dd HH:mm}" + Environment.NewLine +
                    $"  Process: {(Environment.Is64BitProcess ? "x64" : "x86")} | OS: {Environment.OSVersion}" + Environment.NewLine +
                    $"  BaseDir: {AppDomain.CurrentDomain.BaseDirectory}" + Environment.NewLine +
                    new string('═', 70) + Environment.NewLine;
                File.AppendAllText(LogPath, header, Encoding.UTF8);
            }
        }
        catch { }
    }

    /// <summary>
    /// تشغيل إجراء مع مهلة قصوى. إن لم ينتهِ خلال timeoutMs يُتجاوز ويُسجَّل كاختناق.
    /// يعود true إن نجح، false إن تجاوز مهلته أو فشل.
    /// </summary>
    public static bool RunWithTimeout(string stepName, System.Action action, int timeoutMs)
    {
        Write("▶ بدء: " + stepName);
        try
        {
            // The action runs on the thread pool while the caller blocks for up to timeoutMs.
            var t = Task.Run(action);
            // On timeout the task is not cancelled and keeps running in the background, while the
            // caller goes on.
            if (t.Wait(timeoutMs))
            {
                Write("✓ نجح: " + stepName);
                return true;
            }
            else
            {
                Write($"⏱ تجاوز المهلة ({timeoutMs}ms): {stepName} — يُتجاوز");
                return false;
            }
        }
        catch (Exception ex)
        {
            // Wait wraps a task's exception in AggregateException; the first inner exception is
            // logged, so the message shows the real cause.
            Exception inner = ex is AggregateException ae && ae.InnerException != null ? ae.InnerException : ex;
            Write("✘ فشل: " + stepName, inner.Message);
            return false;
        }
    }

    /// <summary>
    /// With the default fallback, a timeout or failure returns default(T), such as null for
    /// reference types or 0 for int.
    /// </summary>
    public static T RunWithTimeout<T>(string stepName, Func<T> func, int timeoutMs, T fallback = default)
    {
        Write("▶ بدء: " + stepName);
        try
        {
            var t = Task.Run(func);
            if (t.Wait(timeoutMs))
            {
                Write("✓ نجح: " + stepName);
                // Reading Result does not block, because the wait above has already completed.
                return t.Result;
            }
            else
            {
                Write($"⏱ تجاوز المهلة ({timeoutMs}ms): {stepName} — يُستخدم fallback");
                return fallback;
            }
        }
        catch (Exception ex)
        {
            // Unwraps the AggregateException as the non-generic overload does, then returns the
            // fallback instead of rethrowing.
            Exception inner = ex is AggregateException ae && ae.InnerException != null ? ae.InnerException : ex;
            Write("✘ فشل: " + stepName, inner.Message);
            return fallback;
        }
    }
}
