using System.Collections.Generic;
using pos_app.Models;

namespace pos_app.Shared.Helpers
{
    /// <summary>
    /// واجهة مشتركة لسطر فاتورة يحمل عبوات (مبيعات/مرتجع/مشتريات).
    /// </summary>
    public interface ICartLine
    {
        string ProductBarcode { get; }
        int PackagingUnits { get; }
        int? PackagingId { get; }
        List<ProductPackaging> AvailablePackagings { get; }
        decimal Price { get; }
        double BaseUnits { get; }
        double UnitsOnOtherLines { get; set; }

        /// <summary>إرفاق العبوات المتاحة بعد جلبها لاحقاً.</summary>
        void AttachPackagings(List<ProductPackaging> packagings);
    }
}
