/*
 * Backs the inventory settings tab. It holds header-button toggles and default packaging units for
 * the product, transfer and damaged dialogs and for tables, plus a shop-wide block shown only for
 * the admin/default selection. On construction the view model subscribes to employee-selection
 * events and starts loading system defaults without waiting. A version counter makes a defaults
 * load that finishes late yield to any newer employee selection. Both load paths go through
 * LoadFromSettings with _isLoading raised, so the setters refresh bindings without writing back.
 * Real user edits call Save.
 */
using pos_app.Screens.Settings.Components;
using pos_app.Screens.Inventory.Dialogs;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Models;
using pos_app.Shared.Events;
using pos_app.Shared.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Windows.Controls;

namespace pos_app.Screens.Settings.Inventory
{
    public partial class InventorySettingsTab : UserControl
    {
        public InventorySettingsTab()
        {
            InitializeComponent();
            // Each tab instance creates its own view model, and with it its own event subscription
            // and defaults load.
            DataContext = new InventorySettingsTabViewModel();
        }
    }

    public class InventorySettingsTabViewModel : BaseViewModel
    {
        /// <summary>
        /// While true, every setter skips Save so loaded values aren't written back. It is raised
        /// only inside the try/finally blocks of the two load paths.
        /// </summary>
        private bool _isLoading = false;

        // ? userId of the selected employee (null → admin/default → IsEditable=true always)
        private int? _currentUserId;

        // ? Version counter — incremented on every employee change.
        // Async callbacks capture the version at start; if it changed, they discard results.
        private int _selectionVersion;

        public InventorySettingsTabViewModel()
        {
            // The segmented control passes a string parameter. "Largest" selects largest
            // packaging; any other string, a non-string or null selects smallest.
            SetProductPackagingCommand = new RelayCommand(p => ProductUseLargest = p as string == "Largest");
            SetTransferPackagingCommand = new RelayCommand(p => TransferUseLargest = p as string == "Largest");
            SetDamagedPackagingCommand = new RelayCommand(p => DamagedUseLargest = p as string == "Largest");
            SetTablesPackagingCommand = new RelayCommand(p => TablesUseLargest = p as string == "Largest");

            // subscribe to employee change so packaging and button settings
            // update when you switch employees
            SettingsEvents.EmployeeSelectionChanged += OnEmployeeSelectionChanged;

            // Fire-and-forget, so the constructor returns before defaults arrive. If an employee
            // selection lands first, the version check makes this load discard its result.
            _ = LoadDefaultsAsync();
        }

        /// <summary>
        /// Shop-wide defaults, filled by LoadFromSettings only while IsShopVisible is true.
        /// </summary>
        public InventorySettingsDialogViewModel Shop { get; } = new InventorySettingsDialogViewModel(false);

        #region Commands

        public System.Windows.Input.ICommand SetProductPackagingCommand { get; }
        public System.Windows.Input.ICommand SetTransferPackagingCommand { get; }
        public System.Windows.Input.ICommand SetDamagedPackagingCommand { get; }
        public System.Windows.Input.ICommand SetTablesPackagingCommand { get; }
        #endregion

        // ?? editable →
        private bool _isEditable = true;

        /// <summary>
        /// Whether the employee's settings are editable.
        /// False (read-only) when editing another (non-admin) employee.
        /// </summary>
        public bool IsEditable
        {
            get => _isEditable;
            set => SetProperty(ref _isEditable, value);
        }
        // ?? editable end ??

        // ?? shop block visibility ??
        private bool _isShopVisible;

        /// <summary>
        /// Shop settings block visible only for admin/default (no employee or userId == -1).
        /// Hidden for specific employees.
        /// </summary>
        public bool IsShopVisible
        {
            get => _isShopVisible;
            private set => SetProperty(ref _isShopVisible, value);
        }
        // ?? shop visibility end ??

        private bool _showAddProductButton = true;
        /// <summary>Show the add-product button in the shop page header.</summary>
        public bool ShowAddProductButton
        {
            get => _showAddProductButton;
            // SetProperty returns false for an unchanged value, so reassigning the same value
            // never saves. Combined with !_isLoading, only a real user change is persisted; the
            // other toggles follow the same rule.
            set { if (SetProperty(ref _showAddProductButton, value) && !_isLoading) Save(s => s.Inventory.ShowAddProductButton = value); }
        }

