using System;
using System.IO;
using System.Security.Cryptography;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// Checks pos_app.dll against a detached signature: Base64(ECDSA-P256-SHA256 DER)
    /// in pos_app.dll.sig, verified against the embedded public key.
    /// </summary>
    internal static class ProcessIntegrityCheck
    {
        internal const string DllFileName = "pos_app.dll";
        internal const string SignatureFileName = "pos_app.dll.sig";

        private const string PublicKeyPem =
            "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEWf7emexSoKmedVeORlo6VvXg4+71\naeiZ173k0Sbum3Ri4f6rEeHmCJspsObFQG1mMspel9QMazvG+DEtexCPmQ==\n-----END PUBLIC KEY-----";

        /// <summary>
        /// False when the signature file is missing, unreadable as Base64 or does not verify,
        /// and on I/O or access errors.
        /// </summary>
        internal static bool VerifySignature(string dllPath, string signaturePath, string publicKeyPem)
        {
            try
            {
                if (!File.Exists(signaturePath))
                {
                    return false;
                }
                var signature = Convert.FromBase64String(File.ReadAllText(signaturePath).Trim());
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportFromPem(publicKeyPem);
                using var stream = new FileStream(dllPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                return ecdsa.VerifyData(stream, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            }
            catch (FormatException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// True when the installed pos_app.dll is not backed by a valid signature.
        /// </summary>
        internal static bool IsSignatureInvalid()
        {
            var baseDirectory = AppContext.BaseDirectory;
            return !VerifySignature(Path.Combine(baseDirectory, DllFileName), Path.Combine(baseDirectory, SignatureFileName), PublicKeyPem);
        }

        /// <summary>
        /// Lowercase hex SHA256 of a file, or empty string when it cannot be read.
        /// </summary>
        internal static string ComputeFileSha256(string path)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return "";
            }
        }
    }
}
