/*
 * The eight document kinds a delete can name, from sales to stock transfers and damage.
 */
namespace pos_app.Shared.Services.DocumentDelete
{
    public enum DeleteTargetKind
    {
        Sale,
        SaleReturn,
        Purchase,
        PurchaseReturn,
        CustomerEntry,
        SupplierEntry,
        StockTransfer,
        Damage,
    }
}
