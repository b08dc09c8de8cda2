/*
 * Requests a trial licence from the licence server and turns every outcome into a
 * TrialFetchResult, and separately posts a business name and phone number for an existing licence
 * key or trial id. RequestTrialAsync builds its body from GetEdition, GetDeviceName,
 * GetAppVersion, a fresh nonce and the hardware values returned by vqvljaef.vodqkvqc. It posts the
 * body through vhniexjm.vleutaid and then classifies the reply, using ReadLicensed and ReadError,
 * before it accepts a payload. Neither public method throws to its caller: failures become result
 * flags or false. Both request bodies are serialized with the shared JsonOptions.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using pos_app.Configuration;
using pos_app.Licensing;

namespace pos_app.Shared.Services
{
    public static class LicenseTrialClient
    {

        /// <summary>
        /// Maps the configured mode to the edition sent to the server: "Server" gives "server" and
        /// "Cashier" gives "client". Any other value, or an exception from DatabaseConfigManager,
        /// gives "single".
        /// </summary>
        public static string GetEdition()
        {
            try
            {
                var rg_mode = DatabaseConfigManager.GetCurrentMode();
                if (rg_mode == "Server") return "server";
                if (rg_mode == "Cashier") return "client";
            }
            catch { }
            return "single";
        }

        public static string GetAppVersion()
        {
            try
            {
                var kc_version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return kc_version == null ? "" : $"{kc_version.Major}.{kc_version.Minor}.{kc_version.Build}";
            }
            catch { return ""; }
        }

        public static async Task<TrialFetchResult> RequestTrialAsync(CancellationToken ct = default)
        {
            try
            {
                var hint_r = vqvljaef.vodqkvqc();
                // 16 random bytes give 32 lowercase hex characters. The same value is returned in
                // Nonce on success, so the caller holds exactly what was sent.
                var rk_nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                var body = new TrialRequest
                {
                    Nonce = rk_nonce,
                    Edition = GetEdition(),
                    Device = GetDeviceName(),
                    AppVersion = GetAppVersion(),
                    Fingerprint = new FpDto { Cpu = hint_r.CpuId, Mb = hint_r.MotherboardId, Disk = hint_r.DiskId }
                };
                var json = JsonSerializer.Serialize(body, JsonOptions);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var resp = await vhniexjm.vleutaid.PostAsync(vhniexjm.vdotzwnc() + "/api/license/trial", content, ct).ConfigureAwait(false);
                var str = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                int status_code = (int)resp.StatusCode;
                // The checks run from the most specific to the most general. A 409 counts as
                // licensed only when the body has "licensed": true. Any other 409 falls through to
                // the generic error branch.
                if (status_code == 409 && ReadLicensed(str))
                {
                    return new TrialFetchResult { Licensed = true, Error = ReadError(str) };
                }
                // A 403 is reported as revoked only when its error text contains this marker word.
                // Other 403 replies fall through to the generic error branch.
                if (status_code == 403 && ReadError(str).Contains("موقوفة"))
                {
                    return new TrialFetchResult { Revoked = true, Error = ReadError(str) };
                }
                // Rate limiting and every 5xx status are reported as busy. For example, 503 with
                // {"error":"x"} gives Error "503: x".
                if (status_code == 429 || status_code >= 500)
                {
                    return new TrialFetchResult { ServerBusy = true, Error = $"{status_code}: {ReadError(str)}" };
                }
                if (!resp.IsSuccessStatusCode)
                {
                    return new TrialFetchResult { Error = $"{status_code}: {ReadError(str)}" };
                }
                TrialResponse? dto;
                // Malformed JSON is handled the same way as a reply with missing fields.
                try { dto = JsonSerializer.Deserialize<TrialResponse>(str); } catch { dto = null; }
                // Success requires both payload and sig to be non-blank. A null status becomes "",
                // and a missing days_left stays 0.
                if (dto == null || string.IsNullOrWhiteSpace(dto.Payload) || string.IsNullOrWhiteSpace(dto.Sig))
                {
                    return new TrialFetchResult { Error = "استجابة غير صالحة من الخادم" };
                }
                return new TrialFetchResult
                {
                    Success = true,
                    Payload = dto.Payload,
                    Sig = dto.Sig,
                    Status = dto.Status ?? "",
                    DaysLeft = dto.DaysLeft,
                    Nonce = rk_nonce
                };
            }
            catch (OperationCanceledException)
            {
                // This branch catches cancellation through ct, and also HttpClient timeouts,
                // because TaskCanceledException derives from OperationCanceledException.
                return new TrialFetchResult { Offline = true, Error = "مهلة" };
            }
            catch (HttpRequestException hrex)
            {
                // Transport failures are reported as Offline. WrongDate holds whatever
                // vhniexjm.vnwpsfvf returns for the exception.
                return new TrialFetchResult { Offline = true, WrongDate = vhniexjm.vnwpsfvf(hrex), Error = hrex.Message };
            }
            catch (Exception ex)
            {
                // Any other exception, for example from serialization or the fingerprint call,
                // becomes a plain error with no flags set.
                return new TrialFetchResult { Error = ex.Message };
            }
        }

        public static async Task<bool> SubmitProfileAsync(string p_license_key, string client_trial_id, string business_name, string phone_number, CancellationToken ct = default)
        {
            try
            {
                var hint_r = vqvljaef.vodqkvqc();
                var req_body = new ProfileRequest
                {
                    BusinessName = business_name ?? "",
                    Phone = phone_number ?? ""
                };
                // A licence key takes priority. The trial id and fingerprint are sent only when
                // the key is blank. With neither, the method returns false without sending a
                // request.
                if (!string.IsNullOrWhiteSpace(p_license_key))
                {
                    req_body.Token = p_license_key;
                }
                else if (!string.IsNullOrWhiteSpace(client_trial_id))
                {
                    req_body.TrialId = client_trial_id;
                    req_body.Fingerprint = new FpDto { Cpu = hint_r.CpuId, Mb = hint_r.MotherboardId, Disk = hint_r.DiskId };
                }
                else
                {
                    return false;
                }
                var json_body = JsonSerializer.Serialize(req_body, JsonOptions);
                using var content = new StringContent(json_body, Encoding.UTF8, "application/json");
                using var resp = await vhniexjm.vleutaid.PostAsync(vhniexjm.vdotzwnc() + "/api/license/profile", content, ct).ConfigureAwait(false);
                // Only the status code decides the result; the response body is never read.
                return resp.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }
        internal static string ReadError(string? body)
        {
            try
            {
                // A null body is parsed as an empty object. If the root is not an object, or
                // "error" is not a string, the call throws, the exception is caught, and the
                // method returns "".
                using var doc = JsonDocument.Parse(body ?? "{}");
                if (doc.RootElement.TryGetProperty("error", out var p)) return p.GetString() ?? "";
            }
            catch { }
            return "";
        }

        private static bool ReadLicensed(string? body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body ?? "{}");
                // Only the JSON literal true counts. The string "true" or the number 1 gives
                // false.
                return doc.RootElement.TryGetProperty("licensed", out var p) && p.ValueKind == JsonValueKind.True;
            }
            catch { return false; }
        }

        internal static string GetDeviceName()
        {
            try { return Environment.MachineName ?? ""; } catch { return ""; }
        }

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// Every property is always written. The edition defaults to "single" if it is never set.
        /// </summary>
        private sealed class TrialRequest
        {
            [JsonPropertyName("nonce")] public string Nonce { get; set; } = "";
            [JsonPropertyName("edition")] public string Edition { get; set; } = "single";
            [JsonPropertyName("device")] public string Device { get; set; } = "";
            [JsonPropertyName("app_version")] public string AppVersion { get; set; } = "";
            [JsonPropertyName("fingerprint")] public FpDto Fingerprint { get; set; } = new();
        }
        /// <summary>
        /// Deserialized without JsonOptions, so property names must match the JsonPropertyName
        /// values exactly, with the default case-sensitive matching.
        /// </summary>
        private sealed class TrialResponse
        {
            [JsonPropertyName("status")] public string? Status { get; set; }
            [JsonPropertyName("days_left")] public int DaysLeft { get; set; }
            [JsonPropertyName("payload")] public string Payload { get; set; } = "";
            [JsonPropertyName("sig")] public string Sig { get; set; } = "";
        }
        /// <summary>
        /// Null properties are left out of the JSON, so a token request carries no trial_id or
        /// fingerprint keys.
        /// </summary>
        private sealed class ProfileRequest
        {
            [JsonPropertyName("token")]
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string? Token { get; set; }
            [JsonPropertyName("trial_id")]
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string? TrialId { get; set; }
            [JsonPropertyName("fingerprint")]
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public FpDto? Fingerprint { get; set; }
            [JsonPropertyName("business_name")] public string BusinessName { get; set; } = "";
            [JsonPropertyName("phone")] public string Phone { get; set; } = "";
        }
        /// <summary>
        /// The same shape is used for the fingerprint in both the trial request and the profile
        /// request.
        /// </summary>
        internal sealed class FpDto
        {
            [JsonPropertyName("cpu")] public string Cpu { get; set; } = "";
            [JsonPropertyName("mb")] public string Mb { get; set; } = "";
            [JsonPropertyName("disk")] public string Disk { get; set; } = "";
        }
    }
}
