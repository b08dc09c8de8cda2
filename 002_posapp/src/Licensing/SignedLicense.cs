/*
 * A licence file in its signed form ({"payload", "sig"}), as the cashier-join screen reads the
 * shop's name and slug from it. The payload is used only when LicenseValidator.Validate passes
 * the text (the vendor's signature and this PC's hardware).
 */
using System.Text.Json;
using pos_app.Licensing;

namespace pos_app.Shared.Services
{
    public static class SignedLicense
    {
        /// <summary>The outcome of Parse: the payload, set only when the licence passes.</summary>
        public sealed class Decoded
        {
            public bool IsValid { get; init; }
            public SignedLicensePayload Payload { get; init; }
        }

        public static bool IsSignedEnvelope(string raw) => LicenseCryptoService.IsSignedFormat(raw);

        public static Decoded Parse(string raw)
        {
            if (!LicenseValidator.Validate(raw).IsValid) return new Decoded();
            var envelope = JsonSerializer.Deserialize<SignedEnvelope>(raw);
            return new Decoded { IsValid = true, Payload = JsonSerializer.Deserialize<SignedLicensePayload>(envelope.Payload) };
        }
    }
}
