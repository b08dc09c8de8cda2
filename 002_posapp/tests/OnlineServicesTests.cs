// The online services' clients against the stand-in servers (stubs/online), started in-process on
// a free loopback port. servers.json beside the test assembly points the app's own address
// settings at it, so every call goes through the program's code to this machine.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using pos_app.Shared.Services.DPay;
using Xunit;

namespace pos_app.Tests;

public sealed class OnlineStandInFixture : IAsyncLifetime
{
    /// <summary>
    /// The server starts with this gateway token, and Settings() uses it as ProductionToken. The
    /// refusal test shows that any other token gets HTTP 401.
    /// </summary>
    public const string DPayToken = "test-dpay-token";
    /// <summary>
    /// The shop token the server accepts. Tests supply it through CloudIdentity.Override, and an
    /// unknown token such as "not-a-shop" is refused.
    /// </summary>
    public const string ShopToken = "test-shop-token";

    public WebApplication App { get; private set; } = null!;
    /// <summary>
    /// Its DataDir is where tests place update files and read the SMS outbox and the support
    /// uploads the server keeps.
    /// </summary>
    public OnlineStandIn.State State { get; private set; } = null!;
    public string BaseUrl { get; private set; } = "";
    /// <summary>
    /// This is set only in InitializeAsync, so WriteServers only works after initialization.
    /// </summary>
    private string _serversFile = "";

    public async Task InitializeAsync()
    {
        // The Guid suffix gives each fixture its own data folder, so files from an earlier run are
        // not seen. DisposeAsync deletes the folder.
        var data = Path.Combine(Path.GetTempPath(), "pos-online-tests-" + Guid.NewGuid().ToString("N"));
        // Port 0 lets the system choose a free port, so the real address is only known after
        // StartAsync. That is why BaseUrl is read afterwards. Build returns the server state
        // through its out parameter.
        App = OnlineStandIn.StandIn.Build(new[] { "--port", "0", "--data", data,
            "--dpay-token", DPayToken, "--shop-token", ShopToken }, out var state);
        State = state;
        await App.StartAsync();
        BaseUrl = OnlineStandIn.StandIn.Address(App);
        _serversFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servers.json");
        // WriteServers replaces the whole file on each call. The cloud, support and backup
        // addresses go to BaseUrl, and the gateway goes to BaseUrl + "/dpay" when no dpay address
        // is passed.
        WriteServers(BaseUrl);
    }

    /// <summary>Points the app's cloud (and optionally gateway) address elsewhere, the rest at the stand-in.</summary>
    public void WriteServers(string cloud, string? dpay = null) => File.WriteAllText(_serversFile, new JsonObject
    {
        ["cloud"] = cloud, ["support"] = BaseUrl, ["backup"] = BaseUrl, ["dpay"] = dpay ?? BaseUrl + "/dpay",
    }.ToJsonString());

    /// <summary>
    /// Errors from the file and folder deletions are swallowed. A leftover file therefore does not
    /// stop StopAsync from running or fail the test run.
    /// </summary>
    public async Task DisposeAsync()
    {
        try { File.Delete(_serversFile); } catch { }
        await App.StopAsync();
        try { Directory.Delete(State.DataDir, true); } catch { }
    }

    /// <summary>The code the gateway "sent by SMS" for a session (read from the stand-in's outbox).</summary>
    public string SmsCode(long sessionId)
    {
        // Only the last matching line counts, so the newest code sent for that session is used.
        // The spaces around "session=" stop session 12 from matching session 123. Last throws if
        // no line matches.
        var line = File.ReadAllLines(Path.Combine(State.DataDir, "dpay", "sms-outbox.txt"))
            .Last(l => l.Contains($" session={sessionId} "));
        // Everything after "code=" (five characters) up to the end of the line is taken and
        // trimmed. For example, "… session=7 code=481516" gives "481516".
        return line[(line.IndexOf("code=", StringComparison.Ordinal) + 5)..].Trim();
    }
}

/// <summary>
/// Every class marked with this collection name shares one fixture instance. xUnit does not run
/// tests in the same collection in parallel, which matters because they all rewrite the same
/// servers.json.
/// </summary>
[CollectionDefinition("online stand-in")]
public sealed class OnlineStandInCollection : ICollectionFixture<OnlineStandInFixture> { }

[Collection("online stand-in")]
public sealed class OnlineServicesTests
{
    private readonly OnlineStandInFixture _fixture;
    public OnlineServicesTests(OnlineStandInFixture fixture) => _fixture = fixture;

