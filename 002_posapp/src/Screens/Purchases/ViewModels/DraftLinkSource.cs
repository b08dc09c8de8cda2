using pos_app.Models;
using pos_app.Shared.Enums;

namespace pos_app.Screens.Purchases.ViewModels
{
    /// <summary>
    /// مصدر ربط السطر في مسوّدة المشتريات
    /// </summary>
    public enum DraftLinkSource
    {
        /// <summary>لم يُربط بمنتج بعد</summary>
        None,
        /// <summary>ربط أكّده المستخدم</summary>
        Confirmed,
        /// <summary>ربط من السجل الدائم لكود صنف المورد</summary>
        SupplierCode,
        /// <summary>اقتراح يحتاج تأكيد المستخدم</summary>
        Suggestion,
        /// <summary>منتج جديد غير موجود في المخزن</summary>
        NewProduct,
    }
}
