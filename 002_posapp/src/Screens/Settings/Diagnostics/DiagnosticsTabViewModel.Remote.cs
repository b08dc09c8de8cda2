/*
 * Shows and drives a time-limited remote-support session whose state comes from
 * RemoteSupportClient snapshots. These are read every RemotePollEvery while the screen is active
 * and applied by ApplyRemote. Open, close and extend run on the thread pool and set a pending
 * marker that disables all three commands. The marker stays until a snapshot's Raw state differs
 * from the one seen before the command, or until RemoteAnswerWithin passes. ShowRemote
 * re-announces the derived view properties only when their inputs change, and Reconcile restarts a
 * stopped service while the session is not closed.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.Diagnostics;
using pos_app.Shared.Services.RemoteSupport;

namespace pos_app.Screens.Settings.Diagnostics;

/// <summary>
/// الدعم عن بعد في شاشة الدعم الفنّي. يعرض حال الدخول كما تقرؤها الخدمة لا نيّة الزرّ.
/// </summary>
public partial class DiagnosticsTabViewModel
{
    public const string RemoteClosesAloneText = "يُغلق وحده بعد ساعتين";
    public const string RemoteConfirmTitle = "الدعم عن بعد";
    public const string RemoteConfirmText = "سيتحكّم فريق الدعم بهذا الجهاز مدّة ساعتين. هل توافق؟";
    public const string RemoteConfirmYes = "نعم، افتح";
    public const string RemoteConfirmNo = "إلغاء";
    public const string RemoteOpeningText = "جارٍ فتح الدخول...";
    public const string RemoteClosingText = "جارٍ إغلاق الدخول...";
    public const string RemoteExtendingText = "جارٍ مدّ ساعة...";
    public const string RemoteNoAnswerText = "لم تستجب خدمة الدعم — أعد المحاولة";
    public const string RemoteNoLoginText = "لم يدخل أحد بعد";
    public const string RemoteNoLanText = "لا شبكة محلية";

    /// <summary>يُبدَّل في الاختبارات لتثبيت الوقت.</summary>
    internal static Func<DateTimeOffset>? NowForTest;

    private RemoteSupportSnapshot? _remote;
    /// <summary>
    /// BeginPending captures both values; the Raw copy is the baseline ApplyRemote compares against
    /// to detect that the service answered.
    /// </summary>
    private DateTimeOffset _remotePendingSince;
    private string _remotePending = "";
    private string _remotePendingRaw = "";
    private string _remoteMessage = "";
    /// <summary>
    /// MinValue lets the first qualifying Reconcile run at once instead of waiting a full interval.
    /// </summary>
    private DateTimeOffset _remoteReconciled = DateTimeOffset.MinValue;

    internal static TimeSpan RemotePollEvery = TimeSpan.FromSeconds(2);
    internal static TimeSpan RemoteAnswerWithin = TimeSpan.FromSeconds(30);
    internal static TimeSpan RemoteErrorFreshFor = TimeSpan.FromMinutes(15);
    internal static TimeSpan RemoteReconcileEvery = TimeSpan.FromMinutes(1);

    private RemoteSupportState RState => _remote?.State ?? RemoteSupportState.Closed;
    /// <summary>
    /// A session that is still open but past its expiry time counts as expired. For example, an
    /// expiry of 14:00 read at 14:00:05 is expired, and the view shows closing until the service
    /// reports the change.
    /// </summary>
    private bool RemoteExpired => RState.IsOpen && RState.Expires is { } e && e <= Now;

    public ICommand? RemoteOpenCommand { get; private set; }
    public ICommand? RemoteCloseCommand { get; private set; }
    public ICommand? RemoteExtendCommand { get; private set; }

    private static DateTimeOffset Now => NowForTest?.Invoke() ?? DateTimeOffset.Now;

    private void InitRemote()
    {
        // Every remote command is disabled while any command is pending. Open needs the closed
        // view, and close and extend need the open view.
        RemoteOpenCommand = new RelayCommand(async _ => await RemoteOpenAsync(),
            _ => RemoteIsClosed && _remotePending == "");
        RemoteCloseCommand = new RelayCommand(async _ => await RemoteSendAsync("close"),
            _ => RemoteIsOpen && _remotePending == "");
        RemoteExtendCommand = new RelayCommand(async _ => await RemoteSendAsync("extend"),
            _ => RemoteIsOpen && _remotePending == "");
    }

    public bool RemoteIsNotInstalled => _remote is { Installed: false };
    // أمر في الطيران يُرى فوراً، أو مفتوح انتهت مهلته ولم يُغلق بعد — فيظهر "جارٍ..."
    public bool RemoteIsWorking => !RemoteIsNotInstalled
        && (_remotePending is "open" or "close" || RState.Status is "opening" or "closing" || RemoteExpired);
    /// <summary>
    /// Not installed takes precedence over working, and working over open or closed, so exactly one
    /// of these four is true. A pending extend does not count as working, so the session stays open
    /// and RemoteIsExtending marks it.
    /// </summary>
    public bool RemoteIsOpen => !RemoteIsNotInstalled && !RemoteIsWorking && RState.IsOpen;
    public bool RemoteIsClosed => !RemoteIsNotInstalled && !RemoteIsWorking && !RState.IsOpen;
    public bool RemoteIsExtending => RemoteIsOpen && _remotePending == "extend";

    internal bool RemotePending => _remotePending != "";

    /// <summary>
    /// A pending extend wins first, then a pending open or an opening status. Everything else,
    /// including a pending close, a closing status or an expired open session, shows the closing
    /// text.
    /// </summary>
    public string RemoteWorkingText => _remotePending == "extend" ? RemoteExtendingText
        : _remotePending == "open" || RState.Status == "opening" ? RemoteOpeningText : RemoteClosingText;

    public string RemoteUntilText => RState.Expires is { } t ? "مفتوح للدعم حتى الساعة " + Clock(t) : "مفتوح للدعم";
    // اللفظ لا المفتاح يُعرض للفنّي
    public string RemoteInternetText => InternetText(RState.Internet);
    public bool RemoteInternetUp => RState.Internet == "connected";
    public string RemoteLanText => RState.Lan.Count > 0 ? string.Join("  ·  ", RState.Lan) : RemoteNoLanText;
    public string RemoteLastLoginText => RState.LastLoginAt is { } t ? Clock(t) : RemoteNoLoginText;

    /// <summary>سبب آخر توقّف — يُعرض والدخول مفتوح فقط.</summary>
    public string RemoteNote => RemoteIsOpen ? RState.Error : "";
    public bool RemoteShowNote => RemoteNote.Length > 0;

    /// <summary>
    /// نتيجة آخر أمر، وإلّا فخطأ حديث والدخول مغلق.
    /// </summary>
    public string RemoteMessage =>
        _remoteMessage.Length > 0 ? _remoteMessage
        // الخطأ يأتي مع زمنه — ما مضى عليه أكثر من ربع ساعة لم يعد خبراً
        : RemoteIsClosed && RState.Error.Length > 0
          && RState.Updated is { } t && Now - t < RemoteErrorFreshFor ? RState.Error
        : "";
    /// <summary>
    /// RemoteMessage prefers the last command result in any state. Otherwise a closed session shows
    /// the service error only while it is fresh: an error updated 10 minutes ago shows, but one 20
    /// minutes old does not.
    /// </summary>
    public bool RemoteShowMessage => RemoteMessage.Length > 0;

    /// <summary>
    /// Converts to local time and formats 24-hour hours and minutes with the invariant culture, so
    /// the result does not depend on the UI culture.
    /// </summary>
    internal static string Clock(DateTimeOffset t) => t.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);

    // المفتاح في الملف شأن داخلي، واللفظ شأن العرض — تغيير النطق لا يمسّ البيانات
    internal static string InternetText(string state) => state switch
    {
        "connected" => "متّصل",
        "connecting" => "جارٍ الاتصال",
        "offline" => "لا إنترنت",
        _ => "غير متاح",
    };

    // الأمر يترك علامته قبل أن يُرسَل فيبقى الزرّ معطّلاً إلى أن تُعرف النتيجة.
    private async Task RemoteOpenAsync()
    {
        if (_remotePending != "") return;
        _remoteMessage = "";
        // A declined confirmation sends nothing but still forces a redraw, so the message cleared
        // above disappears from view.
        if (!DialogHelper.ShowQuestion(RemoteConfirmText, RemoteConfirmTitle, RemoteConfirmYes, RemoteConfirmNo))
        {
            ShowRemote(true);
            return;
        }
        BeginPending("open");
        // يُنفَّذ في الخلفية كي لا يتجمّد خيط الواجهة.
        string reply;
        try { reply = await Task.Run(RemoteSupportClient.Open).ConfigureAwait(true); }
        catch (Exception ex) { AppLog.Warn("RemoteSupport", "فتح الدخول", ex); reply = "تعذّر تشغيل خدمة الدعم — أعد المحاولة أو اتصل بالدعم"; }
        // A non-empty reply ends the command with that message, including the fixed text used when
        // the call threw. An empty reply leaves the marker up until a snapshot shows a change or
        // the answer window runs out. The refresh that follows reads the state at once instead of
        // waiting for the next poll.
        if (reply.Length > 0) EndPending(reply);
        await RemoteRefreshAsync().ConfigureAwait(true);
    }

    private async Task RemoteSendAsync(string kind)
    {
        if (_remotePending != "") return;
        _remoteMessage = "";
        BeginPending(kind);
        string reply;
        // A kind of close runs Close and anything else runs Extend. The cast gives the conditional
        // expression a delegate type for its two method groups.
        var run = kind == "close" ? (Func<string>)RemoteSupportClient.Close : RemoteSupportClient.Extend;
        try { reply = await Task.Run(run).ConfigureAwait(true); }
        catch (Exception ex) { AppLog.Warn("RemoteSupport", kind, ex); reply = "لم تصل خدمةَ الدعم — أعد المحاولة"; }
        if (reply.Length > 0) EndPending(reply);
        await RemoteRefreshAsync().ConfigureAwait(true);
    }

    // يُظهر علامة الأمر فوراً ويحفظ الحال التي سبقته.
    private void BeginPending(string kind)
    {
        _remotePending = kind;
        _remotePendingRaw = RState.Raw;
        _remotePendingSince = Now;
        ShowRemote(true);
    }

    // تُرفع العلامة وتُعرض النتيجة.
    private void EndPending(string message)
    {
        _remotePending = "";
        _remoteMessage = message;
        ShowRemote(true);
    }

    /// <summary>
    /// يقرأ حال الدعم عن بعد كلّ ثانيتين بينما الشاشة معروضة.
    /// </summary>
    private async Task PollRemoteAsync(CancellationToken ct)
    {
        try
        {
            var first = true;
            while (!ct.IsCancellationRequested)
            {
                // The first read happens before any delay, so the view fills immediately. The
                // refresh request below is made only on the first pass and is not awaited.
                await RemoteRefreshAsync().ConfigureAwait(true);
                // مفتوح منذ دورة سابقة — يُطلب من الخدمة تحديث حالها
                if (first && RemoteIsOpen && _remote?.Service == RemoteServiceStatus.Running)
                    _ = Task.Run(RemoteSupportClient.Refresh);
                first = false;
                await Task.Delay(RemotePollEvery, ct).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppLog.Warn("RemoteSupport", "قراءة حال الدعم عن بعد", ex); }
    }

    internal async Task RemoteRefreshAsync()
    {
        // The previous state is passed to Read. A read that throws is logged and leaves the last
        // snapshot and the view unchanged.
        var previous = _remote?.State;
        RemoteSupportSnapshot snapshot;
        try
        {
            snapshot = await Task.Run(() => RemoteSupportClient.Read(previous)).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AppLog.Warn("RemoteSupport", "قراءة حال الدعم عن بعد", ex);
            return;
        }
        ApplyRemote(snapshot);
    }

    internal void ApplyRemote(RemoteSupportSnapshot s)
    {
        _remote = s;
        // Example: an open is requested at 10:00:00 and Raw stays unchanged. Polls every 2 seconds
        // keep the marker until the first read after 10:00:30, which drops it and shows the
        // no-answer text. A changed Raw or an uninstalled service drops the marker with no
        // message.
        if (_remotePending != "")
        {
            // الخدمة غير مثبّتة أو تغيّرت الحال عمّا كانت قبل الأمر: أجاب الأمر أو لا مجيب له
            if (!s.Installed || s.State.Raw != _remotePendingRaw)
                _remotePending = "";
            else if (Now - _remotePendingSince > RemoteAnswerWithin)
            {
                _remotePending = "";
                _remoteMessage = RemoteNoAnswerText;
            }
        }
        // Reconcile runs after the marker update, so a command answered by this snapshot no longer
        // blocks it. ShowRemote without force announces only if the signature changed.
        Reconcile(s);
        ShowRemote();
    }

    /// <summary>
    /// يعيد تشغيل الخدمة إن توقّفت والدخول غير مغلق — مرّة في الدقيقة على الأكثر.
    /// </summary>
    private void Reconcile(RemoteSupportSnapshot s)
    {
        // Acts only when the service is stopped, the session is not closed and no command is
        // pending; a closed session with a stopped service is left alone.
        if (s.Service != RemoteServiceStatus.Stopped || s.State.IsClosed || _remotePending != "") return;
        var now = Now;
        if (now - _remoteReconciled < RemoteReconcileEvery) return;
        // The time is recorded before the start attempt, so a start that fails still waits a full
        // interval before the next try. The start runs on the thread pool without being awaited,
        // and a failure is only logged.
        _remoteReconciled = now;
        _ = Task.Run(() =>
        {
            try { RemoteSupportClient.Host.Start(Array.Empty<string>()); }
            catch (Exception ex) { AppLog.Warn("RemoteSupport", "مصالحة المساعد", ex); }
        });
    }

    private string _remoteShown = "";

    private void ShowRemote(bool force = false)
    {
        // ما لم يتغيّر لا يُعاد إعلانه
        var apex = string.Join("|", _remote?.Service, RState.Raw, _remotePending, _remoteMessage, RemoteExpired, RemoteShowMessage);
        // The signature covers the fields behind every remote property. It also includes
        // RemoteExpired and RemoteShowMessage, which can change with the clock alone, so passing
        // an expiry or the error freshness limit still triggers an announcement. force skips the
        // comparison.
        if (!force && apex == _remoteShown) return;
        _remoteShown = apex;
        foreach (var p in RemoteProperties) OnPropertyChanged(p);
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// These are all the properties ShowRemote announces. Any new remote property the view binds to
    /// must be listed here, or it will not refresh.
    /// </summary>
    private static readonly string[] RemoteProperties =
    [
        nameof(RemoteIsNotInstalled), nameof(RemoteIsWorking), nameof(RemoteIsOpen), nameof(RemoteIsClosed), nameof(RemoteIsExtending),
        nameof(RemoteWorkingText), nameof(RemoteUntilText), nameof(RemoteInternetText),
        nameof(RemoteInternetUp), nameof(RemoteLanText), nameof(RemoteLastLoginText), nameof(RemoteNote), nameof(RemoteShowNote),
        nameof(RemoteMessage), nameof(RemoteShowMessage),
    ];

    /// <summary>
    /// يُثبّت المسارات على ردود لا شبكة فيها وخدمة متوقّفة — للاختبارات. يعيد ما كان عليه سابقاً
    /// كي يُعاد بعد الاختبار.
    /// </summary>
    internal static (Func<Task<bool>>? WhatsApp, Func<Task<bool>>? Internet, IRemoteSupportHost Host) OfflineProbes(bool whatsApp = false, bool internet = false)
    {
        // Captures the current hooks before replacing them, so RestoreProbes can put them back;
        // the stub host reports a stopped service.
        var before = (WhatsAppProbeForTest, InternetProbeForTest, RemoteSupportClient.HostForTest);
        WhatsAppProbeForTest = () => Task.FromResult(whatsApp);
        InternetProbeForTest = () => Task.FromResult(internet);
        RemoteSupportClient.HostForTest = new StubRemoteHost(RemoteServiceStatus.Stopped);
        return before;
    }

    internal static void RestoreProbes((Func<Task<bool>>? WhatsApp, Func<Task<bool>>? Internet, IRemoteSupportHost Host) before)
    {
        (WhatsAppProbeForTest, InternetProbeForTest, RemoteSupportClient.HostForTest) = before;
    }
}
