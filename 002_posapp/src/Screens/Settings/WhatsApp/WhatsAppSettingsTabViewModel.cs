/*
 * Keeps a settings tab's view of the WhatsApp link service and of its saved settings in step.
 * Activate starts a loop that calls RefreshAsync every two seconds. RefreshAsync feeds ApplyStatus
 * and ApplySilence, which set the link state, session flags and silence diagnosis that the status,
 * problem-text and command-availability properties are computed from. Settings are loaded once
 * into the working object _settings and the Recipients collection. Each toggle setter, recipient edit and
 * view-level change writes to _settings and calls SaveSettings, which merges the screen state over the
 * stored settings, writes the JSON file and the database, and sends an alert when product-alert
 * settings or their recipients changed. While SelfTestLog is set, actions only append a label
 * instead of showing dialogs or calling the service.
 */
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Models;
using pos_app.Shared.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace pos_app.Screens.Settings.WhatsApp;

/// <summary>
/// Every bound property raises PropertyChanged by hand. Setters that change command availability
/// also call CommandManager.InvalidateRequerySuggested, so WPF asks the CanExecute predicates
/// again.
/// </summary>
public class WhatsAppSettingsTabViewModel : INotifyPropertyChanged
{
    // ─── Service connection (read/display only) ───
    private System.Threading.CancellationTokenSource? _pollCts;
    /// <summary>
    /// True when the last status handed to ApplyStatus carried a non-empty state; it picks between
    /// restart and repair in RestartAsync.
    /// </summary>
    private bool _serviceAnswered;
    /// <summary>
    /// Null when the service did not report it; CanRelink treats null the same as "no session
    /// saved".
    /// </summary>
    private bool? _hasSession;
    /// <summary>
    /// Null when not reported; only an explicit true makes CanRelink ignore a saved session.
    /// </summary>
    private bool? _relinkAdvised;

    // ─── Silence diagnosis + repair attempt ───
    private WhatsAppSilence _silence = WhatsAppSilence.None;
    /// <summary>
    /// Passed to the silence texts. After a finished repair, a silence with no server address
    /// counts as a failed attempt.
    /// </summary>
    private string? _silenceServerIp;
    private bool _isRepairing;
    private bool _repairFailed;
    /// <summary>
    /// Set by BeginRepair and compared with RepairWait in ApplySilence to time out an attempt.
    /// </summary>
    private DateTime _repairStartedAt;

    // ─── QR / phone display ───
    private string? _phoneNumber;
    private System.Windows.Media.Imaging.BitmapSource? _qrImage;
    /// <summary>
    /// Text of the last QR that was decoded. Comparing against it means the base64 PNG is decoded
    /// only when the code itself changes.
    /// </summary>
    private string? _lastQrSignature;

    private readonly WhatsAppService _service;
    /// <summary>
    /// Static, so it is shared by every instance. While it is non-null, dialogs, service calls,
    /// alerts and error logging are replaced by labels appended to this list.
    /// </summary>
    internal static List<string>? SelfTestLog;
    /// <summary>
    /// True while recipients are built or filled in bulk, so CollectionChanged and
    /// OnRecipientChanged skip saving.
    /// </summary>
    private bool _suspendAutoSave;

    public string State
    {
        get => _state;
        // Every property below that is computed from State is raised here, because bindings have
        // no other way to learn that they changed.
        private set
        {
            if (_state == value) return;
            _state = value;
            OnPropertyChanged(nameof(State));
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(IsShowingQr));
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(IsDisconnected));
            OnPropertyChanged(nameof(HasStatus));
            OnPropertyChanged(nameof(CanLogout));
            OnPropertyChanged(nameof(CanRelink));
            OnPropertyChanged(nameof(StatusTitle));
            OnPropertyChanged(nameof(StatusGlyph));
            OnPropertyChanged(nameof(StatusColor));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsConnected => State == "connected";
    public bool IsShowingQr => State == "qr";
    /// <summary>
    /// Only "connecting" and "pairing" count as busy. Any other unknown state, for example "error",
    /// makes IsDisconnected true.
    /// </summary>
    public bool IsBusy => State == "connecting" || State == "pairing";
    public bool IsDisconnected => !IsConnected && !IsShowingQr && !IsBusy;
    /// <summary>
    /// The status pill is hidden only while a QR is on screen.
    /// </summary>
    public bool HasStatus => !IsShowingQr;

    /// <summary>
    /// Logging out is offered whenever a session is live or pending a scan.
    /// </summary>
    public bool CanLogout => IsConnected || IsShowingQr;

