/*
 * Works out which side-menu sections to show and tells the host which screen the user picked. The
 * Sidebar control creates its own SidebarViewModel as DataContext. The view model builds each
 * section's Visibility from App.CurrentUser, the settings loaded through SettingsService and
 * LicenseClient's lockout flag. It rebuilds them on every settings change. Each navigation command
 * records ActiveScreen and raises NavigationRequested with a lower-case screen key for the host to
 * act on.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using pos_app.Shared.Base;
using pos_app.Shared.Events;
using pos_app.Shared.Services;
using pos_app.Models;

namespace pos_app.Shared.Components
{
    public partial class Sidebar : UserControl
    {
        public Sidebar()
        {
            InitializeComponent();
            // The ViewModel property below casts DataContext back to SidebarViewModel, so
            // assigning any other type of object to DataContext makes that property throw
            // InvalidCastException.
            DataContext = new SidebarViewModel();
        }

        public SidebarViewModel ViewModel => (SidebarViewModel)DataContext;

        private void Button_Click(object sender, RoutedEventArgs e)
        {
        }
    }

    public class SidebarViewModel : BaseViewModel
    {
        /// <summary>
        /// Visibility's default value is Visible, but the constructor runs UpdatePermissions before
        /// it returns, and every branch there assigns all ten of these fields.
        /// </summary>
        private Visibility _canAccessSales;
        private Visibility _canAccessReturns;
        private Visibility _canAccessInvoices;
        private Visibility _canAccessInventory;
        private Visibility _canAccessPurchases;
        private Visibility _canAccessCustomers;
        private Visibility _canAccessExpenses;
        private Visibility _canAccessTreasury;
        private Visibility _canAccessStatistics;
        private Visibility _canAccessSettings;
        /// <summary>
        /// True only when all nine work sections are collapsed; Settings is left out of the test.
        /// </summary>
        private bool _allTabsDisabled;

        public SidebarViewModel()
        {
            // Each command only passes its fixed key to NavigateTo; note that the suppliers key
            // pairs with the CanAccessPurchases visibility, which is driven by ShowSuppliers.
            NavigateToInventoryCommand = new RelayCommand(() => NavigateTo("inventory"));
            NavigateToSalesCommand = new RelayCommand(() => NavigateTo("sales"));
            NavigateToReturnsCommand = new RelayCommand(() => NavigateTo("returns"));
            NavigateToInvoicesCommand = new RelayCommand(() => NavigateTo("invoices"));
            NavigateToSuppliersCommand = new RelayCommand(() => NavigateTo("suppliers"));
            NavigateToExpensesCommand = new RelayCommand(() => NavigateTo("expenses"));
            NavigateToCustomersCommand = new RelayCommand(() => NavigateTo("customers"));
            NavigateToTreasuryCommand = new RelayCommand(() => NavigateTo("treasury"));
            NavigateToStatisticsCommand = new RelayCommand(() => NavigateTo("statistics"));
            NavigateToSettingsCommand = new RelayCommand(() => NavigateTo("settings"));

            // Visibilities are filled before subscribing, so bindings see computed values even if
            // no settings change ever fires.
            UpdatePermissions();

            SubscribeWeakly(this);
        }

        /// <summary>
        /// Listens to SettingsChanged through a weak reference so a discarded view model can be
        /// collected; the relay detaches itself once its target is gone.
        /// </summary>
        private static void SubscribeWeakly(SidebarViewModel vm)
        {
            var weak = new WeakReference<SidebarViewModel>(vm);
            EventHandler<SettingsChangedEventArgs>? handler = null;
            handler = (s, e) =>
            {
                if (weak.TryGetTarget(out var target)) target.OnSettingsChanged(s, e);
                else SettingsEvents.SettingsChanged -= handler;
            };
            SettingsEvents.SettingsChanged += handler;
        }

        private void OnSettingsChanged(object? sender, SettingsChangedEventArgs e)
        {
            // The event arguments are ignored because UpdatePermissions reloads settings itself
            // and recomputes every section.
            UpdatePermissions();
        }

        /// <summary>
        /// Appends a millisecond-timestamped line to settings_debug.log in the application base
        /// directory; any I/O exception is swallowed so logging can never stop a permission update.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings_debug.log");
                File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [Sidebar] {msg}\n");
            }
            catch { }
        }

        /// <summary>
        /// Three stages in fixed order: role-based visibility, then the licence override, then
        /// AllTabsDisabled; the later stages depend on the earlier ones having already run.
        /// </summary>
        public void UpdatePermissions()
        {
            var user = App.CurrentUser;
            var settings = SettingsService.Load();
            var sidebar = settings.Sidebar;
            Log($"UpdatePermissions called: User={user?.Username ?? "NULL"}, Role={user?.Role ?? "NULL"}, Id={user?.Id.ToString() ?? "NULL"}");
            Log($"  Sidebar: Sales={sidebar.ShowSales}, Returns={sidebar.ShowReturns}, Inv={sidebar.ShowInventory}, Supp={sidebar.ShowSuppliers}, Cust={sidebar.ShowCustomers}, Exp={sidebar.ShowExpenses}, Inv2={sidebar.ShowInvoices}, Treas={sidebar.ShowTreasury}, Stats={sidebar.ShowStatistics}");
            Log($"  Access: Sales={settings.Access.CanAccessSales}, Returns={settings.Access.CanAccessReturns}, Inv={settings.Access.CanAccessInventory}, Purch={settings.Access.CanAccessPurchases}, Cust={settings.Access.CanAccessCustomers}, Exp={settings.Access.CanAccessExpenses}, Treas={settings.Access.CanAccessTreasury}, Stats={settings.Access.CanAccessStatistics}, Settings={settings.Access.CanAccessSettings}, Invoices={settings.Access.CanAccessInvoices}");

            // A missing user is handled like an Admin: only the menu flags count, and Settings is
            // always Visible. For example, ShowInventory false hides Inventory even for an admin.
            if (user == null || user.Role == "Admin")
            {
                CanAccessInventory = sidebar.ShowInventory ? Visibility.Visible : Visibility.Collapsed;
                CanAccessSales = sidebar.ShowSales ? Visibility.Visible : Visibility.Collapsed;
                CanAccessReturns = sidebar.ShowReturns ? Visibility.Visible : Visibility.Collapsed;
                // Purchases has no ShowPurchases flag; it follows ShowSuppliers in both branches.
                CanAccessPurchases = sidebar.ShowSuppliers ? Visibility.Visible : Visibility.Collapsed;
                CanAccessCustomers = sidebar.ShowCustomers ? Visibility.Visible : Visibility.Collapsed;
                CanAccessExpenses = sidebar.ShowExpenses ? Visibility.Visible : Visibility.Collapsed;
                CanAccessInvoices = sidebar.ShowInvoices ? Visibility.Visible : Visibility.Collapsed;
                CanAccessTreasury = sidebar.ShowTreasury ? Visibility.Visible : Visibility.Collapsed;
                CanAccessStatistics = sidebar.ShowStatistics ? Visibility.Visible : Visibility.Collapsed;
                CanAccessSettings = Visibility.Visible;
            }
            else
            {
                // This branch reads Access from a second SettingsService.Load call rather than
                // reusing the settings loaded above.
                var access = SettingsService.Load().Access;
                // Non-admins need both the access right and the menu flag. For example,
                // CanAccessSales true with ShowSales false gives Collapsed. Settings is always
                // hidden for them.
                CanAccessInventory = access.CanAccessInventory && sidebar.ShowInventory ? Visibility.Visible : Visibility.Collapsed;
                CanAccessSales = access.CanAccessSales && sidebar.ShowSales ? Visibility.Visible : Visibility.Collapsed;
                CanAccessReturns = access.CanAccessReturns && sidebar.ShowReturns ? Visibility.Visible : Visibility.Collapsed;
                CanAccessPurchases = access.CanAccessPurchases && sidebar.ShowSuppliers ? Visibility.Visible : Visibility.Collapsed;
                CanAccessCustomers = access.CanAccessCustomers && sidebar.ShowCustomers ? Visibility.Visible : Visibility.Collapsed;
                CanAccessExpenses = access.CanAccessExpenses && sidebar.ShowExpenses ? Visibility.Visible : Visibility.Collapsed;
                CanAccessInvoices = access.CanAccessInvoices && sidebar.ShowInvoices ? Visibility.Visible : Visibility.Collapsed;
                CanAccessTreasury = access.CanAccessTreasury && sidebar.ShowTreasury ? Visibility.Visible : Visibility.Collapsed;
                CanAccessStatistics = access.CanAccessStatistics && sidebar.ShowStatistics ? Visibility.Visible : Visibility.Collapsed;
                CanAccessSettings = Visibility.Collapsed;
            }

            // إذا الترخيص مقفول: المبيعات وحدها هي اللي تضل شغّالة. كل الباقي ينطفي.
            if (LicenseManager.IsLocked)
            {
                // Applied after both role branches so it overrides them, hiding Settings even for
                // admins.
                CanAccessStatistics =
                CanAccessTreasury =
                CanAccessInvoices =
                CanAccessExpenses =
                CanAccessCustomers =
                CanAccessPurchases =
                CanAccessReturns =
                CanAccessInventory =
                CanAccessSettings = Visibility.Collapsed;
                // Sales is forced Visible even when the menu flag or the access right had hidden
                // it.
                CanAccessSales = Visibility.Visible;
                Log("  🔒 الترخيص مقفول (" + LicenseManager.Mode + ") — المبيعات وحدها");
            }

            // Under lockout Sales is Visible, so this is always false. For an admin with all nine
            // menu flags off it is true even though Settings stays Visible.
            AllTabsDisabled = CanAccessInventory == Visibility.Collapsed
                && CanAccessSales == Visibility.Collapsed
                && CanAccessReturns == Visibility.Collapsed
                && CanAccessPurchases == Visibility.Collapsed
                && CanAccessCustomers == Visibility.Collapsed
                && CanAccessExpenses == Visibility.Collapsed
                && CanAccessInvoices == Visibility.Collapsed
                && CanAccessTreasury == Visibility.Collapsed
                && CanAccessStatistics == Visibility.Collapsed;
        }

        /// <summary>
        /// Starts on the sales key without raising NavigationRequested, so the host is not notified
        /// of this initial value.
        /// </summary>
        private string _activeScreen = "sales";

        public string ActiveScreen
        {
            get => _activeScreen;
            set => SetProperty(ref _activeScreen, value);
        }

        public Visibility CanAccessSales { get => _canAccessSales; set => SetProperty(ref _canAccessSales, value); }
        public Visibility CanAccessReturns { get => _canAccessReturns; set => SetProperty(ref _canAccessReturns, value); }
        public Visibility CanAccessInvoices { get => _canAccessInvoices; set => SetProperty(ref _canAccessInvoices, value); }
        public Visibility CanAccessInventory { get => _canAccessInventory; set => SetProperty(ref _canAccessInventory, value); }
        public Visibility CanAccessPurchases { get => _canAccessPurchases; set => SetProperty(ref _canAccessPurchases, value); }
        public Visibility CanAccessCustomers { get => _canAccessCustomers; set => SetProperty(ref _canAccessCustomers, value); }
        public Visibility CanAccessExpenses { get => _canAccessExpenses; set => SetProperty(ref _canAccessExpenses, value); }
        public Visibility CanAccessTreasury { get => _canAccessTreasury; set => SetProperty(ref _canAccessTreasury, value); }
        public Visibility CanAccessStatistics { get => _canAccessStatistics; set => SetProperty(ref _canAccessStatistics, value); }
        public Visibility CanAccessSettings { get => _canAccessSettings; set => SetProperty(ref _canAccessSettings, value); }
        public bool AllTabsDisabled { get => _allTabsDisabled; set => SetProperty(ref _allTabsDisabled, value); }

        public ICommand NavigateToInventoryCommand { get; }
        public ICommand NavigateToSalesCommand { get; }
        public ICommand NavigateToReturnsCommand { get; }
        public ICommand NavigateToInvoicesCommand { get; }
        public ICommand NavigateToSuppliersCommand { get; }
        public ICommand NavigateToExpensesCommand { get; }
        public ICommand NavigateToCustomersCommand { get; }
        public ICommand NavigateToTreasuryCommand { get; }
        public ICommand NavigateToStatisticsCommand { get; }
        public ICommand NavigateToSettingsCommand { get; }

        public event EventHandler<string>? NavigationRequested;

        /// <summary>
        /// ActiveScreen is set before the event fires, so handlers already see the new screen. The
        /// section's Visibility is not consulted here.
        /// </summary>
        private void NavigateTo(string screenName)
        {
            ActiveScreen = screenName;
            NavigationRequested?.Invoke(this, screenName);
        }
    }
}
