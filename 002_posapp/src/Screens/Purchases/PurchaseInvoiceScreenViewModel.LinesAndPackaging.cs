/*
 * Handles the line-level work of purchase invoice entry. Line events and packaging changes
 * recalculate the invoice total, and every recalculation schedules a draft save. The
 * quick-packaging dialog callbacks save packagings and then add the pending product, clearing the
 * pending state first so focus and Enter work. In AI mode, edited lines are recorded by draft line
 * id, batched by a 700 ms dispatcher timer, read at flush time and written under the shared
 * _dbLock semaphore. Every database call here waits on that semaphore, so calls never overlap;
 * leaving, invoice numbering and price-outlier checks follow the same lock and unsaved-change
 * rules.
 */
using System;
using System.Collections.Generic;
using pos_app.Models;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using pos_app.Screens.Purchases.ViewModels;
using pos_app.Shared.Base;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Purchases
{
    /// <summary>
    /// شاشة فواتير المشتريات - ViewModel
    /// </summary>
    public partial class PurchaseInvoiceScreenViewModel : BaseViewModel
    {
        private void OnItemTotalChanged(object? sender, EventArgs e)
        {
            // Any line total change recalculates the invoice total, which also schedules a draft
            // save through CalculateTotal.
            CalculateTotal();
        }

        private void OnItemDeleteRequested(object? sender, EventArgs e)
        {
            // Only a PurchaseInvoiceItemViewModel sender is removed; any other sender is ignored.
            if (sender is PurchaseInvoiceItemViewModel item)
            {
                RemoveItem(item);
            }
        }

        /// <summary>
        /// عندما يتم العثور على المنتج، أضف سطر جديد
        /// </summary>
        private void OnItemProductFound(object? sender, EventArgs e)
        {
            // Only auto-add if this is the last item
            if (sender is PurchaseInvoiceItemViewModel item && Items.LastOrDefault() == item)
            {
                // A product found on any earlier row adds nothing, so editing existing rows never
                // lengthens the list.
                AddNewItem();
            }
        }

        /// <summary>
        /// once تحميل الإعدادات الحالية
        /// </summary>
        private void LoadInventorySettings()
        {
            // Reads the saved settings once; after that, OnSettingsChanged keeps both flags
            // current.
            var settings = SettingsService.Load();
            IsPackagingEnabled = settings.Inventory.EnablePackaging;
            _useLargestPackaging = settings.Purchases.UsesLargestPackaging();
        }

        /// <summary>
        /// عند تغيير الإعدادات
        /// </summary>
        private void OnSettingsChanged(object? sender, SettingsChangedEventArgs e)
        {
            // The old value is kept so only a change from enabled to disabled resets lines;
            // turning packaging back on leaves lines as they are.
            var wasEnabled = IsPackagingEnabled;
            IsPackagingEnabled = e.Settings.Inventory.EnablePackaging;

            // if تم إيقاف التعبئة، رجع كل العناصر للواحدة
            if (wasEnabled && !IsPackagingEnabled)
            {
                // Fire and forget - reset in background
                _ = ResetAllItemsToBasePackagingAsync();
            }

            // The largest-packaging flag is refreshed whether or not packaging was toggled.
            _useLargestPackaging = e.Settings.Purchases.UsesLargestPackaging();
        }

        /// <summary>
        /// رجوع جميع العناصر للوحدة الأساسية
        /// </summary>
        private async Task ResetAllItemsToBasePackagingAsync()
        {
            // Without a product service nothing is reset and the total is not recalculated.
            if (_productService == null) return;
            // Holds _dbLock for the whole loop so the product lookups never run alongside other
            // database calls from this screen.
            await _dbLock.WaitAsync();
            try
            {
                // ToList iterates over a copy, so the loop is unaffected if Items changes during
                // an await.
                foreach (var item in Items.ToList())
                {
                    // Only lines on a multi-unit packaging need resetting; a line at 1 unit is
                    // already at base.
                    if (item.PackagingUnits > 1)
                    {
                        // Get original product data to restore prices
                        Product? product = null;
                        try
                        {
                            // A missing or non-positive product id, or a failed lookup, leaves
                            // product null, so ResetToBasePackaging receives a null sale price.
                            product = item.ProductId.GetValueOrDefault() > 0
                                ? await _productService.GetProductByIdAsync(item.ProductId.Value)
                                : null;
                        }
                        catch (Exception) { /* Expected exception suppressed */ }

                        // Reset to base packaging
                        item.ResetToBasePackaging(product?.SalePrice);
                    }
                }
            }
            finally { _dbLock.Release(); }

            // Runs after the lock is released, because CalculateTotal also schedules a draft save.
            CalculateTotal();
        }

        /// <summary>
        /// دورة على التعبئات المتاحة للبند المحدد (في حالة وجود أكثر من تعبئة)
        /// </summary>
        private void CycleSelectedItemPackaging()
        {
            // With one packaging or none there is nothing to cycle to.
            if (SelectedItem == null || !SelectedItem.HasMultiplePackagings) return;

            SelectedItem.CycleToNextPackaging();
            AfterPackagingChanged(SelectedItem);
        }

        /// <summary>
        /// فتح قائمة تعبئات المنتج
        /// </summary>
        private void OpenPackagingMenu(PurchaseInvoiceItemViewModel item)
        {
            if (item == null || !IsPackagingEnabled) return;
            // Closes every other line's menu so at most one menu is open, which ChoosePackaging
            // relies on to find its target line.
            foreach (var i in Items)
            {
                if (!ReferenceEquals(i, item)) i.IsPackagingMenuOpen = false;
            }
            SelectedItem = item;
            // The menu opens only when the product has packagings; with none it stays closed,
            // though the line still becomes selected.
            item.IsPackagingMenuOpen = item.AvailablePackagings.Count > 0;
        }

        /// <summary>
        /// اختيار تعبئة معينة ويتم تفعيلها.
        /// Arabic: الـViewModel يحدّد العنصر المرتبط — لا يعتمد على النافذة الحالية التي قد تغيّرت بعد فتح القائمة.
        /// </summary>
        private void ChoosePackaging(ProductPackaging packaging)
        {
            if (packaging == null) return;
            // The line with the open menu takes priority over SelectedItem, since the selection
            // may have moved after the menu was opened.
            var target = Items.FirstOrDefault(i => i.IsPackagingMenuOpen) ?? SelectedItem;
            if (target == null) return;

            target.IsPackagingMenuOpen = false;
            SelectedItem = target;

            // Follow-up work runs only when SelectPackaging reports a change.
            if (target.SelectPackaging(packaging))
            {
                AfterPackagingChanged(target);
            }
        }

        /// <summary>
        /// بعد تفعيل تعبئة
        /// </summary>
        private void AfterPackagingChanged(PurchaseInvoiceItemViewModel item)
        {
            // Keeps the piece sale price and, for multi-unit packagings only, the box sale price
            // as reference values; on a 1-unit packaging the box value becomes null.
            PreviousSalePrice = item.PieceSalePrice;
            _previousBoxSale = item.PackagingUnits > 1 ? item.BoxSalePrice : null;
            // Refreshes the info for the focused field so it matches the new packaging.
            if (!string.IsNullOrEmpty(_currentFocusedField))
                UpdateFocusedFieldInfo(_currentFocusedField);
            CalculateTotal();
            pos_app.Shared.Services.SoundManager.PlayScanBeep();
        }

        /// <summary>
        /// once حفظ التعبئات من الحوار
        /// </summary>
        private async void OnQuickPackagingSave(List<ProductPackaging> newPackagings)
        {
            // Hides the dialog before any await so it cannot be used again while the save runs.
            ShowQuickPackagingDialog = false;

            // if لم يكن هناك منتج معلق, ارجع
            if (_pendingPackagingProduct is null || _productService == null)
            {
                // With no pending product there is nothing to add, so only the state is cleared
                // and focus returns to search.
                CleanupQuickPackagingDialog();
                RefocusSearchBox();
                return;
            }

            // Copies the pending product and barcode to locals because CleanupQuickPackagingDialog
            // nulls those fields before the product is added.
            var product = _pendingPackagingProduct;
            var searchedBarcode = _pendingPackagingBarcode;

            try
            {
                // التأكد من وجود تعبئة الواحدة
                if (!newPackagings.Any(p => p.UnitsCount == 1))
                {
                    // Guarantees a 1-unit packaging priced at the product's sale price. For
                    // example, a dialog that returns only a 12-unit box is saved as packagings of
                    // 1 and 12, with 1 first.
                    newPackagings.Insert(0, new ProductPackaging
                    {
                        ProductId = product.Id,
                        Name = "1",
                        UnitsCount = 1,
                        SalePrice = product.SalePrice,
                        IsDefault = false,
                        SortOrder = 0
                    });
                }

                // إلغاء أي تعبئة افتراضية
                foreach (var p in newPackagings)
                    p.IsDefault = false;

                // By this point every default flag has been cleared, so none of the saved
                // packagings is marked as default.
                bool saved;
                await _dbLock.WaitAsync();
                try
                {
                    // A refused save is shown, and the add below then skips the dialog.
                    var (success, errorMessage) = await _productService.SaveProductPackagingsAsync(product.Id, newPackagings, product.SalePrice);
                    saved = success;
                    if (!success)
                        ErrorMessage = string.IsNullOrWhiteSpace(errorMessage) ? "تعذّر حفظ العبوات" : errorMessage;
                }
                finally
                {
                    _dbLock.Release();
                }

                // Clean up dialog state BEFORE adding product (so Enter/focus works)
                CleanupQuickPackagingDialog();
                // The add runs under LockedAsync only after _dbLock was released by the save
                // above.
                if (!saved) _skipQuickPackagingForProduct = product.Id;
                await LockedAsync(() => AddProductToInvoiceAsync(product, searchedBarcode));
                _skipQuickPackagingForProduct = null;
            }
            catch (Exception)
            {
                CleanupQuickPackagingDialog();
                // If saving fails, the product is still added; its id sits in
                // _skipQuickPackagingForProduct only for the duration of the add, the same pattern
                // as the skip path.
                _skipQuickPackagingForProduct = product.Id;
                await LockedAsync(() => AddProductToInvoiceAsync(product, searchedBarcode));
                _skipQuickPackagingForProduct = null;
            }
        }

        /// <summary>
        /// عند تخطي إنشاء تعبئة
        /// </summary>
        private async void OnQuickPackagingSkip()
        {
            ShowQuickPackagingDialog = false;

            if (_pendingPackagingProduct != null)
            {
                var product = _pendingPackagingProduct;
                var searchedBarcode = _pendingPackagingBarcode;

                // Clean up dialog state BEFORE adding product (so Enter/focus works)
                CleanupQuickPackagingDialog();
                // The product id is set in _skipQuickPackagingForProduct only while this add runs
                // and is cleared straight after.
                _skipQuickPackagingForProduct = product.Id;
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
        /// تنظيف وضع حوار التعبئة السريعة
        /// </summary>
        private void CleanupQuickPackagingDialog()
        {
            if (QuickPackagingDialogVM != null)
            {
                // Unsubscribes both handlers before dropping the dialog view model, so a later
                // dialog's events reach this screen only once.
                QuickPackagingDialogVM.SaveRequested -= OnQuickPackagingSave;
                QuickPackagingDialogVM.SkipRequested -= OnQuickPackagingSkip;
                QuickPackagingDialogVM = null;
            }
            _pendingPackagingProduct = null;
            _pendingPackagingBarcode = null;
        }

        /// <summary>
        /// حساب إجمالي الفاتورة
        /// </summary>
        private void CalculateTotal()
        {
            // Lines with a zero or negative total are left out; for line totals 50, 0 and -10 the
            // invoice total is 50.
            TotalAmount = Items.Where(i => i.Total > 0).Sum(i => i.Total);
            ScheduleDraftSave();
        }

        private async Task ManagePackagingAsync(PurchaseInvoiceItemViewModel? item)
        {
            if (item == null || _productService == null) return;
            // A line without a positive product id either goes to pending-packaging handling if it
            // is a new product or gets an error message.
            if (!item.ProductId.HasValue || item.ProductId.Value <= 0)
            {
                if (item.IsNewProduct) { ManagePendingPackaging(item); return; }
                ErrorMessage = "هذا السطر بلا صنف — امسح باركوده أو اختره من البحث أوّلاً.";
                return;
            }
            try
            {
                // Reloads the product rather than trusting line data, because it may have been
                // deleted or deactivated since the line was added.
                var freshProduct = await LockedAsync(() => _productService.GetProductByIdAsync(item.ProductId.Value));
                if (freshProduct == null || !freshProduct.IsActive)
                { ErrorMessage = "الصنف الذي رُبط به السطر حُذف من المخزون بعد إدراجه — احذف السطر أو أضفه من «+ منتج جديد»."; return; }
                var dialog = new pos_app.Screens.Inventory.Dialogs.PackagingDialog(freshProduct) { Owner = Application.Current?.MainWindow };
                dialog.ShowDialog();
                // If the dialog reports no changes, the line is left untouched.
                if (!dialog.HasChanges) return;
                var packagings = await LockedAsync(() => _productService.GetProductPackagingsAsync(freshProduct.Id, PackagingAudience.Purchases));
                // Keeps the line's current unit count when a packaging with that count still
                // exists, and otherwise falls back to the first one. A line on 6 units after
                // packagings 1, 6, 24 gets index 1; if 6 was removed, it gets index 0 and 1 unit.
                var keepUnits = item.PackagingUnits;
                var defaultPkg = packagings.FirstOrDefault(p => p.UnitsCount == keepUnits) ?? packagings.FirstOrDefault();
                item.AvailablePackagings = packagings;
                item.CurrentPackagingIndex = defaultPkg != null ? Math.Max(0, packagings.IndexOf(defaultPkg)) : 0;
                if (defaultPkg != null)
                {
                    // A packaging with no positive id is stored as a null PackagingId.
                    item.PackagingId = defaultPkg.Id > 0 ? defaultPkg.Id : null;
                    item.PackagingName = defaultPkg.Name;
                    item.PackagingUnits = defaultPkg.UnitsCount;
                }
                // In AI mode the line is marked and flushed at once instead of waiting for the
                // timer.
                if (IsAiMode) { MarkDraftLineDirty(item); await FlushDraftAsync(); }
            }
            catch (Exception ex) { ErrorMessage = "تعذّرت إدارة التعبئات: " + ex.Message; }
        }

        private async Task OpenQuickMenuAsync()
        {
            try
            {
                var dialog = new pos_app.Shared.Components.QuickMenuDialog
                {
                    Owner = Application.Current?.MainWindow
                };
                // A cancelled dialog or a null selection adds nothing; the finally block returns
                // focus to search in every case.
                if (dialog.ShowDialog().GetValueOrDefault())
                {
                    Product? selectedProduct = dialog.SelectedProduct;
                    if (selectedProduct != null)
                        await LockedAsync(() => AddProductToInvoiceAsync(selectedProduct, null));
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = "خطأ في فتح القائمة السريعة: " + ex.Message;
            }
            finally
            {
                RefocusSearchBox();
            }
        }

        /// <summary>
        /// Edit product for the selected invoice item.
        /// Arabic: لـ«مربوط يدوياً» الذي لم يحفظ بعد نعرض اختيار التعبئة والسعر أولاً؛
        /// ما بعد الحفظ نفتح بطاقة الصنف — ويعاد تعبئة السطر من الصنف المحدَّث.
        /// </summary>
        private async Task EditProductAsync(PurchaseInvoiceItemViewModel? item)
        {
            if (item == null || _productService == null) return;
            // Lines that still need linking go to LinkItemAsync instead of the product card.
            if (item.NeedsLink) { await LinkItemAsync(item); return; }
            try
            {
                Product Product = null!;
                // With a positive product id, the product is reloaded and must still be active
                // before the card opens.
                if (item.ProductId.GetValueOrDefault() > 0)
                {
                    Product = await LockedAsync(() => _productService.GetProductByIdAsync(item.ProductId.Value));
                    if (Product == null || !Product.IsActive)
                    {
                        ErrorMessage = "الصنف الذي رُبط به السطر حُذف من المخزون بعد إدراجه — احذف السطر أو أضفه من «+ منتج جديد».";
                        return;
                    }
                }
                var dialog = new pos_app.Screens.Inventory.Dialogs.ProductDialog(Product) { Owner = Application.Current?.MainWindow };
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                ErrorMessage = "تعذّر فتح بطاقة المنتج: " + ex.Message;
                return;
            }
            // This second phase runs after the card closes, whether or not anything changed. It
            // reloads the product by id, or by barcode when the line has no id.
            try
            {
                var refreshed = await LockedAsync(async () =>
                {
                    Product? fresh = null;
                    if (item.ProductId.GetValueOrDefault() > 0)
                        fresh = await _productService.GetProductByIdAsync(item.ProductId.Value);
                    else if (!string.IsNullOrWhiteSpace(item.Barcode))
                        fresh = await _productService.GetProductByBarcodeAsync(item.Barcode!);
                    // A missing or inactive product returns false, so the line is not updated and
                    // nothing is saved.
                    if (fresh == null || !fresh.IsActive) return false;
                    // Applies the product inside the same LockedAsync call as the lookup, passing
                    // the line's current unit count.
                    await ApplyProductToLineAsync(item, fresh, item.PackagingUnits);
                    return true;
                });
                if (refreshed)
                {
                    // For AI lines, the card edit counts as a confirmed link: pending variants are
                    // dropped, the line is marked scanned, the verdict is set to the manual-link
                    // text and the reason is cleared.
                    if (item.IsAiLine)
                    { item.PendingVariants = null; item.IsScanned = true; item.MatchVerdict = DraftLineLinkResolver.VerdictLinked; item.MatchReason = null; }
                    // Writes the line to the draft at once; MarkDraftLineDirty and FlushDraftAsync
                    // both return early outside AI mode.
                    MarkDraftLineDirty(item);
                    await FlushDraftAsync();
                    RaiseAiProgress();
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = "تعذّر تحديث السطر من بطاقة المنتج: " + ex.Message;
            }
        }

        /// <summary>
        /// سجّل سطراً كـ«متسخ» لإعادة كتابته في المسوّدة — يُكتب بالجدولة الخفيفة
        /// لا بقفل لكل خلية، حتى لا تفرّغ الإتلافات والمواجهات في الوزن الخفيف.
        /// </summary>
        private void MarkDraftLineDirty(PurchaseInvoiceItemViewModel? item)
        {
            // Only lines in AI mode with a positive draft line id are tracked; all others are
            // ignored.
            if (!IsAiMode || item?.DraftLineId is not int id || id <= 0) return;
            // Locked because TakeDirtySnapshot reads and clears the same collection.
            lock (_dirtyLines) _dirtyLines.Add(id);
            // االتجميع خفيف: آخر ضغطة تكفي. الخروج والأرقام والحفظ يطلبون التفريغ فوراً
            if (_autoSaveTimer == null)
            {
                // The timer is created once and reused; its Tick handler stops it first, so each
                // burst of edits gives one flush.
                _autoSaveTimer = new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromMilliseconds(700) };
                _autoSaveTimer.Tick += async (_, _) => { _autoSaveTimer.Stop(); await FlushDraftAsync(); };
            }
            // Stop then Start restarts the 700 ms wait, so edits at 0, 300 and 600 ms produce a
            // single flush at about 1300 ms.
            _autoSaveTimer.Stop();
            _autoSaveTimer.Start();
        }

        private List<DraftLineSnapshot> TakeDirtySnapshot()
        {
            int[] ids;
            // Ids are copied and cleared under one lock, so an id marked while a write is running
            // goes into the next batch instead of being lost.
            lock (_dirtyLines)
            {
                if (_dirtyLines.Count == 0) return new List<DraftLineSnapshot>();
                ids = _dirtyLines.ToArray();
                _dirtyLines.Clear();
            }
            var rows = new List<DraftLineSnapshot>(ids.Length);
            foreach (var id in ids)
            {
                // Ids whose line is no longer in Items are skipped.
                var item = Items.FirstOrDefault(i => i.DraftLineId == id);
                // Values are read now, at flush time, so the draft receives each line's latest
                // state.
                if (item != null)
                    rows.Add(new DraftLineSnapshot(id, item.ProductId, item.Barcode,
                        item.Quantity, item.UnitPrice, item.PackagingUnits, item.IsScanned,
                        item.MatchVerdict, item.MatchReason));
            }
            return rows;
        }

        private async Task WriteDraftSnapshotAsync(List<DraftLineSnapshot> rows, int? draftId)
        {
            if (_aiDraftService == null) return;
            // Holds _dbLock across all line saves and the draft touch.
            await _dbLock.WaitAsync();
            try
            {
                foreach (var r in rows)
                    await _aiDraftService.SaveDraftLineAsync(r.Id, r.ProductId, r.Barcode,
                        r.Quantity, r.UnitPrice, r.PackagingUnits, r.IsScanned, r.Verdict, r.Reason);
                // The draft record is touched only when a draft id is present.
                if (draftId is int did) await _aiDraftService.TouchDraftAsync(did);
            }
            catch (Exception ex)
            {
                // The ids go back into the queue so the next flush writes these lines again.
                lock (_dirtyLines) foreach (var r in rows) _dirtyLines.Add(r.Id);
                ErrorMessage = "تعذّر حفظ أسطر المسوّدة: " + ex.Message;
            }
            finally { _dbLock.Release(); }
        }

        /// <summary>يفرّغ الأسطر المتسخة للمسوّدة — بأمر لحظتها لا بندف لقطات من زمن مضى.</summary>
        public async Task FlushDraftAsync()
        {
            // Returns early outside AI mode or without a draft service, in which case dirty ids
            // stay queued.
            if (_aiDraftService == null || !IsAiMode) return;
            var rows = TakeDirtySnapshot();
            if (rows.Count == 0) return;
            // ActiveDraftId is read at this moment; when it is null, lines are saved but no draft
            // is touched.
            await WriteDraftSnapshotAsync(rows, ActiveDraftId);
        }

        /// <summary>يحذف السطر من المسوّدة القانونية حتى لا يعود مع القائمة بعد الإعادة.</summary>
        private async Task DeleteDraftLineLockedAsync(int lineId)
        {
            if (_aiDraftService == null) return;
            await _dbLock.WaitAsync();
            // Deletion also waits on _dbLock, so it never overlaps a draft flush.
            try { await _aiDraftService.DeleteDraftLineAsync(lineId); }
            catch (Exception ex) { ErrorMessage = "تعذّر حذف السطر من المسوّدة: " + ex.Message; }
            finally { _dbLock.Release(); }
        }

        /// <summary>تقترح الشاشة تمريراً إلى هذا السطر (يستمع له الـCode-behind).</summary>
        public event EventHandler<PurchaseInvoiceItemViewModel>? ScrollToItemRequested;

        /// <summary>يتعلّم الرابط المؤكد بعد الحفظ الناجح.</summary>
        public async Task LearnSupplierCodesAsync()
        {
            // Needs both a draft service and a selected supplier, since codes are stored under the
            // supplier's id.
            if (_aiDraftService == null || Supplier == null) return;
            // Only AI lines with a supplier code and a positive product id are considered.
            foreach (var item in Items.Where(i => i.IsAiLine
                && !string.IsNullOrWhiteSpace(i.SupplierCode) && i.ProductId > 0))
            {
                // الربط اليدوي نفسه هو التأكيد
                if (item.IsScanned || item.MatchVerdict == DraftLineLinkResolver.VerdictRemembered)
                    await _aiDraftService.UpsertSupplierCodeAsync(Supplier.Id, item.SupplierCode,
                        item.ProductId!.Value, item.SupplierItemName, item.PackagingUnits, item.UnitPrice);
            }
        }

        /// <summary>
        /// Exit AI mode (called when user explicitly abandons the workspace).
        /// The draft stays in the database for later "resume".
        /// </summary>
        public void ExitAiMode()
        {
            // Only screen state is reset here; nothing is deleted through the draft service.
            ActiveDraftId = null;
            DraftPaperTotal = 0;
            RaiseAiProgress();
        }

        private void GoBack()
        {
            // A declined confirmation leaves the screen and its data unchanged.
            if (!ConfirmLeave())
                return;

            ClearInvoice();           // caller is navigating away, so just reset state
            OnBackRequested?.Invoke();
        }

        /// <summary>
        /// التحقق مما إن كان الخروج يحتاج تأكيداً.
        /// يطلب التأكيد فقط إن كان هناك سطر أو بيان غير مُدوّن في سجل الفاتورة.
        /// </summary>
        public bool ConfirmLeave()
        {
            // With no unsaved changes, leaving never prompts.
            if (!HasUnsavedChanges)
                return true;

            // The message depends on edit mode, AI mode, the supplier name (falling back to
            // SupplierName when no supplier is set) and the invoice number.
            return DialogHelper.ConfirmDestructive(
                pos_app.Shared.Helpers.LineLinkRule.LeaveMessage(
                    IsEditMode, IsAiMode,
                    Supplier?.Name ?? SupplierName, InvoiceNumber, false),
                "الخروج من الشاشة",
                "اخرج");
        }

        private void GoBackWithoutConfirmation()
        {
            // Resets and navigates without calling ConfirmLeave, so any unsaved lines are
            // discarded.
            ClearInvoice();
            OnBackRequested?.Invoke();
        }

        public async Task GenerateInvoiceNumberAsync()
        {
            // Without a purchase service, a local number is built from the current year and month
            // plus a fixed suffix instead of being read from the database.
            if (_purchaseService != null)
            {
                await _dbLock.WaitAsync();
                try { InvoiceNumber = await _purchaseService.GenerateInvoiceNumberAsync(); }
                finally { _dbLock.Release(); }
            }
            else
                InvoiceNumber = $"P-{DateTime.Now:yyyyMM}-XXXXX";
        }

        /// <summary>
        /// يوجد في القائمة أصناف ثمنها مختلف اختلافاً غير طبيعي عن آخر شراء لها،
        /// ولا يوجد شراء سابق قد يفسّر هذا الفرق (صنف جديد أو فاتورة سابقة فيها خطأ).
        /// يُرجَع كل صنف مع نتيجة فحصه (`Old` و«فاكتور فيه خطأ أو فرق كبير جداً»).
        /// </summary>
        private async Task<List<(PurchaseInvoiceItemViewModel Item, pos_app.Shared.Helpers.PurchasePriceSanityRule.Flag Flag)>> FindPriceOutliersAsync(
            IEnumerable<PurchaseInvoiceItemViewModel> items)
        {
            var result = new List<(PurchaseInvoiceItemViewModel Item, pos_app.Shared.Helpers.PurchasePriceSanityRule.Flag Flag)>();
            // Only existing, non-new products with a positive piece price are checked; new
            // products have no earlier purchase to compare against.
            var existing = items.Where(i => i.ProductId > 0 && !i.IsNewProduct && i.PiecePurchasePrice > 0).ToList();
            // Returns an empty list without taking the lock when nothing qualifies.
            if (existing.Count == 0 || _productService == null) return result;
            await _dbLock.WaitAsync();
            Dictionary<int, decimal> lastPriceByProduct;
            // One batched lookup covers all products; if it fails, the empty result is returned,
            // so no flags are reported.
            try { lastPriceByProduct = await _productService.GetPurchasePricesAsync(
                existing.Select(i => i.ProductId!.Value)); }
            catch { return result; }
            finally { _dbLock.Release(); }
            foreach (var it in existing)
            {
                // Products with no recorded purchase price are skipped.
                if (!lastPriceByProduct.TryGetValue(it.ProductId!.Value, out var oldCost)) continue;
                var flag = pos_app.Shared.Helpers.PurchasePriceSanityRule.Check(it.ProductName ?? "", it.PiecePurchasePrice, oldCost);
                // Only non-null flags from PurchasePriceSanityRule.Check are collected, each
                // paired with its line.
                if (flag != null) result.Add((it, flag));
            }
            return result;
        }
    }
}
