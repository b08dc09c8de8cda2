/*
 * Builds the packaging options a sale, return or purchase line offers when it is edited. LoadAsync
 * reads each product's packagings off the UI thread, keyed by product id. Choose turns one
 * product's list into options plus a default index: sales go through CartLineRule, and purchases
 * use a tagged default or a largest/smallest rule. Packagings of one unit collapse into the shared
 * piece option.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Screens.Purchases.ViewModels;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Shared.Services.Diagnostics;
using pos_app.Shared.Services.DocumentEdit;

namespace pos_app.Shared.Dialogs.DocumentEdit;

/// <summary>خيار تعبئة في نافذة التعديل — «القطعة» بلا معرّف لأنها ليست تعبئة مخزّنة:
/// تُعامل كتعبئة بمعامل 1.</summary>
public sealed record EditPackOption(int? Id, string Name, int Units, decimal Price)
{
    /// <summary>الاسم مع المعامل عند أكثر من قطعة.</summary>
    public string Text => Units > 1 ? $"{Name} ({Units})" : Name;

    /// <summary>
    /// Having no Id and a factor of 1, piece stands for single units at the given card price.
    /// </summary>
    public static EditPackOption Piece(decimal cardPrice) => new(null, "قطعة", 1, cardPrice);
}

/// <summary>
/// خانة التعبئة في نافذة التعديل: خيارات تعبئات الصنف مع الخيار الافتراضي حسب قاعدة
/// الأكبر/الأصغر، ويتقدّم سقف المخزون في البيع. الأصناف بلا تعبئات تعرض «قطعة» وحيدة.
/// </summary>
public static class EditLinePackaging
{
    /// <summary>هل للمستند خانة تعبئة.</summary>
    public static bool Supports(string kind) =>
        kind is "Sale" or "SaleReturn" or "Purchase" or "PurchaseReturn";

    private static bool IsCustomerSide(string kind) => kind is "Sale" or "SaleReturn";

    /// <summary>جمهور تعبئات الصنف لهذا المستند.</summary>
    public static PackagingAudience Audience(string kind) =>
        IsCustomerSide(kind) ? PackagingAudience.Sales : PackagingAudience.Purchases;

    /// <summary>قاعدة التعبئة الافتراضية لهذا المستند من الإعدادات.</summary>
    public static bool UseLargest(string kind, AppSettings settings) => kind switch
    {
        "Sale" => settings.Sales.UseLargestPackaging ?? false,
        "SaleReturn" => settings.Returns.UseLargestPackaging ?? false,
        "Purchase" or "PurchaseReturn" => settings.Purchases.UsesLargestPackaging(),
        "StockTransfer" => settings.Inventory.TransferUseLargestPackaging ?? false,
        _ => false
    };

    /// <summary>تعبئات الصف في النافذة مع موضع الخيار المختار. بلا تعبئة مخزّنة: قطعة وحيدة
    /// بسعر الصنف.</summary>
    public static (IReadOnlyList<EditPackOption> Options, int Selected) Choose(
        string kind, EditProductState product, IReadOnlyList<ProductPackaging>? packagings,
        bool useLargest, bool allowNegativeStock)
    {
        var customer = IsCustomerSide(kind);
        var piece = EditPackOption.Piece(customer ? product.SalePrice : product.PurchasePrice);
        // Unsupported kinds, and products with no stored packaging, get just the piece option,
        // selected at index 0.
        if (!Supports(kind) || packagings == null || packagings.Count == 0)
            return (new[] { piece }, 0);

        ProductPackaging chosen;
        if (customer)
        {
            // Prices pass through CartLineRule.NormalizePrices before the default is picked. It
            // receives a temporary Product with the line's sale price and the first packaging's
            // product fixed-price flag, which is false when that product is null.
            CartLineRule.NormalizePrices(packagings,
                new Product { SalePrice = product.SalePrice, IsFixedPrice = packagings[0].Product?.IsFixedPrice ?? false });
            // Only Sale gets a stock cap, and only when negative stock is disallowed: quantity 5
            // gives a cap of 5, and quantity 0 gives null, meaning no cap.
            double? stockCap = kind == "Sale" && !allowNegativeStock && product.Quantity > 0
                ? product.Quantity : null;
            chosen = CartLineRule.DefaultPackaging(packagings, useLargest, stockCap);
        }
        else
        {
            // A packaging tagged as the purchase default beats the size rule. Among equal unit
            // counts, OrderBy keeps list order, so the first such packaging wins.
            var tagged = packagings.FirstOrDefault(p => p.IsDefaultPurchases);
            chosen = tagged ?? (useLargest
                ? packagings.OrderByDescending(p => p.UnitsCount).First()
                : packagings.OrderBy(p => p.UnitsCount).First());
        }

        var options = new List<EditPackOption>(packagings.Count);
        var selected = 0;
        foreach (var p in packagings)
        {
            // The chosen packaging is found by reference, and its index is recorded before adding,
            // so positions match packaging order.
            if (ReferenceEquals(p, chosen)) selected = options.Count;
            // Packagings of one unit or fewer reuse piece, so the card price shows instead of the
            // packaging price. A blank name falls back to the unit count as text.
            options.Add(p.UnitsCount <= 1
                ? piece
                : new EditPackOption(p.Id,
                    string.IsNullOrWhiteSpace(p.Name) ? p.UnitsCount.ToString() : p.Name,
                    p.UnitsCount,
                    customer ? p.SalePrice
                    : PurchaseLinePrefillRule.PackPurchasePrice(0, product.PurchasePrice, p.UnitsCount)));
        }
        return (options, selected);
    }

    /// <summary>تعبئات الأصناف المعروضة في نافذة التعديل — على خيط مستقل. فشل القراءة يعادل
    /// «لا تعبئات»: الصف يبقى قطعة وحيدة.</summary>
    public static Task<Dictionary<int, List<ProductPackaging>>> LoadAsync(
        string kind, IReadOnlyCollection<int> productIds) => Task.Run(async () =>
    {
        var found = new Dictionary<int, List<ProductPackaging>>();
        // An unsupported kind or an empty id list returns an empty map without touching services.
        if (!Supports(kind) || productIds.Count == 0) return found;
        try
        {
            var provider = App.ServiceProvider;
            // With no provider the map stays empty. A fresh scope per call keeps the product
            // service's lifetime inside this task.
            if (provider == null) return found;
            using var scope = provider.CreateScope();
            var products = scope.ServiceProvider.GetRequiredService<IProductService>();
            var audience = Audience(kind);
            foreach (var id in productIds)
                found[id] = await products.GetProductPackagingsAsync(id, audience);
        }
        catch (System.Exception ex)
        {
            // A logging failure is swallowed too, so a read error never faults the task.
            try
            {
                AppLog.Warn("Edit", "تعذّرت قراءة تعبئات الأصناف لنافذة التعديل", ex);
            }
            catch
            {
                // فشل التسجيل لا يُفشل القراءة.
            }
        }
        return found;
    });
}