        private bool _showBulkEditProfitButton = true;
        /// <summary>Show the bulk edit profit button in the shop page header.</summary>
        public bool ShowBulkEditProfitButton
        {
            get => _showBulkEditProfitButton;
            set { if (SetProperty(ref _showBulkEditProfitButton, value) && !_isLoading) Save(s => s.Inventory.ShowBulkEditProfitButton = value); }
        }

        private bool _showAuditButton = true;
        /// <summary>Show the audit button in the shop page header.</summary>
        public bool ShowAuditButton
        {
            get => _showAuditButton;
            set { if (SetProperty(ref _showAuditButton, value) && !_isLoading) Save(s => s.Inventory.ShowAuditButton = value); }
        }

        private bool _showLowStockButton = true;
        /// <summary>Show the low stock button in the shop page header.</summary>
        public bool ShowLowStockButton
        {
            get => _showLowStockButton;
            set { if (SetProperty(ref _showLowStockButton, value) && !_isLoading) Save(s => s.Inventory.ShowLowStockButton = value); }
        }

        private bool _showTransferButton = true;
        /// <summary>Show the transfer button in the shop page header.</summary>
        public bool ShowTransferButton
        {
            get => _showTransferButton;
            set { if (SetProperty(ref _showTransferButton, value) && !_isLoading) Save(s => s.Inventory.ShowTransferButton = value); }
        }

        private bool _showDamagedButton = true;
        /// <summary>Show the damaged button in the shop page header.</summary>
        public bool ShowDamagedButton
        {
            get => _showDamagedButton;
            set { if (SetProperty(ref _showDamagedButton, value) && !_isLoading) Save(s => s.Inventory.ShowDamagedButton = value); }
        }

        private bool _productUseLargest;
        /// <summary>Default packaging mode for the Product dialog.</summary>
        public bool ProductUseLargest
        {
            get => _productUseLargest;
            set
            {
                // The early return also skips the smallest-option notification, which can only
                // change when this value does.
                if (!SetProperty(ref _productUseLargest, value)) return;
                // IsProductSmallest is computed from the same field and has no setter of its own,
                // so its change must be raised here for the smallest-option binding to update.
                OnPropertyChanged(nameof(IsProductSmallest));
                if (!_isLoading) Save(s => s.Inventory.ProductDialogUseLargestPackaging = value);
            }
        }
        /// <summary>Inverse binding source for the segmented "صغيرة" option.</summary>
        public bool IsProductSmallest => !_productUseLargest;

        private bool _transferUseLargest;
        /// <summary>Default packaging mode for the Transfer dialog (stored as bool?).</summary>
        public bool TransferUseLargest
        {
            get => _transferUseLargest;
            set
            {
                if (!SetProperty(ref _transferUseLargest, value)) return;
                OnPropertyChanged(nameof(IsTransferSmallest));
                // The setting is nullable but this always writes a concrete true or false, never
                // null.
                if (!_isLoading) Save(s => s.Inventory.TransferUseLargestPackaging = value);
            }
        }
        /// <summary>Inverse binding source for the segmented "صغيرة" option.</summary>
        public bool IsTransferSmallest => !_transferUseLargest;

        private bool _damagedUseLargest;
        /// <summary>Default packaging mode for the Damaged dialog.</summary>
        public bool DamagedUseLargest
        {
            get => _damagedUseLargest;
            set
            {
                if (!SetProperty(ref _damagedUseLargest, value)) return;
                OnPropertyChanged(nameof(IsDamagedSmallest));
                if (!_isLoading) Save(s => s.Inventory.DamagedUseLargestPackaging = value);
            }
        }
        /// <summary>Inverse binding source for the segmented "صغيرة" option.</summary>
        public bool IsDamagedSmallest => !_damagedUseLargest;

        private bool _tablesUseLargest;
        /// <summary>Default packaging mode for quantities in tables.</summary>
        public bool TablesUseLargest
        {
            get => _tablesUseLargest;
            set
            {
                if (!SetProperty(ref _tablesUseLargest, value)) return;
                OnPropertyChanged(nameof(IsTablesSmallest));
                if (!_isLoading) Save(s => s.Inventory.QuantityByLargestPackaging = value);
            }
        }
        /// <summary>Inverse binding source for the segmented "صغيرة" option.</summary>
        public bool IsTablesSmallest => !_tablesUseLargest;

