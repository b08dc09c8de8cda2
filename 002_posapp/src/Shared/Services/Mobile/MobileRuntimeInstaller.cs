/*
 * Puts the phone-app runtime on this PC for the mobile-pairing tab. EnsureRuntimeAsync makes sure
 * mobile-runtime\ beside the app holds the phone server (lanviro-api\server.js): when it is
 * missing it downloads the signed bundle through MobileBundleDownloader, then brings the shipped
 * phone code in through PhoneCodeStep. InstallServicesAsync writes the server's .env
 * (MobileConfigWriter), registers the lanviro-api-mobile Windows service through the bundle's NSSM
 * (node-portable\node.exe running server.js, automatic start, sc failure restarts) and restarts it,
 * then installs the Cloudflared tunnel service with the tunnel token the cloud handed out. Failures
 * come back as text for the tab, never as exceptions.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace pos_app.Shared.Services.Mobile;

public static class MobileRuntimeInstaller
{
    public sealed record RuntimeResult(bool Ready, string Message);
    public sealed record InstallResult(bool Ok, string? Error);

    /// <summary>The bundle's service manager, Node runtime and tunnel connector.</summary>
    private const string NssmExe = "nssm.exe";
    private const string NodeExe = @"node-portable\node.exe";
    private const string CloudflaredExe = "cloudflared.exe";
    private const string TunnelServiceName = "Cloudflared";

    private static string AppDir => AppDomain.CurrentDomain.BaseDirectory;
    private static string RuntimeDir => Path.Combine(AppDir, "mobile-runtime");
    private static string ApiDir => Path.Combine(RuntimeDir, "lanviro-api");

    public static async Task<RuntimeResult> EnsureRuntimeAsync(CancellationToken ct)
    {
        try
        {
            if (!File.Exists(Path.Combine(ApiDir, "server.js")))
            {
                await MobileBundleDownloader.DownloadAndExtractAsync(RuntimeDir, null, ct).ConfigureAwait(false);
                if (!File.Exists(Path.Combine(ApiDir, "server.js")))
                    return new RuntimeResult(false, "حزمة تشغيل الموبايل ناقصة (لا خادم فيها) — راجع الدعم.");
            }
            await Task.Run(() => PhoneCodeStep.Run(AppDir), ct).ConfigureAwait(false);
            return new RuntimeResult(true, "");
        }
        catch (OperationCanceledException) { return new RuntimeResult(false, "أُلغي التجهيز."); }
        catch (CryptographicException ex) { return new RuntimeResult(false, "رُفضت حزمة التشغيل: " + ex.Message); }
        catch (HttpRequestException ex) { return new RuntimeResult(false, "تعذّر تنزيل حزمة التشغيل — تحقّق من الإنترنت.\n" + ex.Message); }
        catch (Exception ex) { return new RuntimeResult(false, "تعذّر تجهيز حزمة التشغيل: " + ex.Message); }
    }

    public static async Task<InstallResult> InstallServicesAsync(string tunnelToken, int port, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
            return new InstallResult(false, "خدمات تطبيق الموبايل تُثبَّت على ويندوز فقط.");
        if (string.IsNullOrWhiteSpace(tunnelToken))
            return new InstallResult(false, "لم تُرسل السحابة رمز النفق.");
        var nssm = Path.Combine(RuntimeDir, NssmExe);
        var node = Path.Combine(RuntimeDir, NodeExe);
        var cloudflared = Path.Combine(RuntimeDir, CloudflaredExe);
        if (!File.Exists(nssm) || !File.Exists(node) || !File.Exists(cloudflared))
            return new InstallResult(false, "حزمة التشغيل ناقصة (خدمة الخادم أو النفق) — أعد التفعيل.");
        try
        {
            return await Task.Run(() =>
            {
                MobileConfigWriter.WriteApiEnv(ApiDir, port);

                var api = MobileCodeUpdater.ServiceName;
                if (Run("sc.exe", $"query {api}") != 0
                    && Run(nssm, $"install {api} \"{node}\" server.js") != 0)
                    return new InstallResult(false, "تعذّر تسجيل خدمة خادم الموبايل (تحتاج صلاحية المدير).");
                Run(nssm, $"set {api} AppDirectory \"{ApiDir}\"");
                Run(nssm, $"set {api} Start SERVICE_AUTO_START");
                Run("sc.exe", $"failure {api} reset= 86400 actions= restart/5000/restart/5000/restart/5000");
                Run(nssm, $"stop {api}");
                if (Run(nssm, $"start {api}") != 0)
                    return new InstallResult(false, "تعذّر تشغيل خدمة خادم الموبايل.");

                if (Run("sc.exe", $"query {TunnelServiceName}") == 0)
                    Run(cloudflared, "service uninstall");
                if (Run(cloudflared, $"service install {tunnelToken}") != 0)
                    return new InstallResult(false, "تعذّر تثبيت خدمة النفق (Cloudflared).");
                return new InstallResult(true, null);
            }, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return new InstallResult(false, "أُلغي التثبيت."); }
        catch (Exception ex) { return new InstallResult(false, "تعذّر تثبيت الخدمات: " + ex.Message); }
    }

    /// <summary>Runs a tool hidden and returns its exit code (-1 when it did not end in 60 s).</summary>
    private static int Run(string exe, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        p.StandardOutput.ReadToEndAsync();
        p.StandardError.ReadToEndAsync();
        return p.WaitForExit(60_000) ? p.ExitCode : -1;
    }
}
