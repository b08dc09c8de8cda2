/*
 * Tags display rows with the name and unit count of their product's largest pack, only when
 * pack-quantity mode is on. It resolves the product service in its own scope, builds a barcode
 * lookup of packs, then writes each row's fields.
 */
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Services;

namespace pos_app.Screens.Invoices.SoldProductsTab;

// تعبئة الحقلين المحسوبين (PackName / PackUnits) على صفوف العرض —
// في الذاكرة فقط، لا تُحفظ. مشتركة بين SalesTab و SoldProductsTab.
internal static class SoldProductsPackFill
{
    public static async Task ApplyAsync(IEnumerable<Models.SoldProductDisplayModel> rows)
    {
        if (!PackQuantityMode.On) return;
        // Rows are copied to a list only when they are not already a collection, so the count
        // check and the loop enumerate them once.
        var list = rows as IReadOnlyCollection<Models.SoldProductDisplayModel> ?? rows.ToList();
        if (list.Count == 0) return;
        try
        {
            using var scope = App.ServiceProvider.CreateScope();
            var products = scope.ServiceProvider.GetRequiredService<IProductService>();
            var packs = await products.GetLargestPacksAsync(null);
            if (packs.Count == 0) return;
            var byBarcode = new Dictionary<string, LargestPack>(StringComparer.OrdinalIgnoreCase);
            // Only packs of more than one unit are indexed. Variant barcodes use TryAdd and never
            // replace an existing entry, and lookups ignore case.
            foreach (var (id, barcode, hasVars, _) in await products.GetActiveStockSnapshotAsync())
                if (packs.TryGetValue(id, out var pack) && pack.Units > 1)
                {
                    if (!string.IsNullOrWhiteSpace(barcode)) byBarcode[barcode] = pack;
                    if (hasVars) // الباركود الفعلي في المتغيّرات — نطاق صغير: متغيّرات الأصناف ذات التعبئة فقط
                        foreach (var v in await products.GetProductVariantsAsync(id))
                            if (!string.IsNullOrWhiteSpace(v.Barcode)) byBarcode.TryAdd(v.Barcode!, pack);
                }
            foreach (var r in list)
            {
                // Rows without a match are reset to no pack and zero units. If there are no packs
                // or a call throws, the rows keep their earlier values.
                var pk = !string.IsNullOrWhiteSpace(r.ProductBarcode) && byBarcode.TryGetValue(r.ProductBarcode, out var hit) ? (LargestPack?)hit : null;
                r.PackName = pk?.Name; r.PackUnits = pk?.Units ?? 0;
            }
        }
        catch (Exception ex) { Shared.Services.Diagnostics.AppLog.Warn("Invoices", "تعذّر جلب تعبئات الأصناف للعرض بالصندوق", ex); }
    }
}
