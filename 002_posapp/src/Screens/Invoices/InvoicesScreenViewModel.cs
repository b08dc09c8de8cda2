/*
 * Drives the invoices screen, which holds five tab view models and keeps them on one shared date
 * range and employee filter. A change to FromDate, ToDate or the selected employee cancels tab
 * loads. After a short debounce, RefreshEverythingAsync pushes the filter silently into every tab,
 * loads only the active tab, and recomputes the five header totals in parallel. Domain save and
 * delete events start a separate debounced refresh of the totals only, and only while the screen
 * is visible. A one-minute timer moves a range still on today to the new day, and settings plus a
 * branch check decide which tabs are shown.
 */
using pos_app.Models;
using pos_app.Screens.Invoices.SalesTab;
using pos_app.Screens.Invoices.PurchasesTab;
using pos_app.Screens.Invoices.DebtsTab;
using pos_app.Screens.Invoices.SoldProductsTab;
using pos_app.Screens.Invoices.TransfersTab;
using pos_app.Shared.Base;
using pos_app.Shared.Services;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace pos_app.Screens.Invoices;

/// <summary>
/// The five tab view models are injected and only coordinated here. Each keeps its own list, cache
/// and loading state, which this class drives through BaseInvoicesViewModel calls.
/// </summary>
public class InvoicesScreenViewModel : BaseViewModel
{
    private readonly IUserService _userService;
    /// <summary>
    /// Queried concurrently from the thread pool by RefreshAllTotalsAsync, one call per header
    /// total.
    /// </summary>
    private readonly IInvoiceTotalsService _totalsService;
    /// <summary>
    /// Used only when App.ServiceProvider is null. Otherwise TransfersNetOffUiAsync resolves a
    /// fresh instance per call.
    /// </summary>
    private readonly IStockTransferService _transfersService;

    // Tab subscreens
    public SalesTabViewModel SalesTabVM { get; }
    public PurchasesTabViewModel PurchasesTabVM { get; }
    public DebtsTabViewModel DebtsTabVM { get; }
    public SoldProductsTabViewModel SoldProductsTabVM { get; }
    /// <summary>
    /// The order Sales, Purchases, Debts, SoldProducts, Transfers is also the tab index order used
    /// by GetAllTabViewModels, _activeTabIndex and OnActiveTabChanged.
    /// </summary>
    public TransfersTabViewModel TransfersTabVM { get; }
    
    // Tab visibility
    private bool _showSalesTab = true;
    /// <summary>
    /// HasNoVisibleTabs depends on these five flags. The setters do not raise it;
    /// ApplyInvoicesSettings and RefreshTransfersTabAsync raise it after changing them.
    /// </summary>
    public bool ShowSalesTab
    {
        get => _showSalesTab;
        set => SetProperty(ref _showSalesTab, value);
    }

    private bool _showPurchasesTab = true;
    public bool ShowPurchasesTab
    {
        get => _showPurchasesTab;
        set => SetProperty(ref _showPurchasesTab, value);
    }

    private bool _showDebtsTab = true;
    public bool ShowDebtsTab
    {
        get => _showDebtsTab;
        set => SetProperty(ref _showDebtsTab, value);
    }

    private bool _showSoldProductsTab = true;
    public bool ShowSoldProductsTab
    {
        get => _showSoldProductsTab;
        set => SetProperty(ref _showSoldProductsTab, value);
    }

    /// <summary>
    /// Starts hidden and becomes visible only once TransfersTabRule.Visible allows it, from the
    /// settings and the cached branch flag.
    /// </summary>
    private bool _showTransfersTab = false;
    public bool ShowTransfersTab
    {
        get => _showTransfersTab;
        set => SetProperty(ref _showTransfersTab, value);
    }

