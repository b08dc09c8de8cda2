/*
 * Works out which cloud identity the till presents, calls the stocktake cloud endpoints in a way
 * that reports failure as values instead of throwing, and picks the TLS certificate for each
 * incoming connection. On every call, StocktakeCloudClient asks its identity delegate (normally
 * CloudIdentity.Current) for the identity, merges it with the fields for that call, and POSTs JSON
 * to the base URL plus an /api/stocktake path. Results come back as tuples or a CloudResult
 * carrying the HTTP status, which is 0 when no response arrived. StocktakeTls keeps a fixed
 * self-signed context and a replaceable public entry held in one volatile reference, so SetPublic
 * may run while Select is serving handshakes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace pos_app.Shared.Services.PhoneStocktake.PublicName;

/// <summary>
/// «الاسم العام» لجرد الهاتف: اسم نطاق يشير للكمبيوتر على الـ LAN → الهاتف يفتح
/// https://&lt;الاسم&gt;:&lt;المنفذ&gt; بلا تحذير متصفّح، لأن الشهادة حقيقية عبر ACME (تحدّي DNS-01).
/// </summary>
public sealed record StocktakeCloudConfig(
    string Name,
    string Label,
    string Provider,
    string Directory,            // الدليل الأساسي لـ ACME
    bool EabRequired,
    string? Contact,             // بريد التنبيهات (اختياري)
    int RenewBeforeDays);

/// <summary>نتيجة أمر سحابي واحد (DNS/ACME). الرسالة عربية للتشخيص في السجلّ فقط.</summary>
public sealed class CloudResult
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    /// <summary>رمز HTTP الذي ردّ به الخادم (0 إن تعذّر الاتصال أصلاً).</summary>
    public int Status { get; init; }
    /// <summary>هل تغيّر شيء فعلاً على الخادم.</summary>
    public bool Changed { get; init; }

    /// <summary>
    /// This shared instance has Changed false and Status 0, which is why PublishAddressAsync builds
    /// its own result when it needs to report Changed.
    /// </summary>
    public static readonly CloudResult Success = new() { Ok = true };
    /// <summary>
    /// Status defaults to 0, the same value CallAsync uses when no HTTP response was received.
    /// </summary>
    public static CloudResult Fail(string error, int status = 0) => new() { Ok = false, Error = error, Status = status };
}

/// <summary>
/// هويّة النسخ السحابي للكاشير بالأولويّة: توكن المحل، ثم الترخيص المُوقَّع، ثم الترخيص
/// القديم، ثم التجربة. مصدر واحد هنا وكل موضع ينادي.
/// </summary>
public sealed class CloudIdentity
{
    public string? Token { get; init; }
    public string? LicensePayload { get; init; }
    public string? LicenseSig { get; init; }
    public string? LegacyLicense { get; init; }
    public string? TrialId { get; init; }
    public (string Cpu, string Mb, string Disk)? Fingerprint { get; init; }

    /// <summary>
    /// LicenseSig and Fingerprint are ignored here, so an identity holding only a signature or only
    /// hardware ids counts as empty and CallAsync sends nothing.
    /// </summary>
    public bool IsEmpty =>
        string.IsNullOrEmpty(Token) && string.IsNullOrEmpty(LicensePayload)
        && string.IsNullOrEmpty(LegacyLicense) && string.IsNullOrEmpty(TrialId);

    /// <summary>توصيف مختصر للشكل المُستعمل — للتشخيص فقط.</summary>
    public string Kind => !string.IsNullOrEmpty(Token) ? "توكن المحل"
        : !string.IsNullOrEmpty(LicensePayload) ? "الترخيص الموقَّع"
        : !string.IsNullOrEmpty(LegacyLicense) ? "الترخيص القديم"
        : !string.IsNullOrEmpty(TrialId) ? "التجربة" : "بلا هويّة";

    /// <summary>جسم «هويّة الكاشير» لنداءات السحابة.</summary>
    public JsonObject ToAuthBody()
    {
        var a = new JsonObject();
        // Only one identity form is written, in the same priority as Kind; with both Token and
        // TrialId set, only the token is sent.
        if (!string.IsNullOrEmpty(Token))
        {
            a["token"] = Token;
        }
        else if (!string.IsNullOrEmpty(LicensePayload))
        {
            // A missing signature is sent as an empty string rather than being left out.
            a["license"] = new JsonObject { ["payload"] = LicensePayload, ["sig"] = LicenseSig ?? "" };
        }
        else if (!string.IsNullOrEmpty(LegacyLicense))
        {
            a["legacy_license"] = LegacyLicense;
        }
        else if (!string.IsNullOrEmpty(TrialId))
        {
            a["trial_id"] = TrialId;
        }
        // The fingerprint is added whichever form was chosen, but Current attaches one only to
        // licence and trial identities.
        if (Fingerprint is { } f)
        {
            a["fingerprint"] = new JsonObject { ["cpu"] = f.Cpu, ["mb"] = f.Mb, ["disk"] = f.Disk };
        }

        return a;
    }

    /// <summary>
    /// When this is set, Current returns whatever the delegate yields, including null, and skips
    /// every lookup below.
    /// </summary>
    internal static Func<CloudIdentity?>? Override;

    public static CloudIdentity? Current()
    {
        if (Override is { } o) return o();

        // Sources are tried in order and the first non-empty one wins; an exception from a source
        // is swallowed so the next source is tried.
        try
        {
            var tok = CloudBackupService.GetShopToken();
            if (!string.IsNullOrEmpty(tok))
            {
                return new CloudIdentity { Token = tok };
            }
        }
        catch
        {
        }

        // الترخيص الحقيقي أسبق من التجربة.
        try
        {
            var licPath = PosPaths.LicenseFile;
            if (File.Exists(licPath))
            {
                var lj = File.ReadAllText(licPath);
                // The signed path is taken only when the file text contains the marker and a
                // public key is loaded; otherwise control falls through to the legacy key even
                // though the file exists.
                if (lj.Contains("signedEnvelope", StringComparison.Ordinal)
                    && Licensing.LicenseKeyManager.PublicKeyPem != null)
                {
                    var env = JsonSerializer.Deserialize<pos_app.Licensing.SignedEnvelope>(lj);
                    if (env != null && !string.IsNullOrEmpty(env.Payload) && !string.IsNullOrEmpty(env.Sig))
                    {
                        return new CloudIdentity { LicensePayload = env.Payload, LicenseSig = env.Sig, Fingerprint = Hardware() };
                    }
                }
            }
        }
        catch
        {
        }

        // This lookup has no try around it, so an exception here reaches the caller of Current,
        // unlike the other sources.
        if (Licensing.LicenseKeyManager.GetDecryptedLicenseKey() is { } legacy)
        {
            return new CloudIdentity { LegacyLicense = legacy, Fingerprint = Hardware() };
        }

        try
        {
            var trialId = LicenseManager.TrialId;
            if (!string.IsNullOrEmpty(trialId))
            {
                return new CloudIdentity { TrialId = trialId, Fingerprint = Hardware() };
            }
        }
        catch
        {
        }

        // Returns null rather than an empty identity when nothing is found; CallAsync treats both
        // the same way.
        return null;
    }

    /// <summary>
    /// If fingerprinting fails this returns null, and the body then simply leaves out the
    /// fingerprint object instead of losing the identity.
    /// </summary>
    private static (string Cpu, string Mb, string Disk)? Hardware()
    {
        try
        {
            var hw = HardwareFingerprint.GetHardwareInfo();
            return (hw.CpuId, hw.MotherboardId, hw.DiskId);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// زبون سحابة الجرد. الهويّة من CloudIdentity؛ فارغة ⇒ «بلا هويّة سحابية» بلا نداء.
/// كل النداءات POST بـ{token|license|…} إلى /api/stocktake/*.
/// لا ترمي إطلاقاً: الفشل ⇒ ok=false مع رسالة.
/// </summary>
public sealed class StocktakeCloudClient : IStocktakeCloud
{
    private readonly string _baseUrl;
    private readonly HttpClient _http;
    /// <summary>
    /// The delegate is run on each call, so a token or licence obtained after construction is used
    /// without rebuilding the client.
    /// </summary>
    private readonly Func<CloudIdentity?> _identity;
    private readonly Action<string>? _log;

    public StocktakeCloudClient(string baseUrl, HttpClient http, Func<CloudIdentity?> identity, Action<string>? log = null)
    {
        // A trailing slash is trimmed so that the base plus "/api/..." never produces a double
        // slash.
        _baseUrl = baseUrl.TrimEnd('/');
        _http = http;
        _identity = identity;
        _log = log;
    }

    public static string DefaultBaseUrl() => pos_app.Services.ConfigurationService.CloudAddress();

    public async Task<(StocktakeCloudConfig? Config, string? Error)> GetConfigAsync(CancellationToken ct)
    {
        var r = await CallAsync("/api/stocktake/config", null, ct).ConfigureAwait(false);
        if (!r.Ok || r.Body == null)
        {
            return (null, r.Error);
        }

        // Name and directory are required; if either is missing or null, Str turns it into "" and
        // the whole config is rejected.
        var name = Str(r.Body, "name");
        var dir = Str(r.Body, "directory");
        if (name.Length == 0 || dir.Length == 0)
        {
            return (null, "ردّ الإعداد ناقص (name/directory)");
        }

        // Optional fields default when absent: eab to false, contact to null, renew_before_days to
        // 30.
        var cfg = new StocktakeCloudConfig(
            name,
            Str(r.Body, "label"),
            Str(r.Body, "provider"),
            dir,
            r.Body["eab"]?.GetValue<bool>() ?? false,
            r.Body["contact"]?.GetValue<string>(),
            r.Body["renew_before_days"]?.GetValue<int>() ?? 30);
        return (cfg, null);
    }

    public async Task<CloudResult> PublishAddressAsync(IPAddress ip, CancellationToken ct)
    {
        var r = await CallAsync("/api/stocktake/dns/a", new JsonObject { ["ip"] = ip.ToString() }, ct).ConfigureAwait(false);
        // Changed comes from the server's "changed" flag and is false when that flag is absent.
        // Failures keep the HTTP status, so a rejection (nonzero) can be told apart from no
        // connection (0).
        return r.Ok ? new CloudResult { Ok = true, Changed = r.Body?["changed"]?.GetValue<bool>() ?? false } : CloudResult.Fail(r.Error ?? "فشل", r.Status);
    }

    public async Task<CloudResult> SetTxtAsync(string value, CancellationToken ct)
    {
        var r = await CallAsync("/api/stocktake/dns/txt", new JsonObject { ["value"] = value }, ct).ConfigureAwait(false);
        return r.Ok ? CloudResult.Success : CloudResult.Fail(r.Error ?? "فشل", r.Status);
    }

    public async Task<CloudResult> ClearTxtAsync(CancellationToken ct)
    {
        // Shares its endpoint with SetTxtAsync; the server can tell the two apart only because
        // this call sends clear:true instead of value.
        var r = await CallAsync("/api/stocktake/dns/txt", new JsonObject { ["clear"] = true }, ct).ConfigureAwait(false);
        return r.Ok ? CloudResult.Success : CloudResult.Fail(r.Error ?? "فشل", r.Status);
    }

    public async Task<JsonObject?> GetEabAsync(JsonObject jwk, string newAccountUrl, CancellationToken ct)
    {
        // A JsonNode can have only one parent, so cloning jwk leaves the caller's object free to
        // be reused.
        var r = await CallAsync("/api/stocktake/acme/eab", new JsonObject
        {
            ["jwk"] = jwk.DeepClone(),
            ["url"] = newAccountUrl,
        }, ct).ConfigureAwait(false);
        // Any failure, or a reply without an eab object, yields null; the clone detaches the
        // result from the response tree.
        return r.Ok ? (r.Body?["eab"] as JsonObject)?.DeepClone() as JsonObject : null;
    }

    public async Task ReportAsync(DateTime? notAfterUtc, string? issuer, string? error, CancellationToken ct)
    {
        // Null fields are still sent as JSON null, and the round-trip "o" format keeps the date's
        // kind marker.
        var extra = new JsonObject
        {
            ["not_after"] = notAfterUtc?.ToString("o"),
            ["issuer"] = issuer,
            ["error"] = error,
            ["app_version"] = BuildInfo.Version(),
        };
        // The result is discarded, so a failed report leaves no trace beyond the log line
        // CallAsync writes for HTTP errors.
        await CallAsync("/api/stocktake/report", extra, ct).ConfigureAwait(false);
    }

    /// <summary>جسم الهويّة من CloudIdentity مع الحقول الإضافية. هويّة فارغة ⇒ لا نداء.</summary>
    private async Task<(bool Ok, JsonObject? Body, string? Error, int Status)> CallAsync(string path, JsonObject? extra, CancellationToken ct)
    {
        // Checked before any network work; a missing identity returns status 0, the same as a
        // connection failure.
        var ident = _identity();
        if (ident == null || ident.IsEmpty)
        {
            return (false, null, "الجهاز بلا هويّة سحابية (غير مفعَّل ولا تجربة)", 0);
        }

        var body = ident.ToAuthBody();

        if (extra != null)
        {
            // Extra fields are copied after the identity, so an extra key such as "token" would
            // overwrite the identity value. Each value is cloned because it is still parented to
            // extra.
            foreach (var kv in extra)
            {
                body[kv.Key] = kv.Value?.DeepClone();
            }
        }

        try
        {
            using var content = new StringContent(body.ToJsonString(AcmeJws.JsonOpts), System.Text.Encoding.UTF8, "application/json");
            using var res = await _http.PostAsync(_baseUrl + path, content, ct).ConfigureAwait(false);
            var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            JsonObject? j = null;
            try
            {
                // A body that is not JSON, or not a JSON object, leaves j null instead of
                // throwing, so an HTTP error with an HTML body still gets a status-based message.
                j = JsonNode.Parse(text) as JsonObject;
            }
            catch
            {
            }

            // ردّ ناجح ليس كائن JSON لا يُعدّ نجاحاً.
            if (res.IsSuccessStatusCode && j == null)
            {
                return (false, null, "تعذّر الاتصال بالخادم السحابي: ردٌّ غير مفهوم", (int)res.StatusCode);
            }

            if (res.IsSuccessStatusCode)
            {
                return (true, j, null, (int)res.StatusCode);
            }

            // The server's "error" string is preferred; without one, the message is built from the
            // numeric status, so a 503 reply with no error text reports 503.
            var err = j?["error"]?.GetValue<string>();
            var msg = string.IsNullOrWhiteSpace(err)
                ? $"الخادم السحابي ردّ {(int)res.StatusCode}"
                : err;
            _log?.Invoke($"{path}: {(int)res.StatusCode} {msg}");
            return (false, j, msg, (int)res.StatusCode);
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation and an HttpClient timeout both surface as
            // OperationCanceledException and get the same timeout message.
            return (false, null, "انتهت مهلة الاتصال بالخادم السحابي", 0);
        }
        catch (HttpRequestException e) when (e.InnerException is System.Security.Authentication.AuthenticationException)
        {
            return (false, null, "تعذّر الاتصال الآمن بالخادم السحابي: هل تاريخ الكمبيوتر وساعته صحيحان؟", 0);
        }
        catch (HttpRequestException e)
        {
            return (false, null, "تعذّر الاتصال بالخادم السحابي: " + e.Message, 0);
        }
        catch (Exception e)
        {
            return (false, null, e.Message, 0);
        }
    }

    /// <summary>
    /// A missing key and a JSON null both give "".
    /// </summary>
    private static string Str(JsonObject j, string key) => j?[key]?.GetValue<string>() ?? string.Empty;
}

/// <summary>
/// خدمة TLS لجرد الهاتف: شهادة self-signed ثابتة، وشهادة «الاسم العام» تُختار حين يطابق
/// SNI الاسم العام وكانت الشهادة صالحة، وإلا الشهادة الذاتية.
/// </summary>
public sealed class StocktakeTls
{
    private readonly SslStreamCertificateContext _selfSigned;

    /// <summary>
    /// A replaceable clock, used only to judge whether the public leaf is still usable.
    /// </summary>
    public Func<DateTime> NowUtc { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// Name, context and leaf are swapped together as one reference, so a handshake never sees a
    /// name paired with another certificate.
    /// </summary>
    private volatile Entry? _public;

    public StocktakeTls(X509Certificate2 selfSigned)
    {
        // The context is built once here; offline true builds the chain without fetching anything
        // over the network.
        _selfSigned = SslStreamCertificateContext.Create(selfSigned, null, true);
    }

    /// <summary>الاسم العام المعيّن حالياً، أو null.</summary>
    public string? PublicName => _public?.Name;

    /// <summary>شهادة الورقة العامة المعيّنة، أو null إن لم يُعيّن اسم عام.</summary>
    public X509Certificate2? PublicLeaf => _public?.Leaf;

    /// <summary>تعيين شهادة «الاسم العام» أو إزالتها.</summary>
    public void SetPublic(string? name, X509Certificate2? leaf, X509Certificate2Collection? chain)
    {
        // If either argument is null the public entry is removed, and every later handshake gets
        // the self-signed certificate.
        if (name is null || leaf is null)
        {
            _public = null;
            return;
        }

        var ctx = SslStreamCertificateContext.Create(leaf, chain, true);
        _public = new Entry(name, ctx, leaf);
    }

    /// <summary>هل يطابق SNI الاسم العام المعيّن.</summary>
    public bool WantsPublic(string? serverName)
    {
        // Read once into a local so that a concurrent SetPublic cannot change the entry between
        // the null check and the comparison.
        var p = _public;
        if (p is null || string.IsNullOrEmpty(serverName))
        {
            return false;
        }

        // One trailing dot is dropped from SNI and case is ignored, so "Shop.Lan." matches a
        // stored "shop.lan"; the stored name is compared as given.
        return string.Equals(serverName.TrimEnd('.'), p.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>اختيار شهادة TLS حسب SNI.</summary>
    public SslServerAuthenticationOptions Select(string? serverName)
    {
        // The public context is used only when SNI matches and the leaf passes the usability rule
        // right now. So once that rule rejects the certificate, handshakes fall back to
        // self-signed without SetPublic being called again.
        var ctx = (_public is { } p && !string.IsNullOrEmpty(serverName)
                   && string.Equals(serverName.TrimEnd('.'), p.Name, StringComparison.OrdinalIgnoreCase)
                   && IsLive(p.Leaf))
            ? p.Context
            : _selfSigned;

        return new SslServerAuthenticationOptions
        {
            ServerCertificateContext = ctx,
            ClientCertificateRequired = false,
        };
    }

    /// <summary>
    /// NotAfter is in local time, so it is converted to UTC before being compared with NowUtc.
    /// </summary>
    private bool IsLive(X509Certificate2 leaf) => PublicNameRules.IsUsable(leaf.NotAfter.ToUniversalTime(), NowUtc());

    private sealed record Entry(string Name, SslStreamCertificateContext Context, X509Certificate2 Leaf);
}
