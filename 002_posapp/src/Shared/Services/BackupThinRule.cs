/*
 * Decides whether a freshly made backup is small enough to be suspect by comparing its size with
 * the copies already in the cloud, then uploads and prunes accordingly. ThinAwareUpload lists the
 * cloud, records the new size, the largest cloud size and the verdict from BackupThinRule.Decide,
 * and uploads unless the verdict is SkipUpload. FinishAsync, called afterwards, reads that stored
 * verdict and prunes only when it is Normal.
 */
using System.IO;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// حماية النسخة الاحتياطية السحابية من التصغير الصامت: نسخة أصغر بكثير من أكبر نسخة مرفوعة
    /// قد تكون قاعدة ناقصة، فلا يُسمح لها باستبدال نسخة اليوم الجيدة ولا بتقليم النسخ القديمة.</summary>
    internal static class BackupThinRule
    {
        internal enum Verdict
        {
            /// لا نسخ سحابية بعد أو النسخة الجديدة ليست صغيرة → الرفع والتقليم العاديان.
            Normal,
            /// النسخة صغيرة أو قائمة السحابة غير مقروءة → ارفعها لكن احتفظ بالنسخ القديمة (لا تقليم).
            KeepOld,
            /// صغيرة مقارنة بنسخة اليوم المرفوعة مسبقاً → لا ترفع ولا تلمس السحابة.
            SkipUpload
        }

        /// <summary>صغيرة = أقل من نصف الحجم المقارن؛ وعند عدم وجود مبيعات يكفي خفض أصغر (نحو 10%).</summary>
        internal static bool IsThin(long newSize, long otherSize, bool noSales = false)
            => noSales ? newSize + newSize / 10 < otherSize
                       : newSize * 2 < otherSize;

        /// الحكم مقارنة بالنسخ السحابية: الاستعادة تسحب من السحاب، فالمرجعية هي الأكبر المرفوعة فعلاً.
        /// نسخة اليوم تُعرف بنهاية مفتاحها /YYYY-MM-DD.bak.enc — فحص نهاية لا substring.
        internal static Verdict Decide(long newSize, IReadOnlyCollection<(string Key, long Size)>? cloud, string todayUtc, bool noSales = false)
        {
            if (cloud == null)
                // قائمة السحابة غير مقروءة: ارفع دون تقليم.
                return Verdict.KeepOld;
            // The new size is compared against the single largest cloud copy. With 1000 there, a
            // new 400 is thin (800 < 1000) while 600 is not (1200). With noSales, 900 is thin (900
            // + 90 = 990 < 1000) but 950 is not (950 + 95 = 1045); integer division drops the
            // remainder of newSize / 10.
            if (cloud.Count == 0 || !IsThin(newSize, cloud.Max(c => c.Size), noSales))
                return Verdict.Normal;
            var todayKey = "/" + todayUtc + ".bak.enc";
            // SkipUpload also requires the new file to be thin against today's own copy. With a
            // largest copy of 1000, today's copy at 900 and a new 400, the upload is skipped; if
            // today's copy is 600 the result is KeepOld, since 800 is not below 600.
            if (cloud.Any(c => c.Key.EndsWith(todayKey, StringComparison.Ordinal) && IsThin(newSize, c.Size, noSales)))
                return Verdict.SkipUpload;
            return Verdict.KeepOld;
        }
    }

    /// <summary>
    /// غلاف الرفع مع قرار الحماية: يقيس النسخ السحابية ثم يقرّر الرفع والتقليم.</summary>
    internal sealed class ThinAwareUpload
    {
        private readonly Func<CancellationToken, Task<IReadOnlyCollection<(string Key, long Size)>?>> _listCloud;
        private readonly Func<string, string, CancellationToken, Task> _upload;
        private readonly string _todayUtc;

        internal ThinAwareUpload(Func<CancellationToken, Task<IReadOnlyCollection<(string Key, long Size)>?>> listCloud,
                                 Func<string, string, CancellationToken, Task> upload, string todayUtc)
        { _listCloud = listCloud; _upload = upload; _todayUtc = todayUtc; }

        internal BackupThinRule.Verdict Verdict { get; private set; }
        internal long NewSize { get; private set; }
        internal long LargestCloud { get; private set; }
        /// true: لا مبيعات — يكفي خفض أصغر لاعتبار النسخة صغيرة
        internal bool NoSales { get; set; }

        /// <summary>
        /// This must run before FinishAsync; until it does, Verdict holds the enum default, Normal.
        /// </summary>
        internal async Task UploadAsync(string url, string path, CancellationToken ct)
        {
            NewSize = new FileInfo(path).Length;
            var cloud = await _listCloud(ct).ConfigureAwait(false);
            // LargestCloud only feeds the FinishAsync log line. It is 0 when the listing failed or
            // came back empty.
            LargestCloud = cloud == null || cloud.Count == 0 ? 0 : cloud.Max(c => c.Size);
            Verdict = BackupThinRule.Decide(NewSize, cloud, _todayUtc, NoSales);
            if (Verdict != BackupThinRule.Verdict.SkipUpload)
                await _upload(url, path, ct).ConfigureAwait(false);
        }

        /// تقليم فقط حين يكون القرار Normal؛ غير ذلك تبقى النسخ القديمة كما هي.
        internal async Task FinishAsync(Func<CancellationToken, Task> prune, Action<string> log, CancellationToken ct)
        {
            if (Verdict != BackupThinRule.Verdict.Normal)
            {
                log($"نسخة صغيرة ({NewSize / 1024}KB مقابل أكبر نسخة {LargestCloud / 1024}KB) — لا تقليم اليوم ({Verdict})");
                return;
            }
            // Cancellation is rethrown, but any other pruning failure is only logged, so a
            // completed upload is not turned into a failure.
            try { await prune(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { log("تخطّي التقليم اليوم (سيُعاد لاحقاً): " + ex.Message); }
        }
    }
}
