/*
 * Drives the returns screen, where up to three return invoices each hold a cart of ReturnItem
 * lines. Bindings always read the selected invoice through SelectedInvoice, ReturnItems and the
 * mirrored discount field. Products reach a cart from a typed or scanned code, a debounced name
 * search or the quick menu, and all of these paths end in AddToCartAsync. Collection and item
 * change handlers then recompute totals, search availability and line shares, and schedule a draft
 * save. One semaphore serialises every service call made from the screen. Processing a return
 * waits for pending additions, validates prices and products, saves under the lock, reconciles the
 * cart with what was saved, and then offers printing.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Behaviors;
using pos_app.Shared.Components;
using pos_app.Shared.Dialogs;
using pos_app.Shared.Enums;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Returns
{
    /// <summary>
    /// Per-invoice state lives in ReturnInvoiceViewModel objects. The selected invoice's discount
    /// is mirrored in _discountAmount; switching invoices writes the mirror back to the outgoing
    /// invoice and reloads it from the incoming one.
    /// </summary>
    public class ReturnsScreenViewModel : BaseViewModel
    {
        private readonly IReturnService _returnService;
        private readonly IProductService _productService;
        /// <summary>
        /// Single-slot semaphore held around every service call on this screen, so searches,
        /// packaging reads, stock refreshes and saves never overlap. Every WaitAsync is paired with
        /// a Release in a finally block.
        /// </summary>
        private readonly SemaphoreSlim _dbLock = new(1, 1);

        private bool _enableSounds = true;
        private bool _showQuickMenu = true;
        /// <summary>
        /// True for the whole of ProcessReturn. It disables ProcessReturnCommand through its
        /// CanExecute, and DeleteInvoice refuses to run while it is set.
        /// </summary>
        private bool _isPaying;
        /// <summary>
        /// Number of cart additions in progress. It is changed only through CartOp with
        /// Interlocked, and ProcessReturn reads it with Volatile.
        /// </summary>
        private int _pendingCartOps;

        private bool _isPackagingEnabled;
        /// <summary>
        /// Passed to DefaultPackaging and to the box stock display. It is reloaded from settings at
        /// construction and on every settings change.
        /// </summary>
        private bool _useLargestPackaging;

        private string _searchBarcode = string.Empty;
        private CancellationTokenSource? _typingCts;
        /// <summary>
        /// Incremented by every new search and by every clear of the results. A search whose
        /// captured number no longer matches drops its results, so a slow, older query cannot
        /// overwrite a newer one.
        /// </summary>
        private int _searchGeneration;
        private ObservableCollection<ProductSearchResult> _searchResults = new();
        private bool _hasSearchResults;
        private ProductSearchResult? _selectedSearchResult;
        private decimal _totalBeforeDiscount;
        private decimal _discountAmount;
        private bool _isDiscountEnabled;
        private bool _hasItems;
        private decimal _totalAmount;

        private ObservableCollection<ReturnInvoiceViewModel> _invoices = new();
        private ReturnInvoiceViewModel? _selectedInvoice;

        private string _errorMessage = string.Empty;
        /// <summary>
        /// Told about search text changes and error changes; TypedWhileErrorShown reads its state
        /// back.
        /// </summary>
        private readonly SearchErrorPanel _errorPanel = new();
        private string _errorDetail = string.Empty;
        private bool _noNameMatch;
        private ReturnItem? _selectedItem;

        private bool _shouldFocusSearchBox;
        private bool _shouldSelectSearchText;
        private bool _canEditPrice = true;
        private bool _canViewStock = true;
        private bool _isTypedQuantityEnabled = true;
        public bool IsTypedQuantityEnabled { get => _isTypedQuantityEnabled; private set => SetProperty(ref _isTypedQuantityEnabled, value); }

        private const string DraftKey = "returns";
        private const string SelectedRowKey = "SelectedRow";
        /// <summary>
        /// Set while RestoreDraft rebuilds invoices. It silences draft saves and row capture, so
        /// half-built state never overwrites the stored draft.
        /// </summary>
        private bool _isRestoringDraft;
        private string _doneText = string.Empty;
        /// <summary>
        /// Id of the last saved return, or zero once the completion notice is cleared.
        /// PrintDoneCommand is enabled only while this is positive.
        /// </summary>
        private int _doneReturnId;
        private bool _printingDone;
        private ICommand? _printDoneCommand;

        // ---------- سلّة الأصناف ----------

        private List<ReturnItem> LinesOf(string barcode) =>
            ReturnItems.Where(i => i.ProductBarcode == barcode).ToList();

        /// <summary>
        /// Runs CartLineRule.RefreshShares over one invoice's lines. It is called whenever lines
        /// are added or removed, or ReturnedUnits changes.
        /// </summary>
        private static void RefreshLineShares(ReturnInvoiceViewModel invoice) =>
            CartLineRule.RefreshShares(invoice.Items);

        /// <summary>إضافة منتج إلى سلّة المرتجعات — تتّبع قاعدة البيع: سطر واحد لكل منتج، والضغط
        /// على الغلاف الأكبر يرفع كمّية سطر الحبّة بدل إنشاء سطر ثانٍ. يتولّى الأسعار ووحدات القياس،
        /// وينشّط الصوت والتحديد.</summary>
        private async Task AddToCartAsync(Product product, ProductPackaging? scanned)
        {
            // Only lines of the selected invoice with the same barcode are considered, so the same
            // product in another invoice tab is never merged.
            var lines = LinesOf(product.Barcode);
            var packagings = lines
                .Select(l => l.AvailablePackagings)
                .FirstOrDefault(p => p.Count > 0);

            // عبوات الصنف تُقرأ مرّة واحدة ثم تُلحق بكلّ سطور الصنف التي تنقصها.
            if (lines.Count == 0 || lines.Any(CartLineRule.NeedsPackagings)
                || (scanned != null && packagings == null))
            {
                // Packagings are fetched when the product has no line yet, when a line lacks them,
                // or when a packaging barcode was scanned but no line holds a non-empty list. The
                // lines are re-read after the await because the cart can change while waiting for
                // the lock.
                packagings = await GetPackagingsLockedAsync(product.Id);
                lines = LinesOf(product.Barcode);
                foreach (var line in lines.Where(CartLineRule.NeedsPackagings))
                    line.AttachPackagings(packagings);
            }
            // A null result becomes an empty list, so FindIndex and DefaultPackaging below always
            // receive a list.
            packagings ??= new List<ProductPackaging>();
            CartLineRule.NormalizePrices(packagings, product);
            if (scanned != null)
                CartLineRule.NormalizePrices(new[] { scanned }, product);

            // A scanned packaging always wins; otherwise DefaultPackaging chooses from the list
            // using the largest-packaging setting. With no packaging at all, targetUnits is 1.
            var target = scanned ?? CartLineRule.DefaultPackaging(packagings, _useLargestPackaging, null);
            var targetUnits = target?.UnitsCount ?? 1;

            // Every existing line of this product takes the stock quantity just read with the
            // product.
            foreach (var item in lines)
                item.StockQuantity = product.Quantity;

            // Looks for an existing line to bump instead of adding a second one. The last argument
            // tells LineFor whether the unit count came from a scanned packaging barcode.
            var existing = CartLineRule.LineFor(lines, targetUnits, scanned != null);
            if (existing != null)
            {
                // Raising Quantity fires the item's PropertyChanged handlers, which update totals
                // and search availability.
                existing.Quantity += 1;
                if (_enableSounds) SoundManager.PlayScanBeep();
                SelectedItem = existing;
                return;
            }

            // CurrentPackagingIndex uses Math.Max(0, …) because FindIndex returns -1 when nothing
            // matches. With units [1, 6, 24] and a target of 6 the index is 1; with units [6, 24]
            // and a target of 1 the index is 0.
            var newItem = new ReturnItem
            {
                ProductId = product.Id,
                ProductBarcode = product.Barcode,
                ProductName = product.Name,
                Quantity = 1,
                Price = target?.SalePrice ?? product.SalePrice,
                PurchasePrice = product.PurchasePrice,
                StockQuantity = product.Quantity,
                CreatedAt = DateTime.Now,
                PackagingId = target?.Id,
                PackagingName = target?.Name ?? "قطعة",
                PackagingUnits = targetUnits,
                AvailablePackagings = packagings,
                CurrentPackagingIndex = Math.Max(0,
                    packagings.FindIndex(p => p.UnitsCount == targetUnits))
            };

            // Adding to the collection triggers the invoice's CollectionChanged handler. That
            // handler attaches item handlers, refreshes shares and updates the totals.
            ReturnItems.Add(newItem);
            if (_enableSounds) SoundManager.PlayScanBeep();
            SelectedItem = newItem;
        }

        /// <summary>يعيد قراءة المخزون الفعلي لأصناف المسوّدة بعد استرجاعها:
        /// الكمّية المخزّنة كانت لحظة الإغلاق وقد تكون تغيّرت — نصحّحها من الواقع.</summary>
        private async Task RefreshRestoredStockAsync()
        {
            try
            {
                // Collects barcodes from every invoice, not just the selected one, with empty
                // barcodes and duplicates removed, so one query covers all restored lines.
                var barcodes = Invoices
                    .SelectMany(i => i.Items)
                    .Where(it => !string.IsNullOrEmpty(it.ProductBarcode))
                    .Select(it => it.ProductBarcode)
                    .Distinct()
                    .ToList();
                if (barcodes.Count == 0) return;

                Dictionary<string, double>? stock;
                await _dbLock.WaitAsync();
                try { stock = await _productService.GetStockByBarcodesAsync(barcodes); }
                finally { _dbLock.Release(); }

                // A null or empty answer leaves every restored quantity as it was.
                if (stock == null || stock.Count == 0) return;

                foreach (var item in Invoices.SelectMany(i => i.Items))
                {
                    // Barcodes missing from the dictionary keep the quantity stored in the draft.
                    if (stock.TryGetValue(item.ProductBarcode, out var quantity))
                        item.StockQuantity = quantity;
                }
            }
            catch
            {
                // تعذّر قراءة المخزون لا يمنع فتح الشاشة — تبقى الكمّيات كما استُردّت
            }
        }

        /// <summary>يعدّ عمليات الإضافة الجارية حتى ينتظرها الترجيع قبل فتح نافذته.</summary>
        private IDisposable BeginCartOp()
        {
            // Callers hold the result in a using declaration, so the count drops even when the
            // addition returns early or throws.
            return new CartOp(this);
        }

        private sealed class CartOp : IDisposable
        {
            private ReturnsScreenViewModel? _vm;
            public CartOp(ReturnsScreenViewModel vm) { _vm = vm; System.Threading.Interlocked.Increment(ref vm._pendingCartOps); }
            /// <summary>
            /// Interlocked.Exchange makes Dispose idempotent: a second call finds null and does not
            /// decrement again.
            /// </summary>
            public void Dispose() { var vm = System.Threading.Interlocked.Exchange(ref _vm, null); if (vm != null) System.Threading.Interlocked.Decrement(ref vm._pendingCartOps); }
        }

        // ---------- قراءة العبوات تحت القفل ----------

        private async Task<List<ProductPackaging>> GetPackagingsLockedAsync(int productId)
        {
            await _dbLock.WaitAsync();
            // Reads the packagings published for the sales audience.
            try { return await _productService.GetProductPackagingsAsync(productId, PackagingAudience.Sales); }
            finally { _dbLock.Release(); }
        }

        // ---------- القائمة السريعة ----------

        public bool ShowQuickMenu { get => _showQuickMenu; set => SetProperty(ref _showQuickMenu, value); }

        // ---------- التغليف ----------

        public bool IsPackagingEnabled { get => _isPackagingEnabled; set => SetProperty(ref _isPackagingEnabled, value); }

        // ---------- حقل البحث عن الصنف ----------

        public string SearchBarcode
        {
            get => _searchBarcode;
            set
            {
                // SetProperty returns false for unchanged text, so the follow-up work runs only on
                // a real change.
                if (SetProperty(ref _searchBarcode, value))
                {
                    _errorPanel.OnSearchTextChanged(_errorMessage, _searchBarcode);
                    // Only non-empty text hides the completion notice. Clearing the box after a
                    // successful addition leaves the notice visible.
                    if (!string.IsNullOrEmpty(_searchBarcode))
                        ClearDone();

                    ScheduleNameSearch(_searchBarcode);
                }
            }
        }

        private async void ScheduleNameSearch(string text)
        {
            // Cancels the pending delay started by the previous keystroke, so only the last pause
            // in typing reaches the search.
            _typingCts?.Cancel();
            NoNameMatch = false;

            // Text with fewer than two non-space characters clears the results; for example " a "
            // trims to "a". The generation increment also discards any search already in flight.
            if (string.IsNullOrWhiteSpace(text) || text.Trim().Length < 2)
            {
                _searchGeneration++;
                SearchResults.Clear();
                HasSearchResults = false;
                return;
            }

            var cts = new CancellationTokenSource();
            _typingCts = cts;
            // Waits 140 ms. A keystroke within that time cancels the token, the delay throws, and
            // the method returns quietly.
            try { await Task.Delay(140, cts.Token); }
            catch (OperationCanceledException) { return; }
            // Covers a cancellation that arrives after the delay finished but before this
            // continuation ran.
            if (cts.IsCancellationRequested) return;

            await SearchProductsAsync(text);
        }

        public ObservableCollection<ProductSearchResult> SearchResults { get => _searchResults; set => SetProperty(ref _searchResults, value); }
        public bool HasSearchResults { get => _hasSearchResults; set => SetProperty(ref _hasSearchResults, value); }
        public ProductSearchResult? SelectedSearchResult { get => _selectedSearchResult; set => SetProperty(ref _selectedSearchResult, value); }

        // ---------- الخصم على الفاتورة ----------

        public decimal TotalBeforeDiscount { get => _totalBeforeDiscount; set => SetProperty(ref _totalBeforeDiscount, value); }

        public decimal DiscountAmount
        {
            get => _discountAmount;
            set
            {
                // Clamped to the range 0 to TotalBeforeDiscount. For example, 50 against a total
                // of 40 becomes 40, and -5 becomes 0.
                var clamped = Math.Max(0, Math.Min(value, _totalBeforeDiscount));
                if (clamped > 0)
                {
                    // A positive discount is compared with the sum of the lines' Loss values. With
                    // 40 after clamping and a Loss sum of 30, the input is refused and the stored
                    // discount stays as it was.
                    var profit = ReturnItems.Sum(item => item.Loss);
                    if (clamped > profit)
                    {
                        ErrorMessage = "لا يمكن تطبيق خصم أكبر من ربح الفاتورة";
                        if (_enableSounds) SoundManager.PlayWarning();
                        OnPropertyChanged(nameof(DiscountAmount)); // stale input box'u canlı değere geri çek
                        return;
                    }
                }
                // Only an actual change recomputes TotalAmount, copies the value to the selected
                // invoice and schedules a draft save.
                if (SetProperty(ref _discountAmount, clamped))
                {
                    TotalAmount = _totalBeforeDiscount - _discountAmount;
                    if (SelectedInvoice != null)
                        SelectedInvoice.DiscountAmount = clamped;
                    ScheduleDraftSave();
                }
            }
        }

        public bool IsDiscountEnabled { get => _isDiscountEnabled; set => SetProperty(ref _isDiscountEnabled, value); }
        public bool HasItems { get => _hasItems; set => SetProperty(ref _hasItems, value); }
        public decimal TotalAmount { get => _totalAmount; set => SetProperty(ref _totalAmount, value); }

        // ---------- فواتير الرجيع (مرتجع واحد لفواتير متعدّدة) ----------

        public ObservableCollection<ReturnInvoiceViewModel> Invoices { get => _invoices; set => SetProperty(ref _invoices, value); }
        public ReturnInvoiceViewModel? SelectedInvoice
        {
            get => _selectedInvoice;
            set
            {
                // ReturnItems and the customer properties read through SelectedInvoice, so their
                // change notices are raised here by hand.
                if (SetProperty(ref _selectedInvoice, value))
                {
                    OnPropertyChanged(nameof(ReturnItems));
                    OnPropertyChanged(nameof(CustomerId));
                    OnPropertyChanged(nameof(CustomerName));
                    OnPropertyChanged(nameof(CustomerPhone));
                    UpdateTotal();
                }
            }
        }

        /// <summary>
        /// These proxy the selected invoice's customer fields. With no invoice selected, a set is
        /// ignored.
        /// </summary>
        public int? CustomerId { get => SelectedInvoice?.CustomerId; set { if (SelectedInvoice != null) { SelectedInvoice.CustomerId = value; OnPropertyChanged(); } } }
        public string? CustomerName { get => SelectedInvoice?.CustomerName; set { if (SelectedInvoice != null) { SelectedInvoice.CustomerName = value; OnPropertyChanged(); } } }
        public string? CustomerPhone { get => SelectedInvoice?.CustomerPhone; set { if (SelectedInvoice != null) { SelectedInvoice.CustomerPhone = value; OnPropertyChanged(); } } }
        public ICommand LinkCustomerCommand { get; private set; }

        // ---------- الخطأ والأصناف ----------

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                // The text is rewritten by FriendlyError.ForPanel before the comparison, so the
                // stored message is the rewritten form.
                value = FriendlyError.ForPanel(value);
                if (!SetProperty(ref _errorMessage, value))
                    return;

                _errorPanel.OnErrorChanged();
                // The detail survives only alongside the not-found message. AddProductAsync
                // therefore sets ErrorDetail after ErrorMessage; the reverse order would wipe the
                // detail.
                if (value != "المنتج غير موجود في المخزون")
                    ErrorDetail = string.Empty;

                // Any visible error hides the no-name-match hint.
                if (!string.IsNullOrEmpty(value))
                    NoNameMatch = false;
            }
        }

        public string ErrorDetail { get => _errorDetail; private set => SetProperty(ref _errorDetail, value); }
        public bool TypedWhileErrorShown => _errorPanel.TypedWhileShown;

        /// <summary>لم يطابق البحث بالاسم أيّ صنف.</summary>
        public bool NoNameMatch
        {
            get => _noNameMatch;
            private set => SetProperty(ref _noNameMatch, value);
        }

        public ReturnItem? SelectedItem
        {
            get => _selectedItem;
            set
            {
                // While a draft is being restored, selection changes are neither captured nor
                // saved; RestoreDraft applies the saved row itself afterwards.
                if (SetProperty(ref _selectedItem, value) && !_isRestoringDraft && SelectedInvoice != null)
                {
                    CaptureSelectedRow(SelectedInvoice);
                    ScheduleDraftSave();  // تظلّ المسوّدة مطابقة للسطر المحدّد أيضاً
                }
            }
        }

        public bool ShouldFocusSearchBox { get => _shouldFocusSearchBox; set => SetProperty(ref _shouldFocusSearchBox, value); }
        public bool ShouldSelectSearchText { get => _shouldSelectSearchText; set => SetProperty(ref _shouldSelectSearchText, value); }

        public bool CanEditPrice { get => _canEditPrice; set => SetProperty(ref _canEditPrice, value); }
        public bool CanViewStock { get => _canViewStock; set => SetProperty(ref _canViewStock, value); }

        /// <summary>سلّة الفاتورة المحدّدة — الجدول لا يقرأ سوى هذه القائمة، فكلّ تبديل
        /// لفاتورة ينزل محتواها بالكامل، لا ما تراكم في التبويبات السابقة.</summary>
        public ObservableCollection<ReturnItem> ReturnItems => SelectedInvoice?.Items ?? new ObservableCollection<ReturnItem>();

        // ---------- الأوامر ----------

        public ICommand AddProductCommand { get; }
        public ICommand IncreaseQuantityCommand { get; }
        public ICommand DecreaseQuantityCommand { get; }
        public ICommand ProcessReturnCommand { get; }
        public ICommand OpenQuickMenuCommand { get; }
        public ICommand CloseErrorCommand { get; }
        public ICommand ClearSearchCommand { get; }
        public ICommand SelectSearchResultCommand { get; }
        public ICommand FocusSearchResultsCommand { get; }
        public ICommand CyclePackagingCommand { get; }
        public ICommand RemoveSelectedItemCommand { get; }
        public ICommand DeleteItemCommand { get; }
        public ICommand CreateNewInvoiceCommand { get; }
        public ICommand SwitchInvoiceCommand { get; }
        public ICommand DeleteInvoiceCommand { get; }

        // ---------- البناء ----------

        public ReturnsScreenViewModel(IReturnService returnService, IProductService productService)
        {
            _returnService = returnService;
            _productService = productService;

            // Settings are loaded before CheckReturnPermissions, which reads the same settings
            // store.
            LoadPackagingSettings();
            LoadReturnsSettings();

            SettingsEvents.SettingsChanged += OnSettingsChanged;
            CheckReturnPermissions();

            AddProductCommand = new RelayCommand(async () => await AddProductAsync());
            IncreaseQuantityCommand = new RelayCommand(item => IncreaseQuantity(item as ReturnItem));
            DecreaseQuantityCommand = new RelayCommand(item => DecreaseQuantity(item as ReturnItem));
            // Enabled only when the selected invoice has lines and no return is being saved. It is
            // re-evaluated whenever InvalidateRequerySuggested is called.
            ProcessReturnCommand = new RelayCommand(ProcessReturn, () => ReturnItems.Any() && !_isPaying);
            CreateNewInvoiceCommand = new RelayCommand(CreateNewInvoice);
            SwitchInvoiceCommand = new RelayCommand(invoice => SwitchInvoice(invoice as ReturnInvoiceViewModel));
            DeleteInvoiceCommand = new RelayCommand(invoice => DeleteInvoice(invoice as ReturnInvoiceViewModel));
            LinkCustomerCommand = new RelayCommand(invoice => LinkCustomerToInvoice(invoice as ReturnInvoiceViewModel));
            OpenQuickMenuCommand = new RelayCommand(OpenQuickMenu);
            CloseErrorCommand = new RelayCommand(() => ErrorMessage = string.Empty);
            ClearSearchCommand = new RelayCommand(() =>
            {
                SearchBarcode = string.Empty;
                SearchResults.Clear();
                HasSearchResults = false;
                RefocusSearchBox();
            });
            SelectSearchResultCommand = new RelayCommand(SelectSearchResult);
            FocusSearchResultsCommand = new RelayCommand(() => { });
            // Enabled only when packaging is turned on and the selected line has more than one
            // packaging.
            CyclePackagingCommand = new RelayCommand(CycleSelectedItemPackaging,
                () => IsPackagingEnabled && (SelectedItem?.HasMultiplePackagings ?? false));
            RemoveSelectedItemCommand = new RelayCommand(RemoveSelectedItem, () => SelectedItem != null);
            // Selects the row first, because RemoveSelectedItem works only on SelectedItem.
            DeleteItemCommand = new RelayCommand(item => { SelectedItem = item as ReturnItem; RemoveSelectedItem(); });

            // Stock changes broadcast elsewhere are applied to matching lines in every invoice.
            InventoryEvents.StockQuantityChanged += OnStockQuantityChanged;

            // الاستعادة قبل تسجيل الحفظ الفوري — وإلا تبدأ فاتورة جديدة
            if (!RestoreDraft())
                CreateNewInvoice();

            // تُسجَّل دالّة الحفظ الفوري بعد الاستعادة
            DraftStore.RegisterFlush(DraftKey, SaveDraftNow);
        }

        // ---------- مسوّدة المرتجع (DraftStore) ----------

        private Shared.Drafts.ScreenDraft BuildDraft()
        {
            // ActiveNumber falls back to 1 when no invoice is selected.
            var draft = new Shared.Drafts.ScreenDraft
            {
                ActiveNumber = SelectedInvoice?.InvoiceNumber ?? 1,
                SavedAt = DateTime.Now
            };

            // Every invoice is written, including empty ones; HasContent then decides whether
            // anything is kept.
            foreach (var invoice in Invoices)
            {
                var doc = new Shared.Drafts.DraftDocument
                {
                    Number = invoice.InvoiceNumber,
                    // الخصم في الواجهة مملوك للفاتورة النشطة — نلتقط القيمة المعروضة للنشطة، والمحفوظة لغيرها.
                    DiscountAmount = ReferenceEquals(invoice, SelectedInvoice) ? _discountAmount : invoice.DiscountAmount,
                    CustomerId = invoice.CustomerId,
                    CustomerName = invoice.CustomerName,
                    CustomerPhone = invoice.CustomerPhone
                };

                foreach (var item in invoice.Items)
                {
                    doc.Lines.Add(new Shared.Drafts.DraftLine
                    {
                        Barcode = item.ProductBarcode ?? string.Empty,
                        Name = item.ProductName ?? string.Empty,
                        Quantity = item.Quantity,
                        Price = item.Price,
                        PurchasePrice = item.PurchasePrice,
                        PackagingId = item.PackagingId,
                        PackagingName = item.PackagingName,
                        PackagingUnits = item.PackagingUnits,
                        StockQuantity = item.StockQuantity,
                        ProductId = item.ProductId
                    });
                }

                // The active invoice uses the live SelectedItem, and other invoices use the index
                // captured when they were switched away from. An index of -1, or one past the last
                // line, is not stored.
                var selectedIndex = ReferenceEquals(invoice, SelectedInvoice)
                    ? (SelectedItem != null ? invoice.Items.IndexOf(SelectedItem) : -1)
                    : invoice.SelectedItemIndex;
                if (selectedIndex >= 0 && selectedIndex < doc.Lines.Count)
                    doc.SetContext(SelectedRowKey, selectedIndex.ToString());

                draft.Documents.Add(doc);
            }

            return draft;
        }

        /// <summary>
        /// A draft without content clears the stored key, so an emptied screen does not reopen old
        /// lines. Exceptions are swallowed so saving never interrupts a cart edit.
        /// </summary>
        private void ScheduleDraftSave()
        {
            if (_isRestoringDraft) return;
            try
            {
                var draft = BuildDraft();
                if (draft.HasContent())
                    Shared.Services.DraftStore.ScheduleSave(DraftKey, draft);
                else
                    Shared.Services.DraftStore.Clear(DraftKey);
            }
            catch { }
        }

        /// <summary>
        /// Same as ScheduleDraftSave but writes immediately. It is the flush callback registered at
        /// the end of the constructor.
        /// </summary>
        private void SaveDraftNow()
        {
            if (_isRestoringDraft) return;
            try
            {
                var draft = BuildDraft();
                if (draft.HasContent())
                    Shared.Services.DraftStore.SaveNow(DraftKey, draft);
                else
                    Shared.Services.DraftStore.Clear(DraftKey);
            }
            catch { }
        }

        /// <summary>يستعيد فواتير المرتجع غير المكتملة من المسوّدة المحفوظة.</summary>
        /// <returns>هل استُرجع مرتجع</returns>
        private bool RestoreDraft()
        {
            try
            {
                var draft = Shared.Services.DraftStore.Load<Shared.Drafts.ScreenDraft>(DraftKey);
                // A missing draft, a version other than 1, or no content means starting with a
                // fresh invoice.
                if (draft == null || draft.Version != 1 || !draft.HasContent())
                    return false;

                // Set before any invoice is built, so the handlers' UpdateTotal calls, and through
                // them ScheduleDraftSave, do nothing mid-restore.
                _isRestoringDraft = true;

                foreach (var doc in draft.Documents)
                {
                    // Documents without lines are skipped, so restored invoice numbers can have
                    // gaps.
                    if (doc?.Lines == null || doc.Lines.Count == 0) continue;

                    var invoice = new ReturnInvoiceViewModel(doc.Number)
                    {
                        CustomerId = doc.CustomerId,
                        CustomerName = doc.CustomerName,
                        CustomerPhone = doc.CustomerPhone,
                        DiscountAmount = doc.DiscountAmount
                    };

                    foreach (var line in doc.Lines)
                    {
                        // A null ProductId becomes 0, and a unit count of zero or less becomes 1.
                        // Restored lines start with no AvailablePackagings.
                        invoice.Items.Add(new ReturnItem
                        {
                            ProductId = line.ProductId ?? 0,
                            ProductBarcode = line.Barcode,
                            ProductName = line.Name,
                            Quantity = line.Quantity,
                            Price = line.Price,
                            PurchasePrice = line.PurchasePrice,
                            PackagingId = line.PackagingId,
                            PackagingName = line.PackagingName,
                            PackagingUnits = line.PackagingUnits <= 0 ? 1 : line.PackagingUnits,
                            StockQuantity = line.StockQuantity
                        });
                    }

                    // A saved row index is kept only when it falls inside the restored lines.
                    if (int.TryParse(doc.GetContext(SelectedRowKey), out var idx) && idx >= 0 && idx < invoice.Items.Count)
                        invoice.SelectedItemIndex = idx;

                    // Handlers are attached before the invoice joins the list and before its
                    // calculated properties are computed.
                    SubscribeToInvoiceChanges(invoice);
                    Invoices.Add(invoice);
                    invoice.UpdateCalculatedProperties();
                }

                // Every document was empty, so the caller creates a new invoice instead.
                if (Invoices.Count == 0)
                {
                    _isRestoringDraft = false;
                    return false;
                }

                // الفاتورة النشطة هي التي حُفظت وهي مُحدّدة — لا نفترض أنها الأولى
                var active = Invoices.FirstOrDefault(i => i.InvoiceNumber == draft.ActiveNumber) ?? Invoices[0];
                // The row is read here and applied only after the flag is cleared, so the
                // SelectedItem setter records it normally.
                var activeRow = active.SelectedItemIndex;
                SelectedInvoice = active;
                active.IsSelected = true;
                // The mirror is loaded directly, bypassing the DiscountAmount setter's clamp and
                // Loss check; UpdateTotal re-caps it below.
                _discountAmount = active.DiscountAmount;
                OnPropertyChanged(nameof(DiscountAmount));
                OnPropertyChanged(nameof(ReturnItems));

                // Cleared before UpdateTotal, so the restored state is scheduled for saving once
                // it is complete.
                _isRestoringDraft = false;
                UpdateTotal();
                RestoreSelectedRow(active, activeRow);

                // كمّيات الأصناف في المسوّدة قد تكون قديمة — تُصحَّح من المخزون الفعلي
                _ = RefreshRestoredStockAsync();
                return true;
            }
            catch
            {
                // A failure anywhere in the restore resets the flag and falls back to creating a
                // new invoice.
                _isRestoringDraft = false;
                return false;
            }
        }

        // ---------- منطق إضافة منتج ----------

        private async Task AddProductAsync()
        {
            // The addition is counted from the very start, so ProcessReturn waits even during the
            // database lookups.
            using var cartOp = BeginCartOp();
            if (string.IsNullOrWhiteSpace(SearchBarcode))
                return;

            ErrorMessage = string.Empty;
            NoNameMatch = false;

            // The trimmed text is used for every lookup and as the not-found detail.
            var originalSearchText = SearchBarcode.Trim();
            Product? product;
            ProductPackaging? scannedPackaging = null;
            await _dbLock.WaitAsync();
            try
            {
                // Lookup order: the product's own barcode first, then a packaging barcode, which
                // also records the scanned packaging.
                product = await _returnService.GetProductByBarcodeAsync(originalSearchText);

                if (product == null)
                {
                    var (packProduct, packaging) = await _productService.GetProductByPackagingBarcodeAsync(originalSearchText, PackagingAudience.Sales);
                    if (packProduct != null)
                    {
                        product = packProduct;
                        scannedPackaging = packaging;
                    }
                }

                // For a grouped product found by its own barcode, a matching variant barcode
                // adjusts that variant's sold quantity by -1. This happens at scan time, while the
                // lock is held.
                if (product != null && product.IsGrouped && scannedPackaging == null)
                {
                    var (_, variant) = await _productService.GetProductByVariantBarcodeAsync(originalSearchText);
                    if (variant != null)
                        await _productService.UpdateVariantSoldQuantityAsync(variant.Id, -1);
                }
            }
            finally
            {
                _dbLock.Release();
            }

            // Not found: the panel shows the message with the searched text, and the text is
            // selected so the next scan replaces it.
            if (product == null)
            {
                ErrorMessage = "المنتج غير موجود في المخزون";
                ErrorDetail = originalSearchText;
                if (_enableSounds) SoundManager.PlayError();
                SelectSearchText();
                return;
            }

            // Called after Release because AddToCartAsync may take _dbLock itself. SemaphoreSlim
            // is not reentrant, so calling it inside the try would wait forever.
            await AddToCartAsync(product, scannedPackaging);

            SearchBarcode = string.Empty;
            // Runs on the dispatcher so CanExecute states such as the return button's are re-read
            // after the cart changed.
            await Application.Current.Dispatcher.InvokeAsync(() => CommandManager.InvalidateRequerySuggested());
            RefocusSearchBox();
        }

        private async void IncreaseQuantity(ReturnItem? item)
        {
            using var cartOp = BeginCartOp();
            if (item == null) return;

            // The quantity change fires the item handlers, which refresh totals and availability.
            item.Quantity += 1;
            if (_enableSounds) SoundManager.PlayIncrease();
        }

        private async void DecreaseQuantity(ReturnItem? item)
        {
            if (item == null) return;

            // Above 1 the quantity drops by one; at 1 the line is removed. For example, 2 becomes
            // 1, and 1 removes the line.
            if (item.Quantity > 1)
            {
                item.Quantity -= 1;
                if (_enableSounds) SoundManager.PlayDecrease();
            }
            else
            {
                ReturnItems.Remove(item);
                if (_enableSounds) SoundManager.PlayDelete();

                // The last remaining line becomes the selection, so keyboard actions keep a
                // target.
                if (ReturnItems.Count > 0)
                    SelectedItem = ReturnItems[^1];

                RefocusSearchBox();
            }
        }

        private async void RemoveSelectedItem()
        {
            if (SelectedItem == null) return;

            ReturnItems.Remove(SelectedItem);
            if (_enableSounds) SoundManager.PlayDelete();

            // Same reselection rule as DecreaseQuantity: the last remaining line, if any.
            if (ReturnItems.Count > 0)
                SelectedItem = ReturnItems[^1];

            RefocusSearchBox();
        }

        private void CycleSelectedItemPackaging()
        {
            if (SelectedItem == null || !SelectedItem.HasMultiplePackagings) return;

            // Cycling changes the line's unit count and price, so totals and search availability
            // are recomputed explicitly.
            SelectedItem.CycleToNextPackaging();
            if (_enableSounds) SoundManager.PlayScanBeep();
            UpdateTotal();
            UpdateSearchResultsAvailability();
        }

        private void UpdateTotal()
        {
            // Always totals the selected invoice's lines, whichever invoice triggered the call.
            TotalBeforeDiscount = _returnService.CalculateTotal(ReturnItems);

            if (_discountAmount > 0)
            {
                // Cap = min(total, max(0, Loss sum)). With a total of 100, a discount of 25 and a
                // Loss sum of 20, the discount becomes 20 and TotalAmount becomes 80. A negative
                // Loss sum gives a cap of 0, which cancels the discount.
                var maxDiscount = Math.Min(_totalBeforeDiscount, Math.Max(0, ReturnItems.Sum(item => item.Loss)));
                if (_discountAmount > maxDiscount)
                {
                    // Written to the field, not through the setter, so the Loss check and the
                    // invoice copy are skipped; the mirror reaches the invoice on switch or draft
                    // build.
                    _discountAmount = maxDiscount;
                    OnPropertyChanged(nameof(DiscountAmount));
                    // With an empty cart the discount drops to zero silently, and the message
                    // appears only while lines remain.
                    if (ReturnItems.Count > 0)
                        ErrorMessage = maxDiscount > 0
                            ? $"خُفِّض الخصم إلى {maxDiscount:N2} — لا يتجاوز ربح الفاتورة"
                            : "أُلغي الخصم — لا ربح في الفاتورة يتّسع له";
                }
            }

            TotalAmount = _totalBeforeDiscount - _discountAmount;
            HasItems = ReturnItems.Any();
            ScheduleDraftSave();
        }

        private void LinkCustomerToInvoice(ReturnInvoiceViewModel? invoice)
        {
            if (invoice == null) return;
            try
            {
                var dlg = new CustomerPickerDialog { Owner = Application.Current.MainWindow };
                // A cancelled dialog leaves the customer unchanged.
                if (dlg.ShowDialog() != true) return;

                if (dlg.ClearRequested)
                {
                    invoice.CustomerId = null;
                    invoice.CustomerName = null;
                    invoice.CustomerPhone = null;
                }
                else if (dlg.SelectedCustomerResult != null)
                {
                    var customer = dlg.SelectedCustomerResult;
                    invoice.CustomerId = customer.Id;
                    invoice.CustomerName = customer.Name;
                    invoice.CustomerPhone = customer.Phone;
                }

                // Notices are needed only when the edited invoice is the one the bound properties
                // read through.
                if (ReferenceEquals(invoice, SelectedInvoice))
                {
                    OnPropertyChanged(nameof(CustomerId));
                    OnPropertyChanged(nameof(CustomerName));
                    OnPropertyChanged(nameof(CustomerPhone));
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = "خطأ في فتح نافذة الزبائن: " + ex.Message;
            }
        }

        private async void ProcessReturn()
        {
            // Blocks re-entry from a double press. The flag is set before the first await, so a
            // second call returns here.
            if (_isPaying) return;
            _isPaying = true;
            CommandManager.InvalidateRequerySuggested();
            try
            {
                // انتظار عمليات الإضافة الجارية قبل الترجيع (حتى ثانية ونصف)
                for (var i = 0; i < 30 && System.Threading.Volatile.Read(ref _pendingCartOps) > 0; i++)
                    await Task.Delay(50);
                // Additions still pending after the wait cancel this attempt, so a half-added line
                // is never saved.
                if (System.Threading.Volatile.Read(ref _pendingCartOps) > 0)
                {
                    ErrorMessage = "جارٍ إضافة صنفٍ إلى المرتجع — انتظر لحظة ثم اضغط الترجيع";
                    if (_enableSounds) SoundManager.PlayWarning();
                    return;
                }
                // The invoice is captured now, so switching tabs while the dialog is open does not
                // change which invoice is saved.
                var invoiceAtPay = SelectedInvoice;
                if (invoiceAtPay == null || invoiceAtPay.Items.Count == 0) return;

                // Re-caps the discount against the current lines before the discount and total are
                // captured.
                UpdateTotal();

                // نسخة من الأسطر تُحفظ، ويُطابَق بها ما في السلّة بعد الحفظ.
                var returnedLines = invoiceAtPay.Items.ToList();
                // Clones go to the save; the originals let the reconciliation tell saved lines
                // apart from ones added or edited meanwhile.
                var paidLines = returnedLines.Select(l => l.CloneForSave()).ToList();
                var discount = _discountAmount;
                var total = TotalAmount;

                // سعر غير صالح يوقف الترجيع قبل فتح النافذة.
                var badLine = DocumentLineRule.FirstBadPrice(
                    paidLines.Select(l => (l.ProductName, l.Price)),
                    true);   // السعر الصفري مرفوض أيضاً
                // FirstBadPrice returns a message naming the first offending line, or null when
                // every price passes.
                if (badLine != null)
                {
                    ErrorMessage = badLine;
                    if (_enableSounds) SoundManager.PlayWarning();
                    RefocusSearchBox();
                    return;
                }

                // التحقق من أنّ أصناف المرتجع ما زالت قائمة — تعذّر التحقق لا يمنع الترجيع.
                string? closedCartLine = null;
                try
                {
                    var cartLines = paidLines.Select(l => (l.ProductBarcode, l.ProductId, l.ProductName)).ToList();
                    // Runs off the dispatcher. A non-null result names a line that no longer
                    // resolves and stops the return.
                    closedCartLine = await Task.Run(() => LiveProductResolver.CheckCartAsync(cartLines, "المرتجع"));
                }
                catch { }
                if (closedCartLine != null)
                {
                    ErrorMessage = closedCartLine;
                    if (_enableSounds) SoundManager.PlayWarning();
                    RefocusSearchBox();
                    return;
                }

                // الزبون المربوط بالفاتورة يُمرَّر اختياراً مسبقاً في نافذة الترجيع.
                var dlg = new TransactionDialog(TransactionType.Return) { Owner = Application.Current.MainWindow };
                dlg.TotalAmountLabel.Text = NumberHelper.FormatInvoiceTotal(total);
                dlg.SetTotalAmount(total);
                // The invoice's linked customer is offered as the dialog's preselection.
                dlg.PreselectCustomerId = invoiceAtPay.CustomerId;

                if (dlg.ShowDialog() != true)
                {
                    RefocusSearchBox();
                    return;
                }

                // الزبون المختار في النافذة، وإلا زبون الفاتورة.
                var selectedCustomer = dlg.SelectedCustomer;
                // The dialog's choice wins; otherwise the invoice's own customer is sent, which
                // may be null.
                var customerId = selectedCustomer?.Id ?? invoiceAtPay.CustomerId;

                await SaveReturnAsync(
                    dlg.SelectedPaymentMethod, customerId, dlg.SelectedService?.Id,
                    dlg.CustomerNotes, dlg.CashAmount, dlg.CreditAmount, dlg.ServiceAmount,
                    invoiceAtPay, returnedLines, paidLines, discount);

                // ربط الزبون المختار بالفاتورة إن بقيت — الحفظ بلا زبون لا يمسح زبوناً مربوطاً سابقاً.
                if (selectedCustomer != null && selectedCustomer.Id > 0
                    && Invoices.Contains(invoiceAtPay))
                {
                    // Applied only when the invoice is still listed; an invoice that emptied after
                    // saving has already been removed.
                    invoiceAtPay.CustomerId = selectedCustomer.Id;
                    invoiceAtPay.CustomerName = selectedCustomer.Name;
                    invoiceAtPay.CustomerPhone = selectedCustomer.Phone;
                }
                RefocusSearchBox();
            }
            catch (Exception ex)
            {
                ErrorMessage = "خطأ في فتح نافذة الترجيع: " + ex.Message;
                RefocusSearchBox();
            }
            finally
            {
                // Always re-enables the return button, including after early returns and
                // exceptions.
                _isPaying = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private void CreateNewInvoice()
        {
            // At most three invoices exist at once.
            if (Invoices.Count >= 3)
            {
                ErrorMessage = "الحد الأقصى للفواتير هو 3 فواتير";
                return;
            }

            // Numbers continue from the highest in use. With invoices 1 and 3 open the next is 4,
            // and an empty list starts at 1.
            var newInvoice = new ReturnInvoiceViewModel(Invoices.Any() ? Invoices.Max(i => i.InvoiceNumber) + 1 : 1);
            SubscribeToInvoiceChanges(newInvoice);
            Invoices.Add(newInvoice);
            SwitchInvoice(newInvoice);
            RefocusSearchBox();
        }

        private void SwitchInvoice(ReturnInvoiceViewModel? invoice)
        {
            if (invoice == null) return;
            // Reselecting the current invoice does nothing, so its state is not written back over
            // itself.
            if (SelectedInvoice == invoice) return;

            if (SelectedInvoice != null)
            {
                // The outgoing invoice keeps the shown discount and its selected row for when it
                // is selected again.
                SelectedInvoice.DiscountAmount = _discountAmount;
                CaptureSelectedRow(SelectedInvoice);
                SelectedInvoice.IsSelected = false;
            }

            // Read before SelectedInvoice changes, because a grid reset of SelectedItem afterwards
            // would capture -1 into the new invoice through the setter.
            var row = invoice.SelectedItemIndex;
            // The incoming invoice's own discount is loaded before the switch, so the setter's
            // recalculation caps that discount rather than the outgoing one.
            _discountAmount = invoice.DiscountAmount;
            SelectedInvoice = invoice;
            SelectedInvoice.IsSelected = true;
            // Loaded without the setter's checks; UpdateTotal then re-caps it against the incoming
            // invoice's lines.
            _discountAmount = SelectedInvoice.DiscountAmount;
            OnPropertyChanged(nameof(DiscountAmount));
            OnPropertyChanged(nameof(ReturnItems));
            UpdateTotal();
            RestoreSelectedRow(SelectedInvoice, row);
            CommandManager.InvalidateRequerySuggested();
            RefocusSearchBox();
        }

        private void CaptureSelectedRow(ReturnInvoiceViewModel invoice)
        {
            // Stores -1 when nothing is selected or the selected line is not in this invoice.
            invoice.SelectedItemIndex = SelectedItem != null ? invoice.Items.IndexOf(SelectedItem) : -1;
        }

        private void RestoreSelectedRow(ReturnInvoiceViewModel invoice, int index)
        {
            // An out-of-range index clears the selection instead.
            if (index < 0 || index >= invoice.Items.Count)
            {
                SelectedItem = null;
                return;
            }

            // Without a running application dispatcher, the row is selected immediately.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                SelectedItem = invoice.Items[index];
                return;
            }

            // Deferred to Loaded priority so the grid has bound the new items. It is skipped if
            // another invoice was selected meanwhile or the lines shrank.
            dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                if (!ReferenceEquals(SelectedInvoice, invoice)) return;
                if (index >= invoice.Items.Count) return;
                SelectedItem = invoice.Items[index];
            });
        }

        private void DeleteInvoice(ReturnInvoiceViewModel? invoice)
        {
            if (invoice == null) return;

            var index = Invoices.IndexOf(invoice);
            if (index < 0) return;
            // Deleting is refused while a return is being saved, since the save still refers to
            // its invoice.
            if (_isPaying)
            {
                ErrorMessage = "جارٍ حفظ المرتجع — انتظر لحظة ثم احذف";
                return;
            }

            if (!DialogHelper.ConfirmDestructive(
                InvoiceDeleteConfirmation.Message(invoice.DisplayTitle, invoice.ItemsCount, invoice.Total,
                    invoice.HasCustomer ? invoice.CustomerName : null),
                "تأكيد حذف الفاتورة", "حذف الفاتورة"))
            {
                RefocusSearchBox();
                return;
            }

            ReturnInvoiceViewModel? replacement = null;
            // Deleting an invoice that is not selected keeps the current selection. Otherwise the
            // left neighbour replaces the deleted invoice, or the second one when the first is
            // deleted. In [1,2,3], deleting 1 selects 2 and deleting 3 selects 2.
            if (SelectedInvoice != null && !ReferenceEquals(SelectedInvoice, invoice))
                replacement = SelectedInvoice;
            else if (Invoices.Count > 1)
            {
                if (index > 0) replacement = Invoices[index - 1];
                else replacement = Invoices[1];
            }

            invoice.IsSelected = false;
            // Selection is cleared before removal, so bindings drop the invoice before it leaves
            // the list.
            if (ReferenceEquals(SelectedInvoice, invoice))
                SelectedInvoice = null;

            if (!Invoices.Remove(invoice))
                return;

            if (_enableSounds) SoundManager.PlayDelete();

            // Removing the last invoice opens a fresh one, so an invoice is always selected
            // afterwards.
            if (replacement != null && Invoices.Contains(replacement))
                SwitchInvoice(replacement);
            else if (Invoices.Count > 0)
                SwitchInvoice(Invoices[0]);
            else
                CreateNewInvoice();

            OnPropertyChanged(nameof(ReturnItems));
            UpdateTotal();
            RefocusSearchBox();
        }

        private void SubscribeToInvoiceChanges(ReturnInvoiceViewModel invoice)
        {
            // One handler per invoice. Its UpdateTotal works on the selected invoice, while the
            // calculated properties and shares refresh on this invoice.
            invoice.Items.CollectionChanged += (s, e) =>
            {
                UpdateTotal();
                UpdateSearchResultsAvailability();
                invoice.UpdateCalculatedProperties();
                RefreshLineShares(invoice);
                CommandManager.InvalidateRequerySuggested();

                if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
                    RefocusSearchBox();

                // Lines added later get item handlers here; lines already present get them just
                // below.
                if (e.NewItems != null)
                    foreach (ReturnItem item in e.NewItems) AttachItemHandlers(invoice, item);
            };

            foreach (var item in invoice.Items) AttachItemHandlers(invoice, item);
            RefreshLineShares(invoice);
        }

        private void AttachItemHandlers(ReturnInvoiceViewModel invoice, ReturnItem item)
        {
            // Total changes refresh the sums, Quantity changes refresh search availability, and
            // ReturnedUnits changes refresh line shares.
            item.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(ReturnItem.Total))
                {
                    UpdateTotal();
                    invoice.UpdateCalculatedProperties();
                }
                else if (args.PropertyName == nameof(ReturnItem.Quantity))
                    UpdateSearchResultsAvailability();
                else if (args.PropertyName == nameof(ReturnItem.ReturnedUnits))
                    RefreshLineShares(invoice);
            };
        }

        private void RemoveCompletedInvoice(ReturnInvoiceViewModel completedInvoice)
        {
            if (completedInvoice == null || !Invoices.Contains(completedInvoice))
                return;

            // Read before removal, because removal changes both membership and indexes.
            var wasSelected = ReferenceEquals(SelectedInvoice, completedInvoice);
            var index = Invoices.IndexOf(completedInvoice);
            ReturnInvoiceViewModel? replacement = null;
            // Same replacement rule as DeleteInvoice: the left neighbour, or the second invoice
            // when the first completes.
            if (Invoices.Count > 1)
            {
                if (index > 0) replacement = Invoices[index - 1];
                else if (index == 0 && Invoices.Count > 1) replacement = Invoices[1];
            }

            Invoices.Remove(completedInvoice);

            // A completed invoice that was not selected leaves the selection alone; a new invoice
            // is created only if none remain.
            if (!wasSelected)
            {
                if (Invoices.Count == 0) CreateNewInvoice();
                return;
            }

            if (replacement != null)
                SwitchInvoice(replacement);
            else
                CreateNewInvoice();
        }

        /// <summary>يطابق سلّة الفاتورة بعد الحفظ مع الأسطر المحفوظة: ما رُجّع يُزال، وما أُضيف
        /// أو تغيّر أثناء الحفظ يبقى في المرتجع. تُحذف الفاتورة إن فرغت.</summary>
        private string? CompleteReturnAfterSave(ReturnInvoiceViewModel invoice,
            List<ReturnItem> returnedLines, List<ReturnItem> paidLines)
        {
            // The invoice may already be gone, for example deleted during the save; then there is
            // nothing to reconcile.
            if (invoice == null || !Invoices.Contains(invoice))
                return null;

            // Removes what was saved from the live cart and returns notes for lines that changed
            // during the save.
            var notes = PaidCartReconciler.ReconcileReturn(invoice.Items, returnedLines, paidLines);

            // A fully returned invoice is removed, and no extra message is shown.
            if (invoice.Items.Count == 0)
            {
                RemoveCompletedInvoice(invoice);
                return null;
            }

            // الخصم طُبّق على ما رُجّع؛ ما بقي في الفاتورة يبدأ بلا خصم
            invoice.DiscountAmount = 0;
            // Also zeroes the mirror, so the panel does not show the discount just used.
            if (ReferenceEquals(SelectedInvoice, invoice) && _discountAmount != 0)
            {
                _discountAmount = 0;
                OnPropertyChanged(nameof(DiscountAmount));
            }
            // Lines left over are brought into view, so the cashier sees what was not returned.
            if (!ReferenceEquals(SelectedInvoice, invoice))
                SwitchInvoice(invoice);

            invoice.UpdateCalculatedProperties();
            OnPropertyChanged(nameof(ReturnItems));
            UpdateTotal();
            if (notes.Count > 0)
                return "تغيّر سطرٌ أثناء الحفظ فبقي كما هو في المرتجع: " + string.Join("، ", notes) + " — راجعه قبل الترجيع";
            return "بقي في المرتجع ما أُضيف أثناء الحفظ — لم يُرجَع بعد";
        }

        private async Task SaveReturnAsync(
            string paymentMethod, int? customerId, int? serviceId, string notes,
            decimal cashAmount, decimal creditAmount, decimal serviceAmount,
            ReturnInvoiceViewModel invoiceAtPay, List<ReturnItem> returnedLines,
            List<ReturnItem> paidLines, decimal discount)
        {
            // The lock covers the save, the reconciliation and the notice, so no search or
            // addition reads the database in between.
            await _dbLock.WaitAsync();
            try
            {
                var itemsCopy = paidLines;

                // The service call runs on a worker thread to keep the UI responsive.
                var (success, message, createdReturn) = await Task.Run(() =>
                    _returnService.CreateReturnAsync(
                        itemsCopy, paymentMethod, customerId, serviceId, notes,
                        discount,
                        cashAmount, creditAmount, serviceAmount));

                if (success)
                {
                    // Reconciled before the message is set, so the panel shows the leftover note,
                    // or nothing.
                    var extraNote = CompleteReturnAfterSave(invoiceAtPay, returnedLines, paidLines);
                    CommandManager.InvalidateRequerySuggested();
                    if (_enableSounds) SoundManager.PlaySuccess();
                    ErrorMessage = extraNote ?? string.Empty;
                    // Fire-and-forget; printing failures never affect the completed return.
                    AutoPrintAfterReturn(createdReturn?.Id ?? 0);
                    // The notice total is the sum of the cash, credit and service amounts returned
                    // by the dialog.
                    ShowDone(createdReturn?.Id ?? 0, paymentMethod,
                        cashAmount + creditAmount + serviceAmount);
                    // Open lists (invoice tabs, totals, statistics, inventory) refresh on this notice.
                    if (createdReturn != null) ReturnEvents.RaiseReturnCompleted(createdReturn);
                }
                else
                {
                    if (_enableSounds) SoundManager.PlayError();
                    // On failure the cart is left untouched, so the cashier can retry.
                    ErrorMessage = message;
                }
            }
            catch (Exception ex)
            {
                if (_enableSounds) SoundManager.PlayError();
                ErrorMessage = "خطأ في حفظ المرتجع: " + ex.Message;
            }
            finally
            {
                _dbLock.Release();
            }
        }

        private async void AutoPrintAfterReturn(int returnId)
        {
            try
            {
                var settings = SettingsService.Load();
                // Does nothing when automatic printing is off or the save returned no id.
                if (!settings.Returns.AutoPrintAfterReturn || returnId <= 0) return;

                var returnRecord = await Task.Run(async () =>
                {
                    // Resolves its own IReturnService from a new scope on the worker thread,
                    // separate from the screen's injected instance.
                    using var scope = App.ServiceProvider.CreateScope();
                    var svc = scope.ServiceProvider.GetRequiredService<IReturnService>();
                    return await svc.GetReturnByIdAsync(returnId);
                });

                // A record without lines is not printed.
                if (returnRecord?.Items == null || !returnRecord.Items.Any()) return;

                // Printing is marshalled to the UI thread. Any exception is swallowed so printing
                // never surfaces an error.
                Application.Current.Dispatcher.Invoke(() =>
                    PrintHelper.AutoPrintReturnInvoice(returnRecord, settings.Returns.AutoPrintType));
            }
            catch (Exception) { }
        }

        private void OpenQuickMenu()
        {
            try
            {
                var dialog = new QuickMenuDialog { Owner = Application.Current.MainWindow };
                if (dialog.ShowDialog() == true && dialog.SelectedProduct != null)
                    AddProductFromQuickMenu(dialog.SelectedProduct);

                RefocusSearchBox();
            }
            catch (Exception ex)
            {
                ErrorMessage = "خطأ في فتح القائمة السريعة: " + ex.Message;
                RefocusSearchBox();
            }
        }

        private async void AddProductFromQuickMenu(Product product)
        {
            // Counted as a pending addition, like scanning, so a return started meanwhile waits
            // for it.
            using var cartOp = BeginCartOp();
            ErrorMessage = string.Empty;

            await AddToCartAsync(product, null);

            await Application.Current.Dispatcher.InvokeAsync(() => CommandManager.InvalidateRequerySuggested());
        }

        private void OnStockQuantityChanged(object? sender, StockQuantityChangedEventArgs e)
        {
            // Matches by barcode in every invoice, not only the selected one.
            foreach (var item in Invoices.SelectMany(i => i.Items).Where(i => i.ProductBarcode == e.Barcode))
                item.StockQuantity = e.NewQuantity;
        }

        // ---------- بحث الأصناف ----------

        private async Task SearchProductsAsync(string query)
        {
            // The generation is claimed first, so any later search or clear makes this one stale.
            var generation = ++_searchGeneration;

            if (string.IsNullOrWhiteSpace(query) || query.Trim().Length < 2)
            {
                SearchResults.Clear();
                HasSearchResults = false;
                return;
            }

            // إدخال الماسح أو الأرقام وحدها لا يُبحث عنه بالاسم
            var typed = query.Trim();
            // Scanner input, or text made only of digits such as "12345", is treated as a code and
            // not searched by name.
            if (SmartBarcodeInputBehavior.WasLastInputFromScanner | typed.All(char.IsDigit))
            {
                SearchResults.Clear();
                HasSearchResults = false;
                NoNameMatch = false;
                return;
            }

            await _dbLock.WaitAsync();
            try
            {
                var products = await _returnService.SearchProductsAsync(query);
                // Each await is followed by a staleness check, so results of an outdated query are
                // dropped.
                if (generation != _searchGeneration) return;

                // أكبر عبوة لكل نتيجة لعرض المخزون بالصناديق
                var packs = await pos_app.Screens.Sales.BoxStockDisplay.PacksForAsync(
                    _productService, products.Take(10).ToList());
                if (generation != _searchGeneration) return;

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Checked again on the dispatcher, because a newer search may have started
                    // while this call was queued.
                    if (generation != _searchGeneration) return;
                    SearchResults.Clear();
                    foreach (var product in products.Take(10))
                    {
                        // Shown availability adds back the units already in the selected invoice.
                        // With stock of 10 and 6 units on return lines, 16 is shown.
                        var returnedUnits = ReturnItems.Where(item => item.ProductBarcode == product.Barcode).Sum(item => item.ReturnedUnits);
                        var availableQuantity = (decimal)(product.Quantity + returnedUnits);
                        SearchResults.Add(pos_app.Screens.Sales.BoxStockDisplay.WithBox(
                            new ProductSearchResult { Product = product, AvailableQuantity = availableQuantity },
                            product, packs, _useLargestPackaging, stockLimit: null));
                    }
                    HasSearchResults = SearchResults.Count > 0;
                    // The no-match hint appears only when no error message is already occupying
                    // the panel.
                    NoNameMatch = SearchResults.Count == 0 && string.IsNullOrEmpty(ErrorMessage);
                });
            }
            catch (Exception ex)
            {
                // A search failure clears the results and shows the error.
                ErrorMessage = "خطأ في البحث: " + ex.Message;
                SearchResults.Clear();
                HasSearchResults = false;
            }
            finally
            {
                _dbLock.Release();
            }
        }

        private async void SelectSearchResult(object? parameter)
        {
            using var cartOp = BeginCartOp();
            if (parameter is not ProductSearchResult result) return;

            // Results are hidden before the await, so a second click cannot add the same product
            // again.
            HasSearchResults = false;
            ErrorMessage = string.Empty;

            var product = result.Product;

            await AddToCartAsync(product, null);

            SearchBarcode = string.Empty;
            SearchResults.Clear();
            HasSearchResults = false;

            await Application.Current.Dispatcher.InvokeAsync(() => CommandManager.InvalidateRequerySuggested());
            RefocusSearchBox();
        }

        private void UpdateSearchResultsAvailability()
        {
            if (!HasSearchResults || SearchResults.Count == 0) return;

            foreach (var result in SearchResults)
            {
                // Same formula as SearchProductsAsync, re-run when a line's quantity or packaging
                // changes.
                var returnedUnits = ReturnItems.Where(item => item.ProductBarcode == result.Barcode).Sum(item => item.ReturnedUnits);
                result.AvailableQuantity = (decimal)(result.Product.Quantity + returnedUnits);
            }
        }

        public void RefocusSearchBox()
        {
            // Pulses the flag true and then false after 100 ms, so the view sees a change on every
            // call.
            ShouldFocusSearchBox = true;
            Task.Delay(100).ContinueWith(_ => Application.Current.Dispatcher.Invoke(() => ShouldFocusSearchBox = false));
        }

        public void SelectSearchText()
        {
            ShouldSelectSearchText = true;
            Task.Delay(100).ContinueWith(_ => Application.Current.Dispatcher.Invoke(() => ShouldSelectSearchText = false));
        }

        // ---------- الصلاحيات والإعدادات ----------

        private void CheckReturnPermissions()
        {
            var settings = SettingsService.Load();
            var user = App.CurrentUser;

            // A disabled setting always wins; otherwise no signed-in user, the Admin role or the
            // access flag grants the right.
            if (!settings.Returns.AllowPriceEdit)
                CanEditPrice = false;
            else
                CanEditPrice = user == null || user.Role == "Admin" || SettingsService.Load().Access.CanEditReturnPrice;

            if (!settings.Returns.ShowStockQuantity)
                CanViewStock = false;
            else
                CanViewStock = user == null || user.Role == "Admin" || SettingsService.Load().Access.CanViewReturnStock;
        }

        public void UpdatePermissions() => CheckReturnPermissions();

        private void LoadPackagingSettings()
        {
            var settings = SettingsService.Load();
            IsPackagingEnabled = settings.Inventory.EnablePackaging;
            // A missing setting counts as false.
            _useLargestPackaging = settings.Returns.UseLargestPackaging ?? false;
        }

        private void LoadReturnsSettings()
        {
            var settings = SettingsService.Load();
            _enableSounds = settings.Returns.EnableSounds;
            ShowQuickMenu = settings.Returns.ShowQuickMenuButton;
            IsDiscountEnabled = settings.Returns.EnableDiscount;
            IsTypedQuantityEnabled = settings.Returns.EnableTypedQuantity;
        }

        private void OnSettingsChanged(object? sender, SettingsChangedEventArgs e)
        {
            // Remembered so only a switch from on to off resets lines; turning packaging on
            // changes no lines.
            var wasPackagingEnabled = IsPackagingEnabled;
            IsPackagingEnabled = e.Settings.Inventory.EnablePackaging;

            // التغليف كان مفعّلاً وأُطفئ — الأسطر بعبوات أكبر تعود للقطعة
            if (wasPackagingEnabled && !IsPackagingEnabled)
                _ = ResetAllItemsToBasePackagingAsync();

            // The remaining settings are reapplied on every change, including permissions and the
            // largest-packaging choice.
            _enableSounds = e.Settings.Returns.EnableSounds;
            ShowQuickMenu = e.Settings.Returns.ShowQuickMenuButton;
            IsDiscountEnabled = e.Settings.Returns.EnableDiscount;
            IsTypedQuantityEnabled = e.Settings.Returns.EnableTypedQuantity;
            CheckReturnPermissions();
            _useLargestPackaging = e.Settings.Returns.UseLargestPackaging ?? false;
        }

        /// <summary>تطبيق قاعدة «التغليف مُطفأ ⇒ قطعة» على سلال الفواتير كلّها — ذاكرةً،
        /// وقاعدة البيانات لا تُمسّ لأنّ المرتجع لم يُسجَّل بعد.</summary>
        private async Task ResetAllItemsToBasePackagingAsync()
        {
            await _dbLock.WaitAsync();
            try
            {
                // A snapshot list is used because each await lets the collections change during
                // the loop.
                foreach (var item in Invoices.SelectMany(i => i.Items).ToList())
                {
                    // Lines already in single units are left as they are.
                    if (item.PackagingUnits <= 1) continue;
                    // Looks up the product to get its current unit sale price for the reset; a
                    // product that is not found keeps its line unchanged.
                    var product = await _returnService.GetProductByBarcodeAsync(item.ProductBarcode);
                    if (product != null)
                        item.ResetToBasePackaging(product.SalePrice);
                }
            }
            finally { _dbLock.Release(); }
            // Runs after the lock is released, since UpdateTotal touches only in-memory state.
            UpdateTotal();
        }

        // ---------- إشعار اكتمال المرتجع ----------

        public string DoneText
        {
            get => _doneText;
            // HasDone is derived from the text, so its change notice is raised here too.
            private set { if (SetProperty(ref _doneText, value)) OnPropertyChanged(nameof(HasDone)); }
        }

        public bool HasDone => _doneText.Length > 0;

        /// <summary>
        /// Created on first use. It is enabled only while a saved return id exists and no print is
        /// running.
        /// </summary>
        public ICommand PrintDoneCommand => _printDoneCommand ?? (_printDoneCommand = new RelayCommand(
            async () => await PrintDoneAsync(),
            () => _doneReturnId > 0 && !_printingDone));

        private void ShowDone(int returnId, string paymentMethod, decimal total)
        {
            // A save that returned no id shows no notice.
            if (returnId <= 0) return;
            _doneReturnId = returnId;
            DoneText = DoneDocumentText.Build("رُجّعت", total, paymentMethod, false);
            CommandManager.InvalidateRequerySuggested();
        }

        private void ClearDone()
        {
            if (_doneText.Length == 0) return;
            _doneReturnId = 0;
            DoneText = string.Empty;
        }

        private async Task PrintDoneAsync()
        {
            // The id is copied first; a newer notice can replace _doneReturnId while the print
            // runs.
            var id = _doneReturnId;
            if (id <= 0 || _printingDone) return;
            // Disables the button during printing, so a second press cannot print twice.
            _printingDone = true;
            CommandManager.InvalidateRequerySuggested();

            var printed = false;
            try
            {
                var settings = SettingsService.Load();
                var returnRecord = await Task.Run(async () =>
                {
                    using var scope = App.ServiceProvider.CreateScope();
                    var svc = scope.ServiceProvider.GetRequiredService<IReturnService>();
                    return await svc.GetReturnByIdAsync(id);
                });
                // Counts as printed only when the record loads and the print call reports success.
                printed = returnRecord != null
                    && await PrintHelper.AutoPrintReturnInvoiceAsync(returnRecord, settings.Returns.AutoPrintType);
            }
            catch { printed = false; }
            finally
            {
                // Always re-enables printing, then appends the result to the notice only when it
                // still belongs to this return.
                _printingDone = false;
                // لم يُستبدل الإشعار بآخر أثناء الطباعة
                if (_doneReturnId == id)
                    DoneText = DoneDocumentText.WithPrintResult(_doneText, printed);
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
}
