using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Models;
using pos_app.Screens.Settings.Backup;
using pos_app.Screens.Settings.MobileSync;
using pos_app.Screens.Settings.MobileUsers;
using pos_app.Screens.Settings.PrintSettings;
using pos_app.Screens.Settings.WhatsApp;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Shared.Services.DPay;
using pos_app.Shared.Services.PhoneStocktake.PublicName;
using pos_app.Shared.Services.RemoteSupport;
using Xunit;

namespace pos_app.Tests;

/// <summary>Settings jobs that run without WPF (the tests' WPF stand-ins in place of the real one). In the
/// online stand-in's collection because its restore test and the cloud backup test share pos.db beside the program.</summary>
[Collection("online stand-in")]
public class SettingsTests
{
    // Phone sync status: the latest phone sync per user and kind, read from AuditLog (SQLite DDL
    // of DatabaseMigrationService), one card per user, newest user first; desktop rows ignored.
    [Fact]
    public async Task PhoneSyncStatus_ShowsLatestPhoneSyncPerUserAndKind()
    {
        await using var db = new SqliteConnection("Data Source=:memory:");
        await db.OpenAsync();
        await using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = @"
                CREATE TABLE AuditLog (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT, Action TEXT NOT NULL, EntityType TEXT NOT NULL,
                    EntityId INTEGER NULL, EntityName TEXT NULL, Details TEXT NULL, UserId INTEGER NULL,
                    UserName TEXT NULL, Source TEXT NOT NULL DEFAULT 'Desktop', DeviceInfo TEXT NULL,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')));
                INSERT INTO AuditLog (Action, EntityType, UserName, Source, Details, CreatedAt) VALUES
                    ('MobileProductSync', 'Sync', 'Ali', 'Mobile', 'old', '2026-01-01 09:00:00'),
                    ('MobileProductSync', 'Sync', 'Ali', 'Mobile', 'new', '2026-01-01 11:00:00'),
                    ('MobileSaleSync',    'Sync', 'Sara', 'API',   's1',  '2026-01-01 10:00:00'),
                    ('MobileSaleSync',    'Sync', 'Ali', 'Desktop', 'desk', '2026-01-01 12:00:00');";
            await cmd.ExecuteNonQueryAsync();
        }

        var rows = await MobileSyncTabViewModel.ReadLatestAsync(db);
        var cards = MobileSyncTabViewModel.BuildCards(rows, new DateTime(2026, 1, 1, 12, 0, 0));

        Assert.Equal(new[] { "Ali", "Sara" }, cards.Select(c => c.UserName));
        Assert.Equal("new", cards[0].ProductSyncDetails);
        Assert.StartsWith("2026/01/01 11:00", cards[0].LastProductSync);
        Assert.Equal("لم يتم بعد", cards[0].LastSaleSync);
        Assert.Equal("s1", cards[1].SaleSyncDetails);
    }

    // WhatsApp tab, save: what the screen edits is taken from the screen (recipients' numbers
    // trimmed), the rest is kept as stored, and a customer message left unset follows the master
    // switch while one switched off stays off.
    [Fact]
    public void WhatsApp_save_takes_the_screens_values_and_keeps_the_rest()
    {
        var stored = new WhatsAppSettings { MinIntervalSeconds = 30, DailyReportHour12 = 9 };
        var screen = WhatsAppScreenRules.Clone(stored);
        screen.EnableNotifications = true;
        screen.NotifyCustomerOnCreditSale = false;
        screen.MinIntervalSeconds = 1;
        screen.AdminRecipients.Add(new WhatsAppRecipient { Name = " المدير ", Phone = " 0912345678 " });

        var saved = WhatsAppScreenRules.Merge(stored, screen);

        Assert.Equal((30, 9), (saved.MinIntervalSeconds, saved.DailyReportHour12));
        Assert.Equal(("المدير", "0912345678"), (saved.AdminRecipients[0].Name, saved.AdminRecipients[0].Phone));
        Assert.True(saved.ShouldNotifyCustomer("فاتورة نقدية"));
        Assert.False(saved.ShouldNotifyCustomer("فاتورة آجلة"));
        Assert.Empty(stored.AdminRecipients);
    }
    /// <summary>Points the settings file (appsettings.json beside the program) at a file of the test's own.</summary>
    private static void WithSettingsFile(Action test)
    {
        var file = Path.Combine(Path.GetTempPath(), "pos-settings-" + Guid.NewGuid().ToString("N") + ".json");
        var before = SettingsService.SettingsFilePathOverride;
        SettingsService.SettingsFilePathOverride = file;
        SettingsService.Reload();
        try { test(); }
        finally
        {
            SettingsService.SettingsFilePathOverride = before;
            SettingsService.Reload();
            foreach (var f in new[] { file, file + ".bak" }) File.Delete(f);
        }
    }

