/*
 * Tracks whether the WhatsApp and email routes can reach support, so each send button is enabled
 * only while its route works. While the screen is active, a loop probes both routes at once every
 * PollEvery and passes the results to ApplyAvailability. Deactivate cancels the shared token,
 * which also stops the remote-support loop. Each readiness flag is a nullable bool where null
 * means not yet probed and counts as available. Sending always builds a fresh file first and
 * re-probes afterwards.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Shared.Services.Diagnostics;

namespace pos_app.Screens.Settings.Diagnostics;

/// <summary>
/// توفّر مسارَي الإرسال للدعم — الواتساب ومنافذ السحابة. يكشف العطل قبل محاولة الإرسال
/// فلا يعرض زرّاً سيفشل.
/// </summary>
public partial class DiagnosticsTabViewModel
{
    public const string WhatsAppOffNote = "الواتساب غير مرتبط";
    public const string InternetOffNote = "لا اتصال بالإنترنت";
    public const string SendingWhatsAppText = "جارٍ الإرسال عبر الواتساب...";
    public const string SendingEmailText = "جارٍ الإرسال إلى بريد الدعم...";

    /// <summary>يُبدَّل في الاختبارات — إنشاء ملف حقيقي يحتاج نظام CIM لا يتوفّر في الاختبار.</summary>
    internal static Func<IProgress<string>, CancellationToken, Task<string>>? CollectorForTest;

    internal static Func<string, Task<(bool ok, string message)>>? WhatsAppSenderForTest;
    internal static Func<string, Task<(bool ok, string message)>>? EmailSenderForTest;

    internal static Func<Task<bool>>? WhatsAppProbeForTest;
    internal static Func<Task<bool>>? InternetProbeForTest;

    internal static TimeSpan PollEvery = TimeSpan.FromSeconds(30);

    /// <summary>
    /// These stay null until the first probe result. WhatsAppReady treats null as ready and
    /// ShowWhatsAppNote treats null as no warning, so an unprobed route is enabled without a note.
    /// </summary>
    private bool? _whatsAppReady;
    private bool? _internetReady;
    private CancellationTokenSource? _poll;

    /// <summary>الواتساب مرتبط الآن — يُعدّ متاحاً قبل أول فحص.</summary>
    public bool WhatsAppReady => _whatsAppReady != false;

    /// <summary>منافذ السحابة تستجيب — تُعدّ متاحة قبل أول فحص.</summary>
    public bool InternetReady => _internetReady != false;

    public bool ShowWhatsAppNote => _whatsAppReady == false;
    public bool ShowInternetNote => _internetReady == false;
    public string WhatsAppNote => WhatsAppOffNote;
    public string InternetNote => InternetOffNote;

    internal void ApplyAvailability(bool? whatsApp, bool? internet)
    {
        var changed = false;
        // A null argument leaves that route unchanged, and an unchanged value raises nothing. For
        // example, calling with (true, null) after state (true, false) changes nothing and skips
        // the requery.
        if (whatsApp != null && whatsApp != _whatsAppReady)
        {
            _whatsAppReady = whatsApp;
            OnPropertyChanged(nameof(WhatsAppReady));
            OnPropertyChanged(nameof(ShowWhatsAppNote));
            changed = true;
        }
        if (internet != null && internet != _internetReady)
        {
            _internetReady = internet;
            OnPropertyChanged(nameof(InternetReady));
            OnPropertyChanged(nameof(ShowInternetNote));
            changed = true;
        }
        // يُعيد تقييم canExecute في كلا الزرّين
        if (changed) CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>الشاشة معروضة الآن — يبدأ الفحص. <c>Deactivate</c> يوقفه.</summary>
    public void Activate()
    {
        // A second Activate without a Deactivate would otherwise start duplicate loops.
        if (_poll != null) return;
        // One token drives both the availability loop and the remote-support loop. Both are
        // started without awaiting and run until Deactivate cancels the token.
        var cts = _poll = new CancellationTokenSource();
        PollAsync(cts.Token);
        PollRemoteAsync(cts.Token);
    }

    public void Deactivate()
    {
        _poll?.Cancel();
        _poll = null;
    }

    private async Task PollAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Probing comes before the wait, so the first result arrives at once. Cancellation
                // during the delay lands in the first catch, while any other exception is logged
                // and ends the loop for this activation.
                await RefreshAvailabilityAsync().ConfigureAwait(true);
                await Task.Delay(PollEvery, ct).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppLog.Warn("Diagnostics", "فحص توفّر الإرسال", ex); }
    }

    internal async Task RefreshAvailabilityAsync()
    {
        // Both probes start before either is awaited, so they run concurrently. SafeProbe turns a
        // throwing probe into false for that route only.
        var whatsApp = SafeProbe(WhatsAppProbeForTest ?? ProbeWhatsAppAsync);
        var internet = SafeProbe(InternetProbeForTest ?? (() => DiagnosticsSender.CanReachSupportServerAsync()));
        await Task.WhenAll(whatsApp, internet).ConfigureAwait(true);
        // Result does not block here because WhenAll has already completed both tasks.
        ApplyAvailability(whatsApp.Result, internet.Result);
    }

    // فحص يرمي استثناءً يُعدّ غير متاح بدل أن يُفشل الفحص كلّه
    private static async Task<bool> SafeProbe(Func<Task<bool>> probe)
    {
        try { return await probe().ConfigureAwait(false); }
        catch { return false; }
    }

    private static async Task<bool> ProbeWhatsAppAsync()
    {
        var status = await WhatsAppService.Instance.GetStatusAsync().ConfigureAwait(false);
        // A null status, or any state other than connected, counts as not ready.
        return status?.state == "connected";
    }

    private async Task CollectAndSendAsync(bool email)
    {
        if (IsBusy) return;
        IsBusy = true;
        SendOk = false;
        SendResult = "";
        try
        {
            var path = await CollectCoreAsync().ConfigureAwait(true);
            // A null path means collection failed and ErrorMessage already says why. Returning
            // here still runs the finally block but skips the availability refresh at the end.
            if (path == null) return;

            BusyText = email ? SendingEmailText : SendingWhatsAppText;
            // email set to true chooses the email sender and false chooses WhatsApp; either sender
            // can be replaced by its test hook.
            Func<string, Task<(bool, string)>> send = email
                ? (EmailSenderForTest ?? (p => DiagnosticsSender.SendEmailAsync(p)))
                : (WhatsAppSenderForTest ?? (p => DiagnosticsSender.SendAsync(p)));
            var (ok, message) = await send(path).ConfigureAwait(true);
            SendOk = ok;
            SendResult = message;
        }
        catch (Exception ex)
        {
            SendOk = false;
            SendResult = "تعذّر الإرسال: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            BusyText = "";
        }
        // This call is not awaited. After any send attempt, including one that threw, both routes
        // are re-probed so the buttons reflect current reachability.
        RefreshAvailabilityAsync();
    }
}
