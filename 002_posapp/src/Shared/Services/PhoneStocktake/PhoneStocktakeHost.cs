/*
 * Runs the phone stocktake web server as one shared instance. StartAsync builds a Kestrel app that
 * serves TLS on the first free port from the options, trying the remembered port first, and then
 * starts a plain HTTP door app whose single handler either redirects phones to the secure port or
 * serves a bridge page. Both apps read and write the same host state: the TLS certificate
 * selector, the store, visit and activity timestamps, and the local address phones last used. A
 * one-slot semaphore serialises start and stop, and a background thread keeps the computer from
 * sleeping while phones have been seen recently. Join and QR links use the public name only when a
 * usable certificate exists and, for QR links, when the rules allow it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using pos_app.Shared.Services.PhoneStocktake.PublicName;

namespace pos_app.Shared.Services.PhoneStocktake;

/// <summary>
/// خادم الرفّ والهواتف داخل برنامج الواجهة — يبدأ حين يفتح المرشد الجرد ويقف حين يغلقه.
/// الرفّ يحتاج TLS لإذن الكاميرا، فالشهادة ذاتية التوقيع تُصنع محلّياً.
/// </summary>
public sealed class PhoneStocktakeHost
{
    /// <summary>
    /// Single process-wide instance, so endpoints, the door handler and the window all share the
    /// fields below.
    /// </summary>
    public static PhoneStocktakeHost Instance { get; } = new();

    /// <summary>ما رآه عبور الباب للتو لهاتفٍ ما.</summary>
    public sealed record BridgeOutcome(string? Kind, bool NameTried, string PhoneIp, DateTime At);

    /// <summary>
    /// Written by NoteBridge through Volatile so readers on other threads always see a whole,
    /// current record.
    /// </summary>
    private BridgeOutcome? _lastBridge;
    private WebApplication? _app;
    private PhoneStocktakeHostOptions? _options;
    /// <summary>
    /// The certificate service is a shared instance that outlives each server run, so this flag
    /// makes sure its Changed handler is attached only once across repeated start and stop cycles.
    /// </summary>
    private bool _publicHooked;

    /// <summary>
    /// Flags for SetThreadExecutionState: continuous on its own clears the keep-awake request, and
    /// continuous combined with system-required asks Windows to keep the machine from sleeping.
    /// </summary>
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private Thread? _awakeThread;
    private ManualResetEventSlim? _awakeStop;

    private string? _lastVisitVia;
    /// <summary>
    /// Volatile because it is set from one thread and read from request threads and the network
    /// timer.
    /// </summary>
    private volatile IPAddress? _chosenIp;
    private bool _netWatched;
    /// <summary>
    /// Restarted on every address change, so a burst of changes produces a single maintenance tick
    /// five seconds after the last one.
    /// </summary>
    private Timer? _netDebounce;
    private WebApplication? _redirect;
    /// <summary>
    /// Times are stored as ticks in a long so that Interlocked can read and write them atomically;
    /// zero means nothing has been seen yet.
    /// </summary>
    private long _lastVisitTicks;
    private long _lastSeenTicks;
    private string? _lastVisitIp;
    /// <summary>
    /// Local address on which a phone last reached this computer, kept in memory and also copied
    /// into the store so it survives a restart.
    /// </summary>
    private string? _phoneSideIp;

    /// <summary>
    /// The execution state applies to the calling thread, which is why the keep-awake thread makes
    /// all of these calls itself.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
    private static extern uint SetThreadExecutionState(uint esFlags);

    /// <summary>
    /// Null until the first bridge report that passes the checks in NoteBridge.
    /// </summary>
    public BridgeOutcome? LastBridge => Volatile.Read(ref _lastBridge);

    /// <summary>
    /// Maps a phone IP to the last page-and-flag combination that was logged for it, so a repeated
    /// report is not logged again.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _bridgeLogged = new();
    /// <summary>
    /// Maps a phone IP to the UTC ticks of its last TCP connection to the secure port.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _secureTcp = new();
    /// <summary>
    /// Gate held for the whole of StartAsync and StopAsync, so a start and a stop never interleave.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Records what a phone's bridge page reported. For example, kind "ip" with nameTried true
    /// gives the combination "ip+", which is logged once for that phone until the combination
    /// changes.
    /// </summary>
    internal void NoteBridge(IPAddress? phone, string? kind, bool nameTried, string? userAgent = null)
    {
        // The kind is passed through the rules first, so unknown kinds are dropped before any
        // state changes.
        var page = PhoneStocktakeRules.BridgeKind(kind);
        if (page is null || phone is null) return;             // طرف لا يخصّنا ⇒ لا سجل
        // Mapped addresses are converted so that the same phone over IPv4 or mapped IPv6 shares
        // one key and one log line.
        if (phone.IsIPv4MappedToIPv6) phone = phone.MapToIPv4();
        // Loopback reports are ignored unless the server is loopback-only, where local clients are
        // the only possible clients.
        if (IPAddress.IsLoopback(phone) && _options?.LoopbackOnly != true) return;

        var ip = phone.ToString();
        // LastBridge is updated before the de-duplication check, so it reflects the latest report
        // even when the log line is skipped.
        Volatile.Write(ref _lastBridge,
            new BridgeOutcome(page, nameTried, ip, DateTime.Now));
        var combo = page + (nameTried ? '+' : '-');
        // Once there are more than 256 entries the whole map is cleared, after which each phone's
        // next report is logged again.
        if (_bridgeLogged.Count > 256) _bridgeLogged.Clear();          // سقفٌ كباقي المعالجات
        if (_bridgeLogged.TryGetValue(ip, out var last) && last == combo) return;

        _bridgeLogged[ip] = combo;
        var head = $"صفحة العبور — هاتف {ip} ({PhoneStocktakeRules.DeviceLabel(userAgent)}): ";
        // The wildcard arms cover every other kind the rules return, and they are split by whether
        // the public name was tried first.
        var body = page switch
        {
            "name" => "فتح بالاسم الرسمي بلا رسالة أمان",
            "ip" when !nameTried => "دخل بالرقم (قبِل الرسالة من قبل)",
            "ip" => "لم يصل الاسم الرسمي، ودخل بالرقم (قبِل الرسالة من قبل)",
            "inapp" => "فتح الرابط من داخل تطبيقٍ آخر ⇒ صفحة «افتحه في كروم أو سفاري»",
            "blocked" => $"وصل الباب ولم يصل المنفذ الآمن {Port}" +
                          " ⇒ جدار حماية أو برنامج حماية يمنعه",
            _ when nameTried => "لم يصل الاسم الرسمي (الواي فاي بلا إنترنت؟)" +
                                 " ⇒ صفحة الشرح ثم رسالة الأمان",
            _ => "صفحة الشرح ثم رسالة الأمان (لا اسم رسمي)",
        };
        PhoneStocktakeLog.Write(head + body);
    }

    /// <summary>
    /// Builds the bridge HTML from the name origin for the local address the phone reached,
    /// together with the preparing flag, so the page can offer the name link, ask the phone to
    /// wait, or fall back to the IP route.
    /// </summary>
    internal string BridgePageFor(string? typedHost, IPAddress? localIp, string pathAndQuery,
        string? userAgent = null)
    {
        var origin = BridgeNameOrigin(localIp);
        var preparing = BridgePreparing(origin);
        return PhoneStocktakeRules.BridgePage(origin, typedHost, Port, pathAndQuery, userAgent,
            preparing);
    }

    private string? BridgeNameOrigin(IPAddress? localIp)
    {
        // Falls back to the demo origin from the options when no real public name is usable for
        // this address.
        var origin = NameOriginFor(localIp)
            ?? _options?.DemoNameOrigin;
        return origin;
    }

    /// <summary>
    /// When set, this value replaces the certificate service's busy state in BridgePreparing.
    /// </summary>
    internal bool? BridgePreparingForTest { get; set; }

    /// <summary>
    /// Preparing is true only when there is no name origin and a certificate is still being
    /// obtained, or the test override says so.
    /// </summary>
    private bool BridgePreparing(string? origin) =>
        origin is null && (BridgePreparingForTest ??
            PublicCertificateService.Instance.Busy);

    /// <summary>
    /// Called by connection middleware before the TLS handshake, so a phone is recorded even when
    /// it later refuses the certificate. This is what lets the bridge tell a blocked port apart
    /// from a rejected certificate.
    /// </summary>
    internal void NoteSecureTcp(EndPoint? remote)
    {
        if (remote is not IPEndPoint ip) return;
        // Clearing the whole map above 512 entries limits memory use, at the cost of forgetting
        // recent connections.
        if (_secureTcp.Count > 512) _secureTcp.Clear();         // سقف يقي الذاكرة
        _secureTcp[Normalize(ip.Address).ToString()] = DateTime.UtcNow.Ticks;
    }

    internal void ForgetSecureTcpForTest() => _secureTcp.Clear();

    /// <summary>
    /// Compares the stored UTC ticks with the current time. For example, a connection 10 seconds
    /// ago checked against a 30 second window returns true, and an unknown address returns false.
    /// </summary>
    internal bool SecureSeen(IPAddress? phone, TimeSpan within)
    {
        if (phone is null || !_secureTcp.TryGetValue(Normalize(phone).ToString(), out var t))
            return false;
        return DateTime.UtcNow - new DateTime(t, DateTimeKind.Utc) < within;
    }

    /// <summary>
    /// JSON that the bridge page polls: the name origin, whether a name is still being prepared,
    /// and whether this phone has already reached the secure port.
    /// </summary>
    private Task ServeBridgeStateAsync(HttpContext ctx)
    {
        var origin = BridgeNameOrigin(ctx.Connection.LocalIpAddress);
        ctx.Response.ContentType = "application/json; charset=utf-8";
        return ctx.Response.WriteAsync(JsonSerializer.Serialize(new
        {
            origin,
            preparing = BridgePreparing(origin),
            secureSeen = SecureSeen(ctx.Connection.RemoteIpAddress,
                PhoneStocktakeRules.BridgeSecureSeenWindow),
        }));
    }

    /// <summary>
    /// The only handler of the plain HTTP app. The order is: refuse non-private clients, record the
    /// visit, answer the beacon or state routes, serve the bridge page when the rules ask for it,
    /// and otherwise redirect.
    /// </summary>
    private Task ServeDoorAsync(HttpContext ctx)
    {
        if (!PhoneStocktakeRules.IsPrivateOrLocal(ctx.Connection.RemoteIpAddress))
            return RefuseOutsideAsync(ctx);

        // Door visits refresh the last-seen time used for keep-awake, but they do not change
        // LastVisitAt or LastVisitIp.
        NoteDoorVisit(ctx.Connection.RemoteIpAddress, ctx.Connection.LocalIpAddress);
        // no-store stops a phone from caching a redirect or page that points to a port or name
        // that may change after a restart.
        ctx.Response.Headers["Cache-Control"] = "no-store";
        var path = ctx.Request.Path.Value ?? "/";
        var agent = ctx.Request.Headers.UserAgent.ToString();

        if (string.Equals(path, "/__bridge", StringComparison.OrdinalIgnoreCase))
        {
            // Query r carries the page kind and n is "1" when the name was tried; the reply is an
            // empty 204 because the page only sends it as a beacon.
            NoteBridge(ctx.Connection.RemoteIpAddress, ctx.Request.Query["r"].ToString(),
                ctx.Request.Query["n"].ToString() == "1", agent);
            ctx.Response.StatusCode = StatusCodes.Status204NoContent;
            return Task.CompletedTask;
        }

        if (string.Equals(path, "/__bridge/state", StringComparison.OrdinalIgnoreCase))
        {
            return ServeBridgeStateAsync(ctx);
        }

        // Path and query are kept together so the redirect or bridge page leads to the same join
        // link the phone opened.
        var view = ctx.Request.Path + ctx.Request.QueryString;

        if (PhoneStocktakeRules.ServesBridge(ctx.Request.Method, path))
        {
            ctx.Response.ContentType = "text/html; charset=utf-8";
            // Allows only inline script and style, fetches to this origin or any https origin so
            // the page can probe the name and the secure port, data images, and frames with the
            // intent scheme.
            ctx.Response.Headers["Content-Security-Policy"] =
                "default-src 'none'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; " +
                "connect-src 'self' https:; img-src data:; frame-src intent:; base-uri 'none'; " +
                "form-action 'none'; frame-ancestors 'none'";
            ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
            ctx.Response.Headers["X-Frame-Options"] = "DENY";
            ctx.Response.Headers["Referrer-Policy"] = "no-referrer";
            return ctx.Response.WriteAsync(
                BridgePageFor(ctx.Request.Host.Host, ctx.Connection.LocalIpAddress, view, agent));
        }

        // The second argument false makes this a temporary redirect, so phones do not remember a
        // target that depends on the current port and name.
        ctx.Response.Redirect(
            RedirectTargetFor(ctx.Request.Host.Host, ctx.Connection.LocalIpAddress, view), false);
        return Task.CompletedTask;
    }

    // ═══ الحالة ═══════════════════════════════════════════════════════════════
    public PhoneStocktakeStore? Store { get; private set; }
    /// <summary>
    /// Null when running in plain HTTP loopback mode.
    /// </summary>
    public X509Certificate2? Certificate { get; private set; }
    public StocktakeTls? Tls { get; private set; }
    /// <summary>
    /// Becomes true only after the secure app has actually started, because _app is assigned after
    /// a successful StartAsync.
    /// </summary>
    public bool IsRunning => _app is not null;
    public bool PublicNameEnabled => _options?.PublicName == true;
    /// <summary>
    /// Stays zero until a start succeeds.
    /// </summary>
    public int Port { get; private set; }
    /// <summary>لماذا تعذّر البدء — يعرضه المرشد بدل الرابط.</summary>
    public string? LastError { get; private set; }
    public DateTime? StartedAt { get; private set; }

    /// <summary>
    /// Raised after a successful start and after a stop; handlers run on whichever thread did the
    /// start or stop.
    /// </summary>
    public event EventHandler? StateChanged;

    /// <summary>مدّة بقاء الكمبيوتر يقظاً بعد آخر نشاط لهاتف.</summary>
    public static readonly TimeSpan KeepAwakeWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Activity is keyed by device id and stored as local-time ticks.
    /// </summary>
    internal void NoteDeviceActivity(int deviceId) =>
        _deviceActivity[deviceId] = DateTime.Now.Ticks;

    /// <summary>
    /// For example, activity 3 minutes ago checked against a 10 minute window returns true; an id
    /// with no activity returns false.
    /// </summary>
    internal bool SeenWithin(int deviceId, TimeSpan within) =>
        _deviceActivity.TryGetValue(deviceId, out var t)
        && DateTime.Now - new DateTime(t) < within;

    internal void ForgetDeviceActivityForTest() => _deviceActivity.Clear();
    private readonly ConcurrentDictionary<int, long> _deviceActivity = new();

    // ═══ البدء والإيقاف ═══════════════════════════════════════════════════════
    private readonly ConcurrentDictionary<string, byte> _outsideLogged = new();

    /// <summary>
    /// Returns true at once if the server is already running. Otherwise it prepares the store,
    /// certificate and TLS selector, tries each candidate port in turn, and on success starts the
    /// door and, when asked, public-name activation.
    /// </summary>
    public async Task<bool> StartAsync(PhoneStocktakeHostOptions options)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_app is not null) return true;
            _options = options;
            LastError = null;

            // The store is created first because it supplies the remembered port and keys.
            Store = new PhoneStocktakeStore(options.DataDir);
            var ips = LanAddresses.List().Select(a => a.Ip).ToList();
            // The current LAN addresses are passed in so that the locally made certificate can
            // cover the addresses phones will type.
            Certificate = options.PlainHttpLoopback
                ? null
                : PhoneStocktakeCertificate.LoadOrCreate(
                    options.DataDir, ips, PhoneStocktakeLog.Write);
            Tls = Certificate is null ? null : new StocktakeTls(Certificate);
            if (Tls is not null)
            {
                var svc = PublicCertificateService.Instance;
                svc.Configure(dataDir: options.DataDir);
                // The TLS selector takes its clock from the certificate service, so both judge
                // certificate validity by the same time.
                Tls.NowUtc = () => svc.NowUtc();
                svc.Load();
                if (!_publicHooked)
                {
                    svc.Changed += (_, _) => ApplyPublicCertificate();
                    _publicHooked = true;
                }
                // Applied immediately, because Load may already have produced a usable certificate
                // before any Changed event fires.
                ApplyPublicCertificate();
            }
            var candidates = options.Ports.ToList();
            var remembered = Store.LastPort;
            // Moves the remembered port to the front so existing links keep working. For example,
            // ports [8443, 9443] with 9443 remembered are tried as [9443, 8443]. If the remembered
            // port is not in the list, Remove fails and the order stays the same.
            if (remembered > 0 && candidates.Remove(remembered))
                candidates.Insert(0, remembered);

            Exception? lastEx = null;
            foreach (var port in candidates)
            {
                // Plain HTTP mode always binds to localhost only, whatever LoopbackOnly says.
                var app = Build(port, options.LoopbackOnly || options.PlainHttpLoopback, options.PlainHttpLoopback);
                try
                {
                    await app.StartAsync().ConfigureAwait(false);
                    _app = app;
                    Port = port;
                    StartedAt = DateTime.Now;

                    Store.LastPort = port;
                    StartKeepAwake();
                    PhoneStocktakeLog.Write($"بدأ خادم الهواتف على المنفذ {port} " +
                                            $"({(options.LoopbackOnly ? "محلي" : "كل الواجهات")})");

                    // The door is started after Port is set, because its redirects and links point
                    // to the secure port.
                    await StartRedirectorAsync(options).ConfigureAwait(false);
                    StateChanged?.Invoke(this, EventArgs.Empty);

                    if (options.PublicName && Tls is not null)
                    {
                        WatchNetwork();
                        // An explicitly preferred address wins; otherwise PublishTargetIp chooses
                        // one, and it can do so now because _app is already set.
                        var preferred = options.PreferredIp
                                        ?? PublishTargetIp();
                        // Activation runs in the background and is not awaited, so StartAsync
                        // returns while the public certificate may still be in progress.
                        _ = Task.Run(() => PublicCertificateService.Instance.ActivateAsync(preferred,
                                CancellationToken.None, options.ByPerson));  // يبقى في الخلفية
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    try { await app.DisposeAsync().ConfigureAwait(false); } catch { }
                    // Only a port conflict moves on to the next candidate; any other failure ends
                    // the loop and is reported.
                    if (!IsPortUnavailable(ex)) break;                 // خطأ غير تعارض ⇒ لا فائدة من الباقي
                    PhoneStocktakeLog.Write($"المنفذ {port} مشغول أو محجوز — يُجرَّب التالي");
                }
            }
            // The message comes from the innermost exception, or a fixed text when the port list
            // was empty.
            LastError = lastEx is null ? "لم يُحدَّد منفذ" : Describe(lastEx);
            PhoneStocktakeLog.Write($"تعذّر بدء خادم الهواتف: {LastError}");
            return false;
        }
        catch (Exception ex)
        {
            LastError = Describe(ex);
            PhoneStocktakeLog.Write($"تعذّر تجهيز خادم الهواتف: {ex}");
            return false;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Clears _app first so IsRunning and KeepAwakeActive turn false at once. It then signals the
    /// keep-awake thread, stops the door, and stops the secure app with a 2 second limit. Shutdown
    /// errors are swallowed.
    /// </summary>
    public async Task StopAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_app is null) return;
            var app = _app;
            _app = null;
            StopKeepAwake();
            await StopRedirectorAsync().ConfigureAwait(false);
            try { await app.StopAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch (Exception) { /* الإغلاق غير المكتمل مقبول */ }
            try { await app.DisposeAsync().ConfigureAwait(false); } catch (Exception) { }
            PhoneStocktakeLog.Write("توقّف خادم الهواتف");
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        finally { _gate.Release(); }
    }

    /// <summary>يُستدعى من إغلاق النافذة.</summary>
    public void StopForExit()
    {
        // Blocks the closing thread for at most 2 seconds; if stopping takes longer, exit
        // continues anyway.
        try { StopAsync().Wait(TimeSpan.FromSeconds(2)); } catch (Exception) { }
    }

    /// <summary>
    /// When the server is not running, this opens a store from the test directory, the options
    /// directory or the default directory, so keys and codes can be read before a start.
    /// </summary>
    private PhoneStocktakeStore StoreOrNew() =>
        Store ?? new PhoneStocktakeStore(
            StoreDirForTest ?? _options?.DataDir ?? PhoneStocktakeStore.DefaultDataDir());

    internal string? StoreDirForTest { get; set; }

    public string? KeyFor(int auditId) =>
        StoreOrNew().KeyFor(auditId);

    public string RotateKey(int auditId) =>
        StoreOrNew().Rotate(auditId);

    public string CodeFor(int auditId) => StoreOrNew().CodeFor(auditId);

    public bool SetCode(int auditId, string code) => StoreOrNew().SetCode(auditId, code);

    public string JoinUrl(IPAddress ip, int auditId, bool preferName = false)
    {
        var key = KeyFor(auditId);
        string url;
        var pub = PublicCertificateService.Instance;
        if (preferName && Tls is not null && pub.CanUseName(ip) && pub.Name is not null)
            url = PublicNameRules.JoinUrl(pub.Name!, Port, auditId, key!);
        else
            url = PhoneStocktakeRules.JoinUrl(ip, Port, auditId, key!);
        if (_options?.PlainHttpLoopback != true) return url;
        return "http" + url.Substring("https".Length);
    }

    public string SupervisorJoinUrl(IPAddress ip, int auditId, bool preferName = false)
    {
        // Unlike JoinUrl, this throws when the server has not started instead of opening a store
        // on demand.
        var skey = (Store ?? throw new InvalidOperationException("خادم الهواتف لم يبدأ"))
            .SupervisorKeyFor(auditId);
        var pub = PublicCertificateService.Instance;
        var url = preferName && Tls is not null && pub.CanUseName(ip) && pub.Name is not null
            ? PublicNameRules.SupervisorJoinUrl(pub.Name!, Port, auditId, skey)
            : PhoneStocktakeRules.SupervisorJoinUrl(ip, Port, auditId, skey);
        if (_options?.PlainHttpLoopback != true) return url;
        return "http" + url.Substring("https".Length);
    }

    public bool NameLinkAvailable(IPAddress ip) =>
        Tls is not null && PublicCertificateService.Instance.CanUseName(ip);

    /// <summary>
    /// Tells the TLS selector which public name, leaf certificate and chain to serve, or clears
    /// them when no usable certificate exists. Errors are logged rather than thrown because this
    /// also runs from the service's Changed event.
    /// </summary>
    private void ApplyPublicCertificate()
    {
        try
        {
            var tls = Tls;
            if (tls is null) return;
            var pub = PublicCertificateService.Instance;
            if (pub.HasUsableCert && pub.Name is not null)
                tls.SetPublic(pub.Name, pub.Leaf, pub.Chain);
            else
                tls.SetPublic(null, null, null);
        }
        catch (Exception ex)
        {
            PhoneStocktakeLog.Write("تركيب الشهادة العامّة: " + ex.Message);
        }
    }

    internal PhoneServiceLease Lease() =>
        (_options ?? throw new InvalidOperationException("خادم الهواتف لم يبدأ")).Lease();

    /// <summary>
    /// Each lease gets a new DI scope; the two services are resolved from that scope and the scope
    /// itself is handed to the lease.
    /// </summary>
    public static PhoneServiceLease AppLease()
    {
        var scope = App.ServiceProvider.CreateScope();
        return new PhoneServiceLease(
            scope.ServiceProvider.GetRequiredService<IInventoryAuditService>(),
            scope.ServiceProvider.GetRequiredService<IProductService>(),
            scope);
    }

    /// <summary>يعيد الخادم مع إقلاع البرنامج إن كان جردٌ جارٍ بهواتف مقترنة على هذا الجهاز.</summary>
    public async Task<bool> ResumeIfStocktakeRunningAsync()
    {
        if (IsRunning) return true;
        List<int> audits;
        using (var lease = AppLease())
        {
            audits = await lease.Service.GetAuditIdsWithActivePhonesAsync().ConfigureAwait(false);
        }
        // Restarts only when at least one audit with active phones has a key in this computer's
        // store, so audits paired on another computer do not start a server here.
        if (!RunsHere(audits, StoreOrNew().PeekKey)) return false;
        // Only Lease and PublicName are set; every other option keeps its default value.
        var started = await StartAsync(new PhoneStocktakeHostOptions
        {
            Lease = AppLease,
            PublicName = true,
        }).ConfigureAwait(false);
        PhoneStocktakeLog.Write(started
            ? "جردٌ جارٍ بهواتف مقترنة ⇒ عاد الخادم مع إقلاع البرنامج"
            : "جردٌ جارٍ ولم يعد الخادم: " + LastError);
        return started;
    }

    private WebApplication Build(int port, bool loopbackOnly, bool plainHttp)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = [],
            ApplicationName = typeof(PhoneStocktakeHost).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
            EnvironmentName = Environments.Production,
        });
        // With no logging providers and a no-op lifetime, the embedded host neither writes to the
        // console nor reacts to console shutdown signals.
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<IHostLifetime, QuietLifetime>();
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(2));
        var cert = Certificate;
        var tls = Tls;
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.AddServerHeader = false;
            // Limits for the secure app: request bodies up to 64 KB, 300 connections, and a long
            // keep-alive so phones that idle between scans keep their connection.
            k.Limits.MaxRequestBodySize = 64 * 1024;
            k.Limits.MaxConcurrentConnections = 300;
            k.Limits.KeepAliveTimeout = TimeSpan.FromMinutes(5);
            // Chooses the certificate for each connection from the SNI server name; a failure is
            // logged and rethrown, which fails that handshake.
            var callback = tls is null ? null : new TlsHandshakeCallbackOptions
            {
                OnConnection = c =>
                {
                    try
                    {
                        return ValueTask.FromResult(tls.Select(c.ClientHelloInfo.ServerName));
                    }
                    catch (Exception ex)
                    {
                        PhoneStocktakeLog.Write("انتقاء الشهادة: " + ex.Message);
                        throw;
                    }
                },
            };
            // Without TLS, the same port serves plain HTTP on localhost only.
            if (plainHttp || cert is null || callback is null)
            {
                k.ListenLocalhost(port);
                return;
            }

            void Secure(ListenOptions l)
            {
                // This middleware runs once per TCP connection, before UseHttps, which is what
                // NoteSecureTcp depends on.
                l.Use(next => c =>
                {
                    NoteSecureTcp(c.RemoteEndPoint);
                    return next(c);
                });
                l.UseHttps(callback);
            }

            if (loopbackOnly) k.ListenLocalhost(port, Secure); else k.ListenAnyIP(port, Secure);
        });
        var app = builder.Build();
        PhoneStocktakeEndpoints.Map(app, this);
        return app;
    }

    /// <summary>
    /// Checks every 20 seconds and calls SetThreadExecutionState only when the wanted state
    /// changes. For example, after a start with no phones, the machine stays awake for 10 minutes
    /// and then sleep is allowed. The first check happens 20 seconds after the start, and the
    /// finally block always clears the request.
    /// </summary>
    private void StartKeepAwake()
    {
        _awakeStop = new ManualResetEventSlim(false);
        var stop = _awakeStop;
        _awakeThread = new Thread(() =>
        {
            var awake = false;
            try
            {
                // Wait returns true once the stop event is set, which ends the loop.
                while (!stop.Wait(TimeSpan.FromSeconds(20)))
                {
                    var want = KeepAwakeActive;
                    if (want == awake) continue;
                    SetThreadExecutionState(want ? EsContinuous | EsSystemRequired : EsContinuous);
                    awake = want;
                    PhoneStocktakeLog.Write(want
                        ? "جردٌ جارٍ ⇒ الكمبيوتر لا ينام"
                        : "لا هاتف منذ 10 دقائق ⇒ النوم مسموح");
                }
            }
            catch { }
            finally
            {
                try { SetThreadExecutionState(EsContinuous); } catch { }
            }
        })
        {
            IsBackground = true,
            Name = "PhoneStocktakeKeepAwake",
        };
        _awakeThread.Start();
    }

    /// <summary>
    /// Only signals the thread and does not wait for it to finish; the thread exits within one wait
    /// and resets the state in its finally block.
    /// </summary>
    private void StopKeepAwake()
    {
        try { _awakeStop?.Set(); } catch { }
        _awakeThread = null;
    }

    public event EventHandler? NameProofChanged;

    /// <summary>
    /// True only when the stored proven address matches the normalised address exactly as a string.
    /// </summary>
    public bool NameProven(IPAddress? ip) =>
        ip is not null && Store?.NameProvenIp == Normalize(ip).ToString();

    public string? NameOriginFor(IPAddress? ip)
    {
        if (ip is null || Tls is null) return null;
        var pub = PublicCertificateService.Instance;
        if (pub.Name is null || !pub.CanUseName(Normalize(ip))) return null;
        return $"https://{pub.Name}:{Port}";
    }

    public bool IsPublicNameHost(string? hostHeader)
    {
        var name = PublicCertificateService.Instance.Name;
        // Case-insensitive match of the Host header against the public name; always false while no
        // name is set.
        return !string.IsNullOrEmpty(name)
               && string.Equals(hostHeader, name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A successful probe records the local address as proven. A failed probe clears the record
    /// only if it held that same address. Logging and the event happen only on a change, so a
    /// failure on another address leaves everything untouched.
    /// </summary>
    internal void NoteNameProbe(IPAddress? local, bool ok, string phoneIp)
    {
        if (local is null || Store is null) return;
        var used = Normalize(local).ToString();
        var before = Store.NameProvenIp;
        if (ok) Store.NameProvenIp = used;
        else if (before == used) Store.NameProvenIp = null;
        if (before == Store.NameProvenIp) return;
        PhoneStocktakeLog.Write(ok
            ? $"هاتف {phoneIp} أثبت أن رابط الاسم يفتح على {used} ⇒ الرمز بالاسم"
            : $"هاتف {phoneIp} لم يفتح رابط الاسم على {used} ⇒ الرمز بالرقم");
        // Handler exceptions are swallowed so that a faulty subscriber cannot break the probe
        // request.
        try { NameProofChanged?.Invoke(this, EventArgs.Empty); }
        catch (Exception) { }
    }

    public string? LastVisitVia => Volatile.Read(ref _lastVisitVia);

    /// <summary>
    /// Records whether the latest visit arrived through the public name or through an IP.
    /// </summary>
    internal void NoteVisitHost(string? hostHeader) =>
        Volatile.Write(ref _lastVisitVia, IsPublicNameHost(hostHeader) ? "name" : "ip");

    private static IPAddress Normalize(IPAddress ip) =>
        ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;

    /// <summary>
    /// Manual choice of address; PublishTargetIp uses it only while it is still in the current LAN
    /// list.
    /// </summary>
    public IPAddress? ChosenIp
    {
        get => _chosenIp;
        set => _chosenIp = value;
    }

    /// <summary>
    /// Returns null when the server is not running; otherwise it returns the chosen address if it
    /// is still present, or else the preferred LAN address, with the remembered phone-side address
    /// taken into account.
    /// </summary>
    internal IPAddress? PublishTargetIp(IReadOnlyList<LanAddress>? list = null)
    {
        if (_app is null) return null;
        list ??= LanAddresses.List();
        var chosen = _chosenIp;
        return chosen is not null && list.Any(a => a.Ip.Equals(chosen))
            ? chosen : LanAddresses.Preferred(list, PhoneSideIp)?.Ip;
    }

    /// <summary>
    /// AddressSource is reassigned on every call, but the timer and the address-change handler are
    /// created only once.
    /// </summary>
    private void WatchNetwork()
    {
        var svc = PublicCertificateService.Instance;
        svc.AddressSource = () => PublishTargetIp();
        if (_netWatched) return;
        _netWatched = true;
        _netDebounce = new Timer(_ =>
        {
            if (_app is not null && PublicNameEnabled)
                _ = svc.MaintenanceTickAsync("تغيّر الشبكة", true);
        });
        // Each change pushes the timer back by 5 seconds and stops it from repeating, so several
        // changes in a row cause one maintenance tick.
        NetworkChange.NetworkAddressChanged += (_, _) => _netDebounce!.Change(
            5000, Timeout.Infinite);
    }

    /// <summary>
    /// Zero means there is no working door.
    /// </summary>
    public int HttpPort { get; private set; }
    public bool PlainHttp => _options?.PlainHttpLoopback == true;

    public string TypedAddressFor(IPAddress ip) =>
        PhoneStocktakeRules.TypedAddress(ip, HttpPort, Port, PlainHttp);

    /// <summary>
    /// Passing 0 when the door is unreachable keeps the rules from building a link through it. The
    /// name link is used only when NameWithoutDoor allows it; otherwise the rules build the QR
    /// link.
    /// </summary>
    public string QrUrlFor(IPAddress ip, int auditId, bool doorReachable = true)
    {
        var http = doorReachable ? HttpPort : 0;
        if (!PhoneStocktakeRules.NameWithoutDoor(http, NameProven(ip),
                NameLinkAvailable(ip), PlainHttp))
            return PhoneStocktakeRules.QrUrl(ip, http, Port, auditId, KeyFor(auditId)!, PlainHttp);
        return JoinUrl(ip, auditId, preferName: true);
    }

    /// <summary>
    /// Resets HttpPort first. In plain loopback mode the door is the main port itself. Otherwise
    /// ports are tried in order, a non-conflict error stops the search, and having no door is not
    /// treated as a failure.
    /// </summary>
    private async Task StartRedirectorAsync(PhoneStocktakeHostOptions options)
    {
        HttpPort = 0;
        if (options.PlainHttpLoopback)
        {
            HttpPort = Port;
            return;
        }

        foreach (var port in options.HttpPorts)
        {
            var app = BuildRedirector(port, options.LoopbackOnly);
            try
            {
                await app.StartAsync().ConfigureAwait(false);
                _redirect = app;
                HttpPort = port;
                PhoneStocktakeLog.Write($"الباب المفتوح يعمل على {port} ⇒ يحوّل إلى الخادم الآمن {Port}");
                return;
            }
            catch (Exception ex)
            {
                try { await app.DisposeAsync().ConfigureAwait(false); } catch { }
                if (!IsPortUnavailable(ex))
                {
                    PhoneStocktakeLog.Write($"الباب المفتوح {port} تعذّر: {Describe(ex)}");
                    break;
                }
                PhoneStocktakeLog.Write($"الباب المفتوح {port} مشغول أو محجوز — يُجرَّب التالي");
            }
        }
        PhoneStocktakeLog.Write("لا باب مفتوح — النافذة تعرض الرابط الآمن كاملاً");
    }

    private async Task StopRedirectorAsync()
    {
        var app = _redirect;
        _redirect = null;
        // HttpPort is reset even when no door was running.
        HttpPort = 0;
        if (app is null) return;
        try { await app.StopAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false); } catch { }
        try { await app.DisposeAsync().ConfigureAwait(false); } catch { }
    }

    /// <summary>
    /// Redirects to the name origin only when a phone has proved the name works on this local
    /// address; otherwise the rules receive null and use the typed host.
    /// </summary>
    internal string RedirectTargetFor(string? typedHost, IPAddress? localIp, string pathAndQuery) =>
        PhoneStocktakeRules.RedirectTarget(typedHost,
            NameProven(localIp) ? NameOriginFor(localIp) : null, Port, pathAndQuery);

    internal static bool IsPortUnavailable(Exception ex)
    {
        // Walks the inner-exception chain, because Kestrel can wrap the socket error.
        for (var e = ex; e is not null; e = e.InnerException)
        {
            if (e is AddressInUseException) return true;                         // محجوز
            if (e is SocketException { SocketErrorCode: SocketError.AccessDenied
                    or SocketError.AddressAlreadyInUse }) return true;           // محجوز من Windows
            // A text match catches wrappers that report the conflict only in their message.
            if (e.Message.Contains("address already in use", StringComparison.OrdinalIgnoreCase)) return true;
            if (e.InnerException is null) break;                                 // لا أعمق
        }
        return false;
    }

    /// <summary>
    /// Returns the innermost message, which is usually the most specific one.
    /// </summary>
    private static string Describe(Exception ex)
    {
        var e = ex;
        while (e.InnerException is not null) e = e.InnerException;
        return e.Message;
    }

    /// <summary>
    /// The door is lighter than the secure app: 4 KB bodies, 100 connections, 15 second keep-alive,
    /// and no TLS. Every request goes to ServeDoorAsync.
    /// </summary>
    private WebApplication BuildRedirector(int port, bool loopbackOnly)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = [],
            ApplicationName = typeof(PhoneStocktakeHost).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
            EnvironmentName = Environments.Production,
        });
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<IHostLifetime, QuietLifetime>();
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(1));
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.AddServerHeader = false;
            k.Limits.MaxRequestBodySize = 4 * 1024;
            k.Limits.MaxConcurrentConnections = 100;
            k.Limits.KeepAliveTimeout = TimeSpan.FromSeconds(15);
            if (loopbackOnly) k.ListenLocalhost(port); else k.ListenAnyIP(port);
        });
        var app = builder.Build();
        app.Run(ServeDoorAsync);
        return app;
    }

    // ═══ الزيارات واليقظة ═════════════════════════════════════════════════════
    public DateTime? LastVisitAt
    {
        get
        {
            var ticks = Interlocked.Read(ref _lastVisitTicks);
            // Zero ticks means no visit yet, so the property returns null.
            return ticks != 0 ? new DateTime(ticks) : null;
        }
    }

    public string? LastVisitIp => Volatile.Read(ref _lastVisitIp);

    public bool KeepAwakeActive
    {
        get
        {
            var seen = Interlocked.Read(ref _lastSeenTicks);
            return KeepAwakeRule(_app is not null, StartedAt,
                seen != 0 ? new DateTime(seen) : null, DateTime.Now);
        }
    }

    /// <summary>
    /// Example: running, started at 9:00, nothing seen, is true at 9:08 and false at 9:12. If a
    /// phone is seen at 9:11, it stays true until 9:21. It is always false when the server is not
    /// running.
    /// </summary>
    internal static bool KeepAwakeRule(bool running, DateTime? startedAt, DateTime? lastSeen, DateTime now) =>
        running && ((lastSeen is { } seen && now - seen < KeepAwakeWindow)
                    || (startedAt is { } started && now - started < KeepAwakeWindow));

    /// <summary>
    /// Used for secure-app visits: refreshes the last-seen time and also the last visit time and
    /// address; loopback and null clients change nothing.
    /// </summary>
    internal void NoteVisit(IPAddress? ip, IPAddress? local = null)
    {
        var seen = NoteSeen(ip, local);
        if (seen is null) return;
        Interlocked.Exchange(ref _lastVisitTicks, DateTime.Now.Ticks);
        Volatile.Write(ref _lastVisitIp, seen);
    }

    internal void NoteDoorVisit(IPAddress? ip, IPAddress? local = null) => NoteSeen(ip, local);

    internal bool CountLoopbackForTest { get; set; }

    /// <summary>
    /// Returns the client address as text, or null when it is missing or loopback and the test flag
    /// is off. It refreshes the last-seen time and remembers the local address when it belongs to a
    /// phone LAN.
    /// </summary>
    private string? NoteSeen(IPAddress? ip, IPAddress? local)
    {
        if (ip is null || (IPAddress.IsLoopback(ip) && !CountLoopbackForTest)) return null;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        Interlocked.Exchange(ref _lastSeenTicks, DateTime.Now.Ticks);
        if (local is not null)
        {
            if (local.IsIPv4MappedToIPv6) local = local.MapToIPv4();
            if (LanAddresses.IsPhoneLan(local)) RememberPhoneSide(local.ToString());
        }
        return ip.ToString();
    }

    internal void NoteVisitForTest(string ip, string? local = null)
    {
        Interlocked.Exchange(ref _lastVisitTicks, DateTime.Now.Ticks);
        Interlocked.Exchange(ref _lastSeenTicks, DateTime.Now.Ticks);
        Volatile.Write(ref _lastVisitIp, ip);
        if (local is not null) RememberPhoneSide(local);
    }

    /// <summary>
    /// Skips unchanged values so repeated visits do not write the store again; store errors are
    /// swallowed so a visit is never failed by them.
    /// </summary>
    private void RememberPhoneSide(string local)
    {
        if (Volatile.Read(ref _phoneSideIp) == local) return;
        Volatile.Write(ref _phoneSideIp, local);
        try
        {
            if (Store is not null) Store.LastPhoneSideIp = local;
        }
        catch { }
    }

    /// <summary>
    /// After a restart, falls back to the address saved in the store; text that does not parse
    /// gives null.
    /// </summary>
    public IPAddress? PhoneSideIp
    {
        get
        {
            var text = Volatile.Read(ref _phoneSideIp);
            if (text is null)
            {
                try { text = StoreOrNew().LastPhoneSideIp; } catch { }
            }
            return text is not null && IPAddress.TryParse(text, out var ip) ? ip : null;
        }
    }

    /// <summary>
    /// True if any audit has a local key; an empty list gives false.
    /// </summary>
    internal static bool RunsHere(IEnumerable<int> audits, Func<int, string?> localKey) =>
        audits.Any(a => localKey(a) is not null);

    internal Task RefuseOutsideAsync(HttpContext ctx)
    {
        var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "؟";
        // Logs each distinct outside address once, and only while fewer than 32 have been logged;
        // refused requests are still answered with 403 after that.
        if (_outsideLogged.Count < 32 && _outsideLogged.TryAdd(ip, 0))
            PhoneStocktakeLog.Write("رُفض طلبٌ من خارج الشبكة الخاصّة: " + ip);
        ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
        ctx.Response.ContentType = "text/html; charset=utf-8";
        return ctx.Response.WriteAsync(
            "<!doctype html><html lang=\"ar\" dir=\"rtl\"><head><meta charset=\"utf-8\">" +
            "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
            "<title>الجرد — المنارة 365</title></head>" +
            "<body style=\"font-family:system-ui,Tahoma,sans-serif;font-size:18px;line-height:1.8;padding:24px;color:#1f2937\">" +
            "هذا الهاتف ليس على شبكة المحل. وصّله بواي فاي المحل، ثم افتح الرابط من جديد.</body></html>");
    }

    /// <summary>
    /// Does nothing on start or stop, so this host runs only through the explicit StartAsync and
    /// StopAsync calls above.
    /// </summary>
    private sealed class QuietLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
