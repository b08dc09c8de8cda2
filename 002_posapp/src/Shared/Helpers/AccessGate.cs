/*
 * Who may do what, in one place: an admin, or anyone when no one is signed in (login off), may do
 * everything; another user follows the shop's access settings, as the side menu does.
 */
using pos_app.Models;
using pos_app.Shared.Services;

namespace pos_app.Shared.Helpers
{
    public static class AccessGate
    {
        public static bool IsAdminOrNoLogin(User user) => user == null || user.Role == "Admin";

        /// <summary>Editing a product card and its barcodes needs the inventory right.</summary>
        public static bool CurrentCanEditProducts() =>
            IsAdminOrNoLogin(App.CurrentUser) || SettingsService.Load().Access.CanAccessInventory;

        public static bool CurrentCanEditCustomer() =>
            IsAdminOrNoLogin(App.CurrentUser) || SettingsService.Load().Access.CanEditCustomer;

        public static bool CurrentCanAddCustomer() =>
            IsAdminOrNoLogin(App.CurrentUser) || SettingsService.Load().Access.CanAddCustomer;
    }
}