    // Printers tab: each choice (receipt, A4 and label printer, 58 mm paper) is saved at once, the
    // receipt printer also as the default printer, and the tab opened again shows them. The
    // program's self-test switch keeps the printer list off Windows' print spooler.
    [Fact]
    public void Printer_choices_are_saved_at_once_and_shown_again() => WithSettingsFile(() =>
    {
        DialogHelper.SelfTestSilence = true;
        try
        {
            var tab = new PrintSettingsTabViewModel
            {
                ThermalPrinter = "Receipt-80", A4Printer = "Office A4", LabelPrinter = "Labels",
            };
            tab.SetPaperCommand.Execute("58");

            var print = SettingsService.Reload().Print;
            Assert.Equal(("Receipt-80", "Office A4", "Labels", "Receipt-80", 58),
                (print.ThermalPrinter, print.A4Printer, print.LabelPrinter, print.DefaultPrinter, print.ThermalPaperMm));
            var reopened = new PrintSettingsTabViewModel();
            Assert.Equal(("Receipt-80", true), (reopened.ThermalPrinter, reopened.IsPaper58));
        }
        finally { DialogHelper.SelfTestSilence = false; }
    });

    // Backup tab, daily copy time: a chosen hour is saved at once and the tab opened again shows
    // it; "automatic" saves -1.
    [Fact]
    public void Daily_backup_hour_is_saved_at_once_and_shown_again() => WithSettingsFile(() =>
    {
        var tab = new BackupSettingsTabViewModel();
        tab.SelectedDailyHour = tab.DailyHourChoices.Single(c => c.Value == 20);
        Assert.Equal(20, SettingsService.Reload().Backup.DailyHour);
        var reopened = new BackupSettingsTabViewModel();
        Assert.Equal(20, reopened.SelectedDailyHour.Value);
        reopened.SelectedDailyHour = reopened.DailyHourChoices[0];
        Assert.Equal(-1, SettingsService.Reload().Backup.DailyHour);
    });

    /// <summary>Runs one statement on a SQLite file and gives its scalar; the restore tests count sales with it.</summary>
    internal static long Sales(string file, string sql)
    {
        using var cn = new SqliteConnection("Data Source=" + file + ";Pooling=False");
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
    }

    // Backup tab, restore and undo: a copy chosen for restore (the USB card hands its opened copy
    // to the same staging) is put in place of the data at the next start, with a safety copy of
    // what was there; "undo" stages that safety copy and the next start brings the old data back.
    [Fact]
    public void Restored_copy_replaces_the_data_at_the_next_start_and_undo_brings_it_back()
    {
        var live = CloudBackupService.DbPath;   // pos.db beside the program, as on a single PC
        var copy = Path.Combine(Path.GetTempPath(), "pos-copy-" + Guid.NewGuid().ToString("N") + ".db");
        CloudBackupService.ModeOverride = "SinglePc";
        try
        {
            Sales(live, "CREATE TABLE Sales (Id INTEGER PRIMARY KEY, SaleDate TEXT); INSERT INTO Sales (SaleDate) VALUES ('2026-03-01');");
            Sales(copy, "CREATE TABLE Sales (Id INTEGER PRIMARY KEY, SaleDate TEXT); INSERT INTO Sales (SaleDate) VALUES ('2026-02-01'), ('2026-02-02');");

            Assert.True(FlashBackupService.StageForRestore(copy, new DateTime(2026, 2, 2)).Success);
            Assert.Equal((true, (string?)null), CloudBackupService.ApplyPendingRestoreIfAny());
            Assert.Equal(2, Sales(live, "SELECT COUNT(*) FROM Sales"));
            Assert.Equal("flash/2026-02-02.bak", CloudBackupService.AppliedRestoreKey);
            Assert.True(CloudBackupService.UndoAvailable);

            Assert.True(CloudBackupService.StageUndoRestore().Ok);
            Assert.Equal((true, (string?)null), CloudBackupService.ApplyPendingRestoreIfAny());
            Assert.Equal(1, Sales(live, "SELECT COUNT(*) FROM Sales"));
            Assert.Null(CloudBackupService.AppliedRestoreKey);
        }
        finally
        {
            CloudBackupService.ModeOverride = null;
            SqliteConnection.ClearAllPools();
            foreach (var f in new[] { live, live + "-wal", live + "-shm", copy }
                         .Concat(Directory.GetFiles(Path.GetDirectoryName(live)!, "pos.db.pre-restore*")))
                File.Delete(f);
        }
    }

