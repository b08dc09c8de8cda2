/*
 * Saves one stock document per database transaction and moves product stock in the same
 * transaction, so either everything is kept or nothing is. SaveAsync calls SaveOnceAsync
 * repeatedly. Each attempt opens a transaction, checks every line through ResolveAsync, takes a
 * number from the plan, inserts the document, and then applies stock deltas through
 * ApplyStockAsync before committing. A failure before commit rolls back, clears the change tracker
 * and returns a message; a clash over the number column is flagged, and SaveAsync retries only on
 * that flag. Once committed, AfterCommitAsync logs the document and raises stock events, and any
 * failure there is logged only, so the result stays successful.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.Diagnostics;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// يحفظ ورقة حركة مخزون واحدة ويحرّك أرصدتها ذرّيًّا في معاملةٍ واحدة:
    /// كل شيء أو لا شيء.
    /// </summary>
    internal static class StockMovementSaver
    {
        /// <summary>
        /// محطّات للاختبار فقط، لا تُعيَّن في الإنتاج.
        /// </summary>
        internal static Func<AppDbContext, string, Task>? TestHookBeforeInsert;
        /// <summary>
        /// Runs after the document row is written but before any stock moves, so a test can throw
        /// here and see the inserted document rolled back.
        /// </summary>
        internal static Func<AppDbContext, Task>? TestHookBeforeStock;
        /// <summary>
        /// Runs after commit; if it throws, the catch sees committed as true and still reports
        /// success.
        /// </summary>
        internal static Action? TestHookAfterCommit;

        /// <param name="ctx">سياق قاعدة البيانات.</param>
        /// <param name="plan">الورقة المطلوب حفظها.</param>
        internal static async Task<StockMovementResult<TDoc>> SaveAsync<TDoc>(
            AppDbContext ctx, StockMovementPlan<TDoc> plan) where TDoc : class
        {
            // The check below allows at most three attempts: if attempts 1 and 2 both clash on the
            // number, the result of attempt 3 is returned whatever it is.
            for (var attempt = 1; ; attempt++)
            {
                // SaveOnceAsync owns its transaction and number, so every retry starts with a
                // fresh transaction and asks the plan for a new number.
                var (result, numberConflict) = await SaveOnceAsync(ctx, plan);
                if (!numberConflict || attempt >= 3)
                    return result;
                // تصادم مع ورقةٍ حفظها جهازٌ آخر في هذه اللحظة: محاولةٌ جديدة برقمٍ جديد.
            }
        }

        /// <summary>
        /// محاولة حفظٍ واحدة: المعاملة والرقم محبوسان داخل الدالة، ليأخذ
        /// تصادم الرقم محاولةً جديدة نظيفة.
        /// </summary>
        private static async Task<(StockMovementResult<TDoc> result, bool numberConflict)> SaveOnceAsync<TDoc>(
            AppDbContext ctx, StockMovementPlan<TDoc> plan) where TDoc : class
        {
            // Declared outside the try so that Failed and finally can reach it; it stays null if
            // opening the transaction throws, and then no rollback is attempted.
            Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? transaction = null;
            // Separates failures before commit, which are rolled back, from failures after commit,
            // where the document is already saved.
            var committed = false;
            TDoc? document = null;
            // Kept outside the try so that the catch and the after-commit logging can still use
            // the targets and the number.
            var targets = Array.Empty<StockMovementTarget>();
            var number = string.Empty;

            // Errors from rollback and tracker clearing are swallowed so the caller always gets
            // the failure result; clearing drops the added document so that a retry on the same
            // context starts empty.
            async Task<(StockMovementResult<TDoc>, bool)> Failed(
                string message, int? line = null, bool numberConflict = false)
            {
                // تُلغى المعاملة إن فُتحت ويُفرَّغ المتتبّع.
                try { if (transaction != null) await transaction.RollbackAsync(); } catch { }
                try { ctx.ChangeTracker.Clear(); } catch { }

                return (new StockMovementResult<TDoc> { Success = false, Message = message, ProblemLine = line },
                        numberConflict);
            }

            try
            {
                // The transaction opens before the checks, so the early returns below go through
                // Failed and roll it back.
                transaction = await ctx.Database.BeginTransactionAsync();

                if (plan.Lines.Count == 0)
                    return await Failed("لا توجد أصناف في " + plan.DocumentName + " — لم يُحفظ شيء.");

                if (plan.Direction != 1 && plan.Direction != -1)
                    return await Failed("اتجاه " + plan.DocumentName + " غير معروف — لم يُحفظ شيء.");

                // Throws LineProblem at the first bad line; nothing has been written at that
                // point.
                targets = await ResolveAsync(ctx, plan.Lines);

                // The number is taken only after every line has passed its checks.
                number = await plan.NextNumber();
                var userId = await ValidUserIdAsync(ctx);
                document = plan.BuildDocument(number, userId, targets);

                if (TestHookBeforeInsert != null)
                    await TestHookBeforeInsert(ctx, number);

                ctx.Add(document);
                // Writes the document inside the open transaction; a unique-key clash on the
                // number surfaces here as an exception.
                await ctx.SaveChangesAsync();

                // اختبارٌ فقط: لإثبات أن ما كُتب يرتدّ إن فشلت الحركة.
                if (TestHookBeforeStock != null)
                    await TestHookBeforeStock(ctx);

                // Runs after the insert, so a failure here rolls back the document as well.
                await ApplyStockAsync(ctx, plan.Lines, targets, plan.Direction);

                await transaction.CommitAsync();
                committed = true;

                TestHookAfterCommit?.Invoke();

                await AfterCommitAsync(ctx, plan, document, targets, number);
                return (new StockMovementResult<TDoc> { Success = true, Document = document }, false);
            }
            catch (Exception firstFailure)
            {
                // A failure with committed set can only come from TestHookAfterCommit or
                // AfterCommitAsync, so the saved document is returned as a success.
                if (committed)
                {
                    // الورقة محفوظة؛ الفشل بعد الالتزام يُسجَّل فقط.
                    LogAfterCommit(plan.DocumentName, number, "ما بعد الالتزام", firstFailure);
                    try { ctx.ChangeTracker.Clear(); } catch { }
                    return (new StockMovementResult<TDoc> { Success = true, Document = document }, false);
                }

                // Line problems keep their zero-based index so the caller can point at the line.
                if (firstFailure is LineProblem lp)
                    return await Failed(lp.Message, lp.Index);

                // The checks below read this one text in a fixed order: number clash, then lost
                // connection, then CHECK constraint, then the generic message.
                var errorText = DocumentNumberRule.ErrorText(firstFailure);

                // This is the only branch that sets numberConflict, and so the only failure
                // SaveAsync retries.
                if (IsNumberConflict(errorText, plan.NumberColumn))
                    return await Failed(
                        "رقم " + plan.DocumentName + " " + number + " استُعمل للتوّ من جهازٍ آخر" +
                        " — لم يُحفظ شيء؛ أعد الحفظ.",
                        numberConflict: true);

                if (DocumentNumberRule.IsConnectionError(errorText))
                    return await Failed(DocumentNumberRule.ConnectionLostMessage(
                        plan.DocumentName, plan.NotWritten, true));

                // يُسجَّل الفشل للتشخيص قبل الجواب.
                try
                {
                    // Logs only the failures that are left here; line problems, number clashes and
                    // connection losses have already returned.
                    AppLog.Error("StockMovement", "فشل حفظ " + plan.DocumentName + " (أُلغي كل شيء)", firstFailure);
                }
                catch { /* تسجيل السجل لا يعطّل الجواب للمستخدم */ }

                // رفض قيد CHECK يُذكر بصفته السبب.
                if (errorText.IndexOf("CHECK constraint", StringComparison.OrdinalIgnoreCase) >= 0)
                    return await Failed(
                        "رفضت قاعدة البيانات حفظ " + plan.DocumentName +
                        " لأن رقماً فيها خالف قيدها (غالباً كميةٌ تصير سالبة في قاعدةٍ قديمة) — لم يُحفظ شيء والأصناف باقيةٌ على الشاشة.\n\n" +
                        "التفاصيل للدعم: " + FirstLine(firstFailure));

                return await Failed(
                    "تعذّر حفظ " + plan.DocumentName + " — لم يُحفظ شيء (" + plan.NotWritten + ")" +
                    " والأصناف باقيةٌ على الشاشة.\n\n" +
                    "التفاصيل للدعم: " + FirstLine(firstFailure));
            }
            finally
            {
                // Disposes the transaction on every path, whether it was committed, rolled back or
                // never opened.
                try { transaction?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// يتحقّق من كل سطر قبل أي حركة، فلا يقع الفشل وسط الحركة.
        /// </summary>
        private static async Task<StockMovementTarget[]> ResolveAsync(
            AppDbContext ctx, IReadOnlyList<StockMovementLine> lines)
        {
            // Entry i belongs to line i; ApplyStockAsync relies on this alignment when it groups
            // lines by product.
            var resolved = new StockMovementTarget[lines.Count];

            // صنفٌ في أكثر من سطر يُقرأ من القاعدة مرّة واحدة.
            var loaded = new Dictionary<int, (bool active, string barcode, string name)?>();

            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                // The test !(q > 0) also rejects NaN, because every comparison with NaN is false;
                // 0, -2 and NaN fail, 1.5 passes, and infinity is rejected separately.
                if (!(line.Quantity > 0) || double.IsInfinity(line.Quantity))
                    throw new LineProblem(i, LineLabel(i, line.Name) + ": الكمية غير صالحة — لم يُحفظ شيء.");

                // Matches only a non-null positive id; a null, zero or negative id falls through
                // to the barcode lookup.
                if (line.ProductId is > 0)
                {
                    var id = line.ProductId.Value;
                    if (!loaded.TryGetValue(id, out var found))
                    {
                        // Read without tracking, so the tracker holds only the document being
                        // saved.
                        var product = await ctx.Products.AsNoTracking()
                            .Where(x => x.Id == id)
                            .Select(x => new { x.IsActive, x.Barcode, x.Name })
                            .FirstOrDefaultAsync();
                        found = product == null
                            ? ((bool, string, string)?)null
                            : (product.IsActive, product.Barcode ?? string.Empty, product.Name ?? string.Empty);
                        loaded[id] = found;
                    }

                    // الصنف قد يُحذف أو يُدمج بعد إدراج السطر.
                    if (found == null || !found.Value.active)
                        throw new LineProblem(i, LineLabel(i, line.Name) +
                            ": الصنف حُذف أو دُمج بعد إدراج السطر — لم يُحفظ شيء.\nاحذف السطر ثم أضف الصنف من جديد.");

                    resolved[i] = new StockMovementTarget(id, found.Value.barcode, found.Value.name);
                }
                else
                {
                    // When there is no usable id, the line is resolved by its barcode, and a null
                    // result means no product matches.
                    var typed = await BarcodeResolver.ResolveProductAsync(ctx, line.Barcode);
                    if (typed == null)
                        throw new LineProblem(i, LineLabel(i, line.Name) +
                            ": الباركود «" + line.Barcode + "» لم يعد لأي صنفٍ في المخزون — لم يُحفظ شيء.\nاحذف السطر ثم أضف الصنف من جديد.");

                    resolved[i] = new StockMovementTarget(typed.Id, typed.Barcode ?? string.Empty, typed.Name ?? string.Empty);
                }
            }

            return resolved;
        }

        /// <summary>
        /// يحرّك رصيد كل صنفٍ بتحديثٍ واحد في القاعدة.
        /// </summary>
        private static async Task ApplyStockAsync(
            AppDbContext ctx, IReadOnlyList<StockMovementLine> lines,
            StockMovementTarget[] targets, int direction)
        {
            // One timestamp is shared by every product updated in this save.
            var now = DateTime.Now;

            var byProduct = Enumerable.Range(0, lines.Count)
                .GroupBy(i => targets[i].ProductId);

            foreach (var group in byProduct)
            {
                var productId = group.Key;
                var delta = direction * group.Sum(i => lines[i].Units);

                // The database adds delta in the UPDATE itself instead of writing back a value
                // read earlier; the change tracker is bypassed.
                var affected = await ctx.Products
                    .Where(p => p.Id == productId)
                    .ExecuteUpdateAsync(s => s
                        .SetProperty(p => p.Quantity, p => p.Quantity + delta)
                        .SetProperty(p => p.UpdatedAt, now));

                // Zero rows means the product disappeared after ResolveAsync; the first line of
                // the group is reported, and the whole save rolls back.
                if (affected == 0)
                    throw new LineProblem(group.First(),
                        "الصنف رقم " + productId + " لم يعد موجوداً. جرّب مرّة أخرى.");
            }
        }

        // بعد الالتزام: التوثيق وإبلاغ الشاشات؛ أي فشلٍ فيهما يُسجَّل ولا يغيّر النتيجة.
        private static async Task AfterCommitAsync<TDoc>(
            AppDbContext ctx, StockMovementPlan<TDoc> plan, TDoc document,
            StockMovementTarget[] targets, string number) where TDoc : class
        {
            try
            {
                plan.LogAfterCommit(document);
            }
            catch (Exception ex)
            {
                LogAfterCommit(plan.DocumentName, number, "التوثيق", ex);
            }

            try
            {
                // Using seen.Add as the filter yields each product id once, in order of first
                // appearance; it is evaluated lazily during the foreach.
                var seen = new HashSet<int>();
                var ids = targets.Select(t => t.ProductId).Where(seen.Add);
                foreach (var id in ids)
                {
                    // Reads the quantity after commit, so each event carries the stored total and
                    // not the delta.
                    var amount = await ctx.Products.AsNoTracking()
                        .Where(x => x.Id == id)
                        .Select(x => new { x.Barcode, x.Quantity })
                        .FirstOrDefaultAsync();
                    if (amount != null)
                        InventoryEvents.RaiseStockQuantityChanged(amount.Barcode ?? string.Empty, amount.Quantity);
                }
            }
            catch (Exception ex)
            {
                LogAfterCommit(plan.DocumentName, number, "إبلاغ الشاشات", ex);
            }

            // Clears the tracker so the committed document does not remain tracked on the shared
            // context.
            try { ctx.ChangeTracker.Clear(); } catch { }
        }

        private static async Task<int?> ValidUserIdAsync(AppDbContext ctx)
        {
            var id = App.CurrentUser?.Id;
            if (id == null)
                return null;

            // Returns the current user's id only if its row exists, otherwise null, so the
            // document never points at a missing user.
            var hasRow = await ctx.Users.AsNoTracking().AnyAsync(u => u.Id == id.Value);
            return hasRow ? id : null;
        }

        private static string LineLabel(int index, string name) => "السطر " + (index + 1) + " «" + name + "»";

        /// <summary>
        /// Walks to the innermost exception and keeps the first line of its message; a message that
        /// begins with a newline gives i = 0 and is kept whole, trimmed.
        /// </summary>
        private static string FirstLine(Exception ex)
        {
            var inner = ex;
            while (inner.InnerException != null)
                inner = inner.InnerException;
            var msg = inner.Message ?? string.Empty;
            var i = msg.IndexOf('\n');
            return (i > 0 ? msg.Substring(0, i) : msg).Trim();
        }

        // تصادم رقم المستند مع حفظٍ آخر، لا تصادم باركود.
        internal static bool IsNumberConflict(string errorText, string numberColumn) =>
            DocumentNumberRule.IsUniqueViolation(errorText) &&
            !DocumentNumberRule.IsBarcodeConflictError(errorText) &&
            errorText.Contains(numberColumn, StringComparison.OrdinalIgnoreCase);

        // فشل بعد الالتزام: المستند محفوظ، والفشل يُسجَّل فقط.
        private static void LogAfterCommit(string documentName, string number, string stage, Exception ex)
        {
            // Any failure in logging is swallowed, so the after-commit path never throws out of
            // here.
            try
            {
                AppLog.Error("StockMovement",
                    $"بعد التزام {documentName} {number} فشلت مرحلة «{stage}» (المستند محفوظ)", ex);
            }
            catch { /* التسجيل نفسه آخر خط دفاع */ }
        }

        /// <summary>
        /// Carries the zero-based index of the failing line out of ResolveAsync and ApplyStockAsync
        /// to the catch in SaveOnceAsync.
        /// </summary>
        private sealed class LineProblem : Exception
        {
            public int Index { get; }
            public LineProblem(int index, string message) : base(message)
            {
                Index = index;
            }
        }
    }
}
