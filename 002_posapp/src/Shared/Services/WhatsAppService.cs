/*
 * The app's side of the WhatsApp link. The messages themselves leave through the local
 * WhatsApp bridge (Windows service Torromex-WhatsApp, folder appDir\whatsapp-service), which
 * this class reaches over HTTP on port 3367: on this machine by default, or on the server
 * named in the saved connection settings when this PC is a cashier. Every call carries the
 * bridge's API key in the x-api-key header: on the machine that runs the bridge the key is
 * read from the bridge's own api-key.txt, on a cashier it is the key fetched at join time.
 * Failures never throw to callers; they come back as the reason codes of WhatsAppSendRules
 * (SERVICE_DOWN, TIMEOUT, INVALID_API_KEY, ...) or as the bridge's own error word.
 * The notices, the daily report and the bulk guard live in WhatsAppService.Notify.cs, the
 * reading of the saved connection settings in WhatsAppService.Endpoint.cs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace pos_app.Shared.Services
{
    public sealed partial class WhatsAppService
    {
        private static readonly Lazy<WhatsAppService> _instance = new(() => new WhatsAppService());
        public static WhatsAppService Instance => _instance.Value;

        /// <summary>Windows service that runs the bridge.</summary>
        internal const string ServiceName = "Torromex-WhatsApp";

        /// <summary>The bridge's port (the same service answers the cashier join handshake).</summary>
        private const int BridgePort = 3367;

        /// <summary>This machine, used when the settings name no other server.</summary>
        private const string LocalHost = "127.0.0.1";

        private static readonly HttpClient Http = new(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            ConnectTimeout = TimeSpan.FromSeconds(5),
        })
        { Timeout = Timeout.InfiniteTimeSpan };

        private static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan DocumentTimeout = TimeSpan.FromSeconds(120);

        private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

        private static readonly string LogPath =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "whatsapp_log.txt");

        private WhatsAppService() { }

        // ─── where the bridge is ───

        /// <summary>Host, port and key of the bridge this PC talks to. Remote is true on a
        /// cashier, whose bridge runs on the server.</summary>
        internal sealed record BridgeEndpoint(string Host, int Port, string? ApiKey, bool Remote)
        {
            public string Url(string path) => $"http://{Host}:{Port}{path}";
        }

        /// <summary>Set from the saved connection settings (WhatsAppService.Endpoint.cs): the
        /// server's address and the key fetched at join time, on a cashier PC only.</summary>
        static partial void ReadConnectionSettings(ref string? serverIp, ref string? apiKey);

        /// <summary>Asks the server for a fresh key and saves it (WhatsAppService.Endpoint.cs).</summary>
        static partial void RenewKeyFromServer(string serverIp);

        internal static BridgeEndpoint Endpoint()
        {
            string? serverIp = null, key = null;
            ReadConnectionSettings(ref serverIp, ref key);
            bool remote = !string.IsNullOrWhiteSpace(serverIp);
            if (!remote) key = ReadLocalKey();
            return new BridgeEndpoint(remote ? serverIp!.Trim() : LocalHost,
                BridgePort, string.IsNullOrWhiteSpace(key) ? null : key.Trim(), remote);
        }

        /// <summary>The key the bridge on this machine keeps beside itself; null when absent.</summary>
        private static string? ReadLocalKey()
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "whatsapp-service", "api-key.txt");
                return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            }
            catch { return null; }
        }

        // ─── one HTTP call ───

        private sealed record Reply(bool Ok, string? Error, HttpStatusCode? Code, string? Body);

        private static async Task<Reply> CallAsync(BridgeEndpoint ep, HttpMethod method, string path,
            object? payload, TimeSpan timeout)
        {
            // No key: a cashier was never given one; on this machine the bridge is not installed.
            if (ep.ApiKey == null)
                return new Reply(false, ep.Remote ? "INVALID_API_KEY" : WhatsAppSendRules.ServiceDown, null, null);
            using var cts = new CancellationTokenSource(timeout);
            try
            {
                using var req = new HttpRequestMessage(method, ep.Url(path));
                req.Headers.Add("x-api-key", ep.ApiKey);
                if (payload != null) req.Content = JsonContent.Create(payload);
                using var res = await Http.SendAsync(req, cts.Token).ConfigureAwait(false);
                string body = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                if (res.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    return new Reply(false, "INVALID_API_KEY", res.StatusCode, body);
                string? error = ErrorWord(body);
                if (!res.IsSuccessStatusCode)
                    return new Reply(false, error ?? $"HTTP {(int)res.StatusCode}", res.StatusCode, body);
                return new Reply(error == null, error, res.StatusCode, body);
            }
            catch (OperationCanceledException) { return new Reply(false, WhatsAppSendRules.Timeout, null, null); }
            catch (HttpRequestException) { return new Reply(false, WhatsAppSendRules.ServiceDown, null, null); }
        }

        /// <summary>The bridge's error word: {"error": "..."} or {"ok": false, "error": "..."}.</summary>
        private static string? ErrorWord(string? body)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(body)) return null;
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return null;
                if (root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                    return e.GetString();
                if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
                    return "UNKNOWN";
                return null;
            }
            catch (JsonException) { return null; }
        }

        private static T? Parse<T>(string? body) where T : class
        {
            try { return string.IsNullOrWhiteSpace(body) ? null : JsonSerializer.Deserialize<T>(body, JsonOpts); }
            catch (JsonException) { return null; }
        }

        // ─── sending ───

        /// <summary>Sends one text to one number, now. Returns (true, null) or (false, reason code).</summary>
        public async Task<(bool ok, string? error)> SendDirectAsync(string phone, string message)
        {
            string? to = WhatsAppSendRules.NormalizePhone(phone);
            if (to == null)
                return (false, string.IsNullOrWhiteSpace(phone) ? "NO_PHONE" : WhatsAppSendRules.InvalidPhone);
            var reply = await CallAsync(Endpoint(), HttpMethod.Post, "/send",
                new { phone = to, message }, SendTimeout).ConfigureAwait(false);
            AfterSend(to, "text", reply);
            return (reply.Ok, reply.Error);
        }

        /// <summary>Sends one file (PDF, ZIP, ...) with a caption to one number. The file's bytes
        /// travel in the request, since the bridge may run on another PC.</summary>
        public async Task<(bool ok, string? error)> SendDocumentDirectAsync(string phone, string path,
            string caption, string fileName)
        {
            string? to = WhatsAppSendRules.NormalizePhone(phone);
            if (to == null)
                return (false, string.IsNullOrWhiteSpace(phone) ? "phone_required" : WhatsAppSendRules.InvalidPhone);
            byte[] data;
            try { data = await File.ReadAllBytesAsync(path).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return (false, "file_not_found");
            }
            var reply = await CallAsync(Endpoint(), HttpMethod.Post, "/send-document", new
            {
                phone = to,
                caption,
                fileName = string.IsNullOrWhiteSpace(fileName) ? Path.GetFileName(path) : fileName,
                data = Convert.ToBase64String(data),
            }, DocumentTimeout).ConfigureAwait(false);
            AfterSend(to, "document " + fileName, reply);
            return (reply.Ok, reply.Error);
        }

        /// <summary>Counts a sent message for today (WhatsAppService.Notify.cs).</summary>
        partial void CountSent();

        private void AfterSend(string to, string what, Reply reply)
        {
            if (reply.Ok)
            {
                try { CountSent(); } catch { /* the count is informative only */ }
                LogExternal($"✓ {what} → {to}");
            }
            else LogExternal($"✘ {what} → {to}: {reply.Error}");
        }

        /// <summary>Which of these numbers have WhatsApp, keyed by the text passed in. Numbers that
        /// cannot be checked (unusable, or the bridge not linked) are left out.</summary>
        public async Task<Dictionary<string, bool>> CheckPhonesAsync(IEnumerable<string> phones)
        {
            var result = new Dictionary<string, bool>();
            var byNumber = new Dictionary<string, List<string>>();
            foreach (var raw in phones ?? Enumerable.Empty<string>())
            {
                string? n = WhatsAppSendRules.NormalizePhone(raw);
                if (n == null) continue;
                if (!byNumber.TryGetValue(n, out var list)) byNumber[n] = list = new List<string>();
                list.Add(raw);
            }
            if (byNumber.Count == 0) return result;
            var reply = await CallAsync(Endpoint(), HttpMethod.Post, "/check-numbers",
                new { phones = byNumber.Keys.ToList() }, SendTimeout).ConfigureAwait(false);
            if (!reply.Ok) return result;
            try
            {
                using var doc = JsonDocument.Parse(reply.Body!);
                if (doc.RootElement.TryGetProperty("results", out var map) && map.ValueKind == JsonValueKind.Object)
                    foreach (var p in map.EnumerateObject())
                        if (byNumber.TryGetValue(p.Name, out var raws) && p.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                            foreach (var raw in raws) result[raw] = p.Value.GetBoolean();
            }
            catch (JsonException) { }
            return result;
        }

        /// <summary>Operator-facing Arabic text for a reason code.</summary>
        public string DescribeError(string? code, string? phone)
            => WhatsAppSendRules.ToArabic(code, phone, isCashier: Endpoint().Remote);

        // ─── link state (Settings → WhatsApp, Diagnostics) ───

        public async Task<WhatsAppStatus?> GetStatusAsync()
        {
            var reply = await CallAsync(Endpoint(), HttpMethod.Get, "/status", null, StatusTimeout).ConfigureAwait(false);
            return reply.Ok ? Parse<WhatsAppStatus>(reply.Body) : null;
        }

        public async Task<WhatsAppQr?> GetQrAsync()
        {
            var reply = await CallAsync(Endpoint(), HttpMethod.Get, "/qr", null, StatusTimeout).ConfigureAwait(false);
            return reply.Ok ? Parse<WhatsAppQr>(reply.Body) : null;
        }

        /// <summary>One poll: the status, or why the bridge is silent.</summary>
        public async Task<WhatsAppProbe> ProbeAsync()
        {
            var ep = Endpoint();
            if (ep.ApiKey == null)
                return new WhatsAppProbe { Silence = ep.Remote ? WhatsAppSilence.NoKey : LocalSilence(), ServerIp = ep.Remote ? ep.Host : null };
            var reply = await CallAsync(ep, HttpMethod.Get, "/status", null, StatusTimeout).ConfigureAwait(false);
            if (reply.Ok)
                return new WhatsAppProbe { Status = Parse<WhatsAppStatus>(reply.Body), Silence = WhatsAppSilence.None };
            WhatsAppSilence silence = reply.Error == "INVALID_API_KEY" ? WhatsAppSilence.KeyRefused
                : ep.Remote ? WhatsAppSilence.ServerUnreachable
                : LocalSilence();
            return new WhatsAppProbe { Silence = silence, ServerIp = ep.Remote ? ep.Host : null };
        }

        /// <summary>Drops the linked session; the bridge then offers a new QR.</summary>
        public async Task LogoutAsync()
        {
            var reply = await CallAsync(Endpoint(), HttpMethod.Post, "/logout", null, SendTimeout).ConfigureAwait(false);
            LogExternal(reply.Ok ? "logout" : "logout failed: " + reply.Error);
        }

        /// <summary>Restarts the bridge's WhatsApp connection.</summary>
        public async Task RestartAsync()
        {
            var reply = await CallAsync(Endpoint(), HttpMethod.Post, "/restart", null, SendTimeout).ConfigureAwait(false);
            LogExternal(reply.Ok ? "restart" : "restart failed: " + reply.Error);
        }

        /// <summary>For a silent bridge: on a cashier fetch the key again from the server, on the
        /// bridge's own machine start its Windows service. Then polls once.</summary>
        public async Task<WhatsAppProbe> RepairAsync()
        {
            var ep = Endpoint();
            bool started = false;
            if (ep.Remote)
            {
                try { RenewKeyFromServer(ep.Host); }
                catch (Exception ex) { LogExternal("repair: key fetch failed: " + ex.Message); }
            }
            else started = StartLocalService();
            var probe = await ProbeAsync().ConfigureAwait(false);
            return new WhatsAppProbe
            {
                Status = probe.Status,
                Silence = probe.Silence,
                ServerIp = probe.ServerIp,
                // A service just started needs a while before it answers.
                RepairPending = started && probe.Silence != WhatsAppSilence.None,
            };
        }

        // ─── the Windows service on this machine ───

        internal static WhatsAppServiceState LocalServiceState()
        {
            if (!OperatingSystem.IsWindows()) return WhatsAppServiceState.Unknown;
            try
            {
                using var sc = new System.ServiceProcess.ServiceController(ServiceName);
                return sc.Status switch
                {
                    System.ServiceProcess.ServiceControllerStatus.Running => WhatsAppServiceState.Running,
                    System.ServiceProcess.ServiceControllerStatus.StartPending => WhatsAppServiceState.Starting,
                    System.ServiceProcess.ServiceControllerStatus.Stopped
                        or System.ServiceProcess.ServiceControllerStatus.StopPending => WhatsAppServiceState.Stopped,
                    _ => WhatsAppServiceState.Unknown,
                };
            }
            catch (InvalidOperationException) { return WhatsAppServiceState.NotInstalled; }
            catch { return WhatsAppServiceState.Unknown; }
        }

        private static WhatsAppSilence LocalSilence() => LocalServiceState() switch
        {
            WhatsAppServiceState.NotInstalled => WhatsAppSilence.NotInstalled,
            WhatsAppServiceState.Stopped => WhatsAppSilence.Stopped,
            WhatsAppServiceState.Starting => WhatsAppSilence.Starting,
            _ => WhatsAppSilence.NotResponding,
        };

        private bool StartLocalService()
        {
            if (!OperatingSystem.IsWindows()) return false;
            try
            {
                using var sc = new System.ServiceProcess.ServiceController(ServiceName);
                if (sc.Status != System.ServiceProcess.ServiceControllerStatus.Stopped) return false;
                sc.Start();
                LogExternal("repair: service start requested");
                return true;
            }
            catch (Exception ex)
            {
                // Without admin rights the start is refused; the service's own recovery remains.
                LogExternal("repair: service start failed: " + ex.Message);
                return false;
            }
        }

        // ─── log ───

        private static readonly object LogLock = new();

        /// <summary>Appends one line to whatsapp_log.txt beside the program. Never throws.</summary>
        public void LogExternal(string text)
        {
            try
            {
                lock (LogLock)
                    File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