    // Per-tab period totals (shown small in each tab header)
    private int _activeTabIndex;
    /// <summary>
    /// Created on the first date change and reused afterwards, so every date edit restarts the same
    /// 200 ms countdown.
    /// </summary>
    private DispatcherTimer? _dateDebounceTimer;
    /// <summary>
    /// Gates RefreshEverythingAsync so only one refresh loop runs at a time. A second caller sets
    /// _rerunRequested instead of starting a parallel pass.
    /// </summary>
    private bool _isRefreshing;
    private decimal _salesTabTotal;
    private decimal _purchasesTabTotal;
    private decimal _debtsTabTotal;
    private decimal _soldProductsTabTotal;
    private decimal _transfersTabTotal;
    /// <summary>
    /// Generation number of the latest header-totals cycle. Each RefreshAllTotalsAsync call
    /// increments it, and only the cycle still holding the current number writes the totals.
    /// </summary>
    private int _totalsGen;
    /// <summary>
    /// Set by a RefreshEverythingAsync call that arrives while a pass is running. The running loop
    /// clears it before each pass and repeats once if it was set again.
    /// </summary>
    private bool _rerunRequested;
    /// <summary>
    /// The five header totals are written together, and only at the end of a cycle that is still
    /// current, so headers never mix values from two filter states.
    /// </summary>
    public decimal SalesTabTotal
    {
        get => _salesTabTotal;
        set => SetProperty(ref _salesTabTotal, value);
    }

    public decimal PurchasesTabTotal
    {
        get => _purchasesTabTotal;
        set => SetProperty(ref _purchasesTabTotal, value);
    }

    public decimal DebtsTabTotal
    {
        get => _debtsTabTotal;
        set => SetProperty(ref _debtsTabTotal, value);
    }

    public decimal SoldProductsTabTotal
    {
        get => _soldProductsTabTotal;
        set => SetProperty(ref _soldProductsTabTotal, value);
    }

    public decimal TransfersTabTotal
    {
        get => _transfersTabTotal;
        set => SetProperty(ref _transfersTabTotal, value);
    }

    /// <summary>
    /// True when all invoice tabs are disabled (ShowXTab=false).
    /// Used by the View to show a prompt to open Settings.
    /// </summary>
    public bool HasNoVisibleTabs =>
        !ShowSalesTab && !ShowPurchasesTab && !ShowDebtsTab
        && !ShowSoldProductsTab && !ShowTransfersTab;

    // Latest-wins per refresh cycle: a newer cycle bumps _totalsGen, so an
    // older (possibly slower) in-flight cycle can never overwrite the
    // settled result. The five total queries are mutually independent
    // reads, so they are started together and awaited ONCE instead of
    // five serial awaits (the transfers total resolves its own scoped
    // service below).
    private async Task RefreshAllTotalsAsync()
    {
        // From, to and the employee id are captured before any await. All five queries then use
        // one filter snapshot, even if the user edits the dates while they run.
        var from = FromDate;
        var to = ToDate;
        int? uid = GetEmployeeFilterUserId();
        // For example, cycle A takes 1 and cycle B, started later, takes 2. If A finishes after B,
        // it sees 1 != 2 and discards its results.
        var gen = ++_totalsGen;
        // Each query is paired with the matching tab's own TotalAmount, which is used only if that
        // query throws.
        var salesTask = SafeTotalAsync(() => _totalsService.GetSalesNetTotalAsync(from, to, uid), () => SalesTabVM.TotalAmount, "Sales");
        var soldTask = SafeTotalAsync(() => _totalsService.GetSoldProductsNetTotalAsync(from, to, uid), () => SoldProductsTabVM.TotalAmount, "SoldProducts");
        var purchTask = SafeTotalAsync(() => _totalsService.GetPurchasesNetTotalAsync(from, to, uid), () => PurchasesTabVM.TotalAmount, "Purchases");
        var debtsTask = SafeTotalAsync(() => _totalsService.GetDebtsNetTotalAsync(from, to, uid), () => DebtsTabVM.TotalAmount, "Debts");
        // Transfers has no method on the totals service. Its net value comes from two direction
        // queries combined in TransfersNetOffUiAsync.
        var transfersTask = SafeTotalAsync(() => TransfersNetOffUiAsync(from, to, uid), () => TransfersTabVM.TotalAmount, "Transfers");
        // SafeTotalAsync catches everything, so WhenAll does not fault here. Results come back in
        // argument order: sales, sold products, purchases, debts, transfers.
        var results = await Task.WhenAll(salesTask, soldTask, purchTask, debtsTask, transfersTask);
        if (gen != _totalsGen)
        {
            return;
        }

        // The indices follow the WhenAll argument order above, not the tab order. Index 1 is sold
        // products and index 2 is purchases.
        SalesTabTotal = results[0];
        SoldProductsTabTotal = results[1];
        PurchasesTabTotal = results[2];
        DebtsTabTotal = results[3];
        TransfersTabTotal = results[4];
    }

