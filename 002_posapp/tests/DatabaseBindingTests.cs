// Binding the shop database to this PC (DatabaseBindingService): a new database is stamped with this
// machine's hardware on its first open and opens here from then on; a database or backup stamped on
// another machine is refused while no licence on this PC vouches for it. The machine is the
// program's hardware fingerprint for this session (HardwareFingerprint), set here to stand for one
// PC or another; no license.lic sits beside the tests. Compiled once DatabaseBindingService is in the
// program's build (DB_BINDING, set in the project file).
using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Licensing;
using pos_app.Shared.Services;
using Xunit;

namespace pos_app.Tests;

public sealed class DatabaseBindingTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pos-bind-" + Guid.NewGuid().ToString("N"));
    private readonly DbContextOptions<AppDbContext> _options;

    private static readonly HardwareInfo ThisPc = new() { CpuId = "cpu-a", MotherboardId = "board-a", DiskId = "disk-a" };
    private static readonly HardwareInfo OtherPc = new() { CpuId = "cpu-b", MotherboardId = "board-b", DiskId = "disk-b" };

    public DatabaseBindingTests()
    {
        _options = TestDatabase.In(_dir);
    }

    private string DbPath => Path.Combine(_dir, "pos.db");

    public void Dispose()
    {
        HardwareFingerprint.Reset();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>The session's hardware reading, as a complete read on that PC leaves it.</summary>
    private static void RunOn(HardwareInfo pc)
    {
        HardwareFingerprint.Reset();
        typeof(HardwareFingerprint).GetField("_cachedInfo", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, pc);
    }

    private async Task<DatabaseBindingValidationResult> OpenAsync()
    {
        using var db = new AppDbContext(_options);
        return await DatabaseBindingService.ValidateDatabaseBindingAsync(db);
    }

    [Fact]
    public async Task NewDatabase_IsBoundToThisPcOnFirstOpen()
    {
        RunOn(ThisPc);
        var first = await OpenAsync();
        Assert.True(first.IsValid);
        Assert.True(first.IsFirstTimeUse);

        var again = await OpenAsync();
        Assert.True(again.IsValid);
        Assert.False(again.IsFirstTimeUse);
    }

    [Fact]
    public async Task DatabaseBoundToAnotherPc_IsRefused()
    {
        RunOn(OtherPc);
        Assert.True((await OpenAsync()).IsFirstTimeUse);

        RunOn(ThisPc);
        var here = await OpenAsync();
        Assert.False(here.IsValid);
        Assert.Equal(DatabaseBindingService.deniedMessage, here.ErrorMessage);

        // The refusal leaves the binding alone: the database still opens on the PC it belongs to.
        RunOn(OtherPc);
        Assert.True((await OpenAsync()).IsValid);
    }

    [Fact]
    public async Task BindingOutlivesOneReplacedPart()
    {
        RunOn(ThisPc);
        await OpenAsync();

        // Two of the three parts still match after a disk change.
        RunOn(new HardwareInfo { CpuId = ThisPc.CpuId, MotherboardId = ThisPc.MotherboardId, DiskId = "disk-new" });
        Assert.True((await OpenAsync()).IsValid);
    }

    [Fact]
    public async Task BackupFromAnotherPc_IsNotRestored()
    {
        RunOn(OtherPc);
        await OpenAsync();
        SqliteConnection.ClearAllPools();
        var backup = Path.Combine(_dir, "backup.db");
        File.Copy(DbPath, backup);

        RunOn(ThisPc);
        Assert.Equal(DatabaseBindingService.restoreDeniedMessage, DatabaseBindingService.CheckRestoreBinding(backup));

        RunOn(OtherPc);
        Assert.Null(DatabaseBindingService.CheckRestoreBinding(backup));
    }
}
