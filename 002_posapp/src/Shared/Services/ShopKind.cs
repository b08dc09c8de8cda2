/*
 * Writes and reads the packaging-unit defaults that mark a shop as wholesale or retail. Apply sets
 * every section's largest-packaging flag from one choice, always keeping purchases on the largest
 * unit. Of reads the same flags back and names the pattern, returning Mixed whenever they fit
 * neither.
 */
using pos_app.Models;

namespace pos_app.Shared.Services;

/// <summary>
/// النمط التجاريّ للمحل وأثره على وحدات الإدخال الافتراضية:
/// - <see cref="ShopKindChoice.Wholesale"/> جملة — العمل بأكبر وحدة تعبئة.
/// - <see cref="ShopKindChoice.Retail"/> مفرد — العمل بالوحدة الصغرى، والمشتريات بأكبر وحدة.
/// - <see cref="ShopKindChoice.Mixed"/> ما لا يطابق أيّاً منهما.
/// </summary>
public static class ShopKind
{
    public static void Apply(AppSettings? s, bool wholesale)
    {
        if (s == null) return;

        s.Sales.UseLargestPackaging = wholesale;
        s.Returns.UseLargestPackaging = wholesale;
        // Purchases use the largest unit in both modes, which matches the purchase test in both
        // branches of Of.
        s.Purchases.UseLargestPackaging = true;

        s.Inventory.ProductDialogUseLargestPackaging = wholesale;
        s.Inventory.TransferUseLargestPackaging = wholesale;
        s.Inventory.DamagedUseLargestPackaging = wholesale;
        s.Inventory.QuantityByLargestPackaging = wholesale;

        // الجملة تتعدّد أوعيتها بطبيعتها، فتُفعَّل وحدات التعبئة معها؛ أما المفرد فيبقى على اختياره السابق.
        if (wholesale) s.Inventory.EnablePackaging = true;
    }

    /// <summary>
    /// نمط المحل من إعداداته: كل الأقسام بأكبر وحدة مع تفعيل التعبئة → جملة،
    /// وكلها بالوحدة الصغرى عدا المشتريات → مفرد، وما سوى ذلك خليط.
    /// </summary>
    public static ShopKindChoice Of(AppSettings? s)
    {
        if (s == null) return ShopKindChoice.Mixed;

        // Unset nullable flags count as false, so for those sections an unset value reads as the
        // smallest unit.
        bool wholesaleSales = s.Sales.UseLargestPackaging.GetValueOrDefault();
        bool wholesaleReturns = s.Returns.UseLargestPackaging.GetValueOrDefault();
        bool wholesalePurchases = s.Purchases.UsesLargestPackaging();
        bool wholesaleProducts = s.Inventory.ProductDialogUseLargestPackaging;
        bool wholesaleTransfer = s.Inventory.TransferUseLargestPackaging.GetValueOrDefault();
        bool wholesaleDamaged = s.Inventory.DamagedUseLargestPackaging;
        bool wholesaleAudit = s.Inventory.QuantityByLargestPackaging;

        // EnablePackaging is required only for Wholesale. For example, all seven flags true with
        // packaging disabled falls through and ends up Mixed.
        bool allWholesale = wholesaleSales && wholesaleReturns && wholesalePurchases && wholesaleProducts
                            && wholesaleTransfer && wholesaleDamaged && wholesaleAudit && s.Inventory.EnablePackaging;
        if (allWholesale)
            return ShopKindChoice.Wholesale;

        // Retail needs purchases on the largest unit and every other flag off, whatever
        // EnablePackaging is.
        bool retailIntake = !wholesaleSales && !wholesaleReturns && wholesalePurchases && !wholesaleProducts
                            && !wholesaleTransfer && !wholesaleDamaged && !wholesaleAudit;
        return retailIntake ? ShopKindChoice.Retail : ShopKindChoice.Mixed;
    }
}
