/*
 * Backs the sidebar tab, where a manager turns nine sidebar sections on or off for the system
 * default or for the employee chosen elsewhere. Values come from two sources: the system defaults
 * loaded once at construction, and the settings carried by each employee-selection event. Both
 * sources write through the Show properties with _isLoading raised, so loading never triggers a
 * save. Any other change to a Show property saves at once through AutoSave, which writes the
 * sidebar flags and the matching access flags for the current owner. _selectionVersion lets a
 * later selection win over a defaults load that finishes late.
 */
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Services;
using System.Diagnostics;
using System.Windows.Input;

namespace pos_app.Screens.Settings.Sidebar
{
    public class SidebarSettingsTabViewModel : BaseViewModel
    {
        public ICommand EnableAllCommand { get; }
        public ICommand DisableAllCommand { get; }

        /// <summary>
        /// Raised while values are pushed in from settings or set in bulk; while it is set, each
        /// Show setter skips AutoSave.
        /// </summary>
        private bool _isLoading;
        private bool _isEditable = true;
        
        // Access Control
        private int? _currentUserId;
        /// <summary>
        /// Incremented on every employee selection; LoadDefaultsAsync compares it with the value it
        /// started with and drops a stale result.
        /// </summary>
        private int _selectionVersion;
        private bool _isAdminMode;

        // Sells
        private bool _showInventory = true;
        private bool _showSales = true;
        private bool _showReturns = true;

        // Buys
        private bool _showSuppliers = true;

        // Services
        private bool _showCustomers = true;
        private bool _showExpenses = true;
        private bool _showInvoices = true;
        private bool _showTreasury = true;

        // Reports
        private bool _showStatistics = true;

        public SidebarSettingsTabViewModel()
        {
            EnableAllCommand = new RelayCommand(_ => SetAllToggles(true));
            DisableAllCommand = new RelayCommand(_ => SetAllToggles(false));
            pos_app.Shared.Events.SettingsEvents.EmployeeSelectionChanged += OnEmployeeSelectionChanged;
            _ = LoadDefaultsAsync();
        }

        /// <summary>
        /// Sets all nine toggles with saving suppressed, then saves once, so Enable all or Disable
        /// all makes one write instead of nine.
        /// </summary>
        private void SetAllToggles(bool value)
        {
            _isLoading = true;
            ShowInventory = value;
            ShowSales = value;
            ShowReturns = value;
            ShowSuppliers = value;
            ShowCustomers = value;
            ShowExpenses = value;
            ShowInvoices = value;
            ShowTreasury = value;
            ShowStatistics = value;
            _isLoading = false;
            AutoSave();
        }

        public bool IsEditable
        {
            get => _isEditable;
            set => SetProperty(ref _isEditable, value);
        }

        public bool IsAdminMode
        {
            get => _isAdminMode;
            set => SetProperty(ref _isAdminMode, value);
        }

        public bool ShowInventory
        {
            get => _showInventory;
            // Saves only when the value actually changed and no load is in progress; the other
            // Show setters follow the same rule.
            set { if (SetProperty(ref _showInventory, value) && !_isLoading) AutoSave(); }
        }

        public bool ShowSales
        {
            get => _showSales;
            set { if (SetProperty(ref _showSales, value) && !_isLoading) AutoSave(); }
        }

        public bool ShowReturns
        {
            get => _showReturns;
            set { if (SetProperty(ref _showReturns, value) && !_isLoading) AutoSave(); }
        }

        public bool ShowSuppliers
        {
            get => _showSuppliers;
            set { if (SetProperty(ref _showSuppliers, value) && !_isLoading) AutoSave(); }
        }

        public bool ShowCustomers
        {
            get => _showCustomers;
            set { if (SetProperty(ref _showCustomers, value) && !_isLoading) AutoSave(); }
        }

        public bool ShowExpenses
        {
            get => _showExpenses;
            set { if (SetProperty(ref _showExpenses, value) && !_isLoading) AutoSave(); }
        }

        public bool ShowInvoices
        {
            get => _showInvoices;
            set { if (SetProperty(ref _showInvoices, value) && !_isLoading) AutoSave(); }
        }

        public bool ShowTreasury
        {
            get => _showTreasury;
            set { if (SetProperty(ref _showTreasury, value) && !_isLoading) AutoSave(); }
        }

        public bool ShowStatistics
        {
            get => _showStatistics;
            set { if (SetProperty(ref _showStatistics, value) && !_isLoading) AutoSave(); }
        }

        private void OnEmployeeSelectionChanged(object? sender, pos_app.Shared.Events.EmployeeSelectionChangedEventArgs e)
        {
            // تجاهل النتائج القديمة لو غير الموظف مرة ثانية أثناء التحميل
            _selectionVersion++;
            // Raised so the values loaded below show on screen without being saved back.
            _isLoading = true;
            _currentUserId = e.UserId;
            // Editable when no employee is chosen (the system default) or when the employee uses
            // custom settings; for an employee on the defaults IsEditable is false.
            IsEditable = !e.UserId.HasValue || e.UseCustomSettings;
            IsAdminMode = e.UserId == -1;
            LoadFromSettings(e.Settings);
            _isLoading = false;
        }

