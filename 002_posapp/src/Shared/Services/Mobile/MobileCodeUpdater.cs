/*
 * Updates the installed phone server's code from the shipped phone-code folder while leaving every
 * file that belongs to the shop in place. Run compares each shipped file with the installed copy
 * by hash and stops if the shipped package.json needs dependencies the installed one lacks. It
 * then backs up the files it will replace, stops the service, copies, restarts and waits for a
 * real health reply. Any failure after copying begins restores exactly the files touched and
 * restarts the service. Service control goes through the Plan's delegates, which ForInstalledApp
 * wires to sc.exe and an HTTP probe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace pos_app.Shared.Services.Mobile;

/// <summary>
/// يُحدّث كود السيرفر الموبايل في الميدان، بلا لمس قاعدة البيانات أو إعدادات المحل.
///
/// لماذا ليس «نسخ مجلد phone-code فوق المكان»؟  لأن ما يخص المحل (.env وسرّ JWT ومفاتيح
/// وقواعد البيانات والسجلات) لا يجوز أن يُستبدل. لذلك يُشحن ما في phone-code
/// ويُستثنى ما يخص المحل.
///
/// الصحة تُثبَت بطلب حقيقي إلى الخادم، لا برؤية الخدمة «RUNNING» — فالخادم قد يكون يتدرّج
/// في الإقلاع ثم يموت.
/// </summary>
public static class MobileCodeUpdater
{
    /// <summary>
    /// Windows service name passed to every sc.exe call.
    /// </summary>
    public const string ServiceName = "lanviro-api-mobile";

    /// <summary>
    /// Paths and service hooks for one run; by default StopService does nothing and StartService
    /// and Healthy report failure.
    /// </summary>
    public sealed class Plan
    {
        public string ApiDir { get; init; } = "";
        public string CodeDir { get; init; } = "";
        public Action StopService { get; init; } = () => { };
        public Func<bool> StartService { get; init; } = () => false;
        public Func<bool> Healthy { get; init; } = () => false;
        /// <summary>
        /// When false, Run skips the restart and health check after copying and reports Updated as
        /// soon as the files are in place.
        /// </summary>
        public bool ServiceExists { get; init; } = true;
    }

    /// <summary>
    /// NoPhone, AlreadySame and DifferentLibraries return before any file is touched; RolledBack
    /// and Failed can follow changes that were then undone.
    /// </summary>
    public enum Outcome { NoPhone, AlreadySame, DifferentLibraries, Updated, RolledBack, Failed }

    /// <summary>يبني خطة تحديث من مسارات التطبيق المثبّت.</summary>
    public static Plan ForInstalledApp(string appDir)
    {
        var apiDir = Path.Combine(appDir, "mobile-runtime", "lanviro-api");
        // The port is read once from the installed .env, so the health probe targets the port the
        // server was configured with.
        var port = ReadPort(apiDir);
        // ServiceExists is queried once while the plan is built, and any nonzero sc exit code
        // counts as not installed; Healthy polls 12 times, 2 s apart with a 3 s timeout each, so
        // it gives up after roughly 24 to 60 seconds.
        return new Plan
        {
            ApiDir = apiDir,
            CodeDir = Path.Combine(appDir, "phone-code"),
            ServiceExists = Sc("query " + ServiceName) == 0,
            StopService = StopAndWait,
            StartService = () => Sc("start " + ServiceName) == 0,
            Healthy = () => AnswersHealth(port, attempts: 12, wait: TimeSpan.FromSeconds(2))
        };
    }

    /// <summary>شغّل التحديث (استدعه من خيط خلفية؛ لا تلمس الواجهة من داخله).</summary>
    public static Outcome Run(Plan plan, Action<string>? log = null)
    {
        void Say(string line) => log?.Invoke(line);
        // Each file is recorded here just before it is overwritten, and rollback touches only
        // these files.
        var replaced = new List<string>();
        // The backup sits beside ApiDir, e.g. …\mobile-runtime\lanviro-api gives
        // …\mobile-runtime\_code_backup; trailing separators are trimmed so GetDirectoryName
        // returns the parent rather than ApiDir itself.
        string backupDir = Path.Combine(Path.GetDirectoryName(plan.ApiDir.TrimEnd('\\', '/')) ?? plan.ApiDir, "_code_backup");
        try
        {
            // Both sides need server.js: an install without the phone server, or a build without
            // phone-code, ends here untouched.
            if (!File.Exists(Path.Combine(plan.ApiDir, "server.js")) || !File.Exists(Path.Combine(plan.CodeDir, "server.js")))
                return Outcome.NoPhone;

            // Only files that differ or are missing from the install are kept; identical files are
            // neither backed up nor copied.
            var shipped = ShippedFiles(plan.CodeDir).Where(rel =>
                !SameBytes(Path.Combine(plan.CodeDir, rel), Path.Combine(plan.ApiDir, rel))).ToList();
            if (shipped.Count == 0)
                return Outcome.AlreadySame;

            // المكتبات ليست مما نستبدله في غفلة: اختلافها يعني إعادة تجربة النشر.
            if (!HasShippedLibraries(Path.Combine(plan.ApiDir, "package.json"), Path.Combine(plan.CodeDir, "package.json")))
            {
                Say("المكتبات مختلفة: يبقى الكود القديم");
                return Outcome.DifferentLibraries;
            }

            // The previous run's backup is cleared so Restore never brings back a file from an
            // older update.
            if (Directory.Exists(backupDir)) Directory.Delete(backupDir, true);
            foreach (var rel in shipped)
            {
                var current = Path.Combine(plan.ApiDir, rel);
                // New files get no backup, and Restore recognises them by the missing saved copy
                // and deletes them.
                if (File.Exists(current))
                {
                    var target = Path.Combine(backupDir, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(current, target, overwrite: true);
                }
            }

            // الخدمة موقوفة من هنا: الملفات عند النسخ لا تكون قيد الاستخدام.
            plan.StopService();

            try
            {
                foreach (var rel in shipped)
                {
                    var target = Path.Combine(plan.ApiDir, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // Recorded before the copy, so a file whose copy fails partway is also
                    // restored.
                    replaced.Add(rel);
                    File.Copy(Path.Combine(plan.CodeDir, rel), target, overwrite: true);
                }
            }
            catch (Exception ex)
            {
                Say("تعذّر النسخ: " + ex.Message);
                // The service was already stopped, so it is started again after restoring, without
                // waiting for a health reply.
                Restore(plan, backupDir, replaced);
                plan.StartService();
                return Outcome.RolledBack;
            }

            if (plan.ServiceExists)
            {
                // A failed start and no healthy reply within the polling window both count as
                // failure; the service is stopped again so the files are not in use while being
                // copied back.
                if (!plan.StartService() || !plan.Healthy())
                {
                    Say("الخادم لم يُجب بالكود الجديد: عاد القديم");
                    plan.StopService();
                    Restore(plan, backupDir, replaced);
                    plan.StartService();
                    return Outcome.RolledBack;
                }
            }

            Say($"حُدّث {shipped.Count} ملفاً");
            return Outcome.Updated;
        }
        catch (Exception ex)
        {
            Say("تعذّر التحديث: " + ex.Message);
            // إن كانت ملفات قد استُبدلت: نعيد القديم ونشغّل الخدمة، فلا نترك محلاً بلا خدمة.
            try { if (replaced.Count > 0) { Restore(plan, backupDir, replaced); plan.StartService(); } } catch { }
            return Outcome.Failed;
        }
    }

    /// <summary>ملفات الحزمة: نسبية بالعمق، أبجدياً لتظهر في السجل على نمط واحد.</summary>
    internal static List<string> ShippedFiles(string codeDir) =>
        Directory.EnumerateFiles(codeDir, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(codeDir, path))
            .Where(rel => !BelongsToShop(rel))
            .OrderBy(rel => rel, StringComparer.Ordinal)
            .ToList();

    /// <summary>ما يخص المحل ولا يُشحن مطلقاً: .env والسرّ والمفاتيح وقواعد البيانات وعناصر التشغيل.</summary>
    internal static bool BelongsToShop(string rel)
    {
        // Folders are matched on the first path segment only, so "data/x.js" is excluded but
        // "src/data/x.js" ships; names are matched on the last segment, ignoring case.
        var parts = rel.Split('\\', '/');
        var name = parts[^1].ToLowerInvariant();
        return parts[0].ToLowerInvariant() == "node_modules"
            || parts[0].ToLowerInvariant() == "logs"
            || parts[0].ToLowerInvariant() == "config"
            || parts[0].ToLowerInvariant() == "data"
            || name.StartsWith(".env", StringComparison.Ordinal)
            || name == ".jwtsecret"
            || name == "db.key"
            || name.EndsWith(".db", StringComparison.Ordinal)
            || name.EndsWith(".db-wal", StringComparison.Ordinal)
            || name.EndsWith(".db-shm", StringComparison.Ordinal);
    }

    /// <summary>
    /// For each replaced file, copies the backup back when it differs, or deletes the file when no
    /// backup exists because the shipped copy was new.
    /// </summary>
    private static void Restore(Plan plan, string backupDir, List<string> replaced)
    {
        foreach (var rel in replaced)
        {
            var target = Path.Combine(plan.ApiDir, rel);
            var saved = Path.Combine(backupDir, rel);
            if (File.Exists(saved))
            {
                if (!SameBytes(saved, target)) File.Copy(saved, target, overwrite: true);
            }
            else if (File.Exists(target))
            {
                File.Delete(target);
            }
        }
    }

    /// <summary>
    /// False when b is missing; equal lengths are required before both files are read fully and
    /// their SHA-256 hashes compared, and a must exist or FileInfo.Length throws.
    /// </summary>
    private static bool SameBytes(string a, string b) =>
        File.Exists(b) && new FileInfo(a).Length == new FileInfo(b).Length &&
        SHA256.HashData(File.ReadAllBytes(a)).AsSpan().SequenceEqual(SHA256.HashData(File.ReadAllBytes(b)));

    /// <summary>المكتبات التي تطلبها الحزمة ليست في النسخة المثبّتة: لا نمضي وحدنا.</summary>
    internal static bool HasShippedLibraries(string installedPackage, string shippedPackage) =>
        !Dependencies(shippedPackage).Except(Dependencies(installedPackage)).Any();

    /// <summary>
    /// Entries become "name=version" strings, so a version change counts as a missing library:
    /// shipped express=^4.19 against installed express=^4.18 blocks the update; no dependencies
    /// gives an empty list, and a missing or malformed file throws, which Run reports as Failed.
    /// </summary>
    private static List<string> Dependencies(string packageJson)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(packageJson));
        return doc.RootElement.TryGetProperty("dependencies", out var deps)
            ? deps.EnumerateObject().Select(d => $"{d.Name}={d.Value.GetString()}").OrderBy(s => s, StringComparer.Ordinal).ToList()
            : [];
    }

    /// <summary>
    /// Takes the first "PORT=" line whose value parses as an integer; a missing file or no such
    /// line falls back to 3365, the same default MobileConfigWriter writes.
    /// </summary>
    private static int ReadPort(string apiDir)
    {
        try
        {
            foreach (var line in File.ReadAllLines(Path.Combine(apiDir, ".env")))
                if (line.StartsWith("PORT=", StringComparison.Ordinal) &&
                    int.TryParse(line[5..].Trim(), out var port))
                    return port;
        }
        catch { }
        return 3365;
    }

    /// <summary>الخادم يجب أن يجيب فعلاً، لا أن تقول الخدمة إنها «تعمل».</summary>
    internal static bool AnswersHealth(int port, int attempts, TimeSpan wait)
    {
        // Only a 2xx reply counts, connection errors and timeouts are swallowed, and the wait also
        // follows the last failed try; the calls block, so this belongs on Run's background
        // thread.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        for (int i = 0; i < attempts; i++)
        {
            try
            {
                using var response = http.GetAsync($"http://127.0.0.1:{port}/api/health").GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode) return true;
            }
            catch { }
            System.Threading.Thread.Sleep(wait);
        }
        return false;
    }

    private static void StopAndWait()
    {
        // Polls the service state every 500 ms for up to 40 rounds, about 20 seconds, and returns
        // whether or not STOPPED was reached.
        Sc("stop " + ServiceName);
        for (int i = 0; i < 40 && !Stopped(); i++)
            System.Threading.Thread.Sleep(500);
    }

    private static bool Stopped()
    {
        var output = ScOutput("query " + ServiceName);
        // A null output, meaning sc.exe could not be run, is also treated as stopped.
        return output is null || output.Contains("STOPPED", StringComparison.Ordinal);
    }

    private static int Sc(string arguments)
    {
        // Standard output is drained before waiting so a full pipe cannot block sc.exe; the result
        // is -1 if it has not exited within 15 s.
        using var process = StartSc(arguments);
        process.StandardOutput.ReadToEnd();
        process.WaitForExit(15000);
        return process.HasExited ? process.ExitCode : -1;
    }

    private static string? ScOutput(string arguments)
    {
        try
        {
            using var process = StartSc(arguments);
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(15000);
            return output;
        }
        catch { return null; }
    }

    /// <summary>
    /// Output is redirected so Sc and ScOutput can read it, and no console window appears.
    /// </summary>
    private static Process StartSc(string arguments) =>
        Process.Start(new ProcessStartInfo("sc.exe", arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true
        })!;
}
