/*
 * Holds the licensing server's answer to a licence fetch: the decision flags, the days left, the
 * signed payload with its signature and nonce, and status or error text, with every string
 * defaulting to empty rather than null.
 */
namespace pos_app.Licensing;

/// <summary>
/// نتيجة طلب الترخيص من الخادم — بيان موقَّع وحالة القرار.
/// </summary>
public sealed class TrialFetchResult
{
    public bool Success { get; set; }
    public int DaysLeft { get; set; }
    public bool Licensed { get; set; }
    public bool Revoked { get; set; }
    public bool Offline { get; set; }
    public string Payload { get; set; } = "";
    public string Sig { get; set; } = "";
    public bool ServerBusy { get; set; }
    public bool WrongDate { get; set; }
    public string Status { get; set; } = "";
    public string Nonce { get; set; } = "";
    public string Error { get; set; } = "";
}
