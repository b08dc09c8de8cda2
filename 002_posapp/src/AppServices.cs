/*
 * Fills the DI container App builds once the database is known: the EF context (scoped, and a
 * factory for the services that open their own short contexts), every data service under its
 * interface (scoped, so code that opens a scope gets one context shared by the services it takes
 * from that scope), the keyboard shortcuts and the product cache (one for the program), and the
 * screens' view models. A view model lives as long as its screen and runs its loads side by side,
 * so each service handed to it comes from a scope of its own and has its own context.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Screens.Customers;
using pos_app.Screens.Expenses;
using pos_app.Screens.Invoices;
using pos_app.Screens.Invoices.DebtsTab;
using pos_app.Screens.Invoices.PurchasesTab;
using pos_app.Screens.Invoices.SalesTab;
using pos_app.Screens.Invoices.SoldProductsTab;
using pos_app.Screens.Invoices.TransfersTab;
using pos_app.Screens.Returns;
using pos_app.Screens.Sales;
using pos_app.Screens.Settings.UserPermissions;
using pos_app.Screens.Statistics;
using pos_app.Screens.Suppliers;
using pos_app.Screens.Treasury;
using pos_app.Shared.Components;
using pos_app.Shared.Services;
using pos_app.Shared.Services.Banking;
using pos_app.Shared.Services.DocumentChanges;
using pos_app.Shared.Services.DocumentDelete;
using pos_app.Shared.Services.DocumentEdit;
using pos_app.Shared.Services.KeyboardShortcuts;

namespace pos_app;

public static class AppServices
{
    /// <summary>The EF options for the shop database: SQLite with its connection PRAGMAs and device key, or SQL Server.</summary>
    public static void ConfigureDatabase(DbContextOptionsBuilder options, string connectionString, bool isSqlServer)
    {
        if (isSqlServer)
            options.UseSqlServer(connectionString, o => SqlServerCompatibility.Apply(o, connectionString));
        else
            options.UseSqlite(connectionString).AddInterceptors(new SqlitePerformanceInterceptor());
    }

    public static IServiceCollection Register(IServiceCollection services, string connectionString, bool isSqlServer)
    {
        // The factory is a singleton; EF also registers AppDbContext itself as scoped through it.
        services.AddDbContextFactory<AppDbContext>(o => ConfigureDatabase(o, connectionString, isSqlServer));

        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<ISalesService, SalesService>();
        services.AddScoped<IReturnService, ReturnService>();
        services.AddScoped<IPurchaseService, PurchaseService>();
        services.AddScoped<IPurchaseReturnService, PurchaseReturnService>();
        services.AddScoped<ICategoryService, CategoryService>();
        services.AddScoped<IUserService, UserService>();
        services.AddScoped<IEmployeeSettingsService, EmployeeSettingsService>();
        services.AddScoped<IBranchService, BranchService>();
        services.AddScoped<IShortageService, ShortageService>();
        services.AddScoped<IServiceManagementService, ServiceManagementService>();
        services.AddScoped<IInventoryAuditService, InventoryAuditService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<ISupplierService, SupplierService>();
        services.AddScoped<IRecurringExpenseService, RecurringExpenseService>();
        services.AddScoped<IExpenseService, ExpenseService>();
        services.AddScoped<IMobileUserService, MobileUserService>();
        services.AddScoped<IProductPulseService, ProductPulseService>();
        services.AddScoped<IDamagedGoodsService, DamagedGoodsService>();
        services.AddScoped<IStockTransferService, StockTransferService>();
        services.AddScoped<ITreasuryService, TreasuryService>();
        services.AddScoped<IPhonePriceDifferenceService, PhonePriceDifferenceService>();
        services.AddScoped<ICardService, CardService>();
        services.AddScoped<IAiPurchaseDraftService, AiPurchaseDraftService>();
        services.AddScoped<IInvoiceTotalsService, InvoiceTotalsService>();
        services.AddScoped<IBankingServicesService, BankingServicesService>();
        services.AddScoped<IDocumentEditService, DocumentEditService>();
        services.AddScoped<IDocumentDeleteService, DocumentDeleteService>();
        services.AddScoped<IDocumentChangeLog, DocumentChangeLogService>();

        // One for the program: MainWindow, Sales and Returns share the shortcut service, and the
        // product cache opens its own contexts from the factory.
        services.AddSingleton<IKeyboardShortcutsService, KeyboardShortcutsService>();
        services.AddSingleton<IProductCacheService, ProductCacheService>();

        services.AddTransient(sp => new SalesScreenViewModel(Own<ISalesService>(sp), Own<IProductService>(sp), Own<ICardService>(sp)));
        services.AddTransient(sp => new ReturnsScreenViewModel(Own<IReturnService>(sp), Own<IProductService>(sp)));
        services.AddTransient(sp => new SalesTabViewModel(Own<ISalesService>(sp), Own<IReturnService>(sp), Own<IServiceManagementService>(sp), Own<IUserService>(sp)));
        services.AddTransient(sp => new PurchasesTabViewModel(Own<IPurchaseService>(sp), Own<IPurchaseReturnService>(sp), Own<IServiceManagementService>(sp), Own<IUserService>(sp)));
        services.AddTransient(sp => new DebtsTabViewModel(Own<ICustomerService>(sp), Own<ISupplierService>(sp), Own<IServiceManagementService>(sp), Own<IUserService>(sp)));
        services.AddTransient(sp => new SoldProductsTabViewModel(Own<ISalesService>(sp), Own<IReturnService>(sp), Own<IServiceManagementService>(sp), Own<IUserService>(sp)));
        services.AddTransient(sp => new TransfersTabViewModel(Own<IStockTransferService>(sp), Own<IServiceManagementService>(sp), Own<IUserService>(sp)));
        services.AddTransient(sp => new InvoicesScreenViewModel(
            sp.GetRequiredService<SalesTabViewModel>(), sp.GetRequiredService<PurchasesTabViewModel>(),
            sp.GetRequiredService<DebtsTabViewModel>(), sp.GetRequiredService<SoldProductsTabViewModel>(),
            sp.GetRequiredService<TransfersTabViewModel>(),
            Own<IUserService>(sp), Own<IInvoiceTotalsService>(sp), Own<IStockTransferService>(sp)));
        services.AddTransient(sp => new SuppliersScreenViewModel(Own<ISupplierService>(sp), Own<IPurchaseService>(sp),
            Own<IPurchaseReturnService>(sp), Own<IProductService>(sp), Own<IAiPurchaseDraftService>(sp)));
        services.AddTransient(sp => new ExpensesScreenViewModel(Own<IExpenseService>(sp)));
        services.AddTransient(sp => new CustomersScreenViewModel(Own<ICustomerService>(sp)));
        services.AddTransient(sp => new StatisticsScreenViewModel(Own<ISalesService>(sp), Own<IExpenseService>(sp),
            Own<IReturnService>(sp), Own<IProductService>(sp), Own<IPurchaseService>(sp)));
        services.AddTransient(sp => new TreasuryScreenViewModel(Own<ITreasuryService>(sp), Own<IUserService>(sp)));
        services.AddTransient(sp => new HeaderBarViewModel(Own<IUserService>(sp)));
        services.AddTransient<UserPermissionsTabViewModel>();
        return services;
    }

    /// <summary>
    /// A service from a scope of its own, for a long-lived view model: its context is used by
    /// nothing else, so the view model's parallel loads never share one. The scope lives as long
    /// as the view model.
    /// </summary>
    private static T Own<T>(IServiceProvider provider) where T : notnull
        => provider.CreateScope().ServiceProvider.GetRequiredService<T>();
}
