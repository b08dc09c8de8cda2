/*
 * Which sale services are live wallet gateways: the service named "ادفع لي" while Edfali is on,
 * or "موبي كاش" while MobiCash is on, and only with a token for the current mode. The sale screen
 * and document edits use it to keep gateway-paid amounts from being typed or changed by hand.
 */
namespace pos_app.Shared.Services.DPay
{
    public static class DPayGateways
    {
        public const string EdfaliServiceName = "ادفع لي";
        public const string MobiCashServiceName = "موبي كاش";

        /// <summary>When set, replaces IsLive for DocumentEditService.</summary>
        internal static Func<string, bool>? LiveForTest;

        public static bool IsLive(string? serviceName, DPaySettings settings)
        {
            if (settings == null || string.IsNullOrWhiteSpace(settings.ActiveToken)) return false;
            var name = serviceName?.Trim();
            return (settings.EdfaliEnabled && string.Equals(name, EdfaliServiceName, StringComparison.Ordinal))
                || (settings.MobiCashEnabled && string.Equals(name, MobiCashServiceName, StringComparison.Ordinal));
        }
    }
}
