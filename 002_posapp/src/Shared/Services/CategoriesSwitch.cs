/*
 * Exposes one on/off flag for the category feature. A test override wins whenever it is set;
 * otherwise the inventory setting is read on every access, so no value is cached here.
 */
namespace pos_app.Shared.Services
{
    /// <summary>
    /// مفتاح ميزة التصنيفات.
    /// عند false (الافتراضي): الموبايل يبقى في الوضع القديم تماماً — كل المنتجات قائمة واحدة بدون
    /// تبويب «الكل». عند true: تظهر تبويبة «الكل» + الأقسام والتصنيفات وإدارة التصنيفات.
    /// يُقرأ من SettingsService في كل تقييم (القيمة تنعكس فوراً بعد القبول، بدون تحميل إضافي).
    /// OverrideForTest متغيّر للاختبارات وحده — لا يتأثر به الإنتاج ما دام null.
    /// </summary>
    public static class CategoriesSwitch
    {
        /// <summary>للاختبارات فقط: يفرض قيمة المفتاح بدل SettingsService. Production لا يمسّه.</summary>
        public static bool? OverrideForTest;

        /// <summary>
        /// A null override falls through to the setting, while any non-null override, true or
        /// false, replaces it completely.
        /// </summary>
        public static bool Enabled
            => OverrideForTest ?? SettingsService.GetSetting(s => s.Inventory.ShowCategoriesButton);
    }
}
