/*
 * Screen navigation by keyboard, gated the way the sidebar gates its buttons: an administrator (or
 * no logged-in user) sees every screen whose sidebar flag is on, plus Settings; anyone else needs
 * both the access right and the sidebar flag, and never gets Settings. The rights are read when
 * UpdatePermissions is called, not on every key press. Next/previous walk the sidebar order and
 * wrap around, skipping screens the user may not open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pos_app.Models;

namespace pos_app.Shared.Services.KeyboardShortcuts
{
    public sealed class KeyboardShortcutsService : IKeyboardShortcutsService
    {
        /// <summary>The sidebar's order of screens.</summary>
        private static readonly string[] ScreenOrder =
        {
            "inventory", "sales", "returns", "invoices", "suppliers",
            "expenses", "customers", "treasury", "statistics", "settings",
        };

        private readonly Func<User?> _currentUser;
        private readonly Func<AppSettings> _loadSettings;
        private HashSet<string> _allowed = new(StringComparer.OrdinalIgnoreCase);

        public KeyboardShortcutsService() : this(() => App.CurrentUser, SettingsService.Load) { }

        internal KeyboardShortcutsService(Func<User?> currentUser, Func<AppSettings> loadSettings)
        {
            _currentUser = currentUser;
            _loadSettings = loadSettings;
        }

        public event EventHandler<string>? NavigationRequested;
        public event EventHandler<ShortcutActionEventArgs>? ActionRequested;

        public void UpdatePermissions()
        {
            var user = _currentUser();
            var settings = _loadSettings();
            var sidebar = settings.Sidebar;
            var admin = user == null || user.Role == "Admin";
            var access = settings.Access;
            var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Add(string screen, bool shown, bool right)
            {
                if (shown && (admin || right)) allowed.Add(screen);
            }
            Add("inventory", sidebar.ShowInventory, access.CanAccessInventory);
            Add("sales", sidebar.ShowSales, access.CanAccessSales);
            Add("returns", sidebar.ShowReturns, access.CanAccessReturns);
            // Purchases has no sidebar flag of its own; the suppliers screen carries it.
            Add("suppliers", sidebar.ShowSuppliers, access.CanAccessPurchases);
            Add("customers", sidebar.ShowCustomers, access.CanAccessCustomers);
            Add("expenses", sidebar.ShowExpenses, access.CanAccessExpenses);
            Add("invoices", sidebar.ShowInvoices, access.CanAccessInvoices);
            Add("treasury", sidebar.ShowTreasury, access.CanAccessTreasury);
            Add("statistics", sidebar.ShowStatistics, access.CanAccessStatistics);
            if (admin) allowed.Add("settings");
            _allowed = allowed;
        }

        public bool CanAccessScreen(string screenName)
            => !string.IsNullOrWhiteSpace(screenName) && _allowed.Contains(screenName);

        public void NavigateTo(string screenName)
        {
            if (CanAccessScreen(screenName))
                NavigationRequested?.Invoke(this, screenName.ToLowerInvariant());
        }

        public void NavigateToNextScreen(string currentScreen)
        {
            var next = GetNextAllowedScreen(currentScreen);
            if (next != null) NavigateTo(next);
        }

        public void NavigateToPreviousScreen(string currentScreen)
        {
            var previous = GetPreviousAllowedScreen(currentScreen);
            if (previous != null) NavigateTo(previous);
        }

        public string? GetNextAllowedScreen(string currentScreen) => Step(currentScreen, +1);

        public string? GetPreviousAllowedScreen(string currentScreen) => Step(currentScreen, -1);

        public void ExecuteAction(ShortcutAction action)
            => ActionRequested?.Invoke(this, new ShortcutActionEventArgs(action));

        /// <summary>The first allowed screen after (or before) the current one, wrapping; null when
        /// no other screen is allowed.</summary>
        private string? Step(string currentScreen, int direction)
        {
            var n = ScreenOrder.Length;
            var at = Array.FindIndex(ScreenOrder, s => string.Equals(s, currentScreen, StringComparison.OrdinalIgnoreCase));
            if (at < 0) at = direction > 0 ? -1 : 0;
            for (var i = 1; i <= n; i++)
            {
                var candidate = ScreenOrder[((at + direction * i) % n + n) % n];
                if (string.Equals(candidate, currentScreen, StringComparison.OrdinalIgnoreCase)) continue;
                if (_allowed.Contains(candidate)) return candidate;
            }
            return null;
        }
    }
}
