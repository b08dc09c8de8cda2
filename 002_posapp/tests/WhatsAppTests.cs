/*
 * Drives WhatsAppService.Instance end to end against a local bridge from WhatsAppBridgeStub on
 * port 3367. The bridge's folder beside the test binaries is wiped and the bridge restarted for
 * each test, and what it sent is read back from its log, one JSON object per line. InitializeAsync
 * also points SettingsForTest at this instance's own settings object, and DisposeAsync undoes
 * both. Most tests check what reached the bridge or how a refusal was reported. The last few check
 * the static rules in WhatsAppSendRules and WhatsAppSendNowResult without calling the bridge.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Configuration;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Services;
using WhatsAppBridgeStub;
using Xunit;

namespace pos_app.Tests;

/// <summary>
/// WhatsAppService against the bridge stand-in (stubs/whatsapp-bridge) started here on the
/// bridge's own port, 3367. The stand-in keeps its key where the bridge of a real install does
/// (appDir\whatsapp-service\api-key.txt), which is where the service reads it on this machine.
/// One class, so the tests that share that folder and the port run one at a time, and in a
/// collection of its own run alone: the service reads the saved connection settings, which other
/// classes point elsewhere while they run.
/// </summary>
[CollectionDefinition("whatsapp bridge", DisableParallelization = true)]
public sealed class WhatsAppBridgeCollection { }

[Collection("whatsapp bridge")]
public sealed class WhatsAppTests : IAsyncLifetime
{
    private static readonly string BridgeDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "whatsapp-service");
    private Bridge _bridge = null!;
    /// <summary>
    /// SettingsForTest returns this same object, so a test that flips NotifyOnCashSale or
    /// EnableProductEditAlerts changes what the service sees at once, with nothing saved.
    /// </summary>
    private readonly WhatsAppSettings _settings = new()
    {
        MinIntervalSeconds = 0,
        AdminRecipients = { new WhatsAppRecipient { Name = "المدير", Phone = "0911111111" } },
    };

    public async Task InitializeAsync()
    {
        // Deleting first means no key file, outbox or not-on-whatsapp list left by an earlier test
        // carries over.
        if (Directory.Exists(BridgeDir)) Directory.Delete(BridgeDir, recursive: true);
        // Started with a linked phone, the bridge accepts sends straight away; the unlinked case
        // logs out first.
        _bridge = await Bridge.StartAsync(3367, BridgeDir, linkedPhone: "218910000001");
        WhatsAppService.SettingsForTest = () => _settings;
    }

    public async Task DisposeAsync()
    {
        WhatsAppService.SettingsForTest = null;
        await _bridge.DisposeAsync();
    }

    /// <summary>Notices leave from a queue: waits until the bridge has kept this many, then a
    /// little longer so an extra one would show.</summary>
    private async Task<List<JsonElement>> SentAfterQueueAsync(int count)
    {
        // Polls every 100 ms for at most 50 rounds (about 5 s); reaching the limit does not fail
        // here, the caller's asserts do. The extra 300 ms gives a notice that should not exist
        // time to appear, so a count check can catch it.
        for (int i = 0; i < 50 && Sent().Count < count; i++) await Task.Delay(100);
        await Task.Delay(300);
        return Sent();
    }

    /// <summary>
    /// Each log line is parsed as its own JSON document; no file yet means nothing has been sent.
    /// </summary>
    private List<JsonElement> Sent() => File.Exists(_bridge.SentLog)
        ? File.ReadAllLines(_bridge.SentLog).Select(l => JsonDocument.Parse(l).RootElement).ToList()
        : new List<JsonElement>();

    [Fact]
    public async Task Text_send_reaches_the_bridge_with_the_number_normalised()
    {
        // The dashed local number comes out as 218912345678: separators are dropped and the
        // leading 0 gives way to 218. The Arabic text and its comma pass through unchanged.
        var (ok, error) = await WhatsAppService.Instance.SendDirectAsync("091-234-5678", "تغيير الزيت: 12,000 كم");

        Assert.True(ok, error);
        var sent = Assert.Single(Sent());
        Assert.Equal("218912345678", sent.GetProperty("phone").GetString());
        Assert.Equal("تغيير الزيت: 12,000 كم", sent.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Document_send_carries_the_file_and_caption()
    {
        string file = Path.Combine(Path.GetTempPath(), $"wa-doc-{Guid.NewGuid():N}.pdf");
        // These exact bytes are compared with the bridge's copy afterwards, so the document must
        // arrive unaltered.
        byte[] bytes = { 0x25, 0x50, 0x44, 0x46, 1, 2, 3 };
        File.WriteAllBytes(file, bytes);
        try
        {
            var (ok, error) = await WhatsAppService.Instance.SendDocumentDirectAsync("218912345678", file, "فاتورة 15", "invoice-15.pdf");

            Assert.True(ok, error);
            var sent = Assert.Single(Sent());
            Assert.Equal("فاتورة 15", sent.GetProperty("caption").GetString());
            // The bridge keeps the file in outbox as "<id>-<name>", with the id taken from the log
            // entry. The name is the one passed to the send, not the temp file's own name.
            string kept = Path.Combine(BridgeDir, "outbox", sent.GetProperty("id").GetString() + "-invoice-15.pdf");
            Assert.Equal(bytes, File.ReadAllBytes(kept));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task Wrong_key_is_refused_and_reported_as_such()
    {
        string keyFile = Path.Combine(BridgeDir, "api-key.txt");
        // The service reads its key from this file, while the bridge, as the refusal below shows,
        // still expects the key it started with.
        File.WriteAllText(keyFile, "not-the-key");

        var (ok, error) = await WhatsAppService.Instance.SendDirectAsync("0912345678", "x");
        var probe = await WhatsAppService.Instance.ProbeAsync();

        Assert.False(ok);
        Assert.Equal("INVALID_API_KEY", error);
        Assert.Equal(WhatsAppSilence.KeyRefused, probe.Silence);
        // A refused key must leave nothing in the sent log.
        Assert.Empty(Sent());
    }

    [Fact]
    public async Task Unlinked_bridge_shows_a_qr_and_refuses_sends_as_not_ready()
    {
        // After logout the bridge reports state "qr" and serves a PNG data URI. The probe is still
        // not silent because the bridge answered, but the send is refused as whatsapp_not_ready.
        await WhatsAppService.Instance.LogoutAsync();

        var probe = await WhatsAppService.Instance.ProbeAsync();
        var qr = await WhatsAppService.Instance.GetQrAsync();
        var (ok, error) = await WhatsAppService.Instance.SendDirectAsync("0912345678", "x");

        Assert.Equal(WhatsAppSilence.None, probe.Silence);
        Assert.Equal("qr", probe.Status!.state);
        Assert.StartsWith("data:image/png;base64,", qr!.qr);
        Assert.False(ok);
        Assert.Equal("whatsapp_not_ready", error);
    }

    [Fact]
    public async Task Phone_check_answers_per_number_as_typed()
    {
        // The bridge treats numbers listed in this file as not on WhatsApp; the entry is the
        // normalised form of the second input.
        File.WriteAllText(Path.Combine(BridgeDir, "not-on-whatsapp.txt"), "218923456789\n");

        // Results are keyed by the numbers as typed. "092 345 6789" normalises to the listed
        // 218923456789 and gets false, while "12" does not normalise and is left out of the map.
        var map = await WhatsAppService.Instance.CheckPhonesAsync(new[] { "0912345678", "092 345 6789", "12" });

        Assert.True(map["0912345678"]);
        Assert.False(map["092 345 6789"]);
        Assert.False(map.ContainsKey("12"));
    }

    [Fact]
    public async Task Silent_bridge_gives_service_down_not_an_exception()
    {
        // With the bridge stopped, nothing listens on 3367. The send reports ServiceDown, and the
        // probe has a null Status and a non-None silence instead of throwing.
        await _bridge.DisposeAsync();

        var (ok, error) = await WhatsAppService.Instance.SendDirectAsync("0912345678", "x");
        var probe = await WhatsAppService.Instance.ProbeAsync();

        Assert.False(ok);
        Assert.Equal(WhatsAppSendRules.ServiceDown, error);
        Assert.Null(probe.Status);
        Assert.NotEqual(WhatsAppSilence.None, probe.Silence);
    }

    [Fact]
    public async Task Unusable_number_is_refused_before_any_call()
    {
        // "021-3334444" normalises to null, like "0213334444" in the theory below, so the send
        // fails with InvalidPhone before anything reaches the bridge.
        var (ok, error) = await WhatsAppService.Instance.SendDirectAsync("021-3334444", "x");

        Assert.False(ok);
        Assert.Equal(WhatsAppSendRules.InvalidPhone, error);
        Assert.Empty(Sent());
    }

    [Fact]
    public async Task Sale_notice_reaches_the_customer_and_the_admin_only_with_its_switch_on()
    {
        // With the switch off, the customer's notice still goes out but the admin's does not, so
        // exactly one entry arrives, to 218922222222.
        _settings.NotifyOnCashSale = false;
        WhatsAppService.Instance.NotifyCashSale("0922222222", "علي", 150m, 40m,
            companyName: "محل النور", itemsText: "   • زيت — 150.00 د.ل");
        WhatsAppService.Instance.NotifyAdminCashSale("S-7", 150m, "علي", null, "محل النور");

        var sent = Assert.Single(await SentAfterQueueAsync(1));
        Assert.Equal("218922222222", sent.GetProperty("phone").GetString());
        Assert.Contains("150.00", sent.GetProperty("message").GetString());

        // With the switch on, the S-8 notice goes to the one admin recipient, 0911111111
        // normalised to 218911111111, as the second log entry.
        _settings.NotifyOnCashSale = true;
        WhatsAppService.Instance.NotifyAdminCashSale("S-8", 90m, null, null, null);

        var all = await SentAfterQueueAsync(2);
        Assert.Equal(2, all.Count);
        Assert.Equal("218911111111", all[1].GetProperty("phone").GetString());
        Assert.Contains("S-8", all[1].GetProperty("message").GetString());
    }

    [Fact]
    public async Task Bulk_edit_sends_one_guard_summary_instead_of_an_alert_per_product()
    {
        _settings.EnableProductEditAlerts = true;
        // The three edits made inside the bulk context, on another thread through Task.Run, must
        // come out as one summary counting 3. The edit made after the context is disposed goes out
        // as its own alert, second.
        using (WhatsAppService.Instance.BeginBulkSecurityContext("تسعير جماعي (3 منتج)", "أحمد"))
        {
            await Task.Run(() =>
            {
                for (int i = 0; i < 3; i++)
                    WhatsAppService.Instance.NotifyProductEdit(
                        new Product { Name = "زيت", SalePrice = 10m }, new Product { Name = "زيت", SalePrice = 12m }, "أحمد");
            });
        }
        WhatsAppService.Instance.NotifyProductEdit(
            new Product { Name = "فلتر", SalePrice = 5m }, new Product { Name = "فلتر", SalePrice = 6m }, "أحمد");

        var sent = await SentAfterQueueAsync(2);
        Assert.Equal(2, sent.Count);
        string summary = sent[0].GetProperty("message").GetString()!;
        Assert.Contains("تسعير جماعي", summary);
        Assert.Contains("مجمّعة: 3", summary);
        Assert.Contains("فلتر", sent[1].GetProperty("message").GetString());
    }

    [Fact]
    public async Task Debt_reminder_fills_the_template_and_refuses_a_settled_account()
    {
        // The placeholders are filled from the arguments, with 75.5 written as 75.50. A zero
        // balance is refused as no_debt and sends nothing, so the log holds only the first
        // message.
        var (ok, reason) = await WhatsAppService.Instance.NotifyDebtReminderAsync(
            7, "0922222222", "علي", 75.5m, "محل النور", "{الاسم}، عليك {الدين} د.ل لدى {المحل}", userInitiated: true);
        var (settledOk, settledReason) = await WhatsAppService.Instance.NotifyDebtReminderAsync(
            7, "0922222222", "علي", 0m, "محل النور", "{الاسم}", userInitiated: true);

        Assert.True(ok, reason);
        Assert.Equal("علي، عليك 75.50 د.ل لدى محل النور", Assert.Single(Sent()).GetProperty("message").GetString());
        Assert.False(settledOk);
        Assert.Equal("no_debt", settledReason);
    }

    [Fact]
    public async Task Cashier_uses_the_servers_bridge_and_repair_renews_a_refused_key()
    {
        string cfgPath = Path.Combine(Path.GetTempPath(), $"wa-dbconfig-{Guid.NewGuid():N}.dat");
        // The saved config goes to a temp file and the cashier client's port is set to the
        // bridge's; both are restored in finally.
        DatabaseConfigManager.ConfigPathForTest = cfgPath;
        pos_app.Setup.CashierJoinClient.ServicePortForTest = _bridge.Port;
        try
        {
            Assert.True(DatabaseConfigManager.SaveConfig(new DatabaseConfig
            {
                DatabaseType = "SqlServer", Mode = DeploymentMode.Cashier, ServerIP = "127.0.0.1", WhatsAppApiKey = "stale-key",
            }), DatabaseConfigManager.LastError);

            var before = await WhatsAppService.Instance.ProbeAsync();
            // Before repair the probe is KeyRefused and reports the server IP. RepairAsync must
            // store the bridge's real key in the config, after which the probe is clear and the
            // send goes through.
            var repaired = await WhatsAppService.Instance.RepairAsync();
            var (ok, error) = await WhatsAppService.Instance.SendDirectAsync("0912345678", "من الكاشير");

            Assert.Equal(WhatsAppSilence.KeyRefused, before.Silence);
            Assert.Equal("127.0.0.1", before.ServerIp);
            Assert.Equal(WhatsAppSilence.None, repaired.Silence);
            Assert.Equal(_bridge.ApiKey, DatabaseConfigManager.LoadConfig()!.WhatsAppApiKey);
            Assert.True(ok, error);
            Assert.Equal("من الكاشير", Assert.Single(Sent()).GetProperty("message").GetString());
        }
        finally
        {
            DatabaseConfigManager.ConfigPathForTest = null;
            pos_app.Setup.CashierJoinClient.ServicePortForTest = null;
            File.Delete(cfgPath);
        }
    }

    [Fact]
    public async Task Count_of_a_send_keeps_the_settings_saved_meanwhile()
    {
        string dir = Path.Combine(Path.GetTempPath(), $"wa-count-{Guid.NewGuid():N}");
        var options = TestDatabase.In(dir);
        var before = App.ServiceProvider;
        // The service and WhatsAppCentralSettings reach the database through App.ServiceProvider,
        // so it is swapped for one handing out contexts on this test's own database.
        App.ServiceProvider = new ServiceCollection().AddScoped(_ => new AppDbContext(options)).BuildServiceProvider();
        WhatsAppSettings Stored()
        {
            using var db = new AppDbContext(options);
            return JsonSerializer.Deserialize<WhatsAppSettings>(db.CompanySettings.First().WhatsAppSettingsJson!)!;
        }
        try
        {
            // The send is started but not awaited, and the new recipient is saved while it is in
            // flight. The count written afterwards must merge into the stored settings rather than
            // overwrite the new recipient.
            var send = WhatsAppService.Instance.SendDirectAsync("0912345678", "x");
            WhatsAppCentralSettings.Save(new WhatsAppSettings
            {
                AdminRecipients = { new WhatsAppRecipient { Name = "المحاسب", Phone = "0933333333" } },
            });
            Assert.True((await send).ok);
            // The daily counter can be written after the send returns, so this polls for up to
            // about 5 s.
            for (int i = 0; i < 50 && Stored().DailyCounter.Count == 0; i++) await Task.Delay(100);

            var stored = Stored();
            Assert.Equal(1, stored.DailyCounter.Count);
            Assert.Equal("0933333333", Assert.Single(stored.AdminRecipients).Phone);
        }
        finally
        {
            App.ServiceProvider = before;
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    // ── rules the sends rest on ──

    [Theory]
    [InlineData("0912345678", "218912345678")]
    [InlineData("912345678", "218912345678")]
    [InlineData("+218 91 234 5678", "218912345678")]
    [InlineData("00218912345678", "218912345678")]
    [InlineData("2180912345678", "218912345678")]
    [InlineData("٠٩١٢٣٤٥٦٧٨", "218912345678")]
    [InlineData("0912345678 0923456789", "218912345678")]
    [InlineData("بيت / 0923456789", "218923456789")]
    [InlineData("12025550123", "12025550123")]
    [InlineData("0213334444", null)]
    [InlineData("218812345678", null)]
    [InlineData("", null)]
    public void Phone_fields_normalise_to_one_international_mobile(string raw, string? expected)
        => Assert.Equal(expected, WhatsAppSendRules.NormalizePhone(raw));

    [Fact]
    public void A_timeout_may_have_delivered_but_is_not_permanent()
    {
        // The two checks take different strings: send_timeout may have delivered and TIMEOUT is
        // not permanent. phone_not_on_whatsapp is permanent, and whatsapp_not_ready counts as not
        // delivered.
        Assert.True(WhatsAppSendRules.MaybeDelivered("send_timeout"));
        Assert.False(WhatsAppSendRules.IsPermanent("TIMEOUT"));
        Assert.True(WhatsAppSendRules.IsPermanent("phone_not_on_whatsapp"));
        Assert.False(WhatsAppSendRules.MaybeDelivered("whatsapp_not_ready"));
    }

    /// <summary>
    /// Across these rows, only the reply that has a sent count and no error is ok. An error
    /// outweighs sent 3, and skipped, failed-only and non-JSON replies are not ok.
    /// </summary>
    [Theory]
    [InlineData("{\"error\":\"whatsapp_not_ready\",\"sent\":3}", false)]
    [InlineData("{\"sent\":2,\"failed\":1}", true)]
    [InlineData("{\"skipped\":true}", false)]
    [InlineData("{\"failed\":2}", false)]
    [InlineData("not json", false)]
    public void Report_now_reply_is_ok_only_when_something_left(string body, bool ok)
        => Assert.Equal(ok, WhatsAppSendNowResult.Interpret(body).ok);
}
