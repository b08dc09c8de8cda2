/*
 * Decides which screen fills the main window. The sidebar raises navigation requests carrying a
 * screen key, and NavigateToScreen marks that key active, resolves the screen's view model and
 * sets the Arabic title shown. Each screen's view model is created from the service provider on
 * its first visit and then kept for the life of this object, so returning to a screen shows the
 * same instance. The constructor subscribes to the sidebar before choosing the start screen from
 * the current user's permissions.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Screens.Customers;
using pos_app.Screens.Expenses;
using pos_app.Screens.Invoices;
using pos_app.Screens.Returns;
using pos_app.Screens.Sales;
using pos_app.Screens.Settings;
using pos_app.Screens.Statistics;
using pos_app.Screens.Suppliers;
using pos_app.Shared.Base;
using pos_app.Shared.Components;
using pos_app.Shared.Services;


namespace pos_app;


public class MainWindowViewModel : BaseViewModel
{
    private BaseViewModel? _currentViewModel;
    private readonly IServiceProvider _serviceProvider;
    private SalesScreenViewModel? _salesViewModel;
    private ReturnsScreenViewModel? _returnsViewModel;
    private InvoicesScreenViewModel? _invoicesViewModel;
    private SuppliersScreenViewModel? _suppliersViewModel;
    private ExpensesScreenViewModel? _expensesViewModel;
    private CustomersScreenViewModel? _customersViewModel;
    private StatisticsScreenViewModel? _statisticsViewModel;
    private SettingsScreenViewModel? _settingsViewModel;
    private string _currentScreenName = "المبيعات";

    public MainWindowViewModel(IServiceProvider serviceProvider, SidebarViewModel sidebarViewModel)
    {
        _serviceProvider = serviceProvider;
        SidebarViewModel = sidebarViewModel;
        SidebarViewModel.NavigationRequested += OnNavigationRequested;
        NavigateToDefaultScreen();
    }

    public SidebarViewModel SidebarViewModel { get; }

    public BaseViewModel? CurrentViewModel
    {
        get => _currentViewModel;
        private set => SetProperty(ref _currentViewModel, value);
    }

    public string CurrentScreenName
    {
        get => _currentScreenName;
        private set => SetProperty(ref _currentScreenName, value);
    }

    private void OnNavigationRequested(object? sender, string screenName) => NavigateToScreen(screenName);

    /// <summary>
    /// A missing user or an Admin always starts on sales. Anyone else starts on the first screen
    /// the saved access settings allow, in this fixed order, where the purchases permission opens
    /// suppliers. For example, a user allowed only expenses and statistics lands on expenses, and a
    /// user with no permission at all falls back to inventory.
    /// </summary>
    private void NavigateToDefaultScreen()
    {
        var user = App.CurrentUser;
        if (user == null || user.Role == "Admin")
        {
            NavigateToScreen("sales");
            return;
        }

        var access = SettingsService.Load().Access;
        if (access.CanAccessSales) NavigateToScreen("sales");
        else if (access.CanAccessReturns) NavigateToScreen("returns");
        else if (access.CanAccessInvoices) NavigateToScreen("invoices");
        else if (access.CanAccessInventory) NavigateToScreen("inventory");
        else if (access.CanAccessPurchases) NavigateToScreen("suppliers");
        else if (access.CanAccessCustomers) NavigateToScreen("customers");
        else if (access.CanAccessExpenses) NavigateToScreen("expenses");
        else if (access.CanAccessStatistics) NavigateToScreen("statistics");
        else if (access.CanAccessSettings) NavigateToScreen("settings");
        else NavigateToScreen("inventory");
    }

    private void NavigateToScreen(string screenName)
    {
        // The sidebar highlight is set first, so it follows the requested key even when no view
        // model exists for it.
        SidebarViewModel.ActiveScreen = screenName;

        // Inventory and any unknown key give no view model, so CurrentViewModel becomes null for
        // them.
        BaseViewModel? viewModel = screenName switch
        {
            "sales" => GetOrCreateViewModel(ref _salesViewModel),
            "returns" => GetOrCreateViewModel(ref _returnsViewModel),
            "inventory" => null,
            "invoices" => GetOrCreateViewModel(ref _invoicesViewModel),
            "suppliers" => GetOrCreateViewModel(ref _suppliersViewModel),
            "expenses" => GetOrCreateViewModel(ref _expensesViewModel),
            "customers" => GetOrCreateViewModel(ref _customersViewModel),
            "statistics" => GetOrCreateViewModel(ref _statisticsViewModel),
            "settings" => GetOrCreateViewModel(ref _settingsViewModel),
            _ => null
        };

        // An unknown key still gets the sales title while showing no view model.
        CurrentScreenName = screenName switch
        {
            "sales" => "المبيعات",
            "returns" => "المرتجعات",
            "inventory" => "المخزون",
            "invoices" => "الفواتير",
            "suppliers" => "الموردين",
            "expenses" => "المصروفات",
            "customers" => "الزبائن",
            "statistics" => "الإحصائيات",
            "settings" => "الإعدادات",
            _ => "المبيعات"
        };
        CurrentViewModel = viewModel;
    }

    /// <summary>
    /// Takes the cache field by ref, so the first call stores the resolved instance there.
    /// GetRequiredService throws if T is not registered.
    /// </summary>
    private T GetOrCreateViewModel<T>(ref T? cachedViewModel) where T : BaseViewModel
    {
        cachedViewModel ??= _serviceProvider.GetRequiredService<T>();
        return cachedViewModel;
    }
}