    /// <summary>
    /// One header total: run off the UI thread, never throw. A failure
    /// leaves that header at its own tab's locally-computed total instead
    /// of taking down the whole refresh.
    /// </summary>
    private static async Task<decimal> SafeTotalAsync(
        Func<Task<decimal>> work, Func<decimal> fallback, string label)
    {
        try
        {
            // Task.Run moves the synchronous part of the query off the UI thread. The await has no
            // ConfigureAwait, so it resumes on the caller's context, and the fallback and the
            // property writes in RefreshAllTotalsAsync stay there.
            return await Task.Run(work);
        }
        catch (Exception ex)
        {
            pos_app.Shared.Services.Diagnostics.AppLog.Warn("Invoices", "فشل مجموع رأس التبويب " + label, ex);
            // For example, if the purchases query throws, the warning is logged and the purchases
            // header shows PurchasesTabVM.TotalAmount for this cycle.
            return fallback();
        }
    }

    /// <summary>outgoing − incoming over the same filters (can be negative).</summary>
    private async Task<decimal> TransfersNetOffUiAsync(DateTime? from, DateTime? to, int? userId)
    {
        // Fresh DI scope per call, so this never shares a service instance
        // (and its context) with the Transfers tab's own loads.
        var scopeProvider = App.ServiceProvider;
        // Without a container there is no scope to create, so the injected instance serves both
        // direction queries.
        if (scopeProvider == null)
        {
            // No DI container (design/test fallback): call the injected service directly.
            var fbOut = await _transfersService.GetTransfersTotalAsync(from, to, userId, "خروج").ConfigureAwait(false);
            var fbIn = await _transfersService.GetTransfersTotalAsync(from, to, userId, "دخول").ConfigureAwait(false);
            // For example, 500 out and 700 in returns -200.
            return fbOut - fbIn;
        }

        // The scope and its service are disposed when the method returns, after both awaited
        // queries. The two queries run one after the other on the same instance, never
        // concurrently.
        using var scope = scopeProvider.CreateScope();
        var svc = scope.ServiceProvider.GetRequiredService<IStockTransferService>();
        // ConfigureAwait(false) is safe here because nothing after these awaits touches UI-bound
        // state.
        var outgoing = await svc.GetTransfersTotalAsync(from, to, userId, "خروج").ConfigureAwait(false);
        var incoming = await svc.GetTransfersTotalAsync(from, to, userId, "دخول").ConfigureAwait(false);
        return outgoing - incoming;
    }

    // Global date filters
    private DateTime? _fromDate = DateTime.Today;
    public DateTime? FromDate
    {
        get => _fromDate;
        set
        {
            // Assigning the current value does nothing: no notification, no cancellation and no
            // reload.
            if (_fromDate != value)
            {
                _fromDate = value;
                OnPropertyChanged(nameof(FromDate));
                DebouncedDateFilter();
            }
        }
    }

    private DateTime? _toDate = DateTime.Today;
    public DateTime? ToDate
    {
        get => _toDate;
        set
        {
            if (_toDate != value)
            {
                _toDate = value;
                OnPropertyChanged(nameof(ToDate));
                DebouncedDateFilter();
            }
        }
    }

    /// <summary>
    /// Debounced date filter: waits 200ms after the last change before loading.
    /// Also cancels any in-flight load for all tabs immediately.
    /// </summary>
    private void DebouncedDateFilter()
    {
        // Cancel ALL tab loads immediately (don't wait for debounce)
        var tabs = GetAllTabViewModels();
        // Every tab's load is cancelled, but only the active tab gets a loading overlay. The
        // others reload on their next activation or refresh.
        foreach (var tab in tabs) tab.CancelLoading();
        // A bounds check on the index before using it to pick from the array.
        if (_activeTabIndex >= 0 && _activeTabIndex < tabs.Length)
            tabs[_activeTabIndex].BeginLoadingOverlay();

        // Debounce the actual reload
        if (_dateDebounceTimer == null)
        {
            _dateDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            // Tick stops the timer first, so each burst of edits fires one reload. The returned
            // task is not awaited.
            _dateDebounceTimer.Tick += (s, e) => { _dateDebounceTimer!.Stop(); RefreshEverythingAsync(); };
        }
        // Stop then Start restarts the 200 ms interval. With edits at 0 ms and 150 ms, the single
        // reload happens at about 350 ms.
        _dateDebounceTimer.Stop();
        _dateDebounceTimer.Start();
    }
    
    // Employee filter state
    private EmployeeFilterItem? _selectedEmployeeFilter;

    // Employee filter dropdown
    public ObservableCollection<EmployeeFilterItem> EmployeeFilters { get; } = new();
    
