/*
 * The envelope form of db.key. The device key (64 hex characters) is stored protected for this
 * computer (DPAPI, machine scope), so a copied db.key opens nowhere else. When the owner's escrow
 * public key (db-escrow.pem beside db.key) is present, the envelope also carries the key encrypted
 * to it (RSA-OAEP-SHA256), and DbKeyEscrow opens that part with the owner's private key when the
 * device itself is gone (DbKeyRescue). An envelope made before the escrow key was placed counts as
 * outdated, and PosDeviceKey.PrepareDeviceKey rewraps it around the same key.
 *
 *   PKE1:<base64 machine-protected key>:<base64 escrow copy, or empty>
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace pos_app.Shared.Services;

/// <summary>صيغة ملف مفتاح القاعدة المغلَّف: محميّ لهذا الجهاز، ونسخة لمفتاح المالك إن وُجد.</summary>
internal static class PosKeyFormat
{
    private const string Prefix = "PKE1:";
    // DPAPI entropy must stay byte-identical across releases, or existing key files stop opening.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("torromex-dbkey-v1");

    /// <summary>The owner's escrow public key (PEM); without it envelopes carry no escrow copy.</summary>
    internal static string EscrowKeyPath => Path.Combine(PosPaths.LicensingDirectory, "db-escrow.pem");

    /// <summary>True for text in envelope form; a plain hex key (the older file form) gives false.</summary>
    public static bool IsEnvelope(string raw) =>
        raw != null && raw.StartsWith(Prefix, StringComparison.Ordinal) && raw.Split(':').Length == 3;

    /// <summary>The device key inside the envelope, or null when it does not open on this computer.</summary>
    public static string? OpenEnvelope(string raw)
    {
        try
        {
            if (!IsEnvelope(raw)) return null;
            var plain = ProtectedData.Unprotect(Convert.FromBase64String(raw.Split(':')[1]), Entropy, DataProtectionScope.LocalMachine);
            return AsKeyHex(plain);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>An envelope without the escrow copy while the owner's escrow key is now present.</summary>
    public static bool IsOutdatedEnvelope(string raw) =>
        IsEnvelope(raw) && raw.Split(':')[2].Length == 0 && ReadEscrowKey() != null;

    /// <summary>Wraps the key for this computer, adding the escrow copy when the escrow key is present.</summary>
    public static string WrapInEnvelope(string keyHex)
    {
        var key = Convert.FromHexString(keyHex);
        var local = ProtectedData.Protect(Encoding.ASCII.GetBytes(keyHex.ToLowerInvariant()), Entropy, DataProtectionScope.LocalMachine);
        var escrow = "";
        var pem = ReadEscrowKey();
        if (pem != null)
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(pem);
            escrow = Convert.ToBase64String(rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA256));
        }
        return Prefix + Convert.ToBase64String(local) + ":" + escrow;
    }

    /// <summary>The escrow copy's bytes, or null when the envelope has none.</summary>
    internal static byte[]? EscrowPart(string raw)
    {
        if (!IsEnvelope(raw)) return null;
        var part = raw.Split(':')[2];
        return part.Length == 0 ? null : Convert.FromBase64String(part);
    }

    /// <summary>Accepts only 32 key bytes written as 64 hex characters.</summary>
    internal static string? AsKeyHex(byte[] bytes)
    {
        var text = Encoding.ASCII.GetString(bytes).Trim();
        return text.Length == 64 && text.All(Uri.IsHexDigit) ? text.ToLowerInvariant() : null;
    }

    private static string? ReadEscrowKey()
    {
        try
        {
            return File.Exists(EscrowKeyPath) ? File.ReadAllText(EscrowKeyPath) : null;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>فكّ نسخة المالك من ملف المفتاح بمفتاحه الخاص (أداة الإنقاذ).</summary>
internal static class DbKeyEscrow
{
    /// <summary>
    /// The device key from db.key's escrow copy, opened with the owner's PEM private key; null when
    /// the file has no escrow copy or the private key does not open it.
    /// </summary>
    public static string? Unwrap(string keyFileText, string privateKeyPem)
    {
        try
        {
            var escrow = PosKeyFormat.EscrowPart(keyFileText.Trim());
            if (escrow == null) return null;
            using var rsa = RSA.Create();
            rsa.ImportFromPem(privateKeyPem);
            return Convert.ToHexString(rsa.Decrypt(escrow, RSAEncryptionPadding.OaepSHA256)).ToLowerInvariant();
        }
        catch
        {
            return null;
        }
    }
}
