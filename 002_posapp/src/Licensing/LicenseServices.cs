/*
 * The licence pieces the trial session, the licence manager and the trial client call: the server
 * address and client (License), the stored licence (LicenseValidator, LicenseFileService), the
 * trial marker and signed trial file (TrialClockStoreService), the one state view
 * (LicenseStateService), the trial fetch (LicenseProofService) and the signed-file checks
 * (LicenseCryptoService). A signature is checked against the vendor's public key, which this tree
 * does not hold, so no licence or trial file verifies and the state falls to the trial rules.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using pos_app.Shared.Services;

namespace pos_app.Licensing
{
    /// <summary>The licence server: one shared client and its base address.</summary>
    public static class License
    {
        public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>The "license" entry of servers.json without a trailing slash; empty when none is set.</summary>
        public static string BaseUrl() => pos_app.Services.ConfigurationService.Server("license", "");
    }

    /// <summary>Signed file on disk: the payload text and its signature.</summary>
    public sealed class SignedEnvelope
    {
        [JsonPropertyName("payload")] public string Payload { get; set; } = "";
        [JsonPropertyName("sig")] public string Sig { get; set; } = "";
    }

    /// <summary>Hardware parts inside a signed payload.</summary>
    public sealed class LicenseFingerprint
    {
        [JsonPropertyName("cpu")] public string Cpu { get; set; } = "";
        [JsonPropertyName("mb")] public string Mb { get; set; } = "";
        [JsonPropertyName("disk")] public string Disk { get; set; } = "";
    }

    /// <summary>The activated licence's signed payload.</summary>
    public sealed class SignedLicensePayload
    {
        [JsonPropertyName("licenseKey")] public string LicenseKey { get; set; } = "";
        [JsonPropertyName("businessName")] public string BusinessName { get; set; } = "";
        [JsonPropertyName("edition")] public string Edition { get; set; } = "";
        [JsonPropertyName("slug")] public string Slug { get; set; } = "";
        [JsonPropertyName("fingerprint")] public LicenseFingerprint Fingerprint { get; set; }
    }
}

namespace pos_app.Shared.Services
{
    using pos_app.Licensing;

    /// <summary>Signed-file checks shared by the licence and the trial file.</summary>
    public static class LicenseCryptoService
    {
        /// <summary>The vendor's public key (a hidden value): none in this tree.</summary>
        internal static byte[] PublicKey => null;

        public static DateTime? TryParseUtc(string s)
            => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
                ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : null;

        /// <summary>True when the text is a JSON object holding "payload" and "sig".</summary>
        public static bool IsSignedFormat(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                return doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("payload", out _) && doc.RootElement.TryGetProperty("sig", out _);
            }
            catch { return false; }
        }

        /// <summary>ECDSA P-256 / SHA-256 over the payload's UTF-8 bytes with the vendor key; without the key nothing verifies.</summary>
        public static bool VerifySignature(string payload, string sig, out string error)
        {
            error = "";
            var key = PublicKey;
            if (key == null || key.Length == 0) { error = "لا مفتاح للتحقق من التوقيع"; return false; }
            try
            {
                using var ecdsa = System.Security.Cryptography.ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(key, out _);
                if (ecdsa.VerifyData(System.Text.Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(sig), System.Security.Cryptography.HashAlgorithmName.SHA256))
                    return true;
                error = "توقيع غير صالح";
            }
            catch (Exception ex) { error = "توقيع غير صالح: " + ex.Message; }
            return false;
        }

        public static bool HardwareMatches(HardwareInfo saved, HardwareInfo current) => HardwareFingerprint.Matches(current, saved);
    }

    /// <summary>This PC's hardware, for the signed-file checks.</summary>
    public static class FingerprintService
    {
        public static HardwareInfo GetHardware() => HardwareFingerprint.GetHardwareInfo() ?? new HardwareInfo();

        /// <summary>Another machine: the parts can be compared and do not match.</summary>
        public static bool IsDifferentMachine(HardwareInfo saved, HardwareInfo current)
            => !HardwareFingerprint.CannotCompare(current, saved) && !HardwareFingerprint.Matches(current, saved);
    }

    /// <summary>The activated licence file (license.lic): a signed envelope whose payload names this PC.</summary>
    public static class LicenseValidator
    {
        public static LicenseValidationResult ValidateLicense()
        {
            try
            {
                var path = LicenseStateStore.ClientLicensePath;
                if (!File.Exists(path)) return new LicenseValidationResult { ErrorMessage = "لا يوجد ترخيص" };
                return Validate(File.ReadAllText(path));
            }
            catch (Exception ex) { return new LicenseValidationResult { ErrorMessage = "خطأ في قراءة الترخيص: " + ex.Message }; }
        }

        /// <summary>Checks licence text (the content of license.lic or an activation bundle): signed, verified, and naming this PC.</summary>
        public static LicenseValidationResult Validate(string json)
        {
            try
            {
                if (!LicenseCryptoService.IsSignedFormat(json)) return new LicenseValidationResult { ErrorMessage = "ملف الترخيص غير موقّع" };
                var env = JsonSerializer.Deserialize<SignedEnvelope>(json);
                if (env == null || !LicenseCryptoService.VerifySignature(env.Payload, env.Sig, out var err))
                    return new LicenseValidationResult { ErrorMessage = "ملف الترخيص مرفوض" };
                var p = JsonSerializer.Deserialize<SignedLicensePayload>(env.Payload);
                if (p?.Fingerprint == null) return new LicenseValidationResult { ErrorMessage = "الترخيص بلا بصمة جهاز" };
                var saved = new HardwareInfo { CpuId = p.Fingerprint.Cpu ?? "", MotherboardId = p.Fingerprint.Mb ?? "", DiskId = p.Fingerprint.Disk ?? "" };
                var current = FingerprintService.GetHardware();
                if (!LicenseCryptoService.HardwareMatches(saved, current))
                    return new LicenseValidationResult { ErrorMessage = "الترخيص لجهازٍ آخر" };
                return new LicenseValidationResult
                {
                    IsValid = true,
                    LicenseData = new LicenseData { LicenseType = p.Edition ?? "", HardwareInfo = saved },
                };
            }
            catch (Exception ex) { return new LicenseValidationResult { ErrorMessage = "خطأ في قراءة الترخيص: " + ex.Message }; }
        }

        /// <summary>The payload of a licence file that verifies; null otherwise.</summary>
        public static SignedLicensePayload LoadSignedPayload()
        {
            try
            {
                if (!ValidateLicense().IsValid) return null;
                var env = JsonSerializer.Deserialize<SignedEnvelope>(File.ReadAllText(LicenseStateStore.ClientLicensePath));
                return JsonSerializer.Deserialize<SignedLicensePayload>(env.Payload);
            }
            catch { return null; }
        }
    }

    /// <summary>The activated licence as the trial session sees it.</summary>
    public static class LicenseFileService
    {
        public static LicenseValidationResult Verify() => LicenseValidator.ValidateLicense();
    }

    /// <summary>The trial marker (TrialStore) and the server-signed trial file (trial.lic).</summary>
    public static class TrialClockStoreService
    {
        internal static TrialMarker Load() => TrialStore.Read();

        internal static void Save(TrialMarker m) => TrialStore.Write(m);

        public static string Read()
        {
            try { var p = LicenseStateStore.ClientTrialPath; return File.Exists(p) ? File.ReadAllText(p) : null; }
            catch { return null; }
        }

        public static void Write(string json)
        {
            var dest = LicenseStateStore.ClientTrialPath;
            var tmp = dest + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, dest, overwrite: true);
        }

        public static void Remove()
        {
            try { if (File.Exists(LicenseStateStore.ClientTrialPath)) File.Delete(LicenseStateStore.ClientTrialPath); } catch { }
        }
    }

    /// <summary>One view of the licence state for the trial session.</summary>
    public static class LicenseStateService
    {
        /// <summary>Allowed backward drift (a reboot, a time sync) before the clock counts as set back.</summary>
        internal static readonly TimeSpan RebootTolerance = TimeSpan.FromMinutes(10);

        internal static bool RuntimeModeOverride;

        internal static int OfflineDays { get; set; } = 7;

        public static DateTime TrustedNow => LicenseManager.NowUtc;

        internal static TimeSpan ClockOffset(TrialMarker marker) => LicenseManager.ClockSkew(marker);

        /// <summary>A cashier PC that follows the shop server; it identifies by the shop token.</summary>
        public static bool IsL1Instance => LicenseTrialClient.GetEdition() == "client";

        public static LicenseMode Mode => LicenseManager.Mode;

        /// <summary>The activated licence's key; null without a licence that verifies.</summary>
        public static string License => LicenseValidator.LoadSignedPayload()?.LicenseKey;

        internal static void ReportReach(ServerReach reach) => LicenseManager.SetReach(reach);

        /// <summary>Re-derives the licence state from what is stored now.</summary>
        public static void InvalidateCache() => LicenseManager.Reevaluate();
    }

    /// <summary>The trial and profile calls to the licence server.</summary>
    public static class LicenseProofService
    {
        public static Task<TrialFetchResult> FetchAsync(CancellationToken ct) => LicenseTrialClient.RequestTrialAsync(ct);

        public static Task<bool> SendProfileAsync(string shopToken, string licenseKey, string businessName, string phone, CancellationToken ct)
            => LicenseTrialClient.SubmitProfileAsync(shopToken ?? licenseKey, null, businessName, phone, ct);

        public static string GetEdition() => LicenseTrialClient.GetEdition();
    }
}

namespace pos_app.Shared.Services
{
    /// <summary>Whether the device anchor is kept per PC (test seam; null = by deployment mode).</summary>
    internal static class DeviceKeyPolicy
    {
        internal static Func<bool>? UsePerDeviceKey;
    }

    /// <summary>Where the last licence-service message is cached between starts.</summary>
    public static class ServiceLicenseStore
    {
        public static string S3File => Path.Combine(LicenseStateStore.AppFolder, "license-service.json");
    }
}
