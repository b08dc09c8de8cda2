using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using pos_app.Licensing;
using pos_app.Shared.Services;
using Xunit;

namespace pos_app.Tests;

public class LicensingTests
{
    private static string Repo()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d != null && !Directory.Exists(Path.Combine(d.FullName, "stubs", "license-server"))) d = d.Parent;
        return d!.FullName;
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
    }

    /// <summary>
    /// Starts the refusing stand-in on a free loopback port and points servers.json at it; gives back
    /// the stand-in's request log.
    /// </summary>
    private static async Task<string> WithStandIn(Func<Task> body)
    {
        int port = FreePort();
        var psi = new ProcessStartInfo("python3", $"\"{Path.Combine(Repo(), "stubs", "license-server", "license_server.py")}\" --port {port}")
        { RedirectStandardOutput = true, RedirectStandardError = true };
        using var proc = Process.Start(psi)!;
        var servers = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servers.json");
        string? old = File.Exists(servers) ? File.ReadAllText(servers) : null;
        try
        {
            await proc.StandardOutput.ReadLineAsync(); // "licence stand-in ... on http://127.0.0.1:port"
            var json = (old != null ? JsonNode.Parse(old) as JsonObject : null) ?? new JsonObject();
            json["license"] = $"http://127.0.0.1:{port}";
            File.WriteAllText(servers, json.ToJsonString());
            await body();
        }
        finally
        {
            if (old != null) File.WriteAllText(servers, old); else File.Delete(servers);
            proc.Kill();
        }
        return await proc.StandardError.ReadToEndAsync();
    }

    [Fact]
    public async Task NewInstall_NoLicence_TrialRefusedByStandIn()
    {
        await WithStandIn(async () =>
        {
            Assert.False(LicenseValidator.ValidateLicense().IsValid);           // no license.lic
            var r = await LicenseTrialClient.RequestTrialAsync();
            Assert.False(r.Success);
            Assert.True(r.Revoked);                                              // 403 "…موقوفة…" → trial stopped
            Assert.False(r.Offline);
        });
    }

    [Fact]
    public async Task ProfileForLicenceKey_RefusedByStandIn_NoServerSetting_SendsNothing()
    {
        var requests = await WithStandIn(async () =>
            Assert.False(await LicenseTrialClient.SubmitProfileAsync("ABCD-EFGH-JKLM-NPQR", null, "shop", "0912345678")));
        Assert.Contains("\"POST /api/license/profile HTTP/1.1\" 403", requests);

        // servers.json names no licence server now: the trial is refused before any request is sent.
        var r = await LicenseTrialClient.RequestTrialAsync();
        Assert.False(r.Success || r.Offline, r.Error);
        Assert.NotEmpty(r.Error);
    }

    [Fact]
    public void SignedFile_WithoutVendorKey_DoesNotVerify()
    {
        Assert.False(LicenseCryptoService.VerifySignature("{\"kind\":\"trial\"}", Convert.ToBase64String(new byte[64]), out var err));
        Assert.NotEmpty(err);
        var v = TrialLicenseFileService.Verify("{\"payload\":\"{\\\"kind\\\":\\\"trial\\\"}\",\"sig\":\"AAAA\"}");
        Assert.False(v.IsValid);
    }

    [Fact]
    public void ClockSkew_IgnoresUpToOneDay_CountsMore()
    {
        Assert.Equal(TimeSpan.Zero, LicenseManager.ClockSkew(new TrialMarker { ClockSkewSec = 3600 }));
        Assert.Equal(TimeSpan.FromDays(3), LicenseManager.ClockSkew(new TrialMarker { ClockSkewSec = TimeSpan.FromDays(3).TotalSeconds }));
    }

    [Fact]
    public void LockedModes_AreTheOnesThatOpenActivation()
    {
        try
        {
            LicenseManager.SetMode(LicenseMode.TrialExpired, 0);
            Assert.True(LicenseManager.IsLocked);
            LicenseManager.SetMode(LicenseMode.Provisional, 7);
            Assert.False(LicenseManager.IsLocked);
        }
        finally { LicenseManager.CleanState(); }
    }

    /// <summary>
    /// The start-up gate on a new install (App.PassLicense below the UI): no licence, the trial
    /// session asks the stand-in for a trial and is refused. Keeping that verdict in the trial
    /// marker needs DPAPI, which only Windows has (TrialStore.Write), so the gate stops here.
    /// </summary>
    [Fact]
    public async Task NewInstall_TrialRefused_MarkerWriteIsWhereLinuxStops()
    {
        var lines = new List<string>();
        var log = TrialSessionService.LogOverride;
        TrialSessionService.LogOverride = lines.Add;
        TrialSessionService.TimeOverride = () => null;
        try
        {
            var requests = await WithStandIn(() => { TrialSessionService.Start(); return Task.CompletedTask; });
            Assert.Contains("\"POST /api/license/trial HTTP/1.1\" 403", requests);
            Assert.Contains(lines, l => l.Contains("موقوفة"));   // the stand-in's refusal reached the session
            Assert.False(LicenseService.IsActivated);
        }
        finally
        {
            TrialSessionService.LogOverride = log;
            TrialSessionService.TimeOverride = null;
            LicenseManager.CleanState();
        }
    }

    /// <summary>
    /// Activation by card code is refused by the stand-in, and a bundle without the vendor's
    /// signature is refused offline; no licence file is written either way.
    /// </summary>
    [Fact]
    public async Task Activation_RefusedByStandIn_NoLicenceWritten()
    {
        var licence = LicenseStateStore.ClientLicensePath;
        Assert.False(File.Exists(licence));
        await WithStandIn(async () =>
        {
            var online = await LicenseActivator.ActivateAsync("ABCD1234EFGH5678", "single", "", "", null);
            Assert.False(online.Success);
            Assert.Contains("مرفوض", online.ErrorMessage);
        });
        var bundle = System.Text.Json.JsonSerializer.Serialize(new SignedEnvelope { Payload = "{\"licenseKey\":\"X\"}", Sig = Convert.ToBase64String(new byte[64]) });
        var offline = LicenseActivator.ActivateFromBundle(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(bundle)), true);
        Assert.False(offline.Success);
        Assert.False(File.Exists(licence));
        Assert.False(LicenseValidator.ValidateLicense().IsValid);
    }
}
