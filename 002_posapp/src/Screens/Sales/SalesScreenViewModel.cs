/*
 * Runs the point-of-sale sales screen, which holds up to three invoices of sale lines; the
 * selected invoice's lines are exposed as SaleItems. Scans, name search, the quick menu and the
 * cards dialog all add lines, with stock checked across every line of the same product in that
 * invoice. Collection and line change handlers recompute totals, cap the discount by goods profit,
 * validate typed quantities and prices, and schedule draft saves. Payment snapshots the cart,
 * shows the payment dialog outside `_dbLock`, then saves either through the sales service or
 * `DPaySaleCoordinator`; an electronic charge that could not be saved is parked on its invoice for
 * retry. Card reservations pass through `_cardLineLock` and `_cardServiceLock`, and releases that
 * fail are queued and retried before later saves and reservations.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Screens.Sales.Dialogs;
using pos_app.Shared.Base;
using pos_app.Shared.Components;
using pos_app.Shared.Dialogs;
using pos_app.Shared.Drafts;
using pos_app.Shared.Enums;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Shared.Services.DPay;

namespace pos_app.Screens.Sales
{
    /// <summary>
    /// ViewModel شاشة المبيعات
    /// </summary>
    public class SalesScreenViewModel : BaseViewModel
    {
        /// <summary>
        /// Reached for totals, barcode lookups, name search, product reads and creating the sale;
        /// most calls go through `_dbLock` because these services share one EF Core context with
        /// the rest of the screen.
        /// </summary>
        private readonly ISalesService _salesService;
        /// <summary>
        /// Used for packagings, barcode resolution, stock refresh and product cards; calls on this
        /// instance take `_dbLock`, while some background reads open their own DI scope instead.
        /// </summary>
        private readonly IProductService _productService;
        /// <summary>
        /// Reserves and cancels card reservations; every call on it is wrapped in
        /// `_cardServiceLock` so that only one card request is in flight at a time.
        /// </summary>
        private readonly ICardService _cardService;
        /// <summary>
        /// Gates every SoundManager call on this screen; it is reloaded from the sales settings at
        /// start-up and on every settings change.
        /// </summary>
        private bool _enableSounds = true; // إعداد الأصوات
        /// <summary>
        /// True for the whole run of ProcessPayment; it disables PaymentCommand, blocks
        /// product-card dialogs and invoice deletion, and stops a second payment from starting
        /// while the first is open.
        /// </summary>
        private bool _isPaying;
        // Number of cart mutations (add, quick-menu pick, + button, product card) in flight.
        // ProcessPayment waits for it to drain before taking the cart snapshot.
        private int _pendingCartOps;
        /// <summary>
        /// When true, every stock gate on this screen is skipped, and the stock cap handed to
        /// DefaultPackaging and BoxStockDisplay.WithBox becomes null.
        /// </summary>
        private bool _allowNegativeStock;
        /// <summary>
        /// Enables CyclePackagingCommand; switching it from on to off triggers a reset of every
        /// multi-unit line back to the piece price.
        /// </summary>
        private bool _isPackagingEnabled;
        /// <summary>
        /// Passed to CartLineRule.DefaultPackaging and BoxStockDisplay.WithBox, which choose the
        /// packaging a new line or a search result starts with.
        /// </summary>
        private bool _useLargestPackaging = false; // Setting (البدء بأكبر وحدة تعبئة)
        private bool _showCardsButton; // Setting (إظهار زر الكروت)
        private bool _showShortagesButton; // زرّ «النواقص» إلى جانب «الكروت»
        private bool _showAddProductButton; // زر «+ بطاقة صنف جديد» — يفتح بطاقة صنف فارغة مباشرة
        private bool _showEditProductPen; // قلم بطاقة الصنف في سطور الفاتورة
        private bool _showInvoiceQueue = true; // Setting (إظهار طابور الفواتير)
        private bool _showQuickMenuButton = true; // Setting (إظهار زر القائمة السريعة)
        /// <summary>
        /// The collection is wrapped by WithSlotNumbering at creation, and the Invoices setter
        /// re-wraps any replacement, so slot numbering holds for whatever collection is current.
        /// </summary>
        private ObservableCollection<InvoiceViewModel> _invoices =
            InvoiceViewModel.WithSlotNumbering(new ObservableCollection<InvoiceViewModel>());
        /// <summary>
        /// The invoice being edited; SaleItems, totals, discount and the restored selected row all
        /// follow it.
        /// </summary>
        private InvoiceViewModel? _selectedInvoice;
        private string _searchBarcode = string.Empty;
        private ObservableCollection<ProductSearchResult> _searchResults = new();
        private string _errorMessage = string.Empty;
        private readonly SearchErrorPanel _errorPanel = new();
        // تفصيلة الخطأ (كود ما انمسح) — للفني فقط، لا تظهر للكاشير
        private string _errorDetail = string.Empty;
        /// <summary>
        /// Each keystroke cancels the previous token, so only the last text typed within the
        /// debounce delay reaches SearchProductsAsync.
        /// </summary>
        private System.Threading.CancellationTokenSource? _typingCts; // بحث الاسم بعد توقّف الكتابة
        /// <summary>
        /// Stale-search guard: it is bumped when the text becomes too short and at the start of
        /// each search; a search whose captured number no longer matches drops its results.
        /// </summary>
        private int _searchGeneration;
        private bool _hasSearchResults;
        private ProductSearchResult? _selectedSearchResult;
        /// <summary>
        /// Sum of the current invoice's lines from CalculateTotal; it is the upper bound of the
        /// discount, and TotalAmount is this minus the discount.
        /// </summary>
        private decimal _totalBeforeDiscount;
        /// <summary>
        /// Discount of the selected invoice as shown; each invoice keeps its own copy in
        /// DiscountAmount, which is synchronised on every switch and every change.
        /// </summary>
        private decimal _discountAmount;
        private decimal _totalAmount;
        private bool _isDiscountEnabled;
        private bool _hasItems;
        private bool _canEditPrice = true; // صلاحية تعديل السعر
        private bool _canViewStock = true; // صلاحية عرض الكمية
        private bool _noNameMatch; // بحث بالاسم بلا نتائج
        private SaleItem? _selectedItem;
        private string _focusedFieldLabel = string.Empty;
        private string _focusedFieldValue = string.Empty;
        private bool _shouldFocusSearchBox;
        private bool _isFocusedFieldVisible;
        /// <summary>
        /// Filled from the selected line itself by LoadPreviousPricesAsync, and nulled for cards or
        /// when nothing is selected.
        /// </summary>
        private decimal? _previousSalePrice;
        private decimal? _previousPurchasePrice;
        private bool _shouldSelectSearchText;
        /// <summary>
        /// Remembers the last field name passed to UpdateFocusedFieldInfo, so that selecting
        /// another line can refresh the info box for the same field.
        /// </summary>
        private string _currentFocusedField = string.Empty;
        private bool _isOilChangeFeatureEnabled = false;
        public OilChangeFormViewModel OilChangeForm { get; } = new OilChangeFormViewModel();
        // Per-customer last-change lookup, hydrated when the customer is selected so
        // swapping vehicles inside the opened dialog updates the km-validation card.
        // Cleared whenever the customer changes.
        private Dictionary<int, OilChangeRecord> _lastChangePerVehicle = new();

        // كروتٌ تعذّر فكّ حجزها — يُعاد المحاولة قبل كل حفظ أو حجز
        private readonly HashSet<long> _pendingCardReleases = new();
        /// <summary>
        /// Serialises individual calls into `_cardService`; `_cardLineLock` is the wider gate that
        /// covers a whole reserve-then-attach or release-then-detach of a card line.
        /// </summary>
        private readonly SemaphoreSlim _cardServiceLock = new SemaphoreSlim(1, 1);
        // حجز/تحرير الكروت على السطر: بابٌ واحد
        private readonly SemaphoreSlim _cardLineLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// مفتاح مسودة شاشة المبيعات في مخزن المسودات.
        /// </summary>
        private const string DraftKey = "sales";
        /// <summary>
        /// While true, ScheduleDraftSave, SaveDraftNow and the SelectedItem row capture do nothing,
        /// so a half-rebuilt set of invoices is never written back over the draft being read.
        /// </summary>
        private bool _isRestoringDraft;
        /// <summary>
        /// Context key under which a draft document stores the selected row; the index counts only
        /// non-card lines, because card lines are not stored in drafts.
        /// </summary>
        private const string SelectedRowKey = "SelectedRow";

        //══════════════════════════════════════════════════════════════
        // 🖨️ إعادة الطباعة
        // شريط النتيجة بعد البيع الناجح يحمل زرّ «طباعة»: نقرةٌ واحدة تطبع
        // فاتورة العملية التي أُغلِقت لتوّها — لا العملية الحالية في الشاشة
        // ولا أيّ فاتورة أخرى. الأزرار تُرسم في XAML بقيد على HasDone.
        //══════════════════════════════════════════════════════════════
        private int _doneSaleId;          // عملية واحدة فقط — تُصفَّر بمسح الشريط
        /// <summary>
        /// Set during PrintDoneAsync; it makes PrintDoneCommand unavailable so that a double click
        /// cannot start two prints of the same sale.
        /// </summary>
        private bool _printingDone;        // مانع إعادة دخول زرّ الطباعة
        private System.Windows.Input.ICommand? _printDoneCommand;
        /// <summary>
        /// Created lazily; CanExecute needs a sale id on the bar and no print already running, and
        /// ShowDone and PrintDoneAsync call InvalidateRequerySuggested so the button follows both.
        /// </summary>
        public ICommand PrintDoneCommand =>
            _printDoneCommand ??= new RelayCommand(
                async () => await PrintDoneAsync(),
                () => _doneSaleId > 0 && !_printingDone);

        /// <summary>
        /// حالة آخر حفظٍ لدفعٍ إلكتروني — تُصفَّر قبل إعادة المحاولة ليُعرف هل وصل الحفظ إلى نتيجة.
        /// </summary>
        private DPaySaleCoordinator.SaveStatus? _lastDPayStatus;

        /// <summary>
        /// Prevents two product-card dialogs, new or edit, from being opened over each other; it is
        /// cleared in the finally blocks of both openers.
        /// </summary>
        private bool _productCardBusy;
        /// <summary>
        /// While FollowProductCard rewrites line prices, the Price handler in AttachItemHandlers
        /// skips ValidatePriceAsync, so prices taken from the card are not reset by the below-cost
        /// check.
        /// </summary>
        private bool _followingProductCard;

        /// <summary>
        /// Construction order matters: settings and permissions are read first, the commands and
        /// event subscriptions are set up next, and the draft is restored (or a fresh invoice
        /// created) last, so that SelectedInvoice is set once construction ends.
        /// </summary>
        public SalesScreenViewModel(ISalesService salesService, IProductService productService, ICardService cardService)
        {
            _salesService = salesService;
            _productService = productService;
            _cardService = cardService;

            // Applies the sales and inventory settings to the fields and visible-button properties
            // before any invoice or draft exists.
            LoadInventorySettings();
            CheckPriceEditPermission();

            AddProductCommand = new RelayCommand(async () => await AddProductAsync());
            // Quantity buttons pass the row as the command parameter; a non-SaleItem parameter
            // becomes null, which both handlers ignore.
            IncreaseQuantityCommand = new RelayCommand(item => IncreaseQuantity(item as SaleItem));
            DecreaseQuantityCommand = new RelayCommand(item => DecreaseQuantity(item as SaleItem));
            RemoveSelectedItemCommand = new RelayCommand(RemoveSelectedItem, () => SelectedItem != null);
            // CanExecute reads both the current cart and `_isPaying`; ProcessPayment calls
            // InvalidateRequerySuggested whenever it flips the flag, so the button follows the
            // payment state.
            PaymentCommand = new RelayCommand(ProcessPayment, () => SaleItems.Any() && !_isPaying);
            OpenQuickMenuCommand = new RelayCommand(OpenQuickMenu);
            OpenCardsCommand = new RelayCommand(OpenCards);
            OpenShortagesCommand = new RelayCommand(OpenShortages);
            // Closing the error returns focus to the search box so the next scan lands there.
            CloseErrorCommand = new RelayCommand(() =>
            {
                ErrorMessage = string.Empty;
                RefocusSearchBox();
            });
            ClearSearchCommand = new RelayCommand(ClearSearch);
            SelectSearchResultCommand = new RelayCommand(SelectSearchResult);
            // Intentionally does nothing on the view-model side.
            FocusSearchResultsCommand = new RelayCommand(() => { });
            // Available only when the packaging feature is on and the selected line has more than
            // one packaging to cycle through.
            CyclePackagingCommand = new RelayCommand(
                CycleSelectedItemPackaging,
                () => IsPackagingEnabled && (SelectedItem?.HasMultiplePackagings ?? false));
            // RemoveSelectedItem works on SelectedItem, so the clicked row is selected first and
            // then removed.
            DeleteItemCommand = new RelayCommand(item =>
            {
                SelectedItem = item as SaleItem;
                RemoveSelectedItem();
            });
            CreateNewInvoiceCommand = new RelayCommand(CreateNewInvoice);
            SwitchInvoiceCommand = new RelayCommand(invoice => SwitchInvoice(invoice as InvoiceViewModel));
            DeleteInvoiceCommand = new RelayCommand(invoice => DeleteInvoice(invoice as InvoiceViewModel));
            LinkCustomerCommand = new RelayCommand(invoice => LinkCustomerToInvoice(invoice as InvoiceViewModel));

            // Static event: stock changes reported anywhere in the app are copied onto matching
            // lines in every open invoice by barcode.
            InventoryEvents.StockQuantityChanged += OnStockQuantityChanged;

            // When the cashier picks another vehicle inside the oil-change dialog, the last-change
            // card is taken from the cached per-vehicle record (or cleared); any form change
            // re-raises HasOilChangeData.
            OilChangeForm.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "SelectedVehicle")
                {
                    var vehicle = OilChangeForm.SelectedVehicle;
                    if (vehicle != null && _lastChangePerVehicle.TryGetValue(vehicle.Id, out var lastChange))
                        OilChangeForm.SetLastChange(lastChange);
                    else
                        OilChangeForm.SetLastChange(null);
                }
                OnPropertyChanged(nameof(HasOilChangeData));
            };

            // The dialog command is enabled only while the oil-change feature setting is on.
            OpenOilChangeDialogCommand = new RelayCommand(
                _ => OpenOilChangeDialog(),
                _ => IsOilChangePanelVisible);

            SettingsEvents.SettingsChanged += OnSettingsChanged;

            // RestoreDraft returns false when there is no usable draft or every document in it is
            // empty; a fresh first invoice is created in that case, so the screen always has a
            // selected invoice.
            if (!RestoreDraft())
                CreateNewInvoice();

            // Registers SaveDraftNow with the draft store under the "sales" key so that the store
            // can request an immediate, non-debounced write of the current state.
            DraftStore.RegisterFlush(DraftKey, SaveDraftNow);
        }

        /// <summary>
        /// إظهار الشريط بعد عمليةٍ بيعت بنجاح: رقم العملية للطباعة، والنصّ الظاهر.
        /// العمليات الأحدث تبدّل الشريط عند بيعها.
        /// </summary>
        private string _doneText = string.Empty;
        /// <summary>
        /// Changing the text also raises HasDone, which the XAML triggers use to show or hide the
        /// bar and its print button.
        /// </summary>
        public string DoneText
        {
            get => _doneText;
            private set
            {
                if (SetProperty(ref _doneText, value))
                    OnPropertyChanged(nameof(HasDone));
            }
        }

        /// <summary>قيد الظهور المنعكِس على Trigger الأزرار.</summary>
        public bool HasDone => _doneText.Length > 0;

        /// <summary>
        /// A sale id of zero or less (no sale returned) leaves the bar untouched; otherwise the id
        /// is kept for reprinting, the text is built for the sold total, and command availability
        /// is re-queried so the print button turns on.
        /// </summary>
        private void ShowDone(int saleId, string paymentMethod, decimal total, bool electronic)
        {
            if (saleId <= 0) return;
            _doneSaleId = saleId;
            DoneText = DoneDocumentText.Build("بيعت", total, paymentMethod, electronic);
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// No-op when the bar is already empty; zeroing the id turns PrintDoneCommand off, since
        /// its CanExecute needs a positive id.
        /// </summary>
        private void ClearDone()
        {
            if (_doneText.Length == 0) return;
            _doneSaleId = 0;
            DoneText = string.Empty;
        }

        /// <summary>
        /// طباعة فاتورة العملية التي تُعرض في الشريط. تفشل بصمتٍ وتُظهر النتيجة في نصّ الشريط.
        /// </summary>
        private async Task PrintDoneAsync()
        {
            // The id is captured before any await; if a newer sale replaces the bar meanwhile, the
            // finally block sees a different `_doneSaleId` and leaves the newer text alone.
            int id = _doneSaleId;
            if (id <= 0 || _printingDone) return;
            // The flag is set and requery is forced before the first await, so the button is
            // already disabled when the user could click again.
            _printingDone = true;
            CommandManager.InvalidateRequerySuggested();
            bool printed = false;
            try
            {
                var settings = SettingsService.Load();
                // The sale is read on the thread pool in its own DI scope, so it uses neither this
                // screen's services nor `_dbLock`.
                var sale = await Task.Run(async () =>
                {
                    using var scope = App.ServiceProvider.CreateScope();
                    var svc = scope.ServiceProvider.GetRequiredService<ISalesService>();
                    return await svc.GetSaleByIdAsync(id);
                });
                // النتيجة تحكم نصّ الشريط «تمت الطباعة/تعذّرت الطباعة»
                printed = sale != null
                          && await PrintHelper.AutoPrintSaleInvoiceAsync(
                              sale, settings.Sales.AutoPrintType);
            }
            catch
            {
                // إعادة الطباعة محاولةٌ ثانية — إخفاقها لا يؤثّر على شيء
                printed = false;
            }
            finally
            {
                // The guard is cleared even when reading or printing threw, so the bar can be used
                // again for another attempt.
                _printingDone = false;
                if (_doneSaleId == id)
                    DoneText = DoneDocumentText.WithPrintResult(_doneText, printed);
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// منتجٌ محذوف/مخفيّ على سطرٍ في السلة.
        /// </summary>
        internal const string LineProductGoneMessage =
            "هذا الصنف لم يعد في المخزون (حُذف أو تغيّر باركوده) — احذف سطره من الفاتورة ثم أضفه من جديد";

        /// <summary>
        /// فاتورةٌ دُفعت إلكترونياً ولم تُحفظ: تُعاد أوّلاً ثم يُعدَّل الصنف.
        /// </summary>
        internal const string PaidInvoiceCardMessage =
            "هذه الفاتورة دُفعت إلكترونياً ولم تُحفظ بعد — اضغط «دفع» لإعادة حفظها أوّلاً ثم عدّل الصنف";

        /// <summary>
        /// Lines of the current invoice whose barcode equals the given one; multiple lines of one
        /// product appear when they use different packagings.
        /// </summary>
        private List<SaleItem> LinesOf(string? barcode) =>
            SaleItems.Where(i => i.ProductBarcode == barcode).ToList();

        /// <summary>
        /// سطور الصنف نفسه في الفاتورة التي يعرضها السطر — كي تُحتسب
        /// الأشياء منفصلة بين الفواتير.
        /// </summary>
        private List<SaleItem> SiblingsOf(SaleItem item)
        {
            var invoice = Invoices.FirstOrDefault(i => i.Items.Contains(item));
            var items = invoice?.Items ?? SaleItems;
            return items.Where(i => i.ProductBarcode == item.ProductBarcode).ToList();
        }

        /// <summary>
        /// Card lines are excluded, so only goods lines get their shares refreshed by CartLineRule.
        /// </summary>
        private static void RefreshLineShares(InvoiceViewModel invoice)
        {
            CartLineRule.RefreshShares(invoice.Items.Where(i => !i.IsCard));
        }

        /// <summary>المخزون لا يحتمل الإضافة ⇒ رفض بلا عملية.</summary>
        private bool RefuseForStock()
        {
            ErrorMessage = "المخزون غير كافٍ";
            if (_enableSounds)
                SoundManager.PlayWarning();
            return false;
        }

        /// <summary>
        /// يضيف الصنف إلى الفاتورة الحالية: يزيد السطر المطابق لوحدة التعبئة إن وُجد،
        /// وإلا يفتح سطراً جديداً.
        /// </summary>
        private async Task<bool> AddToCartAsync(Product product, ProductPackaging? scanned)
        {
            // Flow: collect the product's current lines, resolve the target packaging and its
            // price list, then either increment an existing matching line or add a new one; stock
            // is checked against the units across all of the product's lines before anything
            // changes.
            var cartLines = LinesOf(product.Barcode);
            var priced = cartLines.FirstOrDefault(l => l.AvailablePackagings.Count > 0)?.AvailablePackagings;

            // Find the target packaging BEFORE mutating anything, so a failed add
            // can't leave rows changed.
            if (cartLines.Count == 0 || cartLines.Any(CartLineRule.NeedsPackagings)
                || (scanned != null && priced == null))
            {
                // Packagings are fetched under `_dbLock` when the product has no line yet, when
                // some line still lacks its packagings, or when a packaging was scanned but no
                // list is known; the lines are re-read after the await because the cart may have
                // changed during it.
                priced = await GetPackagingsLockedAsync(product.Id);
                cartLines = LinesOf(product.Barcode);
                foreach (var line in cartLines.Where(CartLineRule.NeedsPackagings))
                    line.AttachPackagings(priced);
            }
            // With no packagings at all, an empty list stands in, so the default choice, FindIndex
            // and the new line's AvailablePackagings all still work; the line then sells by the
            // piece.
            priced ??= new List<ProductPackaging>();

            // The scanned packaging is normalised as well as the list, because it comes from
            // barcode resolution and is priced separately from the list entries.
            CartLineRule.NormalizePrices(priced, product);
            if (scanned != null)
                CartLineRule.NormalizePrices(new[] { scanned }, product);

            // A scanned packaging wins; otherwise DefaultPackaging picks one from the list using
            // the largest-packaging setting and a stock cap, which is null when negative stock is
            // allowed or when the stock is zero or below.
            var target = scanned
                         ?? CartLineRule.DefaultPackaging(
                             priced,
                             _useLargestPackaging,
                             _allowNegativeStock || product.Quantity <= 0 ? null : product.Quantity);
            // With no packaging, one unit is a piece, so the units count is 1.
            int targetUnits = target?.UnitsCount ?? 1;

            // Units already taken by every line of this product, each line counted through its
            // SoldUnits; for example, a 6-pack line at quantity 2 plus a piece line at quantity 3
            // gives 15.
            double otherUnits = cartLines.Sum(l => l.SoldUnits);
            // LineFor returns the existing line that should take one more packaging of
            // targetUnits, or null to open a new line; the third argument tells it whether the
            // packaging came from a scan.
            var everySibling = CartLineRule.LineFor(cartLines, targetUnits, scanned != null);
            if (everySibling != null)
            {
                // Checks the units already in the cart plus one more packaging of the matched
                // line; for example, 15 units in the cart plus a 6-pack asks StockCovers about 21
                // units against the product's stock.
                if (!_allowNegativeStock
                    && !DocumentLineRule.StockCovers(product.Quantity, otherUnits + everySibling.PackagingUnits))
                    return RefuseForStock();

                // نفس المنتج ⇒ كمية مخزون واحدة بكل سطوره
                foreach (var line in cartLines)
                    line.StockQuantity = product.Quantity;
                // Raising Quantity fires the line's PropertyChanged, so ValidateQuantityAsync runs
                // and the totals update through the handlers attached in AttachItemHandlers.
                everySibling.Quantity += 1;
                if (_enableSounds) SoundManager.PlayScanBeep();
                SelectedItem = everySibling;
                return true;
            }

            // The first line of a product added without a scanned packaging skips this check,
            // because callers have already refused zero stock and DefaultPackaging was given the
            // stock as its cap.
            if (!_allowNegativeStock
                && (scanned != null || cartLines.Count > 0)
                && !DocumentLineRule.StockCovers(product.Quantity, otherUnits + targetUnits))
                return RefuseForStock();

            // Every existing line of the product takes the freshly read stock figure, so each one
            // validates against the same number.
            foreach (var line in cartLines)
                line.StockQuantity = product.Quantity;
            // New line priced from the target packaging when there is one, otherwise from the
            // product's sale price; it keeps the purchase price for the below-cost check.
            var saleItem = new SaleItem
            {
                ProductBarcode = product.Barcode,
                ProductName = product.Name,
                Quantity = 1,
                Price = target?.SalePrice ?? product.SalePrice, // بسعر الوحدة الفعلي
                PurchasePrice = product.PurchasePrice,
                StockQuantity = product.Quantity,               // fed into the save pre-check
                CreatedAt = DateTime.Now,
                PackagingId = target?.Id,
                PackagingName = target?.Name ?? "قطعة",
                PackagingUnits = targetUnits,
                AvailablePackagings = priced
            };
            // Land on the row the barcode-only path would have matched, so the next
            // scan of the same product increments it instead of stacking a duplicate.
            saleItem.CurrentPackagingIndex = Math.Max(
                0, priced.FindIndex(p => p.UnitsCount == targetUnits));

            // Adding raises CollectionChanged, whose handler recomputes totals, refreshes shares
            // and search availability, and attaches the line's own handlers.
            SaleItems.Add(saleItem);
            if (_enableSounds) SoundManager.PlayScanBeep();
            SelectedItem = saleItem;
            return true;
        }

        /// <summary>
        /// Use with using: the CartOp counts this mutation in `_pendingCartOps` until it is
        /// disposed, which is what ProcessPayment waits on.
        /// </summary>
        private IDisposable BeginCartOp() => new CartOp(this);

        /// <summary>
        /// Reads the product's packagings for the sales audience while holding `_dbLock`, which
        /// keeps the shared context single-threaded.
        /// </summary>
        private async Task<List<ProductPackaging>> GetPackagingsLockedAsync(int productId)
        {
            await _dbLock.WaitAsync();
            try
            {
                return await _productService.GetProductPackagingsAsync(productId, PackagingAudience.Sales);
            }
            finally
            {
                _dbLock.Release();
            }
        }

        /// <summary>عدّاد مبيعات الصنف الفرعيّ — أفضل جهد، لا يعطّل البيع.</summary>
        private async Task CountVariantSaleAsync(int variantId)
        {
            // Best effort: with a service provider available, the counter is updated in its own
            // scope on the thread pool without `_dbLock`; otherwise the screen's service is used
            // under the lock, and any exception is swallowed.
            try
            {
                var provider = App.ServiceProvider;
                if (provider != null)
                {
                    await Task.Run(async () =>
                    {
                        using var scope = provider.CreateScope();
                        await scope.ServiceProvider.GetRequiredService<IProductService>()
                            .UpdateVariantSoldQuantityAsync(variantId, 1);
                    });
                    return;
                }

                await _dbLock.WaitAsync();
                try
                {
                    await _productService.UpdateVariantSoldQuantityAsync(variantId, 1);
                }
                finally
                {
                    _dbLock.Release();
                }
            }
            catch (Exception)
            {
            }
        }

        //══════════════════════════════════════════════════════════════
        // 🔒 DB access lock — serializes database calls of this screen
        // EF Core's DbContext is single-threaded; scan-add, +/- buttons,
        // search and the save all reach it.
        //   - every database access holds _dbLock for its duration
        //   - cheap in-memory stock gates stay outside the lock (fast typing)
        //   - the pay dialog is shown OUTSIDE the lock; the save takes it afresh
        //══════════════════════════════════════════════════════════════
        private readonly SemaphoreSlim _dbLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Whether typed quantities are enabled. Set from settings in <see cref="LoadInventorySettings"/>
        /// and refreshed in <see cref="OnSettingsChanged"/>.
        /// </summary>
        public bool IsTypedQuantityEnabled { get; private set; } = true;

        public bool IsPackagingEnabled
        {
            // Read by CyclePackagingCommand's CanExecute; OnSettingsChanged compares the old and
            // new values to trigger the base-packaging reset.
            get => _isPackagingEnabled;
            set => SetProperty(ref _isPackagingEnabled, value);
        }

        public bool ShowCardsButton
        {
            get => _showCardsButton;
            set => SetProperty(ref _showCardsButton, value);
        }

        public bool ShowShortagesButton
        {
            get => _showShortagesButton;
            set => SetProperty(ref _showShortagesButton, value);
        }

        /// <summary>
        /// إظهار طابور الفواتير (إعدادات → مبيعات).
        /// حين يُطفأ: تُغلق كل الفواتير الإضافية.
        /// </summary>
        public bool ShowInvoiceQueue
        {
            // The setter only stores the value; closing the extra invoices happens in
            // OnSettingsChanged when the value goes from true to false.
            get => _showInvoiceQueue;
            set => SetProperty(ref _showInvoiceQueue, value);
        }

        /// <summary>
        /// Toggle for the quick-menu button (admin setting).
        /// </summary>
        public bool ShowQuickMenuButton
        {
            get => _showQuickMenuButton;
            set => SetProperty(ref _showQuickMenuButton, value);
        }

        public ObservableCollection<InvoiceViewModel> Invoices
        {
            // Replacing the collection re-applies slot numbering through WithSlotNumbering before
            // it is stored.
            get => _invoices;
            set => SetProperty(ref _invoices, InvoiceViewModel.WithSlotNumbering(value));
        }

        public InvoiceViewModel? SelectedInvoice
        {
            get => _selectedInvoice;
            set
            {
                // A real change re-raises SaleItems for the grid and recomputes totals; moving the
                // discount and the selected row between invoices is left to SwitchInvoice.
                if (SetProperty(ref _selectedInvoice, value))
                {
                    OnPropertyChanged(nameof(SaleItems));
                    UpdateTotal();
                }
            }
        }

        /// <summary>
        /// Order on change: let the error panel note typing under an error, clear the done bar when
        /// a new barcode begins, then debounce a name search for the new text.
        /// </summary>
        public string SearchBarcode
        {
            get => _searchBarcode;
            set
            {
                if (SetProperty(ref _searchBarcode, value))
                {
                    // كتابةٌ تحت الخطأ = تحرير (القرار في SearchErrorPanel)
                    _errorPanel.OnSearchTextChanged(_errorMessage, _searchBarcode);

                    // باركود جديدٌ بعد العملية السابقة ⇒ الشريط يعود لمهمّته
                    if (!string.IsNullOrEmpty(_searchBarcode))
                        ClearDone();

                    ScheduleNameSearch(_searchBarcode);
                }
            }
        }

        /// <summary>
        /// بحث الاسم: بحرفين فأكثر، مع انتظار توقّف الكتابة 140ms — كل حرف يلغي
        /// الطلب السابق (لا بحث مع كل ضغطة).
        /// لا يمسّ SelectedItem ولا السلة: الاختيار عبر EnterKey أو DoubleClick فقط.
        /// </summary>
        private async void ScheduleNameSearch(string text)
        {
            // Cancels the pending debounce of the previous keystroke, and clears the no-match
            // message until this text has been searched.
            _typingCts?.Cancel();
            NoNameMatch = false;

            // Text under two non-blank characters cancels any search: bumping the generation makes
            // an in-flight SearchProductsAsync drop its results, and the list is emptied now.
            if (string.IsNullOrWhiteSpace(text) || text.Trim().Length < 2)
            {
                _searchGeneration++;
                SearchResults.Clear();
                HasSearchResults = false;
                return;
            }

            // Each call gets its own token, so typing "ab" and then "abc" within 140 ms cancels
            // the first delay and only "abc" is searched.
            var cts = new System.Threading.CancellationTokenSource();
            _typingCts = cts;
            try
            {
                await Task.Delay(140, cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // Re-checked after the delay in case cancellation landed just as the delay finished.
            if (cts.IsCancellationRequested) return;

            await SearchProductsAsync(text);
        }

        public ObservableCollection<ProductSearchResult> SearchResults
        {
            get => _searchResults;
            set => SetProperty(ref _searchResults, value);
        }

        public bool HasSearchResults
        {
            get => _hasSearchResults;
            set => SetProperty(ref _hasSearchResults, value);
        }

        public ProductSearchResult? SelectedSearchResult
        {
            get => _selectedSearchResult;
            set => SetProperty(ref _selectedSearchResult, value);
        }

        public decimal TotalBeforeDiscount
        {
            get => _totalBeforeDiscount;
            set => SetProperty(ref _totalBeforeDiscount, value);
        }

        /// <summary>
        /// فاتورةٌ فيها كرت ⇒ «البضاعة» (الخصم من ربح البضاعة وحدها)، وإلا ⇒ «الفاتورة».
        /// </summary>
        private string DiscountBasisName =>
            SaleItems.Any(item => item.IsCard) ? "البضاعة" : "الفاتورة";

        /// <summary>
        /// Value rule: clamp into 0 to TotalBeforeDiscount, then refuse anything above goods
        /// profit. For example, with a total of 100 and a profit of 12, typing 20 is refused and
        /// the old discount stays, while typing 150 is clamped to 100 and then refused too.
        /// </summary>
        public decimal DiscountAmount
        {
            get => _discountAmount;
            set
            {
                // الخصم بين صفر والمجموع، ولا يتجاوز ربح البضاعة
                decimal clampedForProfit = Math.Max(
                    0,
                    Math.Min(value, _totalBeforeDiscount));
                if (clampedForProfit > 0)
                {
                    // GoodsProfit is computed over the current lines; the basis name in the
                    // message switches to goods only when a card line is present.
                    decimal availableProfit = SaleLineMath.GoodsProfit(SaleItems);
                    if (clampedForProfit > availableProfit)
                    {
                        ErrorMessage = $"لا يمكن تطبيق خصم أكبر من ربح {DiscountBasisName}";
                        if (_enableSounds)
                            SoundManager.PlayWarning();
                        // Re-raising the unchanged value pushes the old discount back into the
                        // bound text box after the refusal.
                        OnPropertyChanged(nameof(DiscountAmount));
                        return;
                    }
                }

                decimal clamped = clampedForProfit;
                if (SetProperty(ref _discountAmount, clamped))
                {
                    // The accepted discount is also stored on the selected invoice so that
                    // SwitchInvoice and BuildDraft keep it, and the change is drafted.
                    TotalAmount = _totalBeforeDiscount - _discountAmount;
                    if (SelectedInvoice != null)
                        SelectedInvoice.DiscountAmount = clamped;
                    ScheduleDraftSave();
                }
            }
        }

        public decimal TotalAmount
        {
            get => _totalAmount;
            set => SetProperty(ref _totalAmount, value);
        }

        public bool IsDiscountEnabled
        {
            get => _isDiscountEnabled;
            set => SetProperty(ref _isDiscountEnabled, value);
        }

        public bool HasItems
        {
            get => _hasItems;
            set => SetProperty(ref _hasItems, value);
        }

        /// <summary>
        /// Every error on this screen passes through FriendlyError.ForPanel before it is stored;
        /// the panel, detail and no-match updates run only when the stored text actually changes.
        /// </summary>
        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                // طبقة البيع كلها: كل خطأ يعبر هنا — الباركود الخامّ لا يظهر لمستخدمٍ أبداً
                value = FriendlyError.ForPanel(value);
                if (!SetProperty(ref _errorMessage, value)) return;
                // Lets the error panel reset its typed-while-shown state for the new message.
                _errorPanel.OnErrorChanged();
                // التفصيلة الفنية تلازم الخطأ الذي وُلدت معه — لا تبقى من خطأٍ سابق
                if (value != "المنتج غير موجود في المخزون")
                    ErrorDetail = string.Empty;
                // Any visible error hides the no-match hint, so only one message shows under the
                // search box at a time.
                if (!string.IsNullOrEmpty(value))
                    NoNameMatch = false;
            }
        }

        /// <summary>
        /// تفصيلة الخطأ (الباركود الذي تعذّر حلّه) — للفني فقط، الواجهة الظاهرة لا تعرضها.
        /// </summary>
        public string ErrorDetail
        {
            get => _errorDetail;
            private set => SetProperty(ref _errorDetail, value);
        }

        /// <summary>زرّ التأكيد — القرار في SearchErrorPanel.</summary>
        public bool TypedWhileErrorShown => _errorPanel.TypedWhileShown;

        /// <summary>
        /// بحث اسمٍ بلا تطابق ⇒ رسالةٌ مع إضافة «الباركود=الاسم» بضغطة.
        /// </summary>
        public bool NoNameMatch
        {
            get => _noNameMatch;
            private set => SetProperty(ref _noNameMatch, value);
        }
        /// <summary>
        /// A real change refreshes the previous-price readouts and, outside draft restore, stores
        /// the row index on the selected invoice and schedules a draft save.
        /// </summary>
        public SaleItem? SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (SetProperty(ref _selectedItem, value))
                {
                    if (value != null && !value.IsCard)
                    {
                        // Completes synchronously despite its name: the prices are read from the
                        // line itself, so the readouts are set before this call returns.
                        LoadPreviousPricesAsync(value);
                    }
                    else
                    {
                        // لا صنف أو كرت ⇒ لا أسعار سابقة
                        PreviousSalePrice = null;
                        PreviousPurchasePrice = null;
                        IsFocusedFieldVisible = false;
                    }

                    // Persist which row is selected within the invoice, so a later
                    // switch back can restore it (skipped during draft restore, where
                    // the index is applied explicitly in RestoreDraft).
                    if (!_isRestoringDraft && SelectedInvoice != null)
                    {
                        CaptureSelectedRow(SelectedInvoice);
                        ScheduleDraftSave(); // تغيير الصف المختار
                    }
                }
            }
        }
        #region Permissions Properties
        /// <summary>
        /// Also read by AttachItemHandlers: price validation runs only while price editing is
        /// allowed.
        /// </summary>
        public bool CanEditPrice
        {
            get => _canEditPrice;
            set => SetProperty(ref _canEditPrice, value);
        }

        public bool CanViewStock
        {
            get => _canViewStock;
            set => SetProperty(ref _canViewStock, value);
        }
        #endregion
        /// <summary>
        /// Pulsed true and back to false by RefocusSearchBox, so the view sees a change on every
        /// request.
        /// </summary>
        public bool ShouldFocusSearchBox
        {
            get => _shouldFocusSearchBox;
            set => SetProperty(ref _shouldFocusSearchBox, value);
        }

        public string FocusedFieldLabel
        {
            get => _focusedFieldLabel;
            set => SetProperty(ref _focusedFieldLabel, value);
        }

        public string FocusedFieldValue
        {
            get => _focusedFieldValue;
            set => SetProperty(ref _focusedFieldValue, value);
        }

        public bool IsFocusedFieldVisible
        {
            get => _isFocusedFieldVisible;
            set => SetProperty(ref _isFocusedFieldVisible, value);
        }

        public decimal? PreviousSalePrice
        {
            get => _previousSalePrice;
            set => SetProperty(ref _previousSalePrice, value);
        }

        public decimal? PreviousPurchasePrice
        {
            get => _previousPurchasePrice;
            set => SetProperty(ref _previousPurchasePrice, value);
        }

        /// <summary>
        /// طلب تحديد نصّ صندوق البحث ليبدأ المسح/الكتابة مباشرة فوقه.
        /// </summary>
        public bool ShouldSelectSearchText
        {
            get => _shouldSelectSearchText;
            set => SetProperty(ref _shouldSelectSearchText, value);
        }

        /// <summary>
        /// Without a selected invoice this returns a new empty collection each time; anything added
        /// to it is not kept or observed.
        /// </summary>
        public ObservableCollection<SaleItem> SaleItems =>
            SelectedInvoice?.Items ?? new ObservableCollection<SaleItem>();

        // Commands
        public ICommand AddProductCommand { get; }
        public ICommand IncreaseQuantityCommand { get; }
        public ICommand DecreaseQuantityCommand { get; }
        public ICommand RemoveSelectedItemCommand { get; }
        public ICommand PaymentCommand { get; }
        public ICommand OpenQuickMenuCommand { get; }
        public ICommand OpenCardsCommand { get; }
        public ICommand OpenShortagesCommand { get; }
        public ICommand CloseErrorCommand { get; }
        public ICommand ClearSearchCommand { get; }
        public ICommand SelectSearchResultCommand { get; }
        public ICommand FocusSearchResultsCommand { get; }
        public ICommand CyclePackagingCommand { get; }
        public ICommand DeleteItemCommand { get; }
        public ICommand CreateNewInvoiceCommand { get; }
        public ICommand SwitchInvoiceCommand { get; }
        public ICommand DeleteInvoiceCommand { get; }
        public ICommand LinkCustomerCommand { get; }
        public ICommand OpenOilChangeDialogCommand { get; }

        /// <summary>
        /// Re-raised from the OilChangeForm PropertyChanged handler and after every reset of the
        /// form.
        /// </summary>
        public bool HasOilChangeData => OilChangeForm.HasData();

        /// <summary>
        /// Setting (default OFF). Enables the oil-change entry point on the sales screen.
        /// </summary>
        public bool IsOilChangeFeatureEnabled
        {
            get => _isOilChangeFeatureEnabled;
            set
            {
                if (SetProperty(ref _isOilChangeFeatureEnabled, value))
                {
                    // The panel visibility simply mirrors the feature flag, so it is re-raised
                    // together with it.
                    OnPropertyChanged(nameof(IsOilChangePanelVisible));
                }
            }
        }

        /// <summary>
        /// Whether the oil-change entry point is shown (follows the feature flag).
        /// </summary>
        public bool IsOilChangePanelVisible => _isOilChangeFeatureEnabled;

        /// <summary>
        /// Opens the CustomerPickerDialog in OilChangeMode. On customer pick the
        /// form is hydrated from DB (when the customer changed) and the oil-change
        /// dialog is shown.
        /// </summary>
        private void OpenOilChangeDialog()
        {
            // The command's CanExecute already checks this; the check here also covers a flag
            // turned off while the command was queued.
            if (!IsOilChangePanelVisible)
                return;

            try
            {
                // The picker is opened in oil-change mode and pre-selects the customer whose data
                // is already loaded, if there is one.
                var dialog = new CustomerPickerDialog
                {
                    Owner = Application.Current.MainWindow,
                    OilChangeMode = true,
                    PreselectCustomerId = OilChangeForm.OilChangeCustomerId
                };

                var result = dialog.ShowDialog();

                // Cancel with a customer already loaded reopens the oil-change form with the data
                // typed so far instead of dropping it.
                if (result != true)
                {
                    // Cancel — if a customer was already loaded, re-show the form
                    // so the user's data is not lost.
                    if (OilChangeForm.OilChangeCustomerId > 0)
                    {
                        ShowOilChangeForm();
                    }
                    return;
                }

                // Clear wipes the form and the cached per-vehicle records, and no dialog is shown.
                if (dialog.ClearRequested)
                {
                    OilChangeForm.Reset();
                    _lastChangePerVehicle.Clear();
                    OnPropertyChanged(nameof(HasOilChangeData));
                    return;
                }

                var picked = dialog.SelectedCustomerResult;
                if (picked == null || picked.Id <= 0)
                {
                    return;
                }

                // Customer changed vs. previously loaded → reset + reload.
                if (OilChangeForm.OilChangeCustomerId != picked.Id)
                {
                    // Data is reloaded only when the picked customer differs from the loaded one,
                    // so reopening for the same customer keeps what was typed.
                    LoadOilChangeDataForCustomer(picked.Id, picked.Name);
                }

                ShowOilChangeForm();
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow(
                    $"خطأ: {ex.Message}",
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows the oil-change dialog for the loaded customer, then clears the form.
        /// </summary>
        private void ShowOilChangeForm()
        {
            // The form is reset after the dialog closes whatever the result, so the next opening
            // starts by reloading the customer.
            var dialog = new OilChangeDialog(OilChangeForm.OilChangeCustomerId.GetValueOrDefault(),
                                              OilChangeForm.OilChangeCustomerName,
                                              OilChangeForm)
            {
                Owner = Application.Current.MainWindow
            };
            dialog.ShowDialog();
            OilChangeForm.Reset();
            _lastChangePerVehicle.Clear();
            OnPropertyChanged(nameof(HasOilChangeData));
        }

        /// <summary>
        /// Hydrates OilChangeForm with the customer's vehicles and the
        /// most-recent oil-change record for each. Also pre-selects whichever
        /// vehicle had the most recent change. Per-vehicle last-change
        /// lookup is published via <c>_lastChangePerVehicle</c> so the form's
        /// SelectedVehicle change handler can swap the km-validation card when
        /// the user switches vehicles inside the dialog.
        /// </summary>
        private void LoadOilChangeDataForCustomer(int customerId, string customerName)
        {
            // Runs synchronously on the calling thread in its own DI scope, without `_dbLock`; the
            // form is reset first so a failed read leaves it empty rather than showing the
            // previous customer's data.
            OilChangeForm.Reset();
            _lastChangePerVehicle.Clear();
            OilChangeForm.OilChangeCustomerId = customerId;
            OilChangeForm.OilChangeCustomerName = customerName ?? string.Empty;

            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<pos_app.Data.AppDbContext>();

                // Active vehicles for this customer, most-recently-updated first.
                var vehicles = db.Vehicles.AsNoTracking()
                    .Where(v => v.CustomerId == customerId && v.IsActive)
                    .OrderByDescending(v => v.UpdatedAt)
                    .ToList();

                foreach (var v in vehicles)
                {
                    OilChangeForm.CustomerVehicles.Add(v);
                }

                int? lastVehicleId = null;
                if (vehicles.Count > 0)
                {
                    // Per-vehicle most-recent oil-change record, grouped in the query
                    // so only one row per vehicle is read.
                    var ids = vehicles.Select(v => v.Id).ToList();
                    // Grouping inside the query returns at most one record per vehicle, the newest
                    // by CreatedAt, rather than every record for the customer.
                    var lastPerVehicle = db.OilChangeRecords.AsNoTracking()
                        .Where(r => r.VehicleId != null && ids.Contains(r.VehicleId.Value))
                        .GroupBy(r => r.VehicleId!.Value)
                        .Select(g => g.OrderByDescending(r => r.CreatedAt).First())
                        .ToList();

                    foreach (var rec in lastPerVehicle)
                    {
                        // The cache must be filled before SelectedVehicle is set, because setting
                        // it runs the handler that looks the vehicle up here.
                        _lastChangePerVehicle[rec.VehicleId!.Value] = rec;
                    }

                    // Across all vehicles, the one with the newest record; for example, vehicles A
                    // (last change in March) and B (last change in May) yield B.
                    lastVehicleId = lastPerVehicle
                        .OrderByDescending(r => r.CreatedAt)
                        .FirstOrDefault()
                        ?.VehicleId;
                }

                // Pick the vehicle with the most recent oil change; fall back to the
                // most-recently-updated vehicle.
                var target = lastVehicleId.HasValue
                    ? vehicles.FirstOrDefault(v => v.Id == lastVehicleId.Value) ?? vehicles.FirstOrDefault()
                    : vehicles.FirstOrDefault();

                if (target != null)
                {
                    // Setting the vehicle fires the form's PropertyChanged, which fills the
                    // last-change card from `_lastChangePerVehicle`.
                    OilChangeForm.SelectedVehicle = target;
                }
            }
            catch (Exception ex)
            {
                // Form just shows empty content if the DB read failed; the cashier
                // can still type by hand.
                try
                {
                    // Failures are appended to a log file next to the executable; the form stays
                    // empty but editable.
                    var diagPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "oilchange_dialog.log");
                    System.IO.File.AppendAllText(diagPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] LoadOilChangeDataForCustomer failed cust={customerId}: {ex}\n");
                }
                catch { /* swallow — diagnostic must not throw */ }
            }
        }

        //══════════════════════════════════════════════════════════════
        // Drafts
        //══════════════════════════════════════════════════════════════

        private ScreenDraft BuildDraft()
        {
            // Snapshot of every invoice into a ScreenDraft; the active number falls back to 1 when
            // no invoice is selected.
            var draft = new ScreenDraft
            {
                ActiveNumber = SelectedInvoice?.InvoiceNumber ?? 1,
                SavedAt = DateTime.Now
            };

            foreach (var invoice in Invoices)
            {
                // For the selected invoice the live `_discountAmount` is stored; other invoices
                // use the value saved on them by SwitchInvoice.
                var document = new DraftDocument
                {
                    Number = invoice.InvoiceNumber,
                    DiscountAmount = invoice == SelectedInvoice ? _discountAmount : invoice.DiscountAmount,
                    CustomerId = invoice.CustomerId,
                    CustomerName = invoice.CustomerName,
                    CustomerPhone = invoice.CustomerPhone
                };

                int selectedLine = -1;
                // The current invoice's selection comes from SelectedItem; other invoices use
                // their stored index when it is in range.
                SaleItem? selected = invoice == SelectedInvoice
                    ? SelectedItem
                    : invoice.SelectedItemIndex >= 0 && invoice.SelectedItemIndex < invoice.Items.Count
                        ? invoice.Items[invoice.SelectedItemIndex]
                        : null;

                // الكروت لا تُحفظ في المسودة
                foreach (var item in invoice.Items)
                {
                    // Card lines hold live reservations and are not drafted, so row indexes count
                    // goods lines only; for example, [card, A, B] with B selected stores index 1,
                    // and the restored [A, B] selects B.
                    if (item.IsCard) continue;

                    var line = new DraftLine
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
                    };
                    if (item == selected)
                        selectedLine = document.Lines.Count;
                    document.Lines.Add(line);
                }

                if (selectedLine >= 0)
                    document.SetContext(SelectedRowKey, selectedLine.ToString());

                draft.Documents.Add(document);
            }

            return draft;
        }

        /// <summary>
        /// Debounced write through DraftStore; when no invoice has content the stored draft is
        /// removed instead, and any error is swallowed.
        /// </summary>
        private void ScheduleDraftSave()
        {
            if (_isRestoringDraft) return;
            try
            {
                var draft = BuildDraft();
                if (draft.HasContent())
                    DraftStore.ScheduleSave(DraftKey, draft);
                else
                    DraftStore.Clear(DraftKey);
            }
            catch
            {
                // المسودة أفضل جهد
            }
        }

        /// <summary>
        /// Same content as ScheduleDraftSave but written at once; registered as this screen's flush
        /// action in the constructor.
        /// </summary>
        private void SaveDraftNow()
        {
            if (_isRestoringDraft) return;
            try
            {
                var draft = BuildDraft();
                if (draft.HasContent())
                    DraftStore.SaveNow(DraftKey, draft);
                else
                    DraftStore.Clear(DraftKey);
            }
            catch
            {
                // المسودة أفضل جهد
            }
        }

        /// <summary>
        /// Only version-1 drafts with content are restored; any exception leaves the flag cleared
        /// and returns false, so the constructor falls back to a new invoice.
        /// </summary>
        private bool RestoreDraft()
        {
            try
            {
                var draft = DraftStore.Load<ScreenDraft>(DraftKey);
                if (draft == null || draft.Version != 1 || !draft.HasContent())
                    return false;

                // Suppresses draft saves and row capture while invoices are rebuilt, so the draft
                // being read is not overwritten.
                _isRestoringDraft = true;

                foreach (var document in draft.Documents)
                {
                    // Documents without lines are skipped, so invoices that held only cards do not
                    // come back.
                    if (document?.Lines == null || document.Lines.Count == 0)
                        continue;

                    var invoice = new InvoiceViewModel(document.Number)
                    {
                        CustomerId = document.CustomerId,
                        CustomerName = document.CustomerName,
                        CustomerPhone = document.CustomerPhone,
                        DiscountAmount = document.DiscountAmount
                    };

                    foreach (var line in document.Lines)
                    {
                        // Lines come back without their packaging lists;
                        // CartLineRule.NeedsPackagings lets later operations fetch them on demand.
                        invoice.Items.Add(new SaleItem
                        {
                            ProductId = line.ProductId,
                            ProductBarcode = line.Barcode,
                            ProductName = line.Name,
                            Quantity = line.Quantity,
                            Price = line.Price,
                            PurchasePrice = line.PurchasePrice,
                            PackagingId = line.PackagingId,
                            PackagingName = line.PackagingName,
                            PackagingUnits = line.PackagingUnits <= 0 ? 1 : line.PackagingUnits,
                            StockQuantity = line.StockQuantity,
                            CreatedAt = DateTime.Now
                        });
                    }

                    // A stored row index is applied only when it fits the rebuilt line list;
                    // otherwise the invoice keeps no selected row.
                    if (int.TryParse(document.GetContext(SelectedRowKey), out int row)
                        && row >= 0 && row < invoice.Items.Count)
                        invoice.SelectedItemIndex = row;

                    // Handlers are attached before the invoice joins Invoices, so its lines
                    // already update totals and validate from the start.
                    SubscribeToInvoiceChanges(invoice);
                    Invoices.Add(invoice);
                    invoice.UpdateCalculatedProperties();
                }

                // Every document was empty: the flag is cleared here too, and false makes the
                // constructor create a fresh invoice.
                if (Invoices.Count == 0)
                {
                    _isRestoringDraft = false;
                    return false;
                }

                // The invoice that was active when saved, or the first restored one if that number
                // is gone.
                var active = Invoices.FirstOrDefault(i => i.InvoiceNumber == draft.ActiveNumber) ?? Invoices[0];
                // Read before SelectedInvoice is set, because a SelectedItem change during the
                // switch would rewrite the stored index.
                int targetRow = active.SelectedItemIndex;

                SelectedInvoice = active;
                active.IsSelected = true;
                // Assigned to the field directly, skipping the setter's profit check; UpdateTotal
                // below caps it against the restored lines.
                _discountAmount = active.DiscountAmount;
                OnPropertyChanged(nameof(DiscountAmount));
                OnPropertyChanged(nameof(SaleItems));

                // Cleared before UpdateTotal so that the recalculation, including any discount
                // cap, is saved back as a draft.
                _isRestoringDraft = false;
                UpdateTotal();
                RestoreSelectedRow(active, targetRow);

                // المخزون تغيّر منذ حُفظت المسودة ⇒ يُقرأ من جديد
                _ = RefreshRestoredStockAsync();
                return true;
            }
            catch
            {
                _isRestoringDraft = false;
                return false;
            }
        }

        /// <summary>
        /// One lookup for all distinct goods barcodes across every invoice, taken under `_dbLock`;
        /// the results are applied on the UI thread, and failures are ignored because the save
        /// checks stock again.
        /// </summary>
        private async Task RefreshRestoredStockAsync()
        {
            try
            {
                var barcodes = Invoices
                    .SelectMany(i => i.Items)
                    .Where(it => !it.IsCard && !string.IsNullOrEmpty(it.ProductBarcode))
                    .Select(it => it.ProductBarcode)
                    .Distinct()
                    .ToList();
                if (barcodes.Count == 0) return;

                Dictionary<string, double> map;
                await _dbLock.WaitAsync();
                try
                {
                    map = await _productService.GetStockByBarcodesAsync(barcodes);
                }
                finally
                {
                    _dbLock.Release();
                }

                if (map == null || map.Count == 0) return;

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    foreach (var item in Invoices.SelectMany(i => i.Items))
                    {
                        // Barcodes missing from the result keep their drafted stock figure.
                        if (item.ProductBarcode != null && map.TryGetValue(item.ProductBarcode, out double stock))
                            item.StockQuantity = stock;
                    }
                });
            }
            catch
            {
                // تحديث المخزون أفضل جهد — الحفظ يتحقق من جديد
            }
        }

        //══════════════════════════════════════════════════════════════
        // Methods
        //══════════════════════════════════════════════════════════════

        /// <summary>
        /// يضيف الصنف الممسوح/المكتوب إلى الفاتورة الحالية — بلا دفع.
        /// </summary>
        private async Task AddProductAsync()
        {
            // A blank search box does nothing.
            if (string.IsNullOrWhiteSpace(SearchBarcode))
                return;

            // The CartOp is held until the method returns, across both the lookup and
            // AddToCartAsync, so a payment started meanwhile waits for the add.
            using var cartOp = BeginCartOp();
            ErrorMessage = string.Empty;
            NoNameMatch = false;
            // The trimmed text is both the barcode resolved and the technical detail shown when
            // nothing matches.
            string originalSearchText = SearchBarcode.Trim();

            // Quick database check for product existence
            await _dbLock.WaitAsync();
            ProductPackaging? scannedPackaging = null;
            int? scannedVariantId = null;
            Product? product;
            try
            {
                // Resolution may match a packaging barcode, a variant barcode or the product's own
                // barcode; a packaging match makes the add use that packaging.
                var match = await _productService.ResolveBarcodeAsync(originalSearchText, false);
                product = match?.Product;
                if (match?.Packaging != null)
                {
                    scannedPackaging = match.Packaging;
                }
                else if (match?.Variant != null && product!.IsGrouped)
                {
                    // Variant matches are counted only for grouped products.
                    scannedVariantId = match.Variant.Id;
                }
            }
            finally
            {
                _dbLock.Release();
            }

            // Per-variant sales counter for grouped products
            if (scannedVariantId != null)
            {
                int vid = scannedVariantId.Value;
                // Runs unawaited so the counter never delays the scan.
                _ = CountVariantSaleAsync(vid);
            }

            if (product == null)
            {
                ErrorMessage = "المنتج غير موجود في المخزون";
                // Set after the message, because the ErrorMessage setter keeps the detail only for
                // this not-found message.
                ErrorDetail = originalSearchText;

                if (_enableSounds)
                    SoundManager.PlayError();
                SelectSearchText();
                return;
            }

            // Check negative stock setting
            if (!_allowNegativeStock && product.Quantity <= 0)
            {
                // Zero or negative stock refuses the scan outright when negative stock is not
                // allowed.
                ErrorMessage = "المخزون غير كافٍ";

                if (_enableSounds)
                    SoundManager.PlayWarning();
                SelectSearchText();
                return;
            }

            // On refusal the search text is selected so the next scan overwrites it.
            if (!await AddToCartAsync(product, scannedPackaging))
            {
                SelectSearchText();
                return;
            }

            // Clearing the box also runs ScheduleNameSearch with empty text, which empties any
            // result list.
            SearchBarcode = string.Empty;

            // 🌟 KEEP FOCUS: Ensure search box remains focused for continuous scanning
            RefocusSearchBox();
        }

        /// <summary>
        /// Bound through a command, so it is async void; every exception inside must be handled by
        /// the called code.
        /// </summary>
        private async void IncreaseQuantity(SaleItem? item)
        {
            if (item == null)
                return;

            using var cartOp = BeginCartOp();

            // Card lines with a denomination take a new reservation; card lines without one fall
            // through to the product lookup below.
            if (item.IsCard)
            {
                if (item.CardDenominationId.HasValue)
                {
                    await IncreaseCardQuantityAsync(item);
                    return;
                }
            }

            await _dbLock.WaitAsync();
            Product? product;
            try
            {
                // The product is re-read so the stock check uses the current stock rather than the
                // figure stored on the line.
                product = await _salesService.GetProductByBarcodeAsync(item.ProductBarcode);
            }
            finally
            {
                _dbLock.Release();
            }
            if (product == null)
                return;

            // This line and its siblings are one purchase: the stock check covers
            // every line of the same product in the invoice.
            var siblings = SiblingsOf(item);
            // Units after the increase; for example, a 6-pack line going from 2 to 3 with a
            // 3-piece sibling line gives 3×6 + 3 = 21 units.
            double newOtherUnits = (item.Quantity + 1) * item.PackagingUnits
                                   + CartLineRule.OtherUnits(siblings, item);
            if (!_allowNegativeStock && !DocumentLineRule.StockCovers(product.Quantity, newOtherUnits))
            {
                RefuseForStock();
                return;
            }

            // Siblings take the fresh stock figure before the quantity changes, so the validation
            // triggered by Quantity uses it.
            foreach (var line in siblings)
                line.StockQuantity = product.Quantity;
            item.Quantity += 1;
            if (_enableSounds)
                SoundManager.PlayIncrease();
        }

        /// <summary>
        /// Reserves one more card of the line's denomination and attaches it to the line.
        /// A reservation that could not be attached is released again.
        /// </summary>
        private async Task IncreaseCardQuantityAsync(SaleItem item)
        {
            if (!item.CardDenominationId.HasValue)
                return;

            // Held across the whole reserve-and-attach, so a concurrent removal or decrease of
            // card lines cannot interleave with it.
            await _cardLineLock.WaitAsync();
            long reservedId = 0;
            bool attached = false;
            try
            {
                try
                {
                    // Releases that failed earlier are retried before a new card is taken.
                    await RetryPendingCardReleasesAsync();

                    int? userId = App.CurrentUser?.Id;
                    CardReservationResult reservation;
                    // The service call itself is serialised separately from the line lock.
                    await _cardServiceLock.WaitAsync();
                    try
                    {
                        reservation = await _cardService.ReserveCardAsync(item.CardDenominationId.Value, userId);
                    }
                    finally
                    {
                        _cardServiceLock.Release();
                    }

                    if (!reservation.Success)
                    {
                        ErrorMessage = reservation.Message;
                        if (_enableSounds)
                            SoundManager.PlayWarning();
                        return;
                    }

                    reservedId = reservation.CardId;

                    // السطر حُذف أثناء الحجز ⇒ الكرت يعود متاحاً
                    if (!SaleItems.Contains(item))
                    {
                        attached = true;
                        await ReleaseCardAsync(reservation.CardId, "IncreaseCard-orphan");
                        return;
                    }

                    // The PIN list is kept parallel to the id list, index for index, which
                    // DecreaseCardQuantityLockedAsync relies on.
                    item.CardIdsList.Add(reservation.CardId);
                    item.CardPINsList.Add(reservation.CardPin ?? "");
                    attached = true;
                    // A card line's quantity is always the number of cards attached to it.
                    item.Quantity = item.CardIdsList.Count;
                    if (_enableSounds)
                        SoundManager.PlayIncrease();
                }
                catch (Exception)
                {
                    ErrorMessage = "تعذّر حجز كرتٍ إضافي — أعد المحاولة بعد لحظة";
                    if (_enableSounds)
                        SoundManager.PlayError();
                }
            }
            finally
            {
                // Covers an exception after a successful reservation: a card reserved but never
                // attached goes back to available.
                if (reservedId != 0 && !attached)
                    await ReleaseCardAsync(reservedId, "IncreaseCard-unattached");
                _cardLineLock.Release();
            }
        }

        // ── بطاقات الصنف داخل السلة ──
        // القلم اختصارٌ لبطاقة الصنف الذي في السطر. البطاقة تعدّل الصنف،
        // وسطور الفاتورة تتبعها بعد الحفظ.

        public bool ShowAddProductButton
        {
            get => _showAddProductButton;
            set => SetProperty(ref _showAddProductButton, value);
        }

        public bool ShowEditProductPen
        {
            get => _showEditProductPen;
            set => SetProperty(ref _showEditProductPen, value);
        }

        /// <summary>
        /// Created on first use; OpenNewProductDialog checks the setting and the busy state itself.
        /// </summary>
        public ICommand NewProductCommand => _newProductCommand ??=
            new RelayCommand(OpenNewProductDialog);
        private ICommand? _newProductCommand;

        public ICommand EditLineProductCommand => _editLineProductCommand ??=
            new RelayCommand(async o => await EditLineProductAsync(o as SaleItem));
        private ICommand? _editLineProductCommand;

        /// <summary>الشاشة مشغولةٌ بالدفع أو بنافذة منبثقة.</summary>
        private bool CanOpenProductCard()
            => !_isPaying
               && !System.Windows.Interop.ComponentDispatcher.IsThreadModal;

        /// <summary>
        /// Runs only with the button enabled, no other product card open, no payment running and no
        /// modal window on the thread.
        /// </summary>
        private void OpenNewProductDialog()
        {
            if (!ShowAddProductButton || _productCardBusy || !CanOpenProductCard())
                return;

            _productCardBusy = true;
            try
            {
                new pos_app.Screens.Inventory.Dialogs.ProductDialog
                {
                    Owner = Application.Current.MainWindow
                }.ShowDialog();

                // منتجٌ جديدٌ باسمٍ من بحث الاسم ⇒ يظهر في النتائج مباشرةً
                if (!string.IsNullOrWhiteSpace(SearchBarcode))
                    ScheduleNameSearch(SearchBarcode);
            }
            catch (Exception ex)
            {
                ErrorMessage = "خطأ في فتح نافذة المنتج: " + ex.Message;
            }
            finally
            {
                _productCardBusy = false;
                RefocusSearchBox();
            }
        }

        private async Task EditLineProductAsync(SaleItem? item)
        {
            // Card lines have no product card.
            if (!ShowEditProductPen || item == null || item.IsCard) return;
            if (_productCardBusy || !CanOpenProductCard()) return;

            // الفاتورة التي ينتمي إليها السطر قبل أيّ انتظار
            var invoice = Invoices.FirstOrDefault(i => i.Items.Contains(item));
            if (invoice == null) return;
            // فاتورةٌ دُفعت إلكترونياً ولم تُحفظ بعد ⇒ لا تعديل قبل إعادة الحفظ
            if (invoice.PendingDPayRetry != null)
            {
                ErrorMessage = PaidInvoiceCardMessage;
                if (_enableSounds) SoundManager.PlayWarning();
                return;
            }

            _productCardBusy = true;
            // The CartOp makes a payment wait while the card is open and its changes are applied.
            using var cartOp = BeginCartOp();
            try
            {
                string lineBarcode = item.ProductBarcode;
                // Read first by product id and then by barcode; a missing or inactive product
                // means the line's product is gone.
                var before = await ReadProductCardAsync(lineBarcode, item.ProductId ?? 0);
                if (before == null)
                {
                    ErrorMessage = LineProductGoneMessage;
                    if (_enableSounds) SoundManager.PlayWarning();
                    return;
                }
                // السطر حُذف أو فُتحت نافذةٌ أخرى أثناء القراءة ⇒ لا بطاقة
                if (!invoice.Items.Contains(item) || !CanOpenProductCard())
                    return;

                // Opened on a fresh read of the product, not on the line's data.
                var card = new pos_app.Screens.Inventory.Dialogs.ProductDialog(before.Product)
                {
                    Owner = Application.Current.MainWindow
                };
                bool saved = card.ShowDialog() == true;

                // Read again by id only, because the card may have changed the barcode.
                var after = await ReadProductCardAsync(null, before.Id);
                if (after == null) return;
                // إلغاء دون تغييرٍ لا يفعل شيئاً
                if (!saved && after.Stamp == before.Stamp) return;

                FollowProductCard(invoice, lineBarcode, before, after);
            }
            catch (Exception ex)
            {
                ErrorMessage = "تعذّر فتح بطاقة المنتج: " + ex.Message;
            }
            finally
            {
                _productCardBusy = false;
                RefocusSearchBox();
            }
        }

        /// <summary>
        /// البطاقة حفظت ⇒ يتبعها كلّ سطرٍ للصنف نفسه في الفاتورة التي فُتحت منها.
        /// السعر يتبع البطاقة إلا إن كان السطر قد عُدّل سعره يدوياً.
        /// </summary>
        private void FollowProductCard(
            InvoiceViewModel invoice, string lineBarcode,
            ProductCard before, ProductCard after)
        {
            // Only goods lines carrying the barcode as it was before the edit are followed.
            var lines = invoice.Items
                .Where(i => !i.IsCard && i.ProductBarcode == lineBarcode)
                .ToList();
            if (lines.Count == 0) return;

            // Ordinal comparison, so any change of barcode, including case, counts as renamed.
            bool renamed = !string.Equals(after.Product.Barcode, lineBarcode, StringComparison.Ordinal);

            _followingProductCard = true;
            try
            {
                foreach (var line in lines)
                {
                    // Old and new prices are looked up for the line's own packaging size.
                    decimal oldPrice = before.PriceOf(line.PackagingUnits);
                    decimal newPrice = after.PriceOf(line.PackagingUnits);

                    line.FollowProductCard(after.Product);
                    line.AttachPackagings(after.Packagings);
                    // After a barcode change the line takes the product's current stock figure.
                    if (renamed)
                        line.StockQuantity = after.Product.Quantity;

                    // السعر: يتبع البطاقة إلا إن سبقه البائع بتعديلٍ في الشاشة
                    if (newPrice != oldPrice && line.Price == oldPrice)
                        line.Price = newPrice;
                }
            }
            finally
            {
                _followingProductCard = false;
            }

            // Shares, invoice figures and totals are refreshed once after all lines change, with
            // the follow flag already cleared.
            RefreshLineShares(invoice);
            invoice.UpdateCalculatedProperties();
            UpdateTotal();
        }

        /// <summary>
        /// تقرأ بطاقة الصنف في نطاق خدماتٍ مستقلّ حين يتوفّر، وإلا تحت قفل القاعدة.
        /// </summary>
        private async Task<ProductCard?> ReadProductCardAsync(string? barcode, int productId)
        {
            // With a service provider, the read runs on the thread pool in its own scope; without
            // one it falls back to the screen's service under `_dbLock`.
            var provider = App.ServiceProvider;
            if (provider != null)
                return await Task.Run(async () =>
                {
                    using var scope = provider.CreateScope();
                    var products = scope.ServiceProvider.GetRequiredService<IProductService>();
                    return await LoadProductCardAsync(products, productId, barcode);
                });

            await _dbLock.WaitAsync();
            try
            {
                return await LoadProductCardAsync(_productService, productId, barcode);
            }
            finally
            {
                _dbLock.Release();
            }
        }

        private static async Task<ProductCard?> LoadProductCardAsync(
            IProductService products, int productId, string? barcode)
        {
            // An inactive product found by id counts as not found, and the read then falls back to
            // the barcode.
            Product? product = null;
            if (productId > 0)
            {
                product = await products.GetProductByIdAsync(productId);
                if (product != null && !product.IsActive) product = null;
            }
            // التعديل قد غيّر الباركود ⇒ يُقرأ بالباركود
            if (product == null && !string.IsNullOrWhiteSpace(barcode))
                product = await products.GetProductByBarcodeAsync(barcode);
            if (product == null) return null;

            var packs = await products.GetProductPackagingsAsync(
                product.Id, PackagingAudience.Sales);
            // Packaging prices are normalised the same way as in the cart, so PriceOf matches what
            // the lines would show.
            CartLineRule.NormalizePrices(packs, product);
            return new ProductCard(product, packs);
        }

        /// <summary>
        /// لقطة بطاقة الصنف مع بصمة نصّية — المقارنة نصّية لا مرجعية.
        /// </summary>
        private sealed class ProductCard
        {
            /// <summary>
            /// Piece price, kept for packaging sizes that have no list entry.
            /// </summary>
            private readonly decimal _piecePrice;

            public ProductCard(Product product, List<ProductPackaging> packagings)
            {
                Product = product;
                Packagings = packagings;
                Id = product.Id;
                _piecePrice = product.SalePrice;
                // The stamp joins the name, barcode, purchase and sale prices, and each packaging
                // as units:price, with a control character as separator; equal stamps mean nothing
                // relevant to the cart changed.
                Stamp = string.Join("\u001F",
                    product.Name, product.Barcode, Num(product.PurchasePrice), Num(product.SalePrice),
                    string.Join(",", packagings.Select(p => $"{p.UnitsCount}:{Num(p.SalePrice)}")));
            }

            public Product Product { get; }
            public List<ProductPackaging> Packagings { get; }
            public int Id { get; }
            public string Stamp { get; }

            /// <summary>
            /// An exact packaging match gives its price; 0 or 1 unit gives the piece price; any
            /// other size is priced in proportion to the piece price through PackagingListRule.
            /// </summary>
            public decimal PriceOf(int units)
            {
                var hit = Packagings.FirstOrDefault(p => p.UnitsCount == units);
                if (hit != null) return hit.SalePrice;
                return units <= 1
                    ? _piecePrice
                    : PackagingListRule.Proportional(_piecePrice, units);
            }

            /// <summary>
            /// Invariant format with up to three decimals, so 12.50 and 12.5 stamp alike and the
            /// culture cannot change the stamp.
            /// </summary>
            private static string Num(decimal value) =>
                value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        private async void DecreaseQuantity(SaleItem? item)
        {
            if (item == null)
                return;

            // ───────── CARD BRANCH ─────────
            // For cards: release the last reserved card; when only one card
            // remains, release it and remove the line.
            if (item.IsCard && item.CardIdsList.Count > 0)
            {
                // Card lines with reserved ids go through the locked card path.
                await DecreaseCardQuantityAsync(item);
                return;
            }

            // ───────── NON-CARD BRANCH ─────────
            if (item.Quantity > 1)
            {
                // Goods lines above 1 lose one unit, so a typed 1.5 becomes 0.5; a line at exactly
                // 1 or below is removed instead.
                item.Quantity -= 1;
                if (_enableSounds)
                    SoundManager.PlayDecrease();
            }
            else
            {
                // Legacy card line without the id list: release its single card.
                if (item.IsCard && item.CardId.HasValue)
                {
                    // A card line without an id list releases its single legacy card before
                    // removal.
                    await ReleaseCardAsync(item.CardId.Value, "DecreaseQuantity");
                }

                // Removal fires CollectionChanged, which recomputes totals and search
                // availability.
                SaleItems.Remove(item);
                if (_enableSounds)
                    SoundManager.PlayDelete();
                if (SaleItems.Count > 0)
                    SelectedItem = SaleItems[^1];

                // Deleting the last line closes the invoice through DeleteInvoiceCoreAsync.
                await AutoDeleteInvoiceIfEmptyAsync();

                RefocusSearchBox();
            }
        }

        /// <summary>
        /// Decrease quantity for a card SaleItem. Releases one reserved card;
        /// if this was the last one, removes the SaleItem.
        /// </summary>
        private async Task DecreaseCardQuantityAsync(SaleItem item)
        {
            // حجز/تحرير الكروت: بابٌ واحدٌ على صفٍّ واحد
            await _cardLineLock.WaitAsync();
            bool removed = false;
            try
            {
                // The core runs under `_cardLineLock`; it reports whether the line was removed.
                removed = await DecreaseCardQuantityLockedAsync(item);
            }
            finally
            {
                _cardLineLock.Release();
            }

            // Invoice deletion runs after the lock is released, because DeleteInvoiceCoreAsync may
            // take `_cardLineLock` itself and SemaphoreSlim is not re-entrant.
            if (removed)
            {
                await AutoDeleteInvoiceIfEmptyAsync();
                RefocusSearchBox();
            }
        }

        /// <summary>نواة خفض الكمية — تُستدعى بعد حجز <see cref="_cardLineLock"/> فقط.</summary>
        private async Task<bool> DecreaseCardQuantityLockedAsync(SaleItem item)
        {
            // The line may have been removed while this call waited for the lock.
            if (!SaleItems.Contains(item)) return false; // السطر حُذف أثناء الانتظار

            // Release the most recently reserved card from this line's array
            // (and its PIN). If the array is empty (legacy state), fall back to the
            // single CardId path.
            if (item.CardIdsList.Count > 1)
            {
                // The newest card is released first, and it is taken off the line even if the
                // release failed, since a failed release is queued for retry.
                long lastCardId = item.CardIdsList[^1];
                await ReleaseCardAsync(lastCardId, "DecreaseCard");
                // The PIN at the same index is removed along with the id, keeping both lists
                // aligned.
                int lastIdx = item.CardIdsList.LastIndexOf(lastCardId);
                if (lastIdx >= 0)
                {
                    item.CardIdsList.RemoveAt(lastIdx);
                    if (lastIdx < item.CardPINsList.Count)
                        item.CardPINsList.RemoveAt(lastIdx);
                }
                item.Quantity = item.CardIdsList.Count;
                // Sync legacy CardId/CardPIN to first remaining
                if (item.CardIdsList.Count > 0)
                {
                    // The legacy single-card fields mirror the first card still on the line.
                    item.CardId = item.CardIdsList[0];
                    item.CardPIN = item.CardPINsList.Count > 0 ? item.CardPINsList[0] : "";
                }
                else
                {
                    item.CardId = null;
                    item.CardPIN = null;
                }

                if (_enableSounds)
                    SoundManager.PlayDecrease();
            }
            else if (item.CardIdsList.Count == 1)
            {
                // Last reserved card — release it and remove the line entirely.
                var distinct = new HashSet<long>();
                // The set ensures a legacy CardId equal to the listed id is released only once.
                distinct.Add(item.CardIdsList[0]);
                if (item.CardId.HasValue) distinct.Add(item.CardId.Value);
                foreach (var cid in distinct)
                    await ReleaseCardAsync(cid, "DecreaseCard");
                item.CardIdsList.Clear();
                item.CardPINsList.Clear();
                item.CardId = null;
                item.CardPIN = null;
                SaleItems.Remove(item);
                if (_enableSounds)
                    SoundManager.PlayDelete();
                if (SaleItems.Count > 0)
                    SelectedItem = SaleItems[^1];

                return true;
            }
            else if (item.CardId.HasValue)
            {
                // Legacy state with no array — fall back to single ID release
                await ReleaseCardAsync(item.CardId.Value, "DecreaseCard-legacy");
                item.CardId = null;
                item.CardPIN = null;
                SaleItems.Remove(item);
                if (_enableSounds)
                    SoundManager.PlayDelete();
                if (SaleItems.Count > 0)
                    SelectedItem = SaleItems[^1];

                return true;
            }

            return false;
        }

        private async void RemoveSelectedItem()
        {
            // The item is captured up front, since selection may change while releases are
            // awaited.
            var item = SelectedItem;
            if (item == null)
                return;

            // Only card lines take the card-line lock; goods lines are removed without it.
            bool lockedCardLine = item.IsCard;
            if (lockedCardLine)
                await _cardLineLock.WaitAsync();
            try
            {
                // If the SaleItem represents a card sale, release EVERY reserved card in
                // the array (multi-card quantity lines hold N cards) plus the legacy CardId.
                if (item.IsCard)
                {
                    // Snapshot — ReleaseCardAsync yields, and a mutation during
                    // that yield throws "Collection was modified".
                    foreach (var cid in item.CardIdsList.ToList())
                        await ReleaseCardAsync(cid, "RemoveSelectedItem");
                    // A legacy CardId that is not in the id list is a separate reservation and is
                    // released too.
                    if (item.CardId.HasValue && !item.CardIdsList.Contains(item.CardId.Value))
                        await ReleaseCardAsync(item.CardId.Value, "RemoveSelectedItem");
                }

                // Removed while still under the lock, so a concurrent increase sees the line as
                // gone and releases its own new card.
                SaleItems.Remove(item);
            }
            finally
            {
                if (lockedCardLine)
                    _cardLineLock.Release();
            }
            if (_enableSounds)
                SoundManager.PlayDelete();
            // Selection moves to the last remaining line.
            if (SaleItems.Count > 0)
                SelectedItem = SaleItems[^1];

            await AutoDeleteInvoiceIfEmptyAsync();

            // 🌟 KEEP FOCUS: Ensure search box remains focused after item removal
            RefocusSearchBox();
        }

        /// <summary>
        /// Release a previously reserved card back to Available (best-effort).
        /// A failed release is remembered and retried later.
        /// </summary>
        private async Task ReleaseCardAsync(long cardId, string where)
        {
            // A successful cancel clears any queued retry for the card; a failure or an exception
            // queues it, so every card taken off a line is either released or retried later.
            try
            {
                await _cardServiceLock.WaitAsync();
                (bool Success, string Message) result;
                try
                {
                    // Cancels the reservation under this process's CardReservationOwner.Token,
                    // with the service call serialised by `_cardServiceLock`.
                    result = await _cardService.CancelCardReservationAsync(cardId, CardReservationOwner.Token);
                }
                finally
                {
                    _cardServiceLock.Release();
                }

                if (result.Success)
                {
                    _pendingCardReleases.Remove(cardId);
                    return;
                }
                _pendingCardReleases.Add(cardId);
            }
            catch (Exception)
            {
                _pendingCardReleases.Add(cardId);
            }
        }

        private async Task RetryPendingCardReleasesAsync()
        {
            if (_pendingCardReleases.Count == 0) return;
            // Iterates over a copy, because ReleaseCardAsync adds to and removes from the set.
            foreach (var cardId in _pendingCardReleases.ToList())
                await ReleaseCardAsync(cardId, "Retry");
        }

        private async Task AutoDeleteInvoiceIfEmptyAsync()
        {
            // Only the selected invoice is checked, since the removals that call this act on the
            // current cart.
            var invoice = SelectedInvoice;
            if (invoice == null || invoice.Items.Count > 0) return;
            await DeleteInvoiceCoreAsync(invoice);
        }

        private void UpdateTotal()
        {
            // Recomputed from the current lines; the discount is then re-capped against profit,
            // and the draft is saved.
            TotalBeforeDiscount = _salesService.CalculateTotal(SaleItems);
            // الربح قد ينقص بعد تغيّر السلة ⇒ الخصم الموروث يُخفَّض معه، والخفض يُعرَض.
            if (_discountAmount > 0)
            {
                // Cap is the lower of total and non-negative goods profit. For example, a discount
                // of 20 after profit drops to 8 becomes 8; a negative profit cancels the discount
                // entirely.
                decimal availableProfit = Math.Min(
                    _totalBeforeDiscount,
                    Math.Max(0, SaleLineMath.GoodsProfit(SaleItems)));
                if (_discountAmount > availableProfit)
                {
                    _discountAmount = availableProfit;
                    if (SelectedInvoice != null)
                        SelectedInvoice.DiscountAmount = availableProfit;
                    OnPropertyChanged(nameof(DiscountAmount));
                    // The message is shown only while lines remain, so emptying an invoice does
                    // not warn about its discount.
                    if (SaleItems.Count > 0)
                    {
                        ErrorMessage = availableProfit > 0
                            ? $"خُفِّض الخصم إلى {availableProfit:N2} — لا يتجاوز ربح {DiscountBasisName}"
                            : $"أُلغي الخصم — لا ربح في {DiscountBasisName} يتّسع له";
                    }
                }
            }

            TotalAmount = _totalBeforeDiscount - _discountAmount;
            HasItems = SaleItems.Any();
            ScheduleDraftSave();
        }

        //══════════════════════════════════════════════════════════════
        // 🌟 MAIN PAYMENT PROCESSOR (dialog outside DB lock)
        //══════════════════════════════════════════════════════════════

        private async void ProcessPayment()
        {
            // Re-entry guard; the flag and requery disable the payment button until the finally
            // block.
            if (_isPaying) return;
            _isPaying = true;
            CommandManager.InvalidateRequerySuggested();
            try
            {
                // Cart mutations still in flight would change the cart after the
                // snapshot; wait up to 1.5s for them to finish.
                for (int waited = 0; waited < 30 && Volatile.Read(ref _pendingCartOps) > 0; waited++)
                    await Task.Delay(50);
                // Still busy after 30 waits of 50 ms, about 1.5 s: the payment is refused rather
                // than snapshotting a cart that is still changing.
                if (Volatile.Read(ref _pendingCartOps) > 0)
                {
                    ErrorMessage = "جارٍ إضافة صنفٍ إلى الفاتورة — انتظر لحظة ثم اضغط الدفع";
                    if (_enableSounds)
                        SoundManager.PlayWarning();
                    return;
                }

                // Captured so that the save, customer link and reconciliation apply to the invoice
                // that was paid even if the cashier switches during the dialog.
                var invoiceAtPay = SelectedInvoice;
                if (invoiceAtPay == null) return;

                // دفعٌ إلكترونيّ سابقٌ لم يُحفظ ⇒ يُعاد حفظه بالعملية نفسها بدل دفعٍ جديد
                if (await TryRetryStuckDPayAsync(invoiceAtPay))
                {
                    // An invoice with a parked electronic payment only re-saves that payment; no
                    // new dialog or charge follows.
                    RefocusSearchBox();
                    return;
                }

                if (invoiceAtPay.Items.Count == 0) return;

                // Recomputing first applies any discount cap before the amounts are snapshotted.
                UpdateTotal();

                // لقطة السلة قبل نافذة الدفع: هي ما يُحفظ ويُدفع
                var soldLines = invoiceAtPay.Items.ToList();
                // Sold lines are the cart's own objects; paid lines come from CloneForSave and are
                // what is charged and saved. The reconciler compares the two after the save to
                // find lines that changed in between.
                var paidLines = soldLines.Select(l => l.CloneForSave()).ToList();
                // Discount and total are frozen with the lines, so the dialog and the save use the
                // same figures.
                decimal paidDiscount = _discountAmount;
                decimal paidTotal = TotalAmount;

                var cartLines = paidLines
                    .Where(l => !l.IsCard)
                    .Select(l => (l.ProductBarcode, l.ProductId ?? 0, l.ProductName))
                    .ToList();
                // Product check of the snapshot, run on the thread pool; the same delegate is
                // given to the dialog for its own checks.
                Func<Task<string>> cartPreflight = () => Task.Run(() =>
                    LiveProductResolver.CheckCartAsync(cartLines, "الفاتورة"));

                // Prices are checked locally first; the live product check runs only when all
                // prices pass, and a failure of that check does not block the dialog.
                string? badPrice = DocumentLineRule.FirstBadPrice(
                    paidLines.Select(l => (l.ProductName, l.Price)), false);
                try
                {
                    if (badPrice == null)
                        badPrice = await cartPreflight();
                }
                catch
                {
                    // تعذّر الفحص المسبق لا يمنع فتح نافذة الدفع
                }
                if (badPrice != null)
                {
                    ErrorMessage = badPrice;
                    if (_enableSounds)
                        SoundManager.PlayWarning();
                    RefocusSearchBox();
                    return;
                }

                // The dialog can stay open for minutes, so it runs without _dbLock.
                // The save carries the snapshot taken above.
                var dialog = new TransactionDialog(TransactionType.Sale)
                {
                    Owner = Application.Current.MainWindow,
                    // Amount comes from the cart, never typed.
                    DPayContext = new Shared.Services.DPay.DPaySaleCoordinator.ChargeContext
                    {
                        Items = paidLines,
                        DiscountAmount = paidDiscount,
                        TotalAmount = paidTotal,
                        CustomerId = invoiceAtPay.CustomerId
                    },
                    CartPreflight = cartPreflight
                };
                // The dialog shows and expects the snapshot total, not a live one.
                dialog.TotalAmountLabel.Text = NumberHelper.FormatInvoiceTotal(paidTotal);
                dialog.SetTotalAmount(paidTotal);
                dialog.PreselectCustomerId = invoiceAtPay.CustomerId;

                bool? result = dialog.ShowDialog();

                if (result != true
                    && !string.IsNullOrEmpty(dialog.PaymentReference))
                {
                    // The dialog closed unconfirmed but holds a payment reference, meaning an
                    // electronic charge happened; that charge is handed to recovery and the
                    // invoice closes.
                    HandleUnconfirmedDPayCharge(dialog, invoiceAtPay, soldLines, paidLines);
                }
                else if (result == true)
                {
                    var selectedCustomer = dialog.SelectedCustomer;
                    // The customer picked in the dialog takes precedence over the invoice's own;
                    // the electronic extras are passed only when a payment reference exists.
                    await SaveSaleAsync(
                        dialog.SelectedPaymentMethod,
                        selectedCustomer?.Id ?? invoiceAtPay.CustomerId,
                        dialog.SelectedService?.Id,
                        dialog.CustomerNotes,
                        dialog.CashAmount,
                        dialog.CreditAmount,
                        dialog.ServiceAmount,
                        dialog.PaymentReference,
                        dialog.DPayChargedAmount,
                        dialog.DPayCustomerPhone,
                        dialog.DPaySessionId,
                        invoiceAtPay,
                        soldLines,
                        paidLines,
                        paidDiscount,
                        string.IsNullOrEmpty(dialog.PaymentReference) ? null : new DPayChargeExtra
                        {
                            Gateway = dialog.DPayGateway,
                            GatewayAmount = dialog.DPayGatewayAmount,
                            PaidAtLocal = dialog.DPayPaidAtLocal
                        });

                    // Guard: the invoice may have been removed meanwhile.
                    if (selectedCustomer != null && selectedCustomer.Id > 0
                        && invoiceAtPay != null && Invoices.Contains(invoiceAtPay))
                    {
                        // Payment-screen selection links the invoice that was paid.
                        invoiceAtPay.CustomerId = selectedCustomer.Id;
                        // Linked after the save and only if the invoice still exists, so a closed
                        // invoice is never edited.
                        invoiceAtPay.CustomerName = selectedCustomer.Name;
                        invoiceAtPay.CustomerPhone = selectedCustomer.Phone;
                    }
                }

                RefocusSearchBox();
            }
            catch (Exception ex)
            {
                ErrorMessage = "خطأ في فتح نافذة الدفع: " + ex.Message;
                RefocusSearchBox();
            }
            finally
            {
                // Runs on every exit path, including the early returns, so payment is never left
                // blocked.
                _isPaying = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private async Task SaveSaleAsync(
            string paymentMethod,
            int? customerId,
            int? serviceId,
            string notes,
            decimal cashAmount,
            decimal creditAmount,
            decimal serviceAmount,
            string? paymentReference,
            decimal dpayChargedAmount,
            string? dpayCustomerPhone,
            long? dpaySessionId,
            InvoiceViewModel? invoiceAtPay,
            List<SaleItem> soldLines,
            List<SaleItem> paidLines,
            decimal discount,
            DPayChargeExtra? dpayExtra)
        {
            // The whole save, including card retries and the service or coordinator call, holds
            // `_dbLock`.
            await _dbLock.WaitAsync();
            try
            {
                // كروتٌ تعذّر فكّ حجزها سابقاً — تُعاد المحاولة قبل الحفظ
                await RetryPendingCardReleasesAsync();

                var itemsCopy = paidLines;

                OilChangeInvoicePayload? oilPayload = null;
                // A payment reference selects the electronic path through DPaySaleCoordinator;
                // otherwise the sale goes straight to CreateSaleAsync.
                if (!string.IsNullOrWhiteSpace(paymentReference))
                {
                    // The request's total is cash + credit + service; for example, 50 + 30 + 0
                    // gives 80. The same request is kept for a retry if the save fails fatally.
                    var dpayReq = new Shared.Services.DPay.DPaySaleCoordinator.SaveRequest
                    {
                        PaymentReference = paymentReference!,
                        DPaySessionId = dpaySessionId,
                        CustomerPhone = dpayCustomerPhone,
                        Gateway = dpayExtra?.Gateway,
                        Items = itemsCopy,
                        PaymentMethod = paymentMethod,
                        CustomerId = customerId,
                        ServiceId = serviceId,
                        Notes = notes,
                        DiscountAmount = discount,
                        CashAmount = cashAmount,
                        CreditAmount = creditAmount,
                        ServiceAmount = serviceAmount,
                        TotalAmount = cashAmount + creditAmount + serviceAmount,
                        ChargedAmount = dpayChargedAmount,
                        GatewayAmount = dpayExtra?.GatewayAmount,
                        PaidAtLocal = dpayExtra?.PaidAtLocal,
                        UserId = App.CurrentUser?.Id ?? 0,
                        OilChange = oilPayload
                    };
                    // CommitAsync runs on the thread pool; its outcome is interpreted on return by
                    // HandleDPayCoordResultAsync.
                    var coordResult = await Task.Run(() => DPaySaleCoordinator.CommitAsync(dpayReq));
                    await HandleDPayCoordResultAsync(coordResult, invoiceAtPay, soldLines, paidLines, dpayReq);
                }
                else
                {
                    var result = await Task.Run(() => _salesService.CreateSaleAsync(
                        itemsCopy,
                        paymentMethod,
                        customerId,
                        serviceId,
                        notes,
                        discount,
                        cashAmount,
                        creditAmount,
                        serviceAmount,
                        oilPayload,
                        paymentReference,
                        false));
                    if (result.Success)
                    {
                        // Paid lines leave the invoice; the returned message, if any, describes
                        // lines that were added or changed during the save.
                        string? stateAlert = CompleteInvoiceAfterSale(invoiceAtPay, soldLines, paidLines);

                        // 🌟 RESTORE BUTTON STATES
                        CommandManager.InvalidateRequerySuggested();

                        if (_enableSounds)
                            SoundManager.PlaySuccess();

                        // طباعة الكروت المبيعة
                        if (result.SoldCards.Any())
                            CardPrintDialog.AutoPrintCards(result.SoldCards, result.Sale?.InvoiceNumber);

                        OilChangeForm.Reset();

                        // طباعة فاتورة المبيعات التلقائية بعد إتمام الدفع — من المعرّف
                        AutoPrintAfterSale(result.Sale?.Id ?? 0);

                        ErrorMessage = stateAlert ?? string.Empty;
                        // The done bar shows the sum of the three payment parts as the sold total.
                        ShowDone(result.Sale?.Id ?? 0, paymentMethod, cashAmount + creditAmount + serviceAmount, electronic: false);
                    }
                    else
                    {
                        if (_enableSounds)
                            SoundManager.PlayError();

                        // A failed save leaves the invoice as it was, with the service's message.
                        ErrorMessage = result.Message;
                    }
                }
            }
            catch (Exception ex)
            {
                if (_enableSounds)
                    SoundManager.PlayError();

                // The invoice stays on screen after an exception, so the cashier can pay again.
                ErrorMessage = "خطأ في حفظ البيع: " + ex.Message;
            }
            finally
            {
                _dbLock.Release();
            }
        }

        /// <summary>
        /// ترجمة نتيجة حفظ الدفع الإلكتروني:
        /// Saved: البيع محفوظ؛
        /// QueuedForRecovery/NeedsAttention: الدفعة في سجلّ الطوارئ ويُستكمل حفظها لاحقاً؛
        /// FatalEnqueueFailed: لا حفظ ولا سجلّ — الفاتورة تبقى على الشاشة لإعادة الحفظ.
        /// </summary>
        private async Task HandleDPayCoordResultAsync(
            Shared.Services.DPay.DPaySaleCoordinator.Result coordResult,
            InvoiceViewModel? invoiceAtPay,
            List<SaleItem> soldItems,
            List<SaleItem> paidItems,
            Shared.Services.DPay.DPaySaleCoordinator.SaveRequest request)
        {
            // Recorded first so TryRetryStuckDPayAsync can tell that the save reached a result; an
            // exception before this point leaves it null.
            _lastDPayStatus = coordResult.Status;
            switch (coordResult.Status)
            {
                // Saved: the same completion as a normal sale, plus a success dialog showing the
                // charged amount and reference.
                case Shared.Services.DPay.DPaySaleCoordinator.SaveStatus.Saved:
                    string? stateAlert = CompleteInvoiceAfterSale(invoiceAtPay, soldItems, paidItems);
                    CommandManager.InvalidateRequerySuggested();
                    if (_enableSounds)
                        SoundManager.PlaySuccess();
                    // طباعة الكروت المبيعة — إن وُجدت في هذا البيع
                    if (coordResult.SoldCards.Any())
                        CardPrintDialog.AutoPrintCards(coordResult.SoldCards, coordResult.SavedSale?.InvoiceNumber);
                    OilChangeForm.Reset();
                    // طباعة فاتورة المبيعات التلقائية — من المعرّف
                    AutoPrintAfterSale(coordResult.SavedSale?.Id ?? 0);
                    ErrorMessage = stateAlert ?? string.Empty;
                    var paidElec = coordResult.Amount;
                    var piDPaySuccess = coordResult.PaymentReference;
                    ShowDone(coordResult.SavedSale?.Id ?? 0, request.PaymentMethod,
                        request.CashAmount + request.CreditAmount + request.ServiceAmount,
                        electronic: true);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // دليل نجاحٍ مع رقم العملية والمبلغ
                        if (DialogHelper.SelfTestSilence) return;

                        new Shared.Dialogs.DPay.DPaySuccessDialog(paidElec, piDPaySuccess)
                        {
                            Owner = Application.Current.MainWindow
                        }.ShowDialog();
                    });
                    break;
                // Queued or needs attention: the payment sits in the recovery log, so the invoice
                // closes as if saved; only the attention case plays a warning.
                case Shared.Services.DPay.DPaySaleCoordinator.SaveStatus.QueuedForRecovery:
                case Shared.Services.DPay.DPaySaleCoordinator.SaveStatus.NeedsAttention:
                    bool attention = coordResult.Status ==
                        Shared.Services.DPay.DPaySaleCoordinator.SaveStatus.NeedsAttention;
                    OilChangeForm.Reset();
                    // الدفعة محفوظة في سجلّ الطوارئ ⇒ الفاتورة تُغلق كما لو حُفظت
                    ErrorMessage = CompleteInvoiceAfterSale(invoiceAtPay, soldItems, paidItems) ?? string.Empty;
                    if (attention && _enableSounds)
                        SoundManager.PlayWarning();
                    var paidElec2 = coordResult.Amount;
                    var piDPayRecovery = coordResult.PaymentReference;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (DialogHelper.SelfTestSilence) return;

                        new Shared.Dialogs.DPay.DPayQueuedDialog(
                            paidElec2, piDPayRecovery, coordResult.FailureMessage, attention)
                        {
                            Owner = Application.Current.MainWindow
                        }.ShowDialog();
                    });
                    break;
                // Nothing was saved or logged: the request and both line snapshots are parked on
                // the invoice, which keeps it on screen, blocks its deletion and product-card
                // edits, and turns the next payment into a retry.
                case Shared.Services.DPay.DPaySaleCoordinator.SaveStatus.FatalEnqueueFailed:
                default:
                    if (_enableSounds)
                        SoundManager.PlayError();
                    // الدفعة حقيقةٌ — الفاتورة تبقى على الشاشة لإعادة حفظها بالعملية نفسها
                    if (invoiceAtPay != null && Invoices.Contains(invoiceAtPay))
                        invoiceAtPay.PendingDPayRetry = new StuckDPayPayment(request, soldItems, paidItems);
                    Application.Current.Dispatcher.Invoke(() =>
                        DialogHelper.ShowError(StuckDPayMessage(coordResult), "دفعٌ إلكتروني لم يُحفظ"));
                    break;
            }
        }

        /// <summary>
        /// Builds the message for a charge that was neither saved nor logged: reference, amount and
        /// details, plus the instruction not to charge again.
        /// </summary>
        internal static string StuckDPayMessage(Shared.Services.DPay.DPaySaleCoordinator.Result r)
        {
            return "⚠ تمّ خصم المبلغ من الزبون، لكن تعذّر حفظ الفاتورة وتعذّرت كتابة سجلّ الطوارئ على هذا الجهاز.\n\nرقم العملية: "
                   + r.PaymentReference + "\n"
                   + $"المبلغ: {r.Amount:N2} د.ل\n"
                   + "التفاصيل: " + (r.FailureMessage ?? "—")
                   + "\n\nلا تطلب الدفع من الزبون مرّةً أخرى — الفاتورة باقية على الشاشة، واضغط «دفع» لإعادة حفظها بالعملية نفسها (بلا خصمٍ جديد).\n"
                   + "إن تكرّر الفشل فلا تُغلق البرنامج، واتصل بالدعم ومعك رقم العملية.";
        }

        /// <summary>
        /// فاتورةٌ دُفعت إلكترونياً ولم تُحفظ ⇒ يُعاد حفظها بالطلب المحفوظ نفسه.
        /// إن لم يصل الحفظ إلى أيّ نتيجة تبقى الفاتورة معلّقةً كما كانت.
        /// </summary>
        private async Task<bool> TryRetryStuckDPayAsync(InvoiceViewModel invoice)
        {
            // Only invoices holding a parked payment are retried; other invoices return false and
            // pay normally.
            if (invoice.PendingDPayRetry is not StuckDPayPayment stuck)
                return false;

            var request = stuck.Request;
            // The parked payment and the last status are cleared before the save, so a fatal
            // result can park it afresh and a result of any kind is detectable afterwards.
            invoice.PendingDPayRetry = null;
            _lastDPayStatus = null;

            // Retries with the stored request and stored line snapshots, under the same payment
            // reference and without a new charge.
            await SaveSaleAsync(
                request.PaymentMethod,
                request.CustomerId,
                request.ServiceId,
                request.Notes,
                request.CashAmount,
                request.CreditAmount,
                request.ServiceAmount,
                request.PaymentReference,
                request.ChargedAmount,
                request.CustomerPhone,
                request.DPaySessionId,
                invoice,
                stuck.SoldLines,
                stuck.PaidLines,
                request.DiscountAmount,
                new DPayChargeExtra
                {
                    Gateway = request.Gateway,
                    GatewayAmount = request.GatewayAmount,
                    PaidAtLocal = request.PaidAtLocal
                });

            // The save threw before reaching any status: the payment is parked again if the
            // invoice still exists and nothing else re-parked it.
            if (!_lastDPayStatus.HasValue && Invoices.Contains(invoice) && invoice.PendingDPayRetry == null)
                invoice.PendingDPayRetry = stuck;

            // True in every case, so ProcessPayment does not open a new payment after a retry.
            return true;
        }

        /// <summary>
        /// نافذة الدفع أُغلقت بعد خصمٍ إلكترونيّ بلا تأكيد ⇒ الدفعة تُسلَّم لسجلّ الطوارئ
        /// وتُغلق الفاتورة.
        /// </summary>
        private void HandleUnconfirmedDPayCharge(
            TransactionDialog dialog,
            InvoiceViewModel invoice,
            List<SaleItem> soldLines,
            List<SaleItem> paidLines)
        {
            // The charge reference is passed to DPaySaleCoordinator.ReleaseCharge; the invoice
            // then closes as sold, and the cashier is told not to charge again.
            DPaySaleCoordinator.ReleaseCharge(dialog.PaymentReference);
            OilChangeForm.Reset();
            ErrorMessage = CompleteInvoiceAfterSale(invoice, soldLines, paidLines) ?? string.Empty;
            if (_enableSounds)
                SoundManager.PlayWarning();
            DialogHelper.ShowWarning(
                $"أُغلقت نافذة الدفع بعد خصم {dialog.DPayChargedAmount:N2} د.ل إلكترونياً (رقم العملية {dialog.PaymentReference}).\n"
                + "المال محفوظٌ في سجلّ الطوارئ ويُستكمل حفظ الفاتورة تلقائياً أو يُعرض على المدير — لا تطلب الدفع مرّةً أخرى.",
                "دفعٌ إلكتروني بلا تأكيد");
        }

        /// <summary>
        /// طباعة فاتورة المبيعات التلقائية بعد البيع — تجلب البيع كاملاً من
        /// قاعدة البيانات (سياق مستقل) ثم تطبعه. fire-and-forget: لا تمسّ
        /// حالة الدفع ولا المخزون — تفشل بصمت.
        /// </summary>
        private async void AutoPrintAfterSale(int saleId)
        {
            // Async void and best effort: it exits when the setting is off or no sale id exists,
            // reads the sale in its own scope, and prints on the UI thread.
            try
            {
                var settings = SettingsService.Load();
                if (!settings.Sales.AutoPrintAfterPayment || saleId <= 0)
                    return;

                var sale = await Task.Run(async () =>
                {
                    using var scope = App.ServiceProvider.CreateScope();
                    var svc = scope.ServiceProvider.GetRequiredService<ISalesService>();
                    return await svc.GetSaleByIdAsync(saleId);
                });
                // A sale that could not be read or has no lines is not printed.
                if (sale == null || sale.Items == null || !sale.Items.Any())
                    return;

                // الطباعة (بما فيها مربعات حوار الطابعة) على خيط الواجهة فقط
                Application.Current.Dispatcher.Invoke(
                    () => PrintHelper.AutoPrintSaleInvoice(sale, settings.Sales.AutoPrintType));
            }
            catch (Exception)
            {
                // الطباعة التلقائية لا تؤثّر على البيع
            }
        }
        //══════════════════════════════════════════════════════════════
        // 🌟 OTHER COMMANDS
        //══════════════════════════════════════════════════════════════
        private void OpenQuickMenu()
        {
            try
            {
                var dialog = new QuickMenuDialog
                {
                    Owner = Application.Current.MainWindow
                };

                var dialogResult = dialog.ShowDialog();
                if (dialogResult == true && dialog.SelectedProduct != null)
                {
                    // Started without awaiting; the CartOp inside makes a payment wait for it.
                    AddProductFromQuickMenu(dialog.SelectedProduct);
                }

                RefocusSearchBox();
            }
            catch (Exception ex)
            {
                ErrorMessage = "خطأ في فتح القائمة السريعة: " + ex.Message;
                RefocusSearchBox();
            }
        }

        private void OpenShortages()
        {
            try
            {
                var dialog = new CashierShortagesDialog
                {
                    Owner = Application.Current.MainWindow
                };
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow(
                    $"خطأ في فتح نافذة النواقص:\n{ex.Message}",
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void OpenCards()
        {
            try
            {
                var dialog = new Shared.Dialogs.CardsDialog
                {
                    Owner = Application.Current.MainWindow
                };
                var dialogResult = dialog.ShowDialog();
                if (dialogResult == true && dialog.SelectedCard != null)
                {
                    AddCardToInvoice(dialog.SelectedCard);
                }
                RefocusSearchBox();
            }
            catch (Exception ex)
            {
                ErrorMessage = "خطأ في فتح الكروت: " + ex.Message;
                RefocusSearchBox();
            }
        }

        private void AddCardToInvoice(Shared.Dialogs.CardSelectionResult selectedCard)
        {
            // البحث عن كرت بنفس الفئة والشركة في الفاتورة
            var existingCardItem = SaleItems.FirstOrDefault(item =>
                item.IsCard &&
                item.CardDenominationId == selectedCard.DenominationId &&
                item.CardCompanyId == selectedCard.CompanyId);

            if (existingCardItem != null)
            {
                // زيادة الكمية
                existingCardItem.CardIdsList.Add(selectedCard.CardId);
                existingCardItem.CardPINsList.Add(selectedCard.PIN);
                existingCardItem.Quantity = existingCardItem.CardIdsList.Count;
                SelectedItem = existingCardItem; // لتحديث شريط الحالة
            }
            else
            {
                // A synthetic barcode built from company code and denomination, which groups card
                // lines wherever the code compares barcodes.
                string cardBarcode = $"CARD-{selectedCard.CompanyCode}-{selectedCard.DenominationId}";

                // إنشاء عنصر جديد
                var cardItem = new SaleItem
                {
                    ProductId = null, // NULL for cards
                    CardId = selectedCard.CardId,
                    CardDenominationId = selectedCard.DenominationId,
                    CardCompanyId = selectedCard.CompanyId,
                    CardPIN = selectedCard.PIN,
                    ProductBarcode = cardBarcode,
                    ProductName = selectedCard.DisplayName,
                    Quantity = 1,
                    Price = selectedCard.SalePrice,
                    PurchasePrice = selectedCard.PurchasePrice,
                    StockQuantity = 999, // قيمة عالية للكروت لأنها لا تنفذ من المخزون الطبيعي
                    CreatedAt = DateTime.Now,
                    PackagingName = "كرت",
                    PackagingUnits = 1
                };
                // New card lines also start their id and PIN lists with the first card, keeping
                // both in step with the legacy fields.
                cardItem.CardIdsList.Add(selectedCard.CardId);
                cardItem.CardPINsList.Add(selectedCard.PIN);

                SaleItems.Add(cardItem);
                SelectedItem = cardItem; // لتحديث شريط الحالة
            }

            ErrorMessage = string.Empty;
        }

        private async void AddProductFromQuickMenu(Product product)
        {
            using var cartOp = BeginCartOp();
            ErrorMessage = string.Empty;

            // Negative stock disabled and quantity is 0 -> don't add
            if (!_allowNegativeStock && product.Quantity <= 0)
            {
                ErrorMessage = "المخزون غير كافٍ";

                if (_enableSounds)
                    SoundManager.PlayWarning();

                return;
            }

            await AddToCartAsync(product, null);
        }
        private Task ValidateQuantityAsync(SaleItem item)
        {
            if (item.IsCard)
            {
                // Card lines count reserved cards: a typed Quantity snaps back to
                // the card count, which only the + and − buttons change.
                int cardCount = Math.Max(1, item.CardCount);
                if (Math.Abs(item.Quantity - cardCount) > 0.0001)
                {
                    item.Quantity = cardCount;
                    ErrorMessage = "كمية الكروت تُغيَّر بزرّي + و− فقط";
                    if (_enableSounds)
                        SoundManager.PlayWarning();
                }
                return Task.CompletedTask;
            }

            // The check covers all of the product's lines in the line's own invoice, against the
            // stock stored on the line.
            if (!_allowNegativeStock)
            {
                var siblings = SiblingsOf(item);
                double otherUnits = CartLineRule.OtherUnits(siblings, item);
                if (!DocumentLineRule.StockCovers(item.StockQuantity,
                        item.Quantity * item.PackagingUnits + otherUnits))
                {
                    RefuseForStock();

                    // تقليص الكمية إلى أقصى ما يحتمله المخزون بعد باقي سطور الصنف
                    double cap = System.Math.Floor((item.StockQuantity - otherUnits) / item.PackagingUnits);
                    item.Quantity = cap > 0 ? cap : 1;
                }
            }
            return Task.CompletedTask;
        }

        private async Task ValidatePriceAsync(SaleItem item)
        {
            // Cost of one line unit; for example, a purchase price of 2 on a 6-pack gives 12, so
            // any price below 12 is refused.
            decimal totalCost = item.PurchasePrice * item.PackagingUnits;
            if (item.Price < totalCost)
            {
                // The CartOp makes a payment wait while the price is being reset from the
                // database.
                using var cartOp = BeginCartOp();
                ErrorMessage = "لا يمكن البيع بسعر أقل من سعر الشراء";
                if (_enableSounds)
                    SoundManager.PlayWarning();

                // Reset to the selected packaging row's price (no row => piece price).
                await _dbLock.WaitAsync();
                try
                {
                    var product = await _salesService.GetProductByBarcodeAsync(item.ProductBarcode);
                    if (product != null)
                    {
                        // fetch packaging on demand
                        if (CartLineRule.NeedsPackagings(item))
                        {
                            var packagings = await _productService.GetProductPackagingsAsync(product.Id, PackagingAudience.Sales);
                            CartLineRule.NormalizePrices(packagings, product);
                            item.AttachPackagings(packagings);
                        }

                        // The reset price is the line's packaging row price; otherwise it is the
                        // piece price, or a price proportional to the piece price for multi-unit
                        // lines.
                        var selectedPackaging = item.AvailablePackagings.FirstOrDefault(p => p.UnitsCount == item.PackagingUnits);
                        item.Price = selectedPackaging?.SalePrice ?? (item.PackagingUnits > 1
            ? PackagingListRule.Proportional(product.SalePrice, item.PackagingUnits)
            : product.SalePrice);
                    }
                }
                finally
                {
                    _dbLock.Release();
                }
            }
        }

        private void OnStockQuantityChanged(object? sender, StockQuantityChangedEventArgs e)
        {
            // Applies to lines in every invoice, not only the selected one.
            foreach (var item in Invoices.SelectMany(i => i.Items).Where(i => i.ProductBarcode == e.Barcode))
                item.StockQuantity = e.NewQuantity;
        }

        private void LoadInventorySettings()
        {
            var settings = SettingsService.Load();
            _allowNegativeStock = settings.Sales.AllowNegativeStock;
            _enableSounds = settings.Sales.EnableSounds;
            IsPackagingEnabled = settings.Inventory.EnablePackaging;
            ShowCardsButton = settings.Sales.ShowCardsButton;
            ShowShortagesButton = settings.Sales.ShowShortagesButton;
            ShowAddProductButton = settings.Sales.ShowAddProductButton;
            ShowEditProductPen = settings.Sales.ShowEditProductPen;
            ShowInvoiceQueue = settings.Sales.ShowInvoiceQueue;
            ShowQuickMenuButton = settings.Sales.ShowQuickMenuButton;
            IsDiscountEnabled = settings.Sales.EnableDiscount; // تفعيل مربع الخصم
            // A missing setting means off for both the largest-packaging start and the oil-change
            // feature.
            _useLargestPackaging = settings.Sales.UseLargestPackaging ?? false;
            IsOilChangeFeatureEnabled = settings.Sales.OilChangeFeatureEnabled ?? false;
            IsTypedQuantityEnabled = settings.Sales.EnableTypedQuantity;
        }

        private void OnSettingsChanged(object? sender, SettingsChangedEventArgs e)
        {
            // Old values are captured before assignment, so transitions from on to off can be
            // detected.
            bool oldIsPackagingEnabled = IsPackagingEnabled;

            _allowNegativeStock = e.Settings.Sales.AllowNegativeStock;
            _enableSounds = e.Settings.Sales.EnableSounds;
            IsPackagingEnabled = e.Settings.Inventory.EnablePackaging;
            ShowCardsButton = e.Settings.Sales.ShowCardsButton;
            ShowShortagesButton = e.Settings.Sales.ShowShortagesButton;
            ShowAddProductButton = e.Settings.Sales.ShowAddProductButton;
            ShowEditProductPen = e.Settings.Sales.ShowEditProductPen;
            ShowQuickMenuButton = e.Settings.Sales.ShowQuickMenuButton;
            IsDiscountEnabled = e.Settings.Sales.EnableDiscount; // تحديث مربع الخصم
            _useLargestPackaging = e.Settings.Sales.UseLargestPackaging ?? false;
            IsOilChangeFeatureEnabled = e.Settings.Sales.OilChangeFeatureEnabled ?? false;
            IsTypedQuantityEnabled = e.Settings.Sales.EnableTypedQuantity;

            // Compared before assignment: only switching the queue from shown to hidden closes the
            // extra invoices.
            bool oldShowInvoiceQueue = ShowInvoiceQueue;
            ShowInvoiceQueue = e.Settings.Sales.ShowInvoiceQueue;

            // إطفاء إظهار الطابور ⇒ إغلاق كل الفواتير الإضافية (تبقى الأولى)
            if (oldShowInvoiceQueue && !ShowInvoiceQueue)
                CloseAllExtraInvoices();

            // If packaging option is disabled, reset all items to base packaging
            if (oldIsPackagingEnabled && !IsPackagingEnabled)
                ResetAllItemsToBasePackagingAsync();

            // Check permissions after settings reload
            CheckPriceEditPermission();
        }

        private async void CloseAllExtraInvoices()
        {
            // Deletes from the end through DeleteInvoiceCoreAsync, which releases reserved cards
            // and keeps invoices with an unsaved electronic payment, then makes the remaining
            // first invoice current.
            foreach (var extra in Invoices.Skip(1).Reverse().ToList())
                await DeleteInvoiceCoreAsync(extra);

            if (Invoices.Count == 1)
                SwitchInvoice(Invoices[0]);

            RefocusSearchBox();
        }

        private async Task ResetAllItemsToBasePackagingAsync()
        {
            // Each line with more than one unit is reset to the piece price of a freshly read
            // product; all reads share one hold of `_dbLock`, and totals are recomputed
            // afterwards.
            await _dbLock.WaitAsync();
            try
            {
                foreach (var invoice in Invoices)
                {
                    foreach (var item in invoice.Items)
                    {
                        if (item.PackagingUnits > 1)
                        {
                            var product = await _salesService.GetProductByBarcodeAsync(item.ProductBarcode);
                            if (product != null)
                                item.ResetToBasePackaging(product.SalePrice);
                        }
                    }
                }
            }
            finally
            {
                _dbLock.Release();
            }

            UpdateTotal();
        }

        /// <summary>
        /// Three-level rule used for both permissions: the global switch off denies everyone; with
        /// it on, an admin or no logged-in user is allowed; anyone else gets the per-user access
        /// setting.
        /// </summary>
        private void CheckPriceEditPermission()
        {
            var settings = SettingsService.Load();
            var user = App.CurrentUser;

            // 1. Price editing switched off ⇒ nobody edits prices
            if (!settings.Sales.AllowPriceEdit)
            {
                CanEditPrice = false;
            }
            // 2. Switch on: the admin (or no logged-in user) may edit
            else if (user == null || user.Role == "Admin")
            {
                CanEditPrice = true;
            }
            // 3. لكل مستخدم صلاحيته المخصصة
            else
            {
                var current = SettingsService.Load();
                CanEditPrice = current.Access.CanEditSalePrice;
            }

            // عرض رصيد المخزون (لكل مستخدم صلاحيته المخصصة)
            if (!settings.Sales.ShowStockQuantity)
            {
                CanViewStock = false;
            }
            else if (user == null || user.Role == "Admin")
            {
                CanViewStock = true;
            }
            else
            {
                var freshSettings = SettingsService.Load();
                // لكل مستخدم صلاحيته المخصصة
                CanViewStock = freshSettings.Access.CanViewStock;
            }
        }

        // ⭐ دالة مساعدة للتحديث عند تغيير صلاحيات المستخدم
        public void UpdatePermissions()
        {
            CheckPriceEditPermission();
        }
        // Prices of the selected line, taken from the line itself (no DB call)
        private Task LoadPreviousPricesAsync(SaleItem item)
        {
            // Taken from the line itself, without a database read.
            PreviousPurchasePrice = item.PurchasePrice;

            // Sale price of the line's packaging
            if (item.PackagingId.HasValue && item.AvailablePackagings.Count > 0)
            {
                // A line with a packaging id shows that packaging's list price, falling back to
                // the line price when the id is not in the list.
                var packaging = item.AvailablePackagings.FirstOrDefault(p => p.Id == item.PackagingId);
                PreviousSalePrice = packaging?.SalePrice ?? item.Price;
            }
            else
            {
                PreviousSalePrice = item.Price;
            }

            // Update current field info box
            if (!string.IsNullOrEmpty(_currentFocusedField))
            {
                UpdateFocusedFieldInfo(_currentFocusedField);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Remembers the field for later refreshes; every branch currently sets the info box
        /// hidden.
        /// </summary>
        public void UpdateFocusedFieldInfo(string fieldName)
        {
            _currentFocusedField = fieldName;

            if (SelectedItem == null)
            {
                IsFocusedFieldVisible = false;
                return;
            }

            switch (fieldName)
            {
                case "SalePrice":
                    IsFocusedFieldVisible = false;
                    return;

                case "Quantity":
                    IsFocusedFieldVisible = false;
                    return;

                default:
                    IsFocusedFieldVisible = false;
                    return;
            }
        }

        //══════════════════════════════════════════════════════════════
        // Search — holds _dbLock for the whole search + packs sequence.
        //══════════════════════════════════════════════════════════════
        private async Task SearchProductsAsync(string query)
        {
            // Generation token is incremented before any await, so every older
            // search is already invalidated when a newer one starts.
            int generation = unchecked(_searchGeneration + 1);
            // Incremented before any await, so any older search still running sees a different
            // number and drops its results.
            _searchGeneration = generation;

            if (string.IsNullOrWhiteSpace(query) || query.Trim().Length < 2)
            {
                SearchResults.Clear();
                HasSearchResults = false;
                return;
            }

            //══════════════════════════════════════════════════════════════
            // 🌟 الإبقاء على عمل المسح (Enter) 100%
            // ولكن منع ظهور القائمة المنسدلة لو كان الإدخال من الماسح الضوئي
            //══════════════════════════════════════════════════════════════
            string cleanQuery = query.Trim();
            // Scanner input or digits-only text clears the dropdown and returns, so barcodes are
            // handled by Enter through AddProductAsync rather than listed.
            bool isScannerInput = pos_app.Shared.Behaviors.SmartBarcodeInputBehavior.WasLastInputFromScanner;
            bool isDigitsOnly = cleanQuery.All(char.IsDigit);

            if (isScannerInput || isDigitsOnly)
            {
                SearchResults.Clear();
                HasSearchResults = false;
                NoNameMatch = false;
                return; // الخروج من الدالة لإفراغ القائمة المنسدلة فقط
            }

            // The search and the packaging read share one hold of `_dbLock`.
            await _dbLock.WaitAsync();
            try
            {
                var results = await _salesService.SearchProductsAsync(query);
                var products = results;

                // Staleness is re-checked after each await and once more on the dispatcher, so
                // only the newest search writes SearchResults.
                if (generation != _searchGeneration) return;

                var packs = await BoxStockDisplay.PacksForAsync(_productService, products);

                if (generation != _searchGeneration) return;

                // Update ObservableCollection on UI thread
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (generation != _searchGeneration) return;

                    SearchResults.Clear();
                    foreach (var product in products)
                    {
                        // حساب مباشر من قائمة السلة (بدون استدعاءات DB)
                        double quantityInCart = SaleItems
                            .Where(item => item.ProductBarcode == product.Barcode)
                            .Sum(item => item.SoldUnits);

                        // Available stock is the stock minus the units of this product in the
                        // current cart; for example, 20 in stock with one 6-pack line and 2 pieces
                        // leaves 12.
                        decimal available = (decimal)(product.Quantity - quantityInCart);
                        SearchResults.Add(BoxStockDisplay.WithBox(
                            new ProductSearchResult { Product = product, AvailableQuantity = available },
                            product, packs,
                            _useLargestPackaging,
                            _allowNegativeStock || product.Quantity <= 0 ? null : product.Quantity));
                    }

                    // The no-match hint appears only when the list is empty and no error is
                    // already shown.
                    HasSearchResults = SearchResults.Count > 0;
                    // بحث اسمٍ بلا تطابق ⇒ رسالة «أضف بالباركود=الاسم»
                    NoNameMatch = SearchResults.Count == 0 && string.IsNullOrEmpty(ErrorMessage);
                });
            }
            catch (Exception ex)
            {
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
            if (parameter is ProductSearchResult result)
            {
                using var cartOp = BeginCartOp();
                var product = result.Product;
                HasSearchResults = false;
                ErrorMessage = string.Empty;

                // Uses the availability computed for the result list, which already subtracts
                // units in the cart.
                if (!_allowNegativeStock && result.AvailableQuantity <= 0)
                {
                    ErrorMessage = "المخزون غير كافٍ";

                    if (_enableSounds)
                        SoundManager.PlayWarning();
                    SelectSearchText();
                    return;
                }

                if (!await AddToCartAsync(product, null))
                {
                    SelectSearchText();
                    return;
                }

                // Clearing the text also clears the result list through the SearchBarcode setter.
                SearchBarcode = string.Empty;
            }
        }

        private void ClearSearch()
        {
            SearchBarcode = string.Empty;
            SearchResults.Clear();
            HasSearchResults = false;
            RefocusSearchBox();
        }

        // Packaging switch of the selected line.
        private void CycleSelectedItemPackaging()
        {
            if (SelectedItem == null || !SelectedItem.HasMultiplePackagings)
                return;

            // next packaging must still be covered by the stock
            if (!_allowNegativeStock)
            {
                // The next packaging wraps around the list; for example, index 2 of 3 goes back to
                // 0.
                int next = (SelectedItem.CurrentPackagingIndex + 1) % SelectedItem.AvailablePackagings.Count;
                var nextPackaging = SelectedItem.AvailablePackagings[next];
                // Units after the switch; for example, quantity 2 switching to a 12-pack with 3
                // units on other lines needs 27 units of stock.
                double newOtherUnits = SelectedItem.Quantity * nextPackaging.UnitsCount
                                       + CartLineRule.OtherUnits(SiblingsOf(SelectedItem), SelectedItem);
                if (!DocumentLineRule.StockCovers(SelectedItem.StockQuantity, newOtherUnits))
                {
                    ErrorMessage = "المخزون غير كافٍ";
                    if (_enableSounds) SoundManager.PlayError();
                    return;
                }
            }

            SelectedItem.CycleToNextPackaging();
            if (_enableSounds)
                SoundManager.PlayScanBeep();
            UpdateTotal();

            // Packaging change changes the stock footprint of this product
            UpdateSearchResultsAvailability();
        }

        private void UpdateSearchResultsAvailability()
        {
            if (HasSearchResults && SearchResults.Count > 0)
            {
                foreach (var result in SearchResults)
                {
                    // Units of this result's product across the current invoice's lines.
                    double quantityInCart = SaleItems
                        .Where(item => item.ProductBarcode == result.Barcode)
                        .Sum(item => item.SoldUnits);

                    result.AvailableQuantity = (decimal)(result.Product.Quantity - quantityInCart);
                }
            }
        }


        //══════════════════════════════════════════════════════════════
        // Focus Management
        //══════════════════════════════════════════════════════════════
        public void RefocusSearchBox()
        {
            // Pulses the flag true and back to false after 100 ms, so the view sees a change on
            // every request, even repeated ones.
            ShouldFocusSearchBox = true;

            Task.Delay(100).ContinueWith(_ =>
                Application.Current.Dispatcher.Invoke(() =>
                    ShouldFocusSearchBox = false));
        }

        // تحديد نصّ حقل البحث ليُكتب فوقه مباشرة
        public void SelectSearchText()
        {
            ShouldSelectSearchText = true;

            Task.Delay(100).ContinueWith(_ =>
                Application.Current.Dispatcher.Invoke(() =>
                    ShouldSelectSearchText = false));
        }

        //══════════════════════════════════════════════════════════════
        // Invoice Management
        //══════════════════════════════════════════════════════════════
        private void CreateNewInvoice()
        {
            // At most three open invoices.
            if (Invoices.Count >= 3)
            {
                ErrorMessage = "الحد الأقصى للفواتير هو 3 فواتير";
                return;
            }

            // Numbered one past the highest existing number; for example, open invoices 1 and 3
            // give 4, and an empty list gives 1.
            var newInvoice = new InvoiceViewModel(
                Invoices.Any() ? Invoices.Max(i => i.InvoiceNumber) + 1 : 1);

            // Handlers are attached before the invoice is added, so its lines are tracked from the
            // start.
            SubscribeToInvoiceChanges(newInvoice);
            Invoices.Add(newInvoice);
            SwitchInvoice(newInvoice);
            RefocusSearchBox();
        }

        private void SwitchInvoice(InvoiceViewModel? invoice)
        {
            if (invoice == null) return;

            // Re-clicking the invoice you are already on must NOT unload and reload it.
            if (SelectedInvoice == invoice) return;

            // حفظ الخصم في الفاتورة الحالية قبل التبديل
            if (SelectedInvoice != null)
            {
                // Before leaving, the outgoing invoice keeps its discount and selected row.
                SelectedInvoice.DiscountAmount = _discountAmount;
                CaptureSelectedRow(SelectedInvoice);
                SelectedInvoice.IsSelected = false;
            }

            // Read before switching, because SelectedItem changes during the switch rewrite the
            // stored index through CaptureSelectedRow.
            int targetRow = invoice.SelectedItemIndex;
            // The incoming invoice's own discount is loaded before the switch, so the setter's
            // recalculation caps that discount rather than the outgoing one.
            _discountAmount = invoice.DiscountAmount;

            SelectedInvoice = invoice;
            SelectedInvoice.IsSelected = true;

            // استرجاع الخصم من الفاتورة المحددة
            _discountAmount = SelectedInvoice.DiscountAmount;
            OnPropertyChanged(nameof(DiscountAmount));

            OnPropertyChanged(nameof(SaleItems));
            UpdateTotal();
            // Selection is restored after totals are updated.
            RestoreSelectedRow(SelectedInvoice, targetRow);
            RefocusSearchBox();
        }

        private void CaptureSelectedRow(InvoiceViewModel invoice)
        {
            // A selected item that is not in this invoice, or no selection at all, stores -1.
            invoice.SelectedItemIndex = SelectedItem != null ? invoice.Items.IndexOf(SelectedItem) : -1;
        }

        private void RestoreSelectedRow(InvoiceViewModel invoice, int index)
        {
            // An out-of-range index clears the selection.
            if (index < 0 || index >= invoice.Items.Count)
            {
                SelectedItem = null;
                return;
            }

            // Without a dispatcher, the selection is set immediately.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                SelectedItem = invoice.Items[index];
                return;
            }

            // بعد أن تُحمَّل سطور الفاتورة في الجدول
            dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (SelectedInvoice != invoice) return;
                if (index >= invoice.Items.Count) return;
                SelectedItem = invoice.Items[index];
            }));
        }

        private void LinkCustomerToInvoice(InvoiceViewModel? invoice)
        {
            if (invoice == null) return;

            try
            {
                var dialog = new CustomerPickerDialog
                {
                    Owner = Application.Current.MainWindow
                };
                // Cancel leaves the customer fields unchanged.
                if (dialog.ShowDialog() != true) return;

                if (dialog.ClearRequested)
                {
                    invoice.CustomerId = null;
                    invoice.CustomerName = null;
                    invoice.CustomerPhone = null;
                }
                else if (dialog.SelectedCustomerResult != null)
                {
                    var customer = dialog.SelectedCustomerResult;
                    invoice.CustomerId = customer.Id;
                    invoice.CustomerName = customer.Name;
                    invoice.CustomerPhone = customer.Phone;
                }

                // Customer fields are part of the draft, so a link or an unlink is saved.
                ScheduleDraftSave();
            }
            catch (Exception ex)
            {
                // Logs the exception chain, at most ten levels deep, to a local error log before
                // showing the message.
                var log = new System.Text.StringBuilder();
                log.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] === CustomerPickerDialog INNER DIAG ===");
                Exception? current = ex;
                for (int depth = 0; current != null && depth < 10; current = current.InnerException, depth++)
                {
                    log.AppendLine($"[{depth}] {current.GetType().FullName}: {current.Message}");
                    log.AppendLine(current.StackTrace ?? "");
                }
                log.AppendLine("=== END ===");
                try
                {
                    System.IO.File.AppendAllText("error.log", log.ToString());
                }
                catch { /* diagnostic must not throw */ }

                DialogHelper.SafeShow(
                    "خطأ في فتح نافذة الزبائن:\n" + ex.Message + "\n\nInner: " + (ex.InnerException?.Message ?? "(none)"),
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reserved cards on a line: the listed ids plus a legacy CardId not among them; for
        /// example, ids [5, 7] with CardId 5 give 2, and with CardId 9 give 3.
        /// </summary>
        private static int ReservedCardCount(SaleItem cardItem) =>
            cardItem.CardIdsList.Count
            + (cardItem.CardId.HasValue && !cardItem.CardIdsList.Contains(cardItem.CardId.Value) ? 1 : 0);

        private async void DeleteInvoice(InvoiceViewModel? invoice)
        {
            if (invoice == null) return;
            // An invoice already removed is ignored.
            if (Invoices.IndexOf(invoice) < 0) return;

            // Deletion is refused while a payment is running, because the payment will reconcile
            // and close its own invoice.
            if (_isPaying)
            {
                ErrorMessage = "جارٍ حفظ الدفع — انتظر لحظة ثم احذف";
                return;
            }

            // The card count is shown in the confirmation, so the cashier knows reservations will
            // be released.
            int cardCount = invoice.Items.Where(i => i.IsCard).ToList().Sum(ReservedCardCount);

            if (!DialogHelper.ConfirmDestructive(
                    InvoiceDeleteConfirmation.Message(
                        invoice.DisplayTitle,
                        invoice.ItemsCount,
                        invoice.Total,
                        invoice.HasCustomer ? invoice.CustomerName : null,
                        cardCount),
                    "تأكيد حذف الفاتورة",
                    "حذف الفاتورة"))
            {
                RefocusSearchBox();
                return;
            }

            // Confirmed deletion shares its core with the automatic deletion of emptied invoices.
            await DeleteInvoiceCoreAsync(invoice);
        }

        internal async Task DeleteInvoiceCoreAsync(InvoiceViewModel invoice)
        {
            // An invoice already removed is ignored.
            int currentIndex = Invoices.IndexOf(invoice);
            if (currentIndex < 0) return;

            // فاتورةٌ دُفعت إلكترونياً ولم تُحفظ لا تُحذف
            if (invoice.PendingDPayRetry != null)
            {
                // An invoice with a parked electronic payment cannot be deleted; it must be
                // re-saved first.
                ErrorMessage = "هذه الفاتورة دُفعت إلكترونياً ولم تُحفظ بعد — لا تُحذف. اضغط «دفع» لإعادة حفظها بالعملية نفسها";
                if (_enableSounds)
                    SoundManager.PlayWarning();
                return;
            }

            // Earlier failed releases are retried before this invoice's cards are released.
            await RetryPendingCardReleasesAsync();

            // تحرير كل الكروت المحجوزة على الفاتورة
            var cardItems = invoice.Items.Where(i => i.IsCard).ToList();
            if (cardItems.Any())
            {
                // Every card on every card line is released under `_cardLineLock`, including
                // legacy ids outside the lists.
                await _cardLineLock.WaitAsync();
                try
                {
                    foreach (var cardItem in cardItems)
                    {
                        foreach (var cardId in cardItem.CardIdsList.ToList())
                            await ReleaseCardAsync(cardId, "DeleteInvoice");
                        if (cardItem.CardId.HasValue && !cardItem.CardIdsList.Contains(cardItem.CardId.Value))
                            await ReleaseCardAsync(cardItem.CardId.Value, "DeleteInvoice");
                    }
                }
                finally
                {
                    _cardLineLock.Release();
                }
            }

            InvoiceViewModel? next = null;
            // Deleting an invoice that is not selected keeps the current selection. Otherwise the
            // next invoice is the left neighbour, or the second invoice when the first is
            // deleted; for example, deleting the first of [1, 2, 3] moves to 2, and deleting 3
            // moves to 2.
            if (SelectedInvoice != null && SelectedInvoice != invoice)
                next = SelectedInvoice;
            else if (Invoices.Count > 1)
                next = currentIndex > 0 ? Invoices[currentIndex - 1] : Invoices[1];

            invoice.IsSelected = false;
            // Selection is cleared before removal, so SwitchInvoice below does not save discount
            // or row into the removed invoice.
            if (SelectedInvoice == invoice)
                SelectedInvoice = null;

            if (!Invoices.Remove(invoice)) return;

            if (_enableSounds)
                SoundManager.PlayDelete();

            // Falls back to the first invoice, or creates a new one when none remain, so an
            // invoice is always selected.
            if (next != null && Invoices.Contains(next))
                SwitchInvoice(next);
            else if (Invoices.Count > 0)
                SwitchInvoice(Invoices[0]);
            else
                CreateNewInvoice();

            OnPropertyChanged(nameof(SaleItems));
            UpdateTotal();
            RefocusSearchBox();
        }

        private void SubscribeToInvoiceChanges(InvoiceViewModel invoice)
        {
            // Any add or remove recomputes totals, search availability, the invoice's figures and
            // line shares, and attaches handlers to new lines.
            invoice.Items.CollectionChanged += (object? s, NotifyCollectionChangedEventArgs e) =>
            {
                UpdateTotal();
                UpdateSearchResultsAvailability();
                invoice.UpdateCalculatedProperties();
                RefreshLineShares(invoice);

                if (e.NewItems != null)
                {
                    foreach (SaleItem item in e.NewItems)
                        AttachItemHandlers(invoice, item);
                }
            };

            // Lines already present, for example from a draft, get their handlers here.
            foreach (var item in invoice.Items)
                AttachItemHandlers(invoice, item);

            RefreshLineShares(invoice);
        }

        private void AttachItemHandlers(InvoiceViewModel invoice, SaleItem item)
        {
            // Line changes are routed by property: Total refreshes totals, Quantity validates
            // against stock, SoldUnits refreshes shares, and Price validates against cost unless
            // price editing is off or a product card is being followed.
            item.PropertyChanged += async (object? sender, PropertyChangedEventArgs args) =>
            {
                if (args.PropertyName == "Total")
                {
                    UpdateTotal();
                    invoice.UpdateCalculatedProperties();
                }
                else if (args.PropertyName == "Quantity")
                {
                    await ValidateQuantityAsync(item);
                    UpdateSearchResultsAvailability();
                }
                else if (args.PropertyName == "SoldUnits")
                {
                    RefreshLineShares(invoice);
                }
                else if (args.PropertyName == "Price" && CanEditPrice && !_followingProductCard)
                {
                    await ValidatePriceAsync(item);
                }
            };
        }

        /// <summary>
        /// بعد البيع: تُطرح السطور المدفوعة من الفاتورة. فاتورةٌ فرغت تُغلق؛
        /// وما أُضيف أو تغيّر أثناء الحفظ يبقى ويُعاد رسالةً للكاشير.
        /// </summary>
        private string? CompleteInvoiceAfterSale(
            InvoiceViewModel? invoice,
            List<SaleItem> soldItems,
            List<SaleItem> paidItems)
        {
            // Nothing happens when the invoice was already closed.
            if (invoice == null || !Invoices.Contains(invoice))
                return null;

            // Paid lines leave the invoice; the reconciler returns the names of lines that changed
            // during the save and were therefore kept.
            var changedLines = PaidCartReconciler.ReconcileSale(invoice.Items, soldItems, paidItems);

            if (invoice.Items.Count == 0)
            {
                // An invoice emptied by the sale closes, and no message is needed.
                RemoveCompletedInvoice(invoice);
                return null;
            }

            // The discount belonged to the paid lines, so it is reset both on the invoice and on
            // screen.
            invoice.DiscountAmount = 0;
            if (SelectedInvoice == invoice && _discountAmount != 0)
            {
                _discountAmount = 0;
                OnPropertyChanged(nameof(DiscountAmount));
            }

            // The cashier is brought back to the invoice that still has unpaid lines.
            if (SelectedInvoice != invoice)
                SwitchInvoice(invoice);

            invoice.UpdateCalculatedProperties();
            OnPropertyChanged(nameof(SaleItems));
            UpdateTotal();

            // Changed lines are named, so the cashier can review them before paying again.
            if (changedLines.Count != 0)
                return "تغيّر سطرٌ أثناء الحفظ فبقي كما هو في الفاتورة: " + string.Join("، ", changedLines) + " — راجعه قبل الدفع";

            return "بقي في الفاتورة ما أُضيف أثناء الحفظ — لم يُدفع بعد";
        }

        private void RemoveCompletedInvoice(InvoiceViewModel completedInvoice)
        {
            if (!Invoices.Contains(completedInvoice)) return;

            // Decided before removal, since removing changes both the selection and the indexes.
            bool wasSelected = SelectedInvoice == completedInvoice;
            int index = Invoices.IndexOf(completedInvoice);

            InvoiceViewModel? next = null;
            // Same neighbour rule as deletion: the left neighbour, or the second invoice when the
            // first closes.
            if (Invoices.Count > 1)
                next = index > 0 ? Invoices[index - 1] : Invoices[1];

            Invoices.Remove(completedInvoice);

            // A closed background invoice leaves the current selection alone, unless nothing
            // remains.
            if (!wasSelected)
            {
                if (Invoices.Count == 0)
                    CreateNewInvoice();
                return;
            }

            if (next != null)
            {
                SwitchInvoice(next);
                return;
            }

            CreateNewInvoice();
        }

        private sealed class CartOp : IDisposable
        {
            /// <summary>
            /// Cleared on the first Dispose, so a second Dispose does not decrement again.
            /// </summary>
            private SalesScreenViewModel? _vm;

            public CartOp(SalesScreenViewModel vm)
            {
                _vm = vm;
                // Atomic increment, since ProcessPayment reads the counter with Volatile.Read
                // while adds are in flight.
                Interlocked.Increment(ref vm._pendingCartOps);
            }

            public void Dispose()
            {
                // Exchange makes Dispose idempotent: only the call that takes the non-null
                // reference decrements.
                var vm = Interlocked.Exchange(ref _vm, null);
                if (vm != null)
                    Interlocked.Decrement(ref vm._pendingCartOps);
            }
        }

        /// <summary>
        /// Electronic payment extras carried from the payment dialog into the save request, and
        /// kept for retries.
        /// </summary>
        internal sealed class DPayChargeExtra
        {
            public string? Gateway { get; init; }
            public decimal? GatewayAmount { get; init; }
            public DateTime? PaidAtLocal { get; init; }
        }

        /// <summary>
        /// A charge that was neither saved nor logged, with its request and both line snapshots,
        /// parked on the invoice for the next payment press to re-save.
        /// </summary>
        internal sealed class StuckDPayPayment
        {
            public StuckDPayPayment(
                Shared.Services.DPay.DPaySaleCoordinator.SaveRequest request,
                List<SaleItem> soldLines,
                List<SaleItem> paidLines)
            {
                Request = request;
                SoldLines = soldLines;
                PaidLines = paidLines;
            }

            public Shared.Services.DPay.DPaySaleCoordinator.SaveRequest Request { get; }
            public List<SaleItem> SoldLines { get; }
            public List<SaleItem> PaidLines { get; }
        }
    }
}
