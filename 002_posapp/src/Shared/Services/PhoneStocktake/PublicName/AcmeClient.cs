/*
 * Drives a certificate-authority account through signed HTTP POSTs. The directory is fetched once
 * and cached, and each request body is signed by AcmeJws with the account key and a single-use
 * nonce. The account URL (Kid) identifies every request after registration. A caller normally runs
 * EnsureAccountAsync and NewOrderAsync, then fetches, triggers and waits on each authorization,
 * and finishes with FinalizeAsync, WaitOrderAsync and DownloadCertificateAsync. Every signed call
 * passes through PostRawAsync, which draws nonces from a small queue refilled from each response's
 * Replay-Nonce header and turns server problem documents into AcmeException.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace pos_app.Shared.Services.PhoneStocktake.PublicName;

/// <summary>خطأ ACME مُهيكل (RFC 8555 §6.7 — type/detail/status).</summary>
public sealed class AcmeException : Exception
{
    /// <summary>
    /// Problem type URN from the server, or a fixed serverInternal or malformed URN when the client
    /// raised the error itself.
    /// </summary>
    public string Type { get; }
    /// <summary>
    /// HTTP status of the failed response, or 0 when the client rejected a directory body it had
    /// already read.
    /// </summary>
    public int Status { get; }
    public TimeSpan? RetryAfter { get; }

    public AcmeException(string type, string detail, int status, TimeSpan? retryAfter = null)
        : base(detail)
    {
        Type = type;
        Status = status;
        RetryAfter = retryAfter;
    }

    /// <summary>
    /// Only the suffix is compared, ordinally, so an empty Type from a problem document without a
    /// type field makes all three flags false.
    /// </summary>
    public bool IsBadNonce => Type.EndsWith(":badNonce", StringComparison.Ordinal);
    public bool IsRateLimited => Type.EndsWith(":rateLimited", StringComparison.Ordinal);
    public bool IsAccountGone => Type.EndsWith(":accountDoesNotExist", StringComparison.Ordinal);
}

/// <summary>دليل الخادم (RFC 8555 §7.1.1).</summary>
public sealed class AcmeDirectory
{
    public string NewNonce { get; init; } = "";
    public string NewAccount { get; init; } = "";
    public string NewOrder { get; init; } = "";
    public bool ExternalAccountRequired { get; init; }
}

/// <summary>تحدٍّ ACME (RFC 8555 §8).</summary>
public sealed class AcmeChallenge
{
    public string Type { get; init; } = "";
    public string Url { get; init; } = "";
    public string Token { get; init; } = "";
    /// <summary>pending/processing/valid/invalid.</summary>
    public string Status { get; init; } = "";
    public string? Error { get; init; }
}

/// <summary>تفويض لهوية واحدة.</summary>
public sealed class AcmeAuthorization
{
    public string Url { get; init; } = "";
    public string Status { get; init; } = "";
    public string Identifier { get; init; } = "";
    public List<AcmeChallenge> Challenges { get; init; } = new();
    public string? Error { get; init; }

    /// <summary>
    /// First challenge whose type is exactly dns-01, compared case-sensitively, or null when the
    /// server offered none.
    /// </summary>
    public AcmeChallenge? Dns01 => Challenges.Find(c => c.Type == "dns-01");
}

/// <summary>طلب شهادة (RFC 8555 §7.1.3).</summary>
public sealed class AcmeOrder
{
    public string Url { get; init; } = "";
    public string Status { get; init; } = "";
    public string Finalize { get; init; } = "";
    public List<string> Authorizations { get; init; } = new();
    /// <summary>عنوان PEM بعد الاكتمال.</summary>
    public string? Certificate { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// عميل ACME (RFC 8555) بـJWS-ECDSA المُنفَّذ في AcmeJws: الدليل، الحساب
/// (مع EAB لـZeroSSL/GTS)، الطلب، التحدي، الـCSR، وتنزيل الشهادة.
/// </summary>
public sealed class AcmeClient
{
    private readonly HttpClient _http;
    private readonly string _directoryUrl;
    private readonly ECDsa _key;
    private readonly Action<string>? _log;
    /// <summary>
    /// Unused nonces taken from Replay-Nonce headers; TakeNonce keeps at most five, and NonceAsync
    /// hands each one out once.
    /// </summary>
    private readonly ConcurrentQueue<string> _nonces = new();
    /// <summary>
    /// Filled by the first DirectoryAsync call and never refreshed for the life of this client.
    /// </summary>
    private AcmeDirectory? _dir;
    /// <summary>عنوان الحساب بعد التسجيل أو الربط.</summary>
    public string? Kid { get; private set; }

    public AcmeClient(HttpClient http, string directoryUrl, ECDsa accountKey, string? kid = null,
        Action<string>? log = null)
    {
        _http = http;
        _directoryUrl = directoryUrl;
        _key = accountKey;
        // A known account URL here makes EnsureAccountAsync return at once without calling
        // newAccount.
        Kid = kid;
        _log = log;
    }

    public async Task<AcmeDirectory> DirectoryAsync(CancellationToken ct)
    {
        if (_dir != null) return _dir;
        using var res = await _http.GetAsync(_directoryUrl, ct).ConfigureAwait(false);
        var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
            throw new AcmeException("urn:ietf:params:acme:error:serverInternal",
                $"الدليل {(int)res.StatusCode}: {Trim(text)}", (int)res.StatusCode);
        var j = JsonNode.Parse(text) as JsonObject
                ?? throw new AcmeException("urn:ietf:params:acme:error:malformed", "الدليل ليس JSON", 0);
        // The directory response may carry a nonce, so it is queued before the first signed POST
        // needs one.
        TakeNonce(res);
        _dir = new AcmeDirectory
        {
            NewNonce = Str(j, "newNonce"),
            NewAccount = Str(j, "newAccount"),
            NewOrder = Str(j, "newOrder"),
            ExternalAccountRequired = j["meta"]?["externalAccountRequired"]?.GetValue<bool>() ?? false,
        };
        // Later calls need all three endpoints, so a directory missing any of them fails now with
        // status 0 rather than at first use.
        if (_dir.NewNonce.Length == 0 || _dir.NewAccount.Length == 0 || _dir.NewOrder.Length == 0)
            throw new AcmeException("urn:ietf:params:acme:error:malformed",
                "الدليل ناقص (newNonce/newAccount/newOrder)", 0);
        return _dir;
    }

    /// <summary>يسجّل الحساب (أو يعيد الربط إن كان موجوداً). eab: JSON EAB.</summary>
    public async Task<string> EnsureAccountAsync(string? contact, JsonObject? eab, CancellationToken ct)
    {
        // Once Kid is set, either by the constructor or by an earlier call, contact and eab are
        // ignored.
        if (!string.IsNullOrEmpty(Kid)) return Kid;
        var dir = await DirectoryAsync(ct).ConfigureAwait(false);
        var body = new JsonObject { ["termsOfServiceAgreed"] = true };
        if (!string.IsNullOrWhiteSpace(contact))
            body["contact"] = new JsonArray(contact);
        // Deep-cloned because a JsonNode can belong to only one parent, and the caller's object
        // may already sit in another tree.
        if (eab != null)
            body["externalAccountBinding"] = eab.DeepClone();
        // useJwk signs with the public key instead of a key ID, because no account URL exists yet;
        // the parsed body is discarded.
        using var res = (await PostAsync(dir.NewAccount, body, useJwk: true, ct).ConfigureAwait(false)).Item1;
        var loc = res.Headers.Location?.ToString();
        if (string.IsNullOrEmpty(loc))
            throw new AcmeException("urn:ietf:params:acme:error:malformed",
                "لا عنوان حساب (Location) في ردّ newAccount", (int)res.StatusCode);
        Kid = loc;
        // A 200 means the server matched an existing account for this key; any other success
        // status is logged as a new account.
        _log?.Invoke("حساب ACME: " + (res.StatusCode == HttpStatusCode.OK ? "قائم" : "جديد"));
        return Kid;
    }

    public async Task<AcmeOrder> NewOrderAsync(string dnsName, CancellationToken ct)
    {
        var dir = await DirectoryAsync(ct).ConfigureAwait(false);
        var body = new JsonObject
        {
            ["identifiers"] = new JsonArray(new JsonObject { ["type"] = "dns", ["value"] = dnsName })
        };
        // Signed with Kid, so the account URL must be set first, either through EnsureAccountAsync
        // or the constructor.
        var (res, node) = await PostAsync(dir.NewOrder, body, false, ct).ConfigureAwait(false);
        using (res)
        {
            // The order body carries no URL of its own, so the Location header becomes
            // AcmeOrder.Url for later polling.
            var loc = res.Headers.Location?.ToString() ?? "";
            if (loc.Length == 0)
                throw new AcmeException("urn:ietf:params:acme:error:malformed", "لا عنوان طلب (Location) في ردّ newOrder", (int)res.StatusCode);
            return ParseOrder(loc, node as JsonObject);
        }
    }

    public async Task<AcmeOrder> GetOrderAsync(string url, CancellationToken ct)
    {
        var (res, node) = await PostAsync(url, null, false, ct).ConfigureAwait(false);
        using (res)
            return ParseOrder(url, node as JsonObject);
    }

    public async Task<AcmeAuthorization> GetAuthorizationAsync(string url, CancellationToken ct)
    {
        var (res, node) = await PostAsync(url, null, false, ct).ConfigureAwait(false);
        using (res)
            return ParseAuthorization(url, node as JsonObject);
    }

    public async Task<AcmeChallenge> TriggerChallengeAsync(string challengeUrl, CancellationToken ct)
    {
        // An empty JSON object, unlike the null payload of a plain fetch, asks the server to start
        // validation; the result is the challenge's state at that moment.
        var (res, node) = await PostAsync(challengeUrl, new JsonObject(), false, ct).ConfigureAwait(false);
        using (res)
            return ParseChallenge(node as JsonObject);
    }

    /// <summary>يستطلع التفويض حتى pending خروجاً؛ يحترم Retry-After.</summary>
    public async Task<AcmeAuthorization> WaitAuthorizationAsync(string url, TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        for (;;)
        {
            var (res, node) = await PostAsync(url, null, false, ct).ConfigureAwait(false);
            AcmeAuthorization auth;
            TimeSpan wait;
            using (res)
            {
                auth = ParseAuthorization(url, node as JsonObject);
                // Retry-After is honoured only between 0 and 30 seconds; otherwise the wait is 2
                // seconds, so a 60-second header still gives 2 seconds.
                wait = RetryAfter(res, TimeSpan.FromSeconds(2));
            }
            // Any status other than pending or processing ends the loop, including an empty status
            // from an unparseable body.
            if (auth.Status is not ("pending" or "processing")) return auth;
            // Past the deadline the last authorization is returned, not an exception, so callers
            // must check Status. The deadline is tested only after a fetch, so the total time can
            // exceed timeout by one wait plus one request.
            if (DateTime.UtcNow > deadline) return auth;
            await Task.Delay(wait, ct).ConfigureAwait(false);
        }
    }

    /// <summary>يرسل CSR (DER). عند valid يُكمل بـcertificate URL.</summary>
    public async Task<AcmeOrder> FinalizeAsync(AcmeOrder order, byte[] csrDer, CancellationToken ct)
    {
        var body = new JsonObject { ["csr"] = AcmeJws.Base64Url(csrDer) };
        // The response is parsed against the original order URL, which keeps Url usable for
        // WaitOrderAsync.
        var (res, node) = await PostAsync(order.Finalize, body, false, ct).ConfigureAwait(false);
        using (res)
            return ParseOrder(order.Url, node as JsonObject);
    }

    public async Task<AcmeOrder> WaitOrderAsync(string url, TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        for (;;)
        {
            var (res, node) = await PostAsync(url, null, false, ct).ConfigureAwait(false);
            AcmeOrder order;
            TimeSpan wait;
            using (res)
            {
                order = ParseOrder(url, node as JsonObject);
                wait = RetryAfter(res, TimeSpan.FromSeconds(2));
            }
            // Only valid and invalid stop early, so a ready or processing order is polled until
            // the deadline.
            if (order.Status is "valid" or "invalid") return order;
            if (DateTime.UtcNow > deadline) return order;
            await Task.Delay(wait, ct).ConfigureAwait(false);
        }
    }

    /// <summary>يجلب سلسلة الشهادة PEM.</summary>
    public async Task<string> DownloadCertificateAsync(string certificateUrl, CancellationToken ct)
    {
        // Requests the PEM chain and uses the raw text, because the parsed node is null for a
        // non-JSON content type.
        var (res, _, text) = await PostRawAsync(certificateUrl, null, false,
            "application/pem-certificate-chain", ct).ConfigureAwait(false);
        using (res)
        {
            // A success status whose body lacks a certificate marker is treated as malformed.
            if (!text.Contains("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal))
                throw new AcmeException("urn:ietf:params:acme:error:malformed", "ردّ الشهادة ليس PEM", (int)res.StatusCode);
            return text;
        }
    }

    /// <summary>POST JWS مع إعادة المحاولة عند badNonce (≤3).</summary>
    private async Task<(HttpResponseMessage Response, JsonNode? Body)> PostAsync(
        string url, JsonNode? payload, bool useJwk, CancellationToken ct)
    {
        // Asks for JSON and drops the raw text, keeping the response and the parsed node.
        var PK = await PostRawAsync(url, payload, useJwk, "application/json", ct).ConfigureAwait(false);
        return (PK.Item1, PK.Item2);
    }

    /// <summary>
    /// POST JWS موقّع مع إعادة المحاولة عند badNonce. يعيد الرد + الجسم المحلّل + الجسم الخام النصي؛
    /// الفشل الآخر يُرمى كـ<see cref="AcmeException"/>.
    /// </summary>
    private async Task<(
        HttpResponseMessage Response,
        JsonNode? Body,
        string RawBody
        )
        > PostRawAsync(
            string url,
            JsonNode? payload,
            bool useJwk,
            string accept,
            CancellationToken ct
        )
    {
        // A badNonce resend is allowed while attempt is below 4, so one call sends at most four
        // requests: the first plus three retries.
        var attempt = 1;
        for (;;)
        {
            // Each pass takes a new nonce and makes a new signature, because the rejected nonce
            // cannot be used again.
            var nonce = await NonceAsync(ct).ConfigureAwait(false);
            var jws = AcmeJws.Sign(_key, url, nonce, useJwk ? null : Kid, payload);
            // The request is disposed at the end of each pass; a successful response is returned
            // undisposed, so the caller owns it.
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(jws, Encoding.UTF8),
            };
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/jose+json");
            req.Headers.Accept.ParseAdd(accept);
            var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // Nonces are queued from failed responses too, so a badNonce retry can usually skip
            // the extra HEAD request.
            TakeNonce(res);
            var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (res.IsSuccessStatusCode)
            {
                JsonNode? n = null;
                // The body is parsed whenever the media type contains json, ignoring case, so both
                // application/json and problem+json qualify.
                if (
                    (res.Content.Headers.ContentType?.MediaType ?? "").Contains(
                        "json",
                        StringComparison.OrdinalIgnoreCase
                    )
                )
                {
                    try
                    {
                        n = JsonNode.Parse(text);
                    }
                    catch { }
                }
                return (res, n, text);
            }
            // The exception is built before disposing, while the Retry-After header can still be
            // read.
            var ex = Problem(text, (int)res.StatusCode, RetryAfterHeader(res));
            res.Dispose();
            if (ex.IsBadNonce && attempt < 4)
            {
                _log?.Invoke("badNonce — يُعاد الطلب بـnonce جديد");
                attempt++;
                continue;
            }
            throw ex;
        }
    }

    private async Task<string> NonceAsync(CancellationToken ct)
    {
        // Queued nonces are used first, so a HEAD to newNonce is sent only when the queue is
        // empty; that path also loads the directory if needed.
        if (_nonces.TryDequeue(out var nonce))
            return nonce;
        var dir = await DirectoryAsync(ct).ConfigureAwait(false);
        using var req = new HttpRequestMessage(HttpMethod.Head, dir.NewNonce);
        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        TakeNonce(res);
        if (_nonces.TryDequeue(out nonce))
            return nonce;
        // A HEAD response without a usable Replay-Nonce fails with that response's status.
        throw new AcmeException(
            "urn:ietf:params:acme:error:serverInternal",
            "لا Replay-Nonce من الخادم",
            (int)res.StatusCode
        );
    }

    private void TakeNonce(HttpResponseMessage res)
    {
        if (!res.Headers.TryGetValues("Replay-Nonce", out var vals))
            return;
        foreach (var v in vals)
        {
            if (string.IsNullOrWhiteSpace(v))
                continue;
            // The oldest nonces are dropped first: with five queued, one is removed and the new
            // one added, so the count stays at five.
            while (_nonces.Count > 4)
                _nonces.TryDequeue(out _);
            _nonces.Enqueue(v.Trim());
        }
    }

    private static TimeSpan RetryAfter(HttpResponseMessage res, TimeSpan fallback)
    {
        var d = res.Headers.RetryAfter?.Delta;
        // Used only to space polls: an absent, date-form, zero, negative or 30-seconds-plus value
        // falls back.
        if (d is { } t && t > TimeSpan.Zero && t < TimeSpan.FromSeconds(30))
            return t;
        return fallback;
    }

    /// <summary>Retry-After الخام — المدى (الحدّ الأدنى للنداء التالي).</summary>
    private static TimeSpan? RetryAfterHeader(HttpResponseMessage res)
    {
        var h = res.Headers.RetryAfter;
        // A positive delta is used as is; otherwise a future HTTP date becomes the time left from
        // now, and anything else gives null.
        return h?.Delta is { } d && d > TimeSpan.Zero ? d : h?.Date is { } dt && dt > DateTimeOffset.UtcNow ? dt - DateTimeOffset.UtcNow : null;
    }

    /// <summary>خطأ عابر: نقل HTTP/انتهاء/خادم ≥500 أو حساب مفقود.</summary>
    public static bool IsTransient(Exception ex) =>
        ex is AcmeException { Status: >= 500 } or AcmeException { IsAccountGone: true }
            or HttpRequestException or TaskCanceledException or IOException
            or System.Net.Sockets.SocketException;

    private static AcmeException Problem(string text, int status, TimeSpan? retryAfter)
    {
        try
        {
            // A problem document without detail uses the trimmed raw body as the message, and one
            // without type gets an empty Type.
            if (JsonNode.Parse(text) is JsonObject o)
                return new AcmeException(Str(o, "type"), Str(o, "detail").Length > 0 ? Str(o, "detail") : Trim(text), status, retryAfter);
        }
        catch { }
        // Non-JSON or non-object bodies, such as HTML error pages, become serverInternal with the
        // status and trimmed text.
        return new AcmeException("urn:ietf:params:acme:error:serverInternal", $"HTTP {status}: {Trim(text)}", status, retryAfter);
    }

    /// <summary>
    /// Missing fields become empty strings and empty authorization URLs are dropped, so a null body
    /// yields an order with empty Status and no authorizations.
    /// </summary>
    private static AcmeOrder ParseOrder(string url, JsonObject? j) => new()
    {
        Url = url,
        Status = Str(j, "status"),
        Finalize = Str(j, "finalize"),
        Certificate = j?["certificate"]?.GetValue<string>(),
        Error = j?["error"]?["detail"]?.GetValue<string>(),
        Authorizations = (j?["authorizations"] as JsonArray)?.Select(x => x?.GetValue<string>() ?? "")
            .Where(s => s.Length > 0).ToList() ?? new(),
    };

    /// <summary>
    /// Identifier keeps only the value, such as the DNS name, not its type.
    /// </summary>
    private static AcmeAuthorization ParseAuthorization(string url, JsonObject? j) => new()
    {
        Url = url,
        Status = Str(j, "status"),
        Identifier = Str(j?["identifier"] as JsonObject, "value"),
        Error = j?["error"]?["detail"]?.GetValue<string>(),
        Challenges = (j?["challenges"] as JsonArray)?.Select(c => ParseChallenge(c as JsonObject)).ToList() ?? new(),
    };

    private static AcmeChallenge ParseChallenge(JsonObject? j) => new()
    {
        Type = Str(j, "type"),
        Url = Str(j, "url"),
        Token = Str(j, "token"),
        Status = Str(j, "status"),
        Error = j?["error"]?["detail"]?.GetValue<string>(),
    };

    /// <summary>
    /// A null object or missing key gives an empty string, which callers treat as absent.
    /// </summary>
    private static string Str(JsonObject? j, string key) => j?[key]?.GetValue<string>() ?? string.Empty;
    /// <summary>
    /// Caps server text at 300 characters for exception messages; shorter text is kept whole.
    /// </summary>
    private static string Trim(string s) => s.Length > 300 ? s[..300] : s;
}
