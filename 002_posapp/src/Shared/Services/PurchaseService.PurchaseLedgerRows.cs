using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Screens.Purchases.ViewModels;
using pos_app.Screens.Invoices.Models;
using pos_app.Shared.Services.PurchaseEdit;

namespace pos_app.Shared.Services;

public partial class PurchaseService : IPurchaseService
{
    #region سطور الأستاذ في ثلاث فئات مختلفة

    /// <summary>
    /// الثلاثة سطور المركّبة من وثيقة شراء واحدة في الأستاذ.
    /// </summary>
    private sealed record PurchaseLedgerRows(
        SupplierTransaction Credit,
        SupplierTransaction Cash,
        SupplierTransaction Service);

    #endregion
}
