/*
 * Turns the JSON body that the Local Service returns for a "send the end-of-day report now"
 * request into an ok flag and an Arabic line. Named error and reason fields are checked first,
 * then the sent and failed counts. Missing or mistyped fields read as null, zero or false, and
 * unparsable JSON gets its own message.
 */
using System;
using System.Text.Json;

namespace pos_app.Shared.Services;

/// <summary>
/// Decodes the Local Service's reply to a "send end-of-day report now" request
/// into a human line for the Settings screen.
///
/// The reply can be successful at the HTTP level even when no message left
/// (for example {"error": "whatsapp_not_ready"}), so the body is interpreted
/// here rather than showing a fixed success string.
/// </summary>
public static class WhatsAppSendNowResult
{
    /// <summary>
    /// Interprets a reply body. <c>ok</c> is true only when at least one
    /// message was actually sent; every other shape gets an Arabic line that
    /// says what happened and what to do next.
    /// </summary>
    public static (bool ok, string text) Interpret(string? body)
    {
        try
        {
            // A null or blank body is parsed as an empty object, so it falls through to the final
            // "nothing sent" line.
            using var doc = System.Text.Json.JsonDocument.Parse(
                string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = doc.RootElement;
            string? error  = Str(root, "error");
            string? reason = Str(root, "reason");
            int sent    = Int(root, "sent");
            int failed  = Int(root, "failed");

            // Error checks come before the counts, so an error reply never reports success even if
            // it also carries counts.
            if (error == "whatsapp_not_ready")
                return (false, "واتساب غير متصل الآن — لم يُرسَل شيء. اربط الواتساب ثم أعد المحاولة.");

            // A skipped flag with no reason is treated like no_recipients. A skipped reply with
            // some other reason goes on to the later checks.
            if (reason == "no_recipients" || (Bool(root, "skipped") && reason == null))
                return (false, "لا مستلمين مفعّلين للتقرير اليومي — لم يُرسَل شيء. فعّل «التقرير اليومي» لرقمٍ في قائمة المسؤولين.");

            if (error == "build_failed")
                return (false, "تعذّر بناء التقرير من قاعدة البيانات — لم يُرسَل شيء.");

            // Any other error text is shown to the user as it was received.
            if (!string.IsNullOrEmpty(error))
                return (false, "لم يُرسَل التقرير: " + error);

            // A partial send still counts as ok. For example, sent 2 and failed 1 gives true with
            // both numbers in the text.
            if (sent > 0 && failed > 0) return (true, $"أُرسل التقرير إلى {sent} وفشل إلى {failed}.");
            if (sent > 0) return (true, sent == 1 ? "أُرسل التقرير إلى مستلمٍ واحد."
                                                  : $"أُرسل التقرير إلى {sent} مستلمين.");
            if (failed > 0) return (false, $"فشل إرسال التقرير إلى كل المستلمين ({failed}).");

            // Reached when there is no error and both counts are zero or missing, for example with
            // an empty object.
            return (false, "لم يُرسَل شيء (لم تُعِد الخدمة أيّ مستلم).");
        }
        catch (JsonException)
        {
            return (false, "ردٌّ غير مفهوم من خدمة الواتساب — لم يتأكّد الإرسال.");
        }
    }

    private static string? Str(JsonElement r, string name)
        => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Values that are not numbers, or do not fit in an int, read as 0.
    /// </summary>
    private static int Int(JsonElement r, string name)
        => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
    private static bool Bool(JsonElement r, string name)
        => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
