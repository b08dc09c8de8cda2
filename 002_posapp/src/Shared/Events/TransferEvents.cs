/*
 * Reports a finished stock transfer, export or import, with its saved record so open screens
 * refresh through UiEventDispatch.
 */
using System;
using pos_app.Models;

namespace pos_app.Shared.Events;

/// <summary>
/// بثّ تحويلات البضاعة: يُطلق فور اكتمال التصدير أو الاستيراد فتُحدَّث
/// الشاشات المفتوحة دون إعادة فتحها.
/// </summary>
public static class TransferEvents
{
    /// <summary>اكتمال تحويل بضاعة (تصدير أو استيراد) مع حفظ سجلّه.</summary>
    public static event EventHandler<TransferCompletedEventArgs>? TransferCompleted;

    /// <summary>آمن الخيط كبقية الأحداث.</summary>
    public static void RaiseTransferCompleted(Models.StockTransfer transfer)
        => UiEventDispatch.Raise(TransferCompleted, new TransferCompletedEventArgs(transfer));
}

/// <summary>
/// حدث اكتمال تحويل بضاعة — يحمل سجلّه (<see cref="Models.StockTransfer"/>).
/// </summary>
public class TransferCompletedEventArgs : EventArgs
{
    public Models.StockTransfer Transfer { get; }

    public TransferCompletedEventArgs(Models.StockTransfer transfer)
    {
        // Throws before any dispatch, so RaiseTransferCompleted(null) fails in the caller even
        // with no subscribers.
        Transfer = transfer ?? throw new ArgumentNullException(nameof(transfer));
    }
}
