/*
 * Computes the cash a drawer should hold by building one decimal query per kind of cash movement
 * and summing each through its own context. Every query builder shares the same filter shape: a
 * window that starts strictly after periodStart and ends at upToDateTime inclusive (a null bound
 * leaves that side open), plus a user filter. The builders are static and take the context as an
 * argument, so a caller can pass them to SumInOwnContextAsync. A separate check reports whether a
 * session's close would change nothing.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Services.DocumentChanges;
using pos_app.Shared.Services.Drawer;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;

namespace pos_app.Shared.Services;

public partial class TreasuryService : ITreasuryService
{
    /// <summary>True when the session already holds this actual amount (within
    /// 0.001) and these notes, so repeating the close changes nothing.</summary>
    private async Task<bool> AlreadyClosedWithAsync(
        AppDbContext db, int sessionId, decimal actualAmount, string? notes)
    {
        // The projection reads only the two compared columns, and AsNoTracking keeps the read out
        // of the change tracker.
        var s = await db.CashRegisterSessions.AsNoTracking()
            .Where(x => x.Id == sessionId)
            .Select(x => new { x.ActualAmount, x.Notes })
            .FirstOrDefaultAsync();
        // A missing session yields false. The notes must match exactly, with null matching only
        // null. For example, a stored 100.0005 against 100 differs by 0.0005, which is under
        // 0.001, so the result is true.
        return s != null
            && Math.Abs(s.ActualAmount - actualAmount) < 0.001m
            && s.Notes == notes;
    }

    /// <summary>Runs one sum in its own context, so several sums can run side by side.</summary>
    private async Task<decimal> SumInOwnContextAsync(Func<AppDbContext, IQueryable<decimal>> build)
    {
        // The context is disposed when the sum completes, so no query built from it may be used
        // afterwards.
        using var ctx = await _contextFactory.CreateDbContextAsync();
        // EF Core emits a SUM with a fallback to zero for a non-nullable decimal, so a window with
        // no rows contributes 0 rather than failing.
        return await build(ctx).SumAsync();
    }

    /// <summary>
    /// Both listed payment methods are summed through CashAmount, so a sale paid by either method
    /// adds only its cash part.
    /// </summary>
    private static IQueryable<decimal> CashSalesQuery(
        AppDbContext ctx, DateTime? periodStart, DateTime? upToDateTime, int? targetUserId)
    {
        var q = ctx.Sales.AsNoTracking()
            .Where(s => s.PaymentMethod == "نقدي" || s.PaymentMethod == "متعدد");
        if (periodStart.HasValue)
            q = q.Where(s => s.SaleDate > periodStart.Value);
        if (upToDateTime.HasValue)
            q = q.Where(s => s.SaleDate <= upToDateTime.Value);
        // A null targetUserId does not mean all users: it keeps only rows whose UserId is null.
        q = targetUserId.HasValue
            ? q.Where(s => s.UserId == targetUserId.Value)
            : q.Where(s => s.UserId == null);
        return q.Select(s => s.CashAmount);
    }

    private static IQueryable<decimal> CashReturnsQuery(
        AppDbContext ctx, DateTime? periodStart, DateTime? upToDateTime, int? targetUserId)
    {
        var q = ctx.Returns.AsNoTracking()
            .Where(r => r.PaymentMethod == "نقدي" || r.PaymentMethod == "متعدد");
        if (periodStart.HasValue)
            q = q.Where(r => r.ReturnDate > periodStart.Value);
        if (upToDateTime.HasValue)
            q = q.Where(r => r.ReturnDate <= upToDateTime.Value);
        q = targetUserId.HasValue
            ? q.Where(r => r.UserId == targetUserId.Value)
            : q.Where(r => r.UserId == null);
        return q.Select(r => r.CashAmount);
    }

    private static IQueryable<decimal> CustomerPaymentsQuery(
        AppDbContext ctx, DateTime? periodStart, DateTime? upToDateTime, int? targetUserId)
    {
        // Three payment transaction types are counted.
        var q = ctx.CustomerTransactions.AsNoTracking()
            .Where(t => t.TransactionType == "سداد" || t.TransactionType == "سداد نقدي" || t.TransactionType == "سداد متعدد");
        if (periodStart.HasValue)
            q = q.Where(t => t.TransactionDate > periodStart.Value);
        if (upToDateTime.HasValue)
            q = q.Where(t => t.TransactionDate <= upToDateTime.Value);
        q = targetUserId.HasValue
            ? q.Where(t => t.UserId == targetUserId.Value)
            : q.Where(t => t.UserId == null);
        // The split type contributes its CashAmount, while the other two contribute their full
        // Amount.
        return q.Select(t => t.TransactionType == "سداد متعدد" ? t.CashAmount : t.Amount);
    }

    private static IQueryable<decimal> ExpensesQuery(
        AppDbContext ctx, DateTime? periodStart, DateTime? upToDateTime, int? targetUserId)
    {
        // No payment-method filter is applied here. Every method enters the sum, and the
        // projection below decides how much of each counts.
        var q = ctx.Expenses.AsNoTracking().AsQueryable();
        if (periodStart.HasValue)
            q = q.Where(e => e.ExpenseDate > periodStart.Value);
        if (upToDateTime.HasValue)
            q = q.Where(e => e.ExpenseDate <= upToDateTime.Value);
        q = targetUserId.HasValue
            ? q.Where(e => e.UserId == targetUserId.Value)
            : q.Where(e => e.UserId == null);
        // Service expenses do not leave the drawer.
        return q.Select(e => e.PaymentMethod == "خدمات"
            ? 0m
            : (e.PaymentMethod == "متعدد" ? e.CashAmount : e.Amount));
    }

    /// <summary>
    /// The amount picked per row follows the same rule as customer payments: CashAmount for the
    /// split method, TotalAmount otherwise.
    /// </summary>
    private static IQueryable<decimal> CashPurchasesQuery(
        AppDbContext ctx, DateTime? periodStart, DateTime? upToDateTime, int? targetUserId)
    {
        var q = ctx.Purchases.AsNoTracking()
            .Where(p => p.PaymentMethod == "نقدي" || p.PaymentMethod == "متعدد");
        if (periodStart.HasValue)
            q = q.Where(p => p.PurchaseDate > periodStart.Value);
        if (upToDateTime.HasValue)
            q = q.Where(p => p.PurchaseDate <= upToDateTime.Value);
        // Unlike sales, returns, payments and expenses, a null targetUserId here matches rows
        // whose UserId is 0, not null.
        q = targetUserId.HasValue
            ? q.Where(p => p.UserId == targetUserId.Value)
            : q.Where(p => p.UserId == 0);
        return q.Select(p => p.PaymentMethod == "متعدد" ? p.CashAmount : p.TotalAmount);
    }

    private static IQueryable<decimal> CashPurchaseReturnsQuery(
        AppDbContext ctx, DateTime? periodStart, DateTime? upToDateTime, int? targetUserId)
    {
        var q = ctx.PurchaseReturns.AsNoTracking()
            .Where(r => r.PaymentMethod == "نقدي" || r.PaymentMethod == "متعدد");
        if (periodStart.HasValue)
            q = q.Where(r => r.ReturnDate > periodStart.Value);
        if (upToDateTime.HasValue)
            q = q.Where(r => r.ReturnDate <= upToDateTime.Value);
        // The same UserId 0 rule as for purchases applies when no user is given.
        q = targetUserId.HasValue
            ? q.Where(r => r.UserId == targetUserId.Value)
            : q.Where(r => r.UserId == 0);
        return q.Select(r => r.PaymentMethod == "متعدد" ? r.CashAmount : r.TotalAmount);
    }

    private static IQueryable<decimal> OldDebtCashQuery(
        AppDbContext ctx, DateTime? periodStart, DateTime? upToDateTime, int? targetUserId)
    {
        // A row must match both the transaction type and the single payment method, so old debts
        // settled by other methods are excluded.
        var q = ctx.CustomerTransactions.AsNoTracking()
            .Where(t => t.TransactionType == "دين قديم" && t.PaymentMethod == "نقدي");
        if (periodStart.HasValue)
            q = q.Where(t => t.TransactionDate > periodStart.Value);
        if (upToDateTime.HasValue)
            q = q.Where(t => t.TransactionDate <= upToDateTime.Value);
        q = targetUserId.HasValue
            ? q.Where(t => t.UserId == targetUserId.Value)
            : q.Where(t => t.UserId == null);
        return q.Select(t => t.Amount);
    }

    /// <summary>
    /// The row selection comes from SessionSupplierCashPayments with the same window and user. This
    /// method only picks CashAmount for the split method and Amount otherwise.
    /// </summary>
    private static IQueryable<decimal> SupplierCashPaymentsQuery(
        AppDbContext ctx, DateTime? periodStart, DateTime? upToDateTime, int? targetUserId)
        => SessionSupplierCashPayments(ctx, periodStart, upToDateTime, targetUserId)
            .Select(t => t.PaymentMethod == "متعدد" ? t.CashAmount : t.Amount);

    /// <summary>
    /// The sum is the Amount of each row DrawerLedger.CashNowIn returns for the same window and
    /// user.
    /// </summary>
    private static IQueryable<decimal> DrawerAdjustmentsQuery(
        AppDbContext ctx, DateTime? periodStart, DateTime? upToDateTime, int? targetUserId)
        => DrawerLedger.CashNowIn(ctx, periodStart, upToDateTime, targetUserId)
            .Select(a => a.Amount);
}
