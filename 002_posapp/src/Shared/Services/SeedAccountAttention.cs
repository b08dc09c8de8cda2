/*
 * Decides whether to warn the administrator that the stopped seed mobile account needs a new
 * password, and shows that warning at most once, as recorded in AuditLog. ScheduleAdminNotice runs
 * off the UI thread, waits for the seed password check or 60 seconds, then hands a scoped
 * AppDbContext to ShowIfDueAsync. IsDueAsync says yes only when four things hold: the user is
 * admin (or there is no login), a stopped seed account id exists, no earlier audit row carries the
 * seen action, and the account shows signs of use. After showing the text, or passing it to
 * NoticeSinkForTest, MarkSeenAsync writes that audit row, so every later check returns false.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Shared.Helpers;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// يُبلغ المدير مرة واحدة عندما يُوقَف الحساب الثابت لأن كلمة مروره لم تتغيّر.
    /// </summary>
    public static class SeedAccountAttention
    {
        // ─── نص التنبيه ────────────────────────────────────────────────────────
        internal const string Title = "حساب الهاتف القديم";

        internal const string NoticeText =
            "أُوقف حساب الهاتف القديم للأمان، لأنه بقي على كلمة مروره الأولى المعروفة." +
            "\nالهاتف الذي يدخل به لن يعمل حتى تختار له كلمة مرور جديدة." +
            "\n\nلإعادته: الإعدادات ← الهاتف ← الحسابات، اختر الحساب المكتوب تحته "
            + "«موقوف للأمان»، اكتب له كلمة مرور جديدة ثم اضغط «حفظ التعديلات».";

        /// <summary>
        /// Audit action that marks the notice as read; IsDueAsync counts rows with this action, so
        /// a single row silences the notice for good.
        /// </summary>
        private const string NoticeSeenAction = "MobileSeedNoticeSeen";

        /// <summary>يُضبط في الاختبارات لاستقبال نص التنبيه بدل عرضه.</summary>
        internal static System.Action<string> NoticeSinkForTest;

        public static void ScheduleAdminNotice()
        {
            // Fire-and-forget: nobody awaits this task, so every exception is caught here and sent
            // to the startup log, and the inner try stops a logging failure from escaping too.
            _ = Task.Run(async () =>
            {
                try
                {
                    // WhenAny caps the wait, so if SeedCheckDone never completes the notice check
                    // still runs after 60 seconds.
                    await Task.WhenAny(
                        PasswordMaintenance.SeedCheckDone,
                        Task.Delay(System.TimeSpan.FromSeconds(60)))
                        .ConfigureAwait(false);

                    // A fresh scope gives this background task its own AppDbContext, disposed once
                    // ShowIfDueAsync has finished.
                    using var scope = App.ServiceProvider.CreateScope();
                    await ShowIfDueAsync(scope.ServiceProvider.GetRequiredService<AppDbContext>())
                        .ConfigureAwait(false);
                }
                catch (System.Exception ex)
                {
                    try { StartupLog.Write("[SeedAccountAttention] notice failed: " + ex.Message); } catch { }
                }
            });
        }

        /// <summary>السؤال مستقلاً عن النافذة، ليصل الاختبار إليه بلا عرض مربّع حوار.</summary>
        internal static async Task<bool> IsDueAsync(AppDbContext ctx)
        {
            if (!AccessGate.IsAdminOrNoLogin(App.CurrentUser)) return false;

            int? stopped;
            try
            {
                stopped = await PasswordMaintenance.FindStoppedSeedIdAsync(ctx);
            }
            catch (System.Exception)
            {
                return false;
            }

            if (stopped == null) return false;

            // The interpolated action becomes a SQL parameter, and the column is aliased Value
            // because SqlQuery<int> reads a scalar column by that name; a count of zero means the
            // notice was never marked seen.
            bool first = (await ctx.Database.SqlQuery<int>(
                $"SELECT COUNT(*) AS \"Value\" FROM AuditLog WHERE Action = {NoticeSeenAction}")
                .ToListAsync()).FirstOrDefault() == 0;

            if (first)
            {
                first = await WasUsedAsync(ctx, stopped.Value);
            }

            return first;
        }

        private static readonly string[] DocumentTables = { "Sales", "Returns", "Purchases", "PurchaseReturns" };

        /// <summary>
        /// هل استُعمل الحساب قبل ذلك؟ أي إن سُجّل دخول هاتف به، أو حُمل عليه مستند.
        /// </summary>
        private static async Task<bool> WasUsedAsync(AppDbContext ctx, int accountId)
        {
            const string pattern = "%أُوقف حساب الهاتف القديم حتى تتغيّر كلمة مروره%";

            var generated = await ctx.Database.SqlQuery<string>(
                $"SELECT Details AS \"Value\" FROM AuditLog WHERE EntityId = {accountId} AND Details LIKE {pattern}")
                .ToListAsync();

            // An account with no generated stop entry counts as used. Otherwise it counts as used
            // when a detail contains the phone-login phrase, and failing that, when the document
            // tables below reference it.
            if (generated.Count == 0 || generated.Any(d => d.Contains("وقد دخل به هاتف")))
                return true;

            foreach (var t in DocumentTables)
            {
                try
                {
                    // Table names come only from DocumentTables; the doubled braces leave a {0}
                    // placeholder that SqlQueryRaw binds to accountId.
                    var c = await ctx.Database.SqlQueryRaw<int>(
                        $"SELECT COUNT(*) AS \"Value\" FROM {t} WHERE MobileUserId = {{0}}", accountId)
                        .ToListAsync();
                    if (c.Count > 0 && c[0] > 0) return true;
                }
                // عدم قراءة جدول واحد لا يلغي الفحص على الباقي.
                catch (System.Exception) { }
            }

            return false;
        }

        internal static async Task ShowIfDueAsync(AppDbContext ctx)
        {
            if (!await IsDueAsync(ctx)) return;

            if (NoticeSinkForTest != null)
            {
                NoticeSinkForTest(NoticeText);
                await MarkSeenAsync();
                return;
            }

            // With no Application.Current nothing is shown and nothing is marked, so a later
            // scheduling can still show the notice; the seen row is written only after ShowWarning
            // returns.
            Application.Current?.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                DialogHelper.ShowWarning(NoticeText, Title);
                _ = MarkSeenAsync();
            }));
        }

        private static Task MarkSeenAsync() =>
            AuditService.LogAsync(NoticeSeenAction, "User", null, Title,
                new { Note = "قرأ المدير التنبيه" });
    }
}
