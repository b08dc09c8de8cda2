// Builds the stand-in web app (see Program.cs): options, shared state and the route groups.
using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace OnlineStandIn;

public sealed class State
{
    public string DataDir { get; init; } = "";
    public List<string> DPayTokens { get; } = new();
    public List<string> ShopTokens { get; } = new();
    /// <summary>Signs presigned URLs; made fresh at start, so old URLs die with the process.</summary>
    public byte[] UrlKey { get; } = RandomNumberGenerator.GetBytes(32);
    /// <summary>The stand-in's own feed-signing key (not the maker's).</summary>
    public ECDsa FeedKey { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public readonly object Lock = new();

    public string Dir(params string[] parts)
    {
        var d = Path.Combine(new[] { DataDir }.Concat(parts).ToArray());
        Directory.CreateDirectory(d);
        return d;
    }

    public bool IsShop(string? token) => !string.IsNullOrEmpty(token) && ShopTokens.Contains(token);

    /// <summary>A stable folder name for a shop token (its hash, never the token).</summary>
    public static string ShopId(string token) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)))[..16].ToLowerInvariant();
}

public static class StandIn
{
    public static WebApplication Build(string[] args, out State state)
    {
        int port = 0;
        string data = Path.Combine(Directory.GetCurrentDirectory(), "online-data");
        var dpay = new List<string>();
        var shops = new List<string>();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--data": data = args[i + 1]; break;
                case "--dpay-token": dpay.Add(args[i + 1]); break;
                case "--shop-token": shops.Add(args[i + 1]); break;
                default: throw new ArgumentException("unknown option " + args[i]);
            }
        }
        var s = new State { DataDir = Path.GetFullPath(data) };
        Directory.CreateDirectory(s.DataDir);
        s.DPayTokens.AddRange(dpay.Count > 0 ? dpay : new[] { "dpay-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant() });
        s.ShopTokens.AddRange(shops.Count > 0 ? shops : new[] { "shop-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant() });

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, port);
            k.Limits.MaxRequestBodySize = 512L * 1024 * 1024;
        });
        var app = builder.Build();
        DPayRoutes.Map(app, s);
        BackupRoutes.Map(app, s);
        SupportRoutes.Map(app, s);
        FeedRoutes.Map(app, s);
        MobileRoutes.Map(app, s);
        state = s;
        return app;
    }

    /// <summary>The address the started app listens on, e.g. http://127.0.0.1:54321.</summary>
    public static string Address(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    /// <summary>Scheme and host the request came in on, for URLs handed back to the client.</summary>
    public static string Self(HttpRequest r) => $"{r.Scheme}://{r.Host}";

    public static IResult Error(int status, string code, string message) =>
        Results.Json(new { code, message }, statusCode: status);
}
