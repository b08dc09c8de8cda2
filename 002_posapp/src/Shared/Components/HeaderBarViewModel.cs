/*
 * Drives the header bar as a WPF view model. A one-second DispatcherTimer updates the clock and
 * counts its own ticks to schedule slower work: route probes every 15 seconds, trial-clock checks
 * every minute, license reloads every 5 minutes and update checks every 30 minutes.
 * HeaderBarStatus.ForLicense supplies the license display whenever LicenseService raises
 * SealChanged. HeaderBarStatus.ForRoute supplies the route display, fed by ServerRouteResolver
 * events and by this class's own reachability probes. Background results are sent back through the
 * application Dispatcher before bound properties change, and SelfTestQuiet set before construction
 * stops the timer and every background check.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using pos_app.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Base;
using pos_app.Shared.Services;
using pos_app.Shared.Events;
using pos_app.Configuration;
using pos_app.Licensing;
using pos_app.Shared.Windows;

namespace pos_app.Shared.Components
{
    /// <summary>
    /// The constructor must run on the UI thread, because the DispatcherTimer it creates attaches
    /// to the current thread's dispatcher and every tick runs there.
    /// </summary>
    public class HeaderBarViewModel : BaseViewModel
    {
        private string _dateText = string.Empty;
        private string _timeText = string.Empty;
        private string _periodText = string.Empty;
        private string _screenName = string.Empty;
        private string _userName = string.Empty;
        private string _versionText = string.Empty;
        /// <summary>
        /// Fires once per second, and Timer_Tick treats each tick as one elapsed second when
        /// counting towards the slower intervals.
        /// </summary>
        private readonly DispatcherTimer _timer;
        private readonly IUserService _userService;
        private bool _isUserInfoVisible;

        /// <summary>إيقاف عمليات الخلفية (فحص التحديث والرخصة) — تُضبط فقط أثناء SelfTest كي لا تنافس عملاً مؤقتاً في الذاكرة.</summary>
        internal static bool SelfTestQuiet;
        /// <summary>
        /// These are tick counters, each reset to zero on reaching its threshold (1800, 300, 60),
        /// so they measure seconds only as far as the timer actually fires.
        /// </summary>
        private int _secondsSinceUpdateCheck;
        private int _secondsSinceLicenseRefresh;
        private int _secondsSinceTrialRetry;
        private bool _showActivatedSeal;
        /// <summary>اختبار: يستبدل فتح نافذة التفعيل.</summary>
        internal static Action<ActivationDialogViewModel>? ActivationDialogOverride;
        /// <summary>اختبار: تستبدل كشف نمط الشبكة (true = متعدّد أجهزة بلا قسم يومي).</summary>
        internal static bool? NetworkEditionOverride;
        /// <summary>
        /// Set while a reachability probe is in flight so RefreshRoute never starts a second probe
        /// before the first reports back; it is cleared on the UI thread.
        /// </summary>
        private bool _routeProbeRunning;
        private bool _isUpdateAvailable;
        /// <summary>اختبار: يستبدل فتح نافذة التحديث.</summary>
        internal static Action? UpdateDialogOverride;
        /// <summary>
        /// Guards CheckForUpdateAsync against overlap between the timer, window activation, the
        /// startup sequence and the dialog; a call made while one is running returns at once.
        /// </summary>
        private bool _checking;

        public HeaderBarViewModel(IUserService userService)
        {
            _userService = userService;
            VersionText = ReadAppVersion();
            // True when the override is true, or, with no override, when the configured database
            // type equals SqlServer ignoring case; the value is fixed for this instance's
            // lifetime.
            IsNetworkEdition = (NetworkEditionOverride ?? string.Equals(DatabaseConfigManager.GetDatabaseType(), "SqlServer", StringComparison.OrdinalIgnoreCase));
            LogoutCommand = new RelayCommand(ExecuteLogout);
            UpdateCommand = new RelayCommand(OpenUpdateDialog);
            LicenseChipCommand = new RelayCommand(OpenActivationDialog);
            _timer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += Timer_Tick;
            // Fills the clock text immediately so the bar is not blank during the first second
            // before the timer's first tick.
            UpdateDateTime();

            // Subscribed before loading so a seal change raised during Load still reaches the
            // chip; a failing Load is swallowed and the chip is built from whatever state
            // LicenseService then reports.
            LicenseService.SealChanged += OnSealChanged;
            if (!LicenseService.IsLoaded) { try { LicenseService.Load(); } catch { } }
            ApplyLicenseChip();
            // In the local edition neither the route event nor the probes run, so this value stays
            // for the whole session.
            ApplyRoute("محلي"); // احتياط يظهر لو تأخّر برنامج الرقابة

            if (SelfTestQuiet) return;   // SelfTest: لا مؤقت ولا فحوص خلفية
            _timer.Start();

            // تحميل اسم المستخدم (async، لا ينتظر)
            UpdateUserInfoAsync();
            // متابعة عقد الشارة (في الشبكة فقط)
            SubscribeRouteChanges();
            // بعد الإقلاع + دورياً (30د): يلتقط أي تحديث ظهر بعد الإقلاع
            InitialUpdateChecksAsync();
            // يُستأنف الفحص عند عودة النافذة
            try { System.Windows.Application.Current.Activated += OnAppActivated; } catch { }

            // Pushed to the thread pool and not awaited, so the constructor returns without
            // waiting for the backup check.
            _ = Task.Run(() => CloudBackupService.MaybeRunDailyAsync());
            // Not awaited either; the 15-second delay inside keeps the trial checks out of the
            // startup path.
            InitialTrialChecksAsync();
        }

        /// <summary>اسم الإصدار المعروض — يُقرأ من تجميع البرنامج الجاري، فلا تبقى الشاشة على قيمة ثابتة بعد الترقيات.</summary>
        public string VersionText
        {
            get => _versionText;
            internal set => SetProperty(ref _versionText, value);
        }

        private static string ReadAppVersion()
        {
            try
            {
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return v == null ? "1.0.0" : $"الإصدار {v.Major}.{v.Minor}.{v.Build}";
            }
            catch { return "الإصدار 1.0"; }
        }

        public string DateText
        {
            get => _dateText;
            set => SetProperty(ref _dateText, value);
        }

        public string TimeText
        {
            get => _timeText;
            set => SetProperty(ref _timeText, value);
        }

        public string PeriodText
        {
            get => _periodText;
            set => SetProperty(ref _periodText, value);
        }

        public string ScreenName
        {
            get => _screenName;
            set => SetProperty(ref _screenName, value);
        }

        public string UserName
        {
            get => _userName;
            set => SetProperty(ref _userName, value);
        }

        public bool IsUserInfoVisible
        {
            get => _isUserInfoVisible;
            set => SetProperty(ref _isUserInfoVisible, value);
        }

        /// <summary>
        /// Runs on the UI thread each second, updating the clock and route first and then advancing
        /// three independent counters. For example, on the 1800th tick the update counter resets
        /// and starts an update check, the daily backup check and the trial-clock refresh plus
        /// audit together.
        /// </summary>
        private void Timer_Tick(object? sender, EventArgs? e)
        {
            // تحديث التاريخ والوقت
            UpdateDateTime();
            // بيانات المستخدم تُحدَّث فقط عند الدخول / تغيير الإعداد
            // (لا داعي لقراءتها كل ثانية - كانت تُضغط قاعدة البيانات بلا فائدة).
            RefreshRoute();

            // فحص التحديثات بهدوء كل نصف ساعة
            _secondsSinceUpdateCheck++;
            if (_secondsSinceUpdateCheck >= 1800)
            {
                _secondsSinceUpdateCheck = 0;
                // The tasks are discarded on purpose: CheckForUpdateAsync starts and resumes on
                // the UI thread, while the backup and trial work goes to the thread pool, so the
                // tick handler returns at once.
                _ = CheckForUpdateAsync();
                _ = Task.Run(() => CloudBackupService.MaybeRunDailyAsync());
                _ = Task.Run(async () =>
                {
                    // The two calls are awaited in sequence, so the audit starts only after the
                    // refresh has finished.
                    await TrialTimeClockService.RefreshIfDueAsync();
                    await TrialTimeClockService.AuditBackwardInAllLayersAsync();
                });
            }

            // تجديد عرض الرخصة كل 5 دقائق بلا ضجيج
            _secondsSinceLicenseRefresh++;
            if (_secondsSinceLicenseRefresh >= 300)
            {
                _secondsSinceLicenseRefresh = 0;
                // Reloads the license state only; ApplyLicenseChip is not called here, so the chip
                // changes only if LicenseService raises SealChanged.
                try { LicenseService.Load(); } catch { }
            }

            // إعادة فحص ساعة التجربة كل دقيقة حين تبدو ساعة النظام مُرجَعة
            _secondsSinceTrialRetry++;
            if (_secondsSinceTrialRetry >= 60)
            {
                _secondsSinceTrialRetry = 0;
                // Evaluated every 60 ticks against the current focused status; when it returns
                // false nothing is scheduled and the counter simply starts over.
                if (TrialTimeClockService.SystemClockLooksWound(LicenseService.FocusedStatus))
                    _ = Task.Run(async () =>
                    {
                        await TrialTimeClockService.RefreshIfDueAsync();
                        await TrialTimeClockService.AuditBackwardInAllLayersAsync();
                    });
            }
        }

        private void UpdateDateTime()
        {
            var now = DateTime.Now;
            // The arrays are indexed directly: DayOfWeek runs from Sunday = 0 to Saturday = 6, and
            // Month runs from 1 to 12, hence the minus one on the next line.
            string dayName = new[] { "الأحد", "الاثنين", "الثلاثاء", "الأربعاء", "الخميس", "الجمعة", "السبت" }[(int)now.DayOfWeek];
            string monthName = new[] { "يناير", "فبراير", "مارس", "أبريل", "مايو", "يونيو", "يوليو", "أغسطس", "سبتمبر", "أكتوبر", "نوفمبر", "ديسمبر" }[now.Month - 1];
            DateText = $"{dayName} • {now.Day} {monthName} {now.Year}";
            int hour = now.Hour;
            // Converts to a 12-hour clock: 0 becomes 12, 1 to 12 stay as they are, and 13 to 23
            // drop by 12. For example, 15:07:09 shows 03:07:09 with the afternoon marker, 00:05:00
            // shows 12:05:00 with the morning marker, and noon shows 12 with the afternoon marker
            // because 12 is not below 12.
            int hour12 = hour > 12 ? hour - 12 : hour == 0 ? 12 : hour;
            // Only the hour is formatted by hand; the minutes and seconds come straight from the
            // DateTime format string.
            TimeText = $"{hour12:D2}:{now:mm:ss}";
            PeriodText = hour < 12 ? "ص" : "م";
        }

        /// <summary>
        /// Hides the user block when login is disabled or nobody is signed in, and otherwise shows
        /// the current username. Without ConfigureAwait it resumes on the caller's context, so when
        /// started from the UI thread the properties are set there. Callers in this class start it
        /// without awaiting.
        /// </summary>
        public async Task UpdateUserInfoAsync()
        {
            bool loginEnabled = await _userService.GetLoginEnabledAsync();

            if (!loginEnabled || App.CurrentUser == null)
            {
                IsUserInfoVisible = false;
                UserName = string.Empty;
                return;
            }

            IsUserInfoVisible = true;
            UserName = App.CurrentUser.Username;
        }

        /// <summary>
        /// Stops the clock timer, which also ends every tick-driven check, route probe and periodic
        /// license reload.
        /// </summary>
        public void Dispose()
        {
            _timer?.Stop();
        }

        // ─────────── لون الهوية = صحة الرخصة ───────────
        // lit: مفعّلة بلا تحفظ · unlit: بحث جارٍ أو تجربة · alert: منتهية
        private string _brandLook = "lit";
        /// <summary>
        /// Set only by ApplyLicenseChip from HeaderBarStatus.ForLicense; the initial value holds
        /// only until the constructor first calls it.
        /// </summary>
        public string BrandLook
        {
            get => _brandLook;
            private set => SetProperty(ref _brandLook, value);
        }

        public bool ShowActivatedSeal
        {
            get => _showActivatedSeal;
            private set => SetProperty(ref _showActivatedSeal, value);
        }

        private string _licenseSubtitle = System.String.Empty;
        public string LicenseSubtitle
        {
            get => _licenseSubtitle;
            // SubtitleDot is computed from this field, so its change notification is raised by
            // hand, and only when the subtitle actually changed.
            private set { if (SetProperty(ref _licenseSubtitle, value)) OnPropertyChanged(nameof(SubtitleDot)); }
        }

        /// <summary>فاصل «مسافة-نقطة-مسافة» قبل العنوان الفرعي، ويختفي حين يكون العنوان فارغاً.</summary>
        public string SubtitleDot => string.IsNullOrEmpty(_licenseSubtitle) ? "" : " · ";
        private string _licenseChipText = System.String.Empty;
        public string LicenseChipText
        {
            get => _licenseChipText;
            private set => SetProperty(ref _licenseChipText, value);
        }
        private string _licenseChipKind = System.String.Empty;
        public string LicenseChipKind
        {
            get => _licenseChipKind;
            // ShowLicenseChip depends on this field, so an empty kind hides the chip and a change
            // raises ShowLicenseChip as well.
            private set { if (SetProperty(ref _licenseChipKind, value)) OnPropertyChanged(nameof(ShowLicenseChip)); }
        }
        public bool ShowLicenseChip => !string.IsNullOrEmpty(_licenseChipKind);

        private string _licenseChipGlyph = System.String.Empty;
        public string LicenseChipGlyph
        {
            get => _licenseChipGlyph;
            private set => SetProperty(ref _licenseChipGlyph, value);
        }
        private string _licenseActionText = System.String.Empty;
        public string LicenseActionText
        {
            get => _licenseActionText;
            private set => SetProperty(ref _licenseActionText, value);
        }
        private string _licenseChipTip = System.String.Empty;
        public string LicenseChipTip
        {
            get => _licenseChipTip;
            private set => SetProperty(ref _licenseChipTip, value);
        }
        public ICommand LicenseChipCommand { get; private set; }

        /// <summary>
        /// SealChanged is not assumed to arrive on the UI thread. On the UI thread, or when there
        /// is no application dispatcher, the chip is applied at once; otherwise it is queued with
        /// BeginInvoke so the caller is not blocked. Errors are swallowed so they never propagate
        /// back into LicenseService.
        /// </summary>
        private void OnSealChanged()
        {
            try
            {
                var disp = System.Windows.Application.Current?.Dispatcher;
                if (disp == null || disp.CheckAccess()) ApplyLicenseChip();
                else disp.BeginInvoke(new Action(ApplyLicenseChip));
            }
            catch { }
        }

        private void ApplyLicenseChip()
        {
            // All display values come from one derivation of the license state. ChipKind is
            // assigned last so that ShowLicenseChip flips only after the text, glyph and tip
            // already hold their new values.
            var v = HeaderBarStatus.ForLicense(LicenseService.IsLoaded, LicenseService.FocusedStatus, LicenseService.LastError, LicenseService.IsLocalMode,
                                           LicenseService.PlanName, LicenseService.ProductFamily);
            BrandLook = v.Look;
            ShowActivatedSeal = v.Seal;
            LicenseSubtitle = v.Subtitle;
            LicenseChipText = v.ChipText;
            LicenseChipGlyph = v.ChipGlyph;
            LicenseActionText = v.ActionText;
            LicenseChipTip = v.Tip;
            LicenseChipKind = v.ChipKind;
        }

        private void OpenActivationDialog()
        {
            try
            {
                // The view model is built before the override check, so a test override receives
                // the same instance the real dialog would have shown.
                var vm = new ActivationDialogViewModel(false, null);
                if (ActivationDialogOverride != null) { ActivationDialogOverride(vm); return; }
                new ActivationDialog(vm) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
            }
            catch (Exception ex)
            {
                // Any failure, including one in the view model constructor, becomes a warning
                // message instead of an exception.
                DialogHelper.ShowWarning("تعذّر فتح نافذة التفعيل:\n" + ex.Message, "التفعيل");
            }
        }

        /// <summary>فحوصات التجربة الأولى بعد الإقلاع (مؤجّلة 15ث): تحديث ساعة التجربة ثم تدقيق الرجوع في كل الطبقات.</summary>
        private async Task InitialTrialChecksAsync()
        {
            // A failed or cancelled delay is ignored and the checks still run;
            // ConfigureAwait(false) keeps both trial calls off the UI thread.
            try { await Task.Delay(TimeSpan.FromSeconds(15)).ConfigureAwait(false); } catch { }
            await TrialTimeClockService.RefreshIfDueAsync().ConfigureAwait(false);
            await TrialTimeClockService.AuditBackwardInAllLayersAsync().ConfigureAwait(false);
        }

        // ─────────── تسجيل الخروج ───────────
        public ICommand LogoutCommand { get; }

        /// <summary>
        /// The order of steps matters. The user is cleared and the window hidden, the login dialog
        /// runs, then the new user's settings load within a 15-second bound. Screen permissions are
        /// reapplied next, and only then is the window shown again. Closing the login dialog
        /// without success shuts the application down.
        /// </summary>
        private void ExecuteLogout()
        {
            if (!DialogHelper.Confirm("هل تريد تسجيل الخروج؟", "تأكيد الخروج", "تسجيل الخروج"))
                return;

            // إخفاء النافذة الرئيسية فوراً لمنع ظهورها قبل اكتمال تحميل إعدادات المستخدم الجديد
            App.CurrentUser = null;
            var window = System.Windows.Application.Current.MainWindow;
            window.Hide();

            var loginWindow = new pos_app.Shared.Windows.LoginWindow();
            // ShowDialog returns false or null when the dialog closes without a successful login,
            // and both count as cancelling.
            if (loginWindow.ShowDialog() != true)
            {
                // المستخدم خرج بدون تسجيل دخول جديد، ننهي البرنامج
                System.Windows.Application.Current.Shutdown();
                return;
            }

            // === تحميل إعدادات المستخدم الجديد بشكل متزامن ===
            var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings_debug.log");
            // A local logger that appends timestamped lines to a file beside the executable; write
            // errors are swallowed so logging can never interrupt the re-login.
            void _dbg(string m) { try { File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [HeaderBar] {m}\n"); } catch { } }

            _dbg($"=== RE-LOGIN START: User={App.CurrentUser?.Username}, Role={App.CurrentUser?.Role}, Id={App.CurrentUser?.Id} ===");
            // Started without awaiting, so the name may appear only after the window is shown.
            UpdateUserInfoAsync();

            try
            {
                _dbg("Calling LoadForCurrentUserAsync...");
                // Bounded to 15000 ms, and ApplyUserSwitchToScreens is handed over as a callback.
                // The returned flag only changes the log line, and in every case execution
                // continues to the permission step below.
                var loaded = App.LoadCurrentUserSettingsBounded("SettingsService.Load (re-login)", () => ApplyUserSwitchToScreens(window, _dbg), 15000);
                _dbg(loaded ? "LoadForCurrentUserAsync completed OK" : "⏱ LoadForCurrentUserAsync لم يكتمل خلال 15ث — تُعاد الصلاحيات حين يكتمل");
            }
            catch (Exception loadEx)
            {
                // A failed load is logged, with its inner exception if there is one, and is not
                // rethrown, so the window is still restored below.
                _dbg($"❌ LoadForCurrentUserAsync EXCEPTION: {loadEx.GetType().Name}: {loadEx.Message}");
                if (loadEx.InnerException != null)
                    _dbg("  Inner: " + loadEx.InnerException.GetType().Name + ": " + loadEx.InnerException.Message);
            }

            // Runs whether loading succeeded, timed out or threw, so the screens are updated
            // before the window becomes visible again.
            ApplyUserSwitchToScreens(window, _dbg);

            _dbg("=== RE-LOGIN END ===");

            window.Show();
            window.Activate();

            // Each post-login notice is wrapped on its own, so one that throws does not stop the
            // others.
            try { Services.DPay.DPayAttention.ScheduleAdminNotice(); } catch { }
            try { Services.SeedAccountAttention.ScheduleAdminNotice(); } catch { }
            try { Services.DocumentChanges.DocumentChangeLogGateway.AccountEnteredAsync(); } catch { }
        }

        // تطبيق صلاحيات المستخدم الجديد على الشاشات المفتوحة
        private static void ApplyUserSwitchToScreens(System.Windows.Window window, Action<string> logDbg)
        {
            // When the window is the MainWindow type, sidebar and per-screen permissions are
            // refreshed and cached or stateful screens are reset; for any other window only the
            // settings reload and broadcast below run.
            if (window is MainWindow mw)
            {
                logDbg("Calling mw.UpdateSidebarPermissions...");
                mw.UpdateSidebarPermissions();
                mw.UpdateSalesScreenPermissions();
                mw.UpdateReturnsScreenPermissions();
                mw.UpdateCustomersScreenPermissions();
                mw.InvalidateInvoicesDataCache();
                // الشاشات ذات الحالة (الخزينة والمصروفات والإحصائيات): يسقط القديم
                // وتُجلب بيانات الجديد عند الفتح التالي
                mw.ResetTreasuryScreen();
                mw.ResetExpensesScreen();
                mw.ResetStatisticsScreen();
                logDbg("All screen updates done");
            }

            // Settings are read again and broadcast through SettingsEvents, so every subscriber
            // picks up the values now in effect after the user switch.
            var freshSettings = SettingsService.Load();
            logDbg($"Final Load() -> Access.CanAccessInventory={freshSettings.Access.CanAccessInventory}, Access.CanAccessCustomers={freshSettings.Access.CanAccessCustomers}");
            SettingsEvents.RaiseSettingsChanged(freshSettings);
        }

        // ─────────── شارة عقد الشبكة — تظهر في الشبكة فقط ───────────
        public bool IsNetworkEdition { get; }

        /// <summary>
        /// Route display state changes only through ApplyRoute, which takes kind, text and tip
        /// together from HeaderBarStatus.ForRoute.
        /// </summary>
        private string _routeText = "محلي";
        public string RouteText { get => _routeText; private set => SetProperty(ref _routeText, value); }
        private string _routeKind = "local";           // local | vpn | down
        public string RouteKind
        {
            get => _routeKind;
            private set => SetProperty(ref _routeKind, value);
        }
        public bool IsRouteVpn => _routeKind == "vpn";
        public bool IsRouteDown => _routeKind == "down";
        private string _routeTip = "";
        public string RouteTip { get => _routeTip; private set => SetProperty(ref _routeTip, value); }

        private void SubscribeRouteChanges()
        {
            if (!IsNetworkEdition) return;   // محلي: لا شارة/لا عقد
            try
            {
                // Subscribed only in the network edition. The handler is marshalled synchronously
                // to the UI dispatcher, and when no application exists the update is skipped.
                ServerRouteResolver.RouteChanged += route =>
                {
                    System.Windows.Application.Current?.Dispatcher.Invoke(() => ApplyRoute(route));
                };
            }
            catch { }
        }

        /// <summary>
        /// Starts at 99 so the very first RefreshRoute call is already past the 15-tick threshold
        /// and probes at once.
        /// </summary>
        private int _secondsSinceRouteProbe = 99;   // الأولى فوراً
        internal void ApplyRoute(string route)
        {
            // Captured before the new values are set, so the back-online notice fires only on a
            // change from down to another kind, never on down-to-down or on healthy-to-healthy
            // updates.
            bool wasDown = IsRouteDown;
            var (kind, text, tip) = pos_app.Shared.Components.HeaderBarStatus.ForRoute(route);
            if (wasDown && kind != "down")
            {
                // ConnectionErrorPolicy is notified first, and then a success toast is shown.
                pos_app.Shared.Helpers.ConnectionErrorPolicy.NotifyBackOnline();
                pos_app.Shared.Helpers.ToastNotification.Show("عاد الاتصال بخادم البيانات.", pos_app.Shared.Helpers.ToastKind.Success, 4);
            }
            RouteText = text; RouteTip = tip; RouteKind = kind;
        }

        /// <summary>فحص خفيف لوصول الخادم كل 15ث (الأوّل فوراً).</summary>
        private void RefreshRoute()
        {
            if (!IsNetworkEdition) return;   // شغل الشبكة فقط
            if (string.IsNullOrEmpty(ServerRouteResolver.ActiveRouteName)) return;
            _secondsSinceRouteProbe++;
            // For example, the counter is 0 after a probe; ticks 1 to 14 return here and tick 15
            // probes again. While a probe is still running the counter keeps climbing, so the next
            // probe starts on the first tick after it finishes.
            if (_secondsSinceRouteProbe < 15 || _routeProbeRunning) return;   // فوراً أوّل مرة ثم كل 15ث
            _secondsSinceRouteProbe = 0;
            _routeProbeRunning = true;
            System.Threading.Tasks.Task.Run(() =>
            {
                // Runs on the thread pool, and any exception from the reachability check counts as
                // unreachable.
                bool up; try { up = pos_app.Configuration.ServerRouteResolver.IsServerReachable(1500); } catch { up = false; }
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    // Cleared before the result is applied, so a new probe can still start later
                    // even if ApplyRoute throws.
                    _routeProbeRunning = false;
                    if (!up)
                    {
                        // When unreachable with failover enabled, the active route name is shown,
                        // falling back to the disconnected label when it is null; without failover
                        // the disconnected label is shown. When reachable, the active route is
                        // shown, with null or the disconnected label mapped to the local label.
                        if (pos_app.Configuration.ServerRouteResolver.IsFailoverEnabled) ApplyRoute(pos_app.Configuration.ServerRouteResolver.ActiveRouteName ?? "منقطع");
                        else ApplyRoute("منقطع");
                    }
                    else
                    {
                        var active = pos_app.Configuration.ServerRouteResolver.ActiveRouteName ?? "محلي";
                        ApplyRoute(active == "منقطع" ? "محلي" : active);
                    }
                });
            });
        }
        // ─────────── شارة التحديثات ───────────
        private string _updateButtonText = "تحديث";
        public string UpdateButtonText
        {
            get => _updateButtonText;
            set => SetProperty(ref _updateButtonText, value);
        }

        public bool IsUpdateAvailable
        {
            get => _isUpdateAvailable;
            set => SetProperty(ref _isUpdateAvailable, value);
        }

        private string _updateTip = "إصدارٌ أحدث من المنارة365 جاهز — اضغط لرؤية الجديد وتثبيته";          // تلميح ديناميكي للشارة
        public string UpdateTip
        {
            get => _updateTip;
            set => SetProperty(ref _updateTip, value);
        }

        public ICommand UpdateCommand { get; }

        /// <summary>فحوصات ما بعد الإقلاع: سلسلة متقاربة قبل الفحص الدوري (30د)، تتوقّف فور العثور على تحديث.</summary>
        private async System.Threading.Tasks.Task InitialUpdateChecksAsync()
        {
            // Checks run once at once, then after gaps of 4, 12, 25 and 60 seconds, that is
            // roughly 4, 16, 41 and 101 seconds after startup, ignoring check time. The loop ends
            // early once an update is flagged, and ConfigureAwait(true) keeps IsUpdateAvailable
            // being read on the UI thread.
            int[] delaysSec = { 4, 12, 25, 60 };
            await CheckForUpdateAsync().ConfigureAwait(true);
            foreach (var d in delaysSec)
            {
                if (IsUpdateAvailable) return;   // تم العثور — لا حاجة للمتابعة
                try { await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(d)).ConfigureAwait(true); } catch { }
                await CheckForUpdateAsync().ConfigureAwait(true);
            }
        }

        private DateTime _lastActivatedCheck = DateTime.MinValue;
        private void OnAppActivated(object? sender, EventArgs e)
        {
            if (IsUpdateAvailable) return;                  // أعلن التحديث؛ ما فيه داعي طلبات
            // Activations within 120 seconds of the last triggered check are ignored; the first
            // activation always passes because the stamp starts at DateTime.MinValue.
            if ((DateTime.Now - _lastActivatedCheck).TotalSeconds < 120) return;   // فحص كل دقيقتين على الأكثر
            _lastActivatedCheck = DateTime.Now;
            _ = CheckForUpdateAsync();
        }

        /// <summary>فحص التحديث بصمت — يُحدّث الشارة فقط (لا يفتح نافذة). public لاستدعاء بعد تغيير الإعداد.</summary>
        public async System.Threading.Tasks.Task CheckForUpdateAsync()
        {
            // For example, if the 30-minute tick fires while the startup sequence is mid-check,
            // this second call returns here without sending a request.
            if (_checking || SelfTestQuiet) return;   // لا طلبات شبكة أثناء SelfTest
            _checking = true;
            try
            {
                // Resumes on the UI thread, so the badge properties below are set on the thread
                // the view is bound to.
                var result = await UpdateService.Instance.CheckAsync().ConfigureAwait(true);
                switch (result)
                {
                    case UpdateCheckResult.UpdateAvailable:
                        UpdateButtonText = HeaderBarStatus.UpdateText(UpdateService.Instance.LatestVersionText);
                        UpdateTip = "إصدارٌ أحدث من المنارة365 جاهز — اضغط لرؤية الجديد وتثبيته";
                        IsUpdateAvailable = true;
                        break;

                    // A version too old to update here still lights the badge, with its own text
                    // and tip, so the user can open the dialog for instructions.
                    case UpdateCheckResult.TooOldForUpdate:
                        // إصدارٌ أقدم من أن يُحدَّث آلياً — النافذة تشرح طريقة التحديث
                        UpdateButtonText = "إصدارك قديم";
                        UpdateTip = "إصدارك قديم ولا يُحدَّث من هنا — اضغط لمعرفة طريقة التحديث";
                        IsUpdateAvailable = true;
                        break;

                    default:
                        // Any other result hides the badge, and the text and tip keep their last
                        // values.
                        IsUpdateAvailable = false;
                        break;
                }
            }
            catch
            {
                // فشل صامت — لا نُحدّث الشارة
            }
            finally
            {
                // Cleared in finally, so a check that throws never blocks later checks.
                _checking = false;
            }
        }

        private void OpenUpdateDialog()
        {
            try
            {
                // The test override skips both the dialog and the follow-up check.
                if (UpdateDialogOverride != null) { UpdateDialogOverride(); return; }
                var dialog = new UpdateDialog
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };
                // ShowDialog blocks until the dialog closes, so the follow-up check below sees
                // whatever state the dialog left behind.
                dialog.ShowDialog();

                // بعد نافذة التحديث، أعد قراءة الحالة
                _ = CheckForUpdateAsync();
            }
            catch (Exception ex)
            {
                DialogHelper.ShowWarning($"تعذّر فتح نافذة التحديث:\n{ex.Message}", "تحديث");
            }
        }
    }
}
