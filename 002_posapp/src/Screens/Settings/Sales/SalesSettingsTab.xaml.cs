/*
 * Keeps the sales screen options in bindable properties and saves the whole Sales section of
 * AppSettings whenever the user changes one. On construction it starts loading system defaults.
 * Any settings carried by an EmployeeSelectionChanged broadcast replace those defaults, and the
 * broadcast's user id becomes the save target. Every load runs with _isLoading set, so the setters
 * assign and notify without saving, and _selectionVersion lets a late defaults load see that a
 * selection arrived first. Automatic printing is stored as two flags, AutoPrintAfterPayment and
 * IsThermalSelected, from which three mutually exclusive button states are derived.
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

namespace pos_app.Screens.Settings.Sales
{
    public partial class SalesSettingsTab : UserControl
    {
        public SalesSettingsTab()
        {
            InitializeComponent();
            DataContext = new SalesSettingsTabViewModel();
        }
    }

    public class SalesSettingsTabViewModel : BaseViewModel
    {
        private bool _isLoading;
        /// <summary>
        /// Null targets the system defaults; otherwise it is the user id from the latest selection
        /// (-1 for the owner), and AutoSave writes to that row.
        /// </summary>
        private int? _currentUserId; // إضافة متغير لتخزين الموظف الحالي

        // خيارات الشاشة
        private bool _showCardsButton;
        private bool _allowPriceEdit;
        private bool _allowNegativeStock;
        private bool _autoPrintAfterPayment;
        private bool _isA4Selected;
        private bool _isThermalSelected;
        private bool _oilChangeFeatureEnabled;
        private bool _useLargestPackaging;

        // أزرار شريط العمليات
        private bool _enableDiscount;
        private bool _enableSplitPayment;

        // إصدار اختيار الموظف — يكتشف مكالمة LoadDefaultsAsync المتأخرة بعد رد خدمة النظام
        private int _selectionVersion;
        private bool _showShortagesButton;
        private bool _showAddProductButton;
        private bool _showEditProductPen;

        public SalesSettingsTabViewModel()
        {
            // "Largest" selects the largest packaging; any other parameter, null included, selects
            // the smallest. The setter saves unless a load is running.
            SetPackagingCommand = new RelayCommand(p => { UseLargestPackaging = p as string == "Largest"; });
            SetAutoPrintCommand = new RelayCommand(p => SetAutoPrint(p as string));
            // Subscribing before the defaults load starts means a selection arriving during that
            // load bumps _selectionVersion and wins over the defaults.
            SettingsEvents.EmployeeSelectionChanged += OnEmployeeSelectionChanged;
            _ = LoadDefaultsAsync();
        }

        // الطباعة التلقائية ثلاثة خيارات متنافية يعبّر عنها ثلاثة أزرار: إيقاف، حراري، A4.
        public System.Windows.Input.ICommand SetPackagingCommand { get; }
        public System.Windows.Input.ICommand SetAutoPrintCommand { get; }
        /// <summary>
        /// Inverse of UseLargestPackaging, notified from that property's setter.
        /// </summary>
        public bool IsSmallestPackaging => !_useLargestPackaging;

        /// <summary>«إيقاف الطباعة» — مفعَّل حين لا تلقائية.</summary>
        public bool IsAutoPrintOff => !_autoPrintAfterPayment;
        /// <summary>«حراري» — مفعَّل حين التلقائية والحراري.</summary>
        public bool IsAutoPrintThermal => _autoPrintAfterPayment && _isThermalSelected;
        /// <summary>«A4» — مفعَّل حين التلقائية وليس الحراري.</summary>
        public bool IsAutoPrintA4 => _autoPrintAfterPayment && !_isThermalSelected;

        /// <summary>
        /// All three button states derive from the same two flags, so a change to either flag must
        /// refresh all three.
        /// </summary>
        private void NotifyAutoPrint()
        {
            OnPropertyChanged(nameof(IsAutoPrintOff));
            OnPropertyChanged(nameof(IsAutoPrintThermal));
            OnPropertyChanged(nameof(IsAutoPrintA4));
        }

        /// <summary>
        /// Turns one button press into one change and one save. Unknown modes are ignored. Turning
        /// printing off keeps the printer choice: from Thermal, mode "None" gives auto false and
        /// thermal true, so the section still saves AutoPrintType "Thermal".
        /// </summary>
        private void SetAutoPrint(string mode)
        {
            if (mode != "None" && mode != "Thermal" && mode != "A4") return;
            var auto = mode != "None";
            var thermal = auto && mode == "Thermal" || !auto && _isThermalSelected;
            // Pressing the button that is already active changes nothing and saves nothing.
            if (auto == _autoPrintAfterPayment && thermal == _isThermalSelected) return;
            var wasLoading = _isLoading;
            // While _isLoading is set, the three setters below neither save individually nor clear
            // each other, so the single AutoSave afterwards writes only the final state.
            _isLoading = true;
            try
            {
                AutoPrintAfterPayment = auto;
                IsThermalSelected = thermal;
                IsA4Selected = !thermal;
            }
            finally
            {
                // Restores the previous flag rather than false, so a call made during a load stays
                // part of the load and does not save.
                _isLoading = wasLoading;
            }
            if (!wasLoading) AutoSave();
        }

        private bool _isEditable = true;
        private bool _showStockQuantity = true;
        private bool _enableTypedQuantity = true;
        /// <summary>
        /// These options have no properties here. They only carry loaded values through to
        /// AutoSave, so rebuilding the Sales section does not reset them to these initial values.
        /// The same holds for _enableDiscount and _enableSplitPayment.
        /// </summary>
        private bool _enableSounds = true;
        private bool _showInvoiceQueue = true;
        private bool _showQuickMenuButton = true;
        private bool _showCreditButton = true;
        private bool _showServicesButton = true;

        // خصائص العرض
        public bool IsEditable
        {
            get => _isEditable;
            // Editability is set only by selections and loads, and it never triggers a save.
            set => SetProperty(ref _isEditable, value);
        }
        public bool ShowShortagesButton
        {
            get => _showShortagesButton;
            set
            {
                // SetProperty returns true only when the value changed, so re-assigning the same
                // value, or assigning during a load, saves nothing. The setters below follow the
                // same rule.
                if (SetProperty(ref _showShortagesButton, value))
                    if (!_isLoading) AutoSave();
            }
        }
        public bool ShowAddProductButton
        {
            get => _showAddProductButton;
            set
            {
                if (SetProperty(ref _showAddProductButton, value))
                    if (!_isLoading) AutoSave();
            }
        }
        public bool ShowEditProductPen
        {
            get => _showEditProductPen;
            set
            {
                if (SetProperty(ref _showEditProductPen, value))
                    if (!_isLoading) AutoSave();
            }
        }

        public bool ShowCardsButton
        {
            get => _showCardsButton;
            set
            {
                if (SetProperty(ref _showCardsButton, value))
                    if (!_isLoading) AutoSave();
            }
        }
        public bool ShowStockQuantity
        {
            get => _showStockQuantity;
            set
            {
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
        public bool AllowNegativeStock
        {
            get => _allowNegativeStock;
            set
            {
                if (SetProperty(ref _allowNegativeStock, value))
                    if (!_isLoading) AutoSave();
            }
        }
        public bool AutoPrintAfterPayment
        {
            get => _autoPrintAfterPayment;
            set
            {
                // Returns early when the value is unchanged, so the derived button states are
                // notified only on a real change.
                if (!SetProperty(ref _autoPrintAfterPayment, value)) return;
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
                // Outside loads, choosing A4 clears the thermal backing field directly; this
                // avoids re-entering the thermal setter and a second save. During loads the
                // callers set both flags themselves.
                if (!_isLoading)
                {
                    if (value) { _isThermalSelected = false; OnPropertyChanged(nameof(IsThermalSelected)); }
                    AutoSave();
                }
                // Runs during loads too, so the three buttons follow the loaded values.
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
                    // Mirror of the A4 setter: choosing thermal clears A4 through its field, then
                    // saves once.
                    if (value) { _isA4Selected = false; OnPropertyChanged(nameof(IsA4Selected)); }
                    AutoSave();
                }
                NotifyAutoPrint();
            }
        }
        public bool IsOilChangeFeatureEnabled
        {
            get => _oilChangeFeatureEnabled;
            set
            {
                if (SetProperty(ref _oilChangeFeatureEnabled, value))
                    if (!_isLoading) AutoSave();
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
        /// Handles a broadcast carrying an employee's, the owner's or the defaults' settings.
        /// Bumping _selectionVersion makes any defaults load still in flight discard its result.
        /// </summary>
        private void OnEmployeeSelectionChanged(object sender, EmployeeSelectionChangedEventArgs e)
        {
            _selectionVersion++;
            // Stops the setters called by LoadFromSettings from saving the loaded values back.
            _isLoading = true;
            _currentUserId = e.UserId;
            IsEditable = e.UserId == null || e.UseCustomSettings; // الحقول تكون قابلة للتعديل إذا كانت الإعدادات مخصصة
            LoadFromSettings(e.Settings);
            _isLoading = false;
        }

        private async Task LoadDefaultsAsync()
        {
            // Captured before the await so a selection made during the load can be detected
            // afterwards.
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
                // Defaults have no user id, so later saves go to the defaults row and to the local
                // settings as well.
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
        /// Assigns through the public setters so that bindings are notified; callers must set
        /// _isLoading first, or every assignment would save. A missing OilChangeFeatureEnabled or
        /// UseLargestPackaging value loads as false.
        /// </summary>
        private void LoadFromSettings(AppSettings settings)
        {
            ShowCardsButton = settings.Sales.ShowCardsButton;
            ShowShortagesButton = settings.Sales.ShowShortagesButton;
            ShowAddProductButton = settings.Sales.ShowAddProductButton;
            ShowEditProductPen = settings.Sales.ShowEditProductPen;
            ShowStockQuantity = settings.Sales.ShowStockQuantity;
            AllowPriceEdit = settings.Sales.AllowPriceEdit;
            AllowNegativeStock = settings.Sales.AllowNegativeStock;
            AutoPrintAfterPayment = settings.Sales.AutoPrintAfterPayment;
            // تحميل خيار الطباعة
            if (settings.Sales.AutoPrintType == "Thermal")
            {
                // This branch runs only for "Thermal"; any other AutoPrintType, null included,
                // loads as A4. Both flags are set explicitly because the setters do not clear each
                // other during loads.
                IsThermalSelected = true;
                IsA4Selected = false;
            }
            else
            {
                IsA4Selected = true;
                IsThermalSelected = false;
            }
            IsOilChangeFeatureEnabled = settings.Sales.OilChangeFeatureEnabled ?? false;
            UseLargestPackaging = settings.Sales.UseLargestPackaging ?? false;
            EnableTypedQuantity = settings.Sales.EnableTypedQuantity;
            // Options without properties are copied straight into their fields, which needs no
            // notification.
            _enableSounds = settings.Sales.EnableSounds;
            _showInvoiceQueue = settings.Sales.ShowInvoiceQueue;
            _showQuickMenuButton = settings.Sales.ShowQuickMenuButton;
            _showCreditButton = settings.Sales.ShowCreditButton;
            _showServicesButton = settings.Sales.ShowServicesButton;
            _enableDiscount = settings.Sales.EnableDiscount;
            _enableSplitPayment = settings.Sales.EnableSplitPayment;
        }

        /// <summary>
        /// Fire-and-forget save of the full Sales section from the current values. Any failure is
        /// swallowed, so the screen keeps the new value even when it was not stored.
        /// </summary>
        private async void AutoSave()
        {
            // Captured before the await, so a selection arriving mid-save cannot redirect the
            // write to another user.
            var userId = _currentUserId; // حفظ الموظف الحالي في متغير محلي
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var employeeSettings = scope.ServiceProvider.GetRequiredService<Shared.Services.IEmployeeSettingsService>();
                // Builds a complete SalesSettings object. AutoPrintType is "Thermal" when the
                // thermal flag is set and "A4" otherwise, whether or not automatic printing is on.
                var sales = new SalesSettings
                {
                    AutoPrintAfterPayment = AutoPrintAfterPayment,
                    AutoPrintType = IsThermalSelected ? "Thermal" : "A4",
                    EnableSounds = _enableSounds,
                    AllowNegativeStock = AllowNegativeStock,
                    ShowCardsButton = ShowCardsButton,
                    ShowShortagesButton = ShowShortagesButton,
                    ShowAddProductButton = ShowAddProductButton,
                    ShowEditProductPen = ShowEditProductPen,
                    ShowInvoiceQueue = _showInvoiceQueue,
                    ShowQuickMenuButton = _showQuickMenuButton,
                    AllowPriceEdit = AllowPriceEdit,
                    ShowStockQuantity = ShowStockQuantity,
                    ShowCreditButton = _showCreditButton,
                    ShowServicesButton = _showServicesButton,
                    EnableDiscount = _enableDiscount,
                    EnableSplitPayment = _enableSplitPayment,
                    OilChangeFeatureEnabled = IsOilChangeFeatureEnabled,
                    UseLargestPackaging = UseLargestPackaging,
                    EnableTypedQuantity = EnableTypedQuantity,
                };
                // يُبقي ترتيب القائمة السريعة المحفوظ كما هو عند استبدال قسم المبيعات
                Action<AppSettings> applySales = s =>
                {
                    // The two sort values are read from the stored section before it is replaced,
                    // because this tab does not track them.
                    sales.QuickMenuCategoriesAutoSort = s.Sales.QuickMenuCategoriesAutoSort;
                    sales.QuickMenuProductsAutoSort = s.Sales.QuickMenuProductsAutoSort;
                    s.Sales = sales;
                };
                await employeeSettings.UpdateSettingsSectionAsync(userId, applySales);
                // Only a defaults save (null id) also updates the local settings through
                // SettingsService; employee and owner saves write only their own row.
                if (userId == null)
                {
                    SettingsService.UpdateSetting(applySales);
                }
            }
            catch (Exception) { }
        }
    }
}
