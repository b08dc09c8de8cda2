/*
 * Drives a dialog that collects damaged or expired stock lines and posts them as one damage
 * record. Typing in the search box is debounced into a name search. A scanned or all-digit entry
 * is resolved by AddProductAsync through product and packaging barcodes. Both paths end in
 * AddProductToListAsync, which prices each line at purchase price per packaging and merges
 * repeated scans into one line. Every change to lines or notes leads to a delayed draft save, and
 * the constructor restores that draft last. Database work shares one semaphore, and
 * ConfirmDamageAsync hands the lines to IDamagedGoodsService, then clears everything and closes on
 * success.
 */
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Components;
using pos_app.Shared.Drafts;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Shared.Behaviors;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace pos_app.Screens.Inventory.Dialogs
{
    /// <summary>
    /// View model for the damage dialog. It owns the line list, the search state and the draft, and
    /// it closes the dialog only through the callback passed to the constructor.
    /// </summary>
    public class DamagedGoodsDialogViewModel : BaseViewModel
    {
        private readonly Action _closeAction;
        /// <summary>
        /// Lets only one database operation run at a time across search, barcode lookup and
        /// packaging loading. SemaphoreSlim is not reentrant, so a method holding it must not await
        /// another method that waits on it.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _dbLock = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// Read from settings in LoadSettings. Every sound call checks it first.
        /// </summary>
        private bool _enableSounds = true;

        private string _searchBarcode = string.Empty;
        public string SearchBarcode
        {
            get => _searchBarcode;
            set
            {
                // Only an actual change of text starts a new delayed name search. Assigning the
                // same text again does nothing.
                if (SetProperty(ref _searchBarcode, value))
                    ScheduleNameSearch(_searchBarcode);
            }
        }

        private bool _isSaving;
        /// <summary>
        /// Token source of the pending debounce delay. It is replaced on every keystroke, so only
        /// the last pause in typing runs a search.
        /// </summary>
        private CancellationTokenSource _typingCts;
        /// <summary>
        /// Increases on every search start and every clear. A search keeps its own copy and drops
        /// its results if the counter has moved. For example, a search started as 3 is ignored once
        /// clearing the box raises the counter to 4.
        /// </summary>
        private int _searchGeneration;
        /// <summary>
        /// Trimmed query whose matches are currently listed in SearchResults.
        /// </summary>
        private string _searchResultsQuery = string.Empty;

        /// <summary>
        /// Debounces typing. Each call cancels the previous delay, and text with fewer than two
        /// non-blank characters clears the results at once. It is async void, so it is only fired
        /// from the setter and never awaited.
        /// </summary>
        private async void ScheduleNameSearch(string text)
        {
            _typingCts?.Cancel();
            if (string.IsNullOrWhiteSpace(text) || text.Trim().Length < 2)
            {
                // Raising the generation here makes any search already in flight discard its
                // results instead of refilling the list the user just cleared.
                _searchGeneration++;
                SearchResults.Clear();
                HasSearchResults = false;
                return;
            }

            var cts = new CancellationTokenSource();
            _typingCts = cts;
            // Waits 140 ms. Typing again within that time cancels the token, and this call ends
            // without searching.
            try { await Task.Delay(140, cts.Token); }
            catch (OperationCanceledException) { return; }
            if (cts.IsCancellationRequested) return;
            await SearchProductsAsync(text);
        }

        private ObservableCollection<ProductSearchResult> _searchResults = new ObservableCollection<ProductSearchResult>();
        public ObservableCollection<ProductSearchResult> SearchResults
        {
            get => _searchResults;
            set => SetProperty(ref _searchResults, value);
        }

        private bool _hasSearchResults = false;
        public bool HasSearchResults
        {
            get => _hasSearchResults;
            set => SetProperty(ref _hasSearchResults, value);
        }

        private ProductSearchResult _selectedSearchResult;
        public ProductSearchResult SelectedSearchResult
        {
            get => _selectedSearchResult;
            set => SetProperty(ref _selectedSearchResult, value);
        }

        private bool _shouldFocusSearchBox = false;
        public bool ShouldFocusSearchBox
        {
            get => _shouldFocusSearchBox;
            set => SetProperty(ref _shouldFocusSearchBox, value);
        }

        private bool _shouldSelectSearchText = false;
        public bool ShouldSelectSearchText
        {
            get => _shouldSelectSearchText;
            set => SetProperty(ref _shouldSelectSearchText, value);
        }

        public ObservableCollection<DamagedGoodsItem> DamageItems { get; } = new ObservableCollection<DamagedGoodsItem>();

        public ObservableCollection<DamagedGoodsItem> Items => DamageItems;

        private DamagedGoodsItem _selectedItem;
        public DamagedGoodsItem SelectedItem
        {
            get => _selectedItem;
            set => SetProperty(ref _selectedItem, value);
        }

        private decimal _totalAmount = 0;
        /// <summary>
        /// Sum of line totals, written only by RecalculateTotals. The confirmation prompt shows it
        /// as the loss.
        /// </summary>
        public decimal TotalAmount
        {
            get => _totalAmount;
            set => SetProperty(ref _totalAmount, value);
        }

        private int _productCount = 0;
        public int ProductCount
        {
            get => _productCount;
            set => SetProperty(ref _productCount, value);
        }

        private bool _hasItems = false;
        public bool HasItems
        {
            get => _hasItems;
            set => SetProperty(ref _hasItems, value);
        }

        private string _notes = string.Empty;
        public string Notes
        {
            get => _notes;
            set => SetProperty(ref _notes, value);
        }

        private bool _isPackagingEnabled = false;
        public bool IsPackagingEnabled
        {
            get => _isPackagingEnabled;
            set => SetProperty(ref _isPackagingEnabled, value);
        }

        private bool _showQuickMenu = true;
        public bool ShowQuickMenu
        {
            get => _showQuickMenu;
            set => SetProperty(ref _showQuickMenu, value);
        }
        
        private bool _canViewStock = true;
        public bool CanViewStock
        {
            get => _canViewStock;
            set => SetProperty(ref _canViewStock, value);
        }

        private string _errorMessage = string.Empty;
        public string ErrorMessage
        {
            get => _errorMessage;
            // The value is stored as returned by FriendlyError.ForPanel, so the panel shows that
            // form rather than the exact text assigned.
            set => SetProperty(ref _errorMessage, FriendlyError.ForPanel(value));
        }

        public bool IsSaving
        {
            get => _isSaving;
            set => SetProperty(ref _isSaving, value);
        }

        public ICommand AddProductCommand { get; }
        public ICommand IncreaseQuantityCommand { get; }
        public ICommand DecreaseQuantityCommand { get; }
        public ICommand ConfirmDamageCommand { get; }
        public ICommand ClearSearchCommand { get; }
        public ICommand SelectSearchResultCommand { get; }
        public ICommand CyclePackagingCommand { get; }
        public ICommand OpenQuickMenuCommand { get; }
        public ICommand OpenReportsCommand { get; }
        public ICommand DeleteItemCommand { get; }
        public ICommand RemoveSelectedItemCommand { get; }
        public ICommand CloseErrorCommand { get; }
        public ICommand FocusSearchResultsCommand { get; }
        public ICommand CloseCommand { get; }
        public ICommand RemoveItemCommand => DeleteItemCommand;

        public DamagedGoodsDialogViewModel(Action closeAction)
        {
            _closeAction = closeAction;

            // Settings load before the commands are built, because the CanExecute of
            // CyclePackagingCommand reads IsPackagingEnabled.
            LoadSettings();

            AddProductCommand = new RelayCommand(async () => await AddProductAsync());
            IncreaseQuantityCommand = new RelayCommand(item => IncreaseQuantity(item as DamagedGoodsItem));
            DecreaseQuantityCommand = new RelayCommand(item => DecreaseQuantity(item as DamagedGoodsItem));
            // CanExecute is false while IsSaving is true, which covers the span of the service
            // call in ConfirmDamageAsync.
            ConfirmDamageCommand = new RelayCommand(async () => await ConfirmDamageAsync(), () => !IsSaving);
            OpenQuickMenuCommand = new RelayCommand(OpenQuickMenu);
            OpenReportsCommand = new RelayCommand(OpenReports);
            CloseErrorCommand = new RelayCommand(() => ErrorMessage = string.Empty);
            CloseCommand = new RelayCommand(() => _closeAction());

            ClearSearchCommand = new RelayCommand(() =>
            {
                SearchBarcode = string.Empty;
                SearchResults.Clear();
                HasSearchResults = false;
                RefocusSearchBox();
            });
            SelectSearchResultCommand = new RelayCommand(SelectSearchResult);
            FocusSearchResultsCommand = new RelayCommand(() => { });

            CyclePackagingCommand = new RelayCommand(
                () => CycleSelectedItemPackaging(),
                () => IsPackagingEnabled && (SelectedItem?.HasMultiplePackagings ?? false)
            );

            RemoveSelectedItemCommand = new RelayCommand(() => RemoveSelectedItem(), () => SelectedItem != null);
            // Makes the row passed as the parameter the selection first, so removal and the
            // reselection that follows both go through RemoveSelectedItem.
            DeleteItemCommand = new RelayCommand(item =>
            {
                SelectedItem = item as DamagedGoodsItem;
                RemoveSelectedItem();
            });

            // المسودة: يحفظ التبليغات التي لم تُثبَّت بمجرد كتابتها
            // (وتشمل الإلغاء الذي يُقفل معه بغير حفظ) — الحفظ الفعلي مؤخر
            DraftStore.RegisterFlush(DraftKey, SaveDraftNow);
            // Edits to Notes do not pass through RecalculateTotals, so they schedule the draft
            // save themselves.
            PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Notes)) ScheduleDraftSave();
            };

            // Every add, remove or clear recomputes the totals, updates the available quantities
            // shown in open search results, and asks WPF to requery command states such as
            // RemoveSelectedItemCommand.
            DamageItems.CollectionChanged += (s, e) =>
            {
                RecalculateTotals();
                UpdateSearchResultAvailableQuantities();
                CommandManager.InvalidateRequerySuggested();

                if (e.NewItems != null)
                {
                    foreach (DamagedGoodsItem item in e.NewItems)
                    {
                        // Each new line gets its own listener, so editing the quantity, price or
                        // packaging of a row updates the totals and the search availability.
                        item.PropertyChanged += (sender, args) =>
                        {
                            if (args.PropertyName == nameof(DamagedGoodsItem.Total) ||
                                args.PropertyName == nameof(DamagedGoodsItem.Quantity) ||
                                args.PropertyName == nameof(DamagedGoodsItem.Price) ||
                                args.PropertyName == nameof(DamagedGoodsItem.PackagingUnits))
                            {
                                RecalculateTotals();
                                UpdateSearchResultAvailableQuantities();
                            }
                        };
                    }
                }
            };

            // Restore runs last, after the collection listener is attached, so restored lines get
            // the same per-line handlers as lines added by hand.
            RestoreDraft();
        }

        /// <summary>
        /// Reads settings on every call, so a change to the largest-packaging option applies to the
        /// next added line without reopening the dialog.
        /// </summary>
        private static bool UseLargestPackagingNow()
        {
            var d = SettingsService.Load();
            return d.Inventory.DamagedUseLargestPackaging;
        }

        private void LoadSettings()
        {
            var settings = SettingsService.Load();
            
            IsPackagingEnabled = settings.Inventory.EnablePackaging;
            ShowQuickMenu = settings.Sales.ShowQuickMenuButton; 
            _enableSounds = settings.Sales.EnableSounds;        
            
            CheckPermissions();
        }

        private void CheckPermissions()
        {
            var user = App.CurrentUser;
            // With no logged-in user, or a user in the Admin role, stock is always viewable. Any
            // other user follows the Access.CanViewStock setting.
            if (user == null || user.Role == "Admin") { CanViewStock = true; return; }
            
            var settings = SettingsService.Load();
            CanViewStock = settings.Access.CanViewStock;
        }

        private async Task SearchProductsAsync(string query)
        {
            // Claims a new generation on entry. Results are applied only if no later search or
            // clear happened in the meantime.
            int generation = ++_searchGeneration;

            if (string.IsNullOrWhiteSpace(query) || query.Trim().Length < 2)
            {
                SearchResults.Clear();
                HasSearchResults = false;
                return;
            }

            var trimmedQuery = query.Trim();
            // Scanner input or all-digit text counts as a barcode and gets no name search, so the
            // results list is emptied. AddProductAsync resolves such text by barcode instead.
            bool isLikelyBarcode = SmartBarcodeInputBehavior.WasLastInputFromScanner ||
                                   trimmedQuery.All(char.IsDigit);
            if (isLikelyBarcode)
            {
                SearchResults.Clear();
                HasSearchResults = false;
                return;
            }

            await _dbLock.WaitAsync();
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var productService = scope.ServiceProvider.GetRequiredService<IProductService>();

                var products = await productService.SearchProductsAsync(query);
                // Passes the found products, together with the packs loaded for their ids, to
                // InventoryDialogsBox.Fill before the generation check.
                InventoryDialogsBox.Fill(products,
                    await InventoryDialogsBox.LoadPacksAsync(products.Select(p => p.Id)));
                // Checked twice. The check here skips the dispatcher call entirely, and the check
                // inside it catches a search or clear that changed the counter while the call was
                // queued.
                if (generation != _searchGeneration) return;

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (generation != _searchGeneration) return;

                    SearchResults.Clear();
                    _searchResultsQuery = trimmedQuery;
                    foreach (var product in products)
                    {
                        // Available quantity subtracts what the list already claims for that
                        // barcode. For example, stock of 40 with lines totalling 12 damaged units
                        // shows 28.
                        var damagedQty = DamageItems
                            .Where(item => item.ProductBarcode == product.Barcode)
                            .Sum(item => item.DamagedUnits);
                        var availableQty = product.Quantity - damagedQty;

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
        /// Resolves the typed or scanned text in three steps: first as a product barcode, then as a
        /// packaging barcode (which also fixes the packaging to use), and last by falling back to
        /// the first entry of the current search results.
        /// </summary>
        private async Task AddProductAsync()
        {
            if (string.IsNullOrWhiteSpace(SearchBarcode))
                return;

            ErrorMessage = string.Empty;
            var originalSearchText = SearchBarcode.Trim();

            await _dbLock.WaitAsync();
            ProductPackaging scannedPackaging = null;
            Product product;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var productService = scope.ServiceProvider.GetRequiredService<IProductService>();

                product = await productService.GetProductByBarcodeAsync(originalSearchText);

                if (product == null)
                {
                    // البحث في العبوات
                    (Product product, ProductPackaging packaging) packageResult =
                            await productService.GetProductByPackagingBarcodeAsync(
                                originalSearchText,
                                PackagingAudience.All);
                    if (packageResult.product != null)
                    {
                        product = packageResult.product;
                        scannedPackaging = packageResult.packaging;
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
                // The lock is released before AddProductToListAsync, which waits on the same
                // semaphore to load packagings. Holding it across that call would block forever.
                _dbLock.Release();
            }

            // Lets a name typed in the box be added in one step when a search has already listed
            // matches.
            if (product == null && SearchResults.Any() && _searchResultsQuery == originalSearchText)
            {
                product = SearchResults.First().Product;
            }

            if (product == null)
            {
                ErrorMessage = "المنتج غير موجود في المخزون";
                if (_enableSounds) SoundManager.PlayError();
                // On failure the text stays in the box and is selected, so the next scan or
                // keystroke replaces it.
                SelectSearchText();
                return;
            }

            await AddProductToListAsync(product, scannedPackaging);

            SearchBarcode = string.Empty;
            SearchResults.Clear();
            HasSearchResults = false;

            RefocusSearchBox();
        }

        /// <summary>
        /// Adds the picked search result with its default packaging. It then clears the search and
        /// requeries commands on the dispatcher, so buttons tied to the new selection update.
        /// </summary>
        private async void SelectSearchResult(object parameter)
        {
            if (!(parameter is ProductSearchResult result))
                return;

            HasSearchResults = false;

            ErrorMessage = string.Empty;
            var product = result.Product;
            await AddProductToListAsync(product, null);

            SearchBarcode = string.Empty;
            SearchResults.Clear();
            HasSearchResults = false;

            await Application.Current.Dispatcher.InvokeAsync(() => CommandManager.InvalidateRequerySuggested());
            RefocusSearchBox();
        }

        /// <summary>
        /// Builds a new line for a product or adds one to a matching line. Packagings load only
        /// when packaging is enabled. A failed load is swallowed and leaves an empty list, so the
        /// line falls back to a single piece.
        /// </summary>
        private async Task AddProductToListAsync(Product product, ProductPackaging scannedPackaging)
        {
            var packagings = new List<ProductPackaging>();

            if (IsPackagingEnabled)
            {
                await _dbLock.WaitAsync();
                try
                {
                    using var scope = App.ServiceProvider.CreateScope();
                    var productService = scope.ServiceProvider.GetRequiredService<IProductService>();
                    packagings = await productService.GetProductPackagingsAsync(product.Id, PackagingAudience.All);

                    // Sale prices are recomputed from the product. A one-unit packaging always
                    // takes the product price. Other packagings take price times units unless the
                    // product is fixed-price, e.g. 1.25 × 6 = 7.50.
                    foreach (var pkg in packagings)
                    {
                        if (pkg.UnitsCount == 1)
                            pkg.SalePrice = product.SalePrice;
                        else if (!product.IsFixedPrice)
                            pkg.SalePrice = Math.Round(product.SalePrice * pkg.UnitsCount, 2);
                    }
                }
                catch (Exception)
                { }
                finally
                {
                    _dbLock.Release();
                }
            }

            ProductPackaging packaging;

            if (scannedPackaging != null)
            {
                // Prefers the freshly loaded copy of the scanned packaging, so the line's
                // packaging list and index refer to the same object. If the scanned packaging is
                // missing from the list, it is used as it is.
                packaging = packagings.FirstOrDefault(p => p.Id == scannedPackaging.Id) ?? scannedPackaging;
            }
            else
            {
                // Without a scan, CartLineRule.DefaultPackaging picks from the loaded list
                // according to the largest-packaging setting.
                packaging = CartLineRule.DefaultPackaging(packagings, UseLargestPackagingNow());
            }

            // The loss is valued at purchase price scaled by the packaging's units and rounded to
            // three decimals, e.g. 2.5 × 12 = 30.000. With no packaging, the single-piece purchase
            // price is used.
            var unitPrice = packaging != null
                ? Math.Round(product.PurchasePrice * packaging.UnitsCount, 3)
                : product.PurchasePrice;
            
            var sellingPrice = packaging?.SalePrice ?? product.SalePrice;

            var packagingName = packaging?.Name ?? "قطعة";
            var packagingUnits = packaging?.UnitsCount ?? 1;
            var packagingId = packaging?.Id;
            // A packaging not found in the list, such as a scanned one the load did not return,
            // gives -1 and is stored as index 0.
            var packagingIndex = packaging != null ? packagings.IndexOf(packaging) : 0;
            if (packagingIndex < 0) packagingIndex = 0;

            // Lines merge on barcode plus packaging id. Scanning the same product in another
            // packaging therefore starts a separate line rather than adding to the first.
            var existingItem = DamageItems.FirstOrDefault(i =>
                i.ProductBarcode == product.Barcode &&
                i.PackagingId == packagingId);

            if (existingItem != null)
            {
                existingItem.Quantity += 1;
                if (_enableSounds) SoundManager.PlayScanBeep();
                SelectedItem = existingItem;
            }
            else
            {
                // A new line starts at quantity 1 with a fixed default reason. It keeps the
                // product's stock quantity at the time of adding and the loaded packaging list for
                // later cycling.
                var newItem = new DamagedGoodsItem
                {
                    ProductId = product.Id,
                    ProductBarcode = product.Barcode ?? string.Empty,
                    ProductName = product.Name ?? string.Empty,
                    Reason = "انتهاء الصلاحية",
                    Quantity = 1,
                    Price = unitPrice,
                    SalePrice = sellingPrice,
                    PackagingId = packagingId,
                    PackagingName = packagingName,
                    PackagingUnits = packagingUnits,
                    StockQuantity = product.Quantity,
                    CreatedAt = DateTime.Now,
                    AvailablePackagings = packagings,
                    CurrentPackagingIndex = packagingIndex
                };

                DamageItems.Add(newItem);
                if (_enableSounds) SoundManager.PlayScanBeep();
                SelectedItem = newItem;
            }
        }

        private void IncreaseQuantity(DamagedGoodsItem item)
        {
            if (item == null)
                return;

            item.Quantity += 1;
            if (_enableSounds) SoundManager.PlayIncrease();
        }

        private void DecreaseQuantity(DamagedGoodsItem item)
        {
            if (item == null)
                return;

            // Quantity never drops below 1. Decreasing a line that is at 1 removes it, selects the
            // last remaining line and returns focus to the search box.
            if (item.Quantity > 1)
            {
                item.Quantity -= 1;
                if (_enableSounds) SoundManager.PlayDecrease();
            }
            else
            {
                DamageItems.Remove(item);
                if (_enableSounds) SoundManager.PlayDelete();
                if (DamageItems.Count > 0)
                    SelectedItem = DamageItems[DamageItems.Count - 1];

                RefocusSearchBox();
            }
        }

        /// <summary>
        /// After removal the last line becomes selected, so removal from the keyboard can continue.
        /// With an empty list the selection is left unchanged.
        /// </summary>
        private void RemoveSelectedItem()
        {
            if (SelectedItem == null)
                return;

            DamageItems.Remove(SelectedItem);
            if (_enableSounds) SoundManager.PlayDelete();

            if (DamageItems.Count > 0)
                SelectedItem = DamageItems[DamageItems.Count - 1];

            RefocusSearchBox();
        }

        private void CycleSelectedItemPackaging()
        {
            if (SelectedItem == null || !SelectedItem.HasMultiplePackagings)
                return;

            // The line switches its own packaging. Totals are recomputed here as well as through
            // the line's property listener.
            SelectedItem.CycleToNextPackaging();
            if (_enableSounds) SoundManager.PlayScanBeep();
            RecalculateTotals();
        }

        /// <summary>
        /// Sums the line totals and counts the lines, then schedules a draft save, so every change
        /// that reaches the totals also reaches the draft.
        /// </summary>
        private void RecalculateTotals()
        {
            TotalAmount = DamageItems.Sum(i => i.Total);
            ProductCount = DamageItems.Count;
            HasItems = DamageItems.Count > 0;
            ScheduleDraftSave();
        }

        // ========== حفظ التبليغات غير المثبتة ==========

        private const string DraftKey = "damaged_goods";
        // تُبنى له مسودة كمسودات الشاشات الأخرى حتى يكون للاسترجاع طريق واحد.
        private bool _isRestoringDraft;

        /// <summary>
        /// Packs all lines into a single document numbered 1, along with the notes. Reason and sale
        /// price go into each line's extra values, the price as invariant-culture text so it reads
        /// back the same on any locale.
        /// </summary>
        private ScreenDraft BuildDraft()
        {
            var doc = new DraftDocument { Number = 1, Notes = Notes };
            foreach (var it in DamageItems)
            {
                var line = new DraftLine
                {
                    Barcode = it.ProductBarcode ?? string.Empty,
                    Name = it.ProductName ?? string.Empty,
                    Quantity = it.Quantity,
                    Price = it.Price,
                    PackagingId = it.PackagingId,
                    PackagingName = it.PackagingName,
                    PackagingUnits = it.PackagingUnits,
                    StockQuantity = it.StockQuantity,
                    ProductId = it.ProductId
                };
                line.Set("reason", it.Reason);
                line.Set("salePrice", it.SalePrice.ToString(CultureInfo.InvariantCulture));
                doc.Lines.Add(line);
            }
            return new ScreenDraft { SavedAt = DateTime.Now, Documents = { doc } };
        }

        /// <summary>
        /// Skipped while restoring, so each restored Add does not overwrite the stored draft with a
        /// partial one. An empty draft clears the stored entry instead of saving it, and any error
        /// is swallowed.
        /// </summary>
        private void ScheduleDraftSave()
        {
            if (_isRestoringDraft) return;
            try
            {
                var d = BuildDraft();
                if (d.HasContent()) DraftStore.ScheduleSave(DraftKey, d);
                else DraftStore.Clear(DraftKey);
            }
            catch { /* المسودة منفعة لا يجوز أن تكسر الشاشة */ }
        }

        /// <summary>
        /// Same as ScheduleDraftSave but written at once. This is the callback registered with
        /// DraftStore for flushing.
        /// </summary>
        private void SaveDraftNow()
        {
            if (_isRestoringDraft) return;
            try
            {
                var d = BuildDraft();
                if (d.HasContent()) DraftStore.SaveNow(DraftKey, d);
                else DraftStore.Clear(DraftKey);
            }
            catch { }
        }

        private void RestoreDraft()
        {
            try
            {
                var d = DraftStore.Load<ScreenDraft>(DraftKey);
                // A draft that is missing, has a Version other than 1 or has no content is
                // ignored, and the screen starts empty. Only the first document is read.
                if (d == null || d.Version != 1 || !d.HasContent()) return;

                _isRestoringDraft = true;
                var doc = d.Documents[0];
                foreach (var line in doc.Lines)
                {
                    // A missing or unreadable sale price leaves 0. A missing product id becomes 0,
                    // a missing reason or packaging name takes the default, and packaging units
                    // below 1 become 1.
                    decimal.TryParse(line.Get("salePrice"), NumberStyles.Any,
                        CultureInfo.InvariantCulture, out var sale);
                    // Restored lines get an empty packaging list, so only the stored packaging id,
                    // name and units come back.
                    DamageItems.Add(new DamagedGoodsItem
                    {
                        ProductId = line.ProductId ?? 0,
                        ProductBarcode = line.Barcode,
                        ProductName = line.Name,
                        Quantity = line.Quantity,
                        Price = line.Price,
                        SalePrice = sale,
                        Reason = line.Get("reason") ?? "انتهاء الصلاحية",
                        PackagingId = line.PackagingId,
                        PackagingName = line.PackagingName ?? "قطعة",
                        PackagingUnits = line.PackagingUnits <= 0 ? 1 : line.PackagingUnits,
                        StockQuantity = line.StockQuantity,
                        CreatedAt = DateTime.Now,
                        AvailablePackagings = new System.Collections.Generic.List<ProductPackaging>()
                    });
                }
                if (!string.IsNullOrWhiteSpace(doc.Notes)) Notes = doc.Notes;
                // The flag is cleared before RecalculateTotals so that one call both refreshes the
                // totals and schedules a save of the complete restored state.
                _isRestoringDraft = false;
                RecalculateTotals();
            }
            catch
            {
                // A failed restore still clears the flag, otherwise draft saving would stay off
                // for the whole dialog. Lines added before the failure remain in the list.
                _isRestoringDraft = false;
            }
        }

        /// <summary>
        /// Posts the lines after a destructive confirmation that shows the line count and the
        /// purchase-price loss. IsSaving stays set only for the duration of the service call.
        /// </summary>
        private async Task ConfirmDamageAsync()
        {
            if (DamageItems.Count == 0)
            {
                DialogHelper.ShowWarning("لا توجد منتجات لتسجيلها كتوالف", "تحذير");
                return;
            }

            var confirmMessage = $"هل تريد تسجيل {DamageItems.Count} منتج كتوالف؟\n\n" +
                                 $"إجمالي الخسارة (بسعر الشراء): {TotalAmount:N2} د.ل\n\n";

            if (!DialogHelper.ConfirmDestructive(confirmMessage + "سيتم خصم الكميات من المخزون.",
                    "تأكيد تسجيل التوالف", "تسجيل التوالف"))
                return;

            // The count is captured now because the list is cleared before the success message is
            // built.
            var itemCount = DamageItems.Count;
            IsSaving = true;

            StockMovementResult<pos_app.Models.DamagedGoods> result;
            pos_app.Models.DamagedGoods damageResult;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var damagedGoodsService = scope.ServiceProvider.GetRequiredService<IDamagedGoodsService>();

                var damagedGoods = new DamagedGoods
                {
                    Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim()
                };

                // Passes a separate list of the lines, so clearing DamageItems afterwards does not
                // empty the list the service received.
                result = await damagedGoodsService.CreateAsync(damagedGoods, DamageItems.ToList());
            }
            catch (Exception ex)
            {
                // الشبكة انقطعت أو تعذّر الوصول إلى الخادم — لا ينهار
                // الحوار بكلّه (Unhandled Exception) بل يُعرض تفسير واضح
                // والأصناف باقيةٌ للمحاولة مرّة أخرى.
                result = new StockMovementResult<pos_app.Models.DamagedGoods>
                {
                    Message = "تعذّر حفظ عملية التوالف — لم يُحفظ شيء والأصناف باقيةٌ على الشاشة."
                              + "\n\nالتفاصيل للدعم: " + ex.Message
                };
            }
            finally
            {
                IsSaving = false;
            }

            // A thrown error and a rejected result take the same path, and nothing is cleared, so
            // the user can retry. A ProblemLine index inside the list selects that line, while
            // out-of-range values are ignored.
            if (!result.Success || result.Document == null)
            {
                if (_enableSounds) SoundManager.PlayError();

                if (result.ProblemLine is int li && li >= 0 && li < DamageItems.Count)
                    SelectedItem = DamageItems[li];

                DialogHelper.ShowError(result.Message, "خطأ");
                return;
            }

            damageResult = result.Document;

            // ما بعد التثبيت لا يسقط إلى كتلة الخطأ (عرضٌ فقط)
            try { DamageItems.Clear(); } catch { }
            try { DraftStore.Clear(DraftKey); } catch { }
            // Notifies InventoryEvents subscribers that product data has changed after the
            // deduction.
            try { InventoryEvents.RaiseProductsChanged(); }
            catch (Exception) { }
            try { if (_enableSounds) SoundManager.PlaySuccess(); } catch { }

            try
            {
                DialogHelper.ShowSuccess($"تم تسجيل {itemCount} منتج كتوالف بنجاح\n" +
                    $"رقم العملية: {damageResult.DamageNumber}\n" +
                    $"الخسارة المسجلة: {damageResult.TotalAmount:N2} د.ل",
                    "نجح");
            }
            catch { }

            _closeAction.Invoke();
        }

        /// <summary>
        /// Opens the quick menu modally over the main window. A confirmed pick with a product goes
        /// through the same add path as a search result.
        /// </summary>
        private void OpenQuickMenu()
        {
            try
            {
                var quickMenu = new QuickMenuDialog
                {
                    Owner = Application.Current.MainWindow
                };

                if (quickMenu.ShowDialog() == true && quickMenu.SelectedProduct != null)
                    AddProductFromQuickMenu(quickMenu.SelectedProduct);

                RefocusSearchBox();
            }
            catch (Exception ex)
            {
                ErrorMessage = "خطأ في فتح القائمة السريعة: " + ex.Message;
                RefocusSearchBox();
            }
        }

        /// <summary>
        /// It is async void because the synchronous menu handler calls it. It requeries commands on
        /// the dispatcher after the line is added.
        /// </summary>
        private async void AddProductFromQuickMenu(Product product)
        {
            ErrorMessage = string.Empty;
            await AddProductToListAsync(product, null);
            await Application.Current.Dispatcher.InvokeAsync(() => CommandManager.InvalidateRequerySuggested());
        }

        private void OpenReports()
        {
            try
            {
                var reportsDialog = new DamagedGoodsReportDialog
                {
                    Owner = Application.Current.MainWindow
                };
                reportsDialog.ShowDialog();
                RefocusSearchBox();
            }
            catch (Exception ex)
            {
                ErrorMessage = "خطأ في فتح التقارير: " + ex.Message;
                RefocusSearchBox();
            }
        }

        /// <summary>
        /// Pulses the focus flag: it is set to true now and back to false after 100 ms on the
        /// dispatcher, so the next call again changes it from false to true.
        /// </summary>
        public void RefocusSearchBox()
        {
            ShouldFocusSearchBox = true;
            Task.Delay(100).ContinueWith(_ =>
                Application.Current.Dispatcher.Invoke(() => ShouldFocusSearchBox = false));
        }

        /// <summary>
        /// Same pulse as RefocusSearchBox, but for the select-text flag.
        /// </summary>
        public void SelectSearchText()
        {
            ShouldSelectSearchText = true;
            Task.Delay(100).ContinueWith(_ =>
                Application.Current.Dispatcher.Invoke(() => ShouldSelectSearchText = false));
        }

        /// <summary>
        /// Recomputes the available quantities of open results after the lines change, and does
        /// nothing when no results are shown. Matching is by barcode, as in SearchProductsAsync.
        /// </summary>
        private void UpdateSearchResultAvailableQuantities()
        {
            if (!HasSearchResults || SearchResults.Count == 0)
                return;

            foreach (var result in SearchResults)
            {
                var totalDamagedForThisProduct = DamageItems
                    .Where(item => item.ProductBarcode == result.Barcode)
                    .Sum(item => item.DamagedUnits);

                result.AvailableQuantity = result.Product.Quantity - totalDamagedForThisProduct;
            }
        }
    }
}
