/*
 * Parts the start and the background workers run on a temporary SQLite file: the password upkeep
 * App starts after the schema upgrade (the seed phone account stopped, plain desktop passwords
 * hashed, and the note left for the administrator), and a DPay sale the checkout could not save for stock, which
 * the recovery worker replays since the customer has paid.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Services;
using pos_app.Shared.Services.DPay;
using Xunit;

namespace pos_app.Tests;

/// <summary>
/// Both tests swap process-wide statics (the active seed, App.ServiceProvider, the vault folder,
/// the coordinator's delays and the worker's clock) and restore them in finally blocks. Dispose
/// then deletes the test folder, with the database and vault inside it.
/// </summary>
[Collection("app services")]
public sealed class StartupMaintenanceTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so the fresh GUID gives each test its own pos.db and
    /// vault folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pos-maint-" + Guid.NewGuid().ToString("N"));
    private readonly DbContextOptions<AppDbContext> _options;

    public StartupMaintenanceTests()
    {
        _options = TestDatabase.In(_dir);
    }

    public void Dispose()
    {
        // Only IOException is swallowed, so a file that is still held open does not fail a passing
        // test; the folder may then stay behind.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public async Task StartUpkeepStopsTheSeedPhoneAccountAndHashesDesktopPasswords()
    {
        var seedName = "seed-user";
        // The seed is matched by the uppercase hex SHA-256 of its username plus a hashed password,
        // built here for "seed-user" and "1234". The row "other" has the same password but a
        // different name, so only the name sets the two apart.
        var seed = new PasswordMaintenance.SeedAccount(
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(seedName))),
            PasswordHash.Hash("1234"));
        // ActiveSeed is static, so the program's own value is kept here and restored in finally
        // for later tests.
        var saved = PasswordMaintenance.ActiveSeed;
        PasswordMaintenance.ActiveSeed = seed;
        try
        {
            using (var db = new AppDbContext(_options))
            {
                db.MobileUsers.Add(new MobileUser { Username = seedName, Password = "1234", DisplayName = "الهاتف", IsActive = true });
                db.MobileUsers.Add(new MobileUser { Username = "other", Password = "1234", DisplayName = "آخر", IsActive = true });
                db.Users.Add(new User { Username = "cashier", Password = "pass-1", CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now });
                db.CompanySettings.Add(new CompanySettings { AdminPassword = "admin-1", Logo = Array.Empty<byte>() });
                db.SaveChanges();
            }

            using (var db = new AppDbContext(_options))
                await PasswordMaintenance.RunAsync(db, _dir, seed);
            // RunAsync has been awaited, so its seed check must already have completed.
            Assert.True(PasswordMaintenance.SeedCheckDone.IsCompleted);

            using var check = new AppDbContext(_options);
            var phone = check.MobileUsers.Single(u => u.Username == seedName);
            Assert.False(phone.IsActive);
            Assert.True(await PasswordMaintenance.IsStoppedSeedAsync(phone));
            Assert.Equal(phone.Id, await PasswordMaintenance.FindStoppedSeedIdAsync(check));
            Assert.True(check.MobileUsers.Single(u => u.Username == "other").IsActive);
            // SqlQueryRaw<string> reads a column named Value, hence the alias. The stop note must
            // be among the audit details kept under the phone account's Id.
            var notes = check.Database.SqlQueryRaw<string>(
                "SELECT Details AS \"Value\" FROM AuditLog WHERE EntityId = {0}", phone.Id).ToList();
            Assert.Contains(notes, d => d.Contains(PasswordMaintenance.StopNote));

            var cashier = check.Users.Single();
            // Both the desktop user's password and the admin password must now be hashes that
            // still verify against their old plain text.
            Assert.True(PasswordHash.IsHash(cashier.Password));
            Assert.True(PasswordHash.Verify("pass-1", cashier.Password));
            var admin = check.CompanySettings.Single().AdminPassword;
            Assert.True(PasswordHash.IsHash(admin));
            Assert.True(PasswordHash.Verify("admin-1", admin));
        }
        finally
        {
            PasswordMaintenance.ActiveSeed = saved;
        }
    }

    [Fact]
    public async Task PaidSaleTheCheckoutCouldNotSaveIsReplayedByRecoveryWhenStockRanOut()
    {
        int productId;
        using (var db = new AppDbContext(_options))
        {
            // With 0 in stock, the one-unit line fails the stock check at checkout.
            var product = new Product { Barcode = "600100", Name = "شاحن", Quantity = 0, PurchasePrice = 3m, SalePrice = 5m };
            db.Products.Add(product);
            db.SaveChanges();
            productId = product.Id;
        }
        SaleItem Line() => new() { ProductId = productId, ProductBarcode = "600100", ProductName = "شاحن", Quantity = 1, Price = 5m, PurchasePrice = 3m, PackagingUnits = 1 };

        // Checkout: the customer has paid 5 by wallet; the sale is refused for stock as at the till and
        // kept in the vault, and the recovery worker (a minute later) replays it with stock checks off.
        var before = (App.ServiceProvider, DPayEmergencyVault.DirectoryOverride);
        // The coordinator and the worker resolve their services through App.ServiceProvider, so it
        // is rebuilt on this test's pos.db. Pooling=False leaves no pooled connection holding the
        // file.
        App.ServiceProvider = AppServices.Register(new ServiceCollection(),
            "Data Source=" + Path.Combine(_dir, "pos.db") + ";Pooling=False", false).BuildServiceProvider();
        DPayEmergencyVault.DirectoryOverride = Path.Combine(_dir, "vault");
        // A single 0 ms delay, so the coordinator does not make the test wait.
        DPaySaleCoordinator.DelaysOverrideMs = new[] { 0 };
        try
        {
            var paid = new DateTime(2026, 12, 1, 10, 0, 0);
            var commit = await DPaySaleCoordinator.CommitAsync(new DPaySaleCoordinator.SaveRequest
            {
                PaymentReference = "TX-77", Items = new[] { Line() }, PaymentMethod = "خدمات",
                ServiceAmount = 5m, TotalAmount = 5m, ChargedAmount = 5m, GatewayAmount = 5m, PaidAtLocal = paid,
            });
            Assert.Equal(DPaySaleCoordinator.SaveStatus.QueuedForRecovery, commit.Status);
            Assert.Single(DPayEmergencyVault.LoadAll());

            // Moves the worker's clock two minutes ahead, past the minute before a replay, so the
            // drain treats the vault entry as due.
            DPayRecoveryWorker.UtcNowForTest = () => DateTime.UtcNow.AddMinutes(2);
            await DPayRecoveryWorker.Instance.DrainAsync();
            // An empty vault after the drain means the replay saved the sale.
            Assert.Empty(DPayEmergencyVault.LoadAll());
        }
        finally
        {
            (App.ServiceProvider, DPayEmergencyVault.DirectoryOverride) = before;
            DPaySaleCoordinator.DelaysOverrideMs = null;
            DPayRecoveryWorker.UtcNowForTest = null;
        }

        using var check = new AppDbContext(_options);
        var sale = check.Sales.Single();
        Assert.Equal("TX-77", sale.PaymentReference);
        // SaleDate is the payment time given at checkout, not the moment of the replay.
        Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), sale.SaleDate);
        // 0 − 1 = −1: the replay sold the unit with stock checks off, so the quantity goes
        // negative.
        Assert.Equal(-1, check.Products.Single().Quantity);
    }
}
