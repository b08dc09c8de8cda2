/*
 * Backs the transfer window: a debounced name search, barcode and packaging-barcode lookup, the
 * cart of lines, branch choice and creation, and the final confirmation. Every way of adding a
 * product ends in AddProductToListAsync, which prices the packaging and either stacks onto a
 * matching line or adds a new one. Each cart change recalculates totals and schedules a draft save
 * under a key per direction. One semaphore lets only one database step run at a time, each in its
 * own service scope. Confirmation sends all lines as one document and clears the cart and the
 * draft only after it succeeds.
 */
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Behaviors;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.Dialogs
{
    public class StockTransferDialogViewModel : BaseViewModel
    {
        private readonly Action _closeAction;
        private readonly string _transferType;

        /// <summary>
        /// Lets only one search, barcode lookup or packaging load run at a time. SemaphoreSlim is
        /// not reentrant, so a method must release it before calling another method that waits on
        /// it.
        /// </summary>
        private readonly SemaphoreSlim _dbLock = new SemaphoreSlim(1, 1);
        private bool _enableSounds = true;

        public string TransferType => _transferType;
        /// <summary>
        /// Only the exact default transfer-type string counts as outgoing. Any other value passed
        /// to the constructor is treated as incoming, and that also selects the button text, the
        /// branch label and the draft key.
        /// </summary>
        public bool IsOutgoing => _transferType == "خروج";
        public string ConfirmButtonText => IsOutgoing ? "خروج" : "دخول";

        public string BranchLabel => IsOutgoing ? "الفرع المستقبل" : "الفرع المرسل";

        private string _searchBarcode = string.Empty;
        public string SearchBarcode
        {
            get => _searchBarcode;
            set
            {
                // A name search is scheduled only when SetProperty reports a change. Setting the
                // same text again does not restart the debounce.
                if (SetProperty(ref _searchBarcode, value))
                {
                    // Name-search dropdown: debounced live search (~140 ms)
                    ScheduleNameSearch(_searchBarcode);
                }
            }
        }

        /// <summary>
        /// Debounces typing. Each call cancels the previous pending delay, so only a query left
        /// untouched for 140 ms reaches SearchProductsAsync. For example, typing "ab" and then
        /// "abc" within 140 ms cancels the "ab" wait and searches only "abc". With fewer than two
        /// non-blank characters it bumps _searchGeneration instead, so any search already running
        /// discards its results, and it empties the list.
        /// </summary>
        private async void ScheduleNameSearch(string text)
        {
            _typingCts?.Cancel();

            if (string.IsNullOrWhiteSpace(text) || text.Trim().Length < 2)
            {
                _searchGeneration++;
                SearchResults.Clear();
                HasSearchResults = false;
                return;
            }

            var cts = new CancellationTokenSource();
            _typingCts = cts;
            try
            {
                await Task.Delay(140, cts.Token);
            }
            catch (OperationCanceledException)
            {
                return; // A newer keystroke superseded this search
            }

            // A cancellation that lands after the delay has completed still stops this search
            // before it queries the database.
            if (cts.IsCancellationRequested) return;
            await SearchProductsAsync(text);
        }

        private ObservableCollection<ProductSearchResult> _searchResults = new ObservableCollection<ProductSearchResult>();
        public ObservableCollection<ProductSearchResult> SearchResults
        {
            get => _searchResults;
            set => SetProperty(ref _searchResults, value);
        }

        private bool _hasSearchResults;
        public bool HasSearchResults
        {
            get => _hasSearchResults;
            set => SetProperty(ref _hasSearchResults, value);
        }

        private ProductSearchResult? _selectedSearchResult;
        public ProductSearchResult? SelectedSearchResult
        {
            get => _selectedSearchResult;
            set => SetProperty(ref _selectedSearchResult, value);
        }

        // Property to request focus on search box
        private bool _shouldFocusSearchBox;
        /// <summary>
        /// RefocusSearchBox pulses this flag: it sets it true, then resets it to false 100 ms later
        /// so the next request is again a change.
        /// </summary>
        public bool ShouldFocusSearchBox
        {
            get => _shouldFocusSearchBox;
            set => SetProperty(ref _shouldFocusSearchBox, value);
        }

        // Property to request selecting (blue highlight) the search box text
        private bool _shouldSelectSearchText;
        public bool ShouldSelectSearchText
        {
            get => _shouldSelectSearchText;
            set => SetProperty(ref _shouldSelectSearchText, value);
        }

        // Items with properties
        public ObservableCollection<StockTransferItem> TransferItems { get; } = new ObservableCollection<StockTransferItem>();

        /// <summary>Cart lines bound to the items list. Same collection as TransferItems,
        /// exposed under a neutral name for bindings.</summary>
        public ObservableCollection<StockTransferItem> Items => TransferItems;

        private StockTransferItem? _selectedItem;
        public StockTransferItem? SelectedItem
        {
            get => _selectedItem;
            set => SetProperty(ref _selectedItem, value);
        }

        private decimal _totalAmount;
        public decimal TotalAmount
        {
            get => _totalAmount;
            set => SetProperty(ref _totalAmount, value);
        }

        private int _productCount;
        public int ProductCount
        {
            get => _productCount;
            set => SetProperty(ref _productCount, value);
        }

        private bool _hasItems;
        public bool HasItems
        {
            get => _hasItems;
            set => SetProperty(ref _hasItems, value);
        }

        // Branch Selection
        private ObservableCollection<Branch> _branches = new ObservableCollection<Branch>();
        public ObservableCollection<Branch> Branches
        {
            get => _branches;
            set => SetProperty(ref _branches, value);
        }

        private Branch? _selectedBranch;
        public Branch? SelectedBranch
        {
            get => _selectedBranch;
            set
            {
                if (SetProperty(ref _selectedBranch, value))
                {
                    // اسم الفرع مكتوبٌ في بطاقته أيضاً — يجب إشعار الواجهـة بتغيّره.
                    OnPropertyChanged(nameof(SelectedBranchName));
                }
            }
        }

        /// <summary>اسم الفرع المختار /  فارغ إن لم يختَر — لبطاقة الفرع في الدالوج.</summary>
        public string SelectedBranchName => _selectedBranch?.Name ?? string.Empty;

        /// <summary>true عند انتفاء الفروع. تُبقي واجهة التأكيد مقفولةً والتنبيه ظاهراً.</summary>
        public bool HasNoBranches => _branchesLoaded && Branches.Count == 0;

        public bool HasBranches => !HasNoBranches;

        private string _newBranchName = string.Empty;
        public string NewBranchName
        {
            get => _newBranchName;
            set => SetProperty(ref _newBranchName, value);
        }

        internal const string AddBranchFirstMessage = "أضف فرعاً أوّلاً";
        internal const string BranchNameNeededMessage = "اكتب اسم الفرع ثم اضغط «+ فرع جديد»";

        /// <summary>
        /// Stays false until the first branch load succeeds, so HasNoBranches does not report an
        /// empty list while loading is still in progress. A failed load leaves it false.
        /// </summary>
        private bool _branchesLoaded;

        /// <summary>
        /// يحدّث HasNoBranches/HasBranches معاً مع كل تغيّر في قائمة الفروع.
        /// </summary>
        private void RaiseBranchState()
        {
            OnPropertyChanged(nameof(HasNoBranches));
            OnPropertyChanged(nameof(HasBranches));
        }

        /// <summary>
        /// Creates an active branch from the trimmed NewBranchName and shows the service's message
        /// when the service reports failure. On success it clears the input and reloads the active
        /// branches. If nothing was chosen yet, it selects the first branch with the same name. The
        /// reload itself may already have selected the branch when it is the only one.
        /// </summary>
        private async Task AddBranchAsync()
        {
            var name = (NewBranchName ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                ErrorMessage = BranchNameNeededMessage;
                return;
            }

            try
            {
                bool ok;
                string msg;
                // The scope is disposed before the branch list is reloaded, because
                // LoadBranchesAsync opens its own scope.
                using (var scope = App.ServiceProvider.CreateScope())
                {
                    var now = DateTime.Now; // توقيت Windows المحليّ.
                    (ok, msg) = await scope.ServiceProvider.GetRequiredService<IBranchService>()
                        .AddAsync(new Branch { Name = name, IsActive = true, CreatedAt = now, UpdatedAt = now });
                }

                if (!ok)
                {
                    ErrorMessage = msg;
                    return;
                }

                NewBranchName = string.Empty;
                await LoadBranchesAsync();

                // إن لم يكن هناك فرعٌ مختار، اختر الجديد تلقائياً.
                if (SelectedBranch == null)
                    SelectedBranch = Branches.FirstOrDefault(b => b.Name == name);
            }
            catch (Exception ex)
            {
                ErrorMessage = "تعذّرت إضافة الفرع: " + ex.Message;
            }
        }

        /// <summary>
        /// نصّ تأكيد إغلاق النافذة وفيها أصناف لم يُؤكَّد نقلها: تبقى محفوظةً مسودّةً
        /// وتعود حين تُفتح نافذة النوع نفسه.
        /// </summary>
        internal static string CloseWithItemsText(int count, string transferType)
            => $"في النافذة أصنافٌ لم يُؤكَّد نقلها (العدد: {count}).\n\n" +
               $"إن أغلقتَ الآن تبقى محفوظةً وتعود حين تفتح نافذة «{transferType}» من جديد.";

        /// <summary>
        /// Routes this dialog's close through one guard: with items still unconfirmed it
        /// saves them as a draft and asks before closing.
        /// </summary>
        private void RequestClose()
        {
            // An empty cart closes at once without any question.
            if (TransferItems.Count > 0)
            {
                SaveDraftNow(); // دفعةٌ فوريّة قبل السؤال: الأصناف بأمان في كل مسار.

                var close = DialogHelper.ShowQuestion(
                    CloseWithItemsText(TransferItems.Count, _transferType),
                    "إغلاق نافذة النقل", "إغلاق", "متابعة النقل");
                // Choosing to continue leaves the window open. The draft written just above is
                // kept whichever button is pressed.
                if (!close) return;
            }

            _closeAction();
        }

        // Notes
        private string _notes = string.Empty;
        public string Notes
        {
            get => _notes;
            set => SetProperty(ref _notes, value);
        }

        // Packaging Settings
        private static bool UseLargestPackagingNow()
            => SettingsService.Load().Inventory.TransferUseLargestPackaging == true;

        private bool _isPackagingEnabled;
        public bool IsPackagingEnabled
        {
            get => _isPackagingEnabled;
            set => SetProperty(ref _isPackagingEnabled, value);
        }

        // Quick access to products button setting
        private bool _showQuickMenu = true;
        public bool ShowQuickMenu
        {
            get => _showQuickMenu;
            set => SetProperty(ref _showQuickMenu, value);
        }

        // Permission check — view products
        private bool _canViewStock = true;
        public bool CanViewStock
        {
            get => _canViewStock;
            set => SetProperty(ref _canViewStock, value);
        }

        // Name search tracking
        private System.Threading.CancellationTokenSource? _typingCts;   // debounces name-search keystrokes
        private int _searchGeneration;                                  // bumps per query; drops stale results
        private string _searchResultsQuery = string.Empty;              // trimmed query of the listed results

        // Draft restore state
        private bool _isRestoringDraft;
        /// <summary>
        /// Branch id read from a restored draft. It is held until LoadBranchesAsync can match it
        /// against the loaded branches, and is then cleared.
        /// </summary>
        private int? _pendingDraftBranchId;

        // Error Handling
        private string _errorMessage = string.Empty;
        public string ErrorMessage
        {
            get => _errorMessage;
            // Every assigned message, including the empty string used to clear it, is stored as
            // returned by FriendlyError.ForPanel.
            set => SetProperty(ref _errorMessage, FriendlyError.ForPanel(value));
        }

        private bool _isSaving;
        public bool IsSaving
        {
            get => _isSaving;
            set => SetProperty(ref _isSaving, value);
        }

        // Commands
        public ICommand AddProductCommand { get; }
        public ICommand IncreaseQuantityCommand { get; }
        public ICommand DecreaseQuantityCommand { get; }
        public ICommand ConfirmTransferCommand { get; }
        public ICommand ClearSearchCommand { get; }
        public ICommand SelectSearchResultCommand { get; }
        public ICommand CyclePackagingCommand { get; }
        public ICommand OpenQuickMenuCommand { get; }
        public ICommand DeleteItemCommand { get; }
        public ICommand RemoveItemCommand => DeleteItemCommand; // Alias
        public ICommand RemoveSelectedItemCommand { get; }
        public ICommand CloseErrorCommand { get; }
        public ICommand FocusSearchResultsCommand { get; }
        public ICommand CloseCommand { get; }
        public ICommand AddBranchCommand { get; }

        /// <summary>
        /// The transfer type defaults to the outgoing value. Order matters here. Settings load
        /// first because packaging and sounds read them. Branches start loading without being
        /// awaited. The draft is restored after the PropertyChanged and CollectionChanged handlers
        /// are attached, so restored rows are watched. Draft saves are skipped during the restore,
        /// and RestoreDraft recalculates totals itself.
        /// </summary>
        public StockTransferDialogViewModel(Action closeAction, string transferType = "خروج")
        {
            _closeAction = closeAction;
            _transferType = transferType;

            LoadSettings();
            // Not awaited. The branch list is applied in a queued dispatcher callback that runs
            // after the constructor returns, and by then RestoreDraft has already set any pending
            // branch id.
            LoadBranchesAsync();

            AddProductCommand = new RelayCommand(
                execute: async () => await AddProductAsync());

            IncreaseQuantityCommand = new RelayCommand(
                execute: (item) => IncreaseQuantity(item as StockTransferItem));

            DecreaseQuantityCommand = new RelayCommand(
                execute: (item) => DecreaseQuantity(item as StockTransferItem));

            // Disabled while IsSaving is true, so a second click cannot start another save while
            // the first one is in progress.
            ConfirmTransferCommand = new RelayCommand(
                execute: async () => await ConfirmTransferAsync(),
                canExecute: () => !IsSaving);

            OpenQuickMenuCommand = new RelayCommand(
                execute: () => OpenQuickMenu());

            CloseErrorCommand = new RelayCommand(
                execute: () => ErrorMessage = string.Empty);

            CloseCommand = new RelayCommand(
                execute: RequestClose);

            AddBranchCommand = new RelayCommand(
                execute: async () => await AddBranchAsync());

            ClearSearchCommand = new RelayCommand(
                execute: () =>
                {
                    SearchBarcode = string.Empty;
                    SearchResults.Clear();
                    HasSearchResults = false;
                    RefocusSearchBox();
                });

            SelectSearchResultCommand = new RelayCommand(
                execute: SelectSearchResult);

            // Popup handles Down→first-option internally; this command is a no-op.
            FocusSearchResultsCommand = new RelayCommand(
                execute: () => { });

            // Enabled only when packaging is switched on and the selected row offers more than one
            // packaging.
            CyclePackagingCommand = new RelayCommand(
                execute: CycleSelectedItemPackaging,
                canExecute: () => IsPackagingEnabled && (SelectedItem?.HasMultiplePackagings ?? false));

            RemoveSelectedItemCommand = new RelayCommand(
                execute: RemoveSelectedItem,
                canExecute: () => SelectedItem != null);

            // This function signature in XAML takes an item
            DeleteItemCommand = new RelayCommand(
                execute: (item) =>
                {
                    SelectedItem = item as StockTransferItem;
                    RemoveSelectedItem();
                });

            // Each transfer direction keeps its own draft.
            DraftStore.RegisterFlush(DraftKey, SaveDraftNow);
            // Branch and note changes are saved to the draft. Line changes reach the draft through
            // RecalculateTotals instead.
            PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(SelectedBranch) or nameof(Notes))
                    ScheduleDraftSave();
            };

            TransferItems.CollectionChanged += (s, e) =>
            {
                // Recalculate totals when items change
                RecalculateTotals();

                // Update available quantities in search results when products are scanned
                UpdateSearchResultAvailableQuantities();

                // Makes WPF re-evaluate CanExecute, so commands such as RemoveSelectedItemCommand
                // follow the new row count.
                CommandManager.InvalidateRequerySuggested();

                // Subscribe to item changes
                if (e.NewItems != null)
                {
                    foreach (StockTransferItem item in e.NewItems)
                    {
                        // Each row added from here on is watched, so editing its quantity, price
                        // or packaging refreshes the totals, the draft and the available
                        // quantities shown in open search results.
                        item.PropertyChanged += (sender, args) =>
                        {
                            if (args.PropertyName == nameof(StockTransferItem.Total) ||
                                args.PropertyName == nameof(StockTransferItem.Quantity) ||
                                args.PropertyName == nameof(StockTransferItem.Price) ||
                                args.PropertyName == nameof(StockTransferItem.PackagingUnits))
                            {
                                RecalculateTotals();
                                UpdateSearchResultAvailableQuantities();
                            }
                        };
                    }
                }
            };

            RestoreDraft();
        }

        /// <summary>
        /// Reloads the active branches into the same collection on the UI thread. When there is
        /// exactly one branch, it is selected automatically. A pending draft branch overrides that
        /// choice if it is still among the active branches, and the pending id is cleared either
        /// way. Any exception leaves the list and _branchesLoaded as they were.
        /// </summary>
        private async Task LoadBranchesAsync()
        {
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var branchService = scope.ServiceProvider.GetRequiredService<IBranchService>();
                var branches = await branchService.GetActiveAsync();

                // النقل بين الفروع الفعّالة فقط.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Branches.Clear();
                    foreach (var branch in branches) Branches.Add(branch);
                    _branchesLoaded = true;
                    RaiseBranchState();

                    // الاختيار الوحيد تلقائي.
                    if (Branches.Count == 1)
                    {
                        SelectedBranch = Branches[0];
                    }

                    // المسودّة تغلب الاختيار التلقائي عند التعارض.
                    if (_pendingDraftBranchId.HasValue)
                    {
                        var restored = Branches.FirstOrDefault(b => b.Id == _pendingDraftBranchId.Value);
                        if (restored != null) SelectedBranch = restored;
                        _pendingDraftBranchId = null;
                    }
                });
            }
            catch (Exception ex)
            {
                ErrorMessage = "تعذّر تحميل الفروع: " + ex.Message;
            }
        }

        private void LoadSettings()
        {
            var settings = SettingsService.Load();

            IsPackagingEnabled = settings.Inventory.EnablePackaging;
            ShowQuickMenu = settings.Sales.ShowQuickMenuButton;
            _enableSounds = settings.Sales.EnableSounds;

            CheckPermissions();
        }

        /// <summary>
        /// The role check is an exact, case-sensitive comparison with "Admin". Every other role
        /// takes its value from the Access settings.
        /// </summary>
        private void CheckPermissions()
        {
            // Check current user
            var currentUser = App.CurrentUser;
            if (currentUser == null)
            {
                // Allow by default if no user session
                CanViewStock = true;
                return;
            }

            // Admin has all permissions
            if (currentUser.Role == "Admin")
            {
                CanViewStock = true;
                return;
            }

            // Check settings for other users
            var settings = SettingsService.Load();
            CanViewStock = settings.Access.CanViewStock;
        }

        /// <summary>
        /// Runs one name search and fills SearchResults with each product and how much of it is
        /// still free to move in this transfer.
        /// </summary>
        private async Task SearchProductsAsync(string query)
        {
            // Each search gets a generation; if a newer one starts before this finishes,
            // its results are dropped instead of overwriting the list.
            int generation = ++_searchGeneration;

            if (string.IsNullOrWhiteSpace(query) || query.Trim().Length < 2)
            {
                SearchResults.Clear();
                HasSearchResults = false;
                return;
            }

            // An all-digit or scanner-paced query is a barcode entry, not a name search.
            var trimmedQuery = query.Trim();
            // WasLastInputFromScanner is read from the input behavior as a static flag. Text
            // entered at scanner pace, or made only of digits, never opens the dropdown.
            bool probablyBarcode = SmartBarcodeInputBehavior.WasLastInputFromScanner
                                   || trimmedQuery.All(char.IsDigit);
            if (probablyBarcode)
            {
                SearchResults.Clear();
                HasSearchResults = false;
                return;
            }

            // Waits for any lookup or packaging load still in progress. The generation checks
            // below drop this result if a newer search started in the meantime.
            await _dbLock.WaitAsync();

            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var productService = scope.ServiceProvider.GetRequiredService<IProductService>();
                var products = await productService.SearchProductsAsync(query);

                // أكبر عبوة لكل نتيجة
                var packs = await InventoryDialogsBox.LoadPacksAsync(products.Select(p => p.Id));
                InventoryDialogsBox.Fill(products, packs);

                if (generation != _searchGeneration) return; // a newer search superseded this one

                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (generation != _searchGeneration) return; // re-check: generation may bump while queued

                    SearchResults.Clear();
                    _searchResultsQuery = trimmedQuery;

                    foreach (var product in products)
                    {
                        // Calculate available quantity (stock minus already added in this transfer)
                        double alreadyAdded = TransferItems
                            .Where(item => item.ProductBarcode == product.Barcode)
                            .Sum(item => item.SoldUnits);

                        // Worked example: stock 50 with matching lines whose SoldUnits total 12
                        // shows 38. The value goes negative when the cart already exceeds the
                        // stock.
                        double availableQty = product.Quantity - alreadyAdded;

                        SearchResults.Add(new ProductSearchResult
                        {
                            Product = product,
                            AvailableQuantity = availableQty
                        });
                    }

                    HasSearchResults = SearchResults.Count > 0;
                });
            }
            catch (Exception ex)
            {
                if (generation != _searchGeneration) return;
                SearchResults.Clear();
                HasSearchResults = false;
                ErrorMessage = "خطأ في البحث: " + ex.Message;
            }
            finally
            {
                _dbLock.Release();
            }
        }

        /// <summary>
        /// Resolves the search text in this order: product barcode, then packaging barcode, then
        /// the first name-search result. If none of them matches, it reports that the product was
        /// not found.
        /// </summary>
        private async Task AddProductAsync()
        {
            if (string.IsNullOrWhiteSpace(SearchBarcode)) return;

            ErrorMessage = string.Empty;

            string searchText = SearchBarcode.Trim();

            await _dbLock.WaitAsync();
            ProductPackaging? scannedPackaging = null;
            Product? product;

            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var productService = scope.ServiceProvider.GetRequiredService<IProductService>();

                // Try product first (most common path in inventory).
                product = await productService.GetProductByBarcodeAsync(searchText);

                // Fall back to packaging barcode: scanning a carton's own barcode must still
                // add the carton, not the loose unit.
                if (product == null)
                {
                    var (pkgProduct, pkg) = await productService.GetProductByPackagingBarcodeAsync(searchText, PackagingAudience.All);
                    if (pkgProduct != null)
                    {
                        product = pkgProduct;
                        scannedPackaging = pkg;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = "خطأ في البحث عن المنتج: " + ex.Message;
                if (_enableSounds) SoundManager.PlayError();
                SelectSearchText();
                return;
            }
            finally
            {
                _dbLock.Release();
            }

            // When the text matches no barcode, the top entry of the name-search dropdown is added
            // instead, if the dropdown lists the matches of this very text.
            if (product == null && SearchResults.Any() && _searchResultsQuery == searchText)
            {
                product = SearchResults.First().Product;
            }

            if (product == null)
            {
                ErrorMessage = "المنتج غير موجود في المخزون";
                if (_enableSounds) SoundManager.PlayError();
                // Selecting the text lets the next scan replace the failed code instead of being
                // appended to it.
                SelectSearchText();
                return;
            }

            // AddProductToListAsync waits on _dbLock itself. The lock was released above, because
            // waiting on it twice from the same flow would never return.
            await AddProductToListAsync(product, scannedPackaging);

            // Clear search
            SearchBarcode = string.Empty;
            SearchResults.Clear();
            HasSearchResults = false;

            // Refocus search box
            RefocusSearchBox();
        }

        private async void SelectSearchResult(object? parameter)
        {
            // A dropdown pick passes no scanned packaging, so the line gets the default packaging
            // rule.
            if (parameter is not ProductSearchResult searchResult) return;

            HasSearchResults = false;
            ErrorMessage = string.Empty;

            var product = searchResult.Product;

            await AddProductToListAsync(product, null);

            SearchBarcode = string.Empty;
            SearchResults.Clear();
            HasSearchResults = false;

            // Posted through the dispatcher after the row exists, so that
            // RemoveSelectedItemCommand and CyclePackagingCommand re-check their enabled state
            // against it.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                CommandManager.InvalidateRequerySuggested();
            });

            RefocusSearchBox();
        }

        /// <summary>
        /// Adds one unit of the product in the chosen packaging, or adds 1 to an existing line with
        /// the same barcode and packaging id. When packaging is off, or loading fails, the list
        /// stays empty, and only a scanned packaging or CartLineRule.DefaultPackaging over that
        /// empty list decides the packaging.
        /// </summary>
        private async Task AddProductToListAsync(Product product, ProductPackaging? scannedPackaging)
        {
            // Load packaging options for this product — بكل صفوفها، فالنقل فعلٌ إداريّ.
            var packagings = new List<ProductPackaging>();

            if (IsPackagingEnabled)
            {
                await _dbLock.WaitAsync();

                try
                {
                    using var scope = App.ServiceProvider.CreateScope();
                    var productService = scope.ServiceProvider.GetRequiredService<IProductService>();
                    packagings = await productService.GetProductPackagingsAsync(product.Id, PackagingAudience.All);

                    // Ensure first packaging (القطعة) has correct price.
                    // العبوات ذات السعر الثابت تبقى على سعرها.
                    foreach (var pkg in packagings)
                    {
                        // Prices are rewritten on the loaded packaging objects. The single-unit
                        // packaging takes the product's sale price. Other packagings take the sale
                        // price times their units, rounded to 2 places, unless the product is
                        // fixed-price; for example, 2.50 × 12 gives 30.00.
                        if (pkg.UnitsCount == 1)
                        {
                            pkg.SalePrice = product.SalePrice;
                        }
                        else if (!product.IsFixedPrice)
                        {
                            pkg.SalePrice = Math.Round(product.SalePrice * pkg.UnitsCount, 2);
                        }
                    }
                }
                catch (Exception)
                {
                    // Skip packaging if there's an error
                }
                finally
                {
                    _dbLock.Release();
                }
            }

            // Prefer the packaging the operator scanned; without that, apply the default
            // packaging rule. Scanning a carton's own barcode must land on the carton.
            var packaging = scannedPackaging != null
                ? packagings.FirstOrDefault(p => p.Id == scannedPackaging.Id) ?? scannedPackaging
                : CartLineRule.DefaultPackaging(packagings, UseLargestPackagingNow());

            // The line's Price is the purchase cost, scaled by units and rounded to 3 places. For
            // example, 1.2345 × 6 gives 7.407. Without a packaging, the product's own purchase
            // price is used unchanged.
            decimal purchasePrice = packaging != null
                ? Math.Round(product.PurchasePrice * packaging.UnitsCount, 3)
                : product.PurchasePrice;

            decimal salePrice = packaging?.SalePrice ?? product.SalePrice;
            string packagingName = packaging?.Name ?? "قطعة";
            int packagingUnits = packaging?.UnitsCount ?? 1;
            int? packagingId = packaging?.Id;

            // Remember which packaging was applied so cycling starts from it.
            int packagingIndex = packaging != null ? packagings.IndexOf(packaging) : 0;
            // IndexOf returns -1 when the packaging is the scanned object rather than one from the
            // loaded list, as happens when loading failed. Cycling then starts from the first
            // entry.
            if (packagingIndex < 0) packagingIndex = 0;

            // Check if product with same packaging exists
            var existingItem = TransferItems.FirstOrDefault(i =>
                i.ProductBarcode == product.Barcode &&
                i.PackagingId == packagingId);

            // Matching uses both barcode and packaging id, so the same product in a carton and as
            // loose units stays on two separate lines.
            if (existingItem != null)
            {
                existingItem.Quantity += 1;
                if (_enableSounds) SoundManager.PlayScanBeep();
                SelectedItem = existingItem;
            }
            else
            {
                // StockQuantity records the stock as loaded now. The row keeps the packaging list
                // and the applied index, so cycling continues from the packaging in use.
                var newItem = new StockTransferItem
                {
                    ProductId = product.Id,
                    ProductBarcode = product.Barcode ?? string.Empty,
                    ProductName = product.Name ?? string.Empty,
                    Quantity = 1,
                    Price = purchasePrice,
                    SalePrice = salePrice,
                    PackagingId = packagingId,
                    PackagingName = packagingName,
                    PackagingUnits = packagingUnits,
                    StockQuantity = product.Quantity,
                    CreatedAt = DateTime.Now,
                    AvailablePackagings = packagings, // Set available packagings for CycleToNextPackaging
                    CurrentPackagingIndex = packagingIndex
                };

                TransferItems.Add(newItem);
                if (_enableSounds) SoundManager.PlayScanBeep();
                SelectedItem = newItem;
            }
        }

        private void IncreaseQuantity(StockTransferItem? item)
        {
            if (item == null) return;
            item.Quantity += 1;
            if (_enableSounds) SoundManager.PlayIncrease();
        }

        /// <summary>
        /// At a quantity of 1 or less, including hand-typed fractions such as 0.5, the minus button
        /// removes the line instead of reaching zero.
        /// </summary>
        private void DecreaseQuantity(StockTransferItem? item)
        {
            if (item == null) return;

            if (item.Quantity > 1)
            {
                item.Quantity -= 1;
                if (_enableSounds) SoundManager.PlayDecrease();
            }
            else
            {
                // Quantity is 1, remove the item
                TransferItems.Remove(item);
                if (_enableSounds) SoundManager.PlayDelete();

                // Select the last remaining item
                if (TransferItems.Count > 0)
                {
                    // Selection moves to the last remaining row, not to a neighbour of the removed
                    // one.
                    SelectedItem = TransferItems[^1];
                }

                // Refocus search so the user can keep scanning after the row vanished
                RefocusSearchBox();
            }
        }

        private void RemoveSelectedItem()
        {
            if (SelectedItem == null) return;

            // The removal fires CollectionChanged, which recalculates the totals and the draft.
            TransferItems.Remove(SelectedItem);
            if (_enableSounds) SoundManager.PlayDelete();

            // Select the last remaining item
            if (TransferItems.Count > 0)
            {
                SelectedItem = TransferItems[^1];
            }

            // Refocus search so the user can keep scanning after the row vanished
            RefocusSearchBox();
        }

        private void CycleSelectedItemPackaging()
        {
            if (SelectedItem == null || !SelectedItem.HasMultiplePackagings) return;

            // CycleToNextPackaging changes the row's packaging. Totals are then recalculated here
            // directly as well as through the row's change events.
            SelectedItem.CycleToNextPackaging();
            if (_enableSounds) SoundManager.PlayScanBeep(); // Sound for changing packaging
            RecalculateTotals();
        }

        private void RecalculateTotals()
        {
            // Every line edit ends up here, so this also schedules the draft save. An empty cart
            // clears the stored draft through ScheduleDraftSave.
            TotalAmount = TransferItems.Sum(i => i.Total);
            ProductCount = TransferItems.Count;
            HasItems = TransferItems.Count > 0;
            ScheduleDraftSave();
        }

        // --- Auto-save draft (unconfirmed lines) -------------------------------

        // لكل نوعٍ من النقل مسودّته المستقلّة.
        private string DraftKey => "stock_transfer_" + (IsOutgoing ? "out" : "in");

        /// <summary>يلتقط الأصناف غير المؤكَّدة والفرع والملاحظات في مسودّة واحدة.</summary>
        private Shared.Drafts.ScreenDraft BuildDraft()
        {
            // A single document numbered 1 holds the whole cart, and RestoreDraft reads back only
            // Documents[0].
            var doc = new Shared.Drafts.DraftDocument { Number = 1, Notes = Notes };
            doc.SetContext("transferType", _transferType);
            if (SelectedBranch != null)
            {
                // The branch is stored by both id and name. The restore uses only the id, matched
                // against the active branch list.
                doc.SetContext("branchId", SelectedBranch.Id.ToString());
                doc.SetContext("branchName", SelectedBranch.Name ?? string.Empty);
            }

            foreach (var item in TransferItems)
            {
                var line = new Shared.Drafts.DraftLine
                {
                    Barcode = item.ProductBarcode ?? string.Empty,
                    Name = item.ProductName ?? string.Empty,
                    Quantity = item.Quantity,
                    Price = item.Price,
                    PackagingId = item.PackagingId,
                    PackagingName = item.PackagingName,
                    PackagingUnits = item.PackagingUnits,
                    StockQuantity = item.StockQuantity,
                    ProductId = item.ProductId
                };
                // DraftLine has no sale-price field, so the sale price is written as an
                // invariant-culture string. RestoreDraft parses it the same way, which keeps the
                // decimal separator independent of Windows regional settings.
                line.Set("salePrice", item.SalePrice.ToString(System.Globalization.CultureInfo.InvariantCulture));
                doc.Lines.Add(line);
            }

            return new Shared.Drafts.ScreenDraft { SavedAt = DateTime.Now, Documents = { doc } };
        }

        private void ScheduleDraftSave()
        {
            // Skipped during a restore, so a half-rebuilt cart is never written back. An empty
            // snapshot clears the stored draft. Errors are swallowed so that saving can never
            // interrupt editing.
            if (_isRestoringDraft) return;
            try
            {
                var snap = BuildDraft();
                if (snap.HasContent())
                    DraftStore.ScheduleSave(DraftKey, snap);
                else
                    DraftStore.Clear(DraftKey);
            }
            catch { }
        }

        /// <summary>
        /// Works like ScheduleDraftSave but writes at once through DraftStore.SaveNow. RequestClose
        /// calls it before asking, and it is also registered with DraftStore for this key.
        /// </summary>
        private void SaveDraftNow()
        {
            if (_isRestoringDraft) return;
            try
            {
                var snap = BuildDraft();
                if (snap.HasContent()) DraftStore.SaveNow(DraftKey, snap);
                else DraftStore.Clear(DraftKey);
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds lines only from a version-1 draft that has content. Restored rows keep the
        /// saved packaging name and units but get an empty AvailablePackagings list. A zero or
        /// negative saved unit count becomes 1.
        /// </summary>
        private void RestoreDraft()
        {
            try
            {
                var data = DraftStore.Load<Shared.Drafts.ScreenDraft>(DraftKey);
                if (data == null || data.Version != 1 || !data.HasContent()) return;

                _isRestoringDraft = true;
                var doc = data.Documents[0];
                foreach (var line in doc.Lines)
                {
                    // A missing or unreadable sale price leaves salePrice at 0 rather than failing
                    // the restore.
                    decimal.TryParse(line.Get("salePrice"), System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out decimal salePrice);
                    TransferItems.Add(new StockTransferItem
                    {
                        ProductId = line.ProductId,
                        ProductBarcode = line.Barcode,
                        ProductName = line.Name,
                        Quantity = line.Quantity,
                        Price = line.Price,
                        SalePrice = salePrice,
                        PackagingId = line.PackagingId,
                        PackagingName = line.PackagingName ?? "قطعة",
                        PackagingUnits = line.PackagingUnits <= 0 ? 1 : line.PackagingUnits,
                        StockQuantity = line.StockQuantity,
                        CreatedAt = DateTime.Now,
                        AvailablePackagings = new List<Models.ProductPackaging>()
                    });
                }

                if (!string.IsNullOrWhiteSpace(doc.Notes)) Notes = doc.Notes;
                // The branch cannot be selected yet because branches may still be loading.
                // LoadBranchesAsync applies this id once the list arrives.
                _pendingDraftBranchId = int.TryParse(doc.GetContext("branchId"), out var bid) ? bid : null;
                // Cleared before RecalculateTotals, so that call saves the restored cart again.
                // The handlers skipped the draft save while restoring, so this call writes it
                // with the final totals.
                _isRestoringDraft = false;
                RecalculateTotals();
            }
            catch
            {
                _isRestoringDraft = false;
                // A bad draft must never block opening the dialog; start fresh.
            }
        }

        /// <summary>
        /// يؤكّد النقل ويحفظه دفعةً واحدة. عند الفشل تبقى الأصناف والمسودّة على الشاشة،
        /// ولا تُمسح المسودّة قبل التأكّد من الحفظ.
        /// </summary>
        private async Task ConfirmTransferAsync()
        {
            if (TransferItems.Count == 0)
            {
                DialogHelper.ShowWarning("لا توجد منتجات للنقل", "تحذير");
                return;
            }

            if (SelectedBranch == null)
            {
                // With no active branches, the warning asks the operator to add one first.
                // Otherwise it names the branch field that this direction needs.
                DialogHelper.ShowWarning(HasNoBranches ? AddBranchFirstMessage
                    : IsOutgoing ? "يرجى اختيار الفرع المستقبل" : "يرجى اختيار الفرع المرسل", "تحذير");
                return;
            }

            string directionText = IsOutgoing ? "إلى" : "من";
            string stockActionText = IsOutgoing ? "سيتم خصم الكميات من المخزون." : "سيتم إضافة الكميات للمخزون.";
            if (!DialogHelper.ConfirmDestructive(
                    $"هل تريد تأكيد {_transferType} {TransferItems.Count} منتج {directionText} فرع \"{SelectedBranch.Name}\"؟\n\n" +
                    $"الإجمالي: {TotalAmount:N2}\n\n" + stockActionText,
                    "تأكيد " + _transferType, "تأكيد " + _transferType))
            {
                return;
            }

            // Count and branch name are captured now because the cart is cleared before the
            // success message uses them.
            int count = TransferItems.Count;
            string branchName = SelectedBranch.Name;

            IsSaving = true;
            // One document committed atomically: all lines move together or nothing does.
            Shared.Services.StockMovementResult<StockTransfer> result;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var transferService = scope.ServiceProvider.GetRequiredService<IStockTransferService>();
                // TransferItems.ToList() keeps row order, which lets result.ProblemLine index
                // straight back into TransferItems.
                result = await transferService.CreateTransferAsync(new StockTransfer
                {
                    TransferType = _transferType,
                    BranchName = branchName,
                    Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim()
                }, TransferItems.ToList());
            }
            catch (Exception writeFailure)
            {
                // Nothing is reported as created.
                result = new Shared.Services.StockMovementResult<StockTransfer>
                {
                    Message = "تعذّر حفظ عملية النقل — لم يُحفظ شيء والأصناف باقيةٌ على الشاشة.\n\n" +
                              "التفاصيل للدعم: " + writeFailure.Message
                };
            }
            finally
            {
                // Reset in finally, so a failed or thrown save re-enables the confirm button.
                IsSaving = false;
            }

            if (!result.Success || result.Document == null)
            {
                if (_enableSounds) SoundManager.PlayError();
                // A rejected line points at the exact row that can no longer move.
                if (result.ProblemLine is int problemIndex &&
                    problemIndex >= 0 && problemIndex < TransferItems.Count)
                {
                    // The index is range-checked first, so an out-of-range ProblemLine just shows
                    // the message without changing the selection.
                    SelectedItem = TransferItems[problemIndex];
                }
                DialogHelper.ShowError(result.Message, "خطأ");
                return; // الأصناف والمسودة باقيتان — لا شيء يُمسح قبل التأكّد من القيد
            }

            var stockTransfer = result.Document;

            // Clear the screen first; the confirmation and the notifications
            // must never be what makes a committed transfer look lost.
            try { TransferItems.Clear(); } catch { }
            try { DraftStore.Clear(DraftKey); } catch { }

            // Each broadcast has its own try, so a failing listener cannot stop the other
            // broadcast or the closing steps.
            try { TransferEvents.RaiseTransferCompleted(stockTransfer); }
            catch (Exception eventFailure) { System.Diagnostics.Debug.WriteLine($"Stock transfer: transfer-completed broadcast failed: {eventFailure}"); }
            try { InventoryEvents.RaiseProductsChanged(null); }
            catch (Exception eventFailure) { System.Diagnostics.Debug.WriteLine($"Stock transfer: products broadcast failed: {eventFailure}"); }

            try
            {
                if (_enableSounds) SoundManager.PlaySuccess();
            }
            catch { }
            try
            {
                string directionDone = IsOutgoing ? "إلى" : "من";
                DialogHelper.ShowSuccess(
                    $"تم {_transferType} {count} منتج {directionDone} فرع \"{branchName}\" بنجاح\n" +
                    $"رقم العملية: {stockTransfer.TransferNumber}",
                    "نجح");
            }
            catch { }
            // Closes through _closeAction directly rather than RequestClose. The cart is already
            // empty, so the close question would not appear anyway.
            _closeAction();
        }

        // -------- QuickMenuDialog --------

        private void OpenQuickMenu()
        {
            try
            {
                // Owned by the main window and shown modally, so ShowDialog returns only after the
                // quick menu closes.
                var dialog = new Shared.Components.QuickMenuDialog
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };

                if (dialog.ShowDialog() == true && dialog.SelectedProduct != null)
                {
                    AddProductFromQuickMenu(dialog.SelectedProduct);
                }

                // Whether the dialog was accepted or just opened and closed, the operator
                // expects to be back in the search box ready to keep scanning.
                RefocusSearchBox();
            }
            catch (Exception ex)
            {
                ErrorMessage = "خطأ في فتح القائمة السريعة: " + ex.Message;
                RefocusSearchBox();
            }
        }

        /// <summary>
        /// OpenQuickMenu does not await this method, so its RefocusSearchBox can run before the row
        /// is added. The add goes through the same path as scanning, so the line stacks onto an
        /// existing one and gets the same packaging and sound.
        /// </summary>
        private async void AddProductFromQuickMenu(Product product)
        {
            ErrorMessage = string.Empty;

            // Reuse the same add-to-list path so packaging, sounds, and existing-line stacking all work.
            await AddProductToListAsync(product, null);

            // Refresh command-enabled state once the row is live.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                CommandManager.InvalidateRequerySuggested();
            });
        }

        // -------- Helper Methods --------

        public void RefocusSearchBox()
        {
            // Toggle property to trigger focus in view
            ShouldFocusSearchBox = true;
            // Reset after a short delay to allow re-triggering
            Task.Delay(100).ContinueWith(_ =>
            {
                // The reset runs in a thread-pool continuation, so it goes back to the UI thread
                // before changing the bound property.
                Application.Current.Dispatcher.Invoke(() => ShouldFocusSearchBox = false);
            });
        }

        public void SelectSearchText()
        {
            // Request the view to select its barcode text so the next scan / keystroke overwrites it
            ShouldSelectSearchText = true;
            Task.Delay(100).ContinueWith(_ =>
            {
                // Same pulse as ShouldFocusSearchBox: the reset to false lets the next request
                // raise a change again.
                Application.Current.Dispatcher.Invoke(() => ShouldSelectSearchText = false);
            });
        }

        /// <summary>
        /// Repeats the availability arithmetic of SearchProductsAsync on the results already shown
        /// whenever the cart changes. For example, a line whose SoldUnits is 5, against stock 20,
        /// shows 15.
        /// </summary>
        private void UpdateSearchResultAvailableQuantities()
        {
            // Only update if search results are currently displayed
            if (!HasSearchResults || SearchResults.Count == 0) return;

            foreach (var result in SearchResults)
            {
                // Calculate available quantity (stock minus already added in this transfer)
                double alreadyAdded = TransferItems
                    .Where(item => item.ProductBarcode == result.Barcode)
                    .Sum(item => item.SoldUnits);

                result.AvailableQuantity = result.Product.Quantity - alreadyAdded;
            }
        }
    }
}
