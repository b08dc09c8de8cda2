/*
 * How often and how long a read is tried again after a transient database failure (which
 * failures are transient is TransientSqlFailure's call). A read is retried at most MaxRetries times and never once
 * MaxElapsed has passed since its first try; the wait before retry n grows with n. Before a retry
 * the pool of the failed connection is cleared, so the next try does not pick up a dead socket.
 */
using System;
using System.Data.Common;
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
