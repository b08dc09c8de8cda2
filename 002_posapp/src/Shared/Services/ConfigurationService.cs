/*
 * Where the online services find their servers. Each address is read from servers.json beside the
 * executable ({"cloud": "...", "support": "...", "backup": "...", "dpay": "...", "dpayMobiCash": "..."});
 * a missing file, key or unreadable JSON falls back to the default the caller gives, so an
 * installed shop talks to the real hosts and a test or a stand-in is reached only when the file
 * names it. The file is read on every call, so editing it takes effect without a restart.
 */
using System.IO;
using System.Text.Json;

namespace pos_app.Services;

public static class ConfigurationService
{
    /// <summary>The maker's host: cloud services, update and runtime feeds, support.</summary>
    internal const string MakerAddress = "https://torromex.com";

    internal const string ServersFileName = "servers.json";

    /// <summary>Base address of the maker's cloud (stocktake cloud, mobile pairing, feeds).</summary>
    public static string CloudAddress() => Server("cloud", MakerAddress);

    /// <summary>
    /// The address stored under key in servers.json, without a trailing slash; fallback when the
    /// file or the key is missing or the value is blank.
    /// </summary>
    internal static string Server(string key, string fallback)
    {
        try
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ServersFileName);
            if (File.Exists(path))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    if (string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase)
                        && p.Value.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(p.Value.GetString()))
                        return p.Value.GetString()!.Trim().TrimEnd('/');
                }
            }
        }
        catch { }
        return fallback;
    }
}