    private static DPaySettings Settings() => new()
    {
        EdfaliEnabled = true, MobiCashEnabled = true, ProductionToken = OnlineStandInFixture.DPayToken,
    };

    /// <summary>
    /// The wallet flow is traced end to end. The test lists the pay methods, opens a session for 25
    /// with a phone number, and verifies it with the code from the outbox. The resolver must then
    /// report Paid with the same TxId and amount.
    /// </summary>
    [Fact]
    public async Task DPay_wallet_payment_opens_verifies_and_the_resolver_then_sees_it_paid()
    {
        var settings = Settings();
        var client = new DPayApiClient();

        var methods = await client.GetPayMethodsAsync(settings.BaseUrl, settings.ActiveToken);
        Assert.True(methods.Success, methods.ErrorMessage);
        Assert.Contains(methods.Data!, m => m.Tag == "edfali" && m.Active && m.Enabled);

        var open = await client.OpenEdfaliSessionAsync(settings.BaseUrl, settings.ActiveToken, 25m, "0912345678");
        Assert.True(open.Success, open.ErrorMessage);
        Assert.Equal("pending", open.Data!.Status);

        // The SMS code exists only after the open call, because the server writes it to the outbox
        // when the session is opened.
        var verify = await client.VerifySessionAsync(settings.BaseUrl, settings.ActiveToken, open.Data.SessionId,
            _fixture.SmsCode(open.Data.SessionId), DPayErrorMapper.GatewayKind.Edfali);
        Assert.True(verify.Success, verify.ErrorMessage);
        Assert.Equal("paid", verify.Data!.Status);
        Assert.False(string.IsNullOrEmpty(verify.Data.TxId));

        // The resolver checks the session on its own, separately from the verify response. Its
        // TxId and amount must match the verify result.
        var check = await DPaySessionResolver.ResolveAsync(client, settings, open.Data.SessionId, DPayErrorMapper.GatewayKind.Edfali);
        Assert.Equal(DPaySessionState.Paid, check.State);
        Assert.Equal(verify.Data.TxId, check.TxId);
        Assert.Equal(25m, check.Amount);
    }

    [Fact]
    public async Task DPay_card_payment_goes_through_the_MobiCash_address()
    {
        var settings = Settings();
        var client = new DPayApiClient();
        // The card session is opened at MobiCashBaseUrl, not BaseUrl. The verify call must use the
        // same address.
        var open = await client.OpenMobiCashSessionAsync(settings.MobiCashBaseUrl, settings.ActiveToken, 40m, "1234567");
        Assert.True(open.Success, open.ErrorMessage);
        var verify = await client.VerifySessionAsync(settings.MobiCashBaseUrl, settings.ActiveToken, open.Data!.SessionId,
            _fixture.SmsCode(open.Data.SessionId), DPayErrorMapper.GatewayKind.MobiCash);
        Assert.Equal("paid", verify.Data?.Status);
    }

    [Fact]
    public async Task DPay_gateway_refusals_carry_the_reason_codes_the_dialogs_branch_on()
    {
        var settings = Settings();
        var client = new DPayApiClient();
        var open = await client.OpenEdfaliSessionAsync(settings.BaseUrl, settings.ActiveToken, 10m, "0923456789");
        long id = open.Data!.SessionId;

        // A code that was not sent gives 422 with INVALID_OTP. The session stays pending: the next
        // verify with the real code goes through, and a second verify after that gets
        // SESSION_NOT_PENDING.
        var wrong = await client.VerifySessionAsync(settings.BaseUrl, settings.ActiveToken, id, "000000x");
        Assert.False(wrong.Success);
        Assert.Equal("INVALID_OTP", wrong.ErrorCode);
        Assert.Equal(422, wrong.HttpStatus);

        await client.VerifySessionAsync(settings.BaseUrl, settings.ActiveToken, id, _fixture.SmsCode(id));
        var again = await client.VerifySessionAsync(settings.BaseUrl, settings.ActiveToken, id, _fixture.SmsCode(id));
        Assert.Equal("SESSION_NOT_PENDING", again.ErrorCode);

        // The server checks the token on every call, so even listing pay methods with a wrong
        // token gives 401.
        var badToken = await client.GetPayMethodsAsync(settings.BaseUrl, "not-a-token");
        Assert.Equal(401, badToken.HttpStatus);

        // A session the gateway never heard of was never charged: safe to open a new one.
        var none = await DPaySessionResolver.ResolveAsync(client, settings, 987654321, DPayErrorMapper.GatewayKind.Edfali);
        Assert.Equal(DPaySessionState.NotPaid, none.State);
    }

