/*
 * Turns cashier count lines into saved audit counts and a readable result. RecountQuestionLines
 * and WithConsent both match lines to already counted products by ProductId. The first lists
 * clashes so the cashier can be asked. The second marks those same lines for replacement with the
 * values the cashier saw. SaveAsync then sends the lines one at a time in order and tallies each
 * server result into a StocktakeBatchOutcome. Describe turns that outcome into the text shown
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// بند في لقطة «جرد» — السطر كما أدخله الكاشير (سمّاه وعدده في وقتهما).
    ///
    /// Uuid ثابت للسطر = مفتاح التكرار: إن أُعيدت الدفعة المقطوعة لا يتضاعف العدّ.
    /// </summary>
    public sealed record StocktakeCountRequest(
        int Index,          // موضع السطر في قائمة «الجرد السريع»
        int ProductId,
        string Name,
        double Quantity,
        string Uuid,
        bool Replace = false,
        double? SeenQuantity = null,
        string? SeenName = null);

    /// <summary>
    /// نتيجة حفظ دفعة جرد: ما حُفظ (وكيف) وما بقي مع سببه، بأسماء المنتجات لا أرقام.
    /// </summary>
    public sealed class StocktakeBatchOutcome
    {
        /// <summary>
        /// Added, Replaced and AlreadySaved are each incremented once per successfully saved line,
        /// so SavedTotal equals the number of lines the server accepted.
        /// </summary>
        public int Added { get; set; }
        public int Replaced { get; set; }
        public int AlreadySaved { get; set; }
        public int SavedTotal => Added + Replaced + AlreadySaved;
        /// <summary>
        /// Holds each unsaved line with its reason, in the order the lines were processed,
        /// including lines skipped after a lost connection.
        /// </summary>
        public List<(StocktakeCountRequest Line, string Reason)> Failed { get; } = new();
    }

    /// <summary>
    /// حفظ لقطة الجرد سطراً سطراً بنتيجة مراقبة — منطق بحت بلا واجهة، فيُختبر من غير شاشة.
    /// </summary>
    public static class StocktakeBatchSaver
    {
        /// <summary>
        /// الأسطر المعدودة مسبقاً — لسؤال الكاشير قبل الحفظ هل يعيد عدّها.
        /// tuple: (اسم المنتج، صاحب العدّ القريب، عدده القريب، عددك).
        /// </summary>
        public static List<(string Name, string Counter, double Other, double Mine)> RecountQuestionLines(
            IReadOnlyList<StocktakeCountRequest> lines, IReadOnlyList<CountedLine> counted)
        {
            // GroupBy with First keeps one counted entry per product, so duplicate ProductIds in
            // counted do not make ToDictionary throw. Lines without a counted entry are filtered
            // out.
            var byId = counted.GroupBy(c => c.ProductId).ToDictionary(g => g.Key, g => g.First());
            return lines.Where(l => byId.ContainsKey(l.ProductId))
                .Select(l => (l.Name, StocktakeRules.CounterPhrase(byId[l.ProductId].Mine, byId[l.ProductId].CountedByName), byId[l.ProductId].Quantity, l.Quantity))
                .ToList();
        }

        /// <summary>
        /// نسخة الدفعة بالموافقة — السطر الذي له عدّ سابق يُعلَّم للاستبدال مع ما رآه الكاشير.
        /// سطر ليس له نظير يعود كما هو فيُحفظ جديداً.
        /// </summary>
        public static List<StocktakeCountRequest> WithConsent(IReadOnlyList<StocktakeCountRequest> lines, IReadOnlyList<CountedLine> counted)
        {
            // Matches products the same way as RecountQuestionLines, so the lines asked about are
            // exactly the lines marked for replacement.
            var byId = counted.GroupBy(c => c.ProductId).ToDictionary(g => g.Key, g => g.First());
            // The record's with-expression yields a changed copy. Unmatched lines keep their
            // original Replace, SeenQuantity and SeenName.
            return lines.Select(l => byId.TryGetValue(l.ProductId, out var c) ? l with { Replace = true, SeenQuantity = c.Quantity, SeenName = c.CountedByName } : l).ToList();
        }

        /// <param name="onSaved">
        /// يُطلق بعد تأكيد السيرفر حفظ كل سطر.
        /// </param>
        public static async Task<StocktakeBatchOutcome> SaveAsync(
            IInventoryAuditService service, int auditId, IReadOnlyList<StocktakeCountRequest> lines,
            Action<StocktakeCountRequest> onSaved)
        {
            var outcome = new StocktakeBatchOutcome();

            // Declared with using var, so the context is disposed when SaveAsync returns, whether
            // the loop finishes or breaks early.
            using var guardSummary = WhatsAppService.Instance.BeginBulkSecurityContext(
                $"جرد — إدراج {lines.Count} منتج ومطابقتها فوراً (Audit#{auditId})",
                InventoryAuditService.CurrentCounterName());

            // Each save is awaited before the next starts, so lines are saved in list order.
            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                AuditCountSaveResult result;
                try
                {
                    result = await Task.Run(() => service.SaveCountAsync(
                        auditId, line.ProductId, line.Quantity, line.Uuid, line.Replace, line.SeenQuantity, line.SeenName));
                }
                catch (Exception ex)
                {
                    // A thrown exception is recorded like a server rejection, with its message as
                    // the reason, so one bad line never aborts the loop.
                    result = new AuditCountSaveResult { Message = "تعذّر الحفظ — " + ex.Message };
                }

                if (!result.Success)
                {
                    outcome.Failed.Add((line, result.Message));
                    if (result.ConnectionLost)
                    {
                        // دون اتصال — لا نحاول البقية
                        foreach (var rest in lines.Skip(i + 1))
                            outcome.Failed.Add((rest, "لم يُحاوَل — انقطع الاتصال بقاعدة البيانات"));
                        break;
                    }
                    // Failures other than a lost connection are recorded, and saving continues
                    // with the next line.
                    continue;
                }

                // AlreadySaved is checked first, so a result that is both already saved and
                // existing counts only as AlreadySaved.
                if (result.AlreadySaved) outcome.AlreadySaved++;
                else if (result.WasExisting) outcome.Replaced++;
                else outcome.Added++;

                // خطأ في التبليغ أو الواجهة لا يعود رفض حفظ سطر خُزن بالفعل.
                try { onSaved(line); } catch { }
            }

            return outcome;
        }

        /// <summary>نص النتيجة للجرد السريع: كم حُفظ، وما لم يُحفظ مع سببه.</summary>
        public static string Describe(StocktakeBatchOutcome o)
        {
            var sb = new StringBuilder();
            // When nothing was saved, only the nothing-saved sentence is written. Otherwise each
            // nonzero tally adds a sentence, with a newline only between sentences already
            // written.
            if (o.SavedTotal > 0)
            {
                if (o.Added > 0) sb.Append($"تم حفظ {o.Added} منتج وطُوبقت على المخزون فوراً");
                if (o.Replaced > 0)
                {
                    if (sb.Length > 0) sb.Append('\n');
                    sb.Append($"وحلّ العدد الجديد محلّ القديم في {o.Replaced} منتج (القديم باهتٌ في سطره)");
                }
                if (o.AlreadySaved > 0)
                {
                    if (sb.Length > 0) sb.Append('\n');
                    sb.Append($"{o.AlreadySaved} منتج كان محفوظاً قبل الانقطاع فلم يُكتب مرّةً ثانية");
                }
            }
            else sb.Append("لم يتم حفظ أي منتج.");

            // Failures follow after a blank line, one bullet per failed line with its reason. For
            // example, Added 2 and Failed 1 give the added sentence, then the warning line and one
            // bullet.
            if (o.Failed.Count > 0)
            {
                sb.Append($"\n\n⚠\uFE0F لم يُحفظ {o.Failed.Count} منتج — باقيةٌ في القائمة كما هي:");
                foreach (var f in o.Failed)
                    sb.Append($"\n• {f.Line.Name} ({f.Reason})");
            }
            return sb.ToString();
        }
    }
}