    // Diagnostics tab, "collect": the bundle holds the program's logs and the WhatsApp log kept
    // beside it, and none of the other files there (settings, keys).
    [Fact]
    public async Task Diagnostics_bundle_takes_the_logs_and_leaves_the_other_files()
    {
        var appDir = AppDomain.CurrentDomain.BaseDirectory;
        var files = new[] { "settings-test-app.log", "whatsapp_log.txt", "settings-test.pem", "settings-test.json" }
            .Select(n => Path.Combine(appDir, n)).ToArray();
        foreach (var f in files) File.WriteAllText(f, "line from " + Path.GetFileName(f));
        string? zip = null;
        try
        {
            zip = await pos_app.Shared.Services.Diagnostics.DiagnosticsCollector.CollectAsync();
            using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
            var names = archive.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
            Assert.Contains("app-logs/settings-test-app.log", names);
            Assert.Contains("app-logs/whatsapp_log.txt", names);
            Assert.DoesNotContain(names, n => n.EndsWith("settings-test.pem") || n.EndsWith("settings-test.json"));
        }
        finally
        {
            foreach (var f in files) File.Delete(f);
            if (zip != null) File.Delete(zip);
        }
    }

    // Diagnostics tab, remote support (the 001 agent, a Windows service): "open" starts the stopped
    // service with "open" and the base64 JSON {auth, meta} cut in pieces a service argument can
    // carry (the agent joins them back); while it runs the card reads the state the agent writes,
    // extend and close send its commands 129 and 128, and a second open is refused as busy.
    [Fact]
    public void Remote_support_starts_the_agent_with_the_shops_identity_then_extends_and_closes()
    {
        var host = new StubRemoteHost(RemoteServiceStatus.Stopped);
        RemoteSupportClient.HostForTest = host;
        CloudIdentity.Override = () => new CloudIdentity { LicensePayload = new string('p', 2500), LicenseSig = "sig" };
        try
        {
            Assert.Equal("", RemoteSupportClient.Open());
            var args = Assert.Single(host.Starts);
            Assert.Equal("open", args[0]);
            Assert.True(args.Length > 2 && args.Skip(1).All(a => a.Length <= RemoteSupportClient.ArgChunkChars));
            var envelope = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(string.Concat(args.Skip(1)))))!;
            Assert.Equal(2500, envelope["auth"]!["license"]!["payload"]!.GetValue<string>().Length);
            Assert.NotNull(envelope["meta"]!["shop_name"]);

            host.Service = RemoteServiceStatus.Running;
            host.State = "{\"status\":\"open\",\"internet\":\"online\"}";
            Assert.True(RemoteSupportClient.Read().State.IsOpen);
            Assert.Equal("", RemoteSupportClient.Extend());
            Assert.Equal("", RemoteSupportClient.Close());
            Assert.Equal(new[] { RemoteSupportClient.CmdExtend, RemoteSupportClient.CmdClose }, host.Commands);
            Assert.Equal(RemoteSupportClient.BusyServiceText, RemoteSupportClient.Open());
        }
        finally
        {
            RemoteSupportClient.HostForTest = null;
            CloudIdentity.Override = null;
        }
    }
}

