/*
 * Saves the first-run database choice through DatabaseConfigManager: a single-PC SQLite database,
 * a shared SQL Server, or a hand-off to MigrationWindow. For SQL Server there are two routes. This
 * machine can be prepared with SqlBootstrapService, or a server can be found with ServerDiscovery
 * and joined with a PIN through CashierJoinClient. In both cases Continue saves only when
 * _connectionTested and _connectionSuccessful are both true. Those flags, _join and the bootstrap
 * password and instance are shared state; editing the address, switching option or changing the
 * PIN clears parts of it, so an earlier result cannot be saved for a different server. Slow work
 * runs under Task.Run, and the window refuses to close while bootstrap runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;
using pos_app.Configuration;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Setup
{
    public partial class DatabaseSetupWindow : Window
    {
        /// <summary>
        /// True once any test outcome, success or failure, exists for the current address; the SQL
        /// Server path of ContinueButton_Click refuses to save until it is set.
        /// </summary>
        private bool _connectionTested = false;
        /// <summary>
        /// Only read together with _connectionTested; SQL error 4060 also counts as success, and a
        /// finished bootstrap sets both flags without a separate test.
        /// </summary>
        private bool _connectionSuccessful = false;
        // كلمة سر السيرفر وحقنتها — تُولَّد على هذا الجهاز (سيرفر) أو تُجلب من جهاز السيرفر (كاشير)
        private string _bootstrapPassword;
        /// <summary>
        /// Both bootstrap values stay null until BootstrapButton_Click succeeds; they go into the
        /// saved config in Server mode and into MigrationWindow.
        /// </summary>
        private string _bootstrapInstance;
        /// <summary>
        /// Set for the whole bootstrap run; the Closing handler and CancelButton_Click both read it
        /// to keep the window open until the run ends.
        /// </summary>
        private bool _bootstrapRunning;
        /// <summary>
        /// Reused by ContinueButton_Click only when Joined is true; otherwise it joins again there.
        /// </summary>
        private CashierJoinClient.JoinResult _join;   // نتيجة الانضمام (لجلب كلمة السر)

        // وصلات اختبارية (بدون SQL Server حقيقي): بديل الاتصال بالخادم الرئيسي
        // وبديل تأكيد إلغاء الإعداد
        internal static Func<string, string, string> TestMasterConnectionForTest;
        /// <summary>
        /// When set, this hook answers the cancel prompt; TestMasterConnectionForTest receives the
        /// password and instance and returns the whole master connection string, bypassing
        /// SqlServerDefaults.
        /// </summary>
        internal static Func<bool> ConfirmCancelForTest;
        // تجاوز دور الجهاز — للاختبار فقط
        internal static string DeviceRoleForTest;

        /// <summary>
        /// Order matters: the named controls exist only after InitializeComponent, and
        /// ApplyEditionLayout hides, checks and reads them.
        /// </summary>
        public DatabaseSetupWindow()
        {
            InitializeComponent();
            ApplyResponsiveScale();
            ApplyEditionLayout();
            // تغيير رمز الانضمام يُسقط نتيجة الانضمام السابقة فيُعاد التحقق
            JoinPinTextBox.TextChanged += (_, _) => { _join = null; _connectionTested = false; };
            Closing += (_, e) => { e.Cancel = _bootstrapRunning; }; // لا إغلاق والتجهيز جار
        }

        /// <summary>إصدار الشبكة: اختيار قاعدة البيانات مُثبَّت على SQL Server فقط
        /// (لا SQLite ولا ترحيل).</summary>
        private void ApplyEditionLayout()
        {
            // Any failure while adjusting the layout is swallowed, keeping whatever layout had
            // been applied up to that point.
            try
            {
                // Other editions keep all three options, and the bootstrap panel stays collapsed
                // as declared in the XAML.
                if (EditionInfo.Current != Edition.Network)
                    return;

                if (SQLiteOption != null) SQLiteOption.Visibility = Visibility.Collapsed;
                if (MigrationOption != null) MigrationOption.Visibility = Visibility.Collapsed;
                if (SqlServerOption != null)
                {
                    // Checking SQL Server raises Checked; the explicit call then also shows the
                    // settings panel, clears the test flags and hides the error line.
                    SqlServerOption.IsChecked = true;
                    DatabaseOption_Changed(SqlServerOption, new RoutedEventArgs());
                }
                if (ServerBootstrapPanel != null) ServerBootstrapPanel.Visibility = Visibility.Visible;

                // كاشير: لا تجهيز على هذا الجهاز، والبحث عن السيرفر تلقائي
                string role = ReadDeviceRole();
                if (role == "cashier")
                {
                    if (ServerBootstrapPanel != null) ServerBootstrapPanel.Visibility = Visibility.Collapsed;
                    // Discovery waits for Loaded so it starts once the window is shown;
                    // DiscoverButton is passed as sender because the handler casts sender to
                    // Button.
                    Loaded += (_, _) =>
                    {
                        // Any exception from starting discovery is ignored so the window still
                        // opens.
                        try { DiscoverButton_Click(DiscoverButton, new RoutedEventArgs()); } catch { }
                    };
                }
                else if (role == "server")
                {
                    // التجهيز فشل وقت التثبيت — إعادة المحاولة
                    ShowBootstrapStatus("لم يكتمل تجهيز السيرفر أثناء التثبيت — اضغط الزرّ للمحاولة مجدداً.", false);
                }
            }
            catch { }
        }

        /// <summary>قيمة server/cashier تكتبها صفحة التثبيت في مجلد البرنامج.</summary>
        private static string ReadDeviceRole()
        {
            // A set test override wins even when the file exists.
            if (DeviceRoleForTest != null) return DeviceRoleForTest;
            try
            {
                string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device-role.txt");
                // A missing or unreadable file gives an empty string, which matches neither role
                // and leaves the bootstrap panel visible with no status; a file holding " Cashier"
                // plus a newline reads as "cashier".
                return File.Exists(p) ? File.ReadAllText(p).Trim().ToLowerInvariant() : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Disables the button and raises _bootstrapRunning first, so a second click, Cancel or
        /// closing cannot interfere while SqlBootstrapService.Run works on a worker thread.
        /// </summary>
        private async void BootstrapButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = (Button)sender;
            btn.IsEnabled = false;
            _bootstrapRunning = true;
            var original = btn.Content;
            btn.Content = "جار التجهيز… (قد يستغرق دقائق)";
            ShowBootstrapStatus("جار تثبيت وتجهيز قاعدة البيانات — لا تغلق النافذة…", null);

            try
            {
                // The await resumes on the UI thread, so the control updates below run where WPF
                // needs them.
                var result = await System.Threading.Tasks.Task.Run(() => SqlBootstrapService.Run(null));

                if (result.Success)
                {
                    // بعد نجاح تمهيد SQL Server — أنشئ قاعدة البيانات والجداول الآن على
                    // هذا الجهاز قبل إكمال الإعداد.
                    btn.Content = "جار إنشاء قاعدة البيانات…";
                    ShowBootstrapStatus("جار إنشاء قاعدة البيانات والجداول…", null);
                    // The database is created over loopback because this machine is the server;
                    // the connection uses result.Password and result.Instance, while the values
                    // kept for the config come from PasswordForConfig and InstanceForConfig.
                    var localIP = "127.0.0.1";
                    var connStr = SqlServerDefaults.BuildConnectionString(localIP, result.Password, result.Instance);
                    var (dbReady, dbError) = await System.Threading.Tasks.Task.Run(() => EnsureSqlServerDatabase(connStr));
                    // On failure the method returns with the flags untouched; finally still
                    // restores the button.
                    if (!dbReady)
                    {
                        ShowBootstrapStatus("✗ " + dbError, false);
                        return;
                    }
                    _bootstrapPassword = result.PasswordForConfig;
                    _bootstrapInstance = result.InstanceForConfig;
                    // Setting the text raises ServerIPTextBox_TextChanged at once, which clears
                    // both flags and _join, so the flags must be set after this line.
                    ServerIPTextBox.Text = localIP;
                    _connectionTested = true;
                    _connectionSuccessful = true;
                    ShowBootstrapStatus("✓ تم تجهيز السيرفر وإنشاء قاعدة البيانات — اضغط «متابعة» لإكمال الإعداد", true);
                }
                else
                {
                    ShowBootstrapStatus("✗ " + result.Error, false);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the user sees a fixed retry message.
                StartupLog.Write("تجهيز السيرفر: خطأ", ex.Message);
                ShowBootstrapStatus("✗ تعذّر تجهيز السيرفر. أعد المحاولة، وإن تكرّر تواصل مع الدعم الفني على واتساب 0900000000", false);
            }
            finally
            {
                _bootstrapRunning = false;
                btn.IsEnabled = true;
                btn.Content = original;
            }
        }

        /// <summary>
        /// Uses the ServerBootstrapRunner hook when it is set, otherwise SqlBootstrapService; the
        /// tuple is (ready, error text), and the text is shown after a cross.
        /// </summary>
        private static (bool, string) EnsureSqlServerDatabase(string connectionString)
            => ServerBootstrapRunner.EnsureDatabaseForTest?.Invoke(connectionString)
               ?? SqlBootstrapService.EnsureDatabase(connectionString);

        /// <summary>
        /// Three-state status: null means in progress, true success and false failure, each in its
        /// own colour; the text stays visible until replaced.
        /// </summary>
        private void ShowBootstrapStatus(string msg, bool? success)
        {
            BootstrapStatusText.Text = msg;
            BootstrapStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                success == null ? System.Windows.Media.Color.FromRgb(71, 85, 105)
                : success == true ? System.Windows.Media.Color.FromRgb(21, 128, 61)
                : System.Windows.Media.Color.FromRgb(220, 38, 38));
            BootstrapStatusText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Scales the 550×650 design size by primary screen width over 1200, clamped to 0.67–1.8:
        /// 1920 px gives 1.6 and 880×1040, 800 px clamps to 0.67 and about 369×436, 2560 px clamps
        /// to 1.8 and 990×1170.
        /// </summary>
        private void ApplyResponsiveScale()
        {
            var designWidth = 1200.0;
            var currentWidth = SystemParameters.PrimaryScreenWidth;
            var scale = Math.Max(0.67, Math.Min(currentWidth / designWidth, 1.8));
            Width = 550 * scale;
            Height = 650 * scale;
        }

        private void DatabaseOption_Changed(object sender, RoutedEventArgs e)
        {
            // Checked fires for SQLiteOption while InitializeComponent is still parsing the XAML,
            // before the panel and text blocks exist, so the handler returns until they are
            // created.
            if (SqlServerSettingsPanel == null || ConnectionStatusText == null || ErrorMessageText == null)
                return;

            if (SqlServerOption != null && SqlServerOption.IsChecked == true)
            {
                SqlServerSettingsPanel.Visibility = Visibility.Visible;
                // Choosing SQL Server always starts untested, even after a bootstrap had set the
                // flags; leaving it keeps the flags, but the other branches of Continue never read
                // them.
                _connectionTested = false;
                _connectionSuccessful = false;
                ConnectionStatusText.Visibility = Visibility.Collapsed;
            }
            else
            {
                SqlServerSettingsPanel.Visibility = Visibility.Collapsed;
            }

            // إخفاء رسالة الخطأ عند تغيير الخيار
            HideError();
        }

        private void ServerIPTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (ConnectionStatusText == null || ErrorMessageText == null)
                return;

            // Any address edit, including those made by bootstrap and discovery, voids the
            // previous test and join, since both belong to one server.
            _connectionTested = false;
            _connectionSuccessful = false;
            _join = null;

            ConnectionStatusText.Visibility = Visibility.Collapsed;
            HideError();
        }

        /// <summary>
        /// Keeps only digits, so "12-345" gives "12345", which then fails the six-digit check;
        /// MaxLength 6 counts separators too.
        /// </summary>
        private string PinDigits()
            => new string((JoinPinTextBox.Text ?? "").Where(char.IsDigit).ToArray());

        /// <summary>
        /// True when the address or PIN changed while a test was awaiting, so its result no longer
        /// belongs to what the boxes hold.
        /// </summary>
        private bool IsStaleTest(string serverIP, string pin)
            => ServerIPTextBox.Text.Trim() != serverIP || PinDigits() != pin;

        /// <summary>
        /// The address counts as this device when it is one of this machine's LAN addresses or a
        /// loopback name; anything else is treated as a cashier reaching another machine.
        /// </summary>
        private static bool IsThisDevice(string serverIP)
            => DatabaseConfigManager.GetLocalLanIPs().Contains(serverIP)
               || serverIP == "127.0.0.1" || serverIP == "localhost";

        /// <summary>
        /// Validates the address, optionally joins with the PIN to get SQL credentials, then opens
        /// a master connection; every outcome sets _connectionTested and maps SQL error numbers to
        /// user messages.
        /// </summary>
        private async void TestConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed before the IPv4 check, so surrounding spaces are accepted but host names are
            // not.
            var serverIP = ServerIPTextBox.Text.Trim();

            // التحقق من صحة IP
            if (!IsValidIPAddress(serverIP))
            {
                ShowConnectionStatus("عنوان السيرفر غير صحيح", false);
                return;
            }

            // عرض رسالة التحميل
            TestConnectionButton.IsEnabled = false;
            TestConnectionButton.Content = "جاري الاختبار...";
            ConnectionStatusText.Visibility = Visibility.Collapsed;
            HideError();

            // Cleared before each attempt so a failed join here cannot leave an older successful
            // result in place.
            _join = null;
            var pin = PinDigits();
            bool cashier = !IsThisDevice(serverIP);

            try
            {
                // Starts from the bootstrap values, which are null unless bootstrap succeeded in
                // this window.
                var sqlPassword = _bootstrapPassword;
                var sqlInstance = _bootstrapInstance;
                // A cashier with no PIN skips joining and connects with the default password; a
                // wrong PIN length stops before any network call.
                if (cashier && pin.Length > 0)
                {
                    if (pin.Length != 6)
                    {
                        ShowError("رمز الانضمام 6 أرقام — تأكد منه من شاشة السيرفر");
                        JoinPinTextBox.Focus();
                        return;
                    }
                    // Join runs on a worker thread; only PIN errors stop here, while other failure
                    // reasons fall through and the connection is tried with the credentials the
                    // result carries.
                    var join = await System.Threading.Tasks.Task.Run(() => CashierJoinClient.Join(serverIP, pin));
                    if (IsStaleTest(serverIP, pin)) return;
                    if (CashierJoinClient.IsPinError(join.Reason))
                    {
                        ShowError(CashierJoinClient.PinErrorMessage(join.Reason));
                        JoinPinTextBox.Focus();
                        return;
                    }
                    _join = join;
                    sqlPassword = join.SqlPassword;
                    sqlInstance = join.SqlInstance;
                }

                // Without the hook, a null password falls back to
                // SqlServerDefaults.ResolvePassword(); the instance is passed as is, possibly
                // null.
                string masterConnStr = TestMasterConnectionForTest?.Invoke(sqlPassword, sqlInstance)
                    ?? SqlServerDefaults.BuildMasterConnectionString(
                        serverIP, sqlPassword ?? SqlServerDefaults.ResolvePassword(), sqlInstance);
                using var connection = new SqlConnection(masterConnStr);
                // Opening the connection is the whole test; the using declaration disposes it when
                // the try block ends.
                await connection.OpenAsync();
                if (IsStaleTest(serverIP, pin)) return;

                // نجاح الاتصال
                _connectionTested = true;
                _connectionSuccessful = true;
                ShowConnectionStatus("تم الاتصال بالسيرفر بنجاح — اضغط «متابعة»", true);
            }
            catch (SqlException sqlEx)
            {
                if (IsStaleTest(serverIP, pin)) return;
                _connectionTested = true;
                _connectionSuccessful = false;

                // SQL Server numbers: 2, 53 and -1 mean the server could not be reached, 18456 is
                // a failed login, and 4060 means the login worked but the requested database could
                // not be opened. For 18456 on an unjoined cashier, no PIN asks for one and a PIN
                // that did not join shows the handshake reason.
                string errorMsg = sqlEx.Number switch
                {
                    2 or 53 or -1 => "لا يمكن الوصول إلى السيرفر - تأكد من:\n• العنوان صحيح\n• جهاز السيرفر يعمل\n• هذا الجهاز على شبكة المحل نفسها",
                    18456 => (cashier && !(_join?.Joined ?? false))
                        ? (pin.Length == 0
                            ? "هذا السيرفر يطلب رمز الانضمام — اكتبه من شاشة السيرفر («ربط جهاز كاشير جديد») ثم أعد الاختبار"
                            : CashierJoinClient.HandshakeErrorMessage(_join?.Reason))
                        : "رفض السيرفر بيانات الدخول. تواصل مع الدعم الفني على واتساب 0900000000",
                    4060 => "الخادم متاح - سيتم إنشاء قاعدة البيانات تلقائيا",
                    _ => "تعذّر الاتصال بالسيرفر. أعد المحاولة، وإن تكرّر تواصل مع الدعم الفني على واتساب 0900000000"
                };

                if (sqlEx.Number == 4060)
                    _connectionSuccessful = true; // يُحسب كناجح

                ShowConnectionStatus(errorMsg, _connectionSuccessful);

                // سبب الفشل الحقيقي يبقى في دفتر الأخطاء لا في رأس العميل
                StartupLog.Write($"اختبار الاتصال: خطأ {sqlEx.Number}", sqlEx.Message);
            }
            catch (Exception ex)
            {
                if (IsStaleTest(serverIP, pin)) return;
                _connectionTested = true;
                _connectionSuccessful = false;
                ShowConnectionStatus("تعذّر الاتصال بالسيرفر. أعد المحاولة، وإن تكرّر تواصل مع الدعم الفني على واتساب 0900000000", false);
                StartupLog.Write("اختبار الاتصال: خطأ", ex.Message);
            }
            finally
            {
                // إعادة تفعيل الزر
                TestConnectionButton.IsEnabled = true;
                TestConnectionButton.Content = "اختبار الاتصال";
            }
        }

        /// <summary>
        /// Prefixes a tick or cross and colours the line by isSuccess; DiscoverButton_Click also
        /// uses the success form for its found message.
        /// </summary>
        private void ShowConnectionStatus(string message, bool isSuccess)
        {
            ConnectionStatusText.Text = isSuccess ? $"✓ {message}" : $"✗ {message}";
            ConnectionStatusText.Foreground = isSuccess 
                ? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#10B981"))
                : new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#DC2626"));
            ConnectionStatusText.Visibility = Visibility.Visible;
        }

        private bool IsValidIPAddress(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip)) return false;
            
            // تحقق من صيغة عنوان IPv4
            var ipPattern = @"^((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$";
            return Regex.IsMatch(ip, ipPattern);
        }

        /// <summary>
        /// Only the SQL Server branch depends on the test flags; migration hands off to
        /// MigrationWindow and SQLite saves at once.
        /// </summary>
        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SqlServerOption.IsChecked == true)
                {
                    // Checks run in order: untested, then failed, then the address is validated
                    // again, since it is read from the box anew.
                    if (!_connectionTested)
                    {
                        ShowError("يجب اختبار الاتصال أولا");
                        return;
                    }

                    if (!_connectionSuccessful)
                    {
                        ShowError("فشل الاتصال - تحقق من الإعدادات");
                        return;
                    }

                    var serverIP = ServerIPTextBox.Text.Trim();
                    if (!IsValidIPAddress(serverIP))
                    {
                        ShowError("عنوان السيرفر غير صحيح");
                        return;
                    }

                    // هل هذا الجهاز هو السيرفر؟
                    var localIPs = DatabaseConfigManager.GetLocalLanIPs();
                    bool isThisDevice = localIPs.Contains(serverIP) || serverIP == "127.0.0.1" || serverIP == "localhost";
                    // Mode decides which credentials are saved: Server takes the bootstrap values,
                    // Cashier takes the join result.
                    string mode = isThisDevice ? DeploymentMode.Server : DeploymentMode.Cashier;

                    // These end up in WhatsAppApiKey and ParentSlug and stay null in Server mode.
                    string hintKey = null, salt = null;
                    if (mode == DeploymentMode.Cashier)
                    {
                        var pin = PinDigits();
                        string joinReason;
                        if (!string.IsNullOrEmpty(pin))
                        {
                            if (pin.Length != 6)
                            {
                                ShowError("رمز الانضمام 6 أرقام — تأكد منه من شاشة السيرفر");
                                JoinPinTextBox.Focus();
                                return;
                            }
                            // Reuses a successful join from the test; otherwise joins again
                            // synchronously with the same address and PIN.
                            if (_join?.Joined != true) _join = CashierJoinClient.Join(serverIP, pin);
                            hintKey = _join.ApiKey;
                            salt = _join.ParentSlug;
                            joinReason = _join.Reason;
                            // A PIN error stops only when no key came back; any other reason
                            // without a key reaches the prompt below.
                            if (string.IsNullOrEmpty(hintKey) && CashierJoinClient.IsPinError(joinReason))
                            {
                                ShowError(CashierJoinClient.PinErrorMessage(joinReason));
                                JoinPinTextBox.Focus();
                                return;
                            }
                        }
                        else
                        {
                            // بلا رمز انضمام — جلب المفتاح مباشرة من السيرفر
                            var (k, r) = CashierJoinClient.FetchApiKey(serverIP);
                            // No join happens on this path, so _join is not set here and the saved
                            // SqlPassword and SqlInstance come out null.
                            hintKey = k;
                            joinReason = r;
                        }

                        // An empty key is not fatal: the user can save anyway or go back, and
                        // going back changes nothing.
                        if (string.IsNullOrEmpty(hintKey))
                        {
                            bool proceed = DialogHelper.ConfirmDanger(
                                $"تعذر الاتصال بخدمة الواتساب على السيرفر:\n\n{CashierJoinClient.HandshakeErrorMessage(joinReason)}\n\nماذا تريد أن تفعل؟\n• «المتابعة بلا اتصال»: البرنامج سيعمل ويعيد الاتصال تلقائيا عندما يصبح السيرفر جاهزا.\n• «العودة للتصحيح»: لتصحيح الإعدادات (مثلا تحديث السيرفر أولا).",
                                "خدمة الواتساب على السيرفر",
                                "المتابعة بلا اتصال", "العودة للتصحيح");
                            if (!proceed) return;
                        }
                    }

                    // Either credential can be null, for example in Server mode after a plain test
                    // without bootstrap.
                    var serverConfig = new DatabaseConfig
                    {
                        DatabaseType = "SqlServer",
                        Mode = mode,
                        ServerIP = serverIP,
                        WhatsAppApiKey = hintKey,                 // مفتاح خدمة الواتساب (السيرفر → كاشير)
                        ParentSlug = salt,
                        SqlPassword = mode == DeploymentMode.Server ? _bootstrapPassword : _join?.SqlPassword,
                        SqlInstance = mode == DeploymentMode.Server ? _bootstrapInstance : _join?.SqlInstance
                    };

                    // DialogResult is set only after a successful save, so a failed save keeps the
                    // window open with an error.
                    if (!SaveOrShow(serverConfig)) return;
                    DialogResult = true;
                    Close();
                }
                else if (MigrationOption.IsChecked == true)
                {
                    // Migration receives the bootstrap credentials, possibly null; this window
                    // closes only when MigrationWindow returns true, otherwise the user stays here
                    // to choose again.
                    var migrationWindow = new MigrationWindow
                    {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        ServerPassword = _bootstrapPassword,
                        ServerInstance = _bootstrapInstance
                    };

                    if (migrationWindow.ShowDialog() == true)
                    {
                        DialogResult = true;
                        Close();
                    }
                }
                else
                {
                    // SQLite Single PC
                    var sqliteConfig = new DatabaseConfig
                    {
                        DatabaseType = "SQLite",
                        Mode = DeploymentMode.SinglePc,
                        ServerIP = null
                    };

                    // No connection test applies here; the config carries no server address.
                    if (!SaveOrShow(sqliteConfig)) return;
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any branch, including the synchronous join and key fetch, land
                // here and leave the window open.
                ShowError("تعذّر إكمال الإعداد. أعد المحاولة، وإن تكرّر تواصل مع الدعم الفني على واتساب 0900000000");
                StartupLog.Write("نافذة الإعداد: خطأ", ex.Message);
            }
        }

        /// <summary>
        /// Returns false after logging DatabaseConfigManager.LastError and showing a generic
        /// message, so callers just return.
        /// </summary>
        private bool SaveOrShow(DatabaseConfig config)
        {
            if (DatabaseConfigManager.SaveConfig(config)) return true;
            StartupLog.Write("حفظ الإعدادات فشل", DatabaseConfigManager.LastError ?? "");
            ShowError("تعذّر حفظ الإعدادات على هذا الجهاز. تواصل مع الدعم الفني على واتساب 0900000000");
            return false;
        }

        private async void DiscoverButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = (Button)sender;
            btn.IsEnabled = false;
            var original = btn.Content;
            btn.Content = "جار البحث…";
            HideError();
            try
            {
                // Searches on a worker thread; putting the first result into the box clears any
                // earlier test and join through ServerIPTextBox_TextChanged.
                var found = await System.Threading.Tasks.Task.Run(() => ServerDiscovery.FindAll());
                if (found.Count > 0)
                {
                    ServerIPTextBox.Text = found[0];
                    ShowConnectionStatus("وجد سيرفر المنارة على: " + found[0] + " — اكتب رمز الانضمام ثم اضغط «اختبار الاتصال»", true);
                    // With several servers the first stays in the box, but all are listed so the
                    // user can confirm it is the right one.
                    if (found.Count > 1)
                        ShowError("على هذه الشبكة أكثر من سيرفر: " + string.Join(" ، ", found) + "\nتأكد أن العنوان المكتوب هو سيرفر محلك (يظهر على شاشته في «ربط جهاز كاشير جديد»).");
                }
                else ShowError("لم يعثر على سيرفر تلقائيا — أدخل العنوان يدويا (يظهر على شاشة السيرفر في «ربط جهاز كاشير»)");
            }
            catch (Exception ex)
            {
                StartupLog.Write("البحث عن السيرفر: خطأ", ex.Message);
                ShowError("تعذر البحث — أدخل العنوان يدويا (يظهر على شاشة السيرفر في «ربط جهاز كاشير»)");
            }
            finally { btn.Content = original; btn.IsEnabled = true; }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Applies the same rule as the Closing handler: nothing may leave while bootstrap
            // runs.
            if (_bootstrapRunning)
            {
                ShowError("تجهيز السيرفر جار — انتظر حتى ينتهي");
                return;
            }
            // Declining the prompt returns to setup with all state intact.
            bool confirm = ConfirmCancelForTest?.Invoke()
                ?? DialogHelper.ConfirmDanger("إن ألغيت الإعداد سيُغلق البرنامج، ولن يعمل على هذا الجهاز حتى تكمله.",
                                              "إلغاء الإعداد", "إغلاق البرنامج", "العودة للإعداد");
            if (!confirm) return;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// All handlers share this single error line, so a new message replaces the old one.
        /// </summary>
        private void ShowError(string message)
        {
            ErrorMessageText.Text = message;
            ErrorMessageText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Most handlers call this before new work so an old message does not linger next to a new
        /// result.
        /// </summary>
        private void HideError()
        {
            if (ErrorMessageText == null) return;
            ErrorMessageText.Text = string.Empty;
            ErrorMessageText.Visibility = Visibility.Collapsed;
        }
    }
}
