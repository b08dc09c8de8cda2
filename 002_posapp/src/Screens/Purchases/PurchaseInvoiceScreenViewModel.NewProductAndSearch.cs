/*
 * Runs the stock-search and new-product side of a purchase invoice, on top of state held in the
 * rest of this partial view model. A scanned or typed code is first resolved against stock; if
 * that fails, it is resolved against the catalog, and otherwise the add-product dialog collects a
 * name, barcode, packaging and grouped barcodes. SaveNewProductAsync then rejects codes already on
 * the invoice, switches to the stock product when the code is already owned, and otherwise appends
 * a new-product row. Every product-service call is wrapped in _dbLock, and
 * AddProductToInvoiceAsync is only called while that lock is held. Focus is requested by setting a
 * flag true and then, about 100 ms later, back to false on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using pos_app.Models;
using pos_app.Shared.Behaviors;
using pos_app.Shared.Catalog;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Shared.Services.Drawer;
using pos_app.Screens.Purchases.ViewModels;
using pos_app.Screens.Inventory.Dialogs;

namespace pos_app.Screens.Purchases
{
    public partial class PurchaseInvoiceScreenViewModel
    {
        public Task<(bool success, string message, Purchase purchase)> SaveCreateForTestAsync(
            string paymentMethod, int? serviceId = null, decimal cash = 0m, decimal credit = 0m,
            decimal service = 0m, DateTime? date = null, DrawerChoice? drawer = null)
        {
            // Only rows that are neither empty nor invalid reach the shared save routine; blank
            // trailing rows and half-filled rows are dropped rather than failing the save.
            return SaveCreateCoreAsync(Items.Where(i => !i.IsEmpty && i.IsValid).ToList(),
                paymentMethod, serviceId, cash, credit, service, date, drawer);
        }

        public void ClearInvoice()
        {
            // In AI mode, unsaved rows are snapshotted and written to the active draft before the
            // mode is left, so clearing the screen does not lose them; an empty snapshot writes
            // nothing.
            if (IsAiMode)
            {
                var snapshot = TakeDirtySnapshot();
                if (snapshot.Count > 0)
                    WriteDraftSnapshotAsync(snapshot, ActiveDraftId);
            }

            ExitAiMode();
            ExitEditMode();
            // The flag is held true only while the rows are removed and the date is reset, and the
            // finally block clears it so an exception cannot leave it set.
            _isRestoringDraft = true;
            try
            {
                Items.Clear();
                InvoiceDate = DateTime.Now;
            }
            finally
            {
                _isRestoringDraft = false;
            }

            TotalAmount = 0m;
            Notes = string.Empty;
            SelectedProduct = null;
            SelectedProductName = string.Empty;
            SelectedProductQuantity = 0m;
            SelectedProductPurchasePrice = 0m;
            SelectedProductSalePrice = 0m;
            SearchBarcode = string.Empty;
            SearchResults.Clear();
            HasSearchResults = false;
        }

        public void LookupNewProductBarcode(string barcode, bool moveFocusIfMissing)
        {
            // Null input becomes an empty string and is trimmed before the lookup; the returned
            // task is discarded, so the caller does not wait for the lookup and failures are
            // handled inside it.
            _ = SearchReferenceProductAsync((barcode ?? string.Empty).Trim(), moveFocusIfMissing);
        }

        /// <summary>
        /// Tries stock first, then the catalog; only when both miss is the product treated as
        /// unknown. IsReferenceProduct ends true on a hit from either source and false on a miss or
        /// any error.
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
                // The lock covers only the single query and is released before the next acquire,
                // because the packaging query below takes it again.
                await _dbLock.WaitAsync();
                Product product;
                try
                {
                    product = await _productService.GetProductByBarcodeAsync(barcode);
                }
                finally
                {
                    _dbLock.Release();
                }

                if (product != null)
                {
                    NewProductName = product.Name;
                    IsReferenceProduct = true;
                    // A stock hit discards any earlier catalog hit, so ApplyCatalogPricesToNewLine
                    // will not apply catalog prices to this product.
                    _newProductCatalogHit = null;

                    var packs = new List<ProductPackaging>();
                    await _dbLock.WaitAsync();
                    try
                    {
                        // A failed packaging query is ignored and leaves the list empty, so the
                        // notice is still shown, just without pack labels.
                        packs = await _productService.GetProductPackagingsAsync(product.Id, PackagingAudience.All);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        _dbLock.Release();
                    }

                    // Single-unit packs are skipped and the rest are sorted by size; packs of 1,
                    // 12 and 6 units give the labels ×6 then ×12.
                    var packLabels = packs
                        .Where(k => k.UnitsCount > 1)
                        .OrderBy(k => k.UnitsCount)
                        .Select(k => $"×{k.UnitsCount}")
                        .ToList();
                    NewProductCatalogNotice = "موجود في المخزون باسم «" + product.Name + "»"
                        + (packLabels.Count > 0 ? " بتعبئاته (" + string.Join(" · ", packLabels) + ")" : "")
                        + " — «حفظ» يدرجه من المخزون";
                    return;
                }

                if (await TryFillNewProductFromCatalogAsync(barcode))
                {
                    IsReferenceProduct = true;
                    return;
                }

                IsReferenceProduct = false;
                // When nothing is found and the rule allows it, focus moves to the name box; the
                // name is cleared only when no link target is set, so text tied to a link target
                // is kept.
                if (AutoDraftRule.FocusMovesToName(moveFocusIfMissing, false))
                {
                    if (_linkTarget == null)
                        NewProductName = string.Empty;
                    ShouldFocusProductName = true;
                    _ = Task.Delay(100).ContinueWith(t =>
                    {
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => ShouldFocusProductName = false));
                    });
                }
            }
            catch (Exception)
            {
                IsReferenceProduct = false;
            }
        }

        public string NewProductCatalogNotice
        {
            get => _newProductCatalogNotice;
            private set => SetProperty(ref _newProductCatalogNotice, value, nameof(NewProductCatalogNotice));
        }

        /// <summary>
        /// Returns false when the catalog lookup throws or finds nothing, leaving the dialog fields
        /// untouched. On a hit it stores the hit for later price prefill, fills the name, and
        /// builds a notice listing the fields that were filled.
        /// </summary>
        private async Task<bool> TryFillNewProductFromCatalogAsync(string barcode)
        {
            CatalogHit hit;
            try
            {
                hit = await CatalogStore.FindAsync(barcode);
            }
            catch
            {
                return false;
            }

            if (hit == null)
                return false;

            var item = hit.Item;
            _newProductCatalogHit = hit;
            NewProductName = item.Name;
            var parts = new List<string> { "الاسم", "سعر البيع" };
            // The purchase-price label goes in second place, between name and sale price, and only
            // when the catalog has a price and no link target is set.
            if (item.PurchasePrice > 0m && _linkTarget == null)
                parts.Insert(1, "سعر الشراء");

            // Each catalog barcode is checked against stock while the lock is held; a failed
            // lookup counts the barcode as free rather than taken.
            if (item.IsGrouped && _linkTarget == null)
            {
                var free = new List<ProductVariant>();
                await _dbLock.WaitAsync();
                try
                {
                    foreach (var catalogBarcode in item.Barcodes)
                    {
                        var takenHere = false;
                        if (_productService != null)
                        {
                            try
                            {
                                var match = await _productService.ResolveBarcodeAsync(catalogBarcode.Barcode, true);
                                takenHere = match != null;
                            }
                            catch
                            {
                            }
                        }

                        if (!takenHere)
                            free.Add(new ProductVariant { Barcode = catalogBarcode.Barcode, VariantName = catalogBarcode.VariantName });
                    }
                }
                finally
                {
                    _dbLock.Release();
                }

                // The product becomes grouped only when at least two free barcodes remain. With
                // three catalog barcodes and two already in stock, one is left, so the dialog
                // stays ungrouped and the barcode field is not cleared.
                if (free.Count > 1)
                {
                    NewProductVariants = new ObservableCollection<ProductVariant>(free);
                    IsNewProductGrouped = true;
                    NewProductBarcode = string.Empty;
                    parts.Add($"{free.Count} باركودات (مجمَّع)");
                }
            }

            // Only the pack with the most units is prefilled: with packs of 6 and 24, the 24-unit
            // pack sets the packaging name and units.
            var largestPack = item.Packagings.OrderByDescending(k => k.Units).FirstOrDefault();
            if (largestPack != null && _linkTarget == null)
            {
                NewProductPackagingUnits = largestPack.Units.ToString();
                NewProductPackagingName = largestPack.Name;
                parts.Add($"تعبئة: {largestPack.Name} ×{largestPack.Units}");
            }

            NewProductCatalogNotice = "من الكتالوج: " + string.Join(" · ", parts);
            return true;
        }

        /// <summary>
        /// Catalog prices are per single unit and are scaled to the row's packaging. A sale price
        /// of 2.50 on a 24-unit pack becomes 60.00; a row with no packaging units counts as 1.
        /// </summary>
        private void ApplyCatalogPricesToNewLine(PurchaseInvoiceItemViewModel newItem)
        {
            var hit = _newProductCatalogHit;
            if (hit == null)
                return;

            var units = newItem.PackagingUnits > 0 ? newItem.PackagingUnits : 1;
            if (hit.Item.SalePrice > 0m)
                newItem.SalePrice = Math.Round(hit.Item.SalePrice * units, 2);
            if (hit.Item.PurchasePrice > 0m)
                newItem.UnitPrice = PurchaseLinePrefillRule.PackPurchasePrice(0m, hit.Item.PurchasePrice, units);
        }

        /// <summary>
        /// Resets every new-product field and any catalog hit before showing the dialog, so nothing
        /// carries over from the previous product.
        /// </summary>
        private void OpenAddProductDialog()
        {
            SetLinkTarget(null);
            _newProductCatalogHit = null;
            NewProductCatalogNotice = string.Empty;
            // When the missing-product panel is showing, the code the user searched for (kept in
            // ErrorDetail) becomes the new product's barcode.
            var missingBarcode = IsMissingProductPanel ? ErrorDetail.Trim() : string.Empty;
            NewProductBarcode = missingBarcode;
            NewProductName = string.Empty;
            NewProductPackagingName = string.Empty;
            NewProductPackagingUnits = string.Empty;
            IsReferenceProduct = false;
            LinkedToProductId = null;
            IsNewProductGrouped = false;
            NewProductVariants = new ObservableCollection<ProductVariant>();
            SetAddMode(false);
            ShowAddProductDialog = true;

            if (missingBarcode.Length > 0)
            {
                ErrorMessage = string.Empty;
                SearchBarcode = string.Empty;
                SearchResults.Clear();
                HasSearchResults = false;
                // Focus on the name box is requested after 250 ms, and only if the dialog is still
                // open by then; the flag is then reset after another 100 ms.
                _ = Task.Delay(250).ContinueWith(t => System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!ShowAddProductDialog)
                        return;
                    ShouldFocusProductName = true;
                    _ = Task.Delay(100).ContinueWith(t2 => System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                        new Action(() => ShouldFocusProductName = false)));
                })));
            }
        }

        /// <summary>
        /// Clears the same fields that OpenAddProductDialog sets, so closing and reopening always
        /// starts empty.
        /// </summary>
        private void CloseAddProductDialog(bool returnFocusToSearch = false)
        {
            ShowAddProductDialog = false;
            SetLinkTarget(null);
            NewProductBarcode = string.Empty;
            NewProductName = string.Empty;
            NewProductPackagingName = string.Empty;
            NewProductPackagingUnits = string.Empty;
            IsNewProductGrouped = false;
            NewProductVariants = new ObservableCollection<ProductVariant>();
            _newProductCatalogHit = null;
            NewProductCatalogNotice = string.Empty;
            if (returnFocusToSearch)
                RefocusSearchBox();
        }

        private void OpenNewProductGroupDialog()
        {
            try
            {
                var productName = string.IsNullOrWhiteSpace(NewProductName) ? "منتج جديد" : NewProductName;
                // The backup is built from new variant objects, so edits the dialog makes to the
                // shared objects in the working list cannot reach it; Cancel restores this backup.
                var previousVariants = new ObservableCollection<ProductVariant>(
                    NewProductVariants.Select(v => new ProductVariant { Barcode = v.Barcode, VariantName = v.VariantName }));
                var previousGrouped = IsNewProductGrouped;
                var variants = new ObservableCollection<ProductVariant>(NewProductVariants);
                // A plain single barcode that is not yet in the list is put first as the original
                // variant, so switching to grouped keeps it.
                if (!IsNewProductGrouped && !string.IsNullOrWhiteSpace(NewProductBarcode)
                    && !variants.Any(v => v.Barcode == NewProductBarcode.Trim()))
                {
                    variants.Insert(0, new ProductVariant { Barcode = NewProductBarcode.Trim(), VariantName = "أصلي" });
                }

                var dialog = new ProductBarcodesDialog(productName, variants, NewProductBarcode, true, 0, 0m);
                dialog.Owner = System.Windows.Application.Current.MainWindow;
                if (dialog.ShowDialog() == true)
                {
                    NewProductVariants = dialog.GetVariants();
                    // Accepting with at least one variant moves the product to grouped mode and
                    // clears the single barcode field; accepting an empty list turns grouping off.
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
                    NewProductVariants = previousVariants;
                    IsNewProductGrouped = previousGrouped;
                }
            }
            catch (Exception)
            {
                ErrorMessage = "حدث خطأ أثناء فتح نافذة الباركود المجمع";
            }
        }

        public Task GenerateNewProductBarcodeForTestAsync()
        {
            return GenerateNewProductBarcodeAsync();
        }

        /// <summary>
        /// Runs the generator without waiting on it from the command, and discards any exception so
        /// it cannot escape the async void method.
        /// </summary>
        private async void GenerateNewProductBarcode()
        {
            try
            {
                await GenerateNewProductBarcodeAsync();
            }
            catch (Exception)
            {
            }
        }

        private async Task GenerateNewProductBarcodeAsync()
        {
            // Without a product service this writes 13 random digits; nothing checks that code
            // against stock or the invoice.
            if (_productService == null)
            {
                var random = new Random();
                NewProductBarcode = string.Join("", Enumerable.Range(0, 13).Select(_ => random.Next(0, 10)));
                ShouldFocusProductName = true;
                _ = Task.Delay(100).ContinueWith(t =>
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => ShouldFocusProductName = false));
                });
                return;
            }

            // Barcodes already on invoice rows are passed to the service so it can avoid them;
            // these rows may not be in stock yet.
            var usedBarcodesInCurrentInvoice = Items
                .Where(item => !string.IsNullOrWhiteSpace(item.Barcode))
                .Select(item => item.Barcode)
                .ToList();

            string nextCode = null;
            await _dbLock.WaitAsync();
            try
            {
                nextCode = await _productService.NextInternalBarcodeAsync(usedBarcodesInCurrentInvoice);
            }
            catch (Exception)
            {
            }
            finally
            {
                _dbLock.Release();
            }

            // A service error is swallowed above and leaves the code null, so errors and empty
            // results both end in the same failure message, error sound and warning dialog.
            if (string.IsNullOrWhiteSpace(nextCode))
            {
                ErrorMessage = GenerateBarcodeFailedMessage;
                SoundManager.PlayError();
                DialogHelper.ShowWarning(GenerateBarcodeFailedMessage, "توليد الباركود");
                return;
            }

            NewProductBarcode = nextCode.Trim();
            ShouldFocusProductName = true;
            _ = Task.Delay(100).ContinueWith(t =>
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => ShouldFocusProductName = false));
            });
        }

        /// <summary>
        /// Validates the dialog, then in order diverts to the link target, rejects codes already on
        /// the invoice, handles codes already in stock, and only then builds a new-product row.
        /// Every early return except the invoice-duplicate case and the single-code stock case
        /// leaves the dialog open.
        /// </summary>
        private async Task SaveNewProductAsync()
        {
            var effectiveBarcode = NewProductBarcode;
            // For a grouped product the first variant's barcode stands for the row.
            if (IsNewProductGrouped && NewProductVariants.Count > 0)
                effectiveBarcode = NewProductVariants.First().Barcode;

            if (string.IsNullOrWhiteSpace(effectiveBarcode))
            {
                SoundManager.PlayError();
                // A missing barcode raises an event for the view to focus the barcode box, since
                // no focus flag exists for that box here.
                NewProductBarcodeFocusRequested?.Invoke(this, EventArgs.Empty);
                return;
            }

            if (string.IsNullOrWhiteSpace(NewProductName))
            {
                ShouldFocusProductName = true;
                _ = Task.Delay(100).ContinueWith(t =>
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => ShouldFocusProductName = false));
                });
                return;
            }

            List<string> newCodes;
            if (!IsNewProductGrouped || NewProductVariants.Count <= 0)
            {
                newCodes = new List<string> { effectiveBarcode.Trim() };
            }
            else
            {
                // Variant codes are trimmed, blanks are dropped, and duplicates are removed
                // case-insensitively, so "ab1" and "AB1 " count once.
                newCodes = NewProductVariants
                    .Select(v => (v.Barcode ?? string.Empty).Trim())
                    .Where(c => c.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            if (_linkTarget != null)
            {
                await SaveNewProductForLinkAsync(_linkTarget, effectiveBarcode, newCodes);
                return;
            }

            // A code matches an existing row case-insensitively after trimming the row's barcode.
            // The dialog is closed and that row is flagged instead of adding a second row.
            var duplicate = Items.FirstOrDefault(i =>
                newCodes.Any(c => c.Equals(i.Barcode?.Trim(), StringComparison.OrdinalIgnoreCase)));
            if (duplicate != null)
            {
                CloseAddProductDialog(false);
                FlagDuplicateRow(duplicate,
                    $"«{(string.IsNullOrWhiteSpace(duplicate.ProductName) ? effectiveBarcode : duplicate.ProductName)}» موجود في فاتورة الشراء الحالية (السطر {duplicate.RowNumber})");
                SoundManager.PlayWarning();
                return;
            }

            if (_productService != null)
            {
                var owners = new List<(string code, Product product)>();
                await _dbLock.WaitAsync();
                try
                {
                    foreach (var code in newCodes)
                    {
                        // If a lookup throws, the owners found before the error are kept and the
                        // rest of the codes go unchecked.
                        var match = await _productService.ResolveBarcodeAsync(code, true);
                        if (match != null)
                            owners.Add((code, match.Product));
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    _dbLock.Release();
                }

                if (owners.Count > 0)
                {
                    var (code, product) = owners[0];
                    // A single code already owned in stock adds that stock product rather than
                    // creating a duplicate, holding the lock as AddProductToInvoiceAsync requires.
                    // Only the first owner found is reported.
                    if (newCodes.Count == 1)
                    {
                        CloseAddProductDialog(false);
                        await _dbLock.WaitAsync();
                        try
                        {
                            await AddProductToInvoiceAsync(product, code);
                        }
                        finally
                        {
                            _dbLock.Release();
                        }
                        ErrorMessage = $"«{code}» موجود في المخزون باسم «{product.Name}» — أُدرج من المخزون لا صنفاً جديداً";
                        SoundManager.PlayWarning();
                        return;
                    }

                    // With several codes, one owned code blocks the save; the dialog stays open so
                    // the user can remove that code or add the existing product instead.
                    DialogHelper.ShowWarning(
                        $"الباركود {code} موجود في المخزون باسم «{product.Name}».\n"
                        + "أزله من أنواع الصنف الجديد، أو أدرج «" + product.Name + "» من البحث وأضف إليه الأنواع من زرّ الباركود في سطره.",
                        "الباركود مستعمل");
                    return;
                }
            }

            // The row is constructed with the service when one exists, so it can look products up;
            // the three handlers keep totals, deletion and product matches tied to this screen.
            var newItem = _productService != null
                ? new PurchaseInvoiceItemViewModel(_productService)
                : new PurchaseInvoiceItemViewModel();
            newItem.TotalChanged += OnItemTotalChanged;
            newItem.DeleteRequested += OnItemDeleteRequested;
            newItem.ProductFound += OnItemProductFound;
            newItem.Barcode = effectiveBarcode.Trim();
            newItem.ProductName = NewProductName.Trim();
            newItem.IsNewProduct = true;

            // A packaging is attached only when it has a name and more than one unit. For a
            // 24-unit carton, the row gets two placeholder options, the carton (id -2) first and
            // selected with 24 units, plus a single unit (id -1); the negative ids mark packagings
            // not yet saved.
            if (!string.IsNullOrWhiteSpace(NewProductPackagingName)
                && int.TryParse(NewProductPackagingUnits, out var packUnits) && packUnits > 1)
            {
                newItem.PendingPackagingName = NewProductPackagingName.Trim();
                newItem.PendingPackagingUnits = packUnits;
                var singlePack = new ProductPackaging { Id = -1, Name = "1", UnitsCount = 1, SalePrice = 0m, IsDefault = false };
                var bigPack = new ProductPackaging { Id = -2, Name = NewProductPackagingName.Trim(), UnitsCount = packUnits, SalePrice = 0m, IsDefault = false };
                newItem.AvailablePackagings = new List<ProductPackaging> { bigPack, singlePack };
                newItem.PackagingId = -2;
                newItem.PackagingName = bigPack.Name;
                newItem.PackagingUnits = bigPack.UnitsCount;
                newItem.CurrentPackagingIndex = 0;
            }

            if (IsLinkedProduct)
                newItem.LinkedToProductId = LinkedToProductId;

            // Variants are copied so later edits in the dialog cannot change the pending list
            // stored on the row.
            if (IsNewProductGrouped && NewProductVariants.Count > 0)
            {
                newItem.PendingVariants = NewProductVariants
                    .Select(v => new ProductVariant { Barcode = v.Barcode, VariantName = v.VariantName })
                    .ToList();
            }

            // Catalog prices are applied after the packaging is set, so they scale by the chosen
            // pack's units.
            ApplyCatalogPricesToNewLine(newItem);
            Items.Add(newItem);
            UpdateRowNumbers();
            SelectedItem = newItem;
            IsSelectedItemNewProduct = true;
            PreviousPurchasePrice = null;
            PreviousSalePrice = null;
            CloseAddProductDialog(false);
        }

        /// <summary>
        /// Each call increments the generation counter, even when it returns early, so any query
        /// still running drops its results when it finishes.
        /// </summary>
        private async Task SearchProductsAsync(string searchText)
        {
            var generation = ++_searchGeneration;
            if (string.IsNullOrWhiteSpace(searchText) || searchText.Length < 2)
            {
                SearchResults.Clear();
                HasSearchResults = false;
                return;
            }

            var trimmed = searchText.Trim();
            var fromScanner = SmartBarcodeInputBehavior.WasLastInputFromScanner;
            var allDigits = trimmed.All(char.IsDigit);
            // Scanner input and all-digit text are treated as barcodes, not names, so no name
            // search runs and the list is cleared.
            if (fromScanner || allDigits)
            {
                SearchResults.Clear();
                HasSearchResults = false;
                return;
            }

            if (_productService == null)
                return;

            await _dbLock.WaitAsync();
            try
            {
                var products = await _productService.SearchProductsAsync(searchText);
                // The generation is checked after the query and again on the UI thread, so a newer
                // keystroke always wins over an older query that finishes late.
                if (generation != _searchGeneration)
                    return;

                // The lock stays held through the stock fill and the UI update, so no other
                // database call runs in between.
                await PurchaseBoxStock.FillAsync(_productService, products);
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (generation != _searchGeneration)
                        return;
                    SearchResults.Clear();
                    _searchResultsQuery = trimmed;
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
            finally
            {
                _dbLock.Release();
            }
        }

        private void ClearSearch()
        {
            SearchBarcode = string.Empty;
            SearchResults.Clear();
            HasSearchResults = false;
            RefocusSearchBox();
        }

        public void RefocusSearchBox()
        {
            ShouldFocusSearchBox = true;
            _ = Task.Delay(100).ContinueWith(t =>
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => ShouldFocusSearchBox = false));
            });
        }

        /// <summary>
        /// The trimmed search text is passed along with the chosen product, and the search is
        /// cleared only after the product has been added.
        /// </summary>
        private async Task SelectSearchResultAsync(Product product)
        {
            if (product == null)
                return;

            var typed = SearchBarcode?.Trim();
            await LockedAsync(() => AddProductToInvoiceAsync(product, typed));
            ClearSearch();
        }

        private async Task AddProductFromSearchAsync()
        {
            if (string.IsNullOrWhiteSpace(SearchBarcode))
                return;
            if (_productService == null)
                return;

            await _dbLock.WaitAsync();
            try
            {
                ErrorMessage = string.Empty;
                var searchedBarcode = SearchBarcode.Trim();
                // Lookup order is an exact product barcode, then a purchase-packaging barcode,
                // then the first name-search result; only when all three miss is the code reported
                // as not found.
                var product = await _productService.GetProductByBarcodeAsync(searchedBarcode);
                if (product == null)
                {
                    var byPackaging = await _productService.GetProductByPackagingBarcodeAsync(searchedBarcode, PackagingAudience.Purchases);
                    if (byPackaging.Item1 != null)
                        product = byPackaging.Item1;
                }

                if (product != null)
                {
                    await AddProductToInvoiceAsync(product, searchedBarcode);
                    ClearSearch();
                    return;
                }

                if (SearchResults.Any() && _searchResultsQuery == searchedBarcode)
                {
                    await AddProductToInvoiceAsync(SearchResults.First(), searchedBarcode);
                    ClearSearch();
                    return;
                }

                ErrorMessage = NotFoundMessage;
                // The missing code is kept in ErrorDetail so that OpenAddProductDialog can prefill
                // it as the new product's barcode.
                ErrorDetail = searchedBarcode;
                // Text that looks like a barcode is cleared, ready for the next scan; typed text
                // is kept and the search box refocused so it can be corrected.
                if (SearchErrorPanel.LooksLikeBarcode(searchedBarcode))
                    SearchBarcode = string.Empty;
                else
                    RefocusSearchBox();
                SoundManager.PlayError();
            }
            catch (Exception)
            {
                ErrorMessage = "حدث خطأ أثناء البحث";
            }
            finally
            {
                _dbLock.Release();
            }
        }

        /// <summary>
        /// Wraps a single row so it uses the same flagging routine as several rows.
        /// </summary>
        private void FlagDuplicateRow(PurchaseInvoiceItemViewModel row, string message)
        {
            FlagRows(new[] { row }, message);
        }
    }
}
