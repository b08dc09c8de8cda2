/*
 * Wraps one saved purchase invoice as an edit session: preview, save, version history and product
 * search. Each of the first three runs on its own dependency-injection scope on a background
 * thread. Preview and save both rebuild the invoice rows from the request through BuildItemsAsync,
 * then pass them to the purchase service. That rebuild checks each kept line against the stored
 * purchase and each added line against the current product and its packagings. The purchase id and
 * version stamp are captured once at construction, so every call in the session refers to the
 * version that was opened.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Screens.Purchases.ViewModels;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.DocumentEdit;

namespace pos_app.Shared.Services.PurchaseEdit;

public sealed class PurchaseEditSession : IDocumentEditSession
{
    private readonly int _purchaseId;
    /// <summary>
    /// Stamp of the version that was opened, sent with every save; a document without a stamp uses
    /// DateTime.MinValue.
    /// </summary>
    private readonly DateTime _updatedAt;

    public PurchaseEditSession(EditableDocument document)
    {
        Document = document;
        _purchaseId = document.Target.Id;
        _updatedAt = document.Stamp ?? DateTime.MinValue;
    }

    public EditableDocument Document { get; }

    /// <summary>
    /// A preview can be confirmed only when the service returns a plan that has changes. A failed
    /// build, a failed service check or an unchanged edit each return a non-confirmable result with
    /// a message and empty title and body.
    /// </summary>
    public Task<EditPreview> PreviewAsync(DocumentEditRequest request) => InScope(async services =>
    {
        var purchases = services.GetRequiredService<IPurchaseService>();
        var (items, notes, error) = await BuildItemsAsync(services, request);
        if (items is null)
            return new EditPreview(false, error, "", "");

        // The notes passed here are the stored purchase notes returned by BuildItemsAsync, so
        // neither preview nor save ever changes them.
        var (ok, message, plan) = await purchases.PreviewPurchaseEditAsync(
            _purchaseId, items, notes, request.Payment, HeaderOf(request));
        if (!ok || plan is null)
            return new EditPreview(false, message, "", "");
        if (!plan.HasChanges)
            return new EditPreview(false, "لم يتغيّر شيء — لا حاجة للحفظ.", "", "");

        // The confirmation body is the document title and number, a blank line, then the planner's
        // description. The plan's signature and drawer are passed through unchanged.
        return new EditPreview(true, string.Empty,
            "تأكيد تعديل الفاتورة",
            $"{Document.Title} {Document.Snapshot.Number}\n\n" + PurchaseEditPlanner.DescribeForConfirm(plan),
            Token: plan.ChangesSignature,
            Drawer: plan.Drawer,
            DrawerDocType: pos_app.Shared.Services.Drawer.DrawerDocTypes.Purchase);
    });

    public Task<(bool Success, string Message)> SaveAsync(DocumentEditRequest request, string token) => InScope(async services =>
    {
        var purchases = services.GetRequiredService<IPurchaseService>();
        var (items, notes, error) = await BuildItemsAsync(services, request);
        if (items is null)
            return (false, error);

        // Save rebuilds the rows instead of reusing the preview's, so a line deleted or a
        // packaging changed between preview and save is caught again. The drawer comes from the
        // request here, while preview reported the plan's drawer.
        var (ok, message, _) = await purchases.UpdatePurchaseAsync(
            _purchaseId, items, notes, _updatedAt, token, request.Payment, request.Drawer,
            HeaderOf(request));
        return (ok, message);
    });

    public Task<List<DocumentVersionInfo>> VersionsAsync() => InScope(async services =>
    {
        var history = await services.GetRequiredService<IPurchaseService>()
            .GetPurchaseVersionsAsync(_purchaseId);
        return history.Select(v => new DocumentVersionInfo
        {
            Number = v.Number, Kind = v.Kind, At = v.At, User = v.User,
            Total = v.Total, Summary = v.Summary, Changes = v.Changes, Warnings = v.Warnings
        }).ToList();
    });

    public Task<List<EditProductState>> SearchProductsAsync(string text)
        => DocumentEditGateway.SearchProductsAsync(text);

    /// <summary>
    /// Returns null when neither a new date nor a new party is requested, so the service receives
    /// no header change. Either field alone produces a change with the other left null. The
    /// request's party id is used as the new supplier id.
    /// </summary>
    private static PurchaseHeaderChange? HeaderOf(DocumentEditRequest request)
        => (request.NewDate.HasValue || request.MoveToPartyId.HasValue)
            ? new PurchaseHeaderChange
            {
                NewDate = request.NewDate,
                NewSupplierId = request.MoveToPartyId
            }
            : null;

    private async Task<(List<PurchaseInvoiceItemViewModel>? Items, string? Notes, string? Error)>
        BuildItemsAsync(IServiceProvider services, DocumentEditRequest request)
    {
        var purchases = services.GetRequiredService<IPurchaseService>();
        var products = services.GetRequiredService<IProductService>();

        var purchase = await purchases.GetPurchaseByIdAsync(_purchaseId);
        if (purchase is null)
            return (null, null, "هذا المستند غير موجود — ربما حُذف من جهازٍ آخر.\nحدّث الشاشة.");
        // Stored lines are keyed by their id so kept request lines can be matched to them.
        var saved = purchase.Items.ToDictionary(i => i.Id);

        var items = new List<PurchaseInvoiceItemViewModel>();
        // A null line list is treated as empty, which yields an empty row list and no error.
        foreach (var line in request.Lines ?? [])
        {
            PurchaseInvoiceItemViewModel row;
            // A line id missing from the stored purchase means the invoice changed after it was
            // opened. The whole build then fails instead of skipping that line.
            if (line.LineId is { } lineId)
            {
                if (!saved.TryGetValue(lineId, out var existing))
                    return (null, null,
                        "عُدّل هذا المستند أو حُذف من جهازٍ آخر بعد فتحه هنا.\nأغلق النافذة وأعد فتحها لترى آخر نسخة، ثم أعد تعديلك.");
                // Kept lines take their product and packaging from the stored item, never from the
                // request.
                row = await SavedRowAsync(products, existing);
            }
            else
            {
                var product = line.ProductId is { } id
                    ? await products.GetProductByIdAsync(id)
                    : null;
                // An added line needs a product id that still resolves to an active product.
                if (product is null || !product.IsActive)
                    return (null, null,
                        "صنفٌ مضاف غير موجود في المخزون (ربما حُذف للتوّ) — أزل سطره ثم أعد الحفظ.");

                var packaging = await NewLinePackagingAsync(products, product.Id, line);
                if (packaging is null)
                    return (null, null,
                        $"تعبئة «{product.Name}» تغيّرت في بطاقته بعد إضافته هنا " +
                        "— أزل سطره وأضفه من جديد ثم أعد الحفظ.");

                row = new PurchaseInvoiceItemViewModel(products)
                {
                    ProductId = product.Id,
                    Barcode = product.Barcode,
                    ProductName = product.Name,
                    PackagingId = packaging.Value.PackagingId,
                    PackagingName = packaging.Value.PackagingName,
                    PackagingUnits = packaging.Value.PackagingUnits,
                    StockQuantity = (decimal)product.Quantity,
                    IsGrouped = product.IsGrouped,
                    IsFixedPrice = product.IsFixedPrice
                };
                row.SetCardSalePrice(product.SalePrice);
            }

            // For both kept and added lines, only price and quantity come from the request, and
            // IsNewProduct is always cleared.
            row.UnitPrice = line.Price;
            row.Quantity = (decimal)line.Quantity;
            row.IsNewProduct = false;
            items.Add(row);
        }

        return (items, purchase.Notes, string.Empty);
    }

    /// <summary>
    /// With no packaging id and units of 1 or less, this returns a single piece of 1 unit. An id
    /// without units above 1, or units above 1 without an id, gives null. Otherwise the packaging
    /// must still exist among all the product's packagings with the same unit count. For example,
    /// id 7 with 12 units fails if packaging 7 now holds 10. A blank packaging name falls back to
    /// the unit count, such as "12".
    /// </summary>
    private static async Task<(int? PackagingId, string PackagingName, int PackagingUnits)?> NewLinePackagingAsync(
        IProductService products, int productId, EditLine line)
    {
        if (line.PackagingId is null && line.PackagingUnits <= 1)
            return (null, "قطعة", 1);
        if (line.PackagingId is null || line.PackagingUnits <= 1)
            return null;

        var all = await products.GetProductPackagingsAsync(productId, PackagingAudience.All);
        var packaging = all.FirstOrDefault(p => p.Id == line.PackagingId);
        if (packaging is null || packaging.UnitsCount != line.PackagingUnits)
            return null;

        var name = string.IsNullOrWhiteSpace(packaging.Name)
            ? packaging.UnitsCount.ToString()
            : packaging.Name;
        return (packaging.Id, name, packaging.UnitsCount);
    }

    /// <summary>
    /// Uses the loaded product, or fetches it by id. Units of 0 or below become 1, and a blank
    /// packaging name becomes the unit count. An active product overrides barcode, name and stock
    /// with current card data. An inactive product keeps the stored name and only gets its barcode
    /// restored and its card price set. With no product, the row keeps only stored values and
    /// ProductId is null.
    /// </summary>
    private static async Task<PurchaseInvoiceItemViewModel> SavedRowAsync(IProductService products, PurchaseItem item)
    {
        var product = item.Product ?? await products.GetProductByIdAsync(item.ProductId);
        var units = item.PackagingUnits > 0 ? item.PackagingUnits : 1;
        var name = string.IsNullOrWhiteSpace(item.PackagingName) ? units.ToString() : item.PackagingName;

        var row = new PurchaseInvoiceItemViewModel(products)
        {
            ProductId = product?.Id,
            Barcode = item.ProductBarcode,
            ProductName = item.ProductName,
            PackagingId = item.PackagingId,
            PackagingName = name,
            PackagingUnits = units
        };

        if (product is { IsActive: true })
        {
            row.Barcode = product.Barcode;
            row.ProductName = product.Name;
            row.StockQuantity = (decimal)product.Quantity;
            row.IsGrouped = product.IsGrouped;
            row.IsFixedPrice = product.IsFixedPrice;
            row.SetCardSalePrice(product.SalePrice);
        }
        else if (product is not null)
        {
            // الصنف حُذف بعد الحفظ: إن كان باركود السطر مشطوباً نعرض باركوده الأصلي.
            if (DeadBarcode.IsDead(item.ProductBarcode))
                row.Barcode = DeadBarcode.Original(item.ProductBarcode, product.Id) ?? item.ProductBarcode;
            row.SetCardSalePrice(product.SalePrice);
        }

        return row;
    }

    /// <summary>
    /// Throws when App.ServiceProvider is null. The scope is disposed when the work completes, so
    /// services resolved inside must not be used after it returns.
    /// </summary>
    private static Task<T> InScope<T>(Func<IServiceProvider, Task<T>> work) => Task.Run(async () =>
    {
        var provider = App.ServiceProvider ?? throw new InvalidOperationException("لا حاوية خدمات");
        using var scope = provider.CreateScope();
        return await work(scope.ServiceProvider);
    });
}
