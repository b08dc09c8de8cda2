/*
 * How often and how long a read is tried again after a transient database failure, and which
 * failures count as transient. A read is retried at most MaxRetries times and never once
 * MaxElapsed has passed since its first try; the wait before retry n grows with n. Before a retry
 * the pool of the failed connection is cleared, so the next try does not pick up a dead socket.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Net.Sockets;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using pos_app.Shared.Services.Diagnostics;

namespace pos_app.Shared.Services;

/// <summary>متى تُعاد قراءةٌ فشلت بخطأ عابر، وكم يُنتظر قبلها.</summary>
internal static class ReadRetryPolicy
{
    /// <summary>At most this many retries after the first try.</summary>
    internal const int MaxRetries = 3;

    /// <summary>No retry starts once this much time has passed since the first try.</summary>
    internal static readonly TimeSpan MaxElapsed = TimeSpan.FromSeconds(15);

    /// <summary>True while fewer than MaxRetries retries were made and the time is not spent.</summary>
    internal static bool AllowsRetry(int retriesSoFar, TimeSpan elapsed)
        => retriesSoFar < MaxRetries && elapsed < MaxElapsed;

    /// <summary>The wait before retry <paramref name="attempt"/> (1-based): 250 ms, 500 ms, 1 s, … up to 2 s.</summary>
    internal static TimeSpan DelayBefore(int attempt)
    {
        var n = Math.Clamp(attempt, 1, 4);
        return TimeSpan.FromMilliseconds(Math.Min(2000, 250 * (1 << (n - 1))));
    }

    /// <summary>Writes one warning line for the retry (what was read, which try, the error).</summary>
    internal static void NoteRetry(string what, Exception ex, int attempt)
    {
        try { AppLog.Warn("Data", $"{what}: إعادة المحاولة {attempt} بعد خطأ عابر — {ex.GetBaseException().Message}"); }
        catch { }
    }

    /// <summary>Clears the pool of the failed connection (SQL Server and SQLite); errors are ignored.</summary>
    internal static void DiscardPooledConnections(DbConnection conn)
    {
        try
        {
            switch (conn)
            {
                case SqlConnection sql: SqlConnection.ClearPool(sql); break;
                case SqliteConnection lite: SqliteConnection.ClearPool(lite); break;
            }
        }
        catch { }
    }
}

/// <summary>أخطاء قاعدة البيانات العابرة التي تستحق محاولةً أخرى.</summary>
internal static class TransientSqlFailure
{
    // SQL Server numbers for a lost or refused connection, a timeout, a deadlock victim and the
    // Azure/throttling family.
    private static readonly int[] SqlNumbers =
        { -2, -1, 2, 53, 64, 121, 233, 1205, 4060, 10053, 10054, 10060, 10928, 10929, 40197, 40501, 40613, 49918, 49919, 49920 };

    /// <summary>True when the exception or one of its inner exceptions is a transient failure:
    /// a SQL Server error with a listed number, a busy or locked SQLite database, a socket or
    /// timeout error.</summary>
    internal static bool IsTransient(Exception? ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
        {
            switch (e)
            {
                case SqlException sql:
                    foreach (SqlError err in sql.Errors)
                        if (Array.IndexOf(SqlNumbers, err.Number) >= 0) return true;
                    if (Array.IndexOf(SqlNumbers, sql.Number) >= 0) return true;
                    break;
                case SqliteException lite when lite.SqliteErrorCode is 5 or 6: // SQLITE_BUSY, SQLITE_LOCKED
                    return true;
                case TimeoutException:
                case SocketException:
                    return true;
                case IOException io when io.InnerException is SocketException:
                    return true;
            }
        }
        return false;
    }
}
