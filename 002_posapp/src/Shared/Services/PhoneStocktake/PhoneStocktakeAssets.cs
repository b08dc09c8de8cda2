/*
 * Serves the web files embedded in the assembly under the PhoneStocktake. prefix, reading each one
 * only once into a cache along with its content type and an ETag derived from its bytes. Get
 * rejects names that could leave that prefix, reads the resource, writes the VersionStamp into the
 * two HTML pages before hashing them, and caches the result. VersionStamp itself calls Get for the
 * script, style and wasm files, so a change to any of them changes the stamp and therefore the
 * pages' bytes and ETags.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace pos_app.Shared.Services.PhoneStocktake;

/// <summary>سجلّ ذاكرةٍ لمحتويات العُدّاد المضمَّنة بوصفها موارد.</summary>
public sealed record PhoneAsset(string Name, byte[] Bytes, string ContentType, string ETag, bool LongCache);

public static class PhoneStocktakeAssets
{
    private const string Prefix = "PhoneStocktake.";

    /// <summary>
    /// Keys ignore case, so "App.js" and "app.js" share one entry; a resource that is missing is
    /// never cached, so each request for it reads the manifest again.
    /// </summary>
    private static readonly Dictionary<string, PhoneAsset> Cache = new(System.StringComparer.OrdinalIgnoreCase);
    private static readonly object Lock = new();

    /// <summary>المحتوى المضمَّن المسمَّى بهذا (مثل "app.js") — أو <c>null</c> إن لم يوجد.</summary>
    public static PhoneAsset? Get(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Contains('/') || name.Contains('\\') || name.Contains(".."))
            return null; // لا يخرج أبداً من موارد العُدّاد
        // VersionStamp calls Get again from inside this lock while a page is being built; C# locks
        // are reentrant on the same thread, so this does not deadlock.
        lock (Lock)
        {
            if (Cache.TryGetValue(name, out var hit)) return hit;

            using var s = typeof(PhoneStocktakeAssets).Assembly.GetManifestResourceStream(Prefix + name);
            if (s == null) return null;
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            var bytes = ms.ToArray();

            // الصفحتان تُختمان ببصمة الأصول لتتجدد روابطها بعد كل نشر.
            if (name.Equals("index.html", StringComparison.OrdinalIgnoreCase)
                || name.Equals("dash.html", StringComparison.OrdinalIgnoreCase))
            {
                var html = Encoding.UTF8.GetString(bytes).Replace("__V__", VersionStamp());
                bytes = Encoding.UTF8.GetBytes(html);
            }

            // The ETag is the first 24 hex characters of the SHA-256 of the final bytes, wrapped
            // in quotes as HTTP requires, so a stamped page's tag reflects the injected stamp.
            var etag = "\"" + Convert.ToHexString(SHA256.HashData(bytes)).Substring(0, 24).ToLowerInvariant() + "\"";
            // Only .wasm files are marked for long caching; the other files rely on their ETag.
            var asset = new PhoneAsset(name, bytes, ContentTypeFor(name), etag, name.EndsWith(".wasm", StringComparison.OrdinalIgnoreCase));
            Cache[name] = asset;
            return asset;
        }
    }

    /// <summary>بصمةٌ قصيرةٌ لمجموعة الأصول — تُحقن في الصفحات لتتجاوز الذاكرة المؤقتة رغم ثبات أسماء الملفات.</summary>
    public static string VersionStamp()
    {
        var sb = new System.Text.StringBuilder();
        // The names are taken in a fixed order and a missing file adds "-", so the same set of
        // files always gives the same stamp.
        foreach (var n in new[] { "app.js", "app.css", "counted.js", "zxing_reader.js", "zxing_reader.wasm", "dash.js", "dash.css" })
            sb.Append(Get(n)?.ETag ?? "-");
        // The stamp is the first 10 lower-case hex characters of a hash over the joined ETags.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).Substring(0, 10).ToLowerInvariant();
    }

    /// <summary>أسماء كل المحتويات المرفقة (للتحقق وللتشغيل الجاف).</summary>
    public static IEnumerable<string> Names()
    {
        // Yields each embedded resource name with the prefix removed, so "PhoneStocktake.app.js"
        // becomes "app.js", which Get accepts.
        foreach (var res in typeof(PhoneStocktakeAssets).Assembly.GetManifestResourceNames())
            if (res.StartsWith(Prefix, StringComparison.Ordinal))
                yield return res[Prefix.Length..];
    }

    /// <summary>
    /// The extension is compared in lower case; an unknown or missing extension falls back to
    /// application/octet-stream.
    /// </summary>
    private static string ContentTypeFor(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".mjs" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".wasm" => "application/wasm",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".json" => "application/json; charset=utf-8",
        ".webmanifest" => "application/manifest+json; charset=utf-8",
        _ => "application/octet-stream",
    };
}
