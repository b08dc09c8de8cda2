using pos_app.Shared.Services.PurchaseEdit;

namespace pos_app.Shared.Dialogs.DocumentEdit;

/// <summary>
/// ناتج نافذة تخصيص طرق الدفع: التخصيص ومعه العميل المختار إن وُجد.
/// </summary>
public sealed record PaymentPick(PaymentChange Payment, int? CustomerId, string? CustomerName);
