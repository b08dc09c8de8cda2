/*
 * The decisions behind the public name, kept free of I/O so they can be checked alone: when a
 * certificate still counts, when to renew it, when the next attempt may run after a failure,
 * which address may be published under the name, and the phone links built on the name.
 */
using System.Net;
using System.Net.Sockets;

namespace pos_app.Shared.Services.PhoneStocktake.PublicName;

public static class PublicNameRules
{
    /// <summary>A certificate this close to its end is no longer served (phones' clocks drift).</summary>
    public static readonly TimeSpan ExpiryMargin = TimeSpan.FromHours(24);

    /// <summary>How long a failure that never reached the issuer waits before the next try.</summary>
    public static readonly TimeSpan LocalFailureRetry = TimeSpan.FromMinutes(15);

    /// <summary>First wait after an issuer failure; it doubles with each further failure up to a day.</summary>
    public static readonly TimeSpan IssuerFirstWait = TimeSpan.FromHours(1);
    public static readonly TimeSpan IssuerMaxWait = TimeSpan.FromHours(24);

    /// <summary>With a usable certificate the renewal check runs this often; without one, on every tick.</summary>
    public static readonly TimeSpan CheckEveryWithCert = TimeSpan.FromHours(6);
    public static readonly TimeSpan CheckEveryWithoutCert = TimeSpan.FromMinutes(9);

    public static string JoinUrl(string name, int port, int auditId, string key) =>
        $"https://{name}:{port}{PhoneStocktakeRules.JoinPath(auditId, key)}";

    public static string SupervisorJoinUrl(string name, int port, int auditId, string key) =>
        $"https://{name}:{port}{PhoneStocktakeRules.SupervisorJoinPath(auditId, key)}";

    public static bool IsUsable(DateTime notAfterUtc, DateTime nowUtc) => nowUtc < notAfterUtc - ExpiryMargin;

    /// <summary>
    /// The name leads phones to the published address only, so it is offered for the address the
    /// computer shows when that is the one published, and only with a usable certificate.
    /// </summary>
    public static bool UseName(bool enabled, bool hasUsableCert, IPAddress? publishedIp, IPAddress? selectedIp) =>
        enabled && hasUsableCert && publishedIp is not null && selectedIp is not null
        && Plain(publishedIp).Equals(Plain(selectedIp));

    /// <summary>
    /// Renewal is due renewBeforeDays before the end, but never later than the last third of the
    /// certificate's life (a short-lived certificate renews at two thirds).
    /// </summary>
    public static bool NeedsRenewal(DateTime notBeforeUtc, DateTime notAfterUtc, DateTime nowUtc, int renewBeforeDays)
    {
        var life = notAfterUtc - notBeforeUtc;
        var window = TimeSpan.FromDays(Math.Max(0, renewBeforeDays));
        if (life > TimeSpan.Zero && window > life / 3) window = life / 3;
        return nowUtc >= notAfterUtc - window;
    }

    /// <summary>
    /// No attempt is scheduled, or its time came. An urgent caller (the network came back, the
    /// supervisor is waiting) may go early unless the issuer itself asked for the wait.
    /// </summary>
    public static bool MayAttempt(DateTime? nextAttemptUtc, bool issuerBackoff, bool urgent, DateTime nowUtc) =>
        nextAttemptUtc is not { } next || nowUtc >= next || (urgent && !issuerBackoff);

    /// <summary>The wait after the n-th issuer failure; the issuer's own Retry-After wins when longer.</summary>
    public static TimeSpan IssuerWait(int failures, TimeSpan? retryAfter)
    {
        var n = Math.Clamp(failures, 1, 16);
        var wait = TimeSpan.FromTicks(Math.Min(IssuerMaxWait.Ticks, IssuerFirstWait.Ticks << (n - 1)));
        return retryAfter is { } ra && ra > wait ? ra : wait;
    }

    /// <summary>Only after the name was used once; with a certificate every few hours, without one every tick.</summary>
    public static bool MaintenanceDue(bool everUsed, bool hasUsableCert, DateTime? lastCheckUtc, DateTime nowUtc)
    {
        if (!everUsed) return false;
        if (lastCheckUtc is not { } last) return true;
        return nowUtc - last >= (hasUsableCert ? CheckEveryWithCert : CheckEveryWithoutCert);
    }

    /// <summary>An A record for phones on the shop network: a private or shared IPv4 address only
    /// (not loopback, not link-local).</summary>
    public static bool IsPublishableAddress(IPAddress? ip)
    {
        if (ip is null) return false;
        ip = Plain(ip);
        if (ip.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(ip)) return false;
        var b = ip.GetAddressBytes();
        return !(b[0] == 169 && b[1] == 254) && PhoneStocktakeRules.IsPrivateOrLocal(ip);
    }

    /// <summary>
    /// The name the cloud hands out must be a plain host name under a domain: letters, digits and
    /// hyphens in two or more labels, no wildcard, no IP literal.
    /// </summary>
    public static bool IsOurName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 253) return false;
        if (IPAddress.TryParse(name, out _)) return false;
        var labels = name.Split('.');
        if (labels.Length < 2) return false;
        foreach (var l in labels)
        {
            if (l.Length is 0 or > 63 || l[0] == '-' || l[^1] == '-') return false;
            foreach (var c in l)
                if (!(c is >= 'a' and <= 'z' || c is >= 'A' and <= 'Z' || c is >= '0' and <= '9' || c == '-'))
                    return false;
        }
        return true;
    }

    private static IPAddress Plain(IPAddress ip) => ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
}
