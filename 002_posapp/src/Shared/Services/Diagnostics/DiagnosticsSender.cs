/*
 * Both routes turn every outcome into a (success, Arabic user text) pair instead of throwing. The
 * WhatsApp route hands the ZIP and a caption to WhatsAppService and maps its error string to
 * advice through Explain. The email route reads the ZIP into memory and posts it as a multipart
 * form (auth, meta, file) to AccountingSender.BaseUrl() plus EmailPath. ExplainEmail then maps the
 * response status to a label. The email route and the reachability probe share one lazily created
 * HttpClient with no built-in timeout, so each call limits itself through a linked cancellation
 * source.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using pos_app.Configuration;
using pos_app.Shared.Services.PhoneStocktake.PublicName;

namespace pos_app.Shared.Services.Diagnostics;

/// <summary>
/// Sends a diagnostics bundle to the support technician over one of two routes.
///
/// <para><b>Email</b> (<c>POST /api/support/diagnostics</c>): the bundle goes to the support
/// server together with this machine's cloud identity (licence or trial). A machine without an
/// identity cannot use this route.</para>
///
/// <para><b>WhatsApp</b>: the bundle goes out through this machine's own WhatsApp connection to
/// the support number, with a caption describing the machine and version.</para>
///
/// <para><see cref="CanReachSupportServerAsync"/> probes the support server for transport
/// reachability only. Each route makes a single attempt; on failure the ZIP stays on the
/// desktop.</para>
/// </summary>
public static class DiagnosticsSender
{
    /// <summary>Support WhatsApp number in international form, without the leading '+'.</summary>
    public const string SupportWhatsApp = "218911234567";

    /// <summary>Support WhatsApp number in local form.</summary>
    public const string SupportLocal = "0911234567";

    /// <summary>
    /// Built by compile-time concatenation, so it always carries the same local number as
    /// SupportLocal.
    /// </summary>
    public const string SupportContactLine = "تواصل مع الدعم الفني على واتساب " + SupportLocal;

    // ===================== Email channel =====================

    internal const string EmailPath = "/api/support/diagnostics";

    /// <summary>Reachability probe endpoint.</summary>
    internal const string ProbePath = "/api/support/ping";

    /// <summary>Largest bundle accepted by the email route (20 MB). Checked before reading the
    /// file.</summary>
    internal const long EmailMaxBytes = 20L * 1024 * 1024;

    /// <summary>Suffix of the failure route labels that leave the bundle on the desktop.</summary>
    internal const string OnDesktop = "الملف على سطح المكتب";

    /// <summary>
    /// The route labels used by ExplainEmail; EmailOfflineText is also returned when the request
    /// throws HttpRequestException.
    /// </summary>
    public const string EmailSentText = "أُرسل الملف إلى بريد الدعم";
    public const string EmailStoredText = "وصل الملف إلى خادم الدعم";
    public const string EmailOfflineText = "لا اتصال بالإنترنت — " + OnDesktop;

    /// <summary>Seam for tests: when set, each request uses its own client built on this
    /// handler instead of the shared instance.</summary>
    internal static Func<HttpMessageHandler> EmailHandlerForTest;
    /// <summary>
    /// Created on first use by EmailClient and never disposed; the email route and the probe both
    /// use it.
    /// </summary>
    private static HttpClient _emailHttp;

    /// <summary>The support number with a leading '+'.</summary>
    public static string SupportDisplay => "+" + SupportWhatsApp;

    /// <summary>The support number as shown to the customer, in dialler form (00 + the whole
    /// number, grouped).</summary>
    public static string SupportForCustomer => ForCustomer(SupportWhatsApp);

    /// <summary>Pure → testable: "00218 91 123 4567" for "218911234567". Any number that is not
    /// twelve digits long is returned as "00" followed by its digits, ungrouped.</summary>
    internal static string ForCustomer(string international)
    {
        // Keeps only digits, so "+218 91-123-4567" becomes "218911234567"; null is treated as
        // empty and yields "00".
        string digits = new string((international ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.Length != 12) return "00" + digits;
        // Fixed split 3/2/3/4: "218911234567" gives "218", "91", "123", "4567", so the result is
        // "00218 91 123 4567".
        return $"00{digits[..3]} {digits[3..5]} {digits[5..8]} {digits[8..]}";
    }

    /// <summary>Sends through this machine's own WhatsApp connection. Returns (true, user-facing
    /// success) or (false, why). Never throws.</summary>
    public static async Task<(bool ok, string message)> SendAsync(string zipPath,
        CancellationToken ct = default)
    {
        try
        {
            // Checked first so a bundle deleted since it was created gives a clear message instead
            // of an exception from the send call.
            if (string.IsNullOrWhiteSpace(zipPath) || !System.IO.File.Exists(zipPath))
                return (false, "لم يُعد ملف التشخيص موجوداً — أنشئه من جديد.");

            string caption = BuildCaption(zipPath);
            string fileName = System.IO.Path.GetFileName(zipPath);
            // Direct mode: send to the support number from this device's own connection.
            AppLog.Info("Diagnostics", $"إرسال حزمة التشخيص للدعم ({SupportDisplay}) — {fileName}");
            // Sends to SupportWhatsApp from this machine's own connection; the service reports
            // failure as an error string, not an exception.
            var (ok, error) = await WhatsAppService.Instance.SendDocumentDirectAsync(
                SupportWhatsApp, zipPath, caption, fileName).ConfigureAwait(false);

            if (ok)
            {
                AppLog.Info("Diagnostics", "وصلت حزمة التشخيص للدعم ✓");
                return (true, "أُرسل ملف التشخيص للدعم بنجاح (" + SupportDisplay + ").");
            }
            AppLog.Warn("Diagnostics", $"تعذّر إرسال حزمة التشخيص: {error}");
            // The raw error goes to the log, while the user sees the translated explanation.
            return (false, Explain(error));
        }
        catch (Exception ex)
        {
            // Exceptions are caught so the method keeps its no-throw contract; the message still
            // tells the user the file is on the desktop.
            AppLog.Warn("Diagnostics", "استثناء أثناء إرسال حزمة التشخيص", ex);
            return (false, "تعذّر الإرسال: " + ex.Message + "\nالملف محفوظ على سطح المكتب — أرسله للدعم يدوياً.");
        }
    }

    private static string BuildCaption(string zipPath)
    {
        // An empty or missing version shows as "?" in the caption.
        string version = AppVersion() is { Length: > 0 } v ? v : "?";

        // Each lookup is guarded separately, so one failing source leaves "?" in its own slot
        // without losing the rest of the caption.
        string edition = "?", mode = "?";
        try { edition = EditionInfo.Current.ToString(); } catch { }
        try { mode = DatabaseConfigManager.GetCurrentMode(); } catch { }

        long kb = 0;
        // Integer division rounds down: a 1,500-byte file reports 1 KB, and anything under 1,024
        // bytes reports 0.
        try { kb = new System.IO.FileInfo(zipPath).Length / 1024; } catch { }

        return "🩺 ملف تشخيص المنارة 365\n"
             + $"الجهاز: {Environment.MachineName}\n"
             + $"النسخة: {version} ({edition} / {mode})\n"
             + $"الوقت: {DateTime.Now:yyyy-MM-dd HH:mm}\n"
             + $"الحجم: {kb} KB";
    }

    internal static string AppVersion()
    {
        try
        {
            // Reads the file version of pos_app.exe in the application folder; returns "" if the
            // file is missing, has no version, or the read fails.
            var path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pos_app.exe");
            return System.IO.File.Exists(path)
                ? System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion ?? ""
                : "";
        }
        catch { return ""; }
    }

    private static string Explain(string error)
    {
        // Lower-cased so the substring checks match regardless of how the service capitalises its
        // errors.
        string e = (error ?? "").ToLowerInvariant();
        string what;
        // Checks run in order and the first match wins, so an error containing both "qr" and
        // "timeout" is reported as not linked. "HTTP 503" matches "http 50" further down.
        if (e.Contains("not_ready") || e.Contains("qr") || e.Contains("connecting") || e.Contains("not_connected"))
            what = "الواتساب غير مربوط بالنظام (أو لم يكتمل اتصاله بعد) — اربطه من تبويب «واتساب» بمسح رمز QR، ثم أعد المحاولة.";
        else if (e.Contains("timeout"))
            what = "خدمة الواتساب لم تستجب خلال المهلة — قد تكون متوقّفة أو الملف كبير.";
        else if (e.Contains("invalid_phone"))
            what = "رقم الدعم غير صالح — راجع الدعم.";
        else if (e.Contains("refused") || e.Contains("no such host") || e.Contains("http 50"))
            what = "خدمة الواتساب لا تعمل على هذا الجهاز — راجع تبويب «الخدمات».";
        else if (e.Contains("file_not_found"))
            what = "تعذّر على الخدمة قراءة الملف.";
        else
            what = "تعذّر الإرسال" + (string.IsNullOrEmpty(error) ? "." : $" ({error}).");

        // Every failure text ends with the reminder that the ZIP is still on the desktop.
        return what + "\nالملف محفوظ على سطح المكتب — يمكنك إرساله للدعم يدوياً عبر الواتساب.";
    }

    // ===================== Email channel (additive) =====================

    /// <summary>Handler-per-request for tests; the shared instance otherwise.</summary>
    private static HttpClient EmailClient(out bool own)
    {
        // When the test seam is set, each call gets a fresh client on the test handler. The caller
        // must dispose it, which `own` signals.
        own = EmailHandlerForTest != null;
        if (own)
            return new HttpClient(EmailHandlerForTest(), disposeHandler: true)
            { Timeout = Timeout.InfiniteTimeSpan };
        if (_emailHttp != null) return _emailHttp;
        var created = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        // The User-Agent is added only once, at creation, because the shared client's default
        // headers persist across requests.
        created.DefaultRequestHeaders.UserAgent.ParseAdd("Torromex-Support");
        var prior = Interlocked.CompareExchange(ref _emailHttp, created, null);
        if (prior == null) return created;
        created.Dispose();
        return prior;
    }

    /// <summary>Timeout for the whole upload, POST → response body.</summary>
    internal static TimeSpan EmailTimeout = TimeSpan.FromMinutes(3);

    /// <summary>Timeout for the reachability probe. Kept separate from
    /// <see cref="EmailTimeout"/> — the upload and the probe are not the same operation.</summary>
    internal static TimeSpan ProbeTimeout = TimeSpan.FromSeconds(8);

    /// <summary>Email route. Returns (ok, user-facing route label). Runs off the calling thread.
    /// Never throws.</summary>
    public static Task<(bool ok, string route)> SendEmailAsync(string zipPath,
        CancellationToken ct = default) => Task.Run(() => SendEmailCoreAsync(zipPath, ct));

    private static async Task<(bool ok, string route)> SendEmailCoreAsync(string zipPath, CancellationToken ct)
    {
        // Declared outside the try so the finally block can dispose a client this call owns.
        HttpClient http = null;
        bool own = false;
        try
        {
            if (string.IsNullOrWhiteSpace(zipPath) || !System.IO.File.Exists(zipPath))
                return (false, "لم يُعد ملف التشخيص موجوداً — أنشئه من جديد.");

            // No licence, no trial, no email.
            var id = CloudIdentity.Current();
            // Without a licence or trial identity there is nothing to put in the auth part, so the
            // route stops before reading the file.
            if (id is null || id.IsEmpty)
            {
                AppLog.Warn("Diagnostics", "بريد الدعم: لا هويّة لهذا الجهاز (لا ترخيص ولا تجربة)");
                return (false, "لا ترخيص ولا تجربة على هذا الجهاز — " + OnDesktop);
            }
            // The size check uses file metadata, so a 25 MB bundle is refused without being loaded
            // into memory.
            if (new System.IO.FileInfo(zipPath).Length > EmailMaxBytes)
                return (false, "الملف أكبر من المسموح — " + OnDesktop);

            // The whole ZIP is held in memory; EmailMaxBytes caps this at 20 MB.
            byte[] zip = await System.IO.File.ReadAllBytesAsync(zipPath, ct).ConfigureAwait(false);
            using var form = BuildEmailForm(id, BuildEmailMeta(), zip);
            http = EmailClient(out own);
            // The linked source fires either on the caller's token or after EmailTimeout. The
            // catch below tells the two apart through ct.IsCancellationRequested.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(EmailTimeout);
            AppLog.Info("Diagnostics", $"إرسال ملف التشخيص إلى بريد الدعم ({id.Kind}) — {zip.Length / 1024} KB");
            using var resp = await http.PostAsync(AccountingSender.BaseUrl() + EmailPath, form, cts.Token)
                                       .ConfigureAwait(false);
            // The body is read under the same timeout, because ExplainEmail needs it to detect the
            // "stored" flag on 502/503.
            string body = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            var (ok, route) = ExplainEmail((int)resp.StatusCode, body);
            if (ok) AppLog.Info("Diagnostics", $"بريد الدعم {(int)resp.StatusCode}: {route}");
            else AppLog.Warn("Diagnostics", $"بريد الدعم رفض الملف {(int)resp.StatusCode}: {Short(body)}");
            return (ok, route);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the timeout fired; a cancellation by the caller skips this handler
            // and ends in the generic catch below.
            AppLog.Warn("Diagnostics", $"بريد الدعم: انتهت المهلة ({EmailTimeout.TotalSeconds:F0} ثانية)");
            return (false, "انتهت مهلة الإرسال — " + OnDesktop);
        }
        catch (HttpRequestException ex)
        {
            // Transport failures such as DNS or a refused connection are reported as having no
            // internet.
            AppLog.Warn("Diagnostics", "بريد الدعم: لا اتصال — " + ex.Message);
            return (false, EmailOfflineText);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Diagnostics", "بريد الدعم: استثناء أثناء الإرسال", ex);
            return (false, "تعذّر الإرسال — " + OnDesktop);
        }
        finally { if (own) http?.Dispose(); }
    }

    /// <summary>Pure → testable. Maps the support server's status (and the "stored" flag in its
    /// body for 502/503) to (ok, user-facing route label).</summary>
    internal static (bool ok, string route) ExplainEmail(int status, string body)
    {
        bool stored = false;
        try
        {
            // A blank body parses as "{}". Invalid JSON or a non-boolean "stored" throws, the
            // exception is swallowed, and stored stays false.
            stored = System.Text.Json.Nodes.JsonNode.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body)
                     ?["stored"]?.GetValue<bool>() ?? false;
        }
        catch { }
        // Case order matters: 502/503 with stored=true must be tested before the general ">= 500"
        // case. For example, 503 with body {"stored":true} gives (true, EmailStoredText), while
        // 503 with body {} gives the server-not-responding failure.
        switch (status)
        {
            case 200:
                return (true, EmailSentText);
            case 502 or 503 when stored:
                return (true, EmailStoredText);
            case >= 500:
                return (false, "خادم الدعم لا يستجيب — " + OnDesktop);
            case 429:
                return (false, "أرسلت ملفاتٍ كثيرة اليوم — أعد غداً");
            case 413:
                return (false, "الملف أكبر من المسموح — " + OnDesktop);
            case 401 or 403 or 404:
                return (false, "تعذّر التعرّف على هذا الجهاز — " + OnDesktop);
            // Any other status, including 2xx codes other than 200 such as 201, counts as a
            // failure.
            default:
                return (false, "تعذّر الإرسال — " + OnDesktop);
        }
    }

    /// <summary>Transport reachability of the support server, decoupled from licence state:
    /// any response counts as reachable. Every failure yields false; never throws.</summary>
    public static async Task<bool> CanReachSupportServerAsync(CancellationToken ct = default)
    {
        HttpClient http = null;
        bool own = false;
        try
        {
            http = EmailClient(out own);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(ProbeTimeout);
            using var req = new HttpRequestMessage(HttpMethod.Get, AccountingSender.BaseUrl() + ProbePath);
            // ResponseHeadersRead completes as soon as headers arrive, and the status is never
            // examined. A 404 or 500 still returns true; only an exception or the ProbeTimeout
            // yields false.
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                                       .ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
        finally { if (own) http?.Dispose(); }
    }

    internal static MultipartFormDataContent BuildEmailForm(CloudIdentity id, JsonObject meta, byte[] zip)
    {
        var form = new MultipartFormDataContent();
        // The auth part carries the identity's own JSON from ToAuthBody; the server's part names
        // "auth", "meta" and "file" must match these strings.
        AddPart(form, new StringContent(id.ToAuthBody().ToJsonString(), Encoding.UTF8), "auth");
        AddPart(form, new StringContent(meta.ToJsonString(), Encoding.UTF8), "meta");
        var file = new ByteArrayContent(zip);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        // Only the file part gets a filename, and it is always "diagnostics.zip", whatever the
        // name of the ZIP on disk.
        AddPart(form, file, "file", "diagnostics.zip");
        return form;
    }

    private static void AddPart(MultipartFormDataContent form, HttpContent part, string name, string fileName = null)
    {
        // Name and filename are wrapped in quotes by hand; a null fileName leaves the filename
        // parameter out.
        part.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
        {
            Name = "\"" + name + "\"",
            FileName = fileName == null ? null : "\"" + fileName + "\"", // RFC 6266 quoted-string
        };
        form.Add(part);
    }

    /// <summary>Optional pre-fills describing the shop and machine, sent alongside the bundle.</summary>
    internal static JsonObject BuildEmailMeta()
    {
        string shopName = "", shopPhone = "", ed = "", mode = "";
        // Each group of fields is guarded separately, so a failing lookup leaves only its own
        // fields as "" and the metadata is still sent.
        try
        {
            (string name, string phone) = ShopIdentity.Contact();
            shopName = (name ?? "").Trim();
            shopPhone = ShopIdentity.NormalizeIraq(phone);
        }
        catch { }
        try { ed = EditionArabic(EditionInfo.Current); } catch { }
        try { mode = ModeArabic(DatabaseConfigManager.GetCurrentMode()); } catch { }
        return new JsonObject
        {
            ["shop_name"] = shopName,
            ["shop_phone"] = shopPhone,
            ["app_version"] = AppVersion(),
            ["edition"] = ed,
            ["mode"] = mode,
            ["machine"] = Environment.MachineName,
        };
    }

    /// <summary>
    /// Any edition other than Single or Network falls into the default label.
    /// </summary>
    internal static string EditionArabic(Edition e) => e switch
    {
        Edition.Single => "الجهاز الواحد",
        Edition.Network => "الشبكة",
        _ => "الكاملة",
    };

    /// <summary>
    /// Unknown mode strings pass through unchanged, and null becomes "".
    /// </summary>
    internal static string ModeArabic(string mode) => mode switch
    {
        "Server" => "سيرفر",
        "Cashier" => "كاشير",
        "SinglePc" => "جهاز واحد",
        _ => mode ?? "",
    };

    /// <summary>
    /// Limits a rejected response body to its first 200 characters for the log line.
    /// </summary>
    private static string Short(string s) =>
        string.IsNullOrEmpty(s) ? "" : (s.Length <= 200 ? s : s[..200]);
}
