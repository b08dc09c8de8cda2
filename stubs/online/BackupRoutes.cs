// Cloud-backup portal stand-in: a shop (known by its shop token) asks for a presigned URL, PUTs
// its encrypted copy there, confirms (which prunes to the newest `keep` copies), lists, and asks
// for a presigned download URL. Copies live in data/backup/<shop id>/<date>.bak.enc; the presigned
// URLs carry an expiry and an HMAC made with a key that lives only in this process. A PUT answers
// with the MD5 of what was stored as its ETag, as object stores do.
using System.Security.Cryptography;
using System.Text;

namespace OnlineStandIn;

public static class BackupRoutes
{
    private static readonly TimeSpan UrlLife = TimeSpan.FromMinutes(15);

    public static void Map(WebApplication app, State s)
    {
        app.MapPost("/api/backup/presign", async (HttpRequest r) =>
        {
            var b = await DPayRoutes.ReadJson(r);
            string token = b?["token"]?.GetValue<string>() ?? "", date = b?["date"]?.GetValue<string>() ?? "";
            if (!s.IsShop(token)) return StandIn.Error(401, "UNKNOWN_SHOP", "token not recognised");
            if (!DateOnly.TryParseExact(date, "yyyy-MM-dd", out _)) return StandIn.Error(422, "VALIDATION", "date must be yyyy-MM-dd");
            var key = $"{State.ShopId(token)}/{date}.bak.enc";
            return Results.Json(new { url = SignedUrl(r, s, "PUT", key), key });
        });

        app.MapPost("/api/backup/confirm", async (HttpRequest r) =>
        {
            var b = await DPayRoutes.ReadJson(r);
            string token = b?["token"]?.GetValue<string>() ?? "";
            if (!s.IsShop(token)) return StandIn.Error(401, "UNKNOWN_SHOP", "token not recognised");
            int keep = Math.Max(1, b?["keep"]?.GetValue<int>() ?? 3);
            var copies = Copies(s, token);
            if (copies.Count == 0) return StandIn.Error(409, "NOTHING_UPLOADED", "no copy has been uploaded");
            var removed = new List<string>();
            foreach (var f in copies.Skip(keep)) { File.Delete(f.FullName); removed.Add(KeyOf(token, f)); }
            return Results.Json(new { ok = true, kept = copies.Take(keep).Select(f => KeyOf(token, f)), removed });
        });

        app.MapPost("/api/backup/list", async (HttpRequest r) =>
        {
            var b = await DPayRoutes.ReadJson(r);
            string token = b?["token"]?.GetValue<string>() ?? "";
            if (!s.IsShop(token)) return StandIn.Error(401, "UNKNOWN_SHOP", "token not recognised");
            return Results.Json(new
            {
                backups = Copies(s, token).Select(f => new
                {
                    key = KeyOf(token, f), size = f.Length,
                    uploaded = f.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                }),
            });
        });

        app.MapPost("/api/backup/download", async (HttpRequest r) =>
        {
            var b = await DPayRoutes.ReadJson(r);
            string token = b?["token"]?.GetValue<string>() ?? "", key = b?["key"]?.GetValue<string>() ?? "";
            if (!s.IsShop(token)) return StandIn.Error(401, "UNKNOWN_SHOP", "token not recognised");
            if (!key.StartsWith(State.ShopId(token) + "/", StringComparison.Ordinal) || !File.Exists(PathOf(s, key)))
                return StandIn.Error(404, "NOT_FOUND", "no such copy");
            return Results.Json(new { url = SignedUrl(r, s, "GET", key) });
        });

        app.MapPut("/blob/{shop}/{file}", async (HttpRequest r, string shop, string file) =>
        {
            var key = shop + "/" + file;
            if (!ValidSignature(r, s, "PUT", key)) return StandIn.Error(403, "BAD_SIGNATURE", "URL expired or not signed here");
            var path = PathOf(s, key);
            var part = path + ".part";
            await using (var fs = File.Create(part)) await r.Body.CopyToAsync(fs);
            File.Move(part, path, overwrite: true);
            string md5;
            await using (var fs = File.OpenRead(path)) md5 = Convert.ToHexString(await MD5.HashDataAsync(fs)).ToLowerInvariant();
            r.HttpContext.Response.Headers.ETag = "\"" + md5 + "\"";
            return Results.Ok();
        });

        app.MapGet("/blob/{shop}/{file}", (HttpRequest r, string shop, string file) =>
        {
            var key = shop + "/" + file;
            if (!ValidSignature(r, s, "GET", key)) return StandIn.Error(403, "BAD_SIGNATURE", "URL expired or not signed here");
            var path = PathOf(s, key);
            return File.Exists(path) ? Results.File(path, "application/octet-stream", enableRangeProcessing: true)
                                     : StandIn.Error(404, "NOT_FOUND", "no such copy");
        });
    }

    /// <summary>The shop's copies, newest first.</summary>
    private static List<FileInfo> Copies(State s, string token) =>
        new DirectoryInfo(s.Dir("backup", State.ShopId(token))).GetFiles("*.bak.enc")
            .OrderByDescending(f => f.Name, StringComparer.Ordinal).ToList();

    private static string KeyOf(string token, FileInfo f) => State.ShopId(token) + "/" + f.Name;

    private static string PathOf(State s, string key)
    {
        var parts = key.Split('/');
        if (parts.Length != 2 || parts.Any(p => p.Length == 0 || p.Contains("..") || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            throw new BadHttpRequestException("bad key");
        return Path.Combine(s.Dir("backup", parts[0]), parts[1]);
    }

    private static string SignedUrl(HttpRequest r, State s, string verb, string key)
    {
        long exp = DateTimeOffset.UtcNow.Add(UrlLife).ToUnixTimeSeconds();
        return $"{StandIn.Self(r)}/blob/{key}?exp={exp}&sig={Sign(s, verb, key, exp)}";
    }

    private static bool ValidSignature(HttpRequest r, State s, string verb, string key)
    {
        if (!long.TryParse(r.Query["exp"], out var exp) || exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return false;
        var given = Encoding.ASCII.GetBytes(r.Query["sig"].ToString());
        return CryptographicOperations.FixedTimeEquals(given, Encoding.ASCII.GetBytes(Sign(s, verb, key, exp)));
    }

    private static string Sign(State s, string verb, string key, long exp) =>
        Convert.ToHexString(HMACSHA256.HashData(s.UrlKey, Encoding.UTF8.GetBytes($"{verb}\n{key}\n{exp}"))).ToLowerInvariant();
}
