using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Data.Upgrade;

namespace pos_app.Tests;

/// <summary>A new SQLite database in a test's folder, made the way the program makes it (DatabaseUpgradeService).</summary>
internal static class TestDatabase
{
    internal static DbContextOptions<AppDbContext> In(string dir)
    {
        SQLitePCL.Batteries_V2.Init();
        Directory.CreateDirectory(dir);
        var cs = "Data Source=" + Path.Combine(dir, "pos.db") + ";Pooling=False";
        new DatabaseUpgradeService(cs, false).UpgradeDatabase();
        return new DbContextOptionsBuilder<AppDbContext>().UseSqlite(cs).Options;
    }
}