    /// <summary>
    /// Gets the employee ID filter based on user role.
    /// Non-admin users always filter by their own ID (employee data isolation).
    /// Admin users use the employee filter dropdown selection.
    /// </summary>
    private int? GetEmployeeFilterUserId()
    {
        // Non-admin users: always filter by their own data
        if (App.CurrentUser != null && App.CurrentUser.Role != "Admin")
        {
            // The role check is an exact, case-sensitive comparison with "Admin". Any other role,
            // or a differently cased one, is scoped to its own id.
            return App.CurrentUser.Id; // Employee only sees their own invoices
        }
        
        // Admin: use the selected employee filter
        return SelectedEmployeeFilter?.EmployeeId;
    }

    // Refresh
    internal bool IsRefreshing => _isRefreshing;

    /// <summary>
    /// Debounced totals refresh, fired by the domain save/delete events so
    /// the five header totals follow the DATABASE immediately after any
    /// change (new/edit/delete of any transaction type, even if it was made
    /// from another screen). 350ms collapses the common chain of related
    /// mutations (e.g. a return decrements stock and raises events) into
    /// one refresh instead of several.
    /// </summary>
    private DispatcherTimer? _totalsDebounceTimer;
    /// <summary>
    /// Separate from _isRefreshing. A totals-only cycle triggered by domain events does not block,
    /// and is not blocked by, the full filter refresh.
    /// </summary>
    private bool _totalsRefreshing;

    /// <summary>
    /// The visibility check runs on the raising thread. Everything else is marshalled with
    /// BeginInvoke, so the totals timer is created and restarted only on the UI thread.
    /// </summary>
    private void OnDomainDataChanged()
    {
        // Totals live only on this screen's status bar; refresh them only
        // while it is onscreen. Its own invalidation path
        // (InvalidateAllDataCache) refreshes on the next OnNavigatedTo.
        if (!BaseInvoicesViewModel.IsInvoicesScreenVisible)
        {
            return;
        }

        // Without a running WPF application there is no dispatcher to host the timer, so the event
        // is ignored.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }

        dispatcher.BeginInvoke(() =>
        {
            if (_totalsDebounceTimer == null)
            {
                _totalsDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
                // The handler is async void through the event. The try/catch below keeps a failed
                // refresh from escaping it, and finally clears the flag on every path.
                _totalsDebounceTimer.Tick += async (_, _) =>
                {
                    _totalsDebounceTimer.Stop();
                    // Overlapping event storms (e.g. batches) are coalesced,
                    // with at most one cycle queued: each cycle reads fresh data.
                    if (_totalsRefreshing)
                    {
                        // When a cycle is still running as the timer fires, the wait restarts so
                        // one more cycle follows once the running one has finished.
                        _totalsDebounceTimer.Start();
                        return;
                    }

                    _totalsRefreshing = true;
                    try
                    {
                        await RefreshAllTotalsAsync();
                    }
                    catch (Exception ex)
                    {
                        pos_app.Shared.Services.Diagnostics.AppLog.Warn("Invoices", "فشل تحديث مجاميع الرؤوس بعد عملية", ex);
                    }
                    finally
                    {
                        _totalsRefreshing = false;
                    }
                };
            }

            // Each event restarts the 350 ms wait. Events at 0, 100 and 300 ms produce one refresh
            // at about 650 ms.
            _totalsDebounceTimer.Stop();
            _totalsDebounceTimer.Start();
        });
    }

    /// <summary>
    /// Called by the date debounce, the employee filter change and external callers. It runs
    /// RefreshOnceAsync at least once and repeats while new requests arrived during a pass.
    /// </summary>
    public async Task RefreshEverythingAsync()
    {
        // Fire-and-forget: re-resolves the Transfers tab's visibility;
        // never joins the gating below.
        RefreshTransfersTabAsync();

        // A date change or employee switch while a refresh is in flight must
        // not be dropped: the late request re-runs once for the new values.
        if (_isRefreshing)
        {
            // Only the flag is recorded. The running loop checks it after its current pass, so
            // several late calls still cause only one extra pass.
            _rerunRequested = true;
            // The active tab needs a spinner NOW, not after the re-run.
            // Idempotent.
            var tabs = GetAllTabViewModels();
            if (_activeTabIndex >= 0 && _activeTabIndex < tabs.Length)
                tabs[_activeTabIndex].BeginLoadingOverlay();
            return;
        }
        // The flag is set before the first await, so a reentrant call on the UI thread sees it and
        // takes the rerun path.
        _isRefreshing = true;
        try
        {
            do
            {
                // The flag is cleared before each pass, not after. A request that arrives during
                // the pass sets it again and causes exactly one more pass.
                _rerunRequested = false;
                await RefreshOnceAsync();
            }
            while (_rerunRequested);
        }
        finally
        {
            // Reset in finally, so an exception from a pass does not leave every later refresh
            // stuck on the rerun path.
            _isRefreshing = false;
        }
    }

