using System;
using System.Threading.Tasks;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// تقرير فروقات أسعار بنود الفواتير — قراءة فقط.
    /// </summary>
    public interface IPhonePriceDifferenceService
    {
        /// <param name="from">بداية الفترة — null = من الأول</param>
        /// <param name="to">نهاية الفترة (شاملة) — null = إلى الآن</param>
        Task<PhonePriceDifferenceReport> GetAsync(DateTime? from, DateTime? to);
    }
}
