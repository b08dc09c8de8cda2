/*
 * Loads a saved AI-read purchase draft into editable invoice lines, links each line to a stock
 * product, and lets barcode scans confirm the suggested lines. LoadFromDraftAsync resolves each
 * draft line's link and swaps an inactive product for a live heir or unlinks it. It then fills
 * packaging and sale price through ApplyProductToLineAsync, which TryConfirmAiLineByBarcodeAsync
 * reuses when a scan lands on a line. Service calls go through _dbLock so loading and searching
 * never overlap, and loaded lines are subscribed so edits to saved fields mark their draft line
 * dirty. A side panel switches between new-product and flavour modes, searching products and
 * opening the barcodes dialog, while a new item keeps its variants in PendingVariants until saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using pos_app.Models;
using pos_app.Screens.Inventory.Dialogs;
using pos_app.Screens.Purchases.ViewModels;
using pos_app.Shared.Base;
using pos_app.Shared.Services;

namespace pos_app.Screens.Purchases;

public partial class PurchaseInvoiceScreenViewModel : BaseViewModel
{
    // ==================== AI progress (scan all suggested lines) ====================

    public int ScannedCount => Items.Count(i => i.IsScanned);

    public int AiLinesCount => Items.Count(i => i.IsAiLine);

    /// <summary>
    /// The text counts every AI line, scanned or not, so 3 scanned out of 10 suggested lines reads
    /// "3 / 10"; outside AI mode it is empty.
    /// </summary>
    public string ScanProgressText => IsAiMode
        ? $"{ScannedCount} / {AiLinesCount}"
        : string.Empty;

    /// <summary>
    /// These counters and the draft balance values are computed on read and raise nothing
    /// themselves, so this must be called after any change to scanned state or totals, or the
    /// progress and balance display stays stale.
    /// </summary>
    private void RaiseAiProgress()
    {
        OnPropertyChanged(nameof(ScannedCount));
        OnPropertyChanged(nameof(AiLinesCount));
        OnPropertyChanged(nameof(ScanProgressText));
        OnPropertyChanged(nameof(DraftBalanceDiff));
        OnPropertyChanged(nameof(IsDraftBalanced));
        OnPropertyChanged(nameof(DraftBalanceText));
    }

    /// <summary>
    /// تحميل مسودّة محفوظة: يبني أسطرها في وضع المراجعة.
    /// </summary>
    public async Task LoadFromDraftAsync(AiPurchaseDraft draft)
    {
        // This return comes before the try, so a missing draft or service leaves the screen
        // untouched and DraftLoaded is not raised.
        if (draft == null || _aiDraftService == null || _productService == null) return;
        
        // The lock is held for the whole rebuild, so a flavour search started meanwhile waits
        // until every line is built; the finally block always releases it.
        await _dbLock.WaitAsync();
        try
        {
            var lines = await _aiDraftService.GetDraftLinesAsync(draft.Id);
            var codeMap = await _aiDraftService.GetSupplierCodeMapAsync(draft.SupplierId);

            // أرقام الأصناف التي ثبتت سابقاً في أسطر هذه المسودّة.
            var confirmedIds = lines.Where(l => l.IsConfirmed && l.ConfirmedProductId.GetValueOrDefault() > 0)
                .Select(l => l.ConfirmedProductId!.Value).ToHashSet();

            // Items is cleared only after the bulk flag is set, and the finally block resets the
            // flag even when loading fails.
            ActiveDraftId = draft.Id;
            ClearLastSupplierCache();
            IsBulkLoading = true;
            foreach (var old in Items.ToList())
            {
                old.TotalChanged -= OnItemTotalChanged;
                old.DeleteRequested -= OnItemDeleteRequested;
                old.ProductFound -= OnItemProductFound;
            }
            Items.Clear();
            foreach (var line in lines)
            {
                var item = new PurchaseInvoiceItemViewModel(_productService)
                {
                    IsAiLine = true,
                    DraftLineId = line.Id,
                    SupplierCode = line.SupplierCode,
                    SupplierItemName = line.SupplierItemName,
                    MatchReason = line.MatchReason,
                };
                // The memory is looked up by the trimmed supplier code; a blank code leaves it
                // null, so the resolver receives product 0 with 0 confirmations.
                SupplierProductCode? memory = null;
                if (!string.IsNullOrWhiteSpace(line.SupplierCode))
                    codeMap.TryGetValue(line.SupplierCode.Trim(), out memory);
                // The resolver combines the line's confirmed product, suggested barcode, verdict,
                // reason, the remembered product and its confirmation count, and the suggested
                // product into one link carrying product id, scanned flag, verdict, reason and
                // source.
                var link = DraftLineLinkResolver.Resolve(
                    line.IsConfirmed, line.ConfirmedProductId, line.SuggestedBarcode, line.MatchVerdict,
                    line.MatchReason, memory?.ProductId ?? 0, memory?.TimesConfirmed ?? 0,
                    line.SuggestedProductId, line.MatchVerdict);
                // The link is then checked against confirmedIds, the product ids already confirmed
                // on lines of this draft, and the returned link is used for every later step.
                link = DraftLineLinkResolver.YieldToConfirmed(link, confirmedIds);
                var pid = link.ProductId;
                item.IsScanned = link.IsScanned;
                item.MatchVerdict = link.Verdict;
                if (!string.IsNullOrWhiteSpace(link.Reason)) item.MatchReason = link.Reason;

                // A paper packaging of zero or less counts as 1, so the piece quantity computed
                // below is never zeroed by the packaging.
                int invUnits = line.PackagingUnits > 0 ? line.PackagingUnits : 1;
                Product? product = null;
                if (pid.HasValue && pid.Value > 0)
                    product = await _productService.GetProductByIdAsync(pid.Value);

                // For a new-product link, the new barcode is resolved first: an active product
                // there is linked instead, its verdict is overwritten and the line is marked dirty
                // so the change is saved; otherwise the pending new product is rebuilt from the
                // link's barcode and name.
                if (link.Source == DraftLinkSource.NewProduct)
                {
                    // 🛡 لا يُنشأ الصنف مرّتين: إن صار باركود الصنف «الجديد» لصنف فعّال
                    // في المخزون نربط السطر به.
                    var already = (await _productService.ResolveBarcodeAsync(link.NewBarcode, true))?.Product;
                    if (already != null && already.IsActive)
                    {
                        product = already;
                        item.MatchVerdict = DraftLineLinkResolver.VerdictLinked;
                        item.MatchReason = null;
                        MarkDraftLineDirty(item);
                    }
                    else
                    {
                        RestorePendingNewProduct(item, link.NewBarcode, link.NewName);
                    }
                }

                // ربط بصنف مهمل: بدّل لوريثه الحيّ إن كان مدمجاً — لا وريث حي ⇒ نفك الربط.
                if (product != null && !product.IsActive)
                {
                    // An inactive product is replaced only when its barcode starts with _MERGED_
                    // and DeadBarcode.Original returns a non-empty barcode, and only by an active
                    // product found under that barcode; a failed lookup is swallowed and leaves
                    // heir null, so the line ends unlinked.
                    Product? heir = null;
                    var oldBc = Shared.Helpers.DeadBarcode.Original(product.Barcode, product.Id);
                    if (product.Barcode.StartsWith("_MERGED_", StringComparison.Ordinal) && !string.IsNullOrEmpty(oldBc))
                    {
                        try { heir = await _productService.GetProductByBarcodeAsync(oldBc); }
                        catch (Exception) { }
                    }
                    product = (heir != null && heir.IsActive) ? heir : null;
                }
                // لا يبقى السطر «ممسوحاً» بلا صنف فعلي.
                var demoted = DraftLineLinkResolver.DemoteIfProductMissing(link, product != null);
                // Demotion is judged from the link plus whether a product survived, and the item
                // is rewritten only when the scanned state actually changes, so a verdict set in
                // the new-product branch above is kept otherwise.
                if (demoted.IsScanned != item.IsScanned)
                {
                    item.IsScanned = demoted.IsScanned;
                    item.MatchVerdict = demoted.Verdict;
                    item.MatchReason = demoted.Reason;
                }

                // A linked line takes its packaging choices from the product; an unlinked line
                // only shows the paper packaging.
                if (product != null)
                    await ApplyProductToLineAsync(item, product, invUnits);
                else
                    ShowPaperPackaging(item, invUnits);

                // Price and quantity always come from the paper line; with packaging off they
                // become pieces, so 4 packs of 12 load as quantity 48 at the piece price.
                if (IsPackagingEnabled)
                {
                    item.UnitPrice = line.PackPrice;
                    item.Quantity = line.Quantity;
                }
                else
                {
                    item.UnitPrice = line.PiecePrice;
                    item.Quantity = line.Quantity * invUnits;
                }
                // The handlers are attached only after every field above is set, so filling the
                // line raises no total updates, delete requests or dirty marks.
                item.TotalChanged += OnItemTotalChanged;
                item.DeleteRequested += OnItemDeleteRequested;
                // ⚠️ AI draft edits must be noticed like any manual edit — otherwise a
                // corrected cost silently stays unsaved and the next draft restoration
                // (this very LoadFromDraftAsync) resurfaces the stale value as AI suggestion.
                item.PropertyChanged += OnDraftItemPropertyChanged;
                Items.Add(item);
            }

            // The paper total is set once after all lines; the notes are replaced only when the
            // draft carries a supplier invoice number.
            DraftPaperTotal = draft.PaperTotal;
            if (!string.IsNullOrWhiteSpace(draft.SupplierInvoiceNumber))
                Notes = "فاتورة المورد رقم " + draft.SupplierInvoiceNumber;
            UpdateRowNumbers();
            CalculateTotal();
            RaiseAiProgress();
        }
        catch (Exception ex)
        {
            // Lines added before the failure stay in Items; only the message reports the error.
            ErrorMessage = "تعذّر تحميل المسودّة: " + ex.Message;
        }
        finally
        {
            // Runs on success and failure alike: the bulk flag is cleared, the lock released, and
            // DraftLoaded raised so listeners always hear that loading ended.
            IsBulkLoading = false;
            _dbLock.Release();
            DraftLoaded?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>تحميل مسودّة بوضع الدفعة الكبيرة — تفاعل الأسطر والمجموع يُؤجَّل حتى النهاية.</summary>
    public bool IsBulkLoading { get; private set; }

    public event EventHandler? DraftLoaded;
    
    /// <summary>
    /// Try to match a scanned barcode against AI-suggested lines.
    /// If found: marks as scanned, loads product, and requests scroll.
    /// Returns true if the scan was handled here.
    /// </summary>
    public async Task<bool> TryConfirmAiLineByBarcodeAsync(string barcode, Product product)
    {
        // Returning false hands the scan back to the caller, which then treats it as an ordinary
        // scan.
        if (!IsAiMode || product is null) return false;

        // 1. مطابقة بمعرّف الصنف — لا بالباركود وحده: رقم صنف واحد يحمل صفاً رئيسياً
        //    + صفوفاً ثانوية، ومطابقة الباركود الأصلي وحده تختار الثانوي.
        var target = Items.FirstOrDefault(i =>
                         i.IsAiLine && !i.IsScanned && i.ProductId == product.Id)
                   ?? Items.FirstOrDefault(i =>
                         i.IsAiLine && !i.IsScanned
                         && !string.IsNullOrWhiteSpace(i.Barcode)
                         && string.Equals(i.Barcode, barcode, StringComparison.OrdinalIgnoreCase));

        // الصنف مربوط مسبقاً بسطر في المسودّة ⇒ انتقل إليه بدل إضافة سطر جديد.
        if (target is null)
        {
            // No unscanned line holds this product, so any AI line found here is already scanned
            // with it; the scan only selects and scrolls to that line and reports it as handled,
            // adding nothing.
            var marked = Items.FirstOrDefault(i =>
                i.IsAiLine && i.ProductId == product.Id);
            if (marked is not null)
            {
                SelectedItem = marked;
                ScrollToItemRequested?.Invoke(this, marked);
                ErrorMessage = $"«{product.Name}» موجود في المسودّة — السطر {marked.RowNumber}.";
                Shared.Services.SoundManager.PlayScanBeep();
                return true;
            }

            // Candidates are unscanned AI lines that have no product linked yet; AutoDraftRule
            // decides from their count whether the scan should fall back to a new line, signalled
            // by returning false.
            var unscannedSameId = Items.Where(i => i.IsAiLine
                                                   && !i.IsScanned
                                                   && !((i.ProductId ?? 0) > 0)).ToList();
            if (AutoDraftRule.ScanFallsBackToNewLine(IsAiMode, unscannedSameId.Count))
                return false;

            // مطابقة السعر: كلفة الصنف × تعبئة السطر مقابل سعر السطر — يُقبل الأعلى بفارق واضح فقط.
            var unitBuy = product.PurchasePrice;
            // Only candidates with packaging above 1 and a positive product cost are scored, by
            // the ratio of the smaller to the larger of cost times packaging and the line's unit
            // price: 3 at 0.97 or more, 2 at 0.90, 1 at 0.80. Cost 2.00 with packaging 12 gives
            // 24.00; against a line price of 23.50 the ratio is about 0.979, scoring 3.
            var scored = unscannedSameId
                .Select(i => { double s = 0; if (i.PackagingUnits > 1 && unitBuy > 0)
                { var pPack = unitBuy * i.PackagingUnits; if (i.UnitPrice > 0) { var box = (double)(Math.Min(pPack, i.UnitPrice) / Math.Max(pPack, i.UnitPrice)); if (box >= 0.97) s += 3.0; else if (box >= 0.90) s += 2.0; else if (box >= 0.80) s += 1.0; } }
                return (Item: i, Score: s); }).OrderByDescending(x => x.Score).ToList();
            // A lone candidate is compared with -1. The best line is accepted only with a score of
            // at least 2 and a lead of at least 1: scores 3 and 2 pass, while 2 and 2 fail and
            // report an error, still returning true so no new line is added.
            var best = scored[0]; var second = scored.Count > 1 ? scored[1].Score : -1;
            if (best.Score < 2.0 || Math.Abs(best.Score - second) < 1.0)
            {
                ErrorMessage = "«" + product.Name + "» لم أستطع تحديد سطره بيقين — اربطه بزرّ «+» في السطر المقصود.";
                SoundManager.PlayError();
                return true;
            }

            target = best.Item;
        }

        // The product is applied while the line is still unscanned, so the packaging note is
        // appended to its match reason before it is marked scanned; the progress counters are then
        // refreshed.
        await ApplyProductToLineAsync(target, product, target.PackagingUnits);
        target.IsScanned = true;
        target.MatchVerdict = DraftLineLinkResolver.VerdictScanned;
        SelectedItem = target;
        ScrollToItemRequested?.Invoke(this, target);
        RaiseAiProgress();
        return true;
    }

    private void OnDraftItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only properties named in DraftPersistedFields mark the line dirty; a null name, raised
        // for a change to all properties, is ignored.
        if (sender is not PurchaseInvoiceItemViewModel item) return;

        if (e.PropertyName == null || !DraftPersistedFields.Contains(e.PropertyName))
            return;

        MarkDraftLineDirty(item);
    }

    /// <summary>ربط صنف بسطر: يعبّئ كل حقوله ويبدّل اسم الشراء بالاسم الرسمي
    /// (مصدر الحقيقة هو صنف القاعدة لا نص المورد).</summary>
    private async Task ApplyProductToLineAsync(PurchaseInvoiceItemViewModel item, Product product, int invUnits)
    {
        // Linking clears the new-product state and any pending packaging, so a line that was a new
        // product carries none of its pending data once linked.
        if (item == null || product == null) return;
        item.ProductId = product.Id;
        item.Barcode = product.Barcode;
        item.ProductName = product.Name;
        item.IsFixedPrice = product.IsFixedPrice;
        item.StockQuantity = (decimal)product.Quantity;
        item.IsGrouped = product.IsGrouped;
        item.IsNewProduct = false;
        item.LinkedToProductId = null;
        item.PendingPackagingName = null;
        item.PendingPackagingUnits = null;
        if (invUnits <= 0) invUnits = 1;

        // Without packaging, or without a service, the line is fixed to single pieces, but the
        // sale price is still recorded.
        if (!IsPackagingEnabled || _productService == null)
        {
            item.PackagingName = "1"; item.PackagingUnits = 1;
            item.SetCardSalePrice(product.SalePrice);
            return;
        }

        // خيارات الشراء فقط
        var packagings = await _productService.GetProductPackagingsAsync(
            product.Id, PackagingAudience.Purchases);
        // Only purchase packagings are passed in; DraftLinePackagingRule decides the display list,
        // the selected index and the packaging fields from the paper units, sale price and
        // fixed-price flag.
        var decision = DraftLinePackagingRule.Compose(invUnits, packagings, product.SalePrice, product.IsFixedPrice);
        item.AvailablePackagings = decision.Display;
        item.CurrentPackagingIndex = decision.SelectedIndex;
        item.PackagingId = decision.PackagingId;
        item.PackagingName = decision.PackagingName;
        item.PackagingUnits = decision.PackagingUnits;

        // الكرت يسجّل سعر البيع الحي (القاعدة) عند كل ربط
        item.SetCardSalePrice(product.SalePrice);

        // سطر غير ممسوح: يُلحق بسبب المطابقة ما تقوله تعبئة الورقة مقابل أكبر تعبئة للصنف.
        if (!item.IsScanned)
        {
            // The note is added only when the paper packaging equals the product's largest
            // packaging or differs from it; the Contains check keeps a repeated link from adding
            // it twice, and notes are joined with " · ".
            var rel = decision.MatchesLargest ? $"تعبئة الورقة ({decision.PackagingUnits}) تساوي أكبر تعبئة للصنف — تطابقٌ يقوّي الربط"
                : decision.LargestMismatch > 0 ? $"⚠ تعبئة الورقة {decision.PackagingUnits} وأكبر تعبئة عندنا {decision.LargestMismatch} — تحقّق من الصنف" : null;
            if (rel is not null && !(item.MatchReason ?? "").Contains(rel))
                item.MatchReason = string.IsNullOrWhiteSpace(item.MatchReason) ? rel : item.MatchReason + " · " + rel;
        }
    }

    public ICommand EditProductCommand { get; private set; }
    public ICommand ManagePackagingCommand { get; private set; }
    public ICommand ShowBarcodeCommand { get; private set; }

    // ==================== وضع الإضافة المرن داخل لوحة «جديد» ====================

    /// <summary>
    /// وضع إضافة السطر في اللوحة الجانبية: «جديد» أو «نوع صنف».
    /// لا يُحفظ في المسودة — في كل فتح يبدأ بوضع «جديد».
    /// </summary>
    public bool IsFlavorMode
    {
        get => _isFlavorMode;
        // IsNewProductMode is derived from the same field, so its change is raised only when the
        // flavour flag really changes.
        private set { if (SetProperty(ref _isFlavorMode, value)) OnPropertyChanged(nameof(IsNewProductMode)); }
    }
    public bool IsNewProductMode => !_isFlavorMode;

    public ICommand ShowNewProductModeCommand { get; private set; }
    public ICommand ShowFlavorModeCommand { get; private set; }
    public ICommand PickFlavorProductCommand { get; private set; }

    public bool HasFlavorResults
    {
        get => _hasFlavorResults;
        set => SetProperty(ref _hasFlavorResults, value);
    }

    /// <summary>النتيجة المختارة في قائمة «نوع صنف».</summary>
    public Product? SelectedFlavorResult
    {
        get => _selectedFlavorResult;
        set => SetProperty(ref _selectedFlavorResult, value);
    }

    /// <summary>نص البحث في صندوق «نوع صنف».</summary>
    public string? FlavorSearchText
    {
        get => _flavorSearchText;
        set
        {
            // Each changed text starts a search without awaiting it; the search cancels the
            // previous one itself, so only the latest text can fill the results.
            if (SetProperty(ref _flavorSearchText, value))
            {
                OnPropertyChanged(nameof(HasFlavorSearchText));
                _ = SearchFlavorHostAsync(value);
            }
        }
    }
    public bool HasFlavorSearchText => !string.IsNullOrWhiteSpace(_flavorSearchText);

    /// <summary>يُطلق عند التحويل إلى «نوع صنف» لنقل التركيز إلى صندوق البحث.</summary>
    public event EventHandler? FlavorSearchFocusRequested;
    /// <summary>لنقل التركيز إلى باركود «جديد».</summary>
    public event EventHandler? NewProductBarcodeFocusRequested;

    /// <summary>
    /// Switching to flavour mode empties the search text, whose setter starts a search that closes
    /// results because the text is under two characters; switching back only clears the error.
    /// </summary>
    private void SetAddMode(bool flavor)
    {
        IsFlavorMode = flavor;
        ErrorMessage = string.Empty;
        if (flavor)
        {
            FlavorSearchText = string.Empty;
            CloseFlavorResults();
            FlavorSearchFocusRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private void CloseFlavorResults()
    {
        FlavorResults.Clear();
        HasFlavorResults = false;
        SelectedFlavorResult = null;
    }

    /// <summary>
    /// بحث «نوع صنف»: مؤجّل للكتابة اليدوية وفوري للماسح؛
    /// نتيجة ماسح وحيدة تفتح أنواعها مباشرة.
    /// </summary>
    private async Task SearchFlavorHostAsync(string? query)
    {
        // Each call cancels the previous search and keeps its own token source, which the later
        // checks use to drop stale work.
        _flavorCts?.Cancel();
        var cts = new CancellationTokenSource();
        _flavorCts = cts;

        var q = (query ?? string.Empty).Trim();
        // Queries shorter than two characters after trimming close the results instead of
        // searching.
        if (q.Length < 2 || _productService == null)
        {
            CloseFlavorResults();
            return;
        }

        // Input counts as scanned when the barcode behaviour says so or the query is all digits;
        // scanned input searches at once, typed input waits 180 ms, and a newer keystroke cancels
        // the wait.
        bool scanned = Shared.Behaviors.SmartBarcodeInputBehavior.WasLastInputFromScanner
            || q.All(char.IsDigit);

        try
        {
            // الكتابة اليدوية تُمهَل حتى يتوقف الإدخال
            await Task.Delay(scanned ? 0 : 180, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        if (cts.IsCancellationRequested) return;

        try
        {
            // The search and the box-stock fill share one lock hold, and the finally block
            // releases it even if either throws.
            await _dbLock.WaitAsync();
            List<Product> found;
            try { found = await _productService.SearchProductsAsync(q);
                await PurchaseBoxStock.FillAsync(_productService, found); }
            finally { _dbLock.Release(); }

            // Checked again after the lock, because a slower older search could otherwise
            // overwrite newer results.
            if (cts.IsCancellationRequested) return;

            // نتيجة وحيدة من الماسح ⇒ افتح أنواعها مباشرة
            if (scanned && found.Count == 1)
            {
                await OpenFlavorsForAsync(found[0]);
                return;
            }

            FlavorResults.Clear();
            // At most 30 products are shown, in the order the search returned them.
            foreach (var p in found.Take(30))
                FlavorResults.Add(p);
            HasFlavorResults = FlavorResults.Count > 0;
        }
        catch
        {
            // Any failure just closes the results; no error message is shown.
            CloseFlavorResults();
        }
    }

    /// <summary>
    /// يفتح باركودات/أنواع الصنف المختار، ثم يربط السطر المستهدف به إن تغيّرت.
    /// </summary>
    private async Task OpenFlavorsForAsync(Product product)
    {
        if (product == null || _productService == null) return;
        // تنظيف الطبقة العابرة مبكراً
        CloseFlavorResults();
        // The link target is read before the dialog opens, so linking uses the line that was
        // targeted at that moment, and only if the dialog reports changes.
        var linkTarget = _linkTarget;
        try
        {
            var variants = await LockedAsync(() => _productService.GetProductVariantsAsync(product.Id));
            var dialog = new ProductBarcodesDialog(product, variants) { Owner = Application.Current?.MainWindow };
            dialog.ShowDialog();
            CloseAddProductDialog(true);
            if (linkTarget != null && dialog.HasChanges)
                await LinkTargetToFlavorHostAsync(linkTarget, product.Id);
        }
        catch (Exception ex)
        {
            ErrorMessage = "تعذّر فتح باركودات الصنف: " + ex.Message;
        }
    }

    /// <summary>باركودات صنف السطر — نفس حوار المخزون.</summary>
    private async Task ShowBarcodeAsync(PurchaseInvoiceItemViewModel? item)
    {
        // A line with no product opens the in-memory variants dialog if it is a new product;
        // otherwise only an error is shown.
        if (item == null || _productService == null) return;
        // سطر بلا صنف: الصنف الجديد يفتح حوار أنواعه المؤقّت.
        if ((item.ProductId ?? 0) <= 0)
        {
            if (item.IsNewProduct)
            {
                ShowDraftVariantsDialog(item);
                return;
            }
            ErrorMessage = "هذا السطر بلا صنف — امسح باركوده أو اختره من البحث أوّلاً.";
            return;
        }
        List<ProductVariant> variants;
        Product? product, freshProduct;
        ProductBarcodesDialog dialog;
        try
        {
            // ملف الصنف المحدَّث من القاعدة لا نسخة السطر
            product = await LockedAsync(() => _productService.GetProductByIdAsync(item.ProductId!.Value));
            if (product == null || !product.IsActive)
            {
                ErrorMessage = "الصنف الذي رُبط به السطر حُذف من المخزون بعد إدراجه — احذف السطر أو أضفه من «+ منتج جديد».";
                return;
            }
            variants = await LockedAsync(() => _productService.GetProductVariantsAsync(product.Id));
            dialog = new ProductBarcodesDialog(product, variants) { Owner = Application.Current?.MainWindow };
            dialog.ShowDialog();
            // An unchanged dialog leaves the line as it was.
            if (!dialog.HasChanges) return;
            // التحديث الحي لهوية السطر: باركود/نوع مجموعة من مصدر الحقيقة
            freshProduct = await LockedAsync(() => _productService.GetProductByIdAsync(product.Id));
            // If the product is gone or inactive after the dialog, the line keeps its old barcode
            // and grouped flag.
            if (freshProduct == null || !freshProduct.IsActive) return; // صنف اندمج أثناء الحوار
            item.Barcode = freshProduct.Barcode;
            item.IsGrouped = freshProduct.IsGrouped;
            // التعبئات والسعر لا تُمسّ — فقط هوية الصنف
        }
        catch (Exception ex)
        {
            ErrorMessage = "تعذّر فتح باركودات الصنف: " + ex.Message;
        }
    }

    internal static void ApplyDraftVariants(PurchaseInvoiceItemViewModel item, List<ProductVariant> variants)
    {
        // Blank barcodes are dropped, barcodes and names trimmed, blank names stored as null, and
        // duplicates by exact barcode keep the first: "111", "111 ", "222" become 111 and 222.
        var distinct = variants
            .Where(v => !string.IsNullOrWhiteSpace(v.Barcode))
            .Select(v => new ProductVariant { Barcode = v.Barcode.Trim(), VariantName = string.IsNullOrWhiteSpace(v.VariantName) ? null : v.VariantName.Trim(), })
            .GroupBy(v => v.Barcode)
            .Select(g => g.First())
            .ToList();

        // With no usable barcode the line is left untouched; one barcode sets it without pending
        // variants, and two or more keep the list and mark the line grouped, with the first
        // barcode as the line's own.
        if (distinct.Count == 0) return;
        item.PendingVariants = distinct.Count > 1 ? distinct : null;
        item.Barcode = distinct[0].Barcode;
        item.IsGrouped = distinct.Count > 1;
    }

    /// <summary>
    /// الأصناف الجديدة لا تدخل القاعدة قبل الحفظ: أنواعها تُحفظ في السطر.
    /// </summary>
    internal void ShowDraftVariantsDialog(PurchaseInvoiceItemViewModel item)
    {
        try
        {
            // The pending variants are copied into new objects, so edits inside the dialog reach
            // the line only through ApplyDraftVariants.
            var existing = (item.PendingVariants ?? [])
                .Select(v => new ProductVariant
                {
                    Barcode = v.Barcode,
                    VariantName = v.VariantName,
                })
                .ToList();

            // لا أنواع بعد: الباركود الحالي هو النوع الأصلي.
            var barcode = (item.Barcode ?? string.Empty).Trim();
            if (existing.Count == 0 && barcode.Length > 0)
                existing.Add(new ProductVariant { Barcode = barcode, VariantName = "أصلي" });

            // The price passed is per piece: a sale price of 30 over a packaging of 12 becomes
            // 2.5, while a packaging of 1 passes the sale price as it is.
            var dialog = new ProductBarcodesDialog(
                string.IsNullOrWhiteSpace(item.ProductName) ? "منتج جديد" : item.ProductName,
                new System.Collections.ObjectModel.ObservableCollection<ProductVariant>(existing),
                barcode,
                true,
                0,
                item.PackagingUnits > 1 ? Math.Round(item.SalePrice / item.PackagingUnits, 2) : item.SalePrice);
            dialog.Owner = Application.Current?.MainWindow;
            // When the override is set it replaces ShowDialog and no result is checked, so the
            // variants are always applied; otherwise only a confirmed dialog applies them.
            if (DraftVariantsDialogOverride != null)
            {
                DraftVariantsDialogOverride.Invoke(dialog);
            }
            else if (dialog.ShowDialog() != true)
            {
                return;
            }

            ApplyDraftVariants(item, dialog.GetVariants().ToList());
        }
        catch (Exception ex)
        {
            ErrorMessage = "تعذّر فتح أنواع الصنف الجديد: " + ex.Message;
        }
    }
}
