/*
 * Enums for who owns a barcode and for what saving a count produced.
 */
namespace pos_app.Shared.Services
{
    /// <summary>
    /// مالك الباركود
    /// </summary>
    public enum BarcodeOwnerKind
    {
        Free,
        Here,
        Standalone,
        OtherGroup,
        Packaging,
        Dead,
    }

    /// <summary>
    /// نتيجة حفظ العدّ
    /// </summary>
    internal enum CountKind
    {
        /// <summary>
        /// CountKind is internal, so only this assembly can use its nine outcomes.
        /// </summary>
        Saved,
        AlreadySaved,
        NeedsConfirm,
        Stale,
        SessionClosed,
        NotFound,
        Gone,
        Retry,
        Failed,
    }
}
