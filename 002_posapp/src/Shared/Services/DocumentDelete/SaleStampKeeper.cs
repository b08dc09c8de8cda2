/*
 * After each successful sale save, AfterSaleSaved checks a process-wide flag. If the flag is set,
 * it launches a background task that opens an AppDbContext and passes it to HealAsync. The context
 * comes from ContextFactoryForTest when one is set, otherwise from a fresh DI scope on
 * App.ServiceProvider. MarkPending sets the flag with a volatile write, so a call made before a
 * sale is saved is seen by that save's AfterSaleSaved. LastBackgroundCarry exposes the latest task
 * so it can be awaited. Marker builds an unsaved "SaleStamp" DeletedDocument in memory from a sale
 * snapshot.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Services.Diagnostics;

namespace pos_app.Shared.Services.DocumentDelete;

/// <summary>يعيد ختم بدء العمل الذي يمنع الحذف بعد مهلته بعد كل بيع قابل للحذف، ويكتشف وقت الاحتفاظ عند الإقلاع والتسليم.</summary>
public static partial class SaleStampKeeper
{
    /// <summary>
    /// An int rather than a bool so it works with Volatile.Read and Volatile.Write. It starts at 1,
    /// so the first sale after start-up always launches the background work.
    /// </summary>
    private static int _mayBePending = 1;

    /// <summary>أُنهت المراقبة من الجذور فلا تُفتح قاعدة في كل بيع على شبكة (يُكتب قبل حفظ البيع الأخير فيرى الحفظ نتيجته).</summary>
    internal static void MarkPending() => Volatile.Write(ref _mayBePending, 1);

    /// <summary>العملية الخلفية التي أُطلقت عند آخر بيع، يعرض الفحص انتظارها فلا ينتهي قبل صنع ختمها.</summary>
    internal static Task LastBackgroundCarry { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// When set, it takes precedence over dependency injection, and the context it returns is
    /// disposed after HealAsync.
    /// </summary>
    internal static Func<AppDbContext>? ContextFactoryForTest { get; set; }

    /// <summary>
    /// A volatile read, paired with MarkPending's volatile write, so a flag set on another thread
    /// is observed here.
    /// </summary>
    internal static bool MayBePending => Volatile.Read(ref _mayBePending) == 1;

    /// <summary>تنشئ في الذاكرة وقت الاحتفاظ على الشكل الذي خلّفه البيع، لتُبنى عليه «من» عند ظهوره أثناء التشغيل.</summary>
    internal static DeletedDocument Marker(DeletedDocumentSnapshot sale, DateTime now, int? userId, string userName)
        => new()
        {
            DocumentType = "SaleStamp",
            DocumentId = sale.Id,
            DocumentNumber = sale.Number,
            DocumentDate = sale.CreatedAt,
            TotalAmount = 0m,
            BalanceDelta = 0m,
            SnapshotJson = "{}",
            DeletionKey = Guid.NewGuid().ToString("D"),
            DeletedAt = now,
            DeletedByUserId = userId,
            DeletedByName = userName,
        };

    /// <summary>تُبلَّغ بعد كل حفظ بيع ناجح. العملية نفسها تنظر في العلامة: تحمل وقت البيع الأخير، فتُترك إن كان راهناً ولا تُقرأ قاعدة.</summary>
    public static void AfterSaleSaved()
    {
        // When the flag is clear, nothing is queued and no database is opened.
        if (!MayBePending) return;
        // Each call replaces the property with the newest task, so it always refers to the most
        // recent launch only.
        LastBackgroundCarry = Task.Run(async () =>
        {
            try
            {
                // The test path returns after its own HealAsync and never reaches the service
                // provider.
                if (ContextFactoryForTest is { } factory)
                {
                    using var testContext = factory();
                    await HealAsync(testContext);
                    return;
                }
                var provider = App.ServiceProvider;
                // With no provider the task simply ends without doing any work.
                if (provider == null) return;
                // The scope owns the scoped AppDbContext, and disposing it disposes the context
                // after HealAsync finishes.
                using var scope = provider.CreateScope();
                await HealAsync(scope.ServiceProvider.GetRequiredService<AppDbContext>());
            }
            catch (Exception ex)
            {
                // Any failure is logged under "Delete". The inner catch swallows a logging failure
                // as well, so the task always completes without faulting.
                try { AppLog.Warn("Delete", "تعذّرت إعادة ختم بدء العمل بعد البيع (يُعاد عند الإقلاع)", ex); }
                catch { /* راصد التطبيق لا يسقط التطبيق */ }
            }
        });
    }
}
