using pos_app.Shared.Services.PurchaseEdit;

namespace pos_app.Shared.Dialogs.DocumentEdit;

/// <summary>
/// طلب فتح نافذة تخصيص طرق الدفع في سياق نوافذ تعديل المستندات.
/// </summary>
/// <param name="Kind">نوع المستند: Sale / SaleReturn / Purchase / PurchaseReturn / Transaction.</param>
/// <param name="Total">الإجمالي الذي تُخصص له الطرق.</param>
/// <param name="Start">تخصيصات مبدئية.</param>
/// <param name="PartyId">معرّف الطرف المرتبط بالمستند.</param>
/// <param name="PartyName">اسم ذلك الطرف.</param>
/// <param name="PartyPhone">هاتف ذلك الطرف.</param>
/// <param name="AttachCustomerId">عميل ربط افتراضي.</param>
/// <param name="LedgerType">النوع المقروء للمستند (فاتورة مبيعات / مرتجع مبيعات /
/// فاتورة مشتريات / مرتجع مشتريات / معاملة).</param>
/// <param name="Number">رقم المستند.</param>
public sealed record PaymentPickRequest(
    string Kind,
    decimal Total,
    PaymentChange Start,
    int? PartyId,
    string? PartyName,
    string? PartyPhone,
    int? AttachCustomerId,
    string? LedgerType = null,
    string? Number = null);
