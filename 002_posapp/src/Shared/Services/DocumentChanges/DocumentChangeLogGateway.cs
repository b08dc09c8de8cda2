using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Services.DocumentDelete;

namespace pos_app.Shared.Services.DocumentChanges;

/// <summary>
/// بوّابة سجلّ التغييرات للواجهات: تُنشئ الخدمة من المحقّن عبر نطاقٍ
/// وتنفّذ الاستعلام في خيط الخلفيّة.
/// </summary>
public static class DocumentChangeLogGateway
{
    // حقن للاختبار: يُمرَّر من الاختبار خدمةٌ ومالكٌ يُتخلَّص منه بعدها.
    internal static Func<(IDocumentChangeLog Service, IDisposable? Response)>? FactoryForTest { get; set; }

    /// <summary>
    /// علامات التغييرات لأنواع مستندات في فترة. إن تعذّر الاستعلام يُسجَّل
    /// الخطأ وتُعاد علامات فارغة.
    /// </summary>
    public static async Task<ChangeMarks> MarksAsync(
        IReadOnlyCollection<string> kinds, DateTime? from = null, DateTime? to = null)
    {
        try
        {
            return await RunAsync(s =>
            {
                var (id, at) = ChangeReadStore.Floor('D');
                return s.GetMarksAsync(kinds, from, to, id, at);
            });
        }
        catch (Exception ex)
        {
            try { pos_app.Shared.Services.Diagnostics.AppLog.Warn("Changes", "تعذّرت قراءة علامات التغييرات", ex); }
            catch { }
            return new ChangeMarks { From = from, To = to };
        }
    }

    /// <summary>
    /// تغييرات المستندات. <paramref name="first"/> مفاتيح تُمرَّر للخدمة مع
    /// المعرّفات.
    /// </summary>
    public static Task<List<DocumentChange>> ChangesAsync(
        IReadOnlyCollection<long> editIds, IReadOnlyCollection<int> archiveIds,
        IReadOnlyCollection<ChangeKey>? first = null) =>
        RunAsync(s => s.GetChangesAsync(editIds, archiveIds, first));

    /// <summary>
    /// تغييرات الخدمات في فترة التقرير. عطل القراءة لا يُسقط التقرير:
    /// يُسجَّل وتُعاد قائمة فارغة.
    /// </summary>
    public static async Task<List<DocumentChange>> ServiceChangesAsync(DateTime from, DateTime toExclusive)
    {
        try
        {
            return await RunAsync(s => s.GetServiceChangesAsync(
                from, toExclusive, new UnreadProbe(
                    ChangeReadStore.Floor('E'), ChangeReadStore.Floor('D'),
                    key => !ChangeReadStore.IsRead(key))));
        }
        catch (Exception ex)
        {
            // التقرير يُبنى بلا هذه التغييرات، والخطأ يُسجَّل ولا يُبتلَع بصمت.
            try { pos_app.Shared.Services.Diagnostics.AppLog.Warn("Changes", "تعذّرت قراءة تغييرات الخدمات المصرفية", ex); }
            catch { /* المسجّل آمنٌ أن يسجّل، وإن استثنى فلا أكثر */ }
            return new List<DocumentChange>();
        }
    }

    /// <summary>
    /// المستندات المحذوفة لهذا الطرف مع ما نُقل منه إلى طرف آخر.
    /// </summary>
    public static async Task<List<DeletedDocumentInfo>> GoneForPartyAsync(string partyType, int partyId)
    {
        var gone = await DocumentDeleteGateway.DeletedForAsync(partyType, partyId);
        try { gone.AddRange(await RunAsync(s => s.GetMovedOutAsync(partyType, partyId))); }
        catch (Exception ex) { try { pos_app.Shared.Services.Diagnostics.AppLog.Warn("Changes", "تعذّرت قراءة ما نُقل من هذا الحساب", ex); } catch { } }
        return gone;
    }

    /// <summary>
    /// تغييرات المصروفات منذ وقت. عطل القراءة يُسجَّل وتُعاد قائمة فارغة.
    /// </summary>
    public static async Task<List<DocumentChange>> ExpenseChangesAsync(DateTime? since)
    {
        try
        {
            return await RunAsync(s => s.GetExpenseChangesAsync(
                since, ChangeReadStore.Floor('E')));
        }
        catch (Exception ex)
        {
            try { pos_app.Shared.Services.Diagnostics.AppLog.Warn("Changes", "تعذّرت قراءة تغييرات المصروفات", ex); } catch { }
            return new List<DocumentChange>();
        }
    }

    /// <summary>
    /// ثبّت خطّ أساسٍ لكل مصدر بالرأس الظاهرة. تعذّره يُسجَّل فقط.
    /// </summary>
    public static async Task EnsureBaselineAsync()
    {
        try { await RunAsync(_ => Task.FromResult(true)); }
        catch (Exception ex)
        {
            try { pos_app.Shared.Services.Diagnostics.AppLog.Warn("Changes", "تعذّر تثبيت خطّ «المقروء»", ex); }
            catch { }
        }
    }

    /// <summary>
    /// بعد تسجيل الدخول: ثبّت خطّ الأساس ثم أبلِغ مستمعي المخزن.
    /// </summary>
    public static async Task AccountEnteredAsync()
    {
        await EnsureBaselineAsync();
        try { ChangeReadStore.NotifyAccountChanged(); } catch { }
    }

    private static Task<T> RunAsync<T>(Func<IDocumentChangeLog, Task<T>> work)
    {
        return Task.Run(async () =>
        {
            if (FactoryForTest != null)
            {
                var owner = FactoryForTest();
                try
                {
                    await EnsureBaselineAsync(owner.Service);
                    return await work(owner.Service);
                }
                finally { owner.Response?.Dispose(); }
            }

            var provider = App.ServiceProvider
                ?? throw new InvalidOperationException("لا حاوية خدمات");
            using var scope = provider.CreateScope();
            var log = scope.ServiceProvider.GetRequiredService<IDocumentChangeLog>();
            await EnsureBaselineAsync(log);
            return await work(log);
        });
    }

    private static async Task EnsureBaselineAsync(IDocumentChangeLog service)
    {
        try
        {
            ChangeReadStore.Use(service.DatabaseIdentity);
            if (ChangeKey.Streams.All(ChangeReadStore.HasBaseline))
                return;
            var heads = await service.GetHeadsAsync();
            foreach (var stream in ChangeKey.Streams)
                if (heads.TryGetValue(stream, out var h))
                    ChangeReadStore.SetBaseline(stream, h.Item1, h.Item2);
        }
        catch (Exception ex)
        {
            try { pos_app.Shared.Services.Diagnostics.AppLog.Warn("Changes", "تعذّر تثبيت خطّ «المقروء» — يُعاد مع القراءة التالية", ex); }
            catch { }
        }
    }
}