    private async Task RefreshOnceAsync()
    {
        // Push the filter to EVERY loaded tab so a date/employee change
        // anywhere (overlay "اليوم" reset, date pickers) reloads all tabs
        // in one atomic pass: no tab is left on the old dates/filter.
        // SuppressAutoLoad keeps SetDateFilterSilent from triggering a
        // tab's own reload.
        var tabs = GetAllTabViewModels();
        foreach (var tab in tabs)
        {
            // SuppressAutoLoad is called before SetDateFilterSilent on each tab. Setting the dates
            // therefore does not start a second, per-tab load alongside the one below.
            tab.SuppressAutoLoad();
            tab.SetDateFilterSilent(FromDate, ToDate);
        }

        // The header totals run alongside the active tab's load; awaiting
        // them keeps "filter fully applied" semantics. A totals failure can
        // never rob the tab load below of its error handling.
        var totalsTask = RefreshAllTotalsAsync();
        // RefreshAllTotalsAsync was started above without awaiting, so the totals queries run
        // while the active tab loads.
        try
        {
            // _activeTabIndex stays within 0..4, because it starts at 0 and OnActiveTabChanged
            // rejects other values.
            await tabs[_activeTabIndex].LoadInvoicesAsync();
        }
        catch (Exception ex)
        {
            pos_app.Shared.Services.Diagnostics.AppLog.Warn("Invoices", "فشل تحميل التبويب النشط", ex);
        }
        // Awaited after the tab load's catch, so the pass, and the rerun loop in
        // RefreshEverythingAsync, ends only once the headers are updated.
        await totalsTask;
    }
    
    /// <summary>
    /// Selected employee to filter invoices by. Null means show all.
    /// </summary>
    public EmployeeFilterItem? SelectedEmployeeFilter
    {
        get => _selectedEmployeeFilter;
        set
        {
            // Only a different selection triggers the reload. LoadEmployeeFiltersAsync writes the
            // backing field directly to set its default without going through here.
            if (_selectedEmployeeFilter != value)
            {
                _selectedEmployeeFilter = value;
                OnPropertyChanged(nameof(SelectedEmployeeFilter));
                
                // When filter changes, refresh the visible tab
                OnEmployeeFilterChanged();
            }
        }
    }
    
    /// <summary>
    /// Is employee filter dropdown visible to current user?
    /// </summary>
    public bool IsEmployeeFilterVisible
    {
        // True when no user is logged in or the role is exactly "Admin". These are the same cases
        // in which GetEmployeeFilterUserId reads the dropdown.
        get
        {
            // Only admins can see and use the filter, and only if logged in as one
            return App.CurrentUser == null || App.CurrentUser.Role == "Admin";
        }
    }
    
    /// <summary>
    /// Called when employee filter selection changes. Refreshes all tabs.
    /// </summary>
    private async void OnEmployeeFilterChanged()
    {
        // Null for the all-employees entry, 0 for the second fixed entry, otherwise an employee's
        // id.
        var userId = SelectedEmployeeFilter?.EmployeeId;
        
        // Push filter to EVERY loaded tab atomically (same as
        // RefreshOnceAsync) so no tab keeps serving the old employee's list.
        var allTabs = GetAllTabViewModels();
        
        foreach (var tab in allTabs)
        {
            // Each tab is cancelled before its filter changes, so a load started under the old
            // employee does not finish over the new filter. Inactive tabs are not loaded here;
            // OnActiveTabChanged loads a tab when its IsDirty is set.
            tab.CancelLoading();
            tab.SetEmployeeFilterSilent(userId);
            tab.MarkDirty(); // Mark all tabs for reload
        }
        
        // Parity with the date-filter path: overlay → totals → active tab.
        await RefreshEverythingAsync();
    }
    
