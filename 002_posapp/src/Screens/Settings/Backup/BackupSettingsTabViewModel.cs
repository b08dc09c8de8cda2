/*
 * Drives the backup settings tab from the static backup services (CloudBackupService,
 * FlashBackupService, LocalBackupService, SettingsService) and keeps the results as bindable
 * properties. RefreshAsync is the main path. It calls LoadStatus, which fills the status, schedule
 * and data-state cards and the flash and local-copy lines, and then it fetches the server list
 * into Backups unless cloud backup is unconfigured or the credentials need reactivation. The
 * actions (cloud restore, undo, flash copy and flash restore) only stage work through the
 * services, and the staged work finishes after an app restart. IsBusy guards the cloud actions and
 * FlashBusy guards the flash card, and both re-query command availability when they change.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Settings.Backup;

/// <summary>
/// Backup settings tab. Shows cloud-backup status, lists the
/// available SERVER snapshots (server-only — cashiers don't back themselves
/// up), lets the admin restore one or clear a pending restore, and hosts the
/// "نسخة على فلاشة" card for a portable, store-able copy.
/// Logic lives here (the repo convention keeps the code-behind trivial).
/// </summary>
public class BackupSettingsTabViewModel : BaseViewModel
{
    /// <summary>
    /// Value is the hour from 0 to 23, or -1 for automatic, which is the form stored in the
    /// DailyHour setting. Because this is a record, two choices with equal fields compare equal,
    /// and the SelectedDailyHour setter relies on that.
    /// </summary>
    public sealed record HourChoice(int Value, string Display);

    /// <summary>قائمة الساعة — البداية "تلقائي"، ثم كل ساعة من 0 إلى 23.</summary>
    public IReadOnlyList<HourChoice> DailyHourChoices { get; } =
        new[] { new HourChoice(-1, "تلقائي") }
            .Concat(Enumerable.Range(0, 24).Select(h => new HourChoice(h, $"{h:00}:00")))
            .ToArray();

    /// <summary>
    /// Cleared and refilled on every RefreshAsync. Each row gets this view model so it can call
    /// RestoreAsync or UndoRestore.
    /// </summary>
    public ObservableCollection<BackupRowViewModel> Backups { get; } = new();

    private bool _isBusy;
    private string _busyText = "";
    private string _statusTitle = "";
    private string _statusColor = "#10B981";
    private string _lastBackupText = "";
    private string _errorMessage = "";
    private bool _hasBackups;
    private bool _isEmptyList;
    private bool _hasPendingRestore;
    private bool _canBackupNow;
    /// <summary>
    /// LoadBackupPrefs writes this field directly instead of the property, so loading a stored hour
    /// never triggers the setter that saves it back.
    /// </summary>
    private BackupSettingsTabViewModel.HourChoice _selectedDailyHour;
    private bool _isStale;
    private string _staleWarning = "";
    private bool _isRestoredState;
    private string _dataStateText = "";
    private string _dataStateDetail = "";
    private string _nextBackupText = "";

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            // WPF only re-checks CanExecute when told to, so without this the Refresh and Backup
            // Now buttons would stay disabled or enabled after a busy change.
            if (SetProperty(ref _isBusy, value)) CommandManager.InvalidateRequerySuggested();
        }
    }

    public string BusyText { get => _busyText; set => SetProperty(ref _busyText, value); }
    public string StatusTitle { get => _statusTitle; set => SetProperty(ref _statusTitle, value); }
    public string StatusColor { get => _statusColor; set => SetProperty(ref _statusColor, value); }
    public string LastBackupText { get => _lastBackupText; set => SetProperty(ref _lastBackupText, value); }
    /// <remarks>
    /// تمرّر كل خطأ من هذه الشاشة عبر منظّم الأخطاء الموحّد قبل عرضه، فيُستبدل
    /// أي كلام تقني خام بجملة عربية هادئة تقول المشكلة والحل.
    /// </remarks>
    public string ErrorMessage
    {
        get => _errorMessage;
        set
        {
            // SetProperty compares and stores the value returned by FriendlyError.ForPanel, not
            // the raw text. HasError follows whatever that call returns.
            if (SetProperty(ref _errorMessage, FriendlyError.ForPanel(value))) OnPropertyChanged(nameof(HasError));
        }
    }
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool HasBackups { get => _hasBackups; set => SetProperty(ref _hasBackups, value); }
    public bool IsEmptyList { get => _isEmptyList; set => SetProperty(ref _isEmptyList, value); }
    public bool HasPendingRestore { get => _hasPendingRestore; set => SetProperty(ref _hasPendingRestore, value); }
    public bool CanBackupNow { get => _canBackupNow; set => SetProperty(ref _canBackupNow, value); }
    /// <summary>True when the newest successful backup is older than a day, or the
    /// last copy looks too thin – the "check your backups" alarm the admin would
    /// otherwise miss. Drives the red watchdog banner.</summary>
    public bool IsStale { get => _isStale; set => SetProperty(ref _isStale, value); }
    public string StaleWarning { get => _staleWarning; set => SetProperty(ref _staleWarning, value); }

    // ── كيف يخدمك النسخ الآن ──
    /// <summary>True عند تشغيل نسخة مسترجعة — يُبرز شريط الحالة برتقالياً.</summary>
    public bool IsRestoredState { get => _isRestoredState; set => SetProperty(ref _isRestoredState, value); }
    /// <summary>سطر الحالة: أصلية أو نسخة يوم كذا — بعد الاسترجاع.</summary>
    public string DataStateText { get => _dataStateText; set => SetProperty(ref _dataStateText, value); }
    /// <summary>تفاصيل الحالة: متى استُعيدت النسخة وكيف تتراجع.</summary>
    public string DataStateDetail
    {
        get => _dataStateDetail;
        set { if (SetProperty(ref _dataStateDetail, value)) OnPropertyChanged(nameof(HasDataStateDetail)); }
    }
    public bool HasDataStateDetail => !string.IsNullOrWhiteSpace(DataStateDetail);
    /// <summary>متى تنسخ تلقائياً هذه الليلة — انظر <see cref="EvaluateNextBackup"/>.</summary>
    public string NextBackupText
    {
        get => _nextBackupText;
        set { if (SetProperty(ref _nextBackupText, value)) OnPropertyChanged(nameof(HasNextBackup)); }
    }
    public bool HasNextBackup => !string.IsNullOrWhiteSpace(NextBackupText);

    public ICommand RefreshCommand { get; }
    public ICommand BackupNowCommand { get; }
    public ICommand RestartNowCommand { get; }
    public ICommand CancelPendingCommand { get; }

    /// <summary>
    /// Commands that depend on IsBusy or CanBackupNow are evaluated through CommandManager, so
    /// their availability follows those properties.
    /// </summary>
    public BackupSettingsTabViewModel()
    {
        RefreshCommand = new RelayCommand(async _ => await RefreshAsync(), _ => !IsBusy);
        BackupNowCommand = new RelayCommand(async _ => await BackupNowAsync(), _ => !IsBusy && CanBackupNow);
        RestartNowCommand = new RelayCommand(_ => RestartApp());
        CancelPendingCommand = new RelayCommand(_ => CancelPending());
        // The preferences load before the first refresh so that _prefHour is already set when
        // LoadStatus reaches EvaluateNextBackup. The refresh is started and not awaited, which
        // keeps the constructor synchronous.
        LoadBackupPrefs();
        _ = RefreshAsync();
    }

    /// <summary>
    /// The last hour read from settings, where -1 means automatic. EvaluateNextBackup reads this
    /// value rather than the selected item.
    /// </summary>
    private int _prefHour = -1;

    /// <summary>إعادة قراءة التفضيلات (تُستدعى عند تبديل تبويب الإعدادات).</summary>
    internal void ReloadPrefs()
    {
        // Reads CanBackupNow as the last LoadStatus left it, so on a cashier or unconfigured
        // device this clears the text instead of computing a time.
        LoadBackupPrefs();
        EvaluateNextBackup();
    }

    private void LoadBackupPrefs()
    {
        // If the settings cannot be read, the schedule falls back to automatic instead of failing
        // the tab.
        try { _prefHour = SettingsService.Load().Backup.DailyHour; }
        catch { _prefHour = -1; }

        // The list holds 25 choices, with automatic at index 0 followed by the hours 0 to 23. A
        // stored value outside that range, such as 30, matches nothing and falls back to
        // automatic. The property change is raised by hand because the field is set directly.
        _selectedDailyHour = DailyHourChoices.FirstOrDefault(c => c.Value == _prefHour) ?? DailyHourChoices[0];
        OnPropertyChanged(nameof(SelectedDailyHour));
    }

    /// <summary>
    /// بطاقة «متى يأخذ النسخة التالية»: الساعة المحدّدة، وهل تمّت نسخة اليوم.
    /// يطابق المنطق الفعلي في <c>DailyBackupScheduler</c> (يوميّ، ساعة محدّدة
    /// أو أول تشغيل بعد الفتح) حتى لا يقرأ المستخدم وقتاً غير الذي ينفّذه.
    /// </summary>
    private void EvaluateNextBackup()
    {
        try
        {
            // A device that cannot back up has no next run to show, and an empty text hides the
            // card through HasNextBackup.
            if (!CanBackupNow) { NextBackupText = ""; return; }

            var last = CloudBackupService.GetLastBackupDate();
            // The text date is parsed here, so an unparseable or missing last date counts as not
            // done today.
            bool doneToday = last != null && DateTime.TryParse(last, out var d)
                             && d.Date == DateTime.Now.Date;
            int h = _prefHour;
            // In automatic mode no clock time can be shown, so the text only says whether today's
            // copy exists or is due soon.
            if (h < 0)
            {
                NextBackupText = doneToday
                    ? "نسخة اليوم مكتملة ✓ — القادمة غداً عند أول تشغيل للنظام"
                    : "القادمة قريباً — خلال 30 دقيقة كحدّ أقصى (عند توفر الإنترنت)";
                return;
            }

            var now = DateTime.Now;
            var target = DateTime.Today.AddHours(h);
            // If today's backup is still missing and the hour has passed, the copy is due on the
            // next check rather than tomorrow. For example, with an hour of 9 at 14:00 and no copy
            // today, the text says it is due soon.
            if (!doneToday && now >= target)
                NextBackupText = "القادمة قريباً — خلال 30 دقيقة كحدّ أقصى (حان وقتها)";
            else
            {
                // الفحص يومياً والتنفيذ عند أول فرصة بعد الساعة.
                if (doneToday) target = target.AddDays(1);
                // If today's copy exists, the target has already moved to the same hour tomorrow.
                // For example, with hour 22 at 20:15 and no copy today, the gap is 1 h 45 min and
                // the text shows today 22:00 with 1 hour and 45 minutes. A gap of 30 min shows 30
                // minutes, and Math.Max keeps anything under a minute at 1.
                var in_cd = target - now;
                var when = target.Date == now.Date ? "اليوم" : "غداً";
                var rel = in_cd.TotalHours >= 1
                    ? $"بعد نحو {(int)in_cd.TotalHours} ساعة" + (in_cd.Minutes > 0 ? $" و{in_cd.Minutes} دقيقة" : "")
                    : $"بعد نحو {Math.Max(1, (int)in_cd.TotalMinutes)} دقيقة";
                NextBackupText = (doneToday ? "نسخة اليوم مكتملة ✓ — القادمة " : "القادمة ")
                                 + $"{when} {h:D2}:00 ({rel})";
            }
        }
        catch { NextBackupText = ""; }
    }

    /// <summary>
    /// يبني بطاقة «كيف يخدمك النسخ الآن» من حالة المزامنة الفعلية (لا من الواجهة):
    /// بيانات هذا الجهاز أصلية، أو مسترجعة من نسخة يوم كذا — وفي هذه الحالة يظهر
    /// موعد الاستعادة وكيف تتراجع إن احتجت.
    /// </summary>
    private void EvaluateDataState()
    {
        // This reads the restore state recorded by the service, not anything on the screen. A null
        // key means this device still runs its own data.
        var applied = CloudBackupService.AppliedRestoreKey;
        if (applied == null)
        {
            IsRestoredState = false;
            DataStateText = "بياناتك الأصلية — لم تُستعَد أي نسخة على هذا الجهاز";
            DataStateDetail = "";
            return;
        }

        IsRestoredState = true;
        DataStateText = "من نسخة يوم " + BackupDateFromKey(applied);

        var at = CloudBackupService.AppliedRestoreAt;
        var atText = at.HasValue ? $"استُعيدت في {at.Value:yyyy-MM-dd} الساعة {at.Value:HH:mm}." : "";
        // The undo hint points to a different place depending on where the restore came from.
        // Flash and local keys are undone from the flash card, and cloud keys from their row in
        // the list.
        var undoText = CloudBackupService.UndoAvailable
            ? (IsOffCloudKey(applied)
                ? " يمكنك التراجع من زرّ «تراجع عن الاسترجاع» في بطاقة الفلاشة أدناه."
                : " يمكنك التراجع من زرّ «تراجع» على صفّ تلك النسخة أدناه.")
            : " نسخة الأمان غير موجودة على هذا الجهاز، فالتراجع التلقائي غير متاح.";
        // Trim removes the leading space of the undo sentence when no restore time is known.
        DataStateDetail = (atText + undoText).Trim();
    }

    /// <summary>
    /// مفاتيح النسخ من خارج السحابة: «flash/…» لنسخ الفلاشة أو الملف اليدوي،
    /// و«local/…» للنسخة المحليّة.
    /// </summary>
    private static bool IsOffCloudKey(string? key) =>
        key != null && (key.StartsWith("flash/", StringComparison.OrdinalIgnoreCase)
                        || key.StartsWith("local/", StringComparison.OrdinalIgnoreCase));

    /// <summary>يستخرج التاريخ من مفتاح النسخة («…/2026-07-05.bak.zip») للعرض.</summary>
    private static string BackupDateFromKey(string key)
    {
        try
        {
            // The file name is taken after the last '/', and a key with no '/' uses the whole key
            // because LastIndexOf returns -1. The name is cut at '.bak' when that appears after
            // the first character. A name that parses as a date is shown as yyyy-MM-dd, and
            // otherwise the trimmed name is shown as it is.
            var f = key.Substring(key.LastIndexOf('/') + 1);
            var i = f.IndexOf(".bak", StringComparison.OrdinalIgnoreCase);
            if (i > 0) f = f.Substring(0, i);
            return DateTime.TryParse(f, out var d) ? d.ToString("yyyy-MM-dd") : f;
        }
        catch { return key; }
    }

    private void LoadStatus()
    {
        // The pending-restore flag, data state, local-copy line and flash card are set before any
        // early return, so they appear even on cashier, unconfigured or reactivation-needed
        // devices.
        HasPendingRestore = CloudBackupService.PendingRestoreExists;
        EvaluateDataState();
        LoadLocalCopyLine();
        LoadFlashCard();
        var mode = CloudBackupService.CurrentMode();

        // The credentials check comes before the configuration check, so an unreadable account
        // shows the reactivation message instead of the inactive one.
        if (ShowCredentialsProblem()) return;

        if (!CloudBackupService.IsConfigured)
        {
            StatusTitle = "غير مفعل";
            StatusColor = "#DC2626";
            LastBackupText = "فعل ترخيص المحل أولا ليعمل النسخ السحابي.";
            CanBackupNow = false;
            return;
        }

        // Cashier devices get no backup button and no schedule, because CanBackupNow stays false
        // and EvaluateNextBackup then clears its text.
        if (mode == "Cashier")
        {
            StatusTitle = "جهاز كاشير";
            StatusColor = "#F59E0B";
            LastBackupText = "النسخ يتم من جهاز السيرفر — لا شيء مطلوب هنا.";
            CanBackupNow = false;
            return;
        }

        var last = CloudBackupService.GetLastBackupDate();
        LastBackupText = last == null
            ? "لم تكتمل أي نسخة بعد — ستتم تلقائيا مع توفر الإنترنت."
            : "آخر نسخة ناجحة: " + last;
        CanBackupNow = true;

        // The order matters here. EvaluateStaleness resets the alarm first, so a thin-copy warning
        // from EvaluateThinCopy can override it. EvaluateNextBackup runs last, because it needs
        // the CanBackupNow value set above.
        EvaluateStaleness(last);
        EvaluateThinCopy();
        EvaluateNextBackup();
    }

    /// <summary>
    /// رصد النسخة الهزيلة بعد رفعها: إن أبلغت الخدمة عن تحذير يُعرض شريطاً أحمر
    /// بدل أن يُهمل بصمت. انظر CloudBackupService.GetThinWarning.
    /// </summary>
    private void EvaluateThinCopy()
    {
        var warning = CloudBackupService.GetThinWarning();
        if (warning == null) return;
        IsStale = true;
        StatusTitle = "⚠ راجع نسختك الاحتياطية";
        StatusColor = "#DC2626";
        StaleWarning = warning;
    }

    /// <summary>
    /// Turns the last-backup timestamp into the backup-health signal. An automatic
    /// daily backup that has not succeeded for more than one day is surfaced as an
    /// error rather than the reassuring "auto daily" line.
    /// </summary>
    private void EvaluateStaleness(string? lastText)
    {
        // The defaults are reset on every pass so an alarm from an earlier refresh does not remain
        // once a fresh backup exists.
        IsStale = false;
        StaleWarning = "";
        StatusTitle = "مفعل — تلقائي يوميا";
        StatusColor = "#10B981";

        if (lastText == null)
        {
            StatusTitle = "لم تُنجز نسخة";
            StatusColor = "#F59E0B";
            return;
        }

        // An unparseable date keeps the normal enabled status instead of raising a false alarm.
        if (!DateTime.TryParse(lastText, out var last)) return;

        // The difference is between calendar dates, not elapsed hours. A copy taken yesterday at
        // 23:59 gives 1 and stays quiet, while one taken three days ago gives 3 and raises the
        // alarm.
        int days = (DateTime.Now.Date - last.Date).Days;
        // One day gap is normal for a daily job (yesterday's run). Two or more
        // means the most recent scheduled nightly backup has not happened.
        if (days <= 1) return;

        IsStale = true;
        StatusTitle = "⚠ النسخ متوقّف";
        StatusColor = "#DC2626";
        StaleWarning = $"لم تُنجَز نسخة احتياطية منذ {days} يوماً (آخرها {lastText}). "
                     + "اضغط «نسخ احتياطي الآن» — وإن فشل فأنشئ ملف تشخيص من «الدعم الفني» "
                     + "وأرسله للدعم.";
    }

    private async Task RefreshAsync()
    {
        IsBusy = true;
        BusyText = "جاري تحميل قائمة النسخ...";
        ErrorMessage = "";
        try
        {
            LoadStatus();
            // The list is cleared before any early return, so an earlier server list never remains
            // under an unconfigured or failed state.
            Backups.Clear();
            HasBackups = false;
            IsEmptyList = false;

            // NeedsReactivation was just set by LoadStatus through ShowCredentialsProblem, so
            // listing is skipped when the account keys cannot be read.
            if (!CloudBackupService.IsConfigured || NeedsReactivation) return;

            var (items, error) = await CloudBackupService.ListBackupsAsync();
            // On a listing error, HasBackups and IsEmptyList both stay false, so the error shows
            // without an empty-list message.
            if (error != null)
            {
                ErrorMessage = error;
                return;
            }

            foreach (var it in items)
                Backups.Add(new BackupRowViewModel(this, it));

            // Both flags are set only after a successful listing, so they never both read true.
            HasBackups = Backups.Count > 0;
            IsEmptyList = Backups.Count == 0;
        }
        finally
        {
            IsBusy = false;
            BusyText = "";
        }
    }

    private async Task BackupNowAsync()
    {
        IsBusy = true;
        BusyText = "جاري إنشاء نسخة احتياطية ورفعها...";
        ErrorMessage = "";
        string? failure = null;
        try
        {
            // The service call is moved off the UI thread so that building and uploading the copy
            // does not freeze the window.
            var r = await Task.Run(() => CloudBackupService.BackupNowAsync());
            if (!r.Success)
            {
                failure = r.Error ?? "تعذر النسخ.";
                ErrorMessage = failure;
                return;
            }
            DialogHelper.ShowSuccess("تمت النسخة الاحتياطية ورفعها بنجاح.", "النسخ الاحتياطي");
        }
        finally
        {
            IsBusy = false;
            BusyText = "";
            // IsBusy is cleared before this call because RefreshAsync sets and clears it itself.
            // The refresh runs after success and failure alike, so the last-backup line and the
            // list stay current. A backup failure reason is shown again after the refresh clears it.
            await RefreshAsync();
            if (failure != null && string.IsNullOrEmpty(ErrorMessage)) ErrorMessage = failure;
        }
    }

    internal async Task RestoreAsync(CloudBackupService.BackupItem item)
    {
        // Row view models call this method directly and bypass command CanExecute, so the busy
        // guard is repeated here.
        if (IsBusy) return;

        var confirm = DialogHelper.ConfirmDestructive(
            $"استعادة نسخة يوم {item.Uploaded:yyyy-MM-dd}؟\n\n" +
            "• بياناتك الحالية ستستبدل بهذه النسخة.\n" +
            "• تحفظ نسخة أمان من بياناتك الحالية تلقائيا على نفس الجهاز.\n" +
            "• يتطلب إعادة تشغيل النظام لإتمام الاستعادة.\n\n" +
            "هل أنت متأكد؟",
            "تأكيد الاستعادة", "استعادة النسخة");
        if (!confirm) return;

        IsBusy = true;
        ErrorMessage = "";
        try
        {
            // The Progress instance is created on the UI thread, so each service message comes
            // back to that thread before it updates BusyText.
            var progress = new Progress<string>(s => BusyText = s);
            var r = await CloudBackupService.StageRestoreAsync(item.Key, progress);
            if (!r.Success)
            {
                ErrorMessage = r.Error ?? "تعذر تجهيز الاستعادة.";
                return;
            }

            // The flag is set before the restart prompt, so choosing later still shows the
            // pending-restore banner and its cancel button.
            HasPendingRestore = true;
            if (DialogHelper.Confirm(
                    "جهزت الاستعادة بنجاح.\n\nإعادة تشغيل النظام الآن لإتمامها؟",
                    "الاستعادة جاهزة", "إعادة التشغيل الآن", "لاحقاً"))
            {
                RestartApp();
            }
        }
        finally
        {
            IsBusy = false;
            BusyText = "";
        }
    }

    private void CancelPending()
    {
        // CancelPendingCommand has no busy condition, so this runs even while another action is in
        // progress.
        CloudBackupService.CancelPendingRestore();
        HasPendingRestore = false;
    }

    /// <summary>زرّ «تراجع عن الاستعادة».</summary>
    internal void UndoRestore()
    {
        // This is called from outside its own command (FlashUndoCommand routes here), so it checks
        // IsBusy itself. It does not set IsBusy while staging, because the service call is
        // synchronous.
        if (IsBusy) return;
        var confirm = DialogHelper.ConfirmDestructive(
            "التراجع عن الاستعادة؟\n\n" +
            "• ستعود بياناتك إلى ما كانت عليه **قبل** الاستعادة.\n" +
            "• تُفحَص سلامة نسخة الأمان قبل أي تغيير — وإن لم تجتز الفحص لا يُغيَّر شيء.\n" +
            "• تُحفَظ بياناتك الحالية نسخةَ أمان جديدة، فالتراجع نفسه قابل للتراجع.\n" +
            "• يتطلب إعادة تشغيل النظام لإتمامه.\n\n" +
            "هل أنت متأكد؟",
            "تأكيد التراجع", "التراجع عن الاستعادة");
        if (!confirm) return;

        ErrorMessage = "";
        // This only stages the undo, and the data is switched on the next start. For that reason
        // it shares the pending flag and restart prompt with a restore.
        var (ok, err) = CloudBackupService.StageUndoRestore();
        if (!ok)
        {
            ErrorMessage = err ?? "تعذر تجهيز التراجع.";
            return;
        }

        HasPendingRestore = true;
        if (DialogHelper.Confirm(
                "جهزت التراجع بنجاح.\n\nإعادة تشغيل النظام الآن لإتمامه؟",
                "التراجع جاهز", "إعادة التشغيل الآن", "لاحقاً"))
        {
            RestartApp();
        }
    }

    /// <summary>
    /// Every restart prompt in this tab goes through this one call.
    /// </summary>
    private static void RestartApp() => AppRestart.RestartNow();

    // ── جدول النسخة ──────────────────────────────────────────────────────
    /// <summary>
    /// حفظ الساعة فوراً كلّما اختيرت من القائمة، والمجدول يقرأها عند الفحص التالي
    /// دون إعادة تشغيل — اختيار المستخدم لا يسقط إن لم يضغط على زرٍّ آخر في الصفحة.
    /// </summary>
    public BackupSettingsTabViewModel.HourChoice SelectedDailyHour
    {
        get => _selectedDailyHour;
        set
        {
            // A null value, or re-selecting the current hour, does nothing and writes no settings.
            // The equality check is the record's field comparison.
            if (value == null || value == _selectedDailyHour) return;
            try
            {
                var s = SettingsService.Load();
                s.Backup.DailyHour = value.Value;
                SettingsService.Save(s);
            }
            catch (Exception ex)
            {
                ErrorMessage = "تعذّر حفظ وقت النسخ: " + ex.Message;
            }
            // The selection is reloaded from settings after every save attempt. If saving failed,
            // the stored hour comes back and the list snaps back to it, and the next-backup card
            // is recomputed either way.
            ReloadPrefs();
        }
    }

    // ── النسخة على فلاشة: نسخ إلى فلاشة + استرجاع من ملف الفلاشة ──

    /// <summary>نافذة اختيار مجلد — من View (تفتح الحوار وتمرّر المختار).</summary>
    internal Func<string?>? PickFolder { get; set; }

    /// <summary>نافذة اختيار ملف نسخة — من View.</summary>
    internal Func<string?>? PickFile { get; set; }

    private bool _showFlashCard;
    public bool ShowFlashCard
    {
        get => _showFlashCard;
        set => SetProperty(ref _showFlashCard, value);
    }

    private bool _canRestoreFromFlash;
    public bool CanRestoreFromFlash
    {
        get => _canRestoreFromFlash;
        set => SetProperty(ref _canRestoreFromFlash, value);
    }

    private string _flashLastCopyText = "";
    public string FlashLastCopyText
    {
        get => _flashLastCopyText;
        set => SetProperty(ref _flashLastCopyText, value);
    }

    private bool _flashBusy;
    public bool FlashBusy
    {
        get => _flashBusy;
        set
        {
            if (SetProperty(ref _flashBusy, value)) CommandManager.InvalidateRequerySuggested();
        }
    }

    private string _flashBusyText = "";
    public string FlashBusyText
    {
        get => _flashBusyText;
        set => SetProperty(ref _flashBusyText, value);
    }

    private string _flashNote = "";
    public string FlashNote
    {
        get => _flashNote;
        set { if (SetProperty(ref _flashNote, value)) OnPropertyChanged(nameof(HasFlashNote)); }
    }
    /// <summary>
    /// This reads the field, so it matches FlashNote after each set, and the setter raises the
    /// change for it.
    /// </summary>
    public bool HasFlashNote => _flashNote.Length > 0;

    private string _flashError = "";
    public string FlashError
    {
        get => _flashError;
        set { if (SetProperty(ref _flashError, value)) OnPropertyChanged(nameof(HasFlashError)); }
    }
    public bool HasFlashError => _flashError.Length > 0;

    /// <summary>الفلاشات المعروضة للاختيار حين توجد أكثر من فلاشة.</summary>
    public ObservableCollection<FlashDriveRowViewModel> FlashDriveChoices { get; } = new();

    /// <summary>نسخ وجدناها على الفلاشة.</summary>
    public ObservableCollection<FlashCopyRowViewModel> FlashCopies { get; } = new();

    private bool _showFolderChoice;
    /// <summary>لوحة الكتابة: اختيار فلاشة/مجلد.</summary>
    public bool ShowFolderChoice
    {
        get => _showFolderChoice;
        set => SetProperty(ref _showFolderChoice, value);
    }

    private bool _showFileChoice;
    /// <summary>لوحة الاسترجاع: اختيار نسخة من الفلاشة أو ملف.</summary>
    public bool ShowFileChoice
    {
        get => _showFileChoice;
        set => SetProperty(ref _showFileChoice, value);
    }

    private bool _showFlashUndo;
    public bool ShowFlashUndo
    {
        get => _showFlashUndo;
        set => SetProperty(ref _showFlashUndo, value);
    }

    private ICommand? _flashCopy;
    /// <summary>
    /// Commands are created on first read and cached, and each is enabled only while no flash
    /// operation runs.
    /// </summary>
    public ICommand FlashCopyCommand =>
        _flashCopy ??= new RelayCommand(async _ => await FlashCopyPressedAsync(), _ => !FlashBusy);

    private ICommand? _flashFolder;
    public ICommand FlashChooseFolderCommand =>
        _flashFolder ??= new RelayCommand(async _ => await ChooseFolderAsync(), _ => !FlashBusy);

    private ICommand? _flashRestore;
    public ICommand FlashRestoreCommand =>
        _flashRestore ??= new RelayCommand(_ => ListFlashCopies(), _ => !FlashBusy);

    private ICommand? _flashFile;
    public ICommand FlashPickFileCommand =>
        _flashFile ??= new RelayCommand(async _ => await PickFlashFileAsync(), _ => !FlashBusy);

    private ICommand? _flashUndo;
    /// <summary>تراجع عن استرجاع فلاشة/ملف.</summary>
    public ICommand FlashUndoCommand =>
        _flashUndo ??= new RelayCommand(_ => UndoRestore(), _ => !FlashBusy);

    private void LoadFlashCard()
    {
        // البطاقة لا تظهر على الكاشير، وتظهر للمدير (أو دون تسجيل دخول) فقط.
        // الاسترجاع من فلاشة متاح على الجهاز المنفرد فقط.
        var mode = CloudBackupService.CurrentMode();
        // The card is shown to admins, or when there is no login, on non-cashier devices. Hiding
        // it stops the rest of the card from loading.
        ShowFlashCard = mode != "Cashier" && AccessGate.IsAdminOrNoLogin(App.CurrentUser);
        if (!ShowFlashCard) return;

        CanRestoreFromFlash = mode == "SinglePc";
        // The undo button on this card appears only when the applied restore came from a flash or
        // local copy and a safety copy exists. Cloud restores are undone from their list row.
        ShowFlashUndo = CloudBackupService.UndoAvailable && IsOffCloudKey(CloudBackupService.AppliedRestoreKey);

        var last = FlashBackupService.LastCopy();
        FlashLastCopyText = last == null
            ? "آخر نسخة على فلاشة: لم تُحفظ بعد"
            : $"آخر نسخة على فلاشة: {last.Value.Date:yyyy-MM-dd} الساعة {last.Value.Date:HH:mm}";
    }

    /// <summary>
    /// Every flash action starts from an empty panel, so notes, choices and errors from a previous
    /// action never mix with new ones.
    /// </summary>
    private void ClearFlashPanel()
    {
        FlashError = "";
        FlashNote = "";
        FlashDriveChoices.Clear();
        FlashCopies.Clear();
        ShowFolderChoice = false;
        ShowFileChoice = false;
    }

    /// <summary>
    /// زرّ «نسخ الآن»: فلاشة واحدة موصولة → نسخ فوري إليها. أكثر من واحدة →
    /// الإنسان يختار. صفر → يوجّه لفلاشة/مجلد بديل ولا ينسخ إلى القرص بصمت.
    /// </summary>
    private async Task FlashCopyPressedAsync()
    {
        if (!ShowFlashCard || FlashBusy) return;
        ClearFlashPanel();

        var drives = FlashBackupService.FindDrives();
        // With exactly one drive, the copy starts at once without any choice.
        if (drives.Count == 1)
        {
            await CopyToAsync(drives[0].Root);
            return;
        }

        // The folder choice opens whenever there is not exactly one drive. With zero drives it
        // only offers a folder and never writes to a local disk silently.
        ShowFolderChoice = true;
        if (drives.Count == 0)
        {
            FlashNote = "لم نجد فلاشة موصولة. ضع الفلاشة واضغط مرّة أخرى، أو اختر مجلداً إن كان معك قرص خارجي.";
            return;
        }

        FlashNote = "وجدنا أكثر من فلاشة. اختر أين تُحفظ النسخة:";
        foreach (var d in drives)
            FlashDriveChoices.Add(new FlashDriveRowViewModel(this, d));
    }

    private async Task ChooseFolderAsync()
    {
        var folder = PickFolder?.Invoke();
        if (string.IsNullOrEmpty(folder)) return;   // ألغى العميل: لا شيء يُكتب
        await CopyToAsync(folder);
    }

    /// <summary>نسخ آمن إلى الوجهة المختارة، ثم إعلام غير ملحّ بالنتيجة.</summary>
    internal async Task CopyToAsync(string destination)
    {
        if (FlashBusy) return; // منع ضغطتين — نسختان متوازيتان في ملف واحد تفسدانه
        // The panel is cleared here again because this method is also reached from drive rows and
        // the folder picker.
        ClearFlashPanel();
        FlashBusy = true;
        FlashBusyText = "جاري تجهيز النسخة…";
        try
        {
            var progress = new Progress<string>(s => FlashBusyText = s);
            var r = await FlashBackupService.CopyToAsync(destination, progress);

            if (!r.Success)
            {
                FlashError = r.Error ?? "تعذّرت النسخة على الفلاشة، والنسخ القديمة عليها باقية. أعد المحاولة، وإن تكرّر راسل الدعم.";
                return;
            }

            // OnDataDisk marks a destination on the same disk as the program's data. The success
            // message then warns that losing that disk also loses the copy.
            var warn = r.OnDataDisk
                ? "\n\nتنبيه: هذا المكان على قرص البرنامج نفسه، وتلف القرص يذهب بالنسخة معه."
                : "";
            DialogHelper.ShowSuccess(
                "حُفظت النسخة وتأكّدنا من سلامتها، ويمكنك إخراج الفلاشة الآن." + warn,
                "نسخة على فلاشة");
        }
        finally
        {
            FlashBusy = false;
            FlashBusyText = "";
            // The card is reloaded after success or failure, so the last-copy line shows the
            // newest copy.
            LoadFlashCard();
        }
    }

    /// <summary>«استرجاع من فلاشة»: عرض نسخ الفلاشة الموصولة في لوحة الاختيار.</summary>
    private void ListFlashCopies()
    {
        // Flash restore is limited to SinglePc mode, as set in LoadFlashCard. The panel opens even
        // when no copies are found, so the file-pick option stays available.
        if (!CanRestoreFromFlash || FlashBusy) return;
        ClearFlashPanel();
        ShowFileChoice = true;
        var copies = FlashBackupService.FindCopies();
        foreach (var c in copies)
            FlashCopies.Add(new FlashCopyRowViewModel(this, c));
        FlashNote = copies.Count == 0
            ? "لم نجد نسخاً. ضع الفلاشة واضغط مرّة أخرى، أو اختر ملف النسخة."
            : "اختر النسخة التي تريد استرجاعها:";
    }

    private async Task PickFlashFileAsync()
    {
        var path = PickFile?.Invoke();
        if (string.IsNullOrEmpty(path)) return;
        // A manually picked file carries no list entry, so its copy date comes from
        // FlashBackupService.DateOf.
        await RestoreFromFlashAsync(path, FlashBackupService.DateOf(path));
    }

    /// <summary>فحص النسخة، تأكيد صريح يذكر ما فيها، ثم التجهيز والإعادة.</summary>
    internal async Task RestoreFromFlashAsync(string file, DateTime copyDate)
    {
        // Copy rows and the file picker call this method directly, so the mode and busy checks are
        // repeated here.
        if (FlashBusy || !CanRestoreFromFlash) return;
        FlashError = "";
        FlashBusy = true;
        FlashBusyText = "جاري فحص النسخة…";

        // This is declared outside the try so the finally block can delete the opened file on
        // every path, including a declined confirmation.
        string? plain = null;
        try
        {
            // عملية نسخ أخرى تعمل الآن؟ لا نسترجع فوقها.
            if (CloudBackupService.IsBusy)
            {
                FlashError = "نسخةٌ أخرى تعمل الآن. انتظر قليلاً وأعد المحاولة.";
                return;
            }

            // فكّ القالب خارج الخيط الرئيسي.
            var opened = await Task.Run(() => FlashBackupService.OpenToPlainFile(file));
            // Opening the copy into plain form and reading it both run on worker threads, because
            // a full shop copy can be large.
            if (opened.Error != null)
            {
                FlashError = opened.Error;
                return;
            }
            plain = opened.PlainPath;

            // A null summary is treated as a damaged or unfinished copy. The sale count and last
            // sale are shown in the confirmation, so the user can see what they are about to
            // restore.
            var summary = await Task.Run(() => FlashBackupService.ReadSummary(plain));
            if (summary == null)
            {
                FlashError = "هذه النسخة تالفة أو لم تكتمل، فلا يمكن استرجاعها. جرّب نسخة أقدم.";
                return;
            }

            var last = summary.LastSale.HasValue ? summary.LastSale.Value.ToString("yyyy-MM-dd") : "لا توجد";
            var confirm = DialogHelper.ConfirmDestructive(
                $"استرجاع نسخة يوم {copyDate:yyyy-MM-dd}؟\n\n" +
                $"• عدد الفواتير فيها: {summary.Sales}\n" +
                $"• آخر فاتورة فيها: {last}\n\n" +
                "• بياناتك الحالية ستستبدل بهذه النسخة.\n" +
                "• تحفظ نسخة أمان من بياناتك الحالية تلقائيا على نفس الجهاز.\n" +
                "• يتطلب إعادة تشغيل النظام لإتمام الاسترجاع.\n\n" +
                "هل أنت متأكد؟",
                "تأكيد الاسترجاع", "استرجاع النسخة");
            if (!confirm) return;

            FlashBusyText = "جاري تجهيز الاسترجاع…";
            // As with cloud restore, this only stages the data and the switch happens on the next
            // start. The copy date is passed along, and the data-state card is built from it after
            // the restart.
            var r = await Task.Run(() => FlashBackupService.StageForRestore(plain, copyDate));
            if (!r.Success)
            {
                FlashError = r.Error ?? "تعذر تجهيز الاسترجاع.";
                return;
            }

            // The copy list and the notes are cleared only after a successful stage. On failure
            // they stay, so the user can pick another copy.
            ClearFlashPanel();
            HasPendingRestore = true;
            if (DialogHelper.Confirm(
                    "جهزت الاسترجاع بنجاح.\n\nإعادة تشغيل النظام الآن لإتمامه؟",
                    "الاسترجاع جاهز", "إعادة التشغيل الآن", "لاحقاً"))
            {
                RestartApp();
            }
        }
        finally
        {
            // احذف الملف المفكوك دائماً — نجاحاً أو فشلاً (بياناته = كل المحل).
            FlashBackupService.DeletePlainFile(plain);
            FlashBusy = false;
            FlashBusyText = "";
        }
    }

    // نسخة هذا الجهاز المحلية: سطر يعرض تاريخ آخر نسخة محفوظة على الجهاز.
    private string _localCopyText = "";
    public string LocalCopyText
    {
        get => _localCopyText;
        set { if (SetProperty(ref _localCopyText, value)) OnPropertyChanged(nameof(HasLocalCopyText)); }
    }
    public bool HasLocalCopyText => _localCopyText.Length > 0;

    // True حين تعذّرت قراءة مفاتيح الحساب، فيلزم إعادة التفعيل ليعود النسخ.
    private bool _needsReactivation;
    public bool NeedsReactivation
    {
        get => _needsReactivation;
        set => SetProperty(ref _needsReactivation, value);
    }

    private void LoadLocalCopyLine()
    {
        // الكاشير لا يحفظ نسخاً محليّة.
        if (CloudBackupService.CurrentMode() == "Cashier")
        {
            LocalCopyText = "";
            return;
        }
        // Cashier devices were handled above, so the local copy line is only filled on other
        // devices.
        var last = LocalBackupService.Latest();
        LocalCopyText = last == null
            ? "آخر نسخة على هذا الجهاز: لم تُحفظ بعد، وتُحفظ تلقائيا كل يوم."
            : $"آخر نسخة على هذا الجهاز: {last.Date:yyyy-MM-dd}";
    }

    /// <summary>
    /// معالجة موحّدة لحساب صارت مفاتيحه غير مقروءة: يعرض شريط النسخ السبب
    /// ويطلب إعادة التفعيل. يُرجع هل المفاتيح غير صالحة.
    /// </summary>
    private bool ShowCredentialsProblem()
    {
        // This flag is kept as a property because RefreshAsync reads it afterwards to skip the
        // server listing.
        NeedsReactivation = CloudBackupService.CredentialsUnreadable;
        if (!NeedsReactivation) return false;
        StatusTitle = "⚠ النسخ متوقّف";
        StatusColor = "#DC2626";
        LastBackupText = "أعد التفعيل لتشغيل النسخ";
        // The stale and thin-copy banners are cleared, so the reactivation message is the only
        // alarm shown. Clearing NextBackupText hides the schedule card.
        IsStale = false;
        StaleWarning = "";
        CanBackupNow = false;
        NextBackupText = "";
        return true;
    }

    /// <summary>بعد إعادة التفعيل: الحالة والنسخ تُعاد قراءتها.</summary>
    internal void AfterReactivation() => _ = RefreshAsync();
}
