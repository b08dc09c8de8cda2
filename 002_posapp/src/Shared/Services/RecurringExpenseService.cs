/*
 * Stores the shop's fixed monthly expenses and turns due months into linked cash expenses. The
 * screen's whole edited list is saved in one transaction; single saves and deletes reuse that same
 * path, and a post-commit check confirms the write. "Pay now" and the automatic poster both record
 * a month through ExpenseService, tagging the expense with the recurring id and period. Before and
 * after each attempt they look up the Expenses table, so a month is never counted twice and a lost
 * race is not reported as an error. All methods share one AppDbContext, which the save path clears
 * when it finishes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services;

/// <summary>خدمة المصروفات الثابتة: الحفظ والحذف في معاملة واحدة، والترحيل الشهريّ كمصروفٍ نقديٍّ
/// عبر ExpenseService دون تكرار الشهر نفسه.</summary>
public class RecurringExpenseService : IRecurringExpenseService
{
    /// <summary>
    /// One context serves every method here and is also handed to each ExpenseService created
    /// below, so their writes go through the same context.
    /// </summary>
    private readonly AppDbContext _context;

    public RecurringExpenseService(AppDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Rows are read without tracking, so the objects the screen edits are detached; SaveAllAsync
    /// copies their fields onto freshly loaded entities instead of attaching them.
    /// </summary>
    public Task<List<RecurringExpense>> GetAllAsync()
        => _context.RecurringExpenses
            .AsNoTracking()
            .Include(r => r.User)
            .OrderBy(r => r.UserId == null ? 0 : 1) // عامٌّ أوّلاً، ثم خاصُّ مدراء الفروع
            .ThenBy(r => r.Id)
            .ToListAsync();

    /// <summary>يحفظ حالة شاشة المصروفات الثابتة (إضافة/تحديث/حذف) في معاملة واحدة.</summary>
    public async Task<(bool Success, string Message)> SaveAllAsync(
        IReadOnlyList<RecurringExpense> items, IReadOnlyList<int> deletedIds)
    {
        // All items are validated before the transaction opens, and the first rejection aborts the
        // whole save with nothing written.
        foreach (var item in items)
        {
            var rejection = RecurringExpenseRule.Validate(item);
            if (rejection != null)
            {
                // TrimStart drops the leading separator when the name is empty, so a blank name
                // with reason "X" gives ": X" and then "X".
                return (false, $"{item.Name}: {rejection}".TrimStart(':', ' '));
            }
        }

        // One timestamp is used for every row in this save; the verification callback later
        // recognises this save's rows by it.
        var now = DateTime.Now;
        var added = new List<RecurringExpense>();
        var updatedIds = new List<int>();
        IDbContextTransaction? transaction = null;
        try
        {
            transaction = await _context.Database.BeginTransactionAsync();

            if (deletedIds.Count > 0)
            {
                // Ids that no longer exist simply match nothing, so deleting an already removed
                // row is not an error.
                var removed = await _context.RecurringExpenses
                    .Where(r => deletedIds.Contains(r.Id))
                    .ToListAsync();
                _context.RecurringExpenses.RemoveRange(removed);
            }

            foreach (var item in items)
            {
                item.Name = item.Name.Trim();
                if (item.Id > 0)
                {
                    var existing = await _context.RecurringExpenses
                        .FirstOrDefaultAsync(r => r.Id == item.Id);
                    // A row removed elsewhere since the screen loaded is skipped silently and left
                    // out of the verification list; SaveAsync checks for this case beforehand.
                    if (existing == null) continue;
                    // تغيّر يوم الاستحقاق أو ساعته أو إعادة التفعيل يعيد ضبط تاريخ البدء: الجدولة تتغيّر
                    if (existing.DayOfMonth != item.DayOfMonth || existing.PostHour != item.PostHour
                        || (!existing.IsActive && item.IsActive))
                    {
                        existing.CreatedAt = now;
                    }
                    existing.Name = item.Name;
                    existing.Amount = item.Amount;
                    existing.DayOfMonth = item.DayOfMonth;
                    existing.PostHour = item.PostHour;
                    existing.IsActive = item.IsActive;
                    existing.UserId = item.UserId;
                    existing.UpdatedAt = now;
                    updatedIds.Add(existing.Id);
                }
                else
                {
                    item.CreatedAt = now;
                    item.UpdatedAt = now;
                    item.LastPostedPeriod = null; // تُدار حصراً عند ترحيل المصروف الناتج
                    _context.RecurringExpenses.Add(item);
                    added.Add(item);
                }
            }

            // New rows receive their database Ids here, which is why the written list is built
            // only after this call.
            await _context.SaveChangesAsync();
            var written = added.Select(a => a.Id).Concat(updatedIds).ToList();

            // قبل الإقرار: المحذوف زال فعلاً، وكلّ سجلٍّ مكتوبٍ يحمل ختم هذا الحفظ
            await SaveCommit.CommitAsync(transaction, _context, async db =>
            {
                // The commit is accepted only if no deleted id still exists and every written row
                // carries this save's UpdatedAt stamp.
                if (deletedIds.Count > 0
                    && await db.RecurringExpenses.AsNoTracking().AnyAsync(r => deletedIds.Contains(r.Id)))
                {
                    return false;
                }
                if (written.Count == 0)
                {
                    return true;
                }
                var stamps = await db.RecurringExpenses
                    .AsNoTracking()
                    .Where(r => written.Contains(r.Id))
                    .Select(r => r.UpdatedAt)
                    .ToListAsync();
                // A missing row or a stamp more than 10 ms away from now (for example, another
                // device saving later) makes the check fail; the small tolerance lets a stamp the
                // database rounded slightly still match.
                return stamps.Count == written.Count
                    && stamps.All(s => Math.Abs((s - now).TotalMilliseconds) <= 10d);
            });
            return (true, "تم حفظ المصروفات الثابتة");
        }
        catch (CommitOutcomeUnknownException)
        {
            return (false, DocumentNumberRule.CommitUnknownMessage("المصروفات الثابتة", "المصروفات الثابتة", null));
        }
        catch (Exception ex)
        {
            // Rollback is best effort, and its own failure is swallowed so the original error is
            // the one reported.
            try
            {
                if (transaction != null)
                {
                    await transaction.RollbackAsync();
                }
            }
            catch
            {
            }
            // السجلات الجديدة لم تُحفظ، فتعود بلا معرّف
            foreach (var item in added)
            {
                item.Id = 0;
            }
            // Connection failures get a message that the fixed expenses remain as they were; any
            // other error text is shown after the save-failed prefix.
            var error = DocumentNumberRule.ErrorText(ex);
            return (false, DocumentNumberRule.IsConnectionError(error)
                ? DocumentNumberRule.ConnectionLostMessage("المصروفات الثابتة", "المصروفات الثابتة كما كانت", true)
                : "تعذّر الحفظ: " + error);
        }
        finally
        {
            // Clearing the tracker on every outcome keeps entities from a failed or finished save
            // from leaking into later queries on the shared context.
            _context.ChangeTracker.Clear();
            transaction?.Dispose();
        }
    }

    /// <summary>حفظ مصروف واحد.</summary>
    public async Task<(bool Success, string Message, int RecurringId)> SaveAsync(RecurringExpense item)
    {
        // This check is needed because SaveAllAsync skips a vanished id and still reports success.
        if (item.Id > 0
            && !await _context.RecurringExpenses.AsNoTracking().AnyAsync(r => r.Id == item.Id))
        {
            return (false, "هذا المصروف الثابت حُذف من جهازٍ آخر — أغلق النافذة وافتحها من جديد", 0);
        }
        var (success, message) = await SaveAllAsync(new[] { item }, Array.Empty<int>());
        if (!success)
        {
            return (false, message, 0);
        }
        // A new item gets a positive Id only after a successful SaveChanges, and the catch block
        // resets it to 0, so Id 0 here means the row was never stored.
        return item.Id > 0
            ? (true, message, item.Id)
            : (false, "تعذّر الحفظ: لم يُعرف رقم المصروف", 0);
    }

    /// <summary>حذف مصروف ثابت.</summary>
    public async Task<(bool Success, string Message)> DeleteAsync(int id)
    {
        // Deletion runs through the same transaction and post-commit verification as a full save,
        // with no items to write.
        var (success, message) = await SaveAllAsync(Array.Empty<RecurringExpense>(), new[] { id });
        return (success, success ? "حُذف المصروف الثابت" : message);
    }

    /// <summary>«ادفع الآن»: يُسجّل الشهر الجاري من درج المدير صراحةً.</summary>
    public async Task<(bool Success, string Message)> PayNowAsync(int id, string period, DateTime now)
    {
        // The period string must parse into a month; its year and month, together with the item's
        // DayOfMonth, build the due date used in the description.
        if (!RecurringExpenseRule.TryParsePeriod(period, out var month))
        {
            return (false, "شهرٌ غير صالح");
        }
        // The row is reread from the database rather than taken from the screen, so the amount
        // paid is the stored one.
        var item = await _context.RecurringExpenses.AsNoTracking().FirstOrDefaultAsync(r => r.Id == id);
        if (item == null)
        {
            return (false, "هذا المصروف الثابت حُذف — أغلق النافذة وافتحها من جديد");
        }
        var rejected = RecurringExpenseRule.Validate(item);
        if (rejected != null)
        {
            return (false, rejected);
        }
        var description = RecurringExpenseRule.Description(item.Name, RecurringExpenseRule.DueDate(month.Year, month.Month, item.DayOfMonth));

        // المترحِّل التلقائيّ قد يكون سبقنا بين فتح الشاشة وضغط «ادفع الآن»
        if (await AlreadyPostedAsync(id, period))
        {
            return (false, $"«{description}» مدفوعٌ من قبل — لم يُسجَّل مرّةً ثانية");
        }

        // The expense carries the recurring id and period, which is how AlreadyPostedAsync and the
        // automatic poster later recognise this month as paid.
        var addResult = await new ExpenseService(_context).AddExpenseAsync(
            item.Amount, description, now, "نقدي", 0m, 0m,
            null, id, period, null);
        if (!addResult.Success)
        {
            // سباقٌ مع المترحِّل التلقائيّ بين الفحص والكتابة: إن سُجّل الشهر فعلاً فالرسالة توضّح ذلك
            return await AlreadyPostedAsync(id, period)
                ? (false, $"«{description}» دُفع للتوّ من جهازٍ آخر — لم يُسجَّل مرّةً ثانية")
                : addResult;
        }
        // LastPostedPeriod is updated only after the expense is recorded.
        await StampLastPostedAsync(id, period, now);
        return (true, $"دُفع «{description}» — {NumberHelper.FormatCurrency(item.Amount, "د.ل")} نقداً من درج المدير");
    }

    /// <summary>يفحص المصروفات الثابتة المستحقة ويُسجّل كل مستحقٍّ لم يُرَحَّل بعد.</summary>
    public async Task<RecurringPostResult> PostDueAsync(DateTime now)
    {
        var result = new RecurringPostResult();
        // Only active rows with a positive amount are considered, processed in Id order.
        var due = await _context.RecurringExpenses.AsNoTracking()
            .Where(r => r.IsActive && r.Amount > 0)
            .OrderBy(r => r.Id)
            .ToListAsync();
        if (due.Count == 0)
        {
            return result;
        }

        // الأشهر المرحّلة لكل مصروف تُقرأ مرّةً واحدةً لا لكلّ شهرٍ مستحقّ
        var dueIds = due.Select(r => r.Id).ToList();
        // Only expenses linked to a recurring row and carrying a period are read; they are grouped
        // into one set of periods per recurring id.
        var posted = await _context.Expenses.AsNoTracking()
            .Where(e => e.RecurringExpenseId != null && dueIds.Contains(e.RecurringExpenseId.Value)
                        && e.RecurringPeriod != null)
            .Select(e => new { e.RecurringExpenseId, e.RecurringPeriod })
            .ToListAsync();
        var postedByDue = posted
            .GroupBy(p => p.RecurringExpenseId!.Value)
            .ToDictionary(g => g.Key, g => (ISet<string>)new HashSet<string>(g.Select(p => p.RecurringPeriod!)));

        var expenses = new ExpenseService(_context);
        foreach (var item in due)
        {
            // A row with no posted expenses gets an empty set, so DuePeriods sees every month as
            // unposted.
            var postedPeriods = postedByDue.TryGetValue(item.Id, out var set) ? set : new HashSet<string>();
            foreach (var dueDate in RecurringExpenseRule.DuePeriods(item, now, postedPeriods))
            {
                var period = RecurringExpenseRule.Period(dueDate);
                var description = RecurringExpenseRule.Description(item.Name, dueDate);
                // Each due month is posted separately, so one failure does not stop the remaining
                // months or rows.
                var addResult = await expenses.AddExpenseAsync(
                    item.Amount, description, now, "نقدي", 0m, 0m,
                    null, item.Id, period, null);
                if (!addResult.Success)
                {
                    // سباقٌ مع مترحِّلٍ آخر أو «ادفع الآن»: الشهر المسجَّل فعلاً ليس خطأً
                    if (!await AlreadyPostedAsync(item.Id, period))
                    {
                        result.Errors.Add($"{description}: {addResult.Message}");
                    }
                    continue;
                }
                result.Posted.Add(description);
                // When several months are posted in one pass, the last one stamped is the last
                // month DuePeriods yielded.
                await StampLastPostedAsync(item.Id, period, now);
            }
        }
        return result;
    }

    /// <summary>
    /// ExecuteUpdateAsync writes directly to the database without the change tracker, so no
    /// SaveChanges is needed and tracked state is left untouched.
    /// </summary>
    private async Task StampLastPostedAsync(int id, string period, DateTime now)
    {
        await _context.RecurringExpenses.Where(r => r.Id == id).ExecuteUpdateAsync(s => s
            .SetProperty(r => r.LastPostedPeriod, period));   // the table keeps no posting time, only the month
    }

    /// <summary>
    /// Whether a month is paid is decided by the Expenses table, not by LastPostedPeriod, so a
    /// stamp that failed after a successful posting still cannot cause a repeat.
    /// </summary>
    private Task<bool> AlreadyPostedAsync(int recurringExpenseId, string period)
        => _context.Expenses.AsNoTracking().AnyAsync(e =>
            e.RecurringExpenseId == recurringExpenseId && e.RecurringPeriod == period);
}
