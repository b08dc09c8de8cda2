/*
 * Activation by card code. Online, the code goes with this PC's identity to the licence server
 * ({License.BaseUrl()}/api/license/activate), whose reply is the signed licence. Without internet,
 * BuildOfflineRequest gives the same request as one text for support, and support's reply (the
 * bundle) is pasted back into ActivateFromBundle. Either way the licence is accepted only when
 * LicenseValidator.Validate passes it (the vendor's signature and this PC's hardware), and only
 * then written to license.lic.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using pos_app.Shared.Services;

namespace pos_app.Licensing
{
    public static class LicenseActivator
    {
        public static async Task<LicenseActivationResult> ActivateAsync(string code, string edition, string businessName, string phone, string parentSlug)
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                using var body = new StringContent(RequestJson(code, businessName, phone, edition, parentSlug), Encoding.UTF8, "application/json");
                using var res = await License.Http.PostAsync(License.BaseUrl() + "/api/license/activate", body, cts.Token).ConfigureAwait(false);
                var reply = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                // A refusal carries the server's reason in "error"; without one the status is shown.
                if (!res.IsSuccessStatusCode)
                    return new LicenseActivationResult { ErrorMessage = LicenseTrialClient.ReadError(reply) is { Length: > 0 } e ? e : $"رفض خادم التفعيل الطلب ({(int)res.StatusCode})" };
                return ActivateFromBundle(reply, true);
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidOperationException or UriFormatException)
            {
                return new LicenseActivationResult { ErrorMessage = "تعذّر الاتصال بخادم التفعيل. تأكّد من الإنترنت أو فعّل عبر الدعم." };
            }
        }

        /// <summary>The activation request as one text (Base64 of its JSON) to send to support.</summary>
        public static string BuildOfflineRequest(string code, string businessName, string phone, string edition, string parentSlug)
            => Convert.ToBase64String(Encoding.UTF8.GetBytes(RequestJson(code, businessName, phone, edition, parentSlug)));

        /// <summary>
        /// Checks a licence bundle (the signed licence as JSON, or that JSON in Base64) and, when
        /// write is true and it passes, stores it as license.lic.
        /// </summary>
        public static LicenseActivationResult ActivateFromBundle(string blob, bool write)
        {
            var json = BundleJson(blob);
            if (json == null) return new LicenseActivationResult { ErrorMessage = "حزمة الترخيص غير مقروءة" };
            var check = LicenseValidator.Validate(json);
            if (!check.IsValid) return new LicenseActivationResult { ErrorMessage = check.ErrorMessage };
            if (write)
            {
                try
                {
                    var dest = LicenseStateStore.ClientLicensePath;
                    var tmp = dest + ".tmp";
                    File.WriteAllText(tmp, json);
                    File.Move(tmp, dest, overwrite: true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return new LicenseActivationResult { ErrorMessage = "تعذّر حفظ ملف الترخيص: " + ex.Message };
                }
            }
            return new LicenseActivationResult { Success = true, LicenseData = check.LicenseData, Message = "تم التفعيل" };
        }

        private static string RequestJson(string code, string businessName, string phone, string edition, string parentSlug)
        {
            var hw = FingerprintService.GetHardware();
            return new JsonObject
            {
                ["code"] = code ?? "",
                ["edition"] = edition ?? "",
                ["business_name"] = businessName ?? "",
                ["phone"] = phone ?? "",
                ["parent_slug"] = parentSlug,
                ["device"] = LicenseTrialClient.GetDeviceName(),
                ["app_version"] = BuildInfo.Version(),
                ["fingerprint"] = new JsonObject { ["cpu"] = hw.CpuId, ["mb"] = hw.MotherboardId, ["disk"] = hw.DiskId },
            }.ToJsonString();
        }

        /// <summary>The bundle's JSON: as pasted when it starts with "{", else decoded from Base64; null when neither.</summary>
        private static string BundleJson(string blob)
        {
            var text = (blob ?? "").Trim();
            if (text.StartsWith("{")) return text;
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(text)).Trim(); }
            catch (FormatException) { return null; }
        }
    }
}