/// <summary>
/// Settings jobs whose services run without WPF, on a temporary SQLite file whose schema comes from
/// the program's own AppDbContext model (as DataServicesTests makes it); the services are
/// constructed as DI constructs them.
/// </summary>
[Collection("app services")]
public sealed class SettingsDataTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pos-settings-" + Guid.NewGuid().ToString("N"));
    private readonly DbContextOptions<AppDbContext> _options;

    public SettingsDataTests()
    {
        _options = TestDatabase.In(_dir);
    }

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    // Employees tab: "add employee" makes the next numbered employee with the default rights; a
    // toggled right saves the employee's whole permission row (the tab sends all 16 flags), and
    // the employee list reads back exactly what was saved, still one row per employee.
    [Fact]
    public async Task Employee_is_added_with_default_rights_and_saved_rights_are_what_the_list_reads()
    {
        int id;
        using (var db = new AppDbContext(_options))
        {
            var added = await new UserService(db).AddEmployeeAsync();
            id = added.Id;
            Assert.Equal("موظف 1", added.Username);
            Assert.True(added.Permission!.CanAccessSales);
            Assert.False(added.Permission.CanAccessSettings);
        }
        using (var db = new AppDbContext(_options))
        {
            var service = new UserService(db);
            Assert.True(await service.SaveEmployeePermissionsAsync(id, new UserPermission
            {
                UserId = id, CanAccessSales = false, CanAccessInventory = true, CanAddCustomer = true,
            }));
            Assert.False(await service.SaveEmployeePermissionsAsync(id + 1, new UserPermission()));
        }
        using (var db = new AppDbContext(_options))
        {
            var employee = Assert.Single(await new UserService(db).GetAllEmployeesAsync());
            Assert.False(employee.Permission!.CanAccessSales);
            Assert.True(employee.Permission.CanAccessInventory);
            Assert.True(employee.Permission.CanAddCustomer);
            Assert.False(employee.Permission.CanViewStock);
            Assert.Equal(1, await db.UserPermissions.CountAsync(p => p.UserId == id));
        }
    }

    // The login rule the employees tab rests on: a new employee is inactive with no password and
    // cannot log in; once the tab stores a password and activates him he can, with that password
    // only; deactivated again, he is refused.
    [Fact]
    public async Task Employee_logs_in_only_once_active_with_a_password()
    {
        using var db = new AppDbContext(_options);
        var service = new UserService(db);
        var employee = await service.AddEmployeeAsync();
        Assert.Null(await service.ValidateEmployeePasswordAsync(employee.Username, ""));

        Assert.True(await service.SaveEmployeePasswordAsync(employee.Id, "1234"));
        Assert.Null(await service.ValidateEmployeePasswordAsync(employee.Username, "1234"));
        Assert.True(await service.SetEmployeeActiveStatusAsync(employee.Id, true));
        Assert.Equal(employee.Id, (await service.ValidateEmployeePasswordAsync(employee.Username, "1234"))?.Id);
        Assert.Null(await service.ValidateEmployeePasswordAsync(employee.Username, "4321"));

        Assert.True(await service.SetEmployeeActiveStatusAsync(employee.Id, false));
        Assert.Null(await service.ValidateEmployeePasswordAsync(employee.Username, "1234"));
    }

    // Branches dialog: add, rename and delete through the branch service; a second branch of the
    // same name is refused, and an active branch makes the invoices screen show transfers.
    [Fact]
    public async Task Branches_are_added_renamed_and_deleted_and_a_name_stands_once()
    {
        var service = new BranchService(new DataServicesTests.Factory(_options));
        Assert.False(await service.ShopUsesTransfersAsync());

        var north = new Branch { Name = "الشمال" };
        Assert.True((await service.AddAsync(north)).Success);
        Assert.False((await service.AddAsync(new Branch { Name = "الشمال" })).Success);
        Assert.True((await service.AddAsync(new Branch { Name = "الجنوب" })).Success);
        Assert.True(await service.ShopUsesTransfersAsync());

        var stored = (await service.GetByIdAsync(north.Id))!;
        stored.Name = "الجنوب";
        Assert.False((await service.UpdateAsync(stored)).Success);
        stored.Name = "الوسط";
        Assert.True((await service.UpdateAsync(stored)).Success);
        Assert.Equal(new[] { "الجنوب", "الوسط" }, (await service.GetAllAsync()).Select(b => b.Name));

        Assert.True((await service.DeleteAsync(north.Id)).Success);
        Assert.False((await service.DeleteAsync(north.Id)).Success);
        Assert.Equal(new[] { "الجنوب" }, (await service.GetAllAsync()).Select(b => b.Name));
    }

    // Screen options: an editor's change with no employee chosen goes to the shop template, which
    // every employee without options of his own gets; an employee with his own options keeps his.
    [Fact]
    public async Task Screen_options_saved_for_the_shop_reach_employees_without_their_own()
    {
        int plain, custom;
        using (var db = new AppDbContext(_options))
        {
            var users = new UserService(db);
            plain = (await users.AddEmployeeAsync()).Id;
            custom = (await users.AddEmployeeAsync()).Id;
            await new EmployeeSettingsService(db).SetUseCustomSettingsAsync(custom, true);
        }
        using (var db = new AppDbContext(_options))
        {
            var service = new EmployeeSettingsService(db);
            await service.UpdateSettingsSectionAsync(custom, s => s.Sales.AllowPriceEdit = true);
            await service.UpdateSettingsSectionAsync(null, s => s.Sales.AllowPriceEdit = false);
        }
        using (var db = new AppDbContext(_options))
        {
            var service = new EmployeeSettingsService(db);
            Assert.False((await service.GetSystemDefaultSettingsAsync()).Sales.AllowPriceEdit);
            Assert.False((await service.GetEffectiveSettingsAsync(plain)).Sales.AllowPriceEdit);
            Assert.True((await service.GetEffectiveSettingsAsync(custom)).Sales.AllowPriceEdit);
        }
    }

    // Shop kind: choosing wholesale rewrites every settings row, so the owner's view and an
    // employee's own options both read wholesale; choosing retail brings both back.
    [Fact]
    public async Task Shop_kind_choice_reaches_every_settings_row()
    {
        int custom;
        using (var db = new AppDbContext(_options))
        {
            custom = (await new UserService(db).AddEmployeeAsync()).Id;
            var service = new EmployeeSettingsService(db);
            await service.SetUseCustomSettingsAsync(custom, true);
            await service.UpdateSettingsSectionAsync(custom, s => s.Sales.AllowPriceEdit = true);
        }
        foreach (var wholesale in new[] { true, false })
        {
            using var db = new AppDbContext(_options);
            var service = new EmployeeSettingsService(db);
            await service.UpdateAllSettingsRowsAsync(s => ShopKind.Apply(s, wholesale));
            var expected = wholesale ? ShopKindChoice.Wholesale : ShopKindChoice.Retail;
            Assert.Equal(expected, ShopKind.Of(await service.GetEffectiveSettingsAsync(-1)));
            Assert.Equal(expected, ShopKind.Of(await service.GetEffectiveSettingsAsync(custom)));
            Assert.True((await service.GetEffectiveSettingsAsync(custom)).Sales.AllowPriceEdit);
        }
    }

    // A settings row this build cannot read (one a newer build wrote) is left as it is by a
    // section save and by a change made for every row, instead of being replaced with defaults.
    [Fact]
    public async Task A_settings_row_this_build_cannot_read_is_kept()
    {
        const string newer = "{\"Sales\":{\"AllowPriceEdit\":\"later\"}}";
        int custom;
        using (var db = new AppDbContext(_options))
        {
            custom = (await new UserService(db).AddEmployeeAsync()).Id;
            var service = new EmployeeSettingsService(db);
            await service.SetUseCustomSettingsAsync(custom, true);
            await service.UpdateSettingsSectionAsync(custom, s => s.Sales.AllowPriceEdit = true);
            db.EmployeeSettings.Single(r => r.UserId == custom).SettingsJson = newer;
            await db.SaveChangesAsync();
        }
        using (var db = new AppDbContext(_options))
        {
            var service = new EmployeeSettingsService(db);
            await service.UpdateSettingsSectionAsync(custom, s => s.Sales.AllowPriceEdit = false);
            await service.UpdateAllSettingsRowsAsync(s => ShopKind.Apply(s, true));
            Assert.Equal(newer, db.EmployeeSettings.AsNoTracking().Single(r => r.UserId == custom).SettingsJson);
        }
    }

    // The owner's screen options (the screen-options tab edits user -1): once the start has made
    // the template and the administrator, a section saved for him is kept, and no section can
    // switch one of his screens off.
    [Fact]
    public async Task Owner_screen_options_are_kept_and_never_close_his_screens()
    {
        using var db = new AppDbContext(_options);
        var service = new EmployeeSettingsService(db);
        await service.EnsureSystemDefaultExistsAsync();
        await service.EnsureAdminSettingsRowAsync();

        await service.UpdateSettingsSectionAsync(-1, s =>
        {
            s.Sales.AllowPriceEdit = true;
            s.Access.CanAccessTreasury = false;
        });

        var owner = await service.GetEffectiveSettingsAsync(-1);
        Assert.True(owner.Sales.AllowPriceEdit);
        Assert.True(owner.Access.CanAccessTreasury);
        Assert.False((await service.GetSystemDefaultSettingsAsync()).Sales.AllowPriceEdit);
    }

    // Services list: the tab lists active services, newest change first; the dialog's add refuses a
    // name already listed; delete takes the service off the list but keeps its row for the
    // reports that name it, and its name is free again.
    [Fact]
    public async Task Services_are_listed_renamed_and_deleted_off_the_list_only()
    {
        // Each action opens its own scope, as the tab and the dialog do.
        ServiceManagementService Scope() => new(new AppDbContext(_options));
        Assert.True((await Scope().AddServiceAsync(new Service { Name = "غسيل" })).Success);
        Assert.False((await Scope().AddServiceAsync(new Service { Name = "غسيل" })).Success);
        Assert.True((await Scope().AddServiceAsync(new Service { Name = "تشحيم" })).Success);

        var wash = (await Scope().GetAllAsync()).Single(s => s.Name == "غسيل");
        wash.Name = "غسيل سيارة";
        Assert.True((await Scope().UpdateServiceAsync(wash)).Success);
        Assert.Equal(new[] { "غسيل سيارة", "تشحيم" }, (await Scope().GetAllAsync()).Select(s => s.Name));

        Assert.True((await Scope().DeleteServiceAsync(wash.Id)).Success);
        Assert.Equal(new[] { "تشحيم" }, (await Scope().GetAllAsync()).Select(s => s.Name));
        Assert.False((await Scope().GetByIdAsync(wash.Id))!.IsActive);
        Assert.True((await Scope().AddServiceAsync(new Service { Name = "غسيل سيارة" })).Success);
    }

    // Phone price report: lines a phone rep sold or took back at a price off the server's by more
    // than the tolerance are listed, newest first, with the rep's phone name and the flag's note;
    // a line within the tolerance and a sale outside the dates are left out.
    [Fact]
    public async Task Phone_price_report_lists_the_reps_lines_off_the_servers_price_in_the_dates()
    {
        var day = new DateTime(2026, 3, 10);
        using var db = new AppDbContext(_options);
        var oil = new Product { Barcode = "1", Name = "زيت", Quantity = 10, PurchasePrice = 5, SalePrice = 10, IsActive = true, CreatedAt = day, UpdatedAt = day };
        db.Products.Add(oil);
        await db.SaveChangesAsync();
        SaleItem Sold(decimal price, string flag) => new()
        {
            ProductId = oil.Id, ProductBarcode = "1", ProductName = oil.Name, Quantity = 1, Price = price, PurchasePrice = 5,
            PackagingUnits = 1, CreatedAt = day, ServerSalePriceAtSync = 10, HasPriceVariance = true, VarianceFlag = flag,
        };
        Sale Sale(string number, DateTime at, params SaleItem[] items) => new()
        {
            InvoiceNumber = number, SaleDate = at, CreatedAt = at, UpdatedAt = at, PaymentMethod = "نقدي",
            MobileUserName = "علي", Items = items.ToList(),
        };
        db.Sales.AddRange(Sale("S1", day.AddHours(9), Sold(7, "LARGE"), Sold(10.0005m, "LARGE")),
                          Sale("S0", day.AddDays(-3), Sold(0, "ZERO")));
        db.Returns.Add(new Return
        {
            ReturnNumber = "R1", ReturnDate = day.AddHours(11), CreatedAt = day, UpdatedAt = day, MobileUserName = "سارة",
            Items = { new ReturnItem { ProductId = oil.Id, ProductBarcode = "1", ProductName = oil.Name, Quantity = 1, Price = 4,
                PurchasePrice = 5, PackagingUnits = 1, CreatedAt = day, ServerSalePriceAtSync = 10, HasPriceVariance = true,
                VarianceFlag = "BELOW_COST" } },
        });
        await db.SaveChangesAsync();

        var rows = (await new PhonePriceDifferenceService(db).GetAsync(day, day)).Rows;

        Assert.Equal(new[] { ("R1", true, "سارة", "تحت التكلفة", 4m), ("S1", false, "علي", "فرقٌ كبير", 7m) },
            rows.Select(r => (r.Number, r.IsReturn, r.Employee, r.Note, r.InvoicePrice)));
    }

    // Payments tab (hidden): the gateway settings go on the shop's settings row with the tokens
    // encrypted, and come back whole; a token kept in the old single slot is read as production.
    [Fact]
    public void DPay_settings_are_kept_with_the_tokens_encrypted_and_read_back()
    {
        var before = App.ServiceProvider;
        App.ServiceProvider = new ServiceCollection().AddScoped(_ => new AppDbContext(_options)).BuildServiceProvider();
        try
        {
            DPaySettingsStore.Save(new DPaySettings
            {
                EdfaliEnabled = true, SandboxMode = true, ProductionToken = "live-token", SandboxToken = "test-token",
            });
            DPaySettingsStore.Invalidate();
            var read = DPaySettingsStore.Get();
            Assert.Equal((true, "live-token", "test-token"), (read.EdfaliEnabled, read.ProductionToken, read.ActiveToken));
            using (var db = new AppDbContext(_options))
            {
                var row = db.CompanySettings.Single();
                Assert.DoesNotContain("live-token", row.DPaySettingsJson);
                row.DPaySettingsJson = "{\"ApiToken\":\"" + EncryptionService.Encrypt("old-token") + "\"}";
                db.SaveChanges();
            }
            DPaySettingsStore.Invalidate();
            Assert.Equal("old-token", DPaySettingsStore.Get().ProductionToken);
        }
        finally
        {
            App.ServiceProvider = before;
            DPaySettingsStore.Invalidate();
        }
    }

    // Tokens at rest: the same token encrypted twice gives two different texts that both read
    // back, and a token stored by the earlier form (one fixed IV for every value) still reads.
    [Fact]
    public void Equal_tokens_encrypt_to_different_text_and_earlier_stored_tokens_still_read()
    {
        var first = EncryptionService.Encrypt("live-token");
        var second = EncryptionService.Encrypt("live-token");
        Assert.NotEqual(first, second);
        Assert.Equal(("live-token", "live-token"), (EncryptionService.Decrypt(first), EncryptionService.Decrypt(second)));
        Assert.Equal("old-token", EncryptionService.Decrypt("q4DpVF2UoRWWT3Y3Nj5gBQ=="));
    }

    // Phone staff passwords: the one given when the login is added, and a new one set in an edit,
    // are kept hashed (no phone server here), and each verifies against what was kept.
    [Fact]
    public async Task Phone_staff_passwords_are_kept_hashed_when_added_and_when_changed()
    {
        MobileUserService Scope() => new(new AppDbContext(_options));
        var (_, _, id) = await Scope().AddAsync("sara", "pass-1", "سارة", false, new MobileUserPermission());
        using (var db = new AppDbContext(_options))
        {
            var kept = db.MobileUsers.Single(u => u.Id == id).Password;
            Assert.True(PasswordHash.IsHash(kept));
            Assert.True(PasswordHash.Verify("pass-1", kept));
        }

        Assert.True((await Scope().UpdateAsync(id, "سارة", false, "pass-2", new MobileUserPermission())).Success);
        using (var db = new AppDbContext(_options))
        {
            var kept = db.MobileUsers.Single(u => u.Id == id).Password;
            Assert.True(PasswordHash.IsHash(kept));
            Assert.True(PasswordHash.Verify("pass-2", kept));
        }
    }

    // Phone staff tab: when the service throws on "block" or "delete" (the database out of reach),
    // the tab shows the error and the switch shows the stored state again; the error does not
    // leave the command.
    [Fact]
    public void Phone_staff_tab_shows_a_failed_block_or_delete()
    {
        var before = (App.ServiceProvider, DialogHelper.SelfTestShown, DialogHelper.SelfTestConfirmDestructiveAnswer);
        App.ServiceProvider = new ServiceCollection().AddScoped<IMobileUserService, UnreachableMobileUsers>().BuildServiceProvider();
        DialogHelper.SelfTestSilence = true;
        DialogHelper.SelfTestShown = new();
        DialogHelper.SelfTestConfirmDestructiveAnswer = true;
        try
        {
            var tab = new MobileUsersTabViewModel();
            var user = new MobileUserItemViewModel(new MobileUser { Id = 7, Username = "ali", IsActive = true }, new MobileUserPermission());
            var resynced = 0;
            user.PropertyChanged += (_, e) => resynced += e.PropertyName == nameof(user.IsActive) ? 1 : 0;

            tab.ToggleActiveCommand.Execute(user);
            tab.DeleteCommand.Execute(user);

            Assert.Equal((true, 1), (user.IsActive, resynced));
            Assert.Equal(2, DialogHelper.SelfTestShown.Count(m => m.StartsWith("error|")));
        }
        finally
        {
            (App.ServiceProvider, DialogHelper.SelfTestShown, DialogHelper.SelfTestConfirmDestructiveAnswer) = before;
            DialogHelper.SelfTestSilence = false;
        }
    }

    /// <summary>A phone staff service whose database cannot be reached: mobile is ready, every write throws.</summary>
    private sealed class UnreachableMobileUsers : IMobileUserService
    {
        private static Exception Unreachable() => new InvalidOperationException("database unavailable");
        public Task<bool> IsMobileReadyAsync() => Task.FromResult(true);
        public Task<List<MobileUserWithPermissions>> GetAllAsync() => Task.FromResult(new List<MobileUserWithPermissions>());
        public Task<(bool Success, string Message, int UserId)> AddAsync(string username, string password, string displayName,
            bool isAdmin, MobileUserPermission permissions, int? linkedUserId = null) => throw Unreachable();
        public Task<(bool Success, string Message)> UpdateAsync(int userId, string displayName, bool isAdmin, string newPassword,
            MobileUserPermission permissions, int? linkedUserId = null) => throw Unreachable();
        public Task<(bool Success, string Message)> SetActiveAsync(int userId, bool isActive) => throw Unreachable();
        public Task<(bool Success, string Message)> DeleteAsync(int userId) => throw Unreachable();
    }

    // Phone staff: a login is added with its rights and cannot be added twice; an edit saves the
    // name, role and rights and keeps the login; a blocked account is listed blocked and can be let
    // back; delete takes it off the list.
    [Fact]
    public async Task Phone_staff_are_added_edited_blocked_and_deleted()
    {
        // Each action opens its own scope, as the tab does.
        MobileUserService Scope() => new(new AppDbContext(_options));
        var (added, message, id) = await Scope().AddAsync("ali", "pass-1", "علي", false,
            new MobileUserPermission { CanAccessInventory = true });
        Assert.True(added, message);
        Assert.False((await Scope().AddAsync("ali", "pass-2", "آخر", false, new MobileUserPermission())).Success);

        Assert.True((await Scope().UpdateAsync(id, "علي أحمد", true, null,
            new MobileUserPermission { CanAccessPurchases = true })).Success);
        var row = Assert.Single(await Scope().GetAllAsync());
        Assert.Equal(("ali", "علي أحمد", true), (row.User.Username, row.User.DisplayName, row.User.IsAdmin));
        Assert.Equal((false, true), (row.Permissions.CanAccessInventory, row.Permissions.CanAccessPurchases));

        Assert.True((await Scope().SetActiveAsync(id, false)).Success);
        Assert.False((await Scope().GetAllAsync())[0].User.IsActive);
        Assert.True((await Scope().SetActiveAsync(id, true)).Success);
        Assert.True((await Scope().DeleteAsync(id)).Success);
        Assert.Empty(await Scope().GetAllAsync());
    }
}

