/*
 * Contract for the till's cash sessions. It covers the open-session summary per user, the per-kind
 * lists of cash documents behind that summary, closing a session and correcting a stored one, and
 * the drawer float the close dialog uses. Most queries take a nullable user id and an optional
 * cut-off time, so every list shares one call shape.
 */
using pos_app.Models;

namespace pos_app.Shared.Services
{
    public interface ITreasuryService
    {
        /// <summary>
        /// Keyed by user rather than by session id. upToDateTime defaults to null, so callers may
        /// leave it out.
        /// </summary>
        Task<SessionSummary> GetSessionSummaryAsync(int? targetUserId, DateTime? upToDateTime = null);
        /// <summary>
        /// Takes a session id rather than a user, so it reads a session already stored as closed.
        /// </summary>
        Task<ClosedSessionSummary> GetClosedSessionSummaryAsync(int sessionId);
        /// <summary>
        /// Uses the same optional take and after pair as every other per-session list here.
        /// </summary>
        Task<List<DrawerAdjustment>> GetSessionDrawerChangesAsync(int? targetUserId, DateTime? upToDateTime = null, int? take = null, DateTime? after = null);

        /// <summary>How many days late each visible drawer change was entered, by session.</summary>
        Task<Dictionary<int, pos_app.Shared.Services.Drawer.LateChangeMark>> GetLateChangeMarksAsync(IReadOnlyCollection<int> sessionIds);
        /// <summary>
        /// Takes ChangeKey values from the document change namespace and returns a flat list of
        /// changes, not grouped by key.
        /// </summary>
        Task<List<pos_app.Shared.Services.DocumentChanges.DocumentChange>> GetSessionChangeCardsAsync(IReadOnlyCollection<pos_app.Shared.Services.DocumentChanges.ChangeKey> keys);
        /// <summary>
        /// Takes a batch of user ids and answers with a list of ids, so callers ask once rather
        /// than once per user.
        /// </summary>
        Task<List<int>> GetUsersWithOpenCashAsync(IReadOnlyCollection<int> userIds);
        /// <summary>The "computer clock went back" warning the last local sign-in wrote on this
        /// machine, for the close dialog to carry forward (<c>notes</c> field). Empty when there was none.</summary>
        Task<string> GetClockGapWarningAsync();
        /// <summary>
        /// UserId is nullable, so an entry without a user can sit beside the per-user entries.
        /// </summary>
        Task<List<(int? UserId, DateTime At)>> GetLastCloseByUserAsync();
        /// <summary>
        /// Reports its outcome as a Success flag with a Message. expectedLastClose has the same
        /// nullable DateTime shape that GetLastCloseDateAsync returns, so a caller can pass back
        /// the value it read earlier.
        /// </summary>
        Task<(bool Success, string Message)> CloseSessionAsync(int? targetUserId, decimal actualAmount, string notes, DateTime closeDateTime, decimal drawerFloat, DateTime? expectedLastClose);
        /// <summary>
        /// The result is nullable, so callers must handle a user with no close date.
        /// </summary>
        Task<DateTime?> GetLastCloseDateAsync(int? targetUserId);
        Task<List<CustomerTransaction>> GetSessionCustomerPaymentsAsync(int? targetUserId, DateTime? upToDateTime = null, int? take = null, DateTime? after = null);
        Task<List<CashRegisterSession>> GetAllSessionsAsync();
        Task<List<CashRegisterSession>> GetSessionsByDateRangeAsync(DateTime? fromDate, DateTime? toDate);
        Task<List<CashRegisterSession>> GetSessionsByUserAsync(int userId);
        /// <summary>
        /// Changes only the counted amount and notes of a stored session. The close time and float
        /// are not parameters here.
        /// </summary>
        Task<(bool Success, string Message)> UpdateSessionAsync(int sessionId, decimal actualAmount, string notes);
        Task<List<Sale>> GetSessionCashSalesAsync(int? targetUserId, DateTime? upToDateTime = null, int? take = null, DateTime? after = null);
        Task<List<Return>> GetSessionCashReturnsAsync(int? targetUserId, DateTime? upToDateTime = null, int? take = null, DateTime? after = null);
        Task<List<Expense>> GetSessionExpensesAsync(int? targetUserId, DateTime? upToDateTime = null, int? take = null, DateTime? after = null);
        Task<List<Purchase>> GetSessionCashPurchasesAsync(int? targetUserId, DateTime? upToDateTime = null, int? take = null, DateTime? after = null);
        Task<List<PurchaseReturn>> GetSessionCashPurchaseReturnsAsync(int? targetUserId, DateTime? upToDateTime = null, int? take = null, DateTime? after = null);
        Task<List<CustomerTransaction>> GetSessionCashOldDebtsAsync(int? targetUserId, DateTime? upToDateTime = null, int? take = null, DateTime? after = null);
        Task<List<SupplierTransaction>> GetSessionSupplierPaymentsAsync(int? targetUserId, DateTime? upToDateTime = null, int? take = null, DateTime? after = null);
        /// <summary>The register float this user ran with, for the close dialog.</summary>
        Task<decimal> GetDefaultDrawerFloatAsync(int? targetUserId);
        /// <summary>
        /// Counterpart of GetDefaultDrawerFloatAsync. A null targetUserId is accepted, as in the
        /// other calls.
        /// </summary>
        Task SaveDefaultDrawerFloatAsync(decimal value, int? targetUserId);
    }
}
