/*
 * Carries every input for one count write as a single immutable positional record.
 */
namespace pos_app.Shared.Services
{
    /// <summary>
    /// BaselineStock and AddToExisting may be omitted, defaulting to null and false.
    /// </summary>
    internal sealed record CountWrite(
        int AuditId,
        int ProductId,
        double Quantity,
        string Uuid,
        string CounterName,
        int? CounterId,
        string CounterSource,
        bool Replace,
        bool CheckSeen,
        double? SeenQuantity,
        string SeenName,
        bool RequireOpenSession,
        string Method,
        string GuardName,
        double? BaselineStock = null,
        bool AddToExisting = false);
}
