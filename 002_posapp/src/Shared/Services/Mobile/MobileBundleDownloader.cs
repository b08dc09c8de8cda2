/*
 * Fetches the mobile runtime bundle on demand and installs it into a target folder in three
 * stages. First it downloads the manifest and its detached signature and checks the signature
 * against the embedded public key. Then it downloads the zip named in the manifest, resuming and
 * retrying until the file's SHA-256 matches the manifest. Last, it extracts into a sibling staging
 * folder that then replaces the destination. A verified zip left in the temp folder by an earlier
 * run is reused, so a failed extraction does not force a new download.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace pos_app.Shared.Services.Mobile;

/// <summary>
/// يجلب حزمة تشغيل الموبايل (<c>mobile-runtime/lanviro-api</c>) عند الحاجة،
/// لتصغير المثبّت بدل شحنها معه.
///
/// سلسلة الثقة:
///   1) مفتاح عام مدمج يتحقّق من توقيع البيان،
///   2) البيان يحمل بصمة SHA-256 للحزمة،
///   3) الحزمة تُفك داخل مجلد وليد ثم يُبدَّل بالمجلد النهائي.
/// المهاجم الذي يتحكّم في الخادم أو الـ DNS لا يستطيع توقيع بيانات
/// جديدة ما دام لا يملك المفتاح الخاص.
/// </summary>
public static class MobileBundleDownloader
{
    /// <summary>
    /// One client serves every request here so connections are reused; the 15-minute per-attempt
    /// cancellation in the download loop is the tighter limit in practice.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(20)
    };

    // المفتاح العام فقط (ECDSA P-256).
    private const string PublicKeyPem = @"-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEWf7emexSoKmedVeORlo6VvXg4+71
aeiZ173k0Sbum3Ri4f6rEeHmCJspsObFQG1mMspel9QMazvG+DEtexCPmQ==
-----END PUBLIC KEY-----";

    private static string ManifestUrl => pos_app.Services.ConfigurationService.CloudAddress() + "/updates/mobile-runtime.json";
    /// <summary>
    /// The signature file holds Base64 text of a DER-encoded ECDSA signature over the manifest's
    /// exact bytes, as read by VerifyManifestSignature.
    /// </summary>
    private static string ManifestSigUrl => pos_app.Services.ConfigurationService.CloudAddress() + "/updates/mobile-runtime.json.sig";
    /// <summary>
    /// Bundle URLs must use HTTPS and name this host or one of its subdomains; enforced by
    /// IsAllowedUrl.
    /// </summary>
    private const string AllowedHost = "torromex.com";

    /// <summary>
    /// Shape of the manifest JSON, matched case-insensitively; a SizeBytes of zero or less turns
    /// off the oversize check on a partial file.
    /// </summary>
    private sealed class BundleManifest
    {
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long SizeBytes { get; set; }
    }

    /// <param name="destDir">مجلد التثبيت النهائي (…\lanviro-api).</param>
    /// <param name="progress">نسبة الإنجاز 0..1 (التنزيل حتى 0.99، ثم 1 بعد الفك).</param>
    [SupportedOSPlatform("windows")]
    public static async System.Threading.Tasks.Task DownloadAndExtractAsync(
        string destDir,
        IProgress<double>? progress = null,
        System.Threading.CancellationToken ct = default)
    {
        // 1) المانيفست والتوقيع
        byte[] manifestBytes = await Http.GetByteArrayAsync(ManifestUrl, ct).ConfigureAwait(false);
        byte[] sigBytes = await Http.GetByteArrayAsync(ManifestSigUrl, ct).ConfigureAwait(false);

        // The signature covers the raw bytes and is checked before parsing, so no field of an
        // unsigned or altered manifest is ever used.
        if (!VerifyManifestSignature(manifestBytes, sigBytes))
            throw new CryptographicException("توقيع مانيفست الحزمة غير صالح");

        var jsonOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var manifest = JsonSerializer.Deserialize<BundleManifest>(manifestBytes, jsonOpts)
            ?? throw new InvalidOperationException("مانيفست غير صالح");

        // Checked after the signature, so even a validly signed manifest cannot point the download
        // at plain HTTP or another host.
        if (!IsAllowedUrl(manifest.Url))
            throw new InvalidOperationException("رابط الحزمة غير مسموح");
        if (string.IsNullOrEmpty(manifest.Sha256))
            throw new InvalidOperationException("بصمة الحزمة مفقودة");

        string tempRoot = Path.Combine(Path.GetTempPath(), "TorromexMobileRuntime");
        Directory.CreateDirectory(tempRoot);
        // ملف مختلف لكل إصدار: تحديث تأجّل سابقاً لا يُعيد استخدام
        // zip مضى على إصدار لم يعد معتمداً حين يفعّل الإصدار الجديد.
        string versionKey = manifest.Sha256.Trim().ToLowerInvariant()[..8];
        // The first eight hex digits of the lowercased hash go into the name, e.g. version 2.1
        // with hash "AB12CD34…" gives mobile-runtime-2.1-ab12cd34.zip.
        string zipPath = Path.Combine(tempRoot, $"mobile-runtime-{manifest.Version}-{versionKey}.zip");
        // Bytes land in the .part file and are renamed to zipPath only after the hash matches, so
        // a file at zipPath has already passed the check once.
        string partPath = zipPath + ".part";

        // 2) تنزيل قابل للاستئناف؛ إن كانت حزمة قائمة بالبصمة
        // نفسها (تنزيل سابق تم لكن الفك فشل) نعيد استخدامها.
        bool haveVerified = File.Exists(zipPath);
        // An existing zip is hashed again anyway, so a file truncated or changed on disk since
        // then is downloaded afresh.
        if (haveVerified)
            haveVerified = await FileSha256Matches(zipPath, manifest.Sha256, ct).ConfigureAwait(false);

        if (!haveVerified)
        {
            Exception? last = null;
            bool ok = false;
            // Up to six attempts, each resuming from whatever the .part file already holds.
            for (int attempt = 1; attempt <= 6 && !ok; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                // Linked token: the 15-minute limit cancels only this attempt and becomes a retry
                // below, while cancelling ct ends the whole call.
                using var actx = CancellationTokenSource.CreateLinkedTokenSource(ct);
                actx.CancelAfter(TimeSpan.FromMinutes(15));
                try
                {
                    long existing = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
                    // A partial file larger than the declared size cannot be a prefix of the
                    // bundle, so it is dropped and the download starts over.
                    if (manifest.SizeBytes > 0 && existing > manifest.SizeBytes)
                    {
                        existing = 0;
                        SafeDelete(partPath);
                    }

                    using var req = new HttpRequestMessage(HttpMethod.Get, manifest.Url);
                    // An open range asks only for the missing tail, e.g. 40 MB on disk requests
                    // from byte 41943040 onward.
                    if (existing > 0)
                        req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existing, null);

                    using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, actx.Token)
                        .ConfigureAwait(false);

                    // الخادم قد يتجاهل طلب النطاق ويعيد الملف كاملاً؛ عندها نبدأ من الصفر.
                    bool resuming = existing > 0 && resp.StatusCode == System.Net.HttpStatusCode.PartialContent;
                    // Any other success reply to a range request is taken as the full file, and
                    // FileMode.Create below rewrites the part file from scratch; a 416 also drops it,
                    // while other error replies keep it for the next attempt.
                    if (existing > 0 && !resuming
                        && (resp.IsSuccessStatusCode || resp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable))
                    {
                        existing = 0;
                        SafeDelete(partPath);
                    }
                    resp.EnsureSuccessStatusCode();

                    // A 206 reply's Content-Length covers only the tail, so the bytes already held
                    // are added back: 40 MB on disk plus a 60 MB tail gives 100 MB; with no length
                    // on a fresh download the total is zero and no progress is reported.
                    long totalLen = existing + (resp.Content.Headers.ContentLength ?? 0);
                    await using (var src = await resp.Content.ReadAsStreamAsync(actx.Token).ConfigureAwait(false))
                    await using (var dst = new FileStream(partPath,
                        resuming ? FileMode.Append : FileMode.Create,
                        FileAccess.Write, FileShare.None, 65536))
                    {
                        var buf = new byte[65536];
                        long done = existing;
                        int read;
                        while ((read = await src.ReadAsync(buf.AsMemory(0, buf.Length), actx.Token).ConfigureAwait(false)) > 0)
                        {
                            await dst.WriteAsync(buf.AsMemory(0, read), actx.Token).ConfigureAwait(false);
                            done += read;
                            // Capped at 0.99 so that 1.0 is reported only after extraction.
                            if (totalLen > 0)
                                progress?.Report(Math.Min(0.99, (double)done / totalLen));
                        }
                    }

                    // التحقق قبل اعتماد الملف — لا يُفك شيء غير مطابق لبصمته.
                    if (!await FileSha256Matches(partPath, manifest.Sha256, ct).ConfigureAwait(false))
                    {
                        // A mismatching file is deleted so the next attempt starts from zero
                        // instead of resuming corrupt bytes.
                        SafeDelete(partPath);
                        throw new CryptographicException("بصمة SHA-256 غير مطابقة");
                    }

                    // File.Move without overwrite fails when the target exists, so any stale zip
                    // of the same name is removed first.
                    SafeDelete(zipPath);
                    File.Move(partPath, zipPath);
                    ok = true;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only the caller's cancellation escapes; a timeout from the attempt's own
                    // token falls to the retry handler.
                    throw;
                }
                catch (Exception ex)
                {
                    // The last failure becomes the inner exception of the final IOException; the
                    // delay also follows the sixth failure before the loop ends.
                    last = ex;
                    // تراجع متدرّج: 3، 6، 9… حتى 15 ثانية.
                    try { await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(Math.Min(15, attempt * 3)), ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { throw; }
                }
            }
            if (!ok)
                throw new IOException("فشل تنزيل حزمة التشغيل بعد عدّة محاولات", last);
        }

        // 3) فك في مجلد وليد ثم تبديل
        string stagingDir = destDir + ".new";
        // A staging folder left by an interrupted run is removed so extraction starts from an
        // empty folder.
        if (Directory.Exists(stagingDir))
            Directory.Delete(stagingDir, true);
        Directory.CreateDirectory(stagingDir);

        System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, stagingDir, overwriteFiles: true);

        // The old install is deleted only after extraction has succeeded, so an archive that fails
        // to extract leaves destDir as it was.
        if (Directory.Exists(destDir))
            Directory.Delete(destDir, true);
        Directory.Move(stagingDir, destDir);

        progress?.Report(1.0);
    }

    /// <summary>توقيع ECDSA (P-256) على بايتات المانيفست الخام.</summary>
    private static bool VerifyManifestSignature(byte[] manifestBytes, byte[] sigBytes)
    {
        // The .sig text is trimmed to drop a trailing newline; any decode, key import or format
        // error returns false, so the caller reports a bad signature rather than a parse error.
        try
        {
            string sigB64 = Encoding.UTF8.GetString(sigBytes).Trim();
            byte[] signature = Convert.FromBase64String(sigB64);

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(PublicKeyPem);
            // Rfc3279DerSequence expects the DER ASN.1 encoding, not the fixed-length
            // concatenation of r and s.
            return ecdsa.VerifyData(manifestBytes, signature,
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Streams the file through SHA-256 with a 1 MB buffer and compares lowercase hex with the
    /// expected value, trimmed and lowercased, so case and surrounding spaces in the manifest do
    /// not matter; cancellation is rethrown, any other error such as a missing or locked file
    /// yields false.
    /// </summary>
    private static async System.Threading.Tasks.Task<bool> FileSha256Matches(string path, string expectedHex, System.Threading.CancellationToken ct)
    {
        try
        {
            using var sha = SHA256.Create();
            await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1_048_576);
            byte[] hash = await sha.ComputeHashAsync(fs, ct).ConfigureAwait(false);
            string actual = Convert.ToHexString(hash).ToLowerInvariant();
            return string.Equals(actual, expectedHex.Trim().ToLowerInvariant(), StringComparison.Ordinal);
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }

    /// <summary>
    /// Accepts only absolute HTTPS URIs whose host equals the allowed host or ends with a dot
    /// followed by it; a host that merely ends in the same letters, without the dot, is rejected.
    /// </summary>
    private static bool IsAllowedUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        return u.Scheme == Uri.UriSchemeHttps
            && (u.Host == AllowedHost || u.Host.EndsWith("." + AllowedHost, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Best-effort delete: a missing file and any I/O error are both ignored.
    /// </summary>
    private static void SafeDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }
}
