using System.Collections.Generic;
using System.Threading.Tasks;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// نبض الأصناف وحالات المخزون — قراءة فقط.
    /// </summary>
    public interface IProductPulseService
    {
        /// <summary>التوقعات المستخدمة في فحص الأصناف.</summary>
        Task<ExpectationSet> GetExpectationsAsync();

        /// <summary>
        /// نبض كل الأصناف خلال عدد الأيام الأخيرة المعطى.
        /// </summary>
        Task<Dictionary<int, ProductPulse>> GetPulseAsync(int recentDays = 90);

        /// <summary>
        /// رُتب الربح لكل صنف.
        /// </summary>
        Task<Dictionary<int, int>> GetProfitRanksAsync(Dictionary<int, ProductPulse>? pulse = null);

        /// <summary>
        /// عدادات حالات الأصناف.
        /// </summary>
        Task<StatusCounts> GetStatusCountsAsync(Dictionary<int, ProductPulse>? pulse = null, bool excludeZeroQty = false);
    }
}
