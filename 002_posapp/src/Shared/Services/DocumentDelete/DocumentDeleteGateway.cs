/*
 * Static entry point that runs each delete-service call on the thread pool through Task.Run and
 * resolves IDocumentDeleteService from a fresh DI scope that is disposed when the call ends.
 * PreviewAsync and DeleteAsync let failures reach their callers. The two listing calls catch any
 * failure, log it and return an empty list, so statement and invoice views can still show their
 * live rows. FactoryForTest, when set, replaces the container entirely.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Services.Drawer;

namespace pos_app.Shared.Services.DocumentDelete
{
    /// <summary>
    /// بوّابة الحذف: كلّ نداء يعمل في خيط الخلفية داخل نطاق خدمات خاصّ به
    /// يُتخلَّص منه بعد انتهاء النداء.
    /// </summary>
    public static class DocumentDeleteGateway
    {
        /// <summary>مصنع اختبار: يُرجع الخدمة ومالكها.</summary>
        internal static Func<(IDocumentDeleteService Service, IDisposable? Owner)>? FactoryForTest { get; set; }

        public static Task<DocumentDeleteResult> PreviewAsync(DeleteTarget target)
            => RunAsync(s => s.PreviewAsync(target));

        public static Task<DocumentDeleteResult> DeleteAsync(
            DeleteTarget target, string expectedSignature, DrawerChoice? drawer = null)
            => RunAsync(s => s.DeleteAsync(target, expectedSignature, drawer));

        /// <summary>
        /// Deleted documents of a client/supplier — used by statement viewers to
        /// show deleted sales/payments beside live rows, shown distinguished.
        /// </summary>
        public static async Task<List<DeletedDocumentInfo>> DeletedForAsync(string partyType, int partyId)
        {
            try
            {
                // The await sits inside the try so that failures raised within the Task.Run work
                // are caught here, including a missing service container.
                return await RunAsync(s => s.GetDeletedForPartyAsync(partyType, partyId));
            }
            catch (Exception ex)
            {
                try { pos_app.Shared.Services.Diagnostics.AppLog.Warn("Delete", "تعذّرت قراءة سجلّ المحذوفات للحركة", ex); } catch { }
                return new List<DeletedDocumentInfo>();
            }
        }

        /// <summary>
        /// Deleted sales inside a date range — the invoice lists show them
        /// beside live ones.
        /// </summary>
        public static async Task<List<DeletedDocumentInfo>> DeletedInRangeAsync(
            DateTime? fromDate, DateTime? toDate)
        {
            try
            {
                return await RunAsync(s => s.GetDeletedInRangeAsync(fromDate, toDate));
            }
            catch (Exception ex)
            {
                try { pos_app.Shared.Services.Diagnostics.AppLog.Warn("Delete", "تعذّرت قراءة سجلّ المحذوفات لشاشة الفواتير", ex); } catch { }
                return new List<DeletedDocumentInfo>();
            }
        }

        // يعمل في خيط الخلفية؛ لكلّ نداء نطاق خدمات خاصّ يُتخلَّص منه عند الانتهاء.
        private static Task<T> RunAsync<T>(Func<IDocumentDeleteService, Task<T>> work)
            => Task.Run(async () =>
            {
                // The test factory is checked first, so App.ServiceProvider is never touched while
                // it is set.
                if (FactoryForTest != null)
                {
                    var (service, owner) = FactoryForTest();
                    try { return await work(service); }
                    finally { owner?.Dispose(); }
                }

                // A missing provider throws inside the task, so the exception surfaces where the
                // task is awaited: the listing methods turn it into an empty list, while preview
                // and delete callers receive it.
                var rootProvider = App.ServiceProvider
                    ?? throw new InvalidOperationException("لا حاوية خدمات");
                // Because this using var sits inside the async lambda, the scope is disposed only
                // after the awaited work finishes, and separate calls never share scoped
                // instances.
                using var scope = rootProvider.CreateScope();
                return await work(scope.ServiceProvider.GetRequiredService<IDocumentDeleteService>());
            });
    }
}
