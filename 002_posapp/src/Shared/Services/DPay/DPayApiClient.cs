/*
 * Calls the payment gateway's REST endpoints over one shared HttpClient and turns every outcome
 * into a DPayResult instead of an exception. GetPayMethodsAsync reads the method catalog with a
 * tolerant hand-written parser. GetPayMethodsCachedAsync keeps its last successful result in
 * static fields for five minutes, keyed on base URL and token. Each session call builds a
 * bearer-authenticated request and hands it to the private SendAsync, which sends it through
 * DPayErrorMapper on HTTP failure and rejects empty bodies. It then deserializes either the bare
 * body or an object found under an envelope key. The client, cache and lock are static, so every
 * instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace pos_app.Shared.Services.DPay
{
    /// <summary>
    /// Strongly-typed DPay client for the pay-method catalog and the session
    /// lifecycle (open for the Edfali wallet or MobiCash, status, verify).
    /// Each gateway requires its own `pay_method` value on
    /// /payment/sessions/open; the status and verify calls are shared.
    ///
    /// All methods return DPayResult&lt;T&gt; — never throw on the wire, so
    /// callers don't need to switch on StatusCode.
    /// </summary>
    public class DPayApiClient
    {
        // Lazy singleton HttpClient — building HttpClient per call was a real
        // bug (socket exhaustion in long-running POS service) the moment we
        // started doing more than a single call per transaction. Lazy is
        // also Test_DPayApiClient's lever for swapping in a MessageHandler
        // stub via TestHttpClient.
        private static readonly Lazy<HttpClient> _httpLazy = new(() =>
        {
            // The 30-second timeout applies only to the lazily built client; a client placed in
            // TestHttpClient is used as given.
            var h = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            h.DefaultRequestHeaders.Accept.Clear();
            h.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return h;
        });

        // Test injection point: Test_DPayApiClient sets this to a client whose
        // handler stubs out the wire. Production code never assigns here.
        internal static HttpClient? TestHttpClient;

        /// <summary>
        /// Evaluated on every request, so setting or clearing TestHttpClient takes effect on the
        /// next call; the lazy client is only built if some request runs while no test client is
        /// set.
        /// </summary>
        private static HttpClient Http => TestHttpClient ?? _httpLazy.Value;

        /// <summary>
        /// Shared by request serialization in the open and verify calls and by response
        /// deserialization in SendAsync and TryUnwrapData. Null properties are left out of request
        /// bodies, and property names match regardless of case.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            NumberHandling = JsonNumberHandling.AllowReadingFromString  // Edfali returns "10" as string sometimes
        };

        // ============================================================
        // GET /pay-methods — dynamic catalog
        // ============================================================

        private static readonly object _methodsLock = new();
        /// <summary>
        /// MinValue counts as already expired, so the first cached call always goes to the network.
        /// </summary>
        private static DateTime _methodsCacheExpiry = DateTime.MinValue;
        private static readonly TimeSpan MethodsCacheTtl = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Served only when _methodsCacheKey matches the caller's key, so a list fetched for one
        /// base URL and token is not returned for another.
        /// </summary>
        private static List<DPayMethodInfo>? _methodsCache;
        private static string? _methodsCacheKey;

        /// <summary>
        /// Pulls the merchant's enabled pay-method catalog from DPay using the
        /// SAME token our other endpoints authenticate with. Lets the UI hide
        /// gateways that aren't wired up yet so clicking a dead button
        /// doesn't fail with a cryptic "no gateway" error.
        ///
        /// Returns OK with an empty list if DPay returns 200 with `[]` — that's
        /// the signal "merchant has no methods, block everything."
        /// </summary>
        public async Task<DPayResult<List<DPayMethodInfo>>> GetPayMethodsAsync(
            string baseUrl, string apiToken, CancellationToken ct = default)
        {
            var url = JoinUrl(baseUrl, "/pay-methods");

            // Disposed when the method returns, after the response has been fully read.
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiToken);

            try
            {
                using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                // The status code is kept in the result; the message and reason come from
                // DPayErrorMapper with the pay-methods operation and no specific gateway.
                if (!resp.IsSuccessStatusCode)
                {
                    var (msg, reason) = DPayErrorMapper.Map(
                        resp.StatusCode, body,
                        DPayErrorMapper.OperationKind.PayMethods,
                        DPayErrorMapper.GatewayKind.Unknown);
                    return DPayResult<List<DPayMethodInfo>>.Fail(msg, (int)resp.StatusCode, reason);
                }

                // A 200 with a blank body fails as EMPTY_BODY, unlike a body of [] which succeeds
                // with zero methods.
                if (string.IsNullOrWhiteSpace(body))
                    return DPayResult<List<DPayMethodInfo>>.Fail("استجابة فارِغة مِن خادِم DPay.",
                        (int)resp.StatusCode, "EMPTY_BODY");

                // Null here means the body was not JSON; the failure carries at most the first 200
                // characters of it.
                var methods = ParsePayMethodsFlexible(body);
                if (methods is null)
                    return DPayResult<List<DPayMethodInfo>>.Fail(
                        "شَكل استجابة /pay-methods غَير مُتَوَقَّع.\n" +
                        "الـ body: " + Truncate(body, 200),
                        (int)resp.StatusCode, "PARSE");

                return DPayResult<List<DPayMethodInfo>>.Ok(methods);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation through the caller's token counts as CANCELLED. An HttpClient
                // timeout also throws OperationCanceledException, but ct is not cancelled then, so
                // it falls through to the general handler below.
                return DPayResult<List<DPayMethodInfo>>.Fail("تَم إلغاء الطَّلَب.", null, "CANCELLED");
            }
            catch (Exception ex)
            {
                // Network and other exceptions carry no HTTP status code.
                var (msg, reason) = DPayErrorMapper.MapNetworkException(ex);
                return DPayResult<List<DPayMethodInfo>>.Fail(msg, null, reason);
            }
        }

        /// <summary>
        /// Cached variant of GetPayMethodsAsync — the enabled set is merchant-level
        /// config that rarely changes mid-shift, so re-fetching on every call is
        /// pure latency. 5-minute TTL covers admin changes without going stale for
        /// the whole shift; `forceRefresh` lets a caller bypass the cache when an
        /// admin change might have landed.
        /// </summary>
        public async Task<DPayResult<List<DPayMethodInfo>>> GetPayMethodsCachedAsync(
            string baseUrl, string apiToken, CancellationToken ct = default, bool forceRefresh = false)
        {
            // A null token gives the suffix "0". The token itself is not kept, only its hash code,
            // so base URL b with token t yields "b|" followed by t's hash code.
            var key = baseUrl + "|" + (apiToken?.GetHashCode().ToString() ?? "0");
            // The lock is held only for the read, because the network fetch below is awaited and
            // an await cannot sit inside a lock.
            lock (_methodsLock)
            {
                if (!forceRefresh && _methodsCache != null
                    && _methodsCacheKey == key && _methodsCacheExpiry > DateTime.UtcNow)
                    return DPayResult<List<DPayMethodInfo>>.Ok(_methodsCache);
            }

            // Runs outside the lock, so two callers that both miss will both fetch, and the later
            // success overwrites the earlier one.
            var fresh = await GetPayMethodsAsync(baseUrl, apiToken, ct).ConfigureAwait(false);
            // Only successful results are stored; a failure leaves any previous entry untouched
            // and is returned to the caller as is.
            if (fresh.Success && fresh.Data != null)
            {
                lock (_methodsLock)
                {
                    _methodsCache = fresh.Data;
                    _methodsCacheKey = key;
                    // The five minutes count from when the fetch completed, not from when it
                    // started.
                    _methodsCacheExpiry = DateTime.UtcNow.Add(MethodsCacheTtl);
                }
            }
            return fresh;
        }

        /// <summary>
        /// Drop the cached /pay-methods response — call when the operator changes
        /// the token/base URL in Settings, or after a forceRefresh round we want
        /// other consumers to see.
        ///
        /// Locked against the read path so a caller never sees a half-torn-down
        /// cache state (e.g. _methodsCacheExpiry already cleared but _methodsCache
        /// still populated). Without the lock, GetPayMethodsCachedAsync could pick
        /// up the pre-invalidation snapshot under a torn read.
        /// </summary>
        public static void InvalidateMethodsCache()
        {
            lock (_methodsLock)
            {
                // The key is left as it is; with the list null, the read path misses whatever the
                // key.
                _methodsCacheExpiry = DateTime.MinValue;
                _methodsCache = null;
            }
        }

        /// <summary>
        /// Defensive parser — DPay's /pay-methods has historically returned
        /// the list in a few shapes (a bare array, wrapped under "methods"
        /// or "data"). Probes all known wrappers and falls back to "any array
        /// property" so a new envelope doesn't blank out the catalog.
        /// Returns null when the body isn't JSON or no array was found,
        /// empty list when the array exists but is empty.
        /// </summary>
        private static List<DPayMethodInfo>? ParsePayMethodsFlexible(string body)
        {
            JsonDocument doc;
            // A parse failure returns null so the caller reports PARSE; the document is disposed
            // by the using block below.
            try { doc = JsonDocument.Parse(body); }
            catch (JsonException) { return null; }

            using (doc)
            {
                var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Array)
                    return ParseArrayElement(root);

                if (root.ValueKind == JsonValueKind.Object)
                {
                    // Probe the known wrappers first.
                    foreach (var key in new[] { "methods", "data", "results", "items", "pay_methods", "payment_methods" })
                    {
                        // The first listed key holding an array wins, even if it is empty. For
                        // example, {"methods":[],"items":[{"tag":"x"}]} returns an empty list and
                        // never looks at "items".
                        if (root.TryGetProperty(key, out var arr) && arr.ValueKind == JsonValueKind.Array)
                            return ParseArrayElement(arr);
                    }
                    // Otherwise scan for the first array-valued property.
                    foreach (var p in root.EnumerateObject())
                    {
                        // Unlike the wrapper probe, this scan skips arrays that yield no usable
                        // entries and keeps looking.
                        if (p.Value.ValueKind != JsonValueKind.Array) continue;
                        var list = ParseArrayElement(p.Value);
                        if (list.Count > 0) return list;
                    }
                    // An object with no usable array means no methods, not a parse error.
                    return new List<DPayMethodInfo>();
                }

                // Scalar / null body — treat as "no methods" rather than a parse error.
                return new List<DPayMethodInfo>();
            }
        }

        /// <summary>
        /// Iterates a JSON array of method objects into List&lt;DPayMethodInfo&gt;.
        /// Non-object elements are skipped. Reads tolerate integer↔string drift
        /// and missing fields (fee defaults to 0, min/max deposit default to null).
        /// </summary>
        private static List<DPayMethodInfo> ParseArrayElement(JsonElement arr)
        {
            var list = new List<DPayMethodInfo>();
            foreach (var el in arr.EnumerateArray())
            {
                // Strings, numbers and nested arrays inside the list are ignored silently.
                if (el.ValueKind != JsonValueKind.Object) continue;
                // Tag becomes "" when missing. Fee becomes 0 when missing or explicitly null,
                // while MinDeposit and MaxDeposit stay null in both cases.
                var item = new DPayMethodInfo
                {
                    Tag     = ReadString(el, "tag") ?? "",
                    Name    = ReadString(el, "name"),
                    Active  = ReadBool(el, "active"),
                    Enabled = ReadBool(el, "enabled"),
                    Fee         = ReadDecimal(el, "fee", 0m).GetValueOrDefault(),
                    MinDeposit  = ReadDecimal(el, "min_deposit", null),
                    MaxDeposit  = ReadDecimal(el, "max_deposit", null),
                };
                // Skip entries with neither tag nor name — the UI can't route a click.
                if (string.IsNullOrWhiteSpace(item.Tag) && string.IsNullOrWhiteSpace(item.Name))
                    continue;
                // Entries that have only a tag or only a name are still kept.
                list.Add(item);
            }
            return list;
        }

        private static string? ReadString(JsonElement obj, string key)
        {
            // Returns null both when the key is missing and when it is JSON null.
            if (!obj.TryGetProperty(key, out var v)) return null;
            if (v.ValueKind == JsonValueKind.Null)   return null;
            if (v.ValueKind == JsonValueKind.String) return v.GetString();
            // Non-string values are returned as their JSON text, so a tag of 3 becomes "3".
            return v.ToString();
        }

        private static bool ReadBool(JsonElement obj, string key, bool fallback = false)
        {
            // The fallback default is false, so a missing key reads as not active or not enabled.
            if (!obj.TryGetProperty(key, out var v)) return fallback;
            if (v.ValueKind == JsonValueKind.True)  return true;
            if (v.ValueKind == JsonValueKind.False) return false;
            if (v.ValueKind == JsonValueKind.String)
            {
                // Strings are trimmed and lower-cased, so " Yes " reads true; a string such as
                // "maybe" matches nothing and ends at the fallback.
                var s = (v.GetString() ?? "").Trim().ToLowerInvariant();
                if (s == "true" || s == "1" || s == "yes") return true;
                if (s == "false" || s == "0" || s == "no") return false;
            }
            // A number is true only when it fits an Int32 and is non-zero, so 2 is true and 0 is
            // false.
            if (v.ValueKind == JsonValueKind.Number) return v.TryGetInt32(out var i) && i != 0;
            return fallback;
        }

        private static decimal? ReadDecimal(JsonElement obj, string key, decimal? fallback)
        {
            if (!obj.TryGetProperty(key, out var v)) return fallback;
            // An explicit null always returns null, even when the caller passed a non-null
            // fallback.
            if (v.ValueKind == JsonValueKind.Null)   return null;
            if (v.ValueKind == JsonValueKind.Number)
            {
                // Decimal is tried first to keep exact values; double is the route for numbers
                // outside decimal's range or precision.
                if (v.TryGetDecimal(out var d)) return d;
                if (v.TryGetDouble(out var dbl)) return (decimal)dbl;
            }
            // NumberStyles.Any with the invariant culture accepts forms such as "10.500" (10.5) or
            // "1,000" (1000).
            if (v.ValueKind == JsonValueKind.String
                && decimal.TryParse(v.GetString(), System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture, out var pd))
                return pd;
            // Reached for booleans, objects, arrays and unparsable strings.
            return fallback;
        }

        /// <summary>
        /// Appends "..." after cutting, so the result can be up to max plus three characters long.
        /// </summary>
        private static string Truncate(string s, int max)
            => s.Length <= max ? s : s[..max] + "...";

        // ============================================================
        // /payment/sessions/open
        // ============================================================

        public async Task<DPayResult<DPayOpenResponse>> OpenEdfaliSessionAsync(
            string baseUrl, string apiToken,
            decimal amount, string customerMobile,
            CancellationToken ct = default)
        {
            var url = JoinUrl(baseUrl, "/payment/sessions/open");
            // The body is serialized with the shared options, so null properties are omitted; the
            // pay_method value is what selects the gateway on this shared endpoint.
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(new DPayEdfaliOpenRequest
                {
                    PayMethod      = "edfali",
                    Amount         = amount,
                    CustomerMobile = customerMobile,
                }, options: Json)
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiToken);
            // The gateway kind is passed only so DPayErrorMapper can word failures for that
            // gateway.
            return await SendAsync<DPayOpenResponse>(req,
                DPayErrorMapper.OperationKind.OpenSession,
                DPayErrorMapper.GatewayKind.Edfali, ct).ConfigureAwait(false);
        }

        public async Task<DPayResult<DPayOpenResponse>> OpenMobiCashSessionAsync(
            string baseUrl, string apiToken,
            decimal amount, string cardNumber,
            CancellationToken ct = default)
        {
            var url = JoinUrl(baseUrl, "/payment/sessions/open");
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(new DPayMobiCashOpenRequest
                {
                    PayMethod  = "mobicash",
                    Amount     = amount,
                    CardNumber = cardNumber,
                }, options: Json)
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiToken);
            // Same endpoint and flow as the other open call; only the request type, pay_method and
            // gateway kind differ.
            return await SendAsync<DPayOpenResponse>(req,
                DPayErrorMapper.OperationKind.OpenSession,
                DPayErrorMapper.GatewayKind.MobiCash, ct).ConfigureAwait(false);
        }

        // ============================================================
        // GET /payment/sessions/{sessionId}
        // ============================================================

        public async Task<DPayResult<DPaySessionStatus>> GetSessionAsync(
            string baseUrl, string apiToken, long sessionId,
            DPayErrorMapper.GatewayKind gateway = DPayErrorMapper.GatewayKind.Unknown,
            CancellationToken ct = default)
        {
            // The numeric id goes into the path, so 42 becomes /payment/sessions/42.
            var url = JoinUrl(baseUrl, $"/payment/sessions/{sessionId}");
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiToken);
            // Callers that pass no gateway get Unknown for error mapping.
            return await SendAsync<DPaySessionStatus>(req,
                DPayErrorMapper.OperationKind.GetSession, gateway, ct).ConfigureAwait(false);
        }

        // ============================================================
        // POST /payment/sessions/verify
        // ============================================================

        public async Task<DPayResult<DPayVerifyResponse>> VerifySessionAsync(
            string baseUrl, string apiToken, long sessionId, string otp,
            DPayErrorMapper.GatewayKind gateway = DPayErrorMapper.GatewayKind.Unknown,
            CancellationToken ct = default)
        {
            // The session id and OTP travel in the JSON body, not in the URL.
            var url = JoinUrl(baseUrl, "/payment/sessions/verify");
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(new DPayVerifyRequest
                {
                    SessionId = sessionId,
                    Otp       = otp,
                }, options: Json)
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiToken);
            return await SendAsync<DPayVerifyResponse>(req,
                DPayErrorMapper.OperationKind.Verify, gateway, ct).ConfigureAwait(false);
        }

        // ============================================================
        // Wire helpers
        // ============================================================

        /// <summary>
        /// Wraps SendAsync + JSON parse + HTTP-error mapping into a single
        /// DPayResult&lt;T&gt;. Captures the raw body so we can (a) parse it and
        /// (b) attach it to the result for diagnostics.
        /// </summary>
        private static async Task<DPayResult<T>> SendAsync<T>(
            HttpRequestMessage req,
            DPayErrorMapper.OperationKind op,
            DPayErrorMapper.GatewayKind gateway,
            CancellationToken ct) where T : class
        {
            // Declared outside the try so the general catch can attach whatever body was already
            // read.
            string? body = null;
            try
            {
                // The request stays owned by the caller's using; only the response is disposed
                // here.
                using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
                body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                if (!resp.IsSuccessStatusCode)
                {
                    var (msg, reason) = DPayErrorMapper.Map(resp.StatusCode, body, op, gateway);
                    return DPayResult<T>.Fail(msg, (int)resp.StatusCode, reason);
                }

                if (string.IsNullOrWhiteSpace(body))
                    return DPayResult<T>.Fail(
                        "استجابة فارِغة مِن خادِم DPay.",
                        (int)resp.StatusCode, "EMPTY_BODY");

                // Try direct shape first.
                T? parsed = null;
                Exception? directFailure = null;
                // Any deserialization exception is kept for the error message rather than
                // rethrown; a body of "null" deserializes to null without throwing and so also
                // reaches the unwrap step.
                try { parsed = JsonSerializer.Deserialize<T>(body, Json); }
                catch (Exception ex) { directFailure = ex; }

                // Prefer an object under a common envelope key when one is present (DPay services
                // sometimes return { data: {...} } or { result: {...} }).
                parsed = TryUnwrapData<T>(body) ?? parsed;

                // Both the direct parse and every envelope key failed.
                if (parsed == null)
                {
                    // Only the direct parse's exception is quoted, capped at 100 characters;
                    // failures while unwrapping are not reported.
                    var why = directFailure != null ? $" (السَّبَب: {Truncate(directFailure.Message, 100)})" : "";
                    return DPayResult<T>.Fail(
                        $"شَكل استجابة DPay غَير مُتَوَقَّع{why}.\nالـ body: {Truncate(body, 200)}",
                        (int)resp.StatusCode, "PARSE");
                }

                return DPayResult<T>.Ok(parsed);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // As in GetPayMethodsAsync, a timeout is not reported as CANCELLED because ct is
                // not cancelled then.
                return DPayResult<T>.Fail("تَم إلغاء الطَّلَب.", null, "CANCELLED");
            }
            catch (Exception ex)
            {
                var (msg, reason) = DPayErrorMapper.MapNetworkException(ex);
                // When the exception came after the body was read, its first 200 characters are
                // added to the message.
                return DPayResult<T>.Fail(body != null ? $"{msg}\nالـ body: {Truncate(body, 200)}" : msg, null, reason);
            }
        }

        /// <summary>
        /// Tries to find the first object value at common envelope keys and
        /// deserialize it as T. Returns null if the body isn't shape-compatible.
        /// </summary>
        private static T? TryUnwrapData<T>(string body) where T : class
        {
            try
            {
                // Invalid JSON throws here and is caught by the outer catch, giving null.
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
                // Keys are tried in this order; the first one holding an object that deserializes
                // without throwing wins, and arrays or scalars under a key are skipped.
                foreach (var key in new[] { "data", "result", "payment", "session", "response" })
                {
                    if (doc.RootElement.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.Object)
                    {
                        try { return JsonSerializer.Deserialize<T>(el.GetRawText(), Json); }
                        catch { /* try next key */ }
                    }
                }
            }
            catch { /* not valid JSON */ }
            return null;
        }

        /// <summary>baseUrl + path, but tolerant of trailing/leading slashes.</summary>
        private static string JoinUrl(string baseUrl, string path)
        {
            // A null base URL becomes "", so the result is just the path. Only trailing slashes of
            // the base are trimmed: base "h/api/" with path "pay-methods" gives
            // "h/api/pay-methods".
            var b = (baseUrl ?? "").TrimEnd('/');
            var p = path.StartsWith("/") ? path : "/" + path;
            return b + p;
        }
    }
}
