using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// خيط إنهاء مستقل لا يعتمد أبداً على طابور رسائل WPF.
    ///
    /// إن علِق الخروج (مثلاً بخيط واجهة لا يعود يعالج Dispatcher.Invoke)،
    /// يُقتل العملية بعد مهلة ثابتة حتى لا تبقى نوافذ عالقة.
    /// </summary>
    internal static class ExitFailsafe
    {
        // المهلة الافتراضية قبل قتل العملية: 15 ثانية تكفي الخروج النظامي بأكمله.
        private static readonly TimeSpan Limit = TimeSpan.FromSeconds(15);
        private static int _armed;

        /// <summary>
        /// يُقتل العملية عند انتهاء المهلة. متزامن الاستدعاء: لا يُدفع عبر
        /// Dispatcher أبداً، لأن ما أبطأ التنفيذ هو الخيط الذي يملكه.
        ///
        /// عند الاختبار يُمرَّر limit قصير وfinish يكتب علامة بدل Kill. كلاهما اختياري:
        /// المسار الإنتاجي لا يمسّ.
        /// </summary>
        internal static Task Arm(TimeSpan? limit = null, Action? finish = null)
        {
            if (Interlocked.Exchange(ref _armed, 1) == 1) return Task.CompletedTask;
            var wait = limit ?? Limit;
            var act = finish ?? (() => Process.GetCurrentProcess().Kill());

            return Task.Run(async () =>
            {
                await Task.Delay(wait);
                try { act(); } catch { }
            });
        }

        /// <summary>
        /// للاختبارات فقط: يعيد الحارس عند كل اختبار.
        /// </summary>
        internal static void ResetForTest() => Interlocked.Exchange(ref _armed, 0);
    }
}
