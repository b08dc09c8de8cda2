/*
 * Loads a period's sales, costs, returns, expenses, per-product rows, hour-matrix cells and
 * previous-period sales, then derives the profit cards, the product and category tables, per-day
 * averages and printable reports. Filter changes and sale, return, expense and document events
 * funnel through a 60 ms debounce into LoadStatisticsAsync, which cancels any older load and
 * serializes on a one-slot semaphore. The unfiltered product list is the single source:
 * ApplySearchFilter builds the visible product table from it and BuildCategorySalesStatistics
 * builds the category table. Card layout, averages and prints only read values that a finished
 * load wrote.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Events;
using pos_app.Screens.Inventory.ViewModels;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using CategoryFilterItem = pos_app.Screens.Inventory.ViewModels.CategoryFilterItem;

namespace pos_app.Screens.Statistics;

/// <summary>
/// The constructor seeds both dates to today, wires the event handlers and starts the category
/// load; no statistics are fetched until InitializeAsync runs, or a change event fires while the
/// screen is visible.
/// </summary>
public class StatisticsScreenViewModel : BaseViewModel
{
        /// <summary>
        /// Sales, expense and return services are called directly from the pool threads of a full
        /// load. Product rows, hour-matrix cells, previous sales, categories and barcode lookups
        /// each open their own DI scope from App.ServiceProvider.
        /// </summary>
        private readonly ISalesService _salesService;
        private readonly IExpenseService _expenseService;
    private readonly IReturnService _returnService;
    private readonly IProductService _productService;
    private readonly IPurchaseService _purchaseService;

        /// <summary>
        /// Token source of the most recent full load; replacing it cancels the load before, so an
        /// older load that finishes late sees its token cancelled and writes nothing.
        /// </summary>
        private System.Threading.CancellationTokenSource _loadCts;
        /// <summary>
        /// Generation number of the latest scheduled reload; a delayed request reloads only if no
        /// newer request bumped this number during its wait.
        /// </summary>
        private int _loadRequestGen;

        /// <summary>
        /// One-slot lock taken by both the full load and the product-only reload, so at most one of
        /// them reads and replaces the product rows at a time.
        /// </summary>
        private readonly SemaphoreSlim _dbLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Static, so every instance shares it; while false, InitializeAsync defers its load and
        /// ScheduleLoadStatistics drops requests. Volatile so a write from another thread is seen
        /// by the next read.
        /// </summary>
        public static volatile bool IsScreenVisible;
        /// <summary>
        /// Set when InitializeAsync ran while the screen was hidden, so the owed first load can be
        /// run later; HasPendingEntryLoad exposes it.
        /// </summary>
        private bool _pendingEntryLoad;
        public bool HasPendingEntryLoad => _pendingEntryLoad;

        /// <summary>
        /// Count of loads currently between BeginLoadingIndicator and EndLoadingIndicator;
        /// IsLoading is true while it is above zero.
        /// </summary>
        private int _loadingDepth;

        /// <summary>
        /// Entry point for showing the screen: loads at once when visible, otherwise only records
        /// that a load is owed. It awaits the load directly, bypassing the debounce.
        /// </summary>
        public async Task InitializeAsync()
        {
            if (!IsScreenVisible)
            {
                _pendingEntryLoad = true;
                return;
            }
            // Cleared before loading so the flag does not stay set while this load runs.
            _pendingEntryLoad = false;
            await LoadStatisticsAsync();
        }

        // ------------------------------------------------------------------
        // VISIBILITY & BROAD RELOADS
        // ------------------------------------------------------------------
        private void OnSaleCompleted(object sender, SaleCompletedEventArgs e) => ScheduleLoadStatistics();
        /// <summary>
        /// Sale, return, expense and document-deleted events all go through the same debounced
        /// reload, so a burst of them costs one load.
        /// </summary>
        private void OnReturnCompleted(object sender, ReturnCompletedEventArgs e) => ScheduleLoadStatistics();
        private void OnExpenseChanged(object sender, EventArgs e) => ScheduleLoadStatistics();

        /// <summary>
        /// Cancels the previous load's source before disposing it, so that load observes
        /// cancellation, then hands out a fresh token. It runs before the lock wait, so an older
        /// load still queued on the lock is released from its wait.
        /// </summary>
        private CancellationToken ResetLoadCancellation()
        {
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            _loadCts = new CancellationTokenSource();
            return _loadCts.Token;
        }

        /// <summary>Coalesces bursts of change notifications into a single reload.</summary>
        private async void ScheduleLoadStatistics()
        {
            // Hidden screen: the request is discarded outright and no pending flag is set.
            if (!IsScreenVisible) return;
            // Each request takes a new generation. Example: three events 20 ms apart raise it to
            // 5, 6 and 7; after their 60 ms waits the requests holding 5 and 6 see 7 and return,
            // and only the last one loads.
            int gen = Interlocked.Increment(ref _loadRequestGen);
            try
            {
                // The 60 ms wait is the coalescing window; the empty catch keeps a failed delay
                // from skipping the generation check below.
                await Task.Delay(60);
            }
            catch
            {
            }
            // Volatile read so the check sees the latest increment made by another request.
            if (gen != Volatile.Read(ref _loadRequestGen)) return;
            // The full load runs here: it cancels any older load, waits for the lock and rewrites
            // every card and table.
            await LoadStatisticsAsync();
        }

        // ------------------------------------------------------------------
        // FILTERS
        // ------------------------------------------------------------------
        private DateTime? _fromDate;
        public DateTime? FromDate
        {
            get => _fromDate;
            set
            {
                // SetProperty reports a change only for a different value, so re-picking the same
                // date neither touches the averages nor reloads.
                if (SetProperty(ref _fromDate, value))
                {
                    // Runs before scheduling, so the average modes are already settled when the
                    // delayed reload recalculates averages and headers.
                    AutoDisableAverageOnSingleDay();
                    ScheduleLoadStatistics();
                }
            }
        }

        private DateTime? _toDate;
        public DateTime? ToDate
        {
            get => _toDate;
            set
            {
                // Same flow as FromDate: only a real change adjusts the averages and schedules a
                // reload.
                if (SetProperty(ref _toDate, value))
                {
                    AutoDisableAverageOnSingleDay();
                    ScheduleLoadStatistics();
                }
            }
        }

        /// <summary>
        /// A range whose two ends fall on the same calendar day has DaysCount 1, so both average
        /// modes are switched off through their setters, which raise their own notifications and
        /// re-filter the products. The toggle-availability properties are raised on every date
        /// change because DaysCount moves with either end.
        /// </summary>
        private void AutoDisableAverageOnSingleDay()
        {
            if (_fromDate.HasValue && _toDate.HasValue && _fromDate.Value.Date == _toDate.Value.Date)
            {
                if (_isAverageMode) IsAverageMode = false;
                if (_isProductsAverageMode) IsProductsAverageMode = false;
            }
            OnPropertyChanged(nameof(CanShowAverageToggle));
            OnPropertyChanged(nameof(CanShowProductsAverageToggle));
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        /// <summary>
        /// Interlocked.Increment returns the new count, so only the first overlapping load turns
        /// the indicator on. Example: loads A and B overlap and the count goes 1 then 2; A ending
        /// brings it to 1, and the indicator stays on until B brings it to 0.
        /// </summary>
        private void BeginLoadingIndicator()
        {
            if (Interlocked.Increment(ref _loadingDepth) == 1) IsLoading = true;
        }

        private void EndLoadingIndicator()
        {
            // Only the last of the overlapping loads turns the indicator off.
            if (Interlocked.Decrement(ref _loadingDepth) == 0) IsLoading = false;
        }

        // ------------------------------------------------------------------
        // BINDING PROPERTIES (STATISTICS)
        // ------------------------------------------------------------------
        private decimal _totalSales;
        /// <summary>
        /// The card totals below are written only by LoadStatisticsAsync: from
        /// StatisticsCardMath.Compute on success, or as zeros on failure.
        /// </summary>
        public decimal TotalSales
        {
            get => _totalSales;
            set => SetProperty(ref _totalSales, value);
        }

        private decimal _totalCost;
        public decimal TotalCost
        {
            get => _totalCost;
            set => SetProperty(ref _totalCost, value);
        }

        private decimal _salesProfit;
        public decimal SalesProfit
        {
            get => _salesProfit;
            set => SetProperty(ref _salesProfit, value);
        }

        private decimal _totalReturns;
        public decimal TotalReturns
        {
            get => _totalReturns;
            set => SetProperty(ref _totalReturns, value);
        }

        private decimal _totalReturnsCost;
        public decimal TotalReturnsCost
        {
            get => _totalReturnsCost;
            set => SetProperty(ref _totalReturnsCost, value);
        }

        private decimal _netReturns;
        public decimal NetReturns
        {
            get => _netReturns;
            set => SetProperty(ref _netReturns, value);
        }

        private decimal _netProfit;
        public decimal NetProfit
        {
            get => _netProfit;
            set => SetProperty(ref _netProfit, value);
        }

        private decimal _totalExpenses;
        public decimal TotalExpenses
        {
            get => _totalExpenses;
            set => SetProperty(ref _totalExpenses, value);
        }

        /// <summary>
        /// Written by ApplySmartDisplayLogic only in the layouts that show the fourth row's final
        /// card.
        /// </summary>
        private string _finalNetProfitValueColor = "#667eea"; // default blue; red when negative
        public string FinalNetProfitValueColor
        {
            get => _finalNetProfitValueColor;
            set => SetProperty(ref _finalNetProfitValueColor, value);
        }

        /// <summary>
        /// Equals NetProfit while expenses are hidden and the expense-adjusted final figure
        /// otherwise; both the load and the HideExpenses setter keep that rule.
        /// </summary>
        private decimal _finalNetProfit;
        public decimal FinalNetProfit
        {
            get => _finalNetProfit;
            set => SetProperty(ref _finalNetProfit, value);
        }

        /// <summary>
        /// Created once and kept for the screen's life; each load hands it the hour-matrix cells,
        /// the date range and the previous period's sales through Apply.
        /// </summary>
        public PeriodSalesViewModel PeriodSales { get; } = new PeriodSalesViewModel();

        private bool _isAverageMode = false;
        private bool _isProductsAverageMode = false;
        private decimal _avgDailySales;
        private decimal _avgDailyReturns;
        private decimal _avgDailyExpenses;
        private decimal _avgDailyNetProfit;
        /// <summary>
        /// Sort modes 0 to 4 apply to both products and categories; any other value sorts like mode
        /// 0.
        /// </summary>
        private int _selectedSortMode = 0;
        private int _selectedCategorySortMode = 0;

        private bool _showCategoryFilter;

        private bool _hasCategories = false;
        private string _categorySearchText = string.Empty;
        private bool _categoriesEnabled = true;
        /// <summary>
        /// Null means every category, NO_CATEGORY_FILTER_ID means rows without a category, and any
        /// other value must match CategoryId exactly.
        /// </summary>
        private int? _selectedCategoryId = null;
        public const int NO_CATEGORY_FILTER_ID = -1;

        /// <summary>
        /// Expenses start hidden, so until the user shows them the final profit equals the net
        /// profit.
        /// </summary>
        private bool _hideExpenses = true;

        /// <summary>
        /// Row visibility and the card styling below are rewritten by ApplySmartDisplayLogic
        /// according to which of sales, returns and expenses are present.
        /// </summary>
        private bool _showSalesRow;
        private bool _showReturnsRow;
        private bool _showNetProfitRow;
        private bool _showFinalRow;
        private decimal _row1Card3Value;
        private bool _row1Card3HasShadow = false;
        private decimal _row2Card3Value;
        private bool _row2Card3HasShadow = false;
        private decimal _row3Card3Value;
        private bool _row3Card3HasShadow = false;
        private decimal _row4Card1Value;

        /// <summary>
        /// Visible product table, filtered, sorted and, in per-day mode, averaged from the full
        /// list below. The instance is kept and only its contents are replaced.
        /// </summary>
        private ObservableCollection<ProductSalesStatistics> _productSalesStatistics = new ObservableCollection<ProductSalesStatistics>();
        /// <summary>
        /// Every product row of the last load, before search, category filter or averaging. A load
        /// assigns a new list rather than editing this one, which lets FillLargestPacksAsync tell a
        /// stale pack result from a current one by reference.
        /// </summary>
        private List<ProductSalesStatistics> _allProductSalesStatistics = new List<ProductSalesStatistics>();
        private string _searchText = string.Empty;

        private ObservableCollection<CategorySalesStatistics> _categorySalesStatistics = new ObservableCollection<CategorySalesStatistics>();

        /// <summary>
        /// Category panel items: an all item with null Id, the database categories, a fixed item
        /// with Id -2 and the uncategorized item with NO_CATEGORY_FILTER_ID, all filled by
        /// LoadCategoriesAsync.
        /// </summary>
        public ObservableCollection<CategoryFilterItem> CategoryFilters { get; } = new ObservableCollection<CategoryFilterItem>();
        private CategoryFilterItem _allCategoryFilter;
        private CategoryFilterItem _noCategoryFilter;
        private DateTime? _reportSpanFrom;   // min day in the loaded rows (all-time view only)
        private DateTime? _reportSpanTo;     // max day in the loaded rows
        private ICommand _showGroupedBarcodesCommand;
        private ICommand _showBarcodeLabelCommand;

        /// <summary>
        /// These defaults match the plain, non-highlighted style that ApplySmartDisplayLogic
        /// restores when a card is an intermediate step.
        /// </summary>
        private string _row1Card3Title = "ربح المبيعات";
        private string _row1Card3Color = "#16a085";
        private int _row1Card3BorderThickness = 2;
        private int _row1Card3FontSize = 18;
        private string _row1Card3ValueColor = "#16a085";
        private string _row1Card3BackgroundColor = "White";
        private string _row1Card3TitleColor = "#2c3e50";
        private string _row2Card3Title = "ربح طائر";
        private string _row2Card3Color = "#95a5a6";
        private int _row2Card3BorderThickness = 2;
        private int _row2Card3FontSize = 18;
        private string _row2Card3ValueColor = "#95a5a6";
        private string _row2Card3BackgroundColor = "White";
        private string _row2Card3TitleColor = "#2c3e50";
        private string _row3Card3Title = "صافي الربح";
        private string _row3Card3Color = "#16a085";
        private int _row3Card3BorderThickness = 2;
        private int _row3Card3FontSize = 18;
        private string _row3Card3ValueColor = "#16a085";
        private string _row3Card3BackgroundColor = "White";
        private string _row3Card3TitleColor = "#2c3e50";
        private string _row4Card1Title = "صافي الربح";
        private string _row4Card1Color = "#16a085";
        private string _row4Card1BackgroundColor = "White";
        private string _row4Card1TitleColor = "#2c3e50";
        private string _row4Card1ValueColor = "#16a085";
        private string _row4Operator = "-";
        private bool _row4ShowCard2 = true;
        private bool _row4ShowOperator2 = true;
        private bool _row4ShowCard3 = true;

        // ------------------------------------------------------------------
        // BOX (pack) VIEW
        // ------------------------------------------------------------------
        void InitBoxView()
        {
            // Any property change on the shared pack-mode object triggers a pack refresh, which
            // does work only while the mode is on.
            PackQuantityMode.Instance.PropertyChanged += OnBoxViewChanged;
        }

        /// <summary>
        /// Sums sold quantities together with each row's pack size through PackQuantity.Sum and
        /// formats pieces and boxes. It returns an empty string when the summed pieces are zero,
        /// which TotalOr treats as no box total. Null rows count as empty.
        /// </summary>
        static string BoxTotal(IEnumerable<ProductSalesStatistics> rows)
        {

            var (pieces, box) = PackQuantity.Sum(
                (rows ?? Array.Empty<ProductSalesStatistics>())
                .Select(r => (r.QuantitySold, r.PackUnits)));
            return pieces == 0 ? string.Empty : PackQuantity.TotalText(pieces, box);
        }
        /// <summary>
        /// Uses the visible rows, so it follows search and category filter; the category total
        /// below uses every loaded row, like the category table.
        /// </summary>
        public string TotalQuantitiesSoldBoxText => BoxTotal(ProductSalesStatistics);
        public string CatTotalQuantityBoxText => BoxTotal(_allProductSalesStatistics);

        /// <summary>
        /// Box text wins only while pack mode is on and a box total exists; otherwise the plain
        /// figure goes through SoldQuantityText.Total with the current mode.
        /// </summary>
        static string TotalOr(string boxText, string legacy)
        {
            if (!PackQuantityMode.On || boxText.Length <= 0) return SoldQuantityText.Total(legacy, PackQuantityMode.On);
            return boxText;
        }

        /// <summary>
        /// Switching pack mode off does nothing here; turning it on fetches pack sizes for the
        /// current rows.
        /// </summary>
        private async void OnBoxViewChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!PackQuantityMode.On) return;
            await FillLargestPacksAsync();
        }

        /// <summary>Loads the largest packs for the loaded rows and applies them,
        /// unless a newer load replaced the rows or the box view was switched off.</summary>
        internal async Task FillLargestPacksAsync()
        {
            // Captures the current list so the reference check after the await can tell whether a
            // newer load replaced it.
            var rows = _allProductSalesStatistics;
            if (rows.Count == 0) return;
            // The pack lookup runs on the pool so the UI thread stays free; nothing is applied
            // until it returns.
            var packs = await Task.Run(() => StatisticsPackFill.LoadAsync(rows));
            // A different list reference means a newer load landed, and a switched-off mode means
            // the packs are no longer wanted; either way the result is dropped.
            if (!ReferenceEquals(rows, _allProductSalesStatistics) || !PackQuantityMode.On) return;


            // Both the full list and the visible rows get the packs, so product and category box
            // totals agree.
            StatisticsPackFill.Apply(rows, packs);
            StatisticsPackFill.Apply(ProductSalesStatistics, packs);
            BuildCategorySalesStatistics();        // re-reads PackUnits per row
            // The box totals are computed properties, so they are announced again after PackUnits
            // changed.
            OnPropertyChanged(nameof(TotalQuantitiesSoldBoxText));
            OnPropertyChanged(nameof(CatTotalQuantityBoxText));

        }
        // ------------------------------------------------------------------
        // CONSTRUCTOR
        // ------------------------------------------------------------------
        public StatisticsScreenViewModel(ISalesService salesService, IExpenseService expenseService,
            IReturnService returnService, IProductService productService, IPurchaseService purchaseService)
        {
            _salesService = salesService;
            _expenseService = expenseService;
            _returnService = returnService;
            _productService = productService;
            _purchaseService = purchaseService;
            // افتراضياً عرض اليوم فقط
            _fromDate = DateTime.Today;
            // Dates are set on the fields, not the properties, so construction neither schedules a
            // reload nor touches the average modes.
            _toDate = DateTime.Today;

            // A boxed int parameter selects that category; null or a non-int parameter becomes
            // null, which selects the all item.
            SelectCategoryCommand = new RelayCommand(param => SelectCategory(param as int?));
            // The default view of CategoryFilters is what the category panel lists; its filter is
            // re-evaluated by each Refresh.
            FilteredCategoryFilters = System.Windows.Data.CollectionViewSource.GetDefaultView(CategoryFilters);
            FilteredCategoryFilters.Filter = obj =>
            {
                if (!(obj is CategoryFilterItem category))
                    return false;
                // The all item (null Id) and the uncategorized item are left out of the searchable
                // list; AllCategoryFilter and NoCategoryFilter expose them separately. The Id -2
                // item stays in.
                if (!category.Id.HasValue || category.Id.Value == NO_CATEGORY_FILTER_ID)
                    return false;
                // Empty search shows every remaining item; otherwise names match by
                // case-insensitive substring.
                if (string.IsNullOrWhiteSpace(_categorySearchText))
                    return true;
                return !string.IsNullOrEmpty(category.Name) && category.Name.Contains(_categorySearchText, StringComparison.OrdinalIgnoreCase);
            };
            // Reads the category flags from saved settings before any handler can run.
            LoadStatisticsSettings();

            // The first four events only schedule reloads, which are dropped while the screen is
            // hidden.
            SalesEvents.SaleCompleted += OnSaleCompleted;
            ReturnEvents.ReturnCompleted += OnReturnCompleted;
            ExpenseEvents.ExpenseChanged += OnExpenseChanged;
            DocumentEvents.DocumentDeleted += (_, _) => ScheduleLoadStatistics();
            // Settings changes update only the two category flags, without a reload.
            SettingsEvents.SettingsChanged += OnSettingsChanged;

            // Started without awaiting, so the constructor returns before categories arrive; until
            // then the category table names groups with a label built from the id.
            LoadCategoriesAsync();
            InitBoxView();
        }

        // ------------------------------------------------------------------
        // PRODUCT & CATEGORY TABLES
        // ------------------------------------------------------------------
        public ObservableCollection<ProductSalesStatistics> ProductSalesStatistics
        {
            get => _productSalesStatistics;
            set => SetProperty(ref _productSalesStatistics, value);
        }

        public ObservableCollection<CategorySalesStatistics> CategorySalesStatistics
        {
            get => _categorySalesStatistics;
            set => SetProperty(ref _categorySalesStatistics, value);
        }

        /// <summary>
        /// True only when categories were loaded and the inventory setting enables categories.
        /// </summary>
        public bool HasCategoriesForTab => HasCategories && CategoriesEnabled;

        public int TotalCategoriesCount => CategorySalesStatistics?.Count ?? 0;

        /// <summary>
        /// Category totals are summed from CategorySalesStatistics on every read;
        /// BuildCategorySalesStatistics raises them after each rebuild.
        /// </summary>
        public double CatTotalQuantity => CategorySalesStatistics?.Sum(c => c.QuantitySold) ?? 0;

        public decimal CatTotalPurchase => CategorySalesStatistics?.Sum(c => c.TotalPurchasePrice) ?? 0;

        public decimal CatTotalSale => CategorySalesStatistics?.Sum(c => c.NetSalePrice) ?? 0;

        public decimal CatTotalProfit => CategorySalesStatistics?.Sum(c => c.TotalProfit) ?? 0;

        /// <summary>
        /// Profit relative to purchase cost, zero when there is no cost. Example: purchase 200 and
        /// profit 50 give 25.
        /// </summary>
        public double CatProfitPercentage =>
            CatTotalPurchase > 0 ? (double)(CatTotalProfit / CatTotalPurchase) * 100 : 0;

        /// <summary>
        /// Headers and footer labels switch to per-day wording under the same rule that makes
        /// ApplySearchFilter average the rows: products average mode on and more than one day.
        /// </summary>
        public string QuantityColumnHeader =>
            _isProductsAverageMode && DaysCount > 1 ? "متوسط الكمية اليومي" : "الكمية المباعة";

        public string TotalProfitColumnHeader =>
            _isProductsAverageMode && DaysCount > 1 ? "متوسط الربح اليومي" : "إجمالي الربح";

        public string QuantityFooterLabel =>
            _isProductsAverageMode && DaysCount > 1 ? "م.الكمية: " : "الكمية: ";

        public string SalesFooterLabel =>
            _isProductsAverageMode && DaysCount > 1 ? "م.المبيعات: " : "المبيعات: ";

        public string CostFooterLabel =>
            _isProductsAverageMode && DaysCount > 1 ? "م.التكلفة: " : "التكلفة: ";

        public string ProfitFooterLabel =>
            _isProductsAverageMode && DaysCount > 1 ? "م.الأرباح: " : "الأرباح: ";

        public int TotalProductsSold => ProductSalesStatistics?.Count ?? 0;

        public double TotalQuantitiesSold => ProductSalesStatistics?.Sum(p => p.QuantitySold) ?? 0;

        /// <summary>
        /// Sales net of each row's discount share. Example: rows with sales 100 and 50 and shares 5
        /// and 0 give 145.
        /// </summary>
        public decimal TotalSalesAmount => ProductSalesStatistics?.Sum(p => p.TotalSales - p.TotalDiscountShare) ?? 0;

        public decimal TotalCostAmount => ProductSalesStatistics?.Sum(p => p.TotalCost) ?? 0;

        public decimal TotalProfitAmount => ProductSalesStatistics?.Sum(p => p.TotalProfit) ?? 0;

        /// <summary>
        /// Same cost-based percentage as the category one, over the visible rows only.
        /// </summary>
        public double ProfitPercentage =>
            TotalCostAmount > 0 ? (double)(TotalProfitAmount / TotalCostAmount) * 100 : 0;

        /// <summary>
        /// Every change re-runs the whole filter, sort and average pipeline.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (SetProperty(ref _searchText, value))
                {
                    ApplySearchFilter();
                }
            }
        }

        /// <summary>
        /// A new command instance is built on each read.
        /// </summary>
        public ICommand ClearSearchCommand => new RelayCommand(ClearSearch);

        public int SelectedSortMode
        {
            get => _selectedSortMode;
            set
            {
                if (SetProperty(ref _selectedSortMode, value))
                {
                    ApplySearchFilter();
                }
            }
        }

        /// <summary>
        /// Accepts an int or a numeric string, since a XAML command parameter can arrive as text;
        /// anything else is ignored.
        /// </summary>
        public ICommand SelectSortModeCommand => new RelayCommand(param =>
        {
            if (param is int mode)
            {
                SelectedSortMode = mode;
                return;
            }
            if (param is string text && int.TryParse(text, out var parsed))
            {
                SelectedSortMode = parsed;
            }
        });

        /// <summary>
        /// Changing the category sort rebuilds only the category table; the product table is
        /// untouched.
        /// </summary>
        public int SelectedCategorySortMode
        {
            get => _selectedCategorySortMode;
            set
            {
                if (SetProperty(ref _selectedCategorySortMode, value))
                {
                    BuildCategorySalesStatistics();
                }
            }
        }

        public ICommand SelectCategorySortModeCommand => new RelayCommand(param =>
        {
            if (param is int mode)
            {
                SelectedCategorySortMode = mode;
                return;
            }
            if (param is string text && int.TryParse(text, out var parsed))
            {
                SelectedCategorySortMode = parsed;
            }
        });

        /// <summary>
        /// Read-only view of the current full list; a later load replaces the list, so a caller
        /// holding this reference keeps the old rows.
        /// </summary>
        public IReadOnlyList<ProductSalesStatistics> AllProductStatistics => _allProductSalesStatistics;

        public ICollectionView FilteredCategoryFilters { get; private set; }

        /// <summary>
        /// Null is stored as an empty string so the filter's empty-text test and HasCategorySearch
        /// agree.
        /// </summary>
        public string CategorySearchText
        {
            get => _categorySearchText;
            set
            {
                if (SetProperty(ref _categorySearchText, value ?? string.Empty))
                {
                    // Refresh re-applies the filter to the panel items.
                    FilteredCategoryFilters?.Refresh();
                    OnPropertyChanged(nameof(HasCategorySearch));
                }
            }
        }

        public bool HasCategorySearch => !string.IsNullOrEmpty(_categorySearchText);

        public ICommand ClearCategorySearchCommand => new RelayCommand(_ => CategorySearchText = string.Empty);

        public bool ShowCategoryFilter
        {
            get => _showCategoryFilter;
            set
            {
                if (SetProperty(ref _showCategoryFilter, value))
                {
                    OnPropertyChanged(nameof(ShouldShowCategoryFilter));
                }
            }
        }

        public bool HasCategories
        {
            get => _hasCategories;
            set
            {
                // The dependent visibility properties are computed, not stored, so they are raised
                // here by hand.
                if (SetProperty(ref _hasCategories, value))
                {
                    OnPropertyChanged(nameof(ShouldShowCategoryFilter));
                    OnPropertyChanged(nameof(HasCategoriesForTab));
                }
            }
        }

        /// <summary>
        /// The filter panel needs loaded categories, the statistics setting and the inventory
        /// category setting all true.
        /// </summary>
        public bool ShouldShowCategoryFilter => HasCategories && ShowCategoryFilter && CategoriesEnabled;

        /// <summary>
        /// Comes from the inventory setting; it gates both the filter panel and the category tab.
        /// </summary>
        public bool CategoriesEnabled
        {
            get => _categoriesEnabled;
            set
            {
                if (SetProperty(ref _categoriesEnabled, value))
                {
                    OnPropertyChanged(nameof(ShouldShowCategoryFilter));
                    OnPropertyChanged(nameof(HasCategoriesForTab));
                }
            }
        }

        /// <summary>
        /// Assigned once the categories load; the private setter leaves LoadCategoriesAsync as the
        /// only writer.
        /// </summary>
        public CategoryFilterItem AllCategoryFilter
        {
            get => _allCategoryFilter;
            private set => SetProperty(ref _allCategoryFilter, value);
        }

        public CategoryFilterItem NoCategoryFilter
        {
            get => _noCategoryFilter;
            private set => SetProperty(ref _noCategoryFilter, value);
        }

        /// <summary>
        /// Normally set through SelectCategory, which also moves the IsSelected marks; setting it
        /// directly re-filters but leaves the marks as they were.
        /// </summary>
        public int? SelectedCategoryId
        {
            get => _selectedCategoryId;
            set
            {
                if (SetProperty(ref _selectedCategoryId, value))
                {
                    ApplySearchFilter();
                }
            }
        }

        public ICommand SelectCategoryCommand { get; }

        /// <summary>
        /// Print commands read whatever the last load and the current filters produced; they do not
        /// reload.
        /// </summary>
        public ICommand PrintCardsCommand => new RelayCommand(_ => PrintAccountingCardsReport());
        public ICommand PrintProductsCommand => new RelayCommand(_ => PrintProductsReport());
        public ICommand PrintCategoriesCommand => new RelayCommand(_ => PrintCategoriesReport());

        /// <summary>Period shown in every accounting print\share: ONLY an EXPLICIT user
        /// range when dates are set; otherwise the loaded rows' span (covers the
        /// all-time view where dates are null).</summary>
        internal (DateTime from, DateTime to) ReportPeriodForPrint()
            => Shared.Helpers.Printing.ReportPeriod.Resolve(
                FromDate, ToDate, _reportSpanFrom, _reportSpanTo, DateTime.Today);
        /// <summary>
        /// Prints the profit chain from the stored card values, not recomputed ones, so the paper
        /// matches the screen.
        /// </summary>
        private void PrintAccountingCardsReport()
        {
            // Same financial cascade the UI shows: formulas with their values.
            string M(decimal v) => v.ToString("N2") + " د.ل";
            // The sales, returns and net-profit formulas are always printed, even when
            // ApplySmartDisplayLogic hides their rows on screen.
            var rows = new List<Shared.Helpers.Printing.AccountingFormulaRow>
            {
                new() { LeftLabel = "المَبيعات", LeftValue = M(TotalSales), Op = "−",
                        RightLabel = "تكلفة المَبيعات", RightValue = M(TotalCost),
                        ResultLabel = "رِبح المَبيعات", ResultValue = M(SalesProfit), ResultNegative = SalesProfit < 0 },
                new() { LeftLabel = "المُرتَجَعات", LeftValue = M(TotalReturns), Op = "−",
                        RightLabel = "تكلفة المُرتَجَعات", RightValue = M(TotalReturnsCost),
                        ResultLabel = "صافي المُرتَجَعات", ResultValue = M(NetReturns), ResultNegative = NetReturns < 0 },
                new() { LeftLabel = "رِبح المَبيعات", LeftValue = M(SalesProfit), Op = "−",
                        RightLabel = "صافي المُرتَجَعات", RightValue = M(NetReturns),
                        ResultLabel = "صافي الرِّبح", ResultValue = M(NetProfit), ResultNegative = NetProfit < 0 },
            };
            // The expense step is printed only when expenses are shown, matching how
            // FinalNetProfit was derived.
            if (!HideExpenses)
                rows.Add(new Shared.Helpers.Printing.AccountingFormulaRow
                {
                    LeftLabel = "صافي الرِّبح", LeftValue = M(NetProfit), Op = "−",
                    RightLabel = "المَصروفات", RightValue = M(TotalExpenses),
                    ResultLabel = "الرِّبح النِّهائي", ResultValue = M(FinalNetProfit), ResultNegative = FinalNetProfit < 0 });

            var (cs, ce) = ReportPeriodForPrint();
            // DaysCount is 1 for an open range, so an all-time print reports one day even when its
            // span covers many.
            PrintHelperExtensions.PrintAccountingCards("بَطاقات المُحاسبة", cs, ce, DaysCount, rows);
        }

        /// <summary>
        /// Prints the visible rows, so search, category filter, sort and per-day averaging all
        /// carry over to paper.
        /// </summary>
        private void PrintProductsReport()
        {
            if (ProductSalesStatistics == null || ProductSalesStatistics.Count == 0)
            {
                DialogHelper.ShowWarning("لا توجد بيانات للطباعة", "تحذير");
                return;
            }
            // Totals come from the same computed properties as the on-screen footer.
            var totals = BuildProductsReportTotals();
            // Labels follow the mode numbers that ApplySearchFilter sorts by; an unknown mode is
            // labelled like mode 0, just as it is sorted like mode 0.
            string sortLabel = SelectedSortMode switch
            {
                0 => "أفضل مَكسب",
                1 => "أعلى نِسبة",
                2 => "أكثر كَمية",
                3 => "أعلى سِعر شِراء",
                4 => "أعلى سِعر بَيع",
                _ => "أفضل مَكسب"
            };
            var sortText = "تَرتيب حَسَب: " + sortLabel;
            var (qs, qe) = ReportPeriodForPrint();
            // ToList hands the printer a separate list, so a reload during printing does not
            // change the rows it iterates.
            PrintHelperExtensions.PrintAccountingProducts(ProductSalesStatistics.ToList(), qs, qe, null, totals, sortText, IsProductsPerDayShown);
        }

        /// <summary>
        /// Same rule as the column headers, so the printed labels say per day exactly when the rows
        /// were averaged.
        /// </summary>
        internal bool IsProductsPerDayShown
            => _isProductsAverageMode && DaysCount > 1;

        /// <summary>
        /// Label pairs for the product report footer. Cost is printed with three decimals, the
        /// other money figures with two.
        /// </summary>
        internal (string, string)[] BuildProductsReportTotals()
        {
            bool perDay = IsProductsPerDayShown;
            return new[]
            {
                ("عَدَد المُنتَجات", TotalProductsSold.ToString("N0")),
                (perDay ? "مُتوسِّط الكَمية اليَومي" : "الكَمية المَبيعة",
                    TotalOr(TotalQuantitiesSoldBoxText, TotalQuantitiesSold.ToString("N2"))),
                (perDay ? "مُتوسِّط المَبيعات اليَومي" : "إجمالي المَبيعات",
                    TotalSalesAmount.ToString("N2") + " د.ل"),
                (perDay ? "مُتوسِّط التَّكلفة اليَومي" : "إجمالي التَّكلفة", TotalCostAmount.ToString("N3") + " د.ل"),
                (perDay ? "مُتوسِّط المَكسب اليَومي" : "إجمالي المَكسب", TotalProfitAmount.ToString("N2") + " د.ل"),
                ("نِسبة المَكسب", ProfitPercentage.ToString("N1") + "%"),
            };
        }
        /// <summary>
        /// Category rows are grouped from the full product list rather than the visible rows, so
        /// this report ignores product search and category filter.
        /// </summary>
        private void PrintCategoriesReport()
        {
            if (CategorySalesStatistics == null || CategorySalesStatistics.Count == 0)
            {
                DialogHelper.ShowWarning("لا توجد بيانات للطباعة", "تحذير");
                return;
            }
            var totals = new[]
            {
                ("عَدَد التَّصنيفات", TotalCategoriesCount.ToString("N0")),
                ("الكَمية المَبيعة", TotalOr(CatTotalQuantityBoxText, CatTotalQuantity.ToString("N2"))),
                ("إجمالي الشِّراء", CatTotalPurchase.ToString("N3") + " د.ل"),
                ("إجمالي البَيع", CatTotalSale.ToString("N2") + " د.ل"),
                ("إجمالي المَكسب", CatTotalProfit.ToString("N2") + " د.ل"),
                ("نِسبة المَكسب", CatProfitPercentage.ToString("N1") + "%"),
            };
            // Modes 3 and 4 mean cost and net sales here, unlike the product report's purchase and
            // sale price.
            string sortLabel = SelectedCategorySortMode switch
            {
                0 => "أفضل مَكسب",
                1 => "أعلى نِسبة",
                2 => "أكثر كَمية",
                3 => "أعلى تَكلفة",
                4 => "أعلى مَبيعات",
                _ => "أفضل مَكسب"
            };
            var sortText = "تَرتيب حَسَب: " + sortLabel;
            var (cgs, cge) = ReportPeriodForPrint();
            PrintHelperExtensions.PrintAccountingCategories(CategorySalesStatistics.ToList(), cgs, cge, totals, sortText);
        }

        public bool ShowSalesRow
        {
            get => _showSalesRow;
            set => SetProperty(ref _showSalesRow, value);
        }

        public bool ShowReturnsRow
        {
            get => _showReturnsRow;
            set => SetProperty(ref _showReturnsRow, value);
        }

        public bool ShowNetProfitRow
        {
            get => _showNetProfitRow;
            set => SetProperty(ref _showNetProfitRow, value);
        }

        public bool ShowFinalRow
        {
            get => _showFinalRow;
            set => SetProperty(ref _showFinalRow, value);
        }

        /// <summary>
        /// Only the card average mode; the product table has its own switch.
        /// </summary>
        public bool IsAverageMode
        {
            get => _isAverageMode;
            set
            {
                if (SetProperty(ref _isAverageMode, value))
                {
                    OnPropertyChanged(nameof(IsActualMode));
                    OnPropertyChanged(nameof(ShowAverageCards));
                }
            }
        }

        /// <summary>
        /// Averages are offered only for ranges longer than one day.
        /// </summary>
        public bool CanShowAverageToggle => DaysCount > 1;

        public bool HideExpenses
        {
            get => _hideExpenses;
            set
            {
                // Only a real change re-derives the figures, so toggling back and forth stays
                // consistent.
                if (SetProperty(ref _hideExpenses, value))
                {
                    // The two formulas differ by exactly the expenses amount — derive instead of reloading.
                    FinalNetProfit = value ? NetProfit : NetProfit - TotalExpenses;
                    OnPropertyChanged(nameof(ShowExpenses));
                    OnPropertyChanged(nameof(ShowAvgExpenseCard));
                    OnPropertyChanged(nameof(AvgFormulaText));
                    // Layout and averages run after FinalNetProfit changed because both read it.
                    // Hidden expenses also count as absent for the layout, so case 3 falls back to
                    // case 2.
                    ApplySmartDisplayLogic();
                    RecalcAverages();
                    OnPropertyChanged(nameof(ShowAverageCards));
                }
            }
        }

        /// <summary>
        /// Inverse alias for bindings that want the positive sense; writes go through HideExpenses.
        /// </summary>
        public bool ShowExpenses
        {
            get => !_hideExpenses;
            set => HideExpenses = !value;
        }

        public bool ShowAvgExpenseCard => !_hideExpenses;
        public string AvgFormulaText =>
            _hideExpenses
                ? "ربح المبيعات - صافي المرتجعات"
                : "ربح المبيعات - صافي المرتجعات - المصروفات";

        /// <summary>
        /// Setting true switches average mode off; setting false is ignored, so only IsAverageMode
        /// can switch averages on.
        /// </summary>
        public bool IsActualMode
        {
            get => !_isAverageMode;
            set { if (value) IsAverageMode = false; }
        }

        /// <summary>
        /// Re-runs the product pipeline, so rows are swapped between totals and per-day values.
        /// </summary>
        public bool IsProductsAverageMode
        {
            get => _isProductsAverageMode;
            set
            {
                if (SetProperty(ref _isProductsAverageMode, value))
                {
                    ApplySearchFilter();
                }
            }
        }

        public bool CanShowProductsAverageToggle => DaysCount > 1;

        /// <summary>
        /// Inclusive day count. Example: the 1st to the 3rd is 2 days apart plus 1, so 3. An open
        /// range counts as 1, and a reversed range gives 0 or less, which every more-than-one-day
        /// check treats like a single day.
        /// </summary>
        public int DaysCount
        {
            get
            {
                if (FromDate.HasValue && ToDate.HasValue)
                {
                    return (int)(ToDate.Value.Date - FromDate.Value.Date).TotalDays + 1;
                }
                return 1;
            }
        }

        public decimal AvgDailySales
        {
            get => _avgDailySales;
            set => SetProperty(ref _avgDailySales, value);
        }

        public decimal AvgDailyReturns
        {
            get => _avgDailyReturns;
            set => SetProperty(ref _avgDailyReturns, value);
        }

        public decimal AvgDailyExpenses
        {
            get => _avgDailyExpenses;
            set => SetProperty(ref _avgDailyExpenses, value);
        }

        public decimal AvgDailyNetProfit
        {
            get => _avgDailyNetProfit;
            set => SetProperty(ref _avgDailyNetProfit, value);
        }

        private string _avgNetProfitColor = "#667eea"; // Default
        public string AvgNetProfitColor
        {
            get => _avgNetProfitColor;
            set => SetProperty(ref _avgNetProfitColor, value);
        }

        public bool ShowAverageCards => _isAverageMode;

        /// <summary>
        /// Raises DaysCount first because it is computed from the dates and has no setter of its
        /// own.
        /// </summary>
        private void RecalcAverages()
        {
            OnPropertyChanged(nameof(DaysCount));
            int days = DaysCount;
            if (days > 1)
            {
                // Example: seven days with sales 700 give 100 a day.
                AvgDailySales = TotalSales / days;
                AvgDailyReturns = TotalReturns / days;
                // Hidden expenses average to zero; the net profit average already follows the hide
                // rule through FinalNetProfit.
                AvgDailyExpenses = _hideExpenses ? 0 : TotalExpenses / days;
                AvgDailyNetProfit = FinalNetProfit / days;

                // Update color based on value
                AvgNetProfitColor = AvgDailyNetProfit < 0 ? "#e74c3c" : "#667eea";
            }
            else
            {
                // A single day shows no averages at all rather than values equal to the totals.
                AvgDailySales = 0;
                AvgDailyReturns = 0;
                AvgDailyExpenses = 0;
                AvgDailyNetProfit = 0;
                AvgNetProfitColor = "#667eea";
            }
        }

        // ------------------------------------------------------------------
        // CARD PROPERTIES
        // ------------------------------------------------------------------
        public string Row1Card3Title
        {
            get => _row1Card3Title;
            set => SetProperty(ref _row1Card3Title, value);
        }

        public string Row1Card3Color
        {
            get => _row1Card3Color;
            set => SetProperty(ref _row1Card3Color, value);
        }

        /// <summary>
        /// Holds the sales profit, or the final net profit when the sales row is the whole chain.
        /// </summary>
        public decimal Row1Card3Value
        {
            get => _row1Card3Value;
            set => SetProperty(ref _row1Card3Value, value);
        }

        public int Row1Card3BorderThickness
        {
            get => _row1Card3BorderThickness;
            set => SetProperty(ref _row1Card3BorderThickness, value);
        }

        public int Row1Card3FontSize
        {
            get => _row1Card3FontSize;
            set => SetProperty(ref _row1Card3FontSize, value);
        }

        public bool Row1Card3HasShadow
        {
            get => _row1Card3HasShadow;
            set => SetProperty(ref _row1Card3HasShadow, value);
        }

        public string Row1Card3ValueColor
        {
            get => _row1Card3ValueColor;
            set => SetProperty(ref _row1Card3ValueColor, value);
        }

        public string Row1Card3BackgroundColor
        {
            get => _row1Card3BackgroundColor;
            set => SetProperty(ref _row1Card3BackgroundColor, value);
        }

        public string Row1Card3TitleColor
        {
            get => _row1Card3TitleColor;
            set => SetProperty(ref _row1Card3TitleColor, value);
        }

        public string Row2Card3Title
        {
            get => _row2Card3Title;
            set => SetProperty(ref _row2Card3Title, value);
        }

        public string Row2Card3Color
        {
            get => _row2Card3Color;
            set => SetProperty(ref _row2Card3Color, value);
        }

        /// <summary>
        /// Holds net returns, or the final net profit when only returns exist.
        /// </summary>
        public decimal Row2Card3Value
        {
            get => _row2Card3Value;
            set => SetProperty(ref _row2Card3Value, value);
        }

        public int Row2Card3BorderThickness
        {
            get => _row2Card3BorderThickness;
            set => SetProperty(ref _row2Card3BorderThickness, value);
        }

        public int Row2Card3FontSize
        {
            get => _row2Card3FontSize;
            set => SetProperty(ref _row2Card3FontSize, value);
        }

        public bool Row2Card3HasShadow
        {
            get => _row2Card3HasShadow;
            set => SetProperty(ref _row2Card3HasShadow, value);
        }

        public string Row2Card3ValueColor
        {
            get => _row2Card3ValueColor;
            set => SetProperty(ref _row2Card3ValueColor, value);
        }

        public string Row2Card3BackgroundColor
        {
            get => _row2Card3BackgroundColor;
            set => SetProperty(ref _row2Card3BackgroundColor, value);
        }

        public string Row2Card3TitleColor
        {
            get => _row2Card3TitleColor;
            set => SetProperty(ref _row2Card3TitleColor, value);
        }

        public string Row3Card3Title
        {
            get => _row3Card3Title;
            set => SetProperty(ref _row3Card3Title, value);
        }

        public string Row3Card3Color
        {
            get => _row3Card3Color;
            set => SetProperty(ref _row3Card3Color, value);
        }

        /// <summary>
        /// Holds the final net profit when returns close the chain, or the net profit when an
        /// expense row follows.
        /// </summary>
        public decimal Row3Card3Value
        {
            get => _row3Card3Value;
            set => SetProperty(ref _row3Card3Value, value);
        }

        public int Row3Card3BorderThickness
        {
            get => _row3Card3BorderThickness;
            set => SetProperty(ref _row3Card3BorderThickness, value);
        }

        public int Row3Card3FontSize
        {
            get => _row3Card3FontSize;
            set => SetProperty(ref _row3Card3FontSize, value);
        }

        public bool Row3Card3HasShadow
        {
            get => _row3Card3HasShadow;
            set => SetProperty(ref _row3Card3HasShadow, value);
        }

        public string Row3Card3ValueColor
        {
            get => _row3Card3ValueColor;
            set => SetProperty(ref _row3Card3ValueColor, value);
        }

        public string Row3Card3BackgroundColor
        {
            get => _row3Card3BackgroundColor;
            set => SetProperty(ref _row3Card3BackgroundColor, value);
        }

        public string Row3Card3TitleColor
        {
            get => _row3Card3TitleColor;
            set => SetProperty(ref _row3Card3TitleColor, value);
        }

        public string Row4Card1Title
        {
            get => _row4Card1Title;
            set => SetProperty(ref _row4Card1Title, value);
        }

        public string Row4Card1Color
        {
            get => _row4Card1Color;
            set => SetProperty(ref _row4Card1Color, value);
        }

        /// <summary>
        /// Left card of the fourth row: net profit, net returns, sales profit or total expenses,
        /// depending on which totals exist.
        /// </summary>
        public decimal Row4Card1Value
        {
            get => _row4Card1Value;
            set => SetProperty(ref _row4Card1Value, value);
        }

        public string Row4Card1BackgroundColor
        {
            get => _row4Card1BackgroundColor;
            set => SetProperty(ref _row4Card1BackgroundColor, value);
        }

        public string Row4Card1TitleColor
        {
            get => _row4Card1TitleColor;
            set => SetProperty(ref _row4Card1TitleColor, value);
        }

        public string Row4Card1ValueColor
        {
            get => _row4Card1ValueColor;
            set => SetProperty(ref _row4Card1ValueColor, value);
        }

        /// <summary>
        /// Minus, plus or equals, set per layout by ApplySmartDisplayLogic.
        /// </summary>
        public string Row4Operator
        {
            get => _row4Operator;
            set => SetProperty(ref _row4Operator, value);
        }

        public bool Row4ShowCard2
        {
            get => _row4ShowCard2;
            set => SetProperty(ref _row4ShowCard2, value);
        }

        public bool Row4ShowOperator2
        {
            get => _row4ShowOperator2;
            set => SetProperty(ref _row4ShowOperator2, value);
        }

        public bool Row4ShowCard3
        {
            get => _row4ShowCard3;
            set => SetProperty(ref _row4ShowCard3, value);
        }

        /// <summary>
        /// Reads saved settings once at construction; OnSettingsChanged applies the same two fields
        /// afterwards.
        /// </summary>
        private void LoadStatisticsSettings()
        {
            var settings = SettingsService.Load();
            ShowCategoryFilter = settings.Statistics.ShowCategoryFilter;
            CategoriesEnabled = settings.Inventory.ShowCategoriesButton;
        }

        private void OnSettingsChanged(object sender, SettingsChangedEventArgs e)
        {
            ShowCategoryFilter = e.Settings.Statistics.ShowCategoryFilter;
            CategoriesEnabled = e.Settings.Inventory.ShowCategoriesButton;
        }

        /// <summary>
        /// Loads categories on its own DI scope and fills the panel on the UI dispatcher, since
        /// CategoryFilters is bound. A failure is swallowed; HasCategories stays false unless the
        /// fill reached its end, which keeps the filter hidden.
        /// </summary>
        private async Task LoadCategoriesAsync()
        {
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var categoryService = scope.ServiceProvider.GetRequiredService<ICategoryService>();
                var categories = await categoryService.GetAllCategoriesAsync();

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Clearing first makes a repeated call replace the list rather than append to
                    // it.
                    CategoryFilters.Clear();

                    // The all item is selected by default, matching SelectedCategoryId starting as
                    // null.
                    var allItem = new CategoryFilterItem { Id = null, Name = "الكل", IsSelected = true };
                    CategoryFilters.Add(allItem);

                    foreach (var category in categories)
                    {
                        CategoryFilters.Add(new CategoryFilterItem { Id = category.Id, Name = category.Name });
                    }

                    // The fixed entries come after the database categories;
                    // BuildCategorySalesStatistics names the -2 and uncategorized groups with
                    // these same labels.
                    CategoryFilters.Add(new CategoryFilterItem { Id = -2, Name = "كروت شحن" });
                    var noItem = new CategoryFilterItem { Id = NO_CATEGORY_FILTER_ID, Name = "بدون تصنيف" };
                    CategoryFilters.Add(noItem);

                    AllCategoryFilter = allItem;
                    NoCategoryFilter = noItem;
                    FilteredCategoryFilters?.Refresh();
                    // Set even when the database returned no categories, because the fixed items
                    // are always present.
                    HasCategories = true;
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Marks exactly one item selected; a null id selects the all item, since its Id is null
        /// too. Re-selecting the current id changes the marks, but SetProperty skips the re-filter.
        /// </summary>
        private void SelectCategory(int? categoryId)
        {
            foreach (var filter in CategoryFilters)
            {
                filter.IsSelected = filter.Id == categoryId;
            }

            SelectedCategoryId = categoryId;
        }

        /// <summary>Last statistics load failure; cleared by a successful load.</summary>
        internal Exception LastLoadError { get; private set; }
        /// <summary>
        /// Full reload: six independent queries run in parallel off the UI thread, then every
        /// result is written back in one pass after all of them finish. Cancellation comes only
        /// from a newer load resetting the token.
        /// </summary>
        private async Task LoadStatisticsAsync()
        {
            // Resetting before the lock wait cancels an older load even while it is still queued
            // on the lock.
            var cts = ResetLoadCancellation();
            // The indicator also counts queued loads, so it is on while this load waits for the
            // lock.
            BeginLoadingIndicator();
            try
            {
                // A newer load cancels this wait; the lock was then never taken, so only the
                // indicator is undone and nothing is released.
                await _dbLock.WaitAsync(cts);
            }
            catch (OperationCanceledException)
            {
                EndLoadingIndicator();
                return;
            }

            try
            {
                // Dates are captured once so every query uses the same range even if the user
                // edits a date meanwhile.
                var from = FromDate;
                var to = ToDate;

                // Product rows load on their own DI scope and are enriched with current stock.
                var newProductsTask = Task.Run(async () =>
                {
                    // Own scope, so this task's services are not shared with the queries running
                    // beside it.
                    using var scope = App.ServiceProvider.CreateScope();
                    var stats = await scope.ServiceProvider.GetRequiredService<ISalesService>()
                        .GetProductSalesStatisticsAsync(from, to);
                    await EnrichWithStockAsync(stats);    // adds current stock + identity when the product still exists
                    return stats;
                }, cts);

                // The token passed to Task.Run only stops a task that has not started; a query
                // already running goes on to completion.
                var salesHeadTask = Task.Run(() =>
                    _salesService.GetTotalSalesAmountAsync(from, to), cts);
                // The return amount and the return cost run one after the other inside this task.
                var returnsTask = Task.Run(async () =>
                {
                    var netReturns = await _returnService.GetTotalReturnsAmountAsync(from, to);
                    var returnsCost = await _returnService.GetTotalReturnsCostAsync(from, to);
                    return (netReturns, returnsCost);
                }, cts);
                var expensesTask = Task.Run(() =>
                    _expenseService.GetTotalExpensesAmountAsync(from, to), cts);

                // Hour-matrix cells feed the period sales view.
                var cellsTask = Task.Run(() => FetchSalesCellsAsync(from, to), cts);

                // Sales of the previous period, for the trend comparison.
                var trendWindow = PeriodSalesMath.TrendWindow(from, to, PeriodSales.Now());
                // A null window yields null previous sales, which PeriodSales receives as no
                // comparison.
                var previousTask = Task.Run(() => FetchPreviousSalesAsync(trendWindow), cts);

                // If any task faults, the await throws and the generic catch below zeroes every
                // figure; a cancelled task throws OperationCanceledException instead, which ends
                // the load quietly.
                await Task.WhenAll(newProductsTask, salesHeadTask,
                    returnsTask, expensesTask, cellsTask, previousTask);

                // Superseded while querying: returning here still passes through finally,
                // releasing the lock for the newer load.
                if (cts.IsCancellationRequested) return;

                var newProducts = newProductsTask.Result;
                // Cleared only after every query has succeeded.
                LastLoadError = null; // a successful load clears the last error

                // Card totals are derived in StatisticsCardMath.Compute from the sales total,
                // product rows, return amounts and expenses.
                var cards = StatisticsCardMath.Compute(salesHeadTask.Result, newProducts, returnsTask.Result.netReturns,
                    returnsTask.Result.returnsCost, expensesTask.Result);


                var cells = cellsTask.Result;
            var openRange = !from.HasValue || !to.HasValue;    // span is only used when the range is open
            // The span bounds are filled only for an open range. Example: with no dates and cells
            // on days 3 to 9, the print period is days 3 to 9; with both dates set, both bounds
            // are null.
            _reportSpanFrom = openRange && cells.Count > 0 ? cells.Min(c => c.Day) : null;
            _reportSpanTo = openRange && cells.Count > 0 ? cells.Max(c => c.Day) : null;
                TotalSales = cards.TotalSales;
                TotalCost = cards.TotalCost;
                SalesProfit = cards.SalesProfit;
                TotalReturns = cards.TotalReturns;
                TotalReturnsCost = cards.TotalReturnsCost;
                NetReturns = cards.NetReturns;
                NetProfit = cards.NetProfit;
                TotalExpenses = cards.TotalExpenses;
                // Honours the current hide setting instead of always taking the final figure.
                FinalNetProfit = _hideExpenses ? cards.NetProfit : cards.FinalNetProfit;


                // Assigned before the filter and the category rebuild because both read this
                // field; the new reference also makes any pending FillLargestPacksAsync drop its
                // result.
                _allProductSalesStatistics = newProducts;
                ApplySearchFilter();
                BuildCategorySalesStatistics();

                // Layout first, then averages: both read the totals and FinalNetProfit just
                // written.
                ApplySmartDisplayLogic();
                RecalcAverages();
                OnPropertyChanged(nameof(ShowAverageCards));
                OnPropertyChanged(nameof(ShowAvgExpenseCard));
                OnPropertyChanged(nameof(CanShowAverageToggle));
                OnPropertyChanged(nameof(CanShowProductsAverageToggle));

                // Checked again before the period view is fed, so a superseded load does not
                // overwrite it.
                if (!cts.IsCancellationRequested)
                    PeriodSales.Apply(cells, from, to, previousTask.Result);
            }
            catch (OperationCanceledException) { /* superseded by a newer filter change */ }
            catch (Exception ex)
            {
                if (cts.IsCancellationRequested) return; // shutdown/cancel races must not surface as read errors
                // Failure zeroes every card and empties both tables, so figures from the previous
                // range are not shown beside the error.
                TotalSales = 0;
                TotalCost = 0;
                SalesProfit = 0;
                TotalReturns = 0;
                TotalReturnsCost = 0;
                NetReturns = 0;
                NetProfit = 0;
                TotalExpenses = 0;
                FinalNetProfit = 0;
                _allProductSalesStatistics = new List<ProductSalesStatistics>();
                ApplySearchFilter();
                BuildCategorySalesStatistics();

                ApplySmartDisplayLogic();
                // Reads the date properties, not the captured range, and passes no previous sales.
                PeriodSales.Apply(Array.Empty<SalesHourCell>(), FromDate, ToDate, null);
                // Kept for callers until the next successful load clears it.
                LastLoadError = ex;
                Shared.Services.Diagnostics.AppLog.Warn("Statistics", "فشل تحميل المحاسب", ex);
                DialogHelper.SafeShow($"خطأ في تحميل الإحصائيات:{Environment.NewLine}{Environment.NewLine}{ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The lock is released before the indicator ends; both run on every path that took
                // the lock, including the early return and cancellation.
                _dbLock.Release();
                EndLoadingIndicator();
            }
        }

        /// <summary>Sales, cost and return hour-matrix queries, each on its own DI scope,
        /// combined into cells with profit.</summary>
        private static async Task<List<SalesHourCell>> FetchSalesCellsAsync(DateTime? from, DateTime? to)
        {
            // The three matrix queries start at once, each on its own scope through
            // RunInScopeAsync.
            var salesTask = RunInScopeAsync(sp => sp.GetRequiredService<ISalesService>().GetSalesHourMatrixAsync(from, to));
            var costsTask = RunInScopeAsync(sp => sp.GetRequiredService<ISalesService>().GetSalesCostHourMatrixAsync(from, to));
            var returnsTask = RunInScopeAsync(sp => sp.GetRequiredService<IReturnService>().GetReturnsHourMatrixAsync(from, to));
            await Task.WhenAll(salesTask, costsTask, returnsTask);
            // PeriodSalesMath.WithProfit merges the three matrices into cells that carry profit.
            return PeriodSalesMath.WithProfit(salesTask.Result, costsTask.Result, returnsTask.Result);
        }

        /// <summary>Sales total of the previous comparison window; null when there is none.</summary>
        private static async Task<decimal?> FetchPreviousSalesAsync(PeriodTrendWindow? window)
        {
            // No window means no earlier period to compare, so no query runs.
            if (!(window is { } w)) return null;
            using var scope = App.ServiceProvider.CreateScope();
            return await scope.ServiceProvider.GetRequiredService<ISalesService>()
                .GetSalesTotalBetweenAsync(w.PreviousFrom, w.PreviousCut);
        }


        /// <summary>
        /// Chooses the visible card rows and each third card's content from three flags, covering
        /// all eight combinations as seven cases plus an empty layout. Zero or negative totals
        /// count as absent, and hidden expenses count as none, so hiding them turns case 3 into 2,
        /// 5 into 4, 6 into 1 and 7 into the empty layout. A case writes only the cards it shows;
        /// hidden cards keep older values.
        /// </summary>
        private void ApplySmartDisplayLogic()
        {
            bool hasSales = TotalSales > 0;
            bool hasReturns = TotalReturns > 0;
            // Expenses count only when shown, so the layout never displays an expense step that
            // FinalNetProfit left out.
            bool hasExpenses = TotalExpenses > 0 && !_hideExpenses;

            // CASE 1: Only sales, no returns, no expenses
            if (hasSales && !hasReturns && !hasExpenses)
            {
                ShowSalesRow = true;
                ShowReturnsRow = false;
                ShowNetProfitRow = false;
                ShowFinalRow = false;

                // With sales alone the first row is the whole chain, so its third card becomes the
                // highlighted final result.
                Row1Card3Title = "⭐ صافي الربح النهائي";
                Row1Card3Color = "#667eea";
                Row1Card3Value = FinalNetProfit;
                Row1Card3BorderThickness = 0;
                Row1Card3FontSize = 20;
                Row1Card3HasShadow = true;
                Row1Card3BackgroundColor = "#667eea";
                Row1Card3TitleColor = "White";
                // A negative final profit gets its own value color on the highlighted card.
                Row1Card3ValueColor = FinalNetProfit < 0 ? "#fca5a5" : "White";
            }
            // CASE 2: Sales + returns only
            else if (hasSales && hasReturns && !hasExpenses)
            {
                ShowSalesRow = true;
                ShowReturnsRow = true;
                ShowNetProfitRow = true;
                ShowFinalRow = false;

                // Case 2 restores the plain style, since an earlier case 1 may have highlighted
                // this card.
                Row1Card3Title = "ربح المبيعات";
                Row1Card3Color = "#16a085";
                Row1Card3Value = SalesProfit;
                Row1Card3BorderThickness = 2;
                Row1Card3FontSize = 18;
                Row1Card3HasShadow = false;
                Row1Card3ValueColor = "#16a085";
                Row1Card3BackgroundColor = "White";
                Row1Card3TitleColor = "#2c3e50";

                Row2Card3Title = "ربح طائر";
                Row2Card3Color = "#95a5a6";
                Row2Card3Value = NetReturns;
                Row2Card3BorderThickness = 2;
                Row2Card3FontSize = 18;
                Row2Card3HasShadow = false;
                Row2Card3ValueColor = "#95a5a6";
                Row2Card3BackgroundColor = "White";
                Row2Card3TitleColor = "#2c3e50";

                // Returns close the chain here, so the third row ends with the highlighted final
                // result.
                Row3Card3Title = "⭐ صافي الربح النهائي";
                Row3Card3Color = "#667eea";
                Row3Card3Value = FinalNetProfit;
                Row3Card3BorderThickness = 0;
                Row3Card3FontSize = 20;
                Row3Card3HasShadow = true;
                Row3Card3BackgroundColor = "#667eea";
                Row3Card3TitleColor = "White";
                Row3Card3ValueColor = FinalNetProfit < 0 ? "#fca5a5" : "White";
            }
            // CASE 3: All three (sales, returns, expenses)
            else if (hasSales && hasReturns && hasExpenses)
            {
                ShowSalesRow = true;
                ShowReturnsRow = true;
                ShowNetProfitRow = true;
                ShowFinalRow = true;

                Row1Card3Title = "ربح المبيعات";
                Row1Card3Color = "#16a085";
                Row1Card3Value = SalesProfit;
                Row1Card3BorderThickness = 2;
                Row1Card3FontSize = 18;
                Row1Card3HasShadow = false;
                Row1Card3ValueColor = "#16a085";
                Row1Card3BackgroundColor = "White";
                Row1Card3TitleColor = "#2c3e50";

                Row2Card3Title = "ربح طائر";
                Row2Card3Color = "#95a5a6";
                Row2Card3Value = NetReturns;
                Row2Card3BorderThickness = 2;
                Row2Card3FontSize = 18;
                Row2Card3HasShadow = false;
                Row2Card3ValueColor = "#95a5a6";
                Row2Card3BackgroundColor = "White";
                Row2Card3TitleColor = "#2c3e50";

                // In case 3 the third row shows net profit plainly, and the fourth row carries the
                // expense step and the final result.
                Row3Card3Title = "صافي الربح";
                Row3Card3Color = "#6366f1";
                Row3Card3Value = NetProfit;
                Row3Card3BorderThickness = 2;
                Row3Card3FontSize = 18;
                Row3Card3HasShadow = false;
                Row3Card3ValueColor = "#6366f1";
                Row3Card3BackgroundColor = "White";
                Row3Card3TitleColor = "#2c3e50";

                // Row 4: صافي الربح - المصروفات = الربح النهائي
                Row4Card1Title = "صافي الربح";
                Row4Card1Color = "#6366f1";
                Row4Card1Value = NetProfit;
                Row4Card1BackgroundColor = "White";
                Row4Card1TitleColor = "#2c3e50";
                Row4Card1ValueColor = "#6366f1";

                Row4Operator = "-";  // ✅ "-" only

                Row4ShowCard2 = true;  // ✅ Show expenses
                Row4ShowOperator2 = true;    // ✅ Show the second operator
                Row4ShowCard3 = true;          // ✅ Show final result

                // The final card of the fourth row is colored by sign.
                FinalNetProfitValueColor = FinalNetProfit < 0 ? "#e74c3c" : "#667eea";
            }
            // CASE 4: Only returns, no sales, no expenses
            else if (!hasSales && hasReturns && !hasExpenses)
            {
                // Row 1: hidden (no sales)
                ShowSalesRow = false;

                // Row 2: ends with the final result
                ShowReturnsRow = true;

                // Row 3: hidden
                ShowNetProfitRow = false;

                // Row 4: hidden
                ShowFinalRow = false;
                // Returns alone: the returns row's third card becomes the final result.
                Row2Card3Title = "⭐ صافي الربح النهائي";
                Row2Card3Color = "#667eea";
                Row2Card3Value = FinalNetProfit;
                Row2Card3BorderThickness = 0;
                Row2Card3FontSize = 20;
                Row2Card3HasShadow = true;
                Row2Card3BackgroundColor = "#667eea";
                Row2Card3TitleColor = "White";
                Row2Card3ValueColor = FinalNetProfit < 0 ? "#fca5a5" : "White";
            }
            // CASE 5: Only returns + expenses
            else if (!hasSales && hasReturns && hasExpenses)
            {
                // Row 1: hidden
                ShowSalesRow = false;

                // Row 2: ربح طائر (light gray, normal border)
                ShowReturnsRow = true;

                // Row 3: hidden
                ShowNetProfitRow = false;

                // Row 4: ربح طائر + المصروفات
                ShowFinalRow = true;
                // Case 5 shows net returns plainly in the returns row and repeats them in the
                // fourth row beside the expenses.
                Row2Card3Title = "ربح طائر";
                Row2Card3Color = "#95a5a6";
                Row2Card3Value = NetReturns;
                Row2Card3BorderThickness = 2;
                Row2Card3FontSize = 18;
                Row2Card3HasShadow = false;
                Row2Card3ValueColor = "#95a5a6";
                Row2Card3BackgroundColor = "White";
                Row2Card3TitleColor = "#2c3e50";

                // Special calculation for Row 4
                Row4Card1Title = "ربح طائر";
                Row4Card1Color = "#95a5a6";
                Row4Card1Value = NetReturns;
                Row4Card1BackgroundColor = "White";
                Row4Card1TitleColor = "#2c3e50";
                Row4Card1ValueColor = "#95a5a6";

                // Plus operator, no second operator and no final card, so the fourth row pairs net
                // returns with expenses only.
                Row4Operator = "+";  // ✅ Only "+" (Returns + Expenses pattern)

                Row4ShowCard2 = true;  // ✅ Show expenses (gives it a partner)
                Row4ShowOperator2 = false;   // ✅ No second operator
                Row4ShowCard3 = false;          // ✅ No final result (Expenses acts as partner)
            }
            // CASE 6: Sales + expenses (no returns)
            else if (hasSales && !hasReturns && hasExpenses)
            {
                ShowSalesRow = true;
                ShowReturnsRow = false;
                ShowNetProfitRow = false;
                ShowFinalRow = true;

                // Sales profit feeds the fourth row directly, since there are no returns to net
                // out.
                Row1Card3Title = "ربح المبيعات";
                Row1Card3Color = "#16a085";
                Row1Card3Value = SalesProfit;
                Row1Card3BorderThickness = 2;
                Row1Card3FontSize = 18;
                Row1Card3HasShadow = false;
                Row1Card3ValueColor = "#16a085";
                Row1Card3BackgroundColor = "White";
                Row1Card3TitleColor = "#2c3e50";

                // Special calculation for Row 4
                Row4Card1Title = "ربح المبيعات";
                Row4Card1Color = "#16a085";
                Row4Card1Value = SalesProfit;
                Row4Card1BackgroundColor = "White";
                Row4Card1TitleColor = "#2c3e50";
                Row4Card1ValueColor = "#16a085";

                Row4Operator = "-";  // ✅ "-" only

                Row4ShowCard2 = true;  // ✅ Show expenses
                Row4ShowOperator2 = true;    // ✅ Show the second operator
                Row4ShowCard3 = true;          // ✅ Show final result
                FinalNetProfitValueColor = FinalNetProfit < 0 ? "#e74c3c" : "#667eea";
            }
            // CASE 7: Only expenses (no sales, no returns)
            else if (!hasSales && !hasReturns && hasExpenses)
            {
                // Row 1: hidden
                ShowSalesRow = false;

                // Row 2: hidden
                ShowReturnsRow = false;

                // Row 3: hidden
                ShowNetProfitRow = false;

                // Row 4: Expenses + Final Result
                ShowFinalRow = true;
                // Expenses alone: the fourth row shows the expense card, an equals sign and the
                // final result.
                Row4Card1Title = "المصروفات";
                Row4Card1Color = "#f39c12";
                Row4Card1Value = TotalExpenses;
                Row4Card1BackgroundColor = "#f39c12";      // Orange background
                Row4Card1TitleColor = "White";
                Row4Card1ValueColor = "White";

                Row4Operator = "=";              // Special "=" operator

                Row4ShowCard2 = false;           // No second card
                Row4ShowOperator2 = false;                // No second operator
                Row4ShowCard3 = true;                     // Show final result
                FinalNetProfitValueColor = FinalNetProfit < 0 ? "#e74c3c" : "#667eea";
            }
            else
            {
                // Empty data - hide everything
                ShowSalesRow = false;
                // Nothing to show; card values are left as they were since every row is hidden.
                ShowReturnsRow = false;
                ShowNetProfitRow = false;
                ShowFinalRow = false;
            }
        }






        /// <summary>
        /// Reloads only the product and category tables for the current dates, leaving the cards
        /// and the period view alone. It waits for the lock without a token and touches neither the
        /// loading indicator nor the load cancellation.
        /// </summary>
        internal async Task LoadProductSalesStatisticsAsync()
        {
            await _dbLock.WaitAsync();
            try
            {
                await LoadProductSalesStatisticsInternalAsync();
            }
            finally
            {
                _dbLock.Release();
            }
        }

        /// <summary>
        /// Same product query and stock enrichment as the full load; it expects the caller to hold
        /// the lock.
        /// </summary>
        private async Task LoadProductSalesStatisticsInternalAsync()
        {
            try
            {
                var from = FromDate;
                var to = ToDate;

                // Loads on its own DI scope, like the product rows in LoadStatisticsAsync.
                var stats = await Task.Run(async () =>
                {
                    using var scope = App.ServiceProvider.CreateScope();
                    var s = await scope.ServiceProvider.GetRequiredService<ISalesService>()
                        .GetProductSalesStatisticsAsync(from, to);
                    await EnrichWithStockAsync(s);    // adds current stock + identity when the product still exists
                    return s;
                });

                // A new list reference, so FillLargestPacksAsync results for the old rows are
                // discarded.
                _allProductSalesStatistics = stats;
                ApplySearchFilter();
                BuildCategorySalesStatistics();
            }
            catch (Exception ex)
            {
                // Failures are logged and shown but leave LastLoadError and the current rows
                // unchanged.
                Shared.Services.Diagnostics.AppLog.Warn("Statistics", "فشل إعادة تحميل حساب المنتجات", ex);
                DialogHelper.SafeShow($"خطأ في تحميل حساب المنتجات:{Environment.NewLine}{Environment.NewLine}{ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Created on first read and cached, unlike the print and sort commands.
        /// </summary>
        public ICommand ShowGroupedBarcodesCommand
            => _showGroupedBarcodesCommand ??= new RelayCommand(async param =>
            {
                // A parameter that is not a product row becomes null and opens nothing.
                await OpenProductBarcodesAsync(param as ProductSalesStatistics);
            });

        /// <summary>
        /// Opens the grouped-product barcode dialog for a catalog row.
        /// Falls back to a single-barcode dialog when the product is not found or the lookup fails.
        /// </summary>
        private static async Task OpenProductBarcodesAsync(ProductSalesStatistics row)
        {
            // Rows without a barcode cannot be looked up, so no dialog opens.
            if (row == null || string.IsNullOrWhiteSpace(row.Barcode)) return;

            Product product = null;
            List<ProductVariant> variants = null;
            // Variants are fetched only when the product was found; a lookup failure leaves both
            // null.
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var productService = scope.ServiceProvider.GetRequiredService<IProductService>();
                product = await productService.GetProductByBarcodeAsync(row.Barcode);
                if (product != null)
                    variants = await productService.GetProductVariantsAsync(product.Id);
            }
            catch { /* dialog degrades gracefully to single-barcode mode */ }

            // The dialog is built and shown on the UI dispatcher; ShowDialog blocks until it
            // closes.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // A found product gets the grouped dialog with its variants; otherwise a
                    // single-barcode dialog is built from the row's name, barcode and sale price.
                    var dialog = product != null
                        ? new Screens.Inventory.Dialogs.ProductBarcodesDialog(product, variants)
                        : new Screens.Inventory.Dialogs.ProductBarcodesDialog(
                            row.ProductName, row.Barcode, row.SalePrice, null);
                    // Owning the dialog to the main window keeps it above that window.
                    dialog.Owner = Application.Current.MainWindow;
                    dialog.ShowDialog();
                }
                catch { }
            });
        }

        /// <summary>
        /// Opens the same dialog as ShowGroupedBarcodesCommand.
        /// </summary>
        public ICommand ShowBarcodeLabelCommand
            => _showBarcodeLabelCommand ??= new RelayCommand(async param =>
            {
                await OpenProductBarcodesAsync(param as ProductSalesStatistics);
            });

        /// <summary>
        /// Adds current stock + identity to catalog rows from one active stock snapshot,
        /// matching the primary barcode first, then the AllBarcodes aliases.
        /// </summary>
        private static async Task EnrichWithStockAsync(List<ProductSalesStatistics> rows)
        {
            // Null or empty input is left untouched.
            if (rows == null || rows.Count == 0) return;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var productService = scope.ServiceProvider.GetRequiredService<IProductService>();
                // One snapshot serves all rows instead of a lookup per row.
                var snapshot = await productService.GetActiveStockSnapshotAsync();
                // Barcodes match case-insensitively; when two products share a barcode, the later
                // one in the snapshot wins.
                var byBarcode = new Dictionary<string, (int Id, bool IsGrouped, double Stock)>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in snapshot)
                {
                    if (!string.IsNullOrWhiteSpace(p.Barcode))
                        byBarcode[p.Barcode] = (p.Id, p.HasVariants, p.TotalStock);
                }

                foreach (var row in rows)
                {
                    (int Id, bool IsGrouped, double Stock) hit = default;
                    // The primary barcode is tried first; aliases are tried only when it misses,
                    // and the first matching alias wins.
                    var found = !string.IsNullOrWhiteSpace(row.Barcode)
                        && byBarcode.TryGetValue(row.Barcode, out hit);
                    if (!found && row.AllBarcodes != null)
                    {
                        foreach (var alias in row.AllBarcodes)
                        {
                            if (!string.IsNullOrWhiteSpace(alias) && byBarcode.TryGetValue(alias, out hit))
                            {
                                found = true;
                                break;
                            }
                        }
                    }
                    // Unmatched rows keep whatever identity and stock fields they came with.
                    if (found)
                    {
                        row.HasCatalogProduct = true;
                        row.ProductId = hit.Id;
                        row.IsGrouped = hit.IsGrouped;
                        row.CurrentStock = hit.Stock;
                    }
                }
                // Pack sizes are applied inside the try, so a failure here or above stops
                // enrichment without failing the load.
                await StatisticsPackFill.ApplyAsync(rows);   // box view: current packs
            }
            catch { }
        }

        /// <summary>
        /// Re-runs the product pipeline without reloading.
        /// </summary>
        public void RefreshSalesStatistics()
        {
            // Respect current search/filter state when refreshing.
            ApplySearchFilter();
        }

        // ----------------------------------------------------------------------
        // Helpers: search, sorting, categories
        // ----------------------------------------------------------------------
        private void ApplySearchFilter()
        {
            // Pipeline: category filter, then search, then sort, then optional per-day averaging,
            // then the bound collection's contents are replaced. An exception skips the update and
            // the notifications.
            try
            {
                IEnumerable<ProductSalesStatistics> query = _allProductSalesStatistics.AsEnumerable();

                if (SelectedCategoryId.HasValue)
                {
                    // NO_CATEGORY_FILTER_ID picks rows whose CategoryId is null; any other id,
                    // including -2, must equal CategoryId.
                    if (SelectedCategoryId.Value == NO_CATEGORY_FILTER_ID)
                    {
                        query = query.Where(p => !p.CategoryId.HasValue);
                    }
                    else
                    {
                        query = query.Where(p => p.CategoryId == SelectedCategoryId.Value);
                    }
                }

                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    // The query is parsed once and matched per row against its aliases, or against
                    // the primary barcode when it has none, and against its name.
                    var q = SmartSearch.Parse(SearchText);
                    query = query.Where(p => SmartSearch.Matches(q,
                        p.AllBarcodes.Length != 0 ? p.AllBarcodes : new[] { p.Barcode },
                        new[] { p.ProductName }));
                }

                // Apply sorting based on selected mode
                query = _selectedSortMode switch
                {
                    0 => query.OrderByDescending(p => p.TotalProfit),        // أفضل مكسب
                    1 => query.OrderByDescending(p => p.ProfitPercentage),  // أعلى نسبة
                    2 => query.OrderByDescending(p => p.QuantitySold),      // أكثر كمية
                    3 => query.OrderByDescending(p => p.PurchasePrice),     // أعلى سعر شراء
                    4 => query.OrderByDescending(p => p.SalePrice),         // أعلى سعر بيع
                    _ => query.OrderByDescending(p => p.TotalProfit)
                };

                // Materialized before averaging, so the day divisor applies to rows already
                // filtered and sorted; OrderByDescending keeps the source order among ties.
                var filtered = query.ToList();
                if (_isProductsAverageMode && DaysCount > 1)
                {
                    // Each visible row goes through ProductStatisticsAverage.PerDay with DaysCount
                    // as the divisor.
                    decimal divisor = DaysCount;
                    filtered = filtered.Select(p => ProductStatisticsAverage.PerDay(p, divisor)).ToList();
                }

                // Contents are replaced in place, so the bound collection instance stays the same.
                ProductSalesStatistics.Clear();
                foreach (var item in filtered)
                {
                    ProductSalesStatistics.Add(item);
                }

                // Footer totals and per-day labels are computed properties, so each is raised
                // after the rows change.
                OnPropertyChanged(nameof(TotalProductsSold));
                OnPropertyChanged(nameof(TotalQuantitiesSold));
                OnPropertyChanged(nameof(TotalQuantitiesSoldBoxText));
                OnPropertyChanged(nameof(TotalSalesAmount));
                OnPropertyChanged(nameof(TotalCostAmount));
                OnPropertyChanged(nameof(TotalProfitAmount));
                OnPropertyChanged(nameof(ProfitPercentage));
                OnPropertyChanged(nameof(QuantityColumnHeader));
                OnPropertyChanged(nameof(TotalProfitColumnHeader));
                OnPropertyChanged(nameof(QuantityFooterLabel));
                OnPropertyChanged(nameof(SalesFooterLabel));
                OnPropertyChanged(nameof(CostFooterLabel));
                OnPropertyChanged(nameof(ProfitFooterLabel));
            }
            catch (Exception)
            {
            }
        }


        private void ClearSearch()
        {
            SearchText = string.Empty;
        }

        /// <summary>
        /// Groups the full loaded list, so the category table ignores product search and category
        /// filter. A null CategoryId is keyed as -1, the same value as NO_CATEGORY_FILTER_ID. Names
        /// come from the fixed labels for -1 and -2, else from CategoryFilters, else from a label
        /// built from the id.
        /// </summary>
        private void BuildCategorySalesStatistics()
        {
            try
            {
                // Treat null CategoryId (no category) as Id = -1 with name "بدون تصنيف"
                var grouped = _allProductSalesStatistics
                    .GroupBy(p => p.CategoryId ?? NO_CATEGORY_FILTER_ID)
                    .Select(g => new CategorySalesStatistics
                    {
                        CategoryId = g.Key,
                        CategoryName = g.Key == NO_CATEGORY_FILTER_ID
                            ? "بدون تصنيف"
                            : g.Key == -2
                                ? "كروت شحن"
                                : CategoryFilters.FirstOrDefault(c => c.Id == g.Key)?.Name ?? $"تصنيف {g.Key}",
                        QuantitySold = g.Sum(p => p.QuantitySold),
                        SoldBoxes = PackQuantity.Sum(g.Select(p => (p.QuantitySold, p.PackUnits))).boxes,
                        SoldRestPieces = PackQuantity.Sum(g.Select(p => (p.QuantitySold, p.PackUnits))).pieces,
                        TotalPurchasePrice = g.Sum(p => p.TotalCost),
                        TotalSalePrice = g.Sum(p => p.TotalSales),
                        TotalDiscountShare = g.Sum(p => p.TotalDiscountShare)
                    });

                // grouped is lazy, so the grouping runs once, inside the ToList of the chosen
                // sort.
                var categoryStats = _selectedCategorySortMode switch
                {
                    0 => grouped.OrderByDescending(c => c.TotalProfit).ToList(),        // أفضل مكسب
                    1 => grouped.OrderByDescending(c => c.ProfitPercentage).ToList(),  // أعلى نسبة
                    2 => grouped.OrderByDescending(c => c.QuantitySold).ToList(),      // أكثر كمية
                    3 => grouped.OrderByDescending(c => c.TotalPurchasePrice).ToList(),  // أعلى تكلفة
                    4 => grouped.OrderByDescending(c => c.NetSalePrice).ToList(),    // أعلى مبيعات (بعد الخصم)
                    _ => grouped.OrderByDescending(c => c.TotalProfit).ToList()
                };

                // Contents are replaced in place, as in ApplySearchFilter.
                CategorySalesStatistics.Clear();
                foreach (var cat in categoryStats)
                {
                    CategorySalesStatistics.Add(cat);
                }

                // Category totals are announced again after the rebuild, including the box total
                // that pack changes affect.
                OnPropertyChanged(nameof(TotalCategoriesCount));
                OnPropertyChanged(nameof(CatTotalQuantity));
                OnPropertyChanged(nameof(CatTotalQuantityBoxText));
                OnPropertyChanged(nameof(CatTotalPurchase));
                OnPropertyChanged(nameof(CatTotalSale));
                OnPropertyChanged(nameof(CatTotalProfit));
                OnPropertyChanged(nameof(CatProfitPercentage));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Rebuilds from the current rows without reloading.
        /// </summary>
        public void RefreshCategoryStatistics()
        {
            BuildCategorySalesStatistics();
        }


        // ------------------------------------------------------------------
        // SCOPED SERVICE CALLS
        // ------------------------------------------------------------------
        // Runs the work against the services of its own short-lived DI scope,
        // disposing the scope once the work has completed.
        internal static async Task<T> RunInScopeAsync<T>(Func<IServiceProvider, Task<T>> work)
        {
            // The await inside the using keeps the scope alive until the work's task completes;
            // returning the task unawaited would dispose the scope while the work still ran.
            using var scope = App.ServiceProvider.CreateScope();
            return await work(scope.ServiceProvider);
        }
}
