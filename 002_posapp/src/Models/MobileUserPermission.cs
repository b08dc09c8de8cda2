/*
 * Holds one row of feature switches per mobile account in the MobileUserPermissions table. Each
 * switch turns one feature or view on or off.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace pos_app.Models
{
    [Table("MobileUserPermissions")]
    public class MobileUserPermission
    {
        /// <summary>
        /// UserId is the primary key, so there is at most one permission row per user id, and
        /// inserting a second row for the same id fails.
        /// </summary>
        [Key]
        public int UserId { get; set; }

        /// <summary>
        /// Properties without an initializer start false on a new instance, so these features stay
        /// off until they are granted.
        /// </summary>
        public bool CanAccessInventory { get; set; }
        public bool CanAccessStocktake { get; set; }
        public bool CanAccessShortages { get; set; }
        public bool CanAccessPurchases { get; set; }
        public bool CanManageUsers { get; set; }

        public bool CanEditSalePrice { get; set; }
        public bool CanEditReturnPrice { get; set; }
        public bool CanUseSplitPayment { get; set; }

        // Sales
        public bool CanAccessSales { get; set; } = true;
        public bool CanAccessReturns { get; set; } = true;

        // Purchases
        public bool CanAccessShortPurchase { get; set; } = true;

        // Inventory — product visibility toggles
        public bool CanViewQuantity { get; set; } = true;
        public bool CanViewSalePrice { get; set; } = true;
        public bool CanViewProfitMargin { get; set; } = true;
        public bool CanViewExpiry { get; set; } = true;

        public bool CanAddProduct { get; set; }
        public bool CanEditProductName { get; set; }
        public bool CanViewBarcode { get; set; }
        public bool CanUseBulkBarcode { get; set; }
        public bool CanDeleteGroupedBarcode { get; set; }
        public bool CanFillProduct { get; set; }
        public bool CanDeletePackaging { get; set; }
        public bool CanEditQuantity { get; set; }
        /// <summary>
        /// HideQuantityValue is stored independently of CanViewQuantity, and nothing in this class
        /// keeps the two consistent.
        /// </summary>
        public bool HideQuantityValue { get; set; }
        public bool CanViewPurchasePrice { get; set; }
        public bool CanEditPurchasePrice { get; set; }
        public bool CanEditInventorySalePrice { get; set; }
        public bool CanEditExpiry { get; set; }

        // Shortages
        public bool CanAddCustomShortage { get; set; } = true;
        public bool CanDeleteCustomShortage { get; set; } = true;
        public bool CanRemovePurchasedShortages { get; set; } = true;

        // Global menu
        public bool CanAccessCustomers { get; set; }
        public bool CanAccessSuppliers { get; set; }
        public bool CanAccessExpenses { get; set; }
        public bool CanAccessTreasury { get; set; }
        public bool CanAccessInvoices { get; set; }
        public bool CanAccessStatistics { get; set; }

        // Settings toggles
        public bool PurchaseUseLargestPackaging { get; set; } = true;
    }
}
