/*
 * Holds the purchases setting that chooses between the largest packaging and the smallest unit,
 * for the store or for the employee chosen elsewhere, and saves each user change at once. The view
 * model starts by loading the system defaults and then follows the static EmployeeSelectionChanged
 * event. A version counter stops slow default loading from overwriting a newer selection. An
 * _isLoading flag keeps values that come from loading or selection from being saved back.
 */
using System;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Base;
using pos_app.Shared.Services;

namespace pos_app.Screens.Settings.Purchases
{
    public partial class PurchasesSettingsTab : UserControl
    {
        public PurchasesSettingsTab()
        {
            InitializeComponent();
            DataContext = new PurchasesSettingsTabViewModel();
        }
    }

    public class PurchasesSettingsTabViewModel : BaseViewModel
    {
        /// <summary>
        /// Set while values come from defaults or a selection, so the setters skip AutoSave.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Null means the store-wide settings are being edited, not an employee's.
        /// </summary>
        private int? _currentUserId;
        /// <summary>
        /// Bumped on every employee selection so a pending LoadDefaultsAsync can tell it is stale.
        /// </summary>
        private int _selectionVersion;
        private bool _isEditable = true;
        private bool _useLargestPackaging = true;

        public System.Windows.Input.ICommand SetPackagingCommand { get; }

        public bool IsEditable
        {
            get => _isEditable;
            set => SetProperty(ref _isEditable, value);
        }

        public bool UseLargestPackaging
        {
            get => _useLargestPackaging;
            set
            {
                // SetProperty returns false for an unchanged value, so re-setting the same choice
                // neither notifies nor saves.
                if (!SetProperty(ref _useLargestPackaging, value)) return;
                OnPropertyChanged(nameof(IsSmallestPackaging));
                if (!_isLoading) AutoSave();
            }
        }

        public bool IsSmallestPackaging => !_useLargestPackaging;

        public PurchasesSettingsTabViewModel()
        {
            // Only the parameter "Largest" gives true, and any other value, including null, gives
            // smallest.
            SetPackagingCommand = new RelayCommand(p =>
                UseLargestPackaging = p as string == "Largest");
            pos_app.Shared.Events.SettingsEvents.EmployeeSelectionChanged += OnEmployeeSelectionChanged;
            _ = LoadDefaultsAsync();
        }

        private void OnEmployeeSelectionChanged(object? sender, pos_app.Shared.Events.EmployeeSelectionChangedEventArgs e)
        {
            _selectionVersion++;
            _isLoading = true;
            try
            {
                _currentUserId = e.UserId;
                // Store-wide editing is always allowed, while an employee's value can be edited
                // only when that employee uses custom settings.
                IsEditable = !e.UserId.HasValue || e.UseCustomSettings;
                UseLargestPackaging = e.Settings.Purchases.UsesLargestPackaging();
            }
            finally { _isLoading = false; }
        }

        private async System.Threading.Tasks.Task LoadDefaultsAsync()
        {
            // Captured before the await, because a selection that arrives while loading has newer
            // values that the defaults must not replace.
            int version = _selectionVersion;
            Models.AppSettings settings;
            try
            {
                settings = await SystemDefaultsLoader.LoadAsync();
            }
            catch
            {
                // If loading fails, the current values stay as they are.
                return;
            }

            if (version != _selectionVersion)
                return;

            _isLoading = true;
            try
            {
                _currentUserId = null;
                IsEditable = true;
                UseLargestPackaging = settings.Purchases.UsesLargestPackaging();
            }
            catch
            {
            }
            finally { _isLoading = false; }
        }

        private async void AutoSave()
        {
            // Both values are copied before the await, so later changes cannot alter what this
            // save writes.
            var userId = _currentUserId;
            bool largest = UseLargestPackaging;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var employeeSettings = scope.ServiceProvider
                    .GetRequiredService<IEmployeeSettingsService>();
                await employeeSettings.UpdateSettingsSectionAsync(userId,
                    s => s.Purchases.UseLargestPackaging = largest);

                // A store-wide change is also written through SettingsService, while an employee's
                // change only updates that employee's section.
                if (!userId.HasValue)
                {
                    SettingsService.UpdateSetting(s =>
                        s.Purchases.UseLargestPackaging = largest);
                }
            }
            catch (Exception)
            {
                // Saving is best-effort; the value still applies for this session.
            }
        }
    }
}
