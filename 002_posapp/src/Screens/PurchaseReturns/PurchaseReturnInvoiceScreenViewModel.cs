/*
 * Runs the purchase-return screen. It holds the header fields, the basket of return lines and the
 * search box, and turns product lookups into lines with their packaging and prices. Almost every
 * product or return service call goes through the single-slot _dbLock, so searching, adding,
 * relinking and saving never overlap on the service. Each edit to a line or a header field
 * schedules a per-supplier draft save; this is suppressed while _isRestoringDraft or
 * _relinkingDraft is set. RestoreDraft rebuilds the basket and then relinks its lines to stock in
 * the background. SaveInvoice passes a fixed chain of gates before it shows the payment dialog and
 * calls SaveCreateCoreAsync: line linking, validity, sale price below purchase price, price
 * outliers, a recent duplicate return, and the document date.
 */
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Services;
using pos_app.Shared.Validators;
using pos_app.Shared.Events;
using pos_app.Shared.Drafts;
using pos_app.Shared.Dialogs;
using pos_app.Shared.Enums;
using pos_app.Screens.PurchaseReturns.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using pos_app.Shared.Helpers;
using Microsoft.Extensions.DependencyInjection;

namespace pos_app.Screens.PurchaseReturns;

/// <summary>
/// The parameterless constructor only wires commands and settings. The service constructor chains
/// to it and adds product-service access, draft tracking and product-update handling, so draft
/// features work only through the second constructor.
/// </summary>
public class PurchaseReturnInvoiceScreenViewModel : BaseViewModel
{
    /// <summary>
    /// Allows one holder at a time. SemaphoreSlim is not reentrant, so code that already holds it
    /// must call AddProductToInvoiceAsync directly and not through LockedAsync, or it waits on
    /// itself forever. AddProductFromSearchAsync and SaveNewProductAsync follow this rule.
    /// </summary>
    private readonly SemaphoreSlim _dbLock = new(1, 1);

    /// <summary>
    /// Waits for the lock, runs the work and releases the lock in finally. An exception from the
    /// work still reaches the caller, but the lock is never left held.
    /// </summary>
    private async System.Threading.Tasks.Task LockedAsync(System.Func<System.Threading.Tasks.Task> work)
    {
        await _dbLock.WaitAsync();
        try { await work(); }
        finally { _dbLock.Release(); }
    }


    // ===== Supplier =====
    public Supplier Supplier { get => _supplier; set { if (SetProperty(ref _supplier, value)) { SupplierName = value?.Name ?? string.Empty; } } }
    /// <summary>
    /// Starts as null despite the non-nullable type, so callers check Supplier == null. The
    /// Supplier setter copies the name into SupplierName, and a null supplier gives an empty name.
    /// </summary>
    private Supplier _supplier = null!;

    // ===== Purchase Return Header Fields =====
    public string SupplierName { get => _supplierName; set => SetProperty(ref _supplierName, value); }
    public string InvoiceNumber { get => _invoiceNumber; set => SetProperty(ref _invoiceNumber, value); }
    public DateTime InvoiceDate { get => _invoiceDate; set => SetProperty(ref _invoiceDate, value); }
    public string Notes { get => _notes; set => SetProperty(ref _notes, value); }
    private string _supplierName = string.Empty;
    private string _invoiceNumber = string.Empty;
    /// <summary>
    /// Replaced by DateTime.Today in the constructor. Restore, clear and supplier switch later set
    /// it to DateTime.Now.
    /// </summary>
    private DateTime _invoiceDate = DateTime.Now;
    private string _notes = string.Empty;

    // ===== Purchase Return Items Collection =====
    public ObservableCollection<PurchaseReturnInvoiceItemViewModel> Items { get => _items; set => SetProperty(ref _items, value); }
    /// <summary>
    /// Returns whatever Items currently holds and raises no change notification of its own.
    /// </summary>
    public ObservableCollection<PurchaseReturnInvoiceItemViewModel> PurchaseItems => Items;
    private ObservableCollection<PurchaseReturnInvoiceItemViewModel> _items = new();


    // ===== Selected Item =====
    public PurchaseReturnInvoiceItemViewModel? SelectedItem
    {
        get => _selectedItem;
        set
        {
            // SetProperty returns false when the same row is selected again, so prices are
            // reloaded only on a real change of selection.
            if (SetProperty(ref _selectedItem, value))
            {
                if (value == null)
                {
                    PreviousPurchasePrice = null;
                    PreviousSalePrice = null;
                    IsSelectedItemNewProduct = false;
                    return;
                }

                // A new product has no stock history, so both previous prices are cleared instead
                // of being read from the line.
                if (value.IsNewProduct)
                {
                    IsSelectedItemNewProduct = true;
                    PreviousPurchasePrice = null;
                    PreviousSalePrice = null;
                    return;
                }
                
                // Existing lines take their hint prices from the line itself.
                // AddProductToInvoiceAsync later overwrites them with the product's own prices.
                LoadPricesForSelectedItem(value);
            }
        }
    }
    private PurchaseReturnInvoiceItemViewModel? _selectedItem;

    /// <summary>
    /// Fills the price hints for an existing line. The purchase hint is stored per base unit and
    /// the sale hint per selected packaging, because UpdateFocusedFieldInfo multiplies only the
    /// purchase hint by the unit count.
    /// </summary>
    private void LoadPricesForSelectedItem(PurchaseReturnInvoiceItemViewModel item)
    {
        IsSelectedItemNewProduct = false;
        // Converts the pack price to a base-unit price. For example, a line priced 24 for a
        // 12-unit pack gives 24 / 12 = 2; a single-unit line keeps its UnitPrice.
        PreviousPurchasePrice = item.PackagingUnits > 1 ? item.UnitPrice / item.PackagingUnits : item.UnitPrice;
        if (item.PackagingId != null && item.AvailablePackagings.Count > 0)
        {
            // Finds the chosen packaging by id. If it is no longer in the list, the line's own
            // SalePrice is used instead.
            var selected = item.AvailablePackagings.FirstOrDefault(p => p.Id == item.PackagingId);
            PreviousSalePrice = selected?.SalePrice ?? item.SalePrice;
        }
        else
        {
            PreviousSalePrice = item.SalePrice;
        }
    }

    // ===== Total Amount =====
    public decimal TotalAmount { get => _totalAmount; private set => SetProperty(ref _totalAmount, value); }
    /// <summary>
    /// Set only by CalculateTotal and by the clearing methods, which reset it to zero directly.
    /// </summary>
    private decimal _totalAmount;

    // ===== Product Entry Section =====
    public Product? SelectedProduct { get => _selectedProduct; set => SetProperty(ref _selectedProduct, value); }
    public string SelectedProductName { get => _selectedProductName; set => SetProperty(ref _selectedProductName, value); }
    public decimal SelectedProductQuantity { get => _selectedProductQuantity; set => SetProperty(ref _selectedProductQuantity, value); }
    public decimal SelectedProductPurchasePrice { get => _selectedProductPurchasePrice; set => SetProperty(ref _selectedProductPurchasePrice, value); }
    public decimal SelectedProductSalePrice { get => _selectedProductSalePrice; set => SetProperty(ref _selectedProductSalePrice, value); }
    public decimal? PreviousPurchasePrice { get => _previousPurchasePrice; set => SetProperty(ref _previousPurchasePrice, value); }
    public decimal? PreviousSalePrice { get => _previousSalePrice; set => SetProperty(ref _previousSalePrice, value); }
    public bool IsSelectedItemNewProduct { get => _isSelectedItemNewProduct; set => SetProperty(ref _isSelectedItemNewProduct, value); }
    public string FocusedFieldInfo { get => _focusedFieldInfo; set => SetProperty(ref _focusedFieldInfo, value); }
    public bool IsFocusedFieldVisible { get => _isFocusedFieldVisible; set => SetProperty(ref _isFocusedFieldVisible, value); }
    public bool ShowAddProductDialog { get => _showAddProductDialog; set => SetProperty(ref _showAddProductDialog, value); }
    /// <summary>
    /// A lookup starts only when the value came from a scanner and has at least three characters,
    /// and it moves focus to the name when nothing is found. Typed barcodes reach
    /// SearchReferenceProductAsync through LookupNewProductBarcode instead.
    /// </summary>
    public string NewProductBarcode { get => _newProductBarcode; set { if (SetProperty(ref _newProductBarcode, value) && !string.IsNullOrWhiteSpace(value) && value.Length >= 3 && Shared.Behaviors.SmartBarcodeInputBehavior.WasLastInputFromScanner) { SearchReferenceProductAsync(value.Trim(), true); } } }
    public string NewProductName { get => _newProductName; set => SetProperty(ref _newProductName, value); }
    public string NewProductPackagingName { get => _newProductPackagingName; set => SetProperty(ref _newProductPackagingName, value); }
    /// <summary>
    /// The trimmed unit text is also copied into the packaging name. For example, units "12" give
    /// the name "12" until the user edits the name.
    /// </summary>
    public string NewProductPackagingUnits { get => _newProductPackagingUnits; set { if (SetProperty(ref _newProductPackagingUnits, value)) { NewProductPackagingName = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim(); } } }
    public bool IsReferenceProduct { get => _isReferenceProduct; set => SetProperty(ref _isReferenceProduct, value); }
    public int? LinkedToProductId { get => _linkedToProductId; set => SetProperty(ref _linkedToProductId, value); }
    /// <summary>
    /// True only for a positive id, so a null or zero LinkedToProductId counts as not linked.
    /// </summary>
    public bool IsLinkedProduct => LinkedToProductId.HasValue && LinkedToProductId.Value > 0;

    private Product? _selectedProduct;
    private string _selectedProductName = string.Empty;
    private decimal _selectedProductQuantity;
    private decimal _selectedProductPurchasePrice;
    private decimal _selectedProductSalePrice;
    private decimal? _previousPurchasePrice;
    private decimal? _previousSalePrice;
    private bool _isSelectedItemNewProduct;
    private string _focusedFieldInfo = string.Empty;
    /// <summary>
    /// Remembered so that CycleSelectedItemPackaging can refresh the hint for the field that still
    /// has focus after the packaging changes.
    /// </summary>
    private string _currentFocusedField = string.Empty;
    private bool _isFocusedFieldVisible;
    private bool _showAddProductDialog;
    private string _newProductBarcode = string.Empty;
    private string _newProductName = string.Empty;
    private string _newProductPackagingName = string.Empty;
    private string _newProductPackagingUnits = string.Empty;
    private bool _isReferenceProduct;
    private int? _linkedToProductId;

    // ===== Search Section =====
    public string SearchBarcode { get => _searchBarcode; set { if (SetProperty(ref _searchBarcode, value)) { _errorPanel.OnSearchTextChanged(_errorMessage, _searchBarcode); ScheduleNameSearch(_searchBarcode); } } }
    /// <summary>
    /// Holds the pending debounce of the last keystroke. Each new keystroke cancels it.
    /// </summary>
    private CancellationTokenSource? _typingCts;
    /// <summary>
    /// Incremented by every search and by every clearing of a short query. A search applies its
    /// results only if the counter has not moved since it started, so a slow old query cannot
    /// overwrite newer results.
    /// </summary>
    private int _searchGeneration;
    /// <summary>Trimmed query whose matches SearchResults lists.</summary>
    private string _searchResultsQuery = string.Empty;

    /// <summary>
    /// Debounces name search. It cancels the previous wait and clears results for text shorter than
    /// two characters after trimming. Otherwise it waits 140 ms and then searches, so fast typing
    /// fires one query and not one per letter.
    /// </summary>
    private async void ScheduleNameSearch(string text)
    {
        _typingCts?.Cancel();
        if (string.IsNullOrWhiteSpace(text) || text.Trim().Length < 2) { _searchGeneration++; SearchResults.Clear(); HasSearchResults = false; return; }
        var cts = new CancellationTokenSource();
        _typingCts = cts;
        try { await Task.Delay(140, cts.Token); } catch (OperationCanceledException) { return; }
        // Also catches a cancel that arrives after the delay has already finished, before the
        // search starts.
        if (cts.IsCancellationRequested) return;
        await SearchProductsAsync(text);
    }
    public ObservableCollection<Product> SearchResults { get => _searchResults; set => SetProperty(ref _searchResults, value); }
    public bool HasSearchResults { get => _hasSearchResults; set => SetProperty(ref _hasSearchResults, value); }
    public Product? SelectedSearchResult { get => _selectedSearchResult; set => SetProperty(ref _selectedSearchResult, value); }
    public bool ShouldFocusSearchBox { get => _shouldFocusSearchBox; set => SetProperty(ref _shouldFocusSearchBox, value); }
    
