/*
 * The employee-permission rows and the code-behind of the employees tab.
 * An EmployeeItemViewModel is filled from a user record while _isLoading is
 * true, so the values it loads start no saves. After that, every permission setter saves the full
 * permission set through a freshly scoped IUserService. IsActive keeps the disabled-employee list
 * in settings and the user service in step. UserPermissionsTab takes its view model from the
 * application service provider and calls OnShown each time it becomes visible.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace pos_app.Screens.Settings.UserPermissions
{
    /// <summary>
    /// One employee row on the permissions screen. Each property change starts its own save, and
    /// there is no batch save step.
    /// </summary>
    public class EmployeeItemViewModel : pos_app.Shared.Base.BaseViewModel
    {
        /// <summary>
        /// Set once from the user record and used as the key for every save and every entry in the
        /// disabled list.
        /// </summary>
        public int UserId { get; }
        
        private string _username;
        public string Username
        {
            get => _username;
            set => SetProperty(ref _username, value);
        }
        
        private bool _isActive;
        public bool IsActive
        {
            get => _isActive;
            set
            {
                // While the constructor runs, the value is stored without a prompt or a save.
                if (_isLoading) { SetProperty(ref _isActive, value); return; }
                // Turning on an employee with no password opens the password dialog first. For
                // example, checking the box for a user whose Password is empty shows
                // ChangeEmployeePasswordWindow for that Username. Turning an employee off never
                // prompts.
                if (value && string.IsNullOrEmpty(Password))
                {
                    var popup = new pos_app.Shared.Windows.ChangeEmployeePasswordWindow(Username, isChangeMode: false);
                    var result = pos_app.Shared.Helpers.ModalOverlayHelper.ShowDialogWithBlur(popup);
                    // The code continues only if the dialog is confirmed and returns a non-empty
                    // password. _isActive is still false at this point, and the follow-up method
                    // sets it.
                    if (result == true && !string.IsNullOrEmpty(popup.NewPassword))
                    {
                        Password = popup.NewPassword;
                        // The task is discarded, so the setter returns before the password is
                        // stored. IsActive reads false until SavePasswordThenActivateAsync raises
                        // the change.
                        _ = SavePasswordThenActivateAsync();
                        return;
                    }
                    else
                    {
                        // On cancel or an empty password the field stays unchanged. Raising the
                        // notification anyway makes the bound checkbox read back the old false
                        // value and uncheck itself.
                        OnPropertyChanged(nameof(IsActive));
                        return;
                    }
                }
                // SetProperty returns true only on a real change, so setting the same value again
                // saves nothing.
                if (SetProperty(ref _isActive, value))
                {
                    _ = SaveActiveStatusAsync();
                }
            }
        }

        /// <summary>
        /// Stores the password before activating. If SaveEmployeePasswordAsync throws, the active
        /// flag is never set or saved.
        /// </summary>
        private async System.Threading.Tasks.Task SavePasswordThenActivateAsync()
        {
            // A new DI scope per call provides a scoped IUserService, which is disposed when the
            // method ends.
            using var scope = App.ServiceProvider.CreateScope();
            var userService = scope.ServiceProvider.GetRequiredService<pos_app.Shared.Services.IUserService>();
            await userService.SaveEmployeePasswordAsync(UserId, Password);
            // _isActive is written directly instead of through IsActive, so the setter's prompt
            // and its own save don't run. OnPropertyChanged then refreshes the UI, and
            // SaveActiveStatusAsync performs the one save.
            _isLoading = true;
            _isActive = true;
            _isLoading = false;
            OnPropertyChanged(nameof(IsActive));
            await SaveActiveStatusAsync();
        }

        private string _password = string.Empty;
        public string Password
        {
            get => _password;
            set
            {
                // PasswordButtonText depends on Password, so its change is raised here too, even
                // when SetProperty found no change.
                SetProperty(ref _password, value);
                OnPropertyChanged(nameof(PasswordButtonText));
            }
        }

        /// <summary>
        /// Chooses between two fixed labels: the first when Password is null or empty, the second
        /// otherwise.
        /// </summary>
        public string PasswordButtonText => string.IsNullOrEmpty(Password) ? "تعيين كلمة المرور" : "تغيير كلمة المرور";

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        private bool _canBeDeleted;
        public bool CanBeDeleted
        {
            get => _canBeDeleted;
            set => SetProperty(ref _canBeDeleted, value);
        }
        
        private bool _canAccessSales;
        public bool CanAccessSales
        {
            get => _canAccessSales;
            set
            {
                // Every permission setter follows this rule: it saves only on a real change and
                // only after construction. Each save sends all sixteen flags, not just the one
                // that changed.
                if (SetProperty(ref _canAccessSales, value) && !_isLoading)
                    _ = SavePermissionsAsync();
            }
        }

        private bool _canAccessReturns;
        public bool CanAccessReturns
        {
            get => _canAccessReturns;
            set { if (SetProperty(ref _canAccessReturns, value) && !_isLoading) _ = SavePermissionsAsync(); }
        }

        private bool _canAccessInvoices;
        public bool CanAccessInvoices
        {
            get => _canAccessInvoices;
            set { if (SetProperty(ref _canAccessInvoices, value) && !_isLoading) _ = SavePermissionsAsync(); }
        }

        private bool _canAccessInventory;
        public bool CanAccessInventory
        {
            get => _canAccessInventory;
            set { if (SetProperty(ref _canAccessInventory, value) && !_isLoading) _ = SavePermissionsAsync(); }
        }

        private bool _canAccessPurchases;
        public bool CanAccessPurchases
        {
            get => _canAccessPurchases;
            set { if (SetProperty(ref _canAccessPurchases, value) && !_isLoading) _ = SavePermissionsAsync(); }
        }

        private bool _canAccessCustomers;
        public bool CanAccessCustomers
        {
            get => _canAccessCustomers;
            set { if (SetProperty(ref _canAccessCustomers, value) && !_isLoading) _ = SavePermissionsAsync(); }
        }

        private bool _canAccessExpenses;
        public bool CanAccessExpenses
        {
            get => _canAccessExpenses;
            set { if (SetProperty(ref _canAccessExpenses, value) && !_isLoading) _ = SavePermissionsAsync(); }
        }

        private bool _canAccessTreasury;
        public bool CanAccessTreasury
        {
            get => _canAccessTreasury;
            set { if (SetProperty(ref _canAccessTreasury, value) && !_isLoading) _ = SavePermissionsAsync(); }
        }

        private bool _canAccessStatistics;
        public bool CanAccessStatistics
        {
            get => _canAccessStatistics;
            set { if (SetProperty(ref _canAccessStatistics, value) && !_isLoading) _ = SavePermissionsAsync(); }
        }

        private bool _canAccessSettings;
        public bool CanAccessSettings
        {
            get => _canAccessSettings;
            set { if (SetProperty(ref _canAccessSettings, value) && !_isLoading) _ = SavePermissionsAsync(); }
        }

        private bool _canEditSalePrice;
        public bool CanEditSalePrice
        {
            get => _canEditSalePrice;
            set { if (SetProperty(ref _canEditSalePrice, value) && !_isLoading) _ = SavePermissionsAsync(); }
        }

        private bool _canViewStock;
        public bool CanViewStock
        {
            get => _canViewStock;
            set { if (SetProperty(ref _canViewStock, value) && !_isLoading) _ = SavePermissionsAsync(); }
        }

        private bool _canEditReturnPrice;
        public bool CanEditReturnPrice
        {
            get => _canEditReturnPrice;
            set { if (SetProperty(ref _canEditReturnPrice, value) && !_isLoading) _ = SavePermissionsAsync(); }
        }

        private bool _canViewReturnStock;
        public bool CanViewReturnStock
        {
            get => _canViewReturnStock;
            set { if (SetProperty(ref _canViewReturnStock, value) && !_isLoading) _ = SavePermissionsAsync(); }
        }

        /// <summary>
        /// _canAddCustomer and _canEditCustomer default to true, while the other fourteen flags
        /// default to false. A user with no Permission record therefore loads with only these two
        /// allowed.
        /// </summary>
        private bool _canAddCustomer = true;
        public bool CanAddCustomer
        {
            get => _canAddCustomer;
            set 
            { 
                // The log line records the old value because it is written before SetProperty
                // replaces it. Calls that change nothing are logged as well.
                LogToFile($"CanAddCustomer setter: old={_canAddCustomer}, new={value}, isLoading={_isLoading}");
                if (SetProperty(ref _canAddCustomer, value) && !_isLoading) 
                {
                    LogToFile($"CanAddCustomer SAVING for user {UserId}...");
                    _ = SavePermissionsAsync();
                }
            }
        }

        private bool _canEditCustomer = true;
        public bool CanEditCustomer
        {
            get => _canEditCustomer;
            set 
            { 
                LogToFile($"CanEditCustomer setter: old={_canEditCustomer}, new={value}, isLoading={_isLoading}");
                if (SetProperty(ref _canEditCustomer, value) && !_isLoading) 
                {
                    LogToFile($"CanEditCustomer SAVING for user {UserId}...");
                    _ = SavePermissionsAsync();
                }
            }
        }

        /// <summary>
        /// Starts true so that nothing saves before the constructor finishes. The constructor
        /// clears it as its last step.
        /// </summary>
        private bool _isLoading = true;

        public EmployeeItemViewModel(pos_app.Models.User user)
        {
            UserId = user.Id;
            _username = user.Username;
            // A null password becomes empty, so the IsNullOrEmpty checks treat null and empty the
            // same way.
            _password = user.Password ?? string.Empty;

            // الموظف "نشط لتسجيل الدخول" فقط إذا كانت له كلمة مرور وليس مُعطَّلاً
            var settings = pos_app.Shared.Services.SettingsService.Load();
            // Example: a user with a password and IsActive true, but whose Id is in
            // DisabledEmployeeIds, loads as inactive.
            _isActive = !string.IsNullOrEmpty(_password) && user.IsActive && !settings.Login.DisabledEmployeeIds.Contains(user.Id);

            // Fields are assigned directly instead of through the setters, so loading causes no
            // saves or log lines. With no Permission record, the field defaults remain.
            if (user.Permission is not null)
            {
                _canAccessSales = user.Permission.CanAccessSales;
                _canAccessReturns = user.Permission.CanAccessReturns;
                _canAccessInvoices = user.Permission.CanAccessInvoices;
                _canAccessInventory = user.Permission.CanAccessInventory;
                _canAccessPurchases = user.Permission.CanAccessPurchases;
                _canAccessCustomers = user.Permission.CanAccessCustomers;
                _canAccessExpenses = user.Permission.CanAccessExpenses;
                _canAccessTreasury = user.Permission.CanAccessTreasury;
                _canAccessStatistics = user.Permission.CanAccessStatistics;
                _canAccessSettings = user.Permission.CanAccessSettings;
                _canEditSalePrice = user.Permission.CanEditSalePrice;
                _canViewStock = user.Permission.CanViewStock;
                _canEditReturnPrice = user.Permission.CanEditReturnPrice;
                _canViewReturnStock = user.Permission.CanViewReturnStock;
                _canAddCustomer = user.Permission.CanAddCustomer;
                _canEditCustomer = user.Permission.CanEditCustomer;
            }
            _isLoading = false;
        }

        /// <summary>
        /// Writes the active state to two places: the local settings list first, then the user
        /// service.
        /// </summary>
        private async System.Threading.Tasks.Task SaveActiveStatusAsync()
        {
            pos_app.Shared.Services.SettingsService.UpdateSetting(settings =>
            {
                // Activating removes the id from the list. When deactivating, the Contains check
                // keeps the id from being added twice.
                if (IsActive) settings.Login.DisabledEmployeeIds.Remove(UserId);
                else if (!settings.Login.DisabledEmployeeIds.Contains(UserId)) settings.Login.DisabledEmployeeIds.Add(UserId);
            });
            // Exceptions from the user service are caught and discarded. The settings change made
            // above stays in place either way.
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var userService = scope.ServiceProvider.GetRequiredService<pos_app.Shared.Services.IUserService>();
                await userService.SetEmployeeActiveStatusAsync(UserId, IsActive);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Appends one line to permissions_debug.log in the application base directory, stamped
        /// with the time to the millisecond. The file is created if it is missing. Any I/O error is
        /// ignored, so logging cannot throw out of a setter.
        /// </summary>
        private static void LogToFile(string msg)
        {
            try
            {
                var logPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "permissions_debug.log");
                System.IO.File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n");
            }
            catch { }
        }

        /// <summary>
        /// Builds a full UserPermission snapshot from the current property values and sends it.
        /// Each toggle starts its own unawaited call, so quick consecutive toggles run overlapping
        /// saves, and each save carries the values present when it read them.
        /// </summary>
        private async System.Threading.Tasks.Task SavePermissionsAsync()
        {
            LogToFile($"SavePermissionsAsync START: UserId={UserId}, CanAdd={CanAddCustomer}, CanEdit={CanEditCustomer}");
            try
            {
                var perm = new pos_app.Models.UserPermission
                {
                    UserId = UserId,
                    CanAccessSales = CanAccessSales,
                    CanAccessReturns = CanAccessReturns,
                    CanAccessInvoices = CanAccessInvoices,
                    CanAccessInventory = CanAccessInventory,
                    CanAccessPurchases = CanAccessPurchases,
                    CanAccessCustomers = CanAccessCustomers,
                    CanAccessExpenses = CanAccessExpenses,
                    CanAccessTreasury = CanAccessTreasury,
                    CanAccessStatistics = CanAccessStatistics,
                    CanAccessSettings = CanAccessSettings,
                    CanEditSalePrice = CanEditSalePrice,
                    CanViewStock = CanViewStock,
                    CanEditReturnPrice = CanEditReturnPrice,
                    CanViewReturnStock = CanViewReturnStock,
                    CanAddCustomer = CanAddCustomer,
                    CanEditCustomer = CanEditCustomer
                };
                using var scope = App.ServiceProvider.CreateScope();
                var userService = scope.ServiceProvider.GetRequiredService<pos_app.Shared.Services.IUserService>();
                // The returned value is only written to the log. Nothing in this class acts on it.
                var result = await userService.SaveEmployeePermissionsAsync(UserId, perm);
                LogToFile($"SavePermissionsAsync RESULT: {result}");
            }
            catch (Exception ex) 
            { 
                // Errors are logged with the inner exception's message and are not rethrown. The
                // toggle keeps its new value in the UI.
                LogToFile($"SavePermissionsAsync ERROR: {ex.Message} | Inner: {ex.InnerException?.Message}"); 
            }
        }
    }

    public partial class UserPermissionsTab : System.Windows.Controls.UserControl
    {
        public UserPermissionsTab()
        {
            InitializeComponent();
            // The view model is resolved from the root provider, not from a scope, so its lifetime
            // follows its container registration.
            var viewModel = App.ServiceProvider.GetRequiredService<UserPermissionsTabViewModel>();
            DataContext = viewModel;
            
            // Refresh employees list after admin may have created/deleted employees in other tabs
            IsVisibleChanged += (_, e) => 
            { 
                // e.NewValue is a boxed bool. Only a change to visible calls OnShown, and hiding
                // the tab does nothing.
                if ((bool)e.NewValue) viewModel.OnShown(); 
            };
        }
    }
}