    /// <summary>
    /// Settings are applied before SettingsChanged is subscribed, and SalesTabVM is marked active
    /// to match the initial _activeTabIndex of 0.
    /// </summary>
    public InvoicesScreenViewModel(
        SalesTabViewModel salesTabVM,
        PurchasesTabViewModel purchasesTabVM,
        DebtsTabViewModel debtsTabVM,
        SoldProductsTabViewModel soldProductsTabVM,
        TransfersTabViewModel transfersTabVM,
        IUserService userService,
        IInvoiceTotalsService totalsService,
        IStockTransferService transfersService)
    {
        SalesTabVM = salesTabVM;
        PurchasesTabVM = purchasesTabVM;
        DebtsTabVM = debtsTabVM;
        SoldProductsTabVM = soldProductsTabVM;
        TransfersTabVM = transfersTabVM;
        _userService = userService;
        _totalsService = totalsService;
        _transfersService = transfersService;
        
        // Load invoice settings
        LoadInvoicesSettings();
        
        // Subscribe to settings changes
        SettingsEvents.SettingsChanged += OnSettingsChanged;

        // The first tab is the active one on startup.
        SalesTabVM.IsActiveTab = true;

        // Subscribe to domain data-change events so the five totals follow
        // the DATABASE immediately after any save/delete (of any transaction
        // type, even one made from another screen) without waiting for a
        // navigation or a tab switch.
        SalesEvents.SaleCompleted += (_, _) => OnDomainDataChanged();
        // Every domain event takes the same path and ignores its arguments. OnDomainDataChanged
        // itself decides whether to refresh.
        ReturnEvents.ReturnCompleted += (_, _) => OnDomainDataChanged();
        SupplierEvents.PurchaseCompleted += (_, _) => OnDomainDataChanged();
        SupplierEvents.PurchaseReturnCompleted += (_, _) => OnDomainDataChanged();
        CustomerEvents.CustomersChanged += (_, _) => OnDomainDataChanged();
        SupplierEvents.SuppliersChanged += (_, _) => OnDomainDataChanged();
        DocumentEvents.DocumentDeleted += (_, _) => OnDomainDataChanged();
        TransferEvents.TransferCompleted += (_, _) => OnDomainDataChanged();
        
        // Daily reset: default the date filter to today but detect midnight rollover
        _lastCheckedDay = DateTime.Today;
        // With a one-minute interval, a midnight rollover is noticed within about a minute of the
        // day changing.
        _dayCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // The current day is passed in, so OnDayTick can be called with any date.
        _dayCheckTimer.Tick += (_, _) => OnDayTick(DateTime.Today);
        _dayCheckTimer.Start();
        
        // Load employee names (optional - fails gracefully)
        LoadEmployeeFiltersAsync();
    }
    private readonly DispatcherTimer _dayCheckTimer;
    /// <summary>
    /// Holds a date with no time part, and is compared against today.Date.
    /// </summary>
    private DateTime _lastCheckedDay;

    /// <summary>
    /// Detects midnight rollover and automatically refreshes data.
    /// Tests call this directly to prove the midnight reset works.
    /// </summary>
    internal void OnDayTick(DateTime today)
    {
        // Any tick within the same calendar day returns here without touching the filter.
        if (today.Date == _lastCheckedDay)
            return; // still the same day

        // Updated before the rollover rule runs, so each new day is evaluated once, even when the
        // picked range is kept.
        _lastCheckedDay = today.Date;

        // Rollover rule (shared so the same contract is tested): advance
        // only when the picked range was still "today"; manually-picked
        // past ranges survive the day tick.
        if (!pos_app.Screens.Invoices.InvoicesDayRollover.ShouldRollToToday(_fromDate, _toDate, today))
        {
            return;
        }

        if (BaseInvoicesViewModel.IsInvoicesScreenVisible)
        {
            // Raise FromDate without its debounce, then set ToDate through
            // its setter so a single debounced reload runs.
            _fromDate = today.Date;
            // The field is written and notified without the setter, then ToDate goes through its
            // setter. Only one DebouncedDateFilter call is made for the two dates.
            OnPropertyChanged(nameof(FromDate));
            ToDate = today.Date;
        }
        else
        {
            // NOT bound-visible: update without DebouncedDateFilter's
            // loads/spinners.
            _fromDate = today.Date;
            // The hidden-screen branch only changes stored dates. No tab is cancelled or loaded,
            // and each tab keeps the new range for its next load.
            _toDate = today.Date;
            OnPropertyChanged(nameof(FromDate));
            OnPropertyChanged(nameof(ToDate));
            foreach (var vm in GetAllTabViewModels())
            {
                vm.SetDateFilterSilent(_fromDate, _toDate);
            }
        }
    }

