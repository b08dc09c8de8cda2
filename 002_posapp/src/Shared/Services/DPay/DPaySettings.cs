/*
 * The wallet-payment settings kept as JSON on CompanySettings.DPaySettingsJson (see
 * DPaySettingsStore): which gateways the shop offers, the sandbox switch and one token per mode.
 * ActiveToken follows the mode. The gateway address is not stored with the shop: BaseUrl and
 * MobiCashBaseUrl come from servers.json ("dpay", "dpayMobiCash") with the gateway's public API
 * address as default, MobiCash falling back to the wallet address.
 */
using System.Text.Json.Serialization;

namespace pos_app.Shared.Services.DPay
{
    public class DPaySettings
    {
        internal const string DefaultBaseUrl = "https://dpay.ly/api";

        public bool EdfaliEnabled { get; set; }
        public bool MobiCashEnabled { get; set; }
        /// <summary>When on, calls carry SandboxToken instead of ProductionToken.</summary>
        public bool SandboxMode { get; set; }
        public string ProductionToken { get; set; } = "";
        public string SandboxToken { get; set; } = "";
        /// <summary>Legacy single token; DPaySettingsStore moves it into ProductionToken.</summary>
        public string ApiToken { get; set; } = "";

        [JsonIgnore]
        public string ActiveToken => (SandboxMode ? SandboxToken : ProductionToken) ?? "";

        [JsonIgnore]
        public string BaseUrl => pos_app.Services.ConfigurationService.Server("dpay", DefaultBaseUrl);

        [JsonIgnore]
        public string MobiCashBaseUrl => pos_app.Services.ConfigurationService.Server("dpayMobiCash", BaseUrl);
    }
}
