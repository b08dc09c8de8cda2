/*
 * Reconciles typed purchase-invoice lines with catalog products, restores a supplier's saved
 * draft, manages adding and removing rows, and compares the screen total with a paper total in AI
 * mode. ReconcileLinesAsync turns each line into facts, hands them to PurchaseLineReconciler and
 * applies each returned decision back onto the line. Its two callers are ReconcileBeforeSaveAsync,
 * which waits for _dbLock and blocks or confirms the save, and the debounced inventory-change
 * tick, which retries only unlinked lines and skips the round when the lock is busy. Every row put
 * into Items gets its TotalChanged, DeleteRequested and ProductFound handlers subscribed, and
 * every removal path unsubscribes them. RestoreDraft rebuilds rows while _isRestoringDraft is set,
 * then starts a relink without awaiting it.
 */
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Screens.Purchases.ViewModels;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using System.Windows;
using pos_app.Shared.Drafts;
using pos_app.Shared.Events;
using System.Windows.Threading;

namespace pos_app.Screens.Purchases
{
    public partial class PurchaseInvoiceScreenViewModel : BaseViewModel
    {
        /// <summary>يقرّر لكلّ سطرٍ: إبقاءٌ، أو ربطٌ بصنفٍ موجود، أو وسمُه منتجاً جديداً، أو حاجةٌ لقرار التاجر.</summary>
        private async Task<(List<(PurchaseInvoiceItemViewModel Item, string Reason)> Linked, List<(PurchaseInvoiceItemViewModel Item, string Reason)> Attention)> ReconcileLinesAsync(
            IList<PurchaseInvoiceItemViewModel> lines, bool enrichKept)
        {
            // Both lists start empty and are returned in every path, so callers always receive two
            // non-null lists.
            var linked = new List<(PurchaseInvoiceItemViewModel Item, string Reason)>();
            var attention = new List<(PurchaseInvoiceItemViewModel Item, string Reason)>();
            // With no product service or no lines, the reconciler is never called and both lists
            // come back empty.
            if (_productService == null || lines.Count == 0) return (linked, attention);

            // Turns the reconciler's (barcode, name) pairs back into ProductVariant objects so
            // they can be stored as the line's pending variants.
            static List<ProductVariant> ToVariants(IEnumerable<(string, string)> pending)
                => pending.Select(v => new ProductVariant { Barcode = v.Item1, VariantName = v.Item2 }).ToList();

            // Each LineFacts carries the line's position in this list, which is how a decision's
            // Index maps back to lines[d.Index]. A null PendingVariants is passed on as an empty
            // pair list.
            var facts = lines.Select((it, idx) => new Shared.Helpers.LineFacts(idx, it.ProductId, it.Barcode, it.ProductName,
                    it.IsNewProduct, it.LinkedToProductId,
                    (it.PendingVariants ?? new System.Collections.Generic.List<ProductVariant>()).Select(v => (v.Barcode, v.VariantName)).ToList()))
                .ToList();

            // Decisions are applied one at a time in the order returned, and each may await
            // enrichment, so lines change one after another.
            foreach (var d in await PurchaseLineReconciler.DecideAsync(_productService, facts, true))
            {
                var item = lines[d.Index];
                try
                {
                    switch (d.Action)
                    {
                        // Keep on a line linked to a product only enriches it (when enrichKept)
                        // and sets proposed variants; with no proposed variants its existing
                        // PendingVariants stays. On a new-product line PendingVariants is
                        // replaced, or cleared when none are proposed. Any other Keep changes
                        // nothing.
                        case LineLinkAction.Keep:
                            if (d.Product != null && !item.IsNewProduct)
                            {
                                if (enrichKept) await EnrichLineFromProductAsync(item, d.Product);
                                if (d.VariantsToCreate.Count > 0)
                                    item.PendingVariants = ToVariants(d.VariantsToCreate);
                            }
                            else if (item.IsNewProduct)
                            {
                                item.PendingVariants = d.VariantsToCreate.Count > 0 ? ToVariants(d.VariantsToCreate) : null;
                            }
                            break;

                        // The line is enriched first, then every new-product marker (link target,
                        // pending packaging, variants) is cleared, so saving no longer treats it
                        // as a product to create. It goes into the linked list for the caller to
                        // report.
                        case LineLinkAction.LinkExisting:
                            await EnrichLineFromProductAsync(item, d.Product);
                            item.IsNewProduct = false;
                            // Only an AI line whose verdict still reads as a new product switches
                            // to the manual-link verdict with its reason cleared; any other
                            // verdict is left alone.
                            if (item.IsAiLine && item.MatchVerdict == DraftLineLinkResolver.VerdictNewProduct)
                            {
                                item.MatchVerdict = DraftLineLinkResolver.VerdictLinked;
                                item.MatchReason = null;
                            }
                            item.LinkedToProductId = null;
                            item.PendingPackagingName = null;
                            item.PendingPackagingUnits = null;
                            item.PendingVariants = d.VariantsToCreate.Count > 0 ? ToVariants(d.VariantsToCreate) : null;
                            // The selected-row flag is a separate property, so it has to be reset
                            // by hand when the selected line stops being new.
                            if (ReferenceEquals(SelectedItem, item)) IsSelectedItemNewProduct = false;
                            linked.Add((item, d.Reason));
                            break;

                        // MarkNew only sets the flag and adds the line to neither list.
                        case LineLinkAction.MarkNew:
                            item.IsNewProduct = true;
                            break;

                        case LineLinkAction.Attention:
                            // In AI mode an unlinked paper line gets a fixed message telling the
                            // merchant to link it with the row's + button, instead of the
                            // reconciler's reason.
                            attention.Add((item, IsAiMode && item.NeedsLink
                                ? "سطر الورقة غير مربوطٍ بصنف — اربطه بزرّ «+» في سطره"
                                : d.Reason));
                            break;
                    }
                }
                catch (Exception)
                {
                    // سطرٌ واحدٌ فاشل لا يوقف بقيّة الأسطر
                }
            }
            return (linked, attention);
        }

