/*
 * Turns database connection failures into a single friendly toast. IsConnectionFailure recognizes
 * a failure from an exception chain or from message text, and HandleAndSuppress shows
 * FriendlyMessage at most once per cooldown while telling every caller to drop its own message;
 * NotifyBackOnline re-arms the notice. The cooldown timestamp is shared by all threads and guarded
 * by one lock.
 */
using System.Net.Sockets;

namespace pos_app.Shared.Helpers;

/// <summary>
/// A lost connection to the shared SQL Server is not an error the operator can
/// act on, and the app must not dump provider internals at them. This class
/// makes that refusal one rule:
///
///   * <see cref="IsConnectionFailure(string)"/> classifies. It deliberately matches
///     SqlClient's TEXT rather than only its exception types — a dead connection
///     resurfaces at almost every layer that wraps it and the wording is the one
///     thing they all share.
///   * <see cref="HandleAndSuppress"/> is the terminal-toast route. It shows the
///     friendly line ONCE per cooldown window and returns true so the caller
///     drops the raw text. A connection loss hits every read in flight at the
///     same moment; without the cooldown that is a burst of identical cards.
///
/// What this DOES NOT do is retry: recovery is the caller's business.
/// </summary>
public static class ConnectionErrorPolicy {
    public const string FriendlyMessage = "انقطع الاتصال بخادم البيانات. تحقّق من الشبكة — سيعود العرض تلقائياً عند رجوعها.";

    /// <summary>One notice per window, not per failed query.</summary>
    static readonly TimeSpan Cooldown = TimeSpan.FromSeconds(45);
    /// <summary>
    /// DateTime.MinValue means the next call to HandleAndSuppress shows the toast at once.
    /// </summary>
    static DateTime _lastShown = DateTime.MinValue;
    static readonly object Gate = new();

    // Phrases from SqlClient connection and timeout failures. Matched case-insensitively.
    static readonly string[] Signatures = [
        "network-related or instance-specific", "server was not found or was not accessible",
        "error: 26", "error: 40", "error: 53",
        "transport-level error", "connection is broken", "connection was forcibly closed",
        "no such host is known", "network path was not found", "failed to connect",
        "the wait operation timed out", "timeout expired",
        "sni_pn11",
        "unable to connect", "لم يتم العثور على الخادم",
    ];

    /// <summary>
    /// Null or blank text is never a connection failure; otherwise any signature appearing anywhere
    /// in the text counts.
    /// </summary>
    public static bool IsConnectionFailure(string message) {
        if (string.IsNullOrWhiteSpace(message)) return false;
        var m = message.ToLowerInvariant();
        foreach (var sig in Signatures) if (m.Contains(sig, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// A SocketException at any depth counts even if its message matches nothing; a null exception
    /// returns false.
    /// </summary>
    public static bool IsConnectionFailure(Exception ex) {
        // Walk the inner chain: once a caller has wrapped the failure, the
        // provider's exception is only an InnerException.
        for (var e = ex; e != null; e = e.InnerException) {
            if (e is SocketException) return true;
            if (IsConnectionFailure(e.Message)) return true;
        }
        return false;
    }

    /// <summary>
    /// Shows the friendly line (at most once per cooldown) and returns whether
    /// the caller should suppress its own, raw toast.
    /// </summary>
    public static bool HandleAndSuppress(string technicalMessage) {
        // Check and set happen together under the lock, so of many failures arriving at once only
        // one sees first, and the toast is shown outside the lock. Failures at 0 s, 10 s and 50 s
        // show the toast at 0 s and 50 s, since the gap must exceed 45 s.
        bool first;
        lock (Gate) {
            first = DateTime.Now - _lastShown > Cooldown;
            if (first) _lastShown = DateTime.Now;
        }

        if (first) ToastNotification.Show(FriendlyMessage, ToastKind.Offline, 6);
        // Returns true whether or not the toast was shown, so callers drop their raw text during
        // the cooldown as well.
        return true;
    }

    /// <summary>
    /// Re-arms the notice once a load has gone through again, so the NEXT genuine
    /// failure is shown at once instead of waiting out the cooldown.
    /// </summary>
    public static void NotifyBackOnline() {
        // MinValue makes the next elapsed-time check exceed any cooldown.
        lock (Gate) _lastShown = DateTime.MinValue;
    }
}
