/*
 * Checks a signed per-channel update manifest, downloads and hash-verifies the installer, backs up
 * the local SQLite database and launches an elevated updater process. CheckAsync fetches the
 * manifest and its detached signature and verifies an ECDSA P-256 signature over the raw bytes
 * before parsing anything. It then validates the fields, stores the manifest in Latest and leaves
 * the version comparison to Decide. ApplyAsync refuses versions below MinVersion, calls
 * DownloadVerifiedInstallerAsync, checks disk space, snapshots pos.db, copies the updater to the
 * temp folder and waits for it to write an alive flag. When the static test hooks are set, they
 * replace the network check, download, backup and launch steps, and FreeBytesOf replaces disk
 * measurement.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace pos_app.Shared.Services;

/// <summary>المانيفست الموقّع الذي ينشره السيرفر (updates/latest-*.json).</summary>
public sealed class UpdateManifest
{
    /// <summary>
    /// Must parse with Version.TryParse or CheckAsync returns Error; Decide compares only
    /// Major.Minor.Build, and the text also goes into the cached installer's file name.
    /// </summary>
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";          // رابط المثبّت الكامل
    /// <summary>
    /// Must be exactly 64 hex characters; its first 8 characters, lowercased, form part of the
    /// cached installer file name.
    /// </summary>
    public string Sha256 { get; set; } = "";        // بصمة المثبّت (hex) — مُتحقَّق منها
    /// <summary>
    /// Zero turns off the length checks in the download loop and also causes any partial file to be
    /// discarded, since any existing length exceeds it.
    /// </summary>
    public long SizeBytes { get; set; }
    /// <summary>
    /// If this fails to parse, IsBelowMinVersion treats the current version as not too old.
    /// </summary>
    public string MinVersion { get; set; } = "1.0.0";
    public bool Mandatory { get; set; }
    public string NotesAr { get; set; } = "";
    public string ReleasedAt { get; set; } = "";
}

/// <summary>
/// Reached only through Instance because the constructor is private; Latest is the only mutable
/// instance state.
/// </summary>
public sealed class UpdateService
{
    /// <summary>المفتاح العام (P-256 SPKI PEM) للتحقق من توقيع المانيفست.</summary>
    internal const string PublicKeyPem = @"-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEWf7emexSoKmedVeORlo6VvXg4+71
aeiZ173k0Sbum3Ri4f6rEeHmCJspsObFQG1mMspel9QMazvG+DEtexCPmQ==
-----END PUBLIC KEY-----";

    /// <summary>
    /// IsAllowedUrl accepts this exact host or any subdomain of it, compared after lowercasing.
    /// </summary>
    private const string AllowedHost = "torromex.com";
    /// <summary>
    /// Used only for the small manifest and signature requests, with a 40-second total timeout and
    /// no-cache request headers.
    /// </summary>
    private readonly HttpClient _http;
    private readonly HttpClient _dl; // عميل التحميل: بلا مهلة كلّية (نحترم CancellationToken)

    private UpdateService()
    {
        // AllowAutoRedirect — يتبع أي إعادة توجيه من السيرفر بدل أن يفشل.
        // الأمان محفوظ: نتحقّق من النطاق + SHA ولا نُقايض الثقة بالمسار.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true })
        {
            Timeout = TimeSpan.FromSeconds(40),
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Torromex-Updater");
        // Asks intermediaries not to serve a stored copy; CheckAsync also appends a changing query
        // string for the same purpose.
        _http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };

        // The download client has no no-cache headers and no client-wide timeout; it relies on the
        // 15-minute per-attempt limit in DownloadVerifiedInstallerAsync.
        _dl = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true })
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan, // الإلغاء عبر ct + مهلة لكل محاولة
        };
        _dl.DefaultRequestHeaders.UserAgent.ParseAdd("Torromex-Updater");
    }

    /// <summary>قناة التحديث: network لقاعدة SQL Server، وsinglepc لغير ذلك.</summary>
    private static string UpdateChannel =>
        string.Equals(App.CurrentDatabaseType, "SqlServer", StringComparison.OrdinalIgnoreCase)
            ? "network" : "singlepc";

    /// <summary>
    /// Both URLs follow UpdateChannel, so a SQL Server install and a single-PC install read
    /// different manifests and signatures; the host is the maker's cloud address.
    /// </summary>
    private static string ManifestUrl    => $"{pos_app.Services.ConfigurationService.CloudAddress()}/updates/latest-{UpdateChannel}.json";
    private static string ManifestSigUrl => $"{pos_app.Services.ConfigurationService.CloudAddress()}/updates/latest-{UpdateChannel}.json.sig";

    /// <summary>
    /// The single shared instance; its two HttpClient objects live for the whole process.
    /// </summary>
    public static UpdateService Instance { get; } = new();

    /// <summary>بديل الفحص في الاختبارات — يُعيد نتيجة الفحص بدون شبكة.</summary>
    internal static Func<UpdateCheckResult>? CheckForTest;

    /// <summary>بديل تنزيل المثبّت في الاختبارات.</summary>
    internal static Func<UpdateManifest, Task<string>>? DownloadForTest;

    /// <summary>بديل النسخة الاحتياطية قبل التحديث في الاختبارات.</summary>
    internal static Func<PreUpdateBackupStatus>? BackupForTest;

    /// <summary>بديل إطلاق المُحدّث في الاختبارات.</summary>
    internal static Func<UpdateApplyResult>? LaunchForTest;

    /// <summary>هامش مساحة إضافي على قرص المجلد المؤقت فوق حجم التنزيل.</summary>
    private const long UnpackMarginBytes = 600L * 1024 * 1024;

    /// <summary>الحدّ الأدنى للمساحة الحرة على قرص التثبيت.</summary>
    private const long InstallDriveFloorBytes = 200L * 1024 * 1024;

    /// <summary>الإصدار الحالي من التجميع (Major.Minor.Build).</summary>
    public Version CurrentVersion
    {
        get
        {
            try
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return v == null ? new Version(1, 0, 0) : new Version(v.Major, v.Minor, v.Build);
            }
            catch { return new Version(1, 0, 0); }
        }
    }

    /// <summary>آخر مانيفست تم جلبه.</summary>
    public UpdateManifest? Latest { get; private set; }
    /// <summary>
    /// Null until CheckAsync has validated a manifest or SetLatestForTest has assigned one.
    /// </summary>
    public string? LatestVersionText => Latest?.Version;

    // ─────────────────────── الفحص ───────────────────────

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        // A set hook short-circuits everything, so Latest is not updated.
        if (CheckForTest is not null) return CheckForTest();
        try
        {
            // كسر التخزين المحلي/الوسيط: نطلب نسخة طازجة دائماً
            string bust = $"?_={DateTime.UtcNow.Ticks}";
            byte[] manifestBytes;
            byte[] sigBytes;
            try
            {
                // The two files are fetched one after the other. Hitting the 40-second limit
                // surfaces as a cancellation and is reported as Offline, the same as a network
                // error.
                manifestBytes = await _http.GetByteArrayAsync(ManifestUrl + bust, ct).ConfigureAwait(false);
                sigBytes = await _http.GetByteArrayAsync(ManifestSigUrl + bust, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return UpdateCheckResult.Offline; }
            catch (HttpRequestException) { return UpdateCheckResult.Offline; }

            // 1) قبل فكّ أي حقل: تحقّق من التوقيع على البايتات الخام حرفيًا
            if (!VerifyManifestSignature(manifestBytes, sigBytes))
            {
                Log("توقيع المانيفست غير صالح — تجاهُل آمن");
                // Returns Error rather than Offline, so a bad or mismatched signature is reported
                // apart from a network failure, and no field is ever read from unverified bytes.
                return UpdateCheckResult.Error;
            }

            UpdateManifest? m;
            try
            {
                // Case-insensitive matching lets the JSON use camelCase keys such as minVersion.
                m = JsonSerializer.Deserialize<UpdateManifest>(manifestBytes,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch { return UpdateCheckResult.Error; }
            // An empty Version, Url or Sha256 is rejected; any other missing field keeps its
            // default, for example MinVersion 1.0.0.
            if (m == null || string.IsNullOrWhiteSpace(m.Version)
                          || string.IsNullOrWhiteSpace(m.Url) || string.IsNullOrWhiteSpace(m.Sha256))
                return UpdateCheckResult.Error;

            // 2) نصّ الإصدار لازم يُفسَّر كإصدار
            if (!Version.TryParse(m.Version, out _)) return UpdateCheckResult.Error;

            // 3) رابط مؤمَّن فقط
            if (!IsAllowedUrl(m.Url))
            {
                Log("رابط المثبّت غير مسموح: " + m.Url);
                return UpdateCheckResult.Error;
            }

            // 4) SHA بصيغة صحيحة
            if (m.Sha256.Length != 64 || !IsHex(m.Sha256)) return UpdateCheckResult.Error;

            // Assigned before Decide, so Latest holds the manifest even when the result is
            // TooOldForUpdate or UpToDate.
            Latest = m;
            return Decide(CurrentVersion, m);
        }
        catch (Exception ex)
        {
            // يُسجَّل الخطأ ليُعرف لماذا سقط الفحص
            Log("CheckAsync error: " + ex.Message);
            // Any other exception is logged and becomes Error, so the check itself does not throw
            // unless a test hook throws.
            return UpdateCheckResult.Error;
        }
    }

    // ─────────────────────── التنزيل والتحقّق ───────────────────────

    /// <summary>تنزيل المثبّت إلى مجلد مؤقت: استئناف الملف الجزئي، محاولات متكررة
    /// مع انتظار متزايد، مهلة 15 دقيقة لكل محاولة، ثم تحقّق الحجم وSHA-256
    /// قبل إعادة تسمية الملف الجزئي.</summary>
    public async Task<string> DownloadVerifiedInstallerAsync(
        UpdateManifest m,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        if (m == null) throw new ArgumentNullException(nameof(m));
        // Rechecked here because this method accepts any manifest, not only one validated by
        // CheckAsync.
        if (!IsAllowedUrl(m.Url)) throw new InvalidOperationException("رابط التحديث غير مسموح");

        // The same temp folder is used by ApplyAsync for the updater copy and the alive flag.
        string dir = Path.Combine(Path.GetTempPath(), "TorromexUpdate");
        Directory.CreateDirectory(dir);
        // Version 2.1.0 with a hash starting 3FA9C2D1 gives Setup-2.1.0-3fa9c2d1.exe, so a changed
        // installer for the same version gets a new name; a hash shorter than 8 characters throws
        // here.
        string stem = m.Sha256.Trim().ToLowerInvariant()[..8];
        string finalPath = Path.Combine(dir, $"Setup-{m.Version}-{stem}.exe");
        string partPath = finalPath + ".part";

        CleanupStaleParts(dir, Path.GetFileName(partPath)); // ملفات جزئية من تحديثات سابقة (نحتفظ بملفنا لو وُجد)

        // كاش: مثبّت سليم سابقاً نُعيد استخدامه (لا تنزيل مكرّر عند إعادة الفتح)
        if (File.Exists(finalPath) && await FileSha256Matches(finalPath, m.Sha256, ct).ConfigureAwait(false))
        {
            progress?.Report(1);
            return finalPath;
        }

        // The temp drive needs SizeBytes plus 600 MB and the install drive needs 200 MB; a
        // shortage throws an IOException with a user-facing message before any download starts.
        EnsureDiskSpace(dir, m.SizeBytes);

        Exception? last = null;
        // Any failure other than caller cancellation, including the 15-minute attempt timeout, is
        // logged and retried after a wait.
        const int Attempts = 8;
        for (int attempt = 1; attempt <= Attempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // Cancels on the caller's token or after 15 minutes; the catch filter below checks ct,
            // not actx, to tell the two apart.
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            attemptCts.CancelAfter(TimeSpan.FromMinutes(15)); // مهلة لكل محاولة
            var actx = attemptCts.Token;
            try
            {
                // The resume offset is the current length of the partial file.
                long existing = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
                if (existing > m.SizeBytes) { existing = 0; SafeDelete(partPath); } // أكبر من المعلن → يبدأ من الصفر

                using var req = new HttpRequestMessage(HttpMethod.Get, m.Url);
                if (existing > 0) req.Headers.Range = new RangeHeaderValue(existing, null); // استئناف على نفس الملف

                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed to disk instead of buffered in memory.
                using var resp = await _dl.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, actx)
                    .ConfigureAwait(false);
                // Only a 206 reply counts as a resume; a 200 reply to a range request carries the
                // whole file, so the partial file is dropped and rewritten from the start.
                bool resuming = existing > 0 && resp.StatusCode == System.Net.HttpStatusCode.PartialContent;
                if (existing > 0 && !resuming && (resp.IsSuccessStatusCode || resp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable))
                { existing = 0; SafeDelete(partPath); } // السيرفر لم يجب الجزء → تنزيل كامل
                // Called after the resume decision, so a 416 reply to a range request has already
                // deleted the partial file before the retry; other error replies keep it.
                resp.EnsureSuccessStatusCode();

                long? contentLen = resp.Content.Headers.ContentLength;
                if (contentLen is null)
                    throw new IOException("Content-Length مفقود — رفض (قد يكون الملف تغيّر)");
                // 30 MB on disk plus a Content-Length of 70 MB gives 100 MB, which must equal
                // SizeBytes; otherwise the partial file is deleted and the next attempt starts
                // over.
                long totalLen = existing + contentLen.Value;
                if (m.SizeBytes > 0 && totalLen != m.SizeBytes)
                {
                    SafeDelete(partPath); // الملف على السيرفر تغيّر عن المانيفست → تنزيل كامل من الصفر
                    throw new IOException($"الطول الكلّي غير متطابق ({totalLen} ≠ {m.SizeBytes})");
                }

                // Append keeps the resumed bytes and Create truncates when starting from zero;
                // FileShare.None keeps other writers off the partial file.
                await using (var src = await resp.Content.ReadAsStreamAsync(actx).ConfigureAwait(false))
                await using (var dst = new FileStream(partPath, resuming ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, FileShare.None, 64 * 1024))
                {
                    var buffer = new byte[64 * 1024];
                    long done = existing;
                    int read;
                    while ((read = await src.ReadAsync(buffer, actx).ConfigureAwait(false)) > 0)
                    {
                        await dst.WriteAsync(buffer.AsMemory(0, read), actx).ConfigureAwait(false);
                        done += read;
                        // Capped at 0.999 so that 1 is reported only after the hash check and
                        // rename succeed.
                        if (totalLen > 0) progress?.Report(Math.Min(0.999, (double)done / totalLen));
                    }
                }

                // Measured after both streams are disposed, so every buffered byte is counted.
                long actual = new FileInfo(partPath).Length;
                if (m.SizeBytes > 0 && actual != m.SizeBytes)
                    throw new IOException($"حجم غير متطابق: {actual} ≠ {m.SizeBytes}");
                // Hashing uses ct rather than actx, so the 15-minute attempt limit cannot cut
                // short the hash of a large file.
                if (!await FileSha256Matches(partPath, m.Sha256, ct).ConfigureAwait(false))
                {
                    // A hash mismatch discards the whole file, while a size mismatch above keeps
                    // it for the next attempt to resume or discard.
                    SafeDelete(partPath);
                    throw new CryptographicException("بصمة SHA-256 غير مطابقة");
                }

                // Any older file with this name is removed first, because File.Move without
                // overwrite fails when the destination exists.
                SafeDelete(finalPath);
                File.Move(partPath, finalPath);
                progress?.Report(1);
                return finalPath;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                last = ex;
                Log($"محاولة تنزيل {attempt}/{Attempts} فشلت: {ex.Message}");
                // انتظار متزايد مع تفاوت بسيط قبل المحاولة التالية
                double waitSec = Math.Min(20, attempt * 3) + (DateTime.UtcNow.Millisecond % 1000) / 1000.0 * 2.0;
                // The wait grows by 3 s per attempt up to 20 s, plus up to 2 s taken from the
                // clock's milliseconds: attempt 4 waits 12 to 14 s, and attempt 7 and later wait
                // 20 to 22 s.
                try { await Task.Delay(TimeSpan.FromSeconds(waitSec), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
            }
        }
        // The last attempt's error becomes the inner exception.
        throw new IOException($"فشل تنزيل التحديث بعد {Attempts} محاولات", last);
    }

    // ─────────────────────── النسخة الاحتياطية قبل التحديث ───────────────────────

    /// <summary>نسخة احتياطية من pos.db قبل التحديث في مجلد pre-update-backup؛
    /// لا حاجة لها حين لا توجد قاعدة بيانات محلية.</summary>
    internal static PreUpdateBackupStatus CreatePreUpdateBackup(string baseDir)
    {
        string sourceDb = Path.Combine(baseDir, "pos.db");
        // With no pos.db in the base folder there is nothing local to protect, so the update may
        // proceed.
        if (!File.Exists(sourceDb)) { Log("لا توجد pos.db محلّية (SQL Server/Cashier) — تخطّي النسخ"); return PreUpdateBackupStatus.NotNeeded; }
        // A null result from SnapshotDatabase maps to Failed, which stops ApplyAsync unless
        // continueWithoutBackup is set.
        return SnapshotDatabase(sourceDb, Path.Combine(baseDir, "pre-update-backup")) == null ? PreUpdateBackupStatus.Failed : PreUpdateBackupStatus.Done;
    }

    /// <summary>لقطة من قاعدة SQLite عبر VACUUM INTO إلى ملف جديد ثم التحقق من وجود جداول فيه؛
    /// عند الفشل تُحذف الملفات المؤقتة ويُعاد null.</summary>
    internal static string? SnapshotDatabase(string dbPath, string backupDir)
    {
        // Declared outside the try so the catch can delete whatever partial snapshot was created.
        string? tempPath = null;
        try
        {
            Directory.CreateDirectory(backupDir);
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            tempPath = Path.Combine(backupDir, "pos_" + stamp + ".db");
            // Snapshots taken within the same second get a numbered suffix, first _2, then _3.
            int collision = 2;
            while (File.Exists(tempPath)) { tempPath = Path.Combine(backupDir, $"pos_{stamp}_{collision}.db"); collision++; }

            long tableCount = 0;
            // Pooling is off so each file handle is released when its connection is disposed.
            using (var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + dbPath + ";Pooling=False"))
            {
                conn.Open();
                // ApplyKey runs here and again on the snapshot connection, so the copy is opened
                // the same way as the source.
                PosDeviceKey.ApplyKey(conn);
                using var cmd = conn.CreateCommand();
                // VACUUM INTO writes a compacted, consistent copy to a new file in one statement
                // and needs a target that does not already exist, which the collision loop
                // ensures.
                cmd.CommandText = "VACUUM INTO $path";
                cmd.Parameters.AddWithValue("$path", tempPath);
                // Allows up to 600 seconds for a large database.
                cmd.CommandTimeout = 600;
                cmd.ExecuteNonQuery();
            }

            // Reopening the copy read-only and counting its tables shows that it can be read with
            // the key and is not empty.
            using (var v = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + tempPath + ";Pooling=False;Mode=ReadOnly"))
            {
                v.Open();
                PosDeviceKey.ApplyKey(v);
                using var cmd = v.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table'";
                tableCount = Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
            }

            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

            // Zero tables counts as a failed backup, so the catch deletes the copy and the method
            // returns null.
            if (tableCount <= 0) throw new IOException("لقطة ما قبل التحديث فارغة");

            // Pruning runs only after a good snapshot, so a failed backup never removes older
            // ones.
            PruneOldBackups(backupDir, keep: 7);
            Log($"نسخة احتياطية ذرّية قبل التحديث: {tempPath} ({tableCount} جدولاً، مشفّرة: {!PosDeviceKey.IsPlaintext(tempPath)})");
            return tempPath;
        }
        catch (Exception ex)
        {
            Log("فشل النسخ الاحتياطي قبل التحديث: " + ex.Message);
            if (tempPath != null)
            {
                try { Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); } catch { }
                // Also removes the side files SQLite may create next to a database.
                foreach (var p in new[] { tempPath, tempPath + "-wal", tempPath + "-shm", tempPath + "-journal" })
                    SafeDelete(p);
            }
            return null;
        }
    }

    /// <summary>
    /// Keeps the 7 newest snapshots by last write time and deletes older ones only once they are at
    /// least 24 hours old; with 10 files, each of the 3 oldest goes only if it is a day old. Errors
    /// are ignored.
    /// </summary>
    private static void PruneOldBackups(string dir, int keep)
    {
        try
        {
            var olds = new DirectoryInfo(dir).GetFiles("pos_*.db");
            System.Array.Sort(olds, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc)); // الأحدث أولاً
            var now = DateTime.UtcNow;
            for (int i = keep; i < olds.Length; i++)
                if ((now - olds[i].LastWriteTimeUtc).TotalHours >= 24) // لا تُحذف لقطات أحدث من 24 ساعة
                {
                    SafeDelete(olds[i].FullName);
                    SafeDelete(olds[i].FullName + "-wal");
                    SafeDelete(olds[i].FullName + "-shm");
                }
        }
        catch {  }
    }

    // ─────────────────────── التطبيق ───────────────────────

    /// <summary>تنزيل المثبّت والتحقق منه، ثم فحص المساحة والنسخ الاحتياطي، ثم إطلاق
    /// المُحدّث بصلاحية مرفوعة وانتظار تأكيد انطلاقه حتى 10 ثوانٍ؛ بدون التأكيد
    /// يستمر التطبيق في العمل.</summary>
    public async Task<UpdateApplyResult> ApplyAsync(UpdateManifest m, IProgress<double>? progress = null,
        bool continueWithoutBackup = false, CancellationToken ct = default)
    {
        if (m == null) throw new ArgumentNullException(nameof(m));
        // حارس أخير: إصدار دون الأدنى يُرفض قبل التنزيل أصلاً
        if (IsBelowMinVersion(CurrentVersion, m))
            throw new InvalidOperationException(TooOldText);

        // A set test hook replaces the download. ConfigureAwait(true) keeps the continuations on
        // the calling context, such as the WPF UI thread.
        string setup = await (DownloadForTest?.Invoke(m)
            ?? DownloadVerifiedInstallerAsync(m, progress, ct)).ConfigureAwait(true);
        // فحص المساحة قبل النسخة الاحتياطية وإطلاق المُحدّث
        EnsureDiskSpace(Path.GetDirectoryName(setup)!, 0);

        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        // Runs on a thread-pool thread because VACUUM INTO can take minutes.
        var backup = BackupForTest?.Invoke() ?? await Task.Run(() => CreatePreUpdateBackup(baseDir)).ConfigureAwait(true);
        // NotNeeded and Done both continue; Failed continues only when the caller passes
        // continueWithoutBackup.
        if (backup == PreUpdateBackupStatus.Failed && !continueWithoutBackup)
        {
            Log("تعذّرت النسخة الاحتياطية قبل التحديث — توقّف التحديث");
            return UpdateApplyResult.BackupFailed;
        }

        // This hook is checked after the backup, so tests still go through the download and backup
        // steps.
        if (LaunchForTest != null) return LaunchForTest();

        string updaterSrc = Path.Combine(baseDir, "Torromex.Updater.exe");
        if (!File.Exists(updaterSrc))
            throw new FileNotFoundException("ملف المُحدّث غير موجود — أعِد التثبيت", updaterSrc);

        string tempDir = Path.Combine(Path.GetTempPath(), "TorromexUpdate");
        string updaterDst = Path.Combine(tempDir, "Torromex.Updater.exe");
        string appExe = Path.Combine(baseDir, "pos_app.exe");

        // نسخ المُحدّث إلى المجلد المؤقت وحذف علم الانطلاق القديم
        string aliveFlag = Path.Combine(tempDir, "updater-alive.flag");
        // The updater runs from a copy in the temp folder. Deleting the old flag first means only
        // a flag written after this launch counts as confirmation.
        await Task.Run(() =>
        {
            Directory.CreateDirectory(tempDir);
            CopyWithRetry(updaterSrc, updaterDst);
            SafeDelete(aliveFlag);
        }).ConfigureAwait(true);

        // Passes the quoted installer path, the quoted app executable path and this process's id.
        // UseShellExecute with the runas verb requests elevation through the UAC prompt.
        var psi = new ProcessStartInfo
        {
            FileName = updaterDst,
            Arguments = $"\"{setup}\" \"{appExe}\" {Environment.ProcessId}",
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = tempDir,
        };
        // 1223 is the Windows error code for a cancelled elevation prompt; other Win32 errors
        // reach the caller.
        try { Process.Start(psi); }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // المستخدم رفض UAC — لم يبدأ شيء والتطبيق يستمر
            Log("المستخدم رفض رفع الصلاحية (UAC) — إلغاء التحديث، التطبيق يستمر");
            return UpdateApplyResult.NotStarted;
        }

        // تأكيد الانطلاق: علم يكتبه المُحدّث عند البدء — بدونه لا يُغلق التطبيق
        for (int i = 0; i < 40; i++) // حتى 10 ثوانٍ
        {
            // Polls every 250 ms, 40 times, about 10 seconds; only a flag found in that window
            // returns Launched, which tells the caller it may close.
            if (File.Exists(aliveFlag))
            {
                Log("المُحدّث أكّد انطلاقه — التطبيق سيُغلق الآن بأمان");
                return UpdateApplyResult.Launched;
            }
            // Cancelling ct stops the wait early and falls through to NotStarted.
            try { await Task.Delay(250, ct).ConfigureAwait(true); } catch (OperationCanceledException) { break; }
        }
        Log("⚠ المُحدّث لم يؤكّد انطلاقه خلال 10s — إلغاء آمن، التطبيق يستمر يعمل");
        return UpdateApplyResult.NotStarted; // لم يُغلق التطبيق
    }

    /// <summary>نسخ مع إعادة محاولة — الملف الهدف قد يكون مقفلاً لحظياً</summary>
    private static void CopyWithRetry(string src, string dst)
    {
        Exception? last = null;
        // Four tries with sleeps of 400, 800, 1200 and 1600 ms after each failure; after the
        // fourth, the last error is wrapped in an IOException.
        for (int i = 0; i < 4; i++)
        {
            try { File.Copy(src, dst, overwrite: true); return; }
            catch (Exception ex) { last = ex; Thread.Sleep(400 * (i + 1)); }
        }
        throw new IOException("تعذّر تجهيز المُحدّث: " + last?.Message, last);
    }

    private static void CleanupStaleParts(string dir, string keepName)
    {
        try
        {
            // Deletes partial downloads of other installers and keeps the one named keepName so it
            // can still be resumed; errors are ignored.
            foreach (var f in Directory.GetFiles(dir, "Setup-*.exe.part"))
                if (!string.Equals(Path.GetFileName(f), keepName, StringComparison.OrdinalIgnoreCase))
                    SafeDelete(f);
        }
        catch { }
    }

    // ─────────────────────── التحقق ───────────────────────

    private static bool VerifyManifestSignature(byte[] manifestBytes, byte[] sigBytes)
    {
        try
        {
            // The signature file holds base64 text; whitespace such as a trailing newline is
            // trimmed before decoding.
            string b64 = Encoding.UTF8.GetString(sigBytes).Trim();
            byte[] sig = Convert.FromBase64String(b64);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(PublicKeyPem);
            // Checks an SHA-256 ECDSA signature in DER form over the exact downloaded bytes; bad
            // base64, a bad key or a wrong format all end as false through the catch.
            return ecdsa.VerifyData(manifestBytes, sig,
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception ex)
        {
            Log("VerifyManifestSignature error: " + ex.Message);
            return false;
        }
    }

    private static async Task<bool> FileSha256Matches(string path, string expectedHex, CancellationToken ct)
    {
        // Cancellation passes through to the caller; a missing or unreadable file returns false.
        try
        {
            using var sha = SHA256.Create();
            // Reads with a 1 MB buffer and lets other readers open the file while it is hashed.
            await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            byte[] hash = await sha.ComputeHashAsync(fs, ct).ConfigureAwait(false);
            string got = Convert.ToHexString(hash).ToLowerInvariant();
            // Both sides are trimmed and lowercased, so an upper-case hash in the manifest still
            // matches.
            return string.Equals(got, expectedHex.Trim().ToLowerInvariant(), StringComparison.Ordinal);
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }

    private static bool IsAllowedUrl(string url)
    {
        // Requires an absolute https URL. The host test below needs a dot before the allowed host,
        // so a host that only ends with the same letters is refused.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        if (u.Scheme != Uri.UriSchemeHttps) return false;
        var host = u.Host.ToLowerInvariant();
        return host == AllowedHost || host.EndsWith("." + AllowedHost, StringComparison.Ordinal);
    }

    private static bool IsHex(string s)
    {
        // Accepts both letter cases; an empty string returns true, but CheckAsync's 64-character
        // length check runs first.
        foreach (char c in s)
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
        return true;
    }

    private static void SafeDelete(string path)
    {
        // Missing files and delete errors, such as a locked file, are ignored.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static void Log(string msg)
    {
        try
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var path = System.IO.Path.Combine(dir, "update.log");
            // تدوير السجل عند تجاوز ~1MB حتى لا يكبر بلا حدّ
            try { var _fi = new FileInfo(path); if (_fi.Exists && _fi.Length > 1_000_000L) {
                var _old = path + ".old"; if (File.Exists(_old)) File.Delete(_old); File.Move(path, _old); } }
            catch { }
            // Each line carries a local time stamp; any failure while logging is swallowed so
            // logging never stops an update.
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}\n");
        }
        catch { }
    }

    // ─────────── الإصدار الأقدم من الحد الأدنى ───────────

    /// <summary>رسالة تُعرض حين يكون الإصدار الحالي أقدم من minVersion في المانيفست.</summary>
    internal static string TooOldText =>
        "إصدارك قديم ولا يُحدَّث من هنا.\nلتركيب الإصدار الأحدث تواصل مع الدعم، واتساب: " + "0" + "218900000000".Substring(3);

    /// <summary>هل الإصدار الحالي أقدم من minVersion في المانيفست.</summary>
    internal bool IsTooOld(UpdateManifest m) => IsBelowMinVersion(CurrentVersion, m);

    // ─────────── أدوات الاختبار والقرار ───────────

    /// <summary>تعيين آخر مانيفست في الاختبارات.</summary>
    internal void SetLatestForTest(UpdateManifest m) => Latest = m;

    /// <summary>قرار الفحص: أقدم من الأدنى / تحديث متاح / محدَّث.
    /// مفصول عن CheckAsync لكي يُختبَر بلا شبكة.</summary>
    internal static UpdateCheckResult Decide(Version current, UpdateManifest m)
    {
        // Checked before the versions are compared, so a too-old install gets TooOldForUpdate even
        // when a newer release exists.
        if (IsBelowMinVersion(current, m))
        {
            Log($"الإصدار الحالي {current} أقدم من minVersion {m.MinVersion}");
            return UpdateCheckResult.TooOldForUpdate;
        }
        if (!Version.TryParse(m.Version, out var remote)) return UpdateCheckResult.Error;
        var r = new Version(remote.Major, remote.Minor, Math.Max(0, remote.Build));
        return r > current ? UpdateCheckResult.UpdateAvailable : UpdateCheckResult.UpToDate;
    }

    /// <summary>الإصدار الحالي أقدم من minVersion (إن كان minVersion قابلاً للتفسير).</summary>
    internal static bool IsBelowMinVersion(Version current, UpdateManifest m)
        => Version.TryParse(m.MinVersion, out var minv) && current < minv;

    /// <summary>حساب نقص المساحة: قرص المجلد المؤقت يحتاج حجم التنزيل + هامش،
    /// وقرص التثبيت يحتاج حدّاً أدنى ثابتاً. يُعيد رسالة للمستخدم أو null.
    /// مفصول عن قياس الأقراص لكي يُختبَر بلا نظام ملفات حقيقي.</summary>
    internal static string? DiskShortage(string tempRoot, long tempFree, string appRoot, long appFree, long downloadBytes)
    {
        // A 150 MB download needs 750 MB free on the temp drive, and ApplyAsync's call with 0
        // needs 600 MB. The install drive always needs 200 MB. The temp drive is checked first, so
        // only one shortage is reported.
        long tempNeed = downloadBytes + UnpackMarginBytes;
        if (tempFree < tempNeed) return ShortageText(tempRoot, tempNeed, tempFree);
        if (appFree < InstallDriveFloorBytes) return ShortageText(appRoot, InstallDriveFloorBytes, appFree);
        return null;
    }

    /// <summary>
    /// Sizes are whole megabytes, rounded down, and a trailing backslash is removed from the root,
    /// so C:\ is shown as C:.
    /// </summary>
    private static string ShortageText(string root, long need, long have)
        => "المساحة غير كافية لإتمام التحديث.\n"
         + $"المطلوب نحو {need / (1024 * 1024)} ميغابايت، والمتاح {have / (1024 * 1024)} ميغابايت على القرص {root.TrimEnd('\\')}\n"
         + "يرجى تفريغ بعض المساحة ثم إعادة المحاولة.";

    /// <summary>قياس المساحة الحرة ورمي IOException برسالة للمستخدم عند النقص.</summary>
    private static void EnsureDiskSpace(string tempDir, long downloadBytes)
    {
        string? msg;
        // Any failure while resolving roots or measuring space, or an empty root, skips the check
        // instead of blocking the update; only a measured shortage throws.
        try
        {
            string tempRoot = Path.GetPathRoot(Path.GetFullPath(tempDir))!;
            string appRoot = Path.GetPathRoot(Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory))!;
            if (string.IsNullOrEmpty(tempRoot) || string.IsNullOrEmpty(appRoot)) return;
            msg = DiskShortage(tempRoot, FreeBytesOf(tempRoot), appRoot, FreeBytesOf(appRoot), downloadBytes);
        }
        catch { return; }
        if (msg != null) throw new IOException(msg);
    }

    /// <summary>قياس المساحة الحرة لجذر قرص — قابل للاستبدال في الاختبارات.</summary>
    internal static Func<string, long> FreeBytesOf = root => new DriveInfo(root).AvailableFreeSpace;
}