    /// <summary>
    /// Re-resolves whether the shop uses transfers and updates the
    /// Transfers tab's visibility. Failures leave the current state.
    /// </summary>
    internal async Task RefreshTransfersTabAsync()
    {
        try
        {
            // The branch check runs on the thread pool in its own DI scope. The result is assigned
            // back after the await, on the caller's context.
            _shopUsesTransfers = await System.Threading.Tasks.Task.Run(
                async () => { using var scope = App.ServiceProvider.CreateScope();
                    return await scope.ServiceProvider.GetRequiredService<IBranchService>().ShopUsesTransfersAsync(); });
            // The flag is cached even without settings. ApplyInvoicesSettings sets
            // _invoicesSettings before calling this method, so later calls recompute visibility.
            if (_invoicesSettings == null) return;
            ShowTransfersTab = TransfersTabRule.Visible(_invoicesSettings, _shopUsesTransfers);
            OnPropertyChanged(nameof(HasNoVisibleTabs));
        }
        catch (Exception) { }
    }
    
    /// <summary>
    /// The last applied invoices settings, kept so RefreshTransfersTabAsync can recompute transfers
    /// visibility once its asynchronous check completes.
    /// </summary>
    private InvoicesSettings? _invoicesSettings;
    /// <summary>
    /// Starts false, so until the branch check returns the transfers tab can only be hidden.
    /// </summary>
    private bool _shopUsesTransfers;

    /// <summary>
    /// Loads invoice settings from disk.
    /// </summary>
    private void LoadInvoicesSettings()
    {
        // A synchronous load, run from the constructor before any event subscription.
        var settings = pos_app.Shared.Services.SettingsService.Load();
        ApplyInvoicesSettings(settings);
    }
    
    /// <summary>
    /// Handles settings changes to update tab visibility.
    /// </summary>
    private void OnSettingsChanged(object? sender, SettingsChangedEventArgs e)
    {
        // Settings changes are applied the same way as the initial load: visibility, the transfers
        // gate and the push to the tabs.
        ApplyInvoicesSettings(e.Settings);
    }
    
    /// <summary>
    /// Applies invoice settings to the UI.
    /// </summary>
    private void ApplyInvoicesSettings(AppSettings settings)
    {
        // Update tab visibility
        ShowSalesTab = settings.Invoices.ShowSalesTab;
        ShowPurchasesTab = settings.Invoices.ShowPurchasesTab;
        ShowDebtsTab = settings.Invoices.ShowDebtsTab;
        ShowSoldProductsTab = settings.Invoices.ShowSoldProductsTab;
        
        // Transfers tab: settings toggle AND whether the shop uses transfers.
        _invoicesSettings = settings.Invoices;
        // Uses the cached branch flag right away. RefreshTransfersTabAsync below re-checks the
        // branch flag and may change the result again.
        ShowTransfersTab = TransfersTabRule.Visible(settings.Invoices, _shopUsesTransfers);
        OnPropertyChanged(nameof(HasNoVisibleTabs));
        RefreshTransfersTabAsync(); // re-resolve branch gating if needed
        
        // Push shared settings to every tab
        SalesTabVM.UpdateSharedSettings(settings.Invoices);
        // Every tab receives the same InvoicesSettings object, whether or not it is visible.
        PurchasesTabVM.UpdateSharedSettings(settings.Invoices);
        DebtsTabVM.UpdateSharedSettings(settings.Invoices);
        SoldProductsTabVM.UpdateSharedSettings(settings.Invoices);
        TransfersTabVM.UpdateSharedSettings(settings.Invoices);
    }
    
