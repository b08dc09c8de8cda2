/*
 * Drives the suppliers screen. It loads the supplier list, tracks checkbox selection for bulk
 * delete and, when a supplier is picked, loads that supplier's ledger transactions and its cash
 * and services purchases and returns. From these it derives six tab views, each with its own date,
 * chip and service-type filters and totals: unified timeline, credit, cash, services, payments and
 * old debt. The unfiltered source lists (the `_all*` fields) are kept intact, and each
 * Apply*Filter method rebuilds its displayed list and totals from them, merging in rows the change
 * log reports as deleted. Every database read or write goes through one SemaphoreSlim. A request
 * counter lets the newest supplier load discard results from older loads still in flight. Commands
 * open the add/edit, payment, old-debt and print dialogs and the embedded purchase and return
 * invoice screens, and static events raised outside the class trigger list and ledger reloads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Caching;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Shared.Services.DocumentDelete;
using pos_app.Shared.Services.PurchaseEdit;
using pos_app.Screens.Purchases;
using pos_app.Screens.PurchaseReturns;
using pos_app.Screens.Invoices.Dialogs;
using pos_app.Screens.Suppliers.Dialogs;
using pos_app.Screens.Suppliers.ViewModels;
using pos_app.Shared.Components;
using pos_app.Shared.Services.DocumentChanges;

namespace pos_app.Screens.Suppliers
{
    /// <summary>
    /// Setters throughout treat a true result from SetProperty as "value changed" and only then
    /// cascade into filter reapplication and extra change notifications. Setting the same value
    /// again therefore does nothing beyond the SetProperty call itself.
    /// </summary>
    public class SuppliersScreenViewModel : BaseViewModel
    {
        /// <summary>
        /// Supplier reads and writes: list, balance, ledger transactions, add/update/delete,
        /// payments and old debt. Every call on it is expected to run while `_dbLock` is held.
        /// </summary>
        private readonly ISupplierService _supplierService;
        /// <summary>
        /// Loads purchases for the cash/services tabs and single purchases for printing and
        /// editing. The same instance is handed to the embedded purchase invoice view model.
        /// </summary>
        private readonly IPurchaseService _purchaseService;
        /// <summary>
        /// Loads purchase returns for the tabs and for printing. The same instance is handed to the
        /// embedded return invoice view model.
        /// </summary>
        private readonly IPurchaseReturnService _purchaseReturnService;
        private readonly IProductService _productService;
        /// <summary>
        /// May be null when the four-argument constructor is used. OpenPurchaseInvoiceAsync checks
        /// it and skips the draft-choice dialog entirely when it is absent.
        /// </summary>
        private readonly IAiPurchaseDraftService _aiDraftService;

        /// <summary>هل فهرس الموردين مضمون الحداثة — يمنع إعادة تحميله خلال 30 ثانية على زيارتَيْ شاشةٍ متتاليتين.</summary>
        private readonly NavigationGuard _suppliersListGuard = new NavigationGuard(TimeSpan.FromSeconds(30));
        /// <summary>
        /// When true, the SelectedSupplier setter still resets filters but skips clearing the
        /// ledger and starting a background load. Callers set it while rebinding the selection to a
        /// freshly loaded Supplier object with the same Id, and then run their own
        /// LoadSupplierMovementsAsync with selectLatest.
        /// </summary>
        private bool _isUpdatingSelection;
        /// <summary>الطلب الجاري لتحميل حركات المورد المختار. كل تبديلٍ للمورد يزيد هذا العدّاد،
        /// فإن عاد تحميلٌ قديمٌ تجاوز كتابَة النتائج — كان التحميل المتأخّر يمسح القائمة الحاليّة
        /// وقت خطأ الاستعلام.</summary>
        private int _movementsRequest;
        /// <summary>
        /// تسلسلٌ للقراءة والكتابة على *الاتصال* — EF Core لا يُجيز عمليتَيْ استعلامٍ متزامنتَيْن على الاتصال
        /// نفسه، وكان تبديل المورد يُطلق تحميل الموردين والحركات والعمليات
        /// وفاتورتَي الشراء/المرتجع معاً فنتج «There is already an open DataReader associated with this
        /// SqlCommand».
        /// </summary>
        private readonly SemaphoreSlim _dbLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The supplier whose ledger is shown. After a list reload it may still be the old Supplier
        /// instance unless one of the rebinding paths swaps it for the fresh object.
        /// </summary>
        private Supplier _selectedSupplier;
        /// <summary>
        /// Balance before the oldest credit transaction, as returned by AnchorMovements.
        /// BuildTimeline starts its oldest-to-newest walk from this value, so it must be set before
        /// the unified timeline is built.
        /// </summary>
        private decimal _balanceBeforeFirstMovement;
        /// <summary>
        /// The highlighted ledger row. LoadSupplierMovementsAsync sets it to the newest row when
        /// asked to select the latest.
        /// </summary>
        private SupplierMovementViewModel _selectedMovement;
        /// <summary>
        /// Sum of old-debt rows within the date range. It is the value behind the footer on tab 5.
        /// </summary>
        private decimal _oldDebtTabTotal;
        /// <summary>
        /// Inclusive date bounds shared by every tab; null means the range is open on that side.
        /// The fields are written directly by ResetFiltersToDefault so that resetting does not
        /// trigger six filter passes.
        /// </summary>
        private DateTime? _fromDate;
        private DateTime? _toDate;
        /// <summary>
        /// Cash-tab totals over the date-filtered rows. They ignore the cash chip, so switching
        /// chips never changes them.
        /// </summary>
        private decimal _cashPurchasesTotal;
        private decimal _cashReturnsTotal;
        private decimal _cashNetTotal;
        /// <summary>
        /// Services-tab totals over the date range only, ignoring both the purchases/returns chip
        /// and the service-type filter.
        /// </summary>
        private decimal _servicesPurchasesTotal;
        private decimal _servicesReturnsTotal;
        private decimal _servicesNetTotal;
        /// <summary>
        /// Services totals after the chip and the service-type filter are applied.
        /// UnifiedFooterValue reads the net figure for tab 3.
        /// </summary>
        private decimal _filteredServicesPurchasesTotal;
        private decimal _filteredServicesReturnsTotal;
        private decimal _filteredServicesNetTotal;
        /// <summary>
        /// Totals for the unified tab. ApplyAllFilter builds them by adding the cash, services and
        /// credit date-range totals.
        /// </summary>
        private decimal _allPurchasesTotal;
        private decimal _allReturnsTotal;
        private decimal _allNetTotal;
        /// <summary>
        /// Credit totals per PaymentType over the date range, ignoring the credit chip. The footer
        /// picks one of them according to the chip.
        /// </summary>
        private decimal _creditPurchasesTotal;
        private decimal _creditOldDebtTotal;
        private decimal _creditReturnsTotal;
        private decimal _creditPaymentsTotal;
        /// <summary>
        /// Tab index: 0 unified, 1 credit, 2 cash, 3 services, 4 payments, 5 old debt.
        /// RefreshChangeStrip and the footer properties switch on it.
        /// </summary>
        private int _selectedTabIndex;
        /// <summary>
        /// Payment-tab totals split into plain payments and service payments. A third sum is
        /// filtered by the payment sub-filter and the service-type filter.
        /// </summary>
        private decimal _creditPaymentCashTotal;
        private decimal _creditPaymentServicesTotal;
        private decimal _filteredCreditPaymentTotal;
        private decimal _allTabServicesPurchasesTotal;
        private decimal _allTabServicesReturnsTotal;
        private decimal _allTabServicesNetTotal;
        private decimal _paymentCashTotal;
        private decimal _paymentServicesTotal;
        private decimal _filteredPaymentTotal;
        /// <summary>
        /// Current supplier balance as returned by GetSupplierBalanceAsync. A negative value is
        /// shown on tab 0 as a surplus with its absolute value.
        /// </summary>
        private decimal _remainingDebt;
        /// <summary>
        /// Header "select all" checkbox state. The second flag suppresses the cascade when the code
        /// itself recomputes the checkbox.
        /// </summary>
        private bool _isAllSelected;
        private bool _isUpdatingAllSelected;
        /// <summary>
        /// While either invoice overlay is shown, DeleteMovementAsync, EditMovementAsync and
        /// EditPurchaseFromMovementAsync refuse to run.
        /// </summary>
        private bool _showPurchaseInvoice;
        private PurchaseInvoiceScreenViewModel _purchaseInvoiceViewModel;
        private bool _showPurchaseReturnInvoice;
        private PurchaseReturnInvoiceScreenViewModel _purchaseReturnInvoiceViewModel;
        /// <summary>
        /// Re-entrancy flag for DeleteMovementAsync. A second delete click while one is running
        /// returns at once.
        /// </summary>
        private bool _isDeletingMovement;
        /// <summary>
        /// Only read in this class. When false, settings and supplier-change events defer their
        /// reload instead of querying now.
        /// </summary>
        public static volatile bool IsScreenVisible;
        /// <summary>
        /// Set when a supplier-change event arrives while the screen is hidden. EnsureLoadedAsync
        /// consumes it and clears it before reloading.
        /// </summary>
        private bool _pendingHiddenRefresh;
        /// <summary>
        /// Re-entrancy flag for EditMovementAsync, reset in its finally block.
        /// </summary>
        private bool _isEditingMovement;

        /// <summary>
        /// Bound to the add-supplier form. Checked by ValidateInput and cleared by ClearForm after
        /// a successful save.
        /// </summary>
        private string _supplierName = string.Empty;
        private string _searchText = string.Empty;
        private string _phone1 = string.Empty;
        /// <summary>
        /// Replaced wholesale by LoadSuppliersAsync with new Supplier instances on every reload.
        /// This is why selection is tracked by Id rather than by reference across reloads.
        /// </summary>
        private List<Supplier> _suppliers = new List<Supplier>();
        /// <summary>
        /// All ledger rows for the selected supplier, newest first, each carrying the running
        /// Remaining balance computed by AnchorMovements. It is the unfiltered source for the
        /// credit, payment and old-debt tabs and for the credit part of the unified timeline.
        /// </summary>
        private List<SupplierMovementViewModel> _allCreditMovements = new List<SupplierMovementViewModel>();
        /// <summary>
        /// Rows the change log reports as deleted for this supplier, split into credit, cash,
        /// services and unified lists. Every Apply*Filter merges the matching part into its tab,
        /// and ClearMovements resets this to Empty.
        /// </summary>
        private DeletedSupplierRows _deleted = DeletedSupplierRows.Empty;
        /// <summary>
        /// Strip showing change-log marks. LoadSupplierMovementsAsync feeds it with SetSources, and
        /// RefreshChangeStrip applies it to the list of the visible tab.
        /// </summary>
        public ChangeStripViewModel Changes { get; } = new ChangeStripViewModel("سجل تغييرات حساب المورد");
        private List<SupplierMovementViewModel> _movements = new List<SupplierMovementViewModel>();
        /// <summary>
        /// Unfiltered cash rows, newest first. They include single-method cash documents plus the
        /// cash share of multi-method documents.
        /// </summary>
        private List<PurchaseMovementViewModel> _allCashMovements = new List<PurchaseMovementViewModel>();
        private List<PurchaseMovementViewModel> _cashMovements = new List<PurchaseMovementViewModel>();
        /// <summary>
        /// Unfiltered services rows, newest first, built the same way as the cash list but from
        /// services documents and service shares.
        /// </summary>
        private List<PurchaseMovementViewModel> _allServicesMovements = new List<PurchaseMovementViewModel>();
        private List<PurchaseMovementViewModel> _servicesMovements = new List<PurchaseMovementViewModel>();
        private List<SupplierMovementViewModel> _paymentTabMovements = new List<SupplierMovementViewModel>();
        private List<SupplierMovementViewModel> _oldDebtTabMovements = new List<SupplierMovementViewModel>();
        /// <summary>
        /// Newest-first timeline from BuildTimeline. The unified tab filters it by date, and
        /// PrintStatement prints it whole.
        /// </summary>
        private List<UnifiedMovementViewModel> _allUnifiedMovements = new List<UnifiedMovementViewModel>();
        private List<UnifiedMovementViewModel> _unifiedMovements = new List<UnifiedMovementViewModel>();
        /// <summary>
        /// Per-service net totals for the services tab. They are computed before the service-type
        /// filter is applied, so every service name appears.
        /// </summary>
        private List<ServiceTotalItem> _perServiceTotals = new List<ServiceTotalItem>();
        /// <summary>
        /// The "الكل" chip value in all these filters means no restriction. Every filter predicate
        /// and the footer switches treat any value other than the named chips as that default.
        /// </summary>
        private string _selectedCreditFilter = "الكل";
        private string _selectedCreditPaymentSubFilter = "الكل";
        private string _selectedCreditPaymentServiceTypeFilter = "الكل";
        private List<ServiceTotalItem> _creditPaymentPerServiceTotals = new List<ServiceTotalItem>();
        private string _selectedCashFilter = "الكل";
        private string _selectedServicesFilter = "الكل";
        private string _selectedAllFilter = "الكل";
        /// <summary>
        /// Always starts with "الكل". HasServiceTypes therefore needs at least two entries before
        /// it reports any real service names.
        /// </summary>
        private List<string> _serviceTypeFilters = new List<string> { "الكل" };
        private string _selectedServiceTypeFilter = "الكل";
        private string _selectedAllServiceTypeFilter = "الكل";
        private List<ServiceTotalItem> _allTabPerServiceTotals = new List<ServiceTotalItem>();
        private string _selectedPaymentSubFilter = "الكل";
        private string _selectedPaymentServiceTypeFilter = "الكل";
        private List<ServiceTotalItem> _paymentPerServiceTotals = new List<ServiceTotalItem>();
        /// <summary>
        /// Visibility flags default to true until LoadSuppliersSettings runs in the constructor,
        /// and are then refreshed on every settings change.
        /// </summary>
        private bool _showAddOldDebtButton = true;
        private bool _showPrintStatementButton = true;
        private bool _showPhoneColumn = true;
        private bool _showBalanceColumn = true;
        private bool _showTotalBalanceSetting = true;
        private bool _showNewPurchaseButton = true;
        private bool _showPurchaseReturnButton = true;
        private bool _showAddForm = true;
        private bool _showEditColumn = true;
        private bool _showPayButton = true;
        private bool _showDateFilter = true;

        /// <summary>
        /// Runs one database call while holding `_dbLock` and releases it in finally even when the
        /// call throws; the exception still reaches the caller's catch. The semaphore allows one
        /// holder and is not re-entrant, so code already inside the lock must call services
        /// directly rather than through this helper.
        /// </summary>
        private async Task<T> WithDbLockAsync<T>(System.Func<Task<T>> write)
        {
            await _dbLock.WaitAsync();
            try { return await write(); }
            finally { _dbLock.Release(); }
        }

        /// <summary>
        /// A load may write its results only if no newer load has started since (the counter is
        /// unchanged) and the same supplier is still selected. Example: selecting supplier A takes
        /// request 1, then selecting B takes request 2; when A's load finishes it sees 1 ≠ 2 and
        /// drops its data.
        /// </summary>
        private bool IsCurrentMovementsRequest(int request, int supplierId)
            => request == Volatile.Read(ref _movementsRequest) && SelectedSupplier?.Id == supplierId;

        /// <summary>ضمانُ عدم بقاء تفاصيل مورد مُبدَّل فوق قائمةٍ فارغة؛ تسبق تحميل المورد الجديد نفسه.</summary>
        private void ClearMovements()
        {
            // Resets every source list and the deleted-row set, then reruns every Apply method so
            // all six tabs show empty lists and zero totals. `_deleted` is cleared before the
            // Apply calls, so deleted rows merged from the previous supplier disappear as well.
            RemainingDebt = 0;
            _allCreditMovements = new List<SupplierMovementViewModel>();
            _allCashMovements = new List<PurchaseMovementViewModel>();
            _allServicesMovements = new List<PurchaseMovementViewModel>();
            _allUnifiedMovements = new List<UnifiedMovementViewModel>();
            _deleted = DeletedSupplierRows.Empty;
            // Null sources clear the change strip's marks until the next load supplies new ones.
            Changes.SetSources(null, null, null);
            SelectedMovement = null;
            ApplyCreditFilter();
            ApplyPaymentTabFilter();
            ApplyOldDebtTabFilter();
            ApplyCashFilter();
            ApplyServicesFilter();
            ApplyAllFilter();
        }

        // Properties
        public string SupplierName
        {
            get => _supplierName;
            set => SetProperty(ref _supplierName, value);
        }

        /// <summary>
        /// FilteredSuppliers, SupplierCount and TotalBalance are computed on read, so a search
        /// change has to raise them explicitly.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (SetProperty(ref _searchText, value))
                {
                    OnPropertyChanged(nameof(FilteredSuppliers));
                    OnPropertyChanged(nameof(SupplierCount));
                    OnPropertyChanged(nameof(TotalBalance));
                }
            }
        }

        public string Phone1
        {
            get => _phone1;
            set => SetProperty(ref _phone1, value);
        }

        /// <summary>
        /// Replacing the list raises every property derived from it. LoadSuppliersAsync
        /// additionally re-hooks checkbox events and recomputes the header checkbox.
        /// </summary>
        public List<Supplier> Suppliers
        {
            get => _suppliers;
            set
            {
                if (SetProperty(ref _suppliers, value))
                {
                    OnPropertyChanged(nameof(HasSuppliers));
                    OnPropertyChanged(nameof(SupplierCount));
                    OnPropertyChanged(nameof(TotalBalance));
                    OnPropertyChanged(nameof(FilteredSuppliers));
                }
            }
        }

        /// <summary>
        /// Recomputed on every read. A blank search returns the Suppliers instance itself;
        /// otherwise SmartSearch parses the query once and matches each supplier's phone and name,
        /// returning a new list. Select-all and the header checkbox act on this visible subset
        /// only.
        /// </summary>
        public List<Supplier> FilteredSuppliers
        {
            get
            {
                if (string.IsNullOrWhiteSpace(SearchText)) return Suppliers;
                var q = SmartSearch.Parse(SearchText);
                return Suppliers.Where(s =>
                    SmartSearch.Matches(q, new[] { s.Phone }, new[] { s.Name })).ToList();
            }
        }

        /// <summary>
        /// On a real change: notify, reset every filter to its default, then (unless rebinding)
        /// clear the old ledger and start loading the new one on a background task. Clearing first
        /// means the new supplier never briefly shows the previous supplier's rows.
        /// </summary>
        public Supplier SelectedSupplier
        {
            get => _selectedSupplier;
            set
            {
                if (SetProperty(ref _selectedSupplier, value))
                {
                    OnPropertyChanged(nameof(IsSupplierSelected));
                    OnPropertyChanged(nameof(SelectedSupplierName));
                    
                    // Runs even while `_isUpdatingSelection` is set, so rebinding to a fresh
                    // object after a list reload also returns the date range, tab and chips to
                    // their defaults.
                    ResetFiltersToDefault();
                    
                    // حركات المورد المختار — التبديل يُنظّف العرض ويُبطل الطلب الجاري من موردٍ سابق قبل تحميل المورد
                    // الجديد.
                    if (!_isUpdatingSelection)
                    {
                        ClearMovements();
                        // Fire-and-forget. LoadSupplierMovementsAsync catches its own exceptions,
                        // and its request check discards the result if the user switches supplier
                        // again before it finishes.
                        if (value != null) _ = Task.Run(() => LoadSupplierMovementsAsync(value.Id));
                        else Interlocked.Increment(ref _movementsRequest);   // مسح المحدّد — يُبطل الجاري
                    }
                }
            }
        }

        /// <summary>ترويسة سجل التغيير لقائمة التبويب الظاهر.</summary>
        private void RefreshChangeStrip()
        {
            // Indices 0–4 map to the unified, credit, cash, services and payment lists. Any other
            // index falls through to the old-debt list.
            switch (SelectedTabIndex)
            {
                case 0: Changes.Apply(_unifiedMovements); break;
                case 1: Changes.Apply(_movements); break;
                case 2: Changes.Apply(_cashMovements); break;
                case 3: Changes.Apply(_servicesMovements); break;
                case 4: Changes.Apply(_paymentTabMovements); break;
                default: Changes.Apply(_oldDebtTabMovements); break;
            }
        }

        /// <summary>
        /// MarkOnly runs on every assignment, even when the same list is assigned again. The strip
        /// header is refreshed only when the reference actually changes. The other tab list
        /// properties follow the same pattern.
        /// </summary>
        public List<SupplierMovementViewModel> Movements
        {
            get => _movements;
            set { Changes.MarkOnly(value); if (SetProperty(ref _movements, value)) RefreshChangeStrip(); }
        }

        public SupplierMovementViewModel SelectedMovement
        {
            get => _selectedMovement;
            set => SetProperty(ref _selectedMovement, value);
        }

        public List<PurchaseMovementViewModel> CashMovements
        {
            get => _cashMovements;
            set { Changes.MarkOnly(value); if (SetProperty(ref _cashMovements, value)) RefreshChangeStrip(); }
        }

        public List<PurchaseMovementViewModel> ServicesMovements
        {
            get => _servicesMovements;
            set { Changes.MarkOnly(value); if (SetProperty(ref _servicesMovements, value)) RefreshChangeStrip(); }
        }

        public List<SupplierMovementViewModel> PaymentTabMovements
        {
            get => _paymentTabMovements;
            set { Changes.MarkOnly(value); if (SetProperty(ref _paymentTabMovements, value)) RefreshChangeStrip(); }
        }

        public List<SupplierMovementViewModel> OldDebtTabMovements
        {
            get => _oldDebtTabMovements;
            set { Changes.MarkOnly(value); if (SetProperty(ref _oldDebtTabMovements, value)) RefreshChangeStrip(); }
        }

        /// <summary>
        /// Set by ApplyOldDebtTabFilter and read by UnifiedFooterValue for tab 5.
        /// </summary>
        public decimal OldDebtTabTotal
        {
            get => _oldDebtTabTotal;
            set => SetProperty(ref _oldDebtTabTotal, value);
        }

        public List<UnifiedMovementViewModel> UnifiedMovements
        {
            get => _unifiedMovements;
            set { Changes.MarkOnly(value); if (SetProperty(ref _unifiedMovements, value)) RefreshChangeStrip(); }
        }

        /// <summary>
        /// Clearing the bound to null reopens that side of the range.
        /// </summary>
        public DateTime? FromDate
        {
            get => _fromDate;
            set
            {
                // تغيير التاريخ يعيد تطبيق المرشّحات فقط ولا يغيّر الحركات الأصلية،
                // ويُعاد تعيينه بالكامل عند تبديل المورد.
                if (SetProperty(ref _fromDate, value)) ApplyAllDateFilters();
            }
        }

        public DateTime? ToDate
        {
            get => _toDate;
            set
            {
                if (SetProperty(ref _toDate, value)) ApplyAllDateFilters();
            }
        }

        /// <summary>
        /// Writes backing fields directly so the setters do not reapply filters once per field,
        /// then raises change notifications for each field and its dependent radio booleans.
        /// Filters are reapplied afterwards by ClearMovements or by the next load. The unified
        /// tab's chip, service-type filter and payment sub-filters are not touched here;
        /// LoadCashAndServicesMovementsAsync resets most of them on the next load.
        /// </summary>
        private void ResetFiltersToDefault()
        {
            // كل المرشّحات تعود للافتراضي عند كل تبديل مورد — تُكتب الحقول مباشرةً ثم يُرسل الإشعار.
            _fromDate = null;
            _toDate = null;
            OnPropertyChanged(nameof(FromDate));
            OnPropertyChanged(nameof(ToDate));

            _selectedTabIndex = 0;
            OnPropertyChanged(nameof(SelectedTabIndex));

            _selectedCreditFilter = "الكل";
            OnPropertyChanged(nameof(SelectedCreditFilter));
            OnPropertyChanged(nameof(FilterAll));
            OnPropertyChanged(nameof(FilterPurchases));
            OnPropertyChanged(nameof(FilterOldDebt));
            OnPropertyChanged(nameof(FilterReturns));
            OnPropertyChanged(nameof(FilterPayments));

            _selectedCashFilter = "الكل";
            OnPropertyChanged(nameof(SelectedCashFilter));
            OnPropertyChanged(nameof(CashFilterAll));
            OnPropertyChanged(nameof(CashFilterPurchases));
            OnPropertyChanged(nameof(CashFilterReturns));

            _selectedServicesFilter = "الكل";
            _selectedServiceTypeFilter = "الكل";
            OnPropertyChanged(nameof(SelectedServicesFilter));
            OnPropertyChanged(nameof(ServicesFilterAll));
            OnPropertyChanged(nameof(ServicesFilterPurchases));
            OnPropertyChanged(nameof(ServicesFilterReturns));
            OnPropertyChanged(nameof(SelectedServiceTypeFilter));

            _selectedCreditPaymentSubFilter = "الكل";
            _selectedCreditPaymentServiceTypeFilter = "الكل";
            OnPropertyChanged(nameof(SelectedCreditPaymentSubFilter));
            OnPropertyChanged(nameof(CreditPaymentSubFilterAll));
            OnPropertyChanged(nameof(CreditPaymentSubFilterCash));
            OnPropertyChanged(nameof(CreditPaymentSubFilterServices));
            OnPropertyChanged(nameof(SelectedCreditPaymentServiceTypeFilter));
            OnPropertyChanged(nameof(ShowCreditPaymentServiceTypeFilter));
            OnPropertyChanged(nameof(ShowCreditPaymentPerServiceBreakdown));
        }

        /// <summary>
        /// Clears the search and the selection first; setting the selection to null bumps the
        /// request counter, so any ledger load in flight discards its results. Filters are reset
        /// again in case the selection was already null and the setter did nothing. Finally the
        /// list is reloaded and the guard is marked fresh.
        /// </summary>
        private async Task RefreshAllAsync()
        {
            SearchText = string.Empty;
            SelectedSupplier = null;

            ResetFiltersToDefault();

            await LoadSuppliersAsync();
            _suppliersListGuard.MarkLoaded();
        }

        /// <summary>
        /// يُستدعى عند فتح الشاشة. ما فات وقت الإخفاء يُعاد عند
        /// الفتح من <see cref="_pendingHiddenRefresh"/>.
        /// </summary>
        public async Task EnsureLoadedAsync()
        {
            // The guard runs LoadSuppliersAsync only when its list is stale or invalidated. The
            // pending flag is then handled independently, so a deferred refresh still reloads the
            // ledger even if the list was fresh.
            await _suppliersListGuard.EnsureLoadedAsync(LoadSuppliersAsync);
            if (_pendingHiddenRefresh)
            {
                _pendingHiddenRefresh = false;
                var id = SelectedSupplier?.Id;
                if (id != null)
                {
                    // قائمة الموردين الجديدة كائناتٌ جديدة:
                    // أعِد ربط اختيار المورد بالعنصر الجديد وجدّد حركاته معاً.
                    _isUpdatingSelection = true;
                    try
                    {
                        // After the reload the selected object is an old instance. If the same Id
                        // exists in the new list, the selection is swapped to it with the setter's
                        // own load suppressed.
                        var fresh = Suppliers.FirstOrDefault(s => s.Id == id.Value);
                        if (fresh != null) SelectedSupplier = fresh;
                    }
                    finally { _isUpdatingSelection = false; }
                    // Runs even when the supplier is no longer in the list; in that case the old
                    // object stays selected and its ledger still reloads. With selectLatest the
                    // newest row becomes the selected movement.
                    await LoadSupplierMovementsAsync(id.Value, true);
                }
            }
        }

        /// <summary>
        /// Forces the next EnsureLoadedAsync to reload the list regardless of the 30-second window.
        /// </summary>
        public void InvalidateSuppliersCache() => _suppliersListGuard.Invalidate();

        // DATE FILTER METHODS


        private void ApplyAllDateFilters()
        {
            // ApplyAllFilter must run after the credit, cash and services filters because it adds
            // their freshly computed totals. The payment and old-debt tabs do not feed it and can
            // run last.
            ApplyCreditFilter();
            ApplyCashFilter();
            ApplyServicesFilter();
            ApplyAllFilter();
            ApplyPaymentTabFilter();
            ApplyOldDebtTabFilter();
        }

        private bool DateInRange(DateTime date)
        {
            // Compares calendar dates only, with both ends inclusive. Example: with FromDate on
            // the 5th at 15:00, a row at 08:00 on the 5th is kept, because both sides are reduced
            // to midnight of the 5th.
            if (FromDate.HasValue && date.Date < FromDate.Value.Date) return false;
            if (ToDate.HasValue && date.Date > ToDate.Value.Date) return false;
            return true;
        }

        // ============================================
        // CASH & SERVICES TOTALS
        // ============================================

        public decimal CashPurchasesTotal
        {
            // Set only by ApplyCashFilter, from the date-filtered rows whose IsReturn is false.
            get => _cashPurchasesTotal;
            set => SetProperty(ref _cashPurchasesTotal, value);
        }

        public decimal CashReturnsTotal
        {
            get => _cashReturnsTotal;
            set => SetProperty(ref _cashReturnsTotal, value);
        }

        /// <summary>
        /// Always CashPurchasesTotal minus CashReturnsTotal. Example: purchases 1000 and returns
        /// 200 give 800, which is what tab 2's footer shows.
        /// </summary>
        public decimal CashNetTotal
        {
            get => _cashNetTotal;
            set => SetProperty(ref _cashNetTotal, value);
        }

        /// <summary>
        /// Set only by ApplyServicesFilter. Together with the returns total it feeds
        /// AllPurchasesTotal and AllReturnsTotal.
        /// </summary>
        public decimal ServicesPurchasesTotal
        {
            get => _servicesPurchasesTotal;
            set => SetProperty(ref _servicesPurchasesTotal, value);
        }

        public decimal ServicesReturnsTotal
        {
            get => _servicesReturnsTotal;
            set => SetProperty(ref _servicesReturnsTotal, value);
        }

        public decimal ServicesNetTotal
        {
            get => _servicesNetTotal;
            set => SetProperty(ref _servicesNetTotal, value);
        }

        // Filtered totals — tracked separately from the date-range totals above,
        // which ignore the purchases/returns chip and the service-type filter.
        public decimal FilteredServicesPurchasesTotal
        {
            // Example: with the "مشتريات" chip and a service type selected, only that service's
            // purchase rows in range are summed here, while ServicesPurchasesTotal still covers
            // every service.
            get => _filteredServicesPurchasesTotal;
            set => SetProperty(ref _filteredServicesPurchasesTotal, value);
        }

        public decimal FilteredServicesReturnsTotal
        {
            get => _filteredServicesReturnsTotal;
            set => SetProperty(ref _filteredServicesReturnsTotal, value);
        }

        public decimal FilteredServicesNetTotal
        {
            get => _filteredServicesNetTotal;
            set => SetProperty(ref _filteredServicesNetTotal, value);
        }


        /// <summary>
        /// One entry per service name with purchases minus returns, sorted by total descending.
        /// Rows with no service name are left out.
        /// </summary>
        public List<ServiceTotalItem> PerServiceTotals
        {
            get => _perServiceTotals;
            set => SetProperty(ref _perServiceTotals, value);
        }

        /// <summary>
        /// The per-service breakdown is shown only when no single service type is chosen.
        /// </summary>
        public bool ShowPerServiceBreakdown => SelectedServiceTypeFilter == "الكل";

        public string? SelectedServiceDisplayName => SelectedServiceTypeFilter;

        // ============================================
        // ALL TAB - UNIFIED TOTALS
        // ============================================

        public decimal AllPurchasesTotal
        {
            // Sum of the cash, services and credit purchase totals. It is only as current as the
            // last run of those three filters.
            get => _allPurchasesTotal;
            set => SetProperty(ref _allPurchasesTotal, value);
        }

        public decimal AllReturnsTotal
        {
            get => _allReturnsTotal;
            set => SetProperty(ref _allReturnsTotal, value);
        }

        /// <summary>
        /// Purchases minus returns across all three families.
        /// </summary>
        public decimal AllNetTotal
        {
            get => _allNetTotal;
            set => SetProperty(ref _allNetTotal, value);
        }

        // ============================================
        // CREDIT TAB - TOTALS BY FILTER
        // ============================================

        public decimal CreditPurchasesTotal
        {
            // Sum of rows whose PaymentType is exactly "مشتريات آجل" in the date range. The footer
            // shows it for both the "مشتريات" and the default credit chip.
            get => _creditPurchasesTotal;
            set => SetProperty(ref _creditPurchasesTotal, value);
        }

        public decimal CreditOldDebtTotal
        {
            get => _creditOldDebtTotal;
            set => SetProperty(ref _creditOldDebtTotal, value);
        }

        /// <summary>
        /// Sum of rows typed exactly "مرتجعات آجل" in the date range.
        /// </summary>
        public decimal CreditReturnsTotal
        {
            get => _creditReturnsTotal;
            set => SetProperty(ref _creditReturnsTotal, value);
        }

        /// <summary>
        /// Covers plain and cash payments by exact type, plus any type starting with "سداد خدمات"
        /// or "سداد متعدد".
        /// </summary>
        public decimal CreditPaymentsTotal
        {
            get => _creditPaymentsTotal;
            set => SetProperty(ref _creditPaymentsTotal, value);
        }

        // ============================================
        // TAB SELECTION
        // ============================================

        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set
            {
                // The footer and the change strip both follow the visible tab, so both are
                // refreshed on a tab switch.
                if (SetProperty(ref _selectedTabIndex, value))
                {
                    NotifyUnifiedFooter();
                    RefreshChangeStrip();
                }
            }
        }

        // ============================================
        // UNIFIED FOOTER — follows current tab + its filter chip
        // ============================================

        public string UnifiedFooterLabel
        {
            get
            {
                // Tab 0's label carries the sign of the balance. Tabs 1–3 follow their chip. Tab 3
                // appends the chosen service name, e.g. chip "مشتريات" with a service selected
                // gives the base purchases-of-services text, then " — " and the name, then a
                // colon. Tab 4 with the services sub-filter and a specific service replaces the
                // base text with one naming that service.
                switch (SelectedTabIndex)
                {
                    case 0: // الكل — final remaining debt balance
                        return RemainingDebt < 0 ? "فائض:" : "الدين الباقي:";

                    case 1: // آجل — debited total, label follows the credit chip
                        return SelectedCreditFilter switch
                        {
                            "مشتريات" => "إجمالي مشتريات الآجل:",
                            "مرتجعات" => "إجمالي مرتجعات الآجل:",
                            _ => "إجمالي الآجل:"
                        };

                    case 2: // نقدي
                        return SelectedCashFilter switch
                        {
                            "مشتريات" => "إجمالي مشتريات النَّقدي:",
                            "مرتجعات" => "إجمالي مرتجعات النَّقدي:",
                            _ => "إجمالي النَّقدي:"
                        };

                    case 3: // خدمات — append service-type filter name if not "الكل"
                        string svcBase = SelectedServicesFilter switch
                        {
                            "مشتريات" => "إجمالي مشتريات الخَدمات",
                            "مرتجعات" => "إجمالي مرتجعات الخَدمات",
                            _ => "إجمالي الخَدمات"
                        };
                        if (!string.IsNullOrEmpty(SelectedServiceTypeFilter)
                            && SelectedServiceTypeFilter != "الكل")
                            return $"{svcBase} — {SelectedServiceTypeFilter}:";
                        return $"{svcBase}:";

                    case 4: // سداد
                        string sadadBase = SelectedCreditPaymentSubFilter switch
                        {
                            "نقدي" => "إجمالي سَداد نَقدي",
                            "خدمات" => "إجمالي سَداد الخَدمات",
                            _ => "إجمالي السَّداد"
                        };
                        if (SelectedCreditPaymentSubFilter == "خدمات"
                            && !string.IsNullOrEmpty(SelectedCreditPaymentServiceTypeFilter)
                            && SelectedCreditPaymentServiceTypeFilter != "الكل")
                            return $"إجمالي سَداد {SelectedCreditPaymentServiceTypeFilter}:";
                        return $"{sadadBase}:";

                    case 5: // دين قديم
                        return "الدَّين القَديم:";

                    default:
                        return "الإجمالي:";
                }
            }
        }

        /// <summary>
        /// Tab 0 returns the absolute balance because the label already says surplus or debt;
        /// example: a balance of -150 gives the surplus label and 150. On tab 1, any chip other
        /// than purchases or returns (including old debt and payments) falls back to
        /// CreditPurchasesTotal. Tab 2 returns CashNetTotal whatever the cash chip.
        /// </summary>
        public decimal UnifiedFooterValue
        {
            get
            {
                switch (SelectedTabIndex)
                {
                    case 0: // الكل — absolute value, sign indicated by label
                        return Math.Abs(RemainingDebt);

                    case 1: // آجل
                        return SelectedCreditFilter switch
                        {
                            "مشتريات" => CreditPurchasesTotal,
                            "مرتجعات" => CreditReturnsTotal,
                            _ => CreditPurchasesTotal // الكل — آجل المشتريات فقط
                        };

                    case 2: // نقدي — net = purchases - returns
                        return CashNetTotal;

                    case 3: // خدمات
                        return FilteredServicesNetTotal;

                    case 4: // سداد
                        return FilteredCreditPaymentTotal;

                    case 5: // دين قديم
                        return OldDebtTabTotal;

                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// Colour per tab. Tab 0 alone depends on data, switching on whether RemainingDebt is
        /// negative.
        /// </summary>
        public string UnifiedFooterColor
        {
            get
            {
                switch (SelectedTabIndex)
                {
                    case 0: // الكل — green when surplus (supplier overpaid), red when real debt
                        return RemainingDebt < 0 ? "#16a34a" : "#ef4444";

                    case 1: return "#dc2626"; // آجل
                    case 2: return "#10b981"; // نقدي
                    case 3: return "#0EA5E9"; // خدمات
                    case 4: return "#16a34a"; // سداد
                    case 5: return "#f59e0b"; // دين قديم
                    default: return "#334155";
                }
            }
        }

        /// <summary>
        /// All three footer properties are computed on read. Anything that changes the tab, a chip,
        /// a service-type filter, RemainingDebt or a footer total must call this for the view to
        /// update.
        /// </summary>
        private void NotifyUnifiedFooter()
        {
            OnPropertyChanged(nameof(UnifiedFooterLabel));
            OnPropertyChanged(nameof(UnifiedFooterValue));
            OnPropertyChanged(nameof(UnifiedFooterColor));
        }

        // ============================================
        // CREDIT TAB - FILTER
        // ============================================

        public string SelectedCreditFilter
        {
            get => _selectedCreditFilter;
            // The chip change reapplies only the credit tab. Its totals are chip-independent, but
            // the footer picks a different one of them.
            set { if (SetProperty(ref _selectedCreditFilter, value)) { ApplyCreditFilter(); NotifyUnifiedFooter(); } }
        }

        /// <summary>
        /// Radio-button binding: each boolean is true when the chip string matches, and its setter
        /// acts only when set to true. The false write WPF sends to the previously checked button
        /// is therefore ignored. The same pattern repeats for every chip group below.
        /// </summary>
        public bool FilterAll
        {
            get => SelectedCreditFilter == "الكل";
            set { if (value) SelectedCreditFilter = "الكل"; }
        }

        public bool FilterPurchases
        {
            get => SelectedCreditFilter == "مشتريات";
            set { if (value) SelectedCreditFilter = "مشتريات"; }
        }

        public bool FilterOldDebt
        {
            get => SelectedCreditFilter == "دين قديم";
            set { if (value) SelectedCreditFilter = "دين قديم"; }
        }

        public bool FilterReturns
        {
            get => SelectedCreditFilter == "مرتجعات";
            set { if (value) SelectedCreditFilter = "مرتجعات"; }
        }
        

        public bool FilterPayments
        {
            get => SelectedCreditFilter == "سداد";
            set { if (value) SelectedCreditFilter = "سداد"; }
        }

        // ============================================
        // CREDIT PAYMENT SUB-FILTER (الكل / نقدي / خدمات)
        // Mirror of the Services tab filter, filtering by PaymentType family instead.
        // ============================================

        public string SelectedCreditPaymentSubFilter
        {
            get => _selectedCreditPaymentSubFilter;
            set
            {
                // Leaving "خدمات" resets the service-type field directly rather than through its
                // setter, so the payment tab is filtered only once, by the call below.
                if (SetProperty(ref _selectedCreditPaymentSubFilter, value))
                {
                    OnPropertyChanged(nameof(ShowCreditPaymentServiceTypeFilter));
                    if (value != "خدمات")
                    {
                        _selectedCreditPaymentServiceTypeFilter = "الكل";
                        OnPropertyChanged(nameof(SelectedCreditPaymentServiceTypeFilter));
                    }
                    OnPropertyChanged(nameof(ShowCreditPaymentPerServiceBreakdown));
                    OnPropertyChanged(nameof(SelectedCreditPaymentServiceDisplayName));
                    ApplyPaymentTabFilter();
                    NotifyUnifiedFooter();
                }
            }
        }

        public bool CreditPaymentSubFilterAll { get => SelectedCreditPaymentSubFilter == "الكل"; set { if (value) SelectedCreditPaymentSubFilter = "الكل"; } }
        public bool CreditPaymentSubFilterCash { get => SelectedCreditPaymentSubFilter == "نقدي"; set { if (value) SelectedCreditPaymentSubFilter = "نقدي"; } }
        /// <summary>
        /// Radio bindings for the payment tab's sub-filter; same pattern as the credit chips.
        /// </summary>
        public bool CreditPaymentSubFilterServices { get => SelectedCreditPaymentSubFilter == "خدمات"; set { if (value) SelectedCreditPaymentSubFilter = "خدمات"; } }

        /// <summary>
        /// Shown only on the services sub-filter and only when at least one service name exists
        /// besides "الكل".
        /// </summary>
        public bool ShowCreditPaymentServiceTypeFilter =>
            SelectedCreditPaymentSubFilter == "خدمات" && ActivePaymentServicesServiceTypes.Count > 1;

        public string SelectedCreditPaymentServiceTypeFilter
        {
            get => _selectedCreditPaymentServiceTypeFilter;
            set
            {
                // Reapplies the payment tab so both its rows and FilteredCreditPaymentTotal match
                // the chosen service.
                if (SetProperty(ref _selectedCreditPaymentServiceTypeFilter, value))
                {
                    OnPropertyChanged(nameof(ShowCreditPaymentPerServiceBreakdown));
                    OnPropertyChanged(nameof(SelectedCreditPaymentServiceDisplayName));
                    ApplyPaymentTabFilter();
                    NotifyUnifiedFooter();
                }
            }
        }

        /// <summary>
        /// Hides the per-service breakdown once a single service is chosen.
        /// </summary>
        public bool ShowCreditPaymentPerServiceBreakdown =>
            SelectedCreditPaymentServiceTypeFilter == "الكل";

        public string? SelectedCreditPaymentServiceDisplayName => SelectedCreditPaymentServiceTypeFilter;

        /// <summary>
        /// Sum of "سداد" and "سداد نقدي" rows in range, regardless of the sub-filter.
        /// </summary>
        public decimal CreditPaymentCashTotal
        {
            get => _creditPaymentCashTotal;
            set => SetProperty(ref _creditPaymentCashTotal, value);
        }

        /// <summary>
        /// Sum of rows whose type starts with "سداد خدمات", in range, regardless of the sub-filter.
        /// </summary>
        public decimal CreditPaymentServicesTotal
        {
            get => _creditPaymentServicesTotal;
            set => SetProperty(ref _creditPaymentServicesTotal, value);
        }

        /// <summary>
        /// Sum of the rows that pass the sub-filter and the service type. It is the footer value
        /// for tab 4.
        /// </summary>
        public decimal FilteredCreditPaymentTotal
        {
            get => _filteredCreditPaymentTotal;
            set => SetProperty(ref _filteredCreditPaymentTotal, value);
        }

        /// <summary>
        /// Service payments in range grouped by service name, sorted by total descending.
        /// </summary>
        public List<ServiceTotalItem> CreditPaymentPerServiceTotals
        {
            get => _creditPaymentPerServiceTotals;
            set => SetProperty(ref _creditPaymentPerServiceTotals, value);
        }

        // ============================================
        // CASH TAB - FILTER
        // ============================================

        public string SelectedCashFilter
        {
            get => _selectedCashFilter;
            // Totals do not depend on the cash chip, so this only changes which rows are listed;
            // the footer is refreshed too.
            set { if (SetProperty(ref _selectedCashFilter, value)) { ApplyCashFilter(); NotifyUnifiedFooter(); } }
        }

        public bool CashFilterAll { get => SelectedCashFilter == "الكل"; set { if (value) SelectedCashFilter = "الكل"; } }
        public bool CashFilterPurchases { get => SelectedCashFilter == "مشتريات"; set { if (value) SelectedCashFilter = "مشتريات"; } }
        public bool CashFilterReturns { get => SelectedCashFilter == "مرتجعات"; set { if (value) SelectedCashFilter = "مرتجعات"; } }

        // ============================================
        // SERVICES TAB - FILTER
        // ============================================

        public string SelectedServicesFilter
        {
            get => _selectedServicesFilter;
            set
            {
                // Notifies the dependent booleans and lists before resetting the service type,
                // because the available service names differ between purchases and returns.
                if (SetProperty(ref _selectedServicesFilter, value))
                {
                    OnPropertyChanged(nameof(ServicesFilterAll));
                    OnPropertyChanged(nameof(ServicesFilterPurchases));
                    OnPropertyChanged(nameof(ServicesFilterReturns));
                    OnPropertyChanged(nameof(ActiveServicesServiceTypes));
                    OnPropertyChanged(nameof(ShowServicesServiceTypeFilter));
                    // Goes through the setter, which reapplies the filter only if the value was
                    // not already "الكل". The explicit ApplyServicesFilter that follows always
                    // runs.
                    SelectedServiceTypeFilter = "الكل";
                    ApplyServicesFilter();
                    NotifyUnifiedFooter();
                }
            }
        }

        public bool ServicesFilterAll { get => SelectedServicesFilter == "الكل"; set { if (value) SelectedServicesFilter = "الكل"; } }
        public bool ServicesFilterPurchases { get => SelectedServicesFilter == "مشتريات"; set { if (value) SelectedServicesFilter = "مشتريات"; } }
        public bool ServicesFilterReturns { get => SelectedServicesFilter == "مرتجعات"; set { if (value) SelectedServicesFilter = "مرتجعات"; } }
        /// <summary>
        /// Hidden on the default chip, where ActiveServicesServiceTypes returns only "الكل".
        /// Otherwise it needs at least one real service name for the current chip.
        /// </summary>
        public bool ShowServicesServiceTypeFilter => SelectedServicesFilter != "الكل" && ActiveServicesServiceTypes.Count > 1;

        // ============================================
        // ALL TAB - FILTER
        // ============================================

        public string SelectedAllFilter
        {
            get => _selectedAllFilter;
            set
            {
                // Sub-filters that belong to other chip values are reset through their fields,
                // with the notifications raised by hand, so ApplyAllFilter runs once at the end.
                if (SetProperty(ref _selectedAllFilter, value))
                {
                    OnPropertyChanged(nameof(ShowAllTabServiceFilter));
                    if (value != "خدمات")
                    {
                        _selectedAllServiceTypeFilter = "الكل";
                        OnPropertyChanged(nameof(SelectedAllServiceTypeFilter));
                    }
                    if (value != "سداد")
                    {
                        _selectedPaymentSubFilter = "الكل";
                        OnPropertyChanged(nameof(SelectedPaymentSubFilter));
                        OnPropertyChanged(nameof(PaymentSubFilterAll));
                        OnPropertyChanged(nameof(PaymentSubFilterCash));
                        OnPropertyChanged(nameof(PaymentSubFilterServices));
                        OnPropertyChanged(nameof(ShowPaymentServiceTypeFilter));
                        _selectedPaymentServiceTypeFilter = "الكل";
                        OnPropertyChanged(nameof(SelectedPaymentServiceTypeFilter));
                    }
                    ApplyAllFilter();
                }
            }
        }

        /// <summary>
        /// Radio bindings for the unified tab's chip; same pattern as the credit chips.
        /// </summary>
        public bool AllFilterAll { get => SelectedAllFilter == "الكل"; set { if (value) SelectedAllFilter = "الكل"; } }
        public bool AllFilterCredit { get => SelectedAllFilter == "آجل"; set { if (value) SelectedAllFilter = "آجل"; } }
        public bool AllFilterCash { get => SelectedAllFilter == "نقدي"; set { if (value) SelectedAllFilter = "نقدي"; } }
        public bool AllFilterServices { get => SelectedAllFilter == "خدمات"; set { if (value) SelectedAllFilter = "خدمات"; } }
        public bool AllFilterPayments { get => SelectedAllFilter == "سداد"; set { if (value) SelectedAllFilter = "سداد"; } }

        // ============================================
        // SERVICE TYPE FILTERS
        // ============================================

        public List<string> ServiceTypeFilters
        {
            get => _serviceTypeFilters;
            set
            {
                // The visibility of both service-type pickers depends on this list, so they are
                // re-notified with it.
                if (SetProperty(ref _serviceTypeFilters, value))
                {
                    OnPropertyChanged(nameof(HasServiceTypes));
                    OnPropertyChanged(nameof(ShowServicesServiceTypeFilter));
                    OnPropertyChanged(nameof(ShowCreditPaymentServiceTypeFilter));
                }
            }
        }

        public bool HasServiceTypes => ServiceTypeFilters.Count > 1;

        /// <summary>
        /// Distinct service names from the non-return services rows, sorted and prefixed with
        /// "الكل". Example: rows for services B, A, B yield "الكل", A, B. The list is built from
        /// the unfiltered rows, so the date range does not narrow it.
        /// </summary>
        public List<string> ActivePurchasesServiceTypes
        {
            get
            {
                if (_allServicesMovements == null || _allServicesMovements.Count == 0)
                    return new List<string> { "الكل" };

                var names = _allServicesMovements
                    .Where(m => !m.IsReturn && !string.IsNullOrEmpty(m.ServiceName))
                    .Select(m => m.ServiceName!)
                    .Distinct()
                    .OrderBy(n => n)
                    .ToList();

                var list = new List<string> { "الكل" };
                list.AddRange(names);
                return list;
            }
        }

        /// <summary>
        /// Same as the purchases list but taken from return rows only.
        /// </summary>
        public List<string> ActiveReturnsServiceTypes
        {
            get
            {
                if (_allServicesMovements == null || _allServicesMovements.Count == 0)
                    return new List<string> { "الكل" };

                var names = _allServicesMovements
                    .Where(m => m.IsReturn && !string.IsNullOrEmpty(m.ServiceName))
                    .Select(m => m.ServiceName!)
                    .Distinct()
                    .OrderBy(n => n)
                    .ToList();

                var list = new List<string> { "الكل" };
                list.AddRange(names);
                return list;
            }
        }

        /// <summary>
        /// Reads the backing field so the choice follows the chip string exactly. The default chip
        /// gets only "الكل".
        /// </summary>
        public List<string> ActiveServicesServiceTypes =>
            _selectedServicesFilter == "مشتريات" ? ActivePurchasesServiceTypes :
            _selectedServicesFilter == "مرتجعات" ? ActiveReturnsServiceTypes :
            new List<string> { "الكل" };

        /// <summary>
        /// Names of services that appear on credit rows whose type starts with "سداد خدمات",
        /// sorted, with "الكل" first. Like the other lists it ignores the date range.
        /// </summary>
        public List<string> ActivePaymentServicesServiceTypes
        {
            get
            {
                // Reads _allCreditMovements directly, matching
                // ActivePurchasesServiceTypes/ActiveReturnsServiceTypes/ActiveServicesServiceTypes.
                if (_allCreditMovements == null || _allCreditMovements.Count == 0)
                    return new List<string> { "الكل" };

                var names = _allCreditMovements
                    .Where(m => m.PaymentType != null && m.PaymentType.StartsWith("سداد خدمات"))
                    .Where(m => !string.IsNullOrEmpty(m.ServiceName))
                    .Select(m => m.ServiceName!)
                    .Distinct()
                    .OrderBy(n => n)
                    .ToList();

                var list = new List<string> { "الكل" };
                list.AddRange(names);
                return list;
            }
        }

        public string SelectedServiceTypeFilter
        {
            get => _selectedServiceTypeFilter;
            set
            {
                // Reapplies the services tab and refreshes the footer, whose label on tab 3
                // includes the chosen service name.
                if (SetProperty(ref _selectedServiceTypeFilter, value))
                {
                    OnPropertyChanged(nameof(ShowPerServiceBreakdown));
                    OnPropertyChanged(nameof(SelectedServiceDisplayName));
                    ApplyServicesFilter();
                    NotifyUnifiedFooter();
                }
            }
        }

        public string SelectedAllServiceTypeFilter
        {
            get => _selectedAllServiceTypeFilter;
            set
            {
                // Only the unified tab is reapplied, along with the breakdown visibility and the
                // display name.
                if (SetProperty(ref _selectedAllServiceTypeFilter, value))
                {
                    OnPropertyChanged(nameof(ShowAllTabPerServiceBreakdown));
                    OnPropertyChanged(nameof(SelectedAllServiceDisplayName));
                    ApplyAllFilter();
                }
            }
        }

        /// <summary>
        /// The service-type picker on the unified tab appears only for the services chip.
        /// </summary>
        public bool ShowAllTabServiceFilter => SelectedAllFilter == "خدمات";

        public List<ServiceTotalItem> AllTabPerServiceTotals
        {
            get => _allTabPerServiceTotals;
            set => SetProperty(ref _allTabPerServiceTotals, value);
        }

        public decimal AllTabServicesPurchasesTotal
        {
            get => _allTabServicesPurchasesTotal;
            set => SetProperty(ref _allTabServicesPurchasesTotal, value);
        }

        public decimal AllTabServicesReturnsTotal
        {
            get => _allTabServicesReturnsTotal;
            set => SetProperty(ref _allTabServicesReturnsTotal, value);
        }

        public decimal AllTabServicesNetTotal
        {
            get => _allTabServicesNetTotal;
            set => SetProperty(ref _allTabServicesNetTotal, value);
        }

        /// <summary>
        /// Shows the unified tab's per-service breakdown only when no single service is chosen.
        /// </summary>
        public bool ShowAllTabPerServiceBreakdown => SelectedAllServiceTypeFilter == "الكل";

        public string? SelectedAllServiceDisplayName => SelectedAllServiceTypeFilter;

        // ---- Payment sub-filter ----

        public string SelectedPaymentSubFilter
        {
            get => _selectedPaymentSubFilter;
            set
            {
                // Leaving "خدمات" resets the unified tab's payment service type directly, so
                // ApplyAllFilter runs only once.
                if (SetProperty(ref _selectedPaymentSubFilter, value))
                {
                    OnPropertyChanged(nameof(ShowPaymentServiceTypeFilter));
                    if (value != "خدمات")
                    {
                        _selectedPaymentServiceTypeFilter = "الكل";
                        OnPropertyChanged(nameof(SelectedPaymentServiceTypeFilter));
                    }
                    OnPropertyChanged(nameof(ShowPaymentPerServiceBreakdown));
                    OnPropertyChanged(nameof(SelectedPaymentServiceDisplayName));
                    ApplyAllFilter();
                }
            }
        }

        public bool PaymentSubFilterAll { get => SelectedPaymentSubFilter == "الكل"; set { if (value) SelectedPaymentSubFilter = "الكل"; } }
        public bool PaymentSubFilterCash { get => SelectedPaymentSubFilter == "نقدي"; set { if (value) SelectedPaymentSubFilter = "نقدي"; } }
        public bool PaymentSubFilterServices { get => SelectedPaymentSubFilter == "خدمات"; set { if (value) SelectedPaymentSubFilter = "خدمات"; } }

        /// <summary>
        /// Unlike the payment tab's own picker, this one does not also require any service names to
        /// exist.
        /// </summary>
        public bool ShowPaymentServiceTypeFilter => SelectedPaymentSubFilter == "خدمات";

        public string SelectedPaymentServiceTypeFilter
        {
            get => _selectedPaymentServiceTypeFilter;
            set
            {
                if (SetProperty(ref _selectedPaymentServiceTypeFilter, value))
                {
                    OnPropertyChanged(nameof(ShowPaymentPerServiceBreakdown));
                    OnPropertyChanged(nameof(SelectedPaymentServiceDisplayName));
                    ApplyAllFilter();
                }
            }
        }

        public bool ShowPaymentPerServiceBreakdown => SelectedPaymentServiceTypeFilter == "الكل";

        public string? SelectedPaymentServiceDisplayName => SelectedPaymentServiceTypeFilter;

        public decimal PaymentCashTotal
        {
            get => _paymentCashTotal; set => SetProperty(ref _paymentCashTotal, value);
        }
        public decimal PaymentServicesTotal
        {
            get => _paymentServicesTotal; set => SetProperty(ref _paymentServicesTotal, value);
        }
        public decimal FilteredPaymentTotal
        {
            get => _filteredPaymentTotal; set => SetProperty(ref _filteredPaymentTotal, value);
        }
        public List<ServiceTotalItem> PaymentPerServiceTotals
        {
            get => _paymentPerServiceTotals; set => SetProperty(ref _paymentPerServiceTotals, value);
        }

        // ============================================
        // BALANCE
        // ============================================

        public decimal RemainingDebt
        {
            get => _remainingDebt;
            // Tab 0's footer label, value and colour all depend on this balance, so they are
            // refreshed on each change.
            set { if (SetProperty(ref _remainingDebt, value)) NotifyUnifiedFooter(); }
        }

        public bool IsSupplierSelected => SelectedSupplier != null;
        public string SelectedSupplierName => SelectedSupplier?.Name ?? string.Empty;

        /// <summary>
        /// Drives the empty-list state; true only for a non-null, non-empty list.
        /// </summary>
        public bool HasSuppliers => Suppliers != null && Suppliers.Any();

        // =========================================================
        // SUPPLIER SELECTION (CHECKBOX) 
        // =========================================================

        public bool IsAllSelected
        {
            get => _isAllSelected;
            set
            {
                // Only a user toggle of the header checkbox (guard not set) pushes the new state
                // into the visible suppliers. When RefreshIsAllSelected recomputes the value, the
                // guard is set and nothing cascades.
                if (SetProperty(ref _isAllSelected, value) && !_isUpdatingAllSelected)
                {
                    UpdateAllSuppliersSelection(value);
                }
            }
        }

        /// <summary>الموردون المحدّدون في القائمة.</summary>
        public int SelectedSuppliersCount => Suppliers?.Count(s => s.IsSelected) ?? 0;

        /// <summary>المحدَّدون القابلون للحذف الآن (لا مشتريات ولا معاملات ولا حركات).</summary>
        public int SelectedDeletableCount => Suppliers?.Count(s => s.IsSelected && s.CanBeDeleted) ?? 0;

        /// <summary>
        /// Enables bulk delete only when at least one checked supplier is also deletable. The
        /// counts cover the whole list, not only suppliers matching the search.
        /// </summary>
        public bool HasSelectedDeletable => SelectedDeletableCount > 0;
        public bool HasSelectedSuppliers => SelectedSuppliersCount > 0;

        /// <summary>
        /// The count properties are computed on read, so every selection change has to raise all
        /// four.
        /// </summary>
        private void NotifySelectionCountsChanged()
        {
            OnPropertyChanged(nameof(SelectedSuppliersCount));
            OnPropertyChanged(nameof(SelectedDeletableCount));
            OnPropertyChanged(nameof(HasSelectedDeletable));
            OnPropertyChanged(nameof(HasSelectedSuppliers));
        }

        /// <summary>
        /// Only suppliers matching the current search are changed; hidden ones keep their state.
        /// Each IsSelected change raises PropertyChanged, which runs RefreshIsAllSelected once per
        /// supplier under its guard.
        /// </summary>
        private void UpdateAllSuppliersSelection(bool isSelected)
        {
            foreach (var s in (FilteredSuppliers ?? new List<Supplier>()))
                s.IsSelected = isSelected;
            NotifySelectionCountsChanged();
        }

        /// <summary>
        /// True only when the visible list is non-empty and every visible supplier is checked; an
        /// empty search result always unchecks the header. The guard stops this recomputation from
        /// being treated as a user toggle.
        /// </summary>
        private void RefreshIsAllSelected()
        {
            _isUpdatingAllSelected = true;
            var filtered = FilteredSuppliers;
            IsAllSelected = filtered != null && filtered.Count > 0 && filtered.All(s => s.IsSelected);
            _isUpdatingAllSelected = false;
            NotifySelectionCountsChanged();
        }

        /// <summary>
        /// Any change to a supplier's IsSelected recomputes the header checkbox and the selection
        /// counts.
        /// </summary>
        private void Supplier_IsSelectedChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Supplier.IsSelected))
                RefreshIsAllSelected();
        }

        /// <summary>
        /// Unsubscribing first means a Supplier instance hooked on an earlier pass is never
        /// subscribed twice.
        /// </summary>
        private void HookSelectionEvents(IEnumerable<Supplier> list)
        {
            foreach (var s in list)
            {
                s.PropertyChanged -= Supplier_IsSelectedChanged;
                s.PropertyChanged += Supplier_IsSelectedChanged;
            }
        }

        /// <summary>
        /// Both follow the search filter, so the count and the balance total describe only the
        /// visible suppliers.
        /// </summary>
        public int SupplierCount => FilteredSuppliers?.Count ?? 0;

        public decimal TotalBalance => FilteredSuppliers?.Sum(s => s.Balance) ?? 0;

        // Purchase Invoice
        public bool ShowPurchaseInvoice
        {
            // Shows the embedded purchase invoice screen. The delete, edit and open-for-edit flows
            // refuse to run while it is true.
            get => _showPurchaseInvoice;
            set => SetProperty(ref _showPurchaseInvoice, value);
        }

        /// <summary>
        /// One instance is created in the constructor and reused for every new or edited purchase.
        /// Its back request closes the overlay.
        /// </summary>
        public PurchaseInvoiceScreenViewModel PurchaseInvoiceViewModel
        {
            get => _purchaseInvoiceViewModel;
            set => SetProperty(ref _purchaseInvoiceViewModel, value);
        }

        // Purchase Return Invoice
        public bool ShowPurchaseReturnInvoice
        {
            // Shows the embedded return invoice screen; it blocks the same flows as the purchase
            // overlay.
            get => _showPurchaseReturnInvoice;
            set => SetProperty(ref _showPurchaseReturnInvoice, value);
        }

        public PurchaseReturnInvoiceScreenViewModel PurchaseReturnInvoiceViewModel
        {
            get => _purchaseReturnInvoiceViewModel;
            set => SetProperty(ref _purchaseReturnInvoiceViewModel, value);
        }


        // Commands
        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand AddOldDebtCommand { get; }
        public ICommand PayCommand { get; }
        public ICommand PrintStatementCommand { get; }
        public ICommand PrintInvoiceCommand { get; }
        public ICommand PrintPurchaseInvoiceCommand { get; }
        public ICommand PrintUnifiedInvoiceCommand { get; }
        /// <summary>
        /// The row type passed as the parameter decides how the delete target is found; deleted
        /// rows are ignored.
        /// </summary>
        public ICommand DeleteMovementCommand { get; }
        public ICommand EditPurchaseCommand { get; }
        public ICommand NewPurchaseInvoiceCommand { get; }
        public ICommand ClosePurchaseInvoiceCommand { get; }
        public ICommand NewPurchaseReturnInvoiceCommand { get; }
        /// <summary>Scans the selected supplier's barcodes into a numbered batch (ScanCaptureDialog); the
        /// batch is saved as a pending draft that "new purchase" then offers.</summary>
        public ICommand ScanCaptureCommand { get; }
        public ICommand ClosePurchaseReturnInvoiceCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand DeleteSelectedSuppliersCommand { get; }

        // Settings Properties
        public bool ShowAddOldDebtButton
        {
            // Bound to button and column visibility. Each value is copied from saved settings at
            // start-up and again on every settings change.
            get => _showAddOldDebtButton;
            set => SetProperty(ref _showAddOldDebtButton, value);
        }

        public bool ShowPrintStatementButton
        {
            get => _showPrintStatementButton;
            set => SetProperty(ref _showPrintStatementButton, value);
        }

        public bool ShowPhoneColumn
        {
            get => _showPhoneColumn;
            set => SetProperty(ref _showPhoneColumn, value);
        }

        public bool ShowBalanceColumn
        {
            get => _showBalanceColumn;
            set => SetProperty(ref _showBalanceColumn, value);
        }

        public bool ShowTotalBalance_Setting
        {
            get => _showTotalBalanceSetting;
            set => SetProperty(ref _showTotalBalanceSetting, value);
        }

        public bool ShowNewPurchaseButton
        {
            get => _showNewPurchaseButton;
            set => SetProperty(ref _showNewPurchaseButton, value);
        }

        public bool ShowPurchaseReturnButton
        {
            get => _showPurchaseReturnButton;
            set => SetProperty(ref _showPurchaseReturnButton, value);
        }

        public bool ShowAddForm
        {
            get => _showAddForm;
            set => SetProperty(ref _showAddForm, value);
        }

        public bool ShowEditColumn
        {
            get => _showEditColumn;
            set => SetProperty(ref _showEditColumn, value);
        }

        /// <summary>
        /// PayAsync checks this flag again when it runs, so the payment is refused even if the
        /// command executes while the button is hidden.
        /// </summary>
        public bool ShowPayButton
        {
            get => _showPayButton;
            set
            {
                if (SetProperty(ref _showPayButton, value))
                {
                    // إعادة تقييم شرط زر «دفع» (CanExecute) فوراً،
                    // وإلا بقي الزر على حالته حتى حدثٍ يعيد التقييم.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// Admins and sessions with no current user always see the date filter; others follow the
        /// setting.
        /// </summary>
        public bool ShowDateFilter
        {
            get => _showDateFilter;
            set => SetProperty(ref _showDateFilter, value);
        }

        /// <summary>
        /// Runs without the draft service, which disables the draft-choice step when opening a new
        /// purchase.
        /// </summary>
        public SuppliersScreenViewModel(ISupplierService supplierService, IPurchaseService purchaseService, IPurchaseReturnService purchaseReturnService, IProductService productService)
            : this(supplierService, purchaseService, purchaseReturnService, productService, null) { }

        /// <summary>
        /// Builds the commands. Adding old debt, paying, printing a statement and opening a new
        /// purchase or return all have a CanExecute that requires a selected supplier. It then
        /// creates the two invoice view models, subscribes to static supplier and settings events,
        /// loads visibility settings and starts the first list load without awaiting it.
        /// </summary>
        public SuppliersScreenViewModel(ISupplierService supplierService, IPurchaseService purchaseService, IPurchaseReturnService purchaseReturnService, IProductService productService, IAiPurchaseDraftService? aiDraftService)
        {
            _supplierService = supplierService;
            _purchaseService = purchaseService;
            _purchaseReturnService = purchaseReturnService;
            _productService = productService;
            _aiDraftService = aiDraftService;

            SaveCommand = new RelayCommand(async _ => await SaveSupplierAsync());
            CancelCommand = new RelayCommand(_ => ClearForm());
            EditCommand = new RelayCommand(param => EditSupplier(param as Supplier));
            AddOldDebtCommand = new RelayCommand(async _ => await AddOldDebtAsync(), _ => SelectedSupplier != null);
            PayCommand = new RelayCommand(async _ => await PayAsync(), _ => SelectedSupplier != null);
            PrintStatementCommand = new RelayCommand(param => PrintStatement(), _ => SelectedSupplier != null);
            PrintInvoiceCommand = new RelayCommand(async param => await PrintInvoiceAsync(param as SupplierMovementViewModel));
            PrintPurchaseInvoiceCommand = new RelayCommand(async param => await PrintPurchaseInvoiceAsync(param as PurchaseMovementViewModel));
            PrintUnifiedInvoiceCommand = new RelayCommand(async param => await PrintUnifiedInvoiceAsync(param as UnifiedMovementViewModel));
            DeleteMovementCommand = new RelayCommand(async param => await DeleteMovementAsync(param));
            EditMovementCommand = new RelayCommand(async param => await EditMovementAsync(param));
            EditPurchaseCommand = new RelayCommand(async param => await EditPurchaseFromMovementAsync(param));
            NewPurchaseInvoiceCommand = new RelayCommand(async _ => await OpenPurchaseInvoiceAsync(), _ => SelectedSupplier != null);
            ClosePurchaseInvoiceCommand = new RelayCommand(async _ => await ClosePurchaseInvoiceAsync());
            NewPurchaseReturnInvoiceCommand = new RelayCommand(async _ => await OpenPurchaseReturnInvoiceAsync(), _ => SelectedSupplier != null);
            ScanCaptureCommand = new RelayCommand(_ =>
            {
                var dialog = new Purchases.Dialogs.ScanCaptureDialog(SelectedSupplier.Id, SelectedSupplier.Name,
                    _productService, _aiDraftService) { Owner = Application.Current?.MainWindow };
                dialog.ShowDialog();
            }, _ => SelectedSupplier != null && _productService != null && _aiDraftService != null);
            ClosePurchaseReturnInvoiceCommand = new RelayCommand(_ => ClosePurchaseReturnInvoice());
            RefreshCommand = new RelayCommand(async _ => await RefreshAllAsync());
            DeleteSelectedSuppliersCommand = new RelayCommand(async _ => await DeleteSelectedSuppliersAsync());

            // The invoice screens' back actions route to the same close methods the close commands
            // use, so items are cleared either way.
            PurchaseInvoiceViewModel = new PurchaseInvoiceScreenViewModel(_purchaseService, _productService, _aiDraftService);
            PurchaseInvoiceViewModel.OnBackRequested = () => ClosePurchaseInvoice();

            PurchaseReturnInvoiceViewModel = new PurchaseReturnInvoiceScreenViewModel(_purchaseReturnService, _productService);
            PurchaseReturnInvoiceViewModel.OnBackRequested = () => ClosePurchaseReturnInvoice();

            // أحداث الموردين والمشتريات والإعدادات.
            SupplierEvents.PurchaseCompleted       += OnPurchaseCompleted;
            SupplierEvents.PurchaseReturnCompleted += OnPurchaseReturnCompleted;
            SupplierEvents.SuppliersChanged        += OnSuppliersChanged;
            pos_app.Shared.Events.SettingsEvents.SettingsChanged += OnSettingsChanged;

            // تحميل الإعدادات
            LoadSuppliersSettings();

            // تحميل البيانات في الخلفية.
            _ = Task.Run(LoadSuppliersAsync);
        }

        private void LoadSuppliersSettings()
        {
            // Reads the saved settings once and copies each supplier-screen flag. The date-filter
            // flag is forced on for admins and when there is no current user.
            var settings = SettingsService.Load();
            ShowAddOldDebtButton = settings.Suppliers.ShowAddOldDebtButton;
            ShowPrintStatementButton = settings.Suppliers.ShowPrintStatementButton;
            ShowPhoneColumn = settings.Suppliers.ShowPhoneColumn;
            ShowBalanceColumn = settings.Suppliers.ShowBalanceColumn;
            ShowTotalBalance_Setting = settings.Suppliers.ShowTotalBalance;
            ShowNewPurchaseButton = settings.Suppliers.ShowNewPurchaseButton;
            ShowPurchaseReturnButton = settings.Suppliers.ShowPurchaseReturnButton;
            ShowAddForm = settings.Suppliers.ShowAddForm;
            ShowEditColumn = settings.Suppliers.ShowEditColumn;
            ShowPayButton = settings.Suppliers.ShowPayButton;
            // المدير يرى مرشّح التاريخ دائماً؛ غيره بحسب الإعداد.
            ShowDateFilter = App.CurrentUser == null || App.CurrentUser.Role == "Admin" || settings.Suppliers.ShowDateFilter;
        }

        private async void OnSettingsChanged(object sender, pos_app.Shared.Events.SettingsChangedEventArgs e)
        {
            // Same mapping as LoadSuppliersSettings, but taken from the event's settings object
            // instead of reloading them.
            ShowAddOldDebtButton = e.Settings.Suppliers.ShowAddOldDebtButton;
            ShowPrintStatementButton = e.Settings.Suppliers.ShowPrintStatementButton;
            ShowPhoneColumn = e.Settings.Suppliers.ShowPhoneColumn;
            ShowBalanceColumn = e.Settings.Suppliers.ShowBalanceColumn;
            ShowTotalBalance_Setting = e.Settings.Suppliers.ShowTotalBalance;
            ShowNewPurchaseButton = e.Settings.Suppliers.ShowNewPurchaseButton;
            ShowPurchaseReturnButton = e.Settings.Suppliers.ShowPurchaseReturnButton;
            ShowAddForm = e.Settings.Suppliers.ShowAddForm;
            ShowEditColumn = e.Settings.Suppliers.ShowEditColumn;
            ShowPayButton = e.Settings.Suppliers.ShowPayButton;
            ShowDateFilter = App.CurrentUser == null || App.CurrentUser.Role == "Admin" || e.Settings.Suppliers.ShowDateFilter;
            
            // إعادة تحميل الموردين إذا تغيّر فلتر الموردين المسموح بهم — أو إبطال الفهرس إن كانت الشاشة مخفية.
            if (IsScreenVisible) await LoadSuppliersAsync();
            else _suppliersListGuard.Invalidate();
        }

        private async Task SaveSupplierAsync()
        {
            try
            {
                // Validation failures show their own warning, so nothing more is needed here.
                if (!ValidateInput()) return;

                // The name is trimmed; the phone is the trimmed form input or null when blank.
                var supplier = new Supplier
                {
                    Name = SupplierName.Trim(),
                    Phone = CombinePhoneNumbers()
                };

                // The lock is released before the reload below, which takes the lock itself;
                // nesting the two would deadlock.
                var result = await WithDbLockAsync(() => _supplierService.AddSupplierAsync(supplier));
                if (result.success)
                {
                    DialogHelper.ShowSuccess(result.message, "نجح");
                    ClearForm();
                    await LoadSuppliersAsync();
                }
                else
                {
                    DialogHelper.ShowError(result.message, "خطأ");
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في حفظ المورد: " + ex.Message, "خطأ");
            }
        }

        private void ClearForm()
        {
            SupplierName = string.Empty;
            Phone1 = string.Empty;
        }

        /// <summary>
        /// async void because the command calls it without awaiting. Everything is wrapped in try
        /// so no exception escapes to the dispatcher.
        /// </summary>
        private async void EditSupplier(Supplier? supplier)
        {
            if (supplier == null) return;

            try
            {
                var dialog = new EditSupplierDialog
                {
                    Owner = Application.Current.MainWindow
                };
                // The dialog is prefilled with the current name and phone. Both the dialog result
                // and the view model's own result must be true before anything is saved.
                var viewModel = new EditSupplierDialogViewModel(dialog, supplier.Name, supplier.Phone);
                dialog.DataContext = viewModel;

                if (dialog.ShowDialog() == true && viewModel.DialogResult)
                {
                    // A new Supplier object with the same Id carries the edits. A blank phone
                    // becomes null and the name is trimmed.
                    var updatedSupplier = new Supplier
                    {
                        Id = supplier.Id,
                        Name = viewModel.EditName.Trim(),
                        Phone = !string.IsNullOrWhiteSpace(viewModel.EditPhone) ? viewModel.EditPhone.Trim() : null
                    };

                    var result = await WithDbLockAsync(() => _supplierService.UpdateSupplierAsync(updatedSupplier));
                    if (result.success)
                    {
                        DialogHelper.ShowSuccess(result.message, "نجح");
                        await LoadSuppliersAsync();
                    }
                    else
                    {
                        DialogHelper.ShowError(result.message, "خطأ");
                    }
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في تعديل المورد: " + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// Holds `_dbLock` for the whole reload, including the UI-thread update. It preserves
        /// checked suppliers by Id, applies the non-admin visibility filter and marks which
        /// suppliers can be deleted. Errors show a dialog, and the lock is always released.
        /// </summary>
        private async Task LoadSuppliersAsync()
        {
            // تحميل القائمة تحت الحاجز المشترك.
            await _dbLock.WaitAsync();
            try
            {
            // التحديدات تنجو من إعادة التحميل — تُعاد بعد إعادة بناء القائمة:
            var preservedSelection = (Suppliers ?? new List<Supplier>()).Where(s => s.IsSelected)
                .Select(s => s.Id).ToHashSet();
            // استعلام القابلية للحذف في نطاق خدماتٍ مستقلّ (اتصالٌ مستقلّ) بالتوازي مع قراءة الموردين.
            var provider = App.ServiceProvider;
            // The deletable-Ids query runs in its own DI scope, so it does not share the injected
            // service's connection with the main read below, and the two overlap. Without an
            // App.ServiceProvider it falls back to a sequential call on the injected service after
            // the main read.
            var deletableTask = provider == null ? null : Task.Run(async () =>
            {
                using var scope = provider.CreateScope();
                return await scope.ServiceProvider.GetRequiredService<ISupplierService>().GetDeletableSupplierIdsAsync();
            });

                var allSuppliers = await _supplierService.GetAllSuppliersAsync();
                var settings = SettingsService.Load();
                // فلترة الموردين المسموح بهم إذا كان enabled (للموظف العادي فقط)
                List<Supplier> filteredSuppliers;
                // Only non-admin users with EnableSelectedSuppliersOnly are restricted to
                // VisibleSupplierIds. A null list means they see no suppliers. Example: visible
                // Ids {2,5} with suppliers 1,2,3 leaves only supplier 2.
                if (settings.Suppliers.EnableSelectedSuppliersOnly && App.CurrentUser != null && App.CurrentUser.Role != "Admin")
                {
                    var visibleIds = settings.Suppliers.VisibleSupplierIds ?? new List<int>();
                    filteredSuppliers = allSuppliers.Where(s => visibleIds.Contains(s.Id)).ToList();
                }
                else
                {
                    filteredSuppliers = allSuppliers;
                }

                // Checks are restored only on suppliers that survived the visibility filter.
                if (preservedSelection.Count > 0)
                    foreach (var s in filteredSuppliers)
                        if (preservedSelection.Contains(s.Id)) s.IsSelected = true;

                // Awaited only after the main read, so both queries have been running at the same
                // time. CanBeDeleted is then set on every listed supplier.
                var deletable = deletableTask != null
                    ? await deletableTask
                    : await _supplierService.GetDeletableSupplierIdsAsync();
                foreach (var s in filteredSuppliers)
                    s.CanBeDeleted = deletable.Contains(s.Id);

                // The list swap, event hooking and header-checkbox recomputation run on the UI
                // thread, since this method can be running on a thread-pool thread.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Suppliers = filteredSuppliers;
                    OnPropertyChanged(nameof(FilteredSuppliers));
                    OnPropertyChanged(nameof(SupplierCount));
                    OnPropertyChanged(nameof(TotalBalance));
                    HookSelectionEvents(Suppliers);
                    RefreshIsAllSelected();
                });
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في تحميل الموردين: " + ex.Message, "خطأ");
            }
            finally
            {
                _dbLock.Release();
            }
        }

        private async Task DeleteSelectedSuppliersAsync()
        {
            // Only suppliers that are both checked and deletable are targeted; a checked supplier
            // with movements is ignored silently.
            var targets = (Suppliers ?? new List<Supplier>()).Where(s => s.IsSelected && s.CanBeDeleted).ToList();
            if (targets.Count == 0) return;

            if (!DialogHelper.ConfirmDestructive(
                    $"سيتم حذف {targets.Count} من الموردين من قائمة الموردين.\n\n" +
                    "كل المحدَّدين للحذف بلا أي مشتريات أو معاملات (رصيدهم صفر).\n" +
                    "تحذير: سيتم الحذف نهائياً.\n\nهل أنت متأكد؟",
                    "تأكيد حذف الموردين", "حذف"))
                return;

            try
            {
                var ids = targets.Select(s => s.Id).ToList();
                // The service reports how many were deleted and how many it skipped. The lock is
                // released before the list reload takes it again.
                var (deleted, skipped) = await WithDbLockAsync(() => _supplierService.DeleteSuppliersAsync(ids));

                // إذا كان المورد المحدد من المحذوفين فأزِل اختياره
                if (SelectedSupplier != null && targets.Any(t => t.Id == SelectedSupplier.Id))
                    SelectedSupplier = null;

                await LoadSuppliersAsync();

                var msg = $"تم حذف {deleted} من الموردين من قائمة الموردين";
                if (skipped > 0)
                    msg += $"\nتم تخطي {skipped} (سُجِّلت لهم عمليات أثناء الحذف)";
                DialogHelper.ShowInfo(msg, "حذف الموردين");
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في حذف الموردين: " + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// تجهيز عرض حركات المورد مرتبةً بالأحدث مع الرصيد التراكميّ المشتقّ — القيمة المُمرَّرة هي الرصيد
        /// الحاليّ، فيُستنتج رصيد ما قبل أول حركةٍ بعكس أثر الحركات من الأحدث إلى الأقدم.
        /// </summary>
        internal static (List<SupplierMovementViewModel> rows, decimal balanceBeforeFirst) AnchorMovements(
            IEnumerable<SupplierTransaction> newestFirst, decimal currentBalance)
        {
            // Walks newest to oldest. Each row gets the balance as of right after it, then that
            // transaction's effect is undone. Example: a current balance of 500, with the newest
            // row a "سداد" of 200, gives that row 500 and raises the running value to 700; a
            // following "آجل" of 300 gets 700 and lowers it to 400, which is returned as the
            // balance before the first movement. Types not listed leave the running value
            // unchanged.
            var list = new List<SupplierMovementViewModel>();
            decimal b = currentBalance;
            foreach (var tx in newestFirst)
            {
                list.Add(SupplierMovementViewModel.FromTransaction(tx, b));
                // عكس أثر الحركة على الرصيد.
                if (tx.TransactionType == "دين قديم" || tx.TransactionType == "آجل" || tx.TransactionType == "شراء آجل")
                    b -= tx.Amount;
                else if (tx.TransactionType == "سداد" || tx.TransactionType == "سداد نقدي" || tx.TransactionType == "سداد خدمات" || tx.TransactionType == "سداد متعدد" || tx.TransactionType == "مرتجع آجل")
                    b += tx.Amount;
            }
            return (list, b);
        }

        /// <summary>
        /// Bumps the request counter before waiting for the lock, so an older load still queued or
        /// running is superseded at once. It checks the request before querying and again after all
        /// reads. It writes the ledger, then loads cash and services data while still holding the
        /// lock. With selectLatest it highlights the newest row.
        /// </summary>
        private async Task LoadSupplierMovementsAsync(int supplierId, bool selectLatest = false)
        {
            // كل تحميل يزيد الطلب — تَجاوزُ الطلب يمنعه من الكتابة فوق نتائج تحميلٍ أحدث.
            int request = Interlocked.Increment(ref _movementsRequest);
            // القراءة تحت الحاجز المشترك.
            await _dbLock.WaitAsync();
            try
            {
                // تحميلٌ أقدم سبق تجاوزه قبل أن ينال الحاجز — يخرج دون اتصال.
                if (!IsCurrentMovementsRequest(request, supplierId)) return;
                // The reads run one after another on the same service because they share a
                // connection.
                var transactions = await _supplierService.GetSupplierTransactionsAsync(supplierId);
                var balance = await _supplierService.GetSupplierBalanceAsync(supplierId);
                // حذوفات هذا المورد من سجل التغيير.
                var deleted = await DocumentChangeLogGateway
                    .GoneForPartyAsync("Supplier", supplierId);
                // علامات سجل التغيير.
                var changeMarks = await DocumentChangeLogGateway
                    .MarksAsync(SupplierChangeKinds, null);
                // بعد اكتمال القراءة مباشرةً، قبل أيّ كتابة.
                if (!IsCurrentMovementsRequest(request, supplierId)) return;

                // The balance is written first because AnchorMovements is anchored on
                // RemainingDebt.
                RemainingDebt = balance;
                _deleted = DeletedSupplierRows.From(deleted);
                Changes.SetSources(changeMarks, deleted, null);

                var anchored = AnchorMovements(transactions, RemainingDebt);
                _allCreditMovements = anchored.rows;
                // Must be set before LoadCashAndServicesMovementsAsync builds the unified timeline
                // from it.
                _balanceBeforeFirstMovement = anchored.balanceBeforeFirst;

                // The ledger-based tabs are shown as soon as the ledger is ready, before the
                // purchase queries run.
                ApplyCreditFilter();
                ApplyPaymentTabFilter();
                ApplyOldDebtTabFilter();
                // These lists and the visibility flag are computed on read from the credit rows
                // just replaced.
                OnPropertyChanged(nameof(ActivePaymentServicesServiceTypes));
                OnPropertyChanged(nameof(ShowCreditPaymentServiceTypeFilter));

                if (selectLatest && _allCreditMovements.Count > 0)
                {
                    SelectedMovement = _allCreditMovements[0];
                }

                // تحميل فواتير الشراء النقدية والخدمات.
                await LoadCashAndServicesMovementsAsync(supplierId, request);
                // Asks WPF to re-query CanExecute, so the supplier-dependent commands update
                // without waiting for input.
                CommandManager.InvalidateRequerySuggested();
            }
            catch (Exception ex)
            {
                // خطأ تحميلٍ متأخّرٍ بعد تجاوزه لا يمسح القائمة الجارية.
                if (IsCurrentMovementsRequest(request, supplierId))
                {
                    // ClearMovements also empties the cash, services and unified tabs, so the
                    // error leaves no partial data from this supplier.
                    ClearMovements();
                    DialogHelper.ShowError("خطأ في تحميل الحركات: " + ex.Message, "خطأ");
                }
            }
            finally
            {
                _dbLock.Release();
            }
        }

        /// <summary>
        /// Resets the sub-filters, fetches purchases and returns together and builds the cash and
        /// services lists: single-method documents in full, plus the cash or service share of each
        /// multi-method document. It then builds the unified timeline and the service-name list.
        /// Only single-method documents go into the timeline; the multi-method share rows live only
        /// in the cash and services tabs.
        /// </summary>
        private async Task LoadCashAndServicesMovementsAsync(int supplierId, int request)
        {
            try
            {
                // Fields are written directly so no filter runs against the old lists. The two
                // service-type pickers are notified at the end, once the new names exist.
                _selectedServiceTypeFilter = "الكل";
                _selectedAllServiceTypeFilter = "الكل";
                _selectedPaymentSubFilter = "الكل";
                _selectedPaymentServiceTypeFilter = "الكل";
                _selectedCreditPaymentSubFilter = "الكل";
                _selectedCreditPaymentServiceTypeFilter = "الكل";

                // استعلاما المشتريات والمرتجعات يجريان معاً.
                var purchasesTask = _purchaseService.GetPurchasesBySupplierAsync(supplierId);
                var returnsTask = _purchaseReturnService.GetPurchaseReturnsBySupplierAsync(supplierId);
                // Both queries are started before awaiting either, so they overlap.
                await Task.WhenAll(purchasesTask, returnsTask);
                // تغيّر المورد خلال التحميل: نتائج مورد سابق لا تُكتب.
                if (!IsCurrentMovementsRequest(request, supplierId)) return;
                var purchases = purchasesTask.Result;
                var returns = returnsTask.Result;

                // Cash tab - header PaymentMethod == "نقدي" OR multi with CashAmount.
                var cashPurchases = purchases.Where(p => p.PaymentMethod == "نقدي").ToList();
                var cashReturns = returns.Where(r => r.PaymentMethod == "نقدي").ToList();
                var cashItems = new List<PurchaseMovementViewModel>();
                foreach (var p in cashPurchases) cashItems.Add(PurchaseMovementViewModel.FromPurchase(p));
                foreach (var r in cashReturns) cashItems.Add(PurchaseMovementViewModel.FromReturn(r));
                // Multi-with-cash inline portion
                foreach (var p in purchases.Where(p => p.PaymentMethod == "متعدد" && p.CashAmount > 0))
                    cashItems.Add(PurchaseMovementViewModel.FromPurchase(p, portionOverride: p.CashAmount, contextMethod: "نقدي"));
                foreach (var r in returns.Where(r => r.PaymentMethod == "متعدد" && r.CashAmount > 0))
                    cashItems.Add(PurchaseMovementViewModel.FromReturn(r, portionOverride: r.CashAmount, contextMethod: "نقدي"));
                // Newest first by Date, then Time, matching the order of the ledger rows.
                _allCashMovements = cashItems.OrderByDescending(m => m.Date).ThenByDescending(m => m.Time).ToList();
                ApplyCashFilter();

                // Services tab
                var svcPurchases = purchases.Where(p => p.PaymentMethod == "خدمات").ToList();
                var svcReturns = returns.Where(r => r.PaymentMethod == "خدمات").ToList();
                var svcItems = new List<PurchaseMovementViewModel>();
                foreach (var p in svcPurchases) svcItems.Add(PurchaseMovementViewModel.FromPurchase(p));
                foreach (var r in svcReturns) svcItems.Add(PurchaseMovementViewModel.FromReturn(r));
                // Multi-with-services inline portion
                foreach (var p in purchases.Where(p => p.PaymentMethod == "متعدد" && p.ServiceAmount > 0))
                    svcItems.Add(PurchaseMovementViewModel.FromPurchase(p, portionOverride: p.ServiceAmount, contextMethod: "خدمات"));
                foreach (var r in returns.Where(r => r.PaymentMethod == "متعدد" && r.ServiceAmount > 0))
                    svcItems.Add(PurchaseMovementViewModel.FromReturn(r, portionOverride: r.ServiceAmount, contextMethod: "خدمات"));
                _allServicesMovements = svcItems.OrderByDescending(m => m.Date).ThenByDescending(m => m.Time).ToList();
                ApplyServicesFilter();

                // Build unified timeline.
                BuildUnifiedTimeline(cashPurchases, cashReturns, svcPurchases, svcReturns);
                // Runs after the cash and services filters so the totals it adds up are current.
                ApplyAllFilter();

                // Collect all known service names from both lists.
                var serviceNames = new HashSet<string>();
                foreach (var m in _allServicesMovements)
                    if (!string.IsNullOrEmpty(m.ServiceName)) serviceNames.Add(m.ServiceName);
                foreach (var m in _allUnifiedMovements)
                    if (!string.IsNullOrEmpty(m.ServiceName)) serviceNames.Add(m.ServiceName);
                var svcList = new List<string> { "الكل" };
                svcList.AddRange(serviceNames.OrderBy(n => n));
                ServiceTypeFilters = svcList;
                OnPropertyChanged(nameof(SelectedServiceTypeFilter));
                OnPropertyChanged(nameof(SelectedAllServiceTypeFilter));
                OnPropertyChanged(nameof(ActivePurchasesServiceTypes));
                OnPropertyChanged(nameof(ActiveReturnsServiceTypes));
                OnPropertyChanged(nameof(ActiveServicesServiceTypes));
                OnPropertyChanged(nameof(ShowServicesServiceTypeFilter));
            }
            catch (Exception ex)
            {
                // فشل تحميلٍ متأخّر بعد التجاوز لا يمسح تحميلَ المورد الجديد أو تفاصيله.
                if (!IsCurrentMovementsRequest(request, supplierId)) return;
                _allCashMovements = new List<PurchaseMovementViewModel>();
                _allServicesMovements = new List<PurchaseMovementViewModel>();
                _allUnifiedMovements = new List<UnifiedMovementViewModel>();
                ApplyCashFilter();
                ApplyServicesFilter();
                ApplyAllFilter();
                DialogHelper.ShowError("تعذّر تحميل مشتريات هذا المورد النقدية والخدمات — تبويبات «الكل» و«نقدي» و«خدمات» فارغةٌ حتى يُعاد التحميل.\nاختر المورد مرةً أخرى أو اضغط «تحديث».\n(التفاصيل: " + ex.Message + ")", "خطأ");
            }
        }

        /// <summary>
        /// With no ledger rows it shows only deleted rows and zeroes the totals. Otherwise it
        /// computes the four totals from rows within the date range regardless of the chip, then
        /// lists the rows the chip allows merged with deleted rows.
        /// </summary>
        private void ApplyCreditFilter()
        {
            if (_allCreditMovements == null || _allCreditMovements.Count == 0)
            {
                Movements = DeletedCredit(ShownInCreditTab);
                CreditPurchasesTotal = 0;
                CreditOldDebtTotal = 0;
                CreditReturnsTotal = 0;
                CreditPaymentsTotal = 0;
                return;
            }

            // Recompute totals against the date-filtered list so each chip shows its matching section sum.
            var dateFiltered = _allCreditMovements.Where(m => DateInRange(m.SortDate)).ToList();
            CreditPurchasesTotal = dateFiltered.Where(m => m.PaymentType == "مشتريات آجل").Sum(m => m.Total);
            CreditOldDebtTotal = dateFiltered.Where(m => m.PaymentType == "دين قديم").Sum(m => m.Total);
            CreditReturnsTotal = dateFiltered.Where(m => m.PaymentType == "مرتجعات آجل").Sum(m => m.Total);
            // Payments match on exact type or on the "سداد خدمات" and "سداد متعدد" prefixes, the
            // same test the payment tab uses.
            CreditPaymentsTotal = dateFiltered.Where(m => m.PaymentType == "سداد" || m.PaymentType == "سداد نقدي" || m.PaymentType.StartsWith("سداد خدمات") || m.PaymentType.StartsWith("سداد متعدد")).Sum(m => m.Total);

            // Deleted rows pass through the same date and chip test before being combined with
            // live rows, keyed on SortDate.
            Movements = DeletedRows.Merge(
                dateFiltered.Where(ShownInCreditTab).ToList(),
                DeletedCredit(ShownInCreditTab),
                m => m.SortDate);

            // The active chip's total was just recomputed — refresh the unified footer immediately.
            NotifyUnifiedFooter();
        }

        /// <summary>الحركة الآجلة الظاهرة في تبويب الآجل بحسب الفلتر المختار — الدين القديم والسداد لهما تبويباتهما.</summary>
        private bool ShownInCreditTab(SupplierMovementViewModel m) => SelectedCreditFilter switch
        {
            "مشتريات" => m.PaymentType == "مشتريات آجل",
            "مرتجعات" => m.PaymentType == "مرتجعات آجل",
            _ => !(m.PaymentType is "دين قديم" or "سداد" or "سداد نقدي"
                || m.PaymentType.StartsWith("سداد خدمات") || m.PaymentType.StartsWith("سداد متعدد"))
        };

        /// <summary>الحركة الظاهرة في تبويب السداد بحسب فلتره الفرعي.</summary>
        private bool ShownInPaymentTab(SupplierMovementViewModel m)
        {
            // Any row of a payment type qualifies. The sub-filter narrows to plain payments or to
            // service payments, optionally of one service. "سداد متعدد" rows pass only under the
            // default sub-filter.
            bool isPaymentRow = m.PaymentType is "سداد" or "سداد نقدي" || m.PaymentType.StartsWith("سداد خدمات") || m.PaymentType.StartsWith("سداد متعدد");
            if (!isPaymentRow) return false;
            return SelectedCreditPaymentSubFilter switch
            {
                "نقدي" => m.PaymentType is "سداد" or "سداد نقدي",
                "خدمات" => m.PaymentType.StartsWith("سداد خدمات")
                           && (string.IsNullOrEmpty(SelectedCreditPaymentServiceTypeFilter)
                               || SelectedCreditPaymentServiceTypeFilter == "الكل"
                               || m.ServiceName == SelectedCreditPaymentServiceTypeFilter),
                _ => true
            };
        }

        /// <summary>فلتر تبويب الدين القديم.</summary>
        private static bool ShownInOldDebtTab(SupplierMovementViewModel m) => m.PaymentType == "دين قديم";

        /// <summary>
        /// Used both for live rows and for deleted cash rows, so both follow the same chip.
        /// </summary>
        private bool ShownInCashTab(PurchaseMovementViewModel m) => SelectedCashFilter switch
        {
            "مشتريات" => !m.IsReturn,
            "مرتجعات" => m.IsReturn,
            _ => true
        };

        /// <summary>
        /// The chip test comes first, then the service name when a specific type is chosen. It
        /// matches the inline filtering that ApplyServicesFilter applies to live rows.
        /// </summary>
        private bool ShownInServicesTab(PurchaseMovementViewModel m)
        {
            if (!(SelectedServicesFilter switch { "مشتريات" => !m.IsReturn, "مرتجعات" => m.IsReturn, _ => true })) return false;
            return string.IsNullOrEmpty(SelectedServiceTypeFilter) || SelectedServiceTypeFilter == "الكل"
                   || m.ServiceName == SelectedServiceTypeFilter;
        }

        /// <summary>الصفوف المحذوفة الظاهرة في التبويب ضمن نطاق التاريخ، مرتّبةً بتاريخها.</summary>
        private List<SupplierMovementViewModel> DeletedCredit(Func<SupplierMovementViewModel, bool> shown) =>
            DeletedRows.Merge(new List<SupplierMovementViewModel>(), _deleted.Credit.Where(m => DateInRange(m.SortDate)).Where(shown), m => m.SortDate);

        /// <summary>
        /// The caller chooses the deleted-row source (cash or services). Rows still pass the date
        /// range and the tab predicate.
        /// </summary>
        private List<PurchaseMovementViewModel> DeletedPurchases(List<PurchaseMovementViewModel> source, Func<PurchaseMovementViewModel, bool> shown) =>
            DeletedRows.Merge(new List<PurchaseMovementViewModel>(), source.Where(m => DateInRange(m.SortDate)).Where(shown), m => m.SortDate);

        /// <summary>
        /// Deleted timeline rows are filtered by date only; the unified chip does not affect them.
        /// </summary>
        private List<UnifiedMovementViewModel> DeletedUnified() =>
            DeletedRows.Merge(new List<UnifiedMovementViewModel>(), _deleted.Unified.Where(m => DateInRange(m.SortDate)), m => m.SortDate);

        /// <summary>
        /// Totals are taken from payment rows in range. Example: a "سداد" of 100, a "سداد خدمات" of
        /// 50 for one service and a "سداد متعدد" of 30 give a cash total of 100, a services total
        /// of 50, and 180 under the default sub-filter, since multi-method payments count only
        /// there.
        /// </summary>
        private void ApplyPaymentTabFilter()
        {
            if (_allCreditMovements == null || _allCreditMovements.Count == 0)
            {
                PaymentTabMovements = DeletedCredit(ShownInPaymentTab);
                return;
            }
            var paymentRows = _allCreditMovements.Where(m => DateInRange(m.SortDate)).ToList()
                .Where(m => m.PaymentType is "سداد" or "سداد نقدي" || m.PaymentType.StartsWith("سداد خدمات") || m.PaymentType.StartsWith("سداد متعدد")).ToList();
            CreditPaymentCashTotal = paymentRows.Where(m => m.PaymentType is "سداد" or "سداد نقدي").Sum(m => m.Total);
            CreditPaymentServicesTotal = paymentRows.Where(m => m.PaymentType.StartsWith("سداد خدمات")).Sum(m => m.Total);
            CreditPaymentPerServiceTotals = paymentRows
                .Where(m => m.PaymentType.StartsWith("سداد خدمات") && !string.IsNullOrEmpty(m.ServiceName))
                .GroupBy(m => m.ServiceName!)
                .Select(g => new ServiceTotalItem { Name = g.Key, Total = g.Sum(x => x.Total) })
                .OrderByDescending(s => s.Total)
                .ToList();

            // The footer total uses the same rule as ShownInPaymentTab, so the sum matches the
            // listed live rows.
            IEnumerable<SupplierMovementViewModel> filteredForTotal = SelectedCreditPaymentSubFilter switch
            {
                "نقدي" => paymentRows.Where(m => m.PaymentType is "سداد" or "سداد نقدي"),
                "خدمات" => paymentRows.Where(m => m.PaymentType.StartsWith("سداد خدمات"))
                    .Where(m => string.IsNullOrEmpty(SelectedCreditPaymentServiceTypeFilter)
                                || SelectedCreditPaymentServiceTypeFilter == "الكل"
                                || m.ServiceName == SelectedCreditPaymentServiceTypeFilter),
                _ => paymentRows
            };
            FilteredCreditPaymentTotal = filteredForTotal.Sum(m => m.Total);
            PaymentTabMovements = DeletedRows.Merge(paymentRows.Where(ShownInPaymentTab).ToList(), DeletedCredit(ShownInPaymentTab), m => m.SortDate);
            NotifyUnifiedFooter();
        }

        /// <summary>
        /// With no ledger rows it shows only deleted old-debt rows and a zero total.
        /// </summary>
        private void ApplyOldDebtTabFilter()
        {
            if (_allCreditMovements == null || _allCreditMovements.Count == 0)
            {
                OldDebtTabMovements = DeletedCredit(ShownInOldDebtTab);
                OldDebtTabTotal = 0;
                return;
            }

            // Filter by date, then keep old-debt rows only.
            var rows = _allCreditMovements
                .Where(m => DateInRange(m.SortDate))
                .ToList()
                .Where(ShownInOldDebtTab)
                .ToList();

            // Sums the old-debt rows in range; the total does not include deleted rows.
            OldDebtTabTotal = rows.Sum(m => m.Total);
            OldDebtTabMovements = DeletedRows.Merge(rows, DeletedCredit(ShownInOldDebtTab), m => m.SortDate);
            NotifyUnifiedFooter();
        }

        /// <summary>
        /// Totals use all rows in range; the chip only decides which rows are listed. An empty
        /// source zeroes the totals and shows only deleted cash rows.
        /// </summary>
        private void ApplyCashFilter()
        {
            if (_allCashMovements == null || _allCashMovements.Count == 0)
            {
                CashMovements = DeletedPurchases(_deleted.Cash, ShownInCashTab);
                CashPurchasesTotal = 0;
                CashReturnsTotal = 0;
                CashNetTotal = 0;
                return;
            }
            var dateFiltered = _allCashMovements.Where(m => DateInRange(m.SortDate)).ToList();
            CashPurchasesTotal = dateFiltered.Where(m => !m.IsReturn).Sum(m => m.Total);
            CashReturnsTotal = dateFiltered.Where(m => m.IsReturn).Sum(m => m.Total);
            CashNetTotal = CashPurchasesTotal - CashReturnsTotal;

            CashMovements = DeletedRows.Merge(dateFiltered.Where(ShownInCashTab).ToList(), DeletedPurchases(_deleted.Cash, ShownInCashTab), m => m.SortDate);
            NotifyUnifiedFooter();
        }

        /// <summary>
        /// Date-range totals come first and ignore both filters. The chip then narrows the rows,
        /// the per-service breakdown is taken at that point, and the service type narrows further
        /// for the listed rows and the filtered totals. Example: under "الكل", purchases of 300 and
        /// returns of 100 for one service give that service a net of 200.
        /// </summary>
        private void ApplyServicesFilter()
        {
            if (_allServicesMovements == null || _allServicesMovements.Count == 0)
            {
                ServicesMovements = DeletedPurchases(_deleted.Services, ShownInServicesTab);
                ServicesPurchasesTotal = 0;
                ServicesReturnsTotal = 0;
                ServicesNetTotal = 0;
                return;
            }

            var dateFiltered = _allServicesMovements.Where(m => DateInRange(m.SortDate)).ToList();
            ServicesPurchasesTotal = dateFiltered.Where(m => !m.IsReturn).Sum(m => m.Total);
            ServicesReturnsTotal = dateFiltered.Where(m => m.IsReturn).Sum(m => m.Total);
            ServicesNetTotal = ServicesPurchasesTotal - ServicesReturnsTotal;

            IEnumerable<PurchaseMovementViewModel> typeFiltered = SelectedServicesFilter switch
            {
                "مشتريات" => dateFiltered.Where(m => !m.IsReturn),
                "مرتجعات" => dateFiltered.Where(m => m.IsReturn),
                _ => dateFiltered
            };

            // Taken before the service-type filter, so the breakdown keeps listing every service
            // even after one is chosen.
            PerServiceTotals = typeFiltered
                .Where(m => !string.IsNullOrEmpty(m.ServiceName))
                .GroupBy(m => m.ServiceName!)
                .Select(g => new ServiceTotalItem
                {
                    Name = g.Key,
                    Total = g.Where(x => !x.IsReturn).Sum(x => x.Total) - g.Where(x => x.IsReturn).Sum(x => x.Total)
                })
                .OrderByDescending(s => s.Total)
                .ToList();

            // Reassigns a deferred query. It is enumerated several times below, each time against
            // the same date-filtered list.
            if (!string.IsNullOrEmpty(SelectedServiceTypeFilter) && SelectedServiceTypeFilter != "الكل")
                typeFiltered = typeFiltered.Where(m => m.ServiceName == SelectedServiceTypeFilter);

            ServicesMovements = DeletedRows.Merge(typeFiltered.ToList(), DeletedPurchases(_deleted.Services, ShownInServicesTab), m => m.SortDate);
            FilteredServicesPurchasesTotal = typeFiltered.Where(m => !m.IsReturn).Sum(m => m.Total);
            FilteredServicesReturnsTotal = typeFiltered.Where(m => m.IsReturn).Sum(m => m.Total);
            FilteredServicesNetTotal = FilteredServicesPurchasesTotal - FilteredServicesReturnsTotal;
            NotifyUnifiedFooter();
        }

        /// <summary>
        /// Rows are filtered by date, then combined with deleted timeline rows. The totals are sums
        /// of the three family totals, so cash, services and credit must already be filtered.
        /// </summary>
        private void ApplyAllFilter()
        {
            if (_allUnifiedMovements == null || _allUnifiedMovements.Count == 0)
            {
                UnifiedMovements = DeletedUnified();
                AllPurchasesTotal = 0;
                AllReturnsTotal = 0;
                AllNetTotal = 0;
                return;
            }

            var unified = _allUnifiedMovements.Where(m => DateInRange(m.SortDate)).ToList();
            UnifiedMovements = DeletedRows.Merge(unified, DeletedUnified(), m => m.SortDate);
            AllPurchasesTotal = CashPurchasesTotal + ServicesPurchasesTotal + CreditPurchasesTotal;
            AllReturnsTotal = CashReturnsTotal + ServicesReturnsTotal + CreditReturnsTotal;
            AllNetTotal = AllPurchasesTotal - AllReturnsTotal;
        }

        // Combines the Credit tab's records (already computed with their running
        // Remaining balance) with the Cash and Services purchase/return lists into one
        // chronologically-ordered list, then walks it oldest → newest starting from the
        // balance before the first movement, so cash/services rows show the balance as of that same instant.
        private void BuildUnifiedTimeline(
            List<Purchase> cashPurchases,
            List<PurchaseReturn> cashReturns,
            List<Purchase> servicesPurchases,
            List<PurchaseReturn> servicesReturns)
        {
            // Reads `_allCreditMovements` and `_balanceBeforeFirstMovement`, so it is valid only
            // after LoadSupplierMovementsAsync has set both for the same supplier.
            _allUnifiedMovements = BuildTimeline(_allCreditMovements, _balanceBeforeFirstMovement, cashPurchases, cashReturns, servicesPurchases, servicesReturns);
        }

        /// <summary>قائمةُ الآجل من الأحدث إلى الأقدم، ورصيدٌ قبل أول حركة، وقوائم النقدي والخدمات —
        /// تُدمج في خطٍّ زمنيٍّ واحدٍ من الأحدث إلى الأقدم.</summary>
        internal static List<UnifiedMovementViewModel> BuildTimeline(
            IReadOnlyList<SupplierMovementViewModel> creditNewestFirst,
            decimal balanceBeforeFirst,
            List<Purchase> cashPurchases,
            List<PurchaseReturn> cashReturns,
            List<Purchase> servicesPurchases,
            List<PurchaseReturn> servicesReturns)
        {

            // Credit rows are added oldest first by walking the newest-first list backwards;
            // purchase documents are tagged by their own date.
            var tagged = new List<(DateTime Sort, string Kind, object Item)>();
            if (creditNewestFirst != null)
                for (int i = creditNewestFirst.Count - 1; i >= 0; i--)
                    tagged.Add((creditNewestFirst[i].SortDate, "آجل", creditNewestFirst[i]));
            foreach (var p in cashPurchases) tagged.Add((p.PurchaseDate, "نقدي_شراء", p));
            foreach (var r in cashReturns) tagged.Add((r.ReturnDate, "نقدي_مرتجع", r));
            foreach (var p in servicesPurchases) tagged.Add((p.PurchaseDate, "خدمات_شراء", p));
            foreach (var r in servicesReturns) tagged.Add((r.ReturnDate, "خدمات_مرتجع", r));

            // LINQ OrderBy is stable. Rows with equal timestamps therefore keep insertion order:
            // credit first, then cash purchases, cash returns, services purchases, services
            // returns.
            var sorted = tagged.OrderBy(t => t.Sort).ToList();

            // Only credit rows move the balance, by taking their own Remaining. Cash and services
            // rows show the balance from the last credit row before them. Example: a start of 400,
            // a cash purchase on day 1 shows 400, a credit row on day 2 with Remaining 700 shows
            // 700, and a services return on day 3 shows 700.
            decimal balance = balanceBeforeFirst;
            var result = new List<UnifiedMovementViewModel>();
            foreach (var (sort, kind, item) in sorted)
            {
                switch (kind)
                {
                    case "آجل":
                        var credit = (SupplierMovementViewModel)item;
                        balance = credit.Remaining;
                        result.Add(UnifiedMovementViewModel.FromCreditMovement(credit, balance));
                        break;
                    case "نقدي_شراء":
                        result.Add(UnifiedMovementViewModel.FromPurchase((Purchase)item, balance));
                        break;
                    case "نقدي_مرتجع":
                        result.Add(UnifiedMovementViewModel.FromReturn((PurchaseReturn)item, balance));
                        break;
                    case "خدمات_شراء":
                        result.Add(UnifiedMovementViewModel.FromPurchase((Purchase)item, balance));
                        break;
                    case "خدمات_مرتجع":
                        result.Add(UnifiedMovementViewModel.FromReturn((PurchaseReturn)item, balance));
                        break;
                }
            }

            // The walk runs oldest to newest so each row sees the balance up to that instant;
            // reversing restores the newest-first display order.
            result.Reverse(); // back to newest-first for display
            return result;
        }

        /// <summary>
        /// Only rows not already deleted yield a target. The checks run in order: re-entrancy,
        /// admin permission, no open invoice. The supplier Id is captured before the delete flow
        /// and used to reload the ledger afterwards, but only when the outcome is Deleted and that
        /// supplier is still selected. The flag is cleared in finally even on error.
        /// </summary>
        private async Task DeleteMovementAsync(object? movementRow)
        {
            if (_isDeletingMovement) return;   // منع تكرار الحذف أثناء حذفٍ جارٍ
            DeleteTarget? target = movementRow switch
            {
                SupplierMovementViewModel sm when !sm.IsDeleted => sm.DeleteTarget,
                PurchaseMovementViewModel pm when !pm.IsDeleted => pm.DeleteTarget,
                UnifiedMovementViewModel um when !um.IsDeleted => um.DeleteTarget,
                _ => null
            };
            if (target == null) return;

            // الحذفُ للمدير فقط.
            if (!DocumentDeleteRules.CurrentUserMayDelete)
            {
                DialogHelper.ShowWarning("حذف المستندات المحفوظة صلاحيةُ مدير النظام وحده.", "تحذير");
                return;
            }

            // لا حذف فوق فاتورة مفتوحة.
            if (ShowPurchaseInvoice || ShowPurchaseReturnInvoice)
            {
                DialogHelper.ShowWarning("أغلق الفاتورة المفتوحة أولاً ثم احذف.", "تحذير");
                return;
            }
            // المورد عند البدء: تُجدَّد حركاته بعد الحذف فقط إن بقي هو المختار.
            int? deletedSupplierId = SelectedSupplier?.Id;
            _isDeletingMovement = true;
            try
            {
                // Runs without `_dbLock`. The reload below takes the lock itself through
                // LoadSupplierMovementsAsync.
                if (await DocumentDeleteFlow.RunAsync(target) == DeleteFlowOutcome.Deleted)
                {
                    if (deletedSupplierId != null && SelectedSupplier?.Id == deletedSupplierId)
                        await LoadSupplierMovementsAsync(deletedSupplierId.Value);
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في حذف الحركة: " + ex.Message, "خطأ");
            }
            finally
            {
                _isDeletingMovement = false;
            }
        }

        private async Task AddOldDebtAsync()
        {
            var supplier = SelectedSupplier;
            if (supplier == null)
            {
                DialogHelper.ShowWarning("يرجى اختيار مورد أولاً", "تحذير");
                return;
            }

            // The Id is captured before the dialog opens, so the debt goes to the supplier that
            // was selected when the command ran.
            int supplierId = supplier.Id;
            try
            {
                var dialog = new AddOldDebtDialog
                {
                    Owner = Application.Current.MainWindow
                };
                var viewModel = new AddOldDebtDialogViewModel(dialog, supplier.Name);
                dialog.DataContext = viewModel;

                if (dialog.ShowDialog() == true && viewModel.DialogResult)
                {
                    // Amount and notes come from the dialog's view model. Success and failure
                    // messages come from the service result.
                    var result = await WithDbLockAsync(() => _supplierService.AddOldDebtAsync(supplierId, viewModel.AmountValue, viewModel.NotesValue));
                    if (result.success)
                    {
                        DialogHelper.ShowSuccess(result.message, "نجح");
                    }
                    else
                    {
                        DialogHelper.ShowError(result.message, "خطأ");
                    }
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في إضافة الدين القديم: " + ex.Message, "خطأ");
            }
        }

        private async Task PayAsync()
        {
            // The settings flag is checked at run time as well as through the button's visibility.
            if (!ShowPayButton)
            {
                DialogHelper.ShowWarning("زر السداد معطل، يمكنك تفعيله من الإعدادات", "تحذير");
                return;
            }

            var selected = SelectedSupplier;
            if (selected == null)
            {
                DialogHelper.ShowWarning("يرجى اختيار مورد أولاً", "تحذير");
                return;
            }

            // قراءة الرصيد وقت الضغط تحت الحاجز المشترك.
            await _dbLock.WaitAsync();
            int supplierId = selected.Id;
            decimal balance;
            try { balance = await _supplierService.GetSupplierBalanceAsync(supplierId); }
            catch (Exception ex)
            {
                DialogHelper.ShowError("تعذّر قراءة رصيد المورد: " + ex.Message, "خطأ");
                return;
            }
            finally
            {
                _dbLock.Release();
            }

            try
            {
                var dialog = new PaymentDialog
                {
                    Owner = Application.Current.MainWindow
                };
                var viewModel = new PaymentDialogViewModel(dialog, selected.Name, balance);
                dialog.DataContext = viewModel;

                if (dialog.ShowDialog() == true && viewModel.DialogResult)
                {
                    // The dialog supplies the amount, notes, method, service Id and, for split
                    // payments, the cash and service shares. All of them go to AddPaymentAsync in
                    // one call under the lock.
                    var result = await WithDbLockAsync(() => _supplierService.AddPaymentAsync(supplierId, viewModel.AmountValue, viewModel.NotesValue, viewModel.PaymentMethodValue, viewModel.ServiceIdValue, viewModel.CashAmountValue, viewModel.ServiceAmountValue));
                    if (result.success)
                    {
                        DialogHelper.ShowSuccess(result.message, "نجح");
                    }
                    else
                    {
                        DialogHelper.ShowError(result.message, "خطأ");
                    }
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في إضافة السداد: " + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// Prints the whole unified timeline in its newest-first order, ignoring the date range and
        /// all chips. Rows are numbered from 1 in that order. The statement is passed the "الكل"
        /// label, a fixed colour and an empty multi-totals list, and WhatsApp sending is enabled
        /// for the selected supplier.
        /// </summary>
        private void PrintStatement()
        {
            if (SelectedSupplier == null)
            {
                DialogHelper.ShowWarning("يرجى اختيار مورد أولاً", "تحذير");
                return;
            }

            try
            {
                // الكشف يُبنى من الخط الزمنيّ الموحَّد كاملاً لا من الجدول الظاهر.
                var movements = _allUnifiedMovements ?? new List<UnifiedMovementViewModel>();

                if (movements.Count == 0)
                {
                    DialogHelper.ShowWarning("لا توجد بيانات للطباعة", "تحذير");
                    return;
                }

                var printRows = new List<Dialogs.SupplierStatementDialog.PrintRow>();
                foreach (var m in movements)
                {
                    printRows.Add(new Dialogs.SupplierStatementDialog.PrintRow
                    {
                        RowNumber = printRows.Count + 1,
                        Date = m.Date,
                        Time = m.Time,
                        Type = m.Type,
                        InvoiceNumber = m.InvoiceNumber,
                        Amount = m.Total,
                        Remaining = m.RunningBalance,
                        Notes = m.Notes,
                        SortDate = m.SortDate,
                        IsMulti = m.IsMulti
                    });
                }

                var multiTotals = new List<Dialogs.SupplierStatementDialog.TotalItem>();

                var activeDialog = new Dialogs.SupplierStatementDialog
                {
                    Owner = Application.Current.MainWindow
                };
                activeDialog.LoadData(SelectedSupplier, "الكل", "#7c3aed", printRows, true, multiTotals, null, null);
                // Enable WhatsApp button in toolbar (supplier flow)
                activeDialog.SetSupplierForWhatsApp(SelectedSupplier);
                activeDialog.ShowDialog();
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في فتح معاينة كشف الحساب: " + ex.Message, "خطأ");
            }
        }

        private async Task PrintInvoiceAsync(SupplierMovementViewModel? movement)
        {
            // Deleted rows cannot be printed.
            if (movement == null || movement.IsDeleted) return;

            try
            {
                int movementId = movement.Id;
                // The ledger row is fetched by Id under the lock. A return link is checked before
                // a purchase link; a row with neither is printed as a payment receipt using the
                // row's Remaining balance.
                var transaction = await WithDbLockAsync(() => _supplierService.GetTransactionByIdAsync(movementId));
                if (transaction == null)
                {
                    DialogHelper.ShowError("لم يتم العثور على الحركة", "خطأ");
                    return;
                }

                // Get purchase return invoice if this transaction is for a return
                if (transaction.PurchaseReturnId != null)
                {
                    var purchaseReturn = await _purchaseReturnService.GetPurchaseReturnByIdAsync(transaction.PurchaseReturnId.Value);
                    if (purchaseReturn == null)
                    {
                        DialogHelper.ShowError("لم يتم العثور على فاتورة مرتجع المشتريات", "خطأ");
                        return;
                    }

                    var dialog = new InvoicePrintPreviewDialog { Owner = Application.Current.MainWindow };
                    dialog.LoadPurchaseReturnInvoice(purchaseReturn);
                    dialog.ShowDialog();
                    return;
                }

                // Get purchase invoice if this transaction is for a purchase
                if (transaction.PurchaseId != null)
                {
                    var purchase = await _purchaseService.GetPurchaseByIdAsync(transaction.PurchaseId.Value);
                    if (purchase == null)
                    {
                        DialogHelper.ShowError("لم يتم العثور على فاتورة المشتريات", "خطأ");
                        return;
                    }

                    var dialog = new InvoicePrintPreviewDialog { Owner = Application.Current.MainWindow };
                    dialog.LoadPurchaseInvoice(purchase);
                    dialog.ShowDialog();
                    return;
                }

                // Get payment receipt for payment transactions
                if (SelectedSupplier == null)
                {
                    DialogHelper.ShowError("يرجى اختيار مورد", "خطأ");
                    return;
                }

                // Create payment receipt from transaction data
                var paymentDialog = new InvoicePrintPreviewDialog { Owner = Application.Current.MainWindow };
                paymentDialog.LoadSupplierPaymentReceipt(transaction, SelectedSupplier, movement.Remaining);
                paymentDialog.ShowDialog();
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في فتح معاينة الفاتورة: " + ex.Message, "خطأ");
            }
        }

        private async Task PrintPurchaseInvoiceAsync(PurchaseMovementViewModel? movement)
        {
            // For these rows Id is the return's Id when IsReturn is true and the purchase's Id
            // otherwise.
            if (movement == null || movement.IsDeleted) return;

            try
            {
                if (movement.IsReturn)
                {
                    var purchaseReturn = await _purchaseReturnService.GetPurchaseReturnByIdAsync(movement.Id);
                    if (purchaseReturn == null)
                    {
                        DialogHelper.ShowError("لم يتم العثور على فاتورة المرتجع", "خطأ");
                        return;
                    }
                    var dialog = new InvoicePrintPreviewDialog { Owner = Application.Current.MainWindow };
                    dialog.LoadPurchaseReturnInvoice(purchaseReturn);
                    dialog.ShowDialog();
                }
                else
                {
                    var purchase = await _purchaseService.GetPurchaseByIdAsync(movement.Id);
                    if (purchase == null)
                    {
                        DialogHelper.ShowError("لم يتم العثور على فاتورة المشتريات", "خطأ");
                        return;
                    }
                    var dialog = new InvoicePrintPreviewDialog { Owner = Application.Current.MainWindow };
                    dialog.LoadPurchaseInvoice(purchase);
                    dialog.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في فتح معاينة الفاتورة: " + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// Credit rows resolve their document through the ledger transaction, as in
        /// PrintInvoiceAsync, but a receipt uses the row's RunningBalance. If no supplier is
        /// selected and the transaction has no linked document, nothing is shown. Non-credit rows
        /// carry the document Id directly.
        /// </summary>
        private async Task PrintUnifiedInvoiceAsync(UnifiedMovementViewModel? movement)
        {
            if (movement == null || movement.IsDeleted) return;

            try
            {
                if (movement.IsCredit)
                {
                    int movementId = movement.Id;
                    var transaction = await WithDbLockAsync(() => _supplierService.GetTransactionByIdAsync(movementId));
                    if (transaction == null)
                    {
                        DialogHelper.ShowError("لم يتم العثور على الحركة", "خطأ");
                        return;
                    }

                    if (transaction.PurchaseReturnId != null)
                    {
                        var purchaseReturn = await _purchaseReturnService.GetPurchaseReturnByIdAsync(transaction.PurchaseReturnId.Value);
                        if (purchaseReturn == null)
                        {
                            DialogHelper.ShowError("لم يتم العثور على فاتورة المرتجع", "خطأ");
                            return;
                        }
                        var dialog = new InvoicePrintPreviewDialog { Owner = Application.Current.MainWindow };
                        dialog.LoadPurchaseReturnInvoice(purchaseReturn);
                        dialog.ShowDialog();
                        return;
                    }

                    if (transaction.PurchaseId != null)
                    {
                        var purchase = await _purchaseService.GetPurchaseByIdAsync(transaction.PurchaseId.Value);
                        if (purchase == null)
                        {
                            DialogHelper.ShowError("لم يتم العثور على فاتورة المشتريات", "خطأ");
                            return;
                        }
                        var dialog = new InvoicePrintPreviewDialog { Owner = Application.Current.MainWindow };
                        dialog.LoadPurchaseInvoice(purchase);
                        dialog.ShowDialog();
                        return;
                    }

                    if (SelectedSupplier != null)
                    {
                        var paymentDialog = new InvoicePrintPreviewDialog { Owner = Application.Current.MainWindow };
                        paymentDialog.LoadSupplierPaymentReceipt(transaction, SelectedSupplier, movement.RunningBalance);
                        paymentDialog.ShowDialog();
                        return;
                    }
                }
                else
                {
                    if (movement.IsReturn)
                    {
                        var purchaseReturn = await _purchaseReturnService.GetPurchaseReturnByIdAsync(movement.Id);
                        if (purchaseReturn == null)
                        {
                            DialogHelper.ShowError("لم يتم العثور على فاتورة المرتجع", "خطأ");
                            return;
                        }
                        var dialog = new InvoicePrintPreviewDialog { Owner = Application.Current.MainWindow };
                        dialog.LoadPurchaseReturnInvoice(purchaseReturn);
                        dialog.ShowDialog();
                        return;
                    }

                    var purchase = await _purchaseService.GetPurchaseByIdAsync(movement.Id);
                    if (purchase == null)
                    {
                        DialogHelper.ShowError("لم يتم العثور على فاتورة المشتريات", "خطأ");
                        return;
                    }
                    var dialog2 = new InvoicePrintPreviewDialog { Owner = Application.Current.MainWindow };
                    dialog2.LoadPurchaseInvoice(purchase);
                    dialog2.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في فتح معاينة الفاتورة: " + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// Resolves the purchase Id from any of the three row types; purchase-tab rows must also
        /// report CanEdit. The checks run in order: row type, edit permission, a selected supplier,
        /// no open invoice, the purchase exists, it belongs to the selected supplier. Only then is
        /// the invoice loaded for editing and shown.
        /// </summary>
        private async Task EditPurchaseFromMovementAsync(object? movement)
        {
            int purchaseId;
            switch (movement)
            {
                case SupplierMovementViewModel sm when sm.PurchaseId != null:
                    purchaseId = sm.PurchaseId.Value;
                    break;
                case UnifiedMovementViewModel um when um.PurchaseId != null:
                    purchaseId = um.PurchaseId.Value;
                    break;
                case PurchaseMovementViewModel pm when pm.CanEdit && pm.PurchaseId != null:
                    purchaseId = pm.PurchaseId.Value;
                    break;
                default:
                    DialogHelper.ShowInfo("هذه الحركة ليست فاتورة شراء — التعديل لفواتير الشراء وحدها.", "معلومات");
                    return;
            }

            // صلاحية التعديل تُفحص عند العمل لا عند الفتح.
            if (!pos_app.Shared.Services.DocumentEdit.DocumentEditPlanner.CurrentUserMayEdit)
            {
                DialogHelper.ShowWarning("تعديل فواتير الشراء المحفوظة صلاحيةُ المدير وحده.", "تحذير");
                return;
            }

            if (SelectedSupplier == null || PurchaseInvoiceViewModel == null) return;

            // لا تُفتح فاتورة للتعديل فوق فاتورة مفتوحة.
            if (ShowPurchaseInvoice || ShowPurchaseReturnInvoice)
            {
                DialogHelper.ShowWarning("أغلق الفاتورة المفتوحة أولاً ثم افتح الفاتورة للتعديل.", "تحذير");
                return;
            }

            try
            {
                var purchase = await _purchaseService.GetPurchaseByIdAsync(purchaseId);
                if (purchase == null)
                {
                    DialogHelper.ShowError("لم يتم العثور على فاتورة المشتريات", "خطأ");
                    return;
                }

                // Guards against a row from one supplier opening in the invoice screen while
                // another supplier is selected.
                if (purchase.SupplierId != SelectedSupplier.Id)
                {
                    DialogHelper.ShowError("هذه الفاتورة تخصّ مورداً آخر — اختر مورّدها ثم عدّلها من حركاته.", "خطأ");
                    return;
                }

                PurchaseInvoiceViewModel.Supplier = SelectedSupplier;
                await PurchaseInvoiceViewModel.LoadForEditAsync(purchase);
                ShowPurchaseInvoice = true;
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في فتح الفاتورة للتعديل: " + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// When the draft service exists and the supplier has pending drafts that are not
        /// autosaves, the user picks one or a new invoice; cancelling that dialog aborts. A failure
        /// while reading drafts is ignored and a new invoice opens. The invoice number is generated
        /// before either loading the chosen draft or clearing items and restoring that supplier's
        /// own draft.
        /// </summary>
        private async Task OpenPurchaseInvoiceAsync()
        {
            if (SelectedSupplier == null)
            {
                DialogHelper.ShowWarning("يرجى اختيار مورد أولاً", "تحذير");
                return;
            }

            if (PurchaseInvoiceViewModel == null)
            {
                DialogHelper.ShowError("خطأ في تحميل شاشة الفاتورة", "خطأ");
                return;
            }

            // إن وُجدت مسودات معلّقة (غير الحفظ التلقائي) يُسأل المستخدم أيّها يفتح.
            // لا مسودات: فتح فاتورة جديدة مباشرةً.
            AiPurchaseDraft? chosenDraft = null;
            if (_aiDraftService != null)
            {
                try
                {
                    var pending = (await _aiDraftService.GetPendingDraftsAsync(SelectedSupplier.Id))
                        .Where(d => !d.IsAutoSave).ToList();
                    if (pending.Count > 0)
                    {
                        var choiceDialog = new Purchases.Dialogs.NewPurchaseModeDialog(SelectedSupplier.Name, pending)
                        {
                            Owner = Application.Current?.MainWindow
                        };
                        if (!choiceDialog.ShowDialog().GetValueOrDefault()) return; // إلغاء — العودة لقائمة الموردين
                        chosenDraft = choiceDialog.SelectedDraft;
                    }
                }
                catch (Exception)
                {
                    // فشل قراءة المسودات لا يعطّل فتح فاتورة جديدة.
                }
            }

            PurchaseInvoiceViewModel.Supplier = SelectedSupplier;
            PurchaseInvoiceViewModel.InvoiceDate = DateTime.Now;
            await PurchaseInvoiceViewModel.GenerateInvoiceNumberAsync();

            if (chosenDraft != null)
            {
                await PurchaseInvoiceViewModel.LoadFromDraftAsync(chosenDraft);
            }
            else
            {
                PurchaseInvoiceViewModel.ClearItemsForSupplierSwitch();
                PurchaseInvoiceViewModel.RestoreDraftForSupplier();
            }
            ShowPurchaseInvoice = true;
        }

        /// <summary>
        /// Items are cleared before the overlay hides, so reopening for another supplier starts
        /// empty.
        /// </summary>
        private async Task ClosePurchaseInvoiceAsync()
        {
            PurchaseInvoiceViewModel?.ClearItemsForSupplierSwitch();
            ShowPurchaseInvoice = false;
        }

        /// <summary>
        /// Synchronous wrapper used by the invoice screen's back action, which cannot await.
        /// </summary>
        private void ClosePurchaseInvoice()
        {
            _ = ClosePurchaseInvoiceAsync();
        }

        /// <summary>
        /// Same setup as a new purchase, without the draft-choice step: supplier, today's date, a
        /// new return number, cleared items, then any draft saved for this supplier.
        /// </summary>
        private async Task OpenPurchaseReturnInvoiceAsync()
        {
            if (SelectedSupplier == null)
            {
                DialogHelper.ShowWarning("يرجى اختيار مورد أولاً", "تحذير");
                return;
            }

            if (PurchaseReturnInvoiceViewModel == null)
            {
                DialogHelper.ShowError("خطأ في تحميل شاشة فاتورة المرتجع", "خطأ");
                return;
            }

            PurchaseReturnInvoiceViewModel.Supplier = SelectedSupplier;
            PurchaseReturnInvoiceViewModel.InvoiceDate = DateTime.Now;
            await PurchaseReturnInvoiceViewModel.GenerateReturnNumberAsync();
            PurchaseReturnInvoiceViewModel.ClearItemsForSupplierSwitch();
            PurchaseReturnInvoiceViewModel.RestoreDraftForSupplier();
            ShowPurchaseReturnInvoice = true;
        }

        /// <summary>
        /// Clears items before hiding, mirroring the purchase close.
        /// </summary>
        private void ClosePurchaseReturnInvoice()
        {
            PurchaseReturnInvoiceViewModel?.ClearItemsForSupplierSwitch();
            ShowPurchaseReturnInvoice = false;
        }


        /// <summary>
        /// The name is required and at most 200 characters after trimming. A phone is optional, but
        /// if given it must be all digits, exactly 10 long and start with "09"; example:
        /// "0912345678" passes, "912345678" fails the length check. char.IsDigit also accepts
        /// non-ASCII decimal digits, but such a number then fails the "09" prefix test.
        /// </summary>
        private bool ValidateInput()
        {
            if (string.IsNullOrWhiteSpace(SupplierName))
            {
                DialogHelper.ShowWarning("يجب إدخال اسم المورد", "تحذير");
                return false;
            }

            if (SupplierName.Trim().Length > 200)
            {
                DialogHelper.ShowWarning("اسم المورد طويل جداً (الحد الأقصى 200 حرف)", "تحذير");
                return false;
            }

            if (!string.IsNullOrWhiteSpace(Phone1))
            {
                string phone = Phone1.Trim();

                if (!phone.All(char.IsDigit))
                {
                    DialogHelper.ShowWarning("رقم الهاتف يجب أن يحتوي على أرقام فقط", "تحذير");
                    return false;
                }

                if (phone.Length != 10)
                {
                    DialogHelper.ShowWarning("رقم الهاتف يجب أن يكون 10 أرقام بالضبط", "تحذير");
                    return false;
                }

                if (!phone.StartsWith("09"))
                {
                    DialogHelper.ShowWarning("رقم الهاتف يجب أن يبدأ بـ 09", "تحذير");
                    return false;
                }
            }

            return true;
        }

        private string? CombinePhoneNumbers()
        {
            // Returns null for a blank field so the supplier is saved with no phone rather than an
            // empty string.
            if (string.IsNullOrWhiteSpace(Phone1))
                return null;
            
            // Gets the single phone number
            return Phone1.Trim();
        }

        /// <summary>
        /// async void event handler; every exception is swallowed. The supplier list is always
        /// reloaded. Only when the completed purchase belongs to the selected supplier is the
        /// selection rebound to the fresh object, with its automatic load suppressed, before its
        /// ledger reloads with the newest row selected.
        /// </summary>
        private async void OnPurchaseCompleted(object? sender, PurchaseCompletedEventArgs e)
        {
            try
            {
                var currentSelectedSupplierId = SelectedSupplier?.Id;
                await LoadSuppliersAsync();
                OnPropertyChanged(nameof(TotalBalance));

                if (currentSelectedSupplierId.HasValue &&
                    currentSelectedSupplierId.Value == e.Purchase.SupplierId)
                {
                    var selectedSupplier = Suppliers.FirstOrDefault(s => s.Id == currentSelectedSupplierId.Value);
                    if (selectedSupplier != null)
                    {
                        _isUpdatingSelection = true;
                        SelectedSupplier = selectedSupplier;
                        _isUpdatingSelection = false;

                        await LoadSupplierMovementsAsync(currentSelectedSupplierId.Value, true);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same flow as OnPurchaseCompleted, keyed on the completed return's supplier.
        /// </summary>
        private async void OnPurchaseReturnCompleted(object? sender, PurchaseReturnCompletedEventArgs e)
        {
            try
            {
                var currentSelectedSupplierId = SelectedSupplier?.Id;
                await LoadSuppliersAsync();
                OnPropertyChanged(nameof(TotalBalance));

                if (currentSelectedSupplierId.HasValue &&
                    currentSelectedSupplierId.Value == e.PurchaseReturn.SupplierId)
                {
                    var selectedSupplier = Suppliers.FirstOrDefault(s => s.Id == currentSelectedSupplierId.Value);
                    if (selectedSupplier != null)
                    {
                        _isUpdatingSelection = true;
                        SelectedSupplier = selectedSupplier;
                        _isUpdatingSelection = false;

                        await LoadSupplierMovementsAsync(currentSelectedSupplierId.Value, true);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Always invalidates the guard. A hidden screen only sets the pending flag, and
        /// EnsureLoadedAsync finishes the work later. A visible screen reloads at once, marks the
        /// guard fresh and rebinds and reloads any selected supplier still present in the list.
        /// </summary>
        private async void OnSuppliersChanged(object? sender, EventArgs e)
        {
            try
            {
                _suppliersListGuard.Invalidate();   // إضافة/تعديل/حذف مورد — الفهرس يُعاد تحميله
                // شاشة مخفية: نضع العلامة ونستعيد البيانات عند الفتح.
                if (!IsScreenVisible) { _pendingHiddenRefresh = true; return; }
                var currentSelectedSupplierId = SelectedSupplier?.Id;
                await LoadSuppliersAsync();
                _suppliersListGuard.MarkLoaded();
                OnPropertyChanged(nameof(TotalBalance));

                if (currentSelectedSupplierId.HasValue)
                {
                    var selectedSupplier = Suppliers.FirstOrDefault(s => s.Id == currentSelectedSupplierId.Value);
                    if (selectedSupplier != null)
                    {
                        _isUpdatingSelection = true;
                        SelectedSupplier = selectedSupplier;
                        _isUpdatingSelection = false;
                        await LoadSupplierMovementsAsync(currentSelectedSupplierId.Value, true);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Assigned in the constructor like the other commands; rows that cannot be edited in the
        /// window yield no target and are ignored.
        /// </summary>
        public ICommand EditMovementCommand { get; }

        /// <summary>
        /// A row must report CanEditInWindow, and its DeleteTarget identifies the document to edit.
        /// Editing is refused while an invoice overlay is open. The ledger reloads only when the
        /// edit flow reports a change and the same supplier is still selected, and the re-entrancy
        /// flag is cleared in finally.
        /// </summary>
        private async Task EditMovementAsync(object? movementRow)
        {
            if (_isEditingMovement) return;   // منع تكرار التعديل أثناء تعديلٍ جارٍ
            DeleteTarget? target = movementRow switch
            {
                SupplierMovementViewModel sm when sm.CanEditInWindow => sm.DeleteTarget,
                PurchaseMovementViewModel pm when pm.CanEditInWindow => pm.DeleteTarget,
                UnifiedMovementViewModel um when um.CanEditInWindow => um.DeleteTarget,
                _ => null
            };
            if (target == null) return;

            // لا تعديل فوق فاتورة مفتوحة.
            if (ShowPurchaseInvoice || ShowPurchaseReturnInvoice)
            {
                DialogHelper.ShowWarning("أغلق الفاتورة المفتوحة أولاً ثم عدّل.", "تحذير");
                return;
            }

            // المورد عند البدء: تُجدَّد حركاته بعد التعديل فقط إن بقي هو المختار.
            int? supplierId = SelectedSupplier?.Id;
            _isEditingMovement = true;
            try
            {
                if (await DocumentEditFlow.RunAsync(target) && supplierId != null && SelectedSupplier?.Id == supplierId)
                    await LoadSupplierMovementsAsync(supplierId.Value);
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في تعديل الحركة: " + ex.Message, "خطأ");
            }
            finally
            {
                _isEditingMovement = false;
            }
        }

        /// <summary>شراء ومرتجع مشتريات وقيد مورد — أنواع مستندات حركات المورد في سجل التغيير.</summary>
        private static readonly string[] SupplierChangeKinds = { "Purchase", "PurchaseReturn", "SupplierEntry" };
    }
}
