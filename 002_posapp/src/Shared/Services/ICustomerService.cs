using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using pos_app.Models;
using pos_app.Screens.Invoices.Models;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// واجهة خدمة العملاء — عمليات العملاء ودفعاتهم وديونهم
    /// </summary>
    public interface ICustomerService
    {
        // ========================================
        // إدارة العملاء
        // ========================================
        
        /// <summary>
        /// إضافة عميل جديد
        /// </summary>
        Task<(bool Success, string Message)> AddCustomerAsync(Customer customer);
        
        /// <summary>
        /// تحديث بيانات عميل
        /// </summary>
        Task<(bool Success, string Message)> UpdateCustomerAsync(Customer customer);
        
        /// <summary>
        /// حذف عميل
        /// </summary>
        Task<(bool Success, string Message)> DeleteCustomerAsync(int customerId);

        /// <summary>
        /// معرّفات العملاء القابلين للحذف
        /// </summary>
        Task<HashSet<int>> GetDeletableCustomerIdsAsync();

        /// <summary>
        /// هل المنشأة محل تغيير زيت؟
        /// </summary>
        Task<bool> IsOilChangeShopAsync();

        /// <summary>
        /// حذف مجموعة عملاء — يُرجع العدد المطلوب والعدد المنفَّذ
        /// </summary>
        Task<(int Deleted, int Skipped)> DeleteCustomersAsync(IEnumerable<int> customerIds);

        /// <summary>
        /// جلب عميل بالمعرف
        /// </summary>
        Task<Customer?> GetCustomerByIdAsync(int customerId);

        /// <summary>
        /// جلب جميع العملاء
        /// </summary>
        Task<List<Customer>> GetAllCustomersAsync();

        /// <summary>
        /// العملاء الذين يسمح لهم بالشراء في المحل
        /// </summary>
        Task<List<Customer>> GetSalesCustomersAsync();

        /// <summary>
        /// تبديل وضع "تغيير زيت فقط" للعميل
        /// </summary>
        Task<bool> SetOilChangeOnlyAsync(int customerId, bool value);

        /// <summary>
        /// البحث في العملاء
        /// </summary>
        Task<List<Customer>> SearchCustomersAsync(string query);
        
        /// <summary>
        /// التحقق من وجود عميل بنفس الاسم (أسماء العملاء يجب أن تكون فريدة)
        /// </summary>
        /// <param name="name">الاسم المراد التحقق منه</param>
        /// <param name="excludeId">معرّف العميل المستثنى (للتعديل)</param>
        Task<bool> CustomerNameExistsAsync(string name, int? excludeId = null);

        // ========================================
        // إدارة الديون
        // ========================================
        
        /// <summary>
        /// جلب رصيد العميل (مدين)
        /// </summary>
        Task<decimal> GetCustomerBalanceAsync(int customerId);

        /// <summary>
        /// جلب معاملات العميل
        /// </summary>
        Task<List<CustomerTransaction>> GetCustomerTransactionsAsync(int customerId);

        /// <summary>
        /// جلب معاملة بالمعرف
        /// </summary>
        Task<CustomerTransaction?> GetTransactionByIdAsync(int transactionId);

        /// <summary>
        /// إضافة دين قديم
        /// </summary>
        Task<(bool Success, string Message)> AddOldDebtAsync(int customerId, decimal amount, string notes, string debtType = "نقدي");

        /// <summary>
        /// تسجيل دفعة من العميل
        /// </summary>
        Task<(bool Success, string Message)> AddPaymentAsync(int customerId, decimal amount, string notes, string paymentMethod = "نقدي", int? serviceId = null, decimal cashAmount = 0, decimal serviceAmount = 0);

        /// <summary>
        /// حركات دفتر العميل + الرصيد الحالي
        /// </summary>
        Task<(decimal CurrentBalance, List<LedgerMove> Moves)> GetLedgerAsync(int customerId);

        /// <summary>
        /// الرصيد الافتتاحي والختامي لفترة محددة
        /// </summary>
        Task<LedgerPeriodBalances> GetStatementBalancesAsync(int customerId, DateTime? fromDay, DateTime? toDay);

        // ========================================
        // الاستعلامات
        // ========================================
        
        Task<List<CustomerTransaction>> GetPaymentsByDateRangeAsync(DateTime? fromDate, DateTime? toDate);

        /// <summary>
        /// الدفعات للعرض في الجدول
        /// </summary>
        Task<List<InvoiceDisplayModel>> GetCustomerPaymentsDisplayModelsAsync(DateTime? fromDate, DateTime? toDate, int? userId = null);

        /// <summary>
        /// الديون للعرض في الجدول
        /// </summary>
        Task<List<InvoiceDisplayModel>> GetCustomerDebtsDisplayModelsAsync(DateTime? fromDate, DateTime? toDate, int? userId = null);
    }
}