        /// <summary>
        /// Copies the product's identity and card fields onto the line, reloads its purchase
        /// packagings, then restores price and quantity. Quantity, unit price, piece sale price and
        /// units are captured before any field is overwritten, so the merchant's values can be put
        /// back at the end.
        /// </summary>
        private async Task EnrichLineFromProductAsync(PurchaseInvoiceItemViewModel item, Product product)
        {
            decimal qty = item.Quantity;
            decimal unit = item.UnitPrice;
            decimal piece = item.PieceSalePrice;
            int units = item.PackagingUnits;

            item.ProductId = product.Id;
            item.Barcode = product.Barcode;
            item.ProductName = product.Name;
            item.IsGrouped = product.IsGrouped;
            item.IsFixedPrice = product.IsFixedPrice;
            item.StockQuantity = (decimal)product.Quantity;

            // Packagings load only when packaging is enabled. Within the loop a one-unit pack
            // takes the product's sale price, and a multi-unit pack of a non-fixed-price product
            // takes price times units rounded to 2 places (2.50 × 12 = 30.00). Fixed-price
            // multi-unit packs keep their loaded price.
            var packs = new List<ProductPackaging>();
            if (IsPackagingEnabled && _productService != null)
            {
                packs = await _productService.GetProductPackagingsAsync(product.Id, pos_app.Shared.Services.PackagingAudience.Purchases);
                foreach (var p in packs)
                {
                    if (p.UnitsCount == 1) p.SalePrice = product.SalePrice;
                    else if (!product.IsFixedPrice)
                        p.SalePrice = Math.Round(product.SalePrice * p.UnitsCount, 2);
                }
                // The ordering decides which pack is at index 0: with _useLargestPackaging the
                // largest unit count comes first, otherwise the smallest.
                packs = _useLargestPackaging ? packs.OrderByDescending(p => p.UnitsCount).ToList() : packs.OrderBy(p => p.UnitsCount).ToList();
            }
            if (packs.Count > 0)
            {
                item.AvailablePackagings = packs;
                // If the line's earlier unit count exists among the loaded packs, it stays
                // selected; otherwise the line drops its packaging id and goes to index 0 of the
                // sorted list.
                if (item.AvailablePackagings.Any(p => p.UnitsCount == units)) SelectPackagingByUnits(item, units);
                else { item.PackagingId = null; item.CurrentPackagingIndex = 0; }
            }
            else if ((item.PackagingId ?? 0) < 0)
            {
                // When no packs were loaded, only a negative PackagingId (the value RestoreDraft
                // gives a pending packaging) is reset; a non-negative one is left as it was.
                item.AvailablePackagings = new List<ProductPackaging>();
                item.PackagingId = null;
                item.CurrentPackagingIndex = 0;
            }

            // السعر والكمّيّة — بعد العُبوة (قرارات التاجر اليدويّة لا تتغيّر).
            if (item.IsSalePriceEdited && piece > 0m)
                item.RestoreEditedSalePrice(piece);
            else
                item.SetCardSalePrice(product.SalePrice);
            // The purchase price is computed after the packaging is settled, because it uses the
            // line's current PackagingUnits along with the typed unit price and the product's
            // purchase price.
            item.UnitPrice = PurchaseLinePrefillRule.PackPurchasePrice(unit, product.PurchasePrice, item.PackagingUnits);
            // The captured quantity is written back last, after all the other line fields have
            // changed.
            item.Quantity = qty;
        }

