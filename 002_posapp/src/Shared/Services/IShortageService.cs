/*
 * Declares the shortage-list contract: which products are flagged, adding, removing or toggling a
 * flag with a note and requested variants, and reorder box counts. It also has a batch path that
 * finds unflagged products at or below their minimum and registers them in one call.
 */
using pos_app.Models;

namespace pos_app.Shared.Services;

public interface IShortageService
{
    /// <summary>حد طبقة الصناديق لحقل «الباقي من الصندوق» — الخاطئة فقط تُقصّ لا الدفعة.</summary>
    public const int MaxReorderBoxes = 9999;

    /// <summary>
    /// A HashSet of product ids suits quick membership checks when marking rows as already on the
    /// shortage list.
    /// </summary>
    Task<HashSet<int>> GetActiveShortageProductIdsAsync();
    /// <summary>القائمة الممدّدة (product_shortages) مع الملاحظة — جسر طبقة الخدمة المحسومة
    /// لصف «بضاعة العملاء» في النافذة: نفس الاستعلام، محسوماً هنا بدل المستودع.
    /// وقت مسجلها ذروة العقدة المنصوبة هنا بعدُ — المتّبع (أعمدة التقرير) أثداؤها
    /// تبعاً: إنشاء الجداول يبقى هنا.</summary>
    Task<List<CustomShortage>> GetActiveShortagesAsync();
    /// <summary>
    /// Add and toggle return a bool, while RemoveAsync returns an int count. Toggle takes the same
    /// note and variant arguments as Add, for use when it turns the flag on.
    /// </summary>
    Task<bool> AddAsync(int productId, string? note = null, string? requestedVariants = null);
    Task<int> RemoveAsync(int productId);
    Task<bool> ToggleAsync(int productId, string? note = null, string? requestedVariants = null);
    /// <summary>
    /// Maps product id to its requested-variants text for every product that has one.
    /// </summary>
    Task<Dictionary<int, string>> GetRequestedVariantsAsync();
    /// <summary>تحديث بنود الصنف المُدار فقط — المساس بالخيارات على منتج خارجي.</summary>
    Task<bool> UpdateRequestedVariantsAsync(int productId, string? requestedVariants);
    /// <summary>عدد الصناديق المعاد شراؤها على الصنف.</summary>
    Task<bool> SetReorderBoxesAsync(int productId, int boxes);

    /// <summary>معرفات المنتجات غير المسجلة في القوائم ومستواها دون حدّها الأدنى (Qty ≤
    /// ResolveMinimumQuantity) — دفعة واحدة بجدول base واحد (حسّ الأداء:
    /// الفحص بالحظر لا البث). المقدّم الاختياري نفس لقطة الشاشة.</summary>
    Task<List<int>> GetUnregisteredBelowMinimumIdsAsync(Dictionary<int, ProductPulse>? pulse = null);

    /// <summary>تسجيل دفعي بالتفعيل اليدوي بنفس دلالة ToggleAsync/AddAsync/الترسيخ في
    /// ترانسكشن واحد؛ الإرجاع معرّفات المسجلين (الآخرون قيم متوقعة من طبقة الخدمة).</summary>
    Task<List<int>> RegisterBelowMinimumAsync(IReadOnlyCollection<int> candidateIds, string? note = null);
}
