/*
 * Holds the header and lines of a supplier purchase receipt and keeps them as one autosaved draft
 * per supplier through DraftStore. The constructors build the commands and subscribe to inventory,
 * supplier, document and settings events. They also hook Items and selected header properties to a
 * debounced save. BuildDraft turns every non-blank line into a DraftLine, carrying the extra
 * fields that new items need (pending packaging, links, variants) as invariant-culture key/value
 * strings. Restored lines are relinked under _dbLock while _relinkingDraft holds autosave off.
 * Static helpers apply packagings to new items and flag new lines whose piece sale price is below
 * the piece purchase cost.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Screens.Inventory.Dialogs;
using pos_app.Screens.Purchases.ViewModels;
using pos_app.Screens.Settings;
using pos_app.Shared.Base;
using pos_app.Shared.Drafts;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Shared.Services.PurchaseEdit;

namespace pos_app.Screens.Purchases
{
    /// <summary>
    /// ViewModel لشاشة إنشاء فاتورة شراء جديدة
    /// </summary>
    public partial class PurchaseInvoiceScreenViewModel : BaseViewModel
    {
        /// <summary>
        /// Admits one holder at a time. RelinkRestoredLinesAsync waits on it around line
        /// reconciliation so that its database work does not overlap with other locked work on this
        /// screen.
        /// </summary>
        private readonly SemaphoreSlim _dbLock = new SemaphoreSlim(1, 1);
        // ===== Properties المشتركة =====

        private string _supplierName = string.Empty;

        private string _invoiceNumber = string.Empty;

        private DateTime _invoiceDate = DateTime.Now;

        private string _notes = string.Empty;

        private ObservableCollection<PurchaseInvoiceItemViewModel> _items = new ObservableCollection<PurchaseInvoiceItemViewModel>();

        /// <summary>
        /// Keyed by an int id. Both the PurchaseCompleted and DocumentDeleted handlers empty it, so
        /// cached supplier and price figures do not outlive a finished purchase or a deleted
        /// document.
        /// </summary>
        private readonly Dictionary<int, (string SupplierName, decimal? PurchasePrice)> _lastSupplierCache =
            new Dictionary<int, (string, decimal?)>();

        private string _lastPurchaseSupplier = string.Empty;

        private string _lastSupplierName = string.Empty;

        private string _lastPurchaseProfitText = string.Empty;

        private string _lastPurchasePieceText = string.Empty;

        private string _lastPurchaseSupplierHint = string.Empty;

        private string _selectedProductName = string.Empty;

        private string _focusedFieldInfo = string.Empty;

        private string _currentFocusedField = string.Empty;

        private string _newProductBarcode = string.Empty;

        private string _newProductName = string.Empty;

        // تعبئة الصنف المنشأ من الفاتورة (اسم الصندوق + محتواه)
        private string _newProductPackagingName = string.Empty;
        private string _newProductPackagingUnits = string.Empty;

        private string _searchBarcode = string.Empty;

        private ObservableCollection<Product> _searchResults = new ObservableCollection<Product>();

        private string _errorMessage = string.Empty;

        private readonly SearchErrorPanel _errorPanel = new SearchErrorPanel();

        private string _errorDetail = string.Empty;

        private bool _useLargestPackaging = true;

        /// <summary>
        /// Manual barcodes of the new product entered in quick Add Product.
        /// </summary>
        private ObservableCollection<ProductVariant> _newProductVariants = new ObservableCollection<ProductVariant>();

        private readonly HashSet<int> _dirtyLines = new HashSet<int>();

        public ObservableCollection<Product> FlavorResults { get; } = new ObservableCollection<Product>();
        private string _flavorSearchText = string.Empty;

        /// <summary>
        /// Purchase edit mode: signature of the loaded header + lines — equality (not inequality)
        /// against the current state is how we decide "no changes" instead of comparing
        /// counters, which an edit-then-revert scenario would spuriously count as changed.
        /// </summary>
        private string _editBaseline = string.Empty;
        // Apply the recorded original even when the payment was unchanged
        // (an affected original document must reflect current data);
        // receipt counters only move when the payment actually differs.
        private pos_app.Shared.Services.PurchaseEdit.PaymentChange _originalPayment
            = new pos_app.Shared.Services.PurchaseEdit.PaymentChange();

        /// <summary>Notice about the chosen group's catalog sync; shown near the
        /// operation-effect notice in add-product mode.</summary>
        private string _newProductCatalogNotice = string.Empty;

        public ObservableCollection<PurchaseVersionInfo> Versions { get; } = new ObservableCollection<PurchaseVersionInfo>();
        private string _editTitle = string.Empty;
        private string _editModeHint = string.Empty;
        private string _linkTargetCaption = string.Empty;

        /// <summary>
        /// Builds every command, then runs InitPricing, sets the header defaults and loads
        /// inventory settings. The three-argument constructor chains here first, so the commands
        /// exist before any service is assigned.
        /// </summary>
        public PurchaseInvoiceScreenViewModel()
        {
            // تهيئة الأوامر
            BackCommand = new RelayCommand(_ => GoBack());
            SaveCommand = new RelayCommand(_ => SaveInvoice());
            AddNewProductCommand = new RelayCommand(_ => OpenAddProductDialog());
            OpenQuickMenuCommand = new RelayCommand(async _ => await OpenQuickMenuAsync());
            GenerateNewProductBarcodeCommand = new RelayCommand(_ => GenerateNewProductBarcode());
            SaveNewProductCommand = new RelayCommand(async _ => await SaveNewProductAsync());
            CancelNewProductCommand = new RelayCommand(_ => CloseAddProductDialog(true));
            // Dialog-based creation UI replaces the old inline
            // ThreeDotMenu / FlavorGroupPicker modals; these commands keep
            // their names and now open dialogs.
            OpenNewProductGroupDialogCommand = new RelayCommand(_ => OpenNewProductGroupDialog());
            ClearSearchCommand = new RelayCommand(_ => ClearSearch());
            SelectSearchResultCommand = new RelayCommand(async param => await SelectSearchResultAsync(param as Product));
            FocusSearchResultsCommand = new RelayCommand(_ => { /* No-op, resultsListView already has focus */ });
            AddProductFromSearchCommand = new RelayCommand(async _ => await AddProductFromSearchAsync());
            DeleteItemCommand = new RelayCommand(param => DeleteItem(param as PurchaseInvoiceItemViewModel));
            IncreaseQuantityCommand = new RelayCommand(param => IncreaseQuantity(param as PurchaseInvoiceItemViewModel));
            DecreaseQuantityCommand = new RelayCommand(param => DecreaseQuantity(param as PurchaseInvoiceItemViewModel));
            CloseErrorCommand = new RelayCommand(_ => ErrorMessage = string.Empty);
            // === per-line row commands ===
            LinkItemCommand = new RelayCommand(async p => await LinkItemAsync(p as PurchaseInvoiceItemViewModel));
            EditProductCommand = new RelayCommand(async p => await EditProductAsync(p as PurchaseInvoiceItemViewModel));
            ManagePackagingCommand = new RelayCommand(async p => await ManagePackagingAsync(p as PurchaseInvoiceItemViewModel));
            ShowBarcodeCommand = new RelayCommand(async p => await ShowBarcodeAsync(p as PurchaseInvoiceItemViewModel));
            ShowNewProductModeCommand = new RelayCommand(_ => SetAddMode(flavor: false));
            ShowFlavorModeCommand = new RelayCommand(_ => SetAddMode(flavor: true));
            PickFlavorProductCommand = new RelayCommand(async p => await OpenFlavorsForAsync(p as Product));
            // Cycle button enabled only when both conditions hold
            CyclePackagingCommand = new RelayCommand(_ => CycleSelectedItemPackaging(),
                _ => IsPackagingEnabled && (SelectedItem?.HasMultiplePackagings ?? false));
            OpenPackagingMenuCommand = new RelayCommand(p => OpenPackagingMenu(p as PurchaseInvoiceItemViewModel));
            ChoosePackagingCommand = new RelayCommand(p => ChoosePackaging(p as ProductPackaging));

            InitPricing();

            // تهيئة القيم
            InvoiceNumber = "P-XXXXXX-XXXXX";
            // Replaces the DateTime.Now field initializer with today's date, which has no time
            // part. BuildDraft later writes this value in the round-trip "O" format.
            InvoiceDate = DateTime.Today;

            // تحميل إعدادات المخزون
            LoadInventorySettings();

            // ربط معالج أحداث تغيير الإعدادات
            SettingsEvents.SettingsChanged += OnSettingsChanged;
        }

        /// <summary>
        /// Legacy 2-arg overload kept for ProductsListViewModel (Move to Group path).
        /// No AI draft service.
        /// </summary>
        public PurchaseInvoiceScreenViewModel(
            IPurchaseService? purchaseService,
            IProductService? productService) : this(purchaseService, productService, null) { }

        /// <param name="purchaseService">خدمة المشتريات</param>
        /// <param name="productService">خدمة المنتجات - تحميل IReadOnlyList&lt;Product&gt; ثم تحويل إلى ObservableCollection في ViewModel</param>
        /// <param name="aiDraftService">خدمة المسودات المستخرجة بالذكاء الاصطناعي (للدخول السريع)</param>
        public PurchaseInvoiceScreenViewModel(
            IPurchaseService? purchaseService,
            IProductService? productService,
            IAiPurchaseDraftService? aiDraftService) : this()
        {
            // Any of these services may be null. RelinkRestoredLinesAsync returns at once when
            // _productService is null.
            _purchaseService = purchaseService;
            _productService = productService;
            _aiDraftService = aiDraftService;

            // Runs before the CollectionChanged handler below is attached, so this clear never
            // schedules a draft save.
            Items.Clear();

            // تسجيل الاشتراك في أحداث تحديث بيانات المنتجات (تحديث Items عند الحاجة)
            InventoryEvents.ProductDataUpdated += OnProductDataUpdated;

            // تسجيل الاشتراك في حدث تغيير المنتجات (مثلاً: حذف منتج وبالتالي حذف التعبئة أيضاً) لتحديث الفواتير المفتوحة
            InventoryEvents.ProductsChanged += OnProductsChanged;

            // Cached last-supplier data can go stale after a purchase completes or a document is
            // deleted, so either event empties the cache.
            SupplierEvents.PurchaseCompleted += (_, _) => ClearLastSupplierCache();
            DocumentEvents.DocumentDeleted += (_, _) => ClearLastSupplierCache();

            // Save the draft when the app closes (possibly before the debounce).
            DraftStore.RegisterFlush(DraftKeyPrefix, SaveDraftNow);

            // Save the draft on every change (plus a debounce).
            Items.CollectionChanged += (sender, e) =>
            {
                // Each newly added line gets a PropertyChanged hook, so edits to its quantity,
                // price or packaging schedule a save that does not clear the stored draft.
                if (e.NewItems != null)
                {
                    foreach (var item in e.NewItems)
                    {
                        if (item is INotifyPropertyChanged npc)
                            npc.PropertyChanged += (_, _) => ScheduleDraftSave();
                    }
                }
                // Only collection changes may clear the stored draft. For example, deleting the
                // only real line makes BuildDraft produce no content, and DraftKey's entry is then
                // cleared instead of keeping the removed line.
                ScheduleDraftSave(allowClearWhenEmpty: true);
            };
            // Attaches the same per-line hook to any line already in Items when the collection
            // handler was added.
            foreach (var item in Items)
                if (item is INotifyPropertyChanged npc)
                    npc.PropertyChanged += (_, _) => ScheduleDraftSave();

            // Save the draft on every change of the shared properties too.
            PropertyChanged += (_, e) =>
            {
                // Only the supplier, invoice number, date and notes count as draft content in the
                // header. Other property changes, such as search text or error messages, never
                // schedule a save.
                if (e.PropertyName == nameof(Supplier) || e.PropertyName == nameof(SupplierName)
                    || e.PropertyName == nameof(Notes) || e.PropertyName == nameof(InvoiceNumber)
                    || e.PropertyName == nameof(InvoiceDate))
                    ScheduleDraftSave();
            };
        }

        // ===== مسودة الاستلام (لا تفقد ما أدخله عند الخروج) =====

        /// <summary>
        /// One draft per supplier; separating drafts per invoice number is
        /// pointless for receipts that are numbered P-....
        /// </summary>
        private string DraftKey => Supplier != null && Supplier.Id > 0
            ? $"{DraftKeyPrefix}-{Supplier.Id}"
            : DraftKeyPrefix;

        /// <summary>Instrumented counter: how many times the draft was serialized
        /// (BuildDraft).</summary>
        public int DraftBuildsForTest { get; private set; }

        /// <summary>يبني «صورة» فاتورة الاستلام الحالية (شاشة افتراضية واحدة).</summary>
        private ScreenDraft BuildDraft()
        {
            // Counts every serialization, whether it comes from the debounced path or from the
            // immediate save path.
            DraftBuildsForTest++;
            // The whole screen is stored as document number 1. The supplier name falls back to the
            // typed SupplierName when no Supplier object is selected, so a supplier that was only
            // typed is still kept.
            var ctx = new DraftDocument
            {
                Number = 1,
                SupplierId = this.Supplier?.Id,
                SupplierName = this.Supplier?.Name ?? this.SupplierName,
                Notes = this.Notes
            };
            // The date is written in round-trip "O" format, so it parses back the same way
            // whatever the machine's culture is.
            ctx.SetContext("invoiceNumber", InvoiceNumber);
            ctx.SetContext("invoiceDate", InvoiceDate.ToString("O"));

            foreach (var item in Items)
            {
                // Rows with neither a barcode nor a name are dropped. A screen holding only empty
                // rows therefore yields a document with no lines.
                if (string.IsNullOrWhiteSpace(item.Barcode) && string.IsNullOrWhiteSpace(item.ProductName))
                    continue;
                // DraftLine keeps Quantity and StockQuantity as double, so both are cast here.
                var line = new DraftLine
                {
                    Barcode = item.Barcode ?? string.Empty,
                    Name = item.ProductName ?? string.Empty,
                    Quantity = (double)item.Quantity,
                    Price = item.UnitPrice,
                    PackagingId = item.PackagingId,
                    PackagingName = item.PackagingName,
                    PackagingUnits = item.PackagingUnits,
                    StockQuantity = (double)item.StockQuantity,
                };
                // PurchasePrice := line purchase price (per packaging unit) --
                // the legacy converter's purchasePrice was the same field.
                line.Price = item.UnitPrice;
                // Price and PurchasePrice both carry UnitPrice, which is the price per selected
                // packaging unit and not per piece.
                line.PurchasePrice = item.UnitPrice;
                // Extra fields are stored as strings. Numbers use the invariant culture, so a
                // value such as 12.5 reads back as 12.5 under any locale, and flags are stored as
                // "1" or "0". A line with no product gets productId "0".
                line.Set("salePrice", item.SalePrice.ToString(CultureInfo.InvariantCulture));
                line.Set("isNew", item.IsNewProduct ? "1" : "0");
                line.Set("productId", (item.ProductId ?? 0).ToString(CultureInfo.InvariantCulture));
                line.Set("pieceSale", item.PieceSalePrice.ToString(CultureInfo.InvariantCulture));
                line.Set("saleEdited", item.IsSalePriceEdited ? "1" : "0");
                // A boxSale key is written only when the sale price was edited and a typed pack
                // price exists. Otherwise the line carries no boxSale key at all.
                if (item.IsSalePriceEdited && item.PackSaleTyped is decimal bp)
                    line.Set("boxSale", bp.ToString(CultureInfo.InvariantCulture));
                line.Set("fixedPrice", item.IsFixedPrice ? "1" : "0");
                // Newly created items: a non-retail pending packaging name, the
                // (linked) product, and the "subitems" barcodes carry through the
                // draft so a subitem/link drafted on the new-item row survives the
                // screen exit and a crash.
                if (item.IsNewProduct)
                {
                    // Only a real multi-unit packaging is kept. For example, name "Carton" with 24
                    // units writes pendingPackName=Carton and pendingPackUnits=24, while 1 unit or
                    // a blank name writes neither key.
                    if (!string.IsNullOrWhiteSpace(item.PendingPackagingName) && (item.PendingPackagingUnits ?? 0) > 1)
                    {
                        line.Set("pendingPackName", item.PendingPackagingName!);
                        line.Set("pendingPackUnits", (item.PendingPackagingUnits ?? 0).ToString(CultureInfo.InvariantCulture));
                    }
                    // Only positive product ids are written as links.
                    if ((item.LinkedToProductId ?? 0) > 0)
                        line.Set("linkedTo", item.LinkedToProductId!.Value.ToString(CultureInfo.InvariantCulture));
                    // All drafted variants of a new item go into one value, using the encoding in
                    // EncodeVariants.
                    if (item.PendingVariants != null && item.PendingVariants.Count > 0)
                        line.Set("variants", EncodeVariants(item.PendingVariants));
                }
                ctx.Lines.Add(line);
            }

            // The save time is stamped on the draft at build time, not at the moment the debounced
            // write happens.
            return new ScreenDraft { SavedAt = DateTime.Now, Documents = { ctx } };
        }

        // Drafted subitems: barcodes ␟ names separated by unit separators inside a
        // single draft-line value (so subitems survive exit + crash, task 8.24.1).
        private static string EncodeVariants(IEnumerable<ProductVariant> variants) =>
            string.Join("\u001E", variants
                .Where(v => !string.IsNullOrWhiteSpace(v.Barcode))
                .Select(v => v.Barcode.Trim() + "\u001F" + (v.VariantName ?? string.Empty)));

        /// <summary>
        /// Reverses EncodeVariants: U+001E separates variants, and U+001F separates a barcode from
        /// its name. For example, "111␟Red␞222␟" gives two variants, and the second one gets a null
        /// VariantName because its name is empty.
        /// </summary>
        private static List<ProductVariant> DecodeVariants(string? encoded)
        {
            var list = new List<ProductVariant>();
            // Null or empty input gives an empty list, so lines drafted without variants restore
            // with none.
            if (string.IsNullOrEmpty(encoded)) return list;
            foreach (var chunk in encoded.Split('\u001E'))
            {
                var parts = chunk.Split('\u001F');
                // Chunks with a blank barcode are skipped, which matches the way the encoder drops
                // them.
                if (parts.Length == 0 || string.IsNullOrWhiteSpace(parts[0])) continue;
                list.Add(new ProductVariant
                {
                    Barcode = parts[0].Trim(),
                    VariantName = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null
                });
            }
            return list;
        }

        /// <summary>
        /// Apply a non-retail pending packaging (e.g. a carton of 24) to a line —
        /// ComboBox, qty×units, profit — exactly as the drawer's add-package dialog
        /// would, so the drafted item reads the same when restored.
        /// </summary>
        private static void ApplyPendingPackaging(PurchaseInvoiceItemViewModel item, string packName, int packUnits)
        {
            // The name is trimmed here and again for the pending packaging, so the stored name and
            // the shown name are the same.
            item.PendingPackagingName = packName.Trim();
            item.PendingPackagingUnits = packUnits;
            // Both packagings are built in memory with negative ids, -1 for retail and -2 for
            // pending, so neither can match a stored packaging id.
            var retail = new ProductPackaging { Id = -1, Name = "1", UnitsCount = 1, SalePrice = 0m, IsDefault = false };
            var pending = new ProductPackaging { Id = -2, Name = packName.Trim(), UnitsCount = packUnits, SalePrice = 0m, IsDefault = false };
            // The pending packaging comes first, so index 0 and PackagingId -2 select it. The
            // retail packaging of 1 unit stays available as the second choice.
            item.AvailablePackagings = new List<ProductPackaging> { pending, retail };
            item.PackagingId = -2;
            item.PackagingName = pending.Name;
            item.PackagingUnits = pending.UnitsCount;
            // SelectedItem stays null for a barcode-scan-added item, so set the row directly.
            item.CurrentPackagingIndex = 0;
        }

        /// <summary>Debounced draft save.</summary>
        private void ScheduleDraftSave() => ScheduleDraftSave(allowClearWhenEmpty: false);

        /// <summary>
        /// Returns without building a draft while a draft is being restored or relinked, in edit
        /// mode, or in AI mode, so DraftBuildsForTest does not move in those states. Any exception
        /// is swallowed so that typing is never interrupted.
        /// </summary>
        private void ScheduleDraftSave(bool allowClearWhenEmpty)
        {
            if (_isRestoringDraft) return;
            // A counter rather than a flag: overlapping relinks keep saves off until the last one
            // has finished.
            if (_relinkingDraft > 0) return;
            if (IsEditMode) return;     // edit mode never owns/overwrites the receipt draft
            if (IsAiMode) return;        // AI mode has a backend draft — drafts don't apply
            try
            {
                var draft = BuildDraft();
                // A draft with content is queued under DraftKey. An empty draft clears the stored
                // one only when the caller allows it, which only the collection-change path does.
                if (draft.HasContent())
                    DraftStore.ScheduleSave(DraftKey, draft);
                else if (allowClearWhenEmpty)
                    DraftStore.Clear(DraftKey);
            }
            catch { /* a failed autosave must never break data entry */ }
        }

        /// <summary>Immediate save (close and navigation)</summary>
        private void SaveDraftNow()
        {
            // Registered as DraftStore's flush at app close. Unlike the debounced path it does not
            // check _relinkingDraft, and it never clears a draft, so closing with an empty screen
            // keeps whatever draft is already stored.
            if (_isRestoringDraft) return;
            if (IsAiMode) return;        // AI mode has a backend draft — drafts don't apply
            if (IsEditMode) return;
            try
            {
                var draft = BuildDraft();
                if (draft.HasContent())
                    DraftStore.SaveNow(DraftKey, draft);
            }
            catch { }
        }

        /// <summary>
        /// 8.24.3d: drawer «إدارة التعبئة» for a freshly-created (new) row. Its
        /// packaging is NOT a ProductPackaging row yet (edited by name + units).
        /// </summary>
        private void ManagePendingPackaging(PurchaseInvoiceItemViewModel item)
        {
            // The dialog receives copies with Id 0 and IsActive true, so edits made in it do not
            // touch the item's own packaging objects until they are applied below.
            try
            {
                var pendingList = item.AvailablePackagings
                    .Select(p => new ProductPackaging
                    {
                        Id = 0,
                        Name = p.Name,
                        UnitsCount = p.UnitsCount,
                        SalePrice = p.SalePrice,
                        IsDefault = p.IsDefault,
                        IsActive = true
                    })
                    .ToList();
                // Passes the piece purchase and piece sale prices along with the packaging copies,
                // then shows the dialog modally.
                var dlg = new PackagingDialog(item.ProductName, item.PiecePurchasePrice, item.PieceSalePrice, pendingList)
                {
                    Owner = Application.Current?.MainWindow
                };
                dlg.ShowDialog();
                // Closing the dialog without changes leaves the line exactly as it was.
                if (!dlg.HasChanges) return;

                // Sorted by ascending unit count, because ApplyManagedPendingPackagings takes the
                // last multi-unit entry as the largest. If the dialog returns no packagings,
                // nothing is applied.
                var saved = dlg.Packagings.OrderBy(p => p.UnitsCount).ToList();
                if (saved.Count == 0) return;

                ApplyManagedPendingPackagings(item, saved);
            }
            catch (Exception ex)
            {
                // Errors are shown in the screen's error panel instead of being thrown to the
                // command.
                ErrorMessage = "تعذّرت إدارة تعبئات الصنف الجديد: " + ex.Message;
            }
        }

        /// <summary>
        /// For a freshly-created item: store ALL drawer packagings (as
        /// pending ProductPackaging rows), select the LARGEST, and carry it in
        /// the legacy PendingPackagingName/Units fields so the save + drafts path
        /// still works unchanged. Testable without a dialog.
        /// </summary>
        internal static void ApplyManagedPendingPackagings(PurchaseInvoiceItemViewModel item, List<ProductPackaging> saved)
        {
            // Requires a non-empty list sorted by ascending UnitsCount. For example, [piece 1,
            // pack 6, carton 24] selects the carton at index 2 and keeps "carton"/24 as pending. A
            // list of only [1] clears the pending fields and selects index 0.
            item.AvailablePackagings = saved;             // multi-packaging UI
            var large = saved.LastOrDefault(p => p.UnitsCount > 1);
            if (large != null)                            // largest = default for pieces
            {
                item.PendingPackagingName = large.Name;
                item.PendingPackagingUnits = large.UnitsCount;
            }
            else
            {                                             // no packaging → retail(1)
                item.PendingPackagingName = null;
                item.PendingPackagingUnits = null;
            }
            var chosen = large ?? saved[0];
            item.CurrentPackagingIndex = saved.IndexOf(chosen);
            // None of these packagings has a stored row yet, so the line carries no packaging id.
            item.PackagingId = null;
            item.PackagingName = chosen.Name;
            item.PackagingUnits = chosen.UnitsCount;
            item.AlignSalePriceToPiece();                 // piece price straight, box ×units
        }

        /// <summary>
        /// Find new-product lines whose sale price leaves no gain over the purchase
        /// price. Normal-packaging lines compare the carton cost (unit ×
        /// packaging units) against the sale price (a normal carton sale = units ×
        /// sale); shared packaging compares the per-unit purchase against the
        /// defaulted piece price. Testable without a dialog.
        /// </summary>
        internal static List<PurchaseInvoiceItemViewModel> FindLosingNewLines(IEnumerable<PurchaseInvoiceItemViewModel> items)
        {
            // Only new-product lines are checked. Each one goes through AlignSalePriceToPiece
            // before LosesMoney reads its prices.
            var losers = new List<PurchaseInvoiceItemViewModel>();
            foreach (var item in items.Where(i => i.IsNewProduct))
            {
                item.AlignSalePriceToPiece();                 // default, honours IsSalePriceEdited
                if (LosesMoney(item))
                    losers.Add(item);
            }
            return losers;
        }

        internal static bool LosesMoney(PurchaseInvoiceItemViewModel item)
        {
            // Loss is judged on the PIECE basis — one sale piece
            // (box units → piece price; retail row / bigger pack → piece price /
            // type units) against one purchase piece. Pack prices on the row were
            // just bulk-written from the piece price, so a pack comparison would
            // compare a value that was just copied the other way (tautology,
            // Zero-Error-Matrix §16.D).
            if (item.ShowBoxSale)
            {
                // The box-sale branch compares piece against piece. For example, UnitPrice 1.2346
                // rounds to 1.235 and BoxSalePrice 1.20 stays 1.20, so the line loses. A zero or
                // negative price on either side is never flagged.
                var pieceP = decimal.Round(item.UnitPrice, 3);
                var pieceS = decimal.Round(item.BoxSalePrice, 2);
                return pieceP > 0m && pieceS > 0m && pieceS < pieceP;
            }
            // Zero units count as 1 to avoid dividing by zero. For example, UnitPrice 24 over 24
            // units gives a purchase piece of 1.000; SalePrice 22.80 gives a sale piece of 0.95,
            // so the line loses, while SalePrice 30 gives 1.25 and it does not.
            var units = item.PackagingUnits > 0 ? item.PackagingUnits : 1;
            var purchasePiece = decimal.Round(item.UnitPrice / units, 3);
            var salePiece = decimal.Round(item.SalePrice / units, 2);
            return purchasePiece > 0m && salePiece > 0m && salePiece < purchasePiece;
        }

        /// <summary>
        /// Turns the zero-based index into a 1-based list number. Purchase values are formatted
        /// with three decimals and sale values with two, matching the rounding LosesMoney uses.
        /// </summary>
        internal static string LosingLineText(PurchaseInvoiceItemViewModel item, int index)
        {
            var inv = CultureInfo.InvariantCulture;
            if (item.ShowBoxSale)
            {
                var box = PackQuantity.BoxName(item.PackagingName);
                var units = item.PackagingUnits.ToString(inv);
                return $"{index + 1}. {item.ProductName} (شراء {box} {units}={item.UnitPrice.ToString("N3", inv)}، بيعه={item.BoxSalePrice.ToString("N2", inv)})";
            }
            // Shared carton (or no packaging): compare piece cost vs piece sale.
            return $"{index + 1}. {item.ProductName} (شراء القطعة={item.PiecePurchasePrice.ToString("N3", inv)}، بيع القطعة={item.PieceSalePrice.ToString("N2", inv)})";
        }

        /// <summary>
        /// Does nothing for non-positive units or when no packaging has that unit count. Otherwise
        /// it takes the first match. Non-positive ids, such as -2 from ApplyPendingPackaging,
        /// become a null PackagingId.
        /// </summary>
        private static void SelectPackagingByUnits(PurchaseInvoiceItemViewModel item, int units)
        {
            if (units <= 0) return;
            var idx = item.AvailablePackagings.FindIndex(p => p.UnitsCount == units);
            if (idx < 0) return;
            var pkg = item.AvailablePackagings[idx];
            item.CurrentPackagingIndex = idx;
            item.PackagingId = pkg.Id > 0 ? pkg.Id : null;
            item.PackagingName = pkg.Name;
            item.PackagingUnits = pkg.UnitsCount;
        }

        /// <summary>Empties the draft — used by the rest-day handler (§11): after the operator
        /// decides to close the day, a stale draft must not pull them back a day later.</summary>
        public void ClearDraft() => DraftStore.Clear(DraftKey);

        /// <summary>Instrumented/test hook: persist the current line + header state
        /// immediately, bypassing the debounce.</summary>
        public void ForceSaveDraftForTest() => SaveDraftNow();

        /// <summary>
        /// Goes through LockedAsync, the same wrapper that product adds use on the screen.
        /// </summary>
        public Task AddProductForTestAsync(Product product, string? barcode = null)
            => LockedAsync(() => AddProductToInvoiceAsync(product, barcode));

        /// <summary>
        /// Calls EditProductAsync directly, with no lock wrapper.
        /// </summary>
        public Task EditProductForTestAsync(PurchaseInvoiceItemViewModel item)
            => EditProductAsync(item);

        public Task RelinkTaskForTest { get; private set; }

        public void SetAiModeForTest(int? draftId) => ActiveDraftId = draftId;

        /// <summary>
        /// Raises _relinkingDraft before waiting on the lock, so property changes made during
        /// reconciliation schedule no draft saves. The outer finally lowers the counter even if
        /// waiting fails.
        /// </summary>
        private async Task RelinkRestoredLinesAsync()
        {
            if (_productService == null)
                return;

            _relinkingDraft++;
            try
            {
                await _dbLock.WaitAsync();
                try
                {
                    // Works on a snapshot of Items, so changes to the collection during the await
                    // cannot break enumeration. Reconciliation errors are swallowed.
                    await ReconcileLinesAsync(Items.ToList(), enrichKept: false);
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Released in finally, so a failed reconciliation does not leave later
                    // database work blocked.
                    _dbLock.Release();
                }
            }
            finally
            {
                _relinkingDraft--;
            }

            // Runs after the lock is released and the counter is lowered, and runs even when
            // reconciliation failed.
            UpdateRowNumbers();
            CalculateTotal();
        }
    }
}