        /// <summary>يحلّ الأسماء المذكورة باليد إلى أصنافٍ مرّةً أخيرة عند الحفظ.</summary>
        private async Task<bool> ReconcileBeforeSaveAsync(IList<PurchaseInvoiceItemViewModel> lines)
        {
            // Without a product service no check runs and the save goes ahead.
            if (_productService == null) return true;
            // This waits for the lock instead of giving up like the timer tick, so it runs after
            // any reconciliation in progress. The lock is released in finally even if
            // reconciliation throws. Kept lines are not re-enriched here.
            await _dbLock.WaitAsync();
            List<(PurchaseInvoiceItemViewModel Item, string Reason)> linked, attention;
            try { (linked, attention) = await ReconcileLinesAsync(lines, enrichKept: false); }
            finally { _dbLock.Release(); }
            CalculateTotal(); // السعر قد يكون بُدِّل أثناء الحل
            // الفاتورة لا تُحفَظ ومعها سطرٌ يُجهَل ما ينويه.
            if (attention.Count > 0)
            {
                // Each entry is (row number, name or empty, reason), the tuple shape that the
                // LineLinkRule message builders take.
                var asDecided = attention.Select(a => (a.Item.RowNumber, a.Item.ProductName ?? string.Empty, a.Reason)).ToList();
                SoundManager.PlayError();
                // After the error dialog, every attention row is flagged. The flag text is the
                // first line of LineLinkRule.Describe, with its leading bullet and spaces trimmed.
                DialogHelper.ShowError(LineLinkRule.AttentionMessage(asDecided, false), "أسطرٌ تحتاج قراراً");
                // الأسطر المُعلَمة مرجعٌ مرئيّ.
                FlagRows(attention.Select(a => a.Item).ToList(),
                    LineLinkRule.Describe(asDecided).Split('\n')[0].TrimStart('•', ' '));
                return false;
            }
            if (linked.Count > 0)
            {
                var asDecided = linked.Select(l => (l.Item.RowNumber, l.Item.ProductName ?? string.Empty, l.Reason)).ToList();
                // The linked lines have already been changed in place before this dialog appears.
                // Declining keeps those changes, flags the rows and stops the save; confirming
                // lets the method return true.
                if (!DialogHelper.ConfirmDestructive(
                        LineLinkRule.AutoLinkMessage(asDecided),
                        "رُبطت أسطرٌ بأصنافٍ موجودة", "نعم، احفظ"))
                {
                    // نعلّم كُلَّ سطرٍ رُبط ليراه التاجر في الصفوف
                    FlagRows(linked.Select(l => l.Item).ToList(), "الأسطر المُضاءة رُبطت بأصنافٍ موجودة — راجعها ثم احفظ");
                    return false;
                }
            }
            return true;
        }

