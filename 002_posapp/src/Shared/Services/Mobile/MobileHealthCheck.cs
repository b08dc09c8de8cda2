/*
 * Checks first that the mobile service answers on this machine and then that the public hostname
 * reaches it, returning a Result whose Ok needs both. The local probe is tried once with a
 * 6-second timeout, and the public one up to six times. Message is empty on success and otherwise
 * says which stage failed.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace pos_app.Shared.Services.Mobile;

/// <summary>
/// يؤكّد أن رابط الموبايل يجيب فعلاً قبل عرضه.
/// </summary>
public static class MobileHealthCheck
{
    public sealed class Result
    {
        public bool LocalOk { get; init; }
        public bool TunnelOk { get; init; }
        public bool Ok => LocalOk && TunnelOk;
        public string Message { get; init; } = "";
    }

    /// <summary>
    /// يفحص الخدمة المحلية على هذا الجهاز، ثم وصول النفق من الإنترنت عبر العنوان المعطى.
    /// </summary>
    public static async Task<Result> RunAsync(int localPort, string hostname, System.Threading.CancellationToken ct = default)
    {
        if (!await ProbeAsync($"http://localhost:{localPort}/api/health", TimeSpan.FromSeconds(6), ct).ConfigureAwait(false))
            return new Result
            {
                LocalOk = false,
                TunnelOk = false,
                Message = "خدمة الموبايل لا تردّ على هذا الجهاز.\n" +
                          "غالباً لم تبدأ الخدمة — أعد المحاولة، فإن تكرّر أرسِل تقرير تشخيص."
            };

        // A blank hostname is reported as no address yet, with the local part still marked
        // healthy.
        if (string.IsNullOrWhiteSpace(hostname))
            return new Result { LocalOk = true, TunnelOk = false, Message = "لا يوجد عنوان للموبايل بعد." };

        // At worst about 6 × (10 + 3) = 78 seconds before the tunnel is declared unreachable;
        // cancellation during a wait breaks out and falls through to the failure result.
        for (int attempt = 0; attempt < 6; attempt++)
        {
            if (ct.IsCancellationRequested) break;
            if (await ProbeAsync($"https://{hostname}/api/health", TimeSpan.FromSeconds(10), ct).ConfigureAwait(false))
                return new Result { LocalOk = true, TunnelOk = true };
            try { await Task.Delay(3000, ct).ConfigureAwait(false); } catch { break; }
        }

        return new Result
        {
            LocalOk = true,
            TunnelOk = false,
            Message = "الخدمة تعمل على الجهاز لكن النفق لا يصل من الإنترنت.\n" +
                      "العنوان: " + hostname + "\n" +
                      "اضغط «إعادة التفعيل» مرة أخرى؛ فإن تكرّر فالغالب أن\n" +
                      "برنامج حماية يمنع cloudflared — أرسِل تقرير تشخيص."
        };
    }

    /// <summary>
    /// Any 2xx reply counts; timeouts, cancellation, DNS and connection errors all return false, so
    /// a probe never throws into RunAsync.
    /// </summary>
    private static async Task<bool> ProbeAsync(string url, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            using var http = new HttpClient { Timeout = timeout };
            using var resp = await http.GetAsync(url, ct).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }
}
