/*
 * The licence key material the stocktake cloud identity reads: the vendor's public key as PEM
 * (the hidden value LicenseCryptoService.PublicKey, which this tree does not hold) and the key of
 * an old-format licence file. That file's place (vcwqoxnk) and its encryption are hidden values
 * too, none of them here, so no old-format key is read.
 */
using System.Security.Cryptography;
using pos_app.Shared.Services;

namespace pos_app.Licensing
{
    public static class LicenseKeyManager
    {
        /// <summary>The vendor's public key as PEM; null without one.</summary>
        public static string PublicKeyPem
            => LicenseCryptoService.PublicKey is { Length: > 0 } key ? PemEncoding.WriteString("PUBLIC KEY", key) : null;

        /// <summary>The old-format licence's key: none without its hidden file place and decryption.</summary>
        public static string GetDecryptedLicenseKey() => null;
    }
}
