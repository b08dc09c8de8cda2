/*
 * Builds a support bundle off the calling thread. It writes a system report and copies the allowed
 * logs from the program folder, the messaging-service log folder, a shared application-data folder
 * and the installer logs in the temp folder into a new temp staging folder. It then zips that
 * folder to the desktop and deletes it. Every file goes through IsAllowed and CopyTail, so only
 * .log files and listed names are taken, and any file over PerFileCap keeps only its tail.
 * Failures on a single file or folder go into notes, which become collect-notes.txt inside the
 * zip. Only cancellation, or a failure while creating the staging folder or writing the zip,
 * reaches the caller as an exception.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace pos_app.Shared.Services.Diagnostics;

/// <summary>
/// يجمع كل ما يحتاجه الدعم بنقرة واحدة: تقرير النظام + سجلات التطبيق وخدمة الواتساب
/// وسجل المثبّت. يضغط المجموعة إلى ملف واحد سهل الإرسال.
///
/// ضبط الحجم مقصود: السجل قد ينمو، فنأخذ آخر
/// <see cref="PerFileCap"/> من كل ملف بدل نسخه كاملاً. ‏<c>users.db</c> و<c>.env</c>
/// <b>لا يُجمعان</b>: الأول قد يكون قيد الاستخدام فيُسبب قفل SQLite، والثاني يحوي مفاتيح
/// وأسراراً لا تُرسل في حزمة تشخيص.
/// </summary>
public static class DiagnosticsCollector
{
    /// <summary>الحد الأقصى لكل ملف سجل — 1 ميجابايت من الخلف كافٍ لتشخيص الأخطاء الأخيرة.</summary>
    private const long PerFileCap = 1_000_000;

    /// <summary>الملفات المسموح بجمعها — قائمة بيضاء صريحة، لا "كل شيء".</summary>
    private static readonly string[] AllowedTxtNames = { "whatsapp_log.txt", "edition.txt" };

    /// <summary>
    /// الملفات المحظورة صراحة ولو كان امتدادها مسموحاً.
    /// معظمها لا ينتهي بـ.log فلا يُلتقط أصلاً، لكنها هنا كي يبقى هذا صحيحاً
    /// حتى لو تغيّرت القائمة البيضاء يوماً: لا مفاتيح في الحزمة.
    /// </summary>
    private static readonly string[] DeniedNames =
    {
        "db.key", "db.key.prev", "backup.dat", "license.lic", "dbconfig.dat",
        "cloud.env", "api-key.txt", "appsettings.json", "keys.enc", "creds.json",
        "license.lic.bak", "appsettings.json.bak",
    };

    /// <summary>امتدادات لا تُلتقط مطلقاً (المفاتيح، الأغلفة، قواعد البيانات).</summary>
    private static readonly string[] DeniedExtensions =
    {
        ".pem", ".enc", ".key", ".pfx", ".db",
    };

    /// <summary>يبني الحزمة ويرجع مسار ZIP الناتج على سطح المكتب (أو في مجلد البرنامج إن تعذّر سطح المكتب).</summary>
    public static async Task<string> CollectAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // The token passed to Task.Run only prevents a start that was already cancelled. Once the
        // work runs, cancellation is seen only at the explicit checks between steps, and the
        // finally block still removes the staging folder.
        return await Task.Run(() =>
        {
            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // Staging lives in the temp folder, so the desktop only ever receives the finished
            // zip.
            var staging = Path.Combine(Path.GetTempPath(), "Torromex-Diag-" + stamp);
            var notes = new StringBuilder();

            Directory.CreateDirectory(staging);

            try
            {
                // —— 1) التقرير —— نجلبه أوّلاً لأنه الأهم وأقل عرضة للفشل.
                progress?.Report("جارٍ فحص حالة النظام...");
                ct.ThrowIfCancellationRequested();
                try
                {
                    File.WriteAllText(
                        Path.Combine(staging, "report.txt"),
                        DiagnosticsReport.Build(),
                        Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    // A failed report is recorded but does not stop the run; the bundle is still
                    // built from the logs.
                    notes.AppendLine("report.txt فشل: " + ex.Message);
                }

                // —— 2) سجلات التطبيق —— من مجلد البرنامج نفسه.
                progress?.Report("جارٍ جمع سجلات النظام...");
                ct.ThrowIfCancellationRequested();
                CopyLogs(appDir, Path.Combine(staging, "app-logs"), notes, recurse: false);

                // —— 3) سجلات خدمة الواتساب —— في مجلد الخدمة داخل مجلد البرنامج.
                progress?.Report("جارٍ جمع سجلات خدمة الواتساب...");
                ct.ThrowIfCancellationRequested();
                CopyLogs(Path.Combine(appDir, "whatsapp-service", "logs"),
                         Path.Combine(staging, "whatsapp-service-logs"), notes, recurse: false);

                // سجلات الخلفية — تكتب في ProgramData لا قرب exe.
                CopyLogs(Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            "Torromex"),
                         Path.Combine(staging, "programdata-logs"), notes, recurse: false);

                // —— 4) سجل المثبّت —— لأن سبب فشل الترقية غالباً في التثبيت لا في الإقلاع.
                progress?.Report("جارٍ جمع سجل التثبيت...");
                ct.ThrowIfCancellationRequested();
                CopySetupLogs(Path.Combine(staging, "setup-logs"), notes);

                // The notes file is only written when something was recorded, including folders
                // that do not exist.
                if (notes.Length > 0)
                {
                    try { File.WriteAllText(Path.Combine(staging, "collect-notes.txt"), notes.ToString(), Encoding.UTF8); }
                    catch { }
                }

                // —— 5) الضغط —— قبل حذف مجلد التجميع المؤقت.
                progress?.Report("جارٍ ضغط الحزمة...");
                ct.ThrowIfCancellationRequested();
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop))
                    desktop = appDir; // سطح مكتب محذوف/مُعاد توجيهه لشبكة: نسقط إلى مجلد البرنامج.

                var machine = SanitizeName(Environment.MachineName);
                var zipPath = Path.Combine(desktop, $"Torromex-تشخيص-{machine}-{stamp}.zip");
                // CreateFromDirectory throws if the target file exists, so an earlier zip with the
                // same name is removed first.
                if (File.Exists(zipPath)) File.Delete(zipPath);
                // With includeBaseDirectory set to false, entries sit at the zip root (report.txt,
                // app-logs/…). The UTF-8 entry encoding keeps non-ASCII file names intact.
                ZipFile.CreateFromDirectory(staging, zipPath, CompressionLevel.Optimal, false, Encoding.UTF8);

                return zipPath;
            }
            finally
            {
                // Runs on success, failure and cancellation alike; a delete that fails leaves the
                // folder behind without affecting the result.
                try { Directory.Delete(staging, true); } catch { }
            }
        }, ct).ConfigureAwait(false);
    }

    /// <summary>يرفض الممنوع اسماً أو امتداداً، ولا يقبل إلا ملفات .log والأسماء في القائمة البيضاء.</summary>
    private static bool IsAllowed(string fileName)
    {
        var lower = fileName.ToLowerInvariant();
        var ext = Path.GetExtension(lower);

        // The deny checks run before any allow rule, so a denied name or extension always loses.
        // For example, backup.dat is rejected by name, Service.LOG is accepted, and notes.txt is
        // rejected because it is not listed.
        if (DeniedNames.Any(d => string.Equals(d, lower, StringComparison.OrdinalIgnoreCase)))
            return false;
        if (DeniedExtensions.Contains(ext))
            return false;

        if (ext == ".log") return true;
        if (AllowedTxtNames.Any(a => string.Equals(a, lower, StringComparison.OrdinalIgnoreCase)))
            return true;
        return false;
    }

    /// <summary>ينسخ ملفات السجل المسموحة من مجلد إلى آخر، مع الاكتفاء بالذيل لو كان الملف ضخماً.</summary>
    private static void CopyLogs(string sourceDir, string destDir, StringBuilder notes, bool recurse)
    {
        try
        {
            if (!Directory.Exists(sourceDir))
            {
                notes.AppendLine($"(المجلد غير موجود: {sourceDir})");
                return;
            }

            Directory.CreateDirectory(destDir);
            // CollectAsync always passes recurse: false, so only top-level files are read.
            var opt = recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

            foreach (var file in Directory.GetFiles(sourceDir, "*", opt))
            {
                try
                {
                    var name = Path.GetFileName(file);
                    if (!IsAllowed(name)) continue;
                    CopyTail(file, Path.Combine(destDir, name), notes);
                }
                catch (Exception ex)
                {
                    // An error on one file is noted and the loop moves on to the next file.
                    notes.AppendLine($"{file}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            notes.AppendLine($"{sourceDir}: {ex.Message}");
        }
    }

    /// <summary>
    /// ينسخ ملفاً كاملاً إن كان دون الحد، وإلا آخر <see cref="PerFileCap"/> منه مسبوقاً بعلامة —
    /// الذيل (لا الرأس) هو موضع الخطأ الذي يُفحص. العلامة تضاف في الرأس كي لا تضيع في السطر المقطوع أولاً.
    /// </summary>
    private static void CopyTail(string src, string dest, StringBuilder notes)
    {
        // Sharing ReadWrite and Delete lets the file open while another writer is still appending
        // to it or rotating it, as AppLog's writer does.
        using var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var len = input.Length;
        if (len <= PerFileCap)
        {
            using var output = new FileStream(dest, FileMode.Create, FileAccess.Write);
            input.CopyTo(output);
            return;
        }

        // قراءة النهاية بالبايت ثم إسقاط السطر الأول (مقطوع بطبيعة القطع).
        input.Seek(len - PerFileCap, SeekOrigin.Begin);
        using var outStream = new FileStream(dest, FileMode.Create, FileAccess.Write);
        using var writer = new StreamWriter(outStream, Encoding.UTF8);
        writer.WriteLine($"\u200F[اقتُطع للحفاظ على حجم الحزمة — الحجم الأصلي {len / 1_048_576.0:F1} MB، هذا آخر ~1 MB]");
        writer.Flush();

        // BOM detection is off because reading starts mid-file, where no byte-order mark can
        // appear.
        using var reader = new StreamReader(input, Encoding.UTF8, false);
        reader.ReadLine(); // أول سطر مقطوع إلى ما بعد حدود الذيل، غالباً

        string? line;
        while ((line = reader.ReadLine()) != null) writer.WriteLine(line);
    }

    /// <summary>
    /// يجمع سجل المثبّت — من آخر 12 سجلاً مرتبّة بالزمن، ويأخذ أحدث اثنين منها فقط.
    /// <b>لا</b> يلتقط سجلات غيرنا من %TEMP%: المجلد مشترك مع كل تطبيق على الجهاز، وما ليس لنا
    /// لا يخصّ صحة البرنامج. نأخذ ما يحوي اسمنا في ترويسته فقط.
    /// </summary>
    private static void CopySetupLogs(string destDir, StringBuilder notes)
    {
        try
        {
            // Takes the 12 most recently written installer logs in the temp folder, newest first,
            // before any content check.
            var candidates = Directory.GetFiles(Path.GetTempPath(), "Setup Log*.txt")
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTime)
                .Take(12)
                .ToArray();

            Directory.CreateDirectory(destDir);
            int kept = 0;
            foreach (var fi in candidates)
            {
                // لا نأخذ إلا ما يخصّنا: ملف لا ترويستنا فيه لا فائدة منه وقد يحوي بيانات أخرى.
                try
                {
                    using var peek = new StreamReader(fi.FullName);
                    var head = new StringBuilder();
                    // Up to six lines are read as the header, and the file is only accepted if
                    // they contain the product name, compared without case.
                    for (int i = 0; i < 6 && !peek.EndOfStream; i++) head.AppendLine(peek.ReadLine());
                    // Closes the file before CopyTail opens it again.
                    peek.Close();
                    if (!head.ToString().Contains("Torromex", StringComparison.OrdinalIgnoreCase)) continue;

                    CopyTail(fi.FullName, Path.Combine(destDir, fi.Name), notes);
                    kept++;
                    // Candidates are newest first, so stopping at two keeps the two newest
                    // matching logs.
                    if (kept >= 2) break; // الأحدث فقط: الأقدم ضجيج في الرسالة
                }
                catch (Exception ex)
                {
                    notes.AppendLine($"{fi.Name}: {ex.Message}");
                }
            }
            // Having no matching installer log is noted but is not treated as an error.
            if (kept == 0) notes.AppendLine("(لم يوجد سجل مثبّت للمنارة في %TEMP%)");
        }
        catch (Exception ex)
        {
            notes.AppendLine("setup-logs: " + ex.Message);
        }
    }

    private static string SanitizeName(string s)
    {
        var bad = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder();
        // Replaces each character that is invalid in a file name with an underscore, so a machine
        // name such as POS/1 becomes POS_1 in the zip name.
        foreach (var c in s) sb.Append(bad.Contains(c) ? '_' : c);
        return sb.ToString();
    }
}
