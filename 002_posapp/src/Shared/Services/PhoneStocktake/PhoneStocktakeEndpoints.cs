/*
 * Serves the phone side of a stock count over HTTP. A middleware gate turns away callers outside
 * the local network and cross-origin posts. The routes then serve the static pages, resolve typed
 * codes and join links, pair phones, take barcode lookups and counts, and carry supervisor edits.
 * Nearly every handler runs inside Guarded, takes a lease from the host for the audit and product
 * services, and authenticates through AuthAsync, which hashes the device token and finds the
 * paired phone. Static dictionaries and counters hold the per-address and machine-wide limits on
 * code guesses and pairing attempts. Every request shares them until their ten-minute window
 * lapses or ResetPairAttempts clears them.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using pos_app.Models;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services.PhoneStocktake;

/// <summary>
/// Everything here is static, so the attempt counters are shared across the whole process rather
/// than kept per host instance.
/// </summary>
internal static class PhoneStocktakeEndpoints
{
    // عشر محاولات خاطئة بالرمز من هاتف واحد في العشر دقائق
    private const int CodeMissLimit = 10;

    /// <summary>
    /// Used by both /api/code and /api/pair, so a wrong code reads the same on either route.
    /// </summary>
    private const string BadCodeMessage = "الرمز غير صحيح — اسأل المدير عن رمز الجرد الظاهر على شاشة الكمبيوتر";

    private const string TooManyCodesMessage = "محاولاتٌ كثيرة بالرمز من هذا الهاتف — انتظر عشر دقائق ثم اكتب الرمز الظاهر على شاشة الكمبيوتر";

    /// <summary>
    /// Keyed by the address string from ClientIp. Since is the UTC time of the first miss and stays
    /// fixed: later misses raise the count without moving it, so this is a fixed window rather than
    /// a sliding one.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (int Misses, DateTime Since)> CodeMisses = new();
    private static readonly TimeSpan CodeMissWindow = TimeSpan.FromMinutes(10);

    // مئة محاولة خاطئة في العشر دقائق من الكمبيوتر كلّه — غطاء فوق القفل
    // الشخصيّ
    private const int CodeMissLimitAll = 100;

    private const string TooManyCodesAllMessage = "محاولاتٌ كثيرة بالرمز على هذا الكمبيوتر — امسح رمز QR من الشاشة، أو انتظر عشر دقائق";
    /// <summary>
    /// One lock covers both the machine-wide count and its window start, so a reset and an
    /// increment always see a matching pair.
    /// </summary>
    private static readonly object CodeMissGate = new();
    private static int _codeMissesAll;
    /// <summary>
    /// Starting at MinValue makes the first check see an elapsed window and start from zero.
    /// </summary>
    private static DateTime _codeMissesSince = DateTime.MinValue;

    /// <summary>
    /// Only reads the machine-wide cap; attempts are counted as misses later, in NoteCodeMiss. For
    /// example, if the first miss lands at 09:00 and the hundredth at 09:05, guesses are refused
    /// until just after 09:10.
    /// </summary>
    internal static bool AllowCodeAttemptAll()
    {
        lock (CodeMissGate)
        {
            // The count is zeroed here without moving _codeMissesSince, so later checks also pass.
            // The next NoteCodeMiss opens a new window at its own time.
            if (DateTime.UtcNow - _codeMissesSince > CodeMissWindow) _codeMissesAll = 0;
            return _codeMissesAll < CodeMissLimitAll;
        }
    }

    /// <summary>
    /// Checks one address against its miss count; a correct code never adds to it. An entry of 10
    /// misses that began at 09:00 is refused at 09:04. At 09:10:01 the entry is removed and the
    /// guess is allowed.
    /// </summary>
    internal static bool AllowCodeAttempt(string ip)
    {
        // An address with no recorded miss is always allowed.
        if (!CodeMisses.TryGetValue(ip, out var hit)) return true;
        if (DateTime.UtcNow - hit.Since > CodeMissWindow)
        {
            CodeMisses.TryRemove(ip, out _);
            return true;
        }

        return hit.Misses < CodeMissLimit;
    }

    /// <summary>
    /// Called only after a well-formed or malformed code failed to resolve to an audit. It raises
    /// the machine-wide count and this address's count together.
    /// </summary>
    internal static void NoteCodeMiss(string ip)
    {
        var now = DateTime.UtcNow;
        lock (CodeMissGate)
        {
            // The machine-wide window restarts at this miss once ten minutes have passed since the
            // last restart.
            if (now - _codeMissesSince > CodeMissWindow)
            {
                _codeMissesAll = 0;
                _codeMissesSince = now;
            }

            _codeMissesAll++;
        }

        // A first miss stores (1, now). A miss inside the window adds one and keeps the original
        // start. A miss after the window restarts at (1, now).
        CodeMisses.AddOrUpdate(ip, _ => (1, now),
            (_, old) => now - old.Since > CodeMissWindow ? (1, now) : (old.Misses + 1, old.Since));
        // Past 2000 addresses every per-address count is dropped at once. The machine-wide counter
        // is not touched and keeps limiting.
        if (CodeMisses.Count > 2000) CodeMisses.Clear(); // الحدّ الأعلى رقابة على الذاكرة
    }

    /// <summary>
    /// Either Code carries a typed count code, or AuditId and Key come from a scanned link. Force
    /// and Supervisor are passed on to the pairing service. A typed code combined with Supervisor
    /// is refused.
    /// </summary>
    private sealed record PairBody(
        int AuditId, string Key, string Code, string Name, string Model, bool Force, bool Supervisor);

    /// <summary>
    /// A missing body or barcode reaches the lookup service as an empty string.
    /// </summary>
    private sealed record LookupBody(string Barcode);

    /// <summary>
    /// Copied field by field into PhoneCountRequest. AuditId is used only to turn away counts
    /// queued under a different audit, and Add becomes AddToExisting.
    /// </summary>
    private sealed record CountBody(
        int ProductId, double Quantity, string Uuid, bool Replace, double? SeenQuantity,
        string SeenName, double? SeenStock, bool Add, int? AuditId, double? SeenBeforeOld);

    /// <summary>
    /// Web defaults give camelCase property names on output and case-insensitive names on input.
    /// The same options are used for reading bodies and writing replies, so the phone's field names
    /// match these records both ways.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Counts every call to /api/pair from an address, whether it succeeds or fails. CodeMisses, by
    /// contrast, counts only wrong codes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (int Count, DateTime Since)> PairAttempts = new();
    private static readonly TimeSpan PairWindow = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Compared with less-than-or-equal, so the fortieth attempt in a window still passes and the
    /// forty-first is refused.
    /// </summary>
    private const int PairLimitPerWindow = 40; // مصادقة واحدة إلى كل 15 ثانية لكل IP

    /// <summary>
    /// Holds the Environment.TickCount64 millisecond value of the last retry log line; zero means
    /// none has been written yet.
    /// </summary>
    private static long _retryLoggedAt; // خنق سجلّ العدّات المُعادة: رسالة في الدقيقة

    // محيطٌ يجيب على الرمز بمحاولةٍ واحدةٍ ويومئ به إلى الهاتف
    private static void MapCode(WebApplication app, PhoneStocktakeHost host) =>
        app.MapGet("/api/code/{code}", (HttpContext c, string code) =>
            Guarded(c, () => CodeInfoAsync(c, host, code)));

    /// <summary>
    /// Answers a typed code before the phone asks for a name. It checks the machine-wide cap, then
    /// the address cap, then the code's format. Only a code that resolves to no audit is recorded
    /// as a miss. The reply carries the audit id, name and open flag, plus the name origin for the
    /// local address the phone reached.
    /// </summary>
    private static async Task<IResult> CodeInfoAsync(HttpContext c, PhoneStocktakeHost host, string code)
    {
        var ip = ClientIp(c);
        if (!AllowCodeAttemptAll())
            return Fail(429, "tooMany", TooManyCodesAllMessage);
        if (!AllowCodeAttempt(ip))
            return Fail(429, "tooMany", TooManyCodesMessage);
        // A malformed code returns 400 here without recording a miss.
        var clean = PhoneStocktakeRules.CleanPairCode(code);
        if (clean is null)
            return Fail(400, "bad", "رمز الجرد أربعة أرقام — كما يظهر على شاشة الكمبيوتر");
        // The lease lives until the response is built and is released by the using declaration.
        using var lease = host.Lease();
        var match = await ResolveCodeAsync(host, lease.Service, clean);
        if (match is null)
        {
            NoteCodeMiss(ip);
            return Fail(404, "badCode", BadCodeMessage);
        }

        // nameOrigin depends on which local address the phone connected to, so phones on different
        // interfaces can receive different origins.
        return Results.Json(new
        {
            ok = true,
            audit = new { id = match.Value.Id, name = match.Value.Name, open = match.Value.Open },
            nameOrigin = host.NameOriginFor(c.Connection.LocalIpAddress)
        }, Json);
    }

    // جلسة مفتوحة إن وُجدت وإلا مغلقة
    private static async Task<(int Id, string Name, bool Open)?> ResolveCodeAsync(
        PhoneStocktakeHost host, IInventoryAuditService svc, string code)
    {
        // With no store the list is empty, so the code resolves to null and the caller records a
        // miss.
        var ids = host.Store?.AuditIdsForCode(code) ?? [];
        (int Id, string Name, bool Open)? closed = null;
        // An open audit returns at once; otherwise the first closed one in list order is kept. Ids
        // whose header is gone are skipped. With ids [7, 9], where 7 is closed and 9 open, the
        // result is (9, open). If both are closed, the result is (7, closed).
        foreach (var id in ids)
        {
            var head = await svc.GetAuditHeaderAsync(id);
            if (head is null) continue;
            if (head.Value.Open) return (id, head.Value.Name, true);
            closed ??= (id, head.Value.Name, false);
        }

        // Null only when no id had a header.
        return closed;
    }

    private static void MapCounted(WebApplication app, PhoneStocktakeHost host) =>
        app.MapGet("/api/counted", H(c => Guarded(c, () => CountedAsync(c, host))));

    // قائمة المعدودات للهاتف: صفوفه مقدّمةٌ منسّقةٌ — الهاتف لا يحسب
    // ولا ينسّق نصّاً، يعرض ما جهّزته الخدمة
    private static async Task<IResult> CountedAsync(HttpContext c, PhoneStocktakeHost host)
    {
        // The lease is taken before authentication because AuthAsync needs the audit service to
        // find the phone by token hash.
        using var lease = host.Lease();
        var (dev, denied) = await AuthAsync(c, lease.Service, host);
        if (denied is not null) return denied;

        // Any scope other than exactly "all", including a missing one, shows only this phone's
        // counts.
        var mine = !string.Equals(c.Request.Query["scope"]!, "all", StringComparison.Ordinal);
        // NumberStyles.None accepts digits only. A sign, spaces, a missing value or an overflow
        // leaves asked at 0, and ClampLimit decides what that becomes.
        int.TryParse(c.Request.Query["limit"]!, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var asked);
        var list = await lease.Service.GetPhoneCountedListAsync(
            dev.AuditId, dev.DeviceId, mine, c.Request.Query["q"]!,
            PhoneCountedListRules.ClampLimit(asked));
        // A null list means the service could not read it now, reported as 503 so the phone
        // retries.
        if (list is null)
            return Fail(503, "busy", "تعذّرت قراءة القائمة الآن — أعد المحاولة");
        // The service's list signature is joined with this phone's saved-count total in hex. A new
        // save by this phone therefore changes the signature even when the list signature does
        // not. For example, "ab12" with 26 saved counts gives "ab12-1a".
        var sig = list.Sig + "-" + dev.CountsSaved.ToString("x",
            System.Globalization.CultureInfo.InvariantCulture);
        // When the phone already holds this signature, only a short unchanged reply is sent and
        // the phone keeps its rows.
        if (c.Request.Query["sig"]! == sig)
            return Results.Json(new { ok = true, changed = false, sig }, Json);
        // One time snapshot is taken so that every "when" text in this reply is measured from the
        // same moment.
        var now = DateTime.Now;
        // A search reports how many rows it found, out of this phone's or all products. Without a
        // search, the summary is built from this phone's or all products and counts.
        var summary = list.Searched
            ? PhoneCountedListRules.FoundText(list.Total, mine ? list.MineProducts : list.AllProducts)
            : mine
                ? PhoneCountedListRules.Summary(list.MineProducts, list.MineCounts)
                : PhoneCountedListRules.Summary(list.AllProducts, list.AllCounts);
        // missing is filled only for the phone's own unsearched list, as saved counts minus the
        // counts shown; for example, 12 saved and 10 listed passes 2 to MissingText. totals always
        // describe this phone, whatever the scope. history is sent only for rows counted at least
        // twice.
        return Results.Json(new
        {
            ok = true,
            changed = true,
            sig,
            mode = mine ? "mine" : "all",
            open = dev.AuditOpen,
            summary,
            missing = mine && !list.Searched
                ? PhoneCountedListRules.MissingText(dev.CountsSaved - list.MineCounts) : string.Empty,
            totals = new { products = list.MineProducts, counts = list.MineCounts, saved = dev.CountsSaved },
            all = new { products = list.AllProducts, counts = list.AllCounts },
            total = list.Total,
            shown = list.Rows.Count,
            rows = list.Rows.Select(r => new
            {
                itemId = r.ItemId, productId = r.ProductId,
                name = r.Name, barcode = r.Barcode,
                quantity = r.Current.Quantity, qtyText = StocktakeProgressRules.Qty(r.Current.Quantity),
                who = r.Current.Who, source = r.Current.Source,
                at = PhoneCountedListRules.WhenText(r.Current.At, now),
                mine = r.MineNow, mineEver = r.MineEver,
                times = r.Times, timesText = PhoneCountedListRules.TimesText(r.Times),
                note = r.Note, recount = r.Recount, live = r.Live,
                history = r.Times < 2 ? null : r.History.Select(e => new
                {
                    order = e.Order, qtyText = StocktakeProgressRules.Qty(e.Quantity),
                    who = e.Who, mine = e.Mine, source = e.Source,
                    at = PhoneCountedListRules.WhenText(e.At, now),
                    current = e.Current, fate = PhoneCountedListRules.FateText(e, now)
                })
            })
        }, Json);
    }

    /// <summary>
    /// Registers the gate middleware and then every route. Any path not matched below falls through
    /// to a plain 404.
    /// </summary>
    public static void Map(WebApplication app, PhoneStocktakeHost host)
    {
        // Runs on every request, including static assets, before any route handler.
        app.Use(async (ctx, next) =>
        {
            // Callers outside private or local ranges are handed to the host's refusal and go no
            // further. Nothing about them is noted as a visit.
            if (!PhoneStocktakeRules.IsPrivateOrLocal(ctx.Connection.RemoteIpAddress))
            {
                await host.RefuseOutsideAsync(ctx);
                return;
            }

            // Both connection addresses and the Host header are recorded for every allowed
            // request, before routing.
            host.NoteVisit(ctx.Connection.RemoteIpAddress, ctx.Connection.LocalIpAddress);
            host.NoteVisitHost(ctx.Request.Host.Host);

            // These headers are set on every allowed response, error replies included.
            ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
            ctx.Response.Headers["X-Frame-Options"] = "DENY";
            ctx.Response.Headers["Referrer-Policy"] = "no-referrer";

            // Only POST requests are checked for origin; GET requests pass without this check.
            if (HttpMethods.IsPost(ctx.Request.Method) && !SameOrigin(ctx))
            {
                ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                await ctx.Response.WriteAsync("cross-origin");
                return;
            }

            await next();
        });

        // The root and both slug paths serve the same page. The slug is not read by the server.
        app.MapGet("/", (HttpContext c) => Asset(c, "index.html"));
        app.MapGet("/j/{slug}", (HttpContext c, string slug) => Asset(c, "index.html"));
        app.MapGet("/s/{slug}", (HttpContext c, string slug) => Asset(c, "index.html"));
        app.MapGet("/dash", (HttpContext c) => Asset(c, "dash.html"));
        // Any asset name may be asked for; names the asset table lacks get 404 from Asset.
        app.MapGet("/a/{name}", (HttpContext c, string name) => Asset(c, name));
        app.MapGet("/favicon.ico", (HttpContext c) => Asset(c, "icon.svg"));

        MapSupervisor(app, host);
        MapNet(app, host);
        MapCode(app, host);

        app.MapGet("/api/join/{slug}", (HttpContext c, string slug) =>
            Guarded(c, () => JoinInfoAsync(c, host, slug)));

        app.MapPost("/api/pair", H(c => Guarded(c, () => PairAsync(c, host))));
        // /api/me يسجّل حضور الهاتف، و/api/state يقرأ الحالة وحدها
        app.MapGet("/api/me", H(c => Guarded(c, () => MeAsync(c, host))));
        // Both paths reach MeAsync, which reads the request path to decide whether the phone's
        // presence is recorded.
        app.MapGet("/api/state", H(c => Guarded(c, () => MeAsync(c, host))));
        app.MapPost("/api/lookup", H(c => Guarded(c, () => LookupAsync(c, host))));
        app.MapPost("/api/count", H(c => Guarded(c, () => CountAsync(c, host))));
        // Task.FromResult lets the synchronous Leave fit Guarded. Only the cookie is deleted; no
        // service call is made, so the paired device record is unchanged.
        app.MapPost("/api/leave", H(c => Guarded(c, () => Task.FromResult(Leave(c)))));
        MapCounted(app, host);

        // Unknown API paths also land here, so they answer 404 with no JSON body.
        app.MapFallback(() => Results.NotFound());
    }

    /// <summary>
    /// A lambda of this shape could also bind to the RequestDelegate overload, which would discard
    /// the returned IResult. Passing it as a Delegate makes the framework execute the result.
    /// </summary>
    private static Delegate H(Func<HttpContext, Task<IResult>> handler) => handler;

    /// <summary>
    /// Assets marked for long caching may be kept for 604800 seconds, which is seven days. Others
    /// get no-cache, so the browser must revalidate with the ETag each time.
    /// </summary>
    private static IResult Asset(HttpContext c, string name)
    {
        var a = PhoneStocktakeAssets.Get(name);
        if (a is null) return Results.NotFound();
        c.Response.Headers["Cache-Control"] = a.LongCache ? "public, max-age=604800" : "no-cache";
        c.Response.Headers.ETag = a.ETag;
        // Contains accepts an If-None-Match header that lists several tags or a weak form of this
        // one. A match answers 304 with no body.
        if (c.Request.Headers.IfNoneMatch.ToString() is { } tag && tag.Contains(a.ETag, StringComparison.Ordinal))
            return Results.StatusCode(StatusCodes.Status304NotModified);
        return Results.Bytes(a.Bytes, a.ContentType);
    }

    // تحقّق المسار والرمز ليعرض الهاتف شاشة الاسم الصحيحة — المسار وحده لا
    // يثبت شيئاً، والرمز يُعرَض على شاشة الكمبيوتر
    private static async Task<IResult> JoinInfoAsync(HttpContext c, PhoneStocktakeHost host, string slug)
    {
        // The slug carries both the audit id and the key. A slug that cannot be parsed returns 400
        // and records nothing.
        if (!PhoneStocktakeRules.TryParseJoin(slug, out var auditId, out var key))
            return Fail(400, "bad", "رابطٌ غير مفهوم — امسح رمز الجرد من جديد");
        // Only exactly "s" selects the supervisor key; any other role, or none, checks the counter
        // key.
        var supervisor = string.Equals(c.Request.Query["role"]!, "s", StringComparison.Ordinal);
        var expected = supervisor
            ? host.Store?.PeekSupervisorKey(auditId)
            : host.Store?.PeekKey(auditId);
        // expected is null when there is no store; KeyMatches makes the decision in every case.
        if (!PhoneStocktakeRules.KeyMatches(expected, key))
            return Fail(403, "badKey", "رمز الجرد غير صحيح أو جُدِّد — امسح الرمز الظاهر على شاشة الكمبيوتر الآن");
        using var lease = host.Lease();
        // The audit header is read only after the key matched, so a wrong key never learns the
        // audit's name.
        var info = await lease.Service.GetAuditHeaderAsync(auditId);
        if (info is null) return Fail(404, "noAudit", "جلسة الجرد غير موجودة");
        return Results.Json(new
        {
            ok = true,
            supervisor,
            audit = new { id = auditId, name = info.Value.Name, open = info.Value.Open },
            nameOrigin = host.NameOriginFor(c.Connection.LocalIpAddress)
        }, Json);
    }

    /// <summary>
    /// Pairs a phone in four steps. Every attempt counts against the address limit. Then the audit
    /// is proven either by typed code or by link key. The service then creates or reclaims the
    /// device under a fresh token. Finally the token goes back as a cookie and in the body.
    /// </summary>
    private static async Task<IResult> PairAsync(HttpContext c, PhoneStocktakeHost host)
    {
        var ip = ClientIp(c);
        // The attempt is counted before the body is read, so malformed posts count too.
        if (!AllowPairAttempt(ip))
            return Fail(429, "tooMany", "محاولاتٌ كثيرة من هذا الهاتف — انتظر دقائق ثم أعد مسح الرمز");
        var body = await ReadAsync<PairBody>(c);
        if (body is null)
            return Fail(400, "bad", "طلبٌ غير مفهوم — اكتب رمز الجرد من جديد");
        using var lease = host.Lease();

        var auditId = body.AuditId;
        if (!string.IsNullOrWhiteSpace(body.Code))
        {
            // A typed code can only ever pair a counter; supervisor pairing needs the link key.
            if (body.Supervisor)
                return Fail(403, "badKey", "رمز الجرد يُدخلك عدّاداً — المدير يرفعك مشرفاً من شاشة الكمبيوتر");
            // محاولةٌ واحدةٌ على الكلّ — انظر MapCode
            if (!AllowCodeAttemptAll())
                return Fail(429, "tooMany", TooManyCodesAllMessage);
            if (!AllowCodeAttempt(ip))
                return Fail(429, "tooMany", TooManyCodesMessage);
            var clean = PhoneStocktakeRules.CleanPairCode(body.Code);
            // A malformed code is treated as a miss here and answered 403. /api/code, by contrast,
            // returns 400 for a malformed code without counting it.
            var match = clean is null ? null : await ResolveCodeAsync(host, lease.Service, clean);
            if (match is null)
            {
                NoteCodeMiss(ip);
                return Fail(403, "badCode", BadCodeMessage);
            }

            // The resolved audit replaces the body's AuditId, so a closed audit is joined when it
            // is the only one sharing the code.
            auditId = match.Value.Id;
        }
        else
        {
            // The key path needs a positive audit id to look a key up.
            if (auditId <= 0)
                return Fail(400, "bad", "طلبٌ غير مفهوم — اكتب رمز الجرد من جديد");
            var expected = body.Supervisor
                ? host.Store?.PeekSupervisorKey(auditId)
                : host.Store?.PeekKey(auditId);
            if (!PhoneStocktakeRules.KeyMatches(expected, body.Key))
                return Fail(403, "badKey", "رمز الجرد غير صحيح أو جُدِّد — امسح الرمز الظاهر على شاشة الكمبيوتر الآن");
        }

        // The name is checked only after the code or key, so a blank name never counts as a code
        // miss.
        var name = PhoneStocktakeRules.CleanName(body.Name);
        if (name.Length == 0)
            return Fail(400, "noName", "اكتب اسمك أوّلاً");
        var ua = c.Request.Headers.UserAgent.ToString();
        // The raw token leaves only in the cookie and the reply. The service is given its hash,
        // and AuthAsync hashes incoming tokens the same way before looking them up.
        var token = PhoneStocktakeRules.NewDeviceToken();
        // The callback lets the service ask the host whether another device was active within the
        // name window. Force is passed through. A refusal comes back as a null device with
        // conflict text and a reason code.
        var (device, conflict, reason) = await lease.Service.PairPhoneAsync(
            auditId, name, PhoneStocktakeRules.HashToken(token),
            PhoneStocktakeRules.DeviceLabel(ua, body.Model), ua, ip, body.Force,
            seenId => host.SeenWithin(seenId, InventoryAuditService.NameActiveWindow),
            body.Supervisor);
        if (device is null)
            return Fail(409, reason ?? "pairFailed", conflict!);

        host.NoteDeviceActivity(device.Id);
        // The desktop's phone count follows the pairing (and any same-name phone it replaced).
        InventoryAuditEvents.RaisePhonesChanged(auditId);
        // The device is read back by hash for its audit name and open flag. If that read returns
        // null, the reply falls back to an empty name and open set to true.
        var dev = await lease.Service.FindPhoneByTokenHashAsync(device.TokenHash);
        // The cookie is HttpOnly, sent only over HTTPS and only on same-site requests, and kept
        // for 60 days. IsEssential keeps consent policies from dropping it. The same token also
        // goes back in the body, and AuthAsync accepts it from the device header.
        c.Response.Cookies.Append("lanviro_stocktake", token, new CookieOptions
        {
            HttpOnly = true,
            Secure = true,
            SameSite = SameSiteMode.Strict,
            Path = "/",
            MaxAge = TimeSpan.FromDays(60),
            IsEssential = true
        });
        PhoneStocktakeLog.Write($"اقترن هاتف: {name} ({device.DeviceLabel}) من {ip} بالجلسة {auditId}{(device.IsSupervisor ? " — مشرف الجرد" : string.Empty)}");
        // returning is true when the device already has saved counts or was paired more than five
        // seconds before now. A fresh pairing reads false, while reclaiming a device paired 30
        // seconds ago reads true.
        return Results.Json(new
        {
            ok = true,
            name = device.Name,
            deviceId = device.Id,
            supervisor = device.IsSupervisor,
            start = device.IsSupervisor ? "/dash" : "/",
            audit = new { id = auditId, name = dev?.AuditName ?? string.Empty, open = dev?.AuditOpen ?? true },
            savedBefore = device.CountsSaved,
            returning = device.CountsSaved > 0 || device.PairedAt < DateTime.Now.AddSeconds(-5),
            serverNow = DateTime.Now,
            token
        }, Json);
    }

    /// <summary>
    /// Shared by /api/me and /api/state. Both return identical state; only the first records
    /// presence.
    /// </summary>
    private static async Task<IResult> MeAsync(HttpContext c, PhoneStocktakeHost host)
    {
        using var lease = host.Lease();
        var (dev, denied) = await AuthAsync(c, lease.Service, host);
        if (denied is not null) return denied;
        // StartsWithSegments matches /api/me and its subpaths, never /api/state.
        if (c.Request.Path.StartsWithSegments("/api/me"))
            await lease.Service.TouchPhoneAsync(dev.DeviceId);
        return Results.Json(new
        {
            ok = true,
            name = dev.Name,
            deviceId = dev.DeviceId,
            supervisor = dev.IsSupervisor,
            start = dev.IsSupervisor ? "/dash" : "/",
            audit = new { id = dev.AuditId, name = dev.AuditName, open = dev.AuditOpen },
            savedBefore = dev.CountsSaved,
            serverNow = DateTime.Now,
            // المحيط الذي ظهر منه الاسم
            nameOrigin = host.NameOriginFor(c.Connection.LocalIpAddress)
        }, Json);
    }

    private static IResult Leave(HttpContext c)
    {
        // The delete repeats the Path and Secure used when setting the cookie so the browser
        // removes the same cookie.
        c.Response.Cookies.Delete("lanviro_stocktake",
            new CookieOptions { Path = "/", Secure = true });
        return Results.Json(new { ok = true }, Json);
    }

    /// <summary>
    /// Needs a paired phone. A closed audit is answered with a normal 200 result marked closed, not
    /// an error status.
    /// </summary>
    private static async Task<IResult> LookupAsync(HttpContext c, PhoneStocktakeHost host)
    {
        using var lease = host.Lease();
        var (dev, denied) = await AuthAsync(c, lease.Service, host);
        if (denied is not null) return denied;
        if (!dev.AuditOpen)
            return Results.Json(new { found = false, closed = true,
                message = "جلسة الجرد مغلقة — اطلب من المدير فتحها" }, Json);
        var body = await ReadAsync<LookupBody>(c);
        // A missing body or barcode passes an empty string, and the service decides the outcome.
        var result = await lease.Service.LookupForPhoneAsync(dev.AuditId, dev.DeviceId, body?.Barcode ?? string.Empty);
        return Results.Json(result, Json);
    }

    /// <summary>
    /// Saves one count sent by a paired phone. The audit and device identity always come from
    /// authentication, never from the body.
    /// </summary>
    private static async Task<IResult> CountAsync(HttpContext c, PhoneStocktakeHost host)
    {
        using var lease = host.Lease();
        var (dev, denied) = await AuthAsync(c, lease.Service, host);
        if (denied is not null) return denied;
        var body = await ReadAsync<CountBody>(c);
        if (body is null) return Fail(400, "bad", "طلبٌ غير مفهوم");
        // عدّةٌ تحمل جلسةً غير جلسة الهاتف لا تُكتب في هذا الجرد — طلبٌ قديمٌ
        // في طابور الهاتف يقف هنا
        if (body.AuditId is > 0 && body.AuditId != dev.AuditId)
        {
            // The check applies only when the body names a positive audit. A missing or zero
            // AuditId is written to the phone's current audit. A mismatch is answered as a normal
            // result marked Permanent, not as an error status.
            PhoneStocktakeLog.Write($"رُفضت عدّةٌ من جردٍ آخر: {dev.Name} صنف {body.ProductId} = {body.Quantity} للجلسة {body.AuditId} والهاتف في {dev.AuditId}");
            return Results.Json(new PhoneCountResult { Permanent = true, Message = "من جردٍ سابق — لم تُحسب" }, Json);
        }
        // A null Uuid becomes an empty string, and surrounding spaces are trimmed before it
        // reaches the service.
        var result = await lease.Service.SaveCountFromPhoneAsync(new PhoneCountRequest
        {
            AuditId = dev.AuditId,
            DeviceId = dev.DeviceId,
            DeviceName = dev.Name,
            ProductId = body.ProductId,
            Quantity = body.Quantity,
            Uuid = (body.Uuid ?? string.Empty).Trim(),
            Replace = body.Replace,
            SeenQuantity = body.SeenQuantity,
            SeenName = body.SeenName,
            SeenStock = body.SeenStock,
            SeenBeforeOld = body.SeenBeforeOld,
            AddToExisting = body.Add
        });
        // The log line takes one of three forms: previous quantity plus added quantity when
        // adding, the replaced counter and quantity when replacing, or neither. It then marks a
        // duplicate save or gives the new stock.
        if (result.Success)
        {
            var saved = $"عدّة: {dev.Name} صنف {body.ProductId} = {result.StoredQuantity}";
            var mix = result.AddedQuantity is { } added
                ? $" ({result.ReplacedQuantity} + {added} — إضافة على عدّ {result.ReplacedName})"
                : result.Replaced ? $" مكان {result.ReplacedName} ({result.ReplacedQuantity})" : string.Empty;
            PhoneStocktakeLog.Write($"{saved}{mix}{(result.AlreadySaved ? " (مكرّرة)" : $" ⇐ المخزون {result.NewStock}")}");
        }
        else if (result.Retry)
        {
            // Retry lines are logged at most once per 60,000 milliseconds across all phones.
            // Retries at 0, 30 and 61 seconds log the first and the third.
            var now = Environment.TickCount64;
            if (now - Interlocked.Read(ref _retryLoggedAt) > 60_000)
            {
                Interlocked.Exchange(ref _retryLoggedAt, now);
                PhoneStocktakeLog.Write($"عدّةٌ لم تُحفظ وتبقى في الهاتف وتُعاد: {dev.Name} صنف {body.ProductId} — {result.Message}");
            }
        }
        // The service result is returned as it is, success or not, so the phone reads Success,
        // Retry or Permanent from the body.
        return Results.Json(result, Json);
    }

    /// <summary>
    /// Resolves the calling phone from its token. Exactly one of the two returned values is set.
    /// </summary>
    private static async Task<(PhoneDeviceInfo? Device, IResult? Denied)> AuthAsync(
        HttpContext c, IInventoryAuditService svc, PhoneStocktakeHost host)
    {
        // The cookie is tried first, and the device header only when the cookie is missing or
        // blank.
        var raw = c.Request.Cookies["lanviro_stocktake"];
        // الرأس البديل إن لم يصل الكوكي
        if (string.IsNullOrWhiteSpace(raw))
            raw = c.Request.Headers["X-LANVIRO-Device"].ToString();
        if (string.IsNullOrWhiteSpace(raw))
            return (null, Fail(401, "notPaired", "هذا الهاتف غير مقترن — امسح رمز الجرد من شاشة الكمبيوتر"));
        // Only the hash is looked up; the raw token is never compared directly.
        var dev = await svc.FindPhoneByTokenHashAsync(PhoneStocktakeRules.HashToken(raw));
        if (dev is null)
        {
            // An unknown token also deletes the cookie so the browser stops sending it. The reply
            // is the same 401 as for a missing token.
            c.Response.Cookies.Delete("lanviro_stocktake", new CookieOptions { Path = "/", Secure = true });
            return (null, Fail(401, "notPaired", "هذا الهاتف غير مقترن — امسح رمز الجرد من شاشة الكمبيوتر"));
        }

        // A revoked phone gets 403 carrying its audit id and open flag. Its activity is not
        // recorded.
        if (dev.IsRevoked)
            return (null, Results.Json(new
            {
                ok = false,
                code = "revoked",
                message = "فصل المدير هذا الهاتف من الجرد",
                audit = new { id = dev.AuditId, open = dev.AuditOpen }
            }, Json, statusCode: StatusCodes.Status403Forbidden));
        // Activity is recorded only for phones that pass authentication.
        host.NoteDeviceActivity(dev.DeviceId);
        return (dev, null);
    }

    /// <summary>
    /// Clears all limit state at once. A default window start equals MinValue, so the next check
    /// begins a fresh machine-wide window.
    /// </summary>
    internal static void ResetPairAttempts()
    {
        PairAttempts.Clear();
        CodeMisses.Clear();
        lock (CodeMissGate)
        {
            _codeMissesAll = 0;
            _codeMissesSince = default;
        }

        _retryLoggedAt = 0;
    }

    // اختبار الشبكة على الهاتف: الهاتف يجرّب الاسم ثم يبلّغ الخادم بالنتيجة
    private static void MapNet(WebApplication app, PhoneStocktakeHost host)
    {
        // The probe is neither wrapped in Guarded nor authenticated, and it does no service work.
        app.MapGet("/api/net/probe", H(c => Task.FromResult(Probe(c, host))));
        app.MapPost("/api/net/report", H(c => Guarded(c, () => NetReportAsync(c, host))));
    }

    private static IResult Probe(HttpContext c, PhoneStocktakeHost host)
    {
        // مفتوحة: المتصفّح يجرّب الاسم بسكربتٍ من منشأٍ آخر
        c.Response.Headers["Access-Control-Allow-Origin"] = "*";
        // no-store makes every probe reach the server rather than a cache.
        c.Response.Headers["Cache-Control"] = "no-store";
        // trusted reflects whether the Host header this request arrived with is one of the host's
        // public names.
        return Results.Json(new
        {
            ok = true,
            host = c.Request.Host.Host,
            trusted = host.IsPublicNameHost(c.Request.Host.Host)
        }, Json);
    }

    /// <summary>
    /// AuditId and Key are optional; without them the report must come from a paired phone.
    /// </summary>
    private sealed record NetReportBody(bool NameOk, string Via, int AuditId, string Key);

    // حكم العميل على الاسم — يُعتدّ به حصراً من الهاتف نفسه (برهان رمزٍ أو
    // جلسةٍ مقترنة)، لا من أيّ زائرٍ للمحيط
    private static async Task<IResult> NetReportAsync(HttpContext c, PhoneStocktakeHost host)
    {
        var body = await ReadAsync<NetReportBody>(c);
        if (body is null) return Fail(400, "bad", "طلبٌ غير مفهوم");
        // A report is trusted when its key matches either the counter key or the supervisor key of
        // the named audit. A null key is compared as an empty string.
        var trusted = body.AuditId > 0 && host.Store is not null
            && (PhoneStocktakeRules.KeyMatches(host.Store.PeekKey(body.AuditId), body.Key ?? string.Empty)
                || PhoneStocktakeRules.KeyMatches(host.Store.PeekSupervisorKey(body.AuditId), body.Key ?? string.Empty));
        // Without a matching key, a paired device token is required. AuthAsync's side effects
        // still apply, including deleting an unknown cookie.
        if (!trusted)
        {
            using var lease = host.Lease();
            trusted = (await AuthAsync(c, lease.Service, host)).Denied is null;
        }

        if (!trusted)
            return Fail(403, "untrusted", "امسح رمز الجرد من شاشة الكمبيوتر");
        // The result is stored against the local address the phone reached, and NameProven answers
        // for that same address.
        var ip = c.Connection.LocalIpAddress;
        host.NoteNameProbe(ip, body.NameOk, ClientIp(c));
        return Results.Json(new { ok = true, nameProven = host.NameProven(ip) }, Json);
    }

    // شاشة المشرف للهاتف: حالة الجرد، البنود المتبقية، تعديل الصنف،
    // وإضافة الباركود وإزالته
    private static void MapSupervisor(WebApplication app, PhoneStocktakeHost host)
    {
        // The int constraint makes non-numeric product ids miss these routes and reach the
        // fallback 404.
        app.MapGet("/api/sup/state", H(c => Guarded(c, () => SupStateAsync(c, host))));
        app.MapGet("/api/sup/remaining", H(c => Guarded(c, () => SupRemainingAsync(c, host))));
        app.MapGet("/api/sup/product/{id:int}", (HttpContext c, int id) =>
            Guarded(c, () => SupProductAsync(c, host, id)));
        app.MapPost("/api/sup/product/{id:int}", (HttpContext c, int id) =>
            Guarded(c, () => SupEditProductAsync(c, host, id)));
        app.MapPost("/api/sup/product/{id:int}/barcode/inspect", (HttpContext c, int id) =>
            Guarded(c, () => SupInspectBarcodeAsync(c, host, id)));
        app.MapPost("/api/sup/product/{id:int}/barcode/add", (HttpContext c, int id) =>
            Guarded(c, () => SupAddBarcodeAsync(c, host, id)));
        app.MapPost("/api/sup/product/{id:int}/barcode/remove", (HttpContext c, int id) =>
            Guarded(c, () => SupRemoveBarcodeAsync(c, host, id)));
    }

    /// <summary>
    /// Runs the normal phone authentication, then refuses any device not marked as supervisor with
    /// 403.
    /// </summary>
    private static async Task<(PhoneDeviceInfo? Dev, IResult? Denied)> SupervisorAsync(
        HttpContext c, PhoneServiceLease lease, PhoneStocktakeHost host)
    {
        var (dev, denied) = await AuthAsync(c, lease.Service, host);
        if (denied is not null) return (null, denied);
        if (!dev!.IsSupervisor)
            return (null, Fail(403, "notSupervisor",
                "هذه اللوحة لمشرف الجرد — اطلب من المدير أن يجعلك مشرفاً من نافذة الهواتف على الكمبيوتر"));
        return (dev, null);
    }

    /// <summary>
    /// This label is recorded as the actor on product edits made from the phone.
    /// </summary>
    private static string Actor(PhoneDeviceInfo dev) => $"{dev.Name} (مشرف الجرد)";

    /// <summary>
    /// Every poll also records the supervisor phone's presence, whether or not anything changed.
    /// </summary>
    private static async Task<IResult> SupStateAsync(HttpContext c, PhoneStocktakeHost host)
    {
        using var lease = host.Lease();
        var (dev, denied) = await SupervisorAsync(c, lease, host);
        if (denied is not null) return denied;
        await lease.Service.TouchPhoneAsync(dev!.DeviceId);
        var s = await lease.Service.GetSupervisorStateAsync(dev.AuditId);
        if (s is null) return Fail(404, "noAudit", "جلسة الجرد غير موجودة");
        // An empty signature never matches, so the first poll always receives the full state.
        var sig = c.Request.Query["sig"].ToString();
        if (sig.Length > 0 && sig == s.Sig)
            return Results.Json(new { ok = true, changed = false, sig = s.Sig, serverNow = DateTime.Now }, Json);
        // live means the phone was seen within the last three minutes. profitPct is sent only when
        // the buy price is above zero, rounded to one decimal; buy 2.000 and sell 2.500 give 25.0.
        // countTimeText appears only when the buy price at count time differs from the current
        // one.
        return Results.Json(new
        {
            ok = true,
            changed = true,
            sig = s.Sig,
            serverNow = DateTime.Now,
            me = new { name = dev.Name, supervisor = true },
            audit = new { id = s.AuditId, name = s.AuditName, open = s.Open },
            summary = new { counted = s.Counted, remaining = s.Remaining, total = s.Total },
            // حصيلة الفرق بالقيمة: زيادة ونقص ما رُفِع ونتيجته الصافية
            diffSummary = new
            {
                netValue = s.NetValue, deficitValue = s.DeficitValue, surplusValue = s.SurplusValue,
                deficitItems = s.DeficitItems, surplusItems = s.SurplusItems,
                matchedItems = s.MatchedItems, resultText = StocktakeProgressRules.ResultText(s.NetValue),
                resultKind = StocktakeProgressRules.ResultKind(s.NetValue),
                // قيمة مشتريات الجرد كلّها
                purchases = s.PurchaseTotal, purchasesText = s.PurchaseTotal.ToString("N3",
                    System.Globalization.CultureInfo.InvariantCulture)
            },
            counters = s.Counters.Select(x => new { name = x.Name, source = x.Source, count = x.Count }),
            phones = s.Phones.Select(p => new
            {
                id = p.Id, name = p.Name, label = p.Label, countsSaved = p.CountsSaved,
                lastSeen = p.LastSeen,
                live = p.LastSeen.HasValue && (DateTime.Now - p.LastSeen.Value).TotalMinutes < 3,
                revoked = p.Revoked, supervisor = p.Supervisor
            }),
            mergedUnrecounted = s.MergedUnrecounted,
            items = s.Items.Select(i => new
            {
                id = i.Id, productId = i.ProductId, name = i.Name, barcode = i.Barcode,
                system = i.System, counted = i.Counted, diff = i.Diff, value = i.Value, by = i.By,
                source = i.Source, at = i.At, history = i.History,
                merged = i.Merged, absorbedInto = i.AbsorbedInto, live = i.Live, stock = i.Stock,
                // أسعار الصنف والمقارنة
                buy = i.Buy, sell = i.Sell,
                buyText = i.Buy is { } b ? b.ToString("N3", System.Globalization.CultureInfo.InvariantCulture) : null,
                sellText = i.Sell is { } w ? w.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) : null,
                profitText = i.Buy is { } pb && i.Sell is { } ps ? StocktakeProductLine.ProfitText(pb, ps) : string.Empty,
                profitPct = i.Buy is { } mb and > 0 && i.Sell is { } mf
                    ? (double?)Math.Round((double)((mf - mb) / mb * 100), 1) : null,
                countTimeText = i.Buy is { } cb && StocktakeProductLine.PriceDiffers(cb, i.CountBuy)
                    ? StocktakeProductLine.CountTimeText(i.CountBuy!) : null
            })
        }, Json);
    }

    // البنود المتبقية لاختيارٍ من قائمة لا من باركود
    private static async Task<IResult> SupRemainingAsync(HttpContext c, PhoneStocktakeHost host)
    {
        using var lease = host.Lease();
        var (dev, denied) = await SupervisorAsync(c, lease, host);
        if (denied is not null) return denied;
        // The name is matched case-insensitively, while the barcode must match with exact case.
        var q = (c.Request.Query["q"]!.ToString() ?? string.Empty).Trim();
        var all = await lease.Service.GetRemainingProductsAsync(dev!.AuditId);
        IEnumerable<RemainingProduct> rows = all;
        if (q.Length > 0)
            rows = rows.Where(p => (p.Name ?? string.Empty).Contains(q, StringComparison.OrdinalIgnoreCase)
                || (p.Barcode ?? string.Empty).Contains(q, StringComparison.Ordinal));
        var shown = rows.Take(300).ToList(); // ثلاثمئةٍ تكفي لتصفيةٍ يكتبها الإنسان
        // total is the full remaining count while shown is at most 300, so the phone can tell the
        // list was cut.
        return Results.Json(new
        {
            ok = true, total = all.Count, shown = shown.Count,
            rows = shown.Select(p => new { productId = p.ProductId, name = p.Name, barcode = p.Barcode, quantity = p.Quantity })
        }, Json);
    }

    /// <summary>
    /// A product that is missing or inactive is reported as gone. main marks the variant whose
    /// barcode equals the product's own, ignoring case.
    /// </summary>
    private static async Task<IResult> SupProductAsync(HttpContext c, PhoneStocktakeHost host, int id)
    {
        using var lease = host.Lease();
        var (_, denied) = await SupervisorAsync(c, lease, host);
        if (denied is not null) return denied;
        var products = lease.Products;
        if (products is null) return Fail(500, "noProducts", "خدمة المنتجات غير متاحة");
        var p = await products.GetProductByIdAsync(id);
        if (p is null || !p.IsActive)
            return Fail(404, "gone", StocktakeRules.GoneFromInventoryText(p?.Name ?? "الصنف"));
        var variants = await products.GetProductVariantsAsync(id);
        return Results.Json(new
        {
            ok = true,
            product = new { id = p.Id, name = p.Name, barcode = p.Barcode,
                purchasePrice = p.PurchasePrice, salePrice = p.SalePrice,
                quantity = p.Quantity, isGrouped = p.IsGrouped },
            variants = variants.Select(v => new { id = v.Id, barcode = v.Barcode,
                variantName = v.VariantName, main = string.Equals(v.Barcode, p.Barcode, StringComparison.OrdinalIgnoreCase) })
        }, Json);
    }

    /// <summary>
    /// A null field means leave that value unchanged. Seen carries the values the phone last
    /// displayed, which the update compares against for conflicts.
    /// </summary>
    private sealed record ProductBody(string? Name, decimal? PurchasePrice, decimal? SalePrice, SeenBody? Seen);

    private sealed record SeenBody(string? Name, decimal? PurchasePrice, decimal? SalePrice);

    private static async Task<IResult> SupEditProductAsync(HttpContext c, PhoneStocktakeHost host, int id)
    {
        using var lease = host.Lease();
        var (dev, denied) = await SupervisorAsync(c, lease, host);
        if (denied is not null) return denied;
        // A closed audit blocks edits made through it.
        if (!dev!.AuditOpen) return Fail(409, "closed", "جلسة الجرد مغلقة — لا تعديل منها");
        var products = lease.Products;
        if (products is null) return Fail(500, "noProducts", "خدمة المنتجات غير متاحة");
        var body = await ReadAsync<ProductBody>(c);
        if (body is null) return Fail(400, "bad", "طلبٌ غير مفهوم");
        // Only supplied fields enter the mask. A blank name is ignored, so a name cannot be
        // cleared from here. A body holding only salePrice 3.5 writes SalePrice alone.
        var fields = ProductField.None;
        var values = new Product();
        var name = (body.Name ?? string.Empty).Trim();
        if (name.Length > 0) { fields |= ProductField.Name; values.Name = name; }
        if (body.PurchasePrice is { } buy) { fields |= ProductField.PurchasePrice; values.PurchasePrice = buy; }
        if (body.SalePrice is { } sell) { fields |= ProductField.SalePrice; values.SalePrice = sell; }
        if (fields == ProductField.None) return Fail(400, "nothing", "لا تغيير");
        Product? seen = null;
        // Missing parts of Seen become an empty name or a zero price.
        if (body.Seen is { } s)
            seen = new Product { Name = s.Name ?? string.Empty,
                PurchasePrice = s.PurchasePrice ?? 0, SalePrice = s.SalePrice ?? 0 };
        // The product is read before the update to reject inactive products and to compare prices
        // afterwards.
        var before = await products.GetProductByIdAsync(id);
        if (before is null || !before.IsActive)
            return Fail(404, "gone", StocktakeRules.GoneFromInventoryText(before?.Name ?? "الصنف"));
        var result = await products.UpdateProductFieldsAsync(new ProductEdit
        {
            ProductId = id, Fields = fields, Values = values, Seen = seen, Actor = Actor(dev)
        });
        // On a conflict, each field's seen, current and submitted value returns with 409 so the
        // phone can show them.
        if (result.HasConflicts)
            return Results.Json(new
            {
                ok = false, code = "conflict",
                message = "تغيّر الصنف من جهازٍ آخر منذ فتحته — أُعيدت القيم الحالية؛ راجعها ثم احفظ من جديد",
                conflicts = result.Conflicts.Select(x => new { field = x.Field.ToString(), label = x.Label,
                    seen = x.Seen, now = x.Now, mine = x.Mine })
            }, Json, statusCode: StatusCodes.Status409Conflict);
        if (!result.Success)
            return Fail(400, "rejected", result.Message);
        // إن تغيّر سعر الشراء أو البيع يُعاد تسعير صفّ الصنف في الجرد
        var after = result.After;
        // Repricing follows only a moved buy or sell price. A name-only edit leaves the count row
        // untouched.
        var buyMoved = after is not null && StocktakeProductLine.PriceDiffers(after.PurchasePrice, before.PurchasePrice);
        var sellMoved = after is not null && StocktakeProductLine.PriceDiffers(after.SalePrice, before.SalePrice);
        string? repriceNote = null;
        if (buyMoved || sellMoved)
        {
            var repriced = await lease.Service.RepriceCountAsync(dev.AuditId, id, buyMoved, sellMoved);
            // A repricing failure does not fail the edit; its text comes back as repriceNote
            // alongside ok.
            if (repriced.Error is not null)
                repriceNote = StocktakeProductLine.RepriceFailedText(after!.Name ?? name, repriced.Error);
        }
        PhoneStocktakeLog.Write($"المشرف {dev.Name} عدّل الصنف #{id}: {string.Join(",", ProductEditRule.Each(result.Written))}");
        return Results.Json(new { ok = true, message = result.Message, fields = result.Written.ToString(), repriceNote }, Json);
    }

    /// <summary>
    /// Confirm matters only on the merge path of an add.
    /// </summary>
    private sealed record BarcodeBody(string? Barcode, string? Name, bool Confirm);
    private sealed record VariantBody(int VariantId);

    // فحص الباركود المطلوب إضافته: ملكٌ فيه، صنفٌ آخر (ضمّ بإذنٍ ثانٍ)، أو مرفوض
    private static async Task<IResult> SupInspectBarcodeAsync(HttpContext c, PhoneStocktakeHost host, int id)
    {
        using var lease = host.Lease();
        var (_, denied) = await SupervisorAsync(c, lease, host);
        if (denied is not null) return denied;
        var products = lease.Products;
        if (products is null) return Fail(500, "noProducts", "خدمة المنتجات غير متاحة");
        var body = await ReadAsync<BarcodeBody>(c);
        var code = (body?.Barcode ?? string.Empty).Trim();
        // After trimming, the barcode must be 1 to 50 characters.
        if (code.Length == 0 || code.Length > 50) return Fail(400, "bad", "اكتب الباركود");
        // There is no open-audit check here, unlike add and remove.
        var info = await products.InspectBarcodeAsync(code, id);
        // القرار يُحسب هنا بالقاعدة نفسها التي تحكم الإضافة والضمّ
        var action = BarcodeActionRule.Decide(info);
        return Results.Json(new
        {
            ok = true, barcode = code, action = action.ToString(),
            owner = new { productName = info.ProductName, quantity = info.Quantity,
                salePrice = info.SalePrice, variantName = info.VariantName,
                sourceVariantCount = info.SourceVariantCount },
            // نصّ السؤال في مكانٍ واحدٍ لكلّ الواجهات
            question = BarcodeActionRule.Question(action, info)
        }, Json);
    }

    /// <summary>
    /// The barcode is inspected and the rule decided again at submit time, so the state at this
    /// moment decides the action, not an earlier inspection.
    /// </summary>
    private static async Task<IResult> SupAddBarcodeAsync(HttpContext c, PhoneStocktakeHost host, int id)
    {
        using var lease = host.Lease();
        var (dev, denied) = await SupervisorAsync(c, lease, host);
        if (denied is not null) return denied;
        if (!dev!.AuditOpen) return Fail(409, "closed", "جلسة الجرد مغلقة — لا تعديل منها");
        var products = lease.Products;
        if (products is null) return Fail(500, "noProducts", "خدمة المنتجات غير متاحة");
        var body = await ReadAsync<BarcodeBody>(c);
        var code = (body?.Barcode ?? string.Empty).Trim();
        if (code.Length == 0 || code.Length > 50) return Fail(400, "bad", "اكتب الباركود");
        var info = await products.InspectBarcodeAsync(code, id);
        var action = BarcodeActionRule.Decide(info);
        // Rejections and the already-present case answer 409. AddLocal adds directly. Every other
        // kind falls to the merge path in default.
        switch (action)
        {
            case BarcodeActionKind.RejectDead:
                return Fail(409, "dead", "هذا الباركود يخصّ صنفاً محذوفاً — لا يُستعمل");
            case BarcodeActionKind.RejectPackaging:
                return Fail(409, "packaging", "هذا باركود تعبئة (صندوق/شدّة) لصنفٍ آخر — لا يُضَمّ هنا");
            case BarcodeActionKind.AlreadyHere:
                return Fail(409, "here", "هذا الباركود من باركودات الصنف نفسه");
            case BarcodeActionKind.AddLocal:
                var (addOk, addMessage) = await products.AddVariantToGroupAsync(id, code,
                    string.IsNullOrWhiteSpace(body?.Name) ? null : body!.Name!.Trim());
                if (!addOk) return Fail(409, "rejected", addMessage);
                PhoneStocktakeLog.Write($"المشرف {dev.Name} أضاف الباركود {code} إلى الصنف #{id}");
                return Results.Json(new { ok = true, message = addMessage }, Json);
            // Without Confirm the reply is 409 with the question, and the phone re-posts with
            // Confirm set to carry out the merge.
            default:
                // الضمّ بإذنين: تأكيد أوّل ثم تنفيذ
                if (body?.Confirm != true)
                    return Fail(409, "confirm", BarcodeActionRule.Question(action, info));
                // The merge is marked as coming from a phone only for the adopt call. The finally
                // clears it even on an early return or an exception.
                InventoryAuditEvents.MergeOrigin.Value = "Phone";
                try
                {
                    var (adopted, message) = await products.AdoptBarcodeAsync(id, code,
                        string.IsNullOrWhiteSpace(body.Name) ? null : body.Name!.Trim());
                    if (!adopted) return Fail(409, "rejected", message);
                    PhoneStocktakeLog.Write($"المشرف {dev.Name} ضمّ الباركود {code} إلى الصنف #{id} ({action})");
                    return Results.Json(new { ok = true, message }, Json);
                }
                finally { InventoryAuditEvents.MergeOrigin.Value = null; }
        }
    }

    /// <summary>
    /// Removes one barcode variant from a product; the audit must be open and the caller a
    /// supervisor.
    /// </summary>
    private static async Task<IResult> SupRemoveBarcodeAsync(HttpContext c, PhoneStocktakeHost host, int id)
    {
        using var lease = host.Lease();
        var (dev, denied) = await SupervisorAsync(c, lease, host);
        if (denied is not null) return denied;
        if (!dev!.AuditOpen) return Fail(409, "closed", "جلسة الجرد مغلقة — لا تعديل منها");
        var products = lease.Products;
        if (products is null) return Fail(500, "noProducts", "خدمة المنتجات غير متاحة");
        var body = await ReadAsync<VariantBody>(c);
        if (body is null || body.VariantId <= 0) return Fail(400, "bad", "طلبٌ غير مفهوم");
        // لا يُزال إلا باركودٌ من باركودات هذا الصنف
        var variants = await products.GetProductVariantsAsync(id);
        // The variant must belong to this product, so an id from another product answers 404
        // before anything is deleted.
        if (!variants.Any(v => v.Id == body.VariantId))
            return Fail(404, "noVariant", "الباركود ليس من باركودات هذا الصنف");
        var (ok, message) = await products.DeleteVariantAsync(body.VariantId);
        if (!ok) return Fail(409, "rejected", message);
        PhoneStocktakeLog.Write($"المشرف {dev.Name} أزال باركوداً (#{body.VariantId}) من الصنف #{id}");
        return Results.Json(new { ok = true, message }, Json);
    }

    /// <summary>
    /// Any exception from a handler is logged with the method, the path and the full exception
    /// text. The phone sees only a generic 500.
    /// </summary>
    private static async Task<IResult> Guarded(HttpContext c, Func<Task<IResult>> run)
    {
        try
        {
            return await run();
        }
        catch (Exception ex)
        {
            PhoneStocktakeLog.Write($"خطأ في {c.Request.Method} {PhoneStocktakeRules.LogPath(c.Request.Path)}: {ex}");
            return Fail(500, "server", "خطأ في الخادم — أعد المحاولة");
        }
    }

    /// <summary>
    /// Every error reply has the same shape: ok false, a short code for the phone's logic, and a
    /// message for people.
    /// </summary>
    private static IResult Fail(int status, string code, string message) =>
        Results.Json(new { ok = false, code, message }, Json, statusCode: status);

    /// <summary>
    /// Any read failure, including invalid JSON, a non-JSON content type or an empty body, gives
    /// null. Callers answer 400, except lookup, which treats null as an empty barcode.
    /// </summary>
    private static async Task<T?> ReadAsync<T>(HttpContext c) where T : class
    {
        try
        {
            return await c.Request.ReadFromJsonAsync<T>(Json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// IPv4-mapped addresses are reduced to plain IPv4 so one phone keeps one limit entry. A
    /// missing address becomes an empty string, and all such callers then share one entry.
    /// </summary>
    private static string ClientIp(HttpContext c)
    {
        var ip = c.Connection.RemoteIpAddress;
        if (ip is null) return string.Empty;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        return ip.ToString();
    }

    // حدّ المصادقات من الشبكة: أربعون محاولةً في العشر دقائق من IP واحد
    private static bool AllowPairAttempt(string ip)
    {
        // Forty calls from 09:00 all pass and the forty-first is refused. After 09:10 the entry
        // restarts at 1.
        var now = DateTime.UtcNow;
        var (count, since) = PairAttempts.AddOrUpdate(ip,
            _ => (1, now),
            (_, old) => now - old.Since > PairWindow ? (1, now) : (old.Count + 1, old.Since));
        // Past 2000 addresses every pairing count is dropped at once.
        if (PairAttempts.Count > 2000) PairAttempts.Clear(); // الحدّ الأعلى رقابة على الذاكرة
        return count <= PairLimitPerWindow;
    }

    private static bool SameOrigin(HttpContext c)
    {
        var origin = c.Request.Headers.Origin.ToString();
        if (string.IsNullOrEmpty(origin)) return true; // البيكونات والطلبات البسيطة
        var expected = $"{c.Request.Scheme}://{c.Request.Host}";
        return string.Equals(origin, expected, StringComparison.OrdinalIgnoreCase);
    }
}