        /// <summary>إضاءة كُلِّ صفٍّ حملَ سَبَب منع الحفظ.</summary>
        private void HighlightSaveProblems(IEnumerable<PurchaseInvoiceItemViewModel> lines)
        {
            // Only lines with a non-blank SaveProblem are flagged; the message quotes the first of
            // them, but every one gets highlighted.
            var bad = lines.Where(l => !string.IsNullOrWhiteSpace(l.SaveProblem)).ToList();
            if (bad.Count == 0) return;
            FlagRows(bad, $"السطر {bad[0].RowNumber} «{bad[0].ProductName}»: {bad[0].SaveProblem}");
        }

        /// <summary>تغيّر الأصناف: يُعاد تشغيل مؤقّتٍ قصير ثم تُعاد محاولة ربط الأسطر غير المربوطة.</summary>
        private void OnProductsChanged(object? sender, EventArgs e)
        {
            if (_productService == null) return;
            // تغيّر الكمّيّات وحدها لا يغيّر ربط الأسطر.
            if (e is ProductsChangedEventArgs c && c.QuantityOnly) return;
            try
            {
                // The timer is created and restarted on the application dispatcher, so its Tick
                // runs there. Without a current Application nothing happens.
                var d = Application.Current?.Dispatcher;
                if (d == null) return;
                d.BeginInvoke(new Action(() =>
                {
                    (_inventoryChangedTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) })
                        .Tick -= OnInventoryChangedTick;
                    // Removing before adding keeps exactly one Tick subscription however many
                    // change events arrive.
                    _inventoryChangedTimer.Tick += OnInventoryChangedTick;
                    // Stop then Start restarts the 600 ms interval, so a burst of changes gives a
                    // single tick 600 ms after the last one.
                    _inventoryChangedTimer.Stop();
                    _inventoryChangedTimer.Start();
                }));
            }
            catch { }
        }

        private async void OnInventoryChangedTick(object? sender, EventArgs e)
        {
            // Stopping first makes the handler run once per burst instead of every 600 ms.
            _inventoryChangedTimer?.Stop();
            if (IsEditMode || IsSaving) return;              // تعديلٌ/حفظٌ جارٍ — لا نفرض أصنافاً
            // Candidates are lines without a positive ProductId that still have a barcode; lines
            // without a barcode are never retried here.
            var unlinked = Items.Where(i => (i.ProductId ?? 0) <= 0 && !string.IsNullOrWhiteSpace(i.Barcode)).ToList();
            if (unlinked.Count == 0) return;
            // A zero timeout means this round is skipped when a save or another reconciliation
            // holds the lock; the next product change starts the timer again.
            if (!await _dbLock.WaitAsync(0)) return;         // حفظٌ/ربطٌ جارٍ
            List<(PurchaseInvoiceItemViewModel Item, string Reason)> linked = new();
            // Only the linked list is used here. Attention lines are left for the check that runs
            // at save time.
            try { linked = (await ReconcileLinesAsync(unlinked, enrichKept: false)).Linked; }
            catch (Exception) { }
            finally { _dbLock.Release(); }
            // Totals are recalculated even when reconciliation threw, since some lines may already
            // have changed.
            CalculateTotal();

            if (linked.Count > 0)
            {
                // Reports the first linked line and counts the rest with LineLinkRule.Count; with
                // 3 linked lines the message names the first and counts 2 others.
                var (it0, why0) = linked[0];
                ErrorMessage = $"السطر {it0.RowNumber} «{it0.ProductName}»: {why0}"
                    + (linked.Count > 1 ? " (و" + LineLinkRule.Count(linked.Count - 1, "سطرٌ آخر", "سطران آخران", "أسطرٍ أخرى", "سطراً آخر") + ")" : "");
            }
        }

        public bool RestoreDraftForSupplier()
        {
            // Needs a supplier with a positive Id; otherwise no draft is restored.
            if (Supplier == null || Supplier.Id <= 0) return false;
            return RestoreDraft();
        }

        /// <summary>إسقاط أصناف المورّد السابق فوراً عند تبديل المورّد.</summary>
        public void ClearItemsForSupplierSwitch()
        {
            // The flag stays set while the rows are cleared and is reset in finally even if a step
            // throws.
            _isRestoringDraft = true;
            try
            {
                ExitAiMode();
                ExitEditMode();
                ClearLastSupplierCache();
                // Iterates a copy and unsubscribes each row, so removed rows stop raising events
                // into this view model.
                foreach (var item in Items.ToList())
                {
                    item.TotalChanged -= OnItemTotalChanged;
                    item.DeleteRequested -= OnItemDeleteRequested;
                    item.ProductFound -= OnItemProductFound;
                }
                Items.Clear();
                TotalAmount = 0;
                InvoiceDate = DateTime.Now;
            }
            finally { _isRestoringDraft = false; }
        }

        /// <summary>استعادة المسودّة على المورّد الحالي.</summary>
        public bool RestoreDraft()
        {
            try
            {
                // Only a version-1 draft that has content is accepted; anything else returns false
                // and leaves the screen unchanged.
                var screenDraft = DraftStore.Load<ScreenDraft>(DraftKey);
                if (screenDraft == null || screenDraft.Version != 1 || !screenDraft.HasContent())
                    return false;

                // Only the first document of the draft is restored.
                var draft = screenDraft.Documents[0];
                // A draft saved for a different supplier is rejected when both ids are known. A
                // draft without a supplier id restores onto any supplier.
                if (Supplier != null && Supplier.Id > 0 && draft.SupplierId.HasValue && draft.SupplierId.Value != Supplier.Id)
                    return false;

                // The flag is set before clearing and is cleared both on success and in the catch.
                _isRestoringDraft = true;
                foreach (var old in Items.ToList())
                {
                    old.TotalChanged -= OnItemTotalChanged;
                    old.DeleteRequested -= OnItemDeleteRequested;
                    old.ProductFound -= OnItemProductFound;
                }
                Items.Clear();

                foreach (var line in draft.Lines)
                {
                    // A missing packaging name gets a default name, and units of zero or less
                    // become 1.
                    var item = new PurchaseInvoiceItemViewModel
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
                    // Extra values are stored as invariant-culture strings; a value that fails to
                    // parse leaves the line's default in place.
                    if (decimal.TryParse(line.Get("salePrice"), System.Globalization.NumberStyles.Any,
                                         System.Globalization.CultureInfo.InvariantCulture, out var sp))
                        item.SalePrice = sp;
                    item.IsNewProduct = line.Get("isNew") == "1";
                    // Flags are stored as "1", and a product id is applied only when it is
                    // positive.
                    if (int.TryParse(line.Get("productId"), System.Globalization.NumberStyles.Integer,
                                     System.Globalization.CultureInfo.InvariantCulture, out var pid) && pid > 0) item.ProductId = pid;
                    item.IsFixedPrice = line.Get("fixedPrice") == "1";
                    // A positive piece sale price is restored as an edited price for edited or new
                    // lines, otherwise as the card price.
                    if (decimal.TryParse(line.Get("pieceSale"), System.Globalization.NumberStyles.Any,
                                         System.Globalization.CultureInfo.InvariantCulture, out var pps) && pps > 0)
                    {
                        if (line.Get("saleEdited") == "1" || item.IsNewProduct)
                            item.RestoreEditedSalePrice(pps);
                        else
                            item.SetCardSalePrice(pps);
                    }
                    if (item.IsNewProduct)
                    {
                        // التعبئة المُعلَّقة للمنتج الجديد
                        var packName = line.Get("pendingPackName");
                        // A pending packaging is applied only to new products that have a name and
                        // more than one unit.
                        if (!string.IsNullOrWhiteSpace(packName)
                            && int.TryParse(line.Get("pendingPackUnits"), System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out var pu) && pu > 1)
                        {
                            var prevUnits = item.PackagingUnits;
                            ApplyPendingPackaging(item, packName, pu);
                            // If the line was a single-unit row before the pending pack was
                            // applied, it is moved back to that row: index 1, PackagingId -1, name
                            // "1", units 1. For example, a row saved at 1 unit with a pending
                            // 12-unit pack stays at 1 unit.
                            if (prevUnits == 1)
                            {
                                item.CurrentPackagingIndex = 1;
                                item.PackagingId = -1;
                                item.PackagingName = "1";
                                item.PackagingUnits = 1;
                            }
                        }
                        if (int.TryParse(line.Get("linkedTo"), System.Globalization.NumberStyles.Integer,
                                         System.Globalization.CultureInfo.InvariantCulture, out var lt) && lt > 0)
                            item.LinkedToProductId = lt;
                        var pvs = DecodeVariants(line.Get("variants"));
                        if (pvs.Count > 0) item.PendingVariants = pvs;
                    }
                    // The typed box sale price comes back only for edited or new lines and only
                    // when it is positive.
                    if ((line.Get("saleEdited") == "1" || item.IsNewProduct) &&
                        decimal.TryParse(line.Get("boxSale"), System.Globalization.NumberStyles.Any,
                                         System.Globalization.CultureInfo.InvariantCulture, out var bs) && bs > 0)
                        item.RestoreTypedBoxSale(bs);

                    // Restored rows get the same three handlers as rows added by AddNewItem.
                    item.TotalChanged += OnItemTotalChanged;
                    item.DeleteRequested += OnItemDeleteRequested;
                    item.ProductFound += OnItemProductFound;

                    Items.Add(item);
                }

                UpdateRowNumbers();

                // The supplier is rebuilt from just the saved id and name.
                if (draft.SupplierId.HasValue && draft.SupplierId.Value > 0)
                {
                    Supplier = new Supplier { Id = draft.SupplierId.Value, Name = draft.SupplierName ?? "" };
                    SupplierName = draft.SupplierName ?? string.Empty;
                }
                if (!string.IsNullOrWhiteSpace(draft.Notes)) Notes = draft.Notes;

                // DocumentNumberRule.OnRestore chooses between the current invoice number and the
                // one saved in the draft.
                InvoiceNumber = Shared.Services.DocumentNumberRule.OnRestore(
                    InvoiceNumber, draft.GetContext("invoiceNumber"));
                InvoiceDate = DateTime.Now;
                // The flag is cleared before totals are recalculated and the relink starts.
                _isRestoringDraft = false;
                CalculateTotal();
                // The relink runs without being awaited; its task is kept in RelinkTaskForTest.
                RelinkTaskForTest = RelinkRestoredLinesAsync();
                // Returns false when the draft had no lines, even though its supplier and notes
                // may already have been applied.
                return Items.Count > 0;
            }
            catch
            {
                _isRestoringDraft = false;
                return false;
            }
        }

        public void AddNewItem()
        {
            // The row receives the product service only when one exists.
            var newItem = _productService != null ? new PurchaseInvoiceItemViewModel(_productService) : new PurchaseInvoiceItemViewModel();
            newItem.TotalChanged += OnItemTotalChanged;
            newItem.DeleteRequested += OnItemDeleteRequested;
            newItem.ProductFound += OnItemProductFound;
            Items.Add(newItem);
            UpdateRowNumbers();
            SelectedItem = newItem;
        }

        private void DeleteItem(PurchaseInvoiceItemViewModel? item)
        {
            // The duplicate alert is cleared even when no item was given.
            ClearDuplicateAlert();
            if (item != null) RemoveItem(item);
        }

        private void IncreaseQuantity(PurchaseInvoiceItemViewModel? item)
        {
            if (item == null) return;
            item.Quantity++;
        }

        private void DecreaseQuantity(PurchaseInvoiceItemViewModel? item)
        {
            if (item == null) return;
            // Decreasing a line at quantity 1 or less removes it instead of going to zero or below
            // (1.5 becomes 0.5; 1 removes the row). The last remaining row is then selected.
            if (item.Quantity > 1)
            {
                item.Quantity--;
                pos_app.Shared.Services.SoundManager.PlayDecrease();
            }
            else
            {
                RemoveItem(item);
                pos_app.Shared.Services.SoundManager.PlayDelete();
                if (Items.Count > 0) SelectedItem = Items[Items.Count - 1];
                RefocusSearchBox();
            }
        }

        private void RemoveItem(PurchaseInvoiceItemViewModel item)
        {
            item.TotalChanged -= OnItemTotalChanged;
            item.DeleteRequested -= OnItemDeleteRequested;
            item.ProductFound -= OnItemProductFound;
            // In AI mode a row with a positive DraftLineId has its entry removed from _dirtyLines
            // under that set's lock, and its draft line is then deleted.
            if (IsAiMode && _aiDraftService != null && item.DraftLineId is int lineId && lineId > 0)
            {
                lock (_dirtyLines)
                {
                    _dirtyLines.Remove(lineId);
                }
                DeleteDraftLineLockedAsync(lineId);
            }
            Items.Remove(item);
            // Numbers are reassigned after every removal so they stay 1-based and contiguous.
            UpdateRowNumbers();
            CalculateTotal();
        }

        private void UpdateRowNumbers()
        {
            // RowNumber is the 1-based position in Items, which the flag and error messages quote.
            for (int i = 0; i < Items.Count; i++)
                Items[i].RowNumber = i + 1;
        }

        public int? ActiveDraftId
        {
            get => _activeDraftId;
            private set
            {
                // IsAiMode is derived from this id, so its change notice is raised only when the
                // id actually changes.
                if (SetProperty(ref _activeDraftId, value, nameof(ActiveDraftId)))
                    OnPropertyChanged(nameof(IsAiMode));
            }
        }

        public bool IsAiMode => ActiveDraftId.HasValue;

        public decimal DraftPaperTotal
        {
            get => _draftPaperTotal;
            private set
            {
                // The difference, the balanced flag and the balance text all depend on the paper
                // total, so they are notified together.
                if (SetProperty(ref _draftPaperTotal, value, nameof(DraftPaperTotal)))
                {
                    OnPropertyChanged(nameof(DraftBalanceDiff));
                    OnPropertyChanged(nameof(IsDraftBalanced));
                    OnPropertyChanged(nameof(DraftBalanceText));
                }
            }
        }

        /// <summary>
        /// Positive when the screen total is higher than the paper total.
        /// </summary>
        public decimal DraftBalanceDiff => TotalAmount - DraftPaperTotal;

        /// <summary>
        /// Outside AI mode the draft is always treated as balanced. Inside it a difference of up to
        /// 0.5 in either direction counts as matching: 100.40 against 100.00 matches, 100.60 does
        /// not.
        /// </summary>
        public bool IsDraftBalanced => !IsAiMode || Math.Abs(DraftBalanceDiff) <= 0.5m;

        public string DraftBalanceText
        {
            get
            {
                // The text is empty outside AI mode; amounts are shown with three decimals.
                if (!IsAiMode) return string.Empty;
                return IsDraftBalanced
                    ? $"مطابق للورقة ({DraftPaperTotal:N3})"
                    : $"فرق عن الورقة: {DraftBalanceDiff:N3} (الورقة {DraftPaperTotal:N3})";
            }
        }
    }
}
