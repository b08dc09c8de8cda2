// STAND-IN for the WhatsApp bridge: the HTTP side (see Program.cs for what it is and is not).
using System.Net;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using QRCoder;

namespace WhatsAppBridgeStub;

public sealed class Bridge : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly object _lock = new();
    private readonly DateTime _startedAt = DateTime.UtcNow;
    private string? _phone;              // linked phone, null while showing a QR
    private long? _connectedAt;
    private string _qrToken = NewToken();
    private DateTime _qrAt = DateTime.UtcNow;
    private string? _lastDisconnect;
    private int _restarts;
    private int _seq;

    /// <summary>Fires when the host is told to stop (Ctrl+C, SIGTERM).</summary>
    public CancellationToken Stopping => _app.Lifetime.ApplicationStopping;

    public int Port { get; private set; }
    public string Dir { get; }
    public string ApiKey { get; }

    private string SessionPath => Path.Combine(Dir, "session.json");
    private string OutboxDir => Path.Combine(Dir, "outbox");
    public string SentLog => Path.Combine(Dir, "sent.jsonl");

    private Bridge(string dir, WebApplication app)
    {
        Dir = Path.GetFullPath(dir);
        Directory.CreateDirectory(Dir);
        Directory.CreateDirectory(OutboxDir);
        string keyPath = Path.Combine(Dir, "api-key.txt");
        if (!File.Exists(keyPath) || string.IsNullOrWhiteSpace(File.ReadAllText(keyPath)))
            File.WriteAllText(keyPath, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant());
        ApiKey = File.ReadAllText(keyPath).Trim();
        if (File.Exists(SessionPath))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(SessionPath));
            _phone = doc.RootElement.GetProperty("phoneNumber").GetString();
            _connectedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        _app = app;
    }

    /// <summary>Starts listening on 127.0.0.1:port (0 = any free port).</summary>
    public static async Task<Bridge> StartAsync(int port, string dir, string? linkedPhone = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        var bridge = new Bridge(dir, app);
        if (linkedPhone != null) bridge.Link(linkedPhone);
        bridge.Map(app);
        await app.StartAsync();
        var address = app.Urls.First();
        bridge.Port = new Uri(address).Port;
        return bridge;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private void Map(WebApplication app)
    {
        // The cashier join handshake: the key for clients on this machine's network (here: loopback).
        app.MapGet("/admin/api-key-handshake", () => Results.Json(new { apiKey = ApiKey }));

        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/admin")) { await next(); return; }
            if (!string.Equals(ctx.Request.Headers["x-api-key"], ApiKey, StringComparison.Ordinal))
            {
                ctx.Response.StatusCode = 401;
                await ctx.Response.WriteAsJsonAsync(new { ok = false, error = "invalid_api_key" });
                return;
            }
            await next();
        });

        app.MapGet("/status", () => Results.Json(Status()));
        app.MapGet("/qr", Qr);
        app.MapPost("/logout", () => { Logout(); return Results.Json(new { ok = true }); });
        app.MapPost("/restart", () =>
        {
            // /restart only counts the attempt and refreshes connectedAt. No WhatsApp connection
            // is dropped or made again, unlike a real bridge restart.
            lock (_lock) { _restarts++; if (_phone != null) _connectedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
            return Results.Json(new { ok = true });
        });
        app.MapPost("/send", async (HttpRequest req) => Send(await Body(req), document: false));
        app.MapPost("/send-document", async (HttpRequest req) => Send(await Body(req), document: true));
        app.MapPost("/check-numbers", async (HttpRequest req) => CheckNumbers(await Body(req)));
        app.MapPost("/daily-report", async (HttpRequest req) => DailyReport(await Body(req)));
        app.MapPost("/stub/link", async (HttpRequest req) =>
        {
            string? phone = (await Body(req))?["phoneNumber"]?.GetValue<string>();
            if (Digits(phone) == null) return Fail(400, "invalid_phone");
            Link(phone!);
            return Results.Json(new { ok = true, phoneNumber = phone });
        });
    }

    private static async Task<JsonObject?> Body(HttpRequest req)
    {
        try { return await JsonNode.ParseAsync(req.Body) as JsonObject; }
        catch (JsonException) { return null; }
    }

    private static IResult Fail(int code, string error) => Results.Json(new { ok = false, error }, statusCode: code);

    private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));

    /// <summary>8 to 15 digits, else null.</summary>
    private static string? Digits(string? phone)
        => phone != null && phone.Length is >= 8 and <= 15 && phone.All(char.IsAsciiDigit) ? phone : null;

    private bool NotOnWhatsApp(string phone)
    {
        string path = Path.Combine(Dir, "not-on-whatsapp.txt");
        return File.Exists(path) && File.ReadAllLines(path).Any(l => l.Trim() == phone);
    }

    private void Link(string phone)
    {
        lock (_lock)
        {
            _phone = phone;
            _connectedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            File.WriteAllText(SessionPath, JsonSerializer.Serialize(new { phoneNumber = phone, linkedAt = DateTime.UtcNow }));
        }
    }

    private void Logout()
    {
        lock (_lock)
        {
            _phone = null;
            _connectedAt = null;
            _lastDisconnect = "logged_out";
            _qrToken = NewToken();
            _qrAt = DateTime.UtcNow;
            if (File.Exists(SessionPath)) File.Delete(SessionPath);
        }
    }

    private object Status()
    {
        lock (_lock)
        {
            bool linked = _phone != null;
            return new
            {
                ok = true,
                state = linked ? "connected" : "qr",
                phoneNumber = _phone,
                connectedAt = _connectedAt,
                uptime = (long)(DateTime.UtcNow - _startedAt).TotalSeconds,
                reconnectAttempts = _restarts,
                lastDisconnectReason = _lastDisconnect,
                qrAvailable = !linked,
                qrAgeSeconds = linked ? (int?)null : (int)(DateTime.UtcNow - _qrAt).TotalSeconds,
                hasSession = linked,
                relinkAdvised = false,
            };
        }
    }

    private IResult Qr()
    {
        string token; DateTime at;
        lock (_lock)
        {
            if (_phone != null) return Fail(409, "already_connected");
            token = _qrToken; at = _qrAt;
        }
        // The QR encodes only the random token from NewToken, so scanning it with WhatsApp links
        // nothing.
        byte[] png = PngByteQRCodeHelper.GetQRCode(token, QRCodeGenerator.ECCLevel.M, 6);
        return Results.Json(new
        {
            ok = true,
            qr = "data:image/png;base64," + Convert.ToBase64String(png),
            text = token,
            ageSeconds = (int)(DateTime.UtcNow - at).TotalSeconds,
        });
    }

    /// <summary>Checks one send the way the bridge does, then keeps it in the outbox.</summary>
    private IResult Send(JsonObject? body, bool document)
    {
        if (body == null) return Fail(400, "bad_request");
        lock (_lock) if (_phone == null) return Fail(503, "whatsapp_not_ready");
        string? raw = body["phone"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(raw)) return Fail(400, "phone_required");
        string? phone = Digits(raw);
        if (phone == null) return Fail(400, "invalid_phone");
        if (NotOnWhatsApp(phone)) return Fail(404, "phone_not_on_whatsapp");

        var entry = new JsonObject { ["phone"] = phone, ["kind"] = document ? "document" : "text" };
        byte[]? data = null;
        if (document)
        {
            try { data = Convert.FromBase64String(body["data"]?.GetValue<string>() ?? ""); }
            catch (FormatException) { return Fail(400, "invalid_document"); }
            if (data.Length == 0) return Fail(400, "invalid_document");
            entry["fileName"] = Path.GetFileName(body["fileName"]?.GetValue<string>() ?? "document");
            entry["caption"] = body["caption"]?.GetValue<string>();
            entry["bytes"] = data.Length;
        }
        else
        {
            string? message = body["message"]?.GetValue<string>();
            if (string.IsNullOrEmpty(message)) return Fail(400, "message_required");
            if (message.Length > 65536) return Fail(413, "MESSAGE_TOO_LONG");
            entry["message"] = message;
        }
        return Results.Json(new { ok = true, id = Keep(entry, data) });
    }

    private string Keep(JsonObject entry, byte[]? data)
    {
        lock (_lock)
        {
            string id = $"{++_seq:D5}-{DateTime.UtcNow:HHmmssfff}";
            entry["id"] = id;
            entry["at"] = DateTime.UtcNow.ToString("O");
            if (data != null)
                File.WriteAllBytes(Path.Combine(OutboxDir, id + "-" + entry["fileName"]!.GetValue<string>()), data);
            // Arabic stays readable in the files.
            string line = entry.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            // Nothing reaches WhatsApp here. Each accepted message is only written to
            // outbox/<id>.json, with any document bytes beside it, and appended to sent.jsonl,
            // where a real bridge would deliver it.
            File.WriteAllText(Path.Combine(OutboxDir, id + ".json"), line);
            File.AppendAllText(SentLog, line + "\n");
            return id;
        }
    }

    private IResult CheckNumbers(JsonObject? body)
    {
        lock (_lock) if (_phone == null) return Fail(503, "whatsapp_not_ready");
        var results = new JsonObject();
        // No lookup is made: every well-formed number counts as on WhatsApp unless it is listed in
        // not-on-whatsapp.txt.
        foreach (var n in body?["phones"]?.AsArray() ?? new JsonArray())
            if (Digits(n?.GetValue<string>()) is string phone)
                results[phone] = !NotOnWhatsApp(phone);
        return Results.Json(new JsonObject { ["ok"] = true, ["results"] = results });
    }

    /// <summary>"Send the daily report now": one text to every recipient, answered with counts.</summary>
    private IResult DailyReport(JsonObject? body)
    {
        lock (_lock) if (_phone == null) return Results.Json(new { error = "whatsapp_not_ready" });
        string? text = body?["text"]?.GetValue<string>();
        if (string.IsNullOrEmpty(text)) return Results.Json(new { error = "build_failed" });
        var phones = (body?["phones"]?.AsArray() ?? new JsonArray()).Select(p => p?.GetValue<string>()).ToList();
        if (phones.Count == 0) return Results.Json(new { skipped = true, reason = "no_recipients", sent = 0, failed = 0 });
        int sent = 0, failed = 0;
        foreach (var p in phones)
        {
            if (Digits(p) is string phone && !NotOnWhatsApp(phone))
            {
                Keep(new JsonObject { ["phone"] = phone, ["kind"] = "daily-report", ["message"] = text }, null);
                sent++;
            }
            else failed++;
        }
        return Results.Json(new { sent, failed });
    }
}