        private void OnEmployeeSelectionChanged(object sender, EmployeeSelectionChangedEventArgs e)
        {
            // ? Increment version — all in-flight async callbacks will see a stale version and discard results
            _selectionVersion++;
            // Raised before any assignment so the setters run by LoadFromSettings refresh the UI
            // without saving the settings just received back to storage.
            _isLoading = true;
            try
            {
                // Assigned before LoadFromSettings because it decides IsShopVisible there and the
                // save target afterwards.
                _currentUserId = e.UserId;
                // Editable when no employee is chosen or the employee uses custom settings. For
                // example, UserId 5 with UseCustomSettings false gives read-only, while a null
                // UserId is always editable.
                IsEditable = !e.UserId.HasValue || e.UseCustomSettings;
                LoadFromSettings(e.Settings);
            }
            finally { _isLoading = false; }
        }

        /// <summary>
        /// Applies system defaults as the no-employee (admin/default) state, unless an employee
        /// selection arrived during the await.
        /// </summary>
        private async System.Threading.Tasks.Task LoadDefaultsAsync()
        {
            // ? Capture version BEFORE awaiting — if it changes during await, discard result
            int capturedVersion = _selectionVersion;
            AppSettings settings;
            try
            {
                settings = await SystemDefaultsLoader.LoadAsync();
            }
            catch
            {
                // A failed load leaves the initial values in place: all header buttons shown,
                // smallest packaging everywhere, and the shop block hidden.
                return;
            }

            // ? Version check — if user switched employee while we were waiting, discard
            if (capturedVersion != _selectionVersion) return;

            // Set to true for the same reason as in the selection handler: the applied defaults
            // must not be saved back.
            _isLoading = true;
            try
            {
                // Null marks the admin/default state, so LoadFromSettings shows the shop block and
                // later saves also reach the global settings.
                _currentUserId = null;
                IsEditable = true;
                LoadFromSettings(settings);
            }
            catch { }
            finally { _isLoading = false; }
        }

        /// <summary>
        /// Copies each inventory value through the public setters so that bindings are notified.
        /// Callers must hold _isLoading true, or each assignment that changes a value would be
        /// saved.
        /// </summary>
        private void LoadFromSettings(AppSettings settings)
        {
            var inventory = settings.Inventory;
            ShowAddProductButton = inventory.ShowAddProductButton;
            ShowBulkEditProfitButton = inventory.ShowBulkEditProfitButton;
            ShowAuditButton = inventory.ShowAuditButton;
            ShowLowStockButton = inventory.ShowLowStockButton;
            ShowTransferButton = inventory.ShowTransferButton;
            ShowDamagedButton = inventory.ShowDamagedButton;

            ProductUseLargest = inventory.ProductDialogUseLargestPackaging;
            // A null transfer setting reads as false, which means smallest packaging.
            TransferUseLargest = inventory.TransferUseLargestPackaging.GetValueOrDefault();
            DamagedUseLargest = inventory.DamagedUseLargestPackaging;
            TablesUseLargest = inventory.QuantityByLargestPackaging;

            // Shop block only for admin/default (-1 corner).
            IsShopVisible = !_currentUserId.HasValue || _currentUserId.Value == -1;
            // Skipped for employees, so the hidden shop block keeps whatever it last loaded.
            if (IsShopVisible) Shop.LoadFrom(inventory);
        }

        /// <summary>
        /// Applies a change to the selected employee's settings; when no employee
        /// is selected, it is also applied to the global settings.
        /// </summary>
        private async void Save(Action<AppSettings> change)
        {
            // Captured before the await, so the write goes to the target selected when the change
            // was made even if selection changes while the save runs.
            var userId = _currentUserId;
            try
            {
                // A new scope per save, so services resolved from it live only for this call and
                // are disposed after the await completes.
                using (var scope = App.ServiceProvider.CreateScope())
                {
                    var service = scope.ServiceProvider.GetRequiredService<IEmployeeSettingsService>();
                    await service.UpdateSettingsSectionAsync(userId, s => change(s));
                    // The change delegate may run against two targets, so it should only assign
                    // values.
                    if (!userId.HasValue)
                        SettingsService.UpdateSetting(s => change(s));
                }
            }
            catch (Exception ex)
            {
                // Failures are written only to debug output, so the UI keeps the new value without
                // any notice to the user.
                System.Diagnostics.Debug.WriteLine($"[InventorySettingsTab.Save] exception: {ex.Message}");
            }
        }
    }
}
