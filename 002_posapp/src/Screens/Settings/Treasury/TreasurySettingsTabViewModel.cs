/*
 * Edits the six treasury display toggles, either for the employee most recently broadcast through
 * SettingsEvents or, before any broadcast, for the system defaults. Incoming values are applied
 * with _isLoading set, so each property setter stores them without saving. After loading ends,
 * every toggle change by an admin writes the whole TreasurySettings section back through
 * IEmployeeSettingsService. _currentUserId picks the target: null means the defaults, which are
 * also pushed into SettingsService. A version counter stops the defaults load from overwriting a
 * selection that arrived while it was running.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Services;
using pos_app.Shared.Events;

namespace pos_app.Screens.Settings.Treasury
{
    /// <summary>
    /// Subscribes to SettingsEvents.EmployeeSelectionChanged. Admin-only
    /// editing, cashier read-only, writes through IEmployeeSettingsService.
    /// Auto-saves on every toggle - no Save button.
    /// </summary>
    public class TreasurySettingsTabViewModel : BaseViewModel
    {
        /// <summary>
        /// While set, setters accept any value, including for non-admins, and never call AutoSave.
        /// </summary>
        private bool _isLoading;
        private bool _isEditable = true;
        /// <summary>
        /// Null targets the system defaults; otherwise it is the employee whose settings are shown.
        /// </summary>
        private int? _currentUserId;
        private bool _isAdmin;
        /// <summary>
        /// Bumped by each selection event; LoadDefaultsAsync compares it across its await.
        /// </summary>
        private int _selectionVersion;

        // 6 toggles from TreasurySettings.
        private bool _requireAdminPassword;
        private bool _showExpectedAmount;
        private bool _showDifference;
        private bool _showSessionSummary;
        private bool _showEditSessionButton;
        private bool _showSessionHistory;

        public System.Windows.Input.ICommand EnableAllCommand { get; }
        public System.Windows.Input.ICommand DisableAllCommand { get; }

        /// <summary>
        /// Set all 6 toggles at once. _isLoading guard means intermediate setter
        /// calls don't trigger separate saves; we fire one consolidated save
        /// at the end via AutoSave.
        /// </summary>
        private void SetAllToggles(bool v)
        {
            // The same rule as each toggle's setter: only an admin writes (the setters below run
            // with _isLoading on, which skips their own check).
            if (!_isAdmin) return;
            _isLoading = true;
            RequireAdminPassword = v;
            ShowExpectedAmount = v;
            ShowDifference = v;
            ShowSessionSummary = v;
            ShowEditSessionButton = v;
            ShowSessionHistory = v;
            _isLoading = false;
            // Saves once, even when no toggle actually changed.
            AutoSave();
        }

        public TreasurySettingsTabViewModel()
        {
            // With no current user, the viewer is treated as admin.
            _isAdmin = App.CurrentUser == null || App.CurrentUser.Role == "Admin";

            EnableAllCommand = new RelayCommand(_ => SetAllToggles(true));
            DisableAllCommand = new RelayCommand(_ => SetAllToggles(false));

            // Subscribed before the defaults start loading, so a selection raised meanwhile is
            // caught and takes precedence over the defaults.
            SettingsEvents.EmployeeSelectionChanged += OnEmployeeSelectionChanged;

            _ = LoadDefaultsAsync();
        }

        public bool IsEditable
        {
            get => _isEditable;
            set => SetProperty(ref _isEditable, value);
        }

        public bool IsAdmin
        {
            get => _isAdmin;
            set => SetProperty(ref _isAdmin, value);
        }

        public bool RequireAdminPassword
        {
            get => _requireAdminPassword;
            set
            {
                if (!_isAdmin && !_isLoading) return; // Cashier can't write directly
                // SetProperty returns true only on a real change, so setting the same value again
                // does not save.
                if (SetProperty(ref _requireAdminPassword, value) && !_isLoading)
                    AutoSave();
            }
        }

        public bool ShowExpectedAmount
        {
            get => _showExpectedAmount;
            set
            {
                if (!_isAdmin && !_isLoading) return;
                if (SetProperty(ref _showExpectedAmount, value) && !_isLoading)
                    AutoSave();
            }
        }

        public bool ShowDifference
        {
            get => _showDifference;
            set
            {
                if (!_isAdmin && !_isLoading) return;
                if (SetProperty(ref _showDifference, value) && !_isLoading)
                    AutoSave();
            }
        }

        public bool ShowSessionSummary
        {
            get => _showSessionSummary;
            set
            {
                if (!_isAdmin && !_isLoading) return;
                if (SetProperty(ref _showSessionSummary, value) && !_isLoading)
                    AutoSave();
            }
        }

        public bool ShowEditSessionButton
        {
            get => _showEditSessionButton;
            set
            {
                if (!_isAdmin && !_isLoading) return;
                if (SetProperty(ref _showEditSessionButton, value) && !_isLoading)
                    AutoSave();
            }
        }

        public bool ShowSessionHistory
        {
            get => _showSessionHistory;
            set
            {
                if (!_isAdmin && !_isLoading) return;
                if (SetProperty(ref _showSessionHistory, value) && !_isLoading)
                    AutoSave();
            }
        }

        private void OnEmployeeSelectionChanged(object? sender, EmployeeSelectionChangedEventArgs e)
        {
            // The bump makes any defaults load still pending discard its result; the broadcast
            // settings are applied synchronously below.
            _selectionVersion++;
            _isLoading = true;

            _currentUserId = e.UserId;
            // Editable for the defaults or for an employee flagged to use custom settings;
            // otherwise the values are shown with IsEditable false.
            IsEditable = !e.UserId.HasValue || e.UseCustomSettings;

            LoadFromSettings(e.Settings);
            _isLoading = false;
        }

        private async Task LoadDefaultsAsync()
        {
            // Example: version 0 is captured, a selection raises the counter to 1 during the
            // await, so 0 != 1 and the defaults are dropped.
            int version = _selectionVersion;
            AppSettings fresh;
            try
            {
                fresh = await SystemDefaultsLoader.LoadAsync();
            }
            catch
            {
                // A failed load leaves the toggles at their current values.
                return;
            }

            if (version != _selectionVersion)
                return;

            _isLoading = true;
            try
            {
                // Points the target back at the defaults, so later toggle changes save there.
                _currentUserId = null;
                IsEditable = true;
                LoadFromSettings(fresh);
            }
            catch
            {
            }
            finally
            {
                _isLoading = false;
            }
        }

        private void LoadFromSettings(AppSettings settings)
        {
            RequireAdminPassword = settings.Treasury.RequireAdminPassword;
            ShowExpectedAmount = settings.Treasury.ShowExpectedAmount;
            ShowDifference = settings.Treasury.ShowDifference;
            ShowSessionSummary = settings.Treasury.ShowSessionSummary;
            ShowEditSessionButton = settings.Treasury.ShowEditSessionButton;
            ShowSessionHistory = settings.Treasury.ShowSessionHistory;
        }

        private async void AutoSave()
        {
            // Copied at the start so the check after the await uses the same target as the save,
            // even if a selection arrives meanwhile.
            var userId = _currentUserId;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var empSettingsSvc = scope.ServiceProvider.GetRequiredService<IEmployeeSettingsService>();

                // Rebuilt from all six properties, so each save writes every toggle, not only the
                // one that changed.
                var treasury = new TreasurySettings
                {
                    RequireAdminPassword = RequireAdminPassword,
                    ShowExpectedAmount = ShowExpectedAmount,
                    ShowDifference = ShowDifference,
                    ShowSessionSummary = ShowSessionSummary,
                    ShowEditSessionButton = ShowEditSessionButton,
                    ShowSessionHistory = ShowSessionHistory
                };

                await empSettingsSvc.UpdateSettingsSectionAsync(userId, s => s.Treasury = treasury);

                // Only a save to the defaults is mirrored into SettingsService; per-employee saves
                // go through the employee settings service alone.
                if (!userId.HasValue)
                    SettingsService.UpdateSetting(s => s.Treasury = treasury);
            }
            catch (System.Exception)
            {
            }
        }
    }
}
