/*
 * Hosts the per-screen option editors behind a row of section chips, shared by the screen-options
 * tab and the employees tab. The control's two dependency properties feed its view model through
 * Apply. OwnerUserId names whose settings are being edited. SidebarFirst chooses whether the
 * sidebar chip leads or trails and which section opens first. The view model shows one editor at a
 * time and hides them all until an employee-selection event has reported settings for the same
 * owner.
 */
using pos_app.Screens.Settings.Invoices;
using pos_app.Screens.Settings.Inventory;
using pos_app.Screens.Settings.Purchases;
using pos_app.Screens.Settings.Returns;
using pos_app.Screens.Settings.Sales;
using pos_app.Screens.Settings.Sidebar;
using pos_app.Screens.Settings.Treasury;
using pos_app.Shared.Events;
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Settings.ScreenOptions
{
    /// <summary>
    /// لوحة الخيارات المشتركة (تنقّل + محررات): تُستخدم في تبويبة "خيارات الشاشات" وداخل
    /// تبويبة الموظفين. تُربط ownerUserId/sidebarFirst من الخارج، وتفتح المحرر المناسب
    /// حسب الموضع (مبيع ↔ الشريط) للموظف المحدد/النظام.
    /// </summary>
    public partial class ScreenOptionsPanel : UserControl
    {
        /// <summary>
        /// Changing either property runs Apply again, so the view model always mirrors the current
        /// pair.
        /// </summary>
        public static readonly DependencyProperty OwnerUserIdProperty =
            DependencyProperty.Register(nameof(OwnerUserId), typeof(int?), typeof(ScreenOptionsPanel),
                new PropertyMetadata(null, (d, _) => ((ScreenOptionsPanel)d).Apply()));

        public static readonly DependencyProperty SidebarFirstProperty =
            DependencyProperty.Register(nameof(SidebarFirst), typeof(bool), typeof(ScreenOptionsPanel),
                new PropertyMetadata(false, (d, _) => ((ScreenOptionsPanel)d).Apply()));

        public ScreenOptionsPanelViewModel ViewModel { get; }

        public ScreenOptionsPanel()
        {
            InitializeComponent();
            ViewModel = new ScreenOptionsPanelViewModel();
            Root.DataContext = ViewModel;
            // Pushes the default values once, since property callbacks fire only on change.
            Apply();
        }

        public int? OwnerUserId
        {
            get => (int?)GetValue(OwnerUserIdProperty);
            set => SetValue(OwnerUserIdProperty, value);
        }

        public bool SidebarFirst
        {
            get => (bool)GetValue(SidebarFirstProperty);
            set => SetValue(SidebarFirstProperty, value);
        }

        private void Apply()
        {
            // Apply can be reached from a property callback before the constructor has assigned
            // ViewModel; there is nothing to update then.
            if (ViewModel == null) return;
            ViewModel.SidebarFirst = SidebarFirst;
            // A null owner makes hasOwner false, which keeps IsReady false and every editor
            // hidden.
            ViewModel.SetOwner(OwnerUserId.HasValue, OwnerUserId);
        }
    }

    /// <summary>
    /// حالة لوحة الخيارات: قسم العرض الحالي + الموضع (السيلكت الملونة تعكس مكان القسم).
    /// </summary>
    public class ScreenOptionsPanelViewModel : pos_app.Shared.Base.BaseViewModel
    {
        public const string Sales = "Sales";
        public const string Returns = "Returns";
        public const string Purchases = "Purchases";
        public const string Inventory = "Inventory";
        public const string Invoices = "Invoices";
        public const string Treasury = "Treasury";
        public const string Sidebar = "Sidebar";

        /// <summary>
        /// The panel opens on Sales until SidebarFirst or a chip click changes the section.
        /// </summary>
        private string _section = Sales;
        /// <summary>
        /// Set on the first chip click; after that, SidebarFirst no longer moves the section.
        /// </summary>
        private bool _sectionChosen;
        private bool _sidebarFirst;
        private bool _hasOwner;
        private int? _ownerUserId;
        private bool _hasLoaded;
        private int? _loadedUserId;

        public ScreenOptionsPanelViewModel()
        {
            ShowCommand = new pos_app.Shared.Base.RelayCommand(p =>
            {
                // Non-string parameters are ignored; a string that matches no constant hides every
                // editor, since all the Is flags become false.
                if (p is not string section) return;
                _sectionChosen = true;
                Section = section;
            });
            pos_app.Shared.Events.SettingsEvents.EmployeeSelectionChanged += OnSelectionChanged;
        }

        public System.Windows.Input.ICommand ShowCommand { get; }

        public string Section
        {
            get => _section;
            private set
            {
                // Each Is flag is computed from _section, so all of them are raised on any change
                // to keep exactly one editor visible.
                if (!SetProperty(ref _section, value)) return;
                OnPropertyChanged(nameof(IsSales));
                OnPropertyChanged(nameof(IsReturns));
                OnPropertyChanged(nameof(IsPurchases));
                OnPropertyChanged(nameof(IsInventory));
                OnPropertyChanged(nameof(IsInvoices));
                OnPropertyChanged(nameof(IsTreasury));
                OnPropertyChanged(nameof(IsSidebar));
            }
        }

        public bool IsSales => _section == Sales;
        public bool IsReturns => _section == Returns;
        public bool IsPurchases => _section == Purchases;
        public bool IsInventory => _section == Inventory;
        public bool IsInvoices => _section == Invoices;
        public bool IsTreasury => _section == Treasury;
        public bool IsSidebar => _section == Sidebar;

        public bool SidebarFirst
        {
            get => _sidebarFirst;
            set
            {
                if (!SetProperty(ref _sidebarFirst, value)) return;
                OnPropertyChanged(nameof(SidebarLast));
                // Example: with no chip clicked yet, setting SidebarFirst to true opens Sidebar,
                // and setting it back opens Sales.
                if (!_sectionChosen)
                    Section = value ? Sidebar : Sales;
            }
        }

        public bool SidebarLast => !_sidebarFirst;

        public void SetOwner(bool hasOwner, int? userId)
        {
            _hasOwner = hasOwner;
            _ownerUserId = userId;
            OnPropertyChanged(nameof(IsReady));
        }

        /// <summary>
        /// المحررات جاهزة فقط بعد تحميل إعدادات المالك الحالي (الموظف/النظام).
        /// </summary>
        public bool IsReady => _hasOwner && _hasLoaded && _loadedUserId == _ownerUserId;

        /// <summary>
        /// Records whose settings were last broadcast; once any event arrives, _hasLoaded stays
        /// true. Example: with owner -1, an event for user 5 leaves IsReady false, and a later
        /// event for -1 makes it true.
        /// </summary>
        private void OnSelectionChanged(object? sender, EmployeeSelectionChangedEventArgs e)
        {
            _hasLoaded = true;
            _loadedUserId = e.UserId;
            OnPropertyChanged(nameof(IsReady));
        }
    }
}
