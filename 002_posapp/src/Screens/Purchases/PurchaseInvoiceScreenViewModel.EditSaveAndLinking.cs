/*
 * Rebuilds saved purchase lines as editable rows, runs the preview, confirm and apply sequence for
 * editing a saved invoice, and lets staff link any line to an existing product or to a new one.
 * Edits save in two locked phases. The first locked phase asks for a preview plan. Then, with the
 * lock released, the user confirms and picks a drawer. The second locked phase applies the update
 * with the plan's signature. Linking goes through a dialog whose validators block reusing a
 * product or barcode another line holds. A manual link can displace an automatic AI guess.
 * Choosing a new product records the target line through SetLinkTarget before the add-product
 * dialog opens.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Catalog;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Shared.Services.Drawer;
using pos_app.Shared.Services.PurchaseEdit;
using pos_app.Screens.Purchases.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using pos_app.Screens.Purchases.Dialogs;

namespace pos_app.Screens.Purchases
{
    public partial class PurchaseInvoiceScreenViewModel : BaseViewModel
    {
        /// <summary>
        /// Turns one stored purchase line into a row and hooks the row's events. It does not add
        /// the row to Items. There are three cases: product deleted, product inactive, and product
        /// active. Only an active product refreshes name, barcode, stock and packagings from the
        /// catalog.
        /// </summary>
        private async Task<PurchaseInvoiceItemViewModel> BuildRowFromPurchaseItemAsync(PurchaseItem pi)
        {
            var item = new PurchaseInvoiceItemViewModel(_productService);
            // The product loaded with the line is used if present, otherwise it is fetched by id.
            // A null result means the product no longer exists.
            var product = pi.Product ?? await _productService.GetProductByIdAsync(pi.ProductId);

            // التعبئة من البند نفسه: البند يحفظ اسمها وعددها عند الإثبات.
            var savedUnits = pi.PackagingUnits > 0 ? pi.PackagingUnits : 1;
            // A missing unit count becomes 1 and a blank name becomes the count. For example,
            // PackagingUnits 0 with no name gives units 1 and name "1".
            var savedName = string.IsNullOrWhiteSpace(pi.PackagingName) ? savedUnits.ToString() : pi.PackagingName;

            // Deleted product: the line has no ProductId. Its only packaging option is built from
            // the saved name and count, with sale price 0. No card sale price is set.
            if (product == null)
            {
                // صنف محذوف: الباركود والاسم من لقطة الإثبات.
                item.ProductId = null;
                item.Barcode = pi.ProductBarcode;
                item.ProductName = pi.ProductName;
                item.PackagingName = savedName;
                item.PackagingUnits = savedUnits;
                item.AvailablePackagings = new List<ProductPackaging> { new ProductPackaging { Name = savedName, UnitsCount = savedUnits, SalePrice = 0 } };
                item.CurrentPackagingIndex = 0;
                item.PackagingId = pi.PackagingId;
            }
            else if (!product.IsActive)
            {
                // صنف غير نشط: الاسم من لقطة الإثبات، والباركود المحفوظ يُعاد إلى أصله إن كان مُعطَّلاً، ولا رصيد له.
                item.ProductId = product.Id;
                // DeadBarcode.Original can return null, and in that case the stored barcode is
                // kept as it is.
                item.Barcode = DeadBarcode.IsDead(pi.ProductBarcode)
                    ? DeadBarcode.Original(pi.ProductBarcode, product.Id) ?? pi.ProductBarcode
                    : pi.ProductBarcode;
                item.ProductName = pi.ProductName;
                // IsGrouped and IsFixedPrice are not set in this branch.
                item.StockQuantity = 0;
                item.PackagingName = savedName;
                item.PackagingUnits = savedUnits;
                item.AvailablePackagings = new List<ProductPackaging> { new ProductPackaging { Name = savedName, UnitsCount = savedUnits, SalePrice = 0 } };
                item.CurrentPackagingIndex = 0;
                item.PackagingId = pi.PackagingId;
                item.SetCardSalePrice(product.SalePrice);
            }
            else
            {
                // Active product: the catalog's current barcode and name replace the snapshot
                // saved on the line.
                item.ProductId = product.Id;
                item.Barcode = product.Barcode;
                item.ProductName = product.Name;
                item.StockQuantity = (decimal)product.Quantity;
                item.IsGrouped = product.IsGrouped;
                item.IsFixedPrice = product.IsFixedPrice;

                // تعبئات الشراء فقط، مع تعبئة البند المحفوظة ولو أُخفيت عن المشتريات.
                if (IsPackagingEnabled)
                {
                    var packagings = (await _productService.GetProductPackagingsAsync(product.Id, PackagingAudience.All))
                        .Where(p => p.ShowInPurchases || (pi.PackagingId.HasValue && p.Id == pi.PackagingId.Value))
                        .ToList();
                    foreach (var p in packagings)
                    {
                        // Single-unit packagings always take the product's piece price. Larger
                        // ones are priced by multiplication unless the product is fixed-price,
                        // where the stored packaging price stays. For example, 2.50 × 12 = 30.00.
                        if (p.UnitsCount == 1)
                            p.SalePrice = product.SalePrice;
                        else if (!product.IsFixedPrice)
                            p.SalePrice = Math.Round(product.SalePrice * p.UnitsCount, 2);
                    }

                    // The order follows the largest-packaging setting, so the first option is
                    // either the largest or the smallest count.
                    packagings = _useLargestPackaging
                        ? packagings.OrderByDescending(p => p.UnitsCount).ToList()
                        : packagings.OrderBy(p => p.UnitsCount).ToList();

                    // The saved packaging id is matched first. Failing that, any packaging with
                    // the saved unit count is used, which covers a line saved without an id.
                    var currentPack = packagings.FirstOrDefault(p => pi.PackagingId.HasValue && p.Id == pi.PackagingId.Value)
                        ?? packagings.FirstOrDefault(p => p.UnitsCount == savedUnits);

                    if (currentPack == null)
                    {
                        // تعبئة محذوفة منذ إنشاء الفاتورة: نضيفها بالاسم والعدد المحفوظين.
                        currentPack = new ProductPackaging
                        {
                            Name = savedName,
                            UnitsCount = savedUnits,
                            SalePrice = product.IsFixedPrice ? 0 : Math.Round(product.SalePrice * savedUnits, 2)
                        };
                        // The rebuilt packaging goes to the front, so the IndexOf below gives 0.
                        // Its Id is never assigned here, so the <=0 check below turns it into a
                        // null PackagingId.
                        packagings.Insert(0, currentPack);
                    }

                    item.AvailablePackagings = packagings;
                    item.CurrentPackagingIndex = packagings.IndexOf(currentPack);
                    item.PackagingId = currentPack.Id <= 0 ? null : currentPack.Id;
                    item.PackagingName = currentPack.Name;
                    item.PackagingUnits = currentPack.UnitsCount;
                }
                else
                {
                    // With packaging turned off, only the saved name and count are copied, and
                    // AvailablePackagings stays as the row built it.
                    item.PackagingName = savedName;
                    item.PackagingUnits = savedUnits;
                }

                item.SetCardSalePrice(product.SalePrice);
            }

            // Price and quantity always come from the saved line, whatever the current catalog
            // holds.
            item.UnitPrice = pi.PurchasePrice;
            item.Quantity = (decimal)pi.Quantity;
            item.IsNewProduct = false;
            // The rows only report totals, deletions and product lookups through these handlers. A
            // row built without them would not update the invoice.
            item.TotalChanged += OnItemTotalChanged;
            item.DeleteRequested += OnItemDeleteRequested;
            item.ProductFound += OnItemProductFound;

            return item;
        }
        private async Task LoadVersionsCoreAsync(int purchaseId)
        {
            List<PurchaseVersionInfo> versions;
            // Any failure while loading versions is swallowed, so the list shows up empty.
            try { versions = await _purchaseService.GetPurchaseVersionsAsync(purchaseId); }
            catch (Exception) { versions = new List<PurchaseVersionInfo>(); }
            Versions.Clear();
            // Versions are listed newest first by version number.
            foreach (var v in versions.OrderByDescending(v => v.Number)) Versions.Add(v);
            RaiseVersionsChanged();
        }

        private async Task SaveEditAsync(List<PurchaseInvoiceItemViewModel> validItems)
        {
            // Does nothing when not editing or when there is no purchase service.
            if (_purchaseService == null || EditingPurchaseId == null) return;
            var id = EditingPurchaseId.Value;
            var payment = PendingPayment;

            // المعاينة تبيّن كلَّ ما سيتغيّر وتحفظ بصمة التغييرات (Preview ⇒ Confirm ⇒ Apply).
            PurchaseEditPlan plan;
            // The preview runs under the shared database lock. The finally releases the lock even
            // on the early return after an error.
            await _dbLock.WaitAsync();
            try
            {
                var preview = await _purchaseService.PreviewPurchaseEditAsync(id, validItems, Notes, payment, null);
                if (!preview.ok || preview.plan == null)
                {
                    SoundManager.PlayError();
                    DialogHelper.ShowError(preview.error, "خطأ");
                    return;
                }
                plan = preview.plan;
            }
            finally { _dbLock.Release(); }

            // An empty plan stops the flow before the confirmation dialog appears.
            if (!plan.HasChanges)
            {
                DialogHelper.ShowInfo("لم يتغيّر شيء في الفاتورة — لا حاجة للحفظ.", "معلومات");
                return;
            }

            // الموظف يوافق على وصف المعاينة ويختار الدرج قبل الحفظ.
            var (confirmed, drawer) = await DrawerChoiceFlow.ConfirmAsync(
                PurchaseEditPlanner.DescribeForConfirm(plan),
                "تأكيد تعديل الفاتورة",
                "حفظ التعديل",
                plan.Drawer,
                "Purchase");
            // Declining leaves the edit mode and the rows as they were.
            if (!confirmed) return;

            // The lock is taken again only for the write, so the lock is not held while the
            // confirmation dialog waits for the user.
            await _dbLock.WaitAsync();
            (bool success, string message, Purchase purchase) result;
            try
            {
                // expectedUpdatedAt = لقطة وقت الفتح. expectedChangesSignature = بصمة المعاينة — إن تغيّرت
                // الفاتورة بين العرض والحفظ يُرفض الحفظ بنص واضح.
                result = await _purchaseService.UpdatePurchaseAsync(
                    id, validItems, Notes,
                    expectedUpdatedAt: _editingUpdatedAt,
                    expectedChangesSignature: plan.ChangesSignature,
                    payment: payment,
                    drawer: drawer);
            }
            finally { _dbLock.Release(); }

            if (result.success)
            {
                SoundManager.PlaySuccess();
                DialogHelper.ShowSuccess(result.message, "نجح");
                // ExitEditMode runs before navigation, so the screen leaves edit mode before it
                // goes back.
                ExitEditMode();
                // بعد نجاح التعديل تعود الشاشة إلى حيث فُتح التعديل.
                GoBackWithoutConfirmation();
            }
            else
            {
                // On failure the screen stays in edit mode, so the user can adjust and retry.
                SoundManager.PlayError();
                DialogHelper.ShowError(result.message, "خطأ");
            }
        }

        private void ExitEditMode()
        {
            // Does nothing when the screen is already outside edit mode.
            if (!IsEditMode && EditingPurchaseId == null) return;
            var wasRestoring = _isRestoringDraft;
            // The flag is raised while the edit fields are reset, and then restored to its earlier
            // value. A caller that was already restoring therefore keeps the flag set.
            _isRestoringDraft = true;
            try
            {
                IsEditMode = false;
                EditingPurchaseId = null;
                _editingUpdatedAt = default;
                _editBaseline = string.Empty;
                // The backing field is written directly, so HasPendingPaymentChange is raised by
                // hand on the next line.
                _pendingPayment = null;
                OnPropertyChanged(nameof(HasPendingPaymentChange));
                _originalPayment = new PaymentChange();
                EditTitle = string.Empty;
                EditModeHint = string.Empty;
                ShowVersionsDialog = false;
                Versions.Clear();
                RaiseVersionsChanged();
                // The invoice date is reset to the current time for the next new invoice.
                InvoiceDate = DateTime.Now;
            }
            finally { _isRestoringDraft = wasRestoring; }
        }

        // ═══════════════════════════════════════════════════════════════════════
        //  زر «+» في خلية إدخال الصنف: ربط السطر بصنفٍ قائم، كيفما وُلد السطر
        // ═══════════════════════════════════════════════════════════════════════

        /// <summary>أمر زرّ «+»: ربط السطر بصنفٍ قائم أو بصنفٍ جديد.</summary>
        public ICommand LinkItemCommand { get; private set; }

        /// <summary>هل ينتظر حفظُ الفاتورة مراجعة سطر؟ (اختبار)</summary>
        internal Task<bool> ReconcileBeforeSaveForTestAsync()
            => ReconcileBeforeSaveAsync(
                LinesToReconcileBeforeSave(Items.Where(i => !i.IsEmpty).ToList()));

        /// <summary>
        /// السطور التي ينتظر حفظها مراجعةً: في الشراء الجديد كلّ السطور غير الفارغة،
        /// وفي تعديل الفاتورة السطور الجديدة وحدها.
        /// </summary>
        private List<PurchaseInvoiceItemViewModel> LinesToReconcileBeforeSave(
            IEnumerable<PurchaseInvoiceItemViewModel> nonEmpty)
        {
            // In a new purchase every non-empty line needs review. In edit mode only lines that
            // PurchaseService.IsFreshNewLine accepts are returned.
            if (!IsEditMode) return nonEmpty.ToList();
            return nonEmpty.Where(PurchaseService.IsFreshNewLine).ToList();
        }

        // وضع الربط: نافذة الصنف الجديد مفتوحة لسطرٍ بعينه.
        public bool IsLinkMode => _linkTarget != null;

        // وصف السطر الذي يُربط به الصنف الجديد (انظر SetLinkTarget).
        public string LinkTargetCaption
        {
            // The setter raises change notification only through SetProperty.
            get => _linkTargetCaption;
            private set => SetProperty(ref _linkTargetCaption, value);
        }

        private void SetLinkTarget(PurchaseInvoiceItemViewModel? item)
        {
            _linkTarget = item;
            // For example, row 4 with supplier name " Rice 5kg " gives the row caption followed by
            // ": Rice 5kg", trimmed. A blank supplier name leaves only the row part.
            LinkTargetCaption = item == null ? string.Empty
                : $"يُربط به السطر {item.RowNumber} من الورقة"
                  + (string.IsNullOrWhiteSpace(item.SupplierItemName) ? string.Empty : $": {item.SupplierItemName.Trim()}");
            // IsLinkMode is computed from _linkTarget, so its change has to be raised here by
            // hand.
            OnPropertyChanged(nameof(IsLinkMode));
        }

        internal async Task LinkItemAsync(PurchaseInvoiceItemViewModel item)
        {
            // A row that has already been removed from Items is ignored, as are a null row and a
            // missing product service.
            if (item == null || _productService == null || !Items.Contains(item)) return;
            try
            {
                // Both validators close over this row. Each candidate the dialog checks is
                // therefore judged against every other line, never against the line being linked.
                var dialog = new LinkToProductDialogViewModel(_productService, _dbLock,
                    product => RejectLinkReason(product, item),
                    code => RejectNewBarcodeReason(code, item))
                {
                    LineCaption = item.RowNumber > 0 ? $"السطر {item.RowNumber}" : string.Empty,
                    SupplierItemName = item.SupplierItemName?.Trim() ?? string.Empty,
                    LineDetails = DescribePaperLine(item)
                };
                // في الاختبارات لا تُفتح النافذة: الاختيار يأتي من LinkPopupOverride.
                LinkPick? result;
                if (LinkPopupOverride != null)
                {
                    // When LinkPopupOverride is set, no window is shown, and the override's pick
                    // is used as the dialog result.
                    result = LinkPopupOverride(dialog);
                }
                else
                {
                    new LinkToProductDialog(dialog) { Owner = Application.Current?.MainWindow }.ShowDialog();
                    result = dialog.Result;
                }
                // A cancel, meaning a null result, just returns focus to the search box.
                if (result == null) { RefocusSearchBox(); return; }

                switch (result.Kind)
                {
                    case LinkPickKind.Product:
                        // A Product pick with no product does nothing.
                        if (result.Product != null)
                        {
                            await ApplyManualLinkAsync(item, result.Product);
                            RefocusSearchBox();
                        }
                        break;
                    case LinkPickKind.NewBarcode:
                        // A new barcode or a new name fills only its own field of the add-product
                        // dialog. The other field starts empty.
                        await OpenAddProductForLinkAsync(item, result.Text, string.Empty);
                        break;
                    case LinkPickKind.NewName:
                        await OpenAddProductForLinkAsync(item, string.Empty, result.Text);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors from linking are shown in ErrorMessage and are not rethrown.
                ErrorMessage = "تعذّر ربط السطر: " + ex.Message;
            }
        }

        /// <summary>وصف السطر كما في الورقة: الكمية، والتعبئة، وسعر الشراء.</summary>
        private static string DescribePaperLine(PurchaseInvoiceItemViewModel item)
        {
            // For example, quantity 2.5, 12 units and price 1.25 show as three parts: quantity
            // 2.5, packaging 12 pieces, and price 1.250. The packaging part is omitted for one
            // unit and the price part for zero.
            var parts = new List<string> { $"الكمية {item.Quantity:0.##}" };
            if (item.PackagingUnits > 1) parts.Add($"التعبئة {item.PackagingUnits} قطعة");
            if (item.UnitPrice > 0) parts.Add($"سعر الشراء {item.UnitPrice:N3}");
            return string.Join(" · ", parts);
        }

        /// <summary>سبب رفض ربط الصنف: الصنف مربوط بسطرٍ آخر ربطاً غير تلقائي.</summary>
        internal string? RejectLinkReason(Product product, PurchaseInvoiceItemViewModel target)
        {
            // Lines held by an automatic guess do not block a link, because ApplyManualLinkAsync
            // takes the product from them. Null means the link is allowed.
            var other = Items.FirstOrDefault(i => !ReferenceEquals(i, target) && i.ProductId == product.Id && !IsAutoGuess(i));
            return other == null
                ? null
                : $"«{product.Name}» مربوطٌ بالسطر {other.RowNumber} — الصنف الواحد في سطرٍ واحد";
        }

        /// <summary>سبب رفض باركود الصنف الجديد: الباركود مستعمل في سطرٍ آخر أو في أحد أصنافه الفرعية.</summary>
        internal string? RejectNewBarcodeReason(string? code, PurchaseInvoiceItemViewModel target)
        {
            // Codes are trimmed and compared without regard to case. An empty code is never
            // rejected.
            var c = (code ?? string.Empty).Trim();
            if (c.Length == 0) return null;
            // Barcodes of pending variants on other lines count as well. For example, a variant "
            // ab12 " on row 3 blocks a new product with code AB12.
            var inInvoice = Items.FirstOrDefault(i => !ReferenceEquals(i, target)
                && (string.Equals(i.Barcode?.Trim(), c, StringComparison.OrdinalIgnoreCase)
                    || (i.PendingVariants?.Any(v => string.Equals(v.Barcode?.Trim(), c, StringComparison.OrdinalIgnoreCase)) ?? false)));
            return inInvoice == null ? null
                : $"الباركود {c} في السطر {inInvoice.RowNumber}"
                  + (string.IsNullOrWhiteSpace(inInvoice.ProductName) ? string.Empty : $" «{inInvoice.ProductName}»");
        }

        /// <summary>
        /// ربط السطر بصنفٍ قائم؛ والسطر الذي كان مرشَّحاً تلقائياً للصنف نفسه يُفكّ ربطه،
        /// فلا يبقى صنفٌ واحد في سطرين.
        /// </summary>
        internal async Task ApplyManualLinkAsync(PurchaseInvoiceItemViewModel item, Product product)
        {
            // Only a line holding the product as an automatic guess is displaced. A manually
            // linked holder would already have been rejected by RejectLinkReason.
            var displaced = Items.FirstOrDefault(i => i != item && i.ProductId == product.Id && IsAutoGuess(i));
            await _dbLock.WaitAsync();
            try
            {
                // بتعبئة السطر لا تعبئة الصنف.
                await ApplyProductToLineAsync(item, product, item.PackagingUnits);
            }
            finally { _dbLock.Release(); }
            // Setting IsScanned makes IsAutoGuess false for this row. From now on its link can no
            // longer be taken by a later manual link elsewhere.
            item.PendingVariants = null;
            item.IsScanned = true;
            item.MatchVerdict = DraftLineLinkResolver.VerdictLinked;
            item.MatchReason = null;

            if (displaced != null)
            {
                // The displaced line is cleared and marked dirty, so the draft keeps its unlinked
                // state too.
                ClearAutoGuess(displaced);
                MarkDraftLineDirty(displaced);
            }
            await AfterManualLinkAsync(item);

            // The notice names the row that lost its guess. When there is none, any earlier
            // message is cleared.
            ErrorMessage = displaced == null ? string.Empty
                : $"«{product.Name}» كان مرشَّحاً للسطر {displaced.RowNumber} — صار ذلك السطر بلا ربط، فاربطه بزرّ «+».";
            SoundManager.PlayScanBeep();
        }

        /// <summary>بعد الربط اليدوي: حفظ المسودّة وإظهار السطر.</summary>
        private async Task AfterManualLinkAsync(PurchaseInvoiceItemViewModel item)
        {
            // The line is marked dirty before the flush, so the flush saves the new link.
            MarkDraftLineDirty(item);
            await FlushDraftAsync();
            RaiseAiProgress();
            SelectedItem = item;
            ScrollToItemRequested?.Invoke(this, item);       // السطر كان تحت النافذة
        }

        /// <summary>
        /// تعبئة السطر من الورقة لا من صنف: تعبئة واحدة بعدد الورقة بلا سعر بيع،
        /// أو «1» إن كانت التعبئة معطّلة.
        /// </summary>
        private void ShowPaperPackaging(PurchaseInvoiceItemViewModel item, int invUnits)
        {
            // Paper packaging never carries a fixed price.
            item.IsFixedPrice = false;
            if (!IsPackagingEnabled)
            {
                // With packaging turned off, the row gets an empty option list and a plain single
                // unit. CurrentPackagingIndex is left untouched.
                item.AvailablePackagings = new List<ProductPackaging>();
                item.PackagingId = null;
                item.PackagingName = "1";
                item.PackagingUnits = 1;
                item.SetCardSalePrice(0);
                return;
            }
            // A non-positive count becomes 1. For example, 0 gives one option named "1" with 1
            // unit and sale price 0.
            if (invUnits <= 0) invUnits = 1;
            var pack = new ProductPackaging { Name = invUnits.ToString(), UnitsCount = invUnits, SalePrice = 0 };
            item.AvailablePackagings = new List<ProductPackaging> { pack };
            item.CurrentPackagingIndex = 0;
            item.PackagingId = null;
            item.PackagingName = pack.Name;
            item.PackagingUnits = invUnits;
            item.SetCardSalePrice(0);
        }

        /// <summary>سطر AI مربوط تلقائياً ولم يُمسح: ربطه تخمين يمكن أن يُنتزع منه.</summary>
        private static bool IsAutoGuess(PurchaseInvoiceItemViewModel i) => i.IsAiLine && !i.IsScanned && i.IsLinked;

        /// <summary>
        /// فكّ ربط السطر المرشَّح تلقائياً بعد أن رُبط صنفه بسطرٍ آخر: بلا صنف، وبتعبئة الورقة.
        /// </summary>
        private void ClearAutoGuess(PurchaseInvoiceItemViewModel i)
        {
            // The count is read before the product data is cleared, so the paper packaging keeps
            // the line's unit count.
            var invUnits = i.PackagingUnits > 0 ? i.PackagingUnits : 1;
            i.ProductId = null;
            i.LinkedToProductId = null;
            i.PendingPackagingName = null;
            i.PendingPackagingUnits = null;
            i.PendingVariants = null;
            i.IsGrouped = false;
            i.IsNewProduct = false;
            i.StockQuantity = 0;                             // الرصيد كان من الصنف المنزاح — لا ينتقل
            i.Barcode = string.Empty;
            i.ProductName = string.Empty;
            ShowPaperPackaging(i, invUnits);                 // تعبئة الورقة لا تعبئة الصنف
            i.IsScanned = false;
            i.MatchVerdict = null;
            i.MatchReason = "صنفه المرشَّح ربطه الموظف بسطرٍ آخر — اربطه بزرّ «+»";
        }

        /// <summary>إعادة السطر إلى «صنف جديد» ببياناته بعد فشل الحفظ.</summary>
        private static void RestorePendingNewProduct(PurchaseInvoiceItemViewModel item, string barcode, string name)
        {
            // Packaging, variants and stock are left as they are. Only identity and new-product
            // status are restored.
            item.ProductId = null;
            item.Barcode = barcode;
            item.ProductName = name;
            item.IsNewProduct = true;
            item.IsScanned = true;
            (item.MatchVerdict, item.MatchReason) =
                DraftLineLinkResolver.NewProductMemo(name);
        }

        /// <summary>
        /// تعبئة السطر بصنفٍ جديد لم يُحفظ بعد: تعبئة الورقة بلا سعر، وسعر القطعة من الكتالوج
        /// إن وُجد، والأصناف الفرعية إن كانت أكثر من واحد.
        /// </summary>
        internal void ApplyPendingNewProduct(PurchaseInvoiceItemViewModel item, string barcode, string? name, List<ProductVariant>? variants,
            decimal catalogPieceSalePrice)
        {
            // The count is read first, because ShowPaperPackaging below rebuilds the packaging
            // from it.
            var invUnits = item.PackagingUnits > 0 ? item.PackagingUnits : 1;
            item.ProductId = null;
            item.LinkedToProductId = null;
            item.PendingPackagingName = null;
            item.PendingPackagingUnits = null;
            item.IsFixedPrice = false;
            item.StockQuantity = 0;
            item.Barcode = barcode;
            item.ProductName = name;
            // A single variant is treated as no variants, so the row is grouped only when there
            // are two or more.
            item.PendingVariants = variants is { Count: > 1 } ? variants : null;
            item.IsGrouped = item.PendingVariants != null;
            item.IsNewProduct = true;
            ShowPaperPackaging(item, invUnits);
            // This runs after ShowPaperPackaging, which sets the card price to 0. A positive
            // catalog price then replaces it, and a zero or negative price leaves it at 0.
            if (catalogPieceSalePrice > 0)
                item.SetCardSalePrice(catalogPieceSalePrice);
            item.IsScanned = true;
            (item.MatchVerdict, item.MatchReason) = DraftLineLinkResolver.NewProductMemo(name);
        }

        /// <summary>
        /// فتح نافذة الصنف الجديد لربطها بالسطر، بالباركود أو الاسم الذي جاء من نافذة الربط.
        /// </summary>
        private async Task OpenAddProductForLinkAsync(PurchaseInvoiceItemViewModel item, string? barcode, string name)
        {
            barcode = (barcode ?? string.Empty).Trim();
            _newProductCatalogHit = null;
            NewProductCatalogNotice = string.Empty;
            // The backing field is written directly, so the NewProductBarcode setter's own logic
            // does not run. Its change notification is raised by hand instead.
            _newProductBarcode = barcode;
            OnPropertyChanged(nameof(NewProductBarcode));            // يجب تنبيه الواجهة
            NewProductName = (name ?? string.Empty).Trim();
            // The packaging count starts from the line's count, with a minimum of 1. For example,
            // 0 becomes "1".
            NewProductPackagingUnits = Math.Max(1, item.PackagingUnits).ToString();
            IsReferenceProduct = false;
            LinkedToProductId = null;
            IsNewProductGrouped = false;
            // The rest of the new-product form is reset, so nothing carries over from an earlier
            // entry.
            NewProductVariants = new ObservableCollection<ProductVariant>();

            SetLinkTarget(item);                             // الحفظ يربط هذا السطر لا صفاً جديداً
            // The link target is set before the dialog opens, so IsLinkMode is already true when
            // it appears.
            SetAddMode(false);
            ShowAddProductDialog = true;
            if (barcode.Length == 0) return;                         // لا باركود ⇒ لا بحث مرجعي

            // The reference search runs only for a non-empty barcode. A name-only link leaves the
            // dialog open without searching.
            await SearchReferenceProductAsync(barcode,false);

            // تأخير قصير لينتهي البحث المرجعي قبل نقل التركيز إلى الاسم
            _ = Task.Delay(250).ContinueWith(_ => Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                // The focus flag is set only if the dialog is still open. It is switched back off
                // 100 ms later, so the same focus request can fire again next time. The
                // continuations run off the UI thread, which is why each flag change goes through
                // the Dispatcher.
                if (!ShowAddProductDialog) return;
                ShouldFocusProductName = true;
                _ = Task.Delay(100).ContinueWith(__ => Application.Current?.Dispatcher.BeginInvoke(() => ShouldFocusProductName = false));
            }));
        }
    }
}
