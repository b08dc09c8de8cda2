/*
 * Applies the same pattern as the sales tab to the Returns section of AppSettings. Options load
 * from system defaults at construction and from EmployeeSelectionChanged broadcasts afterwards.
 * Each change the user makes saves the whole Returns section for the selected user id. _isLoading
 * keeps loads from saving, _selectionVersion lets a late defaults load give way to a selection,
 * and the two auto-print flags drive three mutually exclusive buttons. The stored Returns section
 * is replaced outright, and no values are carried over from it.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Base;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Models;

namespace pos_app.Screens.Settings.Returns
{
    public partial class ReturnsSettingsTab : UserControl
    {
        public ReturnsSettingsTab()
        {
            InitializeComponent();
            DataContext = new ReturnsSettingsTabViewModel();
        }
    }

    public class ReturnsSettingsTabViewModel : BaseViewModel
    {
        private bool _isLoading;
        /// <summary>
        /// Null saves to the system defaults and to the local settings; any other id, -1 included,
        /// saves to that row only.
        /// </summary>
        private int? _currentUserId;

        // خيارات الشاشة
        private bool _allowPriceEdit;
        private bool _autoPrintAfterReturn;
        private bool _isA4Selected;
        private bool _isThermalSelected;
        private bool _useLargestPackaging;

        // أزرار شريط العمليات
        private bool _enableDiscount;
        private bool _enableSplitPayment;

        // إصدار اختيار الموظف — يكتشف مكالمة LoadDefaultsAsync المتأخرة بعد رد خدمة النظام
        private int _selectionVersion;

        public ReturnsSettingsTabViewModel()
        {
            // "Largest" gives the largest packaging; anything else, null included, gives the
            // smallest.
            SetPackagingCommand = new RelayCommand(p => { UseLargestPackaging = p as string == "Largest"; });
            SetAutoPrintCommand = new RelayCommand(p => SetAutoPrint(p as string));
            // Subscribed before the defaults load starts, so a selection made during that load
            // wins.
            SettingsEvents.EmployeeSelectionChanged += OnEmployeeSelectionChanged;
            _ = LoadDefaultsAsync();
        }

        // الطباعة التلقائية ثلاثة خيارات متنافية يعبّر عنها ثلاثة أزرار: إيقاف، حراري، A4.
        public System.Windows.Input.ICommand SetPackagingCommand { get; }
        public System.Windows.Input.ICommand SetAutoPrintCommand { get; }
        public bool IsSmallestPackaging => !_useLargestPackaging;

        public bool IsAutoPrintOff => !_autoPrintAfterReturn;
        public bool IsAutoPrintThermal => _autoPrintAfterReturn && _isThermalSelected;
        public bool IsAutoPrintA4 => _autoPrintAfterReturn && !_isThermalSelected;

        /// <summary>
        /// All three button states depend on both flags, so every change refreshes all three.
        /// </summary>
        private void NotifyAutoPrint()
        {
            OnPropertyChanged(nameof(IsAutoPrintOff));
            OnPropertyChanged(nameof(IsAutoPrintThermal));
            OnPropertyChanged(nameof(IsAutoPrintA4));
        }

        /// <summary>
        /// Turns one button press into one save. Unknown modes are ignored. Turning printing off
        /// keeps the printer choice: with A4 active, "None" gives auto false and thermal false, so
        /// "A4" stays stored.
        /// </summary>
        private void SetAutoPrint(string mode)
        {
            if (mode != "None" && mode != "Thermal" && mode != "A4") return;
            var auto = mode != "None";
            var thermal = auto && mode == "Thermal" || !auto && _isThermalSelected;
            // Pressing the button that is already active is a no-op.
            if (auto == _autoPrintAfterReturn && thermal == _isThermalSelected) return;
            var wasLoading = _isLoading;
            // Suppresses per-setter saves and the setters' mutual clearing while the three flags
            // are set; one AutoSave follows.
            _isLoading = true;
            try
            {
                AutoPrintAfterReturn = auto;
                IsThermalSelected = thermal;
                IsA4Selected = !thermal;
            }
            finally
            {
                // Restores the outer state, so a call made during a load does not save.
                _isLoading = wasLoading;
            }
            if (!wasLoading) AutoSave();
        }

        private bool _isEditable = true;
        private bool _showStockQuantity = true;
        private bool _enableTypedQuantity = true;
        /// <summary>
        /// These options have no properties here; they carry loaded values through to AutoSave so
        /// saving does not reset them. The same holds for _enableDiscount and _enableSplitPayment.
        /// </summary>
        private bool _showQuickMenuButton = true;
        private bool _enableSounds = true;
        private bool _showCreditButton = true;
        private bool _showServicesButton = true;

        // خصائص العرض
        public bool IsEditable
        {
            get => _isEditable;
            // Editability changes never save.
            set => SetProperty(ref _isEditable, value);
        }
        public bool ShowStockQuantity
        {
            get => _showStockQuantity;
            set
            {
                // Saves only on a real change made outside a load; the setters below share this
                // rule.
                if (SetProperty(ref _showStockQuantity, value))
                    if (!_isLoading) AutoSave();
            }
        }
        public bool AllowPriceEdit
        {
            get => _allowPriceEdit;
            set
            {
                if (SetProperty(ref _allowPriceEdit, value))
                    if (!_isLoading) AutoSave();
            }
        }
        public bool AutoPrintAfterReturn
        {
            get => _autoPrintAfterReturn;
            set
            {
                // Unchanged values return before the derived button states are notified.
                if (!SetProperty(ref _autoPrintAfterReturn, value)) return;
                NotifyAutoPrint();
                if (!_isLoading) AutoSave();
            }
        }
        public bool IsA4Selected
        {
            get => _isA4Selected;
            set
            {
                if (!SetProperty(ref _isA4Selected, value)) return;
                // Outside loads, choosing A4 clears thermal through its field, which avoids
                // re-entering the other setter and causes only one save. During loads the callers
                // set both flags.
                if (!_isLoading)
                {
                    if (value) { _isThermalSelected = false; OnPropertyChanged(nameof(IsThermalSelected)); }
                    AutoSave();
                }
                NotifyAutoPrint();
            }
        }
        public bool IsThermalSelected
        {
            get => _isThermalSelected;
            set
            {
                if (!SetProperty(ref _isThermalSelected, value)) return;
                if (!_isLoading)
                {
                    // Same for thermal: choosing it clears A4 through the field, then saves once.
                    if (value) { _isA4Selected = false; OnPropertyChanged(nameof(IsA4Selected)); }
                    AutoSave();
                }
                NotifyAutoPrint();
            }
        }
        public bool UseLargestPackaging
        {
            get => _useLargestPackaging;
            set
            {
                if (!SetProperty(ref _useLargestPackaging, value)) return;
                OnPropertyChanged(nameof(IsSmallestPackaging));
                if (!_isLoading) AutoSave();
            }
        }
        public bool EnableTypedQuantity
        {
            get => _enableTypedQuantity;
            set
            {
                if (SetProperty(ref _enableTypedQuantity, value))
                    if (!_isLoading) AutoSave();
            }
        }

        /// <summary>
        /// Bumping the version makes a defaults load still awaiting its result discard it. The
        /// fields are editable for the defaults or for custom settings.
        /// </summary>
        private void OnEmployeeSelectionChanged(object sender, EmployeeSelectionChangedEventArgs e)
        {
            _selectionVersion++;
            // Keeps LoadFromSettings from saving the broadcast values back.
            _isLoading = true;
            _currentUserId = e.UserId;
            IsEditable = e.UserId == null || e.UseCustomSettings; // الحقول تكون قابلة للتعديل إذا كانت الإعدادات مخصصة
            LoadFromSettings(e.Settings);
            _isLoading = false;
        }

        private async Task LoadDefaultsAsync()
        {
            // Captured before the await so a selection made meanwhile is detected afterwards.
            var selectionVersion = _selectionVersion;
            AppSettings settings;
            try
            {
                settings = await SystemDefaultsLoader.LoadAsync();
            }
            catch
            {
                // تبقى القيم المعروضة كما هي عند تعذّر التحميل
                return;
            }

            if (selectionVersion != _selectionVersion) return; // اختير أحد الموظفين في الأثناء
            _isLoading = true;
            try
            {
                // Defaults have no user id, so later saves also reach the local settings.
                _currentUserId = null;
                IsEditable = true;
                LoadFromSettings(settings);
            }
            catch
            {
                // تعذر تحميل الإعدادات الافتراضية - تبقى القيم الافتراضية
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// Must run with _isLoading set, or each assignment would save; it assigns through the
        /// setters so that bindings are notified. A missing UseLargestPackaging value loads as
        /// false.
        /// </summary>
        private void LoadFromSettings(AppSettings settings)
        {
            ShowStockQuantity = settings.Returns.ShowStockQuantity;
            AllowPriceEdit = settings.Returns.AllowPriceEdit;
            AutoPrintAfterReturn = settings.Returns.AutoPrintAfterReturn;
            UseLargestPackaging = settings.Returns.UseLargestPackaging ?? false;
            EnableTypedQuantity = settings.Returns.EnableTypedQuantity;
            _showQuickMenuButton = settings.Returns.ShowQuickMenuButton;
            _enableSounds = settings.Returns.EnableSounds;
            _showCreditButton = settings.Returns.ShowCreditButton;
            _showServicesButton = settings.Returns.ShowServicesButton;
            _enableDiscount = settings.Returns.EnableDiscount;
            _enableSplitPayment = settings.Returns.EnableSplitPayment;

            // تحميل خيار الطباعة
            if (settings.Returns.AutoPrintType == "Thermal")
            {
                // This branch runs only for "Thermal"; any other AutoPrintType, null included,
                // loads as A4. Both flags are set because the setters do not clear each other
                // during loads.
                IsThermalSelected = true;
                IsA4Selected = false;
            }
            else
            {
                IsA4Selected = true;
                IsThermalSelected = false;
            }
        }

        /// <summary>
        /// Fire-and-forget save with failures swallowed, so the value shown stays even when it was
        /// not stored. The user id is captured before the await, so a selection mid-save cannot
        /// redirect the write.
        /// </summary>
        private async void AutoSave()
        {
            var userId = _currentUserId;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var employeeSettings = scope.ServiceProvider.GetRequiredService<Shared.Services.IEmployeeSettingsService>();
                // AutoPrintType follows the thermal flag alone, whether or not automatic printing
                // is on.
                var returns = new ReturnsSettings
                {
                    ShowQuickMenuButton = _showQuickMenuButton,
                    EnableSounds = _enableSounds,
                    AutoPrintAfterReturn = AutoPrintAfterReturn,
                    AutoPrintType = IsThermalSelected ? "Thermal" : "A4",
                    AllowPriceEdit = AllowPriceEdit,
                    ShowStockQuantity = ShowStockQuantity,
                    ShowCreditButton = _showCreditButton,
                    ShowServicesButton = _showServicesButton,
                    EnableDiscount = _enableDiscount,
                    EnableSplitPayment = _enableSplitPayment,
                    UseLargestPackaging = UseLargestPackaging,
                    EnableTypedQuantity = EnableTypedQuantity,
                };
                // Replaces the whole stored Returns section with the new object.
                await employeeSettings.UpdateSettingsSectionAsync(userId, s => s.Returns = returns);
                // حفظ في الإعدادات المحلية أيضاً عند تعديل الإعدادات الافتراضية
                if (userId == null)
                {
                    SettingsService.UpdateSetting(s => s.Returns = returns);
                }
            }
            catch (Exception) { }
        }
    }
}
