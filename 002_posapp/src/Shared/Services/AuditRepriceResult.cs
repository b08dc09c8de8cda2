/*
 * Reports a price correction on an audit: whether anything changed, any error, and the price and
 * value before and after.
 */
namespace pos_app.Shared.Services;

public sealed class AuditRepriceResult
{
    public bool Changed { get; init; }
    public string? Error { get; init; }
    public decimal OldPurchasePrice { get; init; }
    public decimal NewPurchasePrice { get; init; }
    public decimal OldValue { get; init; }
    public decimal NewValue { get; init; }
}
