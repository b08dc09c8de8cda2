/*
 * Decides whether phones on the local network can get through Windows Firewall to this program.
 * Check reads the active profiles and their enabled and block-all flags through the
 * HNetCfg.FwPolicy2 COM object. It copies only the rules that name this executable or carry the
 * port-rule name into FirewallRuleInfo records, then passes them to Evaluate, which has no COM
 * dependency. The resulting state feeds Describe for the staff message and NeedsRepair for
 * offering RepairCommand, a cmd.exe argument string meant to run elevated. ThirdPartyFirewall
 * separately reads Security Center products so staff can be warned about another firewall.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using pos_app.Shared.Services.Diagnostics;

namespace pos_app.Shared.Services.PhoneStocktake;

/// <summary>
/// حالة السماح للهواتف عبر جدار الحماية — قراءة عبر COM لإعدادات الجدار
/// (HNetCfg.FwPolicy2) وقواعده.
/// </summary>
public static class StocktakeFirewall
{
    /// <summary>
    /// Used both as a netsh rule name and as a name prefix in Check; because AppRuleName begins
    /// with it, rules under either name pass Check's filter.
    /// </summary>
    public const string PortRuleName = "Torromex Stocktake";
    public const string AppRuleName = "Torromex Stocktake App";

    const int AllProfiles = 0x7FFFFFFF;

    /// <summary>افحص السماح لهذا البرنامج على شبكة محلية كاملة: قاعدة برنامج (مضافة لمرة واحدة)
    /// أو قاعدة منفذ تغطّي المنفذيْن لأي برنامج و«كل الشبكات المحلية», مع رصد Block أصرح منها).</summary>
    public static StocktakeFirewallState Check(string exePath)
    {
        try
        {
            // A null type means the firewall policy COM class is not registered, which is reported
            // as Unknown rather than guessed.
            var progId = System.Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (progId is null) return StocktakeFirewallState.Unknown;
            dynamic policy = System.Activator.CreateInstance(progId)!;
            // CurrentProfileTypes is a bit mask of the active profiles (domain 1, private 2,
            // public 4), and several can be active at once.
            int current = (int)policy.CurrentProfileTypes;
            bool firewallOn = false, blockAll = false;
            // Walks bits 1, 2 and 4, so current = 6 checks private and public only; block-all
            // counts only on a profile whose firewall is on.
            for (var bit = 1; bit <= 4; bit <<= 1)
            {
                if ((current & bit) == 0) continue;
                if ((bool)policy.FirewallEnabled[bit]) firewallOn = true;
                if ((bool)policy.FirewallEnabled[bit] && (bool)policy.BlockAllInboundTraffic[bit]) blockAll = true;
            }

            var rules = new List<FirewallRuleInfo>();
            System.Collections.IEnumerable set = policy.Rules;
            foreach (dynamic rule in set)
            {
                string? app = null, ports = null, name = null;
                // Each property read is guarded on its own, so an unreadable field stays null
                // instead of dropping the rule or aborting the scan.
                try { app = (string)rule.ApplicationName; } catch { }
                try { ports = (string)rule.LocalPorts; } catch { }
                try { name = (string)rule.Name; } catch { }
                // ليس كل تطبيقات الجهاز فيه: نكتفي بقواعد تذكر هذا البرنامج أو تحمل اسمنا.
                if (!(app is not null && SamePath(app, exePath))
                    && (name is null || !name.StartsWith(PortRuleName, System.StringComparison.OrdinalIgnoreCase)))
                    continue;
                // In the firewall API, Direction 1 is inbound and Action 1 is allow; the profile
                // mask is kept whole so Evaluate can intersect it with the active profiles.
                rules.Add(new FirewallRuleInfo(
                    name ?? string.Empty,
                    (int)rule.Direction == 1, (bool)rule.Enabled,
                    (int)rule.Action == 1, (int)rule.Profiles, ports, app));
            }
            return Evaluate(rules, current, exePath, firewallOn, blockAll);
        }
        catch (System.Exception ex)
        {
            // Any COM or cast failure ends here with Unknown, so callers never receive a partial
            // verdict.
            PhoneStocktakeLog.Write("فحص جدار الحماية تعذّر: " + ex.Message);
            return StocktakeFirewallState.Unknown;
        }
    }

    /// <summary>تقييم مجرّد (للاختبار) من وصف قواعد مختصر.</summary>
    public static StocktakeFirewallState Evaluate(
        IEnumerable<FirewallRuleInfo> rules, int currentProfiles,
        string exePath, bool firewallOn, bool blockAll)
    {
        // Order matters: the firewall-off and block-all flags override every rule, so they are
        // settled before any rule is examined.
        if (!firewallOn) return StocktakeFirewallState.Allowed;        // الجدار معطّل فعلاً
        if (blockAll) return StocktakeFirewallState.BlockAllInbound;

        // القواعد السارية: واردة + مفعّلة + تشمل ملف تعريف الشبكة الحالي.
        var active = rules
            .Where(r => r.Inbound && r.Enabled && (r.Profiles & currentProfiles) != 0)
            .ToList();

        // A block on this executable is checked before the allow rules and wins even when an allow
        // rule also exists.
        bool appBlock = active.Any(r => !r.Allow && r.ApplicationName is not null
                                        && SamePath(r.ApplicationName, exePath));
        if (appBlock) return StocktakeFirewallState.BlockedByRule;

        // A port rule counts only if it names no program and covers both required ports; a rule
        // listing only 8365 fails unless HttpPortCandidates[0] is also 8365.
        bool portRule = active.Any(r => r.Allow && string.IsNullOrEmpty(r.ApplicationName)
                                        && CoversAll(r.LocalPorts));
        // A program rule may leave ports empty or "*" to mean any port; a listed port set must
        // still cover both ports.
        bool appRule = active.Any(r => r.Allow && r.ApplicationName is not null
                                       && SamePath(r.ApplicationName, exePath)
                                       && (string.IsNullOrEmpty(r.LocalPorts)
                                           || r.LocalPorts == "*" || CoversAll(r.LocalPorts)));
        return portRule || appRule ? StocktakeFirewallState.Allowed : StocktakeFirewallState.Missing;
    }

    /// <summary>
    /// Both the fixed 8365 and the first HTTP candidate must be covered; one covered port is not
    /// enough.
    /// </summary>
    static bool CoversAll(string? ports)
        => CoversPort(ports, PhoneStocktakeRules.FirstPort)
           && CoversPort(ports, PhoneStocktakeRules.HttpPortCandidates[0]);

    /// <summary>هل قائمة منافذ القاعدة تغطّي منفذاً؟ تفهم `*` والقوائم `8365,8360-8379`.</summary>
    public static bool CoversPort(string? ports, int port)
    {
        if (string.IsNullOrWhiteSpace(ports)) return false;
        // For example, "8365, 8360-8379" splits into "8365" and "8360-8379"; for port 8370 the
        // first token fails and the range 8360..8379 succeeds.
        foreach (var raw in ports.Split(',', System.StringSplitOptions.RemoveEmptyEntries
                                             | System.StringSplitOptions.TrimEntries))
        {
            if (raw == "*") return true;
            var dash = raw.IndexOf('-');
            // Requiring dash > 0 keeps a leading minus from being read as a range; tokens that
            // fail to parse are skipped rather than treated as errors.
            if (dash > 0 && int.TryParse(raw[..dash], out var lo) && int.TryParse(raw[(dash + 1)..], out var hi))
            {
                if (port >= lo && port <= hi) return true;
            }
            else if (int.TryParse(raw, out var one) && one == port)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>أمر إصلاح واحد (يُشغَّل ELEVATED) يُنشئ/يُبدّل قاعدتيْ المنارة 365:
    /// سماح واردٍ TCP 8365 و 8360-8379 لأي برنامج و«كل الشبكات المحلية», وقاعدة برنامج
    /// محدّدة بمسار هذا الملف. يمسح القواعد القديمة بالاسم أولاً (لا تراكم).</summary>
    public static string RepairCommand(string exePath)
    {
        var ports = PhoneStocktakeRules.FirewallPorts;
        // LocalSubnet وحده لا يكفي: يشمل فقط الشبكات التي يقبل الويندوز أن الجهاز «جزء منها»,
        // فشبكات العميل ذات الأقنعة 255.255.254.0 أو /20 لا تُدرج. العناوين الخاصة الثلاثة
        // هي نطاق العناوين الخاصة (RFC 1918) لقناع 10.0.0.0/8 و172.16.0.0/12 و192.168.0.0/16,
        // ومعها 100.64.0.0/10 (RFC 6598), في حقل remoteip (شكل الـ CIDR).
        var subnet = "localsubnet,10.0.0.0/8,172.16.0.0/12,192.168.0.0/16,100.64.0.0/10";
        // The /c prefix makes this an argument string for cmd.exe, and & runs each netsh step even
        // if an earlier one fails, for example when there is no rule to delete. The first delete
        // removes every inbound rule for this executable, including the block rules that Evaluate
        // reports as BlockedByRule.
        return $"/c netsh advfirewall firewall delete rule name=all dir=in program=\"{exePath}\" & " +
               $"netsh advfirewall firewall delete rule name=\"{PortRuleName}\" & " +
               $"netsh advfirewall firewall delete rule name=\"{AppRuleName}\" & " +
               $"netsh advfirewall firewall add rule name=\"{PortRuleName}\" dir=in action=allow " +
               $"protocol=TCP localport={ports} profile=any remoteip={subnet} & " +
               $"netsh advfirewall firewall add rule name=\"{AppRuleName}\" dir=in action=allow " +
               $"protocol=TCP localport={ports} profile=any program=\"{exePath}\" remoteip={subnet}";
    }

    /// <summary>اسم برنامج الحماية الخارجي الظاهر في مركز أمان ويندوز، إن وُجد.</summary>
    public static string? ThirdPartyFirewall()
        => ThirdPartyName(DiagnosticsReport.Wmi("root\\SecurityCenter2",
            "SELECT displayName, productState FROM FirewallProduct", "displayName", "productState")
            .Select(r => (Name: r.GetValueOrDefault("displayName"),
                State: uint.TryParse(r.GetValueOrDefault("productState"), out var s) ? s : 0u)));

    /// <summary>اختيار جدار خارجي نشط (مجرّد للاختبار) — يُستثنى جدار ويندوز نفسه.</summary>
    internal static string? ThirdPartyName(System.Collections.Generic.IEnumerable<(string? Name, uint State)> products)
        => products.Where(p => (p.State & 0x1000) != 0
                               && !string.IsNullOrWhiteSpace(p.Name)
                               && !p.Name.Contains("Windows", System.StringComparison.OrdinalIgnoreCase)
                               && !p.Name.Contains("Microsoft", System.StringComparison.OrdinalIgnoreCase))
          .Select(p => p.Name!.Trim())
          .FirstOrDefault();

    /// <summary>جملة التنبيه عند وجود برنامج حماية خارجي — تطلب السماح للبرنامج فيه
    /// إن لم تفتح الصفحة على الهواتف.</summary>
    public static string ThirdPartyText(string name)
        => $"يعمل على هذا الكمبيوتر برنامج الحماية «{name}»، وقد يمنع الهواتف — إن لم تفتح الصفحة فاسمح فيه للمنارة 365";

    /// <summary>
    /// Unknown, and any state not listed, yields an empty string.
    /// </summary>
    public static string Describe(StocktakeFirewallState s) => s switch
    {
        StocktakeFirewallState.Allowed => "جدار الحماية يسمح للهواتف ✓",
        StocktakeFirewallState.Missing =>
            "جدار الحماية قد يمنع الهواتف — اضغط «إصلاح جدار الحماية» (يطلب موافقة المدير مرّةً واحدة)",
        StocktakeFirewallState.BlockedByRule =>
            "جدار الحماية يمنع البرنامج (رُفض سؤال ويندوز من قبل) — اضغط «إصلاح جدار الحماية»",
        StocktakeFirewallState.BlockAllInbound =>
            "إعدادات ويندوز تمنع كل الاتصالات الواردة على هذه الشبكة — أطفئ «منع كل الاتصالات الواردة» في جدار الحماية",
        _ => string.Empty,
    };

    /// <summary>
    /// BlockAllInbound is excluded because the repair command only adds and removes rules and
    /// cannot change a profile's block-all setting; Allowed and Unknown need no repair.
    /// </summary>
    public static bool NeedsRepair(StocktakeFirewallState s)
        => s is StocktakeFirewallState.Missing or StocktakeFirewallState.BlockedByRule;

    /// <summary>
    /// Quotes are trimmed because rule paths may be stored quoted, and GetFullPath normalizes
    /// relative or mixed-separator forms. If GetFullPath throws on an invalid path, the raw strings
    /// are compared case-insensitively instead.
    /// </summary>
    static bool SamePath(string a, string b)
    {
        try { return string.Equals(Path.GetFullPath(a.Trim('"')), Path.GetFullPath(b.Trim('"')), System.StringComparison.OrdinalIgnoreCase); }
        catch { return string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase); }
    }
}
