// DPay gateway stand-in under /dpay: the merchant's pay-method catalog (data/dpay/pay-methods.json,
// written with both wallets on at first start and read on every call) and payment sessions that
// are opened, polled and verified with a one-time code. The code is "sent" by appending a line to
// data/dpay/sms-outbox.txt. Every call needs "Authorization: Bearer <dpay token>".
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OnlineStandIn;

public static class DPayRoutes
{
    private sealed class Session
    {
        public long Id; public string Token = ""; public string Method = ""; public decimal Amount; public decimal Fee;
        public string Payer = ""; public string Otp = ""; public string Status = "pending"; public string? TxId;
        public DateTime ExpiresUtc; public int WrongOtp;
    }

    private static readonly ConcurrentDictionary<long, Session> Sessions = new();
    private static long _nextId = 1000;

    public static void Map(WebApplication app, State s)
    {
        var g = app.MapGroup("/dpay");

        g.MapGet("/pay-methods", (HttpRequest r) =>
            Authorized(r, s) is null ? Unauthorized() : Results.Json(new { methods = Catalog(s) }));

        g.MapPost("/payment/sessions/open", async (HttpRequest r) =>
        {
            var token = Authorized(r, s);
            if (token is null) return Unauthorized();
            var body = await ReadJson(r);
            string method = body?["pay_method"]?.GetValue<string>()?.Trim().ToLowerInvariant() ?? "";
            var entry = Catalog(s).FirstOrDefault(m => (string?)m["tag"] == method);
            if (entry is null) return StandIn.Error(422, "UNKNOWN_PAY_METHOD", "pay_method is not in the catalog");
            if (entry["active"]?.GetValue<bool>() != true || entry["enabled"]?.GetValue<bool>() != true)
                return StandIn.Error(422, "PAY_METHOD_DISABLED", method + " is switched off");
            if (!TryDecimal(body?["amount"], out var amount) || amount <= 0)
                return StandIn.Error(422, "VALIDATION", "amount must be a positive number");
            decimal min = (decimal)(entry["min_deposit"]?.GetValue<double>() ?? 0), max = (decimal)(entry["max_deposit"]?.GetValue<double>() ?? double.MaxValue);
            if (amount < min || amount > max)
                return StandIn.Error(422, "AMOUNT_OUT_OF_RANGE", $"amount must be between {min} and {max}");
            string payer;
            if (method == "edfali")
            {
                payer = body?["customer_mobile"]?.GetValue<string>() ?? "";
                if (!System.Text.RegularExpressions.Regex.IsMatch(payer, "^09[1-6][0-9]{7}$"))
                    return StandIn.Error(422, "VALIDATION", "customer_mobile must be a 10-digit 09x number");
            }
            else
            {
                payer = body?["card_number"]?.GetValue<string>() ?? "";
                if (!System.Text.RegularExpressions.Regex.IsMatch(payer, "^[0-9]{7}$"))
                    return StandIn.Error(422, "VALIDATION", "card_number must be 7 digits");
            }
            var session = new Session
            {
                Id = Interlocked.Increment(ref _nextId), Token = token, Method = method, Amount = amount,
                Fee = (decimal)(entry["fee"]?.GetValue<double>() ?? 0), Payer = payer,
                Otp = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6"),
                ExpiresUtc = DateTime.UtcNow.AddMinutes(5),
            };
            Sessions[session.Id] = session;
            lock (s.Lock)
                File.AppendAllText(Path.Combine(s.Dir("dpay"), "sms-outbox.txt"),
                    $"{DateTime.UtcNow:O} session={session.Id} to={payer} code={session.Otp}\n");
            return Results.Json(new
            {
                message = "Payment session created successfully", session_id = session.Id, status = session.Status,
                amount = session.Amount, fee = session.Fee, total = session.Amount + session.Fee,
                pay_method = method, expired_at = session.ExpiresUtc,
            });
        });

        g.MapGet("/payment/sessions/{id:long}", (HttpRequest r, long id) =>
        {
            var token = Authorized(r, s);
            if (token is null) return Unauthorized();
            if (!Sessions.TryGetValue(id, out var x) || x.Token != token)
                return StandIn.Error(404, "SESSION_NOT_FOUND", "no such session");
            lock (x) { Expire(x); return Results.Json(View(x)); }
        });

        g.MapPost("/payment/sessions/verify", async (HttpRequest r) =>
        {
            var token = Authorized(r, s);
            if (token is null) return Unauthorized();
            var body = await ReadJson(r);
            if (!TryDecimal(body?["session_id"], out var idValue)) return StandIn.Error(422, "VALIDATION", "session_id is required");
            string otp = body?["otp"]?.GetValue<string>() ?? "";
            if (!Sessions.TryGetValue((long)idValue, out var x) || x.Token != token)
                return StandIn.Error(404, "SESSION_NOT_FOUND", "no such session");
            lock (x)
            {
                Expire(x);
                if (x.Status != "pending") return StandIn.Error(409, "SESSION_NOT_PENDING", "session is " + x.Status);
                if (!CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(otp), System.Text.Encoding.ASCII.GetBytes(x.Otp)))
                {
                    if (++x.WrongOtp >= 3) x.Status = "failed";
                    return StandIn.Error(422, "INVALID_OTP", "invalid otp");
                }
                // Nothing is charged here: a correct code only marks the session paid and makes up
                // a transaction id, where the real gateway settles an actual payment.
                x.Status = "paid";
                x.TxId = $"DPAY-{DateTime.UtcNow:yyyyMMdd}-{x.Id}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(3))}";
                var v = View(x);
                v["message"] = "Payment confirmed";
                return Results.Json(v);
            }
        });
    }

    private static JsonObject View(Session x) => new()
    {
        ["session_id"] = x.Id, ["status"] = x.Status, ["tx_id"] = x.TxId, ["amount"] = x.Amount,
        ["pay_method"] = x.Method, ["expired_at"] = x.ExpiresUtc,
    };

    private static void Expire(Session x)
    {
        if (x.Status == "pending" && DateTime.UtcNow > x.ExpiresUtc) x.Status = "expired";
    }

    private static List<JsonObject> Catalog(State s)
    {
        var path = Path.Combine(s.Dir("dpay"), "pay-methods.json");
        lock (s.Lock)
        {
            if (!File.Exists(path))
                File.WriteAllText(path, """
                [
                  { "tag": "edfali",   "name": "EDFali",   "active": true, "enabled": true, "fee": 0, "min_deposit": 1, "max_deposit": 5000 },
                  { "tag": "mobicash", "name": "MobiCash", "active": true, "enabled": true, "fee": 0, "min_deposit": 1, "max_deposit": 3000 }
                ]
                """);
            return JsonNode.Parse(File.ReadAllText(path))!.AsArray().Select(n => n!.AsObject()).ToList();
        }
    }

    private static string? Authorized(HttpRequest r, State s)
    {
        var h = r.Headers.Authorization.ToString();
        if (!h.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        var t = h["Bearer ".Length..].Trim();
        return s.DPayTokens.Contains(t) ? t : null;
    }

    private static IResult Unauthorized() => StandIn.Error(401, "UNAUTHORIZED", "Unauthenticated.");

    internal static async Task<JsonObject?> ReadJson(HttpRequest r)
    {
        try { return (await JsonNode.ParseAsync(r.Body)) as JsonObject; }
        catch (JsonException) { return null; }
    }

    private static bool TryDecimal(JsonNode? n, out decimal d)
    {
        d = 0;
        if (n is not JsonValue v) return false;
        if (v.TryGetValue(out decimal dd)) { d = dd; return true; }
        if (v.TryGetValue(out string? str)) return decimal.TryParse(str, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out d);
        return false;
    }
}
