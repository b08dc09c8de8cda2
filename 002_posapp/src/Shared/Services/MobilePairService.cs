/*
 * The till's side of mobile-app pairing with the maker's cloud (ConfigurationService.CloudAddress).
 * The shop is known by its shop token (CloudIdentity); without one nothing is called.
 * ProvisionAsync asks the cloud for the shop's tunnel, slug, hostname and pairing QR and keeps the
 * non-secret part in mobile-pair.json beside the app, which GetLocalState reads back. The device
 * list, revoking a phone and rotating the QR are single calls. Every call is a JSON POST with the
 * token; failures come back as values with Arabic text, never as exceptions.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using pos_app.Shared.Services.PhoneStocktake.PublicName;

namespace pos_app.Shared.Services;

public sealed class MobilePairService
{
    /// <summary>
    /// The only instance; the private constructor below keeps callers from making others, and the
    /// class holds no per-instance state.
    /// </summary>
    public static MobilePairService Instance { get; } = new();

    /// <summary>
    /// Port requested from the cloud when mobile-pair.json is missing or holds no positive
    /// local_port.
    /// </summary>
    private const int DefaultLocalPort = 3365;
    /// <summary>
    /// One client is shared by every call; each request gets 30 seconds before it is cancelled.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static string StatePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mobile-pair.json");

    private MobilePairService() { }

    /// <summary>
    /// Holds the fields persisted to mobile-pair.json under the snake_case keys given here. There
    /// is no tunnel-token field, so the token never reaches the file.
    /// </summary>
    public sealed class LocalState
    {
        [JsonPropertyName("provisioned")] public bool Provisioned { get; set; }
        [JsonPropertyName("pair_qr")] public string? PairQr { get; set; }
        [JsonPropertyName("slug")] public string? Slug { get; set; }
        [JsonPropertyName("hostname")] public string? Hostname { get; set; }
        [JsonPropertyName("local_port")] public int LocalPort { get; set; }
    }

    /// <summary>
    /// On failure only Error is set and Success stays false; on success Error is null.
    /// </summary>
    public sealed class ProvisionResult
    {
        public bool Success { get; init; }
        public string? Error { get; init; }
        public string? TunnelToken { get; init; }
        public int LocalPort { get; init; }
        public string? Slug { get; init; }
        public string? Hostname { get; init; }
        public string? PairQr { get; init; }
    }

    /// <summary>
    /// Properties map the cloud's JSON keys. Id and Kind default to empty rather than null when a
    /// key is absent.
    /// </summary>
    public sealed class DeviceInfo
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("kind")] public string Kind { get; set; } = "";
        [JsonPropertyName("label")] public string? Label { get; set; }
        [JsonPropertyName("last_seen_at")] public DateTime? LastSeenAt { get; set; }
        [JsonPropertyName("created_at")] public DateTime? CreatedAt { get; set; }
        [JsonPropertyName("is_active")] public bool IsActive { get; set; }
        [JsonPropertyName("fingerprint")] public string? Fingerprint { get; set; }
    }

    public sealed class DeviceList
    {
        public bool Success { get; init; }
        public string? Error { get; init; }
        public List<DeviceInfo> Devices { get; init; } = new();
    }

    /// <summary>
    /// Re-read on every use, never cached. Any exception from CloudIdentity counts as having no
    /// token.
    /// </summary>
    private static string? ShopToken()
    {
        try { return CloudIdentity.Current()?.Token; } catch { return null; }
    }

    public bool HasShopToken => !string.IsNullOrEmpty(ShopToken());

    /// <summary>
    /// A missing file, a read error or malformed JSON all give null, as does a file holding the
    /// JSON literal null.
    /// </summary>
    public LocalState? GetLocalState()
    {
        try { return File.Exists(StatePath) ? JsonSerializer.Deserialize<LocalState>(File.ReadAllText(StatePath)) : null; }
        catch { return null; }
    }

    public async Task<ProvisionResult> ProvisionAsync(CancellationToken ct)
    {
        // Example: saved local_port 0 or no file gives 3365, while a saved 4000 is asked for
        // again.
        var port = GetLocalState()?.LocalPort is > 0 and var p ? p : DefaultLocalPort;
        var (reply, error) = await CallAsync("/api/mobile/provision", new JsonObject { ["local_port"] = port }, ct).ConfigureAwait(false);
        if (reply == null) return new ProvisionResult { Error = error };
        // The cloud may assign a different port; when the reply has no local_port, the requested
        // port is kept.
        var r = new ProvisionResult
        {
            Success = true,
            TunnelToken = reply["tunnel_token"]?.ToString(),
            LocalPort = reply["local_port"]?.GetValue<int>() ?? port,
            Slug = reply["slug"]?.ToString(),
            Hostname = reply["hostname"]?.ToString(),
            PairQr = reply["pair_qr"]?.ToString(),
        };
        // All four values must be non-empty; otherwise nothing is saved and the caller gets only
        // an error.
        if (string.IsNullOrEmpty(r.TunnelToken) || string.IsNullOrEmpty(r.Slug) || string.IsNullOrEmpty(r.Hostname) || string.IsNullOrEmpty(r.PairQr))
            return new ProvisionResult { Error = "ردّ السحابة ناقص — أعد المحاولة لاحقاً." };
        // Replaces the whole file, so any earlier state is dropped.
        SaveState(new LocalState { Provisioned = true, PairQr = r.PairQr, Slug = r.Slug, Hostname = r.Hostname, LocalPort = r.LocalPort });
        return r;
    }

    public async Task<(bool ok, string? error, string? qr)> RotateQrAsync(CancellationToken ct)
    {
        var (reply, error) = await CallAsync("/api/mobile/qr/rotate", new JsonObject(), ct).ConfigureAwait(false);
        var qr = reply?["pair_qr"]?.ToString();
        // A failed call passes on CallAsync's reason; a successful reply without pair_qr gets the
        // fallback text.
        if (string.IsNullOrEmpty(qr)) return (false, error ?? "لم تُرسل السحابة رمزاً جديداً.", null);
        // With no readable state, a new record is started; Slug and Hostname stay null and
        // LocalPort 0, so a later ProvisionAsync asks for the default port.
        var state = GetLocalState() ?? new LocalState { Provisioned = true };
        state.PairQr = qr;
        SaveState(state);
        return (true, null, qr);
    }

    public async Task<DeviceList> ListDevicesAsync(CancellationToken ct)
    {
        var (reply, error) = await CallAsync("/api/mobile/devices", new JsonObject(), ct).ConfigureAwait(false);
        if (reply == null) return new DeviceList { Error = error };
        try
        {
            // A reply without devices yields an empty list; a devices value of the wrong shape
            // throws JsonException, caught below.
            var devices = reply["devices"]?.Deserialize<List<DeviceInfo>>() ?? new List<DeviceInfo>();
            return new DeviceList { Success = true, Devices = devices };
        }
        catch (JsonException) { return new DeviceList { Error = "قائمة الأجهزة غير مفهومة." }; }
    }

    public async Task<(bool ok, string? error)> RevokeDeviceAsync(string id)
    {
        // Runs without a cancellation token, so it cannot be cancelled.
        var (reply, error) = await CallAsync("/api/mobile/devices/revoke", new JsonObject { ["id"] = id }, CancellationToken.None).ConfigureAwait(false);
        return reply == null ? (false, error) : (true, null);
    }

    private static void SaveState(LocalState s)
    {
        // Write errors are swallowed, so a failed save goes unreported and the next read sees the
        // old file or none.
        try { File.WriteAllText(StatePath, JsonSerializer.Serialize(s)); } catch { }
    }

    /// <summary>POSTs body plus the shop token; the reply object, or null and an Arabic reason.</summary>
    private static async Task<(JsonObject? Reply, string? Error)> CallAsync(string path, JsonObject body, CancellationToken ct)
    {
        var token = ShopToken();
        if (string.IsNullOrEmpty(token)) return (null, "فعّل ترخيص المحل أوّلاً.");
        // Adds the token to the caller's own body object.
        body["token"] = token;
        try
        {
            // An HttpClient timeout does not cancel ct, so it lands in the general catch with the
            // connection message rather than the cancelled one.
            using var resp = await Http.PostAsJsonAsync(pos_app.Services.ConfigurationService.CloudAddress() + path, body, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            JsonObject? json = null;
            // An empty body reads as {}, so a 2xx with no content succeeds with an empty object. A
            // body that parses to something other than an object, such as an array, fails even on
            // 2xx.
            try { json = JsonNode.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text) as JsonObject; } catch (JsonException) { }
            if (resp.IsSuccessStatusCode && json != null) return (json, null);
            var why = json?["message"]?.ToString() ?? json?["error"]?.ToString();
            // The reply's message, or else its error, is appended after a colon. Example: 409 with
            // message set gives the enable-the-app text followed by that message, and 500 gives
            // the generic text with (500).
            return (null, (int)resp.StatusCode switch
            {
                401 or 403 => "السحابة لم تتعرّف على ترخيص المحل.",
                409 => "فعّل تطبيق الموبايل أوّلاً.",
                _ => $"ردّت السحابة بخطأ ({(int)resp.StatusCode})",
            } + (string.IsNullOrWhiteSpace(why) ? "" : ": " + why));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return (null, "أُلغي الطلب."); }
        catch (Exception ex) { return (null, "تعذّر الوصول إلى السحابة — تحقّق من الإنترنت.\n" + ex.Message); }
    }
}