    [Fact]
    public async Task DPay_previous_session_still_pending_counts_as_unpaid_but_an_unreachable_gateway_blocks()
    {
        var settings = Settings();
        var client = new DPayApiClient();
        var open = await client.OpenEdfaliSessionAsync(settings.BaseUrl, settings.ActiveToken, 15m, "0934567890");
        // PendingRecheckDelayMs is static, so it is saved here and restored in finally. The 10 ms
        // value keeps the single recheck from slowing the test.
        var delay = DPaySessionResolver.PendingRecheckDelayMs;
        DPaySessionResolver.PendingRecheckDelayMs = 10;
        try
        {
            // The session was opened but never verified, so it is still pending after the recheck.
            // It counts as NotPaid and its Status is "pending".
            var pending = await DPaySessionResolver.ResolveAsync(client, settings, open.Data!.SessionId,
                DPayErrorMapper.GatewayKind.Edfali, pendingRechecks: 1);
            Assert.Equal(DPaySessionState.NotPaid, pending.State);
            Assert.Equal("pending", pending.Status);

            // With the gateway address on a port nothing listens on, the resolver cannot get an
            // answer. It reports Unknown rather than NotPaid.
            _fixture.WriteServers(_fixture.BaseUrl, dpay: "http://127.0.0.1:1/dpay");   // gateway gone
            // A new settings object is built after servers.json is rewritten, instead of reusing
            // settings.
            var unknown = await DPaySessionResolver.ResolveAsync(client, Settings(), open.Data.SessionId,
                DPayErrorMapper.GatewayKind.Edfali, pendingRechecks: 1);
            Assert.Equal(DPaySessionState.Unknown, unknown.State);
        }
        finally
        {
            // Both static changes are undone. Otherwise later tests in the collection would see
            // the short delay and a gateway that does not answer.
            DPaySessionResolver.PendingRecheckDelayMs = delay;
            _fixture.WriteServers(_fixture.BaseUrl);
        }
    }
}

[Collection("online stand-in")]
public sealed class OnlineFeedTests
{
    private readonly OnlineStandInFixture _fixture;
    public OnlineFeedTests(OnlineStandInFixture fixture) => _fixture = fixture;

    /// <summary>
    /// The test builds a real zip holding lanviro-api/server.js and publishes it as mobile-runtime
    /// 1.4.0 under the server's update folder. The installer fetches the feed, rejects the
    /// manifest's signature, reports the expected text in its message, and creates no
    /// mobile-runtime folder beside the test assembly.
    /// </summary>
    [Fact]
    public async Task Mobile_runtime_feed_not_signed_by_the_maker_is_refused_and_nothing_is_installed()
    {
        // A real bundle is published on the stand-in; it serves a manifest for it, signed with its own key.
        var folder = Path.Combine(_fixture.State.DataDir, "updates", "mobile-runtime");
        Directory.CreateDirectory(folder);
        var zipSource = Directory.CreateTempSubdirectory("pos-online-bundle");
        Directory.CreateDirectory(Path.Combine(zipSource.FullName, "lanviro-api"));
        File.WriteAllText(Path.Combine(zipSource.FullName, "lanviro-api", "server.js"), "// phone server");
        System.IO.Compression.ZipFile.CreateFromDirectory(zipSource.FullName, Path.Combine(folder, "mobile-runtime-1.4.0.zip"));

        // The folder is only checked after the call. The assertion needs it to be absent both
        // before and after.
        var runtime = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mobile-runtime");
        var result = await pos_app.Shared.Services.Mobile.MobileRuntimeInstaller.EnsureRuntimeAsync(CancellationToken.None);
        Assert.False(result.Ready);
        Assert.Contains("توقيع", result.Message);
        Assert.False(Directory.Exists(runtime));
    }
}

[Collection("online stand-in")]
public sealed class InternetMonitorTests
{
    private readonly OnlineStandInFixture _fixture;
    public InternetMonitorTests(OnlineStandInFixture fixture) => _fixture = fixture;

