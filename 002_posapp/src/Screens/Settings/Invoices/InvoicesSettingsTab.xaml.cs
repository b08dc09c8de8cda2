/*
 * Builds the invoice-screen settings tab. The view model mirrors the Invoices section of settings,
 * either for the owner defaults (no user id) or for an employee chosen elsewhere and announced
 * through SettingsEvents. The owner defaults load at construction, and each employee selection
 * reloads the fields under _isLoading so the setters do not save. Any later user change calls
 * AutoSave, which rebuilds the full section from the current fields. The transfers tab is stored
 * as two flags in _storedTransfers through TransfersTabRule, and its shown state is refined by an
 * async branch probe. The counters _selectionVersion and _transfersProbe discard the results of
 * async loads that a newer action has superseded.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Events;
using pos_app.Shared.Services;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;

namespace pos_app.Screens.Settings.Invoices
{
    /// <summary>
    /// تبويب إعدادات شاشة الفواتير
    /// </summary>
    public partial class InvoicesSettingsTab : UserControl
    {
        public InvoicesSettingsTab()
        {
            InitializeComponent();
            // Each control instance gets its own view model, which subscribes to the settings
            // event in its constructor.
            DataContext = new InvoicesSettingsTabViewModel();
        }
    }

    /// <summary>
    /// ViewModel لتبويب إعدادات شاشة الفواتير
    /// </summary>
    public class InvoicesSettingsTabViewModel : BaseViewModel
    {
        /// <summary>
        /// While true, the property setters skip AutoSave. It is set by the load paths, the probe
        /// and SetDefaultPrint.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Null means the system or owner settings. It is passed as is to the employee settings
        /// service on save.
        /// </summary>
        private int? _currentUserId;
        /// <summary>
        /// Bumped on each employee selection. LoadDefaultsAsync compares it after its await and
        /// drops its result if a selection came in meanwhile.
        /// </summary>
        private int _selectionVersion;
        /// <summary>
        /// Bumped by each probe start and by each user toggle of ShowTransfersTab, so a probe
        /// result applies only if nothing changed since that probe began.
        /// </summary>
        private int _transfersProbe;
        #region Properties

        private bool _isEditable = true;
        public bool IsEditable
        {
            get => _isEditable;
            set => SetProperty(ref _isEditable, value);
        }

        private bool _showSalesTab = true;
        public bool ShowSalesTab
        {
            get => _showSalesTab;
            set
            {
                // Saves only when SetProperty reports a change and no load is running. The other
                // tab flags follow the same pattern.
                if (SetProperty(ref _showSalesTab, value) && !_isLoading)
                {
                    AutoSave();
                }
            }
        }

        private bool _showPurchasesTab = true;
        public bool ShowPurchasesTab
        {
            get => _showPurchasesTab;
            set
            {
                if (SetProperty(ref _showPurchasesTab, value) && !_isLoading)
                {
                    AutoSave();
                }
            }
        }

        private bool _showDebtsTab = true;
        public bool ShowDebtsTab
        {
            get => _showDebtsTab;
            set
            {
                if (SetProperty(ref _showDebtsTab, value) && !_isLoading)
                {
                    AutoSave();
                }
            }
        }

        private bool _showSoldProductsTab = true;
        public bool ShowSoldProductsTab
        {
            get => _showSoldProductsTab;
            set
            {
                if (SetProperty(ref _showSoldProductsTab, value) && !_isLoading)
                {
                    AutoSave();
                }
            }
        }

        private bool _showTransfersTab;
        /// <summary>
        /// Only its ShowTransfersTab and HideTransfersTab fields are used. TransfersTabRule.Choose
        /// writes them on user toggles, and every save copies them back out.
        /// </summary>
        private readonly InvoicesSettings _storedTransfers = new InvoicesSettings();
        public bool ShowTransfersTab
        {
            get => _showTransfersTab;
            set
            {
                // A user toggle bumps _transfersProbe so a probe still running cannot overwrite
                // the choice, then records it in the stored flags and saves.
                if (!SetProperty(ref _showTransfersTab, value) || _isLoading) return;
                _transfersProbe++;
                TransfersTabRule.Choose(_storedTransfers, value);   // إعدادان منفصلان (موظّف/الكل)
                AutoSave();
            }
        }

        // "استخدام هذه الإعدادات للجميع" يجب ألّا يُطفئ تبويب
        // التحويلات لمحل ليس به فروع. نسبر الفروع ثم نختار ما يخزّنه النظام كـ
        // «إخفاء مُقصود». لا نملك عندئذٍ «إظهار مُقصود» مرئياً في هذه الشاشة.
        private async System.Threading.Tasks.Task ShowEffectiveTransfersTabAsync()
        {
            // The branch query runs on the thread pool in its own DI scope. Any exception abandons
            // the update and keeps the value LoadFromSettings set.
            var probe = ++_transfersProbe;
            bool hasBranches;
            try
            {
                hasBranches = await System.Threading.Tasks.Task.Run(async () =>
                {
                    using var scope = App.ServiceProvider.CreateScope();
                    return await scope.ServiceProvider.GetRequiredService<IBranchService>()
                        .ShopUsesTransfersAsync();
                });
            }
            catch { return; }
            if (probe != _transfersProbe) return;

            // Restores the earlier _isLoading value, not false, so a probe that finishes during a
            // load does not end save suppression early. Under _isLoading the ShowTransfersTab
            // setter changes neither the stored flags nor the counter, and does not save.
            var wasLoading = _isLoading;
            _isLoading = true;
            try { ShowTransfersTab = TransfersTabRule.Visible(_storedTransfers, hasBranches); }
            finally { _isLoading = wasLoading; }
        }

        private bool _enableDefaultPrintType;
        public bool EnableDefaultPrintType
        {
            get => _enableDefaultPrintType;
            set
            {
                if (!SetProperty(ref _enableDefaultPrintType, value)) return;
                // Notifies the three derived print states even during loading, because they depend
                // on this flag.
                NotifyDefaultPrint();
                if (!_isLoading) AutoSave();
            }
        }

        private bool _isA4Selected = true;
        public bool IsA4Selected
        {
            get => _isA4Selected;
            set
            {
                if (!SetProperty(ref _isA4Selected, value)) return;
                if (!_isLoading)
                {
                    // Mutual exclusion applies only to user changes. Writing the other backing
                    // field directly avoids re-entering its setter and a second save.
                    if (value) { _isThermalSelected = false; OnPropertyChanged(nameof(IsThermalSelected)); }
                    AutoSave();
                }
                NotifyDefaultPrint();
            }
        }

        private bool _isThermalSelected;
        public bool IsThermalSelected
        {
            get => _isThermalSelected;
            set
            {
                if (!SetProperty(ref _isThermalSelected, value)) return;
                if (!_isLoading)
                {
                    if (value) { _isA4Selected = false; OnPropertyChanged(nameof(IsA4Selected)); }
                    AutoSave();
                }
                NotifyDefaultPrint();
            }
        }

        // ثلاث خانات لزرّ واحد:
        //   إلغاء ≡ إغلاق • اختيار الطابعة ⇒ حرارية • اختيار A4 ⇒ A4.
        // لا شيء مُفعَّل افتراضياً — طباعة الفواتير خيار لكل محل لا يحتاجه الكثير.
        public bool IsDefaultPrintOff => !EnableDefaultPrintType;
        /// <summary>
        /// Only EnableDefaultPrintType and IsThermalSelected are read, so A4 means enabled and not
        /// thermal.
        /// </summary>
        public bool IsDefaultPrintThermal => EnableDefaultPrintType && IsThermalSelected;
        public bool IsDefaultPrintA4 => EnableDefaultPrintType && !IsThermalSelected;
        public System.Windows.Input.ICommand SetDefaultPrintCommand { get; }

        private void NotifyDefaultPrint()
        {
            OnPropertyChanged(nameof(IsDefaultPrintOff));
            OnPropertyChanged(nameof(IsDefaultPrintThermal));
            OnPropertyChanged(nameof(IsDefaultPrintA4));
        }

        private void SetDefaultPrint(string? mode)
        {
            // Accepts only these three modes and ignores any other parameter. "None" keeps the
            // current thermal choice, so enabling again later restores it.
            if (mode != "None" && mode != "Thermal" && mode != "A4") return;
            var enable = mode != "None";
            var thermal = enable ? mode == "Thermal" : IsThermalSelected;
            if (enable == _enableDefaultPrintType && thermal == _isThermalSelected) return;

            var wasLoading = _isLoading;
            // The three setters run under _isLoading, which suppresses their saves and their
            // mutual-exclusion branches. IsA4Selected is therefore set explicitly, and a single
            // AutoSave follows. For example, "Thermal" while off and on A4 gives enable true and
            // thermal true, then IsA4Selected false, then one save.
            _isLoading = true;
            try
            {
                EnableDefaultPrintType = enable;
                IsThermalSelected = thermal;
                IsA4Selected = !thermal;
            }
            finally { _isLoading = wasLoading; }
            // Skipped when the caller was already loading, so a load never triggers a save.
            if (!wasLoading) AutoSave();
        }

        #endregion

        public InvoicesSettingsTabViewModel()
        {
            SetDefaultPrintCommand = new RelayCommand(p => SetDefaultPrint(p as string));
            // Each employee selection reloads the fields from the settings the event carries.
            SettingsEvents.EmployeeSelectionChanged += OnEmployeeSelectionChanged;
            // Not awaited. The version check inside drops the result if a selection arrives first.
            _ = LoadDefaultsAsync();   // افتراضيات المالك كاملة غير مختصرة (Core)
        }

        private void OnEmployeeSelectionChanged(object? sender, EmployeeSelectionChangedEventArgs e)
        {
            _selectionVersion++;
            _isLoading = true;
            _currentUserId = e.UserId;
            // Editable for the owner, or for an employee who has custom settings.
            IsEditable = !e.UserId.HasValue || e.UseCustomSettings;
            LoadFromSettings(e.Settings);
            _isLoading = false;
        }

        private async Task LoadDefaultsAsync()
        {
            var version = _selectionVersion;
            AppSettings settings;
            try { settings = await SystemDefaultsLoader.LoadAsync(); }
            catch { return; }                      // وضع الفرع بلا سياق/مزامنة

            // The value was captured before the await, so a selection made during the read wins
            // over the defaults.
            if (version != _selectionVersion) return;   // موظّف اختير بين القراءتين
            _isLoading = true;
            try
            {
                _currentUserId = null;
                IsEditable = true;
                LoadFromSettings(settings);
            }
            catch { }
            finally { _isLoading = false; }
        }

        private void LoadFromSettings(AppSettings settings)
        {
            // These setters run while _isLoading is true, so none of them save.
            ShowSalesTab = settings.Invoices.ShowSalesTab;
            ShowPurchasesTab = settings.Invoices.ShowPurchasesTab;
            ShowDebtsTab = settings.Invoices.ShowDebtsTab;
            ShowSoldProductsTab = settings.Invoices.ShowSoldProductsTab;
            // The stored flags are copied first. ShowTransfersTab is then computed as if there
            // were no branches, and the probe below refines it once it knows.
            _storedTransfers.ShowTransfersTab = settings.Invoices.ShowTransfersTab;
            _storedTransfers.HideTransfersTab = settings.Invoices.HideTransfersTab;
            ShowTransfersTab = TransfersTabRule.Visible(settings.Invoices, false);
            _ = ShowEffectiveTransfersTabAsync();
            EnableDefaultPrintType = settings.Invoices.EnableDefaultPrintType;

            // تحديد نوع الطباعة الافتراضي (A4 مفعل إذا كان DefaultPrintType = "A4")
            IsA4Selected = settings.Invoices.DefaultPrintType == "A4";
            IsThermalSelected = settings.Invoices.DefaultPrintType == "Thermal";
            
            // تحميل إعدادات الأعمدة المرئية
            _showPrintColumn = settings.Invoices.ShowPrintColumn;
            _showSummaryBar = settings.Invoices.ShowSummaryBar;
            _showPaymentMethodFilter = settings.Invoices.ShowPaymentMethodFilter;
            _showPhoneColumn = settings.Invoices.ShowPhoneColumn;
            _showProductCountColumn = settings.Invoices.ShowProductCountColumn;
        }

        private bool _showPrintColumn = true;
        private bool _showSummaryBar = true;
        private bool _showPaymentMethodFilter = true;
        private bool _showPhoneColumn = true;
        private bool _showProductCountColumn = true;

        /// <summary>
        /// Called from setters without being awaited. userId is captured first so a selection
        /// change during the save cannot redirect it, and any exception is swallowed.
        /// </summary>
        private async void AutoSave()
        {
            // حفظ تلقائي عند كل تغيير
            var userId = _currentUserId;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var employeeSettingsService = scope.ServiceProvider.GetRequiredService<IEmployeeSettingsService>();

                var invoices = new InvoicesSettings
                {
                    ShowSalesTab = ShowSalesTab,
                    ShowPurchasesTab = ShowPurchasesTab,
                    ShowDebtsTab = ShowDebtsTab,
                    ShowSoldProductsTab = ShowSoldProductsTab,
                    ShowTransfersTab = _storedTransfers.ShowTransfersTab,
                    HideTransfersTab = _storedTransfers.HideTransfersTab,
                    ShowPrintColumn = _showPrintColumn,
                    ShowSummaryBar = _showSummaryBar,
                    ShowPaymentMethodFilter = _showPaymentMethodFilter,
                    ShowPhoneColumn = _showPhoneColumn,
                    ShowProductCountColumn = _showProductCountColumn,
                    EnableDefaultPrintType = EnableDefaultPrintType,
                    DefaultPrintType = IsThermalSelected ? "Thermal" : "A4"
                };

                // Writes the section for userId, where null means the system settings. System
                // changes are also mirrored into SettingsService.
                await employeeSettingsService.UpdateSettingsSectionAsync(userId, settings =>
                {
                    settings.Invoices = invoices;
                });

                // مزامنة مع SettingsService فقط عند تغيير إعدادات النظام
                if (!userId.HasValue)
                {
                    SettingsService.UpdateSetting(settings => settings.Invoices = invoices);
                }
            }
            catch (Exception)
            {
                // Silent fail for auto-save
            }
        }
    }
}
