/*
 * Reads the database's compatibility level once per connection string and, when it is below 130,
 * passes it to EF Core's SQL Server options. LevelOf caches successes for the life of the process
 * and stamps failures with a time, so a failing server is queried at most once a minute. Apply is
 * called while options are built, and ResetForTest empties both caches.
 */
using System.Collections.Concurrent;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using pos_app.Shared.Services;

namespace pos_app.Data;

/// <summary>
/// فَحصُ مُستوى توافق قاعدة SQL Server.
///
/// إن كان المستوى أقل من 130 (قبل 2016) لا تتوفر OPENJSON، فيُبلَّغ EF Core بالمستوى
/// الفعلي ليترجم Contains على قائمةٍ مُعاملة إلى IN بدل OPENJSON.
/// </summary>
public static class SqlServerCompatibility
{
    public const int OpenJsonMinLevel = 130;

    public static int? LevelOf(string connectionString)
    {
        // The cache is keyed on the exact connection string text, so strings that differ only in
        // order or spacing are queried separately.
        if (Levels.TryGetValue(connectionString, out var cached)) return cached;

        // فشلٌ حديث: لا نعيد المحاولة قبل دقيقة
        if (FailedAt.TryGetValue(connectionString, out var failedAt) && DateTime.UtcNow - failedAt < TimeSpan.FromMinutes(1))
            return null;

        try
        {
            var builder = new SqlConnectionStringBuilder(connectionString);
            // Caps the connect timeout at 5 seconds: 30 becomes 5, while 3 stays 3.
            if (builder.ConnectTimeout > 5) builder.ConnectTimeout = 5;

            using var connection = new SqlConnection(builder.ConnectionString);
            connection.Open();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT compatibility_level FROM sys.databases WHERE name = DB_NAME()";
            cmd.CommandTimeout = 10;

            var value = cmd.ExecuteScalar();
            // A missing row or a NULL is handled like a connection failure.
            if (value == null || value == DBNull.Value) throw new InvalidOperationException("لا مستوى توافق");

            var level = Convert.ToInt32(value);
            Levels[connectionString] = level;
            FailedAt.TryRemove(connectionString, out _);

            if (level < OpenJsonMinLevel)
            {
                // السجل قد لا يكون جاهزاً بعد — الإعلام تشخيصٌ لا مُرتكز
                try { StartupLog.Write($"SQL Server: مستوى توافق القاعدة {level} < {OpenJsonMinLevel} — Contains بقوائم IN بدل OPENJSON"); } catch { }
            }

            return level;
        }
        catch
        {
            // مؤقَّت — يُعاد الفحص عند المحاولة القادمة
            FailedAt[connectionString] = DateTime.UtcNow;
            // Any error returns null and stamps the time; Apply then leaves EF Core at its
            // default.
            return null;
        }
    }

    /// <summary>
    /// يُبلِغ EF Core بمستوى توافق القاعدة إن كان أقل من <see cref="OpenJsonMinLevel"/>.
    /// </summary>
    public static void Apply(SqlServerDbContextOptionsBuilder sql, string connectionString)
    {
        var level = LevelOf(connectionString);
        // The pattern is false for null, so an unknown level changes nothing. For example, 120 is
        // passed on, while 130 or 150 is not.
        if (level is < OpenJsonMinLevel)
            sql.UseCompatibilityLevel(level.Value);
    }

    internal static void ResetForTest()
    {
        Levels.Clear();
        FailedAt.Clear();
    }

    /// <summary>
    /// A successful level stays cached until ResetForTest; a failure only holds off retries for a
    /// minute.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> Levels = new();
    private static readonly ConcurrentDictionary<string, DateTime> FailedAt = new();
}