    /// <summary>
    /// This helper calls CheckNowAsync up to five times, waiting 200 ms after each mismatch, and
    /// stops early on the expected value. Starting from !expected makes the loop run at least once.
    /// It returns the last value seen.
    /// </summary>
    private static async Task<bool> Settled(bool expected)
    {
        bool now = !expected;
        for (int i = 0; i < 5 && now != expected; i++)
        {
            now = await pos_app.Shared.Services.InternetMonitor.Instance.CheckNowAsync();
            if (now != expected) await Task.Delay(200);
        }
        return now;
    }

    [Fact]
    public async Task Internet_monitor_follows_whether_the_cloud_answers_and_reports_each_change()
    {
        var seen = new List<bool>();
        // The handler and the final assertion both take the same lock on the list.
        pos_app.Shared.Services.InternetMonitor.Instance.StatusChanged += (_, online) => { lock (seen) seen.Add(online); };
        try
        {
            Assert.True(await Settled(true));
            _fixture.WriteServers("http://127.0.0.1:1");          // nothing listens there
            Assert.False(await Settled(false));
            _fixture.WriteServers(_fixture.BaseUrl);
            Assert.True(await Settled(true));
            // Instance is a singleton, so earlier checks may already have added entries to the
            // list. Only the last two are compared: offline, then online again.
            lock (seen) Assert.Equal(new[] { false, true }, seen.TakeLast(2));
        }
        finally { _fixture.WriteServers(_fixture.BaseUrl); }
    }
}

[Collection("online stand-in")]
public sealed class SupportServerTests
{
    private readonly OnlineStandInFixture _fixture;
    public SupportServerTests(OnlineStandInFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task Diagnostics_bundle_reaches_the_support_server_which_keeps_it_but_an_unknown_shop_is_refused()
    {
        // This is a temporary zip with one entry, diagnostics.log, which lets the test compare the
        // stored copy with it byte for byte.
        var zip = Path.Combine(Path.GetTempPath(), $"diag-{Guid.NewGuid():N}.zip");
        using (var z = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
        using (var w = new StreamWriter(z.CreateEntry("diagnostics.log").Open())) w.Write("سطر التشخيص");
        var support = Path.Combine(_fixture.State.DataDir, "support");
        // Kept lists every diagnostics.zip anywhere under the support folder. Taking a snapshot
        // before the send lets the test count only the file this send adds.
        string[] Kept() => Directory.Exists(support)
            ? Directory.GetFiles(support, "diagnostics.zip", SearchOption.AllDirectories) : Array.Empty<string>();
        var before = Kept();
        // The override supplies the shop token the server accepts, so the upload is authorised.
        pos_app.Shared.Services.PhoneStocktake.PublicName.CloudIdentity.Override =
            () => new pos_app.Shared.Services.PhoneStocktake.PublicName.CloudIdentity { Token = OnlineStandInFixture.ShopToken };
        try
        {
            Assert.True(await pos_app.Shared.Services.Diagnostics.DiagnosticsSender.CanReachSupportServerAsync());
            var (ok, route) = await pos_app.Shared.Services.Diagnostics.DiagnosticsSender.SendEmailAsync(zip);
            Assert.True(ok, route);
            // On success, the route text equals EmailStoredText.
            Assert.Equal(pos_app.Shared.Services.Diagnostics.DiagnosticsSender.EmailStoredText, route);
            var kept = Assert.Single(Kept().Except(before));
            // Equal bytes show the server stored the upload unchanged.
            Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(kept));

            // With an unknown shop token, the send fails and no new file appears, so there is
            // still exactly one new file.
            pos_app.Shared.Services.PhoneStocktake.PublicName.CloudIdentity.Override =
                () => new pos_app.Shared.Services.PhoneStocktake.PublicName.CloudIdentity { Token = "not-a-shop" };
            var (refused, _) = await pos_app.Shared.Services.Diagnostics.DiagnosticsSender.SendEmailAsync(zip);
            Assert.False(refused);
            Assert.Single(Kept().Except(before));
        }
        finally
        {
            // Clearing the override lets other code use the normal cloud identity again.
            pos_app.Shared.Services.PhoneStocktake.PublicName.CloudIdentity.Override = null;
            File.Delete(zip);
        }
    }
}

[Collection("online stand-in")]
public sealed class UpdateFeedTests
{
    private readonly OnlineStandInFixture _fixture;
    public UpdateFeedTests(OnlineStandInFixture fixture) => _fixture = fixture;

