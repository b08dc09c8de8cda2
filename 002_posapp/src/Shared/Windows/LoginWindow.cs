/*
 * Shows an account picker and a password box. It fills the picker from the user service, filtered
 * by the login settings, then checks the password through IUserService in a fresh DI scope. The
 * Loaded, ContentRendered, Activated and StateChanged handlers keep calling BringToFront or
 * refocusing the password box, so the window stays maximized and in front and typing lands in the
 * password field. The button and the Enter key both go through AttemptLoginAsync, whose
 * _attempting flag allows one attempt at a time. A successful login sets App.CurrentUser, writes
 * an audit entry and closes through CloseWithResult.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Services;
using pos_app.Shared.Services.Diagnostics;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Windows;

public partial class LoginWindow : Window
{
    /// <summary>
    /// The admin and employee failure branches show this same text.
    /// </summary>
    internal const string WrongPasswordMessage = "كلمة المرور غير صحيحة";

    /// <summary>
    /// Set only by CloseWithResult, so the caller can read the outcome even when the window was
    /// opened with Show() and has no DialogResult.
    /// </summary>
    public bool LoginSuccessful { get; private set; }
    /// <summary>
    /// True while an attempt is awaiting the user service; a second Enter or click during that time
    /// returns at once.
    /// </summary>
    private bool _attempting;

    public LoginWindow()
    {
        InitializeComponent();
        // The combo box stays empty until LoadActiveUsersAsync finishes, because the user list is
        // fetched only after the window has loaded.
        Loaded += async (s, e) =>
        {
            // BringToFront does nothing until the window handle exists, which is why later events
            // call it again.
            BringToFront();
            await LoadActiveUsersAsync();
        };

        // عند أول ظهور للنافذة نحاول إبرازها +
        // نضمن فوكس حقل كلمة المرور فلا يستوعب تايب الـ PIN داخل حقل المستخدم.
        ContentRendered += (_, _) =>
        {
            BringToFront();
            // محاولة ثانية بعد أن يستقر الـ layout — وإلا قد يبقى الفوكس خلف شاشة التحميل
            Dispatcher.BeginInvoke(new Action(() => BringToFront()), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        };
        // Fires on every reactivation, such as after a message box closes, so focus goes back to
        // the password box each time.
        Activated += (_, _) =>
        {
            // كثير من الرسائل تأتي من الخلف فيرجع الفوكس لحقل اسم المستخدم؛ نجبر فوكس كلمة المرور.
            Keyboard.Focus(PasswordBox);
            PasswordBox.Focus();
        };
        // إن تصغّرت — استعدها فوراً بملء الشاشة
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized)
            {
                // Restores to Maximized rather than Normal, so the sign-in screen never stays
                // minimized or shrinks back to a smaller window.
                WindowState = WindowState.Maximized;
                BringToFront();
            }
        };
    }

    /// <summary>
    /// نبرز نافذة الدخول فوق أي برنامج آخر.
    /// Windows يمنع سرقة الفوكس من تطبيق آخر نشط، فنستخدم SetForegroundWindow + AttachThreadInput
    /// Topmost مؤقت، ونركّز حقل كلمة المرور فوراً حتى لا يستوعب التايب حقل اسم الموظف.
    /// </summary>
    private void BringToFront()
    {
        // Any failure in the interop or focus calls is swallowed, so the window still shows.
        try
        {
            // لو كانت مصغرة نعيدها بملء الشاشة لتُبرَز
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Maximized;

            var helper = new System.Windows.Interop.WindowInteropHelper(this);
            var windowHandle = helper.Handle;
            // The handle is zero before the native window is created; with no handle there is
            // nothing to raise.
            if (windowHandle == IntPtr.Zero) return;

            var foregroundWindow = GetForegroundWindow();
            // The thread that owns the current foreground window, which may belong to another
            // process.
            var foregroundThreadId = GetWindowThreadProcessId(foregroundWindow, out _);
            var currentThreadId = GetCurrentThreadId();
            bool threadsAttached = false;

            try
            {
                // Joining the two threads' input queues lets the foreground calls succeed where
                // Windows would otherwise refuse. The join is skipped when this thread already
                // owns the foreground window.
                if (foregroundThreadId != currentThreadId)
                    threadsAttached = AttachThreadInput(foregroundThreadId, currentThreadId, true);

                // Topmost is switched on and then off, which lifts the window above the others for
                // a moment without pinning it above every later window.
                Topmost = true;
                BringWindowToTop(windowHandle);
                // Several calls are made in a row because each can be refused under different
                // foreground rules; their return values are ignored.
                SwitchToThisWindow(windowHandle, true);
                SetForegroundWindow(windowHandle);
                Activate();
                Topmost = false;

                Keyboard.Focus(PasswordBox);
                PasswordBox.Focus();
            }
            finally
            {
                // Detaches only if the attach succeeded. It runs in finally, so the queues are
                // never left joined after an exception.
                if (threadsAttached)
                    AttachThreadInput(foregroundThreadId, currentThreadId, false);
            }
        }
        catch
        {
            // لا تُعطّل ظهور نافذة الدخول بسبب مشكلة إبراز الفوكس.
        }
    }

    /// <summary>
    /// Win32 imports used only by BringToFront.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool BringWindowToTop(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    private void RoleComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // لما يختار موظف نمسح كلمة المرور القديمة ونخلي الفوكس بحقل الباسورد
        PasswordBox.Clear();
        // Clearing the box here means a password typed for one account is never submitted for
        // another.
        PasswordBox.Focus();
    }

    /// <summary>
    /// One combo box row, shown through DisplayMemberPath. UserId is null for the administrator
    /// row, and Role ("Employee" or "Admin") decides which validation path AttemptLoginCoreAsync
    /// takes.
    /// </summary>
    private class UserOption
    {
        public int? UserId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
    }

    private async Task LoadActiveUsersAsync()
    {
        var users = new List<UserOption>();

        // قراءة الموظفين من قاعدة البيانات، مع استبعاد المعطّلين وإعداد «ظهور المدير» من إعدادات الدخول
        var loginSettings = SettingsService.Load().Login;
        // The scope is disposed once the list is built, so the scoped user service does not
        // outlive this call.
        using (var scope = App.ServiceProvider.CreateScope())
        {
            var userService = scope.ServiceProvider.GetRequiredService<IUserService>();
            var employees = await userService.GetAllEmployeesAsync();

            // Skips employees whose Id is in DisabledEmployeeIds. For example, ids 1, 2 and 3 with
            // {2} disabled give two rows.
            foreach (var emp in employees.Where(e => !loginSettings.DisabledEmployeeIds.Contains(e.Id)))
            {
                users.Add(new UserOption
                {
                    DisplayName = emp.Username,
                    Role = "Employee",
                    UserId = emp.Id,
                    Username = emp.Username
                });
            }

            // حساب المدير: يظهر حسب إعداد «ظهور المدير» فقط
            if (loginSettings.ShowAdmin)
            {
                // The administrator row is appended last, so index 0 is the first remaining
                // employee, or the administrator when no employees remain.
                users.Add(new UserOption
                {
                    DisplayName = "مدير النظام",
                    Role = "Admin",
                    UserId = null,
                    Username = "مدير النظام"
                });
            }
        }

        RoleComboBox.ItemsSource = users;
        // With an empty list nothing is selected, and a login attempt then shows the
        // choose-account warning.
        if (users.Count > 0) RoleComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// يغلق النافذة ويضبط DialogResult — بأمان حتى لو النافذة اتعرضت بـ
    /// Show() لا ShowDialog() (في هذي الحالة DialogResult.set يرمي
    /// InvalidOperationException فنتجاهله ونستدعي Close مباشرة).
    /// </summary>
    private void CloseWithResult(bool success)
    {
        // Set before DialogResult, because assigning DialogResult on a modal window already starts
        // closing it.
        LoginSuccessful = success;
        try { DialogResult = success; }
        catch (InvalidOperationException) { }
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        CloseWithResult(false);
    }

    /// <summary>
    /// Event handlers must be async void; the work goes through the one guarded path.
    /// </summary>
    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        await AttemptLoginAsync();
    }

    private async void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marked handled before the await so Enter is not also processed by other handlers.
            e.Handled = true;
            await AttemptLoginAsync();
        }
    }

    /// <summary>
    /// A window-level preview handler, so it sees keys before the focused password box does.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CloseWithResult(false);
            e.Handled = true;
        }
        else if (!RoleComboBox.IsDropDownOpen)
        {
            // تنقّل بين الحسابات بالأسهم (بدون فتح قائمة الاختيار) لتسريع الدخول
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                // Selection wraps around. With 3 accounts, Down from index 2 gives (2+1)%3 = 0 and
                // Up from 0 gives (0-1+3)%3 = 2. With nothing selected (-1), Down gives 0.
                int index = RoleComboBox.SelectedIndex;
                int count = RoleComboBox.Items.Count;
                if (count > 0)
                {
                    if (e.Key == Key.Down)
                        RoleComboBox.SelectedIndex = (index + 1) % count;
                    else
                        RoleComboBox.SelectedIndex = (index - 1 + count) % count;
                    // Marked handled only when the selection moved; otherwise the arrows reach
                    // other controls.
                    e.Handled = true;
                }
            }
        }
    }

    // يمنع دخولين متوازيين (ضغط الزر + Enter معاً)
    private async Task AttemptLoginAsync()
    {
        // Everything runs on the UI thread, so a plain bool check is enough to make a second call
        // during the await return.
        if (_attempting) return;
        _attempting = true;
        try
        {
            await AttemptLoginCoreAsync();
        }
        finally
        {
            // Reset in finally so an exception from validation does not block every later attempt.
            _attempting = false;
        }
    }

    private async Task AttemptLoginCoreAsync()
    {
        string password = PasswordBox.Password;
        // Empty or whitespace-only passwords are rejected before any service call.
        if (string.IsNullOrWhiteSpace(password))
        {
            DialogHelper.ShowWarning("الرجاء إدخال كلمة المرور", "خطأ");
            return;
        }
        var selectedUser = RoleComboBox.SelectedItem as UserOption;
        if (selectedUser == null)
        {
            DialogHelper.ShowWarning("الرجاء اختيار نوع الحساب", "خطأ");
            return;
        }
        using (var scope = App.ServiceProvider.CreateScope())
        {
            var userService = scope.ServiceProvider.GetRequiredService<IUserService>();
            // Role comes from LoadActiveUsersAsync. Any value other than "Admin" or "Employee"
            // does nothing and leaves the window open.
            if (selectedUser.Role == "Admin")
            {
                bool ok = await userService.ValidateAdminPasswordAsync(password);
                if (ok)
                {
                    // The administrator's User is built here with every permission flag true
                    // rather than loaded from the service, and its Username matches the
                    // administrator row's display name.
                    App.CurrentUser = new pos_app.Models.User
                    {
                        Username = "مدير النظام",
                        Role = "Admin",
                        IsActive = true,
                        Permission = new pos_app.Models.UserPermission
                        {
                            CanAccessSales = true,
                            CanAccessReturns = true,
                            CanAccessInvoices = true,
                            CanAccessInventory = true,
                            CanAccessPurchases = true,
                            CanAccessCustomers = true,
                            CanAccessExpenses = true,
                            CanAccessStatistics = true,
                            CanAccessSettings = true,
                            CanEditSalePrice = true,
                            CanViewStock = true,
                            CanEditReturnPrice = true,
                            CanViewReturnStock = true,
                            CanAddCustomer = true,
                            CanEditCustomer = true
                        }
                    };
                    AuditService.Log("Login", "System", null, "مدير النظام", null);
                    AppLog.Breadcrumb("دخول ناجح", "مدير النظام");
                    CloseWithResult(true);
                }
                else
                {
                    AppLog.Warn("Login", "محاولة دخول فاشلة — كلمة مرور المدير غير صحيحة");
                    DialogHelper.ShowError(WrongPasswordMessage, "خطأ");
                    // Clearing and refocusing means the next attempt starts with an empty box.
                    PasswordBox.Clear();
                    PasswordBox.Focus();
                }
            }
            else if (selectedUser.Role == "Employee")
            {
                // Checks by username, not UserId, and returns the matching user or null.
                var user = await userService.ValidateEmployeePasswordAsync(selectedUser.Username, password);
                if (user != null)
                {
                    App.CurrentUser = user;
                    AuditService.Log("Login", "System", null, user.Username, null);
                    AppLog.Breadcrumb("دخول ناجح", $"موظف: {user.Username}");
                    CloseWithResult(true);
                }
                else
                {
                    // The log records the username but never the password.
                    AppLog.Warn("Login", $"محاولة دخول فاشلة للموظف «{selectedUser.Username}» — كلمة مرور خاطئة أو غير مُعيَّنة");
                    DialogHelper.ShowError(WrongPasswordMessage, "خطأ");
                    PasswordBox.Clear();
                    PasswordBox.Focus();
                }
            }
        }
    }
}
