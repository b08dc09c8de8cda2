/*
 * Drives the inventory product grid. Every reload path (typing, category change, screen entry,
 * data-change events, bulk edits) ends in SearchProductsAsync, or in
 * ReloadPurchaseInvoiceProductsAsync while an invoice filter is set. Both attach packaging and
 * barcode counts and the cached pulse snapshot, then pass the rows to FillProducts, the only step
 * here that rebuilds Products through the column filter. Three lists stay in step: _unfiltered
 * (last scan), _baseView (sorted rows before the column filter) and Products (what is shown), and
 * in-place edits and deletions patch all three. Generation counters, not cancellation, decide
 * which overlapping reload or count request may publish.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Base;
using pos_app.Shared.Events;
using pos_app.Models;
using pos_app.Shared.Services;
using pos_app.Screens.Inventory.Dialogs;
using pos_app.Shared.Helpers;
using pos_app.Shared.Helpers.Printing;

namespace pos_app.Screens.Inventory.ViewModels
{
    /// <summary>
    /// ViewModel جدول المنتجات في شاشة المخزن
    /// </summary>
    public class InventoryProductTableViewModel : BaseViewModel
    {
        /// <summary>
        /// Rows the grid actually shows, after the column filter. FillProducts clears and refills
        /// it, TryRefreshRowInPlaceAsync swaps single items, and RemoveProductEverywhere deletes
        /// items.
        /// </summary>
        private ObservableCollection<Product> _products;
        private bool _isLoading = false;
        private bool _isAllSelected = false;
        /// <summary>
        /// Set only while UpdateIsAllSelectedState recomputes the header checkbox from the rows.
        /// Without it, unticking one row would make All() false, and the IsAllSelected setter would
        /// then untick every other row too.
        /// </summary>
        private bool _isUpdatingAllSelected = false;

        // UI columns visibility flags (bound from Settings)
        private bool _showEditProductButton = true;
        private bool _showDeleteProductButton = true;
        private bool _showPrintButton = true;

        // The quantity column widens while quantities are shown in boxes.
        public double QuantityColumnWidth => PackQuantityMode.On ? BoxQuantityWidth : PieceQuantityWidth;
        public const double PieceQuantityWidth = 68;
        public const double BoxQuantityWidth = 92;
        private bool _showQuantityColumn = true;
        private bool _showPurchasePriceColumn = true;
        private bool _showProfitColumn = true;
        private bool _showQuickMenuColumn = true;
        private bool _showCheckboxColumn = true;
        private bool _showBarcodeColumn = true;
        private bool _showPackagingColumn = true;
        /// <summary>
        /// Holds the trimmed text of the last non-blank search. SearchProductsAsync clears it when
        /// the unfiltered full list is loaded.
        /// </summary>
        private string _lastSearchText = string.Empty;
        private DateTime _lastSearchTime = DateTime.MinValue;
        private const int SearchDebounceDurationMs = 1500;
        // While false (screen hidden), data changes only invalidate the pulse;
        // the grid is not reloaded.
        public static volatile bool IsScreenVisible = true;

        // ==================== Properties ====================

        public ObservableCollection<Product> Products
        {
            get => _products;
            set => SetProperty(ref _products, value);
        }
        // Live search text and category used by every reload of the grid.
        private string _currentSearchText = string.Empty;
        private int? _currentCategoryId;
        /// <summary>
        /// Each keystroke cancels the previous token and installs a new one, so only the newest 140
        /// ms wait in OnSearchTextChanged reaches the query.
        /// </summary>
        private CancellationTokenSource? _typingCts;
        // Column-header filters (Excel convention) — one instance for the whole
        // sheet, owned here so every code path that feeds the grid can apply it
        // through FillProducts. Search / category / shortage apply upstream.
        public ColumnFiltersViewModel ColumnFilters { get; }
        // Box/piece switch affects the quantity column → recompute that column.
        private void HookBoxView()
        {
            PackQuantityMode.Instance.PropertyChanged += OnBoxViewChanged;
        }

        /// <summary>
        /// Raises the width notification for any property change on the shared mode object. Rows
        /// are filled only when box mode is on: largest packs for all products (a null id set) are
        /// fetched on the thread pool and applied to a snapshot of the displayed rows. Failures are
        /// only logged, because this is an async void event handler.
        /// </summary>
        private async void OnBoxViewChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(QuantityColumnWidth));
            if (!PackQuantityMode.On) return;

            try
            {
                // ToList copies the current row references, so a rebuild of Products during the
                // await cannot break the later apply.
                var rows = Products?.ToList();
                if (rows == null || rows.Count == 0 || App.ServiceProvider == null) return;
                // Because of `using var`, the scope stays open until the method ends, which is
                // after the background query has finished with the service.
                using var scope = App.ServiceProvider.CreateScope();
                var map = await System.Threading.Tasks.Task.Run(() =>
                    scope.ServiceProvider.GetRequiredService<IProductService>()
                        .GetLargestPacksAsync(null));
                LargestPackFill.Apply(rows, map);
            }
            catch (Exception ex) { Debug.WriteLine(ex.Message); }
        }

        /// <summary>
        /// Set to true only by the search path of SearchProductsAsync and reset in its finally
        /// block. The purchase-invoice branch returns before it is ever set.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public bool IsAllSelected
        {
            get => _isAllSelected;
            set
            {
                // The rows are pushed only when the value actually changed and the change came
                // from the user or a command, not from the recompute in UpdateIsAllSelectedState.
                if (SetProperty(ref _isAllSelected, value) && !_isUpdatingAllSelected)
                {
                    UpdateAllProductsSelection(value);
                }
            }
        }

        // Commands
        public ICommand RefreshCommand { get; }
        /// <summary>
        /// Every row command takes the row as its parameter. `as Product` turns any other parameter
        /// into null, and each handler returns early on null.
        /// </summary>
        public ICommand EditCommand { get; }
        public ICommand ToggleQuickMenuCommand { get; }
        public ICommand ToggleSelectAllCommand { get; }
        public ICommand BulkEditProfitCommand { get; }
        public ICommand ShowGroupedBarcodesCommand { get; }
        public ICommand DeleteProductCommand { get; }
        public ICommand PrintLabelCommand { get; }
        public ICommand ShowBarcodeLabelCommand { get; }
        public ICommand OpenPackagingCommand { get; }
        public ICommand ToggleShortageCommand { get; }

        // Visibility flags for toolbar buttons
        public bool ShowEditProductButton
        {
            get => _showEditProductButton;
            set => SetProperty(ref _showEditProductButton, value);
        }

        public bool ShowDeleteProductButton
        {
            get => _showDeleteProductButton;
            set => SetProperty(ref _showDeleteProductButton, value);
        }

        public bool ShowPrintButton
        {
            get => _showPrintButton;
            set => SetProperty(ref _showPrintButton, value);
        }

        public bool ShowQuantityColumn
        {
            get => _showQuantityColumn;
            set => SetProperty(ref _showQuantityColumn, value);
        }

        public bool ShowPurchasePriceColumn
        {
            get => _showPurchasePriceColumn;
            set => SetProperty(ref _showPurchasePriceColumn, value);
        }

        public bool ShowProfitColumn
        {
            get => _showProfitColumn;
            set => SetProperty(ref _showProfitColumn, value);
        }

        public bool ShowQuickMenuColumn
        {
            get => _showQuickMenuColumn;
            set => SetProperty(ref _showQuickMenuColumn, value);
        }

        public bool ShowCheckboxColumn
        {
            get => _showCheckboxColumn;
            set => SetProperty(ref _showCheckboxColumn, value);
        }

        public bool ShowBarcodeColumn
        {
            get => _showBarcodeColumn;
            set => SetProperty(ref _showBarcodeColumn, value);
        }

        /// <summary>
        /// This flag follows the EnablePackaging setting, not a Show…Column setting like its
        /// neighbours: turning packaging off in settings hides the column.
        /// </summary>
        public bool ShowPackagingColumn
        {
            get => _showPackagingColumn;
            set => SetProperty(ref _showPackagingColumn, value);
        }

        /// <summary>
        /// When non-empty, every reload replaces the search with
        /// ReloadPurchaseInvoiceProductsAsync, and TryRefreshRowInPlaceAsync declines to patch
        /// rows. Category changes and screen entry set it back to null.
        /// </summary>
        private List<int>? _purchaseInvoiceProductIds;

        // Coalesces a burst of change events (the editor's save fires the global
        // data-changed, the products-changed AND the price-updated event ~30ms
        // apart). Without this, each one rebuilds the list.
        private int _reloadRequestGen;

        /// <summary>
        /// Each call takes a new generation, waits 50 ms and reloads only if no later call has
        /// arrived. For example, three events arrive at 0, 30 and 60 ms with generations 1, 2 and
        /// 3. Call 1 wakes at 50 ms and sees 2, call 2 wakes at 80 ms and sees 3, and only call 3
        /// reloads, at 110 ms, using the search text and category current at that moment.
        /// </summary>
        private async void ScheduleReload()
        {
            var gen = Interlocked.Increment(ref _reloadRequestGen);
            try { await Task.Delay(50); } catch { }
            if (gen != Volatile.Read(ref _reloadRequestGen)) return;
            await SearchProductsAsync(_currentSearchText, _currentCategoryId);
        }

        /// <summary>
        /// The snapshot is dropped even while the screen is hidden. The next visible reload then
        /// has to fetch fresh pulse and shortages instead of reusing a cache up to 60 s old.
        /// </summary>
        private void OnDataChanged()
        {
            InvalidatePulse();
            if (!IsScreenVisible) return;
            ScheduleReload();
        }

        /// <summary>
        /// Clearing _unfiltered makes the sort and filter handlers, which use it only when it is
        /// non-empty, fall back to _baseView until the coalesced reload publishes a new scan.
        /// </summary>
        private void OnScreenEntered(object? sender, EventArgs e)
        {
            // Fresh view: drop any purchase-invoice filter and reset search text
            // and category so the page opens unfiltered.
            _purchaseInvoiceProductIds = null;
            _currentSearchText = string.Empty;
            _currentCategoryId = null;

            _unfiltered = new List<Product>();
            ScheduleReload();
        }

        #region Constructor

        /// <summary>
        /// The order matters. ColumnFilters exists before anything can call FillProducts. The
        /// selection subscription is set up before the initial load, so rows added by that first
        /// fill already get their IsSelected handler. The first load is fire-and-forget, and its
        /// errors surface through SearchProductsAsync's own error dialog.
        /// </summary>
        public InventoryProductTableViewModel()
        {
            _products = new ObservableCollection<Product>();

            ColumnFilters = new ColumnFiltersViewModel();
            // Any column-header filter change goes through OnColumnFiltersChanged, which either
            // re-filters or re-sorts.
            ColumnFilters.Changed += (_, _) => OnColumnFiltersChanged();

            // Initialize commands
            RefreshCommand = new RelayCommand(async () => await LoadProductsAsync());
            EditCommand = new RelayCommand(param => EditProduct(param as Product));
            ToggleQuickMenuCommand = new RelayCommand(async param => await ToggleQuickMenuAsync(param as Product));
            ToggleSelectAllCommand = new RelayCommand(() => ToggleSelectAll());
            BulkEditProfitCommand = new RelayCommand(async () => await BulkEditProfitAsync(), () => CanBulkEditProfit());
            ShowGroupedBarcodesCommand = new RelayCommand(async param => await ShowGroupedBarcodesAsync(param as Product));
            DeleteProductCommand = new RelayCommand(async param => await DeleteProductAsync(param as Product));
            ToggleShortageCommand = new RelayCommand(async param => await ToggleShortageAsync(param as Product));
            PrintLabelCommand = new RelayCommand(param => PrintProductLabel(param as Product));
            ShowBarcodeLabelCommand = new RelayCommand(param => ShowBarcodeLabel(param as Product));
            OpenPackagingCommand = new RelayCommand(async param => await OpenPackagingAsync(param as Product));

            // Load visibility flags from settings
            var settings = SettingsService.Load();
            // The same ten fields are read again in OnSettingsChanged. A new visibility flag has
            // to be added to both places.
            ShowEditProductButton = settings.Inventory.ShowEditProductButton;
            ShowDeleteProductButton = settings.Inventory.ShowDeleteProductButton;
            ShowPrintButton = settings.Inventory.ShowPrintButton;
            ShowQuantityColumn = settings.Inventory.ShowQuantityColumn;
            ShowPurchasePriceColumn = settings.Inventory.ShowPurchasePriceColumn;
            ShowProfitColumn = settings.Inventory.ShowProfitColumn;
            ShowQuickMenuColumn = settings.Inventory.ShowQuickMenuColumn;
            ShowCheckboxColumn = settings.Inventory.ShowCheckboxColumn;
            ShowBarcodeColumn = settings.Inventory.ShowBarcodeColumn;
            ShowPackagingColumn = settings.Inventory.EnablePackaging;

            // Subscribe to events
            InventoryEvents.ProductsChanged += OnProductsChanged;
            InventoryEvents.ScreenEntered += OnScreenEntered;
            InventoryEvents.SearchTextChanged += OnSearchTextChanged;
            InventoryEvents.BulkEditProfitRequested += OnBulkEditProfitRequested;
            InventoryEvents.CategoryFilterChanged += OnCategoryFilterChanged;
            InventoryEvents.GetSelectedProductsRequested += OnGetSelectedProductsRequested;
            InventoryEvents.AssignCategoryRequested += OnAssignCategoryRequested;
            InventoryEvents.PurchaseInvoiceProductsRequested += OnPurchaseInvoiceProductsRequested;
            InventoryEvents.SortModeChanged += OnSortModeChanged;
            InventoryEvents.StatusChipClicked += OnStatusChipClicked;
            // Sales and returns change stock and pulse figures. Both go through OnDataChanged:
            // invalidate the snapshot, then a coalesced reload when the screen is visible.
            SalesEvents.SaleCompleted += OnSaleCompleted;
            ReturnEvents.ReturnCompleted += OnReturnCompleted;
            SettingsEvents.SettingsChanged += OnSettingsChanged;
            HookBoxView();

            // React to any selection change coming from the grid (checkbox) or the
            // toolbar (Select All) so the selected counter updates in all cases.
            SubscribeToProductSelectionChanges();

            // Initial load
            _ = LoadProductsAsync();
        }

        /// <summary>
        /// Two kinds of notification arrive here. A ProductsChangedEventArgs naming one edited
        /// product, while the screen is visible, leads to a targeted refresh. MarkPulseStale keeps
        /// the old snapshot usable for that row but makes PulseIsFresh false, so a background
        /// refresh follows. Any other event, or any event while the screen is hidden, drops the
        /// snapshot and schedules a full reload.
        /// </summary>
        private async void OnProductsChanged(object? sender, EventArgs e)
        {
            // A single-product save must not rebuild the whole collection — that
            // would scroll the view up to the top. Targeted refresh seeks just
            // that row and keeps the scroll.
            if (e is ProductsChangedEventArgs single && IsScreenVisible)
            {
                MarkPulseStale();
                await RefreshAfterBarcodeChangeAsync(single.EditedProductId);
                return;
            }

            OnDataChanged();
        }

        /// <summary>
        /// نحدّث صفّاً واحداً في مكانه — لا نُعيد بناء القائمة كلّها.
        /// الرجوع للبناء الكامل عند أوّل علامة شكّ.
        /// </summary>
        private async Task<bool> TryRefreshRowInPlaceAsync(int productId)
        {
            // Returns true when the row was swapped or removed, and false to ask the caller for a
            // full rebuild. False covers purchase-invoice mode, a row that is not on the grid, a
            // fresh copy that no longer fits the current search, category or status filter, and
            // any exception.
            try
            {
                // Invoice mode keeps rows in invoice-line order and filters them its own way, so a
                // single-row patch could not reproduce that view.
                if (_purchaseInvoiceProductIds != null && _purchaseInvoiceProductIds.Count > 0)
                    return false;

                var index = -1;
                // The index is found before any await and checked again on the dispatcher, because
                // Products may be rebuilt while the product is being fetched.
                for (var i = 0; i < Products.Count; i++)
                {
                    if (Products[i].Id == productId) { index = i; break; }
                }
                if (index < 0) return false;
                var old = Products[index];

                using var scope = App.ServiceProvider!.CreateScope();
                var productService = scope.ServiceProvider.GetRequiredService<IProductService>();

                var fresh = await productService.GetProductByIdAsync(productId);
                // A product that is missing or inactive is removed from all three lists on the UI
                // thread, and the method reports success, so no reload follows.
                if (fresh == null || !fresh.IsActive)
                {
                    // خرج من نتائج البحث / أصبح غير نشط
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(
                        () => RemoveProductEverywhere(productId));
                    return true;
                }

                // Passing productId narrows the packaging, barcode-count and largest-pack queries
                // to this one product.
                await ApplyStructureAsync(new[] { fresh }, productService, productId);

                // An existing snapshot is reused even if MarkPulseStale made it stale, so the row
                // appears at once. Only with no snapshot at all does the row wait for a fetch. The
                // stale case is refreshed afterwards at the end of this method.
                if (_pulseLive != null && _shortagesLive != null)
                    ApplyPulseToProducts(new List<Product> { fresh });
                else
                    await EnrichWithPulseAsync(new List<Product> { fresh }, scope.ServiceProvider);

                // هل ما زال ينتمي لهذا المشهد؟ (تصنيف/بحث/ناقص)
                if (!StillBelongsToCurrentView(fresh)) return false;

                // The fresh object replaces the old one, so the checkbox state and the row number
                // are carried over. The collection's Replace notification moves the IsSelected
                // handler from the old item to the new one.
                fresh.IsSelected = old.IsSelected;
                fresh.DisplayIndex = old.DisplayIndex;

                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // If the grid was rebuilt in the meantime and the slot no longer holds this
                    // product, nothing is swapped.
                    if (index >= Products.Count || Products[index].Id != productId) return;
                    Products[index] = fresh;

                    // نستبدل الصفّ داخل كلّ القوائم التي تغذّي الشبكة، لا في
                    // الشبكة وحدها: وإلّا اختفى التعديل من كلّ إعادة فلترة
                    // لاحقة (لمس العمود أو حقل النطاق) لأنّها تعود إلى هذه
                    // القوائم — والشبكة كانت ترجع لنسخة ما قبل الحفظ.
                    var ui = _unfiltered.FindIndex(p => p.Id == productId);
                    if (ui >= 0) _unfiltered[ui] = fresh;
                    var bi = _baseView.FindIndex(p => p.Id == productId);
                    if (bi >= 0) _baseView[bi] = fresh;

                    // Listeners get the new displayed list, and the edited row is focused, which
                    // keeps the scroll position on it.
                    InventoryEvents.RaiseDisplayedProductsChanged(Products.ToList());
                    InventoryEvents.RaiseFocusProductRow(fresh);
                });

                // A stale snapshot is refetched in the background. Once it lands,
                // RefreshPulseInBackgroundAsync re-applies it and re-sorts the grid if needed.
                if (!PulseIsFresh) _ = RefreshPulseInBackgroundAsync();
                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[Inventory] تعذّر التحديث في المكان: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Tests the product against the live search text, category, sort mode and status filter.
        /// Column-header filters are not part of this test; FillProducts applies them.
        /// </summary>
        internal bool StillBelongsToCurrentView(Product p) =>
            BelongsToView(p, _currentCategoryId, _currentSearchText, InventoryEvents.SortByProfit,
                InventoryEvents.StatusFilter);

        /// <summary>
        /// Three tests in order: category, search text, then status. Example: a categoryId of 4
        /// rejects a product in category 7. A blank or whitespace search passes every product. The
        /// status test applies only in profit-sort mode with a non-empty filter and only to
        /// products whose pulse is already applied, so rows still waiting for pulse are kept.
        /// </summary>
        internal static bool BelongsToView(Product p, int? categoryId, string? searchText,
            bool sortByProfit = false, string? statusFilter = null)
        {
            if (categoryId.HasValue && p.CategoryId != categoryId.Value) return false;

            var q = searchText?.Trim();
            if (!string.IsNullOrWhiteSpace(q)
                && !SmartSearch.Matches(SmartSearch.Parse(q), new[] { p.Barcode }, new[] { p.Name })) return false;

            // المؤشّر على شريط الأعمال يُفلتر القائمة ذاتها — كما الفلاتر
            // الأخرى، وذلك للمنتجات التي طُبّق عليها المؤشّر فقط.
            if (sortByProfit && !string.IsNullOrEmpty(statusFilter) && p.PulseApplied
                && !ProductStatusRule.MatchesFilter(p.StatusKind, statusFilter)) return false;

            return true;
        }

        /// <summary>
        /// The text is stored at once, so any other reload that runs meanwhile already uses it.
        /// Typing "abc" quickly cancels the waits started by "a" and "ab", and only the wait
        /// started by "c" runs the search.
        /// </summary>
        private async void OnSearchTextChanged(object? sender, SearchTextChangedEventArgs e)
        {
            _currentSearchText = e.SearchText ?? string.Empty;

            _typingCts?.Cancel();
            var cts = new System.Threading.CancellationTokenSource();
            _typingCts = cts;

            try
            {
                // Debounce so we don't run a query on every keystroke.
                await System.Threading.Tasks.Task.Delay(140, cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // The wait can finish just before a newer keystroke cancels the token. This check
            // drops that run too.
            if (cts.IsCancellationRequested) return;

            await SearchProductsAsync(_currentSearchText, _currentCategoryId);
        }

        /// <summary>
        /// Choosing a category always leaves purchase-invoice mode and searches at once, with no
        /// debounce.
        /// </summary>
        private async void OnCategoryFilterChanged(object? sender, CategoryFilterChangedEventArgs e)
        {
            _purchaseInvoiceProductIds = null;

            _currentCategoryId = e.CategoryId;
            await SearchProductsAsync(_currentSearchText, _currentCategoryId);
        }

        /// <summary>
        /// Rebuilds the invoice view: all products are loaded and picked in invoice order, and
        /// invoice ids with no matching product are dropped. The current search then narrows that
        /// list. Pulse and structure are applied, and the rows go to FillProducts without
        /// SortProducts, so invoice order is kept.
        /// </summary>
        private async Task ReloadPurchaseInvoiceProductsAsync()
        {
            try
            {
                using var scope = App.ServiceProvider!.CreateScope();
                var productService = scope.ServiceProvider.GetRequiredService<IProductService>();

                var allProducts = await productService.GetAllProductsAsync();
                var lookup = allProducts.ToDictionary(p => p.Id);

                var orderedProducts = new List<Product>();
                foreach (var id in _purchaseInvoiceProductIds!)
                {
                    if (lookup.TryGetValue(id, out var product))
                        orderedProducts.Add(product);
                }

                // البحث يعمل داخل الفاتورة أيضاً: يُصفّى داخل قائمة الفاتورة نفسها
                // بدلاً من عرض الجرد كلّه.
                var q = _currentSearchText?.Trim();
                if (!string.IsNullOrWhiteSpace(q))
                {
                    // Text that is not Arabic is also tried as a scanned barcode. If the lookup
                    // returns a product id, that product stays even when its own barcode and name
                    // do not match the text, for example when a variant's barcode was scanned. A
                    // failed lookup leaves 0, which matches no product.
                    var sq = SmartSearch.Parse(q);
                    // النصّ غير العربي قد يكون باركوداً ممسوحاً: مطابقه التامّ يبقى.
                    var scannedId = 0;
                    if (sq.Type != ArabicTextHelper.SearchType.Arabic)
                    {
                        try
                        {
                            scannedId = (await productService.GetProductByBarcodeAsync(q))?.Id ?? 0;
                        }
                        catch { }
                    }
                    orderedProducts = orderedProducts
                        .Where(p => (scannedId > 0 && p.Id == scannedId)
                            || SmartSearch.Matches(sq, new[] { p.Barcode }, new[] { p.Name }))
                        .ToList();
                }

                // There is no generation check here: a newer search does not stop this run from
                // writing _unfiltered and the grid.
                await EnrichWithPulseAsync(orderedProducts, scope.ServiceProvider);
                await ApplyStructureAsync(orderedProducts, productService);

                _unfiltered = orderedProducts;

                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    FillProducts(orderedProducts);
                });
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"خطأ في تحديث المنتجات: {ex.Message}", "خطأ");
            }
        }

        /// <summary>
        /// Shows the product objects carried by the event itself, not a database reload. Only their
        /// ids are kept for later reloads. If enrichment fails, the rows are still shown, without
        /// pulse or packaging figures. The column filter still applies through FillProducts.
        /// </summary>
        private async void OnPurchaseInvoiceProductsRequested(object? sender, PurchaseInvoiceProductsEventArgs e)
        {
            _purchaseInvoiceProductIds = e.Products.Select(p => p.Id).ToList();

            try
            {
                using var scope = App.ServiceProvider!.CreateScope();
                var productService = scope.ServiceProvider.GetRequiredService<IProductService>();

                await EnrichWithPulseAsync(e.Products, scope.ServiceProvider);
                await ApplyStructureAsync(e.Products, productService);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[PurchaseInvoice] تعذّر إثراء المنتجات: {ex.Message}");
            }

            _unfiltered = e.Products.ToList();

            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                FillProducts(e.Products);
            });
        }

        /// <summary>
        /// The work-bar request and BulkEditProfitCommand run the same selection-based flow.
        /// </summary>
        private async void OnBulkEditProfitRequested(object? sender, EventArgs e)
        {
            await BulkEditProfitAsync();
        }

        private void OnSaleCompleted(object? sender, SaleCompletedEventArgs e)
        {
            OnDataChanged();
        }

        private void OnReturnCompleted(object? sender, ReturnCompletedEventArgs e)
        {
            OnDataChanged();
        }

        /// <summary>
        /// Re-reads settings from storage and reassigns every flag. SetProperty notifies only the
        /// flags whose value changed.
        /// </summary>
        private void OnSettingsChanged(object? sender, EventArgs e)
        {
            var settings = SettingsService.Load();
            ShowEditProductButton = settings.Inventory.ShowEditProductButton;
            ShowDeleteProductButton = settings.Inventory.ShowDeleteProductButton;
            ShowPrintButton = settings.Inventory.ShowPrintButton;
            ShowQuantityColumn = settings.Inventory.ShowQuantityColumn;
            ShowPurchasePriceColumn = settings.Inventory.ShowPurchasePriceColumn;
            ShowProfitColumn = settings.Inventory.ShowProfitColumn;
            ShowQuickMenuColumn = settings.Inventory.ShowQuickMenuColumn;
            ShowCheckboxColumn = settings.Inventory.ShowCheckboxColumn;
            ShowBarcodeColumn = settings.Inventory.ShowBarcodeColumn;
            ShowPackagingColumn = settings.Inventory.EnablePackaging;
        }

        #endregion

        #region Enrichment + stock panel (stale-while-revalidate)

        /// <summary>
        /// Reloads with the current search text and category, or the invoice list when invoice mode
        /// is set.
        /// </summary>
        public async Task LoadProductsAsync()
        {
            await SearchProductsAsync(_currentSearchText, _currentCategoryId);
        }

        // ==================== Snapshot state ====================
        // The expensive DB aggregates are computed in one background pass
        // and cached here. Sorting and re-rendering read only from this snapshot.
        private Dictionary<int, ProductPulse>? _pulseLive;
        /// <summary>
        /// The pulse, shortage and rank snapshots are written together in EnsurePulseFreshAsync and
        /// cleared together by InvalidatePulse. Freshness and ApplyPulseToProducts both need pulse
        /// and shortages to be non-null.
        /// </summary>
        private HashSet<int>? _shortagesLive;
        private Dictionary<int, int>? _profitRanksLive;

        /// <summary>عقد الطلبيّة — يُقرأ مع اللقطة.</summary>
        private ExpectationSet _expectLive = ExpectationSet.Empty;
        /// <summary>
        /// Example: a snapshot fetched 60 s ago still counts as fresh, because the test is &lt;=
        /// PulseMaxAgeSeconds; at 61 s it is stale.
        /// </summary>
        private DateTime _pulseFetchedAt = DateTime.MinValue;
        private const int PulseMaxAgeSeconds = 60;

        // The rows of the last scan, and the rows last handed to the grid
        // before the column filter.
        private List<Product> _unfiltered = new List<Product>();
        /// <summary>
        /// What FillProducts last received, already sorted and before the column filter. A filter
        /// change that keeps the lens re-filters from this list, so rows hidden earlier can come
        /// back.
        /// </summary>
        private List<Product> _baseView = new List<Product>();

        // Re-entrancy guard for the background pulse refresh: an int + Interlocked
        // so an overlapping request is skipped while a pass is already running.
        private int _pulseFetchGate;

        // Lens of the LAST filter actually applied to the grid. A filter change
        // that keeps the same lens only re-filters; a new lens re-sorts.
        private string? _lensApplied;
        /// <summary>
        /// Every counts request takes the next number, and only the request holding the latest
        /// number may publish.
        /// </summary>
        private int _countsGeneration;
        // Search runs are run-to-completion: the LAST one rewrites the grid, unless a
        // newer one arrived first — a generation counter instead of cancellation.
        private int _searchGeneration;

        /// <summary>
        /// Drops the data, so the next reload has to fetch before it can apply pulse. _expectLive
        /// is left in place until the next fetch overwrites it. Compare MarkPulseStale, which keeps
        /// the data usable and only forces a refetch.
        /// </summary>
        private void InvalidatePulse()
        {
            _pulseLive = null;
            _shortagesLive = null;
            _profitRanksLive = null;
        }

        private void MarkPulseStale()
        {
            _pulseFetchedAt = DateTime.MinValue;
        }

        /// <summary>
        /// Both lists present and fetched no more than 60 s ago.
        /// </summary>
        private bool PulseIsFresh =>
            _pulseLive != null && _shortagesLive != null
            && (DateTime.Now - _pulseFetchedAt).TotalSeconds <= PulseMaxAgeSeconds;

        /// <summary>
        /// يجلب لقطة المؤشّر والنواقص والترتيب والطلبيّات إن لم تكن طازجة.
        /// يعيد false إن صار الطلب قديماً قبل اكتماله.
        /// </summary>
        private async Task<bool> EnsurePulseFreshAsync(System.IServiceProvider provider, Func<bool>? stillCurrent = null)
        {
            // Token checks exist at every boundary: no await here may resume into
            // state belonging to a later request.
            if (PulseIsFresh) return true;

            // Returns at once when the snapshot is fresh. Otherwise pulse, active shortages and
            // expectations are fetched in parallel on the thread pool, and ranks are then computed
            // from the fetched pulse. stillCurrent is checked after each stage. If a newer request
            // has taken over, the method returns false and writes nothing, so an old fetch can
            // never overwrite a newer snapshot.
            var pulseService = provider.GetRequiredService<IProductPulseService>();
            var shortageService = provider.GetRequiredService<IShortageService>();

            // The fetches run on the thread pool so they don't block the UI.
            var pulseTask = System.Threading.Tasks.Task.Run(() => pulseService.GetPulseAsync(90));
            var shortagesTask = System.Threading.Tasks.Task.Run(() => shortageService.GetActiveShortageProductIdsAsync());
            var expectService = provider.GetRequiredService<IProductPulseService>();
            var expectTask = System.Threading.Tasks.Task.Run(() => expectService.GetExpectationsAsync());
            var fetchedPulse = await pulseTask;
            var fetchedShortages = await shortagesTask;
            var fetchedExpect = await expectTask;

            // Example: a search passes a check bound to its generation. If the user typed again
            // during the fetch, this returns false and the ranks are never computed.
            if (stillCurrent?.Invoke() == false) return false;

            var fetchedRanks = await Task.Run(() => pulseService.GetProfitRanksAsync(fetchedPulse));

            if (stillCurrent?.Invoke() == false) return false;

            _pulseLive = fetchedPulse;
            _shortagesLive = fetchedShortages;
            _profitRanksLive = fetchedRanks;
            _expectLive = fetchedExpect;
            _pulseFetchedAt = DateTime.Now;

            // Persist so the report screens see exactly what this grid computed.
            // Fire-and-forget, in a fresh scope.
            _ = Task.Run(() => ProductPulseSnapshotService.TryWriteInNewScopeAsync(
                fetchedPulse, fetchedRanks, fetchedShortages, fetchedExpect));

            // العدّادات تطابق هذه اللقطة.
            RefreshStatusCountsAsync();
            // A true result means the snapshot is now current. It also starts a background
            // snapshot write and a status-count refresh for the same data.
            return true;
        }

        /// <summary>
        /// Does nothing when there is no snapshot. Missing ranks become an empty map, and today's
        /// date is passed along with the snapshot.
        /// </summary>
        private void ApplyPulseToProducts(List<Product> products)
        {
            if (_pulseLive == null || _shortagesLive == null)
                return;

            ProductPulseFields.Apply(products, _pulseLive, _shortagesLive,
                _profitRanksLive ?? new Dictionary<int, int>(), _expectLive, DateTime.Now.Date);
        }

        /// <summary>Applies the stock panel. Awaited to avoid racing the sort.</summary>
        private async Task<bool> EnrichWithPulseAsync(List<Product> products, IServiceProvider provider, Func<bool>? stillCurrent = null)
        {
            // Returns false only when the request was superseded. An exception is logged and still
            // returns true, so callers go on with rows that simply lack pulse figures.
            try
            {
                if (!await EnsurePulseFreshAsync(provider, stillCurrent)) return false;
                ApplyPulseToProducts(products);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[EnrichWithPulseAsync] {ex.Message}");
            }
            return true;
        }

        /// <summary>Pulse changed underneath an existing grid (new sales, lazy-build drain).</summary>
        private async Task RefreshPulseInBackgroundAsync()
        {
            // Exchange returns the previous value. A 1 means a pass is already running, so this
            // request is dropped instead of starting a second fetch.
            if (Interlocked.Exchange(ref _pulseFetchGate, 1) == 1) return; // another pass is already doing it
            try
            {
                using var scope = App.ServiceProvider!.CreateScope();
                // There is no stillCurrent check here: a background pass always installs what it
                // fetched.
                await EnsurePulseFreshAsync(scope.ServiceProvider);

                // نعيد التطبيق على نفس القوائم المعروضة، لا على قائمةٍ جديدة.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The pulse is applied to the scanned rows, which are the same objects that
                    // sit in _baseView and Products, so shown values update without a rebuild. The
                    // grid is rebuilt only when the order depends on pulse (profit sort) or the
                    // column filter reads pulse.
                    ApplyPulseToProducts(_unfiltered);

                    if (InventoryEvents.SortByProfit)
                    {
                        var sorted = SortProducts(_unfiltered);
                        FillProducts(sorted);
                    }
                    else if (ColumnFilters.UsesPulse)
                    {
                        // الفلاتر تقرأ المؤشّر، والبيانات تصل بعد أوّل رسم —
                        // يُعاد الترشيح على الأساس لا على المعروض.
                        FillProducts(_baseView);
                    }
                });
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[RefreshPulseInBackground] {ex.Message}");
            }
            finally
            {
                // Reset in finally, so a failed pass does not block every later background
                // refresh.
                Interlocked.Exchange(ref _pulseFetchGate, 0);
            }
        }

        /// <summary>
        /// Single funnel into the grid: applies the always-on column filter
        /// (Excel convention — not a "turn it on" feature). Every path that
        /// feeds the grid goes through here, so the header popups hold no
        /// matter what else is happening (search, sort, barcode scan).
        /// Never assign Products.Add loops elsewhere — that bypassed this
        /// once and put filtered-out rows back on screen.
        /// </summary>
        private void FillProducts(IEnumerable<Product> list)
        {
            // The full sorted list is kept before filtering. Example: 5 rows arrive, the column
            // filter hides 2, so Products holds 3 and _baseView keeps all 5 for the next
            // re-filter. After the fill, the displayed list, the lit status chip and the selection
            // count are published.
            _baseView = list.ToList();
            Products.Clear();
            foreach (var p in _baseView)
                if (ColumnFilters.Matches(p)) Products.Add(p);
            InventoryEvents.RaiseDisplayedProductsChanged(Products.ToList());
            PublishStatusChip();
            PublishSelectionCount();
        }

        /// <summary>Publish which chip the filter store lights on the work
        /// bar — the store is the truth, this is its mirror.</summary>
        private void PublishStatusChip()
        {
            // The lit chip and its custom flag are derived from the status kinds held by the
            // column filters.
            var (chip, custom) = StatusChipMirror.Derive(ColumnFilters.StatusKinds());
            InventoryEvents.PublishStatusChip(chip, custom);
        }

        /// <summary>User clicked a chip (or its ✕): the store changes, and
        /// the mirror re-lights what the click means.</summary>
        private void OnStatusChipClicked(object? sender, StatusChipEventArgs e)
        {
            // The new set of status kinds is computed from the clicked chip and the kinds
            // currently held.
            ColumnFilters.SetStatusKinds(StatusChipMirror.AfterClick(e.Chip, ColumnFilters.StatusKinds()));
        }

        private void PublishSelectionCount()
        {
            // Only displayed rows are counted, and an event is raised only when the count differs
            // from the published one.
            var count = Products.Count(p => p.IsSelected);
            if (count != InventoryEvents.SelectedProductsCount)
                InventoryEvents.RaiseSelectionCountChanged(count);
        }

        /// <summary>
        /// Sets _unfiltered as well, so re-sorts that read the scan see the same rows as the grid.
        /// </summary>
        internal void FillProductsForTest(List<Product> list)
        {
            // Sets both sides of the filter's reach explicitly.
            _unfiltered = list.ToList();
            FillProducts(list);
        }

        /// <summary>How many rows across the three caches carry this product's
        /// Id.</summary>
        internal int OccurrencesForTest(int productId) =>
            Products.Count(p => p.Id == productId)
            + _unfiltered.Count(p => p.Id == productId)
            + _baseView.Count(p => p.Id == productId);

        /// <summary>A filter change that keeps the lens only re-filters the rows
        /// already on the grid; a new lens re-sorts the scanned rows.</summary>
        private void OnColumnFiltersChanged()
        {
            // Example: the status chip changes but Lens stays the same, so the grid only
            // re-filters _baseView. If Lens changes, the rows are re-sorted from the scan (or
            // _baseView when no scan is held), and the two order flags are re-raised because they
            // depend on Lens.
            PublishStatusChip();
            var lens = Lens;
            if (lens == _lensApplied)
            {
                FillProducts(_baseView);     // filter only, no rebuild-and-sort
                return;
            }
            _lensApplied = lens;
            OnPropertyChanged(nameof(IsUrgencyOrder));
            OnPropertyChanged(nameof(IsForgottenOrder));
            var source = _unfiltered.Count > 0 ? _unfiltered : _baseView;
            FillProducts(SortProducts(source));
        }

        /// <summary>Rows still showing after EVERY filter bar except this
        /// column's — the list its popup offers (Excel's computed set).</summary>
        /// <param name="key">One of ColumnFilterKeys.</param>
        internal List<Product> CandidatesFor(string key) =>
            _baseView.Where(p => ColumnFilters.MatchesExcept(p, key)).ToList();

        /// <summary>
        /// ترتيب القائمة: الأحدث أوّلاً، أو بحسب حالة المؤشّر في وضع ترتيب الأرباح.
        /// </summary>
        private List<Product> SortProducts(List<Product> products)
        {
            // Newest first. The iteration order of this list is the contract:
            // the grid does not sort.
            if (!InventoryEvents.SortByProfit)
                return StatusOrderRule.Newest(products).ToList();

            // Without profit sort, the order is StatusOrderRule.Newest and nothing is dropped.
            // With profit sort and a status filter, rows whose StatusKind does not match are
            // removed here and the rest are ordered by that filter. With an empty filter, all rows
            // are kept and ordered by the column filters' lens. The grid shows rows in exactly the
            // returned order.
            var filter = InventoryEvents.StatusFilter;
            IEnumerable<Product> eligible = string.IsNullOrEmpty(filter)
                ? products
                : products.Where(p => ProductStatusRule.MatchesFilter(p.StatusKind, filter));

            return StatusOrderRule
                .ForLens(string.IsNullOrEmpty(filter) ? ColumnFilters.LensStatus : filter, eligible,
                    _expectLive.Any, DateTime.Now.Date).ToList();
        }

        /// <summary>
        /// تغيّر وضع الترتيب: مزامنة الفلتر مع الشريحة، ثمّ إعادة الترتيب والعدّادات.
        /// </summary>
        private void OnSortModeChanged(object? sender, EventArgs e)
        {
            // Re-derive so the grid follows the same value the store was given.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Runs synchronously on the UI thread. In profit mode with a non-custom filter
                // that differs from the lit chip, the column-filter store is set to that filter's
                // kinds first, so the re-sort and the chip agree.
                var (chip, custom) = StatusChipMirror.Derive(ColumnFilters.StatusKinds());
                if (InventoryEvents.SortByProfit && !InventoryEvents.StatusFilterCustom
                    && InventoryEvents.StatusFilter != chip)
                {
                    ColumnFilters.SetStatusKinds(StatusChipMirror.KindsOf(InventoryEvents.StatusFilter));
                }

                var source = _unfiltered.Count > 0 ? _unfiltered : _baseView;
                var sorted = SortProducts(source);
                OnPropertyChanged(nameof(IsUrgencyOrder));
                OnPropertyChanged(nameof(IsForgottenOrder));
                FillProducts(sorted);
            });

            _ = RefreshStatusCountsAsync();
        }

        private async Task RefreshStatusCountsAsync()
        {
            // Example: calls take generations 5 and then 6. If call 5 finishes after call 6, its
            // counts are discarded. With no snapshot, nothing is published.
            var gen = Interlocked.Increment(ref _countsGeneration);
            try
            {
                var pulse = _pulseLive;
                if (pulse == null)
                    return;   // no snapshot yet: there are no kinds to count

                using var scope = App.ServiceProvider!.CreateScope();
                var pulseService = scope.ServiceProvider.GetRequiredService<IProductPulseService>();

                var counts = await Task.Run(() => pulseService.GetStatusCountsAsync(pulse));
                if (gen == _countsGeneration)
                    InventoryEvents.PublishStatusCounts(counts);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[RefreshStatusCounts] {ex.Message}");
            }
        }

        /// <summary>
        /// True only in profit-sort mode when the lens is the literal "ناقص"; IsForgottenOrder
        /// below does the same with "منسيّ".
        /// </summary>
        public bool IsUrgencyOrder => InventoryEvents.SortByProfit && Lens == "ناقص";
        /// <summary>
        /// A non-empty status filter from the work bar takes priority over the lens held by the
        /// column filters.
        /// </summary>
        private string? Lens => string.IsNullOrEmpty(InventoryEvents.StatusFilter)
            ? ColumnFilters.LensStatus : InventoryEvents.StatusFilter;
        public bool IsForgottenOrder => InventoryEvents.SortByProfit && Lens == "منسيّ";

        // ids being toggled right now — the button stays responsive while the save runs
        private readonly HashSet<int> _shortageBusy = new();

        /// <summary>
        /// تبديل حالة نقص المنتج.
        /// </summary>
        private async Task ToggleShortageAsync(Product? product)
        {
            // Add returns false when the id is already busy, so a double click toggles once. The
            // id is removed in finally, which also runs when the variants dialog is cancelled.
            if (product == null) return;
            lock (_shortageBusy)
            {
                if (!_shortageBusy.Add(product.Id)) return;   // نقرة مزدوجة — لا تُعاد العملية
            }

            try
            {
                using var scope = App.ServiceProvider!.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IShortageService>();

                string? note = null;

                // منتج مجمَّع: نسأل عن الباركودات الناقصة عند تفعيل النقص فقط.
                if (!product.IsShortage && product.IsGrouped)
                {
                    // The barcode question appears only when a grouped product is being marked
                    // short. Cancelling leaves the shortage unchanged, and the chosen barcodes
                    // become the note.
                    var variants = await scope.ServiceProvider.GetRequiredService<IProductService>()
                        .GetProductVariantsAsync(product.Id);

                    var (proceed, chosen) = await Application.Current.Dispatcher.InvokeAsync(() =>
                        ShortageVariantsDialog.AskIfNeeded(Application.Current.MainWindow, product, variants));
                    if (!proceed) return;
                    note = chosen;
                }

                // The service returns the new state. The snapshot is dropped so the next reload
                // refetches shortages, and only this row's flag is updated now; the grid is not
                // reloaded.
                var isNowShortage = await service.ToggleAsync(product.Id, note: note);

                // اللقطة المحفوظة لم تعد صحيحة.
                InvalidatePulse();

                await Application.Current.Dispatcher.InvokeAsync(() =>
                    product.IsShortage = isNowShortage);
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"تعذّر تحديث النواقص: {ex.Message}", "خطأ");
            }
            finally
            {
                lock (_shortageBusy)
                {
                    _shortageBusy.Remove(product.Id);
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// يعيد تحميل قائمة المنتجات (للاستخدام من خارج الـ ViewModel، مثل إزالة تصنيف)
        /// </summary>
        public void RefreshData()
        {
            // Starts a reload without waiting for it. Errors are shown by SearchProductsAsync
            // itself.
            SearchProductsAsync(_currentSearchText, _currentCategoryId);
        }

        /// <summary>
        /// Opens the editor modally over the main window. The grid is not refreshed here.
        /// </summary>
        private void EditProduct(Product product)
        {
            if (product == null) return;

            var dialog = new ProductDialog(product)
            {
                Owner = Application.Current.MainWindow
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Builds the warnings before asking for confirmation. Grouped products list up to six
        /// barcodes; with 9 variants, 6 are listed and CountBarcodes(3) words the rest. If the
        /// variants cannot be read, a generic grouped warning is used. Any non-zero quantity,
        /// negative included, adds the stock warning.
        /// </summary>
        private async Task DeleteProductAsync(Product? product)
        {
            if (product == null) return;

            // منتج بباركودات متعدّدة: حذفه يوقف مسح كلّ باركوداته — نحذّر منه.
            var groupWarning = string.Empty;
            if (product.IsGrouped)
            {
                try
                {
                    using (var scope = App.ServiceProvider!.CreateScope())
                    {
                        var variants = await scope.ServiceProvider.GetRequiredService<IProductService>()
                            .GetProductVariantsAsync(product.Id);

                        // A grouped product with a single variant gets no barcode warning.
                        if (variants.Count > 1)
                        {
                            // نسرد الباركودات ليعرف المشغّل ماذا سيختفي.
                            var list = string.Join("\n", variants.Take(6)
                                .Select(v => $"   • {v.Barcode}"
                                    + (string.IsNullOrWhiteSpace(v.VariantName) ? "" : $"  ({v.VariantName})")));
                            if (variants.Count > 6)
                                list += $"\n   • … و{CountBarcodes(variants.Count - 6)} أخرى";

                            // Exactly two variants get the dual wording, and more get the plural
                            // one.
                            var effect = variants.Count == 2
                                ? "سيتوقف مسحهما معاً"
                                : "سيتوقف مسحها كلها";
                            groupWarning = $"\n\n⚠️ هذا منتج مجمَّع يحمل {CountBarcodes(variants.Count)} — {effect}:\n{list}";
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[DeleteProductAsync] تعذّر قراءة الباركودات: {ex.Message}");
                    groupWarning = "\n\n⚠️ هذا منتج مجمَّع — سيتوقف مسح كل باركوداته.";
                }
            }

            var stockWarning = product.Quantity != 0
                ? $"\n\n⚠️ في المخزون منه {product.Quantity:0.##} — الحذف يُصفّرها.\n"
                  + "لضمّه إلى صنفٍ آخر بكميته: افتح باركودات ذلك الصنف واكتب هذا الباركود."
                : "";

            var confirm = DialogHelper.ConfirmDestructive(
                $"هل أنت متأكد من حذف المنتج؟\n\nالاسم: {product.Name}\nالباركود: {product.Barcode}{groupWarning}{stockWarning}\n\nلن يتم حذف المنتج من الفواتير السابقة.",
                "تأكيد الحذف",
                "حذف المنتج");

            if (!confirm) return;

            try
            {
                using var scope = App.ServiceProvider!.CreateScope();
                var productService = scope.ServiceProvider.GetRequiredService<IProductService>();

                var (success, error) = await productService.DeleteProductAsync(product.Id);

                // On success the row is removed from all three lists and no reload runs. On
                // failure the service's error text is shown.
                if (success)
                {
                    // لا إعادة تحميل: الإزالة من القوائم الثلاث تكفي.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        RemoveProductEverywhere(product.Id);
                    });
                }
                else
                {
                    DialogHelper.ShowError($"فشل حذف المنتج: {error}", "خطأ");
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"خطأ في حذف المنتج: {ex.Message}", "خطأ");
            }
        }

        /// <summary>يزيل المنتج من كلّ القوائم التي تغذّي الشبكة.</summary>
        internal void RemoveProductEverywhere(int productId)
        {
            // The loop runs backwards so RemoveAt does not shift rows not yet checked, and every
            // duplicate with the same id is removed.
            for (var i = Products.Count - 1; i >= 0; i--)
                if (Products[i].Id == productId) Products.RemoveAt(i);

            // لا ينبغي أن يبقى أثر في قوائم تُعاد منها الفلترة — وإلّا رجع
            // للعرض في أوّل فلترة تالية.
            _unfiltered.RemoveAll(p => p.Id == productId);
            _baseView.RemoveAll(p => p.Id == productId);

            InventoryEvents.RaiseDisplayedProductsChanged(Products.ToList());
        }

        /// <summary>
        /// Picks the count phrase: fixed wording for 1 and 2, one plural form for 3 through 10, and
        /// another form for everything else. Examples: 7 uses the 3–10 form, 12 the last form.
        /// </summary>
        private static string CountBarcodes(int n) => n switch
        {
            1 => "باركوداً واحداً",
            2 => "باركودين",
            >= 3 and <= 10 => $"{n} باركودات",
            _ => $"{n} باركوداً"
        };

        /// <summary>
        /// Unsaved products (Id &lt;= 0) are skipped. The dialog runs modally on the UI thread, and
        /// a refresh follows only when it reports changes.
        /// </summary>
        private async Task ShowGroupedBarcodesAsync(Product? product)
        {
            if (product == null || product.Id <= 0) return;

            try
            {
                using var scope = App.ServiceProvider!.CreateScope();
                var productService = scope.ServiceProvider.GetRequiredService<IProductService>();
                var variants = await productService.GetProductVariantsAsync(product.Id);
                bool changed = false;

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var dialog = new ProductBarcodesDialog(product, variants)
                    {
                        Owner = Application.Current.MainWindow
                    };
                    dialog.ShowDialog();
                    changed = dialog.HasChanges;
                });

                if (!changed) return;

                // The dialog saves barcodes to DB itself. Refresh from the DB so
                // a later search doesn't restore the old barcode.
                await RefreshAfterBarcodeChangeAsync(product.Id);
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"تعذّر فتح باركودات الصنف: {ex.Message}", "خطأ");
            }
        }

        /// <summary>
        /// Refreshes the edited row and every other row sharing one of its barcodes,
        /// in place where possible; falls back to a full reload.
        /// </summary>
        internal async Task RefreshAfterBarcodeChangeAsync(int productId)
        {
            // Collects the edited product's primary and variant barcodes, trimmed and compared
            // case-insensitively. Then it refetches every other row, in any of the three lists,
            // whose primary barcode is in that set. Example: a barcode moved from product A to B
            // while editing B, so A's row is refetched and either removed, patched or left to a
            // reload. The edited row itself is refreshed last, even when this loop fails.
            try
            {
                using var scope = App.ServiceProvider!.CreateScope();
                var productService = scope.ServiceProvider.GetRequiredService<IProductService>();

                var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var edited = await productService.GetProductByIdAsync(productId);
                if (!string.IsNullOrWhiteSpace(edited?.Barcode))
                    codes.Add(edited.Barcode.Trim());
                foreach (var v in await productService.GetProductVariantsAsync(productId))
                    if (!string.IsNullOrWhiteSpace(v.Barcode))
                        codes.Add(v.Barcode.Trim());

                var others = (Products).Concat(_unfiltered).Concat(_baseView)
                    .Where(p => p.Id != productId && codes.Contains((p.Barcode ?? string.Empty).Trim()))
                    .Select(p => p.Id)
                    .Distinct()
                    .ToList();

                foreach (var id in others)
                {
                    var other = await productService.GetProductByIdAsync(id);
                    if (other == null || !other.IsActive)
                        await System.Windows.Application.Current.Dispatcher.InvokeAsync(
                            () => RemoveProductEverywhere(id));
                    else if (!await TryRefreshRowInPlaceAsync(id))
                        ScheduleReload();   // خروجٌ عن النطاق: إعادة البناء هي الحلّ الصحيح
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[Inventory] refresh after barcode change failed: {ex.Message}");
                ScheduleReload();
            }

            // الصفّ المعدَّل نفسه في مكانه (شارة عدد الباركودات، الأرقام).
            if (!await TryRefreshRowInPlaceAsync(productId))
                ScheduleReload();
        }

        /// <summary>
        /// Open Packaging UI for the given product.
        /// </summary>
        private async Task OpenPackagingAsync(Product? product)
        {
            // Unsaved products are skipped. The dialog is modal, and the grid is not refreshed
            // afterwards.
            if (product == null || product.Id <= 0) return;
            try
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var dlg = new PackagingDialog(product)
                    {
                        Owner = System.Windows.Application.Current.MainWindow
                    };
                    dlg.ShowDialog();
                });
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"تعذّر فتح تعبئات الصنف: {ex.Message}", "خطأ");
            }
        }

        /// <summary>
        /// ينسب إلى كلّ منتج عدد التعبئات وأكبرها، وعدد الباركودات، والتعبئة الكبرى
        /// في وضع الصناديق — محسوبةً على خيطٍ خلفيّ.
        /// </summary>
        internal static async Task ApplyStructureAsync(System.Collections.Generic.IEnumerable<Product> products,
            IProductService productService, int? productId = null)
        {
            // استعلاما التجميع يتوازيان حين يتوفّر provider؛ وبدونه (الاختبار)
            // يُنفَّذان تباعاً على الخدمة نفسها.
            var provider = App.ServiceProvider;
            // With a provider, the packaging summary uses the given service while barcode counts
            // use a service from a new scope, so the two queries run in parallel on separate
            // instances. Without one, they run one after the other on the given service. A null
            // productId covers all products, and a value covers just that product.
            var (packs, codes) = await System.Threading.Tasks.Task.Run(async () =>
            {
                if (provider == null)
                    return (await productService.GetPackagingSummaryAsync(productId), await productService.GetBarcodeCountsAsync(productId));

                var packsTask = productService.GetPackagingSummaryAsync(productId);
                var codesTask = System.Threading.Tasks.Task.Run(async () =>
                {
                    using var scope = provider.CreateScope();
                    return await scope.ServiceProvider.GetRequiredService<IProductService>()
                        .GetBarcodeCountsAsync(productId);
                });
                return (await packsTask, await codesTask);
            });

            // أكبر تعبئة — وضع الصناديق فقط.
            var largest = PackQuantityMode.On
                ? await System.Threading.Tasks.Task.Run(() => productService.GetLargestPacksAsync(productId is { } pid ? new[] { pid } : null))
                : null;

            // A product missing from the barcode-count map gets 1. The largest-pack name and price
            // are written only in box mode: no entry gives null and 0, and in piece mode the old
            // values stay.
            foreach (var p in products)
            {
                var s = packs.GetValueOrDefault(p.Id);

                if (largest is not null)
                {
                    p.LargestPackagingName = largest.TryGetValue(p.Id, out var cap) ? cap.Name : null;
                    p.LargestPackagingSalePrice = largest.TryGetValue(p.Id, out cap) ? cap.SalePrice : 0m;
                }
                p.LargestPackaging = s.Factor;
                p.PackagingCount = s.Barcodes;
                p.BarcodeCount = codes.TryGetValue(p.Id, out var n) ? n : 1;
            }
        }

        /// <summary>
        /// البحث عن المنتجات وتحديث القائمة - نفس منطق شاشة الجرد
        /// </summary>
        private async Task SearchProductsAsync(string? searchText, int? categoryId = null)
        {
            // Flow: take a generation, divert to the invoice list if one is set, fetch, check the
            // generation, apply structure and fresh pulse, publish the scan, sort, and render if
            // still current. A stale snapshot is refreshed after rendering.
            if (App.ServiceProvider == null)
                return;

            // A newer request makes this one obsolete: an obsolete run ends at its
            // own generation check below and renders nothing.
            var generation = ++_searchGeneration;

            // Purchase invoice mode: reload from invoice lines instead of running a search.
            if (_purchaseInvoiceProductIds is { Count: > 0 })
            {
                // Invoice mode leaves IsLoading untouched and does no generation checks.
                await ReloadPurchaseInvoiceProductsAsync();
                return;
            }

            IsLoading = true;

            try
            {
                if (!string.IsNullOrWhiteSpace(searchText))
                    _lastSearchText = searchText.Trim();

                using var scope = App.ServiceProvider.CreateScope();
                var productService = scope.ServiceProvider.GetRequiredService<IProductService>();

                List<Product> products;

                // Blank text with no category loads the whole list; anything else goes to the
                // service search with the category.
                if (string.IsNullOrWhiteSpace(searchText) && !categoryId.HasValue)
                {
                    products = await productService.GetAllProductsAsync();
                    _lastSearchText = string.Empty;
                }
                else
                {
                    products = await productService.SearchProductsAsync(searchText ?? string.Empty, categoryId, true);
                }

                // Example: a search for "a" (generation 7) is slow and a search for "ab"
                // (generation 8) starts. Run 7 stops here, or at the dispatcher check, so only 8
                // renders.
                if (generation != _searchGeneration)
                    return;

                // المؤشّر الطازج يُطبّق مع البيانات مرّة واحدة؛ القديم يُعاد حسابه
                // في الخلفية بعد الرسم.
                await ApplyStructureAsync(products, productService);

                // A fresh snapshot is applied before sorting, so profit-mode order already uses
                // it. Otherwise the grid first renders without pulse, and the background refresh
                // re-applies and re-sorts it.
                var pulseFresh = PulseIsFresh;
                if (pulseFresh)
                {
                    ApplyPulseToProducts(products);
                }

                // Always publish the scan: every later overlay rebuilds the grid from it.
                _unfiltered = products;

                var ordered = SortProducts(products);

                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Checked again on the UI thread, because a newer run may have started during
                    // the await.
                    if (generation != _searchGeneration)
                        return; // a newer request owns the grid now
                    FillProducts(ordered);
                });

                // The grid is already rendered; the pulse refresh is fire-and-forget.
                if (!pulseFresh)
                {
                    _ = RefreshPulseInBackgroundAsync();
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"خطأ في البحث: {ex.Message}", "خطأ");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// The row flips at once and is flipped back if the service reports failure or throws.
        /// </summary>
        private async Task ToggleQuickMenuAsync(Product? product)
        {
            if (product == null) return;

            var newValue = !product.IsQuick;
            product.IsQuick = newValue; // reflect in UI immediately

            try
            {
                using var scope = App.ServiceProvider!.CreateScope();
                var productService = scope.ServiceProvider.GetRequiredService<IProductService>();

                var (success, message) = await productService.UpdateProductQuickMenuStatusAsync(product.Id, newValue);

                if (!success)
                {
                    product.IsQuick = !newValue; // revert on failure
                    DialogHelper.ShowError($"خطأ في تحديث القائمة السريعة: {message}", "خطأ");
                }
            }
            catch (Exception ex)
            {
                product.IsQuick = !newValue; // revert on exception
                DialogHelper.ShowError($"خطأ في تحديث القائمة السريعة: {ex.Message}", "خطأ");
            }
        }

        /// <summary>
        /// تحديد/إلغاء تحديد الكل (من زر الرأس)
        /// </summary>
        private void ToggleSelectAll()
        {
            // Goes through the setter, so the new value is pushed to every displayed row.
            IsAllSelected = !IsAllSelected;
        }

        /// <summary>
        /// تحديث حالة الاختيار لجميع المنتجات
        /// </summary>
        private void UpdateAllProductsSelection(bool isSelected)
        {
            // Only displayed rows change; rows hidden by the column filter keep their state. Each
            // change fires Product_PropertyChanged, so the header checkbox briefly reads false
            // after the first row and ends true after the last.
            foreach (var product in Products)
            {
                product.IsSelected = isSelected;
            }
        }

        /// <summary>
        /// تحديث حالة "الكل" بناءً على حالة المنتجات
        /// لا يقوم بتحديث المنتجات الفردية
        /// </summary>
        private void UpdateIsAllSelectedState()
        {
            // The guard makes the setter only record the computed value, without pushing it back
            // onto the rows.
            _isUpdatingAllSelected = true;

            if (Products.Count == 0)
            {
                IsAllSelected = false;
            }
            else
            {
                IsAllSelected = Products.All(p => p.IsSelected);
            }

            _isUpdatingAllSelected = false;
        }

        /// <summary>
        /// الاشتراك في تغييرات تحديد المنتجات
        /// </summary>
        private void SubscribeToProductSelectionChanges()
        {
            // Added or replaced rows get the IsSelected handler and removed rows lose it. Every
            // collection change recomputes the header checkbox.
            Products.CollectionChanged += (s, e) =>
            {
                // Subscribe to new items
                if (e.NewItems != null)
                {
                    foreach (Product product in e.NewItems)
                    {
                        product.PropertyChanged += Product_PropertyChanged;
                    }
                }

                // Unsubscribe from removed items
                if (e.OldItems != null)
                {
                    foreach (Product product in e.OldItems)
                    {
                        product.PropertyChanged -= Product_PropertyChanged;
                    }
                }

                UpdateIsAllSelectedState();
            };
        }

        /// <summary>
        /// معالج تغيير خصائص المنتج
        /// </summary>
        private void Product_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the selection flag matters here: it updates the header checkbox and the
            // published count.
            if (e.PropertyName == nameof(Product.IsSelected))
            {
                UpdateIsAllSelectedState();
                PublishSelectionCount();
            }
        }

        /// <summary>
        /// التسعير الجماعي حسب نسبة الربح للمنتجات المحددة فقط
        /// </summary>
        private async Task BulkEditProfitAsync()
        {
            // Works on selected displayed rows only. Hidden selected rows are ignored.
            var selectedProducts = Products.Where(p => p.IsSelected).ToList();

            if (selectedProducts.Count == 0)
            {
                DialogHelper.ShowError("يرجى تحديد منتج واحد على الأقل", "خطأ");
                return;
            }

            var dialog = new BulkProfitEditDialog(selectedProducts.Select(p => p.Id).ToList())
            {
                Owner = Application.Current.MainWindow
            };
            // Changes are applied only when the dialog returns true with a value. The margin lock
            // choice comes from the same dialog view model.
            if (dialog.ShowDialog() == true &&
                dialog.DataContext is BulkProfitEditDialogViewModel vm &&
                vm.Result.HasValue)
            {
                var profitPercentage = vm.Result.Value;
                var lockMargin = vm.IsMarginLocked;
                var ids = selectedProducts.Select(p => p.Id).ToList();
                try
                {
                    // تحديث الربح فقط
                    var username = App.CurrentUser?.Username ?? "المدير الافتراضي";
                    // The bulk security context lasts until the end of this try block, so it
                    // covers the save, the result message and the reload.
                    using var bulkCtx = WhatsAppService.Instance.BeginBulkSecurityContext($"تَحديث تَسعيرة جماعي ({selectedProducts.Count} منتج)", username);
                    // The save runs on the thread pool with its own scope, and only ids are
                    // passed.
                    var result = await System.Threading.Tasks.Task.Run(async () =>
                    {
                        using var scope = App.ServiceProvider!.CreateScope();
                        return await scope.ServiceProvider.GetRequiredService<IProductService>()
                            .ApplyProfitMarginAsync(ids, profitPercentage, lockMargin);
                    });

                    // Only non-zero counts add a line. Failures switch the dialog to a warning
                    // that includes the first error.
                    var message = $"تم تحديث التسعيرة لـ {result.Updated} منتج";
                    if (lockMargin && result.LockedNow > 0)
                        message += $"\nوقُفلت النسبة {profitPercentage:0.##}% على {result.LockedNow} منتج";
                    if (result.Unchanged > 0)
                        message += $"\n{result.Unchanged} سعرها أصلاً على هذه النسبة";
                    if (result.SkippedNoCost > 0)
                        message += $"\n{result.SkippedNoCost} بلا سعر شراء — لم تُمسّ";
                    if (result.Locked > 0)
                        message += $"\n{result.Locked} مقفلة على نسبتها — لم تُمسّ";
                    if (result.Missing > 0)
                        message += $"\n{result.Missing} حُذفت من جهازٍ آخر";

                    if (result.Failed > 0)
                        DialogHelper.ShowWarning($"{message}\n{result.Failed} تعذّر حفظها: {result.FirstError}", "تحذير");
                    else
                        DialogHelper.ShowSuccess(message, "نجح");

                    // Re-run the query rather than mutating rows in place: a filter/sort keyed
                    // on profit or sale price must re-evaluate.
                    await SearchProductsAsync(_currentSearchText, _currentCategoryId);
                    // After the reload, the header is reset; if it was ticked, every displayed row
                    // is unticked too.
                    IsAllSelected = false;
                }
                catch (Exception ex)
                {
                    DialogHelper.ShowError($"خطأ في تحديث التسعيرة: {ex.Message}", "خطأ");
                }
            }
        }

        /// <summary>
        /// Indicates whether bulk profit edit is possible (at least one product selected)
        /// </summary>
        private bool CanBulkEditProfit() => Products.Any(p => p.IsSelected);

        private void ShowBarcodeLabel(Product? product)
        {
            // Shows the product's barcodes dialog; no label is printed. Its errors are handled
            // inside ShowGroupedBarcodesAsync.
            ShowGroupedBarcodesAsync(product);
        }

        /// <summary>
        /// طباعة ليبل للمنتج
        /// </summary>
        private async void PrintProductLabel(Product? product)
        {
            // Out-of-range sizes fall back to defaults. Example: a 10 mm width becomes 35 and a
            // 130 mm height becomes 25. Expiry is shown only when both year and month are set; a
            // missing day becomes 1 and uses the year/month format. An invalid date throws and
            // ends in the error dialog. The printer is the configured one, or the user is asked.
            if (product == null) return;
            try
            {
                // Label size from current settings (default 35×25mm)
                var settings = SettingsService.Load();
                var ps = settings.Print;
                var widthMm = ps.LabelWidthMm is >= 15 and <= 120 ? ps.LabelWidthMm : 35;
                var heightMm = ps.LabelHeightMm is >= 10 and <= 120 ? ps.LabelHeightMm : 25;
                var labelW = BarcodeRenderer.Mm(widthMm);
                var labelH = BarcodeRenderer.Mm(heightMm);

                var data = new BarcodeLabelData
                {
                    Name = product.Name,
                    Barcode = product.Barcode ?? "",
                    Price = product.SalePrice,
                    Expiry = product.ExpiryYear is {} ey && product.ExpiryMonth is {} em
                        ? new DateTime(ey, em, product.ExpiryDay ?? 1).ToString(
                            product.ExpiryDay is not null ? "yyyy/MM/dd" : "yyyy/MM",
                            System.Globalization.CultureInfo.InvariantCulture)
                        : null,
                    WidthMm = widthMm,
                    HeightMm = heightMm,
                    ShowPrice = ps.LabelShowPrice,
                    ShowExpiry = ps.LabelShowExpiry
                };

                var docName = "Label - " + product.Name;
                PrintDoor.Announce(await PrintDoor.PrintAsync(new PrintJob
                {
                    DocumentName = docName,
                    Printer = ps.LabelPrinter ?? "",
                    Rule = PrinterRule.NamedOrAsk,
                    Send = t => t.Label(BarcodeLabelBuilder.Build(data), labelW, labelH, docName)
                }), PrintContext.Manual);
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"خطأ في طباعة الليبل: {ex.Message}", "خطأ");
            }
        }

        /// <summary>
        /// Fills the caller's args synchronously with the selected displayed rows.
        /// </summary>
        private void OnGetSelectedProductsRequested(object? sender, GetSelectedProductsEventArgs e)
        {
            // Fill the provided EventArgs with currently selected products
            e.SelectedProducts = Products.Where(p => p.IsSelected).ToList();
        }

        /// <summary>
        /// The request carries the category and the product list; the handler awaits the shared
        /// assignment flow.
        /// </summary>
        private async void OnAssignCategoryRequested(object? sender, AssignCategoryEventArgs e)
        {
            await AssignCategoryToProductsAsync(e.CategoryId, e.Products);
        }

        /// <summary>
        /// Assign selected products to a category
        /// </summary>
        private async Task AssignCategoryToProductsAsync(int categoryId, List<Product> products)
        {
            // Does nothing on an empty list. A negative count from the service means an error and
            // shows its message. Example: 5 products with 3 updated gives the partial message with
            // 2 remaining.
            if (products.Count == 0)
                return;

            try
            {
                var username = App.CurrentUser?.Username ?? "المدير الافتراضي";
                using var bulkCtx = WhatsAppService.Instance.BeginBulkSecurityContext($"تَعيين تَصنيف جماعي ({products.Count} منتج)", username);
                // ID list, not entity list — the entities are tracked by whatever
                // context last loaded them.
                var ids = products.Select(p => p.Id).ToList();
                var (updated, message) = await System.Threading.Tasks.Task.Run(async () =>
                {
                    using var scope = App.ServiceProvider!.CreateScope();
                    return await scope.ServiceProvider.GetRequiredService<IProductService>()
                        .SetCategoryAsync(ids, categoryId);
                });

                // Selection is cleared on the passed objects before the reload replaces the rows.
                foreach (var product in products)
                    product.IsSelected = false;

                // Refetch so the grid reflects the change.
                await SearchProductsAsync(_currentSearchText, _currentCategoryId);

                if (updated < 0)
                    DialogHelper.ShowError(message, "خطأ");
                else if (updated == products.Count)
                    DialogHelper.ShowSuccess($"تم نقل {updated} منتج للتصنيف بنجاح", "نجح");
                else
                    DialogHelper.ShowSuccess($"تم نقل {updated} منتج للتصنيف — والباقي ({products.Count - updated}) كان فيه أصلاً أو حُذف", "نجح");
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"خطأ في تعيين التصنيف: {ex.Message}", "خطأ");
            }
        }

        internal System.Collections.Generic.IReadOnlyList<string> DescribeViewForPrint(
            string categoryLabel, InventoryListSort columnSort)
        {
            // Gathers the status label for the lens and sort mode, the active column filters that
            // have a filter set, the search text and the status kinds, then hands them to
            // InventoryListFilters.Describe.
            var status = StatusOrderRule.Label(Lens, InventoryEvents.SortByProfit);
            var colFilters = ColumnFilters.ActiveKeys.ToList()
                .Select(k => (key: k, filter: ColumnFilters.Get(k)))
                .Where(f => f.filter != null);
            return InventoryListFilters.Describe(categoryLabel, _currentSearchText,
                ColumnFilters.StatusKinds(), colFilters, status, columnSort);
        }

        #endregion
    }
}
