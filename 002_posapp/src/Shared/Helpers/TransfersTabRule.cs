/*
 * Decides from two settings flags and the shop's use of transfers whether the invoices page shows
 * its transfers tab, and writes those flags from the page's choice.
 */
using pos_app.Models;

namespace pos_app.Shared.Helpers
{
    /// <summary>
    /// Whether the invoices page shows its transfers tab, as one rule.
    /// </summary>
    public static class TransfersTabRule
    {
        /// <summary>
        /// ShowTransfersTab forces the tab on; otherwise HideTransfersTab forces it off,
        /// and without either the shop's use of transfers decides.
        /// </summary>
        public static bool Visible(InvoicesSettings settings, bool shopUsesTransfers)
            => settings.ShowTransfersTab || (!settings.HideTransfersTab && shopUsesTransfers);

        /// <summary>
        /// What the radios of the invoices page write: keep only the side the cashier picked,
        /// never both.
        /// </summary>
        public static void Choose(InvoicesSettings settings, bool show)
        {
            // Setting both keeps the flags opposite, so Visible then returns show: true forces the
            // tab on, and false sets Hide and turns it off whatever the shop does.
            settings.ShowTransfersTab = show;
            settings.HideTransfersTab = !show;
        }
    }
}
