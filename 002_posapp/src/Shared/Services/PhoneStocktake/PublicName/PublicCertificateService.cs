/*
 * Keeps a public TLS certificate for the name the cloud service assigns, and registers the
 * computer's local network address under that name, storing progress through
 * PublicCertificateStore so it survives restarts. ActivateAsync and the maintenance timer first
 * publish the address, then call EnsureAsync. EnsureAsync runs one caller at a time behind a
 * single-entry gate: it reads the cloud config, decides whether a certificate is needed, and runs
 * IssueAsync with up to three attempts on transient errors. IssueAsync performs ACME dns-01
 * through the cloud service's TXT record. Every outcome lands in the shared status properties, is
 * saved to disk and raises Changed; failures go through Fail, which schedules the next attempt.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace pos_app.Shared.Services.PhoneStocktake.PublicName;

/// <summary>منسّق الاسم العامّ: يحصل على شهادةٍ عامّة، يجدّدها، وينشر عنوان الكمبيوتر لدى الخادم السحابي.</summary>
public sealed class PublicCertificateService
{
    /// <summary>
    /// One process-wide instance, so the timer, the server and the UI all read and change the same
    /// state.
    /// </summary>
    public static PublicCertificateService Instance { get; } = new();

    public string? Name { get; private set; }
    public System.Security.Cryptography.X509Certificates.X509Certificate2? Leaf { get; private set; }
    public System.Security.Cryptography.X509Certificates.X509Certificate2Collection? Chain { get; private set; }
    public PublicCertificateInfo? CertInfo { get; private set; }
    public IPAddress? PublishedIp { get; private set; }
    public DateTime? PublishedAtUtc { get; private set; }
    /// <summary>
    /// Busy is true only while EnsureAsync holds the gate past its back-off check;
    /// MaintenanceTickAsync reads it so it does not reload from disk in the middle of an issuance.
    /// </summary>
    public bool Busy { get; private set; }
    public string? LastError { get; private set; }
    public string? PublishError { get; private set; }
    /// <summary>
    /// NextAttemptUtc, Failures and IssuerBackoff are the back-off inputs to
    /// PublicNameRules.MayAttempt. Failures grows only on failures that reached the issuer.
    /// </summary>
    public DateTime? NextAttemptUtc { get; private set; }
    public int Failures { get; private set; }
    public bool IssuerBackoff { get; private set; }
    public int Issued { get; private set; }

    /// <summary>
    /// Count of one. EnsureAsync takes it with a zero wait, so a second concurrent call returns
    /// false at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    // حالة التشغيل — قابلة للحقن للاختبار فقط. الإنتاج يتركها افتراضية:
    public string DataDir { get; private set; } = PhoneStocktakeStore.DefaultDataDir();
    public Func<IStocktakeCloud> CloudFactory { get; private set; } = DefaultCloud;
    public Func<HttpClient> AcmeHttpFactory { get; private set; } = DefaultAcmeHttp;
    public Func<DateTime> NowUtc { get; private set; } = () => DateTime.UtcNow;
    /// <summary>
    /// When null, IssueAsync skips waiting for the TXT record to become visible and triggers the
    /// challenge right away.
    /// </summary>
    public Func<string, string, CancellationToken, Task<bool>>? TxtProbe { get; private set; } = DohTxtProbe;
    /// <summary>
    /// Upper bound handed to the ACME client when it polls an authorization or an order.
    /// </summary>
    public TimeSpan AcmeWait { get; private set; } = TimeSpan.FromSeconds(90);
    /// <summary>
    /// Multiplied by the attempt number between retries. With the default of 5 s, the waits are 5 s
    /// and then 10 s.
    /// </summary>
    public TimeSpan TransientDelay { get; private set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// One HttpClient is created lazily and reused for every ACME call and every DNS probe. The
    /// 5-minute pooled connection lifetime lets long-lived connections pick up DNS changes, and
    /// each request times out after 40 s.
    /// </summary>
    private static HttpClient? _acmeHttp;
    private static HttpClient DefaultAcmeHttp()
    {
        if (_acmeHttp is not null) return _acmeHttp;
        var h = new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
        {
            Timeout = TimeSpan.FromSeconds(40),
        };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("Torromex-Stocktake/" + BuildInfo.Version());
        return _acmeHttp = h;
    }
    private static IStocktakeCloud DefaultCloud() => new StocktakeCloudClient(
        StocktakeCloudClient.DefaultBaseUrl(), DefaultAcmeHttp(),
        () => CloudIdentity.Current(), PhoneStocktakeLog.Write);

    /// <summary>للاختبارات والتهيئة فقط: يغيّر مصادر الخادم السحابي/الشبكة/الزمن/مصدّر الشهادة/مهلاتها.</summary>
    public void Configure(string? dataDir = null, Func<IStocktakeCloud>? cloud = null,
        Func<HttpClient>? acmeHttp = null, Func<DateTime>? nowUtc = null,
        bool? probeTxt = null, TimeSpan? acmeWait = null, TimeSpan? transientDelay = null)
    {
        lock (_gate)
        {
            // A new data directory drops the cached store and clears in-memory status, so nothing
            // loaded from the old directory carries over. Any other argument replaces only its own
            // setting.
            if (dataDir is not null && dataDir != DataDir)
            {
                DataDir = dataDir;
                _store = null;
                ResetState();
            }
            if (cloud is not null) CloudFactory = cloud;
            if (acmeHttp is not null) AcmeHttpFactory = acmeHttp;
            if (nowUtc is not null) NowUtc = nowUtc;
            // true restores the DNS-over-HTTPS probe; false removes it, which turns off the TXT
            // visibility wait.
            if (probeTxt is not null) TxtProbe = probeTxt.Value ? DohTxtProbe : null;
            if (acmeWait is not null) AcmeWait = acmeWait.Value;
            if (transientDelay is not null) TransientDelay = transientDelay.Value;
        }
    }

    /// <summary>للاختبارات: يرجّع حالة التشغيل إلى الافتراضيات (بدون إغلاق).</summary>
    internal void ResetToDefaults(string? dataDir = null)
    {
        lock (_gate)
        {
            // Besides the settings, this also clears AddressSource and _lastCheckUtc, so
            // maintenance throttling starts fresh. Issued is left unchanged.
            DataDir = dataDir ?? PhoneStocktakeStore.DefaultDataDir();
            _store = null;
            ResetState();
            CloudFactory = DefaultCloud;
            AcmeHttpFactory = DefaultAcmeHttp;
            NowUtc = () => DateTime.UtcNow;
            TxtProbe = DohTxtProbe;
            AcmeWait = TimeSpan.FromSeconds(90);
            TransientDelay = TimeSpan.FromSeconds(5);
            AddressSource = null;
            _lastCheckUtc = null;
        }
    }

    private PublicCertificateStore? _store;
    /// <summary>
    /// Created on first use from the current DataDir; setting _store to null makes the next access
    /// open the new directory.
    /// </summary>
    private PublicCertificateStore Store => _store ??= new PublicCertificateStore(DataDir);

    /// <summary>
    /// Clears status only. Factories, timeouts and the Issued counter keep their values.
    /// </summary>
    private void ResetState()
    {
        Name = null; Leaf = null; Chain = null; CertInfo = null;
        PublishedIp = null; PublishedAtUtc = null;
        LastError = null; PublishError = null; NextAttemptUtc = null;
        Failures = 0; IssuerBackoff = false;
    }

    /// <summary>
    /// Restores saved status, then the certificate. The certificate fields are set only when both
    /// the info record and the certificate pair load; otherwise all three are cleared. If the state
    /// has no name, the certificate's name fills it.
    /// </summary>
    public void Load()
    {
        try
        {
            var st = Store.LoadState();
            Name = st.Name;
            PublishedIp = IPAddress.TryParse(st.PublishedIp, out var ip) ? ip : null;
            PublishedAtUtc = st.PublishedAtUtc;
            NextAttemptUtc = st.NextAttemptUtc;
            Failures = st.Failures;
            IssuerBackoff = st.IssuerBackoff;
            LastError = st.LastError;
            var info = Store.LoadCertificateInfo();
            // The certificate files are read only when an info record exists.
            var pair = info is null ? null : Store.LoadCertificate();
            if (info is not null && pair is not null)
            {
                CertInfo = info;
                Leaf = pair.Value.Leaf;
                Chain = pair.Value.Chain;
                Name ??= info.Name;
            }
            else { CertInfo = null; Leaf = null; Chain = null; }
        }
        catch (Exception ex) { LastError = "تعذّر قراءة الشهادة المحفوظة: " + ex.Message; }
    }

    /// <summary>
    /// Stamps LastAttemptUtc with the current time on every save. Errors are swallowed, so a failed
    /// write never interrupts publishing or issuing.
    /// </summary>
    private void SaveState()
    {
        try
        {
            Store.SaveState(new PublicNameInfo
            {
                Name = Name,
                PublishedIp = PublishedIp?.ToString(),
                PublishedAtUtc = PublishedAtUtc,
                LastAttemptUtc = NowUtc(),
                NextAttemptUtc = NextAttemptUtc,
                Failures = Failures,
                IssuerBackoff = IssuerBackoff,
                LastError = LastError,
            });
        }
        catch { }
    }

    /// <summary>
    /// The name match is case-insensitive. When the cloud assigns a new Name, an older certificate
    /// stops counting as usable at once, even before it expires.
    /// </summary>
    public bool HasUsableCert =>
        Leaf is not null && CertInfo is not null
        && string.Equals(CertInfo.Name, Name, StringComparison.OrdinalIgnoreCase)
        && PublicNameRules.IsUsable(CertInfo.NotAfterUtc, NowUtc());

    public bool CanUseName(IPAddress? selectedIp) =>
        PublicNameRules.UseName(true, HasUsableCert, PublishedIp, selectedIp);

    /// <summary>
    /// LastError takes precedence over PublishError in the single error the snapshot exposes.
    /// </summary>
    public PublicNameState Snapshot() => new(
        Name, HasUsableCert, CertInfo?.NotAfterUtc, PublishedIp is not null, Busy, LastError ?? PublishError);

    public event EventHandler? Changed;
    /// <summary>
    /// Subscriber exceptions are swallowed so that notifying the UI can never abort a publish or an
    /// issuance.
    /// </summary>
    private void RaiseChanged() { try { Changed?.Invoke(this, EventArgs.Empty); } catch { } }

    // ---------- بدء الخادم وصيانته ----------

    /// <summary>يُستدعى قبل الخادم: ينشر العنوان (أسرع) ثم يجدّد الشهادة عند الحاجة.</summary>
    public async Task ActivateAsync(IPAddress? preferredIp, CancellationToken ct = default, bool urgent = false)
    {
        try
        {
            // Publishing comes first because it is quick, so phones can resolve the name while a
            // certificate may still be pending. Every exception is only logged, so server start
            // never fails here.
            if (preferredIp is not null)
                await PublishAddressAsync(preferredIp, ct).ConfigureAwait(false);
            await EnsureAsync("بدء الخادم", ct: ct, urgent: urgent).ConfigureAwait(false);
        }
        catch (Exception ex) { PhoneStocktakeLog.Write("الاسم العامّ: " + ex.Message); }
    }

    private Timer? _maintenance;
    private DateTime? _lastCheckUtc;

    /// <summary>فحصٌ بعد 3 دقائق ثم كل 10 دقائق، وعند عودة الإنترنت.</summary>
    public void StartMaintenance()
    {
        // The timer check makes repeated calls harmless, and it also ensures the online handler is
        // subscribed only once. The first tick comes after 3 minutes, then every 10.
        if (_maintenance is not null) return;
        _maintenance = new Timer(_ => _ = MaintenanceTickAsync("الصيانة الدورية"), null,
            TimeSpan.FromMinutes(3), TimeSpan.FromMinutes(10));
        try
        {
            // بعد انقطاعٍ يُجدَّد العنوان والشهادة عند عودة النت لا بعد 10 دقائق.
            InternetMonitor.Instance.StatusChanged += (_, online) =>
            {
                // Runs off the event thread and passes urgent as true; the periodic tick passes
                // false.
                if (online) _ = Task.Run(() => MaintenanceTickAsync("عودة الإنترنت", urgent: true));
            };
        }
        catch (Exception ex) { PhoneStocktakeLog.Write("صيانة الاسم العامّ: " + ex.Message); }
    }

    internal async Task MaintenanceTickAsync(string reason, bool urgent = false)
    {
        try
        {
            // Refreshes from disk only when idle with no certificate in memory, so state saved
            // earlier is seen before any decision.
            if (!Busy && Leaf is null) Load();
            // منشآتٌ سبق أن نُشر منها عنوانٌ أو حُمِّلت لها شهادة.
            bool everUsed = CertInfo is not null || File.Exists(Store.StatePath);
            if (everUsed)
            {
                var ip = AddressSource?.Invoke();
                if (ip is not null) await PublishAddressAsync(ip).ConfigureAwait(false);
            }
            var now = NowUtc();
            // _lastCheckUtc is set before EnsureAsync runs, so a check that fails still counts
            // toward MaintenanceDue's spacing.
            if (!PublicNameRules.MaintenanceDue(everUsed, HasUsableCert, _lastCheckUtc, now)) return;
            _lastCheckUtc = now;
            await EnsureAsync(reason, urgent: urgent).ConfigureAwait(false);
        }
        catch (Exception ex) { PhoneStocktakeLog.Write("صيانة الاسم العامّ: " + ex.Message); }
    }

    /// <summary>مصدر عنوان الكمبيوتر الحالي للصيانة (يُضبط من الخادم).</summary>
    public Func<IPAddress?>? AddressSource { get; set; }

    // ---------- النشر ----------

    public async Task<CloudResult> PublishAddressAsync(IPAddress ip, CancellationToken ct = default)
    {
        // An address that PublicNameRules.IsPublishableAddress rejects is refused. PublishError
        // and Changed are updated only when the text actually changes, so repeated ticks do not
        // flood the UI.
        if (!PublicNameRules.IsPublishableAddress(ip))
        {
            if (PublishError != "عنوان الكمبيوتر ليس عنوان شبكةٍ داخلية")
            { PublishError = "عنوان الكمبيوتر ليس عنوان شبكةٍ داخلية"; RaiseChanged(); }
            return CloudResult.Fail("عنوان الكمبيوتر ليس عنوان شبكةٍ داخلية");
        }
        // إعادة النشر (مع كل صيانة) غير ضرورية إن كان العنوان هو هو والنشر حديثاً:
        if (PublishedIp is not null && PublishedIp.Equals(ip)
            && PublishedAtUtc is { } last && NowUtc() - last < TimeSpan.FromHours(12))
        {
            PublishError = null;
            return CloudResult.Success;
        }
        CloudResult res;
        // A new cloud client comes from the factory on each call, and a thrown exception becomes
        // an ordinary failed result.
        try { res = await CloudFactory().PublishAddressAsync(ip, ct).ConfigureAwait(false); }
        catch (Exception ex) { res = CloudResult.Fail(ex.Message); }
        if (res.Ok)
        {
            PublishedIp = ip;
            PublishedAtUtc = NowUtc();
            PublishError = null;
            PhoneStocktakeLog.Write($"الاسم العامّ: العنوان {ip} مسجَّل" + (res.Changed ? " (تغيّر)" : ""));
        }
        else
        {
            // Logs a failure only when its text differs from the previous one.
            if (PublishError != res.Error)
                PhoneStocktakeLog.Write($"الاسم العامّ: تعذّر تسجيل العنوان {ip}: {res.Error}");
            PublishError = res.Error;
        }
        // Reached after every real cloud call, success or failure, so the disk and the UI always
        // reflect the latest attempt.
        SaveState();
        RaiseChanged();
        return res;
    }

    // ---------- التجديد والإصدار ----------

    /// <param name="force">تجاهُل العدّادات بأمر المكتب.</param>
    public async Task<bool> EnsureAsync(string reason, bool force = false, CancellationToken ct = default, bool urgent = false)
    {
        // A zero timeout: if another call is running, this one returns false at once.
        if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false)) return false;
        try
        {
            var now = NowUtc();
            // Disk state is loaded only when nothing is held in memory, and before the back-off
            // check so a wait saved before a restart holds. force skips the back-off check.
            if (Leaf is null && CertInfo is null) Load();
            if (!force && !PublicNameRules.MayAttempt(NextAttemptUtc, IssuerBackoff, urgent, now)) return false;
            Busy = true;
            RaiseChanged();

            var cloud = CloudFactory();
            var (config, err) = await cloud.GetConfigAsync(ct).ConfigureAwait(false);
            // Cloud config failures use Fail's default, not issuer back-off, so Failures is left
            // unchanged.
            if (config is null) { Fail("الخادم السحابي: " + err); return false; }
            if (!PublicNameRules.IsOurName(config.Name))
            {
                Fail("اسمٌ غير متوقَّع من الخادم: " + config.Name);
                return false;
            }
            // On a rename, the published address is cleared so PublishAddressAsync cannot skip on
            // the 12-hour rule, and the address is republished at once when AddressSource provides
            // one.
            bool renamed = Name is not null && !string.Equals(Name, config.Name, StringComparison.OrdinalIgnoreCase);
            if (renamed)
            {
                PublishedIp = null; PublishedAtUtc = null;  // الاسم تغيّر: يُعاد نشر العنوان
            }
            Name = config.Name;
            if (renamed && AddressSource?.Invoke() is { } ip)
                await PublishAddressAsync(ip, ct).ConfigureAwait(false);

            // The same test as HasUsableCert, but against the config's name and the time captured
            // when this call started.
            bool have = Leaf is not null && CertInfo is not null
                        && string.Equals(CertInfo.Name, config.Name, StringComparison.OrdinalIgnoreCase)
                        && PublicNameRules.IsUsable(CertInfo.NotAfterUtc, now);
            // A valid certificate without an RSA public key is still replaced.
            bool wrongKey = have && !IsRsa(Leaf!); // الخادم يخدم بمفتاح RSA فقط
            // Nothing to do: clears all back-off state so the next scheduled check is not delayed.
            if (have && !force && !wrongKey && !PublicNameRules.NeedsRenewal(CertInfo!.NotBeforeUtc,
                    CertInfo.NotAfterUtc, now, config.RenewBeforeDays))
            {
                LastError = null; Failures = 0; NextAttemptUtc = null; IssuerBackoff = false;
                SaveState();
                return true;
            }

            PhoneStocktakeLog.Write($"الاسم العامّ: {(wrongKey ? "ترقية مفتاح" : have ? "تجديد" : "إصدار")} شهادة {config.Name} ({reason}) عبر {config.Provider}");
            // Cleared before each run; IssueAsync sets it once the issuer may have received a
            // challenge or a finalize request.
            _challengeSent = false;
            try
            {
                // At most three attempts. Only transient errors on attempts 1 and 2 are retried,
                // when not cancelled; anything else falls to the outer catch below.
                for (int attempt = 1; ; attempt++)
                {
                    try { await IssueAsync(cloud, config, ct).ConfigureAwait(false); break; }
                    catch (Exception ex) when (attempt < 3 && !ct.IsCancellationRequested && AcmeClient.IsTransient(ex))
                    {
                        // عطلٌ في الطريق (انتهاء المهلة/انقطاع): لا حرج في الإعادة،
                        // والمفتاح نفسه باقٍ إن كان الحساب سبق حفظه.
                        if (ex is AcmeException ae && ae.IsAccountGone)
                            Store.DeleteAccount(); // الحساب لم يعد قائماً لدى المصدّر
                        PhoneStocktakeLog.Write($"الاسم العامّ: عطلٌ عابر ({attempt}) — {ex.Message}");
                        await Task.Delay(TransientDelay * attempt, ct).ConfigureAwait(false);
                    }
                }
                // Success clears back-off and raises the issue count before saving. The report to
                // the cloud is best effort.
                Failures = 0; NextAttemptUtc = null; IssuerBackoff = false; LastError = null;
                Issued++;
                PhoneStocktakeLog.Write($"الاسم العامّ: الشهادة جاهزة حتى {CertInfo!.NotAfterUtc:yyyy-MM-dd} من {CertInfo.Issuer}");
                SaveState();
                try { await cloud.ReportAsync(CertInfo.NotAfterUtc, CertInfo.Issuer, null, ct).ConfigureAwait(false); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                var ae = ex as AcmeException;
                // Rate limiting gets a fixed message; other issuer errors append their type, and
                // all other errors use the exception's message.
                string message = ae?.IsRateLimited == true
                    ? "المصدّر طلب الانتظار (حدّ الإصدار) ويُعاد وحده"
                    : ae is not null ? ae.Message + " (" + ae.Type + ")" : ex.Message;
                // Compared before Fail overwrites LastError, so the cloud hears about a given
                // error only once in a row.
                bool sameAsBefore = message == LastError; // يُبلَّغ المكتب مرّةً واحدة عن العطل نفسه
                // Counts as an issuer failure when a challenge or finalize may have reached the
                // issuer, or when the issuer answered with a 4xx. Only then does Fail grow
                // Failures and apply issuer back-off and Retry-After.
                bool issuerHard = _challengeSent || (ae is not null && ae.Status >= 400 && ae.Status < 500);
                Fail(message, issuerHard, ae?.RetryAfter);
                if (!sameAsBefore)
                    try { await cloud.ReportAsync(CertInfo?.NotAfterUtc, CertInfo?.Issuer, LastError, ct).ConfigureAwait(false); } catch { }
                return false;
            }
        }
        catch (Exception ex) { Fail(ex.Message); return false; }
        finally
        {
            Busy = false;
            _gate.Release();
            RaiseChanged();
        }
    }

    /// <summary>
    /// GetRSAPublicKey returns null for a non-RSA key; the key object is disposed after the check.
    /// </summary>
    private static bool IsRsa(System.Security.Cryptography.X509Certificates.X509Certificate2 leaf)
    {
        using var k = System.Security.Cryptography.X509Certificates.RSACertificateExtensions.GetRSAPublicKey(leaf);
        return k is not null;
    }

    /// <summary>يسجّل العطل ويحدّد موعد الإعادة — يُحتفظ بالشهادة قائمةً حتى انتهائها.</summary>
    private void Fail(string message, bool reachedIssuer = false, TimeSpan? retryAfter = null)
    {
        // The certificate fields are left untouched, so the current certificate stays in use.
        // IssuerBackoff is overwritten on every failure, so a local failure clears an earlier
        // issuer flag while Failures keeps its count.
        bool repeated = message == LastError;
        LastError = message;
        IssuerBackoff = reachedIssuer;
        if (reachedIssuer) Failures++;
        // Issuer failures wait according to PublicNameRules.IssuerWait, given the failure count
        // and any Retry-After; local failures wait the fixed LocalFailureRetry.
        var wait = reachedIssuer ? PublicNameRules.IssuerWait(Failures, retryAfter) : PublicNameRules.LocalFailureRetry;
        NextAttemptUtc = NowUtc() + wait;
        if (!repeated)
            PhoneStocktakeLog.Write($"الاسم العامّ: فشل ({Failures}) — {message}؛ الإعادة بعد {wait.TotalMinutes:0}د — الشهادة الذاتية تعمل كما كانت");
        SaveState();
    }

    // ---------- إصدار ACME (dns-01) ----------

    /// <summary>هل أُرسل تحدّي التحقّق (أو ما زال الإنهاء مجهولاً)؟</summary>
    private bool _challengeSent;

    private async Task IssueAsync(IStocktakeCloud cloud, StocktakeCloudConfig config, CancellationToken ct)
    {
        // Checked before contacting the issuer, so a certificate is never issued that cannot be
        // saved.
        if (!Store.CanWrite()) throw new InvalidOperationException("قرص الكمبيوتر لا يقبل الكتابة — أفرغ مساحةً عليه");
        var http = AcmeHttpFactory();
        var savedInfo = Store.LoadAccountInfo();
        // The saved account key and kid are reused only when they belong to the same ACME
        // directory URL; otherwise a new key is generated and a new account is created below.
        var key = savedInfo is not null && savedInfo.Directory == config.Directory ? Store.LoadAccountKey() : null;
        string? kid = key is null ? null : savedInfo!.Kid;
        key ??= AcmeJws.NewAccountKey();
        var acme = new AcmeClient(http, config.Directory, key, kid, PhoneStocktakeLog.Write);
        var dir = await acme.DirectoryAsync(ct).ConfigureAwait(false);
        if (kid is null)
        {
            JsonObject? eab = null;
            // External account binding is requested from the cloud for this key's public JWK when
            // either the config or the directory demands it.
            if (config.EabRequired || dir.ExternalAccountRequired)
            {
                eab = await cloud.GetEabAsync(AcmeJws.PublicJwk(key), dir.NewAccount, ct).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("المصدّر يطلب ربط حسابٍ خارجي ولم يعطه الخادم السحابي");
            }
            kid = await acme.EnsureAccountAsync(config.Contact, eab, ct).ConfigureAwait(false);
            // A failure to save is only logged, and issuance continues with the account held in
            // memory.
            try { Store.SaveAccount(key, new AcmeAccountInfo { Directory = config.Directory, Kid = kid, CreatedAtUtc = NowUtc() }); }
            catch (Exception ex) { PhoneStocktakeLog.Write("الاسم العامّ: حساب المصدّر لم يُحفظ على القرص: " + ex.Message); }
        }
        var order = await acme.NewOrderAsync(config.Name, ct).ConfigureAwait(false);
        // Only the first authorization is used, since the order is for the single config.Name.
        if (order.Authorizations.Count == 0) throw new InvalidOperationException("طلبٌ بلا تفويض");
        var authz = await acme.GetAuthorizationAsync(order.Authorizations[0], ct).ConfigureAwait(false);

        // Records whether a TXT record was set, so finally clears it only in that case.
        bool txtSet = false;
        try
        {
            // An authorization that is already valid skips the whole challenge step.
            if (authz.Status != "valid")
            {
                var ch = authz.Dns01 ?? throw new InvalidOperationException("المصدّر لا يعرض تحدّي dns-01");
                // The TXT value is derived from the challenge token and the account key.
                var txt = AcmeJws.Dns01TxtValue(AcmeJws.KeyAuthorization(ch.Token, key));
                var set = await cloud.SetTxtAsync(txt, ct).ConfigureAwait(false);
                if (!set.Ok) throw new InvalidOperationException("سجلّ الإثبات: " + set.Error);
                txtSet = true;
                if (TxtProbe is not null)
                    await WaitTxtVisibleAsync("_acme-challenge." + config.Name, txt, ct).ConfigureAwait(false);
                // Set before triggering, because a timed-out trigger leaves it unknown whether the
                // issuer received it.
                _challengeSent = true; // بعدها يصعب تحديد هل خرج التحدّي إلى المصدّر أم لا
                await acme.TriggerChallengeAsync(ch.Url, ct).ConfigureAwait(false);
                authz = await acme.WaitAuthorizationAsync(authz.Url, AcmeWait, ct).ConfigureAwait(false);
                if (authz.Status != "valid")
                    throw new InvalidOperationException("التحقّق من الاسم لم ينجح: " + (authz.Dns01?.Error ?? authz.Error ?? authz.Status));
                // Validation succeeded, so a failure before finalizing no longer counts as an
                // issuer failure.
                _challengeSent = false;
            }

            // A fresh 2048-bit RSA key for every issuance; it is never the account key.
            using var certKey = RSA.Create(2048);
            var csr = BuildCsr(config.Name, certKey);
            // إنهاء الطلب: إن انقطع الجواب نتفقّد الطلب نفسه بدل التخمين؛
            // ready يعني أن الإنهاء لم يصل فيُعاد، وإلا نتبع الطلب حتى تصدر الشهادة.
            order = await FinalizeOnceAsync(acme, order, csr, ct).ConfigureAwait(false);
            // From here on the issuer holds a finalized order, so every later failure counts as an
            // issuer failure.
            _challengeSent = true;
            // A stable copy for the lambda, since order is reassigned on the next line.
            var accepted = order;
            if (order.Status != "valid")
                order = await SameOrderAsync(() => acme.WaitOrderAsync(accepted.Url, AcmeWait, ct), ct).ConfigureAwait(false);
            if (order.Status != "valid" || string.IsNullOrEmpty(order.Certificate))
                throw new InvalidOperationException("المصدّر لم يُصدر الشهادة: " + (order.Error ?? order.Status));
            var issued = order.Certificate;
            // Transient download errors retry the same certificate URL rather than starting a new
            // order.
            var pem = await SameOrderAsync(() => acme.DownloadCertificateAsync(issued, ct), ct).ConfigureAwait(false);
            var parsed = PublicCertificateStore.ParsePemChain(pem);
            if (parsed.Count == 0) throw new InvalidOperationException("سلسلة الشهادة فارغة");
            using var first = parsed[0];
            // The leaf must match the name, with wildcard and common-name matching allowed.
            if (!first.MatchesHostname(config.Name, true, true))
                throw new InvalidOperationException("الشهادة ليست للاسم المطلوب");
            using (var pub = System.Security.Cryptography.X509Certificates.RSACertificateExtensions.GetRSAPublicKey(first)
                ?? throw new InvalidOperationException("الشهادة بلا مفتاح RSA"))
            {
                // Compares the issued leaf's public key bytes with the key generated above, so a
                // certificate for some other key is rejected.
                if (!pub.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(certKey.ExportSubjectPublicKeyInfo()))
                    throw new InvalidOperationException("مفتاح الشهادة لا يطابق المفتاح المولَّد هنا");
            }
            // The extra chain certificates were parsed only for checking; the store works from the
            // PEM text.
            foreach (var extra in parsed.Skip(1)) extra.Dispose();

            // The in-memory fields change only after the save succeeds.
            var saved = Store.SaveCertificate(pem, certKey, config.Name, config.Directory);
            Leaf = saved.Leaf; Chain = saved.Chain; CertInfo = saved.Info; Name = config.Name;
        }
        finally
        {
            // Runs on success and failure alike; a failure to clear the record is ignored.
            if (txtSet)
                try { await cloud.ClearTxtAsync(ct).ConfigureAwait(false); } catch { }
        }
    }

    /// <summary>
    /// إنهاء الطلب. إن وقع عطلٌ عابر بعد الإرسال نتفقّد الطلب نفسه قبل الإعادة: إعادة إنهاء طلبٍ
    /// قُبل إنهاؤه قد تُسقطه. خطأ المصدّر الصريح يصل كما هو.
    /// </summary>
    private async Task<AcmeOrder> FinalizeOnceAsync(AcmeClient acme, AcmeOrder order, byte[] csr, CancellationToken ct)
    {
        // After a transient error the order is fetched again. "ready" means the finalize never
        // arrived, so the original error is rethrown and EnsureAsync's loop starts over; any other
        // status is returned for the caller to follow.
        try { return await acme.FinalizeAsync(order, csr, ct).ConfigureAwait(false); }
        catch (Exception ex) when (AcmeClient.IsTransient(ex) && !ct.IsCancellationRequested)
        {
            _challengeSent = true; // ربما وصل الإنهاء إلى المصدّر
            PhoneStocktakeLog.Write("الاسم العامّ: عطلٌ عابر في إنهاء الطلب — " + ex.Message);
            var check = await SameOrderAsync(() => acme.GetOrderAsync(order.Url, ct), ct).ConfigureAwait(false);
            if (check.Status == "ready") { _challengeSent = false; throw; } // الإنهاء لم يصل
            return check;
        }
    }

    /// <summary>
    /// يعيد خطوةً على الطلب نفسه عند العطل العابر، حتى ثلاث محاولات.
    /// </summary>
    private async Task<T> SameOrderAsync<T>(Func<Task<T>> step, CancellationToken ct)
    {
        // Up to three attempts with growing delays. The third transient failure becomes an
        // InvalidOperationException that keeps the cause, and non-transient errors pass through
        // unchanged.
        for (int attempt = 1; ; attempt++)
        {
            try { return await step().ConfigureAwait(false); }
            catch (Exception ex) when (AcmeClient.IsTransient(ex) && !ct.IsCancellationRequested)
            {
                if (attempt >= 3) throw new InvalidOperationException("صدرت الشهادة وتعذّر استلامها: " + ex.Message, ex);
                PhoneStocktakeLog.Write($"الاسم العامّ: عطلٌ عابر في استلام الشهادة ({attempt}) — {ex.Message}");
                await Task.Delay(TransientDelay * attempt, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Builds a request with the name as CN and as the only DNS SAN, signed with SHA-256 and PKCS#1
    /// v1.5 padding, returned in DER form.
    /// </summary>
    public static byte[] BuildCsr(string name, RSA certKey)
    {
        var req = new System.Security.Cryptography.X509Certificates.CertificateRequest(
            "CN=" + name, certKey,
            System.Security.Cryptography.HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new System.Security.Cryptography.X509Certificates.SubjectAlternativeNameBuilder();
        san.AddDnsName(name);
        req.CertificateExtensions.Add(san.Build(critical: false));
        return req.CreateSigningRequest();
    }

    /// <summary>
    /// ينتظر ظهور قيمة التحدّي في سجلّ الاسم قبل أن يطلب المصدّر التحقّق، ويُكمل بعد 45ث على أي حال.
    /// يستعمل مسبار DNS-over-HTTPS عامّاً.
    /// </summary>
    private async Task WaitTxtVisibleAsync(string fqdn, string value, CancellationToken ct)
    {
        // Waits 3 s first, then polls every 2 s for up to 45 s, timed by NowUtc. A probe exception
        // ends the wait at once, and the challenge is triggered either way.
        await Task.Delay(3000, ct).ConfigureAwait(false);
        DateTime deadline = NowUtc() + TimeSpan.FromSeconds(45);
        while (true)
        {
            bool found;
            try { found = await TxtProbe!(fqdn, value, ct).ConfigureAwait(false); }
            catch { break; } // لا وصول خارجي: لا انتظار أكثر من هذا
            if (found) return;
            if (NowUtc() > deadline) { PhoneStocktakeLog.Write("الاسم العامّ: TXT لم يظهر خلال 45ث — يُطلب التحقّق على أي حال"); return; }
            await Task.Delay(2000, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Queries a public DNS-over-HTTPS resolver in JSON form. Each answer's data has its quotes
    /// removed and is trimmed, then compared exactly with the value; a response with no Answer
    /// array gives false.
    /// </summary>
    private static async Task<bool> DohTxtProbe(string fqdn, string value, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "https://cloudflare-dns.com/dns-query?name="
            + Uri.EscapeDataString(fqdn) + "&type=TXT");
        req.Headers.Accept.ParseAdd("application/dns-json");
        using var res = await DefaultAcmeHttp().SendAsync(req, ct).ConfigureAwait(false);
        if (System.Text.Json.Nodes.JsonNode.Parse(await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false)) is not System.Text.Json.Nodes.JsonObject doh
            || doh["Answer"] is not System.Text.Json.Nodes.JsonArray ans) return false;
        foreach (var a in ans)
            if ((a?["data"]?.GetValue<string>() ?? "").Replace("\"", "").Trim() == value) return true;
        return false;
    }
}
