// Update and mobile-runtime feed stand-in. A manifest is built from the newest file an operator
// puts in data/updates/<channel>/ (Setup-<version>.exe; channel network or singlepc) or
// data/updates/mobile-runtime/ (mobile-runtime-<version>.zip): version, download URL here, SHA-256
// and size. Its .sig is an ECDSA P-256 / SHA-256 signature made with this stand-in's own key
// (/updates/stand-in-key.pem), not the maker's, so the app is expected to refuse the feed.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace OnlineStandIn;

public static class FeedRoutes
{
    public static void Map(WebApplication app, State s)
    {
        app.MapGet("/updates/stand-in-key.pem", () => Results.Text(s.FeedKey.ExportSubjectPublicKeyInfoPem()));

        app.MapGet("/updates/{name}", (HttpRequest r, string name) =>
        {
            bool sig = name.EndsWith(".json.sig", StringComparison.Ordinal);
            var stem = sig ? name[..^".json.sig".Length] : name.EndsWith(".json") ? name[..^".json".Length] : null;
            var folder = stem switch
            {
                "latest-network" => "network",
                "latest-singlepc" => "singlepc",
                "mobile-runtime" => "mobile-runtime",
                _ => null,
            };
            if (folder is null) return Results.NotFound();
            var bytes = Manifest(r, s, folder);
            if (bytes is null) return StandIn.Error(404, "NO_RELEASE", "nothing published in data/updates/" + folder);
            if (!sig) return Results.Bytes(bytes, "application/json");
            var der = s.FeedKey.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            return Results.Text(Convert.ToBase64String(der));
        });

        app.MapGet("/updates/files/{folder}/{file}", (string folder, string file) =>
        {
            if (folder is not ("network" or "singlepc" or "mobile-runtime") || file.Contains("..") || file.Contains('/'))
                return Results.NotFound();
            var path = Path.Combine(s.Dir("updates", folder), file);
            return File.Exists(path) ? Results.File(path, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound();
        });
    }

    /// <summary>The manifest bytes for the newest release in the folder; null when there is none.
    /// Built only from the file, so the .json and its .sig always cover the same bytes.</summary>
    private static byte[]? Manifest(HttpRequest r, State s, string folder)
    {
        var pattern = folder == "mobile-runtime" ? @"^mobile-runtime-(\d+(\.\d+){1,3})\.zip$" : @"^Setup-(\d+(\.\d+){1,3})\.exe$";
        var newest = new DirectoryInfo(s.Dir("updates", folder)).GetFiles()
            .Select(f => (f, m: Regex.Match(f.Name, pattern)))
            .Where(x => x.m.Success)
            .OrderByDescending(x => Version.Parse(x.m.Groups[1].Value))
            .FirstOrDefault();
        if (newest.f is null) return null;
        string sha;
        using (var fs = newest.f.OpenRead()) sha = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        var manifest = new
        {
            version = newest.m.Groups[1].Value,
            url = $"{StandIn.Self(r)}/updates/files/{folder}/{newest.f.Name}",
            sha256 = sha,
            sizeBytes = newest.f.Length,
            minVersion = "1.0.0",
            mandatory = false,
            notesAr = "",
            releasedAt = newest.f.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"),
        };
        return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(manifest));
    }
}
