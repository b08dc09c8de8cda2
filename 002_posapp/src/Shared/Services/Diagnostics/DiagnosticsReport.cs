/*
 * report.txt of the diagnostics bundle: one plain-text snapshot of this PC and the app — version,
 * edition and database mode, Windows and hardware from WMI, disks, the helper services, whether the
 * support server answers, wallet payments waiting in the vault, and the last lines of
 * diagnostics.log. Every section is read on its own, so one failure leaves a note instead of an
 * empty report. Wmi is the shared query helper; off Windows or on any WMI error it returns no rows.
 */
using System.IO;
using System.Text;
using pos_app.Configuration;

namespace pos_app.Shared.Services.Diagnostics;

public static class DiagnosticsReport
{
    private static readonly string[] Services =
        { "Torromex-WhatsApp", "TorromexRemoteSupport", "Cloudflared", "lanviro-api-mobile" };

    public static string Build()
    {
        var sb = new StringBuilder();
        sb.AppendLine("تقرير التشخيص — " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        Section(sb, "البرنامج", s =>
        {
            s.AppendLine("النسخة: " + DiagnosticsSender.AppVersion());
            s.AppendLine("الإصدار: " + EditionInfo.Current);
            s.AppendLine("الوضع: " + DatabaseConfigManager.GetCurrentMode());
            s.AppendLine("قاعدة البيانات: " + DatabaseConfigManager.GetDatabaseType());
            s.AppendLine("المجلد: " + AppDomain.CurrentDomain.BaseDirectory);
        });
        Section(sb, "الجهاز", s =>
        {
            s.AppendLine("الاسم: " + Environment.MachineName);
            s.AppendLine("النظام: " + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? " (64-bit)" : " (32-bit)"));
            s.AppendLine(".NET: " + Environment.Version);
            s.AppendLine("المعالجات: " + Environment.ProcessorCount);
            foreach (var r in Wmi("root\\CIMV2", "SELECT Caption, Version, TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem",
                         "Caption", "Version", "TotalVisibleMemorySize", "FreePhysicalMemory"))
                s.AppendLine($"ويندوز: {r.GetValueOrDefault("Caption")} {r.GetValueOrDefault("Version")} | الذاكرة KB: {r.GetValueOrDefault("FreePhysicalMemory")} حرة من {r.GetValueOrDefault("TotalVisibleMemorySize")}");
            foreach (var r in Wmi("root\\CIMV2", "SELECT Name FROM Win32_Processor", "Name"))
                s.AppendLine("المعالج: " + r.GetValueOrDefault("Name"));
        });
        Section(sb, "الأقراص", s =>
        {
            foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
                s.AppendLine($"{d.Name} {d.AvailableFreeSpace / 1048576} MB حرة من {d.TotalSize / 1048576} MB");
        });
        Section(sb, "الخدمات", s =>
        {
            if (!OperatingSystem.IsWindows()) { s.AppendLine("(ليست ويندوز)"); return; }
            foreach (var name in Services)
            {
                try
                {
                    using var sc = new System.ServiceProcess.ServiceController(name);
                    s.AppendLine($"{name}: {sc.Status}");
                }
                catch { s.AppendLine($"{name}: غير مثبّتة"); }
            }
        });
        Section(sb, "الشبكة", s =>
        {
            s.AppendLine("الإنترنت: " + (InternetMonitor.Instance.IsOnline ? "متصل" : "منقطع"));
            bool support = DiagnosticsSender.CanReachSupportServerAsync().GetAwaiter().GetResult();
            s.AppendLine("خادم الدعم (" + AccountingSender.BaseUrl() + "): " + (support ? "يستجيب" : "لا يستجيب"));
        });
        Section(sb, "الدفع الإلكتروني", s =>
            s.AppendLine("دفعات تنتظر حفظ فواتيرها: " + DPay.DPayEmergencyVault.CountPending()));
        Section(sb, "آخر السجل", s =>
        {
            AppLog.Flush();
            var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "diagnostics.log");
            if (!File.Exists(log)) { s.AppendLine("(لا سجل)"); return; }
            using var fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var rd = new StreamReader(fs);
            var lines = rd.ReadToEnd().Split('\n');
            foreach (var l in lines.Skip(Math.Max(0, lines.Length - 80))) s.AppendLine(l.TrimEnd('\r'));
        });
        return sb.ToString();
    }

    private static void Section(StringBuilder sb, string title, Action<StringBuilder> fill)
    {
        sb.AppendLine().AppendLine("== " + title + " ==");
        try { fill(sb); }
        catch (Exception ex) { sb.AppendLine("(تعذّر: " + ex.Message + ")"); }
    }

    /// <summary>
    /// Runs a WMI query and returns each row as property → text (null for a null value). Returns no
    /// rows off Windows or when the namespace, class or query fails.
    /// </summary>
    public static List<Dictionary<string, string?>> Wmi(string scope, string query, params string[] properties)
    {
        var rows = new List<Dictionary<string, string?>>();
        if (!OperatingSystem.IsWindows()) return rows;
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(scope, query);
            foreach (var o in searcher.Get())
            {
                using (o)
                {
                    var row = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                    foreach (var p in properties)
                    {
                        try { row[p] = o[p]?.ToString(); } catch { row[p] = null; }
                    }
                    rows.Add(row);
                }
            }
        }
        catch { }
        return rows;
    }
}
