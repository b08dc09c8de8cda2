/*
 * Drives a purchase-invoice entry screen: it holds the invoice header, the editable line items and
 * their running total, the product search box, and a side panel that compares the selected line
 * with the last supplier's piece price. Selecting a line loads its current prices and then looks
 * up that product's last supplier, first in a per-product cache and otherwise through a fresh DI
 * scope on a background thread. The comparison is worked out again whenever the selected line's
 * price or packaging fields change. Typing in the search box is debounced before a name search
 * runs, and error text passes through a shared panel helper.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Models;
using pos_app.Services;
using pos_app.Shared.Base;
using pos_app.Screens.Purchases.ViewModels;
using CatHit = pos_app.Shared.Catalog.CatalogHit;
using pos_app.Shared.Services;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.PurchaseEdit;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Threading;

namespace pos_app.Screens.Purchases;

public partial class PurchaseInvoiceScreenViewModel : BaseViewModel
{
    private readonly IPurchaseService _purchaseService;
    private readonly IProductService _productService;
    private readonly IAiPurchaseDraftService _aiDraftService;
    private Supplier _supplier = null!;

    /// <summary>
    /// Runs the work while holding _dbLock, so only one such block touches the database at a time.
    /// The finally releases the lock even when the work throws, so a failed query cannot block
    /// later calls.
    /// </summary>
    private async Task<T> LockedAsync<T>(Func<Task<T>> work)
    {
        await _dbLock.WaitAsync();
        try { return await work(); }
        finally { _dbLock.Release(); }
    }
    /// <summary>
    /// Same serialisation as the generic overload, for work that returns no value.
    /// </summary>
    private async Task LockedAsync(Func<Task> work)
    {
        await _dbLock.WaitAsync();
        try { await work(); }
        finally { _dbLock.Release(); }
    }
    private PurchaseInvoiceItemViewModel? _selectedItem;

    /// <summary>
    /// These fields record the last supplier's name, date and piece price for the selected line;
    /// RefreshLastSupplierCompare reads them whenever the line's prices change.
    /// </summary>
    private DateTime? _lastSupplierDate;
    private decimal _lastPiecePurchase;
    private bool _lastPurchaseIsDearer;
    private decimal _totalAmount;

    private Product? _selectedProduct;
    private decimal _selectedProductQuantity;
    private decimal _selectedProductPurchasePrice;
    private decimal _selectedProductSalePrice;
    private decimal? _previousPurchasePrice;
    private decimal? _previousSalePrice;
    private decimal? _previousBoxSale;
    private bool _isSelectedItemNewProduct;
    private bool _isFocusedFieldVisible;
    private bool _showAddProductDialog;

    private bool _isReferenceProduct;
    private int? _linkedToProductId;
    /// <summary>
    /// Cancelled and replaced on every keystroke, so only the newest pending name search gets past
    /// its debounce delay.
    /// </summary>
    private CancellationTokenSource? _typingCts;
    private int _searchGeneration;
    /// <summary>Trimmed query whose matches SearchResults lists.</summary>
    private string _searchResultsQuery = string.Empty;

    private bool _hasSearchResults;
    private Product? _selectedSearchResult;
    private bool _shouldFocusSearchBox;

    private bool _isPackagingEnabled;
    private bool _showQuickPackagingDialog;
    private QuickPackagingDialogViewModel? _quickPackagingDialogVM;
    private Product? _pendingPackagingProduct;
    private string? _pendingPackagingBarcode;
    private int? _skipQuickPackagingForProduct;

    private bool _isNewProductGrouped;

    private const string DraftKeyPrefix = "purchases";
    private bool _isRestoringDraft;
    private int _relinkingDraft;
    private const char VariantSep = '\u001E';
    private const char VariantFieldSep = '\u001F';
    private DispatcherTimer? _inventoryChangedTimer;
    private int? _activeDraftId;
    private decimal _draftPaperTotal;
    private DispatcherTimer? _autoSaveTimer;

    private bool _isFlavorMode;
    private bool _hasFlavorResults;
    private Product? _selectedFlavorResult;
    private CancellationTokenSource? _flavorCts;

    /// <summary>
    /// Static, so a value set here applies to every instance of this screen.
    /// </summary>
    internal static Action<pos_app.Screens.Inventory.Dialogs.ProductBarcodesDialog>? DraftVariantsDialogOverride;

    public const string NotFoundMessage = "المنتج غير موجود في المخزون";
    private CatHit? _newProductCatalogHit;
    public const string GenerateBarcodeFailedMessage =
        "تعذّر توليد باركودٍ جديد الآن (لم يُكتب أي باركود) — أعد المحاولة بعد لحظة، أو امسح باركود الصنف أو اكتبه بيدك.";
    private string? _rowAlertMessage;

    private bool _isEditMode;
    private DateTime _editingUpdatedAt;
    private PaymentChange? _pendingPayment;
    private ICommand? _changePaymentMethodCommand;
    private ICommand? _cancelPaymentChangeCommand;
    private bool _showVersionsDialog;
    private ICommand? _openVersionsCommand;
    private ICommand? _closeVersionsCommand;

    /// <summary>
    /// Static hook of the same kind: one assignment affects all instances.
    /// </summary>
    internal static Func<pos_app.Screens.Purchases.Dialogs.LinkToProductDialogViewModel, pos_app.Screens.Purchases.Dialogs.LinkPick>? LinkPopupOverride;
    private PurchaseInvoiceItemViewModel? _linkTarget;
    private bool _isAllSelected;
    private bool _syncingAllSelected;
    private ICommand? _saveLineSalePriceCommand;

    /// <summary>
    /// Setting a different supplier also refreshes SupplierName; a null supplier gives an empty
    /// name rather than null.
    /// </summary>
    public Supplier Supplier
    {
        get => _supplier;
        set
        {
            if (SetProperty(ref _supplier, value))
            {
                SupplierName = value?.Name ?? string.Empty;
            }
        }
    }

    public string SupplierName
    {
        get => _supplierName;
        set => SetProperty(ref _supplierName, value);
    }

    public string InvoiceNumber
    {
        get => _invoiceNumber;
        set => SetProperty(ref _invoiceNumber, value);
    }

    public DateTime InvoiceDate
    {
        get => _invoiceDate;
        set => SetProperty(ref _invoiceDate, value);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value);
    }

    public ObservableCollection<PurchaseInvoiceItemViewModel> Items
    {
        get => _items;
        set => SetProperty(ref _items, value);
    }

    /// <summary>
    /// The same collection instance as Items under a second name, so bindings to either see the
    /// same rows.
    /// </summary>
    public ObservableCollection<PurchaseInvoiceItemViewModel> PurchaseItems => Items;

    /// <summary>
    /// Moves the price-change subscription from the old line to the new one, so only the selected
    /// line's edits trigger a comparison refresh. Prices are loaded before the last-supplier lookup
    /// starts. Null and new-product lines clear the previous prices, because a product not yet
    /// saved has no stored prices.
    /// </summary>
    public PurchaseInvoiceItemViewModel? SelectedItem
    {
        get => _selectedItem;
        set
        {
            var oldItem = _selectedItem;
            if (SetProperty(ref _selectedItem, value))
            {
                if (oldItem != null)
                {
                    oldItem.PropertyChanged -= OnSelectedItemPriceChanged;
                }
                if (value != null)
                {
                    value.PropertyChanged += OnSelectedItemPriceChanged;
                }

                if (value == null)
                {
                    PreviousPurchasePrice = null;
                    PreviousSalePrice = null;
                    IsSelectedItemNewProduct = false;
                }
                else if (value.IsNewProduct)
                {
                    IsSelectedItemNewProduct = true;
                    PreviousPurchasePrice = null;
                    PreviousSalePrice = null;
                }
                else
                {
                    LoadPricesForSelectedItem(value);
                }

                RefreshLastPurchaseSupplier(value);
            }
        }
    }

    /// <summary>
    /// Converts the line's unit price to a piece price when the unit is a pack. For example,
    /// UnitPrice 12 with PackagingUnits 6 gives 2. With 0 or 1 units the unit price is used as is,
    /// so there is never a division by zero. The box sale price is kept only for packs.
    /// </summary>
    private void LoadPricesForSelectedItem(PurchaseInvoiceItemViewModel item)
    {
        IsSelectedItemNewProduct = false;

        PreviousPurchasePrice = item.PackagingUnits > 1
            ? item.UnitPrice / item.PackagingUnits
            : item.UnitPrice;

        PreviousSalePrice = item.PieceSalePrice;
        _previousBoxSale = item.PackagingUnits > 1 ? item.BoxSalePrice : null;
    }
    /// <summary>
    /// Null is stored as an empty string. Any change also raises the two derived visibility flags,
    /// because they have no setters of their own.
    /// </summary>
    public string LastPurchaseSupplier
    {
        get => _lastPurchaseSupplier;
        private set
        {
            if (SetProperty(ref _lastPurchaseSupplier, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(HasLastPurchaseSupplier));
                OnPropertyChanged(nameof(ShowLastPurchaseSupplier));
            }
        }
    }

    public bool HasLastPurchaseSupplier => !string.IsNullOrWhiteSpace(_lastPurchaseSupplier);
    /// <summary>
    /// The panel stays hidden in edit mode even when a supplier name is present.
    /// </summary>
    public bool ShowLastPurchaseSupplier => HasLastPurchaseSupplier && !IsEditMode;

    public bool LastPurchaseIsDearer
    {
        get => _lastPurchaseIsDearer;
        private set => SetProperty(ref _lastPurchaseIsDearer, value);
    }

    public string LastPurchaseProfitText
    {
        get => _lastPurchaseProfitText;
        private set => SetProperty(ref _lastPurchaseProfitText, value ?? string.Empty);
    }

    public string LastPurchasePieceText
    {
        get => _lastPurchasePieceText;
        private set => SetProperty(ref _lastPurchasePieceText, value ?? string.Empty);
    }

    public string LastPurchaseSupplierHint
    {
        get => _lastPurchaseSupplierHint;
        private set => SetProperty(ref _lastPurchaseSupplierHint, value ?? string.Empty);
    }

    /// <summary>
    /// Fire-and-forget lookup of the product's last supplier. Lines with no product id, or an id of
    /// 0 or below, clear the panel and skip the query. A cache hit is applied at once, with no
    /// date, because the cache stores only the name and piece price.
    /// </summary>
    private async void RefreshLastPurchaseSupplier(PurchaseInvoiceItemViewModel? item)
    {
        if (item == null || item.IsNewProduct || (item.ProductId is not { } pid || pid <= 0) || _purchaseService == null)
        {
            ClearLastSupplier();
            return;
        }

        lock (_lastSupplierCache)
        {
            if (_lastSupplierCache.TryGetValue(pid, out var cached))
            {
                ApplyLastSupplier(item, cached.Item1, null, cached.Item2);
                return;
            }
        }

                // Clears the old product's values first, so they are not shown while the new
                // lookup is pending.
                ClearLastSupplier();

        try
        {
            // The query runs on the thread pool inside its own DI scope, so it uses a separately
            // resolved IPurchaseService rather than the screen's field. Because this method is
            // called from the UI thread, the await resumes there.
            var (name, date, piece) = await Task.Run(async () =>
            {
                using var scope = App.ServiceProvider.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IPurchaseService>();
                return await svc.GetLastPurchaseSupplierAsync(pid);
            });

            // A successful result is cached by product id even when the name is null, so the next
            // selection of the same product skips the query.
            lock (_lastSupplierCache)
            {
                _lastSupplierCache[pid] = (name, piece);
            }

            // If the query throws, nothing is cached and the panel stays in the cleared state set
            // above.
            ApplyLastSupplier(item, name, date, piece);
        }
                        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Empties the whole cache under the same lock used for reads, so the next selection of each
    /// product queries again.
    /// </summary>
    private void ClearLastSupplierCache()
    {
        lock (_lastSupplierCache)
        {
            _lastSupplierCache.Clear();
        }
    }

    public int LastSupplierCacheCountForTest
    {
        get
        {
            lock (_lastSupplierCache)
            {
                return _lastSupplierCache.Count;
            }
        }
    }

    /// <summary>
    /// Writes a cache entry directly, so a later selection of that product id takes the cache path
    /// with no query.
    /// </summary>
    public void SeedLastSupplierCacheForTest(int productId, string? name, decimal? piece)
    {
        lock (_lastSupplierCache)
        {
            _lastSupplierCache[productId] = (name, piece);
        }
    }

    /// <summary>
    /// Resets the backing fields as well as the visible texts, so RefreshLastSupplierCompare also
    /// sees "no supplier" and clears the hint and profit text.
    /// </summary>
    private void ClearLastSupplier()
    {
        _lastSupplierName = string.Empty;
        _lastSupplierDate = null;
        _lastPiecePurchase = 0;
        LastPurchaseSupplier = string.Empty;
        LastPurchasePieceText = string.Empty;
        LastPurchaseProfitText = string.Empty;
        LastPurchaseSupplierHint = string.Empty;
        LastPurchaseIsDearer = false;
    }

    /// <summary>
    /// Drops the result if the selection changed while the query was running, so a slow lookup
    /// cannot label a different line. A null piece is stored as 0, which hides the piece text and
    /// the comparison.
    /// </summary>
    private void ApplyLastSupplier(PurchaseInvoiceItemViewModel? item, string? name, DateTime? date, decimal? piece)
    {
        if (!ReferenceEquals(SelectedItem, item))
        {
            return;
        }

        _lastSupplierName = name ?? string.Empty;
        _lastSupplierDate = date;
        _lastPiecePurchase = piece ?? 0m;

        LastPurchaseSupplier = _lastSupplierName;
        // Shown only when there is both a name and a positive price. For example, 1.5 is formatted
        // as 1.500.
        LastPurchasePieceText = string.IsNullOrWhiteSpace(name) || _lastPiecePurchase <= 0
            ? string.Empty
            : $"سعر القطعة: {_lastPiecePurchase:0.000}";

        RefreshLastSupplierCompare();
    }

    /// <summary>
    /// Needs a selected line, a supplier name and a piece price above 0. Otherwise all three
    /// outputs are cleared together, so a stale hint never sits beside an empty flag. Piece prices
    /// are compared, so a line bought by the box is still measured per piece.
    /// </summary>
    private void RefreshLastSupplierCompare()
    {
        if (SelectedItem is not { } item
            || string.IsNullOrWhiteSpace(_lastSupplierName)
            || _lastPiecePurchase <= 0)
        {
            LastPurchaseIsDearer = false;
            LastPurchaseProfitText = string.Empty;
            LastPurchaseSupplierHint = string.Empty;
            return;
        }

        LastPurchaseIsDearer = LastSupplierCompareRule.IsDearer(_lastPiecePurchase, item.PiecePurchasePrice);
        LastPurchaseProfitText = LastSupplierCompareRule.ProfitText(_lastPiecePurchase, item.PieceSalePrice);
        LastPurchaseSupplierHint = LastSupplierCompareRule.Explain(
            _lastSupplierName,
            _lastPiecePurchase,
            item.PiecePurchasePrice,
            item.PieceSalePrice,
            _lastSupplierDate);
    }

    /// <summary>
    /// Listens for unit price and packaging units as well as the piece prices, because either can
    /// change the line's piece price.
    /// </summary>
    private void OnSelectedItemPriceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(PurchaseInvoiceItemViewModel.PiecePurchasePrice)
            or nameof(PurchaseInvoiceItemViewModel.UnitPrice)
            or nameof(PurchaseInvoiceItemViewModel.PieceSalePrice)
            or nameof(PurchaseInvoiceItemViewModel.PackagingUnits))
        {
            RefreshLastSupplierCompare();
        }
    }

    /// <summary>
    /// Applies a supplier to the current selection with no date, going through the same path as a
    /// real lookup result.
    /// </summary>
    public void SetLastPurchaseSupplierForTest(string? name, decimal? piece = null)
    {
        ApplyLastSupplier(SelectedItem, name, null, piece);
    }

    public decimal TotalAmount
    {
        get => _totalAmount;
        private set => SetProperty(ref _totalAmount, value);
    }

    public Product? SelectedProduct
    {
        get => _selectedProduct;
        set => SetProperty(ref _selectedProduct, value);
    }

    public string? SelectedProductName
    {
        get => _selectedProductName;
        set => SetProperty(ref _selectedProductName, value);
    }

    public decimal SelectedProductQuantity
    {
        get => _selectedProductQuantity;
        set => SetProperty(ref _selectedProductQuantity, value);
    }

    public decimal SelectedProductPurchasePrice
    {
        get => _selectedProductPurchasePrice;
        set => SetProperty(ref _selectedProductPurchasePrice, value);
    }

    public decimal SelectedProductSalePrice
    {
        get => _selectedProductSalePrice;
        set => SetProperty(ref _selectedProductSalePrice, value);
    }
    public decimal? PreviousPurchasePrice
    {
        get => _previousPurchasePrice;
        set => SetProperty(ref _previousPurchasePrice, value);
    }

    public decimal? PreviousSalePrice
    {
        get => _previousSalePrice;
        set => SetProperty(ref _previousSalePrice, value);
    }

    public bool IsSelectedItemNewProduct
    {
        get => _isSelectedItemNewProduct;
        set => SetProperty(ref _isSelectedItemNewProduct, value);
    }

    public string? FocusedFieldInfo
    {
        get => _focusedFieldInfo;
        set => SetProperty(ref _focusedFieldInfo, value);
    }

    public bool IsFocusedFieldVisible
    {
        get => _isFocusedFieldVisible;
        set => SetProperty(ref _isFocusedFieldVisible, value);
    }

    public bool ShowAddProductDialog
    {
        get => _showAddProductDialog;
        set => SetProperty(ref _showAddProductDialog, value);
    }

    public string NewProductBarcode
    {
        get => _newProductBarcode;
        set
        {
            // The reference search starts only for input of at least 3 characters that came from
            // the scanner; typed barcodes do not start it. Its task is not awaited, so the setter
            // returns at once.
            if (SetProperty(ref _newProductBarcode, value))
            {
                if (!string.IsNullOrWhiteSpace(value) &&
                    value.Length >= 3 &&
                    pos_app.Shared.Behaviors.SmartBarcodeInputBehavior.WasLastInputFromScanner)
                {
                    SearchReferenceProductAsync(value.Trim(), true);
                }
            }
        }
    }

    public string NewProductName
    {
        get => _newProductName;
        set => SetProperty(ref _newProductName, value);
    }

    public string NewProductPackagingName
    {
        get => _newProductPackagingName;
        set => SetProperty(ref _newProductPackagingName, value);
    }

    public string NewProductPackagingUnits
    {
        get => _newProductPackagingUnits;
        set
        {
            if (SetProperty(ref _newProductPackagingUnits, value))
            {
                // Copies the trimmed unit count into the packaging name; blank input clears the
                // name.
                NewProductPackagingName = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
            }
        }
    }

    public bool IsReferenceProduct
    {
        get => _isReferenceProduct;
        set => SetProperty(ref _isReferenceProduct, value);
    }

    public int? LinkedToProductId
    {
        get => _linkedToProductId;
        set => SetProperty(ref _linkedToProductId, value);
    }

    /// <summary>
    /// An id of 0 or below counts as not linked.
    /// </summary>
    public bool IsLinkedProduct => LinkedToProductId.HasValue && LinkedToProductId.Value > 0;

    public string SearchBarcode
    {
        get => _searchBarcode;
        set
        {
            // The error panel is told about the new text before the search is scheduled, so its
            // typed-while-shown state reflects this keystroke.
            if (SetProperty(ref _searchBarcode, value))
            {
                _errorPanel.OnSearchTextChanged(_errorMessage, _searchBarcode);
                ScheduleNameSearch(_searchBarcode);
            }
        }
    }

    /// <summary>
    /// Debounces name search. Each call cancels the previous delay, so typing "ab" then "abc"
    /// within 140 ms searches only "abc". Text shorter than 2 characters after trimming clears the
    /// results at once and increments _searchGeneration.
    /// </summary>
    private async void ScheduleNameSearch(string? text)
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
            return;
        }

        // Covers a cancellation that arrives after the delay has finished but before the search
        // starts.
        if (cts.IsCancellationRequested)
        {
            return;
        }

        await SearchProductsAsync(text);
    }

    public ObservableCollection<Product> SearchResults
    {
        get => _searchResults;
        set => SetProperty(ref _searchResults, value);
    }

    public bool HasSearchResults
    {
        get => _hasSearchResults;
        set => SetProperty(ref _hasSearchResults, value);
    }

    public Product? SelectedSearchResult
    {
        get => _selectedSearchResult;
        set => SetProperty(ref _selectedSearchResult, value);
    }

    public bool ShouldFocusSearchBox
    {
        get => _shouldFocusSearchBox;
        set => SetProperty(ref _shouldFocusSearchBox, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        set
        {
            // The value is normalised before the equality check, so two raw messages that map to
            // the same panel text raise no change.
            value = FriendlyError.ForPanel(value);

            if (!SetProperty(ref _errorMessage, value))
            {
                return;
            }

            _errorPanel.OnErrorChanged();
            // ErrorDetail survives only alongside the not-found message; any other message,
            // including null, clears it.
            if (value != NotFoundMessage)
            {
                ErrorDetail = string.Empty;
            }
            OnPropertyChanged(nameof(IsMissingProductPanel));
        }
    }

    public string ErrorDetail
    {
        get => _errorDetail;
        private set
        {
            if (SetProperty(ref _errorDetail, value))
            {
                OnPropertyChanged(nameof(IsMissingProductPanel));
            }
        }
    }

    public bool TypedWhileErrorShown => _errorPanel.TypedWhileShown;

    /// <summary>
    /// True only for the not-found message with a detail that SearchErrorPanel treats as a barcode.
    /// A not-found name search does not show this panel.
    /// </summary>
    public bool IsMissingProductPanel =>
        _errorMessage == NotFoundMessage &&
        SearchErrorPanel.LooksLikeBarcode(_errorDetail);

    public bool IsPackagingEnabled
    {
        get => _isPackagingEnabled;
        set => SetProperty(ref _isPackagingEnabled, value);
    }

    public bool ShowQuickPackagingDialog
    {
        get => _showQuickPackagingDialog;
        set => SetProperty(ref _showQuickPackagingDialog, value);
    }

    public QuickPackagingDialogViewModel? QuickPackagingDialogVM
    {
        get => _quickPackagingDialogVM;
        set => SetProperty(ref _quickPackagingDialogVM, value);
    }

    public bool IsNewProductGrouped
    {
        get => _isNewProductGrouped;
        set => SetProperty(ref _isNewProductGrouped, value);
    }

    public ObservableCollection<ProductVariant> NewProductVariants
    {
        get => _newProductVariants;
        set => SetProperty(ref _newProductVariants, value);
    }

    /// <summary>
    /// For a new invoice, any valid line counts as unsaved work. In edit mode the answer comes from
    /// EditHasChanges instead, so untouched loaded lines do not count.
    /// </summary>
    public bool HasUnsavedChanges
    {
        get
        {
            if (!IsEditMode)
            {
                return Items.Any(i => i.IsValid);
            }

            return EditHasChanges;
        }
    }

    private bool _isSaving;
    private bool _isLoading;

    public bool IsSaving
    {
        get => _isSaving;
        set => SetProperty(ref _isSaving, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    /// <summary>
    /// Get-only, so these commands can be assigned only during construction.
    /// </summary>
    public ICommand BackCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand AddNewProductCommand { get; }
    public ICommand OpenQuickMenuCommand { get; }
    public ICommand GenerateNewProductBarcodeCommand { get; }
    public ICommand SaveNewProductCommand { get; }
    public ICommand CancelNewProductCommand { get; }
    public ICommand ClearSearchCommand { get; }
    public ICommand SelectSearchResultCommand { get; }
    public ICommand FocusSearchResultsCommand { get; }
    public ICommand AddProductFromSearchCommand { get; }
    public ICommand DeleteItemCommand { get; }
    public ICommand IncreaseQuantityCommand { get; }
    public ICommand DecreaseQuantityCommand { get; }
    public ICommand CloseErrorCommand { get; }
    public ICommand OpenNewProductGroupDialogCommand { get; }
    public ICommand CyclePackagingCommand { get; }
    public ICommand OpenPackagingMenuCommand { get; }
    public ICommand ChoosePackagingCommand { get; }

    private bool _shouldFocusProductName;
    private bool _shouldFocusSalePrice;

    public bool ShouldFocusProductName
    {
        get => _shouldFocusProductName;
        set => SetProperty(ref _shouldFocusProductName, value);
    }

    public bool ShouldFocusSalePrice
    {
        get => _shouldFocusSalePrice;
        set => SetProperty(ref _shouldFocusSalePrice, value);
    }

    /// <summary>
    /// Null means no handler has been set.
    /// </summary>
    public Action? OnBackRequested { get; set; }

    public Action? ForceUpdateBindings { get; set; }
}