/// <summary>Settings jobs against the online stand-in (stubs/online) that servers.json points at.</summary>
[Collection("online stand-in")]
public sealed class SettingsOnlineTests
{
    private readonly OnlineStandInFixture _fixture;
    public SettingsOnlineTests(OnlineStandInFixture fixture) => _fixture = fixture;

    // Phone tab, pairing: activating provisions the shop on the cloud and shows its pairing QR; a
    // phone that pairs with the QR's code is listed; revoking it leaves it listed as inactive; a
    // new QR makes the old code useless.
    [Fact]
    public async Task Phone_pairs_with_the_shops_qr_and_is_listed_then_revoked()
    {
        CloudIdentity.Override = () => new CloudIdentity { Token = OnlineStandInFixture.ShopToken };
        using var http = new HttpClient();
        Task<HttpResponseMessage> PhonePairs(Uri qr, string label)
        {
            var q = System.Web.HttpUtility.ParseQueryString(qr.Query);
            return http.PostAsJsonAsync(_fixture.BaseUrl + "/api/mobile/pair", new { slug = q["slug"], code = q["code"], label });
        }
        try
        {
            var pair = MobilePairService.Instance;
            var provisioned = await pair.ProvisionAsync(CancellationToken.None);
            Assert.True(provisioned.Success, provisioned.Error);
            Assert.Equal(provisioned.PairQr, pair.GetLocalState()!.PairQr);
            var qr = new Uri(provisioned.PairQr!);

            Assert.True((await PhonePairs(qr, "هاتف علي")).IsSuccessStatusCode);
            var phone = Assert.Single((await pair.ListDevicesAsync(CancellationToken.None)).Devices, d => d.Label == "هاتف علي");
            Assert.True(phone.IsActive);
            Assert.Equal((true, (string?)null), await pair.RevokeDeviceAsync(phone.Id));
            Assert.False((await pair.ListDevicesAsync(CancellationToken.None)).Devices.Single(d => d.Id == phone.Id).IsActive);

            var (rotated, error, _) = await pair.RotateQrAsync(CancellationToken.None);
            Assert.True(rotated, error);
            Assert.Equal(System.Net.HttpStatusCode.Forbidden, (await PhonePairs(qr, "هاتف قديم")).StatusCode);
        }
        finally
        {
            CloudIdentity.Override = null;
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mobile-pair.json"));
        }
    }

