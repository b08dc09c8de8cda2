/*
 * Loads customer and supplier debt entries and payments for the current date range, keeps them in
 * memory, and rebuilds the grid, option totals and summary whenever a filter or the search
 * changes. LoadInvoicesAsync, FilterInvoicesAsync and OnDataChanged each take the shared _dbLock,
 * fetch both parties in parallel through StartDebtsFetch, and end in ApplyFilters. ApplyFilters
 * narrows the searched rows by party tab, then transaction type, then payment kind and service
 * name, and afterwards refreshes deleted rows, totals, summary and sub-filter state in that order.
 * Every selection is a string field compared against the same Arabic option values, so all filter
 * paths must use identical literals.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using pos_app.Screens.Invoices.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Invoices.DebtsTab
{
    /// <summary>
    /// Adds the debts view to the shared invoices view model; _selectedOperationTypeFilter carries
    /// the party tab and _selectedPaymentMethodFilter the transaction type, both compared here
    /// against literal option values.
    /// </summary>
    public class DebtsTabViewModel : BaseInvoicesViewModel
    {
        private readonly ICustomerService _customerService;
        private readonly ISupplierService _supplierService;
        /// <summary>
        /// Set before a load is awaited, so a second EnsureDataLoadedAsync call made during the
        /// first does not start another fetch; only InvalidateDataCache clears it.
        /// </summary>
        private bool _isDataLoaded;
        /// <summary>
        /// Employee picked by an admin; for non-admin users GetFilterUserId ignores it.
        /// </summary>
        private int? _employeeFilterId;

        protected override string ReportTitle => "تَقرير الديون والسدادات";

        // الصافي: الديون (آجل/دين قديم) والمرتجع الآجل تُجمع، والسدادات تُطرح.
        private static decimal CalcNetFromList(IEnumerable<InvoiceDisplayModel> items)
        {
            // Entries whose type is in none of the four sets add nothing to any bucket.
            decimal deferred = 0m, returns = 0m, payments = 0m;
            foreach (var inv in items)
            {
                // The branches are exclusive, so each entry lands in one bucket at most.
                if (CreditTypes.Contains(inv.OperationType) || OldDebtTypes.Contains(inv.OperationType))
                    deferred += inv.TotalAmount;
                else if (CreditReturnTypes.Contains(inv.OperationType))
                    returns += inv.TotalAmount;
                else if (PaymentTypes.Contains(inv.OperationType))
                    payments += inv.TotalAmount;
            }
            // Example: a 500 deferred sale, a 100 old debt, a 50 credit return and a 200 payment
            // give 500 + 100 + 50 - 200 = 450.
            return deferred + returns - payments;
        }

        /// <summary>
        /// Every live entry fetched for the range; it is replaced as a whole on each load and never
        /// filtered in place, so search and filters can be reapplied without a database call.
        /// </summary>
        private List<InvoiceDisplayModel> _allInvoices = new();
        /// <summary>
        /// Deleted entries for the range; they reach the view only through SetDeletedShown and
        /// never enter Invoices or any total.
        /// </summary>
        private List<InvoiceDisplayModel> _allDeleted = new();
        /// <summary>
        /// Meaningful only while the transaction type is the payment option;
        /// RefreshPaymentSubFilterState puts it back to all otherwise.
        /// </summary>
        private string _selectedPaymentSubFilter = "الكل";

        private ObservableCollection<PaymentMethodFilter> _paymentSubFilters = new();
        public ObservableCollection<PaymentMethodFilter> PaymentSubFilters
        {
            get => _paymentSubFilters;
            set => SetProperty(ref _paymentSubFilters, value);
        }

        /// <summary>
        /// Depends on a base field, so RefreshPaymentSubFilterState raises its change notice by
        /// hand.
        /// </summary>
        public bool ShowPaymentSubFilter => _selectedPaymentMethodFilter == "سداد";

        public ICommand FilterByPaymentSubCommand { get; }

        // فلتر الخدمة تحت فلتر (خدمات) للسدادات فقط، مبني ديناميكياً من أنواع الخدمات الموجودة فعلاً.
        private string _selectedPaymentServiceType = "الكل";
        private ObservableCollection<PaymentMethodFilter> _paymentServiceTypeFilters = new();
        public ObservableCollection<PaymentMethodFilter> PaymentServiceTypeFilters
        {
            get => _paymentServiceTypeFilters;
            set => SetProperty(ref _paymentServiceTypeFilters, value);
        }
        /// <summary>
        /// Count &gt; 1 means the all option plus at least one service name, so the row stays
        /// hidden when no services payment carries a name.
        /// </summary>
        public bool ShowPaymentServiceTypeFilter
            => _selectedPaymentMethodFilter == "سداد" && _selectedPaymentSubFilter == "خدمات" && PaymentServiceTypeFilters.Count > 1;

        public ICommand FilterByPaymentServiceTypeCommand { get; }

        private void SetupPaymentSubFilters()
        {
            // Totals start unset and are filled by RefreshPaymentSubFilterState once data is
            // loaded.
            PaymentSubFilters = new ObservableCollection<PaymentMethodFilter>
            {
                new PaymentMethodFilter { Name = "الكل",   Value = "الكل", IsSelected = true },
                new PaymentMethodFilter { Name = "نقدي",   Value = "نقدي" },
                new PaymentMethodFilter { Name = "خدمات",  Value = "خدمات" }
            };
        }

        private void FilterByPaymentSub(PaymentMethodFilter filter)
        {
            if (filter == null) return;
            _selectedPaymentSubFilter = filter.Value;
            foreach (var f in PaymentSubFilters)
                f.IsSelected = ReferenceEquals(f, filter);
            _selectedPaymentServiceType = "الكل"; // تغيير الفئة العليا يعيد للكل
            // ApplyFilters ends by rebuilding the service list, which then marks its all option as
            // selected.
            ApplyFilters();
        }

        private void FilterByPaymentServiceType(PaymentMethodFilter filter)
        {
            if (filter == null) return;
            _selectedPaymentServiceType = filter.Value;
            foreach (var f in PaymentServiceTypeFilters)
                f.IsSelected = ReferenceEquals(f, filter);
            ApplyFilters();
        }

        /// <summary>
        /// Runs at the end of every ApplyFilters pass. Outside the payment option it resets both
        /// sub-selections; inside it recomputes each sub-option total from the party-filtered
        /// payments, ignoring the current sub-selection, so each total shows what choosing that
        /// option would list.
        /// </summary>
        private void RefreshPaymentSubFilterState()
        {
            if (_selectedPaymentMethodFilter != "سداد")
            {
                if (_selectedPaymentSubFilter != "الكل")
                {
                    _selectedPaymentSubFilter = "الكل";
                    foreach (var filter in PaymentSubFilters)
                        filter.IsSelected = filter.Value == "الكل";
                }
                _selectedPaymentServiceType = "الكل";
            }
            else
            {
                // GetPartyFilteredInvoices applies the search and party tab only, not the
                // transaction or sub filters.
                var partyPayments = GetPartyFilteredInvoices().Where(i => PaymentTypes.Contains(i.OperationType)).ToList();
                foreach (var filter in PaymentSubFilters)
                {
                    // Example: a 300 cash payment and a 200 services payment give 500 on all, 300
                    // on cash and 200 on services.
                    filter.Total = filter.Value == "الكل"
                        ? partyPayments.Sum(i => i.TotalAmount)
                        : partyPayments.Where(i => i.PaymentKind == filter.Value).Sum(i => i.TotalAmount);
                    filter.IsSelected = filter.Value == _selectedPaymentSubFilter;
                }
                BuildPaymentServiceTypeFilters(partyPayments);
            }
            OnPropertyChanged(nameof(ShowPaymentSubFilter));
            OnPropertyChanged(nameof(ShowPaymentServiceTypeFilter));
        }

        /// <summary>
        /// Rebuilds the service-name options from services payments with a non-empty name; names
        /// are distinct and sorted, and the all option totals every named services payment.
        /// </summary>
        private void BuildPaymentServiceTypeFilters(List<InvoiceDisplayModel> partyPayments)
        {
            var servicePayments = partyPayments
                .Where(i => i.PaymentKind == "خدمات" && !string.IsNullOrEmpty(i.ServiceName))
                .ToList();
            var serviceNames = servicePayments.Select(i => i.ServiceName).Distinct().OrderBy(n => n).ToList();

            // A selected name that is no longer present falls back to all, so later filter passes
            // do not use a choice the list no longer offers.
            if (_selectedPaymentServiceType != "الكل" && !serviceNames.Contains(_selectedPaymentServiceType))
                _selectedPaymentServiceType = "الكل";

            var filters = new ObservableCollection<PaymentMethodFilter>
            {
                new PaymentMethodFilter
                {
                    Name = "الكل", Value = "الكل",
                    IsSelected = _selectedPaymentServiceType == "الكل",
                    Total = servicePayments.Sum(i => i.TotalAmount)
                }
            };
            foreach (var name in serviceNames)
            {
                filters.Add(new PaymentMethodFilter
                {
                    Name = name, Value = name,
                    IsSelected = _selectedPaymentServiceType == name,
                    Total = servicePayments.Where(i => i.ServiceName == name).Sum(i => i.TotalAmount)
                });
            }
            // Assigning through the property raises change notice for the new list;
            // ShowPaymentServiceTypeFilter reads its count and is raised by the caller afterwards.
            PaymentServiceTypeFilters = filters;
        }

        #region اسماء الفلاتر لعرض رسائل الخطأ

        // أنواع المعاملات في سجل التغييرات:
        protected override IReadOnlyCollection<string> ChangeKinds { get; } =
            new[] { "Sale", "SaleReturn", "Purchase", "PurchaseReturn", "CustomerEntry", "SupplierEntry" };

        #endregion

        /// <summary>
        /// The search result over _allInvoices; with an empty search it is the same list instance,
        /// so it must never be changed in place.
        /// </summary>
        private List<InvoiceDisplayModel> _searchedInvoices = new();

        /// <summary>
        /// Subscribes to customer and supplier change events so edits made elsewhere either reload
        /// this tab or mark it dirty; the filter lists are built before the commands, and no data
        /// is loaded here.
        /// </summary>
        public DebtsTabViewModel(ICustomerService customerService, ISupplierService supplierService, IServiceManagementService serviceManagementService, IUserService userService) : base(serviceManagementService, userService)
        {
            _customerService = customerService;
            _supplierService = supplierService;

            CustomerEvents.CustomersChanged += OnDataChanged;
            SupplierEvents.SuppliersChanged += OnDataChanged;

            // These two values are the ones ApplyFilters, UpdateFilterTotals, UpdateDebtSummary
            // and ShownDeleted compare against.
            SetupOperationTypeFilters("زبائن", "موردين");
            SetupTransactionTypeFilters();
            SetupPaymentSubFilters();

            FilterByPaymentSubCommand = new RelayCommand(p => FilterByPaymentSub(p as PaymentMethodFilter));
            FilterByPaymentServiceTypeCommand = new RelayCommand(p => FilterByPaymentServiceType(p as PaymentMethodFilter));
        }

        /// <summary>
        /// Each Value here has a matching branch in ApplyFilters, UpdateFilterTotals,
        /// UpdateDebtSummary and ShownDeleted, so adding an option means adding a branch in each.
        /// </summary>
        private void SetupTransactionTypeFilters()
        {
            PaymentMethodFilters = new ObservableCollection<PaymentMethodFilter>
            {
                new PaymentMethodFilter { Name = "الكل",       Value = "الكل",       IsSelected = true },
                new PaymentMethodFilter { Name = "آجل",        Value = "آجل" },
                new PaymentMethodFilter { Name = "دين قديم",   Value = "دين قديم" },
                new PaymentMethodFilter { Name = "مرتجع آجل",  Value = "مرتجع آجل" },
                new PaymentMethodFilter { Name = "سداد",       Value = "سداد" }
            };
            // Set together with the list so the stored selection agrees with the option marked
            // selected.
            _selectedPaymentMethodFilter = "الكل";
        }
        /// <summary>
        /// Refetches at once because the user id is applied by the services during the fetch, not
        /// in memory.
        /// </summary>
        public override void SetEmployeeFilter(int? employeeId)
        {
            _employeeFilterId = employeeId;
            FilterInvoicesAsync();
        }

        // تعيين المستخدم دون إعادة التحميل
        public override void SetEmployeeFilterSilent(int? employeeId)
        {
            _employeeFilterId = employeeId;
        }

        /// <summary>
        /// Non-admin users are always limited to their own entries; an admin, or no logged-in user,
        /// gets the chosen employee, where null means everyone.
        /// </summary>
        private int? GetFilterUserId()
            => App.CurrentUser != null && App.CurrentUser.Role != "Admin" ? App.CurrentUser.Id : _employeeFilterId;

        /// <summary>
        /// Loads the first time or after the tab was marked dirty; both flags are cleared before
        /// awaiting, so a repeated call during the load returns without fetching.
        /// </summary>
        public async Task EnsureDataLoadedAsync()
        {
            if (!_isDataLoaded || _isDirty)
            {
                _isDataLoaded = true;
                _isDirty = false;
                await LoadInvoicesAsync();
            }
        }

        // منع التحميل التلقائي
        public override void SuppressAutoLoad()
        {
            _isDataLoaded = true;
            _isDirty = false;
        }

        /// <summary>
        /// Drops every cached row and empties the grid and deleted rows, so nothing stale stays
        /// visible and the next EnsureDataLoadedAsync refetches.
        /// </summary>
        public void InvalidateDataCache()
        {
            _isDataLoaded = false;
            _allInvoices.Clear();
            _searchedInvoices = new();
            _allDeleted = new();
            SetDeletedShown([]);
            Invoices = new ObservableCollection<InvoiceDisplayModel>();
        }
        /// <summary>
        /// Handles customer or supplier edits made elsewhere. While the screen or this tab is
        /// hidden it only marks the data dirty for EnsureDataLoadedAsync; otherwise it reloads
        /// under _dbLock without a cancellation token, so this reload is not tied to the filter
        /// token.
        /// </summary>
        private async void OnDataChanged(object sender, EventArgs e)
        {
            if (!IsInvoicesScreenVisible || !IsActiveTab)
            {
                MarkDirty();
                return;
            }

            BeginLoadingOverlay();
            await _dbLock.WaitAsync();
            try
            {
                await LoadInvoicesInternalAsync();
            }
            finally
            {
                // Released in finally so a failed load never leaves the lock held.
                _dbLock.Release();
                EndLoadingOverlayAfterRenderAsync();
            }
        }

        /// <summary>
        /// Full reload. ResetFilterCancellation hands out the token for this request, and the epoch
        /// captured beforehand is what EndLoadingOverlayIfCurrent receives when the request is
        /// cancelled.
        /// </summary>
        public override async Task LoadInvoicesAsync()
        {
            BeginLoadingOverlay();
            var epoch = LoadingEpoch;
            _isDirty = false;
            var token = ResetFilterCancellation();

            try
            {
                // Waiting with the token lets a newer request abandon this one while it is queued
                // behind another load; the lock was not taken then, so it must not be released,
                // which is why this wait has its own try.
                await _dbLock.WaitAsync(token);
            }
            catch (OperationCanceledException)
            {
                EndLoadingOverlayIfCurrent(epoch);
                return;
            }

            try
            {
                // Checked again after the lock is taken, because cancellation can arrive between
                // the wait and this point.
                if (token.IsCancellationRequested) return;
                await LoadInvoicesInternalAsync(token);
            }
            finally
            {
                _dbLock.Release();
                // Only an uncancelled request waits for rendering before hiding the overlay; a
                // cancelled one ends it by epoch.
                if (!token.IsCancellationRequested) EndLoadingOverlayAfterRenderAsync();
                else EndLoadingOverlayIfCurrent(epoch);
            }
        }

        // جلب الزبائن والموردين بالتوازي
        private (Task<(List<InvoiceDisplayModel> updates, List<InvoiceDisplayModel> payments)> customerTask,
                 Task<(List<InvoiceDisplayModel> updates, List<InvoiceDisplayModel> payments)> supplierTask)
            StartDebtsFetch(int? filterUserId)
        {
            // The dates are read once so both parties query the same range even if FromDate or
            // ToDate change while the tasks run.
            var from = FromDate;
            var to = ToDate;
            // Both party tasks are started before either is awaited, so they run together; inside
            // each, the debts query and the payments query run one after the other.
            var customerTask = OffUiAsync(_customerService, async c =>
            {
                var updates = await c.GetCustomerDebtsDisplayModelsAsync(from, to, filterUserId);
                var payments = await c.GetCustomerPaymentsDisplayModelsAsync(from, to, filterUserId);
                return (updates, payments);
            });
            var supplierTask = OffUiAsync(_supplierService, async s =>
            {
                var updates = await s.GetSupplierDebtsDisplayModelsAsync(from, to, filterUserId);
                var payments = await s.GetSupplierPaymentsDisplayModelsAsync(from, to, filterUserId);
                return (updates, payments);
            });
            return (customerTask, supplierTask);
        }

        /// <summary>
        /// Merges the four result lists into a new _allInvoices, fetches deleted entries and change
        /// marks, then calls ApplyFilters. The token is checked only between steps, so started
        /// queries still finish and their results are dropped on cancel; other errors show a dialog
        /// unless the request was cancelled.
        /// </summary>
        private async Task LoadInvoicesInternalAsync(CancellationToken token = default)
        {
            try
            {
                var filterUserId = GetFilterUserId();
                var (customerTask, supplierTask) = StartDebtsFetch(filterUserId);

                // WhenAll rethrows a failure into the catch below; reading Result afterwards
                // cannot block because both tasks have completed.
                await Task.WhenAll(customerTask, supplierTask);
                if (token.IsCancellationRequested) return;

                var (customerUpdatesResult, customerPaymentsResult) = customerTask.Result;
                var (supplierUpdatesResult, supplierPaymentsResult) = supplierTask.Result;

                // Capacity is the sum of the four counts. The order is customer debts, supplier
                // debts, customer payments, supplier payments; the grid later sorts by date with a
                // stable sort, so this order shows only among equal timestamps.
                _allInvoices = new List<InvoiceDisplayModel>(
                    customerUpdatesResult.Count + supplierUpdatesResult.Count +
                    customerPaymentsResult.Count + supplierPaymentsResult.Count);
                _allInvoices.AddRange(customerUpdatesResult);
                _allInvoices.AddRange(supplierUpdatesResult);
                _allInvoices.AddRange(customerPaymentsResult);
                _allInvoices.AddRange(supplierPaymentsResult);

                // Notes are cleaned on each load before the search runs, so the search matches the
                // notes as shown.
                foreach (var item in _allInvoices)
                    item.Notes = Shared.Helpers.NotesHelper.StripLegacyServiceTag(item.Notes);

                // دمج الحركات المحذوفة ضمن الجدول (بعلامة ملغاة)
                var deletedInfos = await Shared.Services.DocumentDelete.DocumentDeleteGateway.DeletedInRangeAsync(FromDate, ToDate);
                // Deleted rows get the same user restriction and date range as live ones.
                _allDeleted = DeletedInvoiceRows.Debts(deletedInfos, filterUserId, FromDate, ToDate);

                // علامات الشريط: بأرقام المعاملات المعروضة وحدها
                var changes = Changes;
                var changeMarks = await LoadChangeMarksAsync(FromDate, ToDate);
                // Only live change numbers are passed, together with a flag that is true exactly
                // when no user restriction applies, and EntryKinds as the allowed kinds.
                changes.SetSources(changeMarks, deletedInfos,
                    _allInvoices.Select(i => i.ChangeNumber).ToHashSet(),
                    !filterUserId.HasValue, EntryKinds);

                if (token.IsCancellationRequested) return;
                ApplyFilters();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested)
                    DialogHelper.SafeShow("خطأ في تحميل الديون والسدادات: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sets the total shown on each party and transaction-type option from the searched rows.
        /// Party totals ignore the transaction filter, and the all party total is customer net
        /// minus supplier net; for example, a customer net of 450 and a supplier net of 120 give
        /// 330.
        /// </summary>
        private void UpdateFilterTotals()
        {
            foreach (var filter in OperationTypeFilters)
            {
                if (filter.Value == "الكل")
                {
                    var customers = _searchedInvoices.Where(i => i.CustomerType == "زبون");
                    var suppliers = _searchedInvoices.Where(i => i.CustomerType == "مورد");
                    filter.Total = CalcNetFromList(customers) - CalcNetFromList(suppliers);
                }
                else
                {
                    string partyType = filter.Value == "زبائن" ? "زبون" : "مورد";
                    var subset = _searchedInvoices.Where(i => i.CustomerType == partyType);
                    filter.Total = CalcNetFromList(subset);
                }
            }

            // Transaction-type totals respect the party tab but not the current transaction
            // selection, so each option shows what choosing it would list.
            foreach (var filter in PaymentMethodFilters)
            {
                if (filter.Value == "الكل")
                {
                    // With both parties shown, the net is split by party before subtracting, so
                    // supplier debts are not added onto customer debts.
                    IEnumerable<InvoiceDisplayModel> baseList = _searchedInvoices;
                    if (_selectedOperationTypeFilter == "زبائن")
                        baseList = baseList.Where(i => i.CustomerType == "زبون");
                    else if (_selectedOperationTypeFilter == "موردين")
                        baseList = baseList.Where(i => i.CustomerType == "مورد");

                    if (_selectedOperationTypeFilter == "الكل")
                    {
                        var customers = baseList.Where(i => i.CustomerType == "زبون");
                        var suppliers = baseList.Where(i => i.CustomerType == "مورد");
                        filter.Total = CalcNetFromList(customers) - CalcNetFromList(suppliers);
                    }
                    else
                    {
                        filter.Total = CalcNetFromList(baseList);
                    }
                    continue;
                }

                // Single-type options are plain sums, not nets, so the payment option shows
                // payments as a positive amount.
                if (filter.Value == "آجل")
                {
                    var partyList = GetPartyFilteredInvoices();
                    filter.Total = partyList.Where(i => CreditTypes.Contains(i.OperationType)).Sum(i => i.TotalAmount);
                }
                else if (filter.Value == "دين قديم")
                {
                    var partyList = GetPartyFilteredInvoices();
                    filter.Total = partyList.Where(i => OldDebtTypes.Contains(i.OperationType)).Sum(i => i.TotalAmount);
                }
                else if (filter.Value == "مرتجع آجل")
                {
                    var partyList = GetPartyFilteredInvoices();
                    filter.Total = partyList.Where(i => CreditReturnTypes.Contains(i.OperationType)).Sum(i => i.TotalAmount);
                }
                else if (filter.Value == "سداد")
                {
                    var partyList = GetPartyFilteredInvoices();
                    filter.Total = partyList.Where(i => PaymentTypes.Contains(i.OperationType)).Sum(i => i.TotalAmount);
                }
            }
        }

        // قائمة البيانات مفلترة حسب تبويب الزبائن/الموردين فقط (بدون فلتر نوع العملية)
        private List<InvoiceDisplayModel> GetPartyFilteredInvoices()
        {
            IEnumerable<InvoiceDisplayModel> list = _searchedInvoices;
            if (_selectedOperationTypeFilter == "زبائن")
                list = list.Where(i => i.CustomerType == "زبون");
            else if (_selectedOperationTypeFilter == "موردين")
                list = list.Where(i => i.CustomerType == "مورد");
            // Copied into a new list on each call, so callers can enumerate it more than once.
            return [.. list];
        }

        // تطبيق البحث والفلاتر في الذاكرة دون إعادة جلب من قاعدة البيانات
        protected override void ApplyInMemoryFilters()
        {
            ApplyFilters();
        }
        /// <summary>
        /// Rebuilds everything visible from _allInvoices without a database call. The order
        /// matters: search first, then the grid, then totals and summary, which read
        /// _searchedInvoices and Invoices, and last the sub-filter state, which may reset the
        /// sub-selections for the next pass.
        /// </summary>
        private void ApplyFilters()
        {
            RefreshSearchedInvoices();

            // The filters stack as deferred Where clauses and run once, when the grid collection
            // is built below.
            IEnumerable<InvoiceDisplayModel> filtered = _searchedInvoices;

            // فلتر تبويب الزبائن/الموردين
            if (_selectedOperationTypeFilter != "الكل")
            {
                if (_selectedOperationTypeFilter == "زبائن")
                    filtered = filtered.Where(i => i.CustomerType == "زبون");
                else if (_selectedOperationTypeFilter == "موردين")
                    filtered = filtered.Where(i => i.CustomerType == "مورد");
            }

            // فلتر نوع المعاملة الرئيسي
            if (_selectedPaymentMethodFilter != "الكل")
            {
                if (_selectedPaymentMethodFilter == "آجل")
                    filtered = filtered.Where(i => CreditTypes.Contains(i.OperationType));
                else if (_selectedPaymentMethodFilter == "دين قديم")
                    filtered = filtered.Where(i => OldDebtTypes.Contains(i.OperationType));
                else if (_selectedPaymentMethodFilter == "مرتجع آجل")
                    filtered = filtered.Where(i => CreditReturnTypes.Contains(i.OperationType));
                else if (_selectedPaymentMethodFilter == "سداد")
                    filtered = filtered.Where(i => PaymentTypes.Contains(i.OperationType));
            }

            // فلتر إضافي تحت فلتر السداد (نقدي / خدمات)
            if (_selectedPaymentMethodFilter == "سداد")
            {
                if (_selectedPaymentSubFilter == "نقدي")
                    filtered = filtered.Where(i => i.PaymentKind == "نقدي");
                else if (_selectedPaymentSubFilter == "خدمات")
                {
                    // The service-name lambda reads _selectedPaymentServiceType when enumerated,
                    // which happens at the grid build below, before RefreshPaymentSubFilterState
                    // can reset it.
                    filtered = filtered.Where(i => i.PaymentKind == "خدمات");
                    // فلتر نوع الخدمة (يظهر فقط عند وجود أكثر من خدمة مستخدمة في القائمة الحالية)
                    if (_selectedPaymentServiceType != "الكل")
                        filtered = filtered.Where(i => i.ServiceName == _selectedPaymentServiceType);
                }
            }

            // Deleted rows are handed over separately and never enter Invoices, so they add
            // nothing to any total.
            SetDeletedShown(ShownDeleted());
            // Newest first; a new collection is assigned instead of changing the old one, so the
            // grid rebinds once.
            Invoices = new ObservableCollection<InvoiceDisplayModel>(filtered.OrderByDescending(i => i.DateTime));

            UpdateFilterTotals();
            // UpdateDebtSummary sums Invoices for single-type options, so it must run after the
            // grid is rebuilt.
            UpdateDebtSummary();
            RefreshPaymentSubFilterState();
        }

        /// <summary>
        /// Builds the summary lines. With no transaction filter it shows a net, split by party when
        /// both parties are shown, or debts and payments for one party; with a transaction filter
        /// it sums the visible grid rows, which already include the payment and service
        /// sub-filters.
        /// </summary>
        private void UpdateDebtSummary()
        {
            var items = new ObservableCollection<SummaryItem>();
            IEnumerable<InvoiceDisplayModel> baseList = _searchedInvoices;
            if (_selectedOperationTypeFilter == "زبائن")
                baseList = baseList.Where(i => i.CustomerType == "زبون");
            else if (_selectedOperationTypeFilter == "موردين")
                baseList = baseList.Where(i => i.CustomerType == "مورد");

            var updates = baseList.ToList();

            if (_selectedPaymentMethodFilter == "الكل")
            {
                decimal netBalance;
                if (_selectedOperationTypeFilter == "الكل")
                {
                    // الزبائن والموردين معاً: الصافي الإجمالي = صافي الزبائن − صافي الموردين،
                    // مع ذكر كل جزء؛ وإلا تُخفى ديون أحدهما تحت الصافي المدمج.
                    decimal custNet = CalcNetFromList(updates.Where(i => i.CustomerType == "زبون"));
                    decimal suppNet = CalcNetFromList(updates.Where(i => i.CustomerType == "مورد"));
                    // Example: a customer net of 450 and a supplier net of 600 give -150, shown
                    // with the label for what we owe and an amount of 150.
                    netBalance = custNet - suppNet;
                    items.Add(new SummaryItem { Label = "صافي ديون الزبائن", Amount = custNet });
                    items.Add(new SummaryItem { Label = "صافي ديون الموردين", Amount = suppNet });
                }
                else
                {
                    decimal totalCredit = updates.Where(i => CreditTypes.Contains(i.OperationType) || OldDebtTypes.Contains(i.OperationType)).Sum(i => i.TotalAmount); // الدين القديم يزيد الدين
                    decimal totalReturn = updates.Where(i => CreditReturnTypes.Contains(i.OperationType)).Sum(i => i.TotalAmount);
                    decimal totalPayments = updates.Where(i => PaymentTypes.Contains(i.OperationType)).Sum(i => i.TotalAmount);
                    // Returns count with debts, as in CalcNetFromList. Example: credit 600,
                    // returns 50 and payments 200 give 450 under the period net label; a negative
                    // result takes the surplus label.
                    netBalance = totalCredit + totalReturn - totalPayments;
                    items.Add(new SummaryItem { Label = "إجمالي الديون", Amount = totalCredit + totalReturn });
                    items.Add(new SummaryItem { Label = "إجمالي السدادات", Amount = totalPayments });
                }

                items.Add(new SummaryItem
                {
                    Label = _selectedOperationTypeFilter == "الكل"
                        ? (netBalance < 0 ? "صافي (علينا)" : "صافي (لنا)")
                        : (netBalance < 0 ? "فائض الفترة" : "صافي الفترة"),
                    Amount = Math.Abs(netBalance),
                    IsTotal = true,
                    IsLast = true
                });

                // The summary line above shows Math.Abs with the sign moved into its label, while
                // TotalAmount keeps the signed value.
                TotalAmount = netBalance;
            }
            else
            {
                // Summed from Invoices rather than _searchedInvoices, so the sub-filters count
                // here but not in UpdateFilterTotals.
                var totalAmount = Invoices.ToList().Sum(i => i.TotalAmount);
                string label = _selectedPaymentMethodFilter switch
                {
                    "آجل" => "إجمالي الآجل",
                    "دين قديم" => "إجمالي الدين القديم",
                    "مرتجع آجل" => "إجمالي المرتجع الآجل",
                    "سداد" => "إجمالي السداد",
                    _ => "الإجمالي"
                };
                items.Add(new SummaryItem { Label = label, Amount = totalAmount, IsTotal = true, IsLast = true });
            }

            // Makes sure the final line is flagged last even though earlier lines are added
            // without the flag.
            if (items.Count > 0) items[items.Count - 1].IsLast = true;
            SummaryItems = items;
        }

        /// <summary>
        /// Refetches after a date or employee change with the same lock, token and overlay handling
        /// as LoadInvoicesAsync; as an async void override it must catch its own exceptions, since
        /// no caller can await it.
        /// </summary>
        protected override async void FilterInvoicesAsync()
        {
            BeginLoadingOverlay();
            var epoch = LoadingEpoch;
            var token = ResetFilterCancellation();

            try
            {
                await _dbLock.WaitAsync(token);
            }
            catch (OperationCanceledException)
            {
                EndLoadingOverlayIfCurrent(epoch);
                return;
            }
            try
            {
                if (token.IsCancellationRequested) return;
                await FilterInvoicesInternalAsync(token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested)
                    DialogHelper.SafeShow("خطأ في فلترة الديون: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _dbLock.Release();
                if (!token.IsCancellationRequested) EndLoadingOverlayAfterRenderAsync();
                else EndLoadingOverlayIfCurrent(epoch);
            }
        }

        /// <summary>
        /// Same fetch and merge as LoadInvoicesInternalAsync, but with no catch of its own;
        /// failures reach FilterInvoicesAsync.
        /// </summary>
        private async Task FilterInvoicesInternalAsync(CancellationToken token = default)
        {
            // Marking the data loaded first keeps EnsureDataLoadedAsync from refetching right
            // after a filter-driven load.
            _isDataLoaded = true;
            _isDirty = false;

            var filterUserId = GetFilterUserId();
            var (customerTask, supplierTask) = StartDebtsFetch(filterUserId);

            await Task.WhenAll(customerTask, supplierTask);
            if (token.IsCancellationRequested) return;

            var (customerUpdatesResult, customerPaymentsResult) = customerTask.Result;
            var (supplierUpdatesResult, supplierPaymentsResult) = supplierTask.Result;

            _allInvoices = new List<InvoiceDisplayModel>(
                customerUpdatesResult.Count + supplierUpdatesResult.Count +
                customerPaymentsResult.Count + supplierPaymentsResult.Count);
            _allInvoices.AddRange(customerUpdatesResult);
            _allInvoices.AddRange(supplierUpdatesResult);
            _allInvoices.AddRange(customerPaymentsResult);
            _allInvoices.AddRange(supplierPaymentsResult);

            // إزالة علامة الخدمة القديمة من الملاحظات المخزنة
            foreach (var item in _allInvoices)
                item.Notes = Shared.Helpers.NotesHelper.StripLegacyServiceTag(item.Notes);

            // دمج الحركات المحذوفة ضمن الجدول (بعلامة ملغاة)
            var deletedInfos = await Shared.Services.DocumentDelete.DocumentDeleteGateway.DeletedInRangeAsync(FromDate, ToDate);
            _allDeleted = DeletedInvoiceRows.Debts(deletedInfos, filterUserId, FromDate, ToDate);

            // علامات الشريط: بأرقام المعاملات المعروضة وحدها
            var changes = Changes;
            var changeMarks = await LoadChangeMarksAsync(FromDate, ToDate);
            changes.SetSources(changeMarks, deletedInfos,
                _allInvoices.Select(i => i.ChangeNumber).ToHashSet(),
                !filterUserId.HasValue, EntryKinds);

            if (token.IsCancellationRequested) return;
            ApplyFilters();
        }

        /// <summary>
        /// The title depends only on whether the type is one of the two payment types, so old debts
        /// and credit returns are titled as debts.
        /// </summary>
        protected override void ViewInvoice(InvoiceDisplayModel invoice)
        {
            if (invoice == null) return;
            string title = PaymentTypes.Contains(invoice.OperationType) ? "تفاصيل السداد" : "تفاصيل الدين";
            // The amount uses N2, two decimals in the current culture, followed by the currency
            // label; missing notes show a dash.
            DialogHelper.ShowInfo(
                $"{title}\n\nرقم الحركة: {invoice.InvoiceNumber}\nالنوع: {invoice.OperationType}\n{invoice.CustomerType}: {invoice.CustomerName}\nالمبلغ: {invoice.TotalAmount:N2} د.ل\nملاحظات: {invoice.Notes ?? "-"}", title);
        }

        protected override void PrintInvoice(InvoiceDisplayModel invoice)
        {
        }

        // ======= حذف حركة الدين/السداد =======
        protected override string ChangesLogTitle => "سجل التغييرات — دين-سداد";

        /// <summary>
        /// Returns null for anything that is not a live row, including rows already cancelled, so
        /// they cannot be deleted again. Supplier rows map to the supplier kind and all others to
        /// the customer kind, whatever their transaction type, identified by Id.
        /// </summary>
        protected override Shared.Services.DocumentDelete.DeleteTarget? DeleteTargetOf(object row)
        {
            if (row is not InvoiceDisplayModel m || m.IsDeleted) return null;
            return new(m.CustomerType == "مورد"
                ? Shared.Services.DocumentDelete.DeleteTargetKind.SupplierEntry
                : Shared.Services.DocumentDelete.DeleteTargetKind.CustomerEntry,
                m.Id);
        }
        #region فلتر البحث 

        /// <summary>
        /// An empty search shares the _allInvoices list instead of copying it; otherwise the text
        /// is parsed once and tested on every row.
        /// </summary>
        private void RefreshSearchedInvoices()
        {
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                _searchedInvoices = _allInvoices;
                return;
            }

            var q = Shared.Helpers.SmartSearch.Parse(SearchText);
            _searchedInvoices = _allInvoices.Where(i => MatchesSearch(q, i)).ToList();
        }

        /// <summary>الصفوف المحذوفة تمر بالفلاتر نفسها لتظهر علامة الإلغاء في مكانها.</summary>
        private List<InvoiceDisplayModel> ShownDeleted()
        {
            IEnumerable<InvoiceDisplayModel> deleted = _allDeleted;
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var q = Shared.Helpers.SmartSearch.Parse(SearchText);
                deleted = deleted.Where(i => MatchesSearch(q, i));
            }
            if (_selectedOperationTypeFilter == "زبائن")
                deleted = deleted.Where(i => i.CustomerType == "زبون");
            else if (_selectedOperationTypeFilter == "موردين")
                deleted = deleted.Where(i => i.CustomerType == "مورد");

            // Follows ApplyFilters branch by branch; a change to one must be made in the other
            // too, or cancelled rows show under the wrong filter.
            if (_selectedPaymentMethodFilter == "آجل")
                deleted = deleted.Where(i => CreditTypes.Contains(i.OperationType));
            else if (_selectedPaymentMethodFilter == "دين قديم")
                deleted = deleted.Where(i => OldDebtTypes.Contains(i.OperationType));
            else if (_selectedPaymentMethodFilter == "مرتجع آجل")
                deleted = deleted.Where(i => CreditReturnTypes.Contains(i.OperationType));
            else if (_selectedPaymentMethodFilter == "سداد")
            {
                deleted = deleted.Where(i => PaymentTypes.Contains(i.OperationType));
                if (_selectedPaymentSubFilter == "نقدي")
                    deleted = deleted.Where(i => i.PaymentKind == "نقدي");
                else if (_selectedPaymentSubFilter == "خدمات")
                {
                    deleted = deleted.Where(i => i.PaymentKind == "خدمات");
                    if (_selectedPaymentServiceType != "الكل")
                        deleted = deleted.Where(i => i.ServiceName == _selectedPaymentServiceType);
                }
            }
            return deleted.ToList();
        }

        /// <summary>
        /// Passes invoice number and phone as one group and name and notes as another; live and
        /// deleted rows use this same matcher, so both answer a search alike.
        /// </summary>
        private static bool MatchesSearch(Shared.Helpers.SmartSearch.Query q, InvoiceDisplayModel i)
            => Shared.Helpers.SmartSearch.Matches(q, new[] { i.InvoiceNumber, i.CustomerPhone }, new[] { i.CustomerName, i.Notes });

        #endregion
        #region الانواع في فلتر انواع الديون

        /// <summary>
        /// These strings must match the OperationType values from the services exactly; an entry
        /// whose type is in none of these sets still appears under the all option but is never
        /// counted in any net or total.
        /// </summary>
        private static readonly HashSet<string> CreditTypes = new() { "آجل", "بيع آجل", "شراء آجل" };
        private static readonly HashSet<string> OldDebtTypes = new() { "دين قديم" };
        private static readonly HashSet<string> CreditReturnTypes = new() { "مرتجع آجل" };
        private static readonly HashSet<string> PaymentTypes = new() { "سداد زبون", "سداد مورد" };
        /// <summary>
        /// Kinds passed with the change marks; narrower than ChangeKinds, which also lists sales
        /// and purchases.
        /// </summary>
        private static readonly string[] EntryKinds = new[] { "CustomerEntry", "SupplierEntry" };
        #endregion
    }
}
