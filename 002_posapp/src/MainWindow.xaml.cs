/*
 * Keeps exactly one screen visible inside a fixed set of hosted screens and keeps that choice in
 * line with the permission flags on the sidebar's view model. Every navigation source (sidebar,
 * keyboard shortcuts, first-screen selection) goes through OnNavigationRequested, which checks the
 * flag, records ActiveScreen, collapses everything and then shows and loads the one screen.
 * Settings and user-change events reread the permissions and move away from a screen that is no
 * longer allowed. Separately, the window's size limits follow the work area of its nearest
 * monitor, the whole grid is scaled against a 1200-unit design width, and hidden screens are laid
 * out one per idle slot after the first render.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Services;
using pos_app.Shared.Services.Diagnostics;
using pos_app.Models;
using pos_app.Shared.Services.KeyboardShortcuts;
using pos_app.Shared.Behaviors;
using pos_app.Screens.Inventory.ViewModels;
using pos_app.Shared.Events;
using pos_app.Screens.Sales;
using pos_app.Screens.Returns;
using pos_app.Screens.Customers;
using pos_app.Screens.Invoices;

namespace pos_app
{
    public partial class MainWindow : Window
    {
        // الحدّ الأدنى المصمَّم — يمكن تخفيضه فقط إذا كانت منطقة العمل فعلاً أصغر.
        private const double BaseMinWidth = 800;
        /// <summary>
        /// Designed minimum height, treated like BaseMinWidth: it is lowered only when the work
        /// area is really smaller.
        /// </summary>
        private const double BaseMinHeight = 600;
        /// <summary>
        /// Floor for the effective minimum width. CalculateEffectiveMinimum goes below it only when
        /// the work area itself is narrower than this.
        /// </summary>
        private const double FallbackMinWidth = 640;
        /// <summary>
        /// Floor for the effective minimum height, used the same way as FallbackMinWidth.
        /// </summary>
        private const double FallbackMinHeight = 480;

        /// <summary>
        /// Flag for MonitorFromWindow that returns the monitor nearest to the window, so a window
        /// lying off every monitor still gets a handle rather than zero.
        /// </summary>
        private const uint MonitorDefaultToNearest = 2;

        /// <summary>
        /// Set only in InitializeKeyboardShortcuts. The handlers call it with ?. so they do nothing
        /// instead of throwing if it is still null.
        /// </summary>
        private IKeyboardShortcutsService? _keyboardShortcutsService;

        /// <summary>
        /// The order of steps matters. View models are assigned before the first navigation because
        /// navigation reads the screens' DataContext. The sidebar permissions are refreshed before
        /// NavigateToFirstAllowedScreen reads them. The shortcut service is set up after navigation
        /// so that it picks up the ActiveScreen that navigation just chose.
        /// </summary>
        public MainWindow()
        {
            // Runs before InitializeComponent, so the recorded startup point does not include XAML
            // inflation.
            StartupTimer.MarkWindowCreated();
            // Must run first: every named element used below (Sidebar, HeaderBar, screens) is null
            // until the XAML is built.
            InitializeComponent();

            // إزالة ظلّ الحاويات الرئيسة
            pos_app.Shared.Helpers.GraphicsMode.StripContainerShadows(this);
            StartupLog.Write("MainWindow: InitializeComponent (تضخيم XAML) اكتمل");

            // شعار التطبيق (أيقونة النافذة + شريط المهام)
            try
            {
                // Tries the .ico resource first. If it is missing or cannot be decoded, the PNG
                // resource below is tried. If both fail, the window keeps its default icon.
                var iconUri = new Uri("pack://application:,,,/Assets/Logos/torromex.ico", UriKind.Absolute);
                Icon = System.Windows.Media.Imaging.BitmapFrame.Create(iconUri);
            }
            catch
            {
                // The nested try keeps a missing PNG from ending the constructor, so the icon is
                // optional at every step.
                try
                {
                    var pngUri = new Uri("pack://application:,,,/Assets/Logos/torromex_icon.png", UriKind.Absolute);
                    Icon = System.Windows.Media.Imaging.BitmapFrame.Create(pngUri);
                }
                catch { /* تجاهل إن لم يوجد الملف */ }
            }

            // تهيئة ViewModels للشاشات
            InitializeViewModels();

            // الاشتراك في أحداث التنقل
            Sidebar.ViewModel.NavigationRequested += OnNavigationRequested;

            // تحديث صلاحيات الشريط الجانبي
            Sidebar.ViewModel.UpdatePermissions();

            // التنقل إلى أول شاشة مسموح بها كصفحة افتراضية
            NavigateToFirstAllowedScreen();

            // Initialize keyboard shortcuts for main window
            InitializeKeyboardShortcuts();

            // مستمع تغيير صلاحيات الإعدادات
            SettingsEvents.SettingsChanged += OnSettingsChangedForNavigation;

            // عند تغيّر المستخدم الحالي، نعيد تقييم الصلاحيات والشاشة الحالية
            UserSessionEvents.CurrentUserChanged += OnCurrentUserChanged;

            // إعادة حساب مقياس المحتوى عند تغيّر حجم النافذة
            SizeChanged += OnWindowSizeChanged;

            // ضبط حجم النافذة ضمن منطقة عمل الشاشة عند التحميل
            Loaded += OnLoaded;

            // إلغاء الاشتراك عند إغلاق النافذة
            Closed += OnClosed;

            // إعادة ضبط الحدود عند تحريك النافذة أو تغيّر حالتها
            LocationChanged += OnLocationOrStateChanged;
            // Moving between monitors or maximizing changes which work area applies, so both
            // events reapply the bounds.
            StateChanged += OnLocationOrStateChanged;

            // إعادة ضبط الحدود عند تغيّر منطقة العمل أو دقة الشاشة
            SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
            // Before the window is shown ActualWidth is 0, so this first call scales from the
            // primary screen's width instead.
            ApplyResponsiveScale();

            // تسخين الشاشات في الخلفية لتُفتح فوراً دون تجميد
            PreloadScreensInBackground();
        }

        /// <summary>
        /// Resolves the shared shortcut service from the container (GetRequiredService throws if it
        /// is not registered), refreshes its permissions for the current user, routes its
        /// navigation events into this window, and attaches it to the window through
        /// GlobalKeyboardShortcutsBehavior together with the screen that is current at that moment.
        /// </summary>
        private void InitializeKeyboardShortcuts()
        {
            // Stored in the field so that settings and user-change handlers can later call
            // UpdatePermissions on the same instance.
            _keyboardShortcutsService = App.ServiceProvider.GetRequiredService<IKeyboardShortcutsService>();
            // Refreshed before the events are subscribed, so no shortcut request comes through
            // with permissions from a previous user.
            _keyboardShortcutsService.UpdatePermissions();

            // Subscribe to events
            _keyboardShortcutsService.NavigationRequested += OnShortcutNavigationRequested;
            // Action events are subscribed to a handler with an empty body.
            _keyboardShortcutsService.ActionRequested += OnShortcutActionRequested;

            // اختصارات الشاشات معطّلة على مستوى النافذة
            GlobalKeyboardShortcutsBehavior.SetIsEnabled(this, false);

            // Attach behavior so shortcuts work regardless of focus
            GlobalKeyboardShortcutsBehavior.SetShortcutsService(this, _keyboardShortcutsService);

            // Initialize current screen
            GlobalKeyboardShortcutsBehavior.SetCurrentScreen(this, Sidebar.ViewModel.ActiveScreen);
        }

        /// <summary>
        /// A shortcut-driven navigation takes the same permission check and screen switch as a
        /// sidebar click, because it calls OnNavigationRequested directly.
        /// </summary>
        private void OnShortcutNavigationRequested(object? sender, string screenName)
        {
            // Delegate to the existing navigation handler
            OnNavigationRequested(sender, screenName);
            // OnNavigationRequested sets this only when access is granted. This line sets the
            // behavior's current screen to the sidebar's active screen either way.
            GlobalKeyboardShortcutsBehavior.SetCurrentScreen(this, Sidebar.ViewModel.ActiveScreen);
        }

        private void OnShortcutActionRequested(object? sender, ShortcutActionEventArgs e)
        {
        }

        // الحد الأدنى للحجم = الأقل بين التصميم الكامل ومنطقة العمل الفعلية (قابلة للتخفيض حتى 640×480 إذا كانت الشاشة فعلاً أصغر)
        private void ApplyWindowBounds()
        {
            // Work area is in WPF logical units when a presentation source exists, so it can be
            // compared directly with MinWidth and MaxWidth.
            var area = GetCurrentMonitorWorkArea();
            double workWidth = area.Width;
            double workHeight = area.Height;

            // Example: on a 1024-wide work area this gives 800. On a 700-wide one it gives 700. On
            // a 600-wide one it gives 600, because that is below the 640 floor.
            MinWidth = CalculateEffectiveMinimum(workWidth, BaseMinWidth, FallbackMinWidth);
            MinHeight = CalculateEffectiveMinimum(workHeight, BaseMinHeight, FallbackMinHeight);
            // Caps the window at the work area so it can never be sized larger than the monitor's
            // usable space.
            MaxWidth = workWidth;
            MaxHeight = workHeight;

            // Only a maximized window whose restore size no longer fits the work area is moved and
            // resized, and it is pinned to the work area of the monitor it is on.
            if (WindowState == WindowState.Maximized
                && (RestoreBounds.Width > workWidth || RestoreBounds.Height > workHeight))
            {
                Left = area.Left;
                Top = area.Top;
                Width = workWidth;
                Height = workHeight;
            }
        }

        /// <summary>
        /// Returns a minimum that never exceeds the available space when that space is positive. A
        /// non-positive value (an area that could not be measured) returns the designed minimum
        /// unchanged. Example: available 500, base 600, fallback 480 gives Min(600, 500) = 500,
        /// then Max(500, 480) = 500.
        /// </summary>
        private static double CalculateEffectiveMinimum(double available, double baseMinimum, double fallbackMinimum)
        {
            // Zero or negative means the size is unknown, so the designed value is kept rather
            // than producing a zero minimum.
            if (available <= 0)
                return baseMinimum;

            // On a work area smaller than the fallback floor, the whole available size becomes the
            // minimum.
            if (available < fallbackMinimum)
                return available;

            // Otherwise the designed minimum is cut to the available size but kept at or above the
            // floor.
            return Math.Max(Math.Min(baseMinimum, available), fallbackMinimum);
        }

        /// <summary>
        /// Asks Win32 for the nearest monitor's work area and converts it from device pixels to
        /// logical units. If there is no monitor, the call fails or it throws, it falls back to
        /// SystemParameters.WorkArea.
        /// </summary>
        private Rect GetCurrentMonitorWorkArea()
        {
            // منطقة العمل للشاشة الأقرب إلى النافذة، ثم تحويلها للإحداثيات المنطقيّة
            // المستخدمة في WPF لأن منطقة العمل من Windows تأتي بالبكسل الفعلي.
            try
            {
                // EnsureHandle creates the native window if it does not exist yet, so this works
                // even before the window has been shown.
                var hwnd = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
                // Returns zero only when no monitor is found. With the nearest-monitor flag that
                // case is not expected, but it is still checked.
                var monitor = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
                if (monitor != IntPtr.Zero)
                {
                    // GetMonitorInfo requires the Size field to hold the structure's byte size.
                    // Otherwise the call fails and returns false.
                    var info = new MonitorInfo
                    {
                        Size = Marshal.SizeOf<MonitorInfo>(),
                        WorkArea = default,
                        MonitorArea = default,
                        Flags = 0
                    };

                    // On false the method falls through to the system work area rather than using
                    // an unfilled structure.
                    if (GetMonitorInfo(monitor, ref info))
                    {
                        // The presentation source is null until the window is connected to a
                        // visual tree with a composition target, typically before it is shown.
                        var presentationSource = PresentationSource.FromVisual(this);
                        if (presentationSource?.CompositionTarget != null)
                        {
                            // TransformFromDevice maps device pixels to logical units. Example at
                            // 150% scaling: a 2560 x 1400 pixel work area becomes about 1706.7 x
                            // 933.3.
                            var transform = presentationSource.CompositionTarget.TransformFromDevice;
                            var topLeft = transform.Transform(new Point(info.WorkArea.Left, info.WorkArea.Top));
                            var bottomRight = transform.Transform(new Point(info.WorkArea.Right, info.WorkArea.Bottom));
                            // Building the rectangle from two transformed corners also converts
                            // the monitor's offset, which is needed for monitors to the left of or
                            // above the primary one.
                            return new Rect(topLeft, bottomRight);
                        }

                        // Without a composition target the raw pixel values are returned unscaled.
                        // These match logical units only at 100% scaling.
                        return new Rect(
                            info.WorkArea.Left,
                            info.WorkArea.Top,
                            info.WorkArea.Right - info.WorkArea.Left,
                            info.WorkArea.Bottom - info.WorkArea.Top);
                    }
                }
            }
            catch
            {
                // في حال فشل استدعاء WinAPI نستعمل منطقة العمل الافتراضية.
            }

            // Reached whenever the native path does not return a result. This is the primary
            // monitor's work area.
            return SystemParameters.WorkArea;
        }

        /// <summary>
        /// Native lookup of the display monitor handle for a window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        /// <summary>
        /// Fills a MonitorInfo for a monitor handle and returns false on failure.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfo monitorInfo);

        /// <summary>
        /// Field order must match the native layout (size, monitor rectangle, work rectangle,
        /// flags), because sequential layout marshals the fields in declaration order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MonitorInfo
        {
            /// <summary>
            /// Byte size of this structure. The caller must set it before calling GetMonitorInfo.
            /// </summary>
            public int Size;
            /// <summary>
            /// The full monitor rectangle in device pixels. Only WorkArea is read here.
            /// </summary>
            public RectStruct MonitorArea;
            /// <summary>
            /// The monitor area minus taskbars and docked bars, in device pixels.
            /// </summary>
            public RectStruct WorkArea;
            /// <summary>
            /// Monitor flags returned by the call. They are not read here.
            /// </summary>
            public uint Flags;
        }

        /// <summary>
        /// Native rectangle given as edges, not as a size. Width and height are Right minus Left
        /// and Bottom minus Top.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RectStruct
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Runs once the window is loaded, when the native handle and presentation source exist, so
        /// the work area can be converted to logical units correctly.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Applied here as well as on move and state changes because the handlers registered in
            // the constructor may not have run yet.
            ApplyWindowBounds();

            // إظهار النافذة بعد اكتمال التحميل
            Dispatcher.BeginInvoke(new Action(() => Opacity = 1),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// StaticPropertyChanged is a static event, so its handler is removed on close.
        /// </summary>
        private void OnClosed(object? sender, EventArgs e)
        {
            SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
            SettingsEvents.SettingsChanged -= OnSettingsChangedForNavigation;
            UserSessionEvents.CurrentUserChanged -= OnCurrentUserChanged;
            if (_keyboardShortcutsService != null)
            {
                _keyboardShortcutsService.NavigationRequested -= OnShortcutNavigationRequested;
                _keyboardShortcutsService.ActionRequested -= OnShortcutActionRequested;
            }
        }

        /// <summary>
        /// Shared by LocationChanged and StateChanged. Both can change which monitor's work area
        /// applies.
        /// </summary>
        private void OnLocationOrStateChanged(object? sender, EventArgs e)
        {
            // Recomputed on each event because moving the window can change the nearest monitor.
            ApplyWindowBounds();
        }

        /// <summary>
        /// Filters the static property notifications so that unrelated system parameter changes do
        /// not recompute the bounds.
        /// </summary>
        private void OnSystemParametersChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // إعادة ضبط الحدود فقط عند تغيّر منطقة العمل أو أبعاد الشاشة
            if (string.IsNullOrEmpty(e.PropertyName)
                || e.PropertyName == nameof(SystemParameters.WorkArea)
                || e.PropertyName == nameof(SystemParameters.PrimaryScreenWidth)
                || e.PropertyName == nameof(SystemParameters.PrimaryScreenHeight))
            {
                // Queued on the window's dispatcher rather than run inline, so the bounds are
                // applied on the UI thread after the change has been processed.
                Dispatcher.InvokeAsync(ApplyWindowBounds);
            }
        }

        /// <summary>
        /// Invoke runs the body on the UI thread and blocks the raiser until it finishes, so the
        /// visibility changes are complete when the settings event returns.
        /// </summary>
        private void OnSettingsChangedForNavigation(object? sender, SettingsChangedEventArgs e)
        {
            // إعادة تقييم صلاحيات الشريط الجانبي وإعادة التنقل إلى أول شاشة مسموح بها
            Dispatcher.Invoke(() =>
            {
                // When every tab is off, the message replaces all screens. The shortcut
                // permissions are not refreshed in this branch.
                if (Sidebar.ViewModel.AllTabsDisabled)
                {
                    ShowAllTabsDisabledMessage();
                }
                else
                {
                    // إخفاء رسالة جميع التبويبات معطلة
                    bool wasShowingMessage = AllTabsDisabledMessage.Visibility == Visibility.Visible;
                    AllTabsDisabledMessage.Visibility = Visibility.Collapsed;

                    // Refresh keyboard shortcut availability whenever settings change.
                    _keyboardShortcutsService?.UpdatePermissions();

                    // التحقق من أن الشاشة الحالية لا تزال مسموح بها
                    var currentScreen = Sidebar.ViewModel.ActiveScreen;
                    // Uses the same permission flags as navigation. An unknown or empty
                    // ActiveScreen counts as not allowed, which forces a fresh navigation.
                    bool currentScreenAllowed = IsScreenVisible(currentScreen);

                    if (!currentScreenAllowed)
                    {
                        // التنقل إلى أول شاشة مسموح بها
                        NavigateToFirstAllowedScreen();
                    }
                    else if (wasShowingMessage)
                    {
                        OnNavigationRequested(this, currentScreen);
                    }
                }
            });
        }

        /// <summary>
        /// إعادة تقييم الصلاحيات عند تغيّر المستخدم الحالي
        /// </summary>
        private void OnCurrentUserChanged()
        {
            // BeginInvoke queues the reset on the UI thread, so the user-change event can be
            // raised from any thread without blocking.
            try
            {
                // The comment inside the catch refers to a window that is closing.
                Dispatcher.BeginInvoke(ResetUserScopedAddons);
            }
            catch
            {
                // نافذة قيد الإغلاق
            }
        }

        /// <summary>
        /// The sidebar permissions are refreshed first because IsScreenVisible and
        /// NavigateToFirstAllowedScreen read its flags. The current screen is kept if the new user
        /// may still see it.
        /// </summary>
        private void ResetUserScopedAddons()
        {
            // إعادة التحقق من صلاحيات الشريط الجانبي
            Sidebar.ViewModel.UpdatePermissions();
            // Refreshed together with the sidebar so shortcuts cannot reach screens the new user
            // may not open.
            _keyboardShortcutsService?.UpdatePermissions();

            // Navigation happens only when the current screen is now forbidden, so a user who
            // keeps access stays where they were.
            if (!IsScreenVisible(Sidebar.ViewModel.ActiveScreen))
            {
                NavigateToFirstAllowedScreen();
            }
        }

        /// <summary>
        /// التحقق من أن شاشة معينة مسموح بها بناءً على الصلاحيات الحالية
        /// </summary>
        private bool IsScreenVisible(string screenName)
        {
            // The key "suppliers" is checked against the purchases flag. Any name not listed,
            // including null, returns false.
            switch (screenName)
            {
                case "inventory":
                    return Sidebar.ViewModel.CanAccessInventory == Visibility.Visible;
                case "sales":
                    return Sidebar.ViewModel.CanAccessSales == Visibility.Visible;
                case "returns":
                    return Sidebar.ViewModel.CanAccessReturns == Visibility.Visible;
                case "suppliers":
                    return Sidebar.ViewModel.CanAccessPurchases == Visibility.Visible;
                case "customers":
                    return Sidebar.ViewModel.CanAccessCustomers == Visibility.Visible;
                case "expenses":
                    return Sidebar.ViewModel.CanAccessExpenses == Visibility.Visible;
                case "invoices":
                    return Sidebar.ViewModel.CanAccessInvoices == Visibility.Visible;
                case "treasury":
                    return Sidebar.ViewModel.CanAccessTreasury == Visibility.Visible;
                case "statistics":
                    return Sidebar.ViewModel.CanAccessStatistics == Visibility.Visible;
                case "settings":
                    return Sidebar.ViewModel.CanAccessSettings == Visibility.Visible;
                default:
                    // Unknown names are treated as hidden, so the callers navigate away from them.
                    return false;
            }
        }

        /// <summary>
        /// Hides every screen and shows the message. ActiveScreen is left as it was, so a later
        /// permission check still sees the old name.
        /// </summary>
        private void ShowAllTabsDisabledMessage()
        {
            // إخفاء جميع الشاشات
            HideAllScreens();

            // إظهار رسالة جميع التبويبات معطلة
            AllTabsDisabledMessage.Visibility = Visibility.Visible;

            // تحديث عنوان الشاشة
            UpdateScreenName("المنارة");
        }

        /// <summary>
        /// Chooses the first visible screen in a priority order that depends on the role. Admin and
        /// guest fall back to settings. A signed-in non-admin falls back to the all-disabled
        /// message. The treasury screen is never chosen here. Each choice still passes through
        /// OnNavigationRequested, which checks the flag again.
        /// </summary>
        private void NavigateToFirstAllowedScreen()
        {
            // Admin: المخزون -> المبيعات -> المرتجعات -> الفواتير -> المشتريات -> الزبائن -> المصروفات -> الإحصائيات -> الإعدادات
            if (App.CurrentUser != null && App.CurrentUser.Role == "Admin")
            {
                // Admin users get admin-only view
                if (Sidebar.ViewModel.CanAccessInventory == Visibility.Visible)
                {
                    // Admin order starts with inventory. The check is an exact, case-sensitive
                    // comparison with "Admin", so any other spelling of the role takes the
                    // non-admin path.
                    OnNavigationRequested(this, "inventory");
                }
                else if (Sidebar.ViewModel.CanAccessSales == Visibility.Visible)
                {
                    // Admin second choice, used when inventory is hidden.
                    OnNavigationRequested(this, "sales");
                }
                else if (Sidebar.ViewModel.CanAccessReturns == Visibility.Visible)
                {
                    // Admin third choice.
                    OnNavigationRequested(this, "returns");
                }
                else if (Sidebar.ViewModel.CanAccessInvoices == Visibility.Visible)
                {
                    // Admin fourth choice.
                    OnNavigationRequested(this, "invoices");
                }
                else if (Sidebar.ViewModel.CanAccessPurchases == Visibility.Visible)
                {
                    // Purchases permission opens the suppliers screen.
                    OnNavigationRequested(this, "suppliers");
                }
                else if (Sidebar.ViewModel.CanAccessCustomers == Visibility.Visible)
                {
                    // Admin sixth choice.
                    OnNavigationRequested(this, "customers");
                }
                else if (Sidebar.ViewModel.CanAccessExpenses == Visibility.Visible)
                {
                    // Admin seventh choice.
                    OnNavigationRequested(this, "expenses");
                }
                else if (Sidebar.ViewModel.CanAccessStatistics == Visibility.Visible)
                {
                    // Last admin choice before settings. If settings is also not allowed,
                    // OnNavigationRequested refuses the request and the screens stay as they were.
                    OnNavigationRequested(this, "statistics");
                }
                else
                {
                    // If Admin doesn't have any screens either, go to settings
                    OnNavigationRequested(this, "settings");
                }
            }
            else
            {
                // التحقق من تعطيل جميع التبويبات للمستخدمين العاديين
                if (Sidebar.ViewModel.AllTabsDisabled)
                {
                    // Checked before any per-screen flag, so for guests and non-admin users the
                    // message takes priority over the settings fallback.
                    ShowAllTabsDisabledMessage();
                    // Returning here stops both the guest and the signed-in fallbacks from
                    // running.
                    return;
                }

                // لا يوجد مستخدم مسجّل
                if (App.CurrentUser == null)
                {
                    /* GUEST user - 1. مبيعات 2. مخزون 3. مرتجعات 4. فواتير 5. مشتريات 6. زبائن 7. مصروفات 8. إحصائيات 9. إعدادات */
                    if (Sidebar.ViewModel.CanAccessSales == Visibility.Visible)
                    {
                        // Guest order starts with sales, then inventory.
                        OnNavigationRequested(this, "sales");
                    }
                    else if (Sidebar.ViewModel.CanAccessInventory == Visibility.Visible)
                    {
                        // Guest second choice.
                        OnNavigationRequested(this, "inventory");
                    }
                    else if (Sidebar.ViewModel.CanAccessReturns == Visibility.Visible)
                    {
                        // Guest third choice.
                        OnNavigationRequested(this, "returns");
                    }
                    else if (Sidebar.ViewModel.CanAccessInvoices == Visibility.Visible)
                    {
                        // Guest fourth choice.
                        OnNavigationRequested(this, "invoices");
                    }
                    else if (Sidebar.ViewModel.CanAccessPurchases == Visibility.Visible)
                    {
                        // Purchases permission opens the suppliers screen.
                        OnNavigationRequested(this, "suppliers");
                    }
                    else if (Sidebar.ViewModel.CanAccessCustomers == Visibility.Visible)
                    {
                        // Guest sixth choice.
                        OnNavigationRequested(this, "customers");
                    }
                    else if (Sidebar.ViewModel.CanAccessExpenses == Visibility.Visible)
                    {
                        // Guest seventh choice.
                        OnNavigationRequested(this, "expenses");
                    }
                    else if (Sidebar.ViewModel.CanAccessStatistics == Visibility.Visible)
                    {
                        // Last guest choice before the settings fallback.
                        OnNavigationRequested(this, "statistics");
                    }
                    else
                    {
                        // If GUEST has none visible, go to settings
                        OnNavigationRequested(this, "settings");
                    }
                }
                else
                {
                    // Regular authenticated users: Sales -> Returns -> Invoices -> Inventory -> Purchases -> Customers -> Expenses -> Statistics
                    if (Sidebar.ViewModel.CanAccessSales == Visibility.Visible)
                    {
                        // Signed-in non-admin order: sales, returns, invoices, then inventory.
                        OnNavigationRequested(this, "sales");
                    }
                    else if (Sidebar.ViewModel.CanAccessReturns == Visibility.Visible)
                    {
                        // Second choice for signed-in users.
                        OnNavigationRequested(this, "returns");
                    }
                    else if (Sidebar.ViewModel.CanAccessInvoices == Visibility.Visible)
                    {
                        // Third choice for signed-in users.
                        OnNavigationRequested(this, "invoices");
                    }
                    else if (Sidebar.ViewModel.CanAccessInventory == Visibility.Visible)
                    {
                        // Inventory comes fourth for signed-in users, behind the selling screens.
                        OnNavigationRequested(this, "inventory");
                    }
                    else if (Sidebar.ViewModel.CanAccessPurchases == Visibility.Visible)
                    {
                        // Purchases permission opens the suppliers screen.
                        OnNavigationRequested(this, "suppliers");
                    }
                    else if (Sidebar.ViewModel.CanAccessCustomers == Visibility.Visible)
                    {
                        // Sixth choice for signed-in users.
                        OnNavigationRequested(this, "customers");
                    }
                    else if (Sidebar.ViewModel.CanAccessExpenses == Visibility.Visible)
                    {
                        // Seventh choice for signed-in users.
                        OnNavigationRequested(this, "expenses");
                    }
                    else if (Sidebar.ViewModel.CanAccessStatistics == Visibility.Visible)
                    {
                        // Last choice before the message. Settings is never chosen for this role.
                        OnNavigationRequested(this, "statistics");
                    }
                    else
                    {
                        // If regular user has no access to any screen, show message
                        ShowAllTabsDisabledMessage();
                    }
                }
            }
        }

        /// <summary>
        /// تحديث صلاحيات الشريط الجانبي (يُستدعى عند تغيير المستخدم)
        /// </summary>
        public void UpdateSidebarPermissions()
        {
            // Sidebar flags must be current before NavigateToFirstAllowedScreen reads them.
            Sidebar.ViewModel.UpdatePermissions();
            // Kept in step with the sidebar so shortcut access matches the new permissions.
            _keyboardShortcutsService?.UpdatePermissions();

            // التنقل إلى أول شاشة مسموح بها بعد تغيير صلاحيات المستخدم
            NavigateToFirstAllowedScreen();
        }

        /// <summary>
        /// تحديث صلاحيات شاشة المبيعات (يجب استدعاؤه عند تغيير المستخدم)
        /// </summary>
        public void UpdateSalesScreenPermissions()
        {
            // The pattern match skips the call when the DataContext is unset or of another type,
            // so calling this early is harmless.
            if (SalesScreen.DataContext is SalesScreenViewModel salesVm)
            {
                salesVm.UpdatePermissions();
            }
        }

        /// <summary>
        /// تحديث صلاحيات شاشة المرتجعات (يجب استدعاؤه عند تغيير المستخدم)
        /// </summary>
        public void UpdateReturnsScreenPermissions()
        {
            // Skips the call when ReturnsScreen has no ReturnsScreenViewModel as its DataContext.
            if (ReturnsScreen.DataContext is ReturnsScreenViewModel returnsVm)
            {
                returnsVm.UpdatePermissions();
            }
        }

        /// <summary>
        /// تحديث صلاحيات شاشة الزبائن (يجب استدعاؤه عند تغيير المستخدم)
        /// </summary>
        public void UpdateCustomersScreenPermissions()
        {
            // InitializeViewModels does not assign this screen's DataContext, so the call happens
            // only if it was set elsewhere.
            if (CustomersScreen.DataContext is CustomersScreenViewModel customersVm)
            {
                customersVm.UpdatePermissions();
            }
        }

        /// <summary>
        /// Invalidates the invoices screen's cached data so that the next
        /// navigation fetches fresh rows.
        /// </summary>
        public void InvalidateInvoicesDataCache()
        {
            // The same invalidation also runs on every navigation to the invoices screen, so this
            // is for refreshing without navigating.
            if (InvoicesScreen.DataContext is InvoicesScreenViewModel invoicesVm)
            {
                invoicesVm.InvalidateAllDataCache();
            }
        }

        /// <summary>
        /// إعادة تعيين شاشة الخزينة عند تغيير المستخدم الحالي.
        /// </summary>
        public void ResetTreasuryScreen()
        {
            // Delegates the user-switch reset to the treasury view model when it is attached.
            if (TreasuryScreen.DataContext is pos_app.Screens.Treasury.TreasuryScreenViewModel treasuryVm)
            {
                treasuryVm.ResetForUserSwitch();
            }
        }

        /// <summary>
        /// إعادة تحميل شاشة المصروفات.
        /// </summary>
        public void ResetExpensesScreen()
        {
            // The returned task is not awaited, so this method returns before the expenses have
            // loaded.
            if (ExpensesScreen.DataContext is pos_app.Screens.Expenses.ExpensesScreenViewModel expensesVm)
            {
                // Reloads unconditionally, unlike the EnsureLoadedAsync call made on navigation.
                expensesVm.LoadExpensesAsync();
            }
        }

        /// <summary>
        /// إعادة تحميل شاشة الإحصائيات.
        /// </summary>
        public void ResetStatisticsScreen()
        {
            // Not awaited, so statistics load after this method returns.
            if (StatisticsScreen.DataContext is pos_app.Screens.Statistics.StatisticsScreenViewModel statisticsVm)
            {
                statisticsVm.InitializeAsync();
            }
        }

        /// <summary>
        /// تهيئة ViewModels للشاشات
        /// </summary>
        private void InitializeViewModels()
        {
            // Resolved from the container. GetRequiredService throws if a view model is not
            // registered, which stops the window from being constructed.
            SalesScreen.DataContext = App.ServiceProvider.GetRequiredService<SalesScreenViewModel>();
            // Only these six screens get a view model here. Inventory, suppliers and customers are
            // not assigned one in this method.
            ReturnsScreen.DataContext = App.ServiceProvider.GetRequiredService<ReturnsScreenViewModel>();
            InvoicesScreen.DataContext = App.ServiceProvider.GetRequiredService<InvoicesScreenViewModel>();
            ExpensesScreen.DataContext = App.ServiceProvider.GetRequiredService<pos_app.Screens.Expenses.ExpensesScreenViewModel>();
            TreasuryScreen.DataContext = App.ServiceProvider.GetRequiredService<pos_app.Screens.Treasury.TreasuryScreenViewModel>();
            StatisticsScreen.DataContext = App.ServiceProvider.GetRequiredService<pos_app.Screens.Statistics.StatisticsScreenViewModel>();
        }

        /// <summary>
        /// Scales the whole grid, header and sidebar included, relative to a 1200-unit design
        /// width. Example: 1920 / 1200 = 1.6. A width of 2560 gives 2.13, capped at 1.8. A width of
        /// 640 gives 0.53, raised to 0.67.
        /// </summary>
        private void ApplyResponsiveScale()
        {
            var baseWidth = 1200.0; // عرض التصميم الأصلي
            // Falls back to the primary screen width while ActualWidth is still 0, before the
            // first layout pass.
            var scale = (ActualWidth > 0 ? ActualWidth : SystemParameters.PrimaryScreenWidth) / baseWidth;
            // The clamp keeps text from becoming unreadably small on narrow windows and from
            // growing without limit on wide ones.
            scale = Math.Max(0.67, Math.Min(scale, 1.8));

            var transform = new System.Windows.Media.ScaleTransform(scale, scale);
            // LayoutTransform, unlike RenderTransform, changes measured size, so the scaled
            // content still fits the window and reflows.
            MainContentGrid.LayoutTransform = transform;
        }

        /// <summary>
        /// Runs on every resize, so the scale follows the window's actual width.
        /// </summary>
        private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyResponsiveScale();
        }

        /// <summary>
        /// The single place where screens are switched. The order is: log, check access, record the
        /// active screen, hide everything, then show one screen and run its entry work.
        /// </summary>
        private void OnNavigationRequested(object? sender, string screenName)
        {
            // تسجيل مسار التنقل
            AppLog.Breadcrumb("انتقال إلى شاشة", screenName);

            // التحقق من وجود صلاحية الوصول إلى الشاشة المحددة
            if (!CanAccessScreen(screenName))
            {
                // A refused request changes nothing: ActiveScreen and the visible screen stay as
                // they were.
                AppLog.Warn("Navigation", "مُنع الوصول إلى شاشة: " + screenName);
                // Return early so no screen is hidden when access is denied.
                return;
            }

            // تحديث الشاشة النشطة
            Sidebar.ViewModel.ActiveScreen = screenName;
            // Keeps the shortcut behavior's idea of the current screen the same as the sidebar's.
            GlobalKeyboardShortcutsBehavior.SetCurrentScreen(this, screenName);

            // إخفاء جميع الشاشات
            HideAllScreens();

            // إخفاء رسالة جميع التبويبات معطلة
            AllTabsDisabledMessage.Visibility = Visibility.Collapsed;

            // إظهار الشاشة المحددة
            switch (screenName)
            {
                // Each case makes its screen visible, sets the header title and triggers that
                // screen's data work.
                case "inventory":
                    // The screen's layout was possibly already prepared by the background preload,
                    // so showing it does not wait for the first layout.
                    InventoryScreen.Visibility = Visibility.Visible;
                    // Header title for inventory.
                    UpdateScreenName("المخزون");

                    // إعادة ضبط فلاتر المخزون عند كل دخول
                    if (InventoryScreen.TopBar?.DataContext is InventoryTopBarViewModel invTopBarVm)
                    {
                        // Filters are reset on every entry, so the screen does not open with
                        // filters left over from the last visit.
                        invTopBarVm.ResetFiltersSilently();
                    }

                    // إشعار شاشة المخزون بالدخول إليها
                    InventoryEvents.RaiseScreenEntered();
                    // Raised after the filters are reset, so listeners see the cleared filter
                    // state.
                    break;

                // Sales has no entry work beyond showing it.
                case "sales":
                    // Show sales.
                    SalesScreen.Visibility = Visibility.Visible;
                    // Header title for sales.
                    UpdateScreenName("المبيعات");
                    // End of sales case.
                    break;
                // Returns has no entry work beyond showing it.
                case "returns":
                    // Show returns.
                    ReturnsScreen.Visibility = Visibility.Visible;
                    // Header title for returns.
                    UpdateScreenName("المرتجعات");
                    // End of returns case.
                    break;
                // Invoices drops its cache on every entry.
                case "invoices":
                    // Show invoices.
                    InvoicesScreen.Visibility = Visibility.Visible;
                    // Header title for invoices.
                    UpdateScreenName("الفواتير");

                    // Refresh cached data that may have changed since the
                    // screen was last shown.
                    if (InvoicesScreen.DataContext is InvoicesScreenViewModel invoicesVm)
                    {
                        // Invalidated after the screen is visible, so the next data request
                        // fetches fresh rows.
                        invoicesVm.InvalidateAllDataCache();
                    }
                    // End of invoices case.
                    break;
                // Suppliers loads its data on entry.
                case "suppliers":
                    // Show suppliers.
                    SuppliersScreen.Visibility = Visibility.Visible;
                    // Header title for suppliers.
                    UpdateScreenName("الموردين");

                    // التأكد من تحميل بيانات الموردين عند الدخول
                    if (SuppliersScreen.DataContext is pos_app.Screens.Suppliers.SuppliersScreenViewModel suppliersVm)
                    {
                        // Not awaited, so the screen appears first and fills in when loading
                        // finishes.
                        suppliersVm.EnsureLoadedAsync();
                    }
                    // End of suppliers case.
                    break;
                // Expenses loads its data on entry.
                case "expenses":
                    // Show expenses.
                    ExpensesScreen.Visibility = Visibility.Visible;
                    // Header title for expenses.
                    UpdateScreenName("المصروفات");

                    // التأكد من تحميل بيانات المصروفات عند الدخول
                    if (ExpensesScreen.DataContext is pos_app.Screens.Expenses.ExpensesScreenViewModel expensesVm)
                    {
                        // Not awaited, and it is the ensure variant rather than the unconditional
                        // reload used by ResetExpensesScreen.
                        expensesVm.EnsureLoadedAsync();
                    }
                    // End of expenses case.
                    break;
                // Customers loads its data on entry.
                case "customers":
                    // Show customers.
                    CustomersScreen.Visibility = Visibility.Visible;
                    // Header title for customers.
                    UpdateScreenName("الزبائن");

                    // Skipped when the DataContext is not a CustomersScreenViewModel.
                    if (CustomersScreen.DataContext is pos_app.Screens.Customers.CustomersScreenViewModel customersVm)
                    {
                        // Not awaited, so the screen can appear before the data is loaded.
                        customersVm.EnsureLoadedAsync();
                    }
                    // End of customers case.
                    break;
                // Treasury checks its access gate before any data work.
                case "treasury":
                    // Show treasury.
                    TreasuryScreen.Visibility = Visibility.Visible;
                    // Header title for treasury.
                    UpdateScreenName("الخزينة");

                    // تقييم بوابة الوصول، ثم تحميل البيانات إن لم تكن الشاشة مقفلة
                    if (TreasuryScreen.DataContext is pos_app.Screens.Treasury.TreasuryScreenViewModel treasuryTabVm)
                    {
                        // The gate is evaluated first because IsLocked, read on the next step,
                        // depends on it.
                        treasuryTabVm.EvaluateAccessGate();

                        // A locked screen is shown without loading its data.
                        if (!treasuryTabVm.IsLocked)
                        {
                            // Not awaited, so data arrives after the screen is visible.
                            treasuryTabVm.LoadDataAsync();
                        }
                    }
                    // End of treasury case.
                    break;
                // Statistics initializes its data on each entry.
                case "statistics":
                    // Show statistics.
                    StatisticsScreen.Visibility = Visibility.Visible;
                    // Header title for statistics.
                    UpdateScreenName("المحاسب");

                    // تحميل بيانات الإحصائيات
                    if (StatisticsScreen.DataContext is pos_app.Screens.Statistics.StatisticsScreenViewModel statsVm)
                    {
                        // Runs on every entry, not only the first, and is not awaited.
                        statsVm.InitializeAsync();
                    }
                    // End of statistics case.
                    break;
                // Settings is the only screen built on demand.
                case "settings":
                    // Must run before the host is shown so that it has content.
                    EnsureSettingsScreen();
                    // Show the settings host.
                    SettingsHost.Visibility = Visibility.Visible;
                    // Header title for settings.
                    UpdateScreenName("الإعدادات");
                    // End of settings case.
                    break;
            }
        }

        /// <summary>
        /// Collapses every hosted screen and the settings host. The all-disabled message is handled
        /// separately by the callers.
        /// </summary>
        private void HideAllScreens()
        {
            // Collapsed, not hidden, so inactive screens take no layout space in the shared grid
            // cell.
            InventoryScreen.Visibility = Visibility.Collapsed;
            // Collapse sales.
            SalesScreen.Visibility = Visibility.Collapsed;
            // Collapse returns.
            ReturnsScreen.Visibility = Visibility.Collapsed;
            // Collapse invoices.
            InvoicesScreen.Visibility = Visibility.Collapsed;
            // Collapse suppliers.
            SuppliersScreen.Visibility = Visibility.Collapsed;
            // Collapse expenses.
            ExpensesScreen.Visibility = Visibility.Collapsed;
            // Collapse customers.
            CustomersScreen.Visibility = Visibility.Collapsed;
            // Collapse treasury.
            TreasuryScreen.Visibility = Visibility.Collapsed;
            // Collapse statistics.
            StatisticsScreen.Visibility = Visibility.Collapsed;
            // The settings host is collapsed even when it has never been filled.
            SettingsHost.Visibility = Visibility.Collapsed;
        }

        // شاشة الإعدادات تُبنى عند أوّل دخول إليها
        internal Screens.Settings.SettingsScreen? SettingsScreen { get; private set; }

        /// <summary>
        /// Builds the settings screen once and places it in its host. Later calls return straight
        /// away.
        /// </summary>
        private void EnsureSettingsScreen()
        {
            // Guards against building a second instance and replacing the host's child.
            if (SettingsScreen != null) return;
            // Times only the construction, for the log line below.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Built on first entry only, so startup does not pay for it.
            SettingsScreen = new Screens.Settings.SettingsScreen();
            // The host takes this single instance as its child.
            SettingsHost.Child = SettingsScreen;
            // Logs the build time in milliseconds.
            AppLog.Info("Navigation", $"بُنيت شاشة الإعدادات عند أوّل دخول ({sw.ElapsedMilliseconds} ms)");
        }

        /// <summary>
        /// Every title change goes through the header's view model.
        /// </summary>
        private void UpdateScreenName(string screenName)
        {
            // Setting the header view model's ScreenName updates the title shown above the
            // content.
            HeaderBar.ViewModel.ScreenName = screenName;
        }

        /// <summary>
        /// التحقق من وجود صلاحية الوصول إلى شاشة معينة
        /// </summary>
        private bool CanAccessScreen(string screenName)
        {
            // Same mapping as IsScreenVisible. This one guards navigation, while the other checks
            // whether the current screen is still allowed.
            var vm = Sidebar.ViewModel;
            // The key "suppliers" is checked against the purchases flag. Unlisted names are
            // refused.
            switch (screenName)
            {
                // Inventory flag.
                case "inventory":
                    return vm.CanAccessInventory == Visibility.Visible;
                // Sales flag.
                case "sales":
                    return vm.CanAccessSales == Visibility.Visible;
                // Returns flag.
                case "returns":
                    return vm.CanAccessReturns == Visibility.Visible;
                // Purchases flag controls suppliers.
                case "suppliers":
                    return vm.CanAccessPurchases == Visibility.Visible;
                // Customers flag.
                case "customers":
                    return vm.CanAccessCustomers == Visibility.Visible;
                // Expenses flag.
                case "expenses":
                    return vm.CanAccessExpenses == Visibility.Visible;
                // Invoices flag.
                case "invoices":
                    return vm.CanAccessInvoices == Visibility.Visible;
                // Treasury flag, reachable only by explicit navigation.
                case "treasury":
                    return vm.CanAccessTreasury == Visibility.Visible;
                // Statistics flag.
                case "statistics":
                    return vm.CanAccessStatistics == Visibility.Visible;
                // Settings flag. Fallbacks that choose settings are refused here when it is not
                // visible.
                case "settings":
                    return vm.CanAccessSettings == Visibility.Visible;
                // Unknown names are refused.
                default:
                    // Refused names make OnNavigationRequested log a warning and return.
                    return false;
            }
        }

        /// <summary>
        /// Preload screens after the first render to avoid first-time loading pauses.
        /// </summary>
        private void PreloadScreensInBackground()
        {
            // Captured by the handler so the preload chain starts only on the first
            // ContentRendered.
            bool started = false;

            // Waits for the first rendered frame so preloading never delays the window's first
            // appearance.
            ContentRendered += (_, _) =>
            {
                // Later ContentRendered events leave an already started chain alone.
                if (started) return;
                // Set before the work starts, so a repeated event cannot start a second queue.
                started = true;

                // The screen already shown is left out of the queue. When none is set, "sales" is
                // treated as active.
                var active = Sidebar.ViewModel.ActiveScreen ?? "sales";

                // Settings is not in the list because it is built only on demand. The Where filter
                // removes the active screen by name.
                var queue = new Queue<(UIElement screen, string name)>(new[]
                {
                    ((UIElement)InventoryScreen, "inventory"),
                    ((UIElement)SalesScreen, "sales"),
                    ((UIElement)ReturnsScreen, "returns"),
                    ((UIElement)InvoicesScreen, "invoices"),
                    ((UIElement)SuppliersScreen, "suppliers"),
                    ((UIElement)ExpensesScreen, "expenses"),
                    ((UIElement)CustomersScreen, "customers"),
                    ((UIElement)TreasuryScreen, "treasury"),
                    ((UIElement)StatisticsScreen, "statistics")
                }.Where(s => s.Item2 != active));

                // Lays out one screen, then queues itself again, so each screen uses its own idle
                // slot and input is handled between them.
                void PreloadNext()
                {
                    // The chain ends when the queue is empty.
                    if (queue.Count == 0) return;

                    // Screens are laid out in list order, one per call.
                    var (screen, name) = queue.Dequeue();

                    // An exception while laying out one screen is swallowed, so the remaining
                    // screens are still preloaded.
                    try
                    {
                        // The visibility is saved so a screen the user opened in the meantime is
                        // not collapsed again.
                        var originalVisibility = screen.Visibility;

                        // A collapsed element is not measured, so it is briefly made visible for
                        // layout.
                        screen.Visibility = Visibility.Visible;
                        // UpdateLayout runs synchronously on the UI thread, so no frame is drawn
                        // while the screen is briefly visible.
                        screen.UpdateLayout();
                        // The saved visibility is put back straight after the layout pass.
                        screen.Visibility = originalVisibility;
                    }
                    catch (Exception)
                    {
                    }

                    // Queued at ApplicationIdle, so the next screen waits until the dispatcher has
                    // no more urgent work.
                    Dispatcher.BeginInvoke(PreloadNext,
                        System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }

                // The first step is also queued at idle priority rather than run inside the
                // ContentRendered handler.
                Dispatcher.BeginInvoke(PreloadNext,
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            };
        }
    }
}
