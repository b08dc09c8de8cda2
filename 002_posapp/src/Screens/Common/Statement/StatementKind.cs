using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace pos_app.Screens.Common.Statement
{
    /// <summary>
    /// نوع الحركة في كشف الحساب (عميل أو مورد)
    /// </summary>
    public enum StatementKind
    {
        Sale,       // فاتورة مبيعات (للعميل) / فاتورة مشتريات (للمورد)
        Return,     // مرتجع مبيعات / مرتجع مشتريات
        Payment,    // دفعة (قبض أو صرف)
        OldDebt,    // رصيد سابق (إدخال)
        Other,      // بند آخر (خصم، إلخ)
    }

    /// <summary>
    /// النوع التفصيلي للحركة في كشف الحساب.
    /// </summary>
    public enum StatementSubKind
    {
        None,
        /// <summary>نقدي.</summary>
        Cash,
        /// <summary>آجل.</summary>
        Credit,
        /// <summary>خدمة.</summary>
        Service,
    }
}