    // Backup tab, "back up now" then "restore": the snapshot goes encrypted to the backup portal and
    // comes back down and opens with the shop key. The key and token are kept DPAPI-protected
    // (Windows only), so they are handed to the steps that run once the credentials are read.
    [Fact]
    public async Task Cloud_backup_uploads_an_encrypted_copy_that_restore_downloads_and_opens()
    {
        string keyHex = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        string token = OnlineStandInFixture.ShopToken, date = "2026-03-01";
        var live = CloudBackupService.DbPath;
        var back = Path.Combine(Path.GetTempPath(), "pos-cloud-" + Guid.NewGuid().ToString("N"));
        Task<T> Step<T>(string name, params object?[] args) => (Task<T>)typeof(CloudBackupService)
            .GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, args)!;
        try
        {
            SettingsTests.Sales(live, "CREATE TABLE Sales (Id INTEGER PRIMARY KEY, SaleDate TEXT); INSERT INTO Sales (SaleDate) VALUES ('2026-03-01'), ('2026-03-01');");
            // The list before the upload needs the stored credentials, so the thin rule keeps the old copies.
            Assert.Equal(BackupThinRule.Verdict.KeepOld, await Step<BackupThinRule.Verdict>("BackupOnceAsync", keyHex, token, date, CancellationToken.None));
            var stored = Directory.GetFiles(Path.Combine(_fixture.State.DataDir, "backup"), date + ".bak.enc", SearchOption.AllDirectories).Single();
            Assert.False(File.ReadAllBytes(stored).AsSpan().StartsWith("SQLite format 3"u8));

            var key = OnlineStandIn.State.ShopId(token) + "/" + date + ".bak.enc";
            Assert.StartsWith("تعذر طلب التنزيل (401)", await Step<string?>("DownloadBackupAsync", "other-shop", key, back + ".enc", null, CancellationToken.None));
            Assert.Null(await Step<string?>("DownloadBackupAsync", token, key, back + ".enc", null, CancellationToken.None));
            CloudBackupService.DecryptBackupFile(back + ".enc", back + ".db", keyHex);
            Assert.Equal(2, SettingsTests.Sales(back + ".db", "SELECT COUNT(*) FROM Sales"));
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            foreach (var f in new[] { live, live + "-wal", live + "-shm", back + ".enc", back + ".db" }) File.Delete(f);
        }
    }
}
