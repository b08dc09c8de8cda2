/*
 * The screen and action permissions of one user in UserPermissions (key UserId).
 */
namespace pos_app.Models
{
    public class UserPermission
    {
        /// <summary>
        /// With no Id column and UserId as the key, a user can have at most one row here.
        /// </summary>
        public int UserId { get; set; }
        /// <summary>
        /// Sales, returns, invoices, adding and editing customers default to allowed, and every
        /// other flag to denied. The employees tab keeps different defaults: a user with no row
        /// loads there with only the two customer flags allowed.
        /// </summary>
        public bool CanAccessSales { get; set; } = true;
        public bool CanAccessReturns { get; set; } = true;
        public bool CanAccessInvoices { get; set; } = true;
        public bool CanAccessInventory { get; set; }
        public bool CanAccessPurchases { get; set; }
        public bool CanAccessCustomers { get; set; }
        public bool CanAccessExpenses { get; set; }
        public bool CanAccessStatistics { get; set; }
        public bool CanAccessSettings { get; set; }
        public bool CanEditSalePrice { get; set; }
        public bool CanViewStock { get; set; }
        public bool CanEditReturnPrice { get; set; }
        public bool CanViewReturnStock { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public bool CanAccessTreasury { get; set; }
        public bool CanAddCustomer { get; set; } = true;
        public bool CanEditCustomer { get; set; } = true;
    }
}
