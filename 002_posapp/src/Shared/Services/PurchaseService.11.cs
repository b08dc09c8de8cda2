namespace pos_app.Shared.Services;

/// <summary>إنشاء/تعديل/إرجاع/حذف فواتير الشراء.</summary>
public partial class PurchaseService : IPurchaseService
{
}
