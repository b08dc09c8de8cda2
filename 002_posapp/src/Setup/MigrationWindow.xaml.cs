/*
 * Lets the user pick a single-computer SQLite shop file or a flash-drive backup, test a SQL Server
 * address, copy the data there through SqliteToSqlServerMigrationService, and then save the
 * network settings. Choosing a source and testing the connection each set one half of the gate
 * that enables Start: a readable source path and a successful test. While a migration runs, its
 * CancellationTokenSource exists, and that blocks closing the window; progress reports flow back
 * into the bar. DialogResult is true only when both the copy and the config save succeeded, and
 * NetworkMoveOffer relies on that to stop asking at startup. A decoded flash copy is a temporary
 * file owned by the window and is deleted when it is replaced or when the window closes.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using pos_app.Configuration;
using pos_app.Data.Upgrade;
using pos_app.Shared.Services;
using pos_app;

namespace pos_app.Setup
{
    public partial class MigrationWindow : Window
    {
        /// <summary>
        /// Path that the migration will read. It is null whenever no source has been accepted,
        /// including while a flash copy is still being decoded or after a file failed the
        /// readability probe, so Start stays disabled.
        /// </summary>
        private string? _selectedSqlitePath;
        /// <summary>
        /// Init-only overrides. When null, ServerConnection falls back to the resolved defaults,
        /// and ConfigAfterMigration falls back to the values already saved in the config.
        /// </summary>
        internal string? ServerPassword { get; init; }
        internal string? ServerInstance { get; init; }

        /// <summary>
        /// The test hook wins when it is set and returns non-null. Otherwise the connection string
        /// is built from the IP plus the override or default password and instance, so the
        /// connection test and the migration use exactly the same string.
        /// </summary>
        internal string ServerConnection(string serverIP)
            => ServerConnectionForTest?.Invoke(serverIP)
               ?? SqlServerDefaults.BuildConnectionString(
                   serverIP, ServerPassword ?? SqlServerDefaults.ResolvePassword(),
                   ServerInstance ?? SqlServerDefaults.ResolveInstance());

        /// <summary>
        /// Static hook shared by every window instance. When set, it replaces the whole connection
        /// string for any IP.
        /// </summary>
        internal static Func<string, string>? ServerConnectionForTest;

        internal pos_app.Configuration.DatabaseConfig ConfigAfterMigration(string serverIP)
        {
            var localIPs = DatabaseConfigManager.GetLocalLanIPs();
            var isThisPC = localIPs.Contains(serverIP) || serverIP == "127.0.0.1" || serverIP == "localhost";
            var current = DatabaseConfigManager.LoadConfig();
            return new DatabaseConfig
            {
                DatabaseType = "SqlServer",
                Mode = isThisPC ? DeploymentMode.Server : DeploymentMode.Cashier,
                ServerIP = serverIP,
                // الكلمة التي بدّل بها العميل كلمة السر الثابتة تظل في ملف الإعداد
                SqlPassword = ServerPassword ?? current?.SqlPassword,
                SqlInstance = ServerInstance ?? current?.SqlInstance
            };
        }
        /// <summary>
        /// Written by the connection test but never read by any gate; only _connectionSuccessful
        /// decides whether Start is allowed.
        /// </summary>
        private bool _connectionTested;
        /// <summary>
        /// True after a successful open, and also after SqlException 4060, which the test accepts
        /// as reachable. Both UpdateStartButtonState and StartMigrationButton_Click check this
        /// flag.
        /// </summary>
        private bool _connectionSuccessful;
        /// <summary>
        /// Non-null exactly while a migration runs: it is created just before MigrateAsync and
        /// disposed and cleared in its finally block. Closing and CancelButton_Click use it to tell
        /// whether a migration is in progress.
        /// </summary>
        private System.Threading.CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// Set back to false if saving the config fails, so it means the data was copied and the
        /// settings were stored; CancelButton_Click turns it into DialogResult.
        /// </summary>
        private bool _migrationCompleted; // Flag to track successful migration
        /// <summary>
        /// Path of the decoded temporary file behind the current flash-copy source. It is null when
        /// the source is a plain file; DropFlashCopy deletes the file and resets this to null.
        /// </summary>
        internal string? OpenedFlashCopy { get; private set; }
        private bool _closed;

        public MigrationWindow()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it sets the window size, and before
            // auto-detection fills the controls.
            ApplyResponsiveScale();

            // السماح بالخروج فقط بعد إتمام العملية (أو إلغائها)
            Closing += (_, e) => { if (_cancellationTokenSource != null) e.Cancel = true; };

            // الملف المفكوك عن نسخة الفلاشة لا يُترك على القرص
            Closed += (_, _) => { _closed = true; DropFlashCopy(); };

            // Preselects the standard local pos.db when it exists, so the user usually only has to
            // test the server.
            AutoDetectLocalDatabase();
        }

        /// <summary>
        /// Scales the 600×700 design size by the screen width against a 1200-pixel baseline,
        /// clamped to 0.67–1.8. A 1920-wide screen gives 1.6 (960×1120), an 800-wide screen clamps
        /// to 0.67 (402×469), and a 2400-wide screen clamps to 1.8 (1080×1260).
        /// </summary>
        private void ApplyResponsiveScale()
        {
            const double designViewportWidth = 1200.0;

            var screenW = SystemParameters.PrimaryScreenWidth;
            var scale = Math.Max(0.67, Math.Min(screenW / designViewportWidth, 1.8));

            Width = 600 * scale;
            Height = 700 * scale;
        }

        private void AutoDetectLocalDatabase()
        {
            var localDbPath = NetworkMoveOffer.LocalFile;

            if (File.Exists(localDbPath))
            {
                SelectSource(localDbPath);
            }
        }

        // السيرفر هو هذا الجهاز: العنوان مقفل، ويُختبر الاتصال فور ظهور النافذة.
        internal void ForThisServer()
        {
            // Loopback passes IsValidIPAddress, and ConfigAfterMigration treats it as this PC, so
            // the saved mode will be Server. The box is disabled so the address can't be changed.
            ServerIPTextBox.Text = "127.0.0.1";
            ServerIPTextBox.IsEnabled = false;
            // Must be called before the window is shown; the test then starts after the first
            // render, so its status text appears in a visible window.
            ContentRendered += (_, _) =>
                TestConnectionButton_Click(TestConnectionButton, new RoutedEventArgs());
        }

        /// <summary>
        /// Decodes an encrypted flash backup into a plain file off the UI thread, then uses that
        /// file as the source. Until decoding finishes, the source is cleared and Browse is
        /// disabled, so neither Start nor a second pick can race it.
        /// </summary>
        internal async Task SelectFlashCopyAsync(string path)
        {
            // The previous decoded copy is removed first, so at most one temporary file exists per
            // window.
            DropFlashCopy();
            _selectedSqlitePath = null;
            SqlitePathTextBox.Text = path;
            SourceInfoText.Text = "نقرأ نسخة الفلاشة، انتظر قليلاً…";
            SourceInfoPanel.Visibility = Visibility.Visible;
            BrowseButton.IsEnabled = false;
            UpdateStartButtonState();

            // فكّ الملف ثقيل، فيبقى خارج خيط الواجهة.
            var opened = await Task.Run(() => FlashBackupService.OpenToPlainFile(path));
            if (_closed)
            {
                if (opened.PlainPath != null) FlashBackupService.DeletePlainFile(opened.PlainPath);
                return;
            }
            BrowseButton.IsEnabled = true;

            // A null PlainPath means decoding failed. The service's error, or the generic
            // not-a-shop-file text, is shown, and the source stays null.
            if (opened.PlainPath == null)
            {
                SourceInfoText.Text = opened.Error ?? SqliteToSqlServerMigrationService.NotShopFileMessage;
                return;
            }

            // Order matters here: SelectSource calls DropFlashCopy, so OpenedFlashCopy is set only
            // afterwards. Setting it first would make SelectSource delete the file that was just
            // decoded.
            SelectSource(opened.PlainPath);
            OpenedFlashCopy = opened.PlainPath; // فُتحت بكلمة السر، فهي لنا وحدنا لنمسحها
            SqlitePathTextBox.Text = path;      // النص الظاهر يبقى ملف الفلاشة لا المؤقت
        }

        /// <summary>
        /// Deletes the owned temporary file, if any, and forgets it. It is called on replacement,
        /// on a new pick and on Closed.
        /// </summary>
        private void DropFlashCopy()
        {
            if (OpenedFlashCopy == null) return;
            FlashBackupService.DeletePlainFile(OpenedFlashCopy);
            OpenedFlashCopy = null;
        }

        /// <summary>
        /// Accepts a plain path as the source and then validates it. LoadSourceDatabaseInfo clears
        /// _selectedSqlitePath again if the file can't be read.
        /// </summary>
        internal void SelectSource(string path)
        {
            DropFlashCopy();
            _selectedSqlitePath = path;
            SqlitePathTextBox.Text = path;
            LoadSourceDatabaseInfo(path);
        }
        
        private void LoadSourceDatabaseInfo(string dbPath)
        {
            try
            {
                // The probe query over sqlite_master forces the file to actually be read. A file
                // that opens but is not a database throws here and lands in the catch, rather than
                // being treated as an empty shop.
                using var conn = SqliteToSqlServerMigrationService.OpenSource(dbPath, true);
                using (var probe = conn.CreateCommand())
                {
                    probe.CommandText = "SELECT COUNT(*) FROM sqlite_master";
                    probe.ExecuteScalar();
                }

                // Each count swallows its own error and stays 0, so a missing Products, Sales or
                // Customers table shows 0 instead of rejecting the file.
                int productsCount = 0, salesCount = 0, customersCount = 0;

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM Products WHERE 1=1";
                    try { productsCount = Convert.ToInt32(cmd.ExecuteScalar()); } catch { }
                }

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM Sales WHERE 1=1";
                    try { salesCount = Convert.ToInt32(cmd.ExecuteScalar()); } catch { }
                }

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM Customers WHERE 1=1";
                    try { customersCount = Convert.ToInt32(cmd.ExecuteScalar()); } catch { }
                }

                var fileInfo = new FileInfo(dbPath);
                // Sizes over 1024 KB are shown in MB with one decimal, and smaller ones in whole
                // KB. For example, 3,145,728 bytes is 3072 KB, shown as "3.0 MB"; 512,000 bytes is
                // shown as "500 KB".
                var fileSizeKB = fileInfo.Length / 1024.0;
                var fileSizeText = fileSizeKB > 1024 
                    ? $"{fileSizeKB / 1024.0:F1} MB" 
                    : $"{fileSizeKB:F0} KB";

                SourceInfoText.Text = $"✓ تم العثور على قاعدة البيانات\n" +
                                      $"📦 المنتجات: {productsCount}\n" +
                                      $"🧾 الفواتير: {salesCount}\n" +
                                      $"👥 العملاء: {customersCount}\n" +
                                      $"💾 الحجم: {fileSizeText}";
                SourceInfoPanel.Visibility = Visibility.Visible;
                UpdateStartButtonState();
            }
            catch (Exception ex)
            {
                Shared.Services.StartupLog.Write("قراءة ملف البيانات للنقل فشلت", ex.Message);
                // ملف يفتحه SQLite وليس بيانات المحل يُرفض هنا، لا بظهور النقل فارغاً
                _selectedSqlitePath = null;
                SourceInfoText.Text = SqliteToSqlServerMigrationService.NotShopFileMessage;
                SourceInfoPanel.Visibility = Visibility.Visible;
                UpdateStartButtonState();
            }
        }

         /// <summary>
         /// Files recognised as flash copies go through the async decoding path; anything else is
         /// opened directly as SQLite.
         /// </summary>
         private async void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "اختر ملف قاعدة البيانات أو نسخة الفلاشة",
                Filter = "بيانات المحل (*.db;*.almbackup)|*.db;*.almbackup|كل الملفات (*.*)|*.*",
                InitialDirectory = AppDomain.CurrentDomain.BaseDirectory
            };

            if (dialog.ShowDialog() == true)
            {
                if (FlashBackupService.IsCopyFile(dialog.FileName))
                    await SelectFlashCopyAsync(dialog.FileName);
                else
                    SelectSource(dialog.FileName);
            }
        }

        /// <summary>
        /// Validates the address as dotted IPv4, opens and disposes one SqlConnection, and records
        /// the outcome in _connectionSuccessful. The button is disabled during the attempt and
        /// always restored in finally.
        /// </summary>
        private async void TestConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            var serverIP = ServerIPTextBox.Text.Trim();
            
            if (!IsValidIPAddress(serverIP))
            {
                ShowConnectionStatus("عنوان السيرفر غير صحيح", false);
                return;
            }

            TestConnectionButton.IsEnabled = false;
            TestConnectionButton.Content = "جاري الاختبار...";
            ConnectionStatusText.Visibility = Visibility.Collapsed;

            try
            {
                var connectionString = ServerConnection(serverIP);
                
                using (var connection = new SqlConnection(connectionString))
                {
                    await connection.OpenAsync();
                    
                    _connectionTested = true;
                    _connectionSuccessful = true;
                    
                    ShowConnectionStatus("✓ تم الاتصال بنجاح!", true);
                    UpdateStartButtonState();
                }
            }
            catch (SqlException sqlEx)
            {
                _connectionTested = true;
                _connectionSuccessful = false;
                
                string errorMessage;
                // Maps SqlException numbers to messages. Only 4060 also counts as a usable
                // connection and enables Start; every other number leaves the connection marked as
                // failed.
                if (sqlEx.Number == -1 || sqlEx.Number == 2)
                    errorMessage = "لا يمكن الوصول إلى السيرفر";
                else if (sqlEx.Number == 18456)
                    errorMessage = "رفض السيرفر بيانات الدخول";
                else if (sqlEx.Number == 4060)
                    errorMessage = "قاعدة بيانات المحل غير موجودة (سيتم إنشاؤها)";
                else
                    errorMessage = "تعذّر الاتصال بالسيرفر";

                // إذا كانت قاعدة البيانات غير موجودة، يمكننا المتابعة (سيتم إنشاؤها)
                if (sqlEx.Number == 4060)
                {
                    _connectionSuccessful = true;
                    UpdateStartButtonState();
                }
                
                ShowConnectionStatus(errorMessage, _connectionSuccessful);
            }
            catch (Exception ex)
            {
                _connectionTested = true;
                _connectionSuccessful = false;
                // Non-SQL failures are logged with their message and shown as the generic
                // connection failure.
                Shared.Services.StartupLog.Write("اختبار الاتصال بالسيرفر فشل", ex.Message);
                ShowConnectionStatus("تعذّر الاتصال بالسيرفر", false);
            }
            finally
            {
                TestConnectionButton.IsEnabled = true;
                TestConnectionButton.Content = "🔌 اختبار الاتصال";
            }
        }

        /// <summary>
        /// Runs the whole copy. It rechecks the gate, asks for confirmation, locks the inputs,
        /// creates the token source, awaits the service, and then saves the network config only
        /// when the copy reports success.
        /// </summary>
        private async void StartMigrationButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_selectedSqlitePath) || !_connectionSuccessful)
            {
                ShowError("تأكد من اختيار قاعدة البيانات واختبار الاتصال");
                return;
            }

            if (!Shared.Helpers.DialogHelper.Confirm(
                "هل أنت متأكد من بدء عملية الترحيل؟\n\n" +
                "• سيتم نسخ جميع البيانات إلى السيرفر\n" +
                "• قد تستغرق العملية عدة دقائق\n" +
                "• لا تغلق النافذة أثناء الترحيل",
                "تأكيد الترحيل",
                "بدء الترحيل",
                null))
                return;

            StartMigrationButton.IsEnabled = false;
            BrowseButton.IsEnabled = false;
            TestConnectionButton.IsEnabled = false;
            ServerIPTextBox.IsEnabled = false;
            CancelButton.Content = "إلغاء الترحيل";
            ProgressPanel.Visibility = Visibility.Visible;
            ResultPanel.Visibility = Visibility.Collapsed;
            HideError();

            // Creating the source is what makes the Closing handler refuse to close and makes the
            // Cancel button mean "stop migration".
            _cancellationTokenSource = new System.Threading.CancellationTokenSource();

            try
            {
                var serverIP = ServerIPTextBox.Text.Trim();
                var connectionString = ServerConnection(serverIP);

                // Updates the status text, bar and percent label from each report. For example,
                // PercentComplete 42 sets the bar to 42 and the label to "42%".
                var progress = new Progress<MigrationProgress>(p =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        ProgressStatusText.Text = p.Message;
                        MigrationProgressBar.Value = p.PercentComplete;
                        ProgressPercentText.Text = $"{p.PercentComplete}%";
                    });
                });

                var migrationService = new SqliteToSqlServerMigrationService(
                    _selectedSqlitePath!,
                    connectionString,
                    progress,
                    _cancellationTokenSource.Token);

                var result = await migrationService.MigrateAsync();

                if (result.Success)
                {
                    _migrationCompleted = true; // Mark as completed
                    // The flag is set first, then saving the config decides whether it stays. A
                    // failed save clears it, so finally re-enables the inputs and Cancel closes
                    // with false.
                    var cashierSaved = DatabaseConfigManager.SaveConfig(ConfigAfterMigration(serverIP));
                    if (!cashierSaved)
                    {
                        _migrationCompleted = false;
                        ShowResult(false, "❌ نُقلت البيانات لكن تعذّر حفظ الإعدادات",
                            "أعد المحاولة، وإن تكرّر تواصل مع الدعم الفني على واتساب 0910000000");
                        return;
                    }

                    ShowResult(true, "✅ تم الترحيل بنجاح!",
                        $"تم نقل {result.TotalRowsCopied} سجل من {result.RowsPerTable.Count} جدولاً، ومطابقة العدد والمجاميع\n" +
                        $"في {result.Duration.TotalSeconds:F1} ثانية");
                    // Inputs stay locked after success; the relabelled Cancel button is now the
                    // only way out, and it closes with DialogResult true.
                    CancelButton.Content = "متابعة";
                }
                else
                {
                    ShowResult(false, "❌ فشل الترحيل", result.ErrorMessage ?? "خطأ غير معروف");
                }
            }
            catch (OperationCanceledException)
            {
                ShowResult(false, "⚠️ تم الإلغاء", "تم إلغاء عملية الترحيل");
            }
            catch (Exception ex)
            {
                // ما يهمّ العميل هنا هو أنّ النقل لم يكتمل واقعياً، لا نوع خطأ القاعدة
                pos_app.Shared.Services.StartupLog.Write("نقل البيانات إلى السيرفر فشل", ex.ToString());
                ShowResult(false, "❌ فشل الترحيل", "لم يكتمل النقل. أعد المحاولة، وإن تكرّر تواصل مع الدعم الفني على واتساب 0910000000");
            }
            finally
            {
                // Only re-enable buttons if migration was NOT successful
                if (!_migrationCompleted)
                {
                    StartMigrationButton.IsEnabled = true;
                    BrowseButton.IsEnabled = true;
                    TestConnectionButton.IsEnabled = true;
                    ServerIPTextBox.IsEnabled = true;
                    CancelButton.Content = "إلغاء";
                }
                
                // Always runs, so the token source is disposed and cleared even on failure. After
                // that the window can close, and Cancel closes instead of cancelling.
                ProgressPanel.Visibility = Visibility.Collapsed;
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

         /// <summary>
         /// During a migration it only requests cancellation, after a confirmation, and never
         /// closes. Otherwise it closes with true only after a completed migration and saved
         /// config, and with false in every other case.
         /// </summary>
         private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
            {
                if (Shared.Helpers.DialogHelper.ConfirmDanger(
                    "هل تريد إلغاء عملية الترحيل؟",
                    "تأكيد الإلغاء",
                    "إيقاف الترحيل",
                    "متابعة الترحيل"))
                {
                    _cancellationTokenSource.Cancel();
                }
                return;
            }

            // If migration was successful, close with success result
            if (_migrationCompleted)
            {
                DialogResult = true;
                Close();
            }
            else
            {
                DialogResult = false;
                Close();
            }
        }

        /// <summary>
        /// Green text for success and red for failure.
        /// </summary>
        private void ShowConnectionStatus(string message, bool isSuccess)
        {
            ConnectionStatusText.Text = message;
            ConnectionStatusText.Foreground = isSuccess 
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"))
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
            ConnectionStatusText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Fills the result panel with a green or red background, border and text according to
        /// success.
        /// </summary>
        private void ShowResult(bool success, string title, string details)
        {
            ResultPanel.Background = success 
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D1FAE5"))
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEE2E2"));
            
            ResultPanel.BorderBrush = success 
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"))
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
            
            ResultPanel.BorderThickness = new Thickness(1);
            
            ResultTitleText.Text = title;
            ResultTitleText.Foreground = success 
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#065F46"))
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#991B1B"));
            
            ResultDetailsText.Text = details;
            ResultDetailsText.Foreground = success 
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#047857"))
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
            
            ResultPanel.Visibility = Visibility.Visible;
        }

        private void ShowError(string message)
        {
            ErrorMessageText.Text = message;
            ErrorMessageText.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            ErrorMessageText.Text = "";
            ErrorMessageText.Visibility = Visibility.Collapsed;
        }

        private void UpdateStartButtonState()
        {
            // Start needs both a validated source path and a connection marked successful.
            StartMigrationButton.IsEnabled = !string.IsNullOrEmpty(_selectedSqlitePath) && _connectionSuccessful;
        }

        private bool IsValidIPAddress(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip)) return false;
            var pattern = @"^((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$";
            return System.Text.RegularExpressions.Regex.IsMatch(ip, pattern);
        }
    }
}
