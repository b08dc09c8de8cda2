/*
 * Whether a failure to reach SQL Server is one that passes on its own (the network, a timeout, a
 * busy or starting server), so the caller waits and tries again. The list of error numbers is EF
 * Core's own for SQL Server; the whole chain of inner exceptions is looked at.
 */
using System;
#pragma warning disable EF1001 // EF Core's SQL Server detector is public but in an internal namespace.
using Microsoft.EntityFrameworkCore.SqlServer.Storage.Internal;

namespace pos_app.Shared.Services;

internal static class TransientSqlFailure
{
    internal static bool IsTransient(Exception ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
            if (SqlServerTransientExceptionDetector.ShouldRetryOn(e)) return true;
        return false;
    }
}
