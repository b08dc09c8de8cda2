// Support-server stand-in: answers the reachability ping and takes the diagnostics bundle
// (multipart auth + meta + file). A bundle from a known identity is checked (a zip, at most 20 MB,
// at most 20 a day per identity) and stored in data/support/<time>-<machine>/. There is no mail
// relay here, so a stored bundle is answered 502 {"stored":true}, the server's reply when the copy
// is kept but the mail to support failed.
using System.Text.Json.Nodes;

namespace OnlineStandIn;

public static class SupportRoutes
{
    private const long MaxBytes = 20L * 1024 * 1024;

    public static void Map(WebApplication app, State s)
    {
        app.MapGet("/api/support/ping", () => Results.Json(new { ok = true, time = DateTime.UtcNow }));

        app.MapPost("/api/support/diagnostics", async (HttpRequest r) =>
        {
            if (!r.HasFormContentType) return StandIn.Error(415, "MULTIPART_REQUIRED", "send multipart form data");
            var form = await r.ReadFormAsync();
            JsonObject? auth = null, meta = null;
            try { auth = JsonNode.Parse(form["auth"].ToString()) as JsonObject; meta = JsonNode.Parse(form["meta"].ToString()) as JsonObject; }
            catch (System.Text.Json.JsonException) { }
            if (auth is null || meta is null) return StandIn.Error(422, "VALIDATION", "auth and meta must be JSON objects");
            var who = Identity(auth, s);
            if (who is null) return StandIn.Error(401, "UNKNOWN_IDENTITY", "no shop token, licence or trial id");
            var file = form.Files.GetFile("file");
            if (file is null || file.Length == 0) return StandIn.Error(422, "VALIDATION", "file is missing");
            if (file.Length > MaxBytes) return StandIn.Error(413, "TOO_LARGE", "bundle over 20 MB");
            var head = new byte[2];
            await using (var st = file.OpenReadStream()) await st.ReadExactlyAsync(head);
            if (head[0] != (byte)'P' || head[1] != (byte)'K') return StandIn.Error(415, "NOT_ZIP", "file is not a zip");

            var root = s.Dir("support");
            var day = DateTime.UtcNow.ToString("yyyyMMdd");
            lock (s.Lock)
            {
                int today = Directory.GetFiles(root, "who.txt", SearchOption.AllDirectories)
                    .Count(p => Path.GetFileName(Path.GetDirectoryName(p)!).StartsWith(day) && File.ReadAllText(p) == who);
                if (today >= 20) return StandIn.Error(429, "RATE_LIMITED", "too many bundles today");
            }
            string machine = new string((meta["machine"]?.ToString() ?? "pc").Where(char.IsLetterOrDigit).Take(40).ToArray());
            var dir = s.Dir("support", $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{machine}");
            await using (var fs = File.Create(Path.Combine(dir, "diagnostics.zip"))) await file.CopyToAsync(fs);
            await File.WriteAllTextAsync(Path.Combine(dir, "meta.json"), meta.ToJsonString());
            await File.WriteAllTextAsync(Path.Combine(dir, "who.txt"), who);
            return Results.Json(new { stored = true, id = Path.GetFileName(dir), error = "mail relay not configured" }, statusCode: 502);
        });
    }

    /// <summary>Who sent it: a known shop token, or the licence / trial id the body names.</summary>
    private static string? Identity(JsonObject auth, State s)
    {
        var token = auth["token"]?.ToString();
        if (!string.IsNullOrEmpty(token)) return s.IsShop(token) ? "shop:" + State.ShopId(token) : null;
        if (auth["license"] is JsonObject lic && !string.IsNullOrEmpty(lic["payload"]?.ToString()))
            return "license:" + lic["payload"]!.ToString().GetHashCode().ToString("x");
        var legacy = auth["legacy_license"]?.ToString();
        if (!string.IsNullOrEmpty(legacy)) return "legacy:" + legacy.GetHashCode().ToString("x");
        var trial = auth["trial_id"]?.ToString();
        return string.IsNullOrEmpty(trial) ? null : "trial:" + trial;
    }
}
