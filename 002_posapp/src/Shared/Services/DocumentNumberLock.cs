/*
 * Serializes document-number reservation across stations by taking a named exclusive application
 * lock inside the caller's current SQL Server transaction, so the lock is released when that
 * transaction commits or rolls back. The caller must open the transaction before calling HoldAsync
 * and choose the number only after it returns. A failure to lock is logged and reported through
 * the return value and is never thrown, so the save goes on without the lock.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using pos_app.Data;
using pos_app.Shared.Services.Diagnostics;

namespace pos_app.Shared.Services;

/// <summary>
/// قفل اسمٍ مانع على حجز رقمٍ مُسلسل.
///
/// <para>القفل يُطلب من <b>قاعدة البيانات نفسها</b> (<c>sp_getapplock</c> على SQL Server)،
/// وهي الجهة المشتركة بين كل المحطّات. يُؤخذ على <i>اتصال المعاملة الحالية</i> ويُترك
/// للمعاملة (<c>LockOwner = Transaction</c>)، فيتحرّر بانتهائها.</para>
/// </summary>
internal static class DocumentNumberLock
{
    public const string SaleNumber = "i365.SaleNumber";
    public const string ReturnNumber = "i365.ReturnNumber";

    /// <summary>أقصى انتظار لأخذ القفل (ميلي ثانية).</summary>
    internal static int TimeoutMs = 10_000;

    /// <summary>
    /// يأخذ القفل داخل المعاملة الحالية للقاعدة. يُرجع <c>null</c> حين لا يكون الخادم
    /// SQL Server أو لا توجد معاملة حالية، و<c>-999</c> حين يتعذّر تنفيذ طلب القفل.
    /// </summary>
    public static async Task<int?> HoldAsync(AppDbContext context, string resource)
    {
        // Other providers and calls made outside a transaction get null, which is kept apart from
        // every lock result so a caller can tell "not attempted" from "failed".
        if (!context.Database.IsSqlServer()) return null;
        if (context.Database.CurrentTransaction == null) return null;
        try
        {
            var connection = context.Database.GetDbConnection();
            await using var command = connection.CreateCommand();
            // The command is enlisted in the open transaction because a transaction-owned applock
            // belongs to that transaction, and SqlClient rejects a command on a connection that
            // has a pending local transaction unless the command is enlisted.
            command.Transaction = context.Database.CurrentTransaction.GetDbTransaction();
            command.CommandText =
                "DECLARE @r int; EXEC @r = sp_getapplock @Resource = @resource, "
                + "@LockMode = N'Exclusive', @LockOwner = N'Transaction', "
                + "@LockTimeout = @timeout; SELECT @r;";
            AddParameter(command, "@resource", System.Data.DbType.String, resource);
            AddParameter(command, "@timeout", System.Data.DbType.Int32, TimeoutMs);
            // The command timeout is kept above the lock wait so the server ends a long wait
            // before the client does: with 10,000 ms this gives max(30, 10 + 20) = 30 seconds.
            command.CommandTimeout = Math.Max(30, (TimeoutMs / 1000) + 20);

            var result = await command.ExecuteScalarAsync();
            // sp_getapplock returns 0 or 1 when the lock is granted and a negative code when it is
            // not; that code is passed back unchanged.
            int code = Convert.ToInt32(result);

            // <0 = لم يُؤخذ القفل — يُسجَّل تحذير ولا يُرمى استثناء.
            if (code < 0)
            {
                try { AppLog.Warn("DocumentNumber",
                    $"قفل الرقم {resource} لم يُؤخذ (الرمز {code}) — أُكمل الحفظ بدونه"); } catch { }
            }
            return code;
        }
        catch (Exception ex)
        {
            try { AppLog.Warn("DocumentNumber", $"تعذّر قفل الرقم {resource} — أُكمل الحفظ بدونه", ex); } catch { }
            // -999 covers any exception raised while sending or reading the lock request; the
            // logging call is wrapped so a logging failure cannot escape either.
            return -999;
        }
    }

    private static void AddParameter(DbCommand command, string name, System.Data.DbType type, object value)
    {
        var p = command.CreateParameter();
        p.ParameterName = name;
        p.DbType = type;
        p.Value = value;
        command.Parameters.Add(p);
    }
}
