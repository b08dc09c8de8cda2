/*
 * Handles several actions on purchase invoice lines. A new product can be saved from a line, or
 * the line is moved onto an existing active product that already owns one of its new barcodes. A
 * line can be linked to a chosen host, and selected lines can be priced in bulk from a margin
 * preview, with totals recalculated afterwards. A line's sale price is saved through a
 * product-edit delegate. Access to the screen's product service is serialized by _dbLock. The
 * select-all header and the per-line IsSelected flags are kept in step through change handlers and
 * the _syncingAllSelected guard.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Screens.Purchases.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using pos_app.Data;
using pos_app.Data.Configurations;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Screens.Inventory.Dialogs;
using pos_app.Shared.Catalog;

namespace pos_app.Screens.Purchases
{
    public partial class PurchaseInvoiceScreenViewModel : BaseViewModel
    {
        /// <summary>
        /// حفظ الصنف الجديد المؤقت وربطه بالسطر. قبل أي كتابة تُتحقق
        /// سلامة الربط — باركود الصنف/أنواعه المستعمل يردّ الحفظ،
        /// والصنف الموجود ينقل السطر إليه بدل إنشاء مكرر.
        /// </summary>
        private async Task SaveNewProductForLinkAsync(
            PurchaseInvoiceItemViewModel target, string effectiveBarcode, List<string> newCodes)
        {
            // The line may have been removed while the add dialog was open, so the dialog is
            // closed and nothing is saved.
            if (!Items.Contains(target))
            {
                CloseAddProductDialog(true);
                return;
            }

            // The first rejected barcode stops the save and leaves the dialog open so the user can
            // edit the codes.
            foreach (var code in newCodes)
            {
                var reason = RejectNewBarcodeReason(code, target);
                if (reason != null)
                {
                    SoundManager.PlayError();
                    DialogHelper.ShowWarning(reason, "الباركود مستعمل");
                    return;
                }
            }

            // اربط بصنف موجود أولاً: يُفحص كل باركود جديد داخل قفل قاعدة البيانات.
            if (_productService != null)
            {
                var owners = new List<(string Code, Product Product)>();
                string code;
                // Only the lookups run under the lock. The dialog calls and the link after it run
                // once the lock is released in finally.
                await _dbLock.WaitAsync();
                try
                {
                    foreach (var candidate in newCodes)
                    {
                        // The outer code variable is reused here so the later deconstruction of
                        // owners[0] can assign into it.
                        code = candidate;
                        // Only active owners count. An inactive owner is ignored, so that barcode
                        // falls through to the new-product path.
                        var owner = (await _productService.ResolveBarcodeAsync(code, true))?.Product;
                        if (owner != null && owner.IsActive)
                            owners.Add((code, owner));
                    }
                }
                catch (Exception)
                {
                    // تعذّر الفحص لا يغلق الطريق.
                }
                finally
                {
                    _dbLock.Release();
                }

                // If a lookup throws partway through, owners keeps whatever was found before the
                // exception.
                if (owners.Count > 0)
                {
                    // أول صاحب فعّال.
                    (code, var product) = owners[0];
                    // With several new codes, the line cannot simply become the existing product.
                    // The user is told instead, with no error sound, and the dialog stays open.
                    if (newCodes.Count > 1)
                    {
                        DialogHelper.ShowWarning(
                            $"الباركود {code} موجود في المخزون باسم «{product.Name}».\nأزله من أنواع الصنف الجديد، أو اربط السطر بـ«{product.Name}» من زرّ «+».",
                            "الباركود مستعمل");
                        return;
                    }
                    // Even a found owner can be refused as a link target for this line. The
                    // refusal is reported and the dialog stays open.
                    var linkReason = RejectLinkReason(product, target);
                    if (linkReason != null)
                    {
                        SoundManager.PlayError();
                        DialogHelper.ShowWarning(linkReason, "الصنف مربوط");
                        return;
                    }
                    // هذا ليس نجاحاً: الرسالة تبيّن أن السطر رُبط بصنف موجود
                    // لا بصنف جديد — لهذا صوت تحذير.
                    CloseAddProductDialog(false);
                    await ApplyManualLinkAsync(target, product);
                    ErrorMessage = $"«{code}» موجود في المخزون باسم «{product.Name}» — رُبط السطر به لا صنفاً جديداً";
                    SoundManager.PlayWarning();
                    return;
                }
            }

            // Variants are only built for grouped products that actually have rows. Otherwise null
            // is passed, for example when grouping is on but the list is empty.
            var modelVariants = IsNewProductGrouped && NewProductVariants.Count > 0
                ? NewProductVariants.Select(v => new ProductVariant
                      { Barcode = v.Barcode, VariantName = v.VariantName }).ToList()
                : null;
            // توصية السعر تُؤخذ قبل CloseAddProductDialog.
            var catalogSalePrice = _newProductCatalogHit?.Item.SalePrice ?? 0m;
            // The name is read before CloseAddProductDialog runs, like the catalog price.
            var newName = NewProductName.Trim();
            CloseAddProductDialog(false);
            ApplyPendingNewProduct(target, effectiveBarcode.Trim(), newName, modelVariants, catalogSalePrice);
            await AfterManualLinkAsync(target);
            ErrorMessage = string.Empty;
        }

        /// <summary>
        /// ربط السطر بصنف موجود بعينه: يُعاد تحميل الصنف ويُتحقق من أنه فعّال
        /// ومن سلامة الربط قبل تطبيقه.
        /// </summary>
        private async Task LinkTargetToFlavorHostAsync(PurchaseInvoiceItemViewModel target, int hostId)
        {
            // Returns without any message when there is no product service or when the line has
            // left the invoice.
            if (_productService == null || !Items.Contains(target))
                return;

            // There is no catch here: a failed load releases the lock in finally and the exception
            // reaches the caller.
            await _dbLock.WaitAsync();
            Product host;
            try
            {
                host = await _productService.GetProductByIdAsync(hostId);
            }
            finally
            {
                _dbLock.Release();
            }

            // A missing or inactive host ends the call without a message. Only a refused link sets
            // ErrorMessage.
            if (host == null || !host.IsActive) return;

            var reason = RejectLinkReason(host, target);
            if (reason != null)
            {
                ErrorMessage = reason;
                SoundManager.PlayError();
                return;
            }

            await ApplyManualLinkAsync(target, host);
        }

        // -----------------------------------------------------------------
        // تسعيرة السطور المحدَّدة في فاتورة المشتريات (F4): تطبيق هامش الربح
        // من سعر الشراء على السطور المحدَّدة.
        // -----------------------------------------------------------------

        public ICommand BulkEditProfitCommand { get; private set; }

        public bool IsAllSelected
        {
            get => _isAllSelected;
            set
            {
                // Items are only pushed when the value really changes and the change did not come
                // from RefreshSelectionState. Each pushed item re-enters RefreshSelectionState,
                // which may briefly reset the header. The loop still uses the original value, so
                // with three lines all of them end up selected.
                if (SetProperty(ref _isAllSelected, value) && !_syncingAllSelected)
                {
                    foreach (var item in Items) item.IsSelected = value;
                }
            }
        }

        /// <summary>
        /// Both counts are computed on every read. RefreshSelectionState raises their change
        /// notifications by hand.
        /// </summary>
        public bool HasSelectedLines => Items.Any(i => i.IsSelected);
        public int SelectedLinesCount => Items.Count(i => i.IsSelected);

        public string BulkEditProfitTip => HasSelectedLines
            ? $"تسعيرة {SelectedLinesCount} سطر محدَّد من سعر شرائه في هذه الفاتورة (F4)"
            : "حدّد سطراً أو أكثر من عمود التحديد ثم «التسعيرة» (F4)";

        private void InitPricing()
        {
            // The command is enabled only while at least one line is selected.
            // RefreshSelectionState re-queries this state after each selection change.
            BulkEditProfitCommand = new RelayCommand(async _ => await BulkEditProfitAsync(), _ => HasSelectedLines);
            // The handler only sees later additions, so lines already in Items when this runs get
            // no selection hook from it.
            Items.CollectionChanged += OnItemsChangedForSelection;
        }

        /// <summary>
        /// متابعة عمود التحديد: يُربط كل سطر مضاف ويُفك كل سطر محذوف، ثم
        /// تحدّث حالة التحديد.
        /// </summary>
        private void OnItemsChangedForSelection(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Every added line is subscribed and every removed line is unsubscribed, so removed
            // lines stop driving the header.
            if (e.NewItems != null)
                foreach (PurchaseInvoiceItemViewModel item in e.NewItems)
                    item.PropertyChanged += OnLineSelectionChanged;
            if (e.OldItems != null)
                foreach (PurchaseInvoiceItemViewModel item in e.OldItems)
                    item.PropertyChanged -= OnLineSelectionChanged;
            RefreshSelectionState();
        }

        private void OnLineSelectionChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PurchaseInvoiceItemViewModel.IsSelected))
                RefreshSelectionState();
        }

        private void RefreshSelectionState()
        {
            // The flag stops the IsAllSelected setter below from writing the header value back
            // into every line.
            _syncingAllSelected = true;
            try
            {
                // الترويسة محدَّدة فقط حين تكون كل السطور محدَّدة.
                IsAllSelected = Items.Count > 0 && Items.All(i => i.IsSelected);
            }
            finally
            {
                _syncingAllSelected = false;
            }
            OnPropertyChanged(nameof(HasSelectedLines));
            OnPropertyChanged(nameof(SelectedLinesCount));
            OnPropertyChanged(nameof(BulkEditProfitTip));
            (BulkEditProfitCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }


        private async Task BulkEditProfitAsync()
        {
            // The selection is taken once. The planner, Apply and the deselect loop all work on
            // this same list, even if selection changes while the dialog is open.
            var lines = Items.Where(i => i.IsSelected).ToList();
            if (lines.Count == 0)
            {
                DialogHelper.ShowError("يرجى تحديد سطر واحد على الأقل", "خطأ");
                return;
            }

            // The planner delegate runs synchronously and wraps its plan in a completed task. It
            // reads the packaging step at the time each preview is computed.
            var dialog = new BulkProfitEditDialog(
                lines.Count,
                margin => Task.FromResult(PurchaseLinePricingRule.Plan(lines, margin, PackagingListRule.CurrentStep())),
                PurchaseLinePricingRule.Message(lines.Count))
            {
                Owner = Application.Current.MainWindow
            };
            if (dialog.ShowDialog() != true) return;

            // A confirmed dialog still applies nothing unless its view model holds both a result
            // and a preview plan. Whatever was previewed is what gets applied.
            if (dialog.DataContext is not BulkProfitEditDialogViewModel vm ||
                vm.Result == null || vm.PreviewPlan is not { } plan) return;

            try
            {
                var updated = PurchaseLinePricingRule.Apply(plan, lines);
                // Totals are recalculated before deselecting. Clearing IsSelected fires the
                // selection handlers, which disable the command again.
                CalculateTotal();
                foreach (var i in lines) i.IsSelected = false;

                DialogHelper.ShowSuccess(PurchaseLinePricingRule.Summary(plan, updated), "نجح");
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في تحديث التسعيرة: " + ex.Message, "خطأ");
            }
        }

        // -----------------------------------------------------------------
        // حفظ سعر البيع من خانة السطر.
        // -----------------------------------------------------------------

        public ICommand SaveLineSalePriceCommand => _saveLineSalePriceCommand ??=
            new RelayCommand(async p => await SaveLineSalePriceAsync(p as PurchaseInvoiceItemViewModel));

        /// <summary>
        /// Does nothing for a null line or one that cannot save now. IsSavingSalePrice is cleared
        /// in finally, even when the saver throws.
        /// </summary>
        internal async Task SaveLineSalePriceAsync(PurchaseInvoiceItemViewModel line)
        {
            if (line == null || !line.CanSaveSalePriceNow) return;
            line.IsSavingSalePrice = true;
            try
            {
                // The saver returns a message on failure and null on success. Exceptions are
                // reported separately in the catch below.
                var failure = await PurchaseLineSalePriceSaver.SaveAsync(EditProductCardAsync, line);
                if (failure != null)
                    DialogHelper.ShowError(failure, "خطأ");
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("لم يُحفظ سعر البيع: " + ex.Message, "خطأ");
            }
            finally
            {
                line.IsSavingSalePrice = false;
            }
        }

        /// <summary>
        /// تعديل بطاقة الصنف: بنطاق خدمات مستقل على خيط خلفي، أو بخدمة الشاشة
        /// داخل القفل حين لا يتوفر مزوّد الخدمات.
        /// </summary>
        private Task<ProductEditResult> EditProductCardAsync(ProductEdit edit)
        {
            // Without a service provider, the screen's own product service is used, serialized
            // through LockedAsync.
            var services = App.ServiceProvider;
            if (services == null)
                return LockedAsync(() => _productService.UpdateProductFieldsAsync(edit));
            // Otherwise the update runs on the thread pool with an IProductService from a fresh
            // scope. Everything resolved in that scope is disposed when the task ends.
            return Task.Run(async () =>
            {
                using var scope = services.CreateScope();
                var productService = scope.ServiceProvider.GetRequiredService<IProductService>();
                return await productService.UpdateProductFieldsAsync(edit);
            });
        }

        /// <summary>
        /// Always false, so the quick packaging prompt is never offered when a line is inserted.
        /// </summary>
        public static bool PromptQuickPackagingOnInsert => false;

        // -----------------------------------------------------------------
        // حقول السطر التي تُحفظ في المسودة.
        // -----------------------------------------------------------------
        private static readonly HashSet<string> DraftPersistedFields = new()
        {
            nameof(PurchaseInvoiceItemViewModel.ProductId),
            nameof(PurchaseInvoiceItemViewModel.Barcode),
            nameof(PurchaseInvoiceItemViewModel.Quantity),
            nameof(PurchaseInvoiceItemViewModel.UnitPrice),
            nameof(PurchaseInvoiceItemViewModel.PackagingUnits),
            nameof(PurchaseInvoiceItemViewModel.IsScanned),
            nameof(PurchaseInvoiceItemViewModel.MatchVerdict),
        };

        /// <summary>
        /// As a record struct it compares by value. Two snapshots are equal only when every field,
        /// including Verdict and Reason, matches.
        /// </summary>
        private readonly record struct DraftLineSnapshot(
            int Id,
            int? ProductId,
            string Barcode,
            decimal Quantity,
            decimal UnitPrice,
            int PackagingUnits,
            bool IsScanned,
            string Verdict,
            string Reason);
    }
}
