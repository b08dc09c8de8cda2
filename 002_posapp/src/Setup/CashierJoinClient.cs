using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace pos_app.Setup;

/// <summary>
/// Cashier-side client for the connect-by-IP handshake. The server serves an
/// unauthenticated GET /admin/api-key-handshake to LAN clients; we call it
/// once when the user types the server IP in the connect screen so we can
/// persist the API key BEFORE the server has any notion of this terminal.
///
/// Best-effort: every failure returns a reason word instead of throwing.
/// </summary>
internal static class CashierJoinClient
{
    private const int ServicePort = 3367;

    // Production port; tests override it to aim one connection at a fake.
    internal static int? ServicePortForTest;

    // Fresh client per call — never a shared one, because HttpClient reuses
    // connections and Windows keeps a dead ephemeral port in TIME_WAIT for
    // ~2 minutes.
    private static string Url(string serverIP, string path) =>
        $"http://{serverIP}:{ServicePortForTest ?? ServicePort}{path}";

    private static HttpClient NewClient() => new() { Timeout = TimeSpan.FromSeconds(5) };

    private static bool Refused(HttpRequestException ex) =>
        ex.InnerException is SocketException s && s.SocketErrorCode == SocketError.ConnectionRefused;

    /// <summary>PIN failures from /admin/join-handshake — the popup narrates
    /// these instead of falling through to the generic message.</summary>
    internal static bool IsPinError(string? reason) =>
        reason is "wrong_pin" or "pin_expired" or "no_active_pin" or "pin_invalidated_too_many_attempts";

    // Returns (ApiKey or null, reason word or null).
    internal static (string? ApiKey, string? Reason) FetchApiKey(string serverIP)
    {
        try
        {
            using var client = NewClient();
            var res = client.GetAsync(Url(serverIP, "/admin/api-key-handshake")).GetAwaiter().GetResult();
            var text = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (res.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(text);
                return doc.RootElement.TryGetProperty("apiKey", out var v)
                    ? (v.GetString(), null)
                    : (null, "respose_no_key");
            }
            var status = (int)res.StatusCode;
            if (status == 404)
            {
                return text.Contains("handshake_disabled_in_mode")
                    ? (null, "server_mode_wrong")     // server box still finishing its setup
                    : (null, "server_old_version"); // pre-handshake server binary — update it
            }
            if (status == 403)
            {
                // A PIN-gated server on a client that sent no PIN.
                return (null, text.Contains("pin_required") ? "pin_required" : "not_lan");
            }
            return (null, $"http_{status}");
        }
        catch (HttpRequestException ex) when (Refused(ex))
        {
            return (null, "service_not_running");
        }
        catch (TaskCanceledException)
        {
            return (null, "timeout");
        }
        catch (Exception) // "unreachable" drives the popup text
        {
            return (null, "unreachable");
        }
    }

    // One call joins the device and carries the key and the parent slug.
    // DB password / instance ride back on the same call when the server sends
    // them; otherwise those fields stay null.
    internal sealed record JoinResult(
        string? ApiKey, string? ParentSlug, string? SqlPassword, string? SqlInstance, string? Reason)
    {
        internal bool Joined => !string.IsNullOrEmpty(ApiKey);
    }