    /// <summary>
    /// Loads employee names for filtering.
    /// Gracefully handles when UserService is not available.
    /// </summary>
    private async Task LoadEmployeeFiltersAsync()
    {
        try
        {
            // Cleared first, so each call from InvalidateAllDataCache rebuilds the list instead of
            // appending duplicates.
            EmployeeFilters.Clear();
            
            // Add "جميع الموظفين" option
            var allEmployeesItem = new EmployeeFilterItem
            {
                EmployeeId = null,
                DisplayName = "جميع الموظفين"
            };
            // The first entry has a null EmployeeId, which GetEmployeeFilterUserId turns into no
            // employee filter.
            EmployeeFilters.Add(allEmployeesItem);
            
            // Add "مدير النظام" option (EmployeeId = 0)
            var adminItem = new EmployeeFilterItem
            {
                EmployeeId = 0,
                DisplayName = "مدير النظام"
            };
            // The second fixed entry filters by id 0.
            EmployeeFilters.Add(adminItem);
            
            // Load all employees except admins
            var employees = await _userService.GetAllEmployeesAsync();
            
            // Employees are appended after the two fixed entries, each shown by its Username.
            foreach (var emp in employees)
            {
                var item = new EmployeeFilterItem
                {
                    EmployeeId = emp.Id,
                    DisplayName = emp.Username // Use username instead of Arabic UI name
                };
                EmployeeFilters.Add(item);
            }
            
            // Set default - don't trigger refresh (no tabs loaded yet)
            _selectedEmployeeFilter = allEmployeesItem;
            foreach (var tab in GetAllTabViewModels())
                tab.SetEmployeeFilterSilent(allEmployeesItem.EmployeeId);
            // If GetAllEmployeesAsync throws, the catch runs before this point. The two fixed
            // entries stay in the list, and the earlier selection field is left as it was.
            OnPropertyChanged(nameof(SelectedEmployeeFilter));
        }
        catch (Exception)
        {
            // Fail silently - employee filter is optional
            // Dropdown will have default "جميع الموظفين" option only
        }
    }
    
    /// <summary>
    /// Gets all tab view models as an array for iteration.
    /// </summary>
    private BaseInvoicesViewModel[] GetAllTabViewModels()
    {
        // A new array on each call, in the fixed tab index order that OnActiveTabChanged's
        // tabIndex refers to.
        return new BaseInvoicesViewModel[]
        {
            SalesTabVM,
            PurchasesTabVM,
            DebtsTabVM,
            SoldProductsTabVM,
            TransfersTabVM
        };
    }

    /// <summary>
    /// Called when a new tab becomes active. Loads the tab if dirty.
    /// </summary>
    public async void OnActiveTabChanged(int tabIndex)
    {
        // The range 0..4 matches the five tabs. Out-of-range indexes are ignored and leave the
        // active tab unchanged.
        if (tabIndex < 0 || tabIndex > 4)
            return;
        
        // Set before the loop and the load, so later date changes and CancelActiveTabLoading
        // target the newly shown tab.
        _activeTabIndex = tabIndex; // cancellations target THIS tab

        // The previously active tab's in-flight load is deliberately not
        // cancelled here: a late debounced search could otherwise cancel a
        // just-started load and leave its results unapplied.

        var tabs = GetAllTabViewModels();
        
        // Set active state on all tabs
        for (int i = 0; i < tabs.Length; i++)
        {
            // Exactly one tab ends up active; all others are set to false.
            tabs[i].IsActiveTab = i == tabIndex;
        }
        
        // Load the selected tab if it's dirty
        var activeTab = tabs[tabIndex];
        // A clean tab keeps its current list. Only a tab with IsDirty set is reloaded when it is
        // shown.
        if (activeTab.IsDirty)
        {
            await activeTab.LoadInvoicesAsync();
        }
    }
    
    /// <summary>
    /// Cancels the currently active tab's loading.
    /// </summary>
    public void CancelActiveTabLoading()
    {
        // Stopping the debounce keeps a pending date reload from starting right after the cancel.
        _dateDebounceTimer?.Stop();
        
        var tabs = GetAllTabViewModels();
        // Only the active tab is cancelled; loads running in the other tabs continue.
        if (_activeTabIndex >= 0 && _activeTabIndex < tabs.Length)
            tabs[_activeTabIndex].CancelLoading();
    }
    
    /// <summary>
    /// Invalidates data caches for all tabs (forces reload on next access).
    /// </summary>
    public void InvalidateAllDataCache()
    {
        SalesTabVM.InvalidateDataCache();
        PurchasesTabVM.InvalidateDataCache();
        DebtsTabVM.InvalidateDataCache();
        SoldProductsTabVM.InvalidateDataCache();
        // After the caches, the employee list is rebuilt and IsEmployeeFilterVisible is raised
        // again, since the logged-in user or role may have changed.
        TransfersTabVM.InvalidateDataCache();
        
        // Reload employee filters in case admin data changed
        LoadEmployeeFiltersAsync();
        
        // Update filter visibility based on current user role
        OnPropertyChanged(nameof(IsEmployeeFilterVisible));
    }
}
