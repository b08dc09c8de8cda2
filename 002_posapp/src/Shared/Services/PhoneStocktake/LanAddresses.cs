/*
 * Lists the machine's active IPv4 addresses, sorts them so the one a phone on the shop network can
 * most likely reach comes first, and decides which address to keep when the set of networks
 * changes. List builds one LanAddress per usable address, sorts the list with Order, then trims it
 * with ForPhones, so callers get a sorted list limited to private ranges whenever any exist.
 * Preferred, PickAfterChange and ShouldWaitForReturn take such lists and match addresses by Text
 * rather than by record equality, so an address still counts as the same one when its gateway,
 * index or other flags differ between two snapshots.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace pos_app.Shared.Services.PhoneStocktake;

/// <summary>
/// عنوان واحد للخادم على الشبكة المحلية.
/// </summary>
public sealed partial record LanAddress(IPAddress Ip, string InterfaceName, bool HasGateway, bool IsVirtual, bool IsWireless = false, int Metric = int.MaxValue, bool IsHotspot = false)
{
    /// <summary>
    /// The dotted IPv4 form, used as the identity key when two snapshots are compared.
    /// </summary>
    public string Text => Ip.ToString();
    public string Description => $"{Text}   ({InterfaceName})";
}

public static class LanAddresses
{
    /// <summary>
    /// An exception while scanning interfaces is swallowed, so the method then returns whatever it
    /// collected before the failure, possibly an empty list.
    /// </summary>
    public static List<LanAddress> List()
    {
        var list = new List<LanAddress>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
                IPInterfaceProperties props;
                // An interface whose properties can't be read is skipped, and the rest of the scan
                // goes on.
                try { props = nic.GetIPProperties(); } catch { continue; }

                bool hasGateway = props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                int metric = int.MaxValue;
                // The IPv4 interface index is the last tie-breaker in Order; if it can't be read
                // it stays int.MaxValue, so that interface sorts last among its ties.
                try { metric = props.GetIPv4Properties()?.Index ?? int.MaxValue; } catch { }

                // Name and description are joined and lower-cased once, so each lower-case
                // VirtualHints entry can be matched with a plain Contains.
                var nameAndDesc = (nic.Name + " " + nic.Description).ToLowerInvariant();
                bool wireless = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
                bool hotspot = IsHotspotAdapter(nic.Description, wireless);
                // A hotspot adapter is never marked virtual, even when its text matches a hint, so
                // it keeps its first place in Order.
                bool isVirtual = !hotspot && VirtualHints.Any(h => nameAndDesc.Contains(h));

                // One record is added for each IPv4 address, so an interface with two addresses
                // adds two entries that share its flags.
                foreach (var u in props.UnicastAddresses)
                {
                    var ip = u.Address;
                    if (ip.AddressFamily != AddressFamily.InterNetwork) continue;
                    var s = ip.ToString();
                    if (s.StartsWith("127.") || s.StartsWith("169.254.")) continue; // حلقة + APIPA
                    list.Add(new LanAddress(ip, nic.Name, hasGateway, isVirtual, wireless, metric, hotspot));
                }
            }
        }
        catch { }

        return ForPhones(Order(list));
    }

    // مهايئ الاستضافة الذاتية: Wi-Fi Direct لاسلكي.
    internal static bool IsHotspotAdapter(string description, bool wireless)
        => wireless && (description ?? string.Empty).Contains("wi-fi direct", StringComparison.OrdinalIgnoreCase);

    // العناوين التي يصلها الهاتف (الشبكات الخاصة) وحدها إن وُجدت، وإلّا فالكل بترتيبه.
    internal static List<LanAddress> ForPhones(List<LanAddress> ordered)
    {
        var reachWinners = ordered.Where(a => IsPhoneLan(a.Ip)).ToList();
        return reachWinners.Count > 0 ? reachWinners : ordered;
    }

    /// <summary>هل العنوان على شبكةٍ محليةٍ خاصةٍ يصلها الهاتف؟ 10.x و172.16-31 و192.168 وحدها؛ أما عنوان النفق 100.x فلا.</summary>
    public static bool IsPhoneLan(IPAddress ip)
    {
        if (ip == null) return false;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (ip.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = ip.GetAddressBytes();
        if (b[0] == 10) return true;
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
        return b[0] == 192 && b[1] == 168;
    }

    /// <summary>ترتيب العناوين: مهايئ الاستضافة الذاتية أوّلاً، ثم غير الوهمية، ثم ما عليه بوابةٌ،
    /// ثم اللاسلكية على السلكية، ثم نطاق الشبكة الخاصة، ثم فهرس الواجهة.</summary>
    internal static List<LanAddress> Order(IEnumerable<LanAddress> all) =>
        all.OrderBy(a => a.IsHotspot ? 0 : 1)
           .ThenBy(a => a.IsVirtual ? 1 : 0)
           .ThenBy(a => a.HasGateway ? 0 : 1)
           .ThenBy(a => a.IsWireless ? 0 : 1)
           .ThenBy(a => Rank(a.Ip))
           .ThenBy(a => a.Metric)
           .ToList();

    /// <summary>العنوان المؤلَّف في الرابط: ما يطابق عنوان جهة الهاتف إن وُجد، وإلّا فالأفضل ترتيباً.</summary>
    public static LanAddress? Preferred(IReadOnlyList<LanAddress> all, IPAddress? phoneSide = null)
    {
        // An empty list gives null, so callers must handle the case where there is no address.
        if (all.Count == 0) return null;
        if (phoneSide != null)
        {
            // IPAddress.Equals compares by value, so a match is the very address the phone is
            // talking to.
            var hit = all.FirstOrDefault(a => a.Ip.Equals(phoneSide));
            if (hit != null) return hit;
        }
        return all[0];
    }

    /// <summary>بعد تغيّر الشبكات: أيّ عنوانٍ يُختار؟<br/>
    /// ١) المختار إن بقي وطابق جهة الهاتف. ٢) أول عنوانٍ جديدٍ غيرِ وهمي. ٣) المختار إن لم يَختفِ.
    /// (وإلّا فعنوانٌ جديدٌ وهمي، أو الأفضل ترتيباً.)</summary>
    public static LanAddress? PickAfterChange(IReadOnlyList<LanAddress> before, IReadOnlyList<LanAddress> after, LanAddress? selected, IPAddress? phoneSide = null)
    {
        if (after.Count == 0) return null;
        // The selection is looked up by Text, so if it is still present the fresh record with its
        // current flags is returned.
        var kept = selected == null ? null : after.FirstOrDefault(a => a.Text == selected.Text);
        if (kept != null && phoneSide != null && kept.Ip.Equals(phoneSide)) return kept;
        var old = new HashSet<string>(before.Select(a => a.Text));
        // Addresses that were absent before are ordered non-virtual first, so a newly joined real
        // network wins over a kept selection that the phone side does not confirm.
        var added = after.Where(a => !old.Contains(a.Text)).OrderBy(a => a.IsVirtual ? 1 : 0).FirstOrDefault();
        if (added is { IsVirtual: false }) return added;
        return kept ?? added ?? Preferred(after, phoneSide);
    }

    /// <summary>اختفى العنوان المختار ولم يظهر بدلاً منه عنوانٌ جديدٌ غيرُ وهمي: يُنتظر رجوعه.</summary>
    public static bool ShouldWaitForReturn(IReadOnlyList<LanAddress> before, IReadOnlyList<LanAddress> after, LanAddress? selected)
    {
        // There is nothing to wait for when no address was chosen or when it is still present.
        if (selected == null || after.Any(a => a.Text == selected.Text)) return false;
        var old = new HashSet<string>(before.Select(a => a.Text));
        // True only when no new address appears or every new one is virtual, for example when the
        // selected address vanishes and only an adapter flagged virtual turns up.
        return !after.Any(a => !old.Contains(a.Text) && !a.IsVirtual);
    }

    /// <summary>
    /// A lower rank sorts earlier, but only after the hotspot, virtual, gateway and wireless keys;
    /// public addresses get 5, which places them after the private ranges and before 100.64–127 at
    /// 9.
    /// </summary>
    private static int Rank(IPAddress ip)
    {
        // List passes only IPv4 addresses, so the byte array always has four entries.
        var b = ip.GetAddressBytes();
        if (b[0] == 192 && b[1] == 168) return 0;                  // 192.168 — شبكة المحل
        if (b[0] == 10) return 1;                                  // 10.x
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return 2;     // 172.16-31
        if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return 9;    // 100.64-127 — نفقٌ (Tailscale)
        return 5;
    }

    /// <summary>
    /// Entries are matched as substrings of the name and description, so short ones such as "tun"
    /// or "vpn" also match longer words that contain them.
    /// </summary>
    private static readonly string[] VirtualHints = { "virtual", "hyper-v", "vmware", "virtualbox", "vethernet", "wsl",
                              "tailscale", "zerotier", "hamachi",                       // شبكات VPN متراكبة فوق الشبكة الحقيقية
                              "loopback", "bluetooth", "docker",
                              "npcap", "tap-", "tun", "wireguard", "openvpn", "vpn" };
}
