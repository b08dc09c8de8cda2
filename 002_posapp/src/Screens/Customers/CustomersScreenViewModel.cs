/*
 * Backs the customer accounts screen as a single view model. It loads the customer list, tracks
 * checkbox selection and, for the selected customer, loads ledger rows, rebuilds a running
 * remaining balance and filters them by main filter, sub-filter, service type and date range.
 * Every call through the window's own ICustomerService passes one per-instance semaphore, and a
 * request counter drops ledger results that arrive after the selection moved on. Change events, a
 * navigation guard and the static visibility flag decide whether reloads run at once or on next
 * entry. Dialogs write through the service and then reload; WhatsApp reminders re-read each
 * balance just before sending.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Components;
using pos_app.Shared.Events;
using pos_app.Shared.Services;
using pos_app.Shared.Services.DocumentChanges;
using pos_app.Shared.Services.DocumentDelete;
using pos_app.Shared.Helpers;
using pos_app.Screens.Customers.Dialogs;
using pos_app.Screens.Customers.ViewModels;
using pos_app.Screens.Invoices.Dialogs;

namespace pos_app.Screens.Customers
{
    /// <summary>
    /// Setters throughout use the bool returned by SetProperty, so dependent notifications and
    /// filter reruns happen only when a change is reported; assigning the same value again triggers
    /// none of them.
    /// </summary>
    public class CustomersScreenViewModel : BaseViewModel
    {
        // ==================== Fields ====================
        private readonly ICustomerService _customerService;
        /// <summary>
        /// Backing fields for the add-customer form; SaveCustomerAsync reads them and ClearForm
        /// resets both to empty after a successful save or on cancel.
        /// </summary>
        private string _customerName = string.Empty;
        private string _searchText = string.Empty;
        private string _phone1 = string.Empty;
        /// <summary>
        /// Set while a reload re-selects the same customer. While it is set, the SelectedCustomer
        /// setter ignores null assignments and skips its own filter reset and ledger reload,
        /// because the caller does those itself.
        /// </summary>
        private bool _isUpdatingSelection = false;
        /// <summary>
        /// Ledger request counter: every LoadCustomerMovementsAsync call and every switch to no
        /// selection increments it, and a load only publishes its result if the counter still holds
        /// the value it took at the start.
        /// </summary>
        private int _movementsRequest;
        /// <summary>
        /// Permission and display flags start as true, but the constructor immediately overwrites
        /// all of them from LoadSettingsValues, and OnSettingsChanged rewrites the display ones
        /// later.
        /// </summary>
        private bool _allowAddCustomer = true;
        private bool _allowEditCustomer = true;
        private bool _showAddOldDebtButton = true;
        private bool _showPrintStatementButton = true;
        private bool _showPhoneColumn = true;
        private bool _showBalanceColumn = true;
        private bool _showTotalBalance = true;
        private bool _showAddForm = true;
        private bool _showEditColumn = true;
        private bool _showPayButton = true;
        private bool _showDateFilter = true;
        private bool _showWhatsAppDebtReminder = true;
        private bool _isOilChangeFeatureEnabled = false;
        private Customer? _selectedCustomer;
        /// <summary>
        /// Full customer list as loaded and restricted by visibility settings; search filtering
        /// never changes it, it only produces the separate FilteredCustomers list.
        /// </summary>
        private List<Customer> _customers = new List<Customer>();
        /// <summary>
        /// Live ledger rows for the selected customer with their running remaining values;
        /// PrintStatement prints from this list, and the service-type option lists are computed
        /// from it.
        /// </summary>
        private List<CustomerMovementViewModel> _allMovements = new List<CustomerMovementViewModel>();
        /// <summary>
        /// Deleted ledger rows built from the change log; ApplyMovementFilter merges them with the
        /// live rows by SortDate, and LiveTotal leaves them out of every filtered total.
        /// </summary>
        private List<CustomerMovementViewModel> _deletedMovements = new List<CustomerMovementViewModel>();
        /// <summary>
        /// The filtered view actually shown; it is replaced wholesale on every ApplyMovementFilter
        /// call, never edited in place.
        /// </summary>
        private List<CustomerMovementViewModel> _movements = new List<CustomerMovementViewModel>();
        /// <summary>
        /// Receives every new Movements list through Apply, and the marks and deleted-document
        /// sources from the ledger loader through SetSources; ClearMovements resets those sources
        /// to null.
        /// </summary>
        public ChangeStripViewModel Changes { get; } = new ChangeStripViewModel("سجل تغييرات حساب الزبون");
        private CustomerMovementViewModel? _selectedMovement;
        /// <summary>
        /// Main filter and its sub-filters hold one of a fixed set of string values compared
        /// literally throughout the file; "الكل" is the unrestricted value and the default for
        /// each.
        /// </summary>
        private string _selectedMovementFilter = "الكل";
        private string _paymentSubFilter = "الكل";
        private string _creditSubFilter = "الكل";
        private string _cashSubFilter = "الكل";
        private string _servicesSubFilter = "الكل";
        private string _selectedServicesServiceType = "الكل";
        private string _selectedPaymentServicesServiceType = "الكل";

        /// <summary>
        /// Current balance as read from the service; positive means the customer owes, negative is
        /// shown as a surplus in the "الكل" view and the statement.
        /// </summary>
        private decimal _remainingDebt = 0;
        private decimal _filteredTotal = 0;
        private string _filteredTotalLabel = "الدين الباقي:";
        private DateTime? _fromDate;
        private DateTime? _toDate;
        private bool _isFilterAll = true;
        /// <summary>
        /// IsAllSelected mirrors whether every customer in the search result is ticked;
        /// _isUpdatingAllSelected marks programmatic writes so they don't push the value back onto
        /// every customer.
        /// </summary>
        private bool _isAllSelected;
        private bool _isUpdatingAllSelected;

        // ==================== Visibility (Customers / Movements-list) ====================
        // Only the visible instance may commit customer list/movement reloads after a change;
        // hidden instances defer the refresh until they are entered again.
        public static volatile bool IsScreenVisible;
        /// <summary>
        /// Set by OnCustomersChanged while this instance is hidden; EnsureLoadedAsync consumes it
        /// on the next entry to re-select the customer and reload its ledger.
        /// </summary>
        private bool _pendingHiddenRefresh;

        // ==================== Per-window DB lock ====================
        // This ViewModel uses its own ICustomerService, so its reads and writes are serialized through
        // a per-VM SemaphoreSlim(1,1), never held across a ShowDialog.
        private readonly SemaphoreSlim _dbLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Runs the read on a thread-pool thread through Task.Run while holding the semaphore, so a
        /// slow query doesn't block the calling thread. The semaphore is not reentrant: calling
        /// ReadDbAsync or WriteDbAsync from inside a delegate passed here would wait forever.
        /// </summary>
        private async Task<T> ReadDbAsync<T>(Func<Task<T>> read)
        {
            await _dbLock.WaitAsync();
            try { return await Task.Run(read); }
            finally { _dbLock.Release(); }
        }
        /// <summary>
        /// Same serialization as ReadDbAsync, but the write delegate is awaited directly on the
        /// caller's context instead of being moved to the thread pool.
        /// </summary>
        private async Task<T> WriteDbAsync<T>(Func<Task<T>> write)
        {
            await _dbLock.WaitAsync();
            try { return await write(); }
            finally { _dbLock.Release(); }
        }

        // ==================== Properties ====================
        public string CustomerName
        {
            get => _customerName;
            set => SetProperty(ref _customerName, value);
        }

        /// <summary>
        /// FilteredCustomers, CustomerCount and TotalBalance are all computed from SearchText on
        /// every get, so a real change must notify them for the list and totals to refresh.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (SetProperty(ref _searchText, value))
                {
                    OnPropertyChanged(nameof(FilteredCustomers));
                    OnPropertyChanged(nameof(CustomerCount));
                    OnPropertyChanged(nameof(TotalBalance));
                }
            }
        }

        public string Phone1
        {
            get => _phone1;
            set => SetProperty(ref _phone1, value);
        }

        public bool AllowAddCustomer
        {
            get => _allowAddCustomer;
            set => SetProperty(ref _allowAddCustomer, value);
        }

        public bool AllowEditCustomer
        {
            get => _allowEditCustomer;
            set => SetProperty(ref _allowEditCustomer, value);
        }

        public bool ShowAddOldDebtButton
        {
            get => _showAddOldDebtButton;
            set => SetProperty(ref _showAddOldDebtButton, value);
        }

        public bool ShowPrintStatementButton
        {
            get => _showPrintStatementButton;
            set => SetProperty(ref _showPrintStatementButton, value);
        }

        public bool IsOilChangeFeatureEnabled
        {
            get => _isOilChangeFeatureEnabled;
            set => SetProperty(ref _isOilChangeFeatureEnabled, value);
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
            get => _showTotalBalance;
            set => SetProperty(ref _showTotalBalance, value);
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
        /// Besides the change notification, asks WPF to requery CanExecute on all commands so bound
        /// buttons update their enabled state.
        /// </summary>
        public bool ShowPayButton
        {
            get => _showPayButton;
            set
            {
                if (SetProperty(ref _showPayButton, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool ShowDateFilter
        {
            get => _showDateFilter;
            set => SetProperty(ref _showDateFilter, value);
        }

        /// <summary>
        /// ShowDebtReminderButton depends on this flag, so it is renotified whenever the setting
        /// changes.
        /// </summary>
        public bool ShowWhatsAppDebtReminder
        {
            get => _showWhatsAppDebtReminder;
            set
            {
                if (SetProperty(ref _showWhatsAppDebtReminder, value))
                    OnPropertyChanged(nameof(ShowDebtReminderButton));
            }
        }

        /// <summary>
        /// Replacing the list notifies every property derived from it; callers set IsSelected and
        /// CanBeDeleted on the new rows before assigning so the first notification already shows
        /// their final state.
        /// </summary>
        public List<Customer> Customers
        {
            get => _customers;
            set
            {
                if (SetProperty(ref _customers, value))
                {
                    OnPropertyChanged(nameof(HasCustomers));
                    OnPropertyChanged(nameof(CustomerCount));
                    OnPropertyChanged(nameof(TotalBalance));
                    OnPropertyChanged(nameof(FilteredCustomers));
                }
            }
        }

        /// <summary>
        /// Recomputed on every get. A blank search returns the Customers list instance itself;
        /// otherwise the query is parsed once and each customer is matched on its phone and its
        /// name, producing a new list each time.
        /// </summary>
        public List<Customer> FilteredCustomers
        {
            get
            {
                if (string.IsNullOrWhiteSpace(SearchText))
                    return Customers;

                var q = Shared.Helpers.SmartSearch.Parse(SearchText);
                return Customers.Where(c =>
                    Shared.Helpers.SmartSearch.Matches(q, new[] { c.Phone }, new[] { c.Name })).ToList();
            }
        }

        /// <summary>
        /// Selecting a different customer raises the header notifications, then, unless a reload is
        /// re-selecting, resets the filters, clears the old ledger and starts a background load of
        /// the new customer's rows.
        /// </summary>
        public Customer? SelectedCustomer
        {
            get => _selectedCustomer;
            set
            {
                // Dropping null here keeps the selection alive while Customers is being replaced
                // during a reload.
                if (_isUpdatingSelection && value == null)
                    return;

                if (SetProperty(ref _selectedCustomer, value))
                {
                    OnPropertyChanged(nameof(IsCustomerSelected));
                    OnPropertyChanged(nameof(SelectedCustomerName));

                    OnPropertyChanged(nameof(ShowDebtReminderButton));
                    if (!_isUpdatingSelection)
                    {
                        ResetFiltersToDefault();
                        ClearMovements();
                        if (value != null)
                        {
                            // Fire-and-forget: the load reports its own errors and discards itself
                            // if the selection changes before it finishes.
                            _ = LoadCustomerMovementsAsync(value.Id, false);
                        }
                        else
                        {
                            // Invalidate any movement load still running for the previous customer.
                            Interlocked.Increment(ref _movementsRequest);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Changes.Apply runs on every assignment, even when SetProperty later reports no change,
        /// so the change strip always reflects the list just produced by the filter.
        /// </summary>
        public List<CustomerMovementViewModel> Movements
        {
            get => _movements;
            set
            {
                Changes.Apply(value);
                SetProperty(ref _movements, value);
            }
        }

        /// <summary>
        /// Switching the main filter renotifies every radio flag, every sub-filter visibility flag
        /// and the total colour, then refilters; sub-filter values themselves are kept from the
        /// previous time that filter was used.
        /// </summary>
        public string SelectedMovementFilter
        {
            get => _selectedMovementFilter;
            set
            {
                if (SetProperty(ref _selectedMovementFilter, value))
                {
                    OnPropertyChanged(nameof(FilterAll));
                    OnPropertyChanged(nameof(FilterCredit));
                    OnPropertyChanged(nameof(FilterCash));
                    OnPropertyChanged(nameof(FilterServices));
                    OnPropertyChanged(nameof(FilterPayment));
                    OnPropertyChanged(nameof(FilterOldDebt));
                    OnPropertyChanged(nameof(ShowPaymentSubFilter));
                    OnPropertyChanged(nameof(ShowCreditSubFilter));
                    OnPropertyChanged(nameof(ShowCashSubFilter));
                    OnPropertyChanged(nameof(ShowServicesSubFilter));
                    OnPropertyChanged(nameof(ShowServicesServiceTypeFilter));
                    OnPropertyChanged(nameof(ShowPaymentServicesServiceTypeFilter));
                    OnPropertyChanged(nameof(FilteredTotalColor));
                    ApplyMovementFilter();
                }
            }
        }

        /// <summary>
        /// Radio-button pattern: only a true assignment selects the filter, so the false pushed to
        /// the previously checked button by the binding is ignored instead of clearing the
        /// selection.
        /// </summary>
        public bool FilterAll
        {
            get => _selectedMovementFilter == "الكل";
            set { if (value) SelectedMovementFilter = "الكل"; }
        }

        public bool FilterCredit
        {
            get => _selectedMovementFilter == "آجل";
            set { if (value) SelectedMovementFilter = "آجل"; }
        }

        public bool FilterCash
        {
            get => _selectedMovementFilter == "نقدي";
            set { if (value) SelectedMovementFilter = "نقدي"; }
        }

        public bool FilterServices
        {
            get => _selectedMovementFilter == "خدمات";
            set { if (value) SelectedMovementFilter = "خدمات"; }
        }

        public bool FilterPayment
        {
            get => _selectedMovementFilter == "سداد";
            set { if (value) SelectedMovementFilter = "سداد"; }
        }

        public bool FilterOldDebt
        {
            get => _selectedMovementFilter == "دين قديم";
            set { if (value) SelectedMovementFilter = "دين قديم"; }
        }

        /// <summary>
        /// Besides its own radio flags, the service-type picker for payments depends on this value
        /// being "خدمات", so it is renotified before refiltering.
        /// </summary>
        public string PaymentSubFilter
        {
            get => _paymentSubFilter;
            set
            {
                if (SetProperty(ref _paymentSubFilter, value))
                {
                    OnPropertyChanged(nameof(PaymentSubFilterAll));
                    OnPropertyChanged(nameof(PaymentSubFilterCash));
                    OnPropertyChanged(nameof(PaymentSubFilterServices));
                    OnPropertyChanged(nameof(ShowPaymentServicesServiceTypeFilter));
                    ApplyMovementFilter();
                }
            }
        }

        public bool PaymentSubFilterAll
        {
            get => _paymentSubFilter == "الكل";
            set { if (value) PaymentSubFilter = "الكل"; }
        }

        public bool PaymentSubFilterCash
        {
            get => _paymentSubFilter == "نقدي";
            set { if (value) PaymentSubFilter = "نقدي"; }
        }

        public bool PaymentSubFilterServices
        {
            get => _paymentSubFilter == "خدمات";
            set { if (value) PaymentSubFilter = "خدمات"; }
        }

        /// <summary>
        /// Each sub-filter panel is shown only while its main filter is active;
        /// SelectedMovementFilter renotifies all of these flags.
        /// </summary>
        public bool ShowPaymentSubFilter => _selectedMovementFilter == "سداد";

        public string CreditSubFilter
        {
            get => _creditSubFilter;
            set
            {
                if (SetProperty(ref _creditSubFilter, value))
                {
                    OnPropertyChanged(nameof(CreditSubFilterAll));
                    OnPropertyChanged(nameof(CreditSubFilterSales));
                    OnPropertyChanged(nameof(CreditSubFilterReturns));
                    ApplyMovementFilter();
                }
            }
        }

        public bool CreditSubFilterAll
        {
            get => _creditSubFilter == "الكل";
            set { if (value) CreditSubFilter = "الكل"; }
        }

        public bool CreditSubFilterSales
        {
            get => _creditSubFilter == "مبيعات";
            set { if (value) CreditSubFilter = "مبيعات"; }
        }

        public bool CreditSubFilterReturns
        {
            get => _creditSubFilter == "مرتجعات";
            set { if (value) CreditSubFilter = "مرتجعات"; }
        }

        public bool ShowCreditSubFilter => _selectedMovementFilter == "آجل";

        public string CashSubFilter
        {
            get => _cashSubFilter;
            set
            {
                if (SetProperty(ref _cashSubFilter, value))
                {
                    OnPropertyChanged(nameof(CashSubFilterAll));
                    OnPropertyChanged(nameof(CashSubFilterSales));
                    OnPropertyChanged(nameof(CashSubFilterReturns));
                    ApplyMovementFilter();
                }
            }
        }

        public bool CashSubFilterAll
        {
            get => _cashSubFilter == "الكل";
            set { if (value) CashSubFilter = "الكل"; }
        }

        public bool CashSubFilterSales
        {
            get => _cashSubFilter == "مبيعات";
            set { if (value) CashSubFilter = "مبيعات"; }
        }

        public bool CashSubFilterReturns
        {
            get => _cashSubFilter == "مرتجعات";
            set { if (value) CashSubFilter = "مرتجعات"; }
        }

        public bool ShowCashSubFilter => _selectedMovementFilter == "نقدي";

        /// <summary>
        /// Changing the services sub-filter changes which service names exist, so the selected
        /// service type is reset to "الكل" through the field, avoiding a second filter pass from
        /// its setter before the single ApplyMovementFilter call below.
        /// </summary>
        public string ServicesSubFilter
        {
            get => _servicesSubFilter;
            set
            {
                if (SetProperty(ref _servicesSubFilter, value))
                {
                    OnPropertyChanged(nameof(ServicesSubFilterAll));
                    OnPropertyChanged(nameof(ServicesSubFilterSales));
                    OnPropertyChanged(nameof(ServicesSubFilterReturns));
                    OnPropertyChanged(nameof(ActiveServicesServiceTypeFilters));
                    OnPropertyChanged(nameof(ShowServicesServiceTypeFilter));
                    _selectedServicesServiceType = "الكل";
                    OnPropertyChanged(nameof(SelectedServicesServiceType));
                    ApplyMovementFilter();
                }
            }
        }

        public bool ServicesSubFilterAll
        {
            get => _servicesSubFilter == "الكل";
            set { if (value) ServicesSubFilter = "الكل"; }
        }

        public bool ServicesSubFilterSales
        {
            get => _servicesSubFilter == "مبيعات";
            set { if (value) ServicesSubFilter = "مبيعات"; }
        }

        public bool ServicesSubFilterReturns
        {
            get => _servicesSubFilter == "مرتجعات";
            set { if (value) ServicesSubFilter = "مرتجعات"; }
        }

        public bool ShowServicesSubFilter => _selectedMovementFilter == "خدمات";

        /// <summary>
        /// Builds the options for a service-type picker from live ledger rows whose PaymentType
        /// starts with the prefix: distinct non-empty ServiceName values sorted, with "الكل" always
        /// first. Example: three matching rows with service names B, A, B give "الكل", A, B; no
        /// matches give just "الكل".
        /// </summary>
        private List<string> ComputeServiceTypesForPaymentTypePrefix(string prefix)
        {
            if (_allMovements == null || _allMovements.Count == 0)
                return new List<string> { "الكل" };
            var names = _allMovements
                .Where(m => m.PaymentType != null && m.PaymentType.StartsWith(prefix))
                .Where(m => !string.IsNullOrEmpty(m.ServiceName))
                .Select(m => m.ServiceName)
                .Distinct()
                .OrderBy(n => n)
                .ToList();
            var result = new List<string> { "الكل" };
            result.AddRange(names);
            return result;
        }

        /// <summary>
        /// Only the sales or returns sub-filter yields real service names; with "الكل" the picker
        /// has nothing but the unrestricted entry.
        /// </summary>
        public List<string> ActiveServicesServiceTypeFilters
        {
            get
            {
                if (_servicesSubFilter == "مبيعات") return ComputeServiceTypesForPaymentTypePrefix("مبيعات خدمات");
                if (_servicesSubFilter == "مرتجعات") return ComputeServiceTypesForPaymentTypePrefix("مرتجعات خدمات");
                return new List<string> { "الكل" };
            }
        }

        public List<string> ActivePaymentServicesServiceTypeFilters =>
            ComputeServiceTypesForPaymentTypePrefix("سداد خدمات");

        /// <summary>
        /// A null from the picker is stored as "الكل", so the filter in ApplyMovementFilter always
        /// sees a usable value.
        /// </summary>
        public string SelectedServicesServiceType
        {
            get => _selectedServicesServiceType;
            set { if (SetProperty(ref _selectedServicesServiceType, value ?? "الكل")) ApplyMovementFilter(); }
        }

        public string SelectedPaymentServicesServiceType
        {
            get => _selectedPaymentServicesServiceType;
            set { if (SetProperty(ref _selectedPaymentServicesServiceType, value ?? "الكل")) ApplyMovementFilter(); }
        }

        /// <summary>
        /// The picker appears only when the list holds at least one real service name beyond
        /// "الكل"; with a single option it would offer no choice.
        /// </summary>
        public bool ShowServicesServiceTypeFilter =>
            _selectedMovementFilter == "خدمات" && _servicesSubFilter != "الكل" && ActiveServicesServiceTypeFilters.Count > 1;

        public bool ShowPaymentServicesServiceTypeFilter =>
            _selectedMovementFilter == "سداد" && _paymentSubFilter == "خدمات" && ActivePaymentServicesServiceTypeFilters.Count > 1;

        public CustomerMovementViewModel? SelectedMovement
        {
            get => _selectedMovement;
            set => SetProperty(ref _selectedMovement, value);
        }

        public decimal RemainingDebt
        {
            get => _remainingDebt;
            set
            {
                if (SetProperty(ref _remainingDebt, value))
                {
                    OnPropertyChanged(nameof(ShowDebtReminderButton));
                    OnPropertyChanged(nameof(FilteredTotalColor));
                }
            }
        }

        public decimal FilteredTotal
        {
            get => _filteredTotal;
            set => SetProperty(ref _filteredTotal, value);
        }

        public string FilteredTotalLabel
        {
            get => _filteredTotalLabel;
            set => SetProperty(ref _filteredTotalLabel, value);
        }

        /// <summary>
        /// Returns a hex colour string per main filter. For "الكل" the choice flips on the sign of
        /// RemainingDebt, which is why the RemainingDebt setter renotifies this property.
        /// </summary>
        public string FilteredTotalColor
        {
            get
            {
                switch (_selectedMovementFilter)
                {
                    case "الكل": return RemainingDebt >= 0 ? "#ef4444" : "#16a34a";
                    case "آجل": return "#dc2626";
                    case "نقدي": return "#10b981";
                    case "خدمات": return "#0EA5E9";
                    case "سداد": return "#16a34a";
                    case "دين قديم": return "#f59e0b";
                    default: return "#334155";
                }
            }
        }

        public bool IsFilterAll
        {
            get => _isFilterAll;
            set => SetProperty(ref _isFilterAll, value);
        }

        public DateTime? FromDate
        {
            get => _fromDate;
            set { if (SetProperty(ref _fromDate, value)) ApplyMovementFilter(); }
        }

        public DateTime? ToDate
        {
            get => _toDate;
            set { if (SetProperty(ref _toDate, value)) ApplyMovementFilter(); }
        }

        public bool IsCustomerSelected => SelectedCustomer != null;

        public string SelectedCustomerName => SelectedCustomer?.Name ?? string.Empty;

        /// <summary>
        /// Requires a selected customer with a positive balance and the reminder setting on; a zero
        /// or negative RemainingDebt hides the button.
        /// </summary>
        public bool ShowDebtReminderButton
            => SelectedCustomer != null && RemainingDebt > 0 && _showWhatsAppDebtReminder;

        /// <summary>
        /// A user tick or untick applies to every customer in the current search result;
        /// programmatic writes set _isUpdatingAllSelected first so only the checkbox state changes.
        /// </summary>
        public bool IsAllSelected
        {
            get => _isAllSelected;
            set
            {
                if (SetProperty(ref _isAllSelected, value) && !_isUpdatingAllSelected)
                    UpdateAllCustomersSelection(value);
            }
        }

        /// <summary>
        /// Counted over the whole Customers list, so customers ticked before a search narrowed the
        /// list still count; SelectedDeletableCount also requires CanBeDeleted, which
        /// LoadCustomersAsync sets.
        /// </summary>
        public int SelectedCustomersCount
            => Customers?.Count(c => c.IsSelected) ?? 0;

        public int SelectedDeletableCount
            => Customers?.Count(c => c.IsSelected && c.CanBeDeleted) ?? 0;

        public bool HasSelectedDeletable => SelectedDeletableCount > 0;

        public bool HasSelectedCustomers => SelectedCustomersCount > 0;

        private void NotifySelectionCountsChanged()
        {
            OnPropertyChanged(nameof(SelectedCustomersCount));
            OnPropertyChanged(nameof(SelectedDeletableCount));
            OnPropertyChanged(nameof(HasSelectedDeletable));
            OnPropertyChanged(nameof(HasSelectedCustomers));
        }

        /// <summary>
        /// Each IsSelected write fires Customer_IsSelectedChanged, which recomputes IsAllSelected
        /// mid-loop; the guard stops that from recursing here, and after the last customer is set
        /// the flag matches the final state.
        /// </summary>
        private void UpdateAllCustomersSelection(bool isSelected)
        {
            var list = FilteredCustomers;
            foreach (var customer in list ?? Enumerable.Empty<Customer>())
                customer.IsSelected = isSelected;
            NotifySelectionCountsChanged();
        }

        /// <summary>
        /// IsAllSelected is false for an empty search result, so an empty list never shows as all
        /// selected.
        /// </summary>
        private void RefreshIsAllSelected()
        {
            _isUpdatingAllSelected = true;
            var list = FilteredCustomers;
            IsAllSelected = list != null && list.Count > 0 && list.All(c => c.IsSelected);
            _isUpdatingAllSelected = false;
            NotifySelectionCountsChanged();
        }

        private void Customer_IsSelectedChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Customer.IsSelected))
                RefreshIsAllSelected();
        }

        /// <summary>
        /// Removing before adding keeps exactly one subscription per Customer object even when the
        /// same instance passes through here on several reloads.
        /// </summary>
        private void HookSelectionEvents(IEnumerable<Customer> list)
        {
            foreach (var c in list)
            {
                c.PropertyChanged -= Customer_IsSelectedChanged;
                c.PropertyChanged += Customer_IsSelectedChanged;
            }
        }
        public bool HasCustomers => Customers?.Any() ?? false;
        
        /// <summary>
        /// Count and sum follow the search result, not the full list; TotalBalance adds positive
        /// and negative balances together.
        /// </summary>
        public int CustomerCount => FilteredCustomers?.Count ?? 0;

        public decimal TotalBalance => FilteredCustomers?.Sum(c => c.Balance) ?? 0;

        // ==================== Commands ====================
        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand AddOldDebtCommand { get; }
        public ICommand PayCommand { get; }
        public ICommand PrintStatementCommand { get; }
        public ICommand PrintInvoiceCommand { get; }
        public ICommand DeleteMovementCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand OpenOilChangeHistoryCommand { get; }
        public ICommand SendDebtReminderCommand { get; }
        public ICommand OpenDebtReminderSettingsCommand { get; }
        public ICommand SendBulkDebtRemindersCommand { get; }
        public ICommand DeleteSelectedCustomersCommand { get; }

        // ==================== Constructor ====================
        private readonly pos_app.Shared.Caching.NavigationGuard _customersListGuard
            = new pos_app.Shared.Caching.NavigationGuard(TimeSpan.FromSeconds(30));

        /// <summary>
        /// Reads settings before building commands so the first CanExecute checks see real flags.
        /// Commands that need a customer test SelectedCustomer in CanExecute; the oil-change
        /// command also needs the feature flag.
        /// </summary>
        public CustomersScreenViewModel(ICustomerService customerService)
        {
            _customerService = customerService;

            // Must run before any view binding reads the permission flags, otherwise they would
            // show the all-true defaults.
            LoadSettingsValues();

            SaveCommand = new RelayCommand(async _ => await SaveCustomerAsync());
            CancelCommand = new RelayCommand(_ => ClearForm());
            EditCommand = new RelayCommand(param => EditCustomer(param as Customer));
            AddOldDebtCommand = new RelayCommand(async _ => await AddOldDebtAsync(), _ => SelectedCustomer != null);
            PayCommand = new RelayCommand(async _ => await PayAsync(), _ => SelectedCustomer != null);
            PrintStatementCommand = new RelayCommand(param => PrintStatement(), _ => SelectedCustomer != null);
            PrintInvoiceCommand = new RelayCommand(async param => await PrintInvoiceAsync(param as CustomerMovementViewModel));
            DeleteMovementCommand = new RelayCommand(async param => await DeleteMovementAsync(param as CustomerMovementViewModel));
            EditMovementCommand = new RelayCommand(async param => await EditMovementAsync(param as CustomerMovementViewModel));
            RefreshCommand = new RelayCommand(async _ => await RefreshAllAsync());
            // Evaluated through WPF's requery, so toggling the oil-change setting only re-enables
            // the button after a requery such as the one raised when loading a ledger.
            OpenOilChangeHistoryCommand = new RelayCommand(_ => OpenOilChangeHistory(),
                _ => SelectedCustomer != null && _isOilChangeFeatureEnabled);
            SendDebtReminderCommand = new RelayCommand(async _ => await SendDebtReminderAsync());
            OpenDebtReminderSettingsCommand = new RelayCommand(_ => OpenDebtReminderSettings());
            SendBulkDebtRemindersCommand = new RelayCommand(async _ => await SendBulkDebtRemindersAsync());
            DeleteSelectedCustomersCommand = new RelayCommand(async _ => await DeleteSelectedCustomersAsync());

            // Subscribe to events
            CustomerEvents.CustomersChanged += OnCustomersChanged;
            // Both are static events; this instance reacts to customer changes and settings
            // changes made from any screen.
            SettingsEvents.SettingsChanged += OnSettingsChanged;

            // Phone-verification status arrives here; it is mirrored onto the already-loaded row.
            WhatsAppPhoneVerifier.Instance.OnVerified += OnPhoneVerified;

            // Load customers initially
            _ = Task.Run(async () => await LoadCustomersAsync());
        }

        // ==================== Methods ====================

        private void LoadSettingsValues()
        {
            // Admins and the case with no signed-in user get add and edit rights unconditionally;
            // other users get them from the access settings.
            var user = App.CurrentUser;
            if (user == null || user.Role == "Admin")
            {
                AllowAddCustomer = true;
                AllowEditCustomer = true;
            }
            else
            {
                AllowAddCustomer = SettingsService.Load().Access.CanAddCustomer;
                AllowEditCustomer = SettingsService.Load().Access.CanEditCustomer;
            }

            var settings = SettingsService.Load();
            ShowAddOldDebtButton = settings.Customers.ShowAddOldDebtButton;
            ShowPrintStatementButton = settings.Customers.ShowPrintStatementButton;
            ShowPhoneColumn = settings.Customers.ShowPhoneColumn;
            ShowBalanceColumn = settings.Customers.ShowBalanceColumn;
            ShowTotalBalance_Setting = settings.Customers.ShowTotalBalance;
            ShowAddForm = settings.Customers.ShowAddForm;
            ShowEditColumn = settings.Customers.ShowEditColumn;
            ShowPayButton = settings.Customers.ShowPayButton;
            // The date filter cannot be hidden from admins or when no user is signed in; the
            // setting applies only to other users.
            ShowDateFilter = App.CurrentUser == null || App.CurrentUser.Role == "Admin" || settings.Customers.ShowDateFilter;
            ShowWhatsAppDebtReminder = settings.Customers.ShowWhatsAppDebtReminder;
            IsOilChangeFeatureEnabled = settings.Sales.OilChangeFeatureEnabled ?? false;
        }

        /// <summary>
        /// Opens the oil-change history for the selected customer as a modal dialog owned by the
        /// main window; any failure is reported in a message box.
        /// </summary>
        private void OpenOilChangeHistory()
        {
            if (SelectedCustomer == null) return;
            try
            {
                var dlg = new pos_app.Screens.Customers.Dialogs.OilChangeHistoryDialog(SelectedCustomer.Id, SelectedCustomer.Name)
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow($"خطأ: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Flow: fresh read of the customer, checks for missing record, zero debt, missing phone
        /// and connectivity, a confirmation, then the send. Each failed check shows its own message
        /// and returns before anything is sent.
        /// </summary>
        private async Task SendDebtReminderAsync()
        {
            if (SelectedCustomer == null)
            {
                DialogHelper.ShowInfo("اختَر زَبوناً أَولاً مِن القائِمة.", "تَنبيه");
                return;
            }

            // Re-read the customer's current balance and phone in one off-thread read, so the
            // "has debt" check and the message amount come from the same source.
            int id = SelectedCustomer.Id;
            (int customerId, string customerName, string customerPhone, decimal debt)? target;
            try
            {
                // The id is captured before the await so a selection change during the read cannot
                // mix two customers' data.
                target = await ReadDbAsync(() => ResolveReminderTargetAsync(_customerService, id));
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"تعذّر قراءة دين الزبون: {ex.Message}", "خطأ");
                return;
            }

            if (target == null)
            {
                DialogHelper.ShowWarning("لم يُعثر على الزبون — حدّث القائمة.", "تَنبيه");
                return;
            }

            var (customerId, customerName, customerPhone, debt) = target.Value;

            // A zero or negative balance stops here, even if the list row still shows an older
            // positive balance.
            if (debt <= 0)
            {
                DialogHelper.ShowInfo("لا يَوجَد دَين على هذا الزَّبون.", "تَنبيه");
                return;
            }

            if (string.IsNullOrWhiteSpace(customerPhone))
            {
                DialogHelper.ShowWarning("لا يُمكِن إرسال المُطالبة — هذا الزَّبون بِلا رَقم هاتف.", "تَنبيه");
                return;
            }

            // Checked only after the cheaper local checks, since it can take up to about six
            // seconds when offline.
            if (!await IsInternetReachableAsync())
            {
                DialogHelper.ShowWarning(
                    "لا يَوجَد اتِّصال بِالإنترنت — تَأَكَّد مِن الشَّبكة وحاوِل مُجَدَّداً.",
                    "لا اتِّصال");
                return;
            }

            // The amount and phone in the confirmation are the freshly read values that are sent,
            // not the list row's.
            var confirm = DialogHelper.ConfirmDestructive(
                $"إرسال مطالبة بالدين إلى {customerName}؟\n" +
                $"المبلغ: {debt:N2} د.ل\n" +
                $"الرقم: {customerPhone}",
                title: "تأكيد الإرسال",
                confirmText: "إرسال");
            if (!confirm) return;

            try
            {
                string? storeName;
                // The store name is read from a fresh DI scope with its own AppDbContext, outside
                // the window's semaphore, and is null when no company settings row exists.
                using (var scope = App.ServiceProvider.CreateScope())
                {
                    var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                    var cs = await db.CompanySettings.AsNoTracking().FirstOrDefaultAsync();
                    storeName = cs?.CompanyName;
                }

                var settings = SettingsService.Load();
                string template = settings.WhatsApp.DebtReminderTemplate;

                var (success, reason) = await WhatsAppService.Instance.NotifyDebtReminderAsync(
                    customerId, customerPhone, customerName, debt, storeName, template, userInitiated: true);

                if (success)
                {
                    // On success the send time is recorded in UTC against the customer id and
                    // settings are saved immediately; the dictionary is created on first use.
                    settings.WhatsApp.DebtReminderLastSent ??= new Dictionary<int, DateTime>();
                    settings.WhatsApp.DebtReminderLastSent[customerId] = DateTime.UtcNow;
                    SettingsService.Save(settings);

                    DialogHelper.ShowSuccess($"✓ تم إرسال المطالبة بنجاح إلى {customerName}.", "نجح الإرسال");
                }
                else
                {
                    // Known reason identifiers in either spelling map to specific messages;
                    // anything else is shown with the raw reason appended.
                    string msg = reason switch
                    {
                        "NOT_READY" or "whatsapp_not_ready" => "خدمة الواتساب غير جاهزة — تأكّد من ربط الجلسة من الإعدادات.",
                        "NOT_ON_WHATSAPP" or "phone_not_on_whatsapp" => "هذا الرقم غير مسجَّل في واتساب.",
                        "INVALID_PHONE" or "invalid_phone" => "صيغة رقم الهاتف غير صحيحة.",
                        _ => $"تعذّر الإرسال: {reason}"
                    };
                    DialogHelper.SafeShow(msg, "فشل الإرسال", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow($"خطأ: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Reads the customer's id, name, phone and balance; null when the customer no longer exists.
        internal static async Task<(int customerId, string name, string phone, decimal balance)?> ResolveReminderTargetAsync(ICustomerService service, int customerId)
        {
            // Returns a tuple instead of the entity so the sender only sees the fields it uses; a
            // missing customer yields null, which callers treat as gone.
            var c = await service.GetCustomerByIdAsync(customerId);
            return c != null ? (c.Id, c.Name, c.Phone, c.Balance) : null;
        }

        // The verifier fires off the UI thread — hop to the dispatcher, find the row on this
        // window's Customers list (it may not be loaded here) and update it.
        private void OnPhoneVerified(object sender, WhatsAppPhoneVerifier.VerifiedEventArgs e)
        {
            // Exceptions are swallowed so a failure here never reaches the verifier that raised
            // the event.
            try
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null) return;
                dispatcher.BeginInvoke(new Action(() =>
                {
                    // Only a row already loaded in this window is updated; unknown ids are
                    // ignored, and a later reload brings the stored status anyway.
                    var customer = Customers?.FirstOrDefault(x => x.Id == e.CustomerId);
                    if (customer != null)
                    {
                        customer.IsOnWhatsApp = e.IsOnWhatsApp;
                        customer.WhatsAppCheckedAt = e.CheckedAt;
                    }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Probes connectivity with a TCP connection to port 443 limited to 3000 ms, then a second
        /// address with the same limit. Any exception, including the timeout, counts as
        /// unreachable.
        /// </summary>
        private static async Task<bool> IsInternetReachableAsync()
        {
            try
            {
                using var cts = new CancellationTokenSource(3000);
                using var tcp = new System.Net.Sockets.TcpClient();
                await tcp.ConnectAsync("1.1.1.1", 443, cts.Token);
                return true;
            }
            catch
            {
                try
                {
                    using var cts2 = new CancellationTokenSource(3000);
                    using var tcp2 = new System.Net.Sockets.TcpClient();
                    await tcp2.ConnectAsync("8.8.8.8", 443, cts2.Token);
                    return true;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Opens the per-customer reminder settings dialog modally; nothing is reloaded afterwards
        /// here.
        /// </summary>
        private void OpenDebtReminderSettings()
        {
            if (SelectedCustomer == null) return;
            try
            {
                var dlg = new pos_app.Screens.Customers.Dialogs.DebtReminderSettingsDialog(SelectedCustomer.Id, SelectedCustomer.Name)
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow($"خطأ: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// "إرسال للمحدَّدين": takes the selected customers that have a debt and a phone number,
        /// asks for confirmation, opens a progress window and sends each reminder in turn with a
        /// random 5–9 s pause, re-reading each customer's balance just before sending.
        /// </summary>
        private async Task SendBulkDebtRemindersAsync()
        {
            // Diagnostic trace of the bulk-send flow, written next to the executable.
            string logPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bulk_send.log");
            // Appends one timestamped line per call; write failures are swallowed so logging can
            // never break the send.
            void Log(string msg)
            {
                try { System.IO.File.AppendAllText(logPath,
                    $"[{DateTime.Now:HH:mm:ss.fff}] {msg}{Environment.NewLine}"); } catch { }
            }
            Log("════════════════════════════════════════");
            Log("Click event received");
            try
            {
                // Selection is read from the full Customers list, so ticked customers hidden by
                // the current search are included.
                var allCustomers = Customers ?? new List<Customer>();
                Log($"Customers list count = {allCustomers.Count}");
                foreach (var c in allCustomers.Take(5)) // sample of the list
                    Log($"  sample: id={c.Id} name='{c.Name}' IsSelected={c.IsSelected} phone='{c.Phone ?? ""}' bal={c.Balance}");

                var selected = allCustomers.Where(c => c.IsSelected).ToList();
                Log($"selected count = {selected.Count}");
                if (selected.Count == 0)
                {
                    Log("EXIT: no customers selected — showing warning");
                    DialogHelper.ShowWarning(
                        "لم تحدِّد أيّ زبون.\n\n" +
                        "اضغط على المربع ☐ بجانب اسم الزبون في القائمة\n" +
                        "ثم اضغط «إرسال للمحدَّدين» مرة أخرى.",
                        "لا يوجد تحديد");
                    return;
                }
                foreach (var c in selected) // sample of the selection
                    Log($"  selected: id={c.Id} name='{c.Name}' phone='{c.Phone ?? ""}' bal={c.Balance}");

                // Eligible: has a debt and a phone number.
                var withDebt = selected.Where(c => c.Balance > 0).ToList();
                // Eligibility uses the balances and phones already in memory; the fresh re-read
                // happens per customer later. Example: 10 selected, 7 with a positive balance, 5
                // of those with a phone give noDebt 3 and noPhone 2.
                var eligible = withDebt.Where(c => !string.IsNullOrWhiteSpace(c.Phone)).ToList();
                var noDebt = selected.Count - withDebt.Count;
                var noPhone = withDebt.Count - eligible.Count;
                Log($"withDebt={withDebt.Count}, withPhone={eligible.Count}, noDebt={noDebt}, noPhone={noPhone}");

                if (eligible.Count == 0)
                {
                    var reasons = new List<string>();
                    reasons.Add($"محدَّد: {selected.Count}");
                    if (noDebt > 0) reasons.Add($"بلا دين: {noDebt} (لا حاجة لمطالبتهم)");
                    if (noPhone > 0) reasons.Add($"بلا رقم هاتف: {noPhone}");
                    var reasonText = string.Join("\n  • ", reasons);
                    // Name some customers without a phone so the operator knows which rows to fix.
                    var missingPhoneNames = withDebt
                        .Where(c => string.IsNullOrWhiteSpace(c.Phone))
                        .Select(c => c.Name).Take(3).ToList();
                    var namesHint = missingPhoneNames.Count > 0
                        ? "\n\nأمثلة (بلا رقم): " + string.Join("، ", missingPhoneNames)
                        : "";
                    DialogHelper.ShowInfo($"لا يوجد زبون مؤهَّل للإرسال:\n  • {reasonText}{namesHint}", "تنبيه");
                    return;
                }

                var settings = SettingsService.Load();
                var cfg = settings.WhatsApp;

                // Estimated queue time: about 7 s per message.
                var n = eligible.Count;
                const int minPerMessageMin = 7;
                // Integer minutes at 7 s per message, at least 1. Example: 20 customers give 140 /
                // 60 = 2; 5 customers give 35 / 60 = 0, raised to 1.
                int estimatedMin = Math.Max(1, (n * minPerMessageMin) / 60);
                int sentToday = WhatsAppService.Instance.GetTodayMessageCount();

                var exclusions = new List<string>();
                if (noDebt > 0) exclusions.Add($"بلا دين: {noDebt}");
                if (noPhone > 0) exclusions.Add($"بلا رقم: {noPhone}");
                string exclusionLine = exclusions.Count > 0
                    ? $"\n(تخطّى من المحدَّدين — {string.Join(" / ", exclusions)})"
                    : "";

                bool go = DialogHelper.ConfirmDestructive(
                    $"سيُضاف {n} زبون من {selected.Count} محدَّد إلى طابور الإرسال.\n" +
                    $"⏱️ الوقت المتوقَّع: ~{estimatedMin} دقيقة (فاصل عشوائي 5-9s).\n" +
                    $"📊 أُرسل اليوم حتى الآن: {sentToday} رسالة" +
                    exclusionLine +
                    "\n\nهل تريد المتابعة؟",
                    title: "تأكيد إرسال المحدَّدين",
                    confirmText: "إرسال");
                if (!go) return;

                // This scope lives until the method returns, which is after the whole send loop
                // because the result dialog is modeless.
                using var scope = App.ServiceProvider.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                var companySettings = await db.CompanySettings.AsNoTracking().FirstOrDefaultAsync();
                string? storeName = companySettings?.CompanyName;

                Log($"User confirmed — opening result dialog for {n}");
                var dialog = new pos_app.Screens.Customers.Dialogs.BulkSendResultDialog(n)
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };
                // Show instead of ShowDialog keeps this method running so the loop can fill the
                // dialog row by row while it stays open.
                dialog.Show();
                dialog.Activate();

                int queued = 0, dropped = 0;
                var sentAt = new Dictionary<int, DateTime>();

                // Each customer's balance is re-read right before the send; customers whose debt
                // has reached zero (or who lost their phone) are skipped. Random.Next max is exclusive → 5000–8999 ms.
                bool first = true;
                foreach (var c in eligible)
                {
                    // No pause before the first message; n messages therefore take n − 1 pauses of
                    // 5000 to 8999 ms.
                    if (!first) await Task.Delay(Random.Shared.Next(5000, 9000));
                    first = false;

                    try
                    {
                        // Each customer gets a fresh read under the semaphore, so a payment
                        // recorded while the queue runs stops that reminder.
                        var target = await ReadDbAsync(() => ResolveReminderTargetAsync(_customerService, c.Id));
                        if (target == null || target.Value.balance <= 0 || string.IsNullOrWhiteSpace(target.Value.phone))
                        {
                            dropped++;
                            dialog.AddFailure(c.Name, c.Phone ?? "", "لم يعد عليه دين (أو لا رقم) — لم تُرسل");
                            Log($"  ✘ skipped {c.Name}: no debt now");
                            continue;
                        }
                        var (success, reason) = await WhatsAppService.Instance.NotifyDebtReminderAsync(
                            c.Id, target.Value.phone, target.Value.name, target.Value.balance,
                            storeName, cfg.DebtReminderTemplate, userInitiated: true);

                        if (success)
                        {
                            // Collected here and merged into freshly loaded settings once after
                            // the loop.
                            sentAt[c.Id] = DateTime.UtcNow;
                            queued++;
                            dialog.AddSuccess(c.Name, c.Phone);
                            Log($"  ✓ sent to {c.Name} ({c.Phone})");
                        }
                        else
                        {
                            dropped++;
                            string translated = TranslateError(reason);
                            dialog.AddFailure(c.Name, c.Phone ?? "", translated);
                            Log($"  ✘ failed for {c.Name}: {reason}");
                        }
                    }
                    catch (Exception ex)
                    {
                        dropped++;
                        dialog.AddFailure(c.Name, c.Phone ?? "",
                            FriendlyError.Clean($"خطأ غير متوقّع: {ex.Message}"));
                        Log($"  ✘ exception for {c.Name}: {ex.Message}");
                    }
                }

                Log($"DONE: success={queued}, fail={dropped}");

                // Nothing is saved when every send failed, since no entry changed.
                if (queued > 0)
                {
                    var latest = SettingsService.Load();
                    foreach (var kv in sentAt)
                        latest.WhatsApp.DebtReminderLastSent[kv.Key] = kv.Value;
                    SettingsService.Save(latest);
                }

                // Marks the dialog as done only after the summary is logged and settings are
                // saved.
                dialog.MarkComplete();

                // When the result dialog closes, clear the selection in memory and unsubscribe.
                void OnDebtReminderDialogClosed(object? s, EventArgs e)
                {
                    try
                    {
                        foreach (var cust in Customers ?? new List<Customer>())
                            cust.IsSelected = false;
                        // Clearing IsSelected on each customer triggers RefreshIsAllSelected; the
                        // guard here stops the final false from reaching
                        // UpdateAllCustomersSelection.
                        _isUpdatingAllSelected = true;
                        IsAllSelected = false;
                        _isUpdatingAllSelected = false;
                        NotifySelectionCountsChanged();
                    }
                    catch
                    {
                        // Swallow: a UI cleanup hiccup must never break the dialog close.
                    }
                    finally
                    {
                        dialog.Closed -= OnDebtReminderDialogClosed;
                    }
                }
                // The handler removes itself in its finally block, so the dialog never keeps this
                // view model subscribed after one close.
                dialog.Closed += OnDebtReminderDialogClosed;
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow($"خطأ: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Maps the service's error identifiers to plain Arabic messages.
        /// </summary>
        private static string TranslateError(string? err) => err switch
        {
            "NOT_READY" or "whatsapp_not_ready" => "خدمة الواتساب غير جاهزة",
            "NOT_ON_WHATSAPP" or "phone_not_on_whatsapp" => "هذا الرقم غير مسجَّل في واتساب",
            "INVALID_PHONE" or "invalid_phone" => "صيغة رقم الهاتف غير صحيحة",
            "no_debt" => "الزبون بلا دين",
            "timeout" => "انتهت مهلة الإرسال",
            "daily_limit_reached" => "بُلغ الحد اليومي",
            null => "خطأ غير معروف",
            var other => $"تعذّر الإرسال: {other}"
        };

        /// <summary>
        /// async void because it handles an event; the flags are applied synchronously first, then
        /// the list is reloaded or marked stale.
        /// </summary>
        private async void OnSettingsChanged(object? sender, SettingsChangedEventArgs e)
        {
            ShowAddOldDebtButton = e.Settings.Customers.ShowAddOldDebtButton;
            ShowPrintStatementButton = e.Settings.Customers.ShowPrintStatementButton;
            ShowPhoneColumn = e.Settings.Customers.ShowPhoneColumn;
            ShowBalanceColumn = e.Settings.Customers.ShowBalanceColumn;
            ShowTotalBalance_Setting = e.Settings.Customers.ShowTotalBalance;
            ShowAddForm = e.Settings.Customers.ShowAddForm;
            ShowEditColumn = e.Settings.Customers.ShowEditColumn;
            ShowPayButton = e.Settings.Customers.ShowPayButton;
            ShowDateFilter = App.CurrentUser == null || App.CurrentUser.Role == "Admin" || e.Settings.Customers.ShowDateFilter;
            ShowWhatsAppDebtReminder = e.Settings.Customers.ShowWhatsAppDebtReminder;
            IsOilChangeFeatureEnabled = e.Settings.Sales.OilChangeFeatureEnabled ?? false;

            // Settings can change which customers are visible — a cached list could show customers
            // the user may no longer access. Visible window: refetch now; hidden: at entry.
            if (IsScreenVisible) await LoadCustomersAsync();
            else _customersListGuard.Invalidate();
        }

        /// <summary>
        /// Public entry to re-read permissions and display flags, for example after the signed-in
        /// user changes.
        /// </summary>
        public void UpdatePermissions()
        {
            LoadSettingsValues();
        }

        /// <summary>
        /// Visible instance: reloads the list, restores the same customer and reloads its ledger
        /// with the newest row selected. Hidden instance: only records that a refresh is owed.
        /// </summary>
        private async void OnCustomersChanged(object? sender, EventArgs e)
        {
            // A cached list would hide a newly added customer on the next navigation.
            _customersListGuard.Invalidate();

            // Only the visible instance commits the refresh — otherwise a background load here
            // would overwrite this window's Movements/_allMovements and the loaded list.
            if (!IsScreenVisible)
            {
                _pendingHiddenRefresh = true;
                return;
            }

            var currentSelectedCustomerId = SelectedCustomer?.Id;

            // The flag keeps the list replacement and re-selection from clearing the selection or
            // starting a second ledger load through the SelectedCustomer setter.
            _isUpdatingSelection = true;
            try
            {
                await LoadCustomersAsync();
                _customersListGuard.MarkLoaded();

                OnPropertyChanged(nameof(TotalBalance));
                OnPropertyChanged(nameof(CustomerCount));

                if (currentSelectedCustomerId.HasValue)
                {
                    var customer = Customers.FirstOrDefault(c => c.Id == currentSelectedCustomerId.Value);
                    if (customer != null)
                    {
                        // Points the selection at the new object for the same id; if the customer
                        // was removed the old object stays selected.
                        SelectedCustomer = customer;
                        ResetFiltersToDefault();
                        await LoadCustomerMovementsAsync(currentSelectedCustomerId.Value, true);
                    }
                }
            }
            finally
            {
                _isUpdatingSelection = false;
            }
        }

        /// <summary>
        /// Validates, builds a Customer from the trimmed name and optional phone, writes through
        /// the service and reloads the list on success. The service's bool picks success or error
        /// and its message is shown either way.
        /// </summary>
        private async Task SaveCustomerAsync()
        {
            try
            {
                if (!ValidateInput()) return;

                var customer = new Customer
                {
                    Name = CustomerName.Trim(),
                    Phone = CombinePhoneNumbers()
                };

                var result = await WriteDbAsync(() => _customerService.AddCustomerAsync(customer));
                if (result.Item1)
                {
                    DialogHelper.ShowSuccess(result.Item2, "نجح");
                    ClearForm();
                    await LoadCustomersAsync();
                }
                else
                {
                    DialogHelper.ShowError(result.Item2, "خطأ");
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في حفظ الزبون: " + ex.Message, "خطأ");
            }
        }

        private void ClearForm()
        {
            CustomerName = string.Empty;
            Phone1 = string.Empty;
        }

        /// <summary>
        /// async void because it is called from a command; all errors are caught inside. The dialog
        /// starts with the row's current name and phone, and nothing is written unless it closes
        /// with true and its view model confirms.
        /// </summary>
        private async void EditCustomer(Customer? customer)
        {
            if (customer == null) return;
            try
            {
                var dialog = new EditCustomerDialog { Owner = System.Windows.Application.Current.MainWindow };
                var viewModel = new EditCustomerDialogViewModel(dialog, customer.Name, customer.Phone);
                dialog.DataContext = viewModel;

                // The update sends a new Customer carrying only id, trimmed name and phone; a
                // blank phone is sent as null.
                if (dialog.ShowDialog() == true && viewModel.DialogResult)
                {
                    var updatedCustomer = new Customer
                    {
                        Id = customer.Id,
                        Name = viewModel.EditName.Trim(),
                        Phone = !string.IsNullOrWhiteSpace(viewModel.EditPhone)
                            ? viewModel.EditPhone.Trim()
                            : null
                    };

                    var result = await WriteDbAsync(() => _customerService.UpdateCustomerAsync(updatedCustomer));
                    if (result.Item1)
                    {
                        DialogHelper.ShowSuccess(result.Item2, "نجح");
                        await LoadCustomersAsync();
                    }
                    else
                    {
                        DialogHelper.ShowError(result.Item2, "خطأ");
                    }
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في تعديل الزبون: " + ex.Message, "خطأ");
            }
        }

        /// <summary>تَحذَف كُلّ الزَّبائن المُحدَّدين القابلين للحذف دَفعةً واحدة من قائمة الزَّبائن.</summary>
        private async Task DeleteSelectedCustomersAsync()
        {
            // Only rows both ticked and marked deletable by the last list load are sent; ticked
            // rows that aren't deletable are silently left out, and an empty target list returns
            // without a prompt.
            var targets = (Customers ?? new List<Customer>()).Where(c => c.IsSelected && c.CanBeDeleted).ToList();
            if (targets.Count == 0) return;

            // The answer only changes the wording of the confirmation and the result message, not
            // which customers are deleted.
            bool isOilShop = await ReadDbAsync(() => _customerService.IsOilChangeShopAsync());
            string note = isOilShop
                ? "ملاحظة: يبقى المحذوفون محفوظين في قائمة زبائن تغيير الزيوت.\n"
                : "تحذير: سيتم الحذف نهائياً.\n";

            var confirm = DialogHelper.ConfirmDestructive(
                $"سيتم حذف {targets.Count} من الزبائن من قائمة الزبائن.\n\n" +
                "كل المحدَّدين للحذف لم تتحرّك حصيلتهم (بلا آجل أو دين أو سداد).\n" +
                note + "\nهل أنت متأكد؟",
                title: "تأكيد حذف الزبائن",
                confirmText: "حذف");
            if (!confirm) return;

            try
            {
                var ids = targets.Select(c => c.Id).ToList();
                // The service reports how many were deleted and how many it skipped; the skipped
                // count is shown only when non-zero.
                var (deleted, skipped) = await WriteDbAsync(() => _customerService.DeleteCustomersAsync(ids));

                // Clears the selection through the setter so the ledger and its change strip empty
                // instead of showing a deleted customer.
                if (SelectedCustomer != null && targets.Any(t => t.Id == SelectedCustomer.Id))
                    SelectedCustomer = null;

                await LoadCustomersAsync();

                string msg = $"تم حذف {deleted} من الزبائن من قائمة الزبائن";
                if (isOilShop) msg += "\n(محفوظون في قائمة زبائن تغيير الزيوت)";
                if (skipped > 0) msg += $"\nتم تخطي {skipped} (سُجِّلت لهم عمليات أثناء الحذف)";

                DialogHelper.ShowInfo(msg, "حذف الزبائن");
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في حذف الزبائن: " + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// Loads the list and the deletable ids, applies the visibility restriction, restores
        /// ticked selection by id, sets CanBeDeleted, then publishes and hooks the rows. Errors are
        /// shown in a message box and leave the old list in place.
        /// </summary>
        private async Task LoadCustomersAsync()
        {
            try
            {
                // Preserve the current checkbox selection across reloads; the fresh rows would
                // otherwise all come back unselected.
                var preservedSelection = (Customers ?? new List<Customer>())
                    .Where(c => c.IsSelected).Select(c => c.Id).ToHashSet();

                // Both queries run inside one ReadDbAsync call, so the window's service is used by
                // one query at a time.
                var (allVisibleCustomers, deletableIds) = await ReadDbAsync(async () =>
                {
                    var provider = App.ServiceProvider;
                    if (provider == null)
                    {
                        var customers = await _customerService.GetSalesCustomersAsync();
                        var deletable = await _customerService.GetDeletableCustomerIdsAsync();
                        return (customers, deletable);
                    }

                    // The deletable-ids query runs in parallel on its own scoped service.
                    var customersTask = _customerService.GetSalesCustomersAsync();
                    // The second query runs on a separate ICustomerService taken from its own DI
                    // scope, so it never shares the window's service instance with the list query
                    // running alongside it.
                    var deletableTask = Task.Run(async () =>
                    {
                        using var scope = provider.CreateScope();
                        var customerService = scope.ServiceProvider.GetRequiredService<ICustomerService>();
                        return await customerService.GetDeletableCustomerIdsAsync();
                    });

                    var customersResult = await customersTask;
                    var deletableResult = await deletableTask;
                    return (customersResult, deletableResult);
                });
                
                var settings = SettingsService.Load();

                List<Customer> filteredCustomers;
                // Restriction applies only to signed-in non-admin users; a missing id list means
                // no customers are shown to them.
                if (settings.Customers.EnableSelectedCustomersOnly && App.CurrentUser != null && App.CurrentUser.Role != "Admin")
                {
                    var visibleIds = settings.Customers.VisibleCustomerIds ?? new List<int>();
                    filteredCustomers = allVisibleCustomers.Where(c => visibleIds.Contains(c.Id)).ToList();
                }
                else
                {
                    filteredCustomers = allVisibleCustomers;
                }
                
                foreach (var c in filteredCustomers)
                {
                    // Selection and deletability are applied before the list is assigned, so
                    // bindings never see the rows in an intermediate state.
                    if (preservedSelection.Contains(c.Id)) c.IsSelected = true;
                }
                foreach (var c in filteredCustomers)
                {
                    c.CanBeDeleted = deletableIds.Contains(c.Id);
                }
                // Hooking must follow the assignment so every new row reports its checkbox
                // changes, and RefreshIsAllSelected then syncs the header checkbox with the
                // restored ticks.
                Customers = filteredCustomers;
                HookSelectionEvents(Customers);
                RefreshIsAllSelected();
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في تحميل الزبائن: " + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// Takes a request number, reads transactions and balance under the semaphore and the
        /// change-log data outside it, then drops the result if the request is stale. Otherwise it
        /// rebuilds running balances, publishes rows and refilters; selectLatest selects the first
        /// live row.
        /// </summary>
        private async Task LoadCustomerMovementsAsync(int customerId, bool selectLatest = false)
        {
            // Taken before any await, so a newer load or a switch to no selection always outranks
            // this one.
            int request = Interlocked.Increment(ref _movementsRequest);
            try
            {
                var (transactions, balance) = await ReadDbAsync(async () =>
                {
                    var list = await _customerService.GetCustomerTransactionsAsync(customerId);
                    var bal = await _customerService.GetCustomerBalanceAsync(customerId);
                    return (list, bal);
                });
                // These two change-log reads run outside the semaphore, so they can overlap other
                // reads from this window.
                var deleted = await DocumentChangeLogGateway.GoneForPartyAsync("Customer", customerId);
                var marks = await DocumentChangeLogGateway.MarksAsync(CustomerChangeKinds);
                // If another customer was picked while the reads ran, this result is stale.
                if (request != Volatile.Read(ref _movementsRequest)) return;
                // The selected customer is compared as well, since a re-selection without a new
                // load would leave the counter unchanged.
                if (SelectedCustomer?.Id != customerId) return;

                RemainingDebt = balance;

                // Transaction numbers are grouped after StripPaymentSuffix; any base number that
                // occurs two or more times flags every row in that group as questionable.
                var questionableIds = transactions
                    .GroupBy(t => CustomerMovementViewModel.StripPaymentSuffix(t.TransactionNumber))
                    .Where(g => g.Count() >= 2)
                    .Select(g => g.Key)
                    .ToHashSet();

                var movements = new List<CustomerMovementViewModel>();
                // Walks the rows starting from the current balance: each row receives the
                // tracker's value, then its own effect is undone for the next row. Example:
                // balance 100, a credit row of 30 gets 100 and leaves 70; a following payment row
                // of 50 gets 70 and leaves 120. Types not listed leave the tracker unchanged.
                var debtTracker = RemainingDebt;

                foreach (var transaction in transactions)
                {
                    bool questionable = questionableIds.Contains(
                        CustomerMovementViewModel.StripPaymentSuffix(transaction.TransactionNumber));
                    var vm = CustomerMovementViewModel.FromTransaction(transaction, debtTracker, questionable);
                    movements.Add(vm);

                    var type = transaction.TransactionType;
                    if (type == "دين قديم" || type == "آجل" || type == "بيع آجل")
                        debtTracker -= transaction.Amount;
                    else if (type == "سداد" || type == "سداد نقدي" || type == "سداد خدمات" || type == "سداد متعدد" || type == "مرتجع آجل")
                        debtTracker += transaction.Amount;
                }

                _allMovements = movements;
                // One deleted document can produce several rows, hence SelectMany.
                _deletedMovements = deleted
                    .SelectMany(CustomerMovementViewModel.FromDeleted)
                    .ToList();
                Changes.SetSources(marks, deleted);

                OnPropertyChanged(nameof(ActiveServicesServiceTypeFilters));
                OnPropertyChanged(nameof(ActivePaymentServicesServiceTypeFilters));
                OnPropertyChanged(nameof(ShowServicesServiceTypeFilter));
                OnPropertyChanged(nameof(ShowPaymentServicesServiceTypeFilter));
                // The service-type pickers get new option lists for this customer, so both
                // selections fall back to "الكل" through the fields and the single
                // ApplyMovementFilter below applies them.
                _selectedServicesServiceType = "الكل";
                _selectedPaymentServicesServiceType = "الكل";
                OnPropertyChanged(nameof(SelectedServicesServiceType));
                OnPropertyChanged(nameof(SelectedPaymentServicesServiceType));

                ApplyMovementFilter();
                // Prefers the first row that is not deleted and falls back to the first row only
                // when every shown row is deleted.
                if (selectLatest && Movements.Count > 0)
                    SelectedMovement = Movements.FirstOrDefault(m => !m.IsDeleted) ?? Movements[0];

                CommandManager.InvalidateRequerySuggested();
            }
            catch (Exception ex)
            {
                // A failure from a superseded request is dropped silently so it cannot clear or
                // report over the current customer's ledger.
                if (!IsCurrentMovementsRequest(request, customerId)) return;
                ClearMovements();
                DialogHelper.ShowError("خطأ في تحميل الحركات: " + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// True only while no newer load has started and the same customer is still selected.
        /// </summary>
        private bool IsCurrentMovementsRequest(int request, int customerId)
            => request == Volatile.Read(ref _movementsRequest)
                && SelectedCustomer?.Id == customerId;

        /// <summary>
        /// Resets balance, both row lists, the change strip and the selected row, then refilters so
        /// Movements becomes empty and the total shows zero.
        /// </summary>
        private void ClearMovements()
        {
            RemainingDebt = 0;
            _allMovements = new List<CustomerMovementViewModel>();
            _deletedMovements = new List<CustomerMovementViewModel>();
            Changes.SetSources(null, null);  // empty customer must not keep the previous one's ledger
            SelectedMovement = null;
            ApplyMovementFilter();
        }

        /// <summary>
        /// Writes the fields directly and raises notifications manually, so FromDate, ToDate and
        /// SelectedMovementFilter don't each trigger a filter pass; sub-filters and service-type
        /// choices are left unchanged.
        /// </summary>
        private void ResetFiltersToDefault()
        {
            _fromDate = null;
            _toDate = null;
            OnPropertyChanged(nameof(FromDate));
            OnPropertyChanged(nameof(ToDate));

            _selectedMovementFilter = "الكل";
            OnPropertyChanged(nameof(SelectedMovementFilter));
            OnPropertyChanged(nameof(FilterAll));
            OnPropertyChanged(nameof(FilterCredit));
            OnPropertyChanged(nameof(FilterCash));
            OnPropertyChanged(nameof(FilterServices));
            OnPropertyChanged(nameof(FilterPayment));
            OnPropertyChanged(nameof(FilterOldDebt));
        }

        /// <summary>
        /// Clears search and selection first so the reload starts from an unfiltered list with no
        /// ledger shown.
        /// </summary>
        private async Task RefreshAllAsync()
        {
            SearchText = string.Empty;
            SelectedCustomer = null;
            ResetFiltersToDefault();
            await LoadCustomersAsync();
            // An explicit refresh satisfies the guard, so the next entry doesn't refetch immediately.
            _customersListGuard.MarkLoaded();
        }

        /// <summary>
        /// Navigation-entry load (see <see cref="pos_app.Shared.Caching.NavigationGuard"/>):
        /// skipped while the cached list is fresh; also applies refreshes deferred while the
        /// screen was hidden.
        /// </summary>
        public async Task EnsureLoadedAsync()
        {
            // The guard decides whether the list needs fetching; the deferred refresh below runs
            // either way because it concerns the ledger.
            await _customersListGuard.EnsureLoadedAsync(LoadCustomersAsync);
            if (_pendingHiddenRefresh)
            {
                _pendingHiddenRefresh = false;
                var selectedId = SelectedCustomer?.Id;
                if (selectedId.HasValue)
                {
                    // Re-selection under the flag avoids the setter's own reset and ledger reload,
                    // leaving a single load with selectLatest.
                    _isUpdatingSelection = true;
                    try
                    {
                        var customer = Customers.FirstOrDefault(c => c.Id == selectedId.Value);
                        if (customer != null) SelectedCustomer = customer;
                    }
                    finally
                    {
                        _isUpdatingSelection = false;
                    }
                    await LoadCustomerMovementsAsync(selectedId.Value, true);
                }
            }
        }

        /// <summary>Drops the cached list freshness.</summary>
        public void InvalidateCustomersCache() => _customersListGuard.Invalidate();

        private void ApplyMovementFilter()
        {
            // Deleted rows are merged with the live ones by SortDate so every filter also shows
            // them; totals then exclude them through LiveTotal.
            var filtered = DeletedRows.Merge(_allMovements, _deletedMovements, m => m.SortDate).AsEnumerable();

            if (FromDate.HasValue || ToDate.HasValue)
            {
                filtered = filtered.Where(m =>
                {
                    // Rows whose Date text can't be parsed are kept rather than hidden by the date
                    // range.
                    if (!DateTime.TryParse(m.Date, out var d))
                        return true;

                    // Only the date parts are compared, so both ends are inclusive: a row late in
                    // the day of ToDate is still shown.
                    if (FromDate.HasValue && d.Date < FromDate.Value.Date) return false;
                    if (ToDate.HasValue && d.Date > ToDate.Value.Date) return false;
                    return true;
                });
            }

            // Each branch sets Movements, IsFilterAll, the label and the total. A filter value
            // outside the handled set changes none of them.
            if (_selectedMovementFilter == "الكل")
            {
                Movements = filtered.ToList();
                IsFilterAll = true;
                // The unfiltered view shows the balance itself: a RemainingDebt of -40 shows the
                // surplus label with 40, and 40 shows the remaining-debt label with 40.
                FilteredTotalLabel = RemainingDebt < 0 ? "فائض:" : "الدين الباقي:";
                FilteredTotal = Math.Abs(RemainingDebt);
            }
            else if (_selectedMovementFilter == "آجل")
            {
                IEnumerable<CustomerMovementViewModel> subFiltered;
                // Credit and cash sub-filters match PaymentType exactly; the services and payment
                // branches below use prefixes instead.
                if (_creditSubFilter == "مبيعات")
                {
                    subFiltered = filtered.Where(m => m.PaymentType == "مبيعات آجل");
                    FilteredTotalLabel = "إجمالي مَبيعات الآجل:";
                }
                else if (_creditSubFilter == "مرتجعات")
                {
                    subFiltered = filtered.Where(m => m.PaymentType == "مرتجعات آجل");
                    FilteredTotalLabel = "إجمالي مَرتجَعات الآجل:";
                }
                else
                {
                    subFiltered = filtered.Where(m => m.PaymentType == "مبيعات آجل" || m.PaymentType == "مرتجعات آجل");
                    FilteredTotalLabel = "إجمالي الآجل:";
                }
                Movements = subFiltered.ToList();
                IsFilterAll = false;
                FilteredTotal = LiveTotal(Movements);
            }
            else if (_selectedMovementFilter == "نقدي")
            {
                IEnumerable<CustomerMovementViewModel> subFiltered;
                if (_cashSubFilter == "مبيعات")
                {
                    subFiltered = filtered.Where(m => m.PaymentType == "مبيعات نقدي");
                    FilteredTotalLabel = "إجمالي مَبيعات النَّقدي:";
                }
                else if (_cashSubFilter == "مرتجعات")
                {
                    subFiltered = filtered.Where(m => m.PaymentType == "مرتجعات نقدي");
                    FilteredTotalLabel = "إجمالي مَرتجَعات النَّقدي:";
                }
                else
                {
                    subFiltered = filtered.Where(m => m.PaymentType == "مبيعات نقدي" || m.PaymentType == "مرتجعات نقدي");
                    FilteredTotalLabel = "إجمالي النَّقدي:";
                }
                Movements = subFiltered.ToList();
                IsFilterAll = false;
                FilteredTotal = LiveTotal(Movements);
            }
            else if (_selectedMovementFilter == "خدمات")
            {
                IEnumerable<CustomerMovementViewModel> subFiltered;
                if (_servicesSubFilter == "مبيعات")
                {
                    // Prefix matching keeps types that carry extra text after the services prefix.
                    subFiltered = filtered.Where(m => m.PaymentType.StartsWith("مبيعات خدمات"));
                    FilteredTotalLabel = "إجمالي مَبيعات الخَدمات:";
                }
                else if (_servicesSubFilter == "مرتجعات")
                {
                    subFiltered = filtered.Where(m => m.PaymentType.StartsWith("مرتجعات خدمات"));
                    FilteredTotalLabel = "إجمالي مَرتجَعات الخَدمات:";
                }
                else
                {
                    subFiltered = filtered.Where(m =>
                        m.PaymentType.StartsWith("مبيعات خدمات") ||
                        m.PaymentType.StartsWith("مرتجعات خدمات"));
                    FilteredTotalLabel = "إجمالي الخَدمات:";
                }

                // The chosen service name narrows the rows and is added to the label: a label "X:"
                // becomes "X — name:".
                if (!string.IsNullOrEmpty(_selectedServicesServiceType) && _selectedServicesServiceType != "الكل")
                {
                    subFiltered = subFiltered.Where(m => m.ServiceName == _selectedServicesServiceType);
                    FilteredTotalLabel = FilteredTotalLabel.TrimEnd(':', ' ') + " — " + _selectedServicesServiceType + ":";
                }

                Movements = subFiltered.ToList();
                IsFilterAll = false;
                FilteredTotal = LiveTotal(Movements);
            }
            else if (_selectedMovementFilter == "سداد")
            {
                IEnumerable<CustomerMovementViewModel> subFiltered;
                if (_paymentSubFilter == "نقدي")
                {
                    subFiltered = filtered.Where(m => m.PaymentType == "سداد" || m.PaymentType == "سداد نقدي");
                    FilteredTotalLabel = "إجمالي السَّداد النَّقدي:";
                }
                else if (_paymentSubFilter == "خدمات")
                {
                    subFiltered = filtered.Where(m => m.PaymentType.StartsWith("سداد خدمات"));
                    FilteredTotalLabel = "إجمالي سَداد الخَدمات:";

                    // For payments the label is rebuilt around the service name instead of being
                    // extended.
                    if (!string.IsNullOrEmpty(_selectedPaymentServicesServiceType) && _selectedPaymentServicesServiceType != "الكل")
                    {
                        subFiltered = subFiltered.Where(m => m.ServiceName == _selectedPaymentServicesServiceType);
                        FilteredTotalLabel = "إجمالي سَداد " + _selectedPaymentServicesServiceType + ":";
                    }
                }
                else
                {
                    // The unrestricted payment view is the only one that also includes types
                    // starting with "سداد متعدد".
                    subFiltered = filtered.Where(m => m.PaymentType == "سداد" || m.PaymentType == "سداد نقدي" || m.PaymentType.StartsWith("سداد خدمات") || m.PaymentType.StartsWith("سداد متعدد"));
                    FilteredTotalLabel = "إجمالي السَّداد:";
                }
                Movements = subFiltered.ToList();
                IsFilterAll = false;
                FilteredTotal = LiveTotal(Movements);
            }
            else if (_selectedMovementFilter == "دين قديم")
            {
                // Old debt rows are matched exactly, and the total follows the same live-row rule
                // as the other filters.
                Movements = filtered.Where(m => m.PaymentType == "دين قديم").ToList();
                IsFilterAll = false;
                FilteredTotalLabel = "الدين الباقي القديم:";
                FilteredTotal = LiveTotal(Movements);
            }
        }

        // Running total for a filtered view = sum of the live rows only.
        // Deleted rows have no balance effect, so they must not add to the
        // displayed total. The unfiltered view keeps RemainingDebt instead.
        internal static decimal LiveTotal(IEnumerable<CustomerMovementViewModel> rows)
            => rows.Where(m => !m.IsDeleted).Sum(m => m.Total);

        private async Task DeleteMovementAsync(CustomerMovementViewModel? movement)
        {
            // Deleted rows, a missing row and a second activation while a delete is in progress
            // return at once.
            if (movement == null || movement.IsDeleted || _isDeletingMovement) return;

            // The permission check comes before the busy flag is set, so a refused attempt leaves
            // no state behind.
            if (!DocumentDeleteRules.CurrentUserMayDelete)
            {
                DialogHelper.ShowWarning("حذف المستندات المحفوظة صلاحيةُ مدير النظام وحده.", "تحذير");
                return;
            }

            // Captured before the flow so the reload below targets the same customer, and only
            // while that customer is still selected.
            int? customerId = SelectedCustomer?.Id;
            _isDeletingMovement = true;
            try
            {
                var result = await DocumentDeleteFlow.RunAsync(
                    new DeleteTarget(DeleteTargetKind.CustomerEntry, movement.Id));
                // A flow that deleted nothing (declined or refused) returns without reloading; any
                // other outcome reloads the ledger.
                if (result == DeleteFlowOutcome.NotDeleted)
                    return;

                if (customerId.HasValue && SelectedCustomer?.Id == customerId.Value)
                {
                    await LoadCustomerMovementsAsync(customerId.Value);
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

        /// <summary>
        /// Captures the selection, shows the old-debt dialog and writes only when it closes with
        /// true and its view model confirms; the service's bool decides between the success and
        /// error messages.
        /// </summary>
        private async Task AddOldDebtAsync()
        {
            var selected = SelectedCustomer;
            if (selected == null)
            {
                DialogHelper.ShowWarning("يرجى اختيار زبون أولاً", "تحذير");
                return;
            }
            int customerId = selected.Id; // capture the selection for the whole async flow

            try
            {
                var dialog = new AddOldDebtDialog { Owner = System.Windows.Application.Current.MainWindow };
                var viewModel = new AddOldDebtDialogViewModel(dialog, selected.Name);
                dialog.DataContext = viewModel;

                // The dialog is shown before any database work, so the semaphore is never held
                // while it is open.
                if (dialog.ShowDialog() == true && viewModel.DialogResult)
                {
                    var result = await WriteDbAsync(() => _customerService.AddOldDebtAsync(
                        customerId, viewModel.AmountValue,
                        viewModel.NotesValue, viewModel.DebtTypeValue));

                    if (result.Item1)
                        DialogHelper.ShowSuccess(result.Item2, "نجح");
                    else
                        DialogHelper.ShowError(result.Item2, "خطأ");
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في إضافة الدين القديم: " + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// Checked here as well as in the UI, because PayCommand's CanExecute only tests for a
        /// selected customer.
        /// </summary>
        private async Task PayAsync()
        {
            if (!ShowPayButton)
            {
                DialogHelper.ShowWarning("زر السداد معطل، يمكنك تفعيله من الإعدادات", "تحذير");
                return;
            }

            var selected = SelectedCustomer;
            if (selected == null)
            {
                DialogHelper.ShowWarning("يرجى اختيار زبون أولاً", "تحذير");
                return;
            }
            int customerId = selected.Id; // capture the selection for the whole async flow

            // Current balance from the database — never falls back to the possibly stale selected.Balance.
            decimal actualBalance;
            // A failed balance read stops the payment before the dialog opens, so the dialog never
            // starts from a guessed balance.
            try           { actualBalance = await ReadDbAsync(() => _customerService.GetCustomerBalanceAsync(customerId)); }
            catch (Exception ex) { DialogHelper.ShowError($"تعذّر قراءة رصيد الزبون: {ex.Message}", "خطأ"); return; }

            try
            {
                var dialog = new PaymentDialog { Owner = System.Windows.Application.Current.MainWindow };
                var viewModel = new PaymentDialogViewModel(dialog, selected.Name, actualBalance);
                dialog.DataContext = viewModel;

                if (dialog.ShowDialog() == true && viewModel.DialogResult)
                {
                    // The dialog's values, including method, service id and separate cash and
                    // service amounts, go to the service in one write under the semaphore.
                    var result = await WriteDbAsync(() => _customerService.AddPaymentAsync(
                        customerId, viewModel.AmountValue, viewModel.NotesValue,
                        viewModel.PaymentMethodValue, viewModel.ServiceIdValue,
                        viewModel.CashAmountValue, viewModel.ServiceAmountValue));

                    if (result.Item1)
                    {
                        DialogHelper.ShowSuccess(result.Item2, "نجح");
                    }
                    else
                    {
                        DialogHelper.ShowError(result.Item2, "خطأ");
                    }
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في إضافة السداد: " + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// Prints every live row of the customer regardless of filter or date range, with the
        /// active filter's name and colour in the header. Totals depend on the filter: a breakdown
        /// for "الكل", the current filtered total otherwise.
        /// </summary>
        private void PrintStatement()
        {
            if (SelectedCustomer == null)
            {
                DialogHelper.ShowWarning("يرجى اختيار زبون أولاً", "تحذير");
                return;
            }

            try
            {
                // Deleted rows are not part of this list, so they never appear on the statement;
                // an empty ledger stops before the preview opens.
                var sourceMovements = _allMovements ?? new List<CustomerMovementViewModel>();
                if (sourceMovements.Count == 0)
                {
                    DialogHelper.ShowWarning("لا توجد بيانات للطباعة", "تحذير");
                    return;
                }

                string filterLabel, filterColor;
                bool showTotalInline = true;

                // Same hex colours as FilteredTotalColor, except the default, which uses a colour
                // of its own.
                switch (_selectedMovementFilter)
                {
                    case "آجل":
                        filterLabel = "آجل";
                        filterColor = "#dc2626";
                        break;
                    case "نقدي":
                        filterLabel = "نقدي";
                        filterColor = "#10b981";
                        break;
                    case "خدمات":
                        filterLabel = "خدمات";
                        filterColor = "#0EA5E9";
                        break;
                    case "دين قديم":
                        filterLabel = "دين قديم";
                        filterColor = "#f59e0b";
                        break;
                    case "سداد":
                        filterLabel = "سداد";
                        filterColor = "#16a34a";
                        break;
                    default:
                        filterLabel = "الكل";
                        filterColor = "#7c3aed";
                        break;
                }

                var rows = new List<CustomerStatementDialog.PrintRow>();
                foreach (var m in sourceMovements)
                {
                    rows.Add(new CustomerStatementDialog.PrintRow
                    {
                        RowNumber = rows.Count + 1,
                        Date = m.Date,
                        Time = m.Time,
                        Type = m.PaymentType,
                        InvoiceNumber = m.InvoiceNumber,
                        Amount = m.Total,
                        Remaining = m.Remaining,
                        Notes = m.Notes,
                        SortDate = m.SortDate,
                        IsMulti = m.IsMulti
                    });
                }

                var totalItems = new List<CustomerStatementDialog.TotalItem>();

                if (_selectedMovementFilter == "الكل")
                {
                    // The breakdown uses the shown rows, so a date range narrows these sums even
                    // though all rows are printed. Example: credit 300, old debt 100, returns 50
                    // and payments 200 become four items marked + + − −, followed by the balance.
                    var currentFilteredMovements = Movements.Where(m => !m.IsDeleted).ToList();

                    decimal totalCredit = currentFilteredMovements
                        .Where(m => m.PaymentType == "مبيعات آجل")
                        .Sum(m => m.Total);
                    decimal totalOldDebt = currentFilteredMovements
                        .Where(m => m.PaymentType == "دين قديم")
                        .Sum(m => m.Total);
                    decimal totalPayment = currentFilteredMovements
                        .Where(m => m.PaymentType == "سداد" || m.PaymentType == "سداد نقدي" || m.PaymentType.StartsWith("سداد خدمات") || m.PaymentType.StartsWith("سداد متعدد"))
                        .Sum(m => m.Total);
                    decimal totalReturns = currentFilteredMovements
                        .Where(m => m.PaymentType == "مرتجعات آجل")
                        .Sum(m => m.Total);

                    decimal totalDebitCombined = totalCredit;

                    totalItems.Add(new CustomerStatementDialog.TotalItem { Label = "آجل:", Value = totalDebitCombined, Color = "#dc2626", Operator = "+" });

                    totalItems.Add(new CustomerStatementDialog.TotalItem { Label = "دين قديم:", Value = totalOldDebt, Color = "#f59e0b", Operator = "+" });
                    totalItems.Add(new CustomerStatementDialog.TotalItem { Label = "مرتجعات:", Value = totalReturns, Color = "#2563eb", Operator = "-" });
                    totalItems.Add(new CustomerStatementDialog.TotalItem { Label = "سداد:", Value = totalPayment, Color = "#16a34a", Operator = "-" });

                    // A negative balance prints as a surplus using its absolute value; zero prints
                    // as remaining debt 0.
                    if (RemainingDebt < 0)
                        totalItems.Add(new CustomerStatementDialog.TotalItem { Label = "فائض:", Value = Math.Abs(RemainingDebt), Color = "#16a34a", IsBold = true });
                    else
                        totalItems.Add(new CustomerStatementDialog.TotalItem { Label = "الدين الباقي:", Value = RemainingDebt, Color = "#ef4444", IsBold = true });
                }
                else
                {
                    // Uses the label and total already computed by ApplyMovementFilter, so a
                    // chosen service type is reflected here.
                    totalItems.Add(new CustomerStatementDialog.TotalItem { Label = FilteredTotalLabel, Value = FilteredTotal, Color = filterColor, IsBold = true });
                }

                var dialog = new CustomerStatementDialog { Owner = System.Windows.Application.Current.MainWindow };
                // The trailing nulls are passed as is; the selected customer is also handed to the
                // dialog for sending the statement over WhatsApp.
                dialog.LoadData(SelectedCustomer, filterLabel, filterColor, rows, showTotalInline, totalItems, null, null);
                dialog.SetCustomerForWhatsApp(SelectedCustomer);
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في فتح معاينة كشف الحساب: " + ex.Message, "خطأ");
            }
        }


        /// <summary>
        /// Routes a ledger row to its printable document: sale invoice when it has a SaleId, return
        /// invoice when it has a ReturnId, otherwise a payment receipt. SaleId is checked first, so
        /// a row carrying both prints as a sale.
        /// </summary>
        private async Task PrintInvoiceAsync(CustomerMovementViewModel? movement)
        {
            if (movement == null || movement.IsDeleted) return;

            try
            {
                // Read the ledger row under the per-window DB lock, and release it before opening any dialog.
                int movementId = movement.Id;
                // Only the id is captured, and the semaphore is released before any dialog opens.
                var transaction = await ReadDbAsync(() => _customerService.GetTransactionByIdAsync(movementId));

                if (transaction == null)
                {
                    DialogHelper.ShowError("لم يتم العثور على الحركة", "خطأ");
                    return;
                }

                // Sale and return services come from a scope that stays alive until the preview
                // dialog has closed.
                using var scope = App.ServiceProvider.CreateScope();

                if (transaction.SaleId.HasValue)
                {
                    var salesService = scope.ServiceProvider.GetRequiredService<ISalesService>();
                    var sale = await salesService.GetSaleByIdAsync(transaction.SaleId.Value);
                    if (sale == null) { DialogHelper.ShowError("لم يتم العثور على فاتورة البيع", "خطأ"); return; }

                    var dlg = new pos_app.Screens.Invoices.Dialogs.InvoicePrintPreviewDialog
                    {
                        Owner = System.Windows.Application.Current.MainWindow
                    };
                    dlg.LoadSaleInvoice(sale);
                    dlg.ShowDialog();
                    return;
                }

                if (transaction.ReturnId.HasValue)
                {
                    var returnService = scope.ServiceProvider.GetRequiredService<IReturnService>();
                    var returnData = await returnService.GetReturnByIdAsync(transaction.ReturnId.Value);
                    if (returnData == null) { DialogHelper.ShowError("لم يتم العثور على فاتورة المرتجع", "خطأ"); return; }

                    var dlg = new pos_app.Screens.Invoices.Dialogs.InvoicePrintPreviewDialog
                    {
                        Owner = System.Windows.Application.Current.MainWindow
                    };
                    dlg.LoadReturnInvoice(returnData);
                    dlg.ShowDialog();
                    return;
                }

                // Only the receipt needs the selected customer; sale and return prints work even
                // if the selection changed meanwhile.
                if (SelectedCustomer == null)
                {
                    DialogHelper.ShowError("يرجى اختيار زبون", "خطأ");
                    return;
                }

                var paymentDlg = new pos_app.Screens.Invoices.Dialogs.InvoicePrintPreviewDialog
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };
                // The receipt shows the row's running Remaining value computed during the ledger
                // load, not a fresh balance.
                paymentDlg.LoadCustomerPaymentReceipt(
                    transaction,
                    SelectedCustomer,
                    movement.Remaining);
                paymentDlg.ShowDialog();
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في فتح معاينة الفاتورة: " + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// Returns false after showing the first problem found, in order: blank name, trimmed name
        /// over 200 characters, then the phone checks. A blank phone is allowed and skips the phone
        /// checks.
        /// </summary>
        private bool ValidateInput()
        {
            if (string.IsNullOrWhiteSpace(CustomerName))
            {
                DialogHelper.ShowWarning("يجب إدخال اسم الزبون", "تحذير");
                return false;
            }

            if (CustomerName.Trim().Length > 200)
            {
                DialogHelper.ShowWarning("اسم الزبون طويل جداً (الحد الأقصى 200 حرف)", "تحذير");
                return false;
            }

            // A non-blank phone must be 10 digits and start with 09.
            if (!string.IsNullOrWhiteSpace(Phone1))
            {
                var ph = Phone1.Trim();
                // Checks run on the trimmed value: digits only, exactly 10 characters, then the 09
                // prefix, each with its own message.
                if (!ph.All(char.IsDigit))
                {
                    DialogHelper.ShowWarning("رقم الهاتف يجب أن يحتوي على أرقام فقط", "تحذير");
                    return false;
                }
                if (ph.Length != 10)
                {
                    DialogHelper.ShowWarning("رقم الهاتف يجب أن يكون 10 أرقام بالضبط", "تحذير");
                    return false;
                }
                if (!ph.StartsWith("09"))
                {
                    DialogHelper.ShowWarning("رقم الهاتف يجب أن يبدأ بـ 09", "تحذير");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Turns the phone field into the stored value: null for blank or whitespace, otherwise
        /// trimmed.
        /// </summary>
        private string? CombinePhoneNumbers()
        {
            if (string.IsNullOrWhiteSpace(Phone1))
                return null;

            return Phone1.Trim();
        }

        public ICommand EditMovementCommand { get; }
        /// <summary>
        /// Document kinds whose change marks are loaded for the change strip together with each
        /// customer ledger.
        /// </summary>
        private static readonly string[] CustomerChangeKinds =
            ["Sale", "SaleReturn", "CustomerEntry"];
        /// <summary>
        /// Both flags block a second run of the same flow while the first awaits; they are cleared
        /// in finally so a failure doesn't lock the command.
        /// </summary>
        private bool _isDeletingMovement;  // double-activation guard
        private bool _isEditingMovement;

        /// <summary>
        /// Same pattern as DeleteMovementAsync but without the permission check: the edit flow
        /// returns false when nothing changed, and the ledger reloads only when it returns true and
        /// the same customer is still selected.
        /// </summary>
        private async Task EditMovementAsync(CustomerMovementViewModel? movement)
        {
            if (movement == null || movement.IsDeleted || _isEditingMovement) return;
            int? customerId = SelectedCustomer?.Id;
            _isEditingMovement = true;
            try { if (!await DocumentEditFlow.RunAsync(new DeleteTarget(DeleteTargetKind.CustomerEntry, movement.Id))) return;
                if (customerId.HasValue && SelectedCustomer?.Id == customerId.Value) { await LoadCustomerMovementsAsync(customerId.Value); }
            }
            catch (Exception ex) { DialogHelper.ShowError("خطأ في تعديل الحركة: " + ex.Message, "خطأ"); }
            finally { _isEditingMovement = false; }
        }
    }
}
