/*
 * Backs the employee-management tab. It loads the login switch, the admin password and the
 * employee list through IUserService, tracks which employee is selected, and saves each change at
 * once through a fresh DI scope per call. Selecting an employee, or a change to the selected
 * employee's IsActive, starts an async read of that employee's settings through
 * IEmployeeSettingsService and broadcasts the result with SettingsEvents, so the other settings
 * tabs follow the selection. The _isLoading flag is shared by the loader and the login setter, so
 * stored values are not written back or prompted for again. OnShown must run when the tab appears;
 * until then no employee is picked automatically.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Shared.Windows;

namespace pos_app.Screens.Settings.UserPermissions
{
    /// <summary>
    /// Each service call takes its own scope from App.ServiceProvider, so no service instance
    /// outlives a single operation.
    /// </summary>
    public class UserPermissionsTabViewModel : BaseViewModel
    {
        /// <summary>
        /// Set by OnShown and never cleared; the load and delete paths auto-select an employee only
        /// once this is true.
        /// </summary>
        private bool _shown;
        /// <summary>
        /// Starts true so the IsLoginEnabled assignment made by LoadDataAsync only stores the
        /// value, without prompting for a password or saving it back.
        /// </summary>
        private bool _isLoading = true;
        private bool _isLoginEnabled;
        private string _adminPassword = string.Empty;
        private EmployeeItemViewModel? _selectedEmployee;

        // Bumps on every selection change. Each selection starts an async read of
        // the employee's settings; only the version that is still current when the
        // read completes raises the event, so a slow earlier read can never
        // overwrite the employee the admin has already moved on to.
        private int _fireVersion;

        public bool IsLoginEnabled
        {
            get => _isLoginEnabled;
            set
            {
                if (_isLoading)
                {
                    SetProperty(ref _isLoginEnabled, value);
                    return;
                }

                // Enabling login without an admin password: the admin can never
                // log back in afterwards, so force them through setting the
                // password in the same step. If they cancel, the toggle stays off.
                if (value && string.IsNullOrEmpty(AdminPassword))
                {
                    var changeWindow = new ChangeAdminPasswordWindow();
                    // The backing field stays false on this path;
                    // SaveAdminPasswordThenEnableLoginAsync sets it only after the password is
                    // saved. On cancel, the change is raised without touching the field, so the
                    // bound toggle reads false again and snaps back off.
                    if (ModalOverlayHelper.ShowDialogWithBlur(changeWindow) == true
                        && !string.IsNullOrEmpty(changeWindow.NewPassword))
                    {
                        AdminPassword = changeWindow.NewPassword;
                        // Not awaited: the setter returns at once while both saves run on.
                        _ = SaveAdminPasswordThenEnableLoginAsync();
                    }
                    else
                        OnPropertyChanged(nameof(IsLoginEnabled));
                    return;
                }

                // SetProperty returns false when the value is unchanged, so setting the same state
                // again saves nothing.
                if (SetProperty(ref _isLoginEnabled, value))
                    _ = SaveLoginEnabledAsync();
            }
        }

        /// <summary>
        /// Saves the password first and the login switch second, so storage never holds login
        /// enabled without a password. The field is written directly rather than through
        /// IsLoginEnabled, so the setter's prompt path is not entered again; the change is then
        /// raised by hand for the binding.
        /// </summary>
        private async Task SaveAdminPasswordThenEnableLoginAsync()
        {
            using var scope = App.ServiceProvider.CreateScope();
            var userService = scope.ServiceProvider.GetRequiredService<IUserService>();
            await userService.SaveAdminPasswordAsync(AdminPassword);

            _isLoading = true;
            _isLoginEnabled = true;
            _isLoading = false;
            OnPropertyChanged(nameof(IsLoginEnabled));
            await SaveLoginEnabledAsync();
        }
        public string AdminPassword
        {
            get => _adminPassword;
            set
            {
                SetProperty(ref _adminPassword, value);
                // AdminPasswordButtonText is computed from this value and has no setter, so its
                // change is raised here.
                OnPropertyChanged(nameof(AdminPasswordButtonText));
            }
        }
        /// <summary>
        /// Gives one of two labels: the first while no admin password is stored, the second once
        /// one exists.
        /// </summary>
        public string AdminPasswordButtonText => string.IsNullOrEmpty(AdminPassword) ? "تعيين" : "تغيير";

        /// <summary>
        /// A view over Employees: the filter set in the constructor only hides rows and never
        /// removes items from the collection.
        /// </summary>
        public System.ComponentModel.ICollectionView FilteredEmployees { get; }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set
            {
                // Refresh runs the filter again over every employee with the new text.
                if (SetProperty(ref _searchText, value))
                    FilteredEmployees?.Refresh();
            }
        }

        public ObservableCollection<EmployeeItemViewModel> Employees { get; } = new();

        public EmployeeItemViewModel? SelectedEmployee
        {
            get => _selectedEmployee;
            set
            {
                // Choosing the same item again returns here, so no redundant settings read is
                // fired.
                if (ReferenceEquals(_selectedEmployee, value))
                    return;

                if (_selectedEmployee != null)
                {
                    _selectedEmployee.IsSelected = false;
                    // The handler is detached from the old item before it is attached to the new
                    // one, so exactly one employee is observed and IsActive changes on other rows
                    // are ignored.
                    _selectedEmployee.PropertyChanged -= OnSelectedEmployeePropertyChanged;
                }

                _selectedEmployee = value;

                if (value != null)
                {
                    value.IsSelected = true;
                    value.PropertyChanged += OnSelectedEmployeePropertyChanged;
                }

                OnPropertyChanged(nameof(SelectedEmployee));
                NotifySelectionStateChanged();

                // Not awaited; the result arrives later and is dropped if the selection has moved
                // on by then.
                FireSettingsForSelectionAsync();
            }
        }

        private void OnSelectedEmployeePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only IsActive changes what the right pane shows. Deactivating the selected employee
            // flips ShowOptions, and firing again bumps the version so any read still pending for
            // that employee is discarded.
            if (e.PropertyName != nameof(EmployeeItemViewModel.IsActive))
                return;
            NotifySelectionStateChanged();
            FireSettingsForSelectionAsync();
        }

        /// <summary>True while an employee is selected.</summary>
        public bool HasSelection => _selectedEmployee != null;

        /// <summary>
        /// The right pane should show the tabbed settings. Only an *active*
        /// employee has settings worth configuring - selecting an inactive one
        /// shows a restore prompt instead.
        /// </summary>
        public bool ShowOptions => _selectedEmployee?.IsActive == true;

        /// <summary>True when the selected item is a deactivated employee.</summary>
        public bool IsSelectedInactive => _selectedEmployee != null && !_selectedEmployee.IsActive;

        /// <summary>
        /// The selected employee's id while that employee is active; null otherwise.
        /// </summary>
        public int? OptionsUserId =>
            _selectedEmployee is { IsActive: true } sel ? sel.UserId : null;

        /// <summary>
        /// These four properties are computed from _selectedEmployee and have no backing fields, so
        /// all four must be raised whenever the selection or its IsActive changes.
        /// </summary>
        private void NotifySelectionStateChanged()
        {
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(ShowOptions));
            OnPropertyChanged(nameof(IsSelectedInactive));
            OnPropertyChanged(nameof(OptionsUserId));
        }

        public UserPermissionsTabViewModel()
        {
            ChangeAdminPasswordCommand = new RelayCommand(_ => ChangeAdminPassword());
            ChangeEmployeePasswordCommand = new RelayCommand(p => ChangeEmployeePassword(p as EmployeeItemViewModel));
            AddEmployeeCommand = new RelayCommand(async _ => await AddEmployeeAsync());
            // Falls back to SelectedEmployee when the command parameter is not an employee item.
            DeleteEmployeeCommand = new RelayCommand(async p => await DeleteEmployeeAsync(p as EmployeeItemViewModel ?? SelectedEmployee));
            SelectEmployeeCommand = new RelayCommand(p =>
            {
                if (p is EmployeeItemViewModel emp)
                    SelectedEmployee = emp;
            });

            // GetDefaultView returns the view tied to Employees, so later adds and removes appear
            // in it without creating a new view.
            FilteredEmployees = System.Windows.Data.CollectionViewSource.GetDefaultView(Employees);
            FilteredEmployees.Filter = obj =>
            {
                // A blank or whitespace-only search shows every employee; otherwise only Username
                // is matched.
                if (string.IsNullOrWhiteSpace(_searchText)) return true;
                if (obj is not EmployeeItemViewModel emp) return false;
                return SmartSearch.MatchesText(SmartSearch.Parse(_searchText), emp.Username);
            };

            // Started without awaiting, so the constructor returns before any data is read.
            LoadDataAsync();
        }

        private async Task LoadDataAsync()
        {
            _isLoading = true;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var userService = scope.ServiceProvider.GetRequiredService<IUserService>();

                var settings = await userService.GetSettingsAsync();
                if (settings != null)
                {
                    // Goes through the setter, which only stores the value while _isLoading is
                    // true.
                    IsLoginEnabled = settings.IsLoginEnabled;
                    // ?? instead of assigning null to a non-nullable property.
                    AdminPassword = settings.AdminPassword ?? string.Empty;
                }

                var allUsers = await userService.GetAllEmployeesAsync();
                // Cleared first so a repeated load replaces the list instead of duplicating it.
                Employees.Clear();
                foreach (var u in allUsers)
                    Employees.Add(new EmployeeItemViewModel(u));

                foreach (var emp in Employees)
                {
                    // Asked once per employee, one after another, to prefill CanBeDeleted.
                    // DeleteEmployeeAsync asks again before it deletes, because this cached answer
                    // can go stale.
                    var (canDelete, _) = await userService.CanDeleteEmployeeAsync(emp.UserId);
                    emp.CanBeDeleted = canDelete;
                }
            }
            finally
            {
                // Reset in finally so a failed read cannot leave the login setter stuck in its
                // store-only branch.
                _isLoading = false;
            }

            // OnShown may have run before the employee list was read - so
            // re-run the selection it tried then, now that the list is populated.
            if (_shown)
                EnsureSelection();
        }

        /// <summary>
        /// Called when the settings window shows this tab. Re-raises the
        /// selected employee's settings, or picks an initial selection when
        /// none exists yet.
        /// </summary>
        public void OnShown()
        {
            _shown = true;
            if (_selectedEmployee != null)
            {
                // An existing selection is broadcast again rather than replaced, so the settings
                // tabs show this employee once more.
                FireSettingsForSelectionAsync();
                return;
            }
            EnsureSelection();
        }

        /// <summary>
        /// With nothing selected, selects the first active employee, otherwise
        /// the first employee in the list.
        /// </summary>
        private void EnsureSelection()
        {
            // Does nothing while a selection exists or the list is still empty; LoadDataAsync
            // calls back here once the list is filled.
            if (_selectedEmployee != null || Employees.Count == 0)
                return;

            // Example: with employees [inactive A, active B], B is chosen. With only inactive
            // employees, the first row is chosen and the pane shows the restore prompt.
            SelectedEmployee = Employees.FirstOrDefault(e => e.IsActive) ?? Employees[0];
        }

        /// <summary>
        /// Raises EmployeeSelectionChanged for the selected active employee,
        /// carrying that employee's stored settings. The read runs on the
        /// thread pool in its own service scope.
        /// </summary>
        private async Task FireSettingsForSelectionAsync()
        {
            // Every selection change bumps _fireVersion, so a read still in
            // flight for an earlier selection is dropped.
            int version = ++_fireVersion;
            // The version is bumped before this check, so moving to no employee or to an inactive
            // one also voids any read still in flight.
            var emp = _selectedEmployee;
            if (emp == null || !emp.IsActive) return;
            // The id is copied before the await, so the event carries the employee this read was
            // for.
            int userId = emp.UserId;

            // Any exception from the read or from the event's handlers is caught and shown to the
            // admin while that selection is still current; that selection raises no event.
            try
            {
                // Task.Run moves the read off the UI thread. The await resumes on the captured UI
                // context, where _fireVersion is compared and the event is raised.
                var settings = await Task.Run(async () =>
                {
                    using var scope = App.ServiceProvider.CreateScope();
                    var svc = scope.ServiceProvider.GetRequiredService<IEmployeeSettingsService>();
                    return await svc.GetUserSettingsAsync(userId);
                });

                // A newer selection already fired; don't let this stale result
                // overwrite the tabs back to the previous employee.
                if (version != _fireVersion) return;

                SettingsEvents.RaiseEmployeeSelectionChanged(userId, settings, useCustomSettings: true);
            }
            catch (Exception ex)
            {
                if (version == _fireVersion)
                    DialogHelper.SafeShow($"تَعَذَّر تَحميل إعدادات المُوَظَّف.\n\n{ex.Message}",
                        "خَطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task SaveLoginEnabledAsync()
        {
            using var scope = App.ServiceProvider.CreateScope();
            var userService = scope.ServiceProvider.GetRequiredService<IUserService>();
            // Saves whatever IsLoginEnabled holds at the moment of the call.
            await userService.SaveLoginEnabledAsync(IsLoginEnabled);
            // Refresh the header bar so the Login button (موظف) or Logout button
            // appears/disappears immediately - no need to wait for the next nav.
            if (System.Windows.Application.Current.MainWindow is MainWindow mainWindow)
                await mainWindow.HeaderBar.ViewModel.UpdateUserInfoAsync();
        }

        private async Task AddEmployeeAsync()
        {
            using var scope = App.ServiceProvider.CreateScope();
            var userService = scope.ServiceProvider.GetRequiredService<IUserService>();
            // The service creates the employee record; the new item is marked deletable without
            // asking CanDeleteEmployeeAsync.
            var emp = new EmployeeItemViewModel(await userService.AddEmployeeAsync()) { CanBeDeleted = true };
            Employees.Add(emp);
            // Selecting through the property also broadcasts the new employee's settings to the
            // other tabs.
            SelectedEmployee = emp;
            // Tell other views the employee list changed.
            SettingsEvents.RaiseUsersChanged();
        }

        private async void ChangeAdminPassword()
        {
            // The current password is passed to the dialog only when one exists; otherwise the
            // parameterless constructor is used.
            var req = string.IsNullOrEmpty(AdminPassword) ? new ChangeAdminPasswordWindow() : new ChangeAdminPasswordWindow(AdminPassword);

            if (ModalOverlayHelper.ShowDialogWithBlur(req) == true && !string.IsNullOrEmpty(req.NewPassword))
            {
                // The in-memory value and the button label update before the save is awaited.
                AdminPassword = req.NewPassword;

                using var scope = App.ServiceProvider.CreateScope();
                var userService = scope.ServiceProvider.GetRequiredService<IUserService>();
                await userService.SaveAdminPasswordAsync(AdminPassword);
            }
        }

        private async Task DeleteEmployeeAsync(EmployeeItemViewModel? emp)
        {
            if (emp == null) return;

            // The logged-in account cannot delete itself; this check runs before any service call.
            if (App.CurrentUser != null && App.CurrentUser.Id == emp.UserId)
            {
                DialogHelper.ShowWarning($"لا يُمكِن حَذف الحِساب المُسَجَّل دُخولُه حالياً (\"{emp.Username}\").\nسَجِّل خُروج أَوَّلاً ثُمَّ احذِف الحِساب مِن مُستَخدِم آخَر.", "حَذف غَير مَسموح");
                return;
            }

            using var scope = App.ServiceProvider.CreateScope();
            var userService = scope.ServiceProvider.GetRequiredService<IUserService>();

            // Checked again at delete time. On refusal the cached CanBeDeleted is set to false and
            // the service's reason is shown.
            var (canDelete, failReason) = await userService.CanDeleteEmployeeAsync(emp.UserId);
            if (!canDelete)
            {
                emp.CanBeDeleted = false;
                DialogHelper.ShowWarning($"لا يُمكِن حَذف \"{emp.Username}\":\n\n{failReason}", "حَذف غَير مُمكِن");
                return;
            }

            // Nothing is deleted unless the admin confirms.
            if (!DialogHelper.ConfirmDestructive(
                    $"هَل أَنتَ مُتأَكِّد مِن حَذف المُوَظَّف \"{emp.Username}\"؟\n\nسَيَتِم حَذف صَلاحياتُه وإعداداتُه أَيضاً.", "تأكيد الحَذف", "حذف الموظف"))
                return;

            var (success, deleteMessage) = await userService.DeleteEmployeeAsync(emp.UserId);
            if (success)
            {
                // Clear the selection if the deleted employee is the one shown,
                // so the preview can't still carry their settings and tab set.
                if (ReferenceEquals(SelectedEmployee, emp))
                    SelectedEmployee = null;
                // The selection was cleared while the item was still in the list, which lets the
                // setter detach its handler and bump the fire version first; EnsureSelection then
                // picks another employee.
                Employees.Remove(emp);
                SettingsEvents.RaiseUsersChanged();
                if (_shown)
                    EnsureSelection();
            }
            else
            {
                // Show the service's reason when it gives one.
                DialogHelper.SafeShow(
                    string.IsNullOrEmpty(deleteMessage) ? "فَشل الحَذف. حاوِل مَرَّة أُخرى." : deleteMessage,
                    "خَطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void ChangeEmployeePassword(EmployeeItemViewModel? emp)
        {
            // A null parameter falls back to the selected employee; with neither, nothing happens.
            if (emp == null) emp = SelectedEmployee;
            if (emp == null) return;

            // Tells the dialog whether the employee already has a password.
            bool hasExisting = !string.IsNullOrEmpty(emp.Password);
            var req = new ChangeEmployeePasswordWindow(emp.Username, hasExisting);

            if (ModalOverlayHelper.ShowDialogWithBlur(req) == true && !string.IsNullOrEmpty(req.NewPassword))
            {
                // The item is updated before the save is awaited.
                emp.Password = req.NewPassword;

                using var scope = App.ServiceProvider.CreateScope();
                var userService = scope.ServiceProvider.GetRequiredService<IUserService>();
                await userService.SaveEmployeePasswordAsync(emp.UserId, emp.Password);
            }
        }

        public ICommand ChangeAdminPasswordCommand { get; }
        public ICommand ChangeEmployeePasswordCommand { get; }
        public ICommand AddEmployeeCommand { get; }
        public ICommand DeleteEmployeeCommand { get; }
        public ICommand SelectEmployeeCommand { get; }
    }
}
