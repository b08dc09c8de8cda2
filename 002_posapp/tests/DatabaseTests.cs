/*
 * Data layer: a new SQLite database is made the way the program makes it (DatabaseUpgradeService,
 * then DatabaseMigrationService), every DbSet of AppDbContext must query on it, and SaveChanges
 * must stamp UpdatedAt and clean variant names. Also the dbconfig.dat round trip and its tamper
 * check, the carrying of unknown settings members on save, and the statistics slice filter.
 */
using System.Collections;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using pos_app.Configuration;
using pos_app.Data;
using pos_app.Data.Upgrade;
using pos_app.Shared.Services;
using pos_app.Models;
using Xunit;

namespace pos_app.Tests;

public sealed class DatabaseTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pos-db-" + Guid.NewGuid().ToString("N"));
    private string Cs => "Data Source=" + Path.Combine(_dir, "pos.db") + ";Pooling=False";

    public DatabaseTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        DatabaseConfigManager.ConfigPathForTest = null;
        try { Directory.Delete(_dir, true); } catch { }
    }

    private AppDbContext Context() =>
        new(new DbContextOptionsBuilder<AppDbContext>().UseSqlite(Cs).Options);

    /// <summary>Builds the schema as start-up does: the upgrade, then the migration safety net.</summary>
    private void BuildSchema()
    {
        var up = new DatabaseUpgradeService(Cs, false);
        var result = up.UpgradeDatabase();
        Assert.True(result.IsSuccess, result.Message);
        Assert.Empty(up.Failures);

        using var db = Context();
        var ms = new DatabaseMigrationService(db);
        ms.MigrateAsync().GetAwaiter().GetResult();
        Assert.Empty(ms.Errors);
    }

    [Fact]
    public async Task EveryDbSetQueriesOnANewDatabase()
    {
        BuildSchema();
        using var db = Context();
        var sets = typeof(AppDbContext).GetProperties()
            .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
            .ToList();
        Assert.Equal(55, sets.Count);
        var failed = new List<string>();
        foreach (var p in sets)
        {
            var query = (IQueryable<object>)p.GetValue(db)!;
            try { await query.Take(1).ToListAsync(); }
            catch (Exception ex) { failed.Add(p.Name + ": " + ex.GetBaseException().Message); }
        }
        Assert.True(failed.Count == 0, string.Join("\n", failed));
    }

    [Fact]
    public async Task SaveChangesStampsUpdatedAtAndCleansVariantNames()
    {
        BuildSchema();
        var old = new DateTime(2020, 1, 1);
        using (var db = Context())
        {
            var p = new Product { Barcode = "111", Name = "شاي", SalePrice = 5, PurchasePrice = 3, CreatedAt = old, UpdatedAt = old };
            db.Products.Add(p);
            await db.SaveChangesAsync();
            db.ProductVariants.Add(new ProductVariant { ProductId = p.Id, Barcode = "111-1", VariantName = "نعناع 🍃" });
            await db.SaveChangesAsync();
        }
        using (var db = Context())
        {
            var p = await db.Products.SingleAsync();
            Assert.Equal(old, p.UpdatedAt); // an added row keeps the UpdatedAt it was given
            p.Name = "شاي أخضر";
            var before = DateTime.Now;
            await db.SaveChangesAsync();
            Assert.True(p.UpdatedAt >= before);
        }
        using (var db = Context())
        {
            Assert.True((await db.Products.SingleAsync()).UpdatedAt > old);
            Assert.Equal("نعناع", (await db.ProductVariants.SingleAsync()).VariantName.Trim());
        }
    }

    [Fact]
    public void DatabaseConfigRoundTripsAndRefusesAnEditedFile()
    {
        var path = Path.Combine(_dir, "dbconfig.dat");
        DatabaseConfigManager.ConfigPathForTest = path;
        var saved = new DatabaseConfig { DatabaseType = "SqlServer", Mode = DeploymentMode.Cashier, ServerIP = "10.0.0.5", SqlInstance = "SHOP" };
        Assert.True(DatabaseConfigManager.SaveConfig(saved), DatabaseConfigManager.LastError);
        // Saved twice so the write replaces an existing (hidden) file.
        Assert.True(DatabaseConfigManager.SaveConfig(saved), DatabaseConfigManager.LastError);

        var loaded = DatabaseConfigManager.LoadConfig();
        Assert.NotNull(loaded);
        Assert.True(loaded!.IsConfigured);
        Assert.Equal(("SqlServer", "Cashier", "10.0.0.5", "SHOP"), (loaded.DatabaseType, loaded.Mode, loaded.ServerIP, loaded.SqlInstance));
        Assert.Equal("client", DeploymentMode.Current());

        // A file whose server address was changed without a new hash is refused.
        loaded.ServerIP = "10.0.0.99";
        DatabaseConfigManager.WriteConfigForTest(loaded);
        Assert.Null(DatabaseConfigManager.LoadConfig());
        Assert.Equal("single", DeploymentMode.Current());
    }

    [Fact]
    public void SavingSettingsKeepsMembersANewerVersionWrote()
    {
        // A row written by a newer version: an unknown section and an unknown member in General.
        const string stored = "{\"General\":{\"CurrencyName\":\"$\",\"FontScale\":1.25},\"Loyalty\":{\"On\":true}}";
        var fromRow = JsonSerializer.Deserialize<AppSettings>(stored)!;
        var toSave = new AppSettings();
        toSave.General.CurrencyName = "د.ل";

        SettingsSection.CarryUnknown(fromRow, toSave);
        var json = JsonSerializer.Serialize(toSave);

        using var doc = JsonDocument.Parse(json);
        Assert.True(doc.RootElement.GetProperty("Loyalty").GetProperty("On").GetBoolean());
        Assert.Equal(1.25, doc.RootElement.GetProperty("General").GetProperty("FontScale").GetDouble());
        Assert.Equal("د.ل", doc.RootElement.GetProperty("General").GetProperty("CurrencyName").GetString()); // known members keep the new value
    }

    [Fact]
    public void SalesSliceKeepsOnlyItsHourWeekdayAndDayInsideTheWindow()
    {
        var from = new DateTime(2026, 3, 1); // a Sunday
        var to = from.AddDays(14);
        var wednesdays = new SalesSlice(from, to, Weekday: DayOfWeek.Wednesday);
        Assert.True(wednesdays.Matches(new DateTime(2026, 3, 4, 23, 59, 0)));
        Assert.False(wednesdays.Matches(new DateTime(2026, 3, 5, 0, 0, 0)));
        Assert.False(wednesdays.Matches(new DateTime(2026, 3, 18, 10, 0, 0))); // past the window's end
        Assert.Equal(2, wednesdays.MondayBasedWeekday); // Monday = 0, as the server query counts

        var tenOClock = new SalesSlice(from, to, 10);
        Assert.True(tenOClock.Matches(new DateTime(2026, 3, 2, 10, 59, 59)));
        Assert.False(tenOClock.Matches(new DateTime(2026, 3, 2, 11, 0, 0)));
        Assert.False(new SalesSlice(from, to, DayOfMonth: 5).Matches(new DateTime(2026, 3, 6, 12, 0, 0)));
    }
}
