/*
 * Holds the DPay charge-session state as a query reports it, and the fixed Stage strings stored in
 * dpay_sessions.
 */
namespace pos_app.Shared.Services.DPay
{
    /// <summary>
    /// The state of a DPay charge session, as the query reports it. Unknown means the query
    /// itself was inconclusive, which is not the same as not paid.
    /// </summary>
    public enum DPaySessionState { Paid, NotPaid, Unknown }

    /// <summary>The Stage column of dpay_sessions.</summary>
    public static class DPayStage
    {
        /// <summary>
        /// Kept as constants so the code and the stored rows use one spelling for each stage.
        /// </summary>
        public const string Charged = "Charged";
        public const string Confirmed = "Confirmed";
        public const string Unverified = "Unverified";
    }
}
