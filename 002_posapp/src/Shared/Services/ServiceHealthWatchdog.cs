/*
 * Keeps running a fixed set of helper Windows services plus any service whose name starts with
 * i365-api-, from a single background loop. Start launches RunLoopAsync once and subscribes to
 * internet status changes. The loop waits 30 seconds, then calls CheckAndRecoverServices every 60
 * seconds, and each change to online triggers one extra check after 5 seconds. Each check is
 * skipped while a recent setup flag file exists, and internet-dependent services are touched only
 * when online. Start failures are logged every cycle, but access-denied failures reach the startup
 * log only once per service through _deniedLogged. Stop cancels the loop and waits at most 2
 * seconds for it.
 */
using Microsoft.Data.Sqlite;
using pos_app.Shared.Services.Diagnostics;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// مراقب صحّة الخدمات في الخلفية.
    ///
    /// قاعدتان أساسيتان:
    ///   1) البرنامج يعمل بدون إنترنت لفترات طويلة وقد يُعاد تشغيله مرّات،
    ///      ولا يجوز لأي شيء هنا أن يتوقّف لأن الطرف الآخر لا يتجاوب.
    ///      كل محاولة لها مهلة وتُعامل فشلها كحالة طبيعية.
    ///
    ///   2) البرنامج لا يملك صلاحيات المدير. محاولات التشغيل قد تفشل
    ///      بـ Access Denied وتُسجَّل كخبر، لا كخطأ.
    ///      الاسترداد الفعلي من السقوط يعتمد على NSSM + sc failure
    ///      + مهمة SYSTEM الحارسة.
    /// </summary>
    public sealed class ServiceHealthWatchdog : IDisposable
    {
        // الفحص كل 60ث.
        private const int CheckIntervalMs = 60_000;

        // مهلة الانتظار بعد التشغيل، لئلا تتعطّل دورة الفحص عند خدمة عالقة.
        private const int ServiceStartTimeoutSec = 10;

        /// <summary>
        /// Both entries set CheckInternet, so neither is started while InternetMonitor reports
        /// offline.
        /// </summary>
        private static readonly (string Service, bool CheckInternet)[] WatchedServices =
        [
            ("Torromex-WhatsApp", true),
            ("Cloudflared", true),
        ];

        /// <summary>
        /// Lazy builds the single instance on first use of Instance, and the private constructor
        /// keeps it the only one.
        /// </summary>
        static readonly Lazy<ServiceHealthWatchdog> _instance = new(() => new ServiceHealthWatchdog());
        public static ServiceHealthWatchdog Instance => _instance.Value;

        readonly object _lock = new();
        CancellationTokenSource? _cts;
        Task? _loopTask;

        // خدمات i365-api-<id> تُكتشف بالبادئة، لذا لا تُحفظ قائمةٌ ثابتة بها.

        private ServiceHealthWatchdog() { }

        public void Start()
        {
            lock (_lock)
            {
                // A second Start returns here before subscribing again, so OnInternetStatusChanged
                // is attached once per Start.
                if (_cts != null) return;
                _cts = new CancellationTokenSource();
                _loopTask = Task.Run(() => RunLoopAsync(_cts.Token));
            }
            InternetMonitor.Instance.StatusChanged += OnInternetStatusChanged;
        }

        public void Stop()
        {
            CancellationTokenSource? cts;
            lock (_lock)
            {
                // Taking and clearing _cts under the lock means only one concurrent Stop gets the
                // source to cancel and dispose, and a later Start can begin a new loop.
                cts = _cts;
                _cts = null;
            }
            try { cts?.Cancel(); } catch { }
            // The wait is capped at 2 seconds so Stop cannot hang on a check that is blocked
            // inside a service call.
            try { _loopTask?.Wait(2000); } catch { }
            cts?.Dispose();
            try { InternetMonitor.Instance.StatusChanged -= OnInternetStatusChanged; } catch { }
        }

        private async Task RunLoopAsync(CancellationToken ct)
        {
            // The first check waits 30 seconds, and a cancellation during that wait ends the loop
            // before any check runs.
            try { await Task.Delay(30_000, ct).ConfigureAwait(false); }
            catch { return; }

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    CheckAndRecoverServices();

                    // The delay sits inside the try, so cancellation arrives as
                    // OperationCanceledException and breaks the loop, while any other error is
                    // logged and the loop keeps going.
                    await Task.Delay(CheckIntervalMs, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { AppLog.Warn("ServiceWatchdog", "خطأ في دورة الفحص", ex); }
            }
        }

        private void OnInternetStatusChanged(object? sender, bool online)
        {
            if (!online) return;
            // عند عودة الإنترنت يُعاد الفحص دون انتظار الدورة.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(5_000).ConfigureAwait(false);
                    CheckAndRecoverServices();
                    AppLog.Info("ServiceWatchdog", "عاد الإنترنت — أُعيد فحص الخدمات");
                }
                catch (Exception ex) { AppLog.Warn("ServiceWatchdog", "خطأ بعد عودة الإنترنت", ex); }
            });
        }

        private void CheckAndRecoverServices()
        {
            // أثناء التثبيت أو التحديث لا يسترد الحارسُ الخدمات.
            if (SetupInProgress()) return;

            // Read once so every service in this check uses the same online snapshot.
            bool online = InternetMonitor.Instance.IsOnline;

            foreach (var (service, needsInternet) in WatchedServices)
            {
                // Services without CheckInternet are checked every cycle; services with it are
                // checked only when online.
                if (!needsInternet || online)
                    TryRecoverService(service);
            }

            if (online) TryRecoverDynamicServices("i365-api-");
        }

        /// <summary>
        /// المثبّت ينشئ هذا الملف في بداية التثبيت ويحذفه في نهايته،
        /// وقد يُقطع التثبيت فيبقى الملف، فالعَلَم الذي يمنع الاسترداد يُلغى بعد 30 دقيقة
        /// لئلا يبقى الجهاز خالياً من الخدمات.
        /// </summary>
        internal static bool SetupInProgress()
        {
            try
            {
                string flag = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                    "Torromex", "setup-in-progress.txt");
                // Example: a flag last written 10 minutes ago blocks recovery, but one written 45
                // minutes ago does not. Any IO error returns false, and recovery goes ahead.
                return System.IO.File.Exists(flag)
                    && System.DateTime.Now - System.IO.File.GetLastWriteTime(flag) < System.TimeSpan.FromMinutes(30);
            }
            catch { return false; }
        }

        private static void TryRecoverService(string serviceName)
        {
            try
            {
                using var sc = new ServiceController(serviceName);
                // Reading Status on a service that is not installed throws
                // InvalidOperationException, which ends up in LogRecoveryFailure.
                var st = sc.Status;

                // تعمل أو في طريقها للعمل.
                if (st == ServiceControllerStatus.Running || st == ServiceControllerStatus.StartPending) return;

                // Paused and the other pending states are left alone; only stopped or stopping
                // services are started.
                if (st == ServiceControllerStatus.Stopped || st == ServiceControllerStatus.StopPending)
                {
                    AppLog.Warn("ServiceWatchdog", $"الخدمة {serviceName} كانت {st} — محاولة تشغيل");
                    sc.Start();
                    // مهلة محدودة؛ الفحص التالي سيعيد المحاولة إن لم تصل Running.
                    sc.WaitForStatus(ServiceControllerStatus.Running, System.TimeSpan.FromSeconds(ServiceStartTimeoutSec));
                    AppLog.Info("ServiceWatchdog", $"الخدمة {serviceName} صارت {sc.Status}");
                }
            }
            catch (InvalidOperationException ex) { LogRecoveryFailure(serviceName, ex); }
            catch (System.ServiceProcess.TimeoutException)
            {
                AppLog.Warn("ServiceWatchdog",
                    $"الخدمة {serviceName} لم تصل Running خلال {ServiceStartTimeoutSec}ث — إعادة المحاولة في الدورة القادمة");
            }
            catch (Exception ex) { AppLog.Warn("ServiceWatchdog", $"خطأ مع الخدمة {serviceName}", ex); }
        }

        /// <summary>
        /// رفض الوصول (Win32 5) متوقّع لأن البرنامج يعمل بصلاحية مستخدم عادي؛
        /// أي خطأ آخر يُعامل كخدمة غير مسجّلة.
        /// </summary>
        private static void LogRecoveryFailure(string serviceName, InvalidOperationException ex)
        {
            // Only an inner Win32Exception with code 5 counts as access denied; anything else is
            // logged as an unregistered service and the method returns.
            if (ex.InnerException is not Win32Exception { NativeErrorCode: 5 })
            {
                // أخرى: الخدمة غير مسجّلة مثلاً، وهي خبر لا خطأ.
                AppLog.Info("ServiceWatchdog",
                    $"الخدمة {serviceName} غير مسجّلة — تخطٍّ");
                return;
            }

            AppLog.Warn("ServiceWatchdog",
                $"رفض وصول عند تشغيل {serviceName} — النظام يعمل بصلاحية مستخدم عادي؛ " +
                "الاسترداد الفعلي عبر NSSM + sc failure + مهمة الحارس (SYSTEM)");

            // يُسجَّل في سجل البدء مرة واحدة لكل خدمة رفضت الصلاحية، لا في كل دورة.
            if (_deniedLogged.TryAdd(serviceName, 0))
            {
                try
                {
                    // The warning above repeats every cycle, but this startup log entry is written
                    // only when TryAdd first adds the service name, and a failure while writing it
                    // is ignored.
                    StartupLog.Write(
                        $"[Watchdog] تعذّر تشغيل الخدمة {serviceName} — رفض وصول",
                        "الاسترداد يعتمد على NSSM + sc failure (استرداد ويندوز)، "
                        + "وهذا طبيعي لأن النظام يعمل بصلاحية مستخدم عادي.");
                }
                catch { }
            }
        }

        private static void TryRecoverDynamicServices(string prefix)
        {
            try
            {
                // Matching ignores case, so I365-API-x is picked up too. Unlike TryRecoverService,
                // only Stopped triggers a start here, and there is no wait for Running.
                foreach (var svc in ServiceController.GetServices().Where(s => s.ServiceName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    using (svc)
                    {
                        try
                        {
                            if (svc.Status == ServiceControllerStatus.Stopped)
                            {
                                AppLog.Warn("ServiceWatchdog", $"الخدمة {svc.ServiceName} متوقّفة — محاولة تشغيل");
                                svc.Start();
                            }
                        }
                        catch (InvalidOperationException ex) { LogRecoveryFailure(svc.ServiceName, ex); }
                        catch (Exception ex) { AppLog.Warn("ServiceWatchdog", $"تعذّر تشغيل {svc.ServiceName}", ex); }
                    }
                }
            }
            catch (Exception ex) { AppLog.Warn("ServiceWatchdog", "تعذّر اكتشاف خدمات i365-api", ex); }
        }

        /// <summary>
        /// Static, so the once-per-service rule holds for the whole process; only the keys matter,
        /// and nothing ever removes one.
        /// </summary>
        static readonly ConcurrentDictionary<string, byte> _deniedLogged = new();

        /// <summary>
        /// Dispose only stops the loop, and because Stop clears _cts the singleton can be started
        /// again afterwards.
        /// </summary>
        public void Dispose() => Stop();
    }
}