        /// <summary>
        /// Loads the system defaults at construction. Example: it starts with version 0; if a
        /// selection event arrives before the load completes, the version becomes 1, the check
        /// below fails, and the employee's values stay on screen. A failing load leaves every
        /// toggle at its initial true.
        /// </summary>
        private async Task LoadDefaultsAsync()
        {
            var version = _selectionVersion;
            AppSettings full;
            try
            {
                full = await SystemDefaultsLoader.LoadAsync();
            }
            catch
            {
                return;
            }

            // عملية أحدث بدأت أثناء التحميل → يتجاهل الإعدادات القديمة (لا تُكتب في UI)
            if (version != _selectionVersion)
                return;

            _isLoading = true;
            try
            {
                // Clears the owner so later saves go to the system default.
                _currentUserId = null;
                IsEditable = true;
                LoadFromSettings(full);
            }
            catch
            {
                // لو حصل خطأ، نظل في وضع الحفظ العام
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// Copies through the public setters so bindings refresh; callers must raise _isLoading
        /// first, or each changed value triggers its own save.
        /// </summary>
        private void LoadFromSettings(AppSettings settings)
        {
            ShowInventory = settings.Sidebar.ShowInventory;
            ShowSales = settings.Sidebar.ShowSales;
            ShowReturns = settings.Sidebar.ShowReturns;
            ShowSuppliers = settings.Sidebar.ShowSuppliers;
            ShowCustomers = settings.Sidebar.ShowCustomers;
            ShowExpenses = settings.Sidebar.ShowExpenses;
            ShowInvoices = settings.Sidebar.ShowInvoices;
            ShowTreasury = settings.Sidebar.ShowTreasury;
            ShowStatistics = settings.Sidebar.ShowStatistics;
        }

        /// <summary>
        /// Saves the current toggles for the owner held in _currentUserId. Each sidebar flag is
        /// copied into the access flag of the same section, with ShowSuppliers driving
        /// CanAccessPurchases. It runs fire-and-forget from setters, so errors are only written to
        /// debug output.
        /// </summary>
        private async void AutoSave()
        {
            // لقطة من الحالة عند الحفظ - لا تُعاد قراءتها بعد await
            // (لو المستخدم بدّل الموظف أثناء الحفظ لا نحفظ إعدادات الموظف الجديد في المفتاح الافتراضي)
            var userId = _currentUserId;
            try
            {
                using var scope = App.ServiceProvider!.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IEmployeeSettingsService>();

                // تحديث الموظف المحدد فقط (أو النظام). Sidebar ومفاتيح الصلاحية المطابقة
                // في نفس القطاع.
                var sidebar = new SidebarSettings
                {
                    ShowInventory = ShowInventory,
                    ShowSales = ShowSales,
                    ShowReturns = ShowReturns,
                    ShowSuppliers = ShowSuppliers,
                    ShowCustomers = ShowCustomers,
                    ShowExpenses = ShowExpenses,
                    ShowInvoices = ShowInvoices,
                    ShowTreasury = ShowTreasury,
                    ShowStatistics = ShowStatistics
                };

                await service.UpdateSettingsSectionAsync(userId, settings =>
                {
                    settings.Sidebar = sidebar;
                    settings.Access.CanAccessInventory = ShowInventory;
                    settings.Access.CanAccessSales = ShowSales;
                    settings.Access.CanAccessReturns = ShowReturns;
                    settings.Access.CanAccessPurchases = ShowSuppliers;
                    settings.Access.CanAccessCustomers = ShowCustomers;
                    settings.Access.CanAccessExpenses = ShowExpenses;
                    settings.Access.CanAccessInvoices = ShowInvoices;
                    settings.Access.CanAccessTreasury = ShowTreasury;
                    settings.Access.CanAccessStatistics = ShowStatistics;
                });

                // إعدادات النظام المحلية تُحدَّث فقط عند عدم تحديد موظف
                if (!userId.HasValue)
                {
                    // Only when no employee is chosen is the local settings copy updated too; the
                    // admin id -1 has a value, so it skips this step.
                    pos_app.Shared.Services.SettingsService.UpdateSetting(settings =>
                    {
                        settings.Sidebar = sidebar;
                        settings.Access.CanAccessInventory = ShowInventory;
                        settings.Access.CanAccessSales = ShowSales;
                        settings.Access.CanAccessReturns = ShowReturns;
                        settings.Access.CanAccessPurchases = ShowSuppliers;
                        settings.Access.CanAccessCustomers = ShowCustomers;
                        settings.Access.CanAccessExpenses = ShowExpenses;
                        settings.Access.CanAccessInvoices = ShowInvoices;
                        settings.Access.CanAccessTreasury = ShowTreasury;
                        settings.Access.CanAccessStatistics = ShowStatistics;
                    });
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error auto saving sidebar settings: {ex}");
            }
        }
    }
}
