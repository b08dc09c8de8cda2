// Mobile-pairing cloud stand-in. A shop (by shop token) is provisioned once: a slug and hostname,
// a tunnel token for its connector, its phone-server port and a pairing code shown as a QR. Phones
// pair with that code (/api/mobile/pair) and appear in the shop's device list, where the till can
// revoke them; rotating the QR makes a new code. State is kept in data/mobile/<shop id>.json.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace OnlineStandIn;

public static class MobileRoutes
{
    public static void Map(WebApplication app, State s)
    {
        app.MapPost("/api/mobile/provision", async (HttpRequest r) =>
        {
            var b = await DPayRoutes.ReadJson(r);
            var token = b?["token"]?.ToString() ?? "";
            if (!s.IsShop(token)) return StandIn.Error(401, "UNKNOWN_SHOP", "token not recognised");
            lock (s.Lock)
            {
                var shop = Load(s, token) ?? new JsonObject();
                var id = State.ShopId(token);
                shop["slug"] ??= "shop-" + id[..8];
                shop["hostname"] ??= shop["slug"] + ".mobile.localhost";
                shop["tunnel_token"] ??= Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
                shop["local_port"] = b?["local_port"]?.GetValue<int>() ?? shop["local_port"]?.GetValue<int>() ?? 3365;
                shop["pair_code"] ??= NewCode();
                shop["devices"] ??= new JsonArray();
                Save(s, token, shop);
                return Results.Json(new
                {
                    tunnel_token = shop["tunnel_token"]!.ToString(), local_port = shop["local_port"]!.GetValue<int>(),
                    slug = shop["slug"]!.ToString(), hostname = shop["hostname"]!.ToString(), pair_qr = Qr(shop),
                });
            }
        });

        app.MapPost("/api/mobile/qr/rotate", async (HttpRequest r) =>
        {
            var b = await DPayRoutes.ReadJson(r);
            var token = b?["token"]?.ToString() ?? "";
            if (!s.IsShop(token)) return StandIn.Error(401, "UNKNOWN_SHOP", "token not recognised");
            lock (s.Lock)
            {
                var shop = Load(s, token);
                if (shop is null) return StandIn.Error(409, "NOT_PROVISIONED", "activate the mobile app first");
                shop["pair_code"] = NewCode();
                Save(s, token, shop);
                return Results.Json(new { pair_qr = Qr(shop) });
            }
        });

        app.MapPost("/api/mobile/devices", async (HttpRequest r) =>
        {
            var b = await DPayRoutes.ReadJson(r);
            var token = b?["token"]?.ToString() ?? "";
            if (!s.IsShop(token)) return StandIn.Error(401, "UNKNOWN_SHOP", "token not recognised");
            lock (s.Lock) return Results.Json(new { devices = Load(s, token)?["devices"]?.DeepClone() ?? new JsonArray() });
        });

        app.MapPost("/api/mobile/devices/revoke", async (HttpRequest r) =>
        {
            var b = await DPayRoutes.ReadJson(r);
            string token = b?["token"]?.ToString() ?? "", id = b?["id"]?.ToString() ?? "";
            if (!s.IsShop(token)) return StandIn.Error(401, "UNKNOWN_SHOP", "token not recognised");
            lock (s.Lock)
            {
                var shop = Load(s, token);
                var dev = shop?["devices"]?.AsArray().FirstOrDefault(d => d?["id"]?.ToString() == id);
                if (shop is null || dev is null) return StandIn.Error(404, "NOT_FOUND", "no such device");
                dev["is_active"] = false;
                Save(s, token, shop);
                return Results.Json(new { ok = true });
            }
        });

        // What a phone calls after scanning the QR.
        app.MapPost("/api/mobile/pair", async (HttpRequest r) =>
        {
            var b = await DPayRoutes.ReadJson(r);
            string slug = b?["slug"]?.ToString() ?? "", code = b?["code"]?.ToString() ?? "";
            lock (s.Lock)
            {
                foreach (var token in s.ShopTokens)
                {
                    var shop = Load(s, token);
                    if (shop?["slug"]?.ToString() != slug) continue;
                    if (shop["pair_code"]?.ToString() != code) return StandIn.Error(403, "BAD_CODE", "pairing code is old or wrong");
                    var now = DateTime.UtcNow;
                    var device = new JsonObject
                    {
                        ["id"] = Guid.NewGuid().ToString("N"), ["kind"] = b?["kind"]?.ToString() ?? "android",
                        ["label"] = b?["label"]?.ToString() ?? "", ["fingerprint"] = b?["fingerprint"]?.ToString(),
                        ["created_at"] = now, ["last_seen_at"] = now, ["is_active"] = true,
                    };
                    shop["devices"]!.AsArray().Add(device);
                    Save(s, token, shop);
                    return Results.Json(new { device_id = device["id"]!.ToString() });
                }
            }
            return StandIn.Error(404, "NOT_FOUND", "no such shop");
        });
    }

    private static string NewCode() => Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();

    private static string Qr(JsonObject shop) =>
        $"https://{shop["hostname"]}/pair?slug={shop["slug"]}&code={shop["pair_code"]}";

    private static string PathFor(State s, string token) => Path.Combine(s.Dir("mobile"), State.ShopId(token) + ".json");

    private static JsonObject? Load(State s, string token)
    {
        var p = PathFor(s, token);
        return File.Exists(p) ? JsonNode.Parse(File.ReadAllText(p)) as JsonObject : null;
    }

    private static void Save(State s, string token, JsonObject shop) => File.WriteAllText(PathFor(s, token), shop.ToJsonString());
}