    internal static JoinResult Join(string serverIP, string pin)
    {
        JoinResult Failed(string reason) => new(null, null, null, null, reason);
        try
        {
            using var client = NewClient();
            using var content = new StringContent(
                JsonSerializer.Serialize(new { pin }), Encoding.UTF8, "application/json");
            var res = client.PostAsync(Url(serverIP, "/admin/join-handshake"), content).GetAwaiter().GetResult();
            var text = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (res.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                string? key = root.TryGetProperty("apiKey", out var k) ? k.GetString() : null;
                string? slug = root.TryGetProperty("slug", out var s) ? s.GetString() : null;
                if (string.IsNullOrEmpty(key))
                {
                    return Failed("respose_no_key");
                }
                string? dbPassword = null, dbInstance = null;
                if (root.TryGetProperty("db", out var db) && db.ValueKind == JsonValueKind.Object)
                {
                    dbPassword = db.TryGetProperty("password", out var pw) ? pw.GetString() : null;
                    dbInstance = db.TryGetProperty("instance", out var ins) ? ins.GetString() : null;
                }
                return new(key,
                           string.IsNullOrWhiteSpace(slug) ? null : slug,
                           string.IsNullOrWhiteSpace(dbPassword) ? null : dbPassword,
                           string.IsNullOrWhiteSpace(dbInstance) ? null : dbInstance,
                           null);
            }
            // The server TELLS us why — answer that word, not a guess. Falling
            // through to the code table below would mislabel every PIN failure
            // as a blocked port.
            try
            {
                using var errDoc = JsonDocument.Parse(text);
                if (errDoc.RootElement.TryGetProperty("error", out var err))
                {
                    var word = err.GetString();
                    return Failed(word switch
                    {
                        "lan_only" => "not_lan",
                        // 404 is ambiguous; the server's reason word is not.
                        "handshake_disabled_in_mode" => "server_mode_wrong",
                        _ => word ?? "",
                    });
                }
            }
            catch { /* not the handshake's JSON shape — the code table decides */ }
            var status = (int)res.StatusCode;
            if (status == 404)
            {
                return Failed("server_old_version");
            }
            if (status == 403)
            {
                return Failed("not_lan");
            }
            return Failed($"http_{status}");
        }
        catch (HttpRequestException ex) when (Refused(ex))
        {
            return Failed("service_not_running");
        }
        catch (TaskCanceledException)
        {
            return Failed("timeout");
        }
        catch (Exception)
        {
            return Failed("unreachable");
        }
    }

    // The PIN word the server sent → the popup's sentence. Known reasons
    // each get their own fix-it line; anything else keeps the generic one.
    internal static string PinErrorMessage(string? reason) => reason switch
    {
        "wrong_pin" => "رمز الانضمام غير صحيح — تأكد منه من شاشة السيرفر",
        "pin_expired" => "انتهت صلاحية الرمز — ولد رمزا جديدا من السيرفر (الإعدادات ← بيانات المحل)",
        "no_active_pin" => "لا يوجد رمز انضمام نشط — افتح «ربط جهاز كاشير جديد» على السيرفر أولا",
        "pin_invalidated_too_many_attempts" => "أبطل الرمز بعد محاولات خاطئة متكررة — ولد رمزا جديدا من السيرفر",
        _ => "تعذّر الانضمام إلى السيرفر. تأكد أن جهاز السيرفر يعمل ثم أعد المحاولة.",
    };

    // Reason word → the cashier's next sentence. Every sentence names a fix.
    internal static string HandshakeErrorMessage(string? reason) => reason switch
    {
        "server_old_version" =>
            "برنامج السيرفر أقدم من هذا الجهاز.\nحدّث البرنامج على السيرفر أولا ثم أعد المحاولة.",
        "server_mode_wrong" =>
            "جهاز السيرفر لم يكتمل إعداده بعد.\nأعد تشغيله بعد إكمال الإعداد ثم أعد المحاولة.",
        "service_not_running" =>
            "خدمة الرسائل على السيرفر متوقفة.\nأعد تشغيل جهاز السيرفر ثم أعد المحاولة.",
        "not_lan" =>
            "هذا الجهاز ليس على شبكة المحل نفسها مع السيرفر.\nوصله بها ثم أعد المحاولة.",
        "pin_required" =>
            "هذا السيرفر يطلب رمز الانضمام.\nافتح «ربط جهاز كاشير جديد» على السيرفر واكتب الرمز هنا.",
        "timeout" =>
            "السيرفر لا يجيب.\nتحقق من اتصال هذا الجهاز بالشبكة.",
        "unreachable" =>
            "تعذر الوصول للسيرفر على هذا العنوان.\nتحقق من العنوان وأن جهاز السيرفر يعمل.",
        _ =>
            "تعذر الاتصال بخدمة السيرفر الآن.\nيمكنك المتابعة وسيحاول البرنامج الاتصال لاحقا.",
    };
}
