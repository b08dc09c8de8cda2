/*
 * Who may do what, read from the logged-in user: an administrator (or nobody logged in, when the
 * shop runs without a login) may do everything; an employee needs the matching right on his
 * permission row (inventory for product cards, add/edit customer for customers).
 */
using pos_app.Models;

namespace pos_app.Shared.Helpers
{
    public static class AccessGate
    {
        public static bool IsAdminOrNoLogin(User? user) => user == null || user.Role == "Admin";

        public static bool CurrentCanEditProducts() => Can(App.CurrentUser, p => p.CanAccessInventory);

        public static bool CurrentCanAddCustomer() => Can(App.CurrentUser, p => p.CanAddCustomer);

        public static bool CurrentCanEditCustomer() => Can(App.CurrentUser, p => p.CanEditCustomer);

        private static bool Can(User? user, Func<UserPermission, bool> right)
            => IsAdminOrNoLogin(user) || (user!.Permission is { } p && right(p));
    }
}
