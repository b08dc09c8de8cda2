using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using pos_app.Screens.Settings.MobileSync;
using Xunit;

namespace pos_app.Tests;

/// <summary>Settings jobs that run without WPF or App.</summary>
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
}