    private string _searchBarcode = string.Empty;
    private ObservableCollection<Product> _searchResults = new();
    private bool _hasSearchResults;
    private Product? _selectedSearchResult;
    private bool _shouldFocusSearchBox;

    // ===== Error Display =====
    public string ErrorMessage
    {
        get => _errorMessage;
        set
        {
            // The text is converted before the comparison, so two raw messages that convert to the
            // same panel text count as no change and do not notify the panel again.
            value = FriendlyError.ForPanel(value);
            if (!SetProperty(ref _errorMessage, value)) return;
            _errorPanel.OnErrorChanged();
            // ErrorDetail survives only for the not-found message. This is why
            // AddProductFromSearchAsync sets ErrorMessage before ErrorDetail; the other order
            // would clear the detail it just set.
            if (value != NotFoundMessage) ErrorDetail = string.Empty;
        }
    }
    public string ErrorDetail { get => _errorDetail; private set => SetProperty(ref _errorDetail, value); }
    /// <summary>
    /// Read from the shared panel state, which OnSearchTextChanged updates while an error is
    /// visible.
    /// </summary>
    public bool TypedWhileErrorShown => _errorPanel.TypedWhileShown;
    public const string NotFoundMessage = "المنتج غير موجود في المخزون";
    private string _errorMessage = string.Empty;
    private readonly SearchErrorPanel _errorPanel = new();
    private string _errorDetail = string.Empty;

    // ===== Packaging Settings =====
    public bool IsPackagingEnabled { get => _isPackagingEnabled; set => SetProperty(ref _isPackagingEnabled, value); }
    private bool _isPackagingEnabled;
    /// <summary>
    /// Defaults to the largest unit first until LoadInventorySettings reads the purchases setting.
    /// It decides whether packaging lists are sorted by descending or ascending unit count.
    /// </summary>
    private bool _useLargestPackaging = true;

    // ===== Quick Packaging Dialog =====
    public bool ShowQuickPackagingDialog { get => _showQuickPackagingDialog; set => SetProperty(ref _showQuickPackagingDialog, value); }
    public ReturnQuickPackagingDialogViewModel? QuickPackagingDialogVM { get => _quickPackagingDialogVM; set => SetProperty(ref _quickPackagingDialogVM, value); }
    private bool _showQuickPackagingDialog;
    private ReturnQuickPackagingDialogViewModel? _quickPackagingDialogVM;
    /// <summary>
    /// The product and scanned barcode waiting while the quick-packaging dialog is open. The save
    /// and skip handlers read both before CleanupQuickPackagingDialog nulls them.
    /// </summary>
    private Product? _pendingPackagingProduct;
    private string? _pendingPackagingBarcode;
    /// <summary>
    /// Set around the re-add that follows a skip or a failed save, so AddProductToInvoiceAsync does
    /// not open the quick-packaging dialog again for the same product.
    /// </summary>
    private int? _skipQuickPackagingForProduct;

    // ===== New Product Group =====
    public bool IsNewProductGrouped { get => _isNewProductGrouped; set => SetProperty(ref _isNewProductGrouped, value); }
    public ObservableCollection<ProductVariant> NewProductVariants { get => _newProductVariants; set => SetProperty(ref _newProductVariants, value); }
    private bool _isNewProductGrouped;
    private ObservableCollection<ProductVariant> _newProductVariants = new();

    // ===== Unsaved Changes Tracking =====
    public bool HasUnsavedChanges => Items.Any(i => i.IsValid);

    // ===== Loading State =====
    public bool IsSaving { get => _isSaving; set => SetProperty(ref _isSaving, value); }
    /// <summary>
    /// Only exposed for the view to bind; nothing in this class sets it.
    /// </summary>
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    private bool _isSaving;
    private bool _isLoading;

    // ===== Commands =====
    public ICommand BackCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand AddNewProductCommand { get; }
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
    /// <summary>
    /// Bound as a keyboard action; its CanExecute reads IsPackagingEnabled and the selected row,
    /// see the constructor.
    /// </summary>
    public ICommand CyclePackagingCommand { get; }

    // ===== Focus Control =====
    public bool ShouldFocusProductName { get => _shouldFocusProductName; set => SetProperty(ref _shouldFocusProductName, value); }
    /// <summary>
    /// Focus flags are pulsed: set to true, then reset to false about 100 ms later on the
    /// dispatcher. Each request is therefore a fresh change that the view can react to.
    /// </summary>
    public bool ShouldFocusSalePrice { get => _shouldFocusSalePrice; set => SetProperty(ref _shouldFocusSalePrice, value); }
    private bool _shouldFocusProductName;
    private bool _shouldFocusSalePrice;

    // ===== Events =====
    public Action? OnBackRequested { get; set; }
    /// <summary>
    /// Invoked at the start of SaveInvoice so that pending edits in the view reach the line models
    /// before they are checked.
    /// </summary>
    public Action? ForceUpdateBindings { get; set; }

    /// <summary>
    /// Raised by FlagRows with the first flagged row so the view can scroll the basket to it.
    /// </summary>
    public event EventHandler<PurchaseReturnInvoiceItemViewModel>? ScrollToItemRequested;

    // إبراز صفوفٍ في السلة بتنبيهٍ واحد وتحريك السلة إلى الصف الأول منها.
    private void FlagRows(IReadOnlyList<PurchaseReturnInvoiceItemViewModel> rows, string message)
    {
        ClearDuplicateAlert();   // قبل إنشاء التنبيه: تفريغٌ عقبَه يُلغي ما أُنشئ للتو
        // An empty list still clears any earlier alert, so calling this with no rows simply
        // removes the previous highlight.
        if (rows.Count == 0) return;
        foreach (var r in rows) r.IsDuplicateAlert = true;
        // Stored before the banner is set, so ClearDuplicateAlert can later tell that the banner
        // is this screen's row alert and not some other error.
        _rowAlertMessage = message;
        // Selecting the row first also runs the selection setter and refreshes the price hints for
        // that row before the view scrolls to it.
        SelectedItem = rows[0];
        ScrollToItemRequested?.Invoke(this, rows[0]);
        ErrorMessage = message;
    }

    // ===== Constructors =====
    public PurchaseReturnInvoiceScreenViewModel()
    {
        BackCommand = new RelayCommand(_ => GoBack());
        SaveCommand = new RelayCommand(_ => SaveInvoice());
        AddNewProductCommand = new RelayCommand(_ => OpenAddProductDialog());
        GenerateNewProductBarcodeCommand = new RelayCommand(_ => GenerateNewProductBarcode());
        SaveNewProductCommand = new RelayCommand(async _ => await SaveNewProductAsync());
        CancelNewProductCommand = new RelayCommand(_ => CloseAddProductDialog(returnFocusToSearch: true));
        OpenNewProductGroupDialogCommand = new RelayCommand(_ => OpenNewProductGroupDialog());
        ClearSearchCommand = new RelayCommand(_ => ClearSearch());
        // The command parameter is cast with as, so a parameter that is not a Product reaches
        // SelectSearchResultAsync as null and is ignored there.
        SelectSearchResultCommand = new RelayCommand(async param => await SelectSearchResultAsync(param as Product));
        FocusSearchResultsCommand = new RelayCommand(_ => { });
        AddProductFromSearchCommand = new RelayCommand(async _ => await AddProductFromSearchAsync());
        DeleteItemCommand = new RelayCommand(param => DeleteItem(param as PurchaseReturnInvoiceItemViewModel));
        IncreaseQuantityCommand = new RelayCommand(param => IncreaseQuantity(param as PurchaseReturnInvoiceItemViewModel));
        DecreaseQuantityCommand = new RelayCommand(param => DecreaseQuantity(param as PurchaseReturnInvoiceItemViewModel));
        CloseErrorCommand = new RelayCommand(() => ErrorMessage = string.Empty);
        // Enabled only when packaging is on and the selected row has more than one packaging.
        // CycleSelectedItemPackaging checks the row again in case CanExecute is stale.
        CyclePackagingCommand = new RelayCommand(CycleSelectedItemPackaging, () => IsPackagingEnabled && (SelectedItem?.HasMultiplePackagings ?? false));

        // A number to start with; GenerateInvoiceNumberAsync overwrites it when the host calls it.
        InvoiceNumber = "P-XXXXXX-XXXXX";
        InvoiceDate = DateTime.Today;

        // Reads the settings once, then keeps IsPackagingEnabled and the unit order current
        // through the SettingsChanged subscription.
        LoadInventorySettings();
        SettingsEvents.SettingsChanged += OnSettingsChanged;
    }

