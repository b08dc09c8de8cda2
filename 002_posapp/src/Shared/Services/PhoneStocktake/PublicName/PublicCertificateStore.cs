/*
 * Keeps the public name's progress and its certificate in the phone stocktake data directory:
 * public-name.json (publishing and back-off state), acme-account.json/.key (the issuer account),
 * public-cert.pfx (leaf with its key), public-chain.pem (the issued chain) and public-cert.json
 * (name, issuer, validity). Each file is written through a temporary file and moved in place.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace pos_app.Shared.Services.PhoneStocktake.PublicName;

/// <summary>What is known of the certificate on disk.</summary>
public sealed class PublicCertificateInfo
{
    public string Name { get; init; } = string.Empty;
    public string Issuer { get; init; } = string.Empty;
    public DateTime NotBeforeUtc { get; init; }
    public DateTime NotAfterUtc { get; init; }
    public string? Directory { get; init; }
}

/// <summary>The saved progress of publishing and issuing.</summary>
public sealed class PublicNameInfo
{
    public string? Name { get; init; }
    public string? PublishedIp { get; init; }
    public DateTime? PublishedAtUtc { get; init; }
    public DateTime? LastAttemptUtc { get; init; }
    public DateTime? NextAttemptUtc { get; init; }
    public int Failures { get; init; }
    public bool IssuerBackoff { get; init; }
    public string? LastError { get; init; }
}

/// <summary>The issuer account: which directory it belongs to and its account URL.</summary>
public sealed class AcmeAccountInfo
{
    public string Directory { get; init; } = string.Empty;
    public string Kid { get; init; } = string.Empty;
    public DateTime CreatedAtUtc { get; init; }
}

/// <summary>What the window shows of the public name.</summary>
public sealed record PublicNameState(
    string? Name, bool HasCertificate, DateTime? NotAfterUtc, bool Published, bool Busy, string? Error);

public sealed class PublicCertificateStore
{
    private const string PfxPassword = "PFX_PASSWORD_PLACEHOLDER";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _dir;

    public PublicCertificateStore(string dataDir) => _dir = dataDir;

    public string StatePath => Path.Combine(_dir, "public-name.json");
    private string AccountPath => Path.Combine(_dir, "acme-account.json");
    private string AccountKeyPath => Path.Combine(_dir, "acme-account.key");
    private string CertPath => Path.Combine(_dir, "public-cert.pfx");
    private string ChainPath => Path.Combine(_dir, "public-chain.pem");
    private string CertInfoPath => Path.Combine(_dir, "public-cert.json");

    public PublicNameInfo LoadState() => Read<PublicNameInfo>(StatePath) ?? new PublicNameInfo();

    public void SaveState(PublicNameInfo state) => WriteText(StatePath, JsonSerializer.Serialize(state, Json));

    public PublicCertificateInfo? LoadCertificateInfo() => Read<PublicCertificateInfo>(CertInfoPath);

    /// <summary>The leaf with its private key and the rest of the chain, or null when either file is missing.</summary>
    public (X509Certificate2 Leaf, X509Certificate2Collection Chain)? LoadCertificate()
    {
        if (!File.Exists(CertPath) || !File.Exists(ChainPath)) return null;
        var bytes = File.ReadAllBytes(CertPath);
        var leaf = PhoneStocktakeCertificate.Open(flags => new X509Certificate2(bytes, PfxPassword, flags));
        if (!leaf.HasPrivateKey) { leaf.Dispose(); return null; }
        var chain = new X509Certificate2Collection();
        foreach (var c in ParsePemChain(File.ReadAllText(ChainPath)).Skip(1)) chain.Add(c);
        return (leaf, chain);
    }

    /// <summary>Saves the issued chain with the key it was issued for and returns what the server serves.</summary>
    public (X509Certificate2 Leaf, X509Certificate2Collection Chain, PublicCertificateInfo Info) SaveCertificate(
        string pem, RSA key, string name, string directory)
    {
        var certs = ParsePemChain(pem);
        if (certs.Count == 0) throw new InvalidOperationException("سلسلة الشهادة فارغة");
        using var withKey = certs[0].CopyWithPrivateKey(key);
        var pfx = withKey.Export(X509ContentType.Pfx, PfxPassword);
        var info = new PublicCertificateInfo
        {
            Name = name,
            Issuer = certs[0].GetNameInfo(X509NameType.SimpleName, true),
            NotBeforeUtc = certs[0].NotBefore.ToUniversalTime(),
            NotAfterUtc = certs[0].NotAfter.ToUniversalTime(),
            Directory = directory,
        };
        WriteBytes(CertPath, pfx);
        WriteText(ChainPath, pem);
        WriteText(CertInfoPath, JsonSerializer.Serialize(info, Json));
        certs[0].Dispose();
        var chain = new X509Certificate2Collection();
        foreach (var c in certs.Skip(1)) chain.Add(c);
        var leaf = PhoneStocktakeCertificate.Open(flags => new X509Certificate2(pfx, PfxPassword, flags));
        return (leaf, chain, info);
    }

    public AcmeAccountInfo? LoadAccountInfo() => Read<AcmeAccountInfo>(AccountPath);

    public ECDsa? LoadAccountKey()
    {
        if (!File.Exists(AccountKeyPath)) return null;
        var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(AccountKeyPath));
        return key;
    }

    public void SaveAccount(ECDsa key, AcmeAccountInfo info)
    {
        WriteText(AccountKeyPath, key.ExportECPrivateKeyPem());
        WriteText(AccountPath, JsonSerializer.Serialize(info, Json));
    }

    public void DeleteAccount()
    {
        try { File.Delete(AccountPath); } catch { }
        try { File.Delete(AccountKeyPath); } catch { }
    }

    /// <summary>Whether the data directory takes a write now (a full disk answers no).</summary>
    public bool CanWrite()
    {
        try
        {
            Directory.CreateDirectory(_dir);
            var probe = Path.Combine(_dir, "public-name.probe");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Every certificate in a PEM text, in order (leaf first for an issued chain).</summary>
    public static List<X509Certificate2> ParsePemChain(string? pem)
    {
        var list = new List<X509Certificate2>();
        if (string.IsNullOrEmpty(pem)) return list;
        var col = new X509Certificate2Collection();
        col.ImportFromPem(pem);
        foreach (var c in col) list.Add(c);
        return list;
    }

    private static T? Read<T>(string path) where T : class
    {
        if (!File.Exists(path)) return null;
        return JsonSerializer.Deserialize<T>(File.ReadAllText(path));
    }

    private void WriteText(string path, string text)
    {
        Directory.CreateDirectory(_dir);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, overwrite: true);
    }

    private void WriteBytes(string path, byte[] bytes)
    {
        Directory.CreateDirectory(_dir);
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, overwrite: true);
    }
}
