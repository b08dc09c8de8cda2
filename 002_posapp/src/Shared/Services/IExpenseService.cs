/*
 * Declares expense bookkeeping that accounts for the cash drawer. Add, update and delete accept a
 * payment method, an optional cash and service split, and an optional DrawerChoice. Each has a
 * matching preview method that returns the drawer impact without writing anything, so a screen can
 * show the effect before committing. DeleteRefusalAsync returns a reason, or null when deletion is
 * allowed. The remaining members list, search, total and chart expenses, and every date bound is
 * nullable.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using pos_app.Models;
using pos_app.Shared.Services.Drawer;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// Add and Update default paymentMethod to the cash label and cashAmount and serviceAmount to
    /// zero. The serviceId, the recurring expense id and period, and the drawer are optional.
    /// CalculateTotal is the only synchronous member and works on an expense sequence the caller
    /// has already loaded.
    /// </summary>
    public interface IExpenseService
    {
        /// <param name="drawer">اختيار الخزنة للحركة.</param>
        Task<(bool Success, string Message)> AddExpenseAsync(decimal amount, string description, DateTime? expenseDate = null, string paymentMethod = "نقدي", decimal cashAmount = 0, decimal serviceAmount = 0, int? serviceId = null, int? recurringExpenseId = null, string? recurringPeriod = null, DrawerChoice? drawer = null);

        /// <param name="drawer">اختيار الخزنة للحركة.</param>
        Task<(bool Success, string Message)> UpdateExpenseAsync(int id, decimal amount, string description, DateTime? expenseDate = null, string paymentMethod = "نقدي", decimal cashAmount = 0, decimal serviceAmount = 0, int? serviceId = null, DrawerChoice? drawer = null);

        /// <param name="drawer">اختيار الخزنة للحركة.</param>
        Task<(bool Success, string Message)> DeleteExpenseAsync(int id, DrawerChoice? drawer = null);

        // ========================================
        // معاينة أثر العملية على الخزنة
        // ========================================

        /// <summary>أثر إضافة مصروف على الخزنة.</summary>
        Task<DrawerImpact> PreviewAddDrawerAsync(DateTime? expenseDate, string paymentMethod,
            decimal amount, decimal cashAmount);

        /// <summary>أثر تعديل مصروف على الخزنة.</summary>
        Task<ExpenseEditDrawer> PreviewEditDrawerAsync(int id, DateTime? expenseDate,
            string paymentMethod, decimal amount, decimal cashAmount);

        /// <summary>أثر حذف مصروف على الخزنة.</summary>
        Task<DrawerImpact> PreviewDeleteDrawerAsync(int id);

        /// <summary>سبب رفض حذف المصروف — null إن جاز الحذف.</summary>
        Task<string?> DeleteRefusalAsync(int id);

        /// <summary>
        /// جلب جميع المصروفات
        /// </summary>
        Task<List<Expense>> GetAllExpensesAsync();
        
        /// <summary>
        /// جلب المصروفات في فترة زمنية محددة
        /// </summary>
        Task<List<Expense>> GetExpensesByDateRangeAsync(DateTime? fromDate, DateTime? toDate);
        
        /// <summary>
        /// البحث في المصروفات
        /// </summary>
        Task<List<Expense>> SearchExpensesAsync(string searchText);

        /// <summary>
        /// البحث في المصروفات مع فترة زمنية
        /// </summary>
        Task<List<Expense>> SearchExpensesWithDateFilterAsync(string searchText, DateTime? fromDate, DateTime? toDate);
        
        /// <summary>
        /// حساب الإجمالي
        /// </summary>
        decimal CalculateTotal(IEnumerable<Expense> expenses);
        
        /// <summary>
        /// حساب إجمالي المصروفات في فترة زمنية
        /// </summary>
        Task<decimal> GetTotalExpensesAmountAsync(DateTime? fromDate, DateTime? toDate);
        
        /// <summary>
        /// جلب بيانات الرسم البياني للمصروفات مجمعة حسب اليوم
        /// </summary>
        Task<List<(DateTime Date, decimal Amount)>> GetExpensesChartDataAsync(DateTime? fromDate, DateTime? toDate);
    }
}