    // ===== Constructor with Purchase Return Service and Product Service =====
    public PurchaseReturnInvoiceScreenViewModel(Shared.Services.IPurchaseReturnService purchaseReturnService, Shared.Services.IProductService productService) : this()
    {
        _purchaseReturnService = purchaseReturnService;
        _productService = productService;
        Items.Clear();
        InventoryEvents.ProductDataUpdated += OnProductDataUpdated;
        // The flush is registered under the prefix, not the per-supplier key, and SaveDraftNow
        // computes the current supplier's key when it runs.
        DraftStore.RegisterFlush(DraftKeyPrefix, () => SaveDraftNow());   // قبل أن تغلق النافذة
        // Each newly added row is subscribed, so any edit in one of its cells schedules a draft
        // save. Only additions and removals pass allowClearWhenEmpty, so removing the last real
        // line deletes the stored draft.
        Items.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null) foreach (INotifyPropertyChanged n in e.NewItems) { if (n != null) n.PropertyChanged += (_, __) => ScheduleDraftSave(); }
            ScheduleDraftSave(allowClearWhenEmpty: true);
        };
        // Covers rows that existed before the handler was attached. After the Clear above there
        // are none, but the loop keeps both paths equivalent.
        foreach (INotifyPropertyChanged n in Items) { if (n != null) n.PropertyChanged += (_, __) => ScheduleDraftSave(); }
        PropertyChanged += (_, e) =>
        {
            // Only these header fields are part of the draft; other property changes, such as
            // search text or focus flags, do not schedule a save.
            if (e.PropertyName == nameof(Supplier) || e.PropertyName == nameof(SupplierName) || e.PropertyName == nameof(Notes) || e.PropertyName == nameof(InvoiceNumber) || e.PropertyName == nameof(InvoiceDate))
                ScheduleDraftSave();
        };
    }
    /// <summary>
    /// Both services stay null when the parameterless constructor is used. Every caller therefore
    /// checks them and either falls back or skips the service work.
    /// </summary>
    private readonly IPurchaseReturnService? _purchaseReturnService;
    private readonly IProductService? _productService;

    // ===== مسوّدات الشاشة =====
    private string DraftKey => Supplier != null && Supplier.Id > 0 ? $"{DraftKeyPrefix}-{Supplier.Id}" : DraftKeyPrefix;

    /// <summary>
    /// Builds the draft key. Supplier 7 gives "purchase_returns-7"; without a supplier that has a
    /// positive id, the bare prefix is used.
    /// </summary>
    private const string DraftKeyPrefix = "purchase_returns";
    /// <summary>
    /// While true, ScheduleDraftSave and SaveDraftNow do nothing, so clearing and rebuilding the
    /// basket never writes a half-built draft over the stored one.
    /// </summary>
    private bool _isRestoringDraft;
    // إعادة الربط الصامتة عند الاستعادة لا تُنشئ مسوّدةً جديدة عن نفسها — حلقة.
    private int _relinkingDraft;

    /// <summary>
    /// Captures the screen as one draft document numbered 1, with the header, the invoice number
    /// and date as context, and one line per row. RestoreDraft reads exactly these fields back.
    /// </summary>
    private ScreenDraft BuildDraft()
    {
        var doc = new DraftDocument
        {
            Number = 1,
            SupplierId = Supplier?.Id,
            SupplierName = Supplier?.Name ?? SupplierName,
            Notes = Notes
        };
        doc.SetContext("invoiceNumber", InvoiceNumber);
        // The round-trip format "O" keeps the full date and time so the value can be parsed back
        // exactly.
        doc.SetContext("invoiceDate", InvoiceDate.ToString("O"));
        foreach (var item in Items)
        {
            // Rows with neither barcode nor name, such as the blank entry row from AddNewItem, are
            // left out of the draft.
            if (string.IsNullOrWhiteSpace(item.Barcode) && string.IsNullOrWhiteSpace(item.ProductName)) continue;
            var line = new DraftLine
            {
                Barcode = item.Barcode ?? string.Empty,
                Name = item.ProductName ?? string.Empty,
                Quantity = (double)item.Quantity,
                Price = item.UnitPrice,
                PackagingId = item.PackagingId,
                PackagingName = item.PackagingName,
                PackagingUnits = item.PackagingUnits,
                StockQuantity = (double)item.StockQuantity
            };
            // The purchase price written here is the pack price in UnitPrice, the same value as
            // Price.
            line.PurchasePrice = item.UnitPrice;
            line.ProductId = item.ProductId;
            // Stored as the text "1" or "0"; RestoreDraft treats only "1" as a new product.
            line.Set("isNew", item.IsNewProduct ? "1" : "0");
            doc.Lines.Add(line);
        }
        return new ScreenDraft { SavedAt = DateTime.Now, Documents = { doc } };
    }

    private void ScheduleDraftSave() => ScheduleDraftSave(false);

    /// <summary>
    /// Never saves during restore or relink. A draft without content is deleted only when
    /// allowClearWhenEmpty is set, and any failure is swallowed so draft storage can never
    /// interrupt editing.
    /// </summary>
    private void ScheduleDraftSave(bool allowClearWhenEmpty)
    {
        if (_isRestoringDraft) return;
        if (_relinkingDraft > 0) return;
        try
        {
            var d = BuildDraft();
            if (d.HasContent()) DraftStore.ScheduleSave(DraftKey, d);
            else if (allowClearWhenEmpty) DraftStore.Clear(DraftKey);
        }
        catch { }
    }

    /// <summary>
    /// Writes at once instead of scheduling, for the window-close flush. It never deletes a draft,
    /// and it does not check _relinkingDraft.
    /// </summary>
    private void SaveDraftNow()
    {
        if (_isRestoringDraft) return;
        try { var d = BuildDraft(); if (d.HasContent()) DraftStore.SaveNow(DraftKey, d); } catch { }
    }

    /// <summary>إفراغ مسوّدة المورد الحالي لا غيرها.</summary>
    public void ClearDraft() => DraftStore.Clear(DraftKey);

    /// <summary>
    /// Exposes the immediate save to tests; the restore guard still applies.
    /// </summary>
    public void ForceSaveDraftForTest() => SaveDraftNow();

    /// <summary>إضافة صنفٍ مع إمساك القفل كما تفعل الواجهة تماماً.</summary>
    public Task AddProductForTestAsync(Product product, string? barcode = null)
        => LockedAsync(() => AddProductToInvoiceAsync(product, barcode));

    /// <summary>ما إن يُعرف المورد حتى تُطلب استعادة مسوّدته بمفتاحه.</summary>
    public bool RestoreDraftForSupplier()
    {
        // Restores only for a known supplier with a positive id, so the lookup uses that
        // supplier's own key and not the shared prefix.
        if (Supplier == null || Supplier.Id <= 0) return false;
        return RestoreDraft();
    }

    /// <summary>تنظيف السلة من غير ربطها بمسوّدةٍ.</summary>
    public void ClearItemsForSupplierSwitch()
    {
        // Setting the restore flag makes the Clear below skip draft scheduling, so the previous
        // supplier's stored draft is kept for when that supplier is chosen again.
        _isRestoringDraft = true;
        try
        {
            foreach (var item in Items.ToList())
            {
                // Detached before clearing so the removed rows can no longer recalculate the total
                // or add rows.
                item.TotalChanged -= OnItemTotalChanged;
                item.DeleteRequested -= OnItemDeleteRequested;
                item.ProductFound -= OnItemProductFound;
            }
            Items.Clear();
            // Set directly, because CalculateTotal would also schedule a draft save.
            TotalAmount = 0m;
            InvoiceDate = DateTime.Now;
        }
        finally { _isRestoringDraft = false; }
    }
    public bool RestoreDraft()
    {
        try
        {
            var d = DraftStore.Load<ScreenDraft>(DraftKey);
            // Rejects a missing draft, a draft of any version other than 1, or one without
            // content.
            if (d == null || d.Version != 1 || !d.HasContent()) return false;
            var doc = d.Documents[0];
            // A draft recorded for another supplier is never loaded into the current supplier's
            // screen.
            if (Supplier != null && Supplier.Id > 0 && doc.SupplierId.HasValue && doc.SupplierId.Value != Supplier.Id)
                return false;
            // Set before Items.Clear so that clearing and re-adding rows does not overwrite the
            // stored draft partway through.
            _isRestoringDraft = true;
            Items.Clear();
            foreach (var line in doc.Lines)
            {
                var item = new PurchaseReturnInvoiceItemViewModel
                {
                    Barcode = line.Barcode,
                    ProductName = line.Name,
                    Quantity = (decimal)line.Quantity,
                    UnitPrice = line.Price,
                    PackagingId = line.PackagingId,
                    PackagingName = line.PackagingName ?? "قطعة",
                    PackagingUnits = line.PackagingUnits <= 0 ? 1 : line.PackagingUnits,
                    StockQuantity = (decimal)line.StockQuantity
                };
                // Only positive stored ids are kept; other rows stay unlinked until
                // RelinkRestoredLinesAsync matches them.
                if (line.ProductId is > 0) item.ProductId = line.ProductId;
                item.IsNewProduct = line.Get("isNew") == "1";
                item.TotalChanged += OnItemTotalChanged;
                item.DeleteRequested += OnItemDeleteRequested;
                item.ProductFound += OnItemProductFound;
                Items.Add(item);
            }
            UpdateRowNumbers();
            if (doc.SupplierId is > 0)
            {
                // The supplier is rebuilt from id and name only. Its setter already fills
                // SupplierName, and the next line sets the same value again.
                Supplier = new Models.Supplier { Id = doc.SupplierId.Value, Name = doc.SupplierName ?? "" };
                SupplierName = doc.SupplierName ?? string.Empty;
            }
            if (!string.IsNullOrWhiteSpace(doc.Notes)) Notes = doc.Notes!;
            // DocumentNumberRule.OnRestore chooses between the screen's current number and the
            // number stored in the draft.
            InvoiceNumber = DocumentNumberRule.OnRestore(InvoiceNumber, doc.GetContext("invoiceNumber"));
            InvoiceDate = DateTime.Now;   // اليوم لا تاريخ المسوّدة
            // Cleared before CalculateTotal, so the recalculation schedules a fresh draft save
            // with the restored lines.
            _isRestoringDraft = false;
            CalculateTotal();
            // Started without being awaited, so the screen shows the restored lines at once. The
            // task is kept so tests can await the relink.
            RelinkTaskForTest = RelinkRestoredLinesAsync();
            // True only when at least one line came back, even though the header fields may also
            // have been restored.
            return Items.Count > 0;
        }
        catch { _isRestoringDraft = false; return false; }   // مسوّدة معطوبة لا تمنع البداية
    }

    /// <summary>لمن يختبر إعادة الربط: هل انتهت.</summary>
    public Task RelinkTaskForTest { get; private set; }
    /// <summary>
    /// Links restored lines to current stock. The counter blocks draft saves caused by enrichment
    /// edits; once it drops, CalculateTotal writes one save containing the enriched lines. Failures
    /// are swallowed, and the lines stay as restored.
    /// </summary>
    private async Task RelinkRestoredLinesAsync()
    {
        if (_productService == null) return;
        _relinkingDraft++;
        // Takes the lock directly, not through LockedAsync, because ReconcileLinesAsync runs
        // service calls under the caller's hold.
        try { await _dbLock.WaitAsync(); try { await ReconcileLinesAsync(Items.ToList(), enrichKept: true); } catch { } finally { _dbLock.Release(); } }
        finally { _relinkingDraft--; }
        UpdateRowNumbers();
        CalculateTotal();
    }

    /// <summary>ربط كل سطرٍ بتعريف الصنف في المخزون: يُعاد ما رُبط بصنفٍ موجود وما يحتاج قراراً.</summary>
    private async Task<(List<(PurchaseReturnInvoiceItemViewModel Line, string Outcome)> Linked,
                        List<(PurchaseReturnInvoiceItemViewModel Line, string Reason)> NeedsAttention)>
        ReconcileLinesAsync(IList<PurchaseReturnInvoiceItemViewModel> lines, bool enrichKept)
    {
        // Sends each line's facts to PurchaseLineReconciler and applies its decisions. Linked
        // lines and lines that need a decision are returned separately; MarkNew and plain Keep
        // lines are left alone. Callers must hold _dbLock.
        var linked = new List<(PurchaseReturnInvoiceItemViewModel Line, string Outcome)>();
        var attention = new List<(PurchaseReturnInvoiceItemViewModel Line, string Reason)>();
        if (_productService == null || lines.Count == 0) return (linked, attention);
        // Each fact carries its position in the list, and decision.Index maps every decision back
        // to the same line.
        var facts = lines.Select((it, idx) => new LineFacts(idx, it.ProductId, it.Barcode, it.ProductName, it.IsNewProduct, it.LinkedToProductId,
            Array.Empty<(string, string?)>())).ToList();
        var decisions = await PurchaseLineReconciler.DecideAsync(_productService, facts, false);
        foreach (var decision in decisions)
        {
            var item = lines[decision.Index];
            try
            {
                switch (decision.Action)
                {
                    // Kept lines are refreshed from stock only on the restore path, where
                    // enrichKept is true and the reconciler supplied a product.
                    case LineLinkAction.Keep:
                        if (!enrichKept || decision.Product == null) break;
                        await EnrichLineFromProductAsync(item, decision.Product);
                        break;
                    // The line now refers to an existing product, so its new-product flag, its
                    // link and its pending packaging and variants are cleared along with the
                    // enrichment.
                    case LineLinkAction.LinkExisting:
                        await EnrichLineFromProductAsync(item, decision.Product);
                        item.IsNewProduct = false;
                        item.LinkedToProductId = null;
                        item.PendingPackagingName = null;
                        item.PendingPackagingUnits = null;
                        item.PendingVariants = null;
                        // Keeps the new-product panel consistent when the selected row itself was
                        // relinked.
                        if (ReferenceEquals(SelectedItem, item)) IsSelectedItemNewProduct = false;
                        linked.Add((item, decision.Reason));
                        break;
                    case LineLinkAction.Attention:
                        attention.Add((item, decision.Reason));
                        break;
                    case LineLinkAction.MarkNew:
                        break;
                }
            }
            catch { }
        }
        return (linked, attention);
    }

    /// <summary>ينقل اسم الصنف وباركوده وعبواته وسعره إلى السطر، مع الإبقاء على كمية السطر.</summary>
    private async Task EnrichLineFromProductAsync(PurchaseReturnInvoiceItemViewModel item, Product product)
    {
        // Quantity, pack price and unit count are captured before any change. The original unit
        // count picks the matching packaging, the original price feeds PackPurchasePrice, and the
        // quantity is written back at the end.
        var qty = item.Quantity;
        var unit = item.UnitPrice;
        var units = item.PackagingUnits;
        item.ProductId = product.Id;
        item.Barcode = product.Barcode;
        item.ProductName = product.Name;
        item.IsFixedPrice = product.IsFixedPrice;
        item.StockQuantity = (decimal)product.Quantity;
        var chain = new List<ProductPackaging>();
        if (IsPackagingEnabled && _productService != null)
        {
            // Loads purchase packagings only when packaging is enabled; otherwise the chain stays
            // empty and the else branch below is used.
            chain = await _productService.GetProductPackagingsAsync(product.Id, PackagingAudience.Purchases);
            foreach (var p in chain)
            {
                if (p.UnitsCount == 1) p.SalePrice = product.SalePrice; // طبقة قاعدية مشتقة لا تسعير مُخزَّن
                else if (!product.IsFixedPrice) p.SalePrice = Math.Round(product.SalePrice * p.UnitsCount, 2);
            }
            chain = _useLargestPackaging ? chain.OrderByDescending(p => p.UnitsCount).ToList() : chain.OrderBy(p => p.UnitsCount).ToList();
        }
        if (chain.Count > 0)
        {
            item.AvailablePackagings = chain;
            // Matches by unit count, not by id, because restored lines keep their unit count. A
            // line with 12 units takes the 12-unit packaging and its id, name and price.
            var at = chain.FindIndex(p => p.UnitsCount == units);
            if (at >= 0)
            {
                var same = chain[at];
                item.CurrentPackagingIndex = at;
                item.PackagingId = same.Id;
                item.PackagingName = same.Name;
                item.PackagingUnits = same.UnitsCount;
                item.SalePrice = same.SalePrice;
            }
            else
            {
                // No packaging has the line's unit count, so the id is cleared and the sale price
                // is derived from the base price. For example, 6 units at 1.25 give 7.50.
                item.PackagingId = null;
                item.CurrentPackagingIndex = 0;
                item.SalePrice = Math.Round(product.SalePrice * Math.Max(1, units), 2);
            }
        }
        else
        {
            // A negative id is a temporary packaging made in SaveNewProductAsync (-1 or -2). When
            // the stock product has no packagings, those are dropped.
            if (item.PackagingId is < 0)
            {
                item.AvailablePackagings = new List<ProductPackaging>();
                item.PackagingId = null;
                item.CurrentPackagingIndex = 0;
            }
            // Only a missing or zero sale price is replaced; a price already on the line is kept.
            if (item.SalePrice <= 0)
            {
                item.SalePrice = Math.Round(product.SalePrice * Math.Max(1, units), 2);
            }
        }
        // The pack purchase price comes from PurchaseLinePrefillRule.PackPurchasePrice, using the
        // captured line price, the product's purchase price and the line's final unit count.
        item.UnitPrice = Screens.Purchases.ViewModels.PurchaseLinePrefillRule.PackPurchasePrice(unit, product.PurchasePrice, item.PackagingUnits);
        item.Quantity = qty;
    }

    /// <summary>بوّابة الحفظ: ربط الأسطر بالأصناف الموجودة، ومنع الحفظ إن احتاج سطرٌ قراراً،
    /// وطلب التأكيد إن رُبطت أسطرٌ تلقائياً.</summary>
    private async Task<bool> ReconcileBeforeSaveAsync(IList<PurchaseReturnInvoiceItemViewModel> lines)
    {
        // Links lines under the lock without enriching kept lines. It blocks the save when any
        // line needs a decision, and it asks for confirmation when lines were linked
        // automatically; declining flags those lines.
        if (_productService == null)
            return true;   // لا خدمة، لا شيء نقرّره

        await _dbLock.WaitAsync();
        (List<(PurchaseReturnInvoiceItemViewModel Line, string Outcome)> Linked,
         List<(PurchaseReturnInvoiceItemViewModel Line, string Reason)> NeedsAttention) decided;
        try { decided = await ReconcileLinesAsync(lines, enrichKept: false); }
        finally { _dbLock.Release(); }
        // Recalculated after the lock is released, because linking may have changed prices or
        // packagings on the lines.
        CalculateTotal();
        if (decided.NeedsAttention.Count > 0)
        {
            var details = decided.NeedsAttention.Select(a => (a.Line.RowNumber, a.Line.ProductName ?? "", a.Reason)).ToList();
            SoundManager.PlayError();
            DialogHelper.ShowError(LineLinkRule.AttentionMessage(details, true), "أسطرٌ تحتاج قراراً");
            // The banner shows only the first line of the described details, with its leading
            // bullet and spaces removed; the full list is in the error dialog.
            FlagRows(decided.NeedsAttention.Select(a => a.Line).ToList(), LineLinkRule.Describe(details).Split('\n')[0].TrimStart('•', ' '));
            return false;
        }
        if (decided.Linked.Count > 0)
        {
            var details = decided.Linked.Select(l => (l.Line.RowNumber, l.Line.ProductName ?? "", l.Outcome)).ToList();
            if (!DialogHelper.ConfirmDestructive(LineLinkRule.AutoLinkMessage(details), "رُبطت أسطرٌ بأصنافٍ موجودة", "نعم، احفظ"))
            {
                FlagRows(decided.Linked.Select(l => l.Line).ToList(), "الأسطر المُضاءة رُبطت بأصنافٍ موجودة — راجعها ثم احفظ");
                return false;
            }
        }
        return true;
    }

    /// <summary>إبراز الأسطر التي رفضها الحفظ مع سبب أولها.</summary>
    private void HighlightSaveProblems(IEnumerable<PurchaseReturnInvoiceItemViewModel> lines)
    {
        // Flags the lines that carry a non-empty SaveProblem and names the first one with its row
        // number in the banner. It does nothing when no line has a problem.
        var flagged = lines.Where(l => !string.IsNullOrWhiteSpace(l.SaveProblem)).ToList();
        if (flagged.Count == 0) return;
        FlagRows(flagged, $"السطر {flagged[0].RowNumber} «{flagged[0].ProductName}»: {flagged[0].SaveProblem}");
    }

    private string? _rowAlertMessage;   // التنبيه الذي أقامته هذه الشاشة — ولا تُلمَس رسالةٌ غيرها.
    /// <summary>
    /// Removes every row highlight. The banner is cleared only if a row was actually flagged and
    /// the banner still shows this screen's row alert, so an unrelated error message stays.
    /// </summary>
    public void ClearDuplicateAlert()
    {
        bool cleared = false;
        foreach (var line in Items)
            if (line.IsDuplicateAlert) { line.IsDuplicateAlert = false; cleared = true; }
        if (cleared && !string.IsNullOrEmpty(ErrorMessage) && ErrorMessage == _rowAlertMessage)
            ErrorMessage = string.Empty;
        // Reset in every case, so a later banner can never be mistaken for an old row alert.
        _rowAlertMessage = null;
    }

    /// <summary>
    /// Adds a blank entry row wired to the same handlers as product rows. Its constructor gets the
    /// product service when one exists, and the row is selected.
    /// </summary>
    public void AddNewItem()
    {
        var newItem = _productService != null ? new PurchaseReturnInvoiceItemViewModel(_productService) : new PurchaseReturnInvoiceItemViewModel();
        newItem.TotalChanged += OnItemTotalChanged;
        newItem.DeleteRequested += OnItemDeleteRequested;
        newItem.ProductFound += OnItemProductFound;
        Items.Add(newItem);
        UpdateRowNumbers();
        SelectedItem = newItem;
    }

    // ===== Delete Item =====
    private void DeleteItem(PurchaseReturnInvoiceItemViewModel? item)
    {
        // Clears alerts even when no row is given, so the delete action always removes old
        // highlights.
        ClearDuplicateAlert();
        if (item == null) return;

        RemoveItem(item);
    }

    private void IncreaseQuantity(PurchaseReturnInvoiceItemViewModel? item)
    {
        if (item == null) return;
        // There is no upper limit; each call adds one to the quantity.
        item.Quantity++;
    }

    /// <summary>
    /// Lowers the quantity by one down to 1. At 1 or below, the next call removes the row and
    /// selects the last remaining one, so a quantity of 2 goes to 1 and then the row is removed.
    /// </summary>
    private void DecreaseQuantity(PurchaseReturnInvoiceItemViewModel? item)
    {
        if (item == null) return;
        if (item.Quantity > 1)
        {
            item.Quantity--;
            SoundManager.PlayDecrease();
            return;
        }

        RemoveItem(item);
        SoundManager.PlayDelete();
        if (Items.Count > 0)
            SelectedItem = Items[^1];
        RefocusSearchBox();
    }

    /// <summary>
    /// Handlers are detached before removal, so a removed row can no longer change the total or add
    /// rows.
    /// </summary>
    private void RemoveItem(PurchaseReturnInvoiceItemViewModel item)
    {
        item.TotalChanged -= OnItemTotalChanged;
        item.DeleteRequested -= OnItemDeleteRequested;
        item.ProductFound -= OnItemProductFound;
        Items.Remove(item);
        UpdateRowNumbers();
        CalculateTotal();
    }
    /// <summary>
    /// Numbers rows from 1 in list order. Run after every add, restore or removal so the row
    /// numbers quoted in messages match the grid.
    /// </summary>
    private void UpdateRowNumbers()
    {
        for (int i = 0; i < Items.Count; i++)
            Items[i].RowNumber = i + 1;
    }

    // ===== Event Handlers =====
    private void OnItemTotalChanged(object? sender, EventArgs e)
    {
        CalculateTotal();
    }

    private void OnItemDeleteRequested(object? sender, EventArgs e)
    {
        if (sender is PurchaseReturnInvoiceItemViewModel item)
        {
            RemoveItem(item);
        }
    }
    /// <summary>
    /// Appends a new blank row only when the row that found a product is the last one, so there is
    /// always an empty entry row at the end.
    /// </summary>
    private void OnItemProductFound(object? sender, EventArgs e)
    {
        if (sender is PurchaseReturnInvoiceItemViewModel item && Items.LastOrDefault() == item)
            AddNewItem();
    }
    // ===== Inventory Settings =====
    private void LoadInventorySettings()
    {
        var settings = SettingsService.Load();
        IsPackagingEnabled = settings.Inventory.EnablePackaging;
        // The purchases setting decides whether the largest or the smallest packaging comes first.
        _useLargestPackaging = settings.Purchases.UsesLargestPackaging();
    }

    /// <summary>
    /// Only a change from enabled to disabled resets rows to the base unit. Enabling packaging
    /// again does not reload packagings for rows already in the basket.
    /// </summary>
    private void OnSettingsChanged(object? sender, SettingsChangedEventArgs e)
    {
        var wasEnabled = IsPackagingEnabled;
        IsPackagingEnabled = e.Settings.Inventory.EnablePackaging;

        if (wasEnabled && !IsPackagingEnabled)
            _ = ResetAllItemsToBasePackagingAsync();

        _useLargestPackaging = e.Settings.Purchases.UsesLargestPackaging();
    }

    /// <summary>
    /// Puts every multi-unit row back on its base unit under the lock. Rows with one unit or fewer
    /// are skipped. The product is looked up by id, or by barcode when there is no id; a failed
    /// lookup passes a null price to ResetToBasePackaging.
    /// </summary>
    private async Task ResetAllItemsToBasePackagingAsync()
    {
        if (_productService == null)
            return;

        await _dbLock.WaitAsync();
        try
        {
        foreach (var item in Items.ToList())
        {
            if (item.PackagingUnits <= 1) continue;
            Product? product = null;
            try
            {
                product = item.ProductId.HasValue && item.ProductId.Value > 0
                    ? await _productService.GetProductByIdAsync(item.ProductId.Value)
                    : (!string.IsNullOrWhiteSpace(item.Barcode)
                        ? await _productService.GetProductByBarcodeAsync(item.Barcode)
                        : null);
            }
            catch { }
            item.ResetToBasePackaging(product?.SalePrice);
            product = null;
        }
        }
        finally { _dbLock.Release(); }
        // Recalculated once after the lock is released, not once per row.
        CalculateTotal();
    }

    // ===== Packaging Cycling =====
    private void CycleSelectedItemPackaging()
    {
        // Checked again because the command's CanExecute may be stale when the shortcut fires.
        if (SelectedItem == null || !SelectedItem.HasMultiplePackagings) return;

        SelectedItem.CycleToNextPackaging();

        // The sale hint now shows the newly selected packaging's price so that it matches the
        // visible row.
        PreviousSalePrice = SelectedItem.SalePrice;

        if (!string.IsNullOrEmpty(_currentFocusedField))
        {
            // Refreshes the hint only if a field is focused, so the displayed numbers follow the
            // new unit count.
            UpdateFocusedFieldInfo(_currentFocusedField);
        }

        SoundManager.PlayScanBeep();
    }

    /// <summary>
    /// Saves the packagings defined in the quick dialog and then adds the waiting product. The
    /// dialog is hidden first. Without a pending product or a service, the dialog is only cleaned
    /// up and focus goes back to search.
    /// </summary>
    private async void OnQuickPackagingSave(System.Collections.Generic.List<Models.ProductPackaging> newPackagings)
    {
        ShowQuickPackagingDialog = false;

        if (_pendingPackagingProduct == null || _productService == null)
        {
            CleanupQuickPackagingDialog();
            RefocusSearchBox();
            return;
        }

        // Copied to locals before cleanup, because CleanupQuickPackagingDialog nulls the pending
        // fields.
        var product = _pendingPackagingProduct;
        var searchedBarcode = _pendingPackagingBarcode;

        try
        {
            // Makes sure a base unit exists. If the user defined only a 12-unit pack, a one-unit
            // layer at the product's sale price is inserted first with sort order 0.
            if (!newPackagings.Any(p => p.UnitsCount == 1))
            {
                newPackagings.Insert(0, new Models.ProductPackaging
                {
                    ProductId = product!.Id,
                    Name = "قطعة",
                    UnitsCount = 1,
                    SalePrice = product!.SalePrice,
                    IsDefault = false,
                    SortOrder = 0
                });
            }

            // None of the new packagings is saved as the default.
            foreach (var p in newPackagings)
            {
                p.IsDefault = false;
            }

            // The lock is released before the re-add, because AddProductToInvoiceAsync is called
            // through LockedAsync and takes the lock itself.
            bool saved;
            await _dbLock.WaitAsync();
            try
            {
                var (success, errorMessage) = await _productService.SaveProductPackagingsAsync(
                    product!.Id,
                    newPackagings,
                    product!.SalePrice);
                saved = success;
                if (!success)
                {
                    SoundManager.PlayError();
                    ErrorMessage = string.IsNullOrWhiteSpace(errorMessage) ? "تعذّر حفظ العبوات" : errorMessage;
                }
            }
            finally { _dbLock.Release(); }

            CleanupQuickPackagingDialog();

            if (!saved) _skipQuickPackagingForProduct = product!.Id;
            await LockedAsync(() => AddProductToInvoiceAsync(product!, searchedBarcode));
            _skipQuickPackagingForProduct = null;
        }
        catch (Exception)
        {
            CleanupQuickPackagingDialog();
            _skipQuickPackagingForProduct = product!.Id;
            await LockedAsync(() => AddProductToInvoiceAsync(product!, searchedBarcode));
            _skipQuickPackagingForProduct = null;
        }
    }

    /// <summary>
    /// Adds the waiting product without packagings. The skip flag is held only during that add so
    /// the dialog does not reopen for it; a later scan of the same product can prompt again.
    /// </summary>
    private async void OnQuickPackagingSkip()
    {
        ShowQuickPackagingDialog = false;

        if (_pendingPackagingProduct != null)
        {
            var product = _pendingPackagingProduct;
            var searchedBarcode = _pendingPackagingBarcode;
            CleanupQuickPackagingDialog();
            _skipQuickPackagingForProduct = product!.Id;
            await LockedAsync(() => AddProductToInvoiceAsync(product, searchedBarcode));
            _skipQuickPackagingForProduct = null;
        }
        else
        {
            CleanupQuickPackagingDialog();
            RefocusSearchBox();
        }
    }

    /// <summary>
    /// Detaches the dialog handlers so a closed dialog's view model can no longer trigger a save or
    /// a skip, then forgets the pending product and barcode.
    /// </summary>
    private void CleanupQuickPackagingDialog()
    {
        if (QuickPackagingDialogVM != null)
        {
            QuickPackagingDialogVM.SaveRequested -= OnQuickPackagingSave;
            QuickPackagingDialogVM.SkipRequested -= OnQuickPackagingSkip;
            QuickPackagingDialogVM = null;
        }
        _pendingPackagingProduct = null;
        _pendingPackagingBarcode = null;
    }

    // ===== Calculate Total =====
    private void CalculateTotal()
    {
        // Sums only lines with a positive total. For example, line totals of 10, 0 and -5 give 10.
        // Every recalculation also schedules a draft save.
        TotalAmount = Items.Where(i => i.Total > 0).Sum(i => i.Total);
        ScheduleDraftSave();
    }

    // ===== Navigate Back =====
    private void GoBack()
    {
        // Leaves only after confirmation when there are unsaved changes. The basket is cleared
        // before the host is told to navigate away.
        if (!ConfirmLeave()) return;

        ClearInvoice();
        OnBackRequested?.Invoke();
    }

    public bool ConfirmLeave()
    {
        // HasUnsavedChanges counts only valid lines, so a basket that holds only blank or invalid
        // rows is left without asking.
        if (!HasUnsavedChanges) return true;

        return DialogHelper.ConfirmDestructive(
            LineLinkRule.LeaveMessage(false, false, Supplier?.Name ?? SupplierName, InvoiceNumber, true),
            "الخروج من الشاشة", "اخرج");
    }

    // ===== Raise New Product Barcode Focus Event =====
    public event EventHandler? NewProductBarcodeFocusRequested;

    // ===== Navigate Back Without Confirmation =====
    private void GoBackWithoutConfirmation()
    {
        // Used after a successful save, when the lines are already stored and no confirmation is
        // needed.
        ClearInvoice();
        OnBackRequested?.Invoke();
    }

    // ===== Generate Invoice Number =====
    public async Task GenerateInvoiceNumberAsync()
    {
        // Asks the return service for the next number under the lock. Without that service, the
        // number is built from the current year and month.
        if (_purchaseReturnService != null)
        {
            await _dbLock.WaitAsync();
            try
            {
                InvoiceNumber = await _purchaseReturnService.GenerateReturnNumberAsync();
            }
            finally { _dbLock.Release(); }
        }
        else
        {
            InvoiceNumber = $"PR-{DateTime.Now:yyyyMM}-XXXXX";
        }
    }
    /// <summary>
    /// Both names run the same generation and clearing code.
    /// </summary>
    public Task GenerateReturnNumberAsync() => GenerateInvoiceNumberAsync();

    public void ClearReturn() => ClearInvoice();

    /// <summary>يقارن سعر الوحدة في المرتجع بآخر سعر شراءٍ للأصناف الموجودة، ويعيد ما ابتعد عنه.</summary>
    private async Task<List<(PurchaseReturnInvoiceItemViewModel Line,
                             PurchasePriceSanityRule.Flag Flag)>> FindPriceOutliersAsync(IEnumerable<PurchaseReturnInvoiceItemViewModel> items)
    {
        // Compares each existing line's per-unit price with the product's last purchase price.
        // Only lines with a positive product id, not marked new and with a positive unit price are
        // checked; products missing from the returned prices are skipped.
        var result = new List<(PurchaseReturnInvoiceItemViewModel, PurchasePriceSanityRule.Flag)>();
        var existing = items.Where(i => i.ProductId is > 0 && !i.IsNewProduct && UnitPriceOf(i) > 0).ToList();
        if (existing.Count == 0 || _productService == null)
            return result;

        await _dbLock.WaitAsync();
        Dictionary<int, decimal> last;
        try { last = await _productService.GetPurchasePricesAsync(existing.Select(i => i.ProductId!.Value)); }
        catch { return result; }   // استعلامٌ فاشل لا يلغي الحفظ
        finally { _dbLock.Release(); }
        foreach (var it in existing)
        {
            if (!last.TryGetValue(it.ProductId!.Value, out var previous)) continue;
            // PurchasePriceSanityRule.Check decides whether the gap is large enough to flag. It
            // receives the per-unit price, so a 12-unit pack priced 24 is compared as 2.
            var f = PurchasePriceSanityRule.Check(it.ProductName ?? string.Empty, UnitPriceOf(it), previous);
            if (f != null) result.Add((it, f));
        }
        return result;
    }

    // السعر لوحدة قياس واحدة.
    internal static decimal UnitPriceOf(PurchaseReturnInvoiceItemViewModel i)
        => i.PackagingUnits > 0 ? i.UnitPrice / i.PackagingUnits : i.UnitPrice;
    /// <summary>
    /// Looks for a recent return with the same products and unit counts. Lines without a product id
    /// are ignored. With no such lines, no service or a failed query, it returns null and no
    /// duplicate warning is shown.
    /// </summary>
    private async Task<PurchaseReturn?> FindRecentTwinAsync(IEnumerable<PurchaseReturnInvoiceItemViewModel> items)
    {
        if (_purchaseReturnService == null) return null;
        var lines = items
            .Where(i => i.ProductId is > 0)
            .Select(i => (i.ProductId!.Value, i.ReturnedUnits))   // بالوحدة، لا عدّ الأسطر
            .ToList();
        if (lines.Count == 0) return null;
        await _dbLock.WaitAsync();
        try
        {
            return await _purchaseReturnService.FindRecentSameItemsAsync(lines, DateTime.Now);
        }
        catch { return null; }
        finally { _dbLock.Release(); }
    }

    /// <summary>
    /// Runs the save gates in order and returns at the first one that fails or is declined.
    /// IsSaving blocks a second click while a save is running and is always reset in finally.
    /// </summary>
    private async void SaveInvoice()
    {
        if (IsSaving) return;

        try
        {
            IsSaving = true;
            ForceUpdateBindings?.Invoke();

            // An empty basket is rejected before any service work is done.
            if (!Items.Any())
            {
                DialogHelper.ShowWarning("لا يمكن حفظ فاتورة فارغة", "تحذير");
                return;
            }

            // Blank entry rows are ignored, so a basket holding only the trailing empty row still
            // counts as empty.
            var nonEmptyItems = Items.Where(i => !i.IsEmpty).ToList();
            if (!nonEmptyItems.Any())
            {
                DialogHelper.ShowWarning(
                    "لا يمكن حفظ فاتورة فارغة\n" +
                    "الرجاء إضافة منتجات للفاتورة.", "تحذير");
                return;
            }

            // Old highlights and the problems from an earlier failed save are cleared before the
            // gates, so only the current run's findings are shown.
            ClearDuplicateAlert();
            foreach (var line in nonEmptyItems) line.SaveProblem = null;
            if (!await ReconcileBeforeSaveAsync(nonEmptyItems))
                return;

            var invalidItems = nonEmptyItems.Where(i => !i.IsValid).ToList();
            if (invalidItems.Any())
            {
                var messages = invalidItems.Select((item, index) =>
                {
                    // Rows without a name are labelled by their position in Items plus one.
                    var productName = string.IsNullOrWhiteSpace(item.ProductName)
                        ? $"السطر {Items.IndexOf(item) + 1}"
                        : item.ProductName;

                    return $"• {productName}: {item.InvalidReason}";
                });

                var fullMessage = "لا يمكن حفظ المرتجع بسبب الأخطاء التالية:\n\n" +
                                 string.Join("\n", messages) +
                                 "\n\nالرجاء تصحيح البيانات قبل الحفظ.";

                SoundManager.PlayError();
                DialogHelper.ShowWarning(fullMessage, "بيانات غير مكتملة");
                FlagRows(invalidItems, $"السطر {invalidItems[0].RowNumber} «{invalidItems[0].ProductName}»: {invalidItems[0].InvalidReason}");
                return;
            }

            if (Supplier == null)
            {
                DialogHelper.ShowError("خطأ: المورد غير محدد", "خطأ");
                return;
            }

            var validator = new ProductValidator();

            // This check covers only new products that have both prices above zero;
            // ProductValidator.HasPriceWarning decides whether the sale price is too low against
            // the pack purchase price.
            var priceErrorItems = nonEmptyItems
                .Where(item => item.IsNewProduct && item.SalePrice > 0 && item.UnitPrice > 0)
                .Where(item => validator.HasPriceWarning(new Product { SalePrice = item.SalePrice, PurchasePrice = item.UnitPrice }))
                .ToList();

            if (priceErrorItems.Any())
            {
                var errorItems = string.Join("\n", priceErrorItems.Select((item, index) =>
                    $"{index + 1}. {item.ProductName} (سعر الشراء={item.UnitPrice:N3}، سعر البيع={item.SalePrice:N2})"));

                var fullMessage = "لا يمكن حفظ الفاتورة\n\n" +
                                 "المنتجات التالية لها سعر بيع أقل من سعر الشراء:\n\n" +
                                 errorItems +
                                 "\n\nالرجاء تصحيح الأسعار قبل الحفظ.";

                Shared.Helpers.DialogHelper.SafeShow(fullMessage, "خطأ في الأسعار", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Only valid lines are checked. Declining the warning selects the first flagged line
            // so it can be corrected.
            var priceOutliers = await FindPriceOutliersAsync(nonEmptyItems.Where(i => i.IsValid));
            if (priceOutliers.Count > 0)
            {
                if (!DialogHelper.ConfirmDestructive(
                    PurchasePriceSanityRule.Message(
                        priceOutliers.Select(o => o.Flag).ToList(), isReturn: true),
                    "سعر مرتجع بعيد عن سعر الشراء", "الأسعار صحيحة — احفظ"))
                {
                    SelectedItem = priceOutliers[0].Line;
                    return;
                }
            }

            // Offers to stop when a recent return has the same items; the user may confirm that it
            // is not a duplicate and continue.
            var recentTwin = await FindRecentTwinAsync(nonEmptyItems.Where(i => i.IsValid));
            if (recentTwin != null
                && !DialogHelper.ConfirmDestructive(
                    DuplicateDocumentRule.Message(
                        recentTwin.ReturnNumber, recentTwin.Supplier?.Name ?? string.Empty,
                        recentTwin.TotalAmount, recentTwin.CreatedAt, DateTime.Now, isReturn: true),
                    "مرتجع مكرّر؟", "ليست تكراراً — احفظ"))
                return;

            // One timestamp is used for all date rules, so the future check, the back-dated check
            // and ForService agree about now.
            var dateDecidedAt = DateTime.Now;
            if (PurchaseDateRule.IsFuture(InvoiceDate, dateDecidedAt))
            {
                DialogHelper.ShowWarning(PurchaseDateRule.PurchaseReturn.FutureMessage, "تاريخ المستند");
                return;
            }
            if (PurchaseDateRule.IsBackDated(InvoiceDate, dateDecidedAt))
            {
                // The current user's last shift close is shown in the back-dated confirmation.
                var lastClose = await ShiftCloseLookup.CurrentUserLastCloseAsync();
                if (!DialogHelper.ConfirmDestructive(
                        PurchaseDateRule.ConfirmMessage(InvoiceDate, dateDecidedAt, lastClose,
                                                       PurchaseDateRule.PurchaseReturn),
                        PurchaseDateRule.PurchaseReturn.ConfirmTitle,
                        PurchaseDateRule.ConfirmText(InvoiceDate)))
                    return;
            }

            // Sums valid non-empty lines only; this is the amount the payment dialog is asked to
            // collect.
            decimal totalAmount = nonEmptyItems.Where(i => i.IsValid).Sum(i => i.Total);
            TransactionDialog paymentDialog = new(TransactionType.PurchaseReturn, Supplier);
            paymentDialog.TotalAmountLabel.Text = $"المبلغ الإجمالي: {totalAmount:N3} د.ل";
            paymentDialog.SetTotalAmount(totalAmount);
            paymentDialog.Owner = Application.Current.MainWindow;
            bool? dialogResult = paymentDialog.ShowDialog();

            // Only an explicit OK continues; cancelling or closing the dialog ends the save
            // without a message, and the basket is left as it was.
            if (dialogResult == true)
            {
                if (_purchaseReturnService == null)
                {
                    DialogHelper.ShowError("خطأ: خدمة مرتجع المشتريات غير متوفرة", "خطأ");
                    return;
                }

                var paymentMethod = paymentDialog.SelectedPaymentMethod;
                var validItems = nonEmptyItems.Where(i => i.IsValid).ToList();

                var lateDate = PurchaseDateRule.ForService(InvoiceDate, dateDecidedAt);
                Shared.Services.Drawer.DrawerChoice? drawerChoice = null;
                // A non-null late date sends the save through the drawer-choice confirmation, and
                // its value is passed on as the return date.
                if (lateDate != null)
                {
                    var (proceed, choice) = await DrawerChoiceFlow.ConfirmLatePurchaseAsync(
                        isReturn: true, lateDate.Value, paymentMethod,
                        validItems.Sum(i => i.Total), paymentDialog.CashAmount,
                        PurchaseDateRule.PurchaseReturn.ConfirmTitle,
                        PurchaseDateRule.ConfirmText(InvoiceDate));
                    if (!proceed) return;
                    drawerChoice = choice;
                }

                var (success, message, _) = await SaveCreateCoreAsync(
                    validItems, paymentMethod, paymentDialog.SelectedService?.Id,
                    paymentDialog.CashAmount, paymentDialog.CreditAmount, paymentDialog.ServiceAmount,
                    returnDate: lateDate, drawer: drawerChoice);

                if (success)
                {
                    // The draft is deleted only after a successful save; on failure the lines and
                    // the draft stay, and the problem lines are highlighted.
                    ClearDraft();
                    SoundManager.PlaySuccess();
                    DialogHelper.ShowSuccess(message, "نجح");
                    GoBackWithoutConfirmation();
                }
                else
                {
                    SoundManager.PlayError();
                    DialogHelper.ShowError(message, "خطأ");
                    HighlightSaveProblems(validItems);
                }
            }
        }
        catch (Exception ex)
        {
            SoundManager.PlayError();
            DialogHelper.ShowError("حدث خطأ أثناء حفظ الفاتورة:\n" + ex.Message + "\n\n" +
                            "البيانات لم تُفقد، يمكنك المحاولة مرة أخرى.", "خطأ");
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Captures number, supplier, notes, total and line copies on the calling thread, then calls
    /// the service on a worker thread under the lock. Afterwards each line takes its result from
    /// the copy at the same index, so validItems and snapshot must keep the same order.
    /// </summary>
    private async Task<(bool success, string message, PurchaseReturn? returnRecord)> SaveCreateCoreAsync(
        List<PurchaseReturnInvoiceItemViewModel> validItems, string paymentMethod,
        int? serviceId, decimal cashAmount, decimal creditAmount, decimal serviceAmount,
        DateTime? returnDate, Shared.Services.Drawer.DrawerChoice? drawer = null)
    {
        if (_purchaseReturnService == null || Supplier == null)
            return (false, "خطأ: خدمة مرتجع المشتريات أو المورد غير متوفر", null);

        var saveTotal = validItems.Sum(i => i.Total);
        // The service works on clones, so edits to the visible lines during the save cannot change
        // what gets stored.
        var snapshot = validItems.Select(i => i.CloneForSave()).ToList();
        var service = _purchaseReturnService;
        var number = InvoiceNumber;
        var supplierId = Supplier.Id;
        var notes = Notes;
        await _dbLock.WaitAsync();
        (bool success, string message, PurchaseReturn? record) result;
        try
        {
            result = await Task.Run(() => service.CreatePurchaseReturnAsync(
                snapshot, number, supplierId, saveTotal, paymentMethod, serviceId, notes,
                cashAmount, creditAmount, serviceAmount, returnDate, drawer));
        }
        finally { _dbLock.Release(); }
        for (int i = 0; i < validItems.Count; i++)
            validItems[i].TakeSaveResultFrom(snapshot[i]);
        return result;
    }

    /// <summary>إنشاء المرتجع بلا واجهة الدفع (للاختبار).</summary>
    public Task<(bool success, string message, PurchaseReturn? returnRecord)> SaveCreateForTestAsync(
        string paymentMethod, int? serviceId = null, decimal cash = 0, decimal credit = 0,
        decimal service = 0, DateTime? date = null, Shared.Services.Drawer.DrawerChoice? drawer = null) =>
        SaveCreateCoreAsync(Items.Where(i => !i.IsEmpty && i.IsValid).ToList(),
                            paymentMethod, serviceId, cash, credit, service, date, drawer);

    /// <summary>
    /// Resets the whole screen. Items are cleared under the restore flag so the clearing does not
    /// delete the stored draft, and SaveInvoice clears the draft itself only after success.
    /// </summary>
    public void ClearInvoice()
    {
        _isRestoringDraft = true;
        try { Items.Clear(); InvoiceDate = DateTime.Now; }
        finally { _isRestoringDraft = false; }
        TotalAmount = 0m;
        Notes = string.Empty;
        SelectedProduct = null;
        SelectedProductName = string.Empty;
        SelectedProductQuantity = 0m;
        SelectedProductPurchasePrice = 0m;
        SelectedProductSalePrice = 0m;
        // Clearing the search text also runs ScheduleNameSearch, which clears results for short
        // text; the next lines clear them directly as well.
        SearchBarcode = string.Empty;
        SearchResults.Clear();
        HasSearchResults = false;
    }


    // ===== New Product Management =====
    /// <summary>البحث عن باركود الصنف الجديد في المخزون.</summary>
    public void LookupNewProductBarcode(string barcode, bool moveFocusIfMissing)
        => _ = SearchReferenceProductAsync((barcode ?? "").Trim(), moveFocusIfMissing);

    /// <summary>
    /// Looks up a barcode typed for a new product. A match fills the name and marks the product as
    /// a reference product. Without a match, AutoDraftRule.FocusMovesToName decides whether to
    /// clear the name and move focus to it. Any failure leaves IsReferenceProduct false.
    /// </summary>
    private async Task SearchReferenceProductAsync(string barcode, bool moveFocusIfMissing = false)
    {
        if (_productService == null || string.IsNullOrWhiteSpace(barcode))
        {
            IsReferenceProduct = false;
            return;
        }

        try
        {
            await _dbLock.WaitAsync();
            Product? product;
            try { product = await _productService.GetProductByBarcodeAsync(barcode); }
            finally { _dbLock.Release(); }

            if (product != null)
            {
                NewProductName = product.Name;
                IsReferenceProduct = true;
            }
            else
            {
                IsReferenceProduct = false;
                if (Screens.Purchases.ViewModels.AutoDraftRule.FocusMovesToName(moveFocusIfMissing, false))
                {
                    NewProductName = string.Empty;
                    ShouldFocusProductName = true;
                    Task.Delay(100).ContinueWith(_ => Application.Current.Dispatcher.BeginInvoke(() => ShouldFocusProductName = false));
                }
            }
        }
        catch (Exception)
        {
            IsReferenceProduct = false;
        }
    }

    /// <summary>
    /// Resets all new-product fields, including link and grouping, before the dialog opens, so
    /// nothing from the last entry carries over.
    /// </summary>
    private void OpenAddProductDialog()
    {
        NewProductBarcode = string.Empty;
        NewProductName = string.Empty;
        NewProductPackagingName = string.Empty;
        NewProductPackagingUnits = string.Empty;
        IsReferenceProduct = false;
        LinkedToProductId = null;
        IsNewProductGrouped = false;
        NewProductVariants = new System.Collections.ObjectModel.ObservableCollection<ProductVariant>();
        ShowAddProductDialog = true;
    }

    /// <summary>
    /// Clears the fields in the same way; focus returns to search only when the user cancelled.
    /// </summary>
    private void CloseAddProductDialog(bool returnFocusToSearch = false)
    {
        ShowAddProductDialog = false;
        NewProductBarcode = string.Empty;
        NewProductName = string.Empty;
        NewProductPackagingName = string.Empty;
        NewProductPackagingUnits = string.Empty;
        IsNewProductGrouped = false;
        NewProductVariants = new System.Collections.ObjectModel.ObservableCollection<ProductVariant>();
        if (returnFocusToSearch) RefocusSearchBox();
    }

    /// <summary>
    /// Opens the grouped-barcode dialog. The backup copies each variant's barcode and name, so
    /// cancelling restores the previous list and grouped state, while the dialog gets a new list
    /// holding the same variant objects.
    /// </summary>
    private void OpenNewProductGroupDialog()
    {
        try
        {
            string productName = string.IsNullOrWhiteSpace(NewProductName) ? "منتج جديد" : NewProductName;
            var backup = new System.Collections.ObjectModel.ObservableCollection<ProductVariant>(
                NewProductVariants.Select(v => new ProductVariant { Barcode = v.Barcode, VariantName = v.VariantName }));
            var backupChecked = IsNewProductGrouped;

            var variantsForDialog = new System.Collections.ObjectModel.ObservableCollection<ProductVariant>(NewProductVariants);
            // When the product is not yet grouped, its own barcode is offered as the first variant
            // unless it is already in the list.
            if (!IsNewProductGrouped && !string.IsNullOrWhiteSpace(NewProductBarcode) && !variantsForDialog.Any(v => v.Barcode == NewProductBarcode.Trim()))
            {
                variantsForDialog.Insert(0, new ProductVariant { Barcode = NewProductBarcode.Trim(), VariantName = "أصلي" });
            }

            var dialog = new Screens.Inventory.Dialogs.ProductBarcodesDialog(
                productName, variantsForDialog, NewProductBarcode,
                draft: true);
            dialog.Owner = Application.Current.MainWindow;
            if (dialog.ShowDialog() == true)
            {
                // Once variants exist, the main barcode is cleared, because SaveNewProductAsync
                // then uses the first variant's barcode.
                NewProductVariants = dialog.GetVariants();
                if (NewProductVariants.Count > 0)
                {
                    IsNewProductGrouped = true;
                    NewProductBarcode = string.Empty;
                }
                else
                {
                    IsNewProductGrouped = false;
                }
            }
            else
            {
                NewProductVariants = backup;
                IsNewProductGrouped = backupChecked;
            }
        }
        catch (Exception)
        {
            ErrorMessage = "حدث خطأ أثناء فتح نافذة الباركود المجمع";
        }
    }

    /// <summary>
    /// Fills a barcode for a new product. Without a service it writes 13 random digits. With a
    /// service, NextInternalBarcodeAsync receives the barcodes already in the basket; a failure or
    /// an empty result shows a warning and leaves the field unchanged.
    /// </summary>
    private async void GenerateNewProductBarcode()
    {
        if (_productService == null)
        {
            var random = new Random();
            NewProductBarcode = string.Join("", Enumerable.Range(0, 13).Select(_ => random.Next(0, 10)));
            ShouldFocusProductName = true;
            Task.Delay(100).ContinueWith(_ => Application.Current.Dispatcher.BeginInvoke(() => ShouldFocusProductName = false));
            return;
        }

        var usedBarcodesInCurrentInvoice = Items
            .Where(item => !string.IsNullOrWhiteSpace(item.Barcode))
            .Select(item => item.Barcode)
            .ToList();

        string? nextCode = null;
        await _dbLock.WaitAsync();
        try { nextCode = await _productService.NextInternalBarcodeAsync(usedBarcodesInCurrentInvoice); }
        catch (Exception) { }
        finally { _dbLock.Release(); }
        if (string.IsNullOrWhiteSpace(nextCode))
        {
            ErrorMessage = "تعذّر توليد باركودٍ جديد الآن (لم يُكتب أي باركود) — أعد المحاولة بعد لحظة، أو امسح باركود الصنف أو اكتبه بيدك.";
            SoundManager.PlayError();
            DialogHelper.ShowWarning(
                "تعذّر توليد باركودٍ جديد الآن (لم يُكتب أي باركود) — أعد المحاولة بعد لحظة، أو امسح باركود الصنف أو اكتبه بيدك.",
                "توليد الباركود");
            return;
        }
        NewProductBarcode = nextCode.Trim();
        // Focus moves to the name field after a barcode is filled.
        ShouldFocusProductName = true;
        Task.Delay(100).ContinueWith(_ => Application.Current.Dispatcher.BeginInvoke(() => ShouldFocusProductName = false));
    }

    /// <summary>
    /// Handles the new-product dialog. The effective barcode is the first variant's when grouped.
    /// Missing barcode or name only requests focus. A barcode already in the basket flags that row.
    /// With a service, a stock match is added from stock and an unknown barcode is refused with a
    /// warning.
    /// </summary>
    private async Task SaveNewProductAsync()
    {
        var effectiveBarcode = NewProductBarcode;
        if (IsNewProductGrouped && NewProductVariants.Count > 0)
        {
            effectiveBarcode = NewProductVariants.First().Barcode;
        }

        if (string.IsNullOrWhiteSpace(effectiveBarcode))
        {
            SoundManager.PlayError();
            NewProductBarcodeFocusRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (string.IsNullOrWhiteSpace(NewProductName))
        {
            ShouldFocusProductName = true;
            Task.Delay(100).ContinueWith(_ => Application.Current.Dispatcher.BeginInvoke(() => ShouldFocusProductName = false));
            return;
        }

        // Matched after trimming and ignoring case, the same way AddProductToInvoiceAsync matches
        // barcodes.
        var duplicateItem = Items.FirstOrDefault(i =>
            i.Barcode?.Trim().Equals(effectiveBarcode.Trim(), StringComparison.OrdinalIgnoreCase) == true);

        if (duplicateItem != null)
        {
            CloseAddProductDialog(returnFocusToSearch: false);

            FlagRows(new[] { duplicateItem }, $"«{(string.IsNullOrWhiteSpace(duplicateItem.ProductName) ? effectiveBarcode : duplicateItem.ProductName)}» موجود في المرتجع الحالي (السطر {duplicateItem.RowNumber})");
            return;
        }

        if (_productService != null)
        {
            Product? owner = null;
            await _dbLock.WaitAsync();
            try
            {
                var stockMatch = await _productService.ResolveBarcodeAsync(effectiveBarcode.Trim());
                owner = stockMatch?.Product;
            }
            catch (Exception) { }
            finally { _dbLock.Release(); }

            if (owner != null)
            {
                CloseAddProductDialog(returnFocusToSearch: false);
                await _dbLock.WaitAsync();
                // The lock is taken directly around the add, because AddProductToInvoiceAsync
                // expects its caller to hold it.
                try { await AddProductToInvoiceAsync(owner, effectiveBarcode.Trim()); }
                finally { _dbLock.Release(); }
                // Set after the add, so the banner explains that the stock product was used under
                // its stock name.
                ErrorMessage = $"«{effectiveBarcode.Trim()}» موجود في المخزون باسم «{owner.Name}» — أُدرج من المخزون";
                return;
            }

            DialogHelper.ShowWarning(
                "الباركود " + effectiveBarcode.Trim() + " ليس في المخزون، وما لم يُشترَ لا يُرجَع.\n" +
                "إن كان الصنف عندك باسمٍ آخر فابحث عنه بالاسم من حقل البحث.",
                "لا يُرجَع صنفٌ ليس في المخزون");
            return;
        }

        // Reached only when _productService is null, because the branch above always returns.
        var currentItem = _productService != null ? new PurchaseReturnInvoiceItemViewModel(_productService) : new PurchaseReturnInvoiceItemViewModel();
        currentItem.TotalChanged += OnItemTotalChanged;
        currentItem.DeleteRequested += OnItemDeleteRequested;
        currentItem.ProductFound += OnItemProductFound;
        currentItem.Barcode = effectiveBarcode.Trim();
        currentItem.ProductName = NewProductName.Trim();
        currentItem.IsNewProduct = true;

        // A pack is created only for a parsed whole number above 1. The line gets two temporary
        // packagings, the custom one with id -2 first and selected, and a base unit with id -1.
        if (!string.IsNullOrWhiteSpace(NewProductPackagingName) &&
            int.TryParse(NewProductPackagingUnits, out var packagingUnits) &&
            packagingUnits > 1)
        {
            currentItem.PendingPackagingName = NewProductPackagingName.Trim();
            currentItem.PendingPackagingUnits = packagingUnits;

            var basePackaging = new ProductPackaging { Id = -1, Name = "قطعة", UnitsCount = 1, SalePrice = 0m, IsDefault = false };
            var customPackaging = new ProductPackaging { Id = -2, Name = NewProductPackagingName.Trim(), UnitsCount = packagingUnits, SalePrice = 0m, IsDefault = false };
            var packagings = new List<ProductPackaging> { customPackaging, basePackaging };
            currentItem.AvailablePackagings = packagings;
            currentItem.PackagingId = -2;
            currentItem.PackagingName = customPackaging.Name;
            currentItem.PackagingUnits = customPackaging.UnitsCount;
            currentItem.CurrentPackagingIndex = 0;
        }

        // Only a positive link id is copied to the line.
        if (IsLinkedProduct)
        {
            currentItem.LinkedToProductId = LinkedToProductId;
        }

        if (IsNewProductGrouped && NewProductVariants.Count > 0)
        {
            // Variants are copied so later edits in the dialog cannot change the line's pending
            // list.
            currentItem.PendingVariants = NewProductVariants
                .Select(v => new ProductVariant { Barcode = v.Barcode, VariantName = v.VariantName })
                .ToList();
        }

        Items.Add(currentItem);
        UpdateRowNumbers();
        SelectedItem = currentItem;
        // Set again after the selection setter, with no price hints, because the line has no stock
        // history.
        IsSelectedItemNewProduct = true;
        PreviousPurchasePrice = null;
        PreviousSalePrice = null;
        CloseAddProductDialog(false);
    }

    // ===== Search Products =====
    private async Task SearchProductsAsync(string searchText)
    {
        int generation = ++_searchGeneration;   // نتيجة بحثٍ أقدم تُهمَل إن كُتب نصٌّ أحدث
        // Text that is blank or shorter than two characters only clears the results.
        if (string.IsNullOrWhiteSpace(searchText) || searchText.Length < 2)
        {
            SearchResults.Clear(); HasSearchResults = false; return;
        }

        // المسح بالقارئ أو الأرقام وحدها لا تُبحث بالاسم.
        var typed = searchText.Trim();
        if (Shared.Behaviors.SmartBarcodeInputBehavior.WasLastInputFromScanner
            || typed.All(char.IsDigit))
        {
            SearchResults.Clear(); HasSearchResults = false; return;
        }

        if (_productService == null) return;

        await _dbLock.WaitAsync();
        try
        {
            var products = await _productService.SearchProductsAsync(searchText);
            // Checked after the query and again on the dispatcher, so a newer keystroke at either
            // point drops these results.
            if (generation != _searchGeneration) return;
            // PurchaseBoxStock.FillAsync is run on the found products before they are shown, still
            // under the lock.
            await Screens.Purchases.PurchaseBoxStock.FillAsync(_productService, products);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (generation != _searchGeneration) return;
                SearchResults.Clear();
                _searchResultsQuery = typed;
                foreach (var product in products)
                    SearchResults.Add(product);
                HasSearchResults = SearchResults.Any();
            });
        }
        catch (Exception ex)
        {
            if (generation != _searchGeneration) return;
            SearchResults.Clear();
            HasSearchResults = false;
            ErrorMessage = "خطأ في البحث: " + ex.Message;
        }
        finally { _dbLock.Release(); }
    }

    /// <summary>
    /// Clears the text and the results and returns focus to the search box for the next scan or
    /// query.
    /// </summary>
    private void ClearSearch()
    {
        SearchBarcode = string.Empty;
        SearchResults.Clear();
        HasSearchResults = false;
        RefocusSearchBox();
    }

    /// <summary>
    /// Pulses the focus flag; the delayed reset runs on the dispatcher so the binding changes on
    /// the UI thread.
    /// </summary>
    public void RefocusSearchBox()
    {
        ShouldFocusSearchBox = true;
        Task.Delay(100).ContinueWith(_ => Application.Current.Dispatcher.BeginInvoke(() => ShouldFocusSearchBox = false));
    }

    /// <summary>
    /// The typed text is passed on as the searched barcode, so a typed packaging barcode still
    /// selects that packaging. The search is cleared after the add.
    /// </summary>
    private async Task SelectSearchResultAsync(Product? product)
    {
        if (product == null) return;
        var typed = SearchBarcode?.Trim();
        await LockedAsync(() => AddProductToInvoiceAsync(product, typed));

        ClearSearch();
    }

    /// <summary>
    /// Resolves the search box text when Enter or a scan is confirmed: first by product barcode,
    /// then by packaging barcode, then by the first current search result. Otherwise it shows the
    /// not-found message. The lock is held throughout, so AddProductToInvoiceAsync is called
    /// directly.
    /// </summary>
    private async Task AddProductFromSearchAsync()
    {
        if (string.IsNullOrWhiteSpace(SearchBarcode)) return;

        if (_productService == null) return;

        await _dbLock.WaitAsync();
        try
        {
        ErrorMessage = string.Empty;
        var searchedBarcode = SearchBarcode.Trim();
        var product = await _productService.GetProductByBarcodeAsync(searchedBarcode)
            ?? (await _productService.GetProductByPackagingBarcodeAsync(searchedBarcode, PackagingAudience.Purchases)).Item1;

        if (product != null)
        {
            await AddProductToInvoiceAsync(product, searchedBarcode);
            ClearSearch();
        }
        else if (SearchResults.Any() && _searchResultsQuery == searchedBarcode)
        {
            await AddProductToInvoiceAsync(SearchResults.First(), searchedBarcode);
            ClearSearch();
        }
        else
        {
            ErrorMessage = NotFoundMessage;
            ErrorDetail = searchedBarcode;
            // Text that looks like a barcode is cleared, ready for the next scan; typed names are
            // kept and focus returns so they can be corrected.
            if (SearchErrorPanel.LooksLikeBarcode(searchedBarcode)) SearchBarcode = string.Empty;
            else RefocusSearchBox();
            SoundManager.PlayError();
        }
        }
        catch (Exception)
        {
            ErrorMessage = "حدث خطأ أثناء البحث";
        }
        finally { _dbLock.Release(); }
    }

    /// <summary>
    /// Adds one product as a new line; callers must hold _dbLock. A product already in the basket,
    /// matched by id or barcode, is flagged and not added twice. The pack is chosen from the
    /// purchase packagings, or the quick-packaging dialog is opened instead.
    /// </summary>
    private async Task AddProductToInvoiceAsync(Product product, string? searchedBarcode = null)
    {
        ClearDuplicateAlert();
        var existingItem = Items.FirstOrDefault(i =>
            i.ProductId == product.Id ||
            i.Barcode?.Trim().Equals(product.Barcode?.Trim(), StringComparison.OrdinalIgnoreCase) == true);
        if (existingItem != null)
        {
            // When the scanned barcode is not the product's own, the banner also names the barcode
            // that was used.
            var viaPackaging = !string.IsNullOrWhiteSpace(searchedBarcode) &&
                               !searchedBarcode.Trim().Equals(product.Barcode?.Trim(), StringComparison.OrdinalIgnoreCase);
            var detail = viaPackaging ? $" (بالباركود {searchedBarcode})" : string.Empty;
            FlagRows(new[] { existingItem }, $"«{product.Name}» موجود في المرتجع الحالي (السطر {existingItem.RowNumber})" + detail);
            SoundManager.PlayWarning();
            ClearSearch();
            RefocusSearchBox();
            return;
        }

        // Defaults for a product without packagings: one base piece, no packaging id and index 0.
        List<ProductPackaging> packagings = new();
        ProductPackaging? selectedPackaging = null;
        int? packagingId = null;
        string packagingName = "قطعة";
        int packagingUnits = 1;
        int currentIndex = 0;

        if (IsPackagingEnabled && _productService != null)
        {
            try
            {
                packagings = await _productService.GetProductPackagingsAsync(product.Id, PackagingAudience.Purchases);
                foreach (var p in packagings)
                {
                    if (p.UnitsCount == 1) p.SalePrice = product.SalePrice; // طبقة قاعدية مشتقة لا تسعير مُخزَّن
                    else if (!product.IsFixedPrice) p.SalePrice = Math.Round(product.SalePrice * p.UnitsCount, 2);
                }
                if (packagings.Count > 0)
                {
                    // وحدة الشراء: الافتراضية أولاً إن ضُبطت، وإلا فالأولى في الترتيب حسب الإعداد.
                    packagings = _useLargestPackaging
                        ? packagings.OrderByDescending(p => p.UnitsCount).ToList()
                        : packagings.OrderBy(p => p.UnitsCount).ToList();
                    // The pack defaulted for purchases wins; otherwise the first pack in the
                    // chosen order. For example, packs of 1, 6 and 24 with largest-first order
                    // give 24.
                    selectedPackaging = packagings.FirstOrDefault(p => p.IsDefaultPurchases) ?? packagings.First();
                    if (!string.IsNullOrWhiteSpace(searchedBarcode))
                    {
                        var exactPackaging = packagings.FirstOrDefault(p =>
                            !string.IsNullOrWhiteSpace(p.Barcode) &&
                            p.Barcode.Equals(searchedBarcode.Trim(), StringComparison.OrdinalIgnoreCase));
                        // A scanned packaging barcode overrides the default. Scanning the 6-pack's
                        // barcode selects the 6-pack even when 24 would be the default.
                        if (exactPackaging != null)
                            selectedPackaging = exactPackaging;
                    }
                    packagingId = selectedPackaging.Id;
                    packagingName = selectedPackaging.Name;
                    packagingUnits = selectedPackaging.UnitsCount;
                    currentIndex = packagings.IndexOf(selectedPackaging);
                }
                else if (Screens.Purchases.PurchaseInvoiceScreenViewModel.PromptQuickPackagingOnInsert && product.Id > 0
                         && _skipQuickPackagingForProduct != product.Id
                         && (await _productService.GetProductPackagingsAsync(product.Id,
                             PackagingAudience.All)).Count == 0)
                {
                    _pendingPackagingProduct = product;
                    _pendingPackagingBarcode = searchedBarcode;
                    QuickPackagingDialogVM = new ReturnQuickPackagingDialogViewModel(product.Id, product.Name, product.SalePrice);
                    QuickPackagingDialogVM.SaveRequested += OnQuickPackagingSave;
                    QuickPackagingDialogVM.SkipRequested += OnQuickPackagingSkip;
                    ShowQuickPackagingDialog = true;
                    return;
                }
            }
            catch (Exception)
            {
                // Continue without packagings if error occurs
            }
        }

        var newItem = _productService != null ? new PurchaseReturnInvoiceItemViewModel(_productService) : new PurchaseReturnInvoiceItemViewModel();
        newItem.TotalChanged += OnItemTotalChanged;
        newItem.DeleteRequested += OnItemDeleteRequested;
        newItem.ProductFound += OnItemProductFound;

        var salePrice = selectedPackaging?.SalePrice ?? product.SalePrice;

        newItem.ProductId = product.Id;
        newItem.Barcode = product.Barcode;
        newItem.ProductName = product.Name;
        newItem.StockQuantity = (decimal)product.Quantity;
        newItem.IsFixedPrice = product.IsFixedPrice;
        newItem.PackagingId = packagingId;
        newItem.PackagingName = packagingName;
        newItem.PackagingUnits = packagingUnits;
        newItem.AvailablePackagings = packagings;
        newItem.CurrentPackagingIndex = currentIndex;
        newItem.SalePrice = salePrice;
        // The new line's UnitPrice is still its initial value here, and
        // PurchaseLinePrefillRule.PackPurchasePrice combines it with the product's purchase price
        // and the chosen unit count.
        newItem.UnitPrice = Screens.Purchases.ViewModels.PurchaseLinePrefillRule.PackPurchasePrice(newItem.UnitPrice, product.PurchasePrice, newItem.PackagingUnits);
        newItem.IsNewProduct = false;
        Items.Add(newItem);
        UpdateRowNumbers();
        SelectedItem = newItem;

        // Set after selecting the row, whose setter derived hints from the line, so the hints show
        // the product's stored purchase price and the chosen pack's sale price.
        PreviousPurchasePrice = product.PurchasePrice;
        PreviousSalePrice = salePrice;
        IsSelectedItemNewProduct = false;
    }

    // ===== Focus Info =====
    public void UpdateFocusedFieldInfo(string fieldName)
    {
        // Remembered even when nothing is selected, so a later packaging change can refresh the
        // hint for this field.
        _currentFocusedField = fieldName;

        if (SelectedItem == null)
        {
            IsFocusedFieldVisible = false;
            return;
        }

        if (SelectedItem.IsNewProduct)
        {
            FocusedFieldInfo = "منتج جديد - ليس له بيانات في المخزون بعد";
            IsFocusedFieldVisible = true;
            return;
        }

        var selectedUnits = SelectedItem.PackagingUnits;
        var packagingName = SelectedItem.PackagingName;

        switch (fieldName)
        {
            case "SalePrice":
                if (PreviousSalePrice.HasValue)
                {
                    // The sale hint is already a per-packaging price and is shown as is, with two
                    // decimals.
                    FocusedFieldInfo = $"سعر بيع سابق لل{packagingName} هو {PreviousSalePrice.Value:N2} دينار";
                    IsFocusedFieldVisible = true;
                }
                else
                {
                    IsFocusedFieldVisible = false;
                }
                break;
            case "UnitPrice":
                if (PreviousPurchasePrice.HasValue)
                {
                    // The purchase hint is per base unit, so it is multiplied by the pack size. A
                    // hint of 2.000 on a 12-unit pack shows 24.000.
                    var previousTotalPrice = PreviousPurchasePrice.Value * selectedUnits;
                    FocusedFieldInfo = $"سعر شراء سابق لل{packagingName} هو {previousTotalPrice:N3} دينار";
                    IsFocusedFieldVisible = true;
                }
                else
                {
                    IsFocusedFieldVisible = false;
                }
                break;
            // Quantity and total show the same purchase-price hint as the unit price field.
            case "Quantity":
            case "Total":
                if (PreviousPurchasePrice.HasValue)
                {
                    var previousTotalPrice = PreviousPurchasePrice.Value * selectedUnits;
                    FocusedFieldInfo = $"سعر شراء سابق لل{packagingName} هو {previousTotalPrice:N3} دينار";
                    IsFocusedFieldVisible = true;
                }
                else
                {
                    IsFocusedFieldVisible = false;
                }
                break;
            default:
                IsFocusedFieldVisible = false;
                break;
        }
    }

    /// <summary>جلب عبوات صنفٍ عُدّل خارج الشاشة: بخدمةٍ من نطاقٍ مستقل إن توفّر المضيف،
    /// وإلا بخدمة الشاشة تحت القفل.</summary>
    private async Task<List<ProductPackaging>> PackagingsForOutsideEditAsync(int productId)
    {
        // Without a host service provider, the screen's own service is used under the lock.
        // Otherwise a new scope supplies a separate IProductService, which is disposed when the
        // method returns, and the screen lock is not taken.
        var sp = App.ServiceProvider;
        if (sp == null)
        {
            await _dbLock.WaitAsync();
            try { return await _productService!.GetProductPackagingsAsync(productId, PackagingAudience.Purchases); }
            finally { _dbLock.Release(); }
        }
        using var scope = sp.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IProductService>();
        return await service.GetProductPackagingsAsync(productId, PackagingAudience.Purchases);
    }

    // ===== Handle Product Data Update =====
    private void OnProductDataUpdated(object? sender, ProductDataUpdatedEventArgs e)
    {
        // Product updates are applied on the dispatcher; without a current application nothing
        // happens. Every row matching the product by barcode or id gets the new name and stock,
        // and then its packagings and fixed-price flag.
        _ = Application.Current?.Dispatcher.BeginInvoke(async () =>
        {
            foreach (var item in Items.ToList())
            {
                if (item.Barcode == e.UpdatedProduct.Barcode || item.ProductId == e.UpdatedProduct.Id)
                {
                    item.ProductName = e.UpdatedProduct.Name;
                    item.StockQuantity = (decimal)e.UpdatedProduct.Quantity;
                    if (_productService != null && IsPackagingEnabled)
                    {
                        try
                        {
                            var packagings = await PackagingsForOutsideEditAsync(e.UpdatedProduct.Id);

                            foreach (var p in packagings)
                            {
                                if (p.UnitsCount == 1) p.SalePrice = e.UpdatedProduct.SalePrice; // طبقة قاعدية مشتقة لا تسعير مُخزَّن
                                else if (!e.UpdatedProduct.IsFixedPrice) p.SalePrice = Math.Round(e.UpdatedProduct.SalePrice * p.UnitsCount, 2);
                            }

                            if (packagings.Count > 0)
                            {
                                // The purchases-default pack is moved to the front and the rest
                                // keep the service order. Only without such a default is the list
                                // sorted by the unit-order setting.
                                var defaultFirst = packagings.FirstOrDefault(p => p.IsDefaultPurchases);
                                if (defaultFirst != null)
                                {
                                    packagings.Remove(defaultFirst);
                                    packagings.Insert(0, defaultFirst);
                                }
                                else
                                {
                                    packagings = _useLargestPackaging
                                        ? packagings.OrderByDescending(p => p.UnitsCount).ToList()
                                        : packagings.OrderBy(p => p.UnitsCount).ToList();
                                }
                                item.SafeUpdateProductData(e.UpdatedProduct.IsFixedPrice, packagings);
                            }
                            else
                            {
                                item.IsFixedPrice = e.UpdatedProduct.IsFixedPrice;
                            }
                        }
                        catch (Exception)
                        {
                            // Silently ignore packaging refresh errors during price updates
                        }
                    }
                    else
                    {
                        item.IsFixedPrice = e.UpdatedProduct.IsFixedPrice;
                    }
                }
            }

            if (SelectedItem != null)
            {
                // The hints for the selected row are refreshed from the updated product. The sale
                // hint comes from the selected pack, or from the base price times the unit count,
                // so 1.25 on a 12-unit pack shows 15.00.
                if (SelectedItem.Barcode == e.UpdatedProduct.Barcode || SelectedItem.ProductId == e.UpdatedProduct.Id)
                {
                    PreviousPurchasePrice = e.UpdatedProduct.PurchasePrice;
                    var selectedPackaging = SelectedItem.AvailablePackagings.FirstOrDefault(p => p.Id == SelectedItem.PackagingId);
                    PreviousSalePrice = selectedPackaging?.SalePrice
                                       ?? Math.Round(e.UpdatedProduct.SalePrice * Math.Max(1, SelectedItem.PackagingUnits), 2);
                    IsSelectedItemNewProduct = false;
                }
            }
        });
    }
}
