/*
 * Declares the contract for recurring expenses such as rent: reading and saving the list, posting
 * what is due, and per-item save, delete and immediate payment.
 */
using pos_app.Models;

namespace pos_app.Shared.Services;

/// <summary>الإيجار والمصروفات المنتظمة (قرار 4000000944). قائمة وحيدة كاملة بالباب
/// (KISS): قراءة وحفظ مزامن والنشر الموحّد للمستحقّ من الحافظة واسترجاع الرصيد —
/// بلا توجيهات بيانات متفرقة. النشر والحفظ والدفع فورياً ينشرون الحدث
/// PostingSync ليحدّث غيرهم meta الصبار بالحظر — الخاتمة A.</summary>
public interface IRecurringExpenseService
{
    /// <summary>
    /// Returns the whole list; SaveAllAsync writes it back as one batch.
    /// </summary>
    Task<List<RecurringExpense>> GetAllAsync();
    /// <summary>
    /// Deletions travel as a separate id list next to the items to save. Removing an item from the
    /// list alone does not ask for its deletion.
    /// </summary>
    Task<(bool Success, string Message)> SaveAllAsync(IReadOnlyList<RecurringExpense> items, IReadOnlyList<int> deletedIds);
    /// <summary>
    /// now is supplied by the caller, so what counts as due is judged against that moment. The
    /// outcome is a RecurringPostResult rather than a flag.
    /// </summary>
    Task<RecurringPostResult> PostDueAsync(DateTime now);
    /// <summary>حفظ بند فردي من نافذة الإدارة — إضافة (0) أو تعديل؛ الناشئ يعود بمعرّفه.</summary>
    Task<(bool Success, string Message, int RecurringId)> SaveAsync(RecurringExpense item);
    /// <summary>حذف البند مع فواتيره المنشورة واسترجاع الرصيد في ترانسكشن واحد.</summary>
    Task<(bool Success, string Message)> DeleteAsync(int id);
    /// <summary>الدفع فوراً سواء دورة أو تسوية سابقة أو بنداً جديداً: فاتورة مصروف
    /// مرحّلة بتاريخ اليوم في ترانسكشن واحد؛ period فقط ترقية قيد ميّت موجود.</summary>
    Task<(bool Success, string Message)> PayNowAsync(int id, string period, DateTime now);
}
