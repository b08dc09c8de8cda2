/*
 * The edition this PC was set up as, kept at setup in the mode file (AppPaths.ModeFile) as a
 * signed envelope ({"payload", "sig"}, like license.lic) whose payload is the mode word:
 * "SERVER", "CLIENT" or "STANDALONE". The signature is the vendor's, checked with the vendor's
 * public key (LicenseCryptoService), which this tree does not hold, so no mode file verifies here.
 */
using System.IO;
using System.Text.Json;
using pos_app.Licensing;
using pos_app.Shared.Services;

namespace pos_app.Shared.Security
{
    internal static class ModeFileSignature
    {
        /// <summary>True when the text is a signed envelope whose signature verifies.</summary>
        internal static bool Verify(string text)
        {
            if (!LicenseCryptoService.IsSignedFormat(text)) return false;
            try
            {
                var envelope = JsonSerializer.Deserialize<SignedEnvelope>(text);
                return envelope != null && LicenseCryptoService.VerifySignature(envelope.Payload, envelope.Sig, out _);
            }
            catch (JsonException) { return false; }
        }
    }

    internal static class ModeStore
    {
        /// <summary>The mode word in the mode file's payload, upper-cased; null when the file is not a signed envelope.</summary>
        internal static string Read()
        {
            var text = File.ReadAllText(AppPaths.ModeFile);
            if (!LicenseCryptoService.IsSignedFormat(text)) return null;
            return JsonSerializer.Deserialize<SignedEnvelope>(text)?.Payload?.Trim().ToUpperInvariant();
        }
    }
}
