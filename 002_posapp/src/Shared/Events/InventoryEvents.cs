/*
 * Acts as a static hub between the inventory screen, its toolbar and other windows. Request events
 * such as add product or print list carry a command to whichever listener handles it, while
 * notification events report searches, stock changes and selection. Alongside the events it holds
 * shared state: sort mode, status filter, selection count and status counts. The setters update
 * that state before raising, so a subscriber can read the current value from the property at any
 * time. Every raise goes through UiEventDispatch, so handlers run on the UI thread; only
 * GetSelectedProducts waits for them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Services;

namespace pos_app.Shared.Events;

public static class InventoryEvents
{
    /// <summary>
    /// Carries either EventArgs.Empty for a full refresh or ProductsChangedEventArgs for one
    /// product, so handlers must test the args type before reading EditedProductId.
    /// </summary>
    public static event EventHandler? ProductsChanged;

    public static event EventHandler? ScreenEntered;
    public static event EventHandler<SearchTextChangedEventArgs>? SearchTextChanged;
    public static event EventHandler<DisplayedProductsChangedEventArgs>? DisplayedProductsChanged;
    public static event EventHandler<StockQuantityChangedEventArgs>? StockQuantityChanged;
    public static event EventHandler<ProductDataUpdatedEventArgs>? ProductDataUpdated;
    public static event EventHandler<BarcodeMatchFoundEventArgs>? BarcodeMatchFound;
    public static event EventHandler? RequestSearchBoxFocus;

    /// <summary>
    /// طلب تحرير الربح الجماعي للمنتجات.
    /// </summary>
    public static event EventHandler? BulkEditProfitRequested;
    public static event EventHandler<CategoryFilterChangedEventArgs>? CategoryFilterChanged;

    /// <summary>
    /// Shared by sort and status filter changes: SetSortMode and SetStatusFilter both raise it, so
    /// its handlers re-read SortByProfit and StatusFilter together.
    /// </summary>
    public static event EventHandler? SortModeChanged;
    /// <summary>وضع الفرز حسب الربح؛ تغييره عبر <see cref="SetSortMode"/> يطلق <see cref="SortModeChanged"/>.</summary>
    public static bool SortByProfit { get; private set; }

    public static void SetSortMode(bool byProfit)
    {
        // Repeating the current mode returns before raising, so a handler that calls SetSortMode
        // back does not trigger itself again.
        if (SortByProfit == byProfit) return;
        SortByProfit = byProfit;
        UiEventDispatch.Raise(SortModeChanged, EventArgs.Empty);
    }

    /// <summary>
    /// إعادة فلتر الحالة إلى «الكل» بدون إطلاق <see cref="SortModeChanged"/>.
    /// </summary>
    public static void ResetStatusFilterSilently()
    {
        // Clears both the chip and the custom flag and raises no event at all, so subscribers keep
        // showing the previous filter until something else makes them re-read it.
        StatusFilter = null;
        StatusFilterCustom = false;
    }

    /// <summary>فلتر الحالة الحالي؛ null يعني «الكل».</summary>
    public static string? StatusFilter { get; private set; }

    public static void SetStatusFilter(string? status)
    {
        // Only the chip value is compared; if the chip is unchanged but StatusFilterCustom is
        // true, the call returns early and the custom flag stays set.
        if (StatusFilter == status) return;
        StatusFilter = status;
        // A chip chosen through this method is never custom, so the flag is cleared along with the
        // new value.
        StatusFilterCustom = false;
        UiEventDispatch.Raise(SortModeChanged, EventArgs.Empty);
    }

    /// <summary>فلتر مخصص.</summary>
    public static bool StatusFilterCustom { get; private set; }

    /// <summary>
    /// Raising it changes no stored state; StatusFilter moves only through SetStatusFilter,
    /// PublishStatusChip or the silent reset.
    /// </summary>
    public static event EventHandler<StatusChipEventArgs>? StatusChipClicked;

    /// <summary>النقر على وسم حالة.</summary>
    public static void RaiseStatusChipClicked(string? chip)
        => UiEventDispatch.Raise(StatusChipClicked, new StatusChipEventArgs(chip));

    public static event EventHandler? StatusChipStateChanged;

    /// <summary>نشر حالة الفلتر وإطلاق <see cref="StatusChipStateChanged"/> عند تغيّرها.</summary>
    public static void PublishStatusChip(string? chip, bool custom)
    {
        // Returns early only when both the chip and the custom flag already match. A change in
        // either one updates both and raises StatusChipStateChanged, not SortModeChanged.
        if (StatusFilter == chip && StatusFilterCustom == custom) return;
        StatusFilter = chip;
        StatusFilterCustom = custom;
        UiEventDispatch.Raise(StatusChipStateChanged, EventArgs.Empty);
    }

    /// <summary>عدد الأصناف المحددة — لقطة يقرأها المشتركون بعد التهيئة (انظر <see cref="RaiseSelectionCountChanged"/>).</summary>
    public static int SelectedProductsCount { get; private set; }

    public static event EventHandler? SelectionCountChanged;

    /// <summary>تحديث عدد التحديد وإعلام المشتركين.</summary>
    public static void RaiseSelectionCountChanged(int count)
    {
        // The count is stored before raising because handlers get empty args and read it from
        // SelectedProductsCount. When handlers run later on the UI thread they see the latest
        // stored count, which may be newer than the one raised.
        SelectedProductsCount = count;
        UiEventDispatch.Raise(SelectionCountChanged, EventArgs.Empty);
    }

    /// <summary>توزيع حالات الفلتر — لقطة يقرأها المشتركون بعد التهيئة (انظر <see cref="PublishStatusCounts"/>).</summary>
    public static Helpers.StatusCounts StatusCounts { get; private set; }

    public static event EventHandler? StatusCountsChanged;

    /// <summary>نشر التوزيع وإطلاق <see cref="StatusCountsChanged"/>.</summary>
    public static void PublishStatusCounts(Helpers.StatusCounts counts)
    {
        // Same pattern as the selection count: the snapshot property is set first, and the event
        // itself carries no data.
        StatusCounts = counts;
        UiEventDispatch.Raise(StatusCountsChanged, EventArgs.Empty);
    }
    /// <summary>
    /// يُطلب قائمة المنتجات المحددة من النافذة المشتركة.
    /// يعبئ المشترك SelectedProducts قبل الرجوع.
    /// </summary>
    public static event EventHandler<GetSelectedProductsEventArgs>? GetSelectedProductsRequested;

    /// <summary>طلب نقل المنتجات المحددة إلى تصنيف.</summary>
    public static event EventHandler<AssignCategoryEventArgs>? AssignCategoryRequested;

    /// <summary>طلب الانتقال إلى التصنيف السابق أو التالي.</summary>
    public static event EventHandler? PreviousCategoryRequested;
    public static event EventHandler? NextCategoryRequested;

    public static event EventHandler? AddProductRequested;
    public static event EventHandler? PricingRequested;
    public static event EventHandler? ManageCategoriesRequested;
    public static event EventHandler? AuditRequested;
    public static event EventHandler? LowStockRequested;
    public static event EventHandler? TransferRequested;

    /// <summary>طلب إضافة منتجات محددة مباشرة إلى فاتورة الشراء.</summary>
    public static event EventHandler<PurchaseInvoiceProductsEventArgs>? PurchaseInvoiceProductsRequested;

    /// <summary>طلب طباعة قائمة المنتجات المعروضة مع اسم التصنيف.</summary>
    public static event EventHandler<PrintListRequestedEventArgs>? PrintListRequested;
    /// <summary>
    /// categoryLabel is passed as given, with no null check, into the args.
    /// </summary>
    public static void RaisePrintListRequested(string categoryLabel)
        => UiEventDispatch.Raise(PrintListRequested, new PrintListRequestedEventArgs(categoryLabel));

    /// <summary>طلب تمرير صف منتج إلى الرؤية وتمييزه.</summary>
    public static event EventHandler<FocusProductRowEventArgs>? FocusProductRowRequested;

    /// <summary>
    /// Example: RaiseProductsChanged(42) sends EditedProductId 42 with QuantityOnly false, and
    /// RaiseProductQuantityChanged(42) sends the same id on the same event with QuantityOnly true.
    /// </summary>
    public static void RaiseProductsChanged(int? editedProductId = null)
    {
        // editedProductId يحدّد منتجاً واحداً معدّلاً؛ دونه يُطلق الحدث
        // بـEventArgs.Empty لتحديث شامل.
        UiEventDispatch.Raise(ProductsChanged, editedProductId.HasValue ? new ProductsChangedEventArgs(editedProductId.Value) : EventArgs.Empty);
    }

    /// <summary>تغيير كمية منتج فقط.</summary>
    public static void RaiseProductQuantityChanged(int productId)
        => UiEventDispatch.Raise(ProductsChanged, new ProductsChangedEventArgs(productId, quantityOnly: true));
    /// <summary>
    /// The Product instance itself is passed, not its id.
    /// </summary>
    public static void RaiseFocusProductRow(Product product)
        => UiEventDispatch.Raise(FocusProductRowRequested, new FocusProductRowEventArgs(product));

    public static void RaiseScreenEntered() =>
        UiEventDispatch.Raise(ScreenEntered, EventArgs.Empty);

    /// <summary>
    /// The search text may be null and is forwarded untouched.
    /// </summary>
    public static void RaiseSearchTextChanged(string? searchText) =>
        UiEventDispatch.Raise(SearchTextChanged, new SearchTextChangedEventArgs(searchText));
    /// <summary>
    /// A null list reaches handlers as an empty list through the args constructor.
    /// </summary>
    public static void RaiseDisplayedProductsChanged(List<Product>? displayedProducts) =>
        UiEventDispatch.Raise(DisplayedProductsChanged, new DisplayedProductsChangedEventArgs(displayedProducts));

    /// <summary>
    /// Identifies the product only by a barcode, which may be null, together with its new quantity.
    /// </summary>
    public static void RaiseStockQuantityChanged(string? barcode, double newQuantity) =>
        UiEventDispatch.Raise(StockQuantityChanged, new StockQuantityChangedEventArgs(barcode, newQuantity));
    public static void RaiseProductDataUpdated(Product? updatedProduct) =>
        UiEventDispatch.Raise(ProductDataUpdated, new ProductDataUpdatedEventArgs(updatedProduct));
    public static void RaiseBarcodeMatchFound(string barcode) =>
        UiEventDispatch.Raise(BarcodeMatchFound, new BarcodeMatchFoundEventArgs(barcode));
    public static void RaiseRequestSearchBoxFocus() =>
        UiEventDispatch.Raise(RequestSearchBoxFocus, EventArgs.Empty);

    public static void RaiseBulkEditProfitRequested() =>
        UiEventDispatch.Raise(BulkEditProfitRequested, EventArgs.Empty);

    /// <summary>
    /// A null category id is passed through as is; what null selects is left to the handlers.
    /// </summary>
    public static void RaiseCategoryFilterChanged(int? categoryId) =>
        UiEventDispatch.Raise(CategoryFilterChanged, new CategoryFilterChangedEventArgs(categoryId));

    /// <summary>
    /// The only request that returns data: handlers write into the shared args before RaiseAndWait
    /// returns. With several subscribers each sees the same args, so the last assignment wins.
    /// </summary>
    public static List<Product> GetSelectedProducts()
    {
        var e = new GetSelectedProductsEventArgs();
        // متزامن: ينتظر المشتركين على خيط الواجهة حتى يمتلئ SelectedProducts
        // قبل قراءته.
        UiEventDispatch.RaiseAndWait(GetSelectedProductsRequested, e);
        return e.SelectedProducts;
    }
    /// <summary>
    /// The list is stored without copying, so handlers see the caller's own list and any later
    /// change to it.
    /// </summary>
    public static void RaiseAssignCategoryRequested(int categoryId, List<Product> products) =>
        UiEventDispatch.Raise(AssignCategoryRequested, new AssignCategoryEventArgs(categoryId, products));
    public static void RaisePreviousCategoryRequested() =>
        UiEventDispatch.Raise(PreviousCategoryRequested, EventArgs.Empty);
    public static void RaiseNextCategoryRequested() =>
        UiEventDispatch.Raise(NextCategoryRequested, EventArgs.Empty);
    public static void RaiseAddProductRequested() => UiEventDispatch.Raise(AddProductRequested, EventArgs.Empty);
    public static void RaisePricingRequested() => UiEventDispatch.Raise(PricingRequested, EventArgs.Empty);
    public static void RaiseManageCategoriesRequested() => UiEventDispatch.Raise(ManageCategoriesRequested, EventArgs.Empty);
    public static void RaiseAuditRequested() => UiEventDispatch.Raise(AuditRequested, EventArgs.Empty);
    public static void RaiseLowStockRequested() => UiEventDispatch.Raise(LowStockRequested, EventArgs.Empty);
    public static void RaiseTransferRequested() => UiEventDispatch.Raise(TransferRequested, EventArgs.Empty);
    /// <summary>
    /// A null list becomes an empty one in the args constructor, so handlers never see null.
    /// </summary>
    public static void RaisePurchaseInvoiceProductsRequested(List<Product> products) =>
        UiEventDispatch.Raise(PurchaseInvoiceProductsRequested, new PurchaseInvoiceProductsEventArgs(products));
}

public class SearchTextChangedEventArgs : EventArgs
{
    public string? SearchText { get; }

    public SearchTextChangedEventArgs(string? searchText)
    {
        SearchText = searchText;
    }
}
public class DisplayedProductsChangedEventArgs : EventArgs
{
    public List<Product> DisplayedProducts { get; }

    public DisplayedProductsChangedEventArgs(List<Product>? displayedProducts)
    {
        DisplayedProducts = displayedProducts ?? new List<Product>();
    }
}
public class StockQuantityChangedEventArgs : EventArgs
{
    public string? Barcode { get; }
    public double NewQuantity { get; }

    public StockQuantityChangedEventArgs(string? barcode, double newQuantity)
    {
        Barcode = barcode;
        NewQuantity = newQuantity;
    }
}
/// <summary>تغييرات المنتجات — مع رقم المنتج المعدّل، ليتيح للشاشات تحديث الصف المتغيّر فقط.</summary>
public class ProductsChangedEventArgs : EventArgs
{
    public int EditedProductId { get; }
    /// <summary>تغيير كمية فقط.</summary>
    public bool QuantityOnly { get; }
    /// <summary>
    /// quantityOnly defaults to false, so only RaiseProductQuantityChanged sets it.
    /// </summary>
    public ProductsChangedEventArgs(int editedProductId, bool quantityOnly = false)
    {
        EditedProductId = editedProductId;
        QuantityOnly = quantityOnly;
    }
}
/// <summary>طلب تمرير صف منتج إلى الرؤية وتمييزه.</summary>
public class FocusProductRowEventArgs : EventArgs
{
    public Product Product { get; }
    public FocusProductRowEventArgs(Product product) => Product = product;
}
public class ProductDataUpdatedEventArgs : EventArgs
{
    public Product? UpdatedProduct { get; }

    public ProductDataUpdatedEventArgs(Product? updatedProduct)
    {
        UpdatedProduct = updatedProduct;
    }
}
public class BarcodeMatchFoundEventArgs : EventArgs
{
    public string Barcode { get; }

    public BarcodeMatchFoundEventArgs(string barcode)
    {
        Barcode = barcode;
    }
}
public class CategoryFilterChangedEventArgs : EventArgs
{
    public int? CategoryId { get; }

    public CategoryFilterChangedEventArgs(int? categoryId)
    {
        CategoryId = categoryId;
    }
}
public class StatusChipEventArgs : EventArgs
{
    /// <summary>
    /// The parameterless form sets Chip to the literal "الكل" rather than null, while
    /// RaiseStatusChipClicked always uses the one-argument form.
    /// </summary>
    public StatusChipEventArgs() : this("الكل") { }
    public StatusChipEventArgs(string? chip) => Chip = chip;
    /// <summary>اسم الحالة المنقورة، أو <c>null</c>.</summary>
    public string? Chip { get; }
}
public class GetSelectedProductsEventArgs : EventArgs
{
    /// <summary>
    /// Starts as an empty list, so a request that no handler answers still returns a non-null list.
    /// </summary>
    public List<Product> SelectedProducts { get; set; } = new();
}
public class AssignCategoryEventArgs : EventArgs
{
    public int CategoryId { get; }
    public List<Product> Products { get; }

    public AssignCategoryEventArgs(int categoryId, List<Product> products)
    {
        CategoryId = categoryId;
        Products = products;
    }
}
public class PurchaseInvoiceProductsEventArgs : EventArgs
{
    public List<Product> Products { get; }

    public PurchaseInvoiceProductsEventArgs(List<Product> products)
    {
        Products = products ?? new List<Product>();
    }
}
public sealed class PrintListRequestedEventArgs : EventArgs
{
    public PrintListRequestedEventArgs(string categoryLabel)
    {
        CategoryLabel = categoryLabel;
    }

    public string CategoryLabel { get; }
}
