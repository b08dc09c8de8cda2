/*
 * String constants naming kinds of drawer changes and of deleted documents, so code that compares
 * kind text spells each one the same way.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using pos_app.Configuration;

namespace pos_app.Models
{
    public static class DrawerChangeKinds
    {
        public const string Delete = "Delete";
        public const string Edit = "Edit";
        public const string Payment = "Payment";
        public const string LateAdd = "LateAdd";
        /// <summary>
        /// The member name and the stored text differ here: ExpenseDocument holds "Expense".
        /// </summary>
        public const string ExpenseDocument = "Expense";
    }

    public static class DeletedDocumentKinds
    {
        public const string Sale = "Sale";
        public const string SaleReturn = "SaleReturn";
        public const string Purchase = "Purchase";
        public const string PurchaseReturn = "PurchaseReturn";
        public const string CustomerEntry = "CustomerEntry";
        public const string SupplierEntry = "SupplierEntry";
        public const string StockTransfer = "StockTransfer";
        /// <summary>
        /// Damage holds "DamagedGoods", so text comparisons must use the value, not the member
        /// name.
        /// </summary>
        public const string Damage = "DamagedGoods";
        public const string SaleStamp = "SaleStamp";
        /// <summary>
        /// The two party kinds hold the plain words "Customer" and "Supplier".
        /// </summary>
        public const string PartyCustomer = "Customer";
        public const string PartySupplier = "Supplier";
    }
}
