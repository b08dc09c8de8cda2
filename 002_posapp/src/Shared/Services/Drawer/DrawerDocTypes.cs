/*
 * String constants naming the drawer document types, so every store and comparison uses one
 * spelling.
 */
namespace pos_app.Shared.Services.Drawer
{
    /// <summary>
    /// The drawer document types.
    /// </summary>
    public static class DrawerDocTypes
    {
        public const string Sale = "Sale";
        public const string SaleReturn = "SaleReturn";
        public const string Purchase = "Purchase";
        public const string PurchaseReturn = "PurchaseReturn";
        /// <summary>
        /// Customer payments and old debts are separate types, matching the separate session lists
        /// the treasury service returns for them.
        /// </summary>
        public const string CustomerPayment = "CustomerPayment";
        public const string CustomerOldDebt = "CustomerOldDebt";
        public const string SupplierPayment = "SupplierPayment";
        public const string Expense = "Expense";
    }
}
