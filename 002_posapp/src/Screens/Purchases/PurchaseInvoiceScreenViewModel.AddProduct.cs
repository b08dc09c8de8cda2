/*
 * Turns a product found by scan or search into a new purchase invoice line. In AI mode, a scan
 * that confirms an extracted draft line stops there. Otherwise, a product already on the invoice
 * is flagged instead of added. Purchase packagings are then loaded, priced and one is chosen; a
 * product with no packaging at all opens the quick packaging dialog and returns without adding a
 * row. The new row is wired to the screen's total, delete and product-found handlers before it is
 * added, numbered and selected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Printing;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using pos_app.Data;
using pos_app.Models;
using pos_app.Screens.Purchases.ViewModels;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Purchases
{
    public partial class PurchaseInvoiceScreenViewModel : BaseViewModel
    {
        private async System.Threading.Tasks.Task AddProductToInvoiceAsync(Product product, string? searchedBarcode)
        {
            ClearDuplicateAlert();   // أ: صنفٌ مختلفٌ الآن ⇒ زِل تحذير التكرار السابق
            // وضع الذكاء: إن أكّد الباركود الممسوح صفاً من صفوف الفاتورة المستخرجة فلا يُضاف صفٌّ جديد؛
            // فيما عدا ذلك تستمر حماية التكرار.
            if (IsAiMode && await TryConfirmAiLineByBarcodeAsync(
                    searchedBarcode ?? product.Barcode, product))
            {
                SoundManager.PlayScanBeep();
                ClearSearch();
                RefocusSearchBox();
                return;
            }
            {
                // A row counts as a duplicate when its product id equals the product's, or when
                // both trimmed barcodes are equal ignoring case. A row with a null barcode can
                // only match by id.
                var dup = Items.FirstOrDefault(i =>
                    (i.ProductId.HasValue && i.ProductId.Value == product.Id) ||
                    (i.Barcode?.Trim().Equals(product.Barcode?.Trim(),
                        StringComparison.OrdinalIgnoreCase) ?? false));
                if (dup != null)
                {
                    // The warning names the scanned barcode only when it differs from the
                    // product's main barcode, for example a pack barcode that resolved to this
                    // product.
                    var byBarcode = !string.IsNullOrWhiteSpace(searchedBarcode)
                                    && !searchedBarcode.Trim().Equals(product.Barcode?.Trim(),
                                        StringComparison.OrdinalIgnoreCase);
                    FlagDuplicateRow(dup, $"«{product.Name}» موجود في فاتورة الشراء الحالية"
                        + (byBarcode ? $" (بالباركود {searchedBarcode})" : ""));
                    SoundManager.PlayWarning();       // صوتٌ تحذيري مميز
                    ClearSearch();
                    RefocusSearchBox();
                    return;
                }
            }

            var availablePackagings = new List<ProductPackaging>();
            ProductPackaging? matchedPackaging = null;
            int? packagingId = null;
            string packName = "1";
            int packUnits = 1;
            int selectedIndex = 0;

            if (IsPackagingEnabled && _productService != null)
            {
                try
                {
                    availablePackagings = await _productService.GetProductPackagingsAsync(
                        product.Id, PackagingAudience.Purchases);

                    foreach (var p in availablePackagings)
                    {
                        // Pack sale prices are rebuilt from the product's unit price. A one-unit
                        // pack takes it as is, and for a product that is not fixed-price a pack of
                        // 12 at 2.50 becomes 30.00. Larger packs of fixed-price products keep
                        // their stored price.
                        if (p.UnitsCount == 1)
                            p.SalePrice = product.SalePrice;
                        else if (!product.IsFixedPrice)
                            p.SalePrice = Math.Round(
                                product.SalePrice * p.UnitsCount, 2);
                    }

                    if (availablePackagings.Count > 0)
                    {
                        // The sort decides the fallback pick: the first entry is the largest pack
                        // when _useLargestPackaging is set and the smallest otherwise.
                        availablePackagings = _useLargestPackaging
                            ? availablePackagings.OrderByDescending(p => p.UnitsCount).ToList()
                            : availablePackagings.OrderBy(p => p.UnitsCount).ToList();

                        var defaultPackaging = availablePackagings
                            .FirstOrDefault(p => p.IsDefaultPurchases);

                        // The priority is a packaging whose barcode equals the scanned one, then
                        // the purchase default, then the first entry after sorting.
                        matchedPackaging = defaultPackaging
                                           ?? availablePackagings.First();

                        if (!string.IsNullOrWhiteSpace(searchedBarcode))
                        {
                            var barcodeMatch = availablePackagings
                                .FirstOrDefault(p =>
                                    !string.IsNullOrWhiteSpace(p.Barcode) &&
                                    p.Barcode.Equals(searchedBarcode.Trim(),
                                        StringComparison.OrdinalIgnoreCase));
                            if (barcodeMatch != null)
                                matchedPackaging = barcodeMatch;
                        }

                        packagingId = matchedPackaging.Id;
                        packName = matchedPackaging.Name;
                        packUnits = matchedPackaging.UnitsCount;
                        // The index is taken in the sorted list, so the row's packaging selector
                        // starts on the chosen entry.
                        selectedIndex = availablePackagings.IndexOf(matchedPackaging);
                    }
                    // صنفٌ بلا أي تعبئة ⇒ نافذة سريعة لتعبئة أحجامه مرةً واحدة،
                    // ما لم يكن «تخطّي» جارياً لهذا الصنف نفسه.
                    else if (PromptQuickPackagingOnInsert
                             && product.Id > 0
                             && _skipQuickPackagingForProduct != product.Id)
                    {
                        // The purchase-audience list came back empty, but the product may still
                        // have packagings for other audiences. The dialog opens only when it has
                        // none at all.
                        var existingCount = await _productService.GetProductPackagingsAsync(
                            product.Id, PackagingAudience.All);
                        if (existingCount.Count == 0)
                        {
                            // The product and scanned barcode are held so the dialog's save and
                            // skip handlers can pick up from here. This path adds no row itself.
                            _pendingPackagingProduct = product;
                            _pendingPackagingBarcode = searchedBarcode;
                            QuickPackagingDialogVM = new QuickPackagingDialogViewModel(
                                product.Id, product.Name, product.SalePrice);
                            QuickPackagingDialogVM.SaveRequested += OnQuickPackagingSave;
                            QuickPackagingDialogVM.SkipRequested += OnQuickPackagingSkip;
                            ShowQuickPackagingDialog = true;
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure while loading packagings is only logged. The row is still added,
                    // and an empty packaging list leaves the one-unit defaults in place.
                    Debug.WriteLine($"[AddProductToInvoiceAsync] خطأ في تحميل التعبئة: {ex.Message}");
                }
            }


            var newItem = _productService != null
                ? new PurchaseInvoiceItemViewModel(_productService)
                : new PurchaseInvoiceItemViewModel();

            newItem.TotalChanged += OnItemTotalChanged;
            newItem.DeleteRequested += OnItemDeleteRequested;
            newItem.ProductFound += OnItemProductFound;

            newItem.ProductId = product.Id;
            newItem.Barcode = product.Barcode;
            newItem.ProductName = product.Name;
            newItem.StockQuantity = (decimal)product.Quantity;
            newItem.IsGrouped = product.IsGrouped;
            newItem.IsFixedPrice = product.IsFixedPrice;


            newItem.PackagingId = packagingId;
            newItem.PackagingName = packName;
            newItem.PackagingUnits = packUnits;
            newItem.AvailablePackagings = availablePackagings;
            newItem.CurrentPackagingIndex = selectedIndex;
            // The card sale price is set first. PackPurchasePrice then receives the row's current
            // UnitPrice, the catalog purchase price and the chosen pack's unit count.
            newItem.SetCardSalePrice(product.SalePrice);
            newItem.UnitPrice = PurchaseLinePrefillRule.PackPurchasePrice(
                newItem.UnitPrice, product.PurchasePrice, newItem.PackagingUnits);
            newItem.IsNewProduct = false;

            Items.Add(newItem);
            // Rows are renumbered after each insert so the displayed positions stay sequential.
            UpdateRowNumbers();
            SelectedItem = newItem;


            // مرجعا صف الفاتورة = أسعار الكتالوج قبل تعديل المستخدم
            PreviousPurchasePrice = product.PurchasePrice;
            PreviousSalePrice = product.SalePrice;
            // The reference prices now describe the new row, and _previousBoxSale is cleared so no
            // value carries over from an earlier row.
            _previousBoxSale = null;
            IsSelectedItemNewProduct = false;

        }
    }
}
