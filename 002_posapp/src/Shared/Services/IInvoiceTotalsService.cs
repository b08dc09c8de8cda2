using System;
using System.Threading.Tasks;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// مجاميع فواتير البيع/الشراء/الديون للفترة المحددة.
    /// </summary>
    public interface IInvoiceTotalsService
    {
        /// <summary>إجمالي فواتير المبيعات الصافي.</summary>
        Task<decimal> GetSalesNetTotalAsync(DateTime? fromDate, DateTime? toDate, int? employeeUserId);

        /// <summary>إجمالي فواتير المشتريات الصافي.</summary>
        Task<decimal> GetPurchasesNetTotalAsync(DateTime? fromDate, DateTime? toDate, int? employeeUserId);

        /// <summary>إجمالي الديون الصافي.</summary>
        Task<decimal> GetDebtsNetTotalAsync(DateTime? fromDate, DateTime? toDate, int? employeeUserId);

        /// <summary>إجمالي المواد المباعة الصافي.</summary>
        Task<decimal> GetSoldProductsNetTotalAsync(DateTime? fromDate, DateTime? toDate, int? employeeUserId);
    }
}
