/*
 * Carries the outcome of a stock movement for a document: a success flag, a message, the document
 * and an optional problem line.
 */
namespace pos_app.Shared.Services;

/// <summary>
/// نتيجة حركة مخزون لمستند: النجاح، الرسالة، المستند، والسطر الذي فيه المشكلة إن وُجد.
/// </summary>
public sealed class StockMovementResult<TDoc> where TDoc : class
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public TDoc? Document { get; init; }
    public int? ProblemLine { get; init; }
}
