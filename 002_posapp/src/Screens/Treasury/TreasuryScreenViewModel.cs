/*
 * Backs the treasury screen: it loads the open-shift cash summary for a target user, derives the
 * expected drawer amount from the float and the totals, and compares it with the counted cash the
 * user types. Every service read or write goes through InScopeAsync, which runs it on a pool
 * thread in a fresh DI scope. The caller first captures the values it needs on the UI thread.
 * EvaluateAccessGate decides the PIN lock before LoadDataAsync runs. LoadDataAsync sets
 * _isInitialized, which lets sale, return and expense events trigger a debounced summary reload.
 * Generation counters drop stale reloads, and _isClosing pauses event reloads while a shift is
 * being closed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Caching;
using pos_app.Shared.Dialogs.DocumentChanges;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Shared.Services.DocumentChanges;
using pos_app.Shared.Services.Drawer;
using pos_app.Screens.Treasury.Banking;
using pos_app.Screens.Treasury.Dialogs;
using pos_app.Screens.Invoices.Dialogs;
using pos_app.Shared.Components;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Services.Diagnostics;

namespace pos_app.Screens.Treasury
{
    /// <summary>
    /// View model for the treasury screen. It holds the drawer summary, the close form, the
    /// closed-shift history with its filters and late-change marks, and the banking tab for admins.
    /// </summary>
    public class TreasuryScreenViewModel : BaseViewModel
    {
        // التابات بقيم نصّية مَخزَّنة
        public const string TabDrawer = "drawer";
        public const string TabBanking = "banking";

        /// <summary>
        /// Holds TabDrawer or TabBanking only, because the SelectedTab setter turns any other value
        /// into TabDrawer.
        /// </summary>
        private string _selectedTab = TabDrawer;
        /// <summary>
        /// Created on first read; a parameter that is not a string is ignored, so a binding with no
        /// parameter changes nothing.
        /// </summary>
        public ICommand SelectTabCommand => _selectTabCommand ??= new RelayCommand(p =>
        {
            if (p is string tab) SelectedTab = tab;
        });
        private ICommand? _selectTabCommand;

        public string SelectedTab
        {
            get => _selectedTab;
            set
            {
                // تحمى من تبويب لم يعد متاحا (صلاحية المشرف أُلغيت)
                if (value != TabBanking || !ShowBankingTab) value = TabDrawer;
                // SetProperty returns false when the value is unchanged, so picking the tab
                // already shown neither raises events nor reloads banking. Example: a non-admin
                // who sets "banking" gets "drawer" from the check above, and nothing happens if
                // drawer was already selected.
                if (!SetProperty(ref _selectedTab, value)) return;
                RaiseTabs();
                // خدمات البنوك تُحمَّل عند فتح التاب فقط
                Banking.IsActive = IsBankingTabSelected;
                if (IsBankingTabSelected) Banking.LoadAsync();
            }
        }

        /// <summary>
        /// Both flags are derived from _selectedTab, so RaiseTabs must be called whenever that
        /// field changes.
        /// </summary>
        public bool IsDrawerTabSelected => _selectedTab == TabDrawer;
        public bool IsBankingTabSelected => _selectedTab == TabBanking;

        /// <summary>خدمات البنوك إدارةٌ صِرفة — تظهر للمدير فقط.</summary>
        public bool ShowBankingTab => IsAdmin;

        // يُستدعى بعد التحميل: صلاحية المشرف قد لا تتحدَّد قبل ظهور الشاشة
        private void RefreshTabsAfterLoad()
        {
            // IsAdmin is only known after LoadDataAsync sets it, so ShowBankingTab is raised again
            // here for bindings that read it earlier.
            OnPropertyChanged(nameof(ShowBankingTab));
            // إن كان تابٌ مختارٌ لم يعد متاحا يُعاد للدرج
            if (!ShowBankingTab && _selectedTab != TabDrawer)
            {
                // Writes the field directly instead of going through SelectedTab, so the setter's
                // banking load is not run; RaiseTabs then notifies the view.
                _selectedTab = TabDrawer;
                RaiseTabs();
            }
            // Repeats the setter's activation step, because a tab chosen before the admin flag
            // settled may now be allowed or refused.
            Banking.IsActive = IsBankingTabSelected;
            if (IsBankingTabSelected) Banking.LoadAsync();
        }
        private void RaiseTabs()
        {
            // Raises the selected key together with both derived flags so tab buttons and panels
            // switch in the same step.
            OnPropertyChanged(nameof(SelectedTab));
            OnPropertyChanged(nameof(IsDrawerTabSelected));
            OnPropertyChanged(nameof(IsBankingTabSelected));
        }

        /// <summary>
        /// Created with a null argument and owned by this view model; it is activated and loaded
        /// only through the tab logic above.
        /// </summary>
        public BankingServicesViewModel Banking { get; } = new(null);

        private readonly ITreasuryService _treasuryService;
        private readonly IUserService _userService;
        /// <summary>
        /// Used by EnsureLoadedAsync, MarkLoaded and Invalidate to decide whether reopening the
        /// screen reloads its data, with a 10 second window.
        /// </summary>
        private readonly NavigationGuard _treasuryDataGuard = new(TimeSpan.FromSeconds(10));
        /// <summary>
        /// True while LoadEmployeeFiltersAsync replaces both filter lists, so the filter setters do
        /// not start reloads during the swap.
        /// </summary>
        private bool _isLoadingFilters;
        /// <summary>
        /// Cleared by ResetForUserSwitch and set only in LoadDataAsync's finally block, even when
        /// loading failed; OnTreasuryDataChanged does nothing while it is false.
        /// </summary>
        private bool _isInitialized;

        // بوابة الدخول: رقم المدير السري للموظفين حسب الإعداد
        private bool _isLocked;
        /// <summary>
        /// Only EvaluateAccessGate and TryUnlockAsync change the lock; the view reads it to hide
        /// the data behind the PIN prompt.
        /// </summary>
        public bool IsLocked
        {
            get => _isLocked;
            private set => SetProperty(ref _isLocked, value);
        }

        private string _gateError = "";
        /// <summary>
        /// Message under the PIN field; cleared at the start of each gate evaluation and on a
        /// successful unlock.
        /// </summary>
        public string GateError
        {
            get => _gateError;
            private set => SetProperty(ref _gateError, value);
        }

        /// <summary>يُحدَّد القفل من الإعداد وصلاحية المستخدم قبل تحميل البيانات.</summary>
        public void EvaluateAccessGate()
        {
            // Clears any earlier gate message so a fresh evaluation starts without a stale error.
            GateError = "";
            try
            {
                // The lock applies only when the treasury setting asks for the admin PIN and a
                // signed-in user is not in the "Admin" role. A null user is never locked, and any
                // exception while reading settings leaves the screen unlocked.
                var t = SettingsService.Load().Treasury;
                var u = App.CurrentUser;
                IsLocked = t.RequireAdminPassword && u != null && u.Role != "Admin";
            }
            catch { IsLocked = false; }
        }

        // إظهار المتوقع والفرق وملخص الوردية على الشاشة (الحسابات تبقى كاملة)
        private bool _showExpectedAmount = true;
        /// <summary>
        /// Like the expected-amount flag, these only control what is displayed and are reloaded
        /// from settings on every LoadDataAsync.
        /// </summary>
        private bool _showDifference = true;
        private bool _showSessionSummary = true;

        /// <summary>
        /// An empty or blank PIN is rejected without calling the service. A failed check keeps the
        /// lock and shows a retry message. A correct PIN unlocks the screen and runs a full
        /// LoadDataAsync, since the data was not loaded while it was locked.
        /// </summary>
        public async Task TryUnlockAsync(string password)
        {
            if (string.IsNullOrWhiteSpace(password)) { GateError = "أَدخِل الرقم السري"; return; }
            bool ok;
            try
            {
                // The user service comes from its own scope, which is disposed as soon as the
                // check completes.
                using var scope = App.ServiceProvider.CreateScope();
                ok = await scope.ServiceProvider.GetRequiredService<IUserService>().ValidateAdminPasswordAsync(password);
            }
            catch { GateError = "تَعَذَّر التَّحَقُّق — حاوِل مَرَّة أُخرى"; return; }
            if (ok)
            {
                GateError = "";
                IsLocked = false;
                await LoadDataAsync();
            }
            else
            {
                GateError = "الرقم السري غير صحيح";
            }
        }

        /// <summary>
        /// Set from treasury settings in LoadDataAsync; ShowDifference also controls the result
        /// line in the close confirmation and in printed or opened session reports.
        /// </summary>
        public bool ShowExpectedAmount { get => _showExpectedAmount; set => SetProperty(ref _showExpectedAmount, value); }
        public bool ShowDifference { get => _showDifference; set => SetProperty(ref _showDifference, value); }
        public bool ShowSessionSummary { get => _showSessionSummary; set => SetProperty(ref _showSessionSummary, value); }

        // هل يظهر زر تعديل الورديّة المغلقة وسجل الورديات
        private bool _showEditSessionButton = true;
        private bool _showSessionHistory = true;
        /// <summary>
        /// Both flags come from treasury settings on every load; this class only stores them for
        /// the view.
        /// </summary>
        public bool ShowEditSessionButton { get => _showEditSessionButton; set => SetProperty(ref _showEditSessionButton, value); }
        public bool ShowSessionHistory { get => _showSessionHistory; set => SetProperty(ref _showSessionHistory, value); }

        /// <summary>الشاشة مرئية: تحديث الخزينة عند أي عملية بيع/استرجاع/مصروف/سدادة.</summary>
        public static volatile bool IsScreenVisible;
        /// <summary>
        /// Debounce counter for OnTreasuryDataChanged: each event takes the next number, and only
        /// the event still holding the latest number after the delay reloads.
        /// </summary>
        private int _refreshRequestGen;
        /// <summary>
        /// Incremented by each LoadSummaryAsync call; a result that comes back after a newer call
        /// has started is discarded.
        /// </summary>
        private int _summaryApplyGen;
        /// <summary>
        /// The user, cut-off time and summary that produced the figures now on screen; detail
        /// dialogs reuse them so their lists match those totals.
        /// </summary>
        private (int? userId, DateTime upTo, SessionSummary summary)? _shownSummary;
        // القفل من إجراء الإغلاق فقط (لا يغلق العرض ولا المبيعات)
        private bool _isClosing;
        /// <summary>
        /// False means the close time follows the clock live. Any user edit of date, time or period
        /// sets it, and ResetCloseDateTime clears it.
        /// </summary>
        private bool _closeTimeEditedByUser;

        /// <summary>
        /// async void because it is an event handler; every exception is caught below so a failed
        /// reload cannot crash the app.
        /// </summary>
        private async void OnTreasuryDataChanged(object? sender, EventArgs e)
        {
            if (!_isInitialized || !IsScreenVisible) return;
            try
            {
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    // Events may be raised off the UI thread, so the handler re-posts itself to
                    // the dispatcher and repeats its checks there.
                    dispatcher.BeginInvoke(() => OnTreasuryDataChanged(sender, e));
                    return;
                }
                // تجميع الأحداث المتتالية (debounce 300): آخر طلب فقط يُحمِّل الملخص،
                // ولا تحديث أثناء إغلاق الوردية
                var gen = ++_refreshRequestGen;
                await Task.Delay(300);
                if (gen != _refreshRequestGen || !IsScreenVisible || _isClosing) return;
                // وقت الإغلاق غير المعدَّل يدويًا يتقدّم إلى الآن
                if (!_closeTimeEditedByUser) ResetCloseDateTime();
                // Reloads only the summary for the current target; the filters and the session
                // history are left as they are.
                await LoadSummaryAsync(TargetUserId);
            }
            catch (Exception) { /* الشاشة ربما أُغلِقت */ }
        }

        /// <summary>
        /// كل قراءة/كتابة للخزينة تجري في سكوب خدمات طازج، مستقلّ عن تحميل الشاشة.
        /// تُمرّر الخدمة الثابتة مباشرة عند غياب مزوّد الخدمات (اختبارات).
        /// </summary>
        internal static async Task<T> InScopeAsync<TService, T>(TService fallback, Func<TService, Task<T>> work)
            where TService : class
        {
            // With no service provider, the given fallback service is used directly on the
            // caller's context, so the work is not moved to another thread.
            var provider = App.ServiceProvider;
            if (provider == null) return await work(fallback);
            // Task.Run moves the work off the UI thread. The callback must therefore only use
            // values captured beforehand, not view-model properties, and the scope is disposed
            // once its task completes.
            return await Task.Run(async () =>
            {
                using var scope = provider.CreateScope();
                return await work(scope.ServiceProvider.GetRequiredService<TService>());
            });
        }

        /// <summary>
        /// Shorthand used by every treasury call in this class, with the injected service as the
        /// fallback.
        /// </summary>
        private Task<T> TreasuryDbAsync<T>(Func<ITreasuryService, Task<T>> work) =>
            InScopeAsync(_treasuryService, work);

        /// <summary>
        /// Replaced whole by LoadEmployeeFiltersAsync and emptied for non-admins; it drives the
        /// summary's employee picker.
        /// </summary>
        private ObservableCollection<UserFilterOption> _employeeFilters = new();
        public ObservableCollection<UserFilterOption> EmployeeFilters
        {
            get => _employeeFilters;
            set => SetProperty(ref _employeeFilters, value);
        }

        private UserFilterOption? _selectedFilter;
        public UserFilterOption? SelectedFilter
        {
            get => _selectedFilter;
            // A change to a non-null option starts OnFilterChangedAsync without awaiting it.
            // Changes made while filters are being rebuilt, and a change to null, start nothing.
            set { if (SetProperty(ref _selectedFilter, value) && value != null && !_isLoadingFilters) _ = OnFilterChangedAsync(); }
        }

        /// <summary>
        /// Non-admins always get their own id. For admins the selected option decides, and a null
        /// id (the system admin option, or no selection) is passed to the service as is.
        /// </summary>
        private int? TargetUserId
        {
            get
            {
                if (!IsAdmin) return App.CurrentUser?.Id;
                return _selectedFilter?.UserId;
            }
        }

        // ===== ملخص الوردية =====
        private decimal _totalCashSales;
        /// <summary>
        /// The eight totals below are written only by LoadSummaryAsync and ResetForUserSwitch;
        /// their setters do not recompute the expected amount, so RecalculateExpectedAmount runs
        /// once after all of them are set.
        /// </summary>
        public decimal TotalCashSales { get => _totalCashSales; set => SetProperty(ref _totalCashSales, value); }
        private decimal _totalCashReturns;
        public decimal TotalCashReturns { get => _totalCashReturns; set => SetProperty(ref _totalCashReturns, value); }
        private decimal _totalCustomerPayments;
        public decimal TotalCustomerPayments { get => _totalCustomerPayments; set => SetProperty(ref _totalCustomerPayments, value); }
        private decimal _totalExpenses;
        public decimal TotalExpenses { get => _totalExpenses; set => SetProperty(ref _totalExpenses, value); }
        private decimal _totalCashPurchases;
        public decimal TotalCashPurchases { get => _totalCashPurchases; set => SetProperty(ref _totalCashPurchases, value); }
        private decimal _totalCashPurchaseReturns;
        public decimal TotalCashPurchaseReturns { get => _totalCashPurchaseReturns; set => SetProperty(ref _totalCashPurchaseReturns, value); }
        private decimal _totalCashOldDebts;
        public decimal TotalCashOldDebts { get => _totalCashOldDebts; set => SetProperty(ref _totalCashOldDebts, value); }
        private decimal _totalSupplierPayments;
        public decimal TotalSupplierPayments { get => _totalSupplierPayments; set => SetProperty(ref _totalSupplierPayments, value); }
        /// <summary>
        /// Written only through ExpectedAmount, whose setter raises every property that depends on
        /// it.
        /// </summary>
        private decimal _expectedAmount;

        // بداية فترة الوردية الحالية (MinValue = منذ بداية النظام)
        private DateTime _sessionStartDateTime;

        /// <summary>
        /// Raw text of the opening float; it is parsed on each read rather than stored as a number,
        /// so invalid text stays visible for correction.
        /// </summary>
        private string _drawerFloatText = "";
        /// <summary>عهدة بداية الدرج — تدخل في حساب المبلغ المتوقع.</summary>
        public string DrawerFloatText
        {
            get => _drawerFloatText;
            // A text change re-raises both error properties and recomputes the expected amount,
            // which counts unparseable text as zero.
            set { if (SetProperty(ref _drawerFloatText, value)) { OnPropertyChanged(nameof(DrawerFloatError)); OnPropertyChanged(nameof(HasDrawerFloatError)); RecalculateExpectedAmount(); } }
        }

        /// <summary>قيمة العهدة في حسابات الوردية؛ الفارغ أو غير الرقمي يعامل صفرا.</summary>
        private decimal DrawerFloatValue => MoneyInput.ParseOrZero(_drawerFloatText);

        // الخطأ يظهر في الحقل نفسه بدل ابتلاع النص الخاطئ كصفر
        public string DrawerFloatError =>
            string.IsNullOrWhiteSpace(_drawerFloatText) ? ""
            : !MoneyInput.TryParse(_drawerFloatText, out var f) ? "قيمة غير صحيحة"
            : f < 0 ? "لا يمكن أن تكون سالبة"
            : "";
        /// <summary>
        /// True for non-numeric or negative input; blank text is no error and counts as zero.
        /// </summary>
        public bool HasDrawerFloatError => !string.IsNullOrEmpty(DrawerFloatError);
        /// <summary>
        /// Difference and its flags read ExpectedAmount, so they are raised here as well as from
        /// ActualAmountText.
        /// </summary>
        public decimal ExpectedAmount { get => _expectedAmount; set { if (SetProperty(ref _expectedAmount, value)) { OnPropertyChanged(nameof(HasExpectedAmount)); OnPropertyChanged(nameof(ShowValueFields)); OnPropertyChanged(nameof(Difference)); OnPropertyChanged(nameof(DifferenceText)); OnPropertyChanged(nameof(IsDifferencePositive)); OnPropertyChanged(nameof(IsDifferenceNegative)); OnPropertyChanged(nameof(IsDifferenceZero)); } } }
        /// <summary>
        /// An exact total of zero counts as no expected amount, so the value fields stay hidden
        /// even after cash is entered.
        /// </summary>
        public bool HasExpectedAmount => _expectedAmount != 0;
        // «مطابق / فائض / عجز» يظهر بعد إدخال المبلغ المستلم فقط — والنتيجة تُحسب لحظياً عند كل تغيير
        public bool HasDifferenceText => !string.IsNullOrWhiteSpace(_actualAmountText);
        /// <summary>
        /// Both the expected amount and some counted text are needed before the comparison fields
        /// are shown.
        /// </summary>
        public bool ShowValueFields => HasExpectedAmount && HasDifferenceText;

        /// <summary>
        /// Kept as text: blank means nothing entered, which CloseSessionAsync refuses, while
        /// unparseable text counts as zero in the live difference.
        /// </summary>
        private string _actualAmountText = "";
        public string ActualAmountText
        {
            get => _actualAmountText;
            // Typing a non-blank value clears any error status, such as the prompt to enter the
            // amount, then raises every derived display property.
            set { if (SetProperty(ref _actualAmountText, value)) { if (IsStatusError && !string.IsNullOrWhiteSpace(value)) { StatusMessage = ""; IsStatusError = false; } OnPropertyChanged(nameof(Difference)); OnPropertyChanged(nameof(DifferenceText)); OnPropertyChanged(nameof(IsDifferencePositive)); OnPropertyChanged(nameof(IsDifferenceNegative)); OnPropertyChanged(nameof(IsDifferenceZero)); OnPropertyChanged(nameof(HasDifferenceText)); OnPropertyChanged(nameof(ShowValueFields)); OnPropertyChanged(nameof(ActualAmountError)); OnPropertyChanged(nameof(HasActualAmountError)); } }
        }

        /// <summary>المبلغ المستلم بقيمته الفعلية — القيمة الفارغة أو غير الرقمية صفرا.</summary>
        private decimal ActualAmountValue => MoneyInput.ParseOrZero(_actualAmountText);

        /// <summary>خطأ إدخال المبلغ المستلم (غير رقم / سالب) — يظهر في الحقل نفسه.</summary>
        public string ActualAmountError =>
            string.IsNullOrWhiteSpace(_actualAmountText) ? ""
            : !MoneyInput.TryParse(_actualAmountText, out var f) ? "مبلغ غير صحيح"
            : f < 0 ? "لا يمكن أن يكون سالباً"
            : "";
        /// <summary>
        /// Mirrors HasDrawerFloatError for the counted cash field.
        /// </summary>
        public bool HasActualAmountError => !string.IsNullOrEmpty(ActualAmountError);

        /// <summary>
        /// Example: expected 1,250.00 and typed "1200" give -50, shown as the shortage text with
        /// 50.00; typing "abc" counts as 0 and gives -1,250.
        /// </summary>
        public decimal Difference => ActualAmountValue - ExpectedAmount;
        /// <summary>
        /// Blank input gives an empty string, so no verdict shows before the user types. A zero
        /// difference gives the match text, and otherwise the surplus or shortage text with the
        /// absolute amount to two decimals.
        /// </summary>
        public string DifferenceText
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_actualAmountText)) return "";
                var diff = Difference;
                if (diff == 0) return "مطابق";
                if (diff > 0) return $"فائض {diff:N2}";
                return $"عجز {Math.Abs(diff):N2}";
            }
        }
        /// <summary>
        /// The three flags are exclusive, and all are false while the counted cash field is blank.
        /// </summary>
        public bool IsDifferencePositive => !string.IsNullOrWhiteSpace(_actualAmountText) && Difference > 0;
        public bool IsDifferenceNegative => !string.IsNullOrWhiteSpace(_actualAmountText) && Difference < 0;
        public bool IsDifferenceZero => !string.IsNullOrWhiteSpace(_actualAmountText) && Difference == 0;

        /// <summary>
        /// Passed to the service as the closing notes and cleared after a successful close or a
        /// filter change.
        /// </summary>
        private string _sessionNotes = "";
        public string SessionNotes { get => _sessionNotes; set => SetProperty(ref _sessionNotes, value); }

        private string _periodStartText = "";
        /// <summary>
        /// These period fields are filled by LoadSummaryAsync from the summary's PeriodStart; the
        /// from-beginning flag marks a target that has never closed a shift.
        /// </summary>
        public string PeriodStartText { get => _periodStartText; set => SetProperty(ref _periodStartText, value); }
        private string _periodStartDate = "";
        public string PeriodStartDate { get => _periodStartDate; set => SetProperty(ref _periodStartDate, value); }
        private string _periodStartTime = "";
        public string PeriodStartTime { get => _periodStartTime; set => SetProperty(ref _periodStartTime, value); }
        private bool _isPeriodFromBeginning;
        public bool IsPeriodFromBeginning { get => _isPeriodFromBeginning; set => SetProperty(ref _isPeriodFromBeginning, value); }

        /// <summary>
        /// Set only inside ResetCloseDateTime so the three close-time setters do not mark the time
        /// as edited or start a reload.
        /// </summary>
        private bool _isResettingDateTime;
        /// <summary>
        /// The date part of a user-chosen close time; it is combined with the time text and period
        /// only once the user has edited one of them.
        /// </summary>
        private DateTime _closeDateValue = DateTime.Today;
        public DateTime CloseDateValue
        {
            get => _closeDateValue;
            // A real user change marks the time as edited, raises CloseDateTime and reloads the
            // summary up to the new moment, without awaiting it.
            set { if (SetProperty(ref _closeDateValue, value) && !_isResettingDateTime) { _closeTimeEditedByUser = true; OnPropertyChanged(nameof(CloseDateTime)); _ = OnCloseDateTimeChangedAsync(); } }
        }

        /// <summary>
        /// Twelve-hour text without a period marker; the separate period field gives the half of
        /// the day.
        /// </summary>
        private string _closeTimeText = DateTime.Now.ToString("hh:mm");
        public string CloseTimeText
        {
            get => _closeTimeText;
            set { if (SetProperty(ref _closeTimeText, value) && !_isResettingDateTime) { _closeTimeEditedByUser = true; OnPropertyChanged(nameof(CloseDateTime)); _ = OnCloseDateTimeChangedAsync(); } }
        }

        // الفترة (12 ساعة: ص/م) — قائمة اختيار ثابتة
        private string _closeTimePeriod = DateTime.Now.Hour >= 12 ? "مساءً" : "صباحاً";
        /// <summary>
        /// Holds one of TimePeriodOptions; changing it moves the chosen time by twelve hours
        /// through the same edit path as the date and time.
        /// </summary>
        public string CloseTimePeriod
        {
            get => _closeTimePeriod;
            set { if (SetProperty(ref _closeTimePeriod, value) && !_isResettingDateTime) { _closeTimeEditedByUser = true; OnPropertyChanged(nameof(CloseDateTime)); _ = OnCloseDateTimeChangedAsync(); } }
        }
        /// <summary>
        /// Fixed list bound to the period picker; ResetCloseDateTime and the initial value use the
        /// same two strings.
        /// </summary>
        public List<string> TimePeriodOptions { get; } = new() { "صباحاً", "مساءً" };

        /// <summary>
        /// Computed on every read. An unedited value is DateTime.Now. An edited value is the chosen
        /// minute passed to ShiftCloseTimeRule.Resolve with the current time, or Now again when the
        /// text cannot be parsed.
        /// </summary>
        public DateTime CloseDateTime
        {
            // بلا تعديل يدوي: التوقيت حيّ عند كل قراءة
            get
            {
                // Read once so the edited and unedited branches use the same moment.
                var now = DateTime.Now;
                return !_closeTimeEditedByUser ? now
                    : ShiftCloseTimeRule.ChosenMinute(_closeDateValue, _closeTimeText, _closeTimePeriod) is { } chosen
                        ? ShiftCloseTimeRule.Resolve(chosen, now)
                        : now;
            }
        }

        /// <summary>
        /// Toggled by ShowPaymentDetailsCommand, which also raises the toggle text, since this
        /// setter does not.
        /// </summary>
        private bool _isPaymentDetailsVisible;
        public bool IsPaymentDetailsVisible { get => _isPaymentDetailsVisible; set => SetProperty(ref _isPaymentDetailsVisible, value); }
        public string PaymentDetailsToggleText => IsPaymentDetailsVisible ? "إخفاء ▲" : "تفاصيل ▼";

        // بيانات التفاصيل
        private ObservableCollection<CustomerTransaction> _customerPayments = new();
        /// <summary>
        /// The detail collections below are filled by the keep delegates in
        /// PrepareDetailsDialogAsync each time a dialog opens, and emptied on a user switch.
        /// </summary>
        public ObservableCollection<CustomerTransaction> CustomerPayments { get => _customerPayments; set => SetProperty(ref _customerPayments, value); }
        private ObservableCollection<Sale> _cashSales = new();
        public ObservableCollection<Sale> CashSales { get => _cashSales; set => SetProperty(ref _cashSales, value); }
        private ObservableCollection<Return> _cashReturns = new();
        public ObservableCollection<Return> CashReturns { get => _cashReturns; set => SetProperty(ref _cashReturns, value); }
        private ObservableCollection<Expense> _sessionExpenses = new();
        public ObservableCollection<Expense> SessionExpenses { get => _sessionExpenses; set => SetProperty(ref _sessionExpenses, value); }
        private ObservableCollection<Purchase> _cashPurchases = new();
        public ObservableCollection<Purchase> CashPurchases { get => _cashPurchases; set => SetProperty(ref _cashPurchases, value); }
        private ObservableCollection<PurchaseReturn> _cashPurchaseReturns = new();
        public ObservableCollection<PurchaseReturn> CashPurchaseReturns { get => _cashPurchaseReturns; set => SetProperty(ref _cashPurchaseReturns, value); }
        private ObservableCollection<CustomerTransaction> _cashOldDebts = new();
        public ObservableCollection<CustomerTransaction> CashOldDebts { get => _cashOldDebts; set => SetProperty(ref _cashOldDebts, value); }
        private ObservableCollection<SupplierTransaction> _supplierPayments = new();
        public ObservableCollection<SupplierTransaction> SupplierPayments { get => _supplierPayments; set => SetProperty(ref _supplierPayments, value); }
        /// <summary>
        /// Full closed-session history for the current scope (all users for admins, own sessions
        /// otherwise), with late marks applied; Sessions is a filtered copy of it.
        /// </summary>
        private List<CashRegisterSession> _allSessions = new();
        private ObservableCollection<CashRegisterSession> _sessions = new();

        /// <summary>
        /// Set by LoadDataAsync; a null current user counts as admin.
        /// </summary>
        private bool _isAdmin;
        public bool IsAdmin { get => _isAdmin; set => SetProperty(ref _isAdmin, value); }

        // ===== سجل الورديات =====
        public ObservableCollection<CashRegisterSession> Sessions
        {
            // The code in this class always assigns a new collection, so these aggregate
            // properties are raised only when the list is replaced.
            get => _sessions;
            set
            {
                if (SetProperty(ref _sessions, value))
                {
                    OnPropertyChanged(nameof(SessionCount));
                    OnPropertyChanged(nameof(TotalSessionDifference));
                    OnPropertyChanged(nameof(SessionDifferenceText));
                    OnPropertyChanged(nameof(IsSessionDifferencePositive));
                    OnPropertyChanged(nameof(IsSessionDifferenceNegative));
                }
            }
        }

        /// <summary>
        /// The history picker's options: the all option with id -1, then the same entries as
        /// EmployeeFilters.
        /// </summary>
        private ObservableCollection<UserFilterOption> _sessionEmployeeFilters = new();
        public ObservableCollection<UserFilterOption> SessionEmployeeFilters { get => _sessionEmployeeFilters; set => SetProperty(ref _sessionEmployeeFilters, value); }

        private UserFilterOption? _selectedSessionFilter;
        public UserFilterOption? SelectedSessionFilter
        {
            get => _selectedSessionFilter;
            // Re-filters the already loaded history in memory, with no service call; changes made
            // during filter rebuilding are skipped.
            set { if (SetProperty(ref _selectedSessionFilter, value) && value != null && !_isLoadingFilters) ApplySessionDateFilter(); }
        }

        /// <summary>
        /// Defaults to the first day of the current month; clearing it removes the lower bound.
        /// </summary>
        private DateTime? _fromDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);
        public DateTime? FromDate { get => _fromDate; set { if (SetProperty(ref _fromDate, value)) ApplySessionDateFilter(); } }
        /// <summary>
        /// Defaults to today, and the filter includes the whole of this day; clearing it removes
        /// the upper bound.
        /// </summary>
        private DateTime? _toDate = DateTime.Today;
        public DateTime? ToDate { get => _toDate; set { if (SetProperty(ref _toDate, value)) ApplySessionDateFilter(); } }

        /// <summary>
        /// Counts only the sessions that pass the employee and date filters.
        /// </summary>
        public int SessionCount => Sessions?.Count ?? 0;
        /// <summary>
        /// Sums each shown session's Difference, so surpluses and shortages offset each other.
        /// </summary>
        public decimal TotalSessionDifference => Sessions?.Sum(s => s.Difference) ?? 0;
        /// <summary>
        /// Example: shown differences of +20 and -50 sum to -30, giving the shortage text with
        /// 30.00. An empty history gives an empty string even though the sum is 0.
        /// </summary>
        public string SessionDifferenceText
        {
            get
            {
                var diff = TotalSessionDifference;
                if (Sessions == null || Sessions.Count == 0) return "";
                if (diff == 0) return "مطابق";
                if (diff > 0) return $"فائض {diff:N2}";
                return $"عجز {Math.Abs(diff):N2}";
            }
        }
        /// <summary>
        /// Raised only from the Sessions setter, together with the total.
        /// </summary>
        public bool IsSessionDifferencePositive => TotalSessionDifference > 0;
        public bool IsSessionDifferenceNegative => TotalSessionDifference < 0;

        // ===== حالة =====
        private bool _isLoading;
        /// <summary>
        /// Set around each load and around the close call; LoadDataAsync always clears it in
        /// finally.
        /// </summary>
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

        /// <summary>
        /// The StatusMessage setter passes every value through FriendlyError.ForPanel, so the
        /// stored text may differ from what was assigned.
        /// </summary>
        private string _statusMessage = "";
        /// <summary>رسالة اللوحة — كلّ أخطاء الخزينة تعرض هنا بصيغة مفهومة.</summary>
        public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, FriendlyError.ForPanel(value)); }

        /// <summary>
        /// Callers set it right after StatusMessage; ActualAmountText clears both when the user
        /// types a non-blank value.
        /// </summary>
        private bool _isStatusError;
        public bool IsStatusError { get => _isStatusError; set => SetProperty(ref _isStatusError, value); }

        // ===== الأوامر =====
        public ICommand CloseSessionCommand { get; }
        /// <summary>
        /// Runs a full LoadDataAsync, ignoring the 10 second guard.
        /// </summary>
        public ICommand RefreshCommand { get; }
        public ICommand ShowPaymentDetailsCommand { get; }
        public ICommand ShowPaymentDetailsDialogCommand { get; }
        public ICommand ShowCashSalesDialogCommand { get; }
        public ICommand ShowCashReturnsDialogCommand { get; }
        public ICommand ShowExpensesDialogCommand { get; }
        public ICommand ShowCashPurchasesDialogCommand { get; }
        public ICommand ShowCashPurchaseReturnsDialogCommand { get; }
        public ICommand ShowCashOldDebtsDialogCommand { get; }
        public ICommand ShowSupplierPaymentsDialogCommand { get; }
        public ICommand EditSessionCommand { get; }
        public ICommand SaveDrawerFloatAsDefaultCommand { get; }

        /// <summary>
        /// Both services are kept as fallbacks; calls normally resolve fresh instances through
        /// InScopeAsync.
        /// </summary>
        public TreasuryScreenViewModel(ITreasuryService treasuryService, IUserService userService)
        {
            _treasuryService = treasuryService;
            _userService = userService;
            // Disabled while a close is running; CloseSessionAsync calls
            // InvalidateRequerySuggested so the button state updates.
            CloseSessionCommand = new RelayCommand(async () => await CloseSessionAsync(), () => !_isClosing);
            RefreshCommand = new RelayCommand(async () => await LoadDataAsync());
            // Toggles the inline details and raises its toggle text by hand.
            ShowPaymentDetailsCommand = new RelayCommand(() => { IsPaymentDetailsVisible = !IsPaymentDetailsVisible; OnPropertyChanged(nameof(PaymentDetailsToggleText)); });
            // The parameter is the history row's session; any other parameter is ignored.
            EditSessionCommand = new RelayCommand(async p => { if (p is CashRegisterSession s) await EditSessionAsync(s); });
            ShowPaymentDetailsDialogCommand = new RelayCommand(async () => await ShowDetailsDialogAsync(DetailKind.CustomerPayments));
            ShowCashSalesDialogCommand = new RelayCommand(async () => await ShowDetailsDialogAsync(DetailKind.CashSales));
            ShowCashReturnsDialogCommand = new RelayCommand(async () => await ShowDetailsDialogAsync(DetailKind.CashReturns));
            ShowExpensesDialogCommand = new RelayCommand(async () => await ShowDetailsDialogAsync(DetailKind.Expenses));
            ShowCashPurchasesDialogCommand = new RelayCommand(async () => await ShowDetailsDialogAsync(DetailKind.CashPurchases));
            ShowCashPurchaseReturnsDialogCommand = new RelayCommand(async () => await ShowDetailsDialogAsync(DetailKind.CashPurchaseReturns));
            ShowCashOldDebtsDialogCommand = new RelayCommand(async () => await ShowDetailsDialogAsync(DetailKind.CashOldDebts));
            ShowSupplierPaymentsDialogCommand = new RelayCommand(async () => await ShowDetailsDialogAsync(DetailKind.SupplierPayments));
            SaveDrawerFloatAsDefaultCommand = new RelayCommand(async () => await SaveDrawerFloatAsDefaultAsync());
            // InitDrawerCommands creates DrawerBadge and SessionsBadge, which ApplyDrawerChanges,
            // ClearSessionMarks and RefreshSessionsBadge use, so it must run before any of them.
            // RefreshShiftLines then builds the first lines with zero totals.
            InitProposalCommands();
            InitDrawerCommands();
            RefreshShiftLines();

            // تحديث تلقائي عند البيع/الاسترجاع/المصروفات/الموردين/الوثائق؛ _isInitialized و
            // IsScreenVisible يُقفلان الاستدعاء خارج الخزينة
            SalesEvents.SaleCompleted += OnTreasuryDataChanged;
            // All these sources feed the same debounced handler, which ignores them until the
            // first load finishes and while the screen is hidden.
            ReturnEvents.ReturnCompleted += OnTreasuryDataChanged;
            ExpenseEvents.ExpenseChanged += OnTreasuryDataChanged;
            CustomerEvents.CustomersChanged += OnTreasuryDataChanged;
            SupplierEvents.PurchaseCompleted += OnTreasuryDataChanged;
            SupplierEvents.PurchaseReturnCompleted += OnTreasuryDataChanged;
            SupplierEvents.SuppliersChanged += OnTreasuryDataChanged;
            DocumentEvents.DocumentDeleted += OnTreasuryDataChanged;
        }

        private void RecalculateExpectedAmount()
        {
            // Example: float 200, sales 1000, customer payments 150, purchase returns 50, returns
            // 80, expenses 70, supplier payments 100, other totals 0 and adjustments -20 give
            // 200+1000+150+50-80-70-100-20 = 1130.
            ExpectedAmount = DrawerFloatValue + TotalCashSales + TotalCustomerPayments + TotalCashPurchaseReturns
                - TotalCashReturns - TotalExpenses - TotalCashPurchases - TotalCashOldDebts - TotalSupplierPayments
                + TotalDrawerAdjustments;
            // The summary lines show the same totals, so they are rebuilt on every recalculation.
            RefreshShiftLines();
        }

        /// <summary>
        /// Invalid float text shows the error in the status panel and saves nothing. Otherwise the
        /// parsed value and the target user are captured on the UI thread before the off-thread
        /// save.
        /// </summary>
        private async Task SaveDrawerFloatAsDefaultAsync()
        {
            if (HasDrawerFloatError)
            {
                StatusMessage = DrawerFloatError;
                IsStatusError = true;
                return;
            }
            try
            {
                var value = DrawerFloatValue;
                var uid = TargetUserId;
                await TreasuryDbAsync(async s =>
                {
                    await s.SaveDefaultDrawerFloatAsync(value, uid);
                    return true;
                });
                DialogHelper.ShowSuccess("تم حفظ عهدة الصرف", "نجح");
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في حفظ العهدة: " + ex.Message, "خطأ");
            }
        }

        /// <summary>عهدة بداية الدرج للمستخدم المختار في الشاشة.</summary>
        private async Task LoadDrawerFloatForUserAsync(int? targetUserId)
        {
            // A stored value of zero or less shows as an empty field. G29 drops trailing zeros, so
            // 150.50 shows as "150.5".
            var v = await TreasuryDbAsync(s => s.GetDefaultDrawerFloatAsync(targetUserId));
            if (targetUserId != TargetUserId) return;
            DrawerFloatText = v > 0 ? v.ToString("G29") : "";
        }

        /// <summary>تصفير الشاشة عند تبديل المستخدم.</summary>
        public void ResetForUserSwitch()
        {
            // Cleared first so data events stop reloading until the next LoadDataAsync; the tab is
            // forced back to the drawer through the field, which starts no banking load.
            _isInitialized = false;
            _selectedTab = TabDrawer;
            RaiseTabs();
            _shownSummary = null;
            TotalCashSales = 0;
            TotalCashReturns = 0;
            TotalCustomerPayments = 0;
            TotalExpenses = 0;
            TotalCashPurchases = 0;
            TotalCashPurchaseReturns = 0;
            TotalCashOldDebts = 0;
            TotalSupplierPayments = 0;
            TotalDrawerAdjustments = 0;
            // Empties the drawer change list and its badge through the same path a load uses.
            ApplyDrawerChanges(Array.Empty<DrawerAdjustment>());
            ClearSessionMarks();
            ExpectedAmount = 0;
            ActualAmountText = "";
            SessionNotes = "";
            DrawerFloatText = "";
            StatusMessage = "";
            IsStatusError = false;
            EmployeeFilters = new ObservableCollection<UserFilterOption>();
            SessionEmployeeFilters = new ObservableCollection<UserFilterOption>();
            Sessions = new ObservableCollection<CashRegisterSession>();
            CustomerPayments = new ObservableCollection<CustomerTransaction>();
            CashSales = new ObservableCollection<Sale>();
            CashReturns = new ObservableCollection<Return>();
            SessionExpenses = new ObservableCollection<Expense>();
            CashPurchases = new ObservableCollection<Purchase>();
            CashPurchaseReturns = new ObservableCollection<PurchaseReturn>();
            CashOldDebts = new ObservableCollection<CustomerTransaction>();
            SupplierPayments = new ObservableCollection<SupplierTransaction>();
            // The print-last-closed button and the cash count sheet belong to the previous user
            // and are dropped.
            _lastClosedSession = null;
            OnPropertyChanged(nameof(HasLastClosedSession));
            _cashCount = null;
            RefreshShiftLines();
        }

        /// <summary>
        /// Order matters: the admin flag and settings come first, the close time is reset to now
        /// before the summary cut-off is taken, and the change-log baseline is ensured before any
        /// marks are read.
        /// </summary>
        public async Task LoadDataAsync()
        {
            // The same null-user rule as TargetUserId's admin branch; a null user always counts as
            // admin.
            IsAdmin = App.CurrentUser == null || App.CurrentUser.Role == "Admin";
            var treasury = SettingsService.Load().Treasury;
            ShowExpectedAmount = treasury.ShowExpectedAmount;
            ShowDifference = treasury.ShowDifference;
            ShowSessionSummary = treasury.ShowSessionSummary;
            ShowEditSessionButton = treasury.ShowEditSessionButton;
            ShowSessionHistory = treasury.ShowSessionHistory;
            OnPropertyChanged(nameof(ShowStandaloneFloat));
            OnPropertyChanged(nameof(ShowStandaloneExpected));
            // Must follow the IsAdmin update, because tab availability depends on it.
            RefreshTabsAfterLoad();

            IsLoading = true;
            StatusMessage = "";
            IsStatusError = false;
            ResetCloseDateTime();
            try
            {
                await DocumentChangeLogGateway.EnsureBaselineAsync();
                if (IsAdmin)
                {
                    // Filters load first because TargetUserId reads the selected filter that this
                    // call restores or picks.
                    await LoadEmployeeFiltersAsync();
                    await LoadDrawerFloatForUserAsync(TargetUserId);
                    await LoadSummaryAsync(TargetUserId);

                    // Admins see every user's closed sessions; marks are applied before the date
                    // and employee filters run.
                    var sessions = await TreasuryDbAsync(s => s.GetAllSessionsAsync());
                    _allSessions = await WithLateMarksAsync(sessions);
                    ApplySessionDateFilter();
                }
                else
                {
                    EmployeeFilters = new ObservableCollection<UserFilterOption>();
                    // The non-admin branch is reached only when CurrentUser is non-null with a
                    // role other than "Admin", so the dereference holds.
                    var myId = App.CurrentUser!.Id;
                    await LoadDrawerFloatForUserAsync(myId);
                    var sessions = await TreasuryDbAsync(s => s.GetSessionsByUserAsync(myId));
                    _allSessions = await WithLateMarksAsync(sessions);
                    ApplySessionDateFilter();
                    await LoadSummaryAsync(myId);
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "خطأ في تحميل البيانات: " + ex.Message;
                IsStatusError = true;
            }
            finally
            {
                // Runs even when loading failed, so data-change events are enabled and the guard
                // records a load in every case.
                IsLoading = false;
                _isInitialized = true;
                _treasuryDataGuard.MarkLoaded();
            }
        }

        /// <summary>
        /// طلب جلب صفحة تفاصيل.
        /// </summary>
        internal enum DetailKind
        {
            /// <summary>
            /// One value per summary line with a details dialog; each command in the constructor
            /// passes its own value.
            /// </summary>
            CustomerPayments,
            CashSales,
            CashReturns,
            Expenses,
            CashPurchases,
            CashPurchaseReturns,
            CashOldDebts,
            SupplierPayments
        }

        /// <summary>تحميل الصفحة: يعاد تحميل البيانات عند الفتح بعد مرور 10 ثوانٍ.</summary>
        public async Task EnsureLoadedAsync()
        {
            // The guard decides whether LoadDataAsync runs at all; in either case the call
            // completes once the guard does.
            await _treasuryDataGuard.EnsureLoadedAsync(LoadDataAsync);
        }

        /// <summary>إبطال التخزين المؤقت ليُعاد التحميل عند الفتح التالي.</summary>
        public void InvalidateTreasuryCache() => _treasuryDataGuard.Invalidate();

        /// <summary>
        /// فلتر تاريخ سجل الورديات (من/إلى) — يعمل فوق فلتر الموظف.
        /// </summary>
        private void ApplySessionDateFilter()
        {
            // The employee filter runs first, then the dates on PeriodEnd. ToDate is inclusive: a
            // session ending at 23:59 on that day passes because the bound is midnight of the next
            // day.
            var list = SessionsOfEmployeeFilter();
            if (FromDate.HasValue) list = list.Where(s => s.PeriodEnd >= FromDate.Value.Date);
            if (ToDate.HasValue) list = list.Where(s => s.PeriodEnd < ToDate.Value.Date.AddDays(1));
            Sessions = new ObservableCollection<CashRegisterSession>(list);
            // The badge follows the employee filter only, not the dates, so it can count marks on
            // sessions outside the shown date range.
            RefreshSessionsBadge();
        }

        private async Task LoadEmployeeFiltersAsync()
        {
            // Employees come from the user service in its own scope; inactive ones are checked for
            // open cash only when there are any.
            var employees = await InScopeAsync(_userService, u => u.GetAllEmployeesAsync());
            // الموقوفون يظهرون فقط إن بقي لهم نقد في وردية مفتوحة
            var stoppedIds = employees.Where(e => !e.IsActive).Select(e => e.Id).ToList();
            var stoppedWithCash = stoppedIds.Count == 0 ? new List<int>()
                : await TreasuryDbAsync(s => s.GetUsersWithOpenCashAsync(stoppedIds));

            // Must be set before the filter lists are replaced, so binding updates to
            // SelectedFilter and SelectedSessionFilter are ignored until the end of this method.
            _isLoadingFilters = true;
            // The previous choice is matched by user id, because the option objects are rebuilt on
            // every load.
            var previousUserId = _selectedFilter?.UserId;
            var hadPreviousSelection = _selectedFilter != null;

            var filters = new List<UserFilterOption>();
            foreach (var e in employees.Where(e => e.IsActive))
                filters.Add(new UserFilterOption { UserId = e.Id, DisplayName = e.Username });
            foreach (var e in employees.Where(e => !e.IsActive && stoppedWithCash.Contains(e.Id)))
                filters.Add(new UserFilterOption { UserId = e.Id, DisplayName = StoppedEmployeeName(e.Username), IsStopped = true });
            // The system admin option has a null id and always comes after the active and stopped
            // employees.
            filters.Add(new UserFilterOption { UserId = null, DisplayName = "مدير النظام" });
            // Marks options in place before they are put into the collection, so each entry shows
            // its open-since note from the start.
            try { await MarkOpenShiftsAsync(filters); }
            catch { _isLoadingFilters = false; throw; }

            EmployeeFilters = new ObservableCollection<UserFilterOption>(filters);

            if (hadPreviousSelection)
            {
                // If the previous user is no longer listed, the first active option is chosen
                // instead; stopped employees are never picked automatically.
                _selectedFilter = EmployeeFilters.FirstOrDefault(f => f.UserId == previousUserId)
                                  ?? EmployeeFilters.FirstOrDefault(f => !f.IsStopped);
            }
            else
            {
                _selectedFilter = EmployeeFilters.FirstOrDefault(f => !f.IsStopped);
            }
            // Fields were written directly, so one notification updates the picker without
            // starting OnFilterChangedAsync; LoadDataAsync then loads the float and summary
            // itself.
            OnPropertyChanged(nameof(SelectedFilter));

            var previousSessionFilterId = _selectedSessionFilter?.UserId;
            var hadSessionSelection = _selectedSessionFilter != null;

            // سجل الورديات: «الكل» أولاً ثم الموظفون وحساب مدير النظام — نفس خيارات الملخص
            var sessionFilters = new List<UserFilterOption> { new UserFilterOption { UserId = -1, DisplayName = "الكل" } };
            // The same option objects are shared by both pickers, so their open-shift notes match.
            sessionFilters.AddRange(filters);
            SessionEmployeeFilters = new ObservableCollection<UserFilterOption>(sessionFilters);
            // Restores the history choice by id, else falls back to the all option at the head of
            // the list.
            if (hadSessionSelection)
                _selectedSessionFilter = SessionEmployeeFilters.FirstOrDefault(f => f.UserId == previousSessionFilterId)
                                         ?? SessionEmployeeFilters.FirstOrDefault();
            else
                _selectedSessionFilter = SessionEmployeeFilters.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedSessionFilter));
            // The open-shift read above also clears the flag if it throws, so the filter setters
            // respond to changes again.
            _isLoadingFilters = false;
        }

        /// <summary>الساعة المعتمدة لحساب أيام الوردية المفتوحة؛ الاختبارات تعيّنها إلى لحظة ثابتة.</summary>
        internal Func<DateTime> Now { get; set; } = () => DateTime.Now;

        // أسطر ملخص الوردية، يُعاد بناؤها عند كل تحميل
        private IReadOnlyList<ShiftLine> _shiftLines = Array.Empty<ShiftLine>();
        /// <summary>
        /// The period start shown in the summary header, set by ApplyPeriodStart.
        /// </summary>
        private string _periodStartLine = string.Empty;

        /// <summary>
        /// Takes a new generation number before awaiting, so only the newest call's results are
        /// applied.
        /// </summary>
        private async Task LoadSummaryAsync(int? targetUserId)
        {
            // كل استدعاء يحجز دوراً؛ الجواب المتأخّر عن دور أحدث لا يُطبَّق
            var gen = ++_summaryApplyGen;
            // Read on the UI thread once, so the summary, the drawer changes and the stored
            // _shownSummary all use the same cut-off even if the live clock moves.
            var upTo = CloseDateTime; // حدّ الفترة يُحسَب قبل الاستعلام
            // The summary's PeriodStart bounds the drawer change query, so both reads share one
            // scope and run one after the other.
            var (summary, drawerChanges) = await TreasuryDbAsync(async s =>
            {
                var result = await s.GetSessionSummaryAsync(targetUserId, upTo);
                return (result, await DrawerChangesOfAsync(s, targetUserId, upTo, result.PeriodStart));
            });
            // Example: a filter change starts call 6 while event reload 5 is still running. When 5
            // returns, the generation is 6, so its figures are discarded and 6's are kept.
            if (gen != _summaryApplyGen) return;

            // ما تعرضه الشاشة الآن: يستخدمه تفصيل القوائم
            _shownSummary = (targetUserId, upTo, summary);

            // The totals come from the server summary; RecalculateExpectedAmount runs only once
            // all of them, including adjustments, are set.
            TotalCashSales = summary.TotalCashSales;
            TotalCashReturns = summary.TotalCashReturns;
            TotalCustomerPayments = summary.TotalCustomerPayments;
            TotalExpenses = summary.TotalExpenses;
            TotalCashPurchases = summary.TotalCashPurchases;
            TotalCashPurchaseReturns = summary.TotalCashPurchaseReturns;
            TotalCashOldDebts = summary.TotalCashOldDebts;
            TotalSupplierPayments = summary.TotalSupplierPayments;
            TotalDrawerAdjustments = summary.TotalDrawerAdjustments;
            // Updates the drawer badge and list before the expected amount is recomputed.
            ApplyDrawerChanges(drawerChanges);
            RecalculateExpectedAmount();

            // Used later to reject close times at or before the start and to count open days;
            // MinValue means there is no earlier close.
            _sessionStartDateTime = summary.PeriodStart;
            ApplyPeriodStart(summary.PeriodStart);

            // A MinValue start means the period runs from the beginning of all data, so there is
            // no time to show.
            if (summary.PeriodStart == DateTime.MinValue)
            {
                PeriodStartText = "منذ بداية النظام";
                PeriodStartDate = "بداية النظام";
                PeriodStartTime = "";
                IsPeriodFromBeginning = true;
            }
            else
            {
                // The hh format is twelve-hour, so the half of the day is appended from the hour.
                // Example: 13:05 shows as 01:05 with the evening suffix.
                var suffix = summary.PeriodStart.Hour >= 12 ? "م" : "ص";
                PeriodStartText = summary.PeriodStart.ToString("yyyy/MM/dd") + " - " + summary.PeriodStart.ToString("hh:mm") + " " + suffix;
                PeriodStartDate = summary.PeriodStart.ToString("yyyy/MM/dd");
                PeriodStartTime = summary.PeriodStart.ToString("hh:mm") + " " + suffix;
                IsPeriodFromBeginning = false;
            }
        }

        /// <summary>
        /// A different target invalidates everything entered for the previous one: last closed
        /// session, counted cash, notes and any custom close time.
        /// </summary>
        private async Task OnFilterChangedAsync()
        {
            _lastClosedSession = null;
            OnPropertyChanged(nameof(HasLastClosedSession));
            IsLoading = true;
            StatusMessage = "";
            IsStatusError = false;
            ActualAmountText = "";
            SessionNotes = "";
            ResetCloseDateTime();
            try
            {
                // العهدة المعروضة عهدة الموظف المختار
                await LoadDrawerFloatForUserAsync(TargetUserId);
                await LoadSummaryAsync(TargetUserId);
                // Re-runs the history filter on already loaded sessions; no history is fetched
                // again.
                ApplySessionDateFilter();
            }
            catch (Exception ex)
            {
                StatusMessage = "خطأ في تحميل البيانات: " + ex.Message;
                IsStatusError = true;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Appends a stopped-account label to the username; used for inactive employees who still
        /// hold open cash.
        /// </summary>
        internal static string StoppedEmployeeName(string name) => name + " — حسابه موقوف";

        /// <summary>
        /// One server read returns each user's last close time; every option gets a note from that
        /// time, and users with no close record get none.
        /// </summary>
        private async Task MarkOpenShiftsAsync(IEnumerable<UserFilterOption> filters)
        {
            var lastByUser = await TreasuryDbAsync(s => s.GetLastCloseByUserAsync());
            foreach (var f in filters)
            {
                // Item1 is the user id, which is null for the system admin option, and Item2 is
                // the last close time; the first match wins.
                var last = lastByUser.Where(l => l.Item1 == f.UserId)
                    .Select(l => (DateTime?)l.Item2).FirstOrDefault();
                // Example: a last close 3.5 days ago gives 3 whole days and an open-since note;
                // under one day leaves the note empty.
                var days = last.HasValue ? OpenDays(last.Value) : 0;
                f.OpenNote = days >= 1 ? OpenSinceText(days) : string.Empty;
            }
        }

        /// <summary>
        /// The flag is set around the three assignments so the setters neither mark an edit nor
        /// reload. The edited flag is cleared after them, and CloseDateTime is raised once at the
        /// end.
        /// </summary>
        private void ResetCloseDateTime()
        {
            _isResettingDateTime = true;
            // The date, time and period are reset to the current day and time, so a later edit
            // starts from now.
            CloseDateValue = DateTime.Today;
            CloseTimeText = DateTime.Now.ToString("hh:mm");
            CloseTimePeriod = DateTime.Now.Hour >= 12 ? "مساءً" : "صباحاً";
            _isResettingDateTime = false;
            _closeTimeEditedByUser = false;
            OnPropertyChanged(nameof(CloseDateTime));
        }

        /// <summary>
        /// Skips quietly while the typed text does not parse, so a partly typed time starts no
        /// reload.
        /// </summary>
        private async Task OnCloseDateTimeChangedAsync()
        {
            if (!TimeSpan.TryParse(_closeTimeText, out _)) return;
            // Rejects a close time at or before the period start before any query; with no earlier
            // close there is no lower bound.
            if (_sessionStartDateTime != DateTime.MinValue && CloseDateTime <= _sessionStartDateTime)
            {
                StatusMessage = "لا يمكن تحديد وقت إغلاق قبل بداية الوردية";
                IsStatusError = true;
                return;
            }

            IsLoading = true;
            StatusMessage = "";
            IsStatusError = false;
            try
            {
                await LoadSummaryAsync(TargetUserId);
            }
            catch (Exception ex)
            {
                StatusMessage = "خطأ في تحميل البيانات: " + ex.Message;
                IsStatusError = true;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// إغلاق الوردية بعد التحقق من المدخلات وتأكيد المستخدم، ثم إعادة تحميل الشاشة.
        /// </summary>
        private async Task CloseSessionAsync()
        {
            // Blocks a second close while one is running, in addition to the command's CanExecute.
            if (_isClosing) return;

            // Blank float text is allowed and counts as zero, but non-blank text must parse.
            if (!string.IsNullOrWhiteSpace(DrawerFloatText) && !MoneyInput.TryParse(DrawerFloatText, out _))
            {
                StatusMessage = "قيمة عهدة الصرف غير صحيحة";
                IsStatusError = true;
                return;
            }
            // Parsed float text can still be negative, so this check is separate from the parse
            // check.
            if (DrawerFloatValue < 0)
            {
                StatusMessage = "عهدة الصرف يجب أن تكون صفر أو أكثر";
                IsStatusError = true;
                return;
            }

            // النص الفارغ لا يُقبل كصفر صامت
            if (string.IsNullOrWhiteSpace(ActualAmountText))
            {
                StatusMessage = "يرجى إدخال المبلغ المستلم";
                IsStatusError = true;
                return;
            }
            // Parses the counted cash separately from the live difference, which counts bad input
            // as zero, so unparseable text never closes a shift.
            if (!MoneyInput.TryParse(ActualAmountText, out var actualAmount))
            {
                StatusMessage = "المبلغ المدخل غير صحيح";
                IsStatusError = true;
                return;
            }

            // Time text is validated only after a user edit; an unedited close time is always the
            // live clock.
            if (_closeTimeEditedByUser
                && ShiftCloseTimeRule.ChosenMinute(_closeDateValue, _closeTimeText, _closeTimePeriod) == null)
            {
                StatusMessage = "صيغة الوقت غير صحيحة (استخدم hh:mm بنظام 12 ساعة)";
                IsStatusError = true;
                return;
            }

            // A first reading of the close time, used for the start check and the confirmation
            // text.
            var closeAt = CloseDateTime;
            if (_sessionStartDateTime != DateTime.MinValue && closeAt <= _sessionStartDateTime)
            {
                StatusMessage = "لا يمكن إغلاق الوردية بوقت قبل بدايتها";
                IsStatusError = true;
                return;
            }

            // The same rule as TargetUserId, captured now because the selection could change
            // during the awaits below.
            int? targetUserId = IsAdmin ? _selectedFilter?.UserId : App.CurrentUser?.Id;

            var drawerFloat = DrawerFloatValue;
            var notes = SessionNotes;
            // A MinValue start is sent as null; together with the float and notes it is captured
            // before any await.
            DateTime? expectedLastClose = _sessionStartDateTime == DateTime.MinValue ? null : _sessionStartDateTime;

            var confirmMessage = BuildCloseConfirmMessage(closeAt, actualAmount);

            // Set before the first await so the command is disabled and data-change reloads stop
            // until finally.
            _isClosing = true;
            CommandManager.InvalidateRequerySuggested();
            try
            {
                // تحذير فجوة الساعة بين الأجهزة يُضاف إلى رسالة التأكيد
                var clockWarning = await TreasuryDbAsync(s => s.GetClockGapWarningAsync());
                // The clock warning, when present, is appended to the confirmation text so the
                // user sees it before confirming.
                if (clockWarning != null) confirmMessage += "\n\n" + clockWarning;
                // Cancelling returns from inside try, so finally still clears the closing flag.
                if (!DialogHelper.ConfirmDestructive(confirmMessage, "إغلاق الوردية", "إغلاق الوردية"))
                    return;

                IsLoading = true;
                // Reads the clock again after the dialog, so an unedited close uses the moment of
                // confirmation rather than when the button was pressed.
                var closeAtNow = CloseDateTime; // الساعة الحيّة تُقرأ من جديد إن لم يُعدَّل الوقت
                var result = await TreasuryDbAsync(s => s.CloseSessionAsync(targetUserId, actualAmount, notes, closeAtNow, drawerFloat, expectedLastClose));
                StatusMessage = result.Message;
                IsStatusError = !result.Success;
                // LoadDataAsync clears StatusMessage, so the success text is set again after it.
                // RememberLastClosed runs last so it finds the new session in the reloaded
                // history.
                if (result.Success)
                {
                    ActualAmountText = "";
                    SessionNotes = "";
                    IsCustomCloseTimeOpen = false;
                    _cashCount = null;
                    await LoadDataAsync();
                    StatusMessage = result.Message;
                    IsStatusError = false;
                    RememberLastClosed(targetUserId);
                }
                else if (ShiftCloseTimeRule.IsAlreadyClosed(result.Message))
                {
                    // إغلاق متزامن من جهاز آخر سبق هذا الطلب — يعاد تحميل الصورة الحقيقية
                    await LoadDataAsync();
                    // After the reload the service's message is shown again as an error. Other
                    // failures keep their message without reloading.
                    StatusMessage = result.Message;
                    IsStatusError = true;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "تعذّر إغلاق الوردية: " + ex.Message;
                IsStatusError = true;
            }
            finally
            {
                // Always clears the closing flag and re-queries commands, whether the close
                // succeeded, was cancelled or threw.
                _isClosing = false;
                IsLoading = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Lists the target, start, close time and counted amount; the result line is added only
        /// when differences are shown and DifferenceText is not empty.
        /// </summary>
        private string BuildCloseConfirmMessage(DateTime closeAt, decimal actualAmount)
        {
            string Fmt(DateTime d) => d.ToString("yyyy/MM/dd hh:mm") + (d.Hour >= 12 ? " م" : " ص");
            // Admins see the selected option's name, or the system admin label when none is
            // selected; others see their own username.
            var who = IsAdmin ? (_selectedFilter?.DisplayName ?? "مدير النظام") : (App.CurrentUser?.Username ?? "");
            var start = _sessionStartDateTime == DateTime.MinValue
                ? "بداية النظام"
                : Fmt(_sessionStartDateTime);
            var message = $"إغلاق وردية «{who}»\nمن {start}\nإلى {Fmt(closeAt)}\n\nالمبلغ المستلم: {actualAmount:N2} د.ل";
            if (ShowDifference && !string.IsNullOrWhiteSpace(DifferenceText))
                message += "\nالنتيجة: " + DifferenceText;
            return message + "\n\nلا تُفتح الوردية بعد إغلاقها.";
        }

        /// <summary>
        /// Nothing is shown when preparation returns null, which happens when the list is empty and
        /// an info message was shown instead.
        /// </summary>
        private async Task ShowDetailsDialogAsync(DetailKind kind)
        {
            try
            {
                var win = await PrepareDetailsDialogAsync(kind);
                if (win == null) return;
                // The dialog is made a child of the main window and shown modally.
                win.Owner = Application.Current.MainWindow;
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("تعذّر تحميل التفاصيل: " + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// تحميل قائمة تفاصيل وتجهيز نافذتها.
        /// يُعاد null عند عدم وجود حركات (لا نافذة).
        /// </summary>
        internal async Task<Window?> PrepareDetailsDialogAsync(DetailKind kind) =>
            kind switch
            {
                DetailKind.CustomerPayments => await PrepareDetailsDialogAsync(
                    (s, uid, upTo, take) => s.GetSessionCustomerPaymentsAsync(uid, upTo, take),
                    m => m.TotalCustomerPayments,
                    l => CustomerPayments = l,
                    "لا توجد سدادات في هذه الوردية",
                    l => new CustomerPaymentsDialog(l)),
                DetailKind.CashSales => await PrepareDetailsDialogAsync(
                    (s, uid, upTo, take) => s.GetSessionCashSalesAsync(uid, upTo, take),
                    m => m.TotalCashSales,
                    l => CashSales = l,
                    "لا توجد مبيعات نقدية في هذه الوردية",
                    l => new CashSalesDialog(l)),
                DetailKind.CashReturns => await PrepareDetailsDialogAsync(
                    (s, uid, upTo, take) => s.GetSessionCashReturnsAsync(uid, upTo, take),
                    m => m.TotalCashReturns,
                    l => CashReturns = l,
                    "لا توجد مرتجعات نقدية في هذه الوردية",
                    l => new CashReturnsDialog(l)),
                DetailKind.Expenses => await PrepareDetailsDialogAsync(
                    (s, uid, upTo, take) => s.GetSessionExpensesAsync(uid, upTo, take),
                    m => m.TotalExpenses,
                    l => SessionExpenses = l,
                    "لا توجد مصروفات في هذه الوردية",
                    l => new ExpensesDialog(l)),
                DetailKind.CashPurchases => await PrepareDetailsDialogAsync(
                    (s, uid, upTo, take) => s.GetSessionCashPurchasesAsync(uid, upTo, take),
                    m => m.TotalCashPurchases,
                    l => CashPurchases = l,
                    "لا توجد مشتريات نقدية في هذه الوردية",
                    l => new CashPurchasesDialog(l)),
                DetailKind.CashPurchaseReturns => await PrepareDetailsDialogAsync(
                    (s, uid, upTo, take) => s.GetSessionCashPurchaseReturnsAsync(uid, upTo, take),
                    m => m.TotalCashPurchaseReturns,
                    l => CashPurchaseReturns = l,
                    "لا توجد مرتجعات مشتريات في هذه الوردية",
                    l => new CashPurchaseReturnsDialog(l)),
                DetailKind.CashOldDebts => await PrepareDetailsDialogAsync(
                    (s, uid, upTo, take) => s.GetSessionCashOldDebtsAsync(uid, upTo, take),
                    m => m.TotalCashOldDebts,
                    l => CashOldDebts = l,
                    "لا توجد ديون قديمة نقدية في هذه الوردية",
                    l => new CashOldDebtsDialog(l)),
                DetailKind.SupplierPayments => await PrepareDetailsDialogAsync(
                    (s, uid, upTo, take) => s.GetSessionSupplierPaymentsAsync(uid, upTo, take),
                    m => m.TotalSupplierPayments,
                    l => SupplierPayments = l,
                    "لا توجد سدادات موردين نقدية في هذه الوردية",
                    l => new SupplierPaymentsDialog(l)),
                _ => throw new ArgumentOutOfRangeException(nameof(kind))
            };

        // حجم الصفحة لتفاصيل الوردية — الاختبارات تضبطه
        internal static int? DetailsPageSizeForTest;

        /// <summary>
        /// Reuses the cut-off and summary on screen when they belong to the same user, so the list
        /// matches the displayed totals; otherwise the current CloseDateTime is used.
        /// </summary>
        private async Task<Window?> PrepareDetailsDialogAsync<T>(
            Func<ITreasuryService, int?, DateTime, int, Task<List<T>>> load,
            Func<SessionSummary, decimal> shiftTotal, Action<ObservableCollection<T>> keep,
            string emptyMessage, Func<ObservableCollection<T>, Window> createDialog)
        {
            var uid = TargetUserId;
            var shown = _shownSummary.HasValue && _shownSummary.Value.userId == uid ? _shownSummary : null;
            var upTo = shown?.upTo ?? CloseDateTime;
            // Default page of 500 rows; tests can set a smaller size.
            var page = DetailsPageSizeForTest ?? 500;
            var (items, knownTotal) = await TreasuryDbAsync(async s =>
            {
                // Asks for one row more than a page to detect overflow. Example: 501 rows come
                // back, the list is cut to 500, and the full shift total is passed along so the
                // dialog can show 500 of that total.
                var fetched = await load(s, uid, upTo, page + 1);
                if (fetched.Count <= page) return (fetched, (decimal?)null);
                fetched.RemoveRange(page, fetched.Count - page);
                // مجموع الورديّة: من الملخص المعروض إن وُجد، وإلا من الخادم
                var measured = shown?.summary ?? await s.GetSessionSummaryAsync(uid, upTo);
                return (fetched, (decimal?)shiftTotal(measured));
            });

            var list = new ObservableCollection<T>(items);
            // The list is stored even when empty, so the detail collection always reflects the
            // last request.
            keep(list);
            if (list.Count == 0)
            {
                DialogHelper.ShowInfo(emptyMessage, "معلومات");
                return null;
            }
            var win = createDialog(list);
            // Only dialogs that implement ITreasuryDetailsDialog receive the full total; it is
            // passed only when the list was cut.
            if (knownTotal != null && win is ITreasuryDetailsDialog details)
                details.ShowShiftTotal(knownTotal.Value, list.Count);
            return win;
        }

        private async Task EditSessionAsync(CashRegisterSession session)
        {
            try
            {
                // The edit dialog is modal; nothing is saved unless it returns true.
                var dlg = new SessionEditDialog(session) { Owner = Application.Current.MainWindow };
                if (dlg.ShowDialog() == true)
                {
                    // The id, amount and notes are copied before the off-thread update, as
                    // InScopeAsync requires.
                    var sessionId = session.Id;
                    var actual = dlg.ActualAmount;
                    var notes = dlg.Notes;
                    var result = await TreasuryDbAsync(s => s.UpdateSessionAsync(sessionId, actual, notes));
                    if (result.Success)
                    {
                        DialogHelper.ShowSuccess(result.Message, "نجح");
                        // إعادة تحميل سجل الورديات بعد التعديل
                        if (IsAdmin)
                        {
                            var sessions = await TreasuryDbAsync(s => s.GetAllSessionsAsync());
                            _allSessions = await WithLateMarksAsync(sessions);
                        }
                        else
                        {
                            var myId = App.CurrentUser!.Id;
                            var sessions = await TreasuryDbAsync(s => s.GetSessionsByUserAsync(myId));
                            _allSessions = await WithLateMarksAsync(sessions);
                        }
                        ApplySessionDateFilter();
                    }
                    else
                    {
                        DialogHelper.ShowError(result.Message, "خطأ");
                    }
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ غير متوقع: " + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// The net of old changes that touched saved movements in this period; it enters the
        /// expected amount with its sign and adds a summary line when it is not zero.
        /// </summary>
        private decimal _totalDrawerAdjustments;
        public decimal TotalDrawerAdjustments { get => _totalDrawerAdjustments; set => SetProperty(ref _totalDrawerAdjustments, value); }

        /// <summary>
        /// Never null: an empty array until a summary load or reset supplies rows.
        /// </summary>
        private IReadOnlyList<DrawerAdjustment> _drawerChanges = Array.Empty<DrawerAdjustment>();
        /// <summary>
        /// Kept in a field so the same delegate instance is the one attached to
        /// ChangeReadStore.Changed.
        /// </summary>
        private Action? _onChangesRead;

        /// <summary>تعديلات الدرج التي طالت حركات محفوظة في الوردية.</summary>
        internal IReadOnlyList<DrawerAdjustment> DrawerChanges => _drawerChanges;
        /// <summary>
        /// Raised by ApplyDrawerChanges whenever the list is replaced.
        /// </summary>
        public bool HasDrawerChanges => _drawerChanges.Count > 0;

        /// <summary>شارة تعديلات الدرج.</summary>
        public ChangeLogBadge DrawerBadge { get; private set; }

        /// <summary>شارة تعديلات الورديات المغلقة.</summary>
        public ChangeLogBadge SessionsBadge { get; private set; }

        /// <summary>
        /// Assigned once in InitDrawerCommands during construction.
        /// </summary>
        public ICommand ShowDrawerChangesCommand { get; private set; }
        public ICommand ShowSessionChangesCommand { get; private set; }
        public ICommand ShowSessionsLogCommand { get; private set; }

        /// <summary>
        /// Builds the commands, then the badges that wrap them, then subscribes to read-state
        /// changes.
        /// </summary>
        private void InitDrawerCommands()
        {
            ShowDrawerChangesCommand = new RelayCommand(ShowDrawerChanges);
            ShowSessionChangesCommand = new RelayCommand(async p =>
            {
                if (p is CashRegisterSession s) await ShowSessionChangesAsync(s.Id);
            });
            ShowSessionsLogCommand = new RelayCommand(async () => await ShowSessionsLogAsync());
            DrawerBadge = new ChangeLogBadge(ShowDrawerChangesCommand);
            SessionsBadge = new ChangeLogBadge(ShowSessionsLogCommand);
            // قراءة التعديلات تُحدِّث شارات الورديات فوراً
            _onChangesRead = RefreshChips;
            // When a change is marked as read elsewhere, the chips on history rows refresh their
            // unread state.
            ChangeReadStore.Changed += _onChangesRead;
        }

        /// <summary>تعديلات الدرج — قراءة تشخيصية فلا يسقط تحميل الملخص لو تعذّرت.</summary>
        private static async Task<List<DrawerAdjustment>> DrawerChangesOfAsync(
            ITreasuryService service, int? targetUserId, DateTime upTo, DateTime periodStart)
        {
            // Reads at most 500 drawer changes from the period start. A failure is logged and
            // returns an empty list, so the summary still loads; a failing log call is swallowed
            // too.
            try
            {
                return await service.GetSessionDrawerChangesAsync(targetUserId, upTo, 500, periodStart);
            }
            catch (Exception ex)
            {
                try { AppLog.Warn("Treasury", "تعذّرت قراءة سجلّ تغييرات الدرج — الزرّ لا يُعرض", ex); }
                catch { }
                return new List<DrawerAdjustment>();
            }
        }

        /// <summary>
        /// Each change becomes a key of kind 'R' with its id and time; the badge is also told
        /// whether the summary is shown.
        /// </summary>
        private void ApplyDrawerChanges(IReadOnlyList<DrawerAdjustment> rows)
        {
            _drawerChanges = rows;
            OnPropertyChanged(nameof(HasDrawerChanges));
            DrawerBadge.Set(rows.Select(r => new ChangeKey('R', r.Id, r.CreatedAt)).ToList(), ShowSessionSummary);
        }

        /// <summary>
        /// Opens nothing when there are no changes or the summary is hidden.
        /// </summary>
        private void ShowDrawerChanges()
        {
            // عند إخفاء ملخص الوردية لا يُفتح السجل
            if (_drawerChanges.Count == 0 || !ShowSessionSummary) return;
            // Each change becomes a card, and the footer is built from the same list and the total
            // adjustment figure.
            ShowDialog(new DocumentChangesDialog(DrawerLogTitle, _drawerChanges.Select(DrawerRules.ToCard).ToList(),
                detail: false, footer: DrawerRules.NinthLineFooter(_drawerChanges, TotalDrawerAdjustments)));
        }

        /// <summary>
        /// Titles for the drawer and history change dialogs.
        /// </summary>
        public const string DrawerLogTitle = "سجل التغييرات — الخزينة";
        public const string SessionsLogTitle = "سجل التغييرات — سجل الورديات";

        /// <summary>
        /// شارات الورديات المغلقة من قراءة واحدة؛ تعذّر القراءة يترك السجل بلا شارات.
        /// </summary>
        private async Task<List<CashRegisterSession>> WithLateMarksAsync(List<CashRegisterSession> sessions)
        {
            // One batch read covers all sessions, and an empty history makes no call. A failed
            // read is logged and leaves no marks, and the result replaces _lateMarks whole.
            var marks = new Dictionary<int, LateChangeMark>();
            if (sessions.Count > 0)
            {
                try
                {
                    var ids = sessions.Select(s => s.Id).ToList();
                    marks = await TreasuryDbAsync(s => s.GetLateChangeMarksAsync(ids));
                }
                catch (Exception ex) { try { AppLog.Warn("Treasury", "تعذّرت قراءة شارات الورديات — السجلّ بلا شارات", ex); } catch { } }
            }
            _lateMarks = marks;
            // Chips are set on the same session objects, which are returned so callers can store
            // them in _allSessions.
            foreach (var s in sessions) ApplyChip(s);
            return sessions;
        }

        /// <summary>شريحة التعديلات المتأخرة على الوردية.</summary>
        private void ApplyChip(CashRegisterSession session)
        {
            // A chip is shown only for a mark with a positive total. It is flagged as new while
            // any of its keys is unread in ChangeReadStore.
            var marked = _lateMarks.TryGetValue(session.Id, out var mark) && mark.Total > 0;
            session.LateChip = marked
                ? DrawerRules.LateChip(mark) : null;
            session.LateChipIsNew = marked && ChangeReadStore.CountUnread(mark.Keys) > 0;
        }

        /// <summary>
        /// Only sessions that already have a chip are updated, since marking changes as read can
        /// only change the new flag.
        /// </summary>
        private void RefreshChips()
        {
            foreach (var s in _allSessions)
                if (s.LateChip != null) ApplyChip(s);
        }

        /// <summary>
        /// ورديات الموظف المختار في فلتر السجل (-1 = الكل، null = مدير النظام).
        /// </summary>
        private IEnumerable<CashRegisterSession> SessionsOfEmployeeFilter()
        {
            // No selection means every session; a null id means sessions without a user (the
            // system admin account); -1 also means every session; any other id selects that user's
            // sessions.
            if (_selectedSessionFilter == null) return _allSessions;
            if (!_selectedSessionFilter.UserId.HasValue)
                return _allSessions.Where(s => !s.UserId.HasValue);
            var userId = _selectedSessionFilter.UserId.Value;
            return userId == -1 ? _allSessions : _allSessions.Where(s => s.UserId == userId);
        }

        private void RefreshSessionsBadge()
        {
            // Non-admins always get an empty sessions badge.
            if (!IsAdmin)
            {
                SessionsBadge.Set(Array.Empty<ChangeKey>(), true);
                return;
            }
            // Gathers the mark keys of every session matching the employee filter; sessions
            // without a mark add none.
            var keys = SessionsOfEmployeeFilter().SelectMany(s =>
                _lateMarks.TryGetValue(s.Id, out var mark) ? mark.Keys : Array.Empty<ChangeKey>()).ToList();
            SessionsBadge.Set(keys, true);
        }

        private Dictionary<int, LateChangeMark> _lateMarks = new();

        /// <summary>
        /// Drops all marks and empties the badge; used when the user switches.
        /// </summary>
        private void ClearSessionMarks()
        {
            _lateMarks = new Dictionary<int, LateChangeMark>();
            SessionsBadge.Set(Array.Empty<ChangeKey>(), true);
        }

        /// <summary>
        /// Admin only. The badge keys, an unread test and a limit of 300 go to
        /// ChangeLogRules.PickForWindow; nothing opens when it returns no keys.
        /// </summary>
        private async Task ShowSessionsLogAsync()
        {
            if (!IsAdmin) return;
            try
            {
                var keys = ChangeLogRules.PickForWindow(SessionsBadge.Keys,
                    k => !ChangeReadStore.IsRead(k), 300);
                if (keys.Count == 0) return;
                var cards = await TreasuryDbAsync(s => s.GetSessionChangeCardsAsync(keys));
                ShowDialog(new DocumentChangesDialog(SessionsLogTitle, cards, detail: false));
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("تعذّر فتح سجل التغييرات: " + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// Skipped while the summary is hidden. It also does nothing when the session cannot be
        /// found or has no late changes.
        /// </summary>
        private async Task ShowSessionChangesAsync(int sessionId)
        {
            if (!ShowSessionSummary) return;
            try
            {
                var closed = await LoadClosedSessionAsync(sessionId);
                if (closed == null || closed.LateCount == 0) return;
                ShowDialog(ClosedSessionViewModel.LateChangesDialog(closed));
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("تعذّر فتح سجل التغييرات: " + ex.Message, "خطأ");
            }
        }

        // ===== ورقة العد، طباعة الورديات المغلقة وفتحها =====

        public ICommand OpenCashCountCommand { get; private set; } = null!;
        /// <summary>
        /// Assigned in InitProposalCommands during construction, so the null-forgiving start values
        /// are never left in place.
        /// </summary>
        public ICommand PrintLastClosedSessionCommand { get; private set; } = null!;
        public ICommand PrintSessionCommand { get; private set; } = null!;
        public ICommand OpenClosedSessionCommand { get; private set; } = null!;

        /// <summary>
        /// Print-last-closed does nothing until RememberLastClosed has found a session; the row
        /// commands ignore parameters that are not sessions.
        /// </summary>
        private void InitProposalCommands()
        {
            OpenCashCountCommand = new RelayCommand(OpenCashCount);
            PrintLastClosedSessionCommand = new RelayCommand(async () =>
            {
                if (_lastClosedSession != null) await PrintSessionAsync(_lastClosedSession.Id);
            });
            PrintSessionCommand = new RelayCommand(async p =>
            {
                if (p is CashRegisterSession s) await PrintSessionAsync(s.Id);
            });
            OpenClosedSessionCommand = new RelayCommand(async p =>
            {
                if (p is CashRegisterSession s) await OpenClosedSessionAsync(s.Id);
            });
        }

        /// <summary>يفتح نافذة حوار مملوكة للنافذة الرئيسية.</summary>
        private static bool? ShowDialog(Window dialog)
        {
            // When tests set the override, the window is passed to it and not shown, and the
            // result is null.
            if (DialogOverride != null) { DialogOverride(dialog); return null; }
            dialog.Owner = Application.Current?.MainWindow;
            return dialog.ShowDialog();
        }

        /// <summary>
        /// بديل عرض النوافذ في الاختبارات.
        /// </summary>
        internal static Action<Window>? DialogOverride;

        /// <summary>
        /// Replaced whole by RefreshShiftLines, never changed in place.
        /// </summary>
        public IReadOnlyList<ShiftLine> ShiftLines => _shiftLines;

        private void RefreshShiftLines()
        {
            // The first three lines add to the drawer and the rest subtract, the same signs as in
            // RecalculateExpectedAmount.
            _shiftLines = new[]
            {
                new ShiftLine("مبيعات نقدية", TotalCashSales, true, ShowCashSalesDialogCommand),
                new ShiftLine("سدادات الزبائن", TotalCustomerPayments, true, ShowPaymentDetailsDialogCommand),
                new ShiftLine("مرتجعات مشتريات", TotalCashPurchaseReturns, true, ShowCashPurchaseReturnsDialogCommand),
                new ShiftLine("مرتجعات نقدية", TotalCashReturns, false, ShowCashReturnsDialogCommand),
                new ShiftLine("مصروفات نقدية", TotalExpenses, false, ShowExpensesDialogCommand),
                new ShiftLine("مشتريات نقدية", TotalCashPurchases, false, ShowCashPurchasesDialogCommand),
                new ShiftLine("سدادات الموردين", TotalSupplierPayments, false, ShowSupplierPaymentsDialogCommand),
                new ShiftLine("ديون قديمة نقدية", TotalCashOldDebts, false, ShowCashOldDebtsDialogCommand)
            };
            // Adjustments get a line only when not zero, shown as an amount with a sign flag.
            // Example: -20 shows 20 with the flag false, meaning it is subtracted.
            if (TotalDrawerAdjustments != 0)
                _shiftLines = _shiftLines.Append(new ShiftLine("تعديلات قديمة", Math.Abs(TotalDrawerAdjustments),
                    TotalDrawerAdjustments > 0, ShowDrawerChangesCommand)).ToList();
            OnPropertyChanged(nameof(ShiftLines));
        }

        /// <summary>
        /// When the summary block is hidden, the float and expected amount are shown on their own;
        /// the expected amount also needs its own flag.
        /// </summary>
        public bool ShowStandaloneFloat => !ShowSessionSummary;
        public bool ShowStandaloneExpected => !ShowSessionSummary && ShowExpectedAmount;

        /// <summary>
        /// Set only through ApplyPeriodStart.
        /// </summary>
        public string PeriodStartLine
        {
            get => _periodStartLine;
            private set => SetProperty(ref _periodStartLine, value);
        }

        /// <summary>
        /// Based on the period start; a start of MinValue always gives no open days.
        /// </summary>
        public bool HasOpenDays => OpenDays(_sessionStartDateTime) >= 1;
        public string OpenDaysText => HasOpenDays ? OpenSinceText(OpenDays(_sessionStartDateTime)) : string.Empty;

        /// <summary>
        /// Whole days, rounded down, between the period start and Now. Example: a start 36 hours
        /// ago gives 1.5 days, so 1. Tests can replace Now.
        /// </summary>
        private int OpenDays(DateTime start) =>
            start == DateTime.MinValue ? 0 : (int)Math.Floor((Now() - start).TotalDays);

        /// <summary>
        /// Chooses the Arabic count form: one, two, three to ten, and over ten. Callers only pass 1
        /// or more.
        /// </summary>
        internal static string OpenSinceText(int days)
        {
            string count;
            if (days == 1) count = "يومٍ واحد";
            else if (days == 2) count = "يومين";
            else if (days > 10) count = $"{days} يوماً";
            else count = $"{days} أيام";
            return "مفتوحة منذ " + count;
        }

        /// <summary>
        /// Sets the header text and raises the open-day properties, which depend on
        /// _sessionStartDateTime being set first.
        /// </summary>
        private void ApplyPeriodStart(DateTime start)
        {
            PeriodStartLine = start == DateTime.MinValue
                ? "بداية النظام"
                : $"{start:yyyy/MM/dd} الساعة {start:hh:mm} {(start.Hour >= 12 ? "م" : "ص")}";
            OnPropertyChanged(nameof(HasOpenDays));
            OnPropertyChanged(nameof(OpenDaysText));
        }

        /// <summary>
        /// Controls the collapsible custom close time panel.
        /// </summary>
        private bool _isCustomCloseTimeOpen;
        /// <summary>توقيت إغلاق مخصّص قابل للطي</summary>
        public bool IsCustomCloseTimeOpen
        {
            get => _isCustomCloseTimeOpen;
            set
            {
                // Unchanged values return early so the reset below runs only on a real collapse.
                if (!SetProperty(ref _isCustomCloseTimeOpen, value)) return;
                OnPropertyChanged(nameof(CustomCloseToggleText));
                // طيّ التوقيت المخصّص يعيد الوقت الحالي
                if (!value && _closeTimeEditedByUser)
                {
                    // Collapsing after an edit puts the clock back to live and reloads the summary
                    // up to now, without awaiting it.
                    ResetCloseDateTime();
                    _ = OnCloseDateTimeChangedAsync();
                }
            }
        }
        /// <summary>
        /// The label's arrow follows the panel's open state.
        /// </summary>
        public string CustomCloseToggleText => IsCustomCloseTimeOpen ? "إغلاق لوقتٍ سابق ▴" : "إغلاق لوقتٍ سابق ▾";

        // ورقة العد تبقى محفوظة حتى إغلاق الوردية
        internal CashCountViewModel CashCount => _cashCount ??= new CashCountViewModel();
        /// <summary>
        /// Created on first use and kept across dialog openings, so counted denominations stay
        /// until a successful close, a user switch or a test reset.
        /// </summary>
        private CashCountViewModel? _cashCount;

        /// <summary>
        /// Lets tests start from a fresh count sheet.
        /// </summary>
        internal void ResetCashCountForTest() => _cashCount = null;

        /// <summary>
        /// The count total goes to the counted cash field only when the dialog reports Accepted.
        /// </summary>
        private void OpenCashCount()
        {
            var win = new CashCountDialog(CashCount);
            ShowDialog(win);
            if (win.Accepted) ActualAmountText = CashCount.TotalText;
        }

        /// <summary>«استخدام هذا المجموع» من ورقة العد.</summary>
        internal void UseCashCount()
        {
            // Copies the sheet total as text, so it goes through the same parsing and difference
            // updates as typed input.
            ActualAmountText = CashCount.TotalText;
        }

        // آخر وردية مغلقة — لزر الطباعة
        private CashRegisterSession? _lastClosedSession;
        /// <summary>
        /// Bound to the print-last-closed button's visibility.
        /// </summary>
        public bool HasLastClosedSession => _lastClosedSession != null;

        /// <summary>
        /// Picks the newest session by PeriodEnd for the user just closed, from the reloaded
        /// history; a null id matches sessions without a user. It stays null when none match.
        /// </summary>
        private void RememberLastClosed(int? userId)
        {
            _lastClosedSession = _allSessions.Where(s => s.UserId == userId).OrderByDescending(s => s.PeriodEnd).FirstOrDefault();
            OnPropertyChanged(nameof(HasLastClosedSession));
        }

        /// <summary>ملخص الورديّة المغلقة من الخادم.</summary>
        internal Task<ClosedSessionSummary?> LoadClosedSessionAsync(int sessionId) =>
            TreasuryDbAsync(s => s.GetClosedSessionSummaryAsync(sessionId));

        /// <summary>
        /// A missing session shows an error; otherwise the preview dialog receives the summary and
        /// whether differences may be shown.
        /// </summary>
        private async Task PrintSessionAsync(int sessionId)
        {
            try
            {
                var summary = await LoadClosedSessionAsync(sessionId);
                if (summary == null) { DialogHelper.ShowError("لم تُعثر على الوردية", "خطأ"); return; }
                var dlg = new InvoicePrintPreviewDialog();
                dlg.LoadSessionReport(summary, ShowDifference);
                ShowDialog(dlg);
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("تعذّر تجهيز تقرير الوردية: " + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// The dialog gets the summary, both display flags, the injected service and a print
        /// callback that starts PrintSessionAsync without awaiting it.
        /// </summary>
        private async Task OpenClosedSessionAsync(int sessionId)
        {
            try
            {
                var summary = await LoadClosedSessionAsync(sessionId);
                if (summary == null) { DialogHelper.ShowError("لم تُعثر على الوردية", "خطأ"); return; }
                var dlg = new ClosedSessionDialog(new ClosedSessionViewModel(
                    summary, ShowSessionSummary, ShowDifference, _treasuryService, () => _ = PrintSessionAsync(sessionId)));
                ShowDialog(dlg);
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("تعذّر فتح الوردية: " + ex.Message, "خطأ");
            }
        }
    }
}
