/*
 * Holds a flags set of product fields the Items list can show, plus the per-row outcomes of a
 * profit-margin price plan.
 */
using System;

namespace pos_app.Shared.Services
{
    /// <summary>The fields of a product the Items list can show as columns.</summary>
    [Flags]
    public enum ProductField
    {
        /// <summary>
        /// Each field is its own bit, so a column set is a combination. For example, Name |
        /// SalePrice is 1 + 32 = 33, and None (0) means no columns.
        /// </summary>
        None            = 0,
        Name            = 1 << 0,
        Barcode         = 1 << 1,
        Quantity        = 1 << 2,
        MinimumQuantity = 1 << 3,
        PurchasePrice   = 1 << 4,
        SalePrice       = 1 << 5,
        CategoryId      = 1 << 6,
        Expiry          = 1 << 7,
        ExpiryReminderDays = 1 << 8,
    }

    public enum ProfitPlanKind
    {
        Change,    // move the sale price so the margin is this
        Unchanged, // the margin is already this, so the price stays
        NoCost,    // there is no cost to work from
        Missing,   // not in the register
        Locked,    // the row is edited somewhere else right now
    }
}