    /// <summary>Did the last poll reach the service?</summary>
    public bool ServiceAnswered
    {
        get => _serviceAnswered;
        private set
        {
            if (_serviceAnswered == value) return;
            _serviceAnswered = value;
            OnPropertyChanged(nameof(ServiceAnswered));
            OnPropertyChanged(nameof(CanRelink));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>"Relink" is offered while the service answers and the phone is
    /// neither connected nor showing a QR: when no session is saved, or once the
    /// service advises relinking.</summary>
    public bool CanRelink => ServiceAnswered && !IsConnected && !IsShowingQr &&
                             ((_hasSession != true) || _relinkAdvised == true);

// ═══════════════════════════════════════════════════════════════════
//  SILENCE DIAGNOSIS + REPAIR ATTEMPT
// ═══════════════════════════════════════════════════════════════════

    public WhatsAppSilence Silence => _silence;
    public bool IsRepairing => _isRepairing;
    public bool RepairFailed => _repairFailed;

    /// <summary>
    /// Silence text wins. The saved-link text appears only when SilenceText returns null.
    /// </summary>
    public string? ServiceProblem =>
        WhatsAppScreenRules.SilenceText(_silence, _isRepairing, _repairFailed, _silenceServerIp)
        ?? WhatsAppScreenRules.SavedLinkText(ServiceAnswered, IsConnected, IsShowingQr, _hasSession, _relinkAdvised);
    public bool HasServiceProblem => ServiceProblem != null;

    public string? ServiceProblemHint => WhatsAppScreenRules.SilenceHint(_silence, _isRepairing, _repairFailed);
    public bool HasServiceProblemHint => ServiceProblemHint != null;

    /// <summary>Applies the service's silence diagnosis and ends a repair attempt
    /// that has run past <see cref="RepairWait"/>.</summary>
    internal void ApplySilence(WhatsAppSilence silence, string? serverIp = null,
        DateTime? now = null)
    {
        // A None diagnosis ends any repair attempt cleanly. Otherwise an attempt that began at
        // 10:00 and is still silent at 10:03 or later is marked failed.
        _silence = silence;
        _silenceServerIp = serverIp;
        if (silence == WhatsAppSilence.None)
        {
            _isRepairing = false;
            _repairFailed = false;
        }
        else if (_isRepairing &&
                 (now ?? DateTime.Now) - _repairStartedAt >= RepairWait)
        {
            _isRepairing = false;
            _repairFailed = true;
        }
        RaiseSilenceChanged();
    }

    /// <summary>
    /// The start time is stored first so that ApplySilence can measure the attempt against
    /// RepairWait; any earlier failure is cleared.
    /// </summary>
    internal void BeginRepair(DateTime? now = null)
    {
        _repairStartedAt = now ?? DateTime.Now;
        _isRepairing = true;
        _repairFailed = false;
        RaiseSilenceChanged();
    }

    /// <summary>
    /// All seven properties are raised together, because the problem text and hint read the silence
    /// fields and the repair flags at once.
    /// </summary>
    private void RaiseSilenceChanged()
    {
        OnPropertyChanged(nameof(Silence));
        OnPropertyChanged(nameof(IsRepairing));
        OnPropertyChanged(nameof(RepairFailed));
        OnPropertyChanged(nameof(ServiceProblem));
        OnPropertyChanged(nameof(HasServiceProblem));
        OnPropertyChanged(nameof(ServiceProblemHint));
        OnPropertyChanged(nameof(HasServiceProblemHint));
    }

// ═══════════════════════════════════════════════════════════════════
//  STATUS DISPLAY (connected / connecting / QR / disconnected)
// ═══════════════════════════════════════════════════════════════════

    public string StatusTitle => IsConnected ? "متصل" : IsBusy ? "جارٍ الاتصال" : "غير متصل";
    /// <summary>
    /// The three display properties branch in the same order: connected first, then busy. Every
    /// other state, "qr" included, shares the third value.
    /// </summary>
    public string StatusGlyph => IsConnected ? "\uE73E" : IsBusy ? "\uE895" : "\uE711";
    public string StatusColor => IsConnected ? "#22C55E" : IsBusy ? "#F59E0B" : "#EF4444";

    /// <summary>Connected WhatsApp number, shown under the status pill.</summary>
    public string? PhoneNumber
    {
        get => _phoneNumber;
        private set
        {
            // PhoneNumberDisplay is computed from this value, so it is raised alongside it.
            if (_phoneNumber == value) return;
            _phoneNumber = value;
            OnPropertyChanged(nameof(PhoneNumber));
            OnPropertyChanged(nameof(PhoneNumberDisplay));
        }
    }

    /// <summary>"+" prefix when a number is set.</summary>
    public string PhoneNumberDisplay => string.IsNullOrEmpty(PhoneNumber)
        ? "" : "+" + PhoneNumber;

    /// <summary>QR bitmap shown inside the window while <see cref="State"/> is "qr".</summary>
    public System.Windows.Media.Imaging.BitmapSource? QrImage
    {
        get => _qrImage;
        // There is no equality check, so every assignment raises the change, null included.
        private set { _qrImage = value; OnPropertyChanged(nameof(QrImage)); }
    }

    /// <summary>Starts the background poll loop that keeps the status current.</summary>
    public void Activate()
    {
        // Cancelling the previous token first keeps at most one poll loop running per instance.
        if (SelfTestLog != null) return;        // the self-test runs no loops
        _pollCts?.Cancel();
        _pollCts = new System.Threading.CancellationTokenSource();
        _ = RunPollLoopAsync(_pollCts.Token);
    }

    public void Deactivate()
    {
        // Only cancels. A RefreshAsync already awaiting the service still finishes and applies its
        // result.
        _pollCts?.Cancel();
        _pollCts = null;
    }

    private async System.Threading.Tasks.Task RunPollLoopAsync(
        System.Threading.CancellationToken ct)
    {
        // ConfigureAwait(true) keeps each step on the UI thread, so the property changes are
        // raised there. Cancellation is seen only between refreshes or during the delay.
        while (!ct.IsCancellationRequested)
        {
            await RefreshAsync().ConfigureAwait(true);
            try { await System.Threading.Tasks.Task.Delay(2000, ct).ConfigureAwait(true); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async System.Threading.Tasks.Task RefreshAsync()
    {
        // A single probe gives both the link status and the silence diagnosis. A null Status flows
        // through as null state, which ApplyStatus reads as "service did not answer".
        var probe = await _service.ProbeAsync().ConfigureAwait(true);
        var status = probe.Status;
        // Nothing is passed for qr, so the QR image is updated only by the fetch below.
        ApplyStatus(status?.state, status?.phoneNumber,
                    hasSession: status?.hasSession, relinkAdvised: status?.relinkAdvised);
        ApplySilence(probe.Silence, probe.ServerIp);

        // Fetch the QR only when it may have changed (signature check avoids
        // re-decoding a base64 PNG every 2s).
        if (status?.state == "qr" && status.qrAvailable)
        {
            // A second call is made only while the state is "qr" and the status says a code is
            // available.
            var qr = await _service.GetQrAsync().ConfigureAwait(true);
            // Both the data URL and its text are needed. An unchanged text skips the decode.
            if (qr?.qr != null && qr.text != null && qr.text != _lastQrSignature)
            {
                _lastQrSignature = qr.text;
                // The signature is stored before decoding. A code whose decode returns null is
                // therefore not fetched again until its text changes.
                QrImage = LoadBitmapFromDataUrl(qr.qr);
            }
        }
        else if (QrImage != null || _lastQrSignature != null)
        {
            // Clearing both when leaving the QR state means a later QR is decoded again, even if
            // its text repeats.
            QrImage = null;
            _lastQrSignature = null;
        }
    }

    /// <summary>Pure state mapping, shared by the poll loop and the self-tests.</summary>
    internal void ApplyStatus(string? state, string? phone,
        System.Windows.Media.Imaging.BitmapSource? qr = null, bool? hasSession = null, bool? relinkAdvised = null)
    {
        // No state at all means the service did not answer.
        ServiceAnswered = !string.IsNullOrEmpty(state);
        // A null or empty state maps to "disconnected", and ServiceAnswered is set to false just
        // before.
        State = string.IsNullOrEmpty(state) ? "disconnected" : state!;
        PhoneNumber = phone;
        if (qr != null) QrImage = qr;   // tests only; polling passes null
        // CanRelink is raised only when either flag actually changed. The bare fields are
        // compared, so null and false count as different.
        if (_hasSession != hasSession || _relinkAdvised != relinkAdvised)
        {
            _hasSession = hasSession;
            _relinkAdvised = relinkAdvised;
            OnPropertyChanged(nameof(CanRelink));
            CommandManager.InvalidateRequerySuggested();
        }
        // ServiceProblem also reads the link state, so it is raised again here.
        RaiseSilenceChanged();
    }

    /// <summary>
    /// Accepts only a PNG data URL; any other prefix, bad base64 or an image error returns null.
    /// OnLoad reads the whole stream during EndInit, and Freeze makes the bitmap immutable and
    /// usable from other threads.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage? LoadBitmapFromDataUrl(string dataUrl)
    {
        try
        {
            const string prefix = "data:image/png;base64,";
            if (!dataUrl.StartsWith(prefix)) return null;
            var bytes = Convert.FromBase64String(dataUrl.Substring(prefix.Length));
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.StreamSource = new System.IO.MemoryStream(bytes);
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    /// <summary>
    /// After confirmation the session is dropped. The refresh runs at once, so the new QR shows
    /// without waiting for the next poll.
    /// </summary>
    private async System.Threading.Tasks.Task LogoutAsync()
    {
        if (SelfTestLog != null) { SelfTestLog.Add("فصل"); return; }
        if (!DialogHelper.ConfirmDestructive(
                "هل تريد فصل واتساب وحذف الجلسة الحالية؟\nسيتم إنشاء QR جديد مباشرة لربط حساب آخر.",
                "تأكيد الفصل", "فصل واتساب")) return;
        await _service.LogoutAsync().ConfigureAwait(true);
        await RefreshAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Calls the same service logout as LogoutAsync. It differs only in its dialog text and in
    /// being offered through CanRelink.
    /// </summary>
    private async System.Threading.Tasks.Task RelinkAsync()
    {
        if (SelfTestLog != null) { SelfTestLog.Add("ربط من جديد"); return; }
        if (!DialogHelper.ConfirmDestructive(
                "سيُحذف الربط القديم ويظهر رمزٌ جديد تمسحه من واتساب الهاتف.",
                "ربط من جديد", "ربط من جديد")) return;
        await _service.LogoutAsync().ConfigureAwait(true);
        await RefreshAsync().ConfigureAwait(true);
    }

    /// <summary>One button: restart a service that is answering, otherwise
    /// attempt a repair.</summary>
    private async System.Threading.Tasks.Task RestartAsync()
    {
        // In self-test mode it records which branch would run, decided by ServiceAnswered.
        if (SelfTestLog != null)
        {
            SelfTestLog.Add(ServiceAnswered ? "إعادة تشغيل" : "إصلاح");
            return;
        }
        if (ServiceAnswered) // answering: just restart it
        {
            await _service.RestartAsync().ConfigureAwait(true);
            await RefreshAsync().ConfigureAwait(true);
            return;
        }
        // Marked as repairing before the await, so the hint shows while the repair call runs.
        BeginRepair();
        var probe = await _service.RepairAsync().ConfigureAwait(true);
        // Only state and phone are passed, so ApplyStatus sets _hasSession and _relinkAdvised back
        // to null until the next poll reports them.
        ApplyStatus(probe.Status?.state, probe.Status?.phoneNumber, null);
        // A repair still pending stays in the repairing state, and ApplySilence later fails it
        // after RepairWait. Otherwise it fails only if silence remains and no server address came
        // back.
        if (!probe.RepairPending)
            EndRepairAttempt(probe.Silence != WhatsAppSilence.None
                && probe.ServerIp == null);
        // Runs after EndRepairAttempt. A None diagnosis here clears any failure flag set just
        // above.
        ApplySilence(probe.Silence, probe.ServerIp);
    }

    /// <summary>
    /// Ends the attempt at once, without the RepairWait check that ApplySilence applies.
    /// </summary>
    private void EndRepairAttempt(bool failed)
    {
        _isRepairing = false;
        _repairFailed = failed;
        RaiseSilenceChanged();
    }

    // ═══════════════════════════════════════════════════════════════════
    //  DAILY REPORT RESULT + "send now"
    // ═══════════════════════════════════════════════════════════════════

    /// <summary>Result of the last "Send report now" press — a card appears only
    /// after the user asked, never as stale status text. Colored at the press.</summary>
    public string? ReportResult { get => _reportResult; private set { _reportResult = value; OnPropertyChanged(nameof(ReportResult)); } }
    /// <summary>
    /// Set together with ReportResult, so the card's color always matches its text.
    /// </summary>
    public string? ReportResultColor { get => _reportResultColor; private set { _reportResultColor = value; OnPropertyChanged(nameof(ReportResultColor)); } }

    private async System.Threading.Tasks.Task SendReportNowAsync()
    {
        if (SelfTestLog != null) { SelfTestLog.Add("إرسال التقرير الآن"); return; }
        // A neutral in-progress text is shown before the await, so the card appears as soon as the
        // button is pressed.
        ReportResult = "جارٍ الإرسال"; ReportResultColor = "#6B7280";
        var (ok, error) = await _service.SendDailyReportNowAsync().ConfigureAwait(true);
        // On success the service's text is shown if it gave one, else a default. On failure its
        // error is shown as is.
        ReportResult = ok ? (error ?? "أُرسل التقرير") : error;
        ReportResultColor = ok ? "#16A34A" : "#DC2626";
    }

    private string? _reportResult;
    private string? _reportResultColor;

    public event PropertyChangedEventHandler? PropertyChanged;


    /// <summary>
    /// A new instance shows "disconnected" until the first poll answers.
    /// </summary>
    private string _state = "disconnected";

// ―――――――――――――――― ADMIN RECIPIENTS ――――――――――――――――
    public ObservableCollection<RecipientItem> Recipients { get; } = [];

// ―――――――――――――――― STATE ――――――――――――――――
    private WhatsAppSettings _settings = new();
    private string _newRecipientName = "";
    private string _newRecipientPhone = "";

    public WhatsAppSettingsTabViewModel()
    {
        // Commands built without a predicate can always execute. The CollectionChanged handler is
        // attached before LoadSettings, which suspends saving while it fills the list.
        _service = WhatsAppService.Instance;
        LogoutCommand = new RelayCommand(async _ => await LogoutAsync(), _ => CanLogout);
        RestartCommand = new RelayCommand(async _ => await RestartAsync());
        RelinkCommand = new RelayCommand(async _ => await RelinkAsync(), _ => CanRelink);
        AddRecipientCommand = new RelayCommand(_ => AddRecipient(), _ => CanAddRecipient);
        SendReportNowCommand = new RelayCommand(async _ => await SendReportNowAsync());
        ShowSimpleCommand = new RelayCommand(_ => SetLevel(advanced: false));
        ShowAdvancedCommand = new RelayCommand(_ => SetLevel(advanced: true));
        // Adding or removing a recipient saves the whole settings, unless a bulk fill is running.
        Recipients.CollectionChanged += (_, _) =>
        {
            if (!_suspendAutoSave) SaveSettings();
        };

        LoadSettings();
    }

    // ―――――――――――――――― LOAD / SAVE ――――――――――――――――
    private void LoadSettings()
    {
        _suspendAutoSave = true;
        try
        {
            // Missing WhatsApp settings fall back to a new default object.
            _settings = WhatsAppScreenRules.Clone(SettingsService.Load().WhatsApp ?? new WhatsAppSettings());
            // Set on the field without notification, since this runs while the instance is being
            // built.
            _isAdvanced = WhatsAppScreenRules.OpensAdvanced(_settings);

            Recipients.Clear();
            foreach (var r in _settings.AdminRecipients ?? new List<WhatsAppRecipient>())
            {
                // Null entries are skipped and null names or phones become empty strings.
                if (r == null) continue;
                Recipients.Add(new RecipientItem(this)
                {
                    Name = r.Name ?? "",
                    Phone = r.Phone ?? "",
                    ReceiveDailyReport = r.ReceiveDailyReport,
                    ReceiveOperations = r.ReceiveOperations,
                    ReceiveProductAlerts = r.ReceiveProductAlerts
                });
            }
        }
        catch { /* Db not yet initialized — defaults are used. */ }
        finally { _suspendAutoSave = false; }
    }

    // ―――――――――――――――― SIMPLE / ADVANCED VIEW ――――――――――――――――

    // What the drawer shows, resolved through WhatsAppScreenRules.OpensAdvanced.
    private bool _isAdvanced;

    public bool IsAdvancedView => _isAdvanced;
    public bool IsSimpleView => !_isAdvanced;

    public ICommand ShowSimpleCommand { get; }
    public ICommand ShowAdvancedCommand { get; }

    /// <summary>
    /// Returns early only when both the field and the stored setting already match. Otherwise both
    /// are set, raised and saved.
    /// </summary>
    private void SetLevel(bool advanced)
    {
        if (_isAdvanced == advanced && _settings.AdvancedView == advanced) return;
        _isAdvanced = advanced;
        _settings.AdvancedView = advanced;
        OnPropertyChanged(nameof(IsAdvancedView));
        OnPropertyChanged(nameof(IsSimpleView));
        SaveSettings();
    }
    // ―――――――――――――――― COMMANDS / HANDLERS ――――――――――――――――
    public ICommand LogoutCommand { get; }

    // ─── Repair ("أصلح الخدمة") ───
    public ICommand RestartCommand { get; }
    public ICommand RelinkCommand { get; }

    public ICommand AddRecipientCommand { get; }

    public ICommand SendReportNowCommand { get; }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));


    public string NewRecipientName
    {
        get => _newRecipientName;
        // Null becomes empty. Requery keeps the add button in step with what is typed.
        set { _newRecipientName = value ?? ""; OnPropertyChanged(nameof(NewRecipientName)); CommandManager.InvalidateRequerySuggested(); }
    }
    public string NewRecipientPhone
    {
        get => _newRecipientPhone;
        set { _newRecipientPhone = value ?? ""; OnPropertyChanged(nameof(NewRecipientPhone)); CommandManager.InvalidateRequerySuggested(); }
    }

    private string? _addRecipientError;
    public string? AddRecipientError { get => _addRecipientError; private set { _addRecipientError = value; OnPropertyChanged(nameof(AddRecipientError)); } }
    /// <summary>
    /// Only ASCII digits count, so "+964 770 123" has nine and enables the button. AddRecipient
    /// also caps the count at fifteen.
    /// </summary>
    public bool CanAddRecipient => !string.IsNullOrWhiteSpace(_newRecipientName)
                                   && CountDigits(_newRecipientPhone) >= 9;

    private static int CountDigits(string? s)
        => string.IsNullOrEmpty(s) ? 0 : System.Linq.Enumerable.Count(s, c => c >= '0' && c <= '9');

    /// <summary>
    /// Strips everything but ASCII digits, so phones are compared without spaces, dashes or a plus
    /// sign.
    /// </summary>
    private static string Digits(string? s) => new(System.Linq.Enumerable.Where(s ?? "", c => c >= '0' && c <= '9').ToArray());

    /// <summary>
    /// Checks run in order: name, digit count 9 to 15, then duplicates. The stored phone keeps its
    /// typed formatting after trimming; only the comparison uses digits.
    /// </summary>
    private void AddRecipient()
    {
        var name = (_newRecipientName ?? "").Trim();
        var phone = (_newRecipientPhone ?? "").Trim();
        if (string.IsNullOrEmpty(name)) { AddRecipientError = "أدخل الاسم"; return; }

        int digits = CountDigits(phone);
        if (digits < 9 || digits > 15) { AddRecipientError = "رقم الهاتف غير صالح"; return; }

        // "07 70" and "0770" count as the same number, so the second is refused.
        if (System.Linq.Enumerable.Any(Recipients, r => Digits(r.Phone) == Digits(phone)))
        { AddRecipientError = "الرقم مسجّل"; return; }

        // Saving is suspended while the item's properties are set, so the only save comes from the
        // Add below.
        _suspendAutoSave = true;
        RecipientItem item;
        try
        {
            item = new RecipientItem(this)
            {
                Name = name,
                Phone = phone,
                ReceiveDailyReport = true,
                ReceiveOperations = true,
                ReceiveProductAlerts = true
            };
        }
        finally { _suspendAutoSave = false; }
        Recipients.Add(item);
        // The inputs are cleared only after a successful add; failed checks keep what was typed.
        NewRecipientName = "";
        NewRecipientPhone = "";
        AddRecipientError = null;
    }

    /// <summary>
    /// Removal raises CollectionChanged, which saves.
    /// </summary>
    internal void RemoveRecipient(RecipientItem item) => Recipients.Remove(item);
    /// <summary>
    /// Called for changes made on a single recipient.
    /// </summary>
    internal void OnRecipientChanged() { if (!_suspendAutoSave) SaveSettings(); }   // suspended throughout LoadSettings

// ―――――――――――――――― Save ――――――――――――――――

    /// <summary>Test-only counts of the saves still running and of all saves
    /// started.</summary>
    internal int PendingSaves { get; private set; }
    /// <summary>
    /// SavesStarted only grows, while PendingSaves drops back as each save finishes.
    /// </summary>
    internal int SavesStarted { get; private set; }

    /// <summary>
    /// Fire-and-forget, and it can run more than once at the same time. The JSON and database
    /// writes each have their own guard, so one failing does not stop the other.
    /// </summary>
    private async void SaveSettings()
    {
        PendingSaves++; SavesStarted++;
        try
        {
            // The settings as the file held them before this save. They are the baseline for the
            // guard alert.
            var before = SettingsService.LoadFromFile().WhatsApp ?? new WhatsAppSettings();
            var existing = SettingsService.Load().WhatsApp ?? new WhatsAppSettings();
            // The screen's state is merged over the stored settings, and the result is written to
            // both stores.
            var wa = WhatsAppScreenRules.Merge(existing, ScreenState());

            // Local JSON
            try
            {
                SettingsService.UpdateSetting(s => s.WhatsApp = wa);
            }
            catch (Exception ex) { LogError("SaveSettings (JSON) error: " + ex.Message); }

            // DB
            try
            {
                // A fresh scope per save, so the employee settings service is resolved and
                // disposed each time.
                using var scope = App.ServiceProvider.CreateScope();
                var empSettings = scope.ServiceProvider.GetRequiredService<IEmployeeSettingsService>();
                await empSettings.UpdateSettingsSectionAsync(null,
                    s => s.WhatsApp = wa).ConfigureAwait(true);
            }
            catch (Exception ex) { LogError("SaveSettings (DB) error: " + ex.Message); }

            // Changes to the guard's alerts are reported to the admins it covers.
            // Own guard: a failure in the notification must never lose or roll
            // back the settings that already saved above.
            try
            {
                // A null user name falls back to a fixed label. The alert is sent only when
                // GuardChangeAlert finds a change.
                if (GuardChangeAlert(before, wa,
                        App.CurrentUser?.Username ?? "المدير الافتراضي", DateTime.Now) is { } alert)
                    SendSecurityAlert(alert.Message, alert.Phones);
            }
            catch (Exception ex) { LogError("Guard self-monitor error: " + ex.Message); }
        }
        catch (Exception ex) { LogError("SaveSettings error: " + ex.Message); }
        finally { PendingSaves--; }
    }

    /// <summary>The working settings with the recipient list as the screen shows it.</summary>
    private WhatsAppSettings ScreenState()
    {
        // Replaces _settings.AdminRecipients with new objects built from the on-screen list, so _settings
        // matches the list at the moment of saving.
        _settings.AdminRecipients = Recipients.Select(r => new WhatsAppRecipient
        {
            Name = r.Name,
            Phone = r.Phone,
            ReceiveDailyReport = r.ReceiveDailyReport,
            ReceiveOperations = r.ReceiveOperations,
            ReceiveProductAlerts = r.ReceiveProductAlerts
        }).ToList();
        return _settings;
    }

    /// <summary>Phones of the recipients that receive product (guard) alerts,
    /// sorted.</summary>
    private static List<string> GuardPhones(WhatsAppSettings s)
        => (s.AdminRecipients ?? new List<WhatsAppRecipient>())
           .Where(r => r != null && r.ReceiveProductAlerts)
           .Select(r => r.Phone?.Trim() ?? "")
           .OrderBy(p => p).ToList();

    /// <summary>The security alert for a change to the guard's toggles or
    /// recipients, addressed to the guard's recipients before and after; null
    /// when nothing changed.</summary>
    internal static (string Message, List<string> Phones)? GuardChangeAlert(WhatsAppSettings before,
        WhatsAppSettings after, string employee, DateTime at)
    {
        // Both sides of each change line are rendered with this helper.
        static string OnOff(bool on) => on ? "مُفعَّل" : "مُعطَّل";

        // Both lists are sorted, so reordering recipients alone never counts as a change.
        var beforePhones = GuardPhones(before);
        var afterPhones = GuardPhones(after);
        var changes = new List<string>();
        // Each product-alert toggle that differs adds one line showing its old and new value.
        if (before.EnableProductEditAlerts != after.EnableProductEditAlerts)
            changes.Add("✏\uFE0F تَنبيه التَّعديل: " + OnOff(before.EnableProductEditAlerts) + " → " + OnOff(after.EnableProductEditAlerts));
        if (before.EnableProductDeleteAlerts != after.EnableProductDeleteAlerts)
            changes.Add("🗑\uFE0F تَنبيه الحذف: " + OnOff(before.EnableProductDeleteAlerts) + " → " + OnOff(after.EnableProductDeleteAlerts));
        if (before.EnableProductAddAlerts != after.EnableProductAddAlerts)
            changes.Add("➕ تَنبيه الإضافة: " + OnOff(before.EnableProductAddAlerts) + " → " + OnOff(after.EnableProductAddAlerts));
        if (before.EnableProductPackagingAlerts != after.EnableProductPackagingAlerts)
            changes.Add("📦 تَنبيه التَّعبئات: " + OnOff(before.EnableProductPackagingAlerts) + " → " + OnOff(after.EnableProductPackagingAlerts));

        if (!beforePhones.SequenceEqual(afterPhones))
        {
            // Except works as a set difference. With before [A,B] and after [B,C], A is listed as
            // removed and C as added.
            var added = afterPhones.Except(beforePhones).ToList();
            var removed = beforePhones.Except(afterPhones).ToList();
            if (added.Any())
                changes.Add("➕ مسؤولون أُضيفوا للحارس: " + string.Join("، ", added));
            if (removed.Any())
                changes.Add("➖ مسؤولون أُزيلوا من الحارس: " + string.Join("، ", removed));
        }

        // Returns null when no toggle and no recipient changed, so no alert is sent.
        if (changes.Count == 0) return null;

        // The time comes from the at argument, not from the clock, so callers fix what is printed.
        var message = "🛡\uFE0F *تَنبيه أَمني — تَغيير إعدادات النظام الحارس*\n━━━━━━━━━━━━━━\n👤 بواسطة: "
                      + employee + "\n"
                      + $"🕐 الوقت: {at:yyyy-MM-dd HH:mm:ss}\n"
                      + "━━━━━━━━━━━━━━\n"
                      + string.Join("\n", changes.Select(c => "  • " + c));
        // Recipients from before and after are joined, blanks are dropped and duplicates removed.
        // A removed admin is still told; for the example above the alert goes to A, B and C.
        var phones = beforePhones.Concat(afterPhones)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct().ToList();
        return (message, phones);
    }

    private void SendSecurityAlert(string message, List<string> phones)
    {
        // In self-test mode the target phones are recorded instead of sending.
        if (SelfTestLog != null) { SelfTestLog.Add("تنبيه الحارس: " + string.Join("،", phones)); return; }
        _service.SendSecurityAlertToPhones(message, phones);
    }

    private void LogError(string text)
    {
        // In self-test mode errors are recorded instead of going to the service log.
        if (SelfTestLog != null) { SelfTestLog.Add("خطأ: " + text); return; }
        _service.LogExternal(text);
    }

    // One master across the customer message toggles below. Turning any one
    // off leaves the others alone; turning the master on enables them all.
    public bool CustomerNotificationsOn
    {
        // The getter reports on when any customer message is on. The setter returns early only if
        // every toggle and EnableNotifications already equal the value; otherwise it sets them
        // all, raises the six toggles and saves.
        get => WhatsAppScreenRules.AnyCustomerMessageOn(_settings);
        set
        {
            if (WhatsAppScreenRules.CustomerToggles(_settings).All(on => on == value) &&
                _settings.EnableNotifications == value) return;
            WhatsAppScreenRules.SetAllCustomerMessages(_settings, value);
            OnPropertyChanged(nameof(CustomerNotificationsOn));
            OnPropertyChanged(nameof(NotifyCustomerOnCashSale));
            OnPropertyChanged(nameof(NotifyCustomerOnCreditSale));
            OnPropertyChanged(nameof(NotifyCustomerOnServiceSale));
            OnPropertyChanged(nameof(NotifyCustomerOnReturn));
            OnPropertyChanged(nameof(NotifyCustomerOnPayment));
            OnPropertyChanged(nameof(NotifyCustomerOnOldDebt));
            SaveSettings();
        }
    }

    // ―――――――――――――――――――― operating toggles ―――――――――――――――――――――

    // ― Customer messages: one toggle per event class. ―
    // An unset toggle follows EnableNotifications.
    public bool NotifyCustomerOnCashSale
    {
        // An unset toggle shows EnableNotifications. With null here and EnableNotifications true,
        // the box shows checked.
        get => _settings.NotifyCustomerOnCashSale ?? _settings.EnableNotifications;
        set => SetCustomer(NotifyCustomerOnCashSale, value, v => _settings.NotifyCustomerOnCashSale = v);
    }
    public bool NotifyCustomerOnCreditSale
    {
        get => _settings.NotifyCustomerOnCreditSale ?? _settings.EnableNotifications;
        set => SetCustomer(NotifyCustomerOnCreditSale, value, v => _settings.NotifyCustomerOnCreditSale = v);
    }
    public bool NotifyCustomerOnServiceSale
    {
        get => _settings.NotifyCustomerOnServiceSale ?? _settings.EnableNotifications;
        set => SetCustomer(NotifyCustomerOnServiceSale, value, v => _settings.NotifyCustomerOnServiceSale = v);
    }
    public bool NotifyCustomerOnReturn
    {
        get => _settings.NotifyCustomerOnReturn ?? _settings.EnableNotifications;
        set => SetCustomer(NotifyCustomerOnReturn, value, v => _settings.NotifyCustomerOnReturn = v);
    }
    public bool NotifyCustomerOnPayment
    {
        get => _settings.NotifyCustomerOnPayment ?? _settings.EnableNotifications;
        set => SetCustomer(NotifyCustomerOnPayment, value, v => _settings.NotifyCustomerOnPayment = v);
    }
    public bool NotifyCustomerOnOldDebt
    {
        get => _settings.NotifyCustomerOnOldDebt ?? _settings.EnableNotifications;
        set => SetCustomer(NotifyCustomerOnOldDebt, value, v => _settings.NotifyCustomerOnOldDebt = v);
    }

    /// <summary>
    /// Compares the effective value. Setting an unset toggle to the value it already inherits
    /// stores nothing and does not save.
    /// </summary>
    private void SetCustomer(bool now, bool value, Action<bool> assign,
        [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (now == value) return;
        assign(value);
        OnPropertyChanged(name);
        OnPropertyChanged(nameof(CustomerNotificationsOn));
        SaveSettings();
    }

    public bool DailyReportEnabled
    {
        get => _settings.DailyReportEnabled;
        // The report is rescheduled only when Set actually changed and saved the flag.
        set { if (Set(_settings.DailyReportEnabled, value, v => _settings.DailyReportEnabled = v)) Reschedule(); }
    }

    private void Reschedule()
    {
        if (SelfTestLog != null) { SelfTestLog.Add("إعادة جدولة التقرير"); return; }
        // Exceptions from rescheduling are swallowed here, so a toggle change is never undone.
        try { _service.RescheduleDailyReport(); } catch { /* recorded by WhatsAppService */ }
    }

    public bool NotifyOnCashSale
    {
        get => _settings.NotifyOnCashSale;
        set => Set(_settings.NotifyOnCashSale, value, v => _settings.NotifyOnCashSale = v);
    }
    public bool NotifyOnCreditSale
    {
        get => _settings.NotifyOnCreditSale;
        set => Set(_settings.NotifyOnCreditSale, value, v => _settings.NotifyOnCreditSale = v);
    }
    public bool NotifyOnServiceSale
    {
        get => _settings.NotifyOnServiceSale;
        set => Set(_settings.NotifyOnServiceSale, value, v => _settings.NotifyOnServiceSale = v);
    }
    public bool NotifyOnReturn
    {
        get => _settings.NotifyOnReturn;
        set => Set(_settings.NotifyOnReturn, value, v => _settings.NotifyOnReturn = v);
    }
    public bool NotifyOnExpense
    {
        get => _settings.NotifyOnExpense;
        set => Set(_settings.NotifyOnExpense, value, v => _settings.NotifyOnExpense = v);
    }
    public bool NotifyOnCustomerPayment
    {
        get => _settings.NotifyOnCustomerPayment;
        set => Set(_settings.NotifyOnCustomerPayment, value, v => _settings.NotifyOnCustomerPayment = v);
    }
    public bool NotifyOnOldDebt
    {
        get => _settings.NotifyOnOldDebt;
        set => Set(_settings.NotifyOnOldDebt, value, v => _settings.NotifyOnOldDebt = v);
    }

    /// <summary>
    /// The four product-alert toggles below are what GuardChangeAlert compares on each save.
    /// </summary>
    public bool EnableProductEditAlerts
    {
        get => _settings.EnableProductEditAlerts;
        set => Set(_settings.EnableProductEditAlerts, value, v => _settings.EnableProductEditAlerts = v);

    }

    public bool EnableProductDeleteAlerts
    {
        get => _settings.EnableProductDeleteAlerts;
        set => Set(_settings.EnableProductDeleteAlerts, value, v => _settings.EnableProductDeleteAlerts = v);
    }

    public bool EnableProductAddAlerts
    {
        get => _settings.EnableProductAddAlerts;
        set => Set(_settings.EnableProductAddAlerts, value, v => _settings.EnableProductAddAlerts = v);
    }

    public bool EnableProductPackagingAlerts
    {
        get => _settings.EnableProductPackagingAlerts;
        set => Set(_settings.EnableProductPackagingAlerts, value, v => _settings.EnableProductPackagingAlerts = v);
    }

    private bool Set(bool now, bool value, Action<bool> assign,
        [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Returns false without raising or saving when the value is unchanged. DailyReportEnabled
        // relies on this to avoid needless rescheduling.
        if (now == value) return false;          // nothing to save, and no worker churn
        assign(value);
        OnPropertyChanged(name);
        SaveSettings();
        return true;
    }
    /// <summary>How long a repair attempt may run before it is reported as
    /// failed.</summary>
    internal static readonly TimeSpan RepairWait = TimeSpan.FromMinutes(3);
}
