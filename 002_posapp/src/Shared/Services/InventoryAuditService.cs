/*
 * Manages inventory-count sessions and their counted lines through one Entity Framework context:
 * it lists, creates and deletes audits, lists counted items, and saves counts one at a time.
 * Desktop saves enter through SaveCountAsync, which builds a CountWrite, passes it through
 * SaveOneCountAsync under StocktakeWriteGate, and maps the returned outcome kind into an
 * AuditCountSaveResult for the screen. Helpers decide whether a stored count belongs to the
 * current desktop user, keep a copy of a count before it is replaced, turn exception text into
 * user messages, and decide which errors are worth retrying. Each applied quantity change is
 * reported through WhatsAppService, and failures there are swallowed. Reads use AsNoTracking, and
 * writes clear the change tracker so the shared context holds no stale entities between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.Diagnostics;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// خدمة الجرد: رؤوس الجرد، حفظ العدّات من الدسكتوب، وتبليغ تغيّر الكميات.
    /// </summary>
    public partial class InventoryAuditService : IInventoryAuditService
    {
        /// <summary>
        /// Shared by every method here, so each write clears its change tracker afterwards and
        /// later queries never work on entities tracked by an earlier call.
        /// </summary>
        private readonly AppDbContext _context;

        /// <summary>
        /// These hooks are static and stay null unless assigned, so one value is shared by every
        /// instance of the service.
        /// </summary>
        internal static Func<AppDbContext, int, Task> TestHookBeforeQuantityWrite;
        internal static Func<AppDbContext, int, Task> TestHookBeforeCountRewrite;
        /// <summary>خطّاف اختبار: (productId, قديم, جديد) — أثر كل تنبيه تغيّر واتساب.</summary>
        internal static Action<int, double, double> TestHookQuantityNotified;

        /// <summary>
        /// Stamped on audits and counts made here; IsSameCounter compares it case-insensitively, so
        /// any other source tag is treated as another device.
        /// </summary>
        private const string SourceDesktop = "Desktop";

        public const string SourcePhone = "Phone";

        public const string LegacyAutoMethod = "تلقائي عند فتح الجرد — رصيدٌ لم يتحرّك منذ العدّ";

        public InventoryAuditService(AppDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Sorts newest first, with ties on AuditDate broken by the higher Id so the order stays
        /// stable. Any failure yields an empty list, so callers cannot tell an error from having no
        /// audits.
        /// </summary>
        public async Task<List<InventoryAudit>> GetAllAuditsAsync()
        {
            try
            {
                return await _context.InventoryAudits
                    .AsNoTracking()
                    .OrderByDescending(a => a.AuditDate)
                    .ThenByDescending(a => a.Id)
                    .ToListAsync();
            }
            catch (Exception)
            {
                return new List<InventoryAudit>();
            }
        }

        public async Task<(bool success, string message)> AddAuditAsync(string auditName, DateTime auditDate)
        {
            try
            {
                // Whitespace-only names are rejected before trimming, so an empty trimmed name can
                // never be stored.
                if (string.IsNullOrWhiteSpace(auditName))
                    return (false, "يجب إدخال اسم الجرد");

                var name = auditName.Trim();
                // The length is checked after trimming, so 200 characters wrapped in spaces still
                // pass.
                if (name.Length > 200)
                    return (false, "اسم الجرد طويل جداً (الحد الأقصى 200 حرف)");

                // The check looks for the trimmed name, so entering " Name " after "Name" is
                // caught as a duplicate.
                if (await _context.InventoryAudits.AsNoTracking().AnyAsync(a => a.AuditName == name))
                    return (false, "يوجد جرد بنفس الاسم مسبقاً");

                // A new audit starts with the open status and is stamped with the current desktop
                // user; CreatedById stays null when no user is signed in.
                var audit = new InventoryAudit
                {
                    AuditName = name,
                    AuditDate = auditDate,
                    CreatedAt = DateTime.Now,
                    UpdatedAt = DateTime.Now,
                    Status = "مفتوح",
                    CreatedByName = CurrentCounterName(),
                    CreatedById = App.CurrentUser?.Id,
                    CreatedBySource = SourceDesktop
                };

                _context.InventoryAudits.Add(audit);
                await _context.SaveChangesAsync();
                // SaveChanges has already filled audit.Id, so the log below can still read it
                // after the entity is detached.
                _context.ChangeTracker.Clear();

                AuditService.Log("AuditStart", "InventoryAudit", audit.Id, name);

                // Raised only after the commit, so listeners that reload will see the new audit.
                Shared.Events.InventoryAuditEvents.RaiseAuditsChanged();

                return (true, "تم إضافة الجرد بنجاح");
            }
            catch (Exception ex)
            {
                // Wrapped on its own so a failure while clearing cannot hide the original error
                // message.
                try { _context.ChangeTracker.Clear(); } catch { }
                return (false, "خطأ: " + ex.Message);
            }
        }

        public async Task<(bool success, string message)> DeleteAuditAsync(int auditId)
        {
            try
            {
                // ExecuteDeleteAsync sends one DELETE straight to the database and bypasses the
                // change tracker; a count of zero means no audit had that id.
                var deleted = await _context.InventoryAudits.Where(a => a.Id == auditId).ExecuteDeleteAsync();
                if (deleted == 0)
                    return (false, "الجرد غير موجود");

                // Each cleanup runs in its own try, so a failure here does not turn the already
                // committed audit delete into an error result.
                try { await _context.StocktakeDevices.Where(d => d.InventoryAuditId == auditId).ExecuteDeleteAsync(); } catch { }
                try { await _context.StocktakeReplacedCounts.Where(r => r.InventoryAuditId == auditId).ExecuteDeleteAsync(); } catch { }

                AuditService.Log("AuditDelete", "InventoryAudit", auditId);

                Shared.Events.InventoryAuditEvents.RaiseAuditsChanged();

                return (true, "تم حذف الجرد بنجاح");
            }
            catch (Exception ex)
            {
                return (false, "خطأ: " + ex.Message);
            }
        }

        public async Task<List<InventoryAuditItem>> GetAuditedItemsAsync(int auditId)
        {
            try
            {
                // Lines come back in insertion order by Id, and any failure reaches the caller.
                return await _context.InventoryAuditItems
                    .AsNoTracking()
                    .Where(item => item.InventoryAuditId == auditId)
                    .OrderBy(item => item.Id)
                    .ToListAsync();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Projects straight into ApplySource records, so only these columns are read and no
        /// entities are tracked.
        /// </summary>
        private static IQueryable<ApplySource> ReadSources(IQueryable<InventoryAuditItem> q) =>
            q.AsNoTracking()
             .Select(i => new ApplySource(i.Id, i.InventoryAuditId, i.ProductId, i.ProductName,
                                          i.ActualQuantity, i.CurrentQuantity, i.StockAtCount));

        /// <summary>الأصناف المطلوبة التي لها أكثر من عدّة في الجرد نفسه.</summary>
        private async Task<HashSet<int>> DoubleCountedAsync(int auditId, ICollection<int> productIds)
        {
            // Grouping and counting run in the database and find every product that has more than
            // one line in this audit.
            var doubled = await _context.InventoryAuditItems
                .AsNoTracking()
                .Where(i => i.InventoryAuditId == auditId)
                .GroupBy(i => i.ProductId)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToListAsync();
            // Filtered in memory to the requested ids; for example, if products 3 and 7 are
            // counted twice and productIds is {7, 9}, the result is {7}.
            return doubled.Where(productIds.Contains).ToHashSet();
        }

        private static void NotifyApplied(IEnumerable<(ApplySource Source, double Old)> lines, string employee)
        {
            // The new quantity comes from StocktakeRules.AfterApply using the old quantity and the
            // line's Delta, and is reported per line.
            foreach (var (source, old) in lines)
                NotifyQuantityChange(source.ProductId, source.ProductName, old,
                    StocktakeRules.AfterApply(old, source.Delta), employee);
        }

        private static void NotifyQuantityChange(int productId, string productName, double old, double after, string employee)
        {
            // Differences of 0.001 or less count as no change; going from 5 to 5.0004 sends
            // nothing, while going from 5 to 5.01 sends a message.
            if (Math.Abs(after - old) <= 0.001)
                return;
            try
            {
                // The hook fires before the send, so it records every change that passed the
                // threshold even if the send then throws.
                TestHookQuantityNotified?.Invoke(productId, old, after);
                var name = string.IsNullOrWhiteSpace(productName) ? "—" : productName;
                // Two throwaway Product objects carry the before and after quantity with a
                // placeholder barcode. The empty catch ensures a notification failure never
                // reaches a caller whose quantities are already saved.
                WhatsAppService.Instance.NotifyProductEdit(
                    new Product { Id = productId, Name = name, Barcode = "—", Quantity = old },
                    new Product { Id = productId, Name = name, Barcode = "—", Quantity = after },
                    employee, null);
            }
            catch { }
        }

        private static string DescribeApplyFailure(Exception ex, string what)
        {
            // Both messages state that no quantity changed; connection errors get a hint to check
            // the server, and other errors show the raw exception message.
            if (DocumentNumberRule.IsConnectionError(DocumentNumberRule.ErrorText(ex)))
                return "تعذّر الوصول إلى قاعدة البيانات — لم تُطبَّق " + what + " ولم تتغيّر أي كمية.\nتحقّق من الاتصال بالخادم ثم أعد المحاولة.";
            return "خطأ في " + what + " — لم تتغيّر أي كمية: " + ex.Message;
        }

        private static void LogApplyAfterCommit(string stage, Exception ex)
        {
            // Runs after the commit, so even a logging failure is swallowed rather than thrown.
            try { AppLog.Error("Stocktake", "بعد التزام " + stage + " فشل الإبلاغ (المطابقة محفوظة)", ex); } catch { }
        }

        /// <summary>
        /// Forwards to the three-argument overload with null for both extra arguments.
        /// </summary>
        public Task<(bool success, string message)> DeleteAuditItemAsync(int auditItemId) =>
            DeleteAuditItemAsync(auditItemId, null, null);

        /// <summary>
        /// الحفظ الموحّد إدخالاً وإضافةً (AddQuantity)، مشتركاً مع الهاتف.
        /// </summary>
        public async Task<AuditCountSaveResult> SaveCountAsync(
            int auditId, int productId, double actualQuantity, string uuid,
            bool replace = false, double? seenQuantity = null, string seenName = null,
            bool addToExisting = false)
        {
            // NaN and infinity are tested on their own because `actualQuantity < 0` is false for
            // NaN and does not catch positive infinity.
            if (double.IsNaN(actualQuantity) || double.IsInfinity(actualQuantity) || actualQuantity < 0)
                return new AuditCountSaveResult { Message = "الكمية المعدودة غير صالحة (لا تكون سالبة)" };

            var counterName = CurrentCounterName();
            // A blank uuid is replaced by StocktakeRules.NewLineUuid. The two flags are computed
            // from replace, addToExisting and seenQuantity; for example, replace without
            // seenQuantity gives (true, false), while addToExisting gives (true, true). The label
            // text records the desktop and whether the save added or replaced.
            var w = new CountWrite(
                auditId,
                productId,
                actualQuantity,
                string.IsNullOrWhiteSpace(uuid) ? StocktakeRules.NewLineUuid() : uuid,
                counterName,
                App.CurrentUser?.Id,
                SourceDesktop,
                replace || addToExisting,
                addToExisting || (replace && seenQuantity.HasValue),
                seenQuantity,
                seenName,
                false,
                addToExisting ? "الكمبيوتر — إضافة" : replace ? "الكمبيوتر — استبدال" : "الكمبيوتر",
                counterName,
                null,
                addToExisting);

            var outcome = await SaveOneCountAsync(w);
            switch (outcome.Kind)
            {
                case CountKind.Saved:
                    // WasExisting is true only when the outcome carries a Replaced record, meaning
                    // an earlier count was overwritten.
                    return new AuditCountSaveResult
                    {
                        Success = true,
                        WasExisting = outcome.Replaced != null,
                        StoredQuantity = outcome.Stored,
                        NewStock = outcome.NewStock,
                        Message = outcome.Message,
                    };
                case CountKind.AlreadySaved:
                    // Reported as success without a second write, and the message shows the
                    // quantity currently stored.
                    return new AuditCountSaveResult
                    {
                        Success = true,
                        AlreadySaved = true,
                        WasExisting = true,
                        StoredQuantity = outcome.Stored,
                        Message = "كان محفوظاً من قبل فلم يُكتب ثانيةً " +
                                  "(المسجَّل الآن " + StocktakeRules.Qty(outcome.Stored) + ")",
                    };
                case CountKind.NeedsConfirm:
                case CountKind.Stale:
                    // Both kinds leave Success false and return the existing count as both
                    // StoredQuantity and OtherQuantity. A Stale result asks the user to insert
                    // again so the question reflects the present count, while NeedsConfirm names
                    // the counter and the time.
                    var message = outcome.Kind == CountKind.Stale
                        ? outcome.Message + " — أعد «إدراج» ليُسأل بالحاضر"
                        : DescribeCounter(outcome.Existing) +
                          " — يحلّ الجديد محلّه بموافقتك على السؤال";
                    return new AuditCountSaveResult
                    {
                        WasExisting = true,
                        NeedsConfirm = outcome.Kind == CountKind.NeedsConfirm,
                        Stale = outcome.Kind == CountKind.Stale,
                        StoredQuantity = outcome.Existing.ActualQuantity,
                        OtherQuantity = outcome.Existing.ActualQuantity,
                        CountedByName = outcome.Existing.CountedByName,
                        Message = message
                    };
                default:
                    // Every other kind, including Retry from a gate timeout, fails with the
                    // outcome's message and its ConnectionLost flag.
                    return new AuditCountSaveResult { Message = outcome.Message, ConnectionLost = outcome.ConnectionLost };
            }
        }

        /// <summary>غلاف توافقي للحفظ مع الإضافة.</summary>
        public async Task<(bool success, string message, bool wasExisting)> SaveAuditItemWithAddQuantityAsync(InventoryAuditItem item)
        {
            // Uses the defaults: no replace, no add and no seen quantity, and keeps the item's own
            // Uuid.
            var r = await SaveCountAsync(item.InventoryAuditId, item.ProductId, item.ActualQuantity, item.Uuid);
            return (r.Success, r.Message, r.WasExisting);
        }

        /// <summary>غلاف توافقي للحفظ المباشر بدون إضافة (استبدال).</summary>
        public async Task<(bool success, string message)> SaveAuditItemAsync(InventoryAuditItem item)
        {
            // A null uuid means a fresh one is generated; replace without a seen quantity yields
            // the flag pair (true, false).
            var r = await SaveCountAsync(item.InventoryAuditId, item.ProductId, item.ActualQuantity, null, true);
            return (r.Success, r.Message);
        }

        private static bool IsConnectionLoss(Exception ex) =>
            DocumentNumberRule.IsConnectionError(DocumentNumberRule.ErrorText(ex));

        private static string DescribeSaveFailure(Exception ex, string what)
        {
            // The checks run in a fixed order (connection, full disk, unique violation, CHECK
            // constraint) and the first match decides the message.
            var full = DocumentNumberRule.ErrorText(ex);
            if (DocumentNumberRule.IsConnectionError(full))
                return "تعذّر الوصول إلى قاعدة البيانات — لم يُحفظ " + what + ". تحقّق من الاتصال ثم أعد الحفظ.";
            if (DocumentNumberRule.IsDiskFull(full))
                return "قرص الكمبيوتر ممتلئ — لم يُحفظ " + what + ". أفرغ مساحةً على الكمبيوتر ثم أعد الحفظ.";
            if (DocumentNumberRule.IsUniqueViolation(full))
                return "عُدّ هذا الصنف للتوّ من جهازٍ آخر — لم يُحفظ شيء؛ أعد الحفظ فيُسأل عن العدّة الموجودة";
            if (full.Contains("CHECK constraint", StringComparison.OrdinalIgnoreCase))
                return "رفضت قاعدة البيانات رقماً في " + what + " (قيد تحقّق) — لم يُحفظ شيء.";
            // The fallback shows the innermost exception, since outer wrappers such as
            // DbUpdateException carry only a generic message.
            var root = ex; while (root.InnerException != null) root = root.InnerException;
            return "تعذّر حفظ " + what + " — لم يُحفظ شيء. التفاصيل للدعم: " + root.Message;
        }

        /// <summary>من يعدّ الآن على الدسكتوب.</summary>
        internal static string CurrentCounterName() => App.CurrentUser?.Username ?? "المدير الافتراضي";

        private static void StampCounter(InventoryAuditItem item)
        {
            // CountedById is null when no user is signed in, and CountedAt uses local time.
            item.CountedByName = CurrentCounterName();
            item.CountedById = App.CurrentUser?.Id;
            item.CountedBySource = SourceDesktop;
            item.CountedAt = DateTime.Now;
        }

        private static bool IsSameCounter(InventoryAuditItem existing) =>
            IsSameCounter(existing.CountedBySource, existing.CountedById, existing.CountedByName);

        /// <summary>
        /// هل العدّة من صاحب الدسكتوب نفسه؟ العدّة غير الموسومة (NULL/فارغ) تُحسب له؛ المعرّف يُقدَّم على الاسم
        /// حين يتوفّر الطرفان. موسومة من غير الدسكتوب، أو بمعرّفٍ مختلف، أو بلا معرّفٍ وباسمٍ مختلف = موظفٌ آخر.
        /// </summary>
        private static bool IsSameCounter(string source, int? countedById, string countedByName)
        {
            if (string.IsNullOrWhiteSpace(source)) return true;
            if (!string.Equals(source, SourceDesktop, StringComparison.OrdinalIgnoreCase)) return false;
            var me = App.CurrentUser?.Id;
            // An id on both sides decides the match, so id 4 against current id 5 counts as
            // another person even when the names are equal. Without both ids, names must match
            // exactly, and a difference in letter case alone means another counter.
            if (countedById.HasValue && me.HasValue) return countedById.Value == me.Value;
            return string.Equals(countedByName, CurrentCounterName(), StringComparison.Ordinal);
        }

        private static string DescribeCounter(InventoryAuditItem existing)
        {
            // A blank name becomes a generic label, the time appears only when CountedAt is set,
            // and the quantity uses up to three decimals, so 2.5 prints 2.5 and 3 prints 3.
            var who = string.IsNullOrWhiteSpace(existing.CountedByName) ? "موظف آخر" : existing.CountedByName;
            var when = existing.CountedAt.HasValue ? $" الساعة {existing.CountedAt:HH:mm}" : "";
            return $"عدّه {who}{when} = {existing.ActualQuantity:0.###}";
        }

        /// <summary>بوّابة واحدة لكل حفظ عدّة: حفظٌ واحد في كل مرّة، ومن لم يدخل خلال المهلة يُعاد لاحقاً.</summary>
        private async Task<CountOutcome> SaveOneCountAsync(CountWrite w)
        {
            // Waits at most GateWait; on timeout it returns Retry without touching the database.
            if (!await StocktakeWriteGate.WaitAsync(GateWait))
                return new CountOutcome { Kind = CountKind.Retry, Message = "الخادم مشغول — ستُعاد المحاولة تلقائياً" };
            try
            {
                return await SaveOneCountCoreAsync(w);
            }
            finally
            {
                // Reached only after a successful wait, so every Release matches a WaitAsync even
                // when the core save throws.
                StocktakeWriteGate.Release();
            }
        }

        internal static bool IsTransientForRetry(string errorText)
        {
            // Null or empty text is never retryable.
            if (string.IsNullOrEmpty(errorText))
                return false;
            if (DocumentNumberRule.IsConnectionError(errorText) || DocumentNumberRule.IsDiskFull(errorText))
                return true;
            // Matching ignores case, so "Deadlock" or "sqlite_busy" inside a longer message also
            // counts as transient.
            return errorText.Contains("deadlock", StringComparison.OrdinalIgnoreCase)
                || errorText.Contains("Timeout Expired", StringComparison.OrdinalIgnoreCase)
                || errorText.Contains("SQLITE_BUSY", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only when a seen quantity was given, the stored quantity lies within 0.0001 of it,
        /// and the display names agree. A null name and "—" both normalize to the default label, so
        /// they compare equal.
        /// </summary>
        private static bool SeenStillThere(InventoryAuditItem existing, double? seenQuantity, string seenName) =>
            seenQuantity.HasValue
            && Math.Abs(existing.ActualQuantity - seenQuantity.Value) < 0.0001
            && string.Equals(CounterDisplayName(existing.CountedByName), CounterDisplayName(seenName), StringComparison.Ordinal);

        private async Task<StocktakeReplacedCount> KeepReplacedCountAsync(InventoryAuditItem old, string replacedBy, DateTime now)
        {
            // Copies the old count's fields and who counted it, passing the text fields through
            // Trim with limits of 100 and 20.
            var row = new StocktakeReplacedCount
            {
                InventoryAuditId = old.InventoryAuditId,
                InventoryAuditItemId = old.Id,
                ProductId = old.ProductId,
                ActualQuantity = old.ActualQuantity,
                CountedByName = Trim(old.CountedByName, 100),
                CountedById = old.CountedById,
                CountedBySource = Trim(old.CountedBySource, 20),
                CountedAt = old.CountedAt,
                ReplacedAt = now,
                ReplacedByName = Trim(replacedBy, 100)
            };
            _context.StocktakeReplacedCounts.Add(row);
            // Committed at once and then detached; the returned row carries the Id the database
            // assigned.
            await _context.SaveChangesAsync();
            _context.ChangeTracker.Clear();
            return row;
        }

        internal static string CounterDisplayName(string countedByName)
        {
            // Surrounding spaces are dropped, and a blank name or a lone dash falls back to the
            // default desktop label.
            if (!string.IsNullOrWhiteSpace(countedByName) && countedByName.Trim() != "—")
                return countedByName.Trim();
            return "الدسكتوب";
        }

        /// <summary>
        /// Reads the current stock without tracking; FirstAsync throws when the product does not
        /// exist instead of returning zero.
        /// </summary>
        private Task<double> ReadStockAsync(int productId) =>
            _context.Products
                .AsNoTracking()
                .Where(p => p.Id == productId)
                .Select(p => p.Quantity)
                .FirstAsync();
    }
}
