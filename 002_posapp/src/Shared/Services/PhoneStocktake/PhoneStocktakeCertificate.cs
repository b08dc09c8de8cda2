/*
 * Keeps a self-signed TLS certificate for the phone HTTPS endpoint in a PFX file inside the data
 * directory. LoadOrCreate reuses the saved file while it has a private key and stays valid for
 * more than 60 more days. Otherwise, or when the file can't be read, it calls Create with the
 * current addresses, saves the result through a temporary file, and loads the certificate from the
 * in-memory bytes, so a failed save still gives a working certificate. Every load goes through
 * Open, which retries with the machine key store when the first attempt fails.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace pos_app.Shared.Services.PhoneStocktake;

/// <summary>
/// شهادة TLS ذاتية التوقيع يولّدها الخادم بنفسه ويحفظها في مجلد البيانات.
/// </summary>
public static class PhoneStocktakeCertificate
{
    private const string FileName = "stocktake-tls.pfx";

    /// <summary>
    /// The same constant protects the PFX that Create exports and unlocks it in both load paths, so
    /// all three uses must stay the same.
    /// </summary>
    private const string PfxPassword = "PFX_PASSWORD_PLACEHOLDER";

    public static string PathFor(string dataDir) => Path.Combine(dataDir, FileName);

    /// <summary>تحمّل الشهادة المحفوظة إن كانت سارية؛ وإلا تُولَّد واحدة جديدة تغطي العناوين الحالية.</summary>
    public static X509Certificate2 LoadOrCreate(string dataDir, IEnumerable<IPAddress> ips, Action<string>? log = null)
    {
        // Makes sure the folder exists so that the save below can succeed on first run.
        Directory.CreateDirectory(dataDir);
        var path = PathFor(dataDir);

        if (File.Exists(path))
        {
            try
            {
                var existing = Open(flags => new X509Certificate2(path, PfxPassword, flags));
                // Example: a certificate that expires in 45 days is replaced, while one that
                // expires in 90 days is reused.
                if (existing.HasPrivateKey && existing.NotAfter > DateTime.Now.AddDays(60) && existing.NotBefore <= DateTime.Now)
                {
                    log?.Invoke($"الشهادة المحفوظة صالحة حتى {existing.NotAfter:yyyy-MM-dd}");
                    return existing;
                }
                log?.Invoke("الشهادة المحفوظة انتهت أو تنتهي قريباً — تُولَّد جديدة");
                // The rejected certificate is disposed before a new one is made, which frees its
                // key handle.
                existing.Dispose();
            }
            catch (Exception ex)
            {
                log?.Invoke($"تعذّر تحميل الشهادة المحفوظة — تُولَّد جديدة: {ex.Message}");
            }
        }

        var fresh = Create(ips);
        try
        {
            // The PFX is written to a .tmp file and then moved over the target, so a crash during
            // the write leaves the previous file intact.
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, fresh);
            File.Move(tmp, path, overwrite: true);
            log?.Invoke("وُلّدت شهادةٌ جديدة وحُفظت");
        }
        catch (Exception ex)
        {
            log?.Invoke($"وُلّدت شهادةٌ جديدة ولم تُحفظ: {ex.Message}");
        }
        // The certificate is loaded from the bytes just made, not from disk, so it works even when
        // the save above failed.
        return Open(flags => new X509Certificate2(fresh, PfxPassword, flags));
    }

    /// <summary>تفتح الشهادة قابلةً للتصدير أولاً، فإن أخفق ذلك أعادت المحاولة بمخزن مفاتيح الجهاز.</summary>
    internal static X509Certificate2 Open(Func<X509KeyStorageFlags, X509Certificate2> open)
    {
        // Only a CryptographicException triggers the retry; if the second attempt fails it throws
        // to the caller, which here is caught only in the saved-file path.
        try { return open(X509KeyStorageFlags.Exportable); }
        catch (CryptographicException) { }
        return open(X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);
    }

    public static byte[] Create(IEnumerable<IPAddress> ips)
    {
        // The key is disposed when the method ends; the exported PFX already carries the private
        // key.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256); // ECDHE-ECDSA — مسارٌ سريعٌ تدعمه الهواتف

        var req = new CertificateRequest("CN=Torromex Stocktake, O=Torromex", key, HashAlgorithmName.SHA256);

        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("torromex.local");
        san.AddIpAddress(IPAddress.Loopback); // للوصول المحلي
        foreach (var ip in ips)
        {
            // An address the builder rejects is skipped, so it can't stop the certificate from
            // being made.
            try { san.AddIpAddress(ip); } catch { }
        }
        req.CertificateExtensions.Add(san.Build(critical: false));

        // Marks the certificate as an end-entity certificate, not a CA, with no path-length limit.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        // Digital signature is the key usage that ECDSA server authentication in TLS needs.
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyAgreement, critical: false));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, critical: false)); // serverAuth
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));

        // Validity runs ten years from this start, so the 60-day renewal in LoadOrCreate applies
        // only near the end of that span.
        var notBefore = DateTimeOffset.Now.AddDays(-1); // بهامش فرقٍ بين ساعتي الخادم والهاتف
        using var cert = req.CreateSelfSigned(notBefore, notBefore.AddYears(10));
        // The result is PFX bytes, not a certificate object; callers store the bytes or open them
        // through Open.
        return cert.Export(X509ContentType.Pfx, PfxPassword);
    }
}
