/*
 * Reads the deleted-documents archive and the audit log for document numbers under a given prefix,
 * and turns the digits after the prefix into the highest sequence found, so number generation can
 * also count numbers of documents that are gone. HighestSequenceAsync builds on WithPrefixAsync.
 * HighestDeletedExpenseSequenceAsync instead queries the AuditLog table directly through the
 * context's own connection and joins any transaction already open on it. Every read catches its
 * own failure, logs a warning and returns an empty list, null or zero, so a failed lookup only
 * lowers the result and never throws to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Services.Diagnostics;

namespace pos_app.Shared.Services.DocumentDelete
{
    /// <summary>
    /// أرقام المستندات المحذوفة — مصدر إضافي لثبات الترقيم.
    ///
    /// يُضاف ما في سجلّ المحذوفات إلى حساب أعلى رقم قبل التوليد، حتى لا يُعاد
    /// استخدام رقم مستند محذوف لمستند جديد.
    /// </summary>
    public static class DeletedDocumentNumbers
    {
        /// <summary>جلب كل أرقام الأرشيف التي تبدأ ببادئة معيّنة.</summary>
        public static async Task<List<string>> WithPrefixAsync(AppDbContext context, string prefix)
        {
            // هذا رقم إضافي لا يجوز أن يُسقط الحفظ إن تعذّرت قراءة الأرشيف.
            try
            {
                // AsNoTracking keeps these read-only rows out of the change tracker, so a later
                // SaveChanges on the same context is unaffected by this lookup.
                return await context.DeletedDocuments.AsNoTracking()
                    .Where(d => d.DocumentNumber.StartsWith(prefix))
                    .Select(d => d.DocumentNumber)
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                // The inner try keeps a failure inside logging from escaping the catch; the caller
                // then gets an empty list, the same result as an archive with no matching numbers.
                try { AppLog.Warn("Delete", "تعذّرت قراءة أرقام المحذوفات عند توليد رقم", ex); } catch { }
                return new List<string>();
            }
        }

        /// <summary>رقم المستند المحذوف الذي يحمل مرجع الدفع المعطى.</summary>
        public static async Task<string?> DeletedSaleOfPaymentAsync(AppDbContext context, string reference)
        {
            try
            {
                // No ordering is applied, so if several archived documents share the reference,
                // whichever row the database returns first is used; no match gives null.
                return await context.DeletedDocuments.AsNoTracking()
                    .Where(d => d.PaymentReference == reference)
                    .Select(d => d.DocumentNumber)
                    .FirstOrDefaultAsync();
            }
            catch (Exception ex)
            {
                try { AppLog.Warn("Delete", "تعذّرت قراءة مراجع الدفع المحذوفة", ex); } catch { }
                // A read failure returns null, which the caller cannot tell apart from no archived
                // document carrying this reference.
                return null;
            }
        }

        /// <summary>
        /// أعلى تسلسل مستخرج من الأرشيف لبادئة: يُقرأ الجزء العددي بعد البادئة.
        /// </summary>
        public static async Task<int> HighestSequenceAsync(AppDbContext context, string prefix)
        {
            int highest = 0;
            // Worked example: with prefix "S-", archived "S-0042" parses to 42 and "S-7" to 7, so
            // 42 is returned.
            foreach (var number in await WithPrefixAsync(context, prefix))
            {
                // A number that is only the prefix has no digits after it, so it is skipped.
                if (number.Length <= prefix.Length) continue;
                // NumberStyles.None accepts digits only, so entries such as "S-12A", "S- 7" or
                // "S--3" are ignored, and digit runs above int.MaxValue fail to parse and are
                // skipped too.
                if (int.TryParse(number.AsSpan(prefix.Length), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var seq) && seq > highest)
                {
                    highest = seq;
                }
            }
            return highest;
        }

        /// <summary>
        /// أعلى تسلسل للمصروفات المحذوفة، مقروءاً من سجلّ التدقيق (AuditLog):
        /// صفوف الإجراء "ExpenseDelete" تحمل رقم المصروف في EntityName.
        /// يعمل داخل المعاملة الحالية إن وُجدت.
        /// </summary>
        public static async Task<int> HighestDeletedExpenseSequenceAsync(
            AppDbContext context, string prefix)
        {
            // مسار إضافي: فشل القراءة يعني أعلى تسلسل 0 فقط.
            try
            {
                // The query uses the context's own connection, so it shares the connection and
                // transaction of the save that is generating the number.
                var conn = context.Database.GetDbConnection();
                bool openedHere = false;
                // Only a connection opened here is closed in the finally block; one that was
                // already open belongs to EF Core or the caller and must stay open for its
                // transaction.
                if (conn.State != System.Data.ConnectionState.Open)
                {
                    await conn.OpenAsync();
                    openedHere = true;
                }
                try
                {
                    using var cmd = conn.CreateCommand();
                    // When a transaction is active, the command joins it and can see audit rows
                    // written earlier in that same transaction; otherwise the value is null and
                    // the command runs on its own.
                    cmd.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
                    // Both values go in as parameters rather than being concatenated, and the
                    // trailing "%" added to the prefix makes LIKE a starts-with match.
                    cmd.CommandText = "SELECT EntityName FROM AuditLog"
                        + " WHERE Action = @action AND EntityName LIKE @prefix";
                    foreach (var (name, value) in new[]
                    {
                        ("@action", "ExpenseDelete"),
                        ("@prefix", prefix + "%"),
                    })
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = name;
                        p.Value = value;
                        cmd.Parameters.Add(p);
                    }
                    int highest = 0;
                    using var reader = await cmd.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        // A DBNull or null value becomes an empty string, which the length check
                        // below then skips.
                        var raw = reader.IsDBNull(0) ? string.Empty
                            : reader.GetValue(0)?.ToString() ?? string.Empty;
                        if (raw.Length <= prefix.Length) continue;
                        if (int.TryParse(raw.AsSpan(prefix.Length), NumberStyles.None,
                            CultureInfo.InvariantCulture, out var seq) && seq > highest)
                        {
                            highest = seq;
                        }
                    }
                    return highest;
                }
                finally
                {
                    // The reader and command are disposed at the end of the try block, before this
                    // finally block closes the connection.
                    if (openedHere) await conn.CloseAsync();
                }
            }
            catch (Exception ex)
            {
                try { AppLog.Warn("Delete", "تعذّرت قراءة أرقام المصروفات المحذوفة عند توليد رقم", ex); } catch { }
                // Returning 0 means the audit log adds nothing to the highest number, so
                // generation relies on its other sources.
                return 0;
            }
        }
    }
}
