/*
 * Reads a card as one flat projection, sums date-ranged report figures with scalar queries over
 * the context's own connection, finds which stock line a concurrent change left short, and commits
 * a transaction while resolving a lost commit reply. SalesService's methods all read through the
 * shared _context, and none of them writes. SaveCommit.CommitAsync returns when the commit
 * succeeds. Otherwise it rolls back, disposes the transaction, and then runs the caller's isSaved
 * lookup on a separate context with a short command timeout. A found document counts as success, a
 * missing one rethrows the original failure, and a failed lookup throws
 * CommitOutcomeUnknownException.
 */
using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Services
{
    public partial class SalesService : ISalesService
    {
        /// <summary>
        /// صورة خفيفة للكرت بإسقاط واحد بدل تحميل الكرت كاملاً بعلاقاته.
        /// </summary>
        private async Task<CardSnapshot> SnapshotCardAsync(long cardId)
        {
            // The query is untracked, and it yields null when no card has this id. A missing
            // denomination gives 0 for value and sale price, and a missing company gives empty
            // names, so callers never meet null related entities.
            return await _context.Cards.AsNoTracking().Where(c => c.Id == cardId)
                .Select(c => new CardSnapshot
                {
                    Status = c.Status,
                    ReservedByMachineId = c.ReservedByMachineId,
                    SaleId = c.SaleId,
                    PIN = c.PIN,
                    BatchId = c.BatchId,
                    CardDenominationId = c.CardDenominationId,
                    DenominationValue = c.CardDenomination != null ? c.CardDenomination.Value : 0m,
                    DenominationSalePrice = c.CardDenomination != null ? c.CardDenomination.SalePrice : 0m,
                    CompanyAr = c.TelecomCompany != null ? c.TelecomCompany.NameAr : "",
                    CompanyEn = c.TelecomCompany != null ? c.TelecomCompany.NameEn : ""
                })
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// ينفّذ استعلام سكالر بمعاملي @from و@to (نهاية اليوم شاملة) ويرجع قيمته عشرية،
        /// وصفراً إن لم توجد قيمة، وnull إن فشل التنفيذ.
        /// </summary>
        private async Task<decimal?> ExecuteDecimalScalarAsync(string sql, DateTime? fromDate, DateTime? toDate)
        {
            var connection = _context.Database.GetDbConnection();
            // Records whether this method opened the connection, so finally closes it only in that
            // case and leaves a connection the caller already opened as it was.
            bool opened = false;
            try
            {
                try
                {
                    if (connection.State != ConnectionState.Open)
                    {
                        await _context.Database.OpenConnectionAsync();
                        opened = true;
                    }
                    using var cmd = connection.CreateCommand();
                    cmd.CommandText = sql;
                    cmd.CommandTimeout = 120;

                    var from = cmd.CreateParameter();
                    from.ParameterName = "@from";
                    // The lower bound is midnight at the start of fromDate's day. A missing date
                    // is passed as DBNull, and the SQL text decides what that means.
                    from.Value = fromDate.HasValue ? fromDate.Value.Date : DBNull.Value;
                    cmd.Parameters.Add(from);

                    var to = cmd.CreateParameter();
                    to.ParameterName = "@to";
                    // The upper bound is the midnight after toDate, so the whole of that day is
                    // included. A toDate at 15:30 on day D becomes 00:00 on day D+1.
                    to.Value = toDate.HasValue ? toDate.Value.Date.AddDays(1) : DBNull.Value;
                    cmd.Parameters.Add(to);

                    var result = await cmd.ExecuteScalarAsync();
                    // No row or a NULL result, such as a SUM over nothing, becomes 0 rather than
                    // an error.
                    return result == null || result == DBNull.Value ? 0m : Convert.ToDecimal(result);
                }
                catch
                {
                    // Any failure, including opening the connection or converting the value,
                    // returns null so callers can tell failure from a true zero. The finally block
                    // still closes a connection opened here.
                    return null;
                }
            }
            finally
            {
                if (opened)
                    await _context.Database.CloseConnectionAsync();
            }
        }

        /// <summary>
        /// يعيد قراءة كميات الأصناف ويرجع رسالة أول صنف لا يغطيه المخزون،
        /// أو رسالة عامة إن لم يظهر نقص.
        /// </summary>
        private async Task<string> ExplainStockConflictAsync(IReadOnlyList<(int, string, double)> lines)
        {
            // Item1 is the product id, Item2 goes into the message, and Item3 is the quantity
            // asked for. One query reads all of these products.
            var ids = lines.Select(l => l.Item1).ToList();
            var stock = await _context.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
                .Select(p => new { p.Id, p.Quantity })
                .ToListAsync();

            foreach (var line in lines)
            {
                // A product absent from the fresh read counts as 0 available, so it is reported as
                // short. Lines are checked in order and the first uncovered one wins.
                double available = stock.FirstOrDefault(p => p.Id == line.Item1)?.Quantity ?? 0d;
                if (!pos_app.Shared.Helpers.DocumentLineRule.StockCovers(available, line.Item3))
                    return pos_app.Shared.Helpers.DocumentLineRule.ShortStockMessage(line.Item2, available, line.Item3);
            }
            // Reached when the fresh quantities now cover every line.
            return "تغيّرت كمية أحد الأصناف للتوّ من جهازٍ آخر — لم يُحفظ شيء.\nأعد الدفع.";
        }

        /// <summary>صورة خفيفة للكرت (حقول سكالر فقط).</summary>
        public class CardSnapshot
        {
            public CardStatus? Status;
            public string? ReservedByMachineId;
            public int? SaleId;
            public string? PIN;
            public int? BatchId;
            public int? CardDenominationId;
            public decimal DenominationValue;
            public decimal DenominationSalePrice;
            public string CompanyAr = "";
            public string CompanyEn = "";
        }
    }

    /// <summary>
    /// تُرمى حين يفشل الالتزام ويفشل بعده البحث الذي يتحقق من حفظ المستند،
    /// فتبقى نتيجة الالتزام غير معلومة.
    /// </summary>
    public sealed class CommitOutcomeUnknownException : Exception
    {
        /// <summary>
        /// The inner AggregateException holds the commit failure first and then the lookup failure.
        /// </summary>
        public CommitOutcomeUnknownException(Exception commitFailure, Exception lookupFailure)
            : base("تعذّر التأكد من نتيجة الالتزام", new AggregateException(commitFailure, lookupFailure)) { }
    }

    public static class SaveCommit
    {
        /// <summary>
        /// مهلة أوامر البحث (بالثواني) التي تتحقق من حفظ المستند بعد فشل الالتزام.
        /// </summary>
        internal const int LookupTimeoutSeconds = 8;

        /// <summary>اختبار فقط: حقن ردّ مفقود بعد نجاح الالتزام.</summary>
        internal static Func<Exception>? LostResponseForTest { get; set; }

        /// <summary>
        /// يلتزم ويرجع الاستثناء الأصلي كما هو عند فشل حقيقي. إن فشل ردّ السيرفر، يتأكد بحث
        /// بسياق آخر: وُجد المستند = نجح فعلاً (يُسجَّل ويكتمل)، لم يوجد = لم يُكتب
        /// (للأعلى ينتشر الاستثناء الأصلي)، بحث فشل = حالة غير معلومة
        /// (<see cref="CommitOutcomeUnknownException"/>).
        /// </summary>
        public static async Task CommitAsync(Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction,
            AppDbContext context, Func<AppDbContext, Task<bool>> isSaved)
        {
            Exception commitFailure;
            try
            {
                await transaction.CommitAsync();
                // Throws after a real commit, so the lost-reply path runs against a document that
                // really exists.
                if (LostResponseForTest != null) throw LostResponseForTest();
                return;
            }
            catch (Exception ex) { commitFailure = ex; }

            // الالتزام عالق في حالة غير محسومة — حرره قبل أي بحث، ثم تخلّص منه.
            try
            {
                await transaction.RollbackAsync();
            }
            catch { }
            // Failures here are ignored so the lookup still runs.
            try
            {
                transaction.Dispose();
            }
            catch { }

            bool saved;
            try
            {
                // سياق جديد بمهلة أوامر قصيرة.
                using var fresh = new AppDbContext((DbContextOptions<AppDbContext>)context.GetService<IDbContextOptions>());
                fresh.Database.SetCommandTimeout(LookupTimeoutSeconds);
                saved = await isSaved(fresh);
            }
            catch (Exception ex)
            {
                Log("تعذّر التأكد: فشل الالتزام وفشل البحث بعده", ex);
                throw new CommitOutcomeUnknownException(commitFailure, ex);
            }

            if (saved)
            {
                Log("ضاع ردّ السيرفر: المستند محفوظ فعلاً، ويكمل مسار النجاح", commitFailure);
                return;
            }
            Log("فشل الالتزام والمستند غير موجود: لم يُحفظ", commitFailure);
            // Rethrows the original commit exception with its stack trace kept, so callers see the
            // same error as an ordinary commit failure.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(commitFailure).Throw();
        }

        private static void Log(string what, Exception ex)
        {
            // Any logging failure is swallowed so logging never replaces the commit outcome.
            try { Shared.Services.Diagnostics.AppLog.Warn("Save", what, ex); } catch { }
        }
    }
}
