/*
 * The server-signed trial file: its payload, the verdict on it, and the check every cached file and
 * every fresh server reply passes before use (moved out of vwibblfg.cs so the licence manager and
 * the device anchor build without the trial session).
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using pos_app.Licensing;

namespace pos_app.Licensing
{
    /// <summary>
    /// Fields map to the short JSON keys. Missing fields keep the defaults shown, so an absent
    /// offlineDays reads as 7.
    /// </summary>
    public sealed class TrialPayload
    {
        [JsonPropertyName("v")] public int Version { get; set; }
        [JsonPropertyName("kind")] public string Kind { get; set; } = "";
        [JsonPropertyName("trialId")] public string TrialId { get; set; } = "";
        [JsonPropertyName("edition")] public string Edition { get; set; } = "single";
        [JsonPropertyName("fingerprint")] public LicenseFingerprint Fingerprint { get; set; }
        [JsonPropertyName("startedAt")] public string StartedAt { get; set; } = "";
        [JsonPropertyName("expiresAt")] public string ExpiresAt { get; set; } = "";
        [JsonPropertyName("issuedAt")] public string IssuedAt { get; set; } = "";
        [JsonPropertyName("offlineDays")] public int OfflineDays { get; set; } = 7;
        [JsonPropertyName("matchThreshold")] public int MatchThreshold { get; set; } = 2;
        [JsonPropertyName("nonce")] public string Nonce { get; set; } = "";

        /// <summary>
        /// Date strings are parsed on every read. A null ExpiresUtc makes Verify reject the
        /// payload.
        /// </summary>
        public DateTime? ExpiresUtc => pos_app.Shared.Services.LicenseCryptoService.TryParseUtc(ExpiresAt);
        public DateTime? StartedUtc => pos_app.Shared.Services.LicenseCryptoService.TryParseUtc(StartedAt);
        public DateTime? IssuedUtc => pos_app.Shared.Services.LicenseCryptoService.TryParseUtc(IssuedAt);
    }

    /// <summary>
    /// Built only through Ok and Fail, so a valid result always carries a payload and a failed one
    /// always carries a message.
    /// </summary>
    public sealed class TrialVerifyResult
    {
        public bool IsValid { get; private set; }
        public TrialPayload Payload { get; private set; }
        public string ErrorMessage { get; private set; } = "";
        public static TrialVerifyResult Ok(TrialPayload p) => new() { IsValid = true, Payload = p };
        public static TrialVerifyResult Fail(string msg) => new() { IsValid = false, ErrorMessage = msg };
    }
}

namespace pos_app.Shared.Services
{
    public static class TrialLicenseFileService
    {
        public static TrialVerifyResult Verify(string jsonContent)
        {
            try
            {
                // Failures come back as messages, never as exceptions. The order is: empty input,
                // envelope format, envelope JSON, signature, payload JSON, kind, required fields,
                // then hardware.
                if (string.IsNullOrWhiteSpace(jsonContent))
                    return TrialVerifyResult.Fail("لا ملف تجربة");
                if (!LicenseCryptoService.IsSignedFormat(jsonContent))
                    return TrialVerifyResult.Fail("صيغة غير موقّعة");

                SignedEnvelope env;
                try { env = JsonSerializer.Deserialize<SignedEnvelope>(jsonContent); }
                catch { return TrialVerifyResult.Fail("غلاف التجربة غير صالح"); }

                if (env == null || string.IsNullOrWhiteSpace(env.Payload) || string.IsNullOrWhiteSpace(env.Sig))
                    return TrialVerifyResult.Fail("غلاف التجربة ناقص");

                // The signature is checked over the raw payload string, so the payload is parsed
                // only after it passes.
                if (!LicenseCryptoService.VerifySignature(env.Payload, env.Sig, out var err))
                    return TrialVerifyResult.Fail(err);

                TrialPayload p;
                try { p = JsonSerializer.Deserialize<TrialPayload>(env.Payload); }
                catch { return TrialVerifyResult.Fail("بيانات التجربة غير صالحة"); }
                if (p == null) return TrialVerifyResult.Fail("بيانات التجربة فارغة");
                // Kind is compared ignoring case, so "Trial" passes too.
                if (!string.Equals(p.Kind, "trial", StringComparison.OrdinalIgnoreCase))
                    return TrialVerifyResult.Fail("الملف ليس تجربة");
                // TrialId and a parsable expiry are required. StartedAt and IssuedAt may be
                // missing.
                if (string.IsNullOrWhiteSpace(p.TrialId) || p.ExpiresUtc == null)
                    return TrialVerifyResult.Fail("بيانات التجربة ناقصة");

                if (p.Fingerprint == null)
                    return TrialVerifyResult.Fail("التجربة بلا بصمة جهاز");
                // Missing fingerprint parts become empty strings before the comparison.
                var saved = new HardwareInfo
                {
                    CpuId = p.Fingerprint.Cpu ?? "",
                    MotherboardId = p.Fingerprint.Mb ?? "",
                    DiskId = p.Fingerprint.Disk ?? ""
                };
                var current = FingerprintService.GetHardware();
                // HardwareMatches must accept the pair and IsDifferentMachine must not flag it.
                // Either check alone can reject.
                if (!LicenseCryptoService.HardwareMatches(saved, current) || FingerprintService.IsDifferentMachine(saved, current))
                    return TrialVerifyResult.Fail("التجربة لجهازٍ آخر");

                return TrialVerifyResult.Ok(p);
            }
            catch (Exception ex)
            {
                // Any unexpected error, such as one from reading the hardware, becomes a failed
                // result.
                return TrialVerifyResult.Fail("خطأ في قراءة التجربة: " + ex.Message);
            }
        }
    }
}
