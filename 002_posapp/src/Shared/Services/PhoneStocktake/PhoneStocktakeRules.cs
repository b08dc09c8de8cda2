/*
 * Holds the pure rules behind the phone-join door: port ranges and firewall scope, pair codes,
 * session keys and device tokens, join and supervisor addresses, the redirect bridge page, browser
 * and device detection, name and phone matching, and the private-address filter. Everything is
 * static, and the only outside call is BridgePage pulling the bridge.html asset through
 * PhoneStocktakeAssets. Addresses are built by TypedAddress and QrUrl on top of JoinPath and
 * JoinUrl. An incoming slug comes back through TryParseJoin, and its key is then compared with
 * KeyMatches. Keys from NewSessionKey always satisfy TryParseJoin's rule, being 20 characters from
 * a letters-and-digits alphabet.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace pos_app.Shared.Services.PhoneStocktake;

/// <summary>Pure rules for the phone-join door. No I/O — unit-tested in isolation.</summary>
public static class PhoneStocktakeRules
{
    /// <summary>
    /// The door's HTTPS port range, inclusive at both ends, so PortCandidates yields six ports from
    /// 8365 to 8370.
    /// </summary>
    public const int FirstPort = 8365;

    public const int LastPort = 8370;

    /// <summary>The local subnet plus the private ranges (RFC1918 and CGNAT) — nothing internet-routable.
    /// Named once so the rule cannot drift from its scope.</summary>
    public const string FirewallRemote = "localsubnet,10.0.0.0/8,172.16.0.0/12,192.168.0.0/16,100.64.0.0/10";

    public const string CookieName = "i365_stocktake";
    public const string DeviceHeader = "X-I365-Device";
    public const int PairCodeLength = 4;

    /// <summary>The continuity beacon. Reserved so no route or asset can ever claim it.</summary>
    public const string BridgeReportPath = "/__bridge";

    /// <summary>The resume point, kept under the beacon's namespace.</summary>
    public const string BridgeStatePath = "/__bridge/state";

    /// <summary>
    /// Time budgets passed to the bridge page in its JSON payload, in milliseconds: 6 s for the
    /// name probe, 2.5 s for the IP probe and 180 s for the preparing wait.
    /// </summary>
    public const int BridgeNameProbeMs = 6000;

    public const int BridgeIpProbeMs = 2500;
    public const int BridgePrepareMs = 180_000;

    /// <summary>'self' names the door's own host. script-src and style-src stay inline because the page
    /// carries its own script and styles.</summary>
    public const string BridgeCsp =
        "default-src 'none'; " +
        "script-src 'unsafe-inline'; " +
        "style-src 'unsafe-inline'; " +
        "connect-src 'self' https:; " +
        "img-src data:; " +
        "frame-src intent:; " +
        "base-uri 'none'; " +
        "form-action 'none'; " +
        "frame-ancestors 'none'";

    /// <summary>Cap on a computer name, so the phone-side editor cannot grow past what the supervisor
    /// page shows.</summary>
    public const int MaxNameLength = 40;

    /// <summary>No i, l, o, 0 or 1 — nothing that reads as another character.</summary>
    private const string KeyAlphabet = "abcdefghjkmnpqrstuvwxyz23456789";

    public const string DashboardPath = "/dash";

    /// <summary>Served to a phone that is not on the shop's network.</summary>
    public const string OutsideLanPage =
        "<!doctype html><html lang=\"ar\" dir=\"rtl\"><head><meta charset=\"utf-8\">" +
        "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
        "<title>الجرد — المنارة 365</title></head>" +
        "<body style=\"font-family:system-ui,Tahoma,sans-serif;font-size:18px;line-height:1.8;padding:24px;color:#1f2937\">" +
        "هذا الهاتف ليس على شبكة المحل. وصّله بواي فاي المحل، ثم افتح الرابط من جديد.</body></html>";

    /// <summary>
    /// Range(8365, 8370 - 8365 + 1) yields 8365 through 8370, and a fresh array is built on every
    /// read.
    /// </summary>
    public static int[] PortCandidates => Enumerable.Range(FirstPort, LastPort - FirstPort + 1).ToArray();

    /// <summary>
    /// Plain-HTTP ports the door may also listen on; FirewallPorts reads the first and the largest
    /// of them.
    /// </summary>
    public static int[] HttpPortCandidates => new[] { 80, 8371 };

    /// <summary>
    /// With these values: "80" from the first HTTP port, then a range from 8365 to Max(8370, 8371)
    /// = 8371, giving "80,8365-8371", so the range also covers the second HTTP port.
    /// </summary>
    public static string FirewallPorts =>
        $"{HttpPortCandidates[0]},{FirstPort}-{Math.Max(LastPort, HttpPortCandidates.Max())}";

    /// <summary>
    /// The upper bound is exclusive, so any value from 0 to 9999 comes out zero-padded to four
    /// digits: 42 becomes "0042", keeping every code exactly PairCodeLength long.
    /// </summary>
    public static string NewPairCode() =>
        RandomNumberGenerator.GetInt32(0, 10000).ToString("D4", CultureInfo.InvariantCulture);

    /// <summary>Arabic-Indic and Persian digits become ASCII; spaces, dashes and direction marks are dropped.</summary>
    public static string NormalizeDigits(string? s)
    {
        // Null and empty both give an empty string, which IsValidPairCode then rejects on length.
        if (string.IsNullOrEmpty(s))
            return string.Empty;
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            // Each digit block is contiguous, so subtracting its zero gives the value: U+0663
            // minus U+0660 is 3, appended as '3'. Every character that is neither converted nor
            // dropped, letters included, passes through unchanged for the validator to judge.
            if (ch is >= '\u0660' and <= '\u0669')
                sb.Append((char)('0' + (ch - '\u0660')));
            else if (ch is >= '\u06F0' and <= '\u06F9')
                sb.Append((char)('0' + (ch - '\u06F0')));
            else if (ch is not (' ' or '-' or '\u00A0' or '\u200F' or '\u200E'))
                sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Tests the ASCII range explicitly rather than using char.IsDigit, so any non-ASCII digit that
    /// NormalizeDigits did not convert is refused.
    /// </summary>
    public static bool IsValidPairCode(string? code) =>
        code is not null && code.Length == PairCodeLength && code.All(c => c is >= '0' and <= '9');

    /// <summary>
    /// Normalizes first, then validates: " ١٢-٣٤ " becomes "1234" and is returned, while "12345" or
    /// "12a4" gives null.
    /// </summary>
    public static string? CleanPairCode(string? raw)
    {
        var digits = NormalizeDigits(raw);
        return IsValidPairCode(digits) ? digits : null;
    }

    /// <summary>The address an operator types by hand.</summary>
    public static string TypedAddress(IPAddress ip, int httpPort, int httpsPort, bool plainHttp = false)
    {
        if (plainHttp)
            return $"{ip}:{httpsPort}";
        if (httpPort == 80)
            return ip.ToString();
        if (httpPort > 0)
            return $"{ip}:{httpPort}";
        return $"https://{ip}:{httpsPort}";
    }

    public static string QrUrl(IPAddress ip, int httpPort, int httpsPort, int auditId, string key, bool plainHttp = false)
    {
        // Chooses the leg the same way TypedAddress does, but always returns a full URL with the
        // join path appended. The last case goes through JoinUrl, which also brackets an IPv6
        // host.
        var path = JoinPath(auditId, key);
        if (plainHttp)
            return $"http://{ip}:{httpsPort}{path}";
        if (httpPort == 80)
            return $"http://{ip}{path}";
        if (httpPort > 0)
            return $"http://{ip}:{httpPort}{path}";
        return JoinUrl(ip, httpsPort, auditId, key);
    }

    /// <summary>The redirect keeps whatever host the operator actually typed, including an IPv6 one;
    /// a proven name origin wins over it.</summary>
    public static string RedirectTarget(string? typedHost, string? provenNameOrigin, int httpsPort, string pathAndQuery)
    {
        var target = provenNameOrigin
            ?? $"https://{(string.IsNullOrWhiteSpace(typedHost) ? "127.0.0.1" : typedHost)}:{httpsPort}";
        // An empty path becomes "/", and a path without a leading slash gets one, so host and path
        // never run together.
        var path = string.IsNullOrEmpty(pathAndQuery) ? "/" : pathAndQuery;
        return target + (path.StartsWith('/') ? path : "/" + path);
    }

    /// <summary>Only page navigations get the bridge: API calls, the beacon and anything with a file
    /// extension do not.</summary>
    public static bool ServesBridge(string method, string path)
    {
        // Only GET is ever bridged; a POST or HEAD to any path gets false.
        if (!string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
            return false;
        var p = string.IsNullOrEmpty(path) ? "/" : path;
        // Excludes /__bridge and everything beneath it, which covers BridgeStatePath too.
        if (p.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
            || string.Equals(p, BridgeReportPath, StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(BridgeReportPath + "/", StringComparison.OrdinalIgnoreCase))
            return false;
        // Looks only at the last segment. "/app.js" counts as an asset and is refused, while
        // "/j/7-abc" and "/" (empty last segment) are served. A dot in an earlier segment does not
        // count.
        return !p[(p.LastIndexOf('/') + 1)..].Contains('.');
    }

    /// <summary>
    /// Whitelists the five kinds the bridge may report; any other value, null included, comes back
    /// as null.
    /// </summary>
    public static string? BridgeKind(string? kind) => kind is "name" or "ip" or "explain" or "inapp" or "blocked"
        ? kind : null;

    /// <summary>In-app is its own verdict: nothing is assumed for an unrecognized WebView.</summary>
    public static string BrowserKind(string? userAgent)
    {
        // Null becomes empty, which falls through every branch to the desktop rule and reads as
        // "chrome".
        var ua = userAgent ?? string.Empty;
        // Apple mobile devices are checked before Android and desktop. When the Safari tag is
        // present, any of the CriOS, EdgiOS, FxiOS or OPiOS tags gives "chrome-ios", so Firefox,
        // Edge and Opera on iOS share that verdict; only a bare Safari UA is "safari".
        if (ua.Contains("iPhone", StringComparison.OrdinalIgnoreCase)
            || ua.Contains("iPad", StringComparison.OrdinalIgnoreCase)
            || ua.Contains("iPod", StringComparison.OrdinalIgnoreCase))
            // A WKWebView UA has no Safari tag at all, so that string is what separates the two.
            return !ua.Contains("Safari/", StringComparison.Ordinal) ? "inapp-ios"
                : !ua.Contains("CriOS/", StringComparison.Ordinal) && !ua.Contains("EdgiOS/", StringComparison.Ordinal)
                    && !ua.Contains("FxiOS/", StringComparison.Ordinal) && !ua.Contains("OPiOS/", StringComparison.Ordinal)
                    ? "safari"
                    : "chrome-ios";
        if (ua.Contains("Android", StringComparison.OrdinalIgnoreCase))
        {
            // The "; wv)" marker is tested first, so an Android WebView is "inapp-android" even if
            // it also names a listed browser.
            if (ua.Contains("; wv)", StringComparison.Ordinal))
                return "inapp-android";
            // Any listed token, matched case-insensitively, marks a non-Chrome browser. Only a UA
            // that passes this list and lacks the Version/4.0 form is called "chrome".
            foreach (var t in OtherAndroidBrowsers)
                if (ua.Contains(t, StringComparison.OrdinalIgnoreCase))
                    return "other";
            // A ', Version/4.0 Chrome/' UA is not Chrome itself.
            if (!ua.Contains("Version/4.0 Chrome/", StringComparison.Ordinal))
                return "chrome";
            return "other";
        }
        // Outside iOS and Android, only a Macintosh UA with Safari/ and no Chrome/ is "safari".
        // Windows, Linux, desktop Chrome and unknown agents all read as "chrome".
        return ua.Contains("Macintosh", StringComparison.Ordinal)
            && ua.Contains("Safari/", StringComparison.Ordinal)
            && !ua.Contains("Chrome/", StringComparison.Ordinal)
                ? "safari" : "chrome";
    }

    /// <summary>Android browsers that are not Chrome.</summary>
    private static readonly string[] OtherAndroidBrowsers =
    [
        "SamsungBrowser/", "OPR/", "OPT/", "Opera", "Firefox/", "EdgA/",
        "MiuiBrowser/", "HuaweiBrowser/", "HeyTapBrowser/", "VivoBrowser/",
        "UCBrowser/", "UBrowser/", "PHX/", "Puffin/", "YaBrowser/", "Brave/", "DuckDuckGo/",
    ];

    /// <summary>
    /// Builds the redirection page by filling two markers in the bridge.html template. If the asset
    /// is missing, the template is empty and so is the returned page.
    /// </summary>
    public static string BridgePage(string? nameOrigin, string? typedHost, int httpsPort, string pathAndQuery,
        string? userAgent = null, bool preparing = false)
    {
        // Everything the redirection page knows becomes JSON, never string concat, inside a <script>
        // block.
        var asset = PhoneStocktakeAssets.Get("bridge.html");
        var html = asset is null ? string.Empty : Encoding.UTF8.GetString(asset.Bytes);
        var ipHref = RedirectTarget(typedHost, null, httpsPort, pathAndQuery);
        // Without a name origin, both name fields are null and serialize as JSON null. The
        // property names go into the JSON exactly as written here, so the page script must read
        // these same names.
        var payload = new
        {
            nameHref = nameOrigin is null ? null : RedirectTarget(typedHost, nameOrigin, httpsPort, pathAndQuery),
            nameProbeHref = nameOrigin is null ? null : nameOrigin + "/api/net/probe",
            ipHref,
            ipProbeHref = RedirectTarget(typedHost, null, httpsPort, "/api/net/probe"),
            reportPath = BridgeReportPath,
            statePath = BridgeStatePath,
            nameMs = BridgeNameProbeMs,
            ipMs = BridgeIpProbeMs,
            prepareMs = BridgePrepareMs,
            // A re-visit finds its stocktake already preparing.
            preparing,
            browser = BrowserKind(userAgent),
        };
        return html.Replace("__BRIDGE__", System.Text.Json.JsonSerializer.Serialize(payload))
            .Replace("__IPHREF__", WebUtility.HtmlEncode(ipHref));
    }

    /// <summary>Two visits within this window count once.</summary>
    public static readonly TimeSpan BridgeSecureSeenWindow = TimeSpan.FromSeconds(60);

    /// <summary>
    /// 32 random bytes encode to 44 Base64 characters ending in one '='. Trimming it leaves 43, and
    /// swapping + and / for - and _ gives the URL-safe alphabet, so the token fits a cookie or
    /// header unescaped.
    /// </summary>
    public static string NewDeviceToken()
    {
        var bytes = RandomNumberGenerator.GetBytes(32);
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// SHA-256 over the UTF-8 bytes, returned as 64 lowercase hex characters; null hashes the same
    /// as an empty string.
    /// </summary>
    public static string HashToken(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token ?? string.Empty))).ToLowerInvariant();

    /// <summary>
    /// Each of the 20 random bytes picks a character by its remainder over the 31-character
    /// alphabet: byte 200 gives 200 % 31 = 14, which is 'r'. The result is always 20 letters and
    /// digits, inside the 8–64 range that TryParseJoin accepts.
    /// </summary>
    public static string NewSessionKey()
    {
        var b = RandomNumberGenerator.GetBytes(20);
        var sb = new StringBuilder(20);
        foreach (var v in b)
            sb.Append(KeyAlphabet[v % KeyAlphabet.Length]);
        return sb.ToString();
    }

    public static bool KeyMatches(string expected, string given)
    {
        // An empty value on either side never matches, so an unset expected key cannot be met by
        // an empty one.
        if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(given))
            return false;
        var a = Encoding.UTF8.GetBytes(expected);
        var b = Encoding.UTF8.GetBytes(given);
        // For equal-length inputs, FixedTimeEquals takes the same time wherever they differ; the
        // length check before it answers mismatched lengths at once.
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>The join page's permanent path — <c>/j/{id}-{key}</c>. One slug, no query string.</summary>
    public static string JoinPath(int auditId, string key) => $"/j/{auditId}-{key}";

    /// <summary>The supervisor's address — <c>/s/{id}-{key}</c>, under its own key.</summary>
    public static string SupervisorJoinPath(int auditId, string key) => $"/s/{auditId}-{key}";

    /// <summary>The name leg is the default address only once a phone has proven it.</summary>
    public static bool PreferNameByDefault(bool nameAvailable, bool provenByPhone) => nameAvailable && provenByPhone;

    /// <summary>
    /// Splits at the first dash, so "7-abcd2345" gives audit 7 and key "abcd2345". A leading dash,
    /// a trailing dash, an id that is not a positive int, or a key outside 8–64 letters or digits
    /// all give false. A second dash lands in the key and fails the character test. Both outputs
    /// are reset first, so a false return leaves 0 and an empty key.
    /// </summary>
    public static bool TryParseJoin(string? slug, out int auditId, out string key)
    {
        auditId = 0;
        key = string.Empty;
        if (string.IsNullOrWhiteSpace(slug))
            return false;
        var dash = slug.IndexOf('-');
        if (dash <= 0 || dash == slug.Length - 1)
            return false;
        if (!int.TryParse(slug.AsSpan(0, dash), out auditId) || auditId <= 0)
            return false;
        // The key is trimmed before its length and characters are judged, and char.IsLetterOrDigit
        // accepts non-ASCII letters and digits too.
        key = slug[(dash + 1)..].Trim();
        return key.Length is >= 8 and <= 64 && key.All(char.IsLetterOrDigit);
    }

    public static string JoinUrl(IPAddress ip, int port, int auditId, string key)
    {
        var host = ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? $"[{ip}]" : ip.ToString();
        return $"https://{host}:{port}{JoinPath(auditId, key)}";
    }

    public static string SupervisorJoinUrl(IPAddress ip, int port, int auditId, string key)
    {
        // Brackets the host the same way JoinUrl does, but builds the supervisor path.
        var host = ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? $"[{ip}]" : ip.ToString();
        return $"https://{host}:{port}{SupervisorJoinPath(auditId, key)}";
    }

    /// <summary>Normalized for comparison and storage: trimmed, inner whitespace collapsed, bounded —
    /// so the same computer is recognized under trivially different typing, and a paste of
    /// seriously long text cannot become a giant modal or dropdown entry.</summary>
    public static string CleanName(string? name)
    {
        // Null or whitespace-only input becomes empty, and SameName treats an empty name as never
        // matching.
        if (string.IsNullOrWhiteSpace(name))
            return string.Empty;
        // A name is one line by definition: CR/LF/tab collapse.
        var t = System.Text.RegularExpressions.Regex.Replace(
            name.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' '), @"\s+", " ").Trim();
        // "  Front desk\r\n PC " becomes "Front desk PC". Anything longer than 40 characters is
        // cut off, not ellipsized.
        return t.Length <= MaxNameLength ? t : t[..MaxNameLength];
    }

    /// <summary>A phone is the same phone when the exact pair «user agent + IP» matches — both
    /// trimmed and bounded. Empty input is never "the same": two unknown phones must not merge
    /// into one row.</summary>
    public static bool SamePhone(string? oldAgent, string? oldIp, string? agent, string? ip)
    {
        // The new values are bounded the same way as the old ones before comparing, so a stored
        // value cut at 500 or 45 characters still matches its source. A blank agent or IP on the
        // new side gives false.
        var a = Bound(agent, 500);
        var i = Bound(ip, 45);
        return a.Length > 0 && i.Length > 0 && a == Bound(oldAgent, 500) && i == Bound(oldIp, 45);
    }

    public static bool SameName(string? a, string? b)
    {
        // Compared after cleaning and ignoring case, so "Front  Desk" and "front desk" match; two
        // blank names never do.
        var x = CleanName(a);
        var y = CleanName(b);
        return x.Length > 0 && string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The name leg alone serves when there is no door port, the name is available and proven,
    /// and the connection is not plain HTTP.</summary>
    public static bool NameWithoutDoor(int doorPort, bool nameProven, bool nameAvailable, bool plainHttp) =>
        doorPort == 0 && nameProven && nameAvailable && !plainHttp;

    /// <summary>Only private / loopback / link-local space may reach the phone door. On 0.0.0.0, IPv6
    /// listeners include IPv4 mapped requests, and an unfiltered listener makes the firewall rule the
    /// only thing standing between the shop LAN and the internet.</summary>
    public static bool IsPrivateOrLocal(IPAddress? ip)
    {
        // Null counts as not local.
        if (ip is null)
            return false;
        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();
        // Loopback covers 127.x and ::1.
        if (IPAddress.IsLoopback(ip))
            return true;
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            // Only genuinely local IPv6 space.
            return ip.IsIPv6LinkLocal || ip.IsIPv6UniqueLocal || ip.IsIPv6SiteLocal;
        var b = ip.GetAddressBytes();
        if (b.Length != 4)
            return false;
        return b[0] == 10                                   // 10.0.0.0/8
            || (b[0] == 172 && b[1] is >= 16 and <= 31)     // 172.16.0.0/12
            || (b[0] == 192 && b[1] == 168)                 // 192.168.0.0/16
            || (b[0] == 169 && b[1] == 254)                 // link-local
            || (b[0] == 100 && b[1] is >= 64 and <= 127);   // 100.64.0.0/10 (CGNAT)
    }

    /// <summary>
    /// Masks the key in a join or supervisor path: "/j/7-abcd2345?x=1" becomes "/j/7-…?x=1". The id
    /// and any query string stay.
    /// </summary>
    public static string LogPath(string? path) =>
        System.Text.RegularExpressions.Regex.Replace(path ?? string.Empty, @"(/\d+-)[^/?]+", "$1…");

    /// <summary>The label that tells operators apart when two phones share a name — model plus
    /// browser, e.g. «Samsung SM-A566E · Chrome». Only ever semantic text, never the raw UA.</summary>
    public static string DeviceLabel(string? userAgent, string? hintModel = null)
    {
        var ua = userAgent ?? string.Empty;
        // A supplied model hint wins; the user agent is parsed for a model only when the hint
        // cleans to empty.
        var model = CleanModel(hintModel);
        if (model.Length == 0)
        {
            if (ua.Contains("iPhone", StringComparison.OrdinalIgnoreCase)) model = "iPhone";
            else if (ua.Contains("iPad", StringComparison.OrdinalIgnoreCase)) model = "iPad";
            else
            {
                // `(?:[a-z]{2}[-_][a-z]{2};\s*)?` skips an optional locale token: `en-US` with a hyphen
                // or `en_US` with an underscore.
                var m = System.Text.RegularExpressions.Regex.Match(ua,
                    @"Android\s[\d.]+;\s*(?:[a-z]{2}[-_][a-z]{2};\s*)?([^;)]+?)(?:\s+Build|\)|;)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // "Linux; Android 14; SM-A566E Build/…" captures "SM-A566E". A reduced "Android
                // 10; K)" captures "K", which CleanModel empties. Because this branch matched, the
                // generic "Android" fallback is skipped, and the label ends up as the browser
                // alone.
                if (m.Success) model = CleanModel(m.Groups[1].Value);
                else if (ua.Contains("Android", StringComparison.OrdinalIgnoreCase)) model = "Android";
                else if (ua.Contains("Windows", StringComparison.OrdinalIgnoreCase)) model = "Windows";
            }
        }
        // Adds a brand where BrandFor knows one, so SM-A566E becomes Samsung SM-A566E.
        model = BrandFor(model);

        // Order matters because most of these UAs also contain Chrome or Safari. Samsung Internet,
        // Edge and Opera are therefore tested first, and Chrome is tested before Safari.
        var browser = ua.Contains("SamsungBrowser", StringComparison.OrdinalIgnoreCase) ? "Samsung Internet"
            : ua.Contains("EdgA", StringComparison.Ordinal) || ua.Contains("Edg/", StringComparison.Ordinal) ? "Edge"
            : ua.Contains("OPR/", StringComparison.Ordinal) || ua.Contains("Opera", StringComparison.OrdinalIgnoreCase) ? "Opera"
            : ua.Contains("Firefox", StringComparison.OrdinalIgnoreCase) || ua.Contains("FxiOS", StringComparison.Ordinal) ? "Firefox"
            : ua.Contains("CriOS", StringComparison.Ordinal) || ua.Contains("Chrome", StringComparison.OrdinalIgnoreCase) ? "Chrome"
            : ua.Contains("Safari", StringComparison.OrdinalIgnoreCase) ? "Safari"
            : string.Empty;

        // Joins whatever survived: with both parts the result is «model · browser», and with one
        // part it is just that part.
        var label = model.Length > 0 && browser.Length > 0 ? model + " · " + browser
            : model.Length > 0 ? model : browser;
        // Nothing identifying survived: the device is unknown.
        return label.Length > 0 ? label : "جهاز غير معروف";
    }

    private static string CleanModel(string? s)
    {
        // Collapses whitespace, drops the literal K, and caps the result at 60 characters.
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        var m = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
        // `K` is a privacy placeholder, not a model: a constant must never populate a column.
        if (string.Equals(m, "K", StringComparison.Ordinal)) return string.Empty;
        return m.Length <= 60 ? m : m[..60];
    }

    /// <summary>Brand for the few manufacturers whose marketing name carries no brand word of its own.
    /// Conservative by design: only prefixes/patterns with an unmistakable single owner are touched.</summary>
    private static string BrandFor(string model)
    {
        // Empty stays empty, so an unknown model gains no brand.
        if (model.Length == 0) return model;
        // Tests run in order and the first hit returns: SM- adds Samsung, CPH adds OPPO and RMX
        // adds Realme. The Xiaomi pattern matches M plus four digits, 2 plus six or more digits,
        // Redmi, Mi or POCO. Names starting with Redmi or POCO are then excluded and keep their
        // own wording, so only a name like M1903F10G becomes Xiaomi M1903F10G.
        if (model.StartsWith("SM-", StringComparison.OrdinalIgnoreCase)) return "Samsung " + model;
        if (model.StartsWith("CPH", StringComparison.OrdinalIgnoreCase)) return "OPPO " + model;
        if (model.StartsWith("RMX", StringComparison.OrdinalIgnoreCase)) return "Realme " + model;
        // Xiaomi model codes such as "2312DRAAAG" or "M1903F10G".
        if (System.Text.RegularExpressions.Regex.IsMatch(model, @"^(M\d{4}|2\d{6,}|Redmi|Mi |POCO)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            && !model.StartsWith("Redmi", StringComparison.OrdinalIgnoreCase)
            && !model.StartsWith("POCO", StringComparison.OrdinalIgnoreCase))
            return "Xiaomi " + model;
        // V followed by four digits, such as V2231, becomes vivo V2231.
        if (System.Text.RegularExpressions.Regex.IsMatch(model, @"^V\d{4}", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return "vivo " + model;
        if (model.StartsWith("Pixel", StringComparison.OrdinalIgnoreCase)) return "Google " + model;
        return model;
    }

    /// <summary>Trimmed and cut to at most <paramref name="max"/> characters.</summary>
    internal static string Bound(string? s, int max)
    {
        // Null becomes empty, and trimming happens before the cut, so the cap counts only real
        // content.
        var t = (s ?? string.Empty).Trim();
        return t.Length <= max ? t : t[..max];
    }
}
