/*
 * The start of the program, in the order of StartupStage: self-tests by flag; the log, the splash
 * and the placeholder main window; 13 the copy being replaced by a relaunch; 11 the environment;
 * 12 the clock; a pending cloud restore, before any connection opens;
 * 21 the database choice (DatabaseSetupWindow on first run); 22 the shop server; 26 the recovery
 * window for a damaged SQLite file and the device key; the container; 23 the schema upgrade
 * (repair, DatabaseUpgradeService, the DatabaseMigrationService safety net, the schema stamp) and
 * the password maintenance; the move-to-network offer; 41 the licence (legacy check, trial
 * session, LicenseManager, the activation dialog while the licence is locked, the database binding,
 * LicenseGuard); 31 the background services; 51 login (LoginRequirementGate: none, LoginWindow,
 * first admin password, or retry when the users cannot be read); the user's settings; and the main
 * window. Any step that says no ends the program; an exception shows the coded startup fault.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Configuration;
using pos_app.Data;
using pos_app.Data.Upgrade;
using pos_app.Licensing;
using pos_app.Setup;
using pos_app.Shared.Diagnostics;
using pos_app.Shared.Events;
using pos_app.Shared.Services;
using pos_app.Shared.Services.Diagnostics;
using pos_app.Shared.Services.DocumentChanges;
using pos_app.Shared.Services.DPay;
using pos_app.Shared.Services.PhoneStocktake;
using pos_app.Shared.Services.PhoneStocktake.PublicName;
using pos_app.Shared.Shell;
using pos_app.Shared.Windows;

namespace pos_app;

public partial class App
{
    /// <summary>The argument a relaunch (AppRestart, DatabaseRecovery) passes to the new copy.</summary>
    internal const string AfterLicenseStopArg = "--after-license-stop";

    /// <summary>How long a relaunched copy waits for the copy it replaces before ending it.</summary>
    private const int PreviousCopyWaitMs = 15000;

    /// <summary>How long the DatabaseMigrationService safety net may hold the start.</summary>
    private const int SafetyNetWaitMs = 60000;

    /// <summary>How long the start waits for the user's settings before it opens the main window.</summary>
    private const int SettingsWaitMs = 15000;

    /// <summary>The stage running now, named in the fault shown when it throws.</summary>
    private StartupStage _stage = StartupStage.Environment;

    partial void RunStartup(StartupEventArgs e)
    {
        if (SelfTestRegistry.TryRun(e.Args, out var exitCode))
        {
            Shutdown(exitCode);
            return;
        }

        // Dialogs come and go before the main window; only an explicit Shutdown ends the program.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        StartupLog.WriteHeader();
        StartupLog.StartWatchdog();
        AppLog.Start();
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // Stands as MainWindow until the real one is up, so no dialog is taken for it.
        MainWindow = new HiddenMainWindow();

        bool started;
        try
        {
            if (e.Args.Contains(AfterLicenseStopArg))
            {
                _stage = StartupStage.SecondCopy;
                EndPreviousCopy();
            }
            SplashHost.Instance.Show();
            started = Start();
        }
        catch (Exception ex)
        {
            StartupLog.Write("✘ الإقلاع توقف عند " + _stage, ex.ToString());
            try { SplashHost.Instance.Close(); } catch { }
            if (!DatabaseRecovery.OfferIfDamaged(ex))
                StartupUi.ShowFatal(_stage, ex, "تعذّر تشغيل البرنامج.");
            started = false;
        }
        if (!started)
        {
            try { SplashHost.Instance.Close(); } catch { }
            Shutdown(StartupUi.FatalShown ? 1 : 0);
        }
    }

    /// <summary>Runs the stages in order; false when one of them ends the start.</summary>
    private bool Start()
    {
        _stage = StartupStage.Environment;
        SplashHost.Instance.SetStatus("فحص ملفات البرنامج...");
        if (!EnvironmentSelfCheck.Run())
        {
            SplashHost.Instance.Close();
            EnvironmentSelfCheck.ShowPendingFatalDialog();
            return false;
        }

        _stage = StartupStage.SystemDate;
        // The program cannot have been built after today: a clock before the build date is wrong.
        if (DateTime.Now < BuildInfo.BuildDate.AddDays(-1))
        {
            SplashHost.Instance.Close();
            StartupUi.ShowFatal(StartupStage.SystemDate, StartupFailure.WrongDate,
                $"تاريخ الجهاز ({DateTime.Now:yyyy-MM-dd}) أقدم من تاريخ إصدار البرنامج.");
            return false;
        }

        // Before any connection to pos.db opens.
        var restore = CloudBackupService.ApplyPendingRestoreIfAny();
        if (restore.Error != null) StartupLog.Write("الاستعادة المعلقة", restore.Error);
        else if (restore.Applied) StartupLog.Write("الاستعادة المعلقة طُبّقت");

        _stage = StartupStage.Setup;
        if (DatabaseConfigManager.LoadConfig() is not { IsConfigured: true })
        {
            SplashHost.Instance.Close();
            if (new DatabaseSetupWindow().ShowDialog() != true) return false;
            SplashHost.Instance.Show();
        }
        DatabaseConfigManager.MigrateModeIfNeeded();

        _stage = StartupStage.Server;
        if (!StartupServerCheck.EnsureReachable()) return false;

        _stage = StartupStage.DatabaseRecovery;
        if (!DatabaseRecovery.PassAtStartup()) return false;

        _stage = StartupStage.DatabaseOpen;
        var connectionString = DatabaseConfigManager.GetConnectionString()
            ?? throw new InvalidOperationException("لا يوجد نص اتصال بقاعدة البيانات: " + DatabaseConfigManager.LastError);
        CurrentDatabaseType = DatabaseConfigManager.GetDatabaseType();
        var isSqlServer = CurrentDatabaseType == "SqlServer";
        if (!isSqlServer)
        {
            // The key of this PC's SQLite file is settled before its first connection.
            PosDeviceKey.PrepareDeviceKey(new SqliteConnectionStringBuilder(connectionString).DataSource);
            PosDeviceKey.EncryptExistingDatabase(new SqliteConnectionStringBuilder(connectionString).DataSource);
            PosDeviceKey.StartBackupRekeyInBackground();
        }
        ServiceProvider = AppServices.Register(new ServiceCollection(), connectionString, isSqlServer).BuildServiceProvider();

        _stage = StartupStage.DatabaseUpgrade;
        SplashHost.Instance.SetStatus("تحديث قاعدة البيانات...");
        UpgradeDatabase(connectionString, isSqlServer);
        _ = Task.Run(async () =>
        {
            using var scope = ServiceProvider.CreateScope();
            await PasswordMaintenance.RunAsync(scope.ServiceProvider.GetRequiredService<AppDbContext>());
        });
        // The settings template and the administrator (user -1 and his settings row) that the
        // screen options save the shop's choices to; nothing else makes them.
        _ = Task.Run(async () =>
        {
            using var scope = ServiceProvider.CreateScope();
            var employeeSettings = scope.ServiceProvider.GetRequiredService<IEmployeeSettingsService>();
            await employeeSettings.EnsureSystemDefaultExistsAsync();
            await employeeSettings.EnsureAdminSettingsRowAsync();
        });
        NetworkMoveOffer.PassAtStartup();

        _stage = StartupStage.License;
        if (!PassLicense()) return false;

        _stage = StartupStage.Services;
        ServiceHealthWatchdog.Instance.Start();
        LocalBackupService.Start();
        RecurringExpensePoster.Start();
        DPayRecoveryWorker.Instance.Start();
        WhatsAppService.Instance.RescheduleDailyReport();
        // The public name's upkeep starts once the phone stocktake server had its chance to come back.
        _ = PhoneStocktakeHost.Instance.ResumeIfStocktakeRunningAsync()
            .ContinueWith(_ => PublicCertificateService.Instance.StartMaintenance(), TaskScheduler.Default);

        _stage = StartupStage.Login;
        if (!PassLogin()) return false;
        // A late load re-applies the user's permissions through the user-change event.
        LoadCurrentUserSettingsBounded("SettingsService.LoadForCurrentUserAsync (startup)",
            UserSessionEvents.RaiseCurrentUserChanged, SettingsWaitMs);

        ShowMainWindow();
        return true;
    }

    /// <summary>
    /// Brings the schema up to this build: the SQLite repair, the table/column upgrade, then the
    /// DatabaseMigrationService safety net (waited for up to a minute, stamped when it ends). A
    /// VPN client whose server already holds this build's schema skips the scan.
    /// </summary>
    private static void UpgradeDatabase(string connectionString, bool isSqlServer)
    {
        using var critical = SplashHost.Instance.Critical("database upgrade");
        if (SchemaStampService.RemoteClientMaySkipScan(ServerRouteResolver.ActiveRouteName, connectionString, isSqlServer))
            return;
        if (!isSqlServer) DatabaseRepairService.RepairIfNeeded(connectionString);
        var upgrade = new DatabaseUpgradeService(connectionString, isSqlServer);
        var result = upgrade.UpgradeDatabase();
        StartupLog.Write(result.IsSuccess ? "ترقية القاعدة: تمّت" : "ترقية القاعدة: فشلت", result.Message);

        var scope = ServiceProvider!.CreateScope();
        var migration = new DatabaseMigrationService(scope.ServiceProvider.GetRequiredService<AppDbContext>());
        var safetyNet = Task.Run(async () =>
        {
            try
            {
                await migration.MigrateAsync();
                return migration.ErrorCount;
            }
            finally
            {
                scope.Dispose();
            }
        });
        var finishedInTime = false;
        try { finishedInTime = safetyNet.Wait(SafetyNetWaitMs); }
        catch (AggregateException) { }
        SchemaStampService.StampAfterSafetyNet(connectionString, isSqlServer, upgrade.FailedCount, safetyNet, finishedInTime);
    }

    /// <summary>
    /// The licence gate: with no valid licence or trial the activation dialog opens, and the start
    /// goes on only once the licence is no longer locked and the database belongs to this licence.
    /// </summary>
    private static bool PassLicense()
    {
        SplashHost.Instance.SetStatus("التحقق من الترخيص...");
        using (var scope = ServiceProvider!.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            LegacyLicenceCheck.Evaluate(db, checkBinding: DatabaseConfigManager.GetCurrentMode() != DeploymentMode.Cashier);
        }
        // The legacy verdict is known now; the owner is told of any finding in the background.
        AppReporter.ReportUnlicensed();
        TrialSessionService.Start(SplashHost.Instance.SetStatus);
        LicenseManager.Reevaluate();
        if (LicenseManager.IsLocked)
        {
            StartupLog.Write("الترخيص مقفول: " + LicenseManager.Mode);
            SplashHost.Instance.Close();
            var dialog = new ActivationDialog(new ActivationDialogViewModel())
            {
                ShowInTaskbar = true,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
            };
            dialog.ShowDialog();
            LicenseManager.Reevaluate();
            if (LicenseManager.IsLocked) return false;
            SplashHost.Instance.Show();
        }

        DatabaseBindingValidationResult check;
        using (var scope = ServiceProvider.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            check = Task.Run(() => DatabaseBindingService.ValidateBeforeStartupAsync(db)).GetAwaiter().GetResult();
        }
        if (!check.IsValid && !DatabaseBindingService.ResolveMachineMismatch(check)) return false;

        LicenseGuard.Start();
        return true;
    }

    /// <summary>
    /// Login as LoginRequirementGate decides: no login, the login window, first the admin
    /// password when login is on and none is set yet, or retry/close when the users cannot be read.
    /// </summary>
    private static bool PassLogin()
    {
        while (true)
        {
            LoginRequirementGate.Requirement? requirement;
            using (var scope = ServiceProvider!.CreateScope())
                requirement = LoginRequirementGate.Read(scope.ServiceProvider.GetRequiredService<IUserService>());

            switch (LoginRequirementGate.Decide(requirement))
            {
                case LoginStartup.NoLogin:
                    return true;

                case LoginStartup.ShowLogin:
                    SplashHost.Instance.Close();
                    return new LoginWindow().ShowDialog() == true;

                case LoginStartup.NoPasswordsYet:
                {
                    SplashHost.Instance.Close();
                    var setPassword = new ChangeAdminPasswordWindow();
                    if (setPassword.ShowDialog() != true || string.IsNullOrEmpty(setPassword.NewPassword)) return false;
                    using var scope = ServiceProvider.CreateScope();
                    var users = scope.ServiceProvider.GetRequiredService<IUserService>();
                    if (!Task.Run(() => users.SaveAdminPasswordAsync(setPassword.NewPassword)).GetAwaiter().GetResult())
                        return false;
                    break;
                }

                default:
                    if (!StartupUi.Confirm(LoginRequirementGate.UnreadableMessage, LoginRequirementGate.UnreadableTitle,
                            LoginRequirementGate.RetryText, LoginRequirementGate.CloseText))
                        return false;
                    break;
            }
        }
    }

    /// <summary>Opens the main window in place of the placeholder; from then on closing it ends the program.</summary>
    private void ShowMainWindow()
    {
        SplashHost.Instance.SetStatus("تجهيز الشاشات...");
        var placeholder = MainWindow;
        var window = new pos_app.MainWindow();
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.ContentRendered += (_, _) => StartupLog.MarkStartupCompleted();
        window.Show();
        SplashHost.Instance.Close();
        if (placeholder is HiddenMainWindow) placeholder.Close();
        IsMainWindowReady = true;

        // The notices that follow an account's entry, as after a re-login in the header bar.
        try { DPayAttention.ScheduleAdminNotice(); } catch { }
        try { SeedAccountAttention.ScheduleAdminNotice(); } catch { }
        try { _ = DocumentChangeLogGateway.AccountEnteredAsync(); } catch { }
    }

    /// <summary>
    /// A relaunch replaces this program's earlier copy: it waits for that copy to end and ends it
    /// when it hangs.
    /// </summary>
    private static void EndPreviousCopy()
    {
        using var self = Process.GetCurrentProcess();
        foreach (var other in Process.GetProcessesByName(self.ProcessName).Where(p => p.Id != self.Id))
        {
            using (other)
            {
                try
                {
                    if (other.WaitForExit(PreviousCopyWaitMs)) continue;
                    StartupLog.Write("نسخة سابقة معلّقة تُغلق", "pid " + other.Id);
                    other.Kill();
                    other.WaitForExit(PreviousCopyWaitMs);
                }
                catch (Exception ex)
                {
                    StartupLog.Write("تعذّر إغلاق نسخة سابقة", ex.Message);
                }
            }
        }
    }

    /// <summary>A damaged SQLite file seen while the program runs opens the recovery window.</summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Error("UI", "استثناء غير معالج", e.Exception);
        if (DatabaseRecovery.OfferIfDamaged(e.Exception))
        {
            e.Handled = true;
            Shutdown();
        }
    }

    partial void RunExit(ExitEventArgs e)
    {
        // Ends the process if the exit below hangs.
        ExitFailsafe.Arm();
        try { PhoneStocktakeHost.Instance.StopForExit(); } catch { }
        try { DPayRecoveryWorker.Instance.Stop(); } catch { }
        try { ServiceHealthWatchdog.Instance.Stop(); } catch { }
        try { AppLog.Flush(); } catch { }
    }
}
