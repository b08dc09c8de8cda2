/*
 * Holds the state of the inventory top bar and turns its button clicks, chip clicks and keyboard
 * requests into dialogs or into events on the static InventoryEvents hub. The status filter, the
 * sort mode, the selection count and the status counts all live in InventoryEvents; this class
 * only forwards changes there and re-reads them so its bound properties and chips stay in step.
 * Category chips come from ICategoryService through a fresh DI scope, with three fixed chips kept
 * outside that list. Button visibility comes from SettingsService and is re-read whenever settings
 * are saved. Product-to-category moves and category filtering share one entry point,
 * SelectCategory, and which one it does depends on whether products are selected.
 */
using pos_app.Shared.Base;
using pos_app.Shared.Events;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace pos_app.Screens.Inventory.ViewModels
{
    /// <summary>
    /// View model for the inventory top bar; most of its state is mirrored from InventoryEvents
    /// rather than owned here.
    /// </summary>
    public class InventoryTopBarViewModel : BaseViewModel
    {
        /// <summary>
        /// May be null; the audit, transfer and damaged actions then search the main window's
        /// visual tree for the screen instead.
        /// </summary>
        private readonly InventoryScreen? _inventoryScreen;
        private string _searchText = string.Empty;
        private int _shortagesCount = 0;
        private bool _shouldFocusSearchBox = false;
        private bool _showAddProductButton = true;
        private bool _showBulkEditProfitButton = false;
        private bool _showCategoriesButton = false;
        private bool _showAuditButton = false;
        private bool _showLowStockButton = false;
        private bool _showExpiryButton = false;
        private bool _showTransferButton = false;
        /// <summary>
        /// Damaged is the only action button besides add-product that starts visible, until
        /// LoadButtonVisibilitySettings overwrites every flag from the saved settings.
        /// </summary>
        private bool _showDamagedButton = true;
        private bool _isAdminUser = false;

        /// <summary>
        /// Negative sentinel ids that travel through SelectCategory just like real category ids;
        /// PURCHASE_INVOICES_FILTER_ID is intercepted there to open the purchase-invoice dialog
        /// instead of filtering.
        /// </summary>
        public const int NO_CATEGORY_FILTER_ID = -1;
        public const int PURCHASE_INVOICES_FILTER_ID = -2;
        /// <summary>
        /// Status value of the extra chip placed first in StatusChipItems; RefreshChipCounts maps
        /// it to the total count and RefreshChipSelection maps it to IsStatusAll.
        /// </summary>
        public const string AllChip = "الكل";

        /// <summary>
        /// Holds only the categories loaded from the database; it is cleared and refilled on every
        /// load.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<CategoryFilterItem> CategoryFilters { get; } =
            new System.Collections.ObjectModel.ObservableCollection<CategoryFilterItem>();

        // تنفيذ الفلترة للتصنيفات
        private string _categorySearchText = string.Empty;
        
        // الفلتر الوهمي "الكل" الذي لا يُحفظ في قاعدة البيانات
        public CategoryFilterItem AllCategoryFilter { get; } = new CategoryFilterItem { Id = null, Name = "الكل", IsSelected = true };
        /// <summary>
        /// These two fixed chips are kept outside CategoryFilters, so the Clear in
        /// LoadCategoriesAsync never removes them; GetNavigationList appends them after the loaded
        /// categories.
        /// </summary>
        public CategoryFilterItem NoCategoryFilter { get; } = new CategoryFilterItem { Id = NO_CATEGORY_FILTER_ID, Name = "بدون تصنيف" };
        public CategoryFilterItem PurchaseInvoicesFilter { get; } = new CategoryFilterItem { Id = PURCHASE_INVOICES_FILTER_ID, Name = "آخر شراء" };
        
        public InventoryTopBarViewModel(InventoryScreen? inventoryScreen = null)
        {
            _inventoryScreen = inventoryScreen;
            // The filter sits on the collection's default view, so every binding that uses the
            // default view of CategoryFilters sees the same filtering.
            FilteredCategoryFilters = CollectionViewSource.GetDefaultView(CategoryFilters);
            FilteredCategoryFilters.Filter = obj =>
            {
                // Empty or whitespace-only search text shows every chip; otherwise the match is a
                // case-insensitive substring, so the text "dr" keeps a chip named "Drinks".
                if (string.IsNullOrWhiteSpace(_categorySearchText)) return true;
                if (obj is not CategoryFilterItem item) return false;
                return !string.IsNullOrEmpty(item.Name) &&
                       item.Name.Contains(_categorySearchText, StringComparison.OrdinalIgnoreCase);
            };
            
            // قراءة إعدادات إظهار الأزرار مرة واحدة
            LoadButtonVisibilitySettings();
            
            AddProductCommand = new RelayCommand(AddProduct);
            ViewShortagesCommand = new RelayCommand(ViewShortages);
            ViewExpiryCommand = new RelayCommand(ViewExpiry);
            ClearSearchCommand = new RelayCommand(ClearSearch);
            OpenAuditDialogCommand = new RelayCommand(OpenAuditDialog);
            BulkEditProfitCommand = new RelayCommand(BulkEditProfit, () => HasSelectedProducts);
            ManageCategoriesCommand = new RelayCommand(ManageCategories);
            SelectCategoryCommand = new RelayCommand(param => 
            {
                SelectCategory(param as int?);
            });
            SortByNewestCommand = new RelayCommand(() => SetSortMode(false));
            SortByProfitCommand = new RelayCommand(() => SetSortMode(true));
            FilterByStatusCommand = new RelayCommand(param => 
            {
                SetStatusFilter(param as string);
            });
            PreviousCategoryCommand = new RelayCommand(NavigateToPreviousCategory);
            NextCategoryCommand = new RelayCommand(NavigateToNextCategory);
            TransferCommand = new RelayCommand(OpenTransferDialog);
            DamagedGoodsCommand = new RelayCommand(OpenDamagedDialog);
            // Started without being awaited, so the constructor returns before the chips are
            // filled; any failure leaves them as they were.
            LoadCategoriesAsync();
            
            // الاشتراك في أحداث تغيير المنتجات لإعادة تركيز الحقل تلقائياً
            InventoryEvents.ProductsChanged += OnProductsChanged;

            InventoryEvents.StatusCountsChanged += OnStatusCountsChanged;
            // The counts may already have been published before this instance subscribed, so they
            // are applied once by hand instead of waiting for the next event.
            if (InventoryEvents.StatusCounts != null) OnStatusCountsChanged(null, EventArgs.Empty);
            RefreshChipSelection();
            InventoryEvents.StatusChipStateChanged += (_, _) => RaiseStatusFilterChanged();
            InventoryEvents.SelectionCountChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(HasSelectedProducts));
                OnPropertyChanged(nameof(BulkEditProfitTip));
                // Asks WPF to re-query command states, so BulkEditProfitCommand re-checks
                // HasSelectedProducts as soon as the checkbox selection changes.
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            };
            
            // إعادة تحميل التصنيفات عند دخول شاشة المخزون (لضمان عرض التصنيف المحفوظ حديثاً)
            InventoryEvents.ScreenEntered += (_, _) => LoadCategoriesAsync();

            // الاشتراك في طلب التركيز ليعمل حتى لو كانت الشاشة مخفية
            InventoryEvents.RequestSearchBoxFocus += OnRequestSearchBoxFocus;
            
            // الاشتراك في حدث حفظ الإعدادات
            SettingsEvents.SettingsChanged += OnSettingsChanged;

            // الاشتراك في أحداث الأزرار السريعة
            InventoryEvents.PreviousCategoryRequested += OnPreviousCategoryRequested;
            InventoryEvents.NextCategoryRequested += OnNextCategoryRequested;
            InventoryEvents.AddProductRequested += OnAddProductRequested;
            InventoryEvents.PricingRequested += OnPricingRequested;
            InventoryEvents.ManageCategoriesRequested += OnManageCategoriesRequested;
            InventoryEvents.AuditRequested += OnAuditRequested;
            InventoryEvents.LowStockRequested += OnLowStockRequested;
            InventoryEvents.TransferRequested += OnTransferRequested;
        }
        
        #region Event Handlers for Keyboard Shortcuts

        /// <summary>
        /// Keyboard requests arrive through InventoryEvents. The handlers for actions with a
        /// visibility setting check that setting first, so a shortcut cannot reach a button the
        /// settings have hidden. Category navigation and category management have no such check.
        /// </summary>
        private void OnPreviousCategoryRequested(object? sender, EventArgs e)
        {
            NavigateToPreviousCategory();
        }
        
        private void OnNextCategoryRequested(object? sender, EventArgs e)
        {
            NavigateToNextCategory();
        }
        
        private void OnAddProductRequested(object? sender, EventArgs e)
        {
            if (ShowAddProductButton)
                AddProduct();
        }
        
        private void OnPricingRequested(object? sender, EventArgs e)
        {
            if (ShowBulkEditProfitButton)
                OpenPricingDialog();
        }
        
        private void OnManageCategoriesRequested(object? sender, EventArgs e)
        {
            ManageCategories();
        }
        
        private void OnAuditRequested(object? sender, EventArgs e)
        {
            if (ShowAuditButton)
                OpenAuditDialog();
        }
        
        private void OnLowStockRequested(object? sender, EventArgs e)
        {
            if (ShowLowStockButton)
                ViewShortages();
        }
        
        private void OnTransferRequested(object? sender, EventArgs e)
        {
            if (ShowTransferButton)
                OpenTransferDialog();
        }

        #endregion
        
        /// <summary>
        /// Every actual change is published through InventoryEvents; ClearSearch and
        /// ResetFiltersSilently rely on this setter (or deliberately bypass it) to control whether
        /// the product list reacts.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set 
            { 
                if (SetProperty(ref _searchText, value)) 
                    InventoryEvents.RaiseSearchTextChanged(_searchText);
            }
        }
        
        public int ShortagesCount
        {
            get => _shortagesCount;
            set => SetProperty(ref _shortagesCount, value);
        }
        
        public bool ShouldFocusSearchBox
        {
            get => _shouldFocusSearchBox;
            set => SetProperty(ref _shouldFocusSearchBox, value);
        }
        
        public bool ShowAddProductButton
        {
            get => _showAddProductButton;
            set => SetProperty(ref _showAddProductButton, value);
        }
        
        public bool ShowBulkEditProfitButton
        {
            get => _showBulkEditProfitButton;
            set => SetProperty(ref _showBulkEditProfitButton, value);
        }
        
        /// <summary>
        /// Hiding categories also drops any active category filter. SelectCategory(null) never
        /// starts a product move, because a null id fails its HasValue check.
        /// </summary>
        public bool ShowCategoriesButton
        {
            get => _showCategoriesButton;
            set
            {
                if (SetProperty(ref _showCategoriesButton, value))
                {
                    OnPropertyChanged(nameof(ShouldShowCategoryFilter));
                    // إخفاء فلتر المنتجات (البحث بالماسح) مع زر الكتالوج — وإلغاء اختياره إن كان معطّلاً
                    if (!value) SelectCategory(null);
                }
            }
        }
        
        public bool ShowAuditButton
        {
            get => _showAuditButton;
            set => SetProperty(ref _showAuditButton, value);
        }
        
        public bool ShowLowStockButton
        {
            get => _showLowStockButton;
            set => SetProperty(ref _showLowStockButton, value);
        }
        
        public bool ShowExpiryButton
        {
            get => _showExpiryButton;
            set => SetProperty(ref _showExpiryButton, value);
        }
        
        public bool ShowTransferButton
        {
            get => _showTransferButton;
            set => SetProperty(ref _showTransferButton, value);
        }
        
        public bool ShowDamagedButton
        {
            get => _showDamagedButton;
            set => SetProperty(ref _showDamagedButton, value);
        }
        
        public bool IsAdminUser
        {
            get => _isAdminUser;
            set => SetProperty(ref _isAdminUser, value);
        }
        
        public ICollectionView FilteredCategoryFilters { get; }

        /// <summary>
        /// Null is stored as an empty string; each real change re-runs the chip filter predicate
        /// set up in the constructor.
        /// </summary>
        public string CategorySearchText
        {
            get => _categorySearchText;
            set
            {
                if (SetProperty(ref _categorySearchText, value ?? string.Empty))
                {
                    FilteredCategoryFilters?.Refresh();
                    OnPropertyChanged(nameof(HasCategorySearch));
                }
            }
        }

        public bool HasCategorySearch => !string.IsNullOrEmpty(_categorySearchText);

        private bool _hasCategories = false;
        /// <summary>
        /// LoadCategoriesAsync sets this after any successful load, even one that returns no
        /// categories; the category strip shows only when this and ShowCategoriesButton are both
        /// true.
        /// </summary>
        public bool HasCategories
        {
            get => _hasCategories;
            set
            {
                if (SetProperty(ref _hasCategories, value))
                {
                    OnPropertyChanged(nameof(ShouldShowCategoryFilter));
                }
            }
        }

        public bool ShouldShowCategoryFilter => HasCategories && ShowCategoriesButton;

        private int? _selectedCategoryId = null;
        /// <summary>
        /// Null means the "all" chip and NO_CATEGORY_FILTER_ID means uncategorised; the
        /// purchase-invoice view never shows up here and is signalled separately.
        /// </summary>
        public int? SelectedCategoryId
        {
            get => _selectedCategoryId;
            set
            {
                if (SetProperty(ref _selectedCategoryId, value))
                {
                    InventoryEvents.RaiseCategoryFilterChanged(value);
                }
            }
        }
        
        /// <summary>
        /// Reset all filters silently, without being cancelled by the currently selected category
        /// (used by InventoryScreen.FocusSearchBox so that scanning always shows all items)
        /// </summary>
        public void ResetFiltersSilently()
        {
            // The backing fields are written directly so the SearchText and SelectedCategoryId
            // setters do not raise their InventoryEvents notifications. Raising PropertyChanged
            // afterwards only updates the bound controls.
            _searchText = string.Empty;
            _selectedCategoryId = null;
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(SelectedCategoryId));

            // The status filter is reset inside InventoryEvents, then the chip flags are re-read
            // so the "all" status chip shows as selected.
            InventoryEvents.ResetStatusFilterSilently();
            RaiseStatusFilterChanged();

            AllCategoryFilter.IsSelected = true;
            NoCategoryFilter.IsSelected = false;
            PurchaseInvoicesFilter.IsSelected = false;
            foreach (var source in CategoryFilters)
                source.IsSelected = false;
        }
        
        public ICommand AddProductCommand { get; }
        public ICommand ViewShortagesCommand { get; }
        public ICommand ViewExpiryCommand { get; }
        public ICommand ClearSearchCommand { get; }
        public ICommand OpenAuditDialogCommand { get; }
        public ICommand BulkEditProfitCommand { get; }
        
        /// <summary>التسعير لا يعمل إلا على ما حُدِّد بالمربّعات — يُعطَّل الزر حتى ذلك.</summary>
        public bool HasSelectedProducts => InventoryEvents.SelectedProductsCount > 0;
        
        public const string BulkEditProfitNeedsSelectionTip = "حدِّد المنتجات بالمربّعات أوّلاً";
        
        /// <summary>
        /// With four products ticked, for example, the tip becomes the pricing text followed by
        /// "(4)"; with none it falls back to the selection hint.
        /// </summary>
        public string BulkEditProfitTip => HasSelectedProducts
            ? $"تسعير المحدَّد ({InventoryEvents.SelectedProductsCount})"
            : BulkEditProfitNeedsSelectionTip;
        public ICommand ManageCategoriesCommand { get; }
        public ICommand SelectCategoryCommand { get; }
        public ICommand SortByNewestCommand { get; }
        public ICommand SortByProfitCommand { get; }
        /// <summary>
        /// The sort mode lives in InventoryEvents; SetSortMode raises changes for this and for its
        /// inverse, IsSortByNewest.
        /// </summary>
        public bool IsSortByProfit => InventoryEvents.SortByProfit;
        
        public ICommand FilterByStatusCommand { get; }

        /// <summary>
        /// May be null before any counts are published; RefreshChipCounts then blanks every chip
        /// count.
        /// </summary>
        private static pos_app.Shared.Helpers.StatusCounts Counts => InventoryEvents.StatusCounts;

        /// <summary>
        /// Each card is rebuilt from the current counts on every read; RefreshChipCounts copies
        /// them onto the chips.
        /// </summary>
        public pos_app.Shared.Helpers.StatusCard AllCard => pos_app.Shared.Helpers.StatusHints.FilterCard(AllChip, Counts);
        public pos_app.Shared.Helpers.StatusCard AliveCard => pos_app.Shared.Helpers.StatusHints.FilterCard("نشط", Counts);
        public pos_app.Shared.Helpers.StatusCard NewCard => pos_app.Shared.Helpers.StatusHints.FilterCard("جديد", Counts);
        public pos_app.Shared.Helpers.StatusCard ShortageCard => pos_app.Shared.Helpers.StatusHints.FilterCard("ناقص", Counts);
        public pos_app.Shared.Helpers.StatusCard StagnantCard => pos_app.Shared.Helpers.StatusHints.FilterCard("راكد", Counts);
        public pos_app.Shared.Helpers.StatusCard ForgottenCard => pos_app.Shared.Helpers.StatusHints.FilterCard("منسيّ", Counts);
        public pos_app.Shared.Helpers.StatusCard LossCard => pos_app.Shared.Helpers.StatusHints.FilterCard("خسارة", Counts);
        public pos_app.Shared.Helpers.StatusCard CatalogCard => pos_app.Shared.Helpers.StatusHints.FilterCard("كتالوج", Counts);

        public ICommand PreviousCategoryCommand { get; }
        public ICommand NextCategoryCommand { get; }
        public ICommand TransferCommand { get; }
        public ICommand DamagedGoodsCommand { get; }
        
        /// <summary>
        /// Built once when the object is created: the "all" chip first, then one chip per status in
        /// StatusChipMirror order. Only each chip's count, card and selection change later.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<StatusChipItem> StatusChipItems { get; } =
            Shared.Helpers.StatusChipMirror.Chips
                .Select(s => new StatusChipItem(s))
                .Prepend(new StatusChipItem(AllChip))
                .ToArray();
        
        private void OnStatusCountsChanged(object? sender, System.EventArgs e) => RefreshChipCounts();

        #region Event Handlers

        /// <summary>
        /// Changes that only touch quantities skip the refocus; any other product change, or an
        /// event argument of another type, moves focus back to the search box.
        /// </summary>
        private void OnProductsChanged(object? sender, EventArgs e)
        {
            if (e is ProductsChangedEventArgs args && args.QuantityOnly)
                return;
            RefocusSearchBox();
        }

        private void OnRequestSearchBoxFocus(object? sender, EventArgs e)
        {
            RefocusSearchBox();
        }

        private void OnSettingsChanged(object? sender, EventArgs e)
        {
            LoadButtonVisibilitySettings();
        }

        #endregion

        #region Command Methods
        private void AddProduct()
        {
            var dialog = new Screens.Inventory.Dialogs.ProductDialog();
            // Every dialog in this class is owned by the main window and shown modally, so the
            // call does not return until the dialog closes.
            dialog.Owner = Application.Current.MainWindow;
            dialog.ShowDialog();
        }
        
        private void ViewShortages()
        {
            try
            {
                var dialog = new Screens.Sales.Dialogs.CashierShortagesDialog();
                dialog.Owner = Application.Current.MainWindow;
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                // Any exception while building or showing the dialog is reported in a message box,
                // with its stack trace, rather than reaching the caller.
                Shared.Helpers.DialogHelper.SafeShow($"خطأ في فتح نافذة النواقص:\n{ex.Message}\n\n{ex.StackTrace}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        private void ViewExpiry()
        {
            try
            {
                var dialog = new Screens.Inventory.Dialogs.ExpiryDialog();
                dialog.Owner = Application.Current.MainWindow;
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                Shared.Helpers.DialogHelper.SafeShow($"خطأ في فتح نافذة الصلاحية:\n{ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ClearSearch()
        {
            // Goes through the setter, so clearing the search also publishes the empty text to the
            // product list.
            SearchText = string.Empty;
            RefocusSearchBox();
        }

        private void OpenAuditDialog()
        {
            // محاولة الوصول إلى InventoryScreen مباشرة أولاً
            var inventoryScreen = _inventoryScreen;
            
            // إذا لم يكن موجوداً، حاول العثور عليه بالبحث في العناصر المرئية
            if (inventoryScreen == null)
            {
                var mainWindow = Application.Current.MainWindow;
                inventoryScreen = FindInventoryScreen(mainWindow);
            }
            
            // Does nothing when no InventoryScreen instance can be found.
            inventoryScreen?.OpenAuditFromInventory();
        }
        
        /// <summary>
        /// Depth-first search of the visual tree that returns the first InventoryScreen it meets,
        /// or null when none is attached below the given element.
        /// </summary>
        private InventoryScreen? FindInventoryScreen(DependencyObject? parent)
        {
            if (parent == null) return null;
            
            if (parent is InventoryScreen screen)
                return screen;
            
            for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                var result = FindInventoryScreen(child);
                if (result != null)
                    return result;
            }
            
            return null;
        }
        
        /// <summary>
        /// Pulses the flag: true at once, then false about 100 ms later on the UI thread, so every
        /// call produces a new change to true even if the previous pulse has not finished.
        /// </summary>
        public void RefocusSearchBox()
        {
            // استخدام async لتأخير بسيط قبل إعادة التركيز
            ShouldFocusSearchBox = true;
            Task.Delay(100).ContinueWith(_ => 
            {
                Application.Current.Dispatcher.Invoke(() => ShouldFocusSearchBox = false);
            });
        }

        /// <summary>
        /// Raises a request and leaves the pricing work to whoever handles it; the command is only
        /// enabled while at least one product is selected.
        /// </summary>
        private void BulkEditProfit()
        {
            InventoryEvents.RaiseBulkEditProfitRequested();
        }

        private void OpenPricingDialog()
        {
            BulkEditProfit();
        }

        private void OpenPurchaseInvoicesDialog()
        {
            var dialog = new pos_app.Screens.Inventory.Dialogs.PurchaseInvoicesListDialog();
            dialog.Owner = System.Windows.Application.Current.MainWindow;
            
            // Only a confirmed dialog changes the filter; after a cancel, the chips and the shown
            // products stay as they were.
            if (dialog.ShowDialog() == true)
            {
                var products = dialog.SelectedProducts;
                // التأكيد على أن آخر شراء هو الاختيار الوحيد
                AllCategoryFilter.IsSelected = false;
                NoCategoryFilter.IsSelected = false;
                PurchaseInvoicesFilter.IsSelected = true;
                foreach (var source in CategoryFilters)
                    source.IsSelected = false;
                
                InventoryEvents.RaisePurchaseInvoiceProductsRequested(products);
            }
            // Runs after both a confirm and a cancel.
            RefocusSearchBox(); 
        }
        
        private void OpenTransferDialog()
        {
            var inventoryScreen = _inventoryScreen;
            if (inventoryScreen == null)
            {
                var mainWindow = System.Windows.Application.Current.MainWindow;
                inventoryScreen = FindInventoryScreen(mainWindow);
            }
            // الآن نفتح مباشرة نافذة اختيار النوع الموحدة بدلاً من الـ OverlayBar القديمة
            inventoryScreen?.ShowTransferTypeSelection();
        }
        
        private void OpenDamagedDialog()
        {
            var inventoryScreen = _inventoryScreen;
            if (inventoryScreen == null)
            {
                var mainWindow = System.Windows.Application.Current.MainWindow;
                inventoryScreen = FindInventoryScreen(mainWindow);
            }
            inventoryScreen?.ShowDamagedOverlay();
        }
        
        // قراءة إعدادات إظهار الأزرار
        private void LoadButtonVisibilitySettings()
        {
            // Also called from OnSettingsChanged, so each visibility flag follows the last saved
            // settings.
            var settings = Shared.Services.SettingsService.Load();
            ShowAddProductButton = settings.Inventory.ShowAddProductButton;
            ShowBulkEditProfitButton = settings.Inventory.ShowBulkEditProfitButton;
            ShowCategoriesButton = settings.Inventory.ShowCategoriesButton;
            ShowAuditButton = settings.Inventory.ShowAuditButton;
            ShowLowStockButton = settings.Inventory.ShowLowStockButton;
            // This flag is taken from the general expiry-date setting, not from a button setting
            // of its own.
            ShowExpiryButton = settings.Inventory.ShowExpiryDate; // يعتمد على الإعداد العام لتاريخ الصلاحية
            ShowTransferButton = settings.Inventory.ShowTransferButton;
            ShowDamagedButton = settings.Inventory.ShowDamagedButton;
            
            // فحص صلاحيات المشرف
            IsAdminUser = App.CurrentUser == null || App.CurrentUser.Role == "Admin";
        }

        private async System.Threading.Tasks.Task LoadCategoriesAsync()
        {
            // Without a service provider the chips are never loaded and HasCategories stays false.
            if (App.ServiceProvider == null) return;
            
            try
            {
                // A new scope per load disposes the scoped category service once the load is done.
                using var scope = App.ServiceProvider.CreateScope();
                var categoryService = scope.ServiceProvider.GetRequiredService<Shared.Services.ICategoryService>();
                var categories = await categoryService.GetAllCategoriesAsync();
                
                // تحديث UI في الـ UI Thread
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Runs on the dispatcher because the collection is bound to the UI. Reloading
                    // always reselects the "all" chip, but it leaves SelectedCategoryId unchanged.
                    CategoryFilters.Clear();
                    foreach (var c in categories)
                        CategoryFilters.Add(new CategoryFilterItem { Id = c.Id, Name = c.Name });
                    AllCategoryFilter.IsSelected = true;
                    NoCategoryFilter.IsSelected = false;
                    PurchaseInvoicesFilter.IsSelected = false;
                    HasCategories = true;
                });
            }
            catch (Exception)
            {
            }
        }
        
        private void ManageCategories() {
            var dialog = new pos_app.Screens.Inventory.Dialogs.CategoryManagementDialog();
            dialog.Owner = Application.Current.MainWindow;
            dialog.ShowDialog();
            // Resets to the "all" filter before the reload. A renamed or deleted category must not
            // stay selected, and this call cannot start a product move because the id is null.
            SelectCategory(null);
            // refresh chips from DB then reload products in case a category was renamed/deleted
            LoadCategoriesAsync();
            Shared.Events.InventoryEvents.RaiseProductsChanged(null);
        }
        
        private void SetSortMode(bool byProfit)
        {
            InventoryEvents.SetSortMode(byProfit);
            OnPropertyChanged(nameof(IsSortByProfit));
            // IsSortByNewest is derived from IsSortByProfit, so both need a notification.
            OnPropertyChanged(nameof(IsSortByNewest));

            // Re-reads the status flags and chip selection after the sort change.
            RaiseStatusFilterChanged();
        }
        
        private void SetStatusFilter(string? status)
        {
            // Null or empty chip parameters are ignored. InventoryEvents decides what a click on a
            // chip does to the shared filter, and this class only re-reads the result.
            if (string.IsNullOrEmpty(status)) return;
            InventoryEvents.RaiseStatusChipClicked(status);
            RaiseStatusFilterChanged();
        }

        /// <summary>
        /// Raises change notifications for every status flag, since any click can move the
        /// selection from one chip to another, then copies the same state onto StatusChipItems.
        /// </summary>
        private void RaiseStatusFilterChanged()
        {
            OnPropertyChanged(nameof(IsStatusAll));
            OnPropertyChanged(nameof(IsStatusAlive));
            OnPropertyChanged(nameof(IsStatusNew));
            OnPropertyChanged(nameof(IsStatusShortage));
            OnPropertyChanged(nameof(IsStatusStagnant));
            OnPropertyChanged(nameof(IsStatusForgotten));
            OnPropertyChanged(nameof(IsStatusLoss));
            OnPropertyChanged(nameof(IsStatusCatalog));
            RefreshChipSelection();
        }

        /// <summary>
        /// A custom status filter clears every flag: IsStatusAll is false and no chip name matches,
        /// so no chip shows as selected.
        /// </summary>
        public bool IsStatusAll =>
            string.IsNullOrEmpty(InventoryEvents.StatusFilter) && !InventoryEvents.StatusFilterCustom;
        public bool IsStatusAlive => InventoryEvents.StatusFilter == "نشط";
        public bool IsStatusNew => InventoryEvents.StatusFilter == "جديد";
        public bool IsStatusShortage => InventoryEvents.StatusFilter == "ناقص";
        public bool IsStatusStagnant => InventoryEvents.StatusFilter == "راكد";
        public bool IsStatusForgotten => InventoryEvents.StatusFilter == "منسيّ";
        public bool IsStatusLoss => InventoryEvents.StatusFilter == "خسارة";
        public bool IsStatusCatalog => InventoryEvents.StatusFilter == "كتالوج";

        /// <summary>
        /// One entry point for two actions. With ticked products and an id that has a value
        /// (NO_CATEGORY_FILTER_ID included), it asks to move them. Otherwise it changes the
        /// category filter.
        /// </summary>
        private void SelectCategory(int? categoryId)
        {
            if (categoryId == PURCHASE_INVOICES_FILTER_ID) { OpenPurchaseInvoicesDialog(); return; }
            var selectedProducts = InventoryEvents.GetSelectedProducts();
            // For example, with three products ticked, a click on the chip with id 7 asks for
            // confirmation, raises an assign request with id 7 and those three products, and
            // leaves the filter and chip flags untouched.
            if (selectedProducts.Count > 0 && categoryId.HasValue)
            {
                var targetCategory = CategoryFilters.FirstOrDefault(c => c.Id == categoryId);
                string targetName = targetCategory?.Name ?? "التصنيف";
                
                if (!Shared.Helpers.DialogHelper.Confirm($"هل تريد إضافة {selectedProducts.Count} منتج إلى تصنيف \"{targetName}\"؟\n\n" +
                    $"✅ المنتجات الموجودة في التصنيف ستبقى كما هي\n" +
                    $"✅ المنتجات المحددة ستُنقل من تصنيفاتها السابقة",
                    "تأكيد نقل المنتجات", "نقل إلى «" + targetName + "»"))
                {
                    return;
                }
                
                InventoryEvents.RaiseAssignCategoryRequested(categoryId.Value, selectedProducts);
                return;
            }
            
            // Recorded before the flags are reset below, since that reset clears it.
            bool wasOnPurchase = PurchaseInvoicesFilter.IsSelected;
            AllCategoryFilter.IsSelected = categoryId == null;
            NoCategoryFilter.IsSelected = categoryId == NO_CATEGORY_FILTER_ID;
            PurchaseInvoicesFilter.IsSelected = categoryId == PURCHASE_INVOICES_FILTER_ID;
            
            foreach (var source in CategoryFilters)
                source.IsSelected = source.Id == categoryId;

            // If the id is unchanged but the purchase-invoice view was showing, the setter would
            // raise nothing, so the event is raised by hand to leave that view.
            bool changed = SelectedCategoryId != categoryId;
            if (changed)
                SelectedCategoryId = categoryId;    // يرفع حدث التغيير نفسه
            else if (wasOnPurchase)
                InventoryEvents.RaiseCategoryFilterChanged(categoryId);   // يُفهم منه الخروج من الفواتير
        }
        
        /// <summary>
        /// The order is: "all", the loaded categories, uncategorised, then purchase invoices. With
        /// three categories there are six entries.
        /// </summary>
        private List<CategoryFilterItem> GetNavigationList()
        {
            var list = new List<CategoryFilterItem> { AllCategoryFilter };
            list.AddRange(CategoryFilters);
            list.Add(NoCategoryFilter);
            list.Add(PurchaseInvoicesFilter);
            return list;
        }

        private void NavigateToPreviousCategory()
        {
            var list = GetNavigationList();
            if (list.Count == 0) return;

            // When nothing is selected, the search starts from index 0.
            int currentIndex = list.FindIndex(c => c.IsSelected);
            if (currentIndex == -1) currentIndex = 0;

            // Wraps around: from "all" at index 0 with six entries, Previous goes to index 5, the
            // purchase-invoice chip, which opens its dialog instead of filtering.
            int newIndex = currentIndex > 0 ? currentIndex - 1 : list.Count - 1;
            // Navigation calls SelectCategory, so stepping onto a real category while products are
            // ticked asks to move them instead of filtering.
            SelectCategory(list[newIndex].Id);
        }

        private void NavigateToNextCategory()
        {
            var list = GetNavigationList();
            if (list.Count == 0) return;

            int currentIndex = list.FindIndex(c => c.IsSelected);
            if (currentIndex == -1) currentIndex = 0;

            // Wraps around: from the last entry, index 5 of 6, Next returns to index 0, the "all"
            // chip.
            int newIndex = currentIndex < list.Count - 1 ? currentIndex + 1 : 0;
            SelectCategory(list[newIndex].Id);
        }
        #endregion

        public const string ExcelImportTip = "إضافة منتجات كثيرة دفعةً واحدة من ملف Excel: نزّل النموذج واملأه ثم ارفعه — يُفحص كل سطرٍ قبل أن يُضاف";

        private ICommand? _excelImportCommand;

        /// <summary>
        /// Created lazily on first read; it can only run while the add-product button is enabled in
        /// the settings.
        /// </summary>
        public ICommand ExcelImportCommand => _excelImportCommand ??= new RelayCommand(OpenExcelImport, () => ShowAddProductButton);

        private void OpenExcelImport()
        {
            new pos_app.Screens.Inventory.Dialogs.ExcelImportDialog { Owner = Application.Current.MainWindow }.ShowDialog();
            RefocusSearchBox();
        }



        public bool IsSortByNewest => !IsSortByProfit;

        #region Categories

        private void RefreshChipCounts()
        {
            var counts = Counts;
            foreach (var chip in StatusChipItems)
            {
                // Blanks the text without touching the chip's card; the loop moves on to the next
                // chip.
                if (counts is null) { chip.CountText = string.Empty; continue; }
                int? n = chip.Status switch
                {
                    AllChip => counts.Total,
                    "جديد" => counts.New,
                    "ناقص" => counts.Shortage,
                    "راكد" => counts.Stagnant,
                    "منسيّ" => counts.Forgotten,
                    "خسارة" => counts.Loss,
                    "نشط" => counts.Alive,
                    "كتالوج" => counts.Catalog,
                    _ => null,
                };
                // The "N0" format rounds to a whole number and adds the current culture's group
                // separator, so 1234 becomes "1,234" under an English culture. A status missing
                // from the switch gets an empty count.
                chip.CountText = n.HasValue ? n.Value.ToString("N0") : string.Empty;
                chip.Card = chip.Status switch
                {
                    AllChip => AllCard,
                    "جديد" => NewCard,
                    "ناقص" => ShortageCard,
                    "راكد" => StagnantCard,
                    "منسيّ" => ForgottenCard,
                    "خسارة" => LossCard,
                    "نشط" => AliveCard,
                    "كتالوج" => CatalogCard,
                    _ => CatalogCard, // حماية: لا يُترك الحقل فارغاً أبداً
                };
            }
        }

        #endregion

        public const string PrintListTip = "معاينة ما يعرضه الجدول الآن وطباعته — الصفوف نفسها بترتيبها والأعمدة الظاهرة، وإرساله للمسؤولين بالواتساب";

        /// <summary>
        /// Passes the current category label to the print handler; for the "all" chip that label is
        /// null.
        /// </summary>
        public ICommand PrintListCommand => _printListCommand ??= new RelayCommand(() =>
        {
            Shared.Events.InventoryEvents.RaisePrintListRequested(SelectedCategoryLabel);
        });

        /// <summary>
        /// Order of checks: the purchase-invoice view first, then uncategorised, then the first
        /// selected loaded category; null when the "all" chip is selected.
        /// </summary>
        internal string? SelectedCategoryLabel
        {
            get
            {
                if (PurchaseInvoicesFilter.IsSelected) return "آخر شراء (أصناف الفواتير المختارة)";
                if (NoCategoryFilter.IsSelected) return NoCategoryFilter.Name;
                return CategoryFilters.FirstOrDefault(c => c.IsSelected)?.Name;
            }
        }

        private ICommand? _printListCommand;


        /// <summary>
        /// The "all" status chip follows IsStatusAll; every other chip is selected only when its
        /// status equals the shared filter exactly.
        /// </summary>
        private void RefreshChipSelection()
        {
            foreach (var chip in StatusChipItems)
                chip.IsSelected = chip.Status == AllChip
                    ? IsStatusAll : InventoryEvents.StatusFilter == chip.Status;
        }
    }
}
