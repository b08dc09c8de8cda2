/*
 * Turns a failed gateway reply or a transport exception into an Arabic message for the cashier
 * and a reason code the dialogs branch on (SESSION_NOT_FOUND, SESSION_NOT_PENDING, INVALID_OTP,
 * UNAUTHORIZED, ...). A "code" or "error_code" the gateway put in the body wins; otherwise the
 * HTTP status and the operation decide. The gateway's own message, when the body has one, is
 * appended to the text.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace pos_app.Shared.Services.DPay
{
    /// <summary>
    /// Stateless mapper with two entry points. Map handles a reply that did arrive, and
    /// MapNetworkException handles a call that got no reply. Both return the same (Message, Reason)
    /// pair: Reason is the upper-case code that dialogs compare against, and Message is the text
    /// shown to the cashier.
    /// </summary>
    public static class DPayErrorMapper
    {
        /// <summary>
        /// The operation decides how 404 and 409 are read. For GetSession and Verify they become
        /// SESSION_NOT_FOUND and SESSION_NOT_PENDING. For PayMethods and OpenSession, 404 becomes
        /// NOT_FOUND and 409 becomes HTTP_409. The operation also picks the fallback wording.
        /// </summary>
        public enum OperationKind { PayMethods, OpenSession, GetSession, Verify }

        /// <summary>
        /// Only changes wording: Edfali and MobiCash add a bracketed label to some messages, and
        /// Unknown adds none.
        /// </summary>
        public enum GatewayKind { Unknown, Edfali, MobiCash }

        public static (string Message, string Reason) Map(
            HttpStatusCode status, string? body, OperationKind op, GatewayKind gateway)
        {
            // A code found in the body beats the HTTP status. For example, status 404 with body
            // {"code":" invalid_otp "} gives reason INVALID_OTP, because the code is trimmed and
            // upper-cased. A body code outside the known list falls to the default text.
            var (code, serverMessage) = ReadBody(body);
            int s = (int)status;
            // Arm order matters, because each guarded 404, 409 and 400/422 arm must come before
            // its plain one. The when clause covers both 400 and 422. So Verify with 422 and
            // message "OTP expired" gives INVALID_OTP, while the same status with another message
            // gives VALIDATION. A 503 gives SERVER_ERROR, and an unlisted 418 gives HTTP_418.
            string reason = !string.IsNullOrWhiteSpace(code) ? code!.Trim().ToUpperInvariant() : s switch
            {
                401 => "UNAUTHORIZED",
                403 => "FORBIDDEN",
                404 when op is OperationKind.GetSession or OperationKind.Verify => "SESSION_NOT_FOUND",
                404 => "NOT_FOUND",
                409 when op is OperationKind.GetSession or OperationKind.Verify => "SESSION_NOT_PENDING",
                400 or 422 when op == OperationKind.Verify
                    && (serverMessage ?? "").Contains("otp", StringComparison.OrdinalIgnoreCase) => "INVALID_OTP",
                400 or 422 => "VALIDATION",
                429 => "RATE_LIMITED",
                >= 500 => "SERVER_ERROR",
                _ => "HTTP_" + s,
            };

            // The label starts with a space, so it joins the sentence directly. For Unknown it is
            // empty.
            string label = GatewayLabel(gateway);
            // UNAUTHORIZED, INVALID_OTP and RATE_LIMITED never carry the gateway label. The
            // default arm serves NOT_FOUND, HTTP_xxx and any unknown body code. For example,
            // PayMethods with 404 gives the operation sentence, then the label, then " (HTTP
            // 404).".
            string text = reason switch
            {
                "UNAUTHORIZED" => "رمز API لـ DPay مرفوض — راجِع التوكن في الإعدادات → الدفع الإلكتروني.",
                "FORBIDDEN" => "حسابك في DPay لا يملك صلاحية هذه العملية" + label + ".",
                "SESSION_NOT_FOUND" => "جلسة الدفع غير موجودة عند DPay" + label + ".",
                "SESSION_NOT_PENDING" => "جلسة الدفع لم تعد بانتظار التأكيد" + label + ".",
                "INVALID_OTP" => "رمز التحقق غير صحيح.",
                "VALIDATION" => "رفضت DPay بيانات الطلب" + label + ".",
                "RATE_LIMITED" => "طلبات كثيرة إلى DPay — انتظر قليلاً ثم أعد المحاولة.",
                "SERVER_ERROR" => "خادم DPay لا يستجيب كما يجب" + label + " — أعد المحاولة بعد قليل.",
                _ => OperationText(op) + label + $" (HTTP {s}).",
            };
            // The gateway's own words come from "message" or "error" and go on a second line under
            // the mapped text. They are appended for every reason, including a body code.
            if (!string.IsNullOrWhiteSpace(serverMessage))
                text += "\n" + serverMessage!.Trim();
            // Reason is never empty here: it is either the body code or one of the status-derived
            // codes.
            return (text, reason);
        }

        /// <summary>
        /// Used when no HTTP reply arrived, so the callers have no status to give. The possible
        /// reasons are TIMEOUT, NETWORK and UNEXPECTED.
        /// </summary>
        public static (string Message, string Reason) MapNetworkException(Exception ex)
        {
            // TaskCanceledException derives from OperationCanceledException, so this test catches
            // both HttpClient timeouts and explicit cancellations. All of them are worded as a
            // timeout.
            if (ex is TaskCanceledException or OperationCanceledException or TimeoutException)
                return ("انتهت مهلة الاتصال بـ DPay — تحقّق من الإنترنت ثم أعد المحاولة.", "TIMEOUT");
            // Transport failures such as DNS or refused connections put the exception message on a
            // second line for support.
            if (ex is HttpRequestException)
                return ("تعذّر الاتصال بخادم DPay — تحقّق من الإنترنت.\n" + ex.Message, "NETWORK");
            // Any other exception type still gets a message and a reason instead of propagating.
            return ("خطأ غير متوقّع أثناء الاتصال بـ DPay: " + ex.Message, "UNEXPECTED");
        }

        /// <summary>
        /// The default arm is the Verify wording, so a new OperationKind would read as a failed
        /// confirmation until it gets its own arm.
        /// </summary>
        private static string OperationText(OperationKind op) => op switch
        {
            OperationKind.PayMethods => "تعذّر جلب قائمة بوّابات الدفع",
            OperationKind.OpenSession => "تعذّر فتح جلسة الدفع",
            OperationKind.GetSession => "تعذّر الاستعلام عن جلسة الدفع",
            _ => "تعذّر تأكيد الدفع",
        };

        /// <summary>
        /// Anything other than the two named gateways, including Unknown, adds nothing.
        /// </summary>
        private static string GatewayLabel(GatewayKind g) => g switch
        {
            GatewayKind.Edfali => " (ادفع لي)",
            GatewayKind.MobiCash => " (موبي كاش)",
            _ => "",
        };

        /// <summary>The "code"/"error_code" and "message"/"error" fields of a JSON error body.</summary>
        private static (string? Code, string? Message) ReadBody(string? body)
        {
            // A blank body yields no code, so the HTTP status alone decides the reason.
            if (string.IsNullOrWhiteSpace(body)) return (null, null);
            try
            {
                using var doc = JsonDocument.Parse(body);
                // A body that is valid JSON but not an object, such as an array or a bare string,
                // is treated like no body.
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return (null, null);
                // "code" is preferred over "error_code", and "message" over "error". Only string
                // values count, so {"code": 42} gives no code and the status decides.
                return (Str(doc.RootElement, "code") ?? Str(doc.RootElement, "error_code"),
                        Str(doc.RootElement, "message") ?? Str(doc.RootElement, "error"));
            }
            catch (JsonException) { return (null, null); }

            // Returns null for a missing key and for any non-string value, including null, numbers
            // and objects.
            static string? Str(JsonElement e, string key) =>
                e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }
    }
}