    // The stand-in publishes a release with a manifest signed by its own key: the check fetches it
    // from the cloud address (so it is an error, not "offline") and takes nothing from it.
    [Fact]
    public async Task Update_check_reaches_the_feed_and_refuses_a_manifest_not_signed_by_the_maker()
    {
        // CheckAsync returning Error with Latest still null shows the manifest was fetched but
        // nothing was taken from it. The setup file is removed in finally because the data folder
        // is shared.
        var folder = Path.Combine(_fixture.State.DataDir, "updates", "singlepc");
        Directory.CreateDirectory(folder);
        var setup = Path.Combine(folder, "Setup-99.0.0.exe");
        File.WriteAllBytes(setup, new byte[] { 0x4D, 0x5A, 1, 2, 3 });
        try
        {
            var service = pos_app.Shared.Services.UpdateService.Instance;
            Assert.Equal(pos_app.Shared.Services.UpdateCheckResult.Error, await service.CheckAsync());
            Assert.Null(service.Latest);
        }
        finally { File.Delete(setup); }
    }
}

[Collection("online stand-in")]
public sealed class StocktakeCloudTests
{
    private readonly OnlineStandInFixture _fixture;
    public StocktakeCloudTests(OnlineStandInFixture fixture) => _fixture = fixture;

    /// <summary>
    /// FindUp walks up from the test output folder until the relative path exists. It throws
    /// FileNotFoundException once it runs past the root.
    /// </summary>
    private static string FindUp(string relative)
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, relative))) return Path.Combine(d.FullName, relative);
        throw new FileNotFoundException(relative);
    }

    // The public name's address goes to the stocktake cloud stand-in (stubs/stocktake-cloud) that the
    // cloud address names; an address outside the shop's network is refused before any call.
    [Fact]
    public async Task Shop_address_is_published_to_the_stocktake_cloud_the_settings_name()
    {
        // Binding to port 0 and reading the assigned port gives a free port, which is released
        // before the Python server binds it.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        // ArgumentList passes each argument on its own, so paths with spaces need no quoting.
        // Redirecting output requires UseShellExecute = false.
        var psi = new System.Diagnostics.ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in new[] { FindUp("stubs/stocktake-cloud/stocktake_cloud.py"), "--port", port.ToString(),
                     "--state", Path.Combine(_fixture.State.DataDir, "stocktake-cloud.json") })
            psi.ArgumentList.Add(a);
        using var cloud = System.Diagnostics.Process.Start(psi)!;
        // Waiting for this first line means the requests below are not sent before the server
        // listens.
        await cloud.StandardOutput.ReadLineAsync();   // printed once it listens
        var svc = pos_app.Shared.Services.PhoneStocktake.PublicName.PublicCertificateService.Instance;
        // Certificate state goes into the fixture's temporary data folder. ResetToDefaults in
        // finally undoes this.
        svc.Configure(dataDir: Path.Combine(_fixture.State.DataDir, "stocktake"));
        pos_app.Shared.Services.PhoneStocktake.PublicName.CloudIdentity.Override =
            () => new pos_app.Shared.Services.PhoneStocktake.PublicName.CloudIdentity { Token = OnlineStandInFixture.ShopToken };
        // Only the cloud address moves to the Python server; support, backup and the gateway stay
        // on the fixture.
        _fixture.WriteServers($"http://127.0.0.1:{port}");
        try
        {
            // A private LAN address is published first, then a public one that must be refused.
            var published = await svc.PublishAddressAsync(System.Net.IPAddress.Parse("192.168.1.20"));
            var refused = await svc.PublishAddressAsync(System.Net.IPAddress.Parse("8.8.8.8"));

            Assert.True(published.Ok, published.Error);
            Assert.False(refused.Ok);
            using var http = new HttpClient();
            // Assert.Single proves the refused publish stored nothing: exactly one record exists,
            // and its "A" value is the private address.
            var records = JsonNode.Parse(await http.GetStringAsync($"http://127.0.0.1:{port}/records"))!.AsObject();
            Assert.Equal("192.168.1.20", (string?)Assert.Single(records).Value!["A"]);
        }
        finally
        {
            pos_app.Shared.Services.PhoneStocktake.PublicName.CloudIdentity.Override = null;
            _fixture.WriteServers(_fixture.BaseUrl);
            // Resetting the shared service and stopping the Python process leave the fixture as it
            // was for later tests.
            svc.ResetToDefaults();
            cloud.Kill();
        }
    }
}
