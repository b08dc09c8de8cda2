/*
 * Schema upkeep on SQLite: a second upgrade over a made database changes nothing and fails nothing,
 * and the migration service alone brings an older database (a later table and column missing) back
 * to the shape the model queries.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Data.Upgrade;
using pos_app.Shared.Services;
using Xunit;

namespace pos_app.Tests;

public sealed class SchemaUpgradeTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pos-schema-" + Guid.NewGuid().ToString("N"));
    private string Cs => "Data Source=" + Path.Combine(_dir, "pos.db") + ";Pooling=False";

    public SchemaUpgradeTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        DatabaseMigrationService.ResetForTest();
        try { Directory.Delete(_dir, true); } catch { }
    }

    private AppDbContext Context() =>
        new(new DbContextOptionsBuilder<AppDbContext>().UseSqlite(Cs).Options);

    private void Exec(string sql)
    {
        using var c = new SqliteConnection(Cs);
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    [Fact]
    public void UpgradingAMadeDatabaseAgainChangesAndFailsNothing()
    {
        var first = new DatabaseUpgradeService(Cs, false);
        Assert.True(first.UpgradeDatabase().IsSuccess);
        Assert.Empty(first.Failures);

        var again = new DatabaseUpgradeService(Cs, false);
        var result = again.UpgradeDatabase();
        Assert.True(result.IsSuccess, result.Message);
        Assert.Empty(again.Failures);
        Assert.Equal("قاعدة البيانات محدثة", result.Message);
    }

    [Fact]
    public async Task MigrationBringsAnOlderDatabaseUpToShape()
    {
        Assert.True(new DatabaseUpgradeService(Cs, false).UpgradeDatabase().IsSuccess);
        // An older database: no DeletedDocuments table yet, no PriceRoundingValue column yet.
        Exec("DROP TABLE DeletedDocuments");
        Exec("ALTER TABLE CompanySettings DROP COLUMN PriceRoundingValue");

        DatabaseMigrationService.ResetForTest();
        using (var db = Context())
        {
            var ms = new DatabaseMigrationService(db);
            await ms.MigrateAsync();
            Assert.Empty(ms.Errors);
        }
        using (var db = Context())
        {
            await db.DeletedDocuments.Take(1).ToListAsync();
            await db.CompanySettings.Take(1).ToListAsync();
        }
    }
}
