/*
 * Keeps a ledger of drawer adjustments using static helpers over an EF Core context. ImpactAsync
 * finds the closed shift a document's date falls in. Add turns that impact into a DrawerAdjustment
 * row, and the query helpers read rows back by session, landing, owner and an (after, upTo] time
 * window. Every user id passes through Owner, so null and non-positive ids all mean the null-owner
 * drawer in both writes and reads. Failed shift or last-close reads are logged and then treated as
 * an open shift or the given clock. Add and AddShiftMove only stage rows, so the caller must save
 * the context.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Services.Diagnostics;
using pos_app.Shared.Services.DocumentChanges;

namespace pos_app.Shared.Services.Drawer;

/// <summary>
/// دفتر الدرج: يسجّل لكل مستندٍ يمسّ الدرج صفّاً يفسّر «لماذا/ومن» تغيّر النقد،
/// ويربطه بالوردية المغلقة التي يقع تاريخ المستند في نطاقها إن وُجدت.
/// قراءة الوردية لا يجوز أن تُوقِف الدفتر: فشلها يُسجَّل ويُعامَل المستند مستندَ ورديةٍ مفتوحة.
/// </summary>
public static class DrawerLedger
{
    /// <summary>فسحة الختم بعد آخر إغلاقٍ للدرج، بالميلي ثانية.</summary>
    internal const double AfterCloseStepMs = 1;

    /// <summary>مصدر الساعة لاختبار سلوك الختم الزمني من استدعائه الحقيقي.</summary>
    internal static Func<DateTime>? NowForTest { get; set; }
    /// <summary>
    /// When NowForTest is set it replaces DateTime.Now for every stamp taken when the caller passes
    /// no explicit time.
    /// </summary>
    private static DateTime Now => NowForTest?.Invoke() ?? DateTime.Now;

    /// <summary>صاحب الدرج: معرّفٌ موجب، وإلّا فدرج المدير (<c>null</c>).</summary>
    public static int? Owner(int? userId) => userId is > 0 ? userId : null;

    /// <summary>
    /// أقرب ورديةٍ<b> مغلقة</b> لصاحب الدرج ينتهي نطاقها عند تاريخ المستند أو بعده،
    /// و<c>null</c> لمستند ورديةٍ مفتوحة.
    /// </summary>
    public static async Task<ClosedShiftRef?> FindClosedShiftAsync(AppDbContext context, int? ownerUserId, DateTime documentDate)
    {
        // Ids of 0 or -3 become null, so those documents are matched against sessions whose UserId
        // is null.
        var owner = Owner(ownerUserId);
        // The comparison is >=, so a shift ending exactly at the document date still claims that
        // document.
        var query = context.CashRegisterSessions.AsNoTracking()
            .Where(s => s.PeriodEnd >= documentDate);
        query = owner != null
            ? query.Where(s => s.UserId == owner.Value)
            : query.Where(s => s.UserId == null);
        // The earliest-ending shift that reaches the date wins: with shifts ending at 10:00 and
        // 18:00 and a document at 12:00, the 18:00 shift is returned.
        var row = await query
            .OrderBy(s => s.PeriodEnd)
            .Select(s => new { s.Id, s.PeriodEnd })
            .FirstOrDefaultAsync();
        // A null result means no session for this owner ends at or after the date, so the document
        // counts as open-shift.
        return row is null ? null : new ClosedShiftRef(row.Id, row.PeriodEnd);
    }

    /// <summary>قراءة مصنّفة بلا قفل انفراديّ: فشلها يُسجَّل ولا يُوقِف الدفتر.</summary>
    public static async Task<ClosedShiftRef?> TryFindClosedShiftAsync(
        AppDbContext context, int? ownerUserId, DateTime documentDate)
    {
        try { return await FindClosedShiftAsync(context, ownerUserId, documentDate); }
        catch (Exception ex)
        {
            // If logging itself throws, that error is swallowed so the null result is still
            // returned.
            try { AppLog.Warn("Drawer", "تعذّرت قراءة وردية المستند — يُعامَل مستندَ ورديةٍ مفتوحة", ex); }
            catch { /* التسجيل لا يحمل الخطأ */ }
            return null;
        }
    }

    public static async Task<DrawerImpact> ImpactAsync(
        AppDbContext context, decimal delta, int? ownerUserId, DateTime documentDate)
    {
        var owner = Owner(ownerUserId);
        // A zero delta returns an impact with no closed shift and never queries the database.
        if (delta == 0) return new DrawerImpact(0, owner, documentDate, null);
        // القراءة الفاشلة تُجاز لئلّا يعلق التعديل والحذف على خطأ قراءة:
        // يُعامَل المستند حينها مستندَ ورديةٍ مفتوحة.
        ClosedShiftRef? closed = null;
        // Owner is idempotent, so passing the already normalised owner gives the same lookup as
        // the raw id.
        try { closed = await FindClosedShiftAsync(context, owner, documentDate); }
        catch (Exception ex)
        {
            try { AppLog.Warn("Drawer", "تعذّرت قراءة وردية المستند — يُعامَل مستندَ ورديةٍ مفتوحة", ex); }
            catch { /* التسجيل لا يحمل الخطأ */ }
        }
        return new DrawerImpact(delta, owner, documentDate, closed);
    }

    /// <summary>
    /// يضيف صفّ الدفتر إلى السياق ولا يحفظه. لا صفّ لأثرٍ لا يمسّ الدرج.
    /// </summary>
    public static DrawerAdjustment? Add(AppDbContext context, DrawerImpact impact, DrawerChoice? choice,
        string changeKind, DrawerDocument document, string summary, DateTime? at = default)
    {
        // When the impact does not touch the drawer, nothing is staged and null is returned, which
        // AddShiftMove counts as no change.
        if (!impact.TouchesDrawer) return null;
        // DrawerRules.Resolve picks both the landing and the drawer the row is charged to, which
        // can differ from the document's own owner.
        var (landing, drawer) = DrawerRules.Resolve(impact, choice);
        var user = App.CurrentUser;
        // CorrectionOnly rows keep the given or current time. Other rows go through InOpenShift:
        // with the last close at 18:00:00.000 and at = 17:59, CreatedAt becomes 18:00:00.001.
        // DocumentNumber falls back to an empty string because Cut returns null for blank text.
        var adjustment = new DrawerAdjustment
        {
            // النقد القائم يُختم بعد آخر إغلاقٍ لدرج صاحبه إن وقعت ساعته عنده أو قبله؛
            // التسوية لا تمسّ الرصيد فلا تحتاج ختماً.
            CreatedAt = landing == DrawerLanding.CorrectionOnly
                ? at ?? Now : InOpenShift(context, Owner(drawer), at ?? Now),
            UserId = Owner(drawer),
            Landing = landing,
            Amount = impact.Delta,
            ChangeKind = changeKind,
            DocumentType = document.Type,
            DocumentId = document.Id,
            DocumentNumber = Cut(document.Number, 50) ?? string.Empty,
            DocumentDate = impact.DocumentDate,
            DocumentUserId = impact.OwnerUserId,
            SessionId = impact.ClosedShift?.SessionId,
            PartyName = Cut(document.PartyName, 200),
            Summary = Cut(summary, 400),
            PerformedByUserId = user?.Id,
            PerformedByName = string.IsNullOrWhiteSpace(user?.Username) ? "مدير النظام" : Cut(user.Username, 100),
        };
        // The row is only tracked here and reaches the database when the caller saves.
        context.DrawerAdjustments.Add(adjustment);
        return adjustment;
    }

    /// <summary>
    /// مجموع النقد القائم الذي صنعته صفوف المستند في الوردية المغلقة، بمعرّفه أو برقمه.
    /// </summary>
    public static async Task<decimal> PinnedCashAsync(
        AppDbContext context, DrawerDocument document, ClosedShiftRef? shift, bool byNumber = false)
    {
        // No closed shift means no pinned cash, and no query runs.
        if (shift is null) return 0;
        int session = shift.SessionId;
        int id = document.Id;
        var type = document.Type;
        var number = document.Number;
        // Only CashNow rows of the same document type in that session are summed.
        var query = context.DrawerAdjustments.AsNoTracking()
            .Where(a => a.SessionId == session && a.Landing == DrawerLanding.CashNow && a.DocumentType == type);
        // DocumentNumber is stored trimmed and cut to 50 characters by Add, so a lookup by number
        // must use that stored form to match.
        query = byNumber ? query.Where(a => a.DocumentNumber == number) : query.Where(a => a.DocumentId == id);
        // Amounts are summed in memory after loading, and no matching rows give 0.
        return (await query.Select(a => a.Amount).ToListAsync()).Sum();
    }

    /// <summary>
    /// نقل المستند بين درجين: يسجّل أثري الخروج والدخول، ثم أثري الدرج المثبَّت نقداً قائماً.
    /// </summary>
    public static bool AddShiftMove(AppDbContext context, ShiftMove move, DrawerDocument document, string summary, DateTime at)
    {
        var changed = false;
        // Out and In pass a null choice, so Resolve decides their landing.
        foreach (var impact in new[] { move.Out, move.In })
        {
            if (impact is not null)
                changed |= Add(context, impact, null, "Edit", document, summary, at) is not null;
        }
        // Pinned impacts force a CashNow landing charged to the impact's own owner.
        foreach (var impact in new[] { move.PinnedOut, move.PinnedIn })
        {
            if (impact is not null)
                changed |= Add(context, impact, new DrawerChoice(DrawerLanding.CashNow, impact.OwnerUserId),
                    "Edit", document, summary, at) is not null;
        }
        // True if at least one of the up to four rows was staged.
        return changed;
    }

    /// <summary>
    /// ساعة الصفّ: إن لم تتجاوز آخر إغلاقٍ لدرج صاحبه خُتم بعده بفسحة <see cref="AfterCloseStepMs"/>؛
    /// وإن تعذّرت القراءة خُتم بالساعة المعطاة.
    /// </summary>
    private static DateTime InOpenShift(AppDbContext context, int? drawer, DateTime stamp)
    {
        try
        {
            var sessions = context.CashRegisterSessions.AsNoTracking();
            // Max runs over a nullable projection, so an owner with no sessions yields null
            // instead of throwing.
            var lastClose = (drawer != null
                    ? sessions.Where(s => s.UserId == drawer.Value)
                    : sessions.Where(s => s.UserId == null))
                .Max(s => (DateTime?)s.PeriodEnd);
            // A stamp equal to the last close is moved as well: 18:00 becomes 18:00:00.001. Later
            // stamps are kept unchanged.
            return lastClose != null && stamp <= lastClose.Value
                ? lastClose.Value.AddMilliseconds(AfterCloseStepMs)
                : stamp;
        }
        catch (Exception ex)
        {
            try { AppLog.Warn("Drawer", "تعذّرت قراءة آخر إغلاقٍ للدرج — صفّ السجلّ يُختم بساعة الجهاز", ex); }
            catch { /* التسجيل لا يحمل الخطأ */ }
            // If the read fails, the row keeps the given stamp even if that stamp lies inside a
            // closed shift.
            return stamp;
        }
    }

    /// <summary>اسم صاحب الدرج: المدير بلا مالك، وإلّا اسم المستخدم أو رقمه.</summary>
    public static async Task<string> OwnerNameAsync(AppDbContext context, int? userId)
    {
        var owner = Owner(userId);
        // The null-owner drawer gets the fixed administrator label without a database read.
        if (owner == null) return "مدير النظام";
        var name = await context.Users.AsNoTracking()
            .Where(u => u.Id == owner.Value).Select(u => u.Username).FirstOrDefaultAsync();
        // A missing user or a blank username falls back to a label built from the id, for example
        // 7.
        return string.IsNullOrWhiteSpace(name) ? $"موظف {owner.Value}" : name;
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null, and other text is trimmed before it is measured:
    /// "  AB  " with max 1 gives "A".
    /// </summary>
    private static string? Cut(string? text, int max)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim();
        // The slice counts UTF-16 code units.
        return text.Length <= max ? text : text[..max];
    }

    /// <summary>
    /// صفوف النقد القائم لصاحب الدرج في النطاق <c>(after, upTo]</c>.
    /// </summary>
    public static IQueryable<DrawerAdjustment> CashNowIn(AppDbContext context, DateTime? after, DateTime? upTo, int? userId)
    {
        var query = Window(context.DrawerAdjustments.AsNoTracking()
            .Where(a => a.Landing == DrawerLanding.CashNow), after, upTo, userId);
        return query;
    }

    /// <summary>
    /// أثرُ العمليات على الدرج — ما يفسّر فرق الإغلاق — بلا صفوف التسوية وحدها، الأحدث أولاً.
    /// <paramref name="take"/> للعرض فقط. نطاق <c>(after, upTo]</c>.
    /// </summary>
    public static Task<List<DrawerAdjustment>> ShiftChangesAsync(
        AppDbContext context, DateTime? after, DateTime? upTo, int? userId, int? take = null)
    {
        // CorrectionOnly rows are left out, and a descending Id order serves as newest first.
        var query = Window(context.DrawerAdjustments.AsNoTracking()
            .Where(a => a.Landing != DrawerLanding.CorrectionOnly), after, upTo, userId)
            .OrderByDescending(a => a.Id);
        // A take that is null, zero or negative returns every matching row.
        return (take is > 0 ? query.Take(take.Value) : query).ToListAsync();
    }

    /// <summary>كلّ صفوف الدفتر المربوطة بالوردية المغلقة، الأحدث أولاً.</summary>
    public static Task<List<DrawerAdjustment>> LateChangesAsync(AppDbContext context, int sessionId)
    {
        // Rows of every landing are returned, corrections included.
        return context.DrawerAdjustments.AsNoTracking()
            .Where(a => a.SessionId == sessionId).OrderByDescending(a => a.Id).ToListAsync();
    }

    /// <summary>
    /// علامة العمليات المتأخّرة لكلّ وردية: عدد صفوفها، وهل فيها تسوية، ومجموع التسويات،
    /// ومفاتيح صفوفها.
    /// </summary>
    public static async Task<Dictionary<int, LateChangeMark>> LateMarksAsync(
        AppDbContext context, IReadOnlyCollection<int> sessionIds)
    {
        var map = new Dictionary<int, LateChangeMark>();
        // Null or empty input returns an empty map without a query.
        if (sessionIds == null || sessionIds.Count == 0) return map;
        var ids = sessionIds.Distinct().ToList();
        // Rows with no session are skipped, and only the columns the marks need are loaded.
        var rows = await context.DrawerAdjustments.AsNoTracking()
            .Where(a => a.SessionId != null && ids.Contains(a.SessionId.Value))
            .Select(a => new { SessionId = a.SessionId!.Value, a.Landing, a.Amount, a.Id, a.CreatedAt })
            .ToListAsync();
        // Sessions without rows get no entry, so callers must read a missing key as having no late
        // changes.
        foreach (var group in rows.GroupBy(r => r.SessionId))
        {
            var corrections = group.Where(r => r.Landing == DrawerLanding.CorrectionOnly).ToList();
            // The count covers all rows, while the flag and sum cover only CorrectionOnly rows:
            // CashNow 50, CorrectionOnly -20 and CorrectionOnly 5 give 3, true and -15.
            map[group.Key] = new LateChangeMark(group.Count(), corrections.Count > 0, corrections.Sum(r => r.Amount))
            {
                Keys = group.Select(r => new ChangeKey('R', r.Id, r.CreatedAt)).ToList()
            };
        }
        return map;
    }

    public static Task<List<DrawerAdjustment>> ByIdsAsync(AppDbContext context, IReadOnlyCollection<int> ids)
    {
        // Null or empty ids return a completed empty list without a query.
        if (ids == null || ids.Count == 0) return Task.FromResult(new List<DrawerAdjustment>());
        var wanted = ids.Distinct().ToList();
        return context.DrawerAdjustments.AsNoTracking()
            .Where(a => wanted.Contains(a.Id)).OrderByDescending(a => a.Id).ToListAsync();
    }

    /// <summary>
    /// after is exclusive and upTo inclusive, and a null bound leaves that side open: with after
    /// 10:00 and upTo 18:00, a row at 10:00 is excluded and one at 18:00 is included.
    /// </summary>
    private static IQueryable<DrawerAdjustment> Window(IQueryable<DrawerAdjustment> query, DateTime? after, DateTime? upTo, int? userId)
    {
        if (after != null)
        {
            var saved = after.Value;
            query = query.Where(a => a.CreatedAt > saved);
        }
        if (upTo != null)
        {
            var cut = upTo.Value;
            query = query.Where(a => a.CreatedAt <= cut);
        }
        // The owner filter is always applied, so a null or non-positive userId restricts the
        // result to null-owner rows rather than returning all owners.
        var owner = Owner(userId);
        return owner != null
            ? query.Where(a => a.UserId == owner.Value)
            : query.Where(a => a.UserId == null);
    }
}
