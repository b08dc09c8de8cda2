/*
 * Holds the shared state of an invoice list screen and turns filter changes into work for the
 * subclass. Date and employee changes call FilterInvoicesAsync. Search text, after a 300 ms
 * debounce, and the chip filters call ApplyInMemoryFilters. Work done off the UI thread can go
 * through RunMemFilterAsync, whose generation counter drops stale results, and the loading overlay
 * uses an epoch counter so only the newest run hides it. UpdateSummary and PrintReport both read
 * the current Invoices collection, so they reflect whatever the last filter assigned.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Screens.Invoices.Models;
using pos_app.Shared.Services;
using pos_app.Shared.Services.Diagnostics;
using pos_app.Shared.Services.DocumentDelete;

namespace pos_app.Shared.Base
{
    public abstract partial class BaseInvoicesViewModel : BaseViewModel
    {
        protected readonly IServiceManagementService _serviceManagementService;
        protected readonly IUserService _userService;
        /// <summary>
        /// Set when dates change without a reload (SetDateFilterSilent, MarkDirty) and exposed
        /// read-only as IsDirty.
        /// </summary>
        protected bool _isDirty;
        /// <summary>
        /// Replaced on every ResetFilterCancellation call and cancelled by CancelLoading, so only
        /// the newest filter run holds a live token.
        /// </summary>
        protected CancellationTokenSource? _filterCts;

        private System.Windows.Threading.DispatcherTimer? _searchDebounceTimer;

        /// <summary>
        /// Cancels the previous source before disposing it, so a run still holding the old token
        /// sees cancellation, then hands out a fresh token; two quick calls leave only the second
        /// token live.
        /// </summary>
        protected CancellationToken ResetFilterCancellation()
        {
            _filterCts?.Cancel();
            _filterCts?.Dispose();
            _filterCts = new CancellationTokenSource();
            return _filterCts.Token;
        }
        private DateTime? _fromDate;
        private DateTime? _toDate;
        private bool _shouldFocusSearchBox;
        private UserFilterItem? _selectedUserFilter;
        private InvoiceDisplayModel? _selectedInvoice;

        private decimal _totalAmount;
        private decimal _tabTotal;

        private string _searchText = string.Empty;

        public static volatile bool IsInvoicesScreenVisible;

        protected BaseInvoicesViewModel(IServiceManagementService serviceManagementService, IUserService userService)
        {
            _serviceManagementService = serviceManagementService;
            _userService = userService;
            // Both date bounds start at today, so the first load covers only the current day.
            _fromDate = DateTime.Today;
            _toDate = DateTime.Today;

            // Deleted rows can't be opened or printed: the command returns before reaching
            // ViewInvoice. A parameter that is not an InvoiceDisplayModel reaches ViewInvoice as
            // null.
            ViewInvoiceCommand = new RelayCommand(param =>
            {
                if (param is InvoiceDisplayModel invoice && invoice.IsDeleted) return;
                ViewInvoice(param as InvoiceDisplayModel);
            }, null);
            PrintInvoiceCommand = new RelayCommand(param =>
            {
                if (param is InvoiceDisplayModel invoice && invoice.IsDeleted) return;
                PrintInvoice(param as InvoiceDisplayModel);
            }, null);
            // The command does not await these async lambdas; DeleteRowAsync and EditRowAsync
            // catch their own exceptions and use their own flags to refuse a second run while one
            // is open.
            DeleteMovementCommand = new RelayCommand(async row => await DeleteRowAsync(row), null);
            EditMovementCommand = new RelayCommand(async row => await EditRowAsync(row), null);
            FilterByPaymentMethodCommand = new RelayCommand(param => FilterByPaymentMethod(param as PaymentMethodFilter), null);
            FilterByOperationTypeCommand = new RelayCommand(param => FilterByOperationType(param as PaymentMethodFilter), null);
            FilterByServiceTypeCommand = new RelayCommand(param => FilterByServiceType(param as PaymentMethodFilter), null);
            PrintReportCommand = new RelayCommand(_ => PrintReport(), null);

            // Loading starts without being awaited and only when the employee filter is visible,
            // so the constructor returns before the list is filled.
            if (IsUserFilterVisible)
                _ = LoadUserFiltersAsync();

            // Display toggles are taken from saved settings at construction; UpdateSharedSettings
            // can be called again later to refresh them.
            var settings = SettingsService.Load();
            UpdateSharedSettings(settings.Invoices);
        }

        /// <summary>
        /// Reloads data; also called after a saved edit and after any delete that was not
        /// cancelled.
        /// </summary>
        public abstract Task LoadInvoicesAsync();

        /// <summary>
        /// Called when a date bound or the employee selection changes, and once by SetDateFilter.
        /// </summary>
        protected abstract void FilterInvoicesAsync();

        /// <summary>
        /// Re-filters rows already loaded; called by the search debounce and by the payment,
        /// operation and service chip handlers.
        /// </summary>
        protected abstract void ApplyInMemoryFilters();

        protected abstract void ViewInvoice(InvoiceDisplayModel? invoice);

        protected abstract void PrintInvoice(InvoiceDisplayModel? invoice);

        public string SearchText
        {
            get => _searchText;
            // Only a real change restarts the debounce, so assigning the same text does not filter
            // again.
            set { if (SetProperty(ref _searchText, value)) DebouncedSearch(); }
        }

        /// <summary>
        /// The timer is created once and reused. Each call stops and restarts it, so filtering runs
        /// only after 300 ms with no further change: typing three characters 100 ms apart gives one
        /// ApplyInMemoryFilters call 300 ms after the last one. The Tick handler stops the timer
        /// first so it fires once per burst.
        /// </summary>
        private void DebouncedSearch()
        {
            if (_searchDebounceTimer == null)
            {
                _searchDebounceTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
                _searchDebounceTimer.Tick += (s, e) =>
                {
                    _searchDebounceTimer.Stop();
                    ApplyInMemoryFilters();
                };
            }
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Start();
        }
        public DateTime? FromDate
        {
            get => _fromDate;
            // Each bound set through its property reloads on its own; SetDateFilter changes both
            // with a single reload.
            set { if (SetProperty(ref _fromDate, value)) FilterInvoicesAsync(); }
        }

        public DateTime? ToDate
        {
            get => _toDate;
            set { if (SetProperty(ref _toDate, value)) FilterInvoicesAsync(); }
        }

        public bool ShouldFocusSearchBox
        {
            get => _shouldFocusSearchBox;
            set => SetProperty(ref _shouldFocusSearchBox, value);
        }

        public ObservableCollection<UserFilterItem> UserFilters { get; } = new ObservableCollection<UserFilterItem>();

        public UserFilterItem? SelectedUserFilter
        {
            get => _selectedUserFilter;
            set { if (SetProperty(ref _selectedUserFilter, value)) FilterInvoicesAsync(); }
        }

        /// <summary>
        /// Visible when no user is signed in or the role is exactly "Admin"; GetFilterUserId uses
        /// the same rule to decide whether the selection counts.
        /// </summary>
        public bool IsUserFilterVisible => App.CurrentUser == null || App.CurrentUser.Role == "Admin";

        public InvoiceDisplayModel? SelectedInvoice
        {
            get => _selectedInvoice;
            set => SetProperty(ref _selectedInvoice, value);
        }

        private ObservableCollection<SummaryItem> _summaryItems = new ObservableCollection<SummaryItem>();
        public ObservableCollection<SummaryItem> SummaryItems
        {
            get => _summaryItems;
            // The four derived properties read _summaryItems, so they are raised after every
            // assignment, even when the same collection is assigned again.
            set
            {
                SetProperty(ref _summaryItems, value);
                OnPropertyChanged(nameof(SummaryBreakdownItems));
                OnPropertyChanged(nameof(HasBreakdownItems));
                OnPropertyChanged(nameof(TotalSummaryItem));
                OnPropertyChanged(nameof(HasTotalSummaryItem));
            }
        }

        /// <summary>
        /// The first item flagged IsTotal; UpdateSummary adds at most one.
        /// </summary>
        public SummaryItem? TotalSummaryItem => _summaryItems?.FirstOrDefault(i => i.IsTotal);

        public bool HasTotalSummaryItem => TotalSummaryItem != null;

        public IEnumerable<SummaryItem> SummaryBreakdownItems => _summaryItems?.Where(i => !i.IsTotal) ?? Enumerable.Empty<SummaryItem>();

        public bool HasBreakdownItems => SummaryBreakdownItems.Any();

        public bool IsPaymentMethodFiltered => _selectedPaymentMethodFilter != "الكل";

        /// <summary>
        /// Needs the settings toggle, at least two methods besides "الكل" (Count &gt; 2), and, when
        /// operation-type chips are shown, a chosen operation type. Example: chips [الكل, نقدي]
        /// give Count 2 and hide the row.
        /// </summary>
        public bool ShowPaymentMethodFilter => SettingsShowPaymentMethodFilter
            && PaymentMethodFilters.Count > 2
            && (!ShowOperationTypeFilter || IsOperationTypeFiltered);

        /// <summary>
        /// With UpdateSummary's output, [نقدي, الإجمالي] is 2 items and gives false, while [نقدي,
        /// آجل, الإجمالي] is 3 and gives true.
        /// </summary>
        public bool ShowTotalInSummary => SummaryItems.Count > 2;

        public decimal TotalAmount
        {
            get => _totalAmount;
            protected set => SetProperty(ref _totalAmount, value);
        }

        public decimal TabTotal
        {
            get => _tabTotal;
            protected set => SetProperty(ref _tabTotal, value);
        }

        public bool IsActiveTab { get; set; }

        /// <summary>
        /// Each call takes a new generation number, runs compute on the thread pool and, back on
        /// the caller's context, applies the result only if no later call has started. Example:
        /// call A gets generation 1 and call B gets 2; when A's compute finishes, 1 != 2, so A
        /// returns false and its result is dropped. If compute throws, the failure is logged and
        /// nothing is applied, but the return value still tells whether this was the newest call,
        /// so the caller can end the overlay.
        /// </summary>
        protected async Task<bool> RunMemFilterAsync<T>(Func<T> compute, Action<T> apply)
        {
            int gen = ++_memFilterGen;
            T result;
            try
            {
                result = await Task.Run(compute);
            }
            catch (Exception ex)
            {
                AppLog.Warn("Invoices", "فشل حساب فلاتر الفواتير", ex);
                return gen == _memFilterGen;
            }
            if (gen != _memFilterGen) return false;
            apply(result);
            return true;
        }

        /// <summary>
        /// Fire-and-forget wrapper: shows the overlay, then hides it after rendering only when this
        /// run was still the newest; a superseded run leaves the overlay to the run that replaced
        /// it.
        /// </summary>
        protected async void RunMemFilterWithOverlay<T>(Func<T> compute, Action<T> apply)
        {
            BeginLoadingOverlay();
            if (await RunMemFilterAsync(compute, apply))
                await EndLoadingOverlayAfterRenderAsync();
        }

        public void BeginLoadingOverlay()
        {
            // Every begin bumps the epoch, so an end call carrying an older epoch can no longer
            // hide the overlay.
            _loadingEpoch++;
            IsLoading = true;
        }

        protected int LoadingEpoch => _loadingEpoch;

        protected void EndLoadingOverlayIfCurrent(int epoch)
        {
            if (epoch == _loadingEpoch) IsLoading = false;
        }

        /// <summary>
        /// Runs work on the thread pool. When the app's service provider exists, a new scope is
        /// created and TService is resolved from it, with the injected instance as fallback when it
        /// is not registered. The scope is disposed only after work completes, so the scoped
        /// service lives for the whole call. Without a provider the injected instance is used
        /// directly.
        /// </summary>
        protected static Task<TResult> OffUiAsync<TService, TResult>(TService injected, Func<TService, Task<TResult>> work)
            where TService : class
            => Task.Run(async () =>
            {
                var root = App.ServiceProvider;
                if (root == null)
                    return await work(injected).ConfigureAwait(false);

                using var scope = root.CreateScope();
                var svc = scope.ServiceProvider.GetService<TService>() ?? injected;
                return await work(svc).ConfigureAwait(false);
            });

        /// <summary>
        /// Captures the epoch, then waits for a no-op dispatched at ContextIdle priority, which
        /// runs after pending render and layout work, so the overlay stays until the new rows are
        /// drawn. If BeginLoadingOverlay ran meanwhile, the epoch differs and the overlay stays on.
        /// With no WPF Application the wait is skipped.
        /// </summary>
        protected async Task EndLoadingOverlayAfterRenderAsync()
        {
            int epoch = _loadingEpoch;
            var disp = System.Windows.Application.Current?.Dispatcher;
            if (disp != null)
                await disp.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() => { }));
            if (epoch == _loadingEpoch) IsLoading = false;
        }

        protected virtual string ReportTitle => "تَقرير الفَواتير";

        protected virtual string PartyColumnHeader => "الزَّبون";

        /// <summary>
        /// Widths are fractions that sum to 1.00; the order and the count of nine must match the
        /// cells built by BuildReportRows and BuildDisplayedShareReportRows.
        /// </summary>
        protected virtual (string Header, double Width)[] ReportColumns => new(string, double)[]
        {
            ("#", 0.05), ("الرقم", 0.13), ("العملية", 0.10), (PartyColumnHeader, 0.17), ("الهاتف", 0.12),
            ("التاريخ", 0.16), ("الدفع", 0.11), ("المنتجات", 0.07), ("المبلغ", 0.09)
        };

        /// <summary>
        /// One row per item in Invoices, numbered from 1 in collection order, so merged deleted
        /// rows held only in Rows are left out. Null texts become empty strings, dates use
        /// yyyy-MM-dd HH:mm and amounts use N2 in the current culture.
        /// </summary>
        protected virtual IList<string[]> BuildReportRows()
        {
            var rows = new List<string[]>();
            int n = 1;
            foreach (var inv in Invoices)
            {
                rows.Add(new[]
                {
                    (n++).ToString(),
                    inv.InvoiceNumber ?? "",
                    inv.OperationType ?? "",
                    inv.CustomerName ?? "",
                    inv.CustomerPhone ?? "",
                    inv.DateTime.ToString("yyyy-MM-dd HH:mm"),
                    inv.PaymentMethod ?? "",
                    inv.ProductCount.ToString(),
                    inv.TotalAmount.ToString("N2")
                });
            }
            return rows;
        }

        /// <summary>
        /// Like BuildReportRows, but uses DisplayAmount and, for rows whose raw method is "متعدد"
        /// and that have breakdown text, appends it in parentheses: method M with breakdown B
        /// prints as "M (B)".
        /// </summary>
        protected IList<string[]> BuildDisplayedShareReportRows()
        {
            var rows = new List<string[]>();
            int n = 1;
            foreach (var inv in Invoices)
            {
                string payment = inv.PaymentMethod ?? "";
                if (inv.RawPaymentMethod == "متعدد" && !string.IsNullOrEmpty(inv.BreakdownText))
                    payment = $"{payment} ({inv.BreakdownText})";
                rows.Add(new[]
                {
                    (n++).ToString(),
                    inv.InvoiceNumber ?? "",
                    inv.OperationType ?? "",
                    inv.CustomerName ?? "",
                    inv.CustomerPhone ?? "",
                    inv.DateTime.ToString("yyyy-MM-dd HH:mm"),
                    payment,
                    inv.ProductCount.ToString(),
                    inv.DisplayAmount.ToString("N2")
                });
            }
            return rows;
        }

        protected virtual (string Label, string Value)[] BuildReportTotals()
        {
            // Reuses the on-screen summary, so the printed totals carry the labels and order of
            // the last UpdateSummary.
            return SummaryItems.Select(s => (s.Label, s.DisplayAmount)).ToArray();
        }

        /// <summary>
        /// Lists only the operation, payment and service filters set to something other than "الكل"
        /// or blank, plus the trimmed search text; returns an empty string when none apply.
        /// </summary>
        protected virtual string BuildFilterInfo()
        {
            var parts = new List<string>();
            if (_selectedOperationTypeFilter != "الكل" && !string.IsNullOrWhiteSpace(_selectedOperationTypeFilter))
                parts.Add($"النَّوع: {_selectedOperationTypeFilter}");
            if (_selectedPaymentMethodFilter != "الكل" && !string.IsNullOrWhiteSpace(_selectedPaymentMethodFilter))
                parts.Add($"الدَّفع: {_selectedPaymentMethodFilter}");
            if (_selectedServiceTypeFilter != "الكل" && !string.IsNullOrWhiteSpace(_selectedServiceTypeFilter))
                parts.Add($"الخِدمة: {_selectedServiceTypeFilter}");
            if (!string.IsNullOrWhiteSpace(SearchText))
                parts.Add($"بَحث: «{SearchText.Trim()}»");
            return parts.Count > 0 ? "🔎 الفلاتر — " + string.Join("   ·   ", parts) : "";
        }

        protected virtual (DateTime? From, DateTime? To) ReportDataSpan()
        {
            // Returns nulls for an empty list, since Min and Max over an empty sequence of
            // DateTime would throw.
            if (Invoices.Count == 0) return (null, null);
            return (Invoices.Min(i => i.DateTime), Invoices.Max(i => i.DateTime));
        }

        /// <summary>
        /// Stops with a warning when there is nothing to print. All inputs are computed once before
        /// the page factory is built, so every page uses the same rows, title, totals and filter
        /// text. The period comes from ReportPeriod.Resolve, given the filter dates, the data span
        /// and today; the last argument is a text summary with that period and the row count.
        /// </summary>
        protected virtual void PrintReport()
        {
            var rows = BuildReportRows();
            if (rows.Count == 0)
            {
                pos_app.Shared.Helpers.DialogHelper.ShowWarning("لا توجد بيانات للطباعة", "تحذير");
                return;
            }

            var span = ReportDataSpan();
            var (from, to) = pos_app.Shared.Helpers.Printing.ReportPeriod.Resolve(FromDate, ToDate, span.From, span.To, System.DateTime.Today);
            string title = ReportTitle;
            var cols = ReportColumns;
            var totals = BuildReportTotals();
            string filterInfo = BuildFilterInfo();
            pos_app.Shared.Helpers.PrintHelperExtensions.PreviewReport(
                pos_app.Shared.Helpers.Printing.ReportSource.Paged(
                    pos_app.Shared.Helpers.Printing.AnalyticsReportsBuilder.PageCountFor(rows.Count),
                    (first, count) => pos_app.Shared.Helpers.Printing.AnalyticsReportsBuilder.CreateGenericTableReport(
                        title, from, to, cols, rows, totals, filterInfo,
                        pos_app.Shared.Helpers.Printing.Theme.InvoiceComponents.DocColor.Brand, first, count)),
                title,
                $"📄 *{title}*\n• الفَترة: {from:yyyy-MM-dd} ⟶ {to:yyyy-MM-dd}\n• عَدَد السِّجلات: {rows.Count}");
        }

        /// <summary>
        /// Rebuilds the summary from Invoices and replaces SummaryItems in one assignment.
        /// TotalAmount is set first, even for an empty list, which then gets an empty summary.
        /// </summary>
        protected void UpdateSummary()
        {
            var newSummaryItems = new ObservableCollection<SummaryItem>();

            var invoicesList = Invoices.ToList();
            var calculatedTotalAmount = invoicesList.Sum(i => i.TotalAmount);
            TotalAmount = calculatedTotalAmount;

            if (!invoicesList.Any())
            {
                SummaryItems = newSummaryItems;
                OnPropertyChanged(nameof(ShowTotalInSummary));
                return;
            }

            if (_selectedPaymentMethodFilter == "متعدد")
            {
                // تفصيل الفلتر متعدد: عرض المبالغ الفعلية من السجلات (لا من الفلتر)
                var cashTotal = invoicesList.Sum(i => i.CashAmount);
                // Cash, service and credit parts are summed across all rows; only non-zero parts
                // are listed, and the total line is always added in this branch.
                var svcTotal = invoicesList.Sum(i => i.ServiceAmount);
                var creditTotal = invoicesList.Sum(i => i.CreditAmount);

                if (cashTotal != 0m) newSummaryItems.Add(new SummaryItem { Label = "نقدي", Amount = cashTotal });
                if (svcTotal != 0m) newSummaryItems.Add(new SummaryItem { Label = "خدمات", Amount = svcTotal });
                if (creditTotal != 0m) newSummaryItems.Add(new SummaryItem { Label = "آجل", Amount = creditTotal });
                newSummaryItems.Add(new SummaryItem { Label = "الإجمالي", Amount = calculatedTotalAmount, IsTotal = true, IsLast = true });
            }
            else
            {
                // Groups by the display PaymentMethod, drops groups whose sum is zero and orders
                // the rest cash, credit, services, then others. Example: cash rows of 100, credit
                // rows of 50 and service rows summing to 0 give [نقدي 100, آجل 50] followed by a
                // total of 150.
                var summaryByPayment = invoicesList
                    .GroupBy(i => i.PaymentMethod)
                    .Select(g => new { Method = g.Key, Total = g.Sum(i => i.TotalAmount) })
                    .Where(x => x.Total != 0m)
                    .OrderBy(x => GetPaymentMethodOrder(x.Method))
                    .ToList();

                foreach (var summary in summaryByPayment)
                {
                    newSummaryItems.Add(new SummaryItem
                    {
                        Label = summary.Method,
                        Amount = summary.Total,
                        IsTotal = false,
                        IsLast = false
                    });
                }

                // The total line is added only when two or more groups remain; a single group
                // already equals the total, because the dropped groups sum to zero.
                if (summaryByPayment.Count > 1)
                {
                    newSummaryItems.Add(new SummaryItem
                    {
                        Label = "الإجمالي",
                        Amount = calculatedTotalAmount,
                        IsTotal = true,
                        IsLast = true
                    });
                }
            }

            // Ensures the final item carries IsLast, which matters in the single-group case where
            // no total line set it.
            if (newSummaryItems.Count > 0)
            {
                newSummaryItems[newSummaryItems.Count - 1].IsLast = true;
            }

            SummaryItems = newSummaryItems;
            OnPropertyChanged(nameof(ShowTotalInSummary));
        }

        /// <summary>
        /// Unknown methods share rank 4; OrderBy is stable, so they keep their grouping order after
        /// the three known ones.
        /// </summary>
        protected int GetPaymentMethodOrder(string paymentMethod)
        {
            return paymentMethod switch
            {
                "نقدي" => 1,
                "آجل" => 2,
                "خدمات" => 3,
                _ => 4
            };
        }

        /// <summary>
        /// Raises true, then 100 ms later sets false on the UI thread, so the next call is again a
        /// change from false to true.
        /// </summary>
        public void RefocusSearchBox()
        {
            ShouldFocusSearchBox = true;
            Task.Delay(100).ContinueWith(_ =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => ShouldFocusSearchBox = false);
            });
        }

        /// <summary>
        /// Stops a pending search, cancels the current filter token and hides the overlay at once.
        /// The epoch and generation counters are left as they are, so a run that finishes later
        /// still applies its result.
        /// </summary>
        public void CancelLoading()
        {
            _searchDebounceTimer?.Stop();
            _filterCts?.Cancel();
            IsLoading = false;
        }

        /// <summary>
        /// Writes both backing fields directly and raises both properties, so the two changes cause
        /// one FilterInvoicesAsync call instead of two.
        /// </summary>
        public void SetDateFilter(DateTime? fromDate, DateTime? toDate)
        {
            _fromDate = fromDate;
            _toDate = toDate;
            OnPropertyChanged(nameof(FromDate));
            OnPropertyChanged(nameof(ToDate));
            FilterInvoicesAsync();
        }

        /// <summary>
        /// Same update without a reload; _isDirty records that the loaded data no longer matches
        /// the dates.
        /// </summary>
        public void SetDateFilterSilent(DateTime? fromDate, DateTime? toDate)
        {
            _fromDate = fromDate;
            _toDate = toDate;
            OnPropertyChanged(nameof(FromDate));
            OnPropertyChanged(nameof(ToDate));
            _isDirty = true;
        }

        public void MarkDirty()
        {
            _isDirty = true;
        }

        /// <summary>
        /// Default does nothing; a subclass can override it.
        /// </summary>
        public virtual void SuppressAutoLoad()
        {
        }

        /// <summary>
        /// Rebuilds the list with an all-users entry (UserId null) first, then one entry per
        /// employee. The selection is written to the field, so the setter's FilterInvoicesAsync is
        /// not triggered; only the property change is raised.
        /// </summary>
        protected async Task LoadUserFiltersAsync()
        {
            try
            {
                UserFilters.Clear();
                var allUsersItem = new UserFilterItem { UserId = null, DisplayName = "جميع المستخدمين" };
                UserFilters.Add(allUsersItem);

                var employees = await _userService.GetAllEmployeesAsync();
                foreach (var emp in employees)
                {
                    UserFilters.Add(new UserFilterItem { UserId = emp.Id, DisplayName = emp.Username });
                }

                _selectedUserFilter = allUsersItem;
                OnPropertyChanged(nameof(SelectedUserFilter));
            }
            catch (Exception ex)
            {
                AppLog.Warn("Invoices", "فشل تحميل قائمة الموظفين", ex);
                if (UserFilters.Count > 0 && _selectedUserFilter == null)
                {
                    _selectedUserFilter = UserFilters[0];
                    OnPropertyChanged(nameof(SelectedUserFilter));
                }
            }
        }

        /// <summary>
        /// A signed-in non-Admin user always gets their own id, whatever is selected. Otherwise the
        /// selected entry's id is used, and null (the all-users entry or no selection) means no
        /// employee filter.
        /// </summary>
        protected int? GetFilterUserId()
        {
            if (App.CurrentUser != null && App.CurrentUser.Role != "Admin")
            {
                return App.CurrentUser.Id;
            }
            return SelectedUserFilter?.UserId;
        }

        public void SetTabTotal(decimal total)
        {
            TabTotal = total;
        }

        /// <summary>
        /// Defaults do nothing; this method and its silent form are hooks for subclasses.
        /// </summary>
        public virtual void SetEmployeeFilter(int? employeeId)
        {
        }

        public virtual void SetEmployeeFilterSilent(int? employeeId)
        {
        }
    }
}
