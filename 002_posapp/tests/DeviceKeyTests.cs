// The device key (PosDeviceKey, SQLite3 Multiple Ciphers): a shop file encrypted with this device's
// key opens only with that key, and the SQL Server move reads both a plaintext and an encrypted shop
// file with the key applied only where the file needs it; a key file left in the older plain form
// still keys the shop file.
using Microsoft.Data.Sqlite;
using pos_app.Data.Upgrade;
using pos_app.Shared.Services;
using Xunit;

namespace pos_app.Tests;

/// <summary>
/// Alone in its collection: the device key is process-wide, and every keyed open in other classes
/// (DatabaseUpgradeService) would take it while these tests hold one.
/// </summary>
[CollectionDefinition("device key", DisableParallelization = true)]
public sealed class DeviceKeyCollection { }

[Collection("device key")]
public sealed class DeviceKeyTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pos-key-" + Guid.NewGuid().ToString("N"));

    public DeviceKeyTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch { }
    }

    private static long CountProducts(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM Products";
        return (long)cmd.ExecuteScalar()!;
    }

    private static void CreateShopFile(string db)
    {
        using var c = new SqliteConnection("Data Source=" + db + ";Pooling=False");
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "CREATE TABLE Products(Id INTEGER PRIMARY KEY, Name TEXT); INSERT INTO Products(Name) VALUES ('شاي')";
        cmd.ExecuteNonQuery();
    }

    [Fact]
    public void AnEncryptedShopFileOpensOnlyWithItsKey()
    {
        var db = Path.Combine(_dir, "pos.db");
        CreateShopFile(db);

        using var key = TestShopKey.UseRandom();
        // A plaintext file is read as it is, with no key sent.
        using (var plain = SqliteToSqlServerMigrationService.OpenSource(db))
            Assert.Equal(1, CountProducts(plain));

        Assert.True(PosDeviceKey.EncryptExistingDatabase(db));
        Assert.False(PosDeviceKey.IsPlaintext(db));

        using (var bare = new SqliteConnection("Data Source=" + db + ";Pooling=False"))
        {
            bare.Open();
            var ex = Assert.Throws<SqliteException>(() => CountProducts(bare));
            Assert.Equal(26, ex.SqliteErrorCode); // SQLITE_NOTADB: without the key the file is noise
        }
        using (var keyed = SqliteToSqlServerMigrationService.OpenSource(db))
            Assert.Equal(1, CountProducts(keyed));
    }

    [Fact]
    public void APlainKeyFileFromAnEarlierVersionKeysTheShopFile()
    {
        var db = Path.Combine(_dir, "pos.db");
        CreateShopFile(db);
        var keyHex = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        Assert.False(File.Exists(PosDeviceKey.KeyFilePath));
        File.WriteAllText(PosDeviceKey.KeyFilePath, keyHex + "\r\n");
        try
        {
            PosDeviceKey.Reload();
            Assert.True(PosDeviceKey.HasKey);
            Assert.True(PosDeviceKey.EncryptExistingDatabase(db));

            using (var keyed = new SqliteConnection("Data Source=" + db + ";Pooling=False"))
            {
                keyed.Open();
                PosDeviceKey.ApplyKey(keyed);
                Assert.Equal(1, CountProducts(keyed));
            }
            // A key kept as plain text is not yet safe, so the plaintext copy stays beside the file.
            Assert.True(File.Exists(db + ".plain.bak"));
        }
        finally
        {
            File.Delete(PosDeviceKey.KeyFilePath);
            PosDeviceKey.Reload();
        }
    }
}
