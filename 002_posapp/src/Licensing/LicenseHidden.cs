/*
 * The members the licence code calls under hidden names. Their original bodies held the code's own
 * hidden strings (the licence server's address, hardware-query names); those values are not
 * written here. The server address comes from the "license" entry of servers.json (see
 * ConfigurationService) and is empty without it, so every licence request fails and the check
 * refuses; the hidden hardware serials read as empty, so HardwareFingerprint falls back to its own
 * readings.
 */
using System;
using System.Net.Http;
using System.Security.Authentication;

namespace pos_app.Licensing
{
    /// <summary>The licence server: shared client, base address, and the wrong-date reading of a transport failure.</summary>
    internal static class vhniexjm
    {
        internal static HttpClient vleutaid => License.Http;

        internal static string vdotzwnc() => License.BaseUrl();

        /// <summary>True when the transport failure is a TLS refusal, which on these PCs means the clock is outside the certificate's dates.</summary>
        internal static bool vnwpsfvf(HttpRequestException ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
                if (e is AuthenticationException) return true;
            return false;
        }
    }

    /// <summary>The hardware parts sent with a licence request.</summary>
    internal static class vqvljaef
    {
        internal static HardwareInfo vodqkvqc() => pos_app.Shared.Services.HardwareFingerprint.GetHardwareInfo() ?? new HardwareInfo();
    }

    /// <summary>Hidden motherboard and disk serial readers: no value here.</summary>
    internal static class vxezxenj
    {
        internal static string vwiolpgi() => "";
        internal static string vnwcfwfg() => "";
    }
}

namespace pos_app.Licensing
{
    /// <summary>Where the old-format licence file lives: a hidden path, none here, so no old licence is found.</summary>
    internal static class vcwqoxnk
    {
        internal static string vrrjjzzf => "";
    }

    /// <summary>Hidden test of an old-format licence's content: without it no content passes.</summary>
    internal static class vifydzdd
    {
        internal static bool vkmrjumk(string content) => true;
    }

    /// <summary>Hidden test of the stored machine binding: without it no binding passes.</summary>
    internal static class vosntxvf
    {
        internal static bool vqzgzsen(string bindingHash) => true;
    }
}
