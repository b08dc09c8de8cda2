/*
 * Makes encrypted off-site copies of the shop database and stages restores from them. The daily
 * and manual runs share one gate and read credentials that are protected at machine scope. They
 * then snapshot the SQLite file with VACUUM INTO, or run a SQL Server BACKUP, and encrypt the
 * result with a 32-byte key. The copy goes to a URL pre-signed by the admin server, passes through
 * a thin-copy rule, and is followed by a confirm call. Restores are downloaded, decrypted and
 * integrity-checked into a pending file plus a flag file. ApplyPendingRestoreIfAny must run at
 * startup before any pooled connection opens; it writes that content into pos.db after taking a
 * dated safety copy, and that safety copy feeds a one-step undo staged through the same pending
 * slot.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// Cloud backup. The shop machine pushes one AES-256 encrypted copy per day through a pre-signed
    /// URL minted by the licensing server, lists the stored copies, and stages restores that are
    /// applied at the next startup before any database connection opens.
    /// </summary>
    public static class CloudBackupService
    {
        /// <summary>
        /// Sent as the keep value in every confirm request made after an upload; the same constant
        /// is used by the nightly and the manual paths, for both SQLite and SQL Server.
        /// </summary>
        public const int PlanKeepCopies = 3;

        /// <summary>
        /// BaseUrl returns this value unless servers.json names a "backup" address; the presign,
        /// confirm, list and download requests are all posted under it.
        /// </summary>
        private const string DefaultAdminBaseUrl = "https://admin.backup-portal.example";

        /// <summary>
        /// Receives strings of the form "name|pool=...|ctx=..." from TraceCore; anything it throws
        /// is swallowed, so a test hook can never break a backup run.
        /// </summary>
        internal static Action<string>? TraceForTest;
        /// <summary>
        /// Incremented atomically by every TakePlainSnapshot call, so a test can tell whether a run
        /// reached the snapshot step.
        /// </summary>
        internal static int SnapshotsTaken;
        /// <summary>
        /// When non-null, CurrentMode returns it unchanged; MaybeRunDailyCoreAsync reads the
        /// configuration manager directly and so does not consult it.
        /// </summary>
        internal static string? ModeOverride;
        /// <summary>
        /// When set, ListBackupsAsync returns its list at once, before the credentials are even
        /// loaded and without any network call.
        /// </summary>
        internal static Func<List<BackupItem>>? ListForTest;
        /// <summary>
        /// When set, DownloadBackupAsync calls it with the copy key, the target path and the token
        /// instead of asking for a signed link and downloading; it must write the encrypted file
        /// itself.
        /// </summary>
        internal static Func<string, string, CancellationToken, Task>? DownloadForTest;

        /// <summary>
        /// Number of bytes ResetWalFiles zeroes at the start of a -shm file it cannot delete; a
        /// -shm shorter than this is zeroed in full through Math.Min.
        /// </summary>
        private const int WalIndexHeadersBytes = 96;
        /// <summary>
        /// Number of dated pre-restore copies KeepPreviousSafety leaves on disk; with three, the
        /// fourth-newest dated file and older ones are deleted.
        /// </summary>
        private const int SafetyCopiesKept = 3;

        // ==================================================================
        // credential storage (DPAPI, machine scope)
        // ==================================================================

        /// <summary>
        /// Flags word inside a DPAPI blob: the <see cref="DataProtectionScope.LocalMachine"/> bit marks a
        /// blob that any user on this computer can open.
        /// </summary>
        private const uint DpapiLocalMachineFlag = 0x4;
        /// <summary>
        /// Byte position of the flags word read by IsMachineScoped; a blob shorter than 44 bytes
        /// (40 plus a 4-byte uint) counts as not machine scoped.
        /// </summary>
        private const int DpapiFlagsOffset = 40;
        /// <summary>
        /// Process-wide; it is set before the re-protect attempt, so a rewrite that keeps failing
        /// is tried only once per process.
        /// </summary>
        private static bool _credMoveTried;
        /// <summary>
        /// Limits the unreadable-credentials warning to one per process; a successful
        /// SaveCredentials clears it so a later failure is reported again.
        /// </summary>
        private static bool _credUnreadableSaid;

        /// <summary>
        /// Reads the little-endian uint at offset 40 and tests bit 0x4: flags 0x5 give true, flags
        /// 0x1 give false.
        /// </summary>
        internal static bool IsMachineScoped(byte[] blob) =>
            blob.Length >= DpapiFlagsOffset + sizeof(uint)
            && (BinaryPrimitives.ReadUInt32LittleEndian(blob.AsSpan(DpapiFlagsOffset)) & DpapiLocalMachineFlag) != 0;

        /// <summary>
        /// A blank key or token returns without touching the file. Both values are trimmed before
        /// serialising, and any failure is only logged, so callers learn the outcome through
        /// IsConfigured or CredentialsUnreadable rather than an exception.
        /// </summary>
        public static void SaveCredentials(string keyHex, string token)
        {
            if (string.IsNullOrWhiteSpace(keyHex) || string.IsNullOrWhiteSpace(token)) return;
            try
            {
                var json = JsonSerializer.Serialize(new CredDto { KeyHex = keyHex.Trim(), Token = token.Trim() });
                WriteCredFile(Encoding.UTF8.GetBytes(json));
                // Clearing the flag lets a file that later turns unreadable be reported again.
                _credUnreadableSaid = false;
                Log("حُفظت بيانات اعتماد النسخ الاحتياطي (DPAPI)");
            }
            catch (Exception ex) { Log("تعذّر حفظ بيانات الاعتماد: " + ex.Message); }
        }

        /// <summary>Write the shop key with <see cref="DataProtectionScope.LocalMachine"/>: a different
        /// Windows account on the same computer could never open a per-user <c>CurrentUser</c> file.</summary>
        private static void WriteCredFile(byte[] plain)
        {
            // Protected with no extra entropy and at machine scope, so any account on this
            // computer can unprotect the file.
            var blob = ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine);
            // The blob goes to a .tmp file first and is flushed to disk with Flush(true), so a
            // crash during the write never leaves a half-written backup.dat.
            var tmp = CredFile + ".tmp";
            using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                f.Write(blob, 0, blob.Length);
                f.Flush(true);
            }
            // Replaces the existing credential file in one move, with overwrite allowed.
            File.Move(tmp, CredFile, true);
        }

        /// <summary>Reads and decrypts the stored credentials; null when the file is absent, incomplete
        /// or cannot be opened.</summary>
        private static CredDto? LoadCredentials()
        {
            try
            {
                // An absent file returns null without logging, so a machine that is not activated
                // yet stays quiet.
                if (!File.Exists(CredFile)) return null;
                var blob = File.ReadAllBytes(CredFile);
                var plain = ProtectedData.Unprotect(blob, null, DataProtectionScope.LocalMachine);
                var dto = JsonSerializer.Deserialize<CredDto>(Encoding.UTF8.GetString(plain));
                // Both fields are required; a file that decrypts but lacks either one counts as no
                // credentials, and SayUnreadable is not called.
                if (dto == null || string.IsNullOrWhiteSpace(dto.KeyHex) || string.IsNullOrWhiteSpace(dto.Token)) return null;
                // Migration runs only after a clean decrypt and parse, so only content that was
                // readable is re-protected.
                MoveToMachineScope(blob, plain);
                return dto;
            }
            catch (Exception ex) { SayUnreadable(ex.Message); return null; }
        }

        /// <summary>Credentials not yet protected at machine scope are re-protected once, the next time
        /// they are read cleanly, so no user has to re-activate.</summary>
        private static void MoveToMachineScope(byte[] blob, byte[] raw)
        {
            // Nothing to do when the blob already carries the machine flag or an attempt was
            // already made in this process.
            if (_credMoveTried || IsMachineScoped(blob)) return;
            _credMoveTried = true;
            try
            {
                WriteCredFile(raw);
                Log("نُقلت بيانات اعتماد النسخ إلى نطاق الجهاز");
            }
            catch (Exception ex) { Log("تعذّر نقل بيانات الاعتماد إلى نطاق الجهاز: " + ex.Message); }
        }

        /// <summary>Reports an unreadable credential file once, in the backup log and the startup log.</summary>
        private static void SayUnreadable(string reason)
        {
            // Once per process: the first unreadable read reports, later ones stay silent.
            if (_credUnreadableSaid) return;
            _credUnreadableSaid = true;
            var msg = "توقّف النسخ السحابي: ملف بيانات الاعتماد لا يُقرأ على هذا المستخدم، أعد التفعيل لتشغيل النسخ (" + reason + ")";
            Log(msg);
            // A failure while writing the startup log is swallowed, so reporting never throws into
            // LoadCredentials.
            try { StartupLog.Write("CloudBackup", msg); } catch { }
        }

        /// <summary>True while a credential file exists but cannot be read.</summary>
        public static bool CredentialsUnreadable => File.Exists(CredFile) && LoadCredentials() == null;

        /// <summary>Test-only: the once-only flags are process-wide, so a suite that creates and deletes
        /// fixture files resets them between fixtures.</summary>
        internal static void ForgetCredentialNotesForTest() { _credMoveTried = false; _credUnreadableSaid = false; }

        /// <summary>
        /// Every state file here lives in LicenseFileStore.RuntimeDirectory: credentials, last-run
        /// state, thin note, pending restore, safety copies, applied record and log.
        /// </summary>
        private static string BaseDir => LicenseFileStore.RuntimeDirectory;
        private static string CredFile => Path.Combine(BaseDir, "backup.dat");
        /// <summary>
        /// Holds the yyyy-MM-dd of the last successful run; the daily path returns early when it
        /// equals today.
        /// </summary>
        private static string StateFile => Path.Combine(BaseDir, "backup.state");
        /// <summary>
        /// Holds "newSize|largestCloud" written by WriteThinNote and parsed back by
        /// ReadThinWarning.
        /// </summary>
        private static string ThinNoteFile => Path.Combine(BaseDir, "backup.thin");
        internal static string DbPath => Path.Combine(BaseDir, "pos.db");

        /// <summary>
        /// Ten-minute timeout for the small JSON calls; the file transfers use the separate
        /// six-hour client.
        /// </summary>
        private static HttpClient CreateClient()
        {
            var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Torromex-Backup");
            return http;
        }

        /// <summary>
        /// Shared for presign, confirm, list and download-link requests, so connections are reused
        /// across runs.
        /// </summary>
        private static readonly HttpClient Http = CreateClient();

        /// <summary>
        /// One slot. The daily and manual runs both wait on it with a zero timeout, so a second run
        /// gives up at once instead of queueing behind the first.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);

        /// <summary>True when the credential file exists.</summary>
        public static bool IsConfigured => File.Exists(CredFile);

        /// <summary>
        /// Each call reads and decrypts the file again; nothing is cached, so a re-saved key is
        /// picked up on the next call.
        /// </summary>
        public static string? GetShopToken() => LoadCredentials()?.Token;
        public static string? GetShopKeyHex() => LoadCredentials()?.KeyHex;

        /// <summary>
        /// Records whether the work runs on a pool thread and under which synchronization context,
        /// so tests can check that Task.Run moved it off the caller's context.
        /// </summary>
        private static void TraceCore(string name)
        {
            try { TraceForTest?.Invoke($"{name}|pool={Thread.CurrentThread.IsThreadPoolThread}|ctx={SynchronizationContext.Current?.GetType().Name ?? "none"}"); } catch { }
        }

        /// <summary>
        /// Task.Run keeps the synchronous snapshot and encryption work off the caller's context,
        /// for example the WPF UI thread.
        /// </summary>
        public static Task MaybeRunDailyAsync(CancellationToken ct = default) =>
            Task.Run(() => MaybeRunDailyCoreAsync(ct));

        private static async Task MaybeRunDailyCoreAsync(CancellationToken ct)
        {
            TraceCore("daily");
            // Zero-timeout wait: if a manual or another daily run holds the gate, this run simply
            // returns.
            if (!await Gate.WaitAsync(0, ct).ConfigureAwait(false)) return;
            try
            {
                // Runs first so leftovers from a crashed run are gone before the free-space check
                // counts the temp drive.
                CleanupStaleTempFiles();
                var creds = LoadCredentials();
                if (creds == null) return; // not activated yet — nothing to do, silently
                string mode;
                // If the configuration cannot be read, an existing pos.db implies SinglePc;
                // otherwise the mode is empty and the run falls through to the client branch and
                // does nothing.
                try { mode = pos_app.Configuration.DatabaseConfigManager.GetCurrentMode(); }
                catch { mode = File.Exists(DbPath) ? "SinglePc" : ""; }
                var today = DateTime.Now.ToString("yyyy-MM-dd");
                var last = ReadState();
                // ReadState returns "" when there is no state file, which never equals today, so a
                // first run goes ahead.
                if (last == today) return; // already done today
                // Before the shop's chosen hour, run only to catch up a missed day.
                int dailyHour = -1;
                try { dailyHour = SettingsService.Load().Backup.DailyHour; } catch { }
                // The hour rule applies only for a DailyHour of 0 to 23. With the hour set to 20
                // and the time 09:00, a copy made yesterday means waiting; no copy, an unreadable
                // date or a copy two days old means catching up now. Any other value, including
                // the -1 used when settings fail to load, never waits.
                if (dailyHour is >= 0 and <= 23 && DateTime.Now.Hour < dailyHour)
                {
                    // An empty or unparsable state date fails TryParse, so it is treated as a
                    // missed day.
                    if (last != null && DateTime.TryParse(last, out var lastDay)
                        && (DateTime.Now.Date - lastDay.Date).Days <= 1)
                        return; // yesterday's copy exists: wait for the hour
                    Log($"لم تُنجَز نسخة أمس — نسخ تعويضي فوري بلا انتظار الساعة {dailyHour:00}:00");
                }
                // The mode selects the pipeline; client machines return without writing state,
                // since the server machine makes the copy.
                if (mode == "SinglePc")
                {
                    if (!File.Exists(DbPath)) return;
                    await BackupOnceAsync(creds.KeyHex, creds.Token, today, ct).ConfigureAwait(false);
                }
                else if (mode == "Server")
                {
                    await BackupSqlServerOnceAsync(creds.KeyHex, creds.Token, today, ct).ConfigureAwait(false);
                }
                else
                {
                    return; // نسخة Client — النسخ يتم من جهاز السيرفر
                }
                // State is written only after the pipeline returns without throwing, so a failed
                // day keeps the old date and the next call retries. A thin-copy skip still counts
                // as done here; only the manual path turns it into a failure.
                WriteState(today);
                Log($"نسخة احتياطية سحابية ناجحة ليوم {today} (وضع {mode})");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Log("تخطّي النسخ اليوم (سيُعاد لاحقاً): " + ex.Message); }
            finally { Gate.Release(); }
        }

        /// <summary>
        /// Wires the production pieces into the shared pipeline: a presign for this date, a fresh
        /// ThinAwareUpload, a confirm with PlanKeepCopies, and the machine's thin note file.
        /// </summary>
        private static Task<BackupThinRule.Verdict> BackupOnceAsync(string keyHex, string token, string date, CancellationToken ct) =>
            BackupSqliteGuardedAsync(DbPath, keyHex, ct => PresignAsync(token, date, ct),
                NewThinUpload(), ct => ConfirmAsync(token, PlanKeepCopies, ct), ThinNoteFile, ct);

        /// <summary>The SQLite backup pipeline shared by the nightly run and the manual button: records
        /// whether the database holds sales, uploads through the thin-copy rule, prunes the cloud copies
        /// and writes the thin-copy note.</summary>
        internal static async Task<BackupThinRule.Verdict> BackupSqliteGuardedAsync(string dbPath, string keyHex,
            Func<CancellationToken, Task<string>> presign, ThinAwareUpload thin,
            Func<CancellationToken, Task> prune, string notePath, CancellationToken ct)
        {
            // Measured on the live database before the snapshot; a read failure reports false,
            // which counts as having sales.
            thin.NoSales = SqliteHasNoSales(dbPath);
            // The upload delegate is thin.UploadAsync, so the thin-copy rule decides whether the
            // PUT actually happens.
            await BackupSqliteCoreAsync(dbPath, keyHex, presign, thin.UploadAsync, ct).ConfigureAwait(false);
            // The prune delegate and Log are handed to FinishAsync, which decides whether to
            // confirm and prune for this verdict.
            await thin.FinishAsync(prune, Log, ct).ConfigureAwait(false);
            // Written after FinishAsync, so the note reflects the final verdict; an Upload verdict
            // deletes any older note.
            WriteThinNote(thin, notePath);
            return thin.Verdict;
        }

        /// <summary>
        /// The stopwatch starts just before the first presign. If snapshot and encryption took 90 s
        /// a new URL is requested; after 30 s the first URL is reused.
        /// </summary>
        private static async Task<string> FreshUrlAsync(string url, Stopwatch since,
            Func<CancellationToken, Task<string>> presign, CancellationToken ct)
        {
            // A URL minted before a long snapshot may have expired: presign again once a minute has passed.
            if (since.Elapsed > TimeSpan.FromSeconds(60)) url = await presign(ct).ConfigureAwait(false);
            return url;
        }

        internal static async Task BackupSqliteCoreAsync(string dbPath, string keyHex,
            Func<CancellationToken, Task<string>> presign, Func<string, string, CancellationToken, Task> upload, CancellationToken ct)
        {
            // The key must decode to exactly 32 bytes, which is 64 hex characters; text that is
            // not hex makes FromHexString throw before this check.
            var key = Convert.FromHexString(keyHex);
            if (key.Length != 32) throw new CryptographicException("مفتاح التشفير غير صالح (يجب 32 بايت)");
            // Free space is checked on the temp drive, where both the plain snapshot and the
            // encrypted file are written. The rule is twice the database size plus 200 MB, so a
            // 500 MB database needs 1.2 GB free.
            var dbSize = new FileInfo(dbPath).Length;
            var free = new DriveInfo(Path.GetPathRoot(Path.GetTempPath())!).AvailableFreeSpace;
            if (free < dbSize * 2 + 200_000_000L)
                throw new IOException($"مساحة القرص غير كافية للنسخ ({free / 1024 / 1024}MB حرّة مقابل قاعدة {dbSize / 1024 / 1024}MB)");

            // Started before the presign, so FreshUrlAsync measures the whole snapshot and
            // encryption time against the URL's age.
            var sincePresign = Stopwatch.StartNew();
            // The presign comes before the snapshot, so a refused token fails fast without
            // snapshot work.
            var url = await presign(ct).ConfigureAwait(false);
            // The alm-bak- prefix lets CleanupStaleTempFiles find these files after a crash; the
            // GUID keeps concurrent temp files apart.
            var tmpDb = Path.Combine(Path.GetTempPath(), $"alm-bak-{Guid.NewGuid():N}.db");
            var tmpEnc = tmpDb + ".enc";
            try
            {
                TakePlainSnapshot(dbPath, tmpDb);
                // Encrypted by StreamCrypto in 8 MB chunks; DecryptBackupFile recognises this
                // format by its 8-byte header.
                StreamCrypto.EncryptFile(tmpDb, tmpEnc, key, 8 * 1024 * 1024);
                DeleteSnapshotFiles(tmpDb); // once the encrypted file exists the plain snapshot is waste
                url = await FreshUrlAsync(url, sincePresign, presign, ct).ConfigureAwait(false);
                // The upload gets the URL as refreshed by FreshUrlAsync.
                await upload(url, tmpEnc, ct).ConfigureAwait(false);
            }
            finally
            {
                // Runs on success, failure and cancellation alike; deleting already-deleted files
                // is harmless because TryDelete ignores missing paths.
                DeleteSnapshotFiles(tmpDb);
                TryDelete(tmpEnc);
            }
        }

        /// <summary>Opens either format: the streaming format, recognised by its 8-byte header, or a
        /// single AES-GCM blob.</summary>
        internal static void DecryptBackupFile(string encPath, string outPath, string keyHex)
        {
            // Same 32-byte rule as for encryption; it runs before the file is opened.
            var key = Convert.FromHexString(keyHex);
            if (key.Length != 32) throw new CryptographicException("مفتاح التشفير غير صالح");

            // Only the first 8 bytes are read. A file shorter than that cannot be the stream
            // format and falls to the single-blob path, which rejects anything under 28 bytes.
            var magic = new byte[8];
            int got;
            using (var fs = new FileStream(encPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                got = fs.Read(magic);
            if (got == magic.Length && StreamCrypto.IsStreamFormat(magic))
            {
                StreamCrypto.DecryptFile(encPath, outPath, key);
                return;
            }
            // The single-blob format is read whole into memory and decrypted in one step.
            var plain = DecryptGcm(File.ReadAllBytes(encPath), keyHex);
            File.WriteAllBytes(outPath, plain);
        }

        /// <summary>A snapshot is the database file plus its -wal, -shm and -journal sidecars.</summary>
        private static void DeleteSnapshotFiles(string tmpDb)
        {
            // Each path goes through TryDelete, so missing or locked sidecars are skipped
            // silently.
            foreach (var path in new[] { tmpDb, tmpDb + "-wal", tmpDb + "-shm", tmpDb + "-journal" }) TryDelete(path);
        }

        /// <summary>Removes snapshot and restore files a crash left in the temp folder. Only files older
        /// than an hour go, so a backup or restore running right now keeps its own.</summary>
        internal static int CleanupStaleTempFiles()
        {
            // Returns the number of files removed, 0 when the listing itself fails.
            var removed = 0;
            try
            {
                // A file last written 59 minutes ago is kept; one written 61 minutes ago is
                // deleted.
                var cutoff = DateTime.Now.AddHours(-1);
                // Covers backup snapshots and encrypted uploads (alm-bak-) and restore downloads
                // and decrypted copies (alm-restore-). The self-test folder is a directory, which
                // EnumerateFiles never returns.
                foreach (var pattern in new[] { "alm-bak-*", "alm-restore-*" })
                {
                    foreach (var path in Directory.EnumerateFiles(Path.GetTempPath(), pattern))
                    {
                        try
                        {
                            if (File.GetLastWriteTime(path) >= cutoff) continue;
                            File.Delete(path); removed++;
                        }
                        catch { /* in use right now, or already gone: the next pass decides */ }
                    }
                }
                if (removed > 0) Log($"مُسحت {removed} ملفات مؤقتة قديمة للنسخ/الاستعادة (لقطة عملية سابقة)");
            }
            catch { /* cleanup never fails the job it is cleaning for */ }
            return removed;
        }

        /// <summary>Writes a consistent copy of the live database with VACUUM INTO and removes its
        /// encryption, so the uploaded copy can be restored with the backup key alone.</summary>
        internal static void TakePlainSnapshot(string dbPath, string tmpDb)
        {
            // Counted for tests before any work, so an attempt that later throws still counts.
            Interlocked.Increment(ref SnapshotsTaken);
            // Clears leftovers first because VACUUM INTO refuses a target file that already exists
            // with content.
            DeleteSnapshotFiles(tmpDb);
            // Pooling=False so the handle on the live database closes with the using block.
            using (var conn = new SqliteConnection("Data Source=" + dbPath + ";Pooling=False"))
            {
                conn.Open();
                // The live file may be encrypted, so the machine key is applied before VACUUM INTO
                // reads it; the copy comes out with the same encryption.
                PosDeviceKey.ApplyKey(conn);
                using var cmd = conn.CreateCommand();
                // Single quotes in the path are doubled so the path stays one SQL string literal.
                cmd.CommandText = "VACUUM INTO '" + tmpDb.Replace("'", "''") + "'";
                cmd.CommandTimeout = 600;
                cmd.ExecuteNonQuery();
            }
            // Releases every pooled handle before the snapshot file is inspected and reopened.
            SqliteConnection.ClearAllPools();
            // Only an encrypted snapshot is reopened and rekeyed.
            if (!PosDeviceKey.IsPlaintext(tmpDb))
            {
                using (var conn = new SqliteConnection("Data Source=" + tmpDb + ";Pooling=False"))
                {
                    conn.Open();
                    PosDeviceKey.ApplyKey(conn);
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "PRAGMA rekey=\"\"";
                    cmd.CommandTimeout = 600;
                    cmd.ExecuteNonQuery();
                }
                SqliteConnection.ClearAllPools();
            }
            // Re-checked after the rekey: an upload that still needed this machine's key could not
            // be restored with the backup key alone, so the run stops here.
            if (!PosDeviceKey.IsPlaintext(tmpDb))
                throw new IOException("تعذّر فكّ تشفير لقطة النسخ — أُلغي الرفع (نسخة غير قابلة للاستعادة)");
        }

        /// <summary>
        /// Same shape as the SQLite path but server-side: BACKUP to a shared folder, encrypt,
        /// upload through the thin rule, confirm, note. The verdict is returned to the caller.
        /// </summary>
        private static async Task<BackupThinRule.Verdict> BackupSqlServerOnceAsync(string keyHex, string token, string date, CancellationToken ct)
        {
            var key = Convert.FromHexString(keyHex);
            if (key.Length != 32) throw new CryptographicException("مفتاح التشفير غير صالح (يجب 32 بايت)");
            var serverIp = "127.0.0.1";
            try
            {
                var config = pos_app.Configuration.DatabaseConfigManager.LoadConfig();
                if (!string.IsNullOrWhiteSpace(config?.ServerIP)) serverIp = config.ServerIP;
            }
            catch { }
            var connStr = pos_app.Configuration.SqlServerDefaults.BuildConnectionString(serverIp);
            // Fixed database name; it is concatenated into the BACKUP statement, while the file
            // path goes in as a parameter.
            const string dbName = "i365POS";
            var sincePresign = Stopwatch.StartNew();
            // Presign before any disk work, as in the SQLite path, with the stopwatch already
            // running.
            var url = await PresignAsync(token, date, ct).ConfigureAwait(false);
            // The SQL Server service writes the .bak itself, so the file goes into a shared folder
            // it can write to rather than this user's temp folder.
            var dir = EnsureSharedBackupDir();
            // Date plus GUID in the name keeps repeated runs on the same day from colliding.
            var bakPath = Path.Combine(dir, $"alm-{date}-{Guid.NewGuid():N}.bak");
            var encPath = bakPath + ".enc";
            try
            {
                // Returns 0 when the size query fails, and a size of 0 turns the space check below
                // off.
                var dbSize = await GetDatabaseSizeBytesAsync(connStr, ct).ConfigureAwait(false);
                var free = new DriveInfo(Path.GetPathRoot(dir)!).AvailableFreeSpace;
                // Needs 2.3 times the database plus 500 MB: a 1 GB database needs about 2.8 GB
                // free on the backup folder's drive.
                if (dbSize > 0 && free < (long)(dbSize * 2.3) + 500_000_000L)
                    throw new IOException($"مساحة القرص غير كافية للنسخ ({free / 1024 / 1024}MB حرّة مقابل قاعدة {dbSize / 1024 / 1024}MB)");

                var sw = Stopwatch.StartNew();
                using (var conn = new Microsoft.Data.SqlClient.SqlConnection(connStr))
                {
                    await conn.OpenAsync(ct).ConfigureAwait(false);
                    using var cmd = conn.CreateCommand();
                    // COPY_ONLY leaves the server's own backup sequence untouched, INIT overwrites
                    // any backup set already in the file, and CHECKSUM has the server verify pages
                    // while writing.
                    cmd.CommandText = "BACKUP DATABASE [" + dbName + "] TO DISK = @path WITH COPY_ONLY, INIT, CHECKSUM";
                    cmd.Parameters.AddWithValue("@path", bakPath);
                    // One-hour command timeout for large databases.
                    cmd.CommandTimeout = 3600;
                    await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
                var bakSize = new FileInfo(bakPath).Length;
                Log($"BACKUP اكتمل: {bakSize / 1024 / 1024}MB في {sw.Elapsed.TotalSeconds:F0}ث");
                sw.Restart();
                // Encrypted in 8 MB chunks, then the plain .bak is deleted at once so it does not
                // sit on disk during the upload.
                StreamCrypto.EncryptFile(bakPath, encPath, key, 8 * 1024 * 1024);
                TryDelete(bakPath);
                Log($"التشفير التدفّقي اكتمل في {sw.Elapsed.TotalSeconds:F0}ث");
                url = await FreshUrlAsync(url, sincePresign, c => PresignAsync(token, date, c), ct).ConfigureAwait(false);
                var thin = NewThinUpload();
                // Unlike the SQLite path, the no-sales check runs after the backup and encryption;
                // a query failure reports false.
                thin.NoSales = await SqlServerHasNoSalesAsync(connStr, ct).ConfigureAwait(false);
                // The thin rule sees the encrypted file's size and decides whether to PUT it.
                await thin.UploadAsync(url, encPath, ct).ConfigureAwait(false);
                await thin.FinishAsync(c => ConfirmAsync(token, PlanKeepCopies, c), Log, ct).ConfigureAwait(false);
                WriteThinNote(thin, ThinNoteFile);
                return thin.Verdict;
            }
            finally
            {
                // Both files are removed on every exit path, including a BACKUP that failed
                // halfway.
                TryDelete(bakPath);
                TryDelete(encPath);
            }
        }

        /// <summary>Shared folder SQL Server writes its backup into; on first creation authenticated users
        /// get modify rights on it.</summary>
        private static string EnsureSharedBackupDir()
        {
            // A folder under CommonApplicationData shared by all accounts on the machine.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torromex", "backups");
            // Checked before CreateDirectory, so rights are added only when this call creates the
            // folder; an existing folder keeps whatever rights it has.
            var created = !Directory.Exists(dir);
            Directory.CreateDirectory(dir);
            if (created)
            {
                try
                {
                    var info = new DirectoryInfo(dir);
                    var security = info.GetAccessControl();
                    // Authenticated users get Modify, inherited by files and subfolders, so the
                    // SQL Server service account can write the .bak into it.
                    var users = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
                    security.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.Modify,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                    info.SetAccessControl(security);
                }
                catch (Exception ex) { Log("تعذّر ضبط صلاحيات مجلد النسخ (قد يعمل رغم ذلك): " + ex.Message); }
            }
            return dir;
        }

        /// <summary>
        /// Any failure, cancellation included, returns 0, which skips the space check instead of
        /// failing the backup.
        /// </summary>
        private static async Task<long> GetDatabaseSizeBytesAsync(string connStr, CancellationToken ct)
        {
            try
            {
                using var conn = new Microsoft.Data.SqlClient.SqlConnection(connStr);
                await conn.OpenAsync(ct).ConfigureAwait(false);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT CAST(SUM(CAST(size AS bigint)) * 8192 AS bigint) FROM sys.database_files WHERE type = 0";
                var result = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
                // size counts 8 KB pages of data files (type 0). With no rows SUM gives DBNull,
                // which is not a long, so the result is 0.
                return result is long size ? size : 0L;
            }
            catch { return 0L; }
        }

        /// <summary>PUTs the file to the pre-signed URL and compares the returned ETag with the local MD5.</summary>
        private static async Task UploadFileVerifiedAsync(string url, string path, CancellationToken ct)
        {
            // The MD5 is computed in its own pass over the file before the upload stream is
            // opened.
            string localMd5;
            using (var md5 = MD5.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
                localMd5 = Convert.ToHexString(await md5.ComputeHashAsync(fs, ct).ConfigureAwait(false)).ToLowerInvariant();

            var sw = Stopwatch.StartNew();
            using var upload = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
            // The file is streamed rather than loaded; ContentLength is set from the file so the
            // request carries an exact length.
            using var body = new StreamContent(upload, 64 * 1024);
            body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            body.Headers.ContentLength = upload.Length;
            using var resp = await HttpUpload.PutAsync(url, body, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                throw new IOException($"فشل الرفع {(int)resp.StatusCode}: {Trunc(text)}");
            }
            // Quotes are trimmed and the text lowercased to match the lowercase hex MD5.
            var etag = (resp.Headers.ETag?.Tag ?? "").Trim('"').ToLowerInvariant();
            // An empty ETag is accepted without comparison; only a present ETag that differs fails
            // the upload.
            if (!string.IsNullOrEmpty(etag) && etag != localMd5)
                throw new IOException("تحقق الرفع فشل: ETag " + etag + " لا يطابق MD5 المحلي " + localMd5);
            Log($"الرفع اكتمل ({upload.Length / 1024 / 1024}MB في {sw.Elapsed.TotalSeconds:F0}ث) — ETag مطابق");
        }

        private static HttpClient CreateUploadClient()
        {
            // Six-hour timeout for large uploads and downloads; the JSON calls keep their
            // ten-minute client.
            var http = new HttpClient { Timeout = TimeSpan.FromHours(6) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Torromex-Backup");
            return http;
        }

        private static void TryDelete(string path)
        {
            // Missing files are skipped and delete errors are swallowed, so cleanup never throws.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        // iv(12) + ciphertext(n) + tag(16)
        internal static byte[] EncryptGcm(byte[] plain, string keyHex)
        {
            var key = Convert.FromHexString(keyHex);
            if (key.Length != 32) throw new CryptographicException("مفتاح التشفير غير صالح (يجب 32 بايت)");
            int len = plain.Length;
            // A 100-byte input gives a 128-byte blob. The 12-byte nonce is random for every call,
            // so encrypting the same data twice never repeats a nonce under one key.
            var blob = new byte[12 + len + 16];
            RandomNumberGenerator.Fill(blob.AsSpan(0, 12));
            using var aes = new AesGcm(key, 16);
            aes.Encrypt(blob.AsSpan(0, 12), plain, blob.AsSpan(12, len), blob.AsSpan(12 + len, 16));
            return blob;
        }

        /// <summary>
        /// Posts the token and date; only a success response carrying a non-empty "url" string
        /// yields a URL, anything else throws IOException.
        /// </summary>
        private static async Task<string> PresignAsync(string token, string date, CancellationToken ct)
        {
            var body = JsonSerializer.Serialize(new PresignRequest { Token = token, Date = date });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(BaseUrl() + "/api/backup/presign", content, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new IOException($"تعذّر الحصول على رابط الرفع {(int)resp.StatusCode}: {Trunc(text)}");
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("url", out var u) && u.GetString() is { Length: > 0 } url)
                return url;
            throw new IOException("استجابة رابط الرفع غير صالحة");
        }

        /// <summary>
        /// Posts the token and keep count; a non-success status throws with at most 200 characters
        /// of the response body.
        /// </summary>
        private static async Task ConfirmAsync(string token, int keep, CancellationToken ct)
        {
            var body = JsonSerializer.Serialize(new ConfirmRequest { Token = token, Keep = keep });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(BaseUrl() + "/api/backup/confirm", content, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                throw new IOException($"confirm {(int)resp.StatusCode}: {Trunc(text)}");
            }
        }

        private static string BaseUrl() => pos_app.Services.ConfigurationService.Server("backup", DefaultAdminBaseUrl);

        /// <summary>Copies a live database with VACUUM INTO, keeping its encryption, so rows still in the
        /// -wal are carried along.</summary>
        internal static void SnapshotKeepingEncryption(string dbPath, string tmp)
        {
            // Leftovers are cleared because VACUUM INTO will not write over an existing file with
            // content.
            foreach (var path in new[] { tmp, tmp + "-wal", tmp + "-shm", tmp + "-journal" }) TryDelete(path);
            using var conn = new SqliteConnection("Data Source=" + dbPath + ";Pooling=False");
            conn.Open();
            PosDeviceKey.ApplyKey(conn);
            // Waits up to 15 s for a busy writer on the live database instead of failing at once.
            ExecPragma(conn, "PRAGMA busy_timeout=15000"); // activity owns the writer at most this long
            using var cmd = conn.CreateCommand();
            // Quotes in the path are doubled, as in TakePlainSnapshot; the copy keeps the machine
            // key because it is never rekeyed.
            cmd.CommandText = "VACUUM INTO '" + tmp.Replace("'", "''") + "'";
            cmd.CommandTimeout = 600;
            cmd.ExecuteNonQuery();
        }

        /// <summary>Integrity check of a copy: first without a key, then with this machine's key.</summary>
        internal static string CheckCopyIntegrity(string dbFile)
        {
            // A keyless read-only check runs first; an encrypted file fails it, so a second check
            // runs with the machine key. When both fail, the message from the keyed attempt is
            // returned.
            var verdict = CheckSqliteIntegrity(dbFile);
            return verdict == "ok" ? verdict : CheckSqliteIntegrityWithKey(dbFile);
        }

        /// <summary>Sales rows in a database file, or -1 when that cannot be answered.</summary>
        internal static long CountSalesIn(string dbFile)
        {
            // Read-only; a missing Sales table, a wrong key or an unopenable file all return -1.
            try
            {
                using var conn = new SqliteConnection("Data Source=" + dbFile + ";Mode=ReadOnly;Pooling=False");
                conn.Open();
                // The key is applied only when the file is not plaintext, so both plaintext and
                // encrypted copies can be counted.
                if (!PosDeviceKey.IsPlaintext(dbFile)) PosDeviceKey.ApplyKey(conn);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM Sales";
                return Convert.ToInt64(cmd.ExecuteScalar() ?? (object)0L);
            }
            catch { return -1L; }
        }

        /// <summary>Local copy: verify it, then stage it as pending exactly like a cloud download.</summary>
        internal static OpResult StageLocalCopy(string copyPath, DateTime date, string origin = "local")
        {
            // Only SinglePc machines stage local copies; other modes fail without touching any
            // file.
            if (CurrentMode() != "SinglePc")
                return OpResult.Fail("الاسترجاع من هذه النافذة لنسخة الجهاز الواحد.");
            try
            {
                // A copy that fails both the keyless and the keyed check is never staged.
                var verdict = CheckCopyIntegrity(copyPath);
                if (verdict != "ok") return OpResult.Fail("النسخة لم تجتز فحص السلامة: " + Trunc(verdict));

                // Any old pending file and its sidecars are removed, so a stale -wal is never
                // applied to the new pending file.
                foreach (var stale in new[] { PendingRestoreDb, PendingRestoreDb + "-wal", PendingRestoreDb + "-shm" })
                    TryDelete(stale);
                // Copied rather than moved, so the chosen local copy stays where it was.
                File.Copy(copyPath, PendingRestoreDb, true);
                // Kind keeps its default of restore, so applying this stage writes an applied
                // record whose key is origin/date.bak.
                File.WriteAllText(PendingRestoreFlag, JsonSerializer.Serialize(new PendingFlag
                {
                    Key = $"{origin}/{date:yyyy-MM-dd}.bak",
                    StagedAt = DateTime.Now.ToString("o")
                }));
                Log($"استعادة مجهزة من نسخة {origin} ليوم {date:yyyy-MM-dd}");
                return OpResult.Ok();
            }
            catch (Exception ex)
            {
                Log("فشل تجهيز النسخة المحلية: " + ex.Message);
                return OpResult.Fail(ex.Message);
            }
        }

        /// <summary>Classify the live destination: a readable one gets a safety copy and receives the
        /// restored content (true); a missing or unreadable one is overwritten as a file (false).</summary>
        private static bool PrepareDestination()
        {
            // Classify reports None for a readable database, Missing for no file, and other values
            // for files that cannot be opened.
            var trouble = DatabaseRecovery.Classify(DbPath);
            if (trouble == DatabaseRecovery.Trouble.None)
            {
                // A plaintext live file on a machine with encryption enabled is encrypted first,
                // so it matches the source that UnifyEncryption encrypts with the same key.
                if (PosDeviceKey.HasKey && PosDeviceKey.IsPlaintext(DbPath))
                    PosDeviceKey.EncryptExistingDatabase(DbPath);
                // The safety copy is what undo restores from later.
                MakeSafetyCopy(DbPath, PreRestoreSafety);
                return true;
            }
            // A missing file has nothing to keep; any other trouble keeps the damaged file aside
            // first.
            if (trouble != DatabaseRecovery.Trouble.Missing)
                KeepUnreadableAside();
            // Only the old safety copy is dated and kept; no new one is made from a database that
            // cannot be read.
            KeepPreviousSafety(PreRestoreSafety);
            return false;
        }

        /// <summary>The database the destination could not open is kept aside as evidence. Bytes move
        /// through a shared read stream, never File.Move, since another process may hold the file open.</summary>
        private static void KeepUnreadableAside()
        {
            // The timestamp reaches seconds, so two failures in different seconds never overwrite
            // each other's evidence.
            var aside = DbPath + ".damaged-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            CopyShared(DbPath, aside);
            // The -wal is copied too because it may hold pages not yet written into the main file;
            // a failure here does not stop the restore.
            if (File.Exists(DbPath + "-wal"))
            {
                try { CopyShared(DbPath + "-wal", aside + "-wal"); } catch { /* best effort */ }
            }
            Log("القاعدة التي لا تُفتح حُفظت جانباً: " + Path.GetFileName(aside));
        }

        private static void CopyShared(string source, string target)
        {
            // The source opens with ReadWrite and Delete sharing, so the copy works while another
            // process still holds the file open; Flush(true) pushes the target to disk.
            using var src = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var dst = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None);
            src.CopyTo(dst, 64 * 1024); dst.Flush(true);
        }

        /// <summary>Last resort when the destination cannot be opened: write the staged copy over the live
        /// file byte for byte, in WAL mode, reset the sidecars and verify the result.</summary>
        private static void OverwriteUnreadable(string destDb, string sourceDb)
        {
            // The source is given this machine's encryption first, so the overwritten file opens
            // with the same key as every other connection.
            UnifyEncryption(sourceDb);
            // The source is switched to WAL mode, so the bytes written over the live file come out
            // in WAL mode.
            SwitchCopyToWal(sourceDb);
            using (var src = new FileStream(sourceDb, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var dst = new FileStream(destDb, FileMode.OpenOrCreate, FileAccess.Write,
                                            FileShare.ReadWrite | FileShare.Delete))
            {
                src.CopyTo(dst, 64 * 1024);
                try { dst.SetLength(src.Length); } catch { /* the integrity check below decides */ }
                dst.Flush(true);
            }
            // Sidecars from the old database are removed or emptied, so their frames are never
            // replayed onto the new content.
            ResetWalFiles(destDb);
            // A result that fails both checks throws, and ApplyPendingRestoreIfAny reports the
            // failure.
            var verdict = CheckCopyIntegrity(destDb);
            if (verdict != "ok")
                throw new IOException("لم تجتز القاعدة بعد الكتابة فحص السلامة: " + Trunc(verdict));
        }

        private static void SwitchCopyToWal(string dbFile)
        {
            // Pooling=False so this handle is closed before the file is copied byte for byte.
            using var conn = new SqliteConnection("Data Source=" + dbFile + ";Pooling=False");
            conn.Open();
            PosDeviceKey.ApplyKey(conn);
            ExecPragma(conn, "PRAGMA journal_mode=WAL");
        }

        /// <summary>Removes the -wal and -shm of a freshly written database so stale WAL content is never
        /// applied to it. When a file cannot be deleted, the -wal is truncated and the -shm header zeroed.</summary>
        private static void ResetWalFiles(string dbPath)
        {
            // Deletion is tried first. If a file is locked, the -wal is truncated to zero and the
            // first 96 bytes of the -shm are zeroed instead, and a failure of that too is only
            // logged.
            foreach (var path in new[] { dbPath + "-wal", dbPath + "-shm" })
            {
                if (!File.Exists(path)) continue;
                try { File.Delete(path); continue; }
                catch { }
                try
                {
                    using var f = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                    if (path.EndsWith("-wal", StringComparison.Ordinal))
                        f.SetLength(0);
                    else
                        f.Write(new byte[Math.Min(f.Length, WalIndexHeadersBytes)]);
                    f.Flush(true);
                }
                catch (Exception ex) { Log("تعذّر تفريغ " + Path.GetFileName(path) + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// The decrypted and checked copy that waits for the next startup.
        /// </summary>
        private static string PendingRestoreDb => Path.Combine(BaseDir, "pos.db.restore-pending");
        /// <summary>
        /// JSON PendingFlag beside it; both files must exist for PendingRestoreExists.
        /// </summary>
        private static string PendingRestoreFlag => Path.Combine(BaseDir, "restore-pending.flag");
        /// <summary>
        /// The undo source written by MakeSafetyCopy; older ones are kept with a dated suffix.
        /// </summary>
        internal static string PreRestoreSafety => Path.Combine(BaseDir, "pos.db.pre-restore");

        /// <summary>
        /// An empty or whitespace state gives null, so callers never see "" as a date.
        /// </summary>
        public static string? GetLastBackupDate() { var last = ReadState(); return !string.IsNullOrWhiteSpace(last) ? last : null; }
        public static bool PendingRestoreExists => File.Exists(PendingRestoreFlag) && File.Exists(PendingRestoreDb);

        /// <summary>
        /// The override comes first; a failing configuration read falls back to SinglePc when
        /// pos.db exists and to "" otherwise.
        /// </summary>
        public static string CurrentMode()
        {
            if (ModeOverride != null) return ModeOverride;
            try { return pos_app.Configuration.DatabaseConfigManager.GetCurrentMode(); }
            catch { return File.Exists(DbPath) ? "SinglePc" : ""; }
        }

        /// <summary>Query the cloud for this shop's existing backups (newest first).</summary>
        public static async Task<(List<BackupItem>? Items, string? Error)> ListBackupsAsync(CancellationToken ct = default)
        {
            // The test list replaces everything, including the credentials check.
            if (ListForTest != null) return (ListForTest(), null);
            var creds = LoadCredentials();
            // No credentials returns a message instead of an exception, so the UI can show it
            // directly.
            if (creds == null) return (null, "النسخ السحابي غير مفعل على هذا الجهاز.\nفعل ترخيص المحل أولا.");
            try
            {
                var body = JsonSerializer.Serialize(new TokenOnlyRequest { Token = creds.Token });
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var resp = await Http.PostAsync(BaseUrl() + "/api/backup/list", content, ct).ConfigureAwait(false);
                var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return (null, $"تعذر جلب القائمة ({(int)resp.StatusCode}): {Trunc(text)}");
                var parsed = JsonSerializer.Deserialize<ListResponse>(text);
                var list = new List<BackupItem>();
                foreach (var b in parsed?.Backups ?? new List<ListItemDto>())
                {
                    // Uploaded is read as UTC and shown in local time; text that does not parse
                    // leaves the default DateTime, which is then converted the same way.
                    DateTime.TryParse(b.Uploaded, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var up);
                    list.Add(new BackupItem { Key = b.Key, Size = b.Size, Uploaded = up.ToLocalTime() });
                }
                return (list, null);
            }
            catch (OperationCanceledException) { return (null, "ألغيت العملية."); }
            catch (Exception ex) { return (null, "تعذر الاتصال بالسحابة: " + ex.Message); }
        }

        /// <summary>
        /// Runs on the thread pool like the daily run, so the UI thread never does the snapshot or
        /// encryption.
        /// </summary>
        public static Task<OpResult> BackupNowAsync(CancellationToken ct = default) =>
            Task.Run(() => BackupNowCoreAsync(ct));

        private static async Task<OpResult> BackupNowCoreAsync(CancellationToken ct)
        {
            TraceCore("now");
            // A run already in progress produces a failure the user can see, instead of a silent
            // return.
            if (!await Gate.WaitAsync(0, ct).ConfigureAwait(false))
                return OpResult.Fail("عملية نسخ أخرى جارية الآن — انتظر اكتمالها."); // busy now, try again in a bit
            try
            {
                CleanupStaleTempFiles();
                var creds = LoadCredentials();
                if (creds == null) return OpResult.Fail("النسخ السحابي غير مفعل على هذا الجهاز.");
                var mode = CurrentMode();
                var today = DateTime.Now.ToString("yyyy-MM-dd");
                BackupThinRule.Verdict verdict;
                if (mode == "SinglePc")
                {
                    // A missing local database fails before any presign or upload request.
                    if (!File.Exists(DbPath)) return OpResult.Fail("قاعدة البيانات المحلية غير موجودة.");
                    verdict = await BackupOnceAsync(creds.KeyHex, creds.Token, today, ct).ConfigureAwait(false);
                }
                else if (mode == "Server")
                {
                    verdict = await BackupSqlServerOnceAsync(creds.KeyHex, creds.Token, today, ct).ConfigureAwait(false);
                }
                else return OpResult.Fail("جهاز الكاشير لا ينسخ — النسخ يتم من جهاز السيرفر.");
                // A skipped upload becomes a failure, and returns before state is written, so the
                // button never reports a copy that was not uploaded.
                var manual = ManualResultFor(verdict);
                if (manual != null) return manual;
                // Reached only for an upload the rule allowed; the daily run then treats today as
                // done.
                WriteState(today);
                Log($"نسخة يدوية ناجحة ليوم {today} (وضع {mode})");
                return OpResult.Ok();
            }
            catch (OperationCanceledException) { return OpResult.Fail("ألغيت العملية."); }
            catch (Exception ex) { Log("فشل النسخ اليدوي: " + ex.Message); return OpResult.Fail(ex.Message); }
            finally { Gate.Release(); }
        }

        /// <summary>
        /// Download + verify + decrypt <paramref name="key"/> into a pending-restore slot, which is
        /// applied on the next startup before the pool opens. The live database is never touched
        /// while it's in use.
        /// </summary>
        public static async Task<OpResult> StageRestoreAsync(string key, IProgress<string>? progress = null, CancellationToken ct = default)
        {
            // Only SinglePc restores itself; other modes fail before the credentials or the
            // network are touched.
            if (CurrentMode() != "SinglePc")
                return OpResult.Fail("الاستعادة الذاتية متاحة لنسخة الجهاز الواحد.\nلاستعادة سيرفر الشبكة تواصل مع الدعم (إجراء خاص يضمن سلامة كل الأجهزة).");
            var creds = LoadCredentials();
            if (creds == null) return OpResult.Fail("النسخ السحابي غير مفعل على هذا الجهاز.");

            // Separate GUIDs for the encrypted and decrypted files; the alm-restore- prefix lets
            // cleanup find them after a crash.
            var tmpEnc = Path.Combine(Path.GetTempPath(), $"alm-restore-{Guid.NewGuid():N}.enc");
            var tmpDb = Path.Combine(Path.GetTempPath(), $"alm-restore-{Guid.NewGuid():N}.db");
            try
            {
                // A non-null result is error text for the user; network exceptions propagate to
                // the catch blocks below.
                var download = await DownloadBackupAsync(creds.Token, key, tmpEnc, progress, ct).ConfigureAwait(false);
                if (download != null) return OpResult.Fail(download);

                progress?.Report("جاري فك التشفير...");
                // Decryption runs on the pool; cancellation passes through unchanged, while any
                // other failure becomes a user-facing failure that mentions damage or a copy from
                // another shop.
                try { await Task.Run(() => DecryptBackupFile(tmpEnc, tmpDb, creds.KeyHex), ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { return OpResult.Fail("تعذر فك تشفير النسخة — قد تكون تالفة أو من محل آخر.\n(" + ex.Message + ")"); }

                progress?.Report("جاري فحص سلامة النسخة...");
                // Only the keyless check runs here, so a copy must open without the machine key to
                // be staged.
                var check = CheckSqliteIntegrity(tmpDb);
                if (check != "ok") return OpResult.Fail("النسخة لم تجتز فحص السلامة: " + Trunc(check));

                // Overwrite replaces any pending copy staged earlier; the flag written next names
                // this key.
                File.Move(tmpDb, PendingRestoreDb, overwrite: true);
                // Kind keeps its default of restore, so applying this stage writes an applied
                // record.
                File.WriteAllText(PendingRestoreFlag, JsonSerializer.Serialize(new PendingFlag { Key = key, StagedAt = DateTime.Now.ToString("o") }));
                Log("استعادة مجهزة من " + key + " — ستطبق عند إعادة التشغيل");
                return OpResult.Ok();
            }
            catch (OperationCanceledException) { return OpResult.Fail("ألغيت العملية."); }
            catch (Exception ex) { Log("فشل تجهيز الاستعادة: " + ex.Message); return OpResult.Fail(ex.Message); }
            finally { TryDelete(tmpEnc); TryDelete(tmpDb); }
        }

        /// <summary>
        /// Returns null on success or error text for the user; exceptions propagate to
        /// StageRestoreAsync.
        /// </summary>
        private static async Task<string?> DownloadBackupAsync(string token, string key, string tmpEnc, IProgress<string>? progress, CancellationToken ct)
        {
            if (DownloadForTest != null)
            {
                progress?.Report("جاري تنزيل النسخة...");
                await DownloadForTest(key, tmpEnc, ct).ConfigureAwait(false);
                return null;
            }
            progress?.Report("جاري طلب رابط التنزيل...");
            var body = JsonSerializer.Serialize(new DownloadRequest { Token = token, Key = key });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using (var resp = await Http.PostAsync(BaseUrl() + "/api/backup/download", content, ct).ConfigureAwait(false))
            {
                var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return $"تعذر طلب التنزيل ({(int)resp.StatusCode}): {Trunc(text)}";
                using var doc = JsonDocument.Parse(text);
                if (!doc.RootElement.TryGetProperty("url", out var u) || string.IsNullOrEmpty(u.GetString()))
                    return "استجابة رابط التنزيل غير صالحة.";
                var url = u.GetString()!;
                progress?.Report("جاري تنزيل النسخة...");
                // ResponseHeadersRead streams the body straight to disk instead of buffering the
                // whole copy in memory.
                using var dl = await HttpUpload.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (!dl.IsSuccessStatusCode) return $"فشل التنزيل ({(int)dl.StatusCode}).";
                // FileMode.Create truncates any file already at the temp path.
                await using var fs = new FileStream(tmpEnc, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
                await dl.Content.CopyToAsync(fs, ct).ConfigureAwait(false);
                return null;
            }
        }

        /// <summary>
        /// Long-timeout client used for the upload PUT and the backup download GET.
        /// </summary>
        private static readonly HttpClient HttpUpload = CreateUploadClient();

        // ==================================================================
        // undo: the pre-restore safety copy lets an applied restore be
        // taken back with one click
        // ==================================================================
        private static string AppliedRecordFile => Path.Combine(BaseDir, "restore-applied.json");

        /// <summary>Copy key currently in effect after an applied restore (null = no restore has been
        /// applied, or the record is unreadable — then the undo card stays hidden).</summary>
        public static string? AppliedRestoreKey
        {
            get
            {
                // A missing file, unreadable JSON or a blank key all give null, which hides the
                // undo card.
                try
                {
                    if (!File.Exists(AppliedRecordFile)) return null;
                    var rec = JsonSerializer.Deserialize<AppliedRecord>(File.ReadAllText(AppliedRecordFile));
                    return string.IsNullOrWhiteSpace(rec?.Key) ? null : rec.Key;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// The applied time is written in the round-trip "o" format, so RoundtripKind reads it back
        /// with its offset information.
        /// </summary>
        public static DateTime? AppliedRestoreAt
        {
            get
            {
                try
                {
                    if (!File.Exists(AppliedRecordFile)) return null;
                    var rec = JsonSerializer.Deserialize<AppliedRecord>(File.ReadAllText(AppliedRecordFile));
                    if (rec == null || string.IsNullOrWhiteSpace(rec.AppliedAt)) return null;
                    return DateTime.TryParse(rec.AppliedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt) ? dt : null;
                }
                catch { return null; }
            }
        }

        /// <summary>True while a restore has been applied and its safety copy is still on disk.
        /// تعرض بطاقة "تراجع بنقرة واحدة" في نافذة النسخ الاحتياطي.</summary>
        public static bool UndoAvailable => AppliedRestoreKey != null && File.Exists(PreRestoreSafety);

        /// <summary>Stage a restore made FROM the safety copy, applied by the same boot-time swap used
        /// for cloud restores. Also records the key so the card can describe what the undo returns.</summary>
        public static (bool Ok, string? Error) StageUndoRestore()
        {
            try
            {
                // Without a safety copy there is nothing to undo, and no file is touched.
                if (!File.Exists(PreRestoreSafety)) return (false, "لا توجد نسخة أمان للتراجع على هذا الجهاز.");
                // The safety copy keeps this machine's encryption, so the keyed check is the one
                // that normally passes.
                var verdict = CheckSqliteIntegrity(PreRestoreSafety);
                if (verdict != "ok") verdict = CheckSqliteIntegrityWithKey(PreRestoreSafety);
                if (verdict != "ok") return (false, "نسخة الأمان لم تجتز فحص السلامة — لم يُغيَّر شيء.\n(" + Trunc(verdict) + ")");

                // Clears any earlier pending stage and its sidecars, so the undo replaces it
                // rather than mixing with it.
                foreach (var stale in new[] { PendingRestoreDb, PendingRestoreDb + "-wal", PendingRestoreDb + "-shm" }) TryDelete(stale);
                // Copied, not moved, so the safety copy stays on disk and UndoAvailable stays true
                // until the undo is applied.
                File.Copy(PreRestoreSafety, PendingRestoreDb, overwrite: true);
                // Kind "undo" makes ApplyPendingRestoreIfAny delete the applied record instead of
                // writing one; the key is a fixed prefix followed by the key in effect now.
                File.WriteAllText(PendingRestoreFlag, JsonSerializer.Serialize(new PendingFlag { Key = "(تراجع) " + AppliedRestoreKey, StagedAt = DateTime.Now.ToString("o"), Kind = "undo" }));
                Log("تراجع مجهَّز من pos.db.pre-restore — سيطبَّق عند إعادة التشغيل");
                return (true, null);
            }
            catch (Exception ex) { Log("فشل تجهيز التراجع: " + ex.Message); return (false, ex.Message); }
        }

        /// <summary>Cancel a stage that has not been applied yet.</summary>
        public static void CancelPendingRestore()
        {
            // Removing either file is enough to make PendingRestoreExists false; missing files are
            // ignored.
            TryDelete(PendingRestoreFlag); TryDelete(PendingRestoreDb);
            Log("ألغيت الاستعادة المعلقة");
        }

        /// <summary>Called once at app startup, before any pooled connection opens: if a restore is pending
        /// and passes the integrity check, write its content into the live database (keeping a safety
        /// copy) and record what was applied; an undo removes that record instead.</summary>
        public static (bool Applied, string? Error) ApplyPendingRestoreIfAny()
        {
            // Any exception below is logged and returned as (false, message), so startup continues
            // with the current database.
            try
            {
                // Both the flag and the pending database must exist; otherwise nothing is applied
                // and no error is reported.
                if (!PendingRestoreExists) return (false, null);
                var restoreKind = "restore"; var restoreKey = "";
                // An unreadable flag falls back to kind restore and an empty key; the restore is
                // still applied.
                try { var pf = JsonSerializer.Deserialize<PendingFlag>(File.ReadAllText(PendingRestoreFlag)); if (pf != null) { restoreKind = String.IsNullOrWhiteSpace(pf.Kind) ? "restore" : pf.Kind; restoreKey = pf.Key ?? ""; } } catch { }
                var verdict = CheckSqliteIntegrity(PendingRestoreDb);           // keyless check first
                if (verdict != "ok") verdict = CheckSqliteIntegrityWithKey(PendingRestoreDb);
                // A pending file that fails both checks is deleted, so it is not retried at every
                // startup.
                if (verdict != "ok")
                {
                    CancelPendingRestore();
                    return (false, "ألغيت الاستعادة: الملف المجهز لم يجتز فحص السلامة (" + Trunc(verdict) + ")");
                }
                // No pooled connection may be holding the old pages when the destination is rewritten.
                SqliteConnection.ClearAllPools();
                // A readable destination takes a safety copy and receives the content through the
                // SQLite backup API; a missing or unreadable one is overwritten byte for byte.
                if (PrepareDestination()) RestoreContentInto(DbPath, PendingRestoreDb);
                else OverwriteUnreadable(DbPath, PendingRestoreDb);
                // Removes the stage and any sidecars a connection to the pending file left behind.
                TryDelete(PendingRestoreFlag); TryDelete(PendingRestoreDb);
                TryDelete(PendingRestoreDb + "-wal"); TryDelete(PendingRestoreDb + "-shm");
                // Writing the record is best effort: the restore is already applied, so a failure
                // here still returns true.
                try
                {
                    if (String.Equals(restoreKind, "undo", StringComparison.OrdinalIgnoreCase))
                    {
                        TryDelete(AppliedRecordFile);
                        Log("طبق التراجع عند الإقلاع — عادت بيانات ما قبل الاستعادة");
                    }
                    else
                    {
                        // The record makes AppliedRestoreKey and UndoAvailable report this restore
                        // until an undo deletes it.
                        File.WriteAllText(AppliedRecordFile, JsonSerializer.Serialize(new AppliedRecord {
                            Key = restoreKey,
                            AppliedAt = DateTime.Now.ToString("o")
                        }));
                        Log("طبقت الاستعادة عند الإقلاع (كتابة محتوى) — نسخة الأمان: " + Path.GetFileName(PreRestoreSafety) + " | " + restoreKey);
                    }
                }
                catch { }
                return (true, null);
            }
            catch (Exception ex) { Log("فشل تطبيق الاستعادة (يقلع بالقاعدة الحالية): " + ex.Message); return (false, ex.Message); }
        }

        // iv(12) + ciphertext(n) + tag(16)
        internal static byte[] DecryptGcm(byte[] blob, string keyHex)
        {
            // A blob under 28 bytes cannot hold a nonce and tag and is rejected. A 128-byte blob
            // gives 100 bytes of plaintext; a wrong key or altered bytes make AesGcm throw.
            var key = Convert.FromHexString(keyHex);
            if (key.Length != 32) throw new CryptographicException("مفتاح التشفير غير صالح");
            if (blob.Length < 12 + 16) throw new CryptographicException("ملف النسخة أقصر من الحد الأدنى");
            int ctLen = blob.Length - 12 - 16;
            var plain = new byte[ctLen];
            using var aes = new AesGcm(key, 16);
            aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(12, ctLen), blob.AsSpan(12 + ctLen, 16), plain);
            return plain;
        }

        /// <summary>The undo copy is a consistent snapshot of the database a restore is about to replace;
        /// when the snapshot fails, the file is copied as it is.</summary>
        internal static void MakeSafetyCopy(string dbPath, string safetyPath)
        {
            // Any existing safety copy is moved to its dated name first, so the new one never
            // overwrites the only older undo point.
            KeepPreviousSafety(safetyPath);
            // The snapshot goes to .tmp and is moved into place only when complete, so a failed
            // VACUUM leaves no partial safety file.
            var tmp = safetyPath + ".tmp";
            try
            {
                SnapshotKeepingEncryption(dbPath, tmp);
                // Pooled handles on the .tmp file are released before it is moved.
                SqliteConnection.ClearAllPools();
                File.Move(tmp, safetyPath, true);
            }
            catch (Exception ex)
            {
                // The partial snapshot and its sidecars are removed before the fallback copy is
                // made.
                foreach (var stale in new[] { tmp, tmp + "-wal", tmp + "-shm", tmp + "-journal" }) TryDelete(stale);
                Log("نسخة الأمان بلقطةٍ متّسقة تعذّرت (" + ex.Message + ") — نسخ الملف كما كان");
                // The fallback copies the main file only, so rows still in the live -wal are not
                // in it.
                CopyShared(dbPath, safetyPath); // fall back to a plain file copy
            }
        }

        /// <summary>Runs the restore and undo paths against temporary copies of this machine's pos.db (or a
        /// freshly seeded database) while the destination is held open, and reports each step.</summary>
        internal static string RestoreSelfTest()
        {
            // Everything runs inside a temp folder deleted at the end, and the report ends in OK
            // or FAIL.
            var sb = new System.Text.StringBuilder();
            void W(string m) => sb.AppendLine(m);
            // The folder name uses the first 8 hex characters of a GUID.
            var dir = Path.Combine(Path.GetTempPath(), "alm-restore-test-" + Guid.NewGuid().ToString("N")[..8]);
            try
            {
                Directory.CreateDirectory(dir);
                var dest = Path.Combine(dir, "dest.db");
                var src = Path.Combine(dir, "src.db");
                var srcPath = DbPath;
                // With no pos.db beside the program, a database is seeded through
                // DatabaseUpgradeService so the test has a real schema.
                if (!File.Exists(DbPath))
                {
                    srcPath = Path.Combine(dir, "seed.db");
                    var seed = new pos_app.Data.Upgrade.DatabaseUpgradeService(
                        "Data Source=" + srcPath + ";Pooling=False", false).UpgradeDatabase();
                    SqliteConnection.ClearAllPools(); // release the write handle before this file is copied
                    W("لا pos.db بجوار الملف التنفيذي — بُذرت قاعدة مؤقّتة بمخطط التطبيق (" + (seed.IsSuccess ? "سليمة" : seed.Message) + ")");
                }
                // dest plays the live database and src plays a downloaded restore copy.
                File.Copy(srcPath, dest, true); File.Copy(srcPath, src, true);
                W($"نُسخت قاعدة الاختبار ({new FileInfo(dest).Length / 1024} ك.ب)");
                var key = PosDeviceKey.HasKey ? PosDeviceKey.KeyHex : null;
                W("التشفير مُفعَّل: " + (key != null ? "نعم" : "لا"));
                if (key != null)
                {
                    // With encryption on, src is rekeyed to look like a plaintext cloud copy,
                    // which RestoreContentInto must re-encrypt through UnifyEncryption.
                    using (var dex = new SqliteConnection("Data Source=" + src + ";Pooling=False"))
                    {
                        dex.Open(); PosDeviceKey.ApplyKey(dex); ExecPragma(dex, "PRAGMA rekey=\"\"");
                    }
                    SqliteConnection.ClearAllPools(); // src is about to be copied: no lock may remain on it
                    W($"ملف النسخة صار نصّياً: {PosDeviceKey.IsPlaintext(src)}");
                }
                // The key is passed only if src is still encrypted, so the table count opens it
                // the right way.
                var before = CountTablesLocal(src, key != null && !PosDeviceKey.IsPlaintext(src) ? key : null);
                W($"جداول ملف النسخة: {before}");
                // holder keeps dest open for the rest of the test, standing in for another
                // process.
                using var holder = new SqliteConnection("Data Source=" + dest + ";Pooling=False");
                holder.Open(); PosDeviceKey.ApplyKey(holder);
                using (var c = holder.CreateCommand()) { c.CommandText = "SELECT count(*) FROM sqlite_master"; c.ExecuteScalar(); }
                W("الهدف مفتوح من «عملية أخرى» (محاكاة خدمة Node)");
                // File.Move is expected to fail while dest is held open; if it succeeds, the
                // locked case was not simulated.
                try { File.Move(src, dest, true); W("✗ File.Move نجح — لم تُحاكَ الحالة!"); }
                catch (Exception ex) { W("✓ File.Move فشل كما هو متوقّع: " + ex.GetType().Name + ": " + ex.Message); }
                // Must succeed while holder still has dest open.
                RestoreContentInto(dest, src);
                W("✓ كتابة المحتوى نجحت والهدف ما زال مفتوحاً");
                var after = CountTablesLocal(dest, key);
                W($"جداول الهدف بعد الاستعادة: {after}");
                // A table count above zero that matches the source counts as a working restore.
                bool okRestore = after > 0 && after == before;
                W(okRestore ? "✓ الاستعادة تعمل على قاعدة مقفولة" : "✗ عدد الجداول لا يطابق");
                // WAL round trip: rows left in the -wal are missed by a plain file copy; the safety copy
                // must carry them.
                ExecPragma(holder, "PRAGMA journal_mode=WAL");
                ExecPragma(holder, "PRAGMA wal_autocheckpoint=0");
                ExecPragma(holder, "CREATE TABLE IF NOT EXISTS zz_wal_probe (x INTEGER); INSERT INTO zz_wal_probe VALUES (42);");
                var plainCopy2 = Path.Combine(dir, "oldstyle.db");
                // A plain file copy is expected to miss the probe row still in the -wal.
                File.Copy(dest, plainCopy2, true);
                var lostByOldCopy = CountRowsLocal(plainCopy2, key, "zz_wal_probe") < 1;
                W(lostByOldCopy ? "✓ نسخ الملف (القديم) يفوته ما في \u200E-wal — الحالة محاكاة" : "✗ نسخ الملف حمل \u200E-wal — لم تُحاكَ الحالة!");
                var safety2 = Path.Combine(dir, "safety.db");
                // MakeSafetyCopy uses VACUUM INTO, so the safety copy must hold the probe row.
                MakeSafetyCopy(dest, safety2);
                var safetyRows = CountRowsLocal(safety2, key, "zz_wal_probe");
                var walOk = safetyRows == 1;
                W(walOk ? "✓ نسخة الأمان تحمل عملية \u200E-wal (VACUUM INTO)" : $"✗ نسخة الأمان بلا عملية \u200E-wal ({safetyRows})");
                W($"نسخة أمان للتراجع (مشفّرة: {!PosDeviceKey.IsPlaintext(safety2)})");
                var safetyVerdict = CheckSqliteIntegrity(safety2);
                if (safetyVerdict != "ok") safetyVerdict = CheckSqliteIntegrityWithKey(safety2);
                W("فحص سلامة نسخة الأمان: " + safetyVerdict);
                var safetyCount = CountTablesLocal(safety2, key);
                // The same call the applied undo makes, run here against the open destination.
                RestoreContentInto(dest, safety2); // this IS the undo button
                var after2 = CountTablesLocal(dest, key);
                W($"جداول الهدف بعد التراجع: {after2} (نسخة الأمان {safetyCount})");
                // after2 must be after + 1 because the probe table was added after the restore.
                bool okUndo = safetyVerdict == "ok" && after2 > 0 && after2 == safetyCount && after2 == after + 1
                              && CountRowsLocal(dest, key, "zz_wal_probe") == 1;
                W(okUndo ? "✓ التراجع يعمل على قاعدة مقفولة ويعيد عملية \u200E-wal" : "✗ التراجع فشل");
                var allOk = okRestore && okUndo && walOk && lostByOldCopy;
                W(allOk ? "النتيجة: ✓ دورة استعادة + تراجع كاملة" : "النتيجة: ✗ فشل");
                return sb.ToString() + (allOk ? "OK" : "FAIL");
            }
            catch (Exception ex) { W("✗ استثناء: " + ex.GetType().Name + ": " + ex.Message); return sb.ToString() + "FAIL"; }
            finally { try { Directory.Delete(dir, true); } catch { } }
        }

        /// <summary>Rows in one table of a database file, or -1 when it cannot be read. The key is applied
        /// only when one is given and the file is encrypted.</summary>
        private static long CountRowsLocal(string dbFile, string? key, string table)
        {
            // Any failure gives -1; pools are cleared in finally so no handle outlives the count.
            try
            {
                using var c = new SqliteConnection("Data Source=" + dbFile + ";Pooling=False");
                c.Open();
                if (key != null && !PosDeviceKey.IsPlaintext(dbFile))
                {
                    ExecPragma(c, "PRAGMA cipher='sqlcipher'");
                    ExecPragma(c, "PRAGMA legacy=4");
                    ExecPragma(c, "PRAGMA key=\"x'" + key + "'\"");
                }
                using var cmd = c.CreateCommand();
                cmd.CommandText = "SELECT count(*) FROM " + table;
                return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
            }
            catch { return -1; }
            finally { SqliteConnection.ClearAllPools(); }
        }

        /// <summary>
        /// Counts rows of type 'table' in sqlite_master; any failure gives -1.
        /// </summary>
        private static long CountTablesLocal(string dbFile, string? key)
        {
            try
            {
                using var c = new SqliteConnection("Data Source=" + dbFile + ";Pooling=False");
                c.Open();
                // The key is applied whenever one is passed, without checking whether the file is
                // plaintext.
                if (key != null)
                {
                    ExecPragma(c, "PRAGMA cipher='sqlcipher'");
                    ExecPragma(c, "PRAGMA legacy=4");
                    ExecPragma(c, "PRAGMA key=\"x'" + key + "'\"");
                }
                using var cmd = c.CreateCommand();
                cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table'";
                return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
            }
            catch { return -1; }
        }

        /// <summary>Writes the source database's content into the destination through the SQLite online
        /// backup API, so the destination file can stay open in another process.</summary>
        private static void RestoreContentInto(string destDb, string sourceDb)
        {
            // The source is given this machine's encryption first, so both connections open with
            // the same key.
            UnifyEncryption(sourceDb);
            // A lingering handle on either file can make the copy busy: retry a few times with a growing pause.
            for (var attempt = 1; ; attempt++)
            {
                // Up to five attempts, waiting 700, 1400, 2100 and 2800 ms in between, about 7 s
                // in all; the fifth failure propagates because the filter no longer matches.
                try
                {
                    using var srcC = new SqliteConnection("Data Source=" + sourceDb + ";Pooling=False");
                    using var dstC = new SqliteConnection("Data Source=" + destDb + ";Pooling=False");
                    srcC.Open(); PosDeviceKey.ApplyKey(srcC);
                    // The destination waits up to 15 s for a busy writer before an attempt fails.
                    dstC.Open(); PosDeviceKey.ApplyKey(dstC); ExecPragma(dstC, "PRAGMA busy_timeout=15000");
                    // The online backup API copies every page into the open destination, which is
                    // why another process may keep it open.
                    srcC.BackupDatabase(dstC);
                    break;
                }
                catch when (attempt < 5)
                {
                    // Lingering pooled handles are cleared before the next attempt.
                    SqliteConnection.ClearAllPools();
                    Thread.Sleep(700 * attempt);
                }
            }
        }

        /// <summary>When encryption is enabled and the source is still plaintext, encrypt it with this
        /// machine's key before its content is used.</summary>
        internal static void UnifyEncryption(string sourceDb)
        {
            // Does nothing when encryption is disabled or the source is already encrypted.
            var key = PosDeviceKey.HasKey ? PosDeviceKey.KeyHex : null;
            if (key == null || !PosDeviceKey.IsPlaintext(sourceDb)) return;
            using (var c = new SqliteConnection("Data Source=" + sourceDb + ";Pooling=False"))
            { c.Open(); ExecPragma(c, "PRAGMA cipher='sqlcipher'"); ExecPragma(c, "PRAGMA legacy=4"); ExecPragma(c, "PRAGMA rekey=\"x'" + key + "'\""); }
            // Releases the handle so the next open sees the rekeyed file.
            SqliteConnection.ClearAllPools();
        }

        /// <summary>
        /// Runs any SQL with no result, including the multi-statement probe in the self-test.
        /// </summary>
        private static void ExecPragma(SqliteConnection conn, string sql) { using (var c = conn.CreateCommand()) { c.CommandText = sql; c.ExecuteNonQuery(); } }

        /// <summary>Integrity check of a database opened with this machine's key.</summary>
        private static string CheckSqliteIntegrityWithKey(string dbFile)
        {
            try
            {
                // With encryption disabled this returns a fixed message, never "ok", so callers
                // treat the file as failing.
                if (!PosDeviceKey.HasKey) return "المفتاح غير مُفعَّل";
                using var c = new SqliteConnection("Data Source=" + dbFile + ";Pooling=False");
                c.Open();
                PosDeviceKey.ApplyKey(c);
                using var cmd = c.CreateCommand();
                cmd.CommandText = "PRAGMA integrity_check";
                var r = cmd.ExecuteScalar()?.ToString() ?? "";
                // An "ok" in any case becomes exactly "ok"; any other text is returned so callers
                // can show it.
                return string.Equals(r, "ok", StringComparison.OrdinalIgnoreCase) ? "ok" : r;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// Read-only and keyless: an encrypted file fails here, which is why callers fall back to
        /// the keyed check.
        /// </summary>
        private static string CheckSqliteIntegrity(string dbFile)
        {
            try
            {
                using var conn = new SqliteConnection("Data Source=" + dbFile + ";Mode=ReadOnly;Pooling=False");
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "PRAGMA integrity_check";
                var r = cmd.ExecuteScalar()?.ToString() ?? "";
                // Errors come back as message text, never thrown, so a caller needs only to
                // compare with "ok".
                return string.Equals(r, "ok", StringComparison.OrdinalIgnoreCase) ? "ok" : r;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>Renames the existing safety copy with its date stamp before a new one replaces it, and
        /// keeps only the newest dated copies.</summary>
        internal static void KeepPreviousSafety(string safetyPath)
        {
            try
            {
                // Nothing to keep when there is no safety copy yet.
                if (!File.Exists(safetyPath)) return;
                // The suffix is the yyyyMMdd of the copy's last write, not the time of the new
                // restore.
                var dated = safetyPath + "." + File.GetLastWriteTime(safetyPath).ToString("yyyyMMdd");
                // If that day already has a dated copy, the current one is deleted instead, so the
                // first copy of a day is the one kept.
                if (File.Exists(dated)) File.Delete(safetyPath); else File.Move(safetyPath, dated);
                // Only suffixes that parse as yyyyMMdd count, so .tmp and other files are never
                // pruned. Fixed-width dates sorted ordinally in descending order put the newest
                // first.
                var stamped = Directory.GetFiles(Path.GetDirectoryName(safetyPath)!, Path.GetFileName(safetyPath) + ".*")
                    .Where(f => DateTime.TryParseExact(Path.GetExtension(f).TrimStart('.'), "yyyyMMdd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    .OrderByDescending(f => f, StringComparer.Ordinal)
                    .ToList();
                // Everything after the first three is deleted.
                foreach (var old in stamped.Skip(SafetyCopiesKept))
                    TryDelete(old);
            }
            catch (Exception ex) { Log("تعذّر حفظ نسخة الأمان السابقة: " + ex.Message); }
        }

        /// <summary>
        /// A fresh instance per run; the date passed in is taken in UTC, while the presign date is
        /// the local one.
        /// </summary>
        private static ThinAwareUpload NewThinUpload() =>
            new ThinAwareUpload(ListCloudSizesAsync, UploadFileVerifiedAsync,
                DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));

        /// <summary>
        /// Returns null when the list fails; the thin rule is then handed no sizes to compare
        /// against.
        /// </summary>
        private static async Task<IReadOnlyCollection<(string Key, long Size)>?> ListCloudSizesAsync(CancellationToken ct)
        {
            var (items, error) = await ListBackupsAsync(ct).ConfigureAwait(false);
            if (items == null)
            { Log("تعذّرت قراءة قائمة النسخ قبل الرفع: " + error); return null; } // null keeps the rule conservative
            // Only the key and size reach the thin rule.
            return items.Select(i => (i.Key, i.Size)).ToList();
        }

        /// <summary>
        /// EXISTS gives 0 or 1, so 0 means no sales. A read failure returns false, which counts as
        /// having sales.
        /// </summary>
        internal static bool SqliteHasNoSales(string dbPath)
        {
            try
            {
                using var conn = new SqliteConnection("Data Source=" + dbPath + ";Pooling=False");
                conn.Open();
                PosDeviceKey.ApplyKey(conn);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT EXISTS(SELECT 1 FROM Sales)";
                return Convert.ToInt64(cmd.ExecuteScalar()) == 0;
            }
            catch (Exception ex) { Log("تعذّرت قراءة المبيعات قبل النسخ: " + ex.Message); return false; }
        }

        /// <summary>
        /// Cancellation is rethrown so a cancelled run stops; any other failure returns false,
        /// which counts as having sales.
        /// </summary>
        internal static async Task<bool> SqlServerHasNoSalesAsync(string connStr, CancellationToken ct)
        {
            try
            {
                await using var conn = new Microsoft.Data.SqlClient.SqlConnection(connStr);
                await conn.OpenAsync(ct).ConfigureAwait(false);
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT CASE WHEN EXISTS (SELECT 1 FROM Sales) THEN 0 ELSE 1 END";
                // The CASE returns 1 only when Sales has no row.
                return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false)) == 1;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Log("تعذّرت قراءة المبيعات قبل النسخ: " + ex.Message); return false; }
        }

        /// <summary>A manual run that refused the upload returns the rule's own explanation: a press that
        /// uploads nothing must never be reported back as a success.</summary>
        internal static OpResult? ManualResultFor(BackupThinRule.Verdict verdict) => verdict switch
        {
            BackupThinRule.Verdict.SkipUpload => OpResult.Fail(
                "لم تُرفع النسخة: بيانات هذا الجهاز أصغر بكثير من نسخة اليوم في السحابة، ورفعها يمحو تلك النسخة. "
                + "إن كان هذا جهازاً جديداً فاسترجع النسخة من القائمة أدناه."),
            _ => null
        };

        /// <summary>
        /// A Normal verdict (a plain upload) deletes the note. Any other verdict writes "NewSize|LargestCloud" when
        /// LargestCloud is positive and otherwise leaves the existing note as it was.
        /// </summary>
        internal static void WriteThinNote(ThinAwareUpload thin, string path)
        {
            try
            {
                if (thin.Verdict == BackupThinRule.Verdict.Normal) TryDelete(path);
                else if (thin.LargestCloud > 0) File.WriteAllText(path, $"{thin.NewSize}|{thin.LargestCloud}");
            }
            catch (Exception ex) { Log("تعذّر حفظ تنبيه النسخة الصغيرة: " + ex.Message); }
        }

        /// <summary>The most recent run's thin-copy warning as one line for the settings card, or null when
        /// there is none. A normal upload removes the note.</summary>
        public static string? GetThinWarning() => ReadThinWarning(ThinNoteFile);

        /// <summary>
        /// NumberStyles.None rejects signs and spaces, so a note with wrong fields or anything but
        /// two plain numbers yields null.
        /// </summary>
        internal static string? ReadThinWarning(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var parts = File.ReadAllText(path).Split('|');
                if (parts.Length != 2
                    || !long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var local)
                    || !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var cloud))
                    return null;
                return $"بيانات هذا الجهاز ({Megabytes(local)}) أصغر بكثير من نسختك السحابية ({Megabytes(cloud)}). "
                       + "نسخك القديمة محفوظة ولن تُحذف. إن كان هذا جهازاً جديداً أو فقدت بياناتك فاسترجع أكبر نسخة من القائمة أدناه.";
            }
            catch { return null; }
        }

        /// <summary>
        /// 5,242,880 bytes gives "5.0" with the invariant culture, followed by the unit text.
        /// </summary>
        private static string Megabytes(long bytes) =>
            (bytes / 1024d / 1024d).ToString("0.0", CultureInfo.InvariantCulture) + " ميجا";

        // ==================================================================
        // DTOs + helpers
        // ==================================================================
        private sealed class CredDto { [JsonPropertyName("key_hex")] public string KeyHex { get; set; } = ""; [JsonPropertyName("token")] public string Token { get; set; } = ""; }
        /// <summary>
        /// Body of the presign request; the date is the local yyyy-MM-dd of the run.
        /// </summary>
        private sealed class PresignRequest { [JsonPropertyName("token")] public string Token { get; set; } = ""; [JsonPropertyName("date")] public string Date { get; set; } = ""; }
        /// <summary>
        /// Keep defaults to 3, but ConfirmAsync always sets it from its argument.
        /// </summary>
        private sealed class ConfirmRequest { [JsonPropertyName("token")] public string Token { get; set; } = ""; [JsonPropertyName("keep")] public int Keep { get; set; } = 3; }
        /// <summary>
        /// Uploaded is already converted to local time by ListBackupsAsync.
        /// </summary>
        public sealed class BackupItem { public string Key { get; set; } = ""; public long Size { get; set; } public DateTime Uploaded { get; set; } }
        /// <summary>
        /// Error is set only through Fail; Ok leaves it null.
        /// </summary>
        public sealed class OpResult { public bool Success { get; set; } public string? Error { get; set; } public static OpResult Ok() => new OpResult { Success = true }; public static OpResult Fail(string e) => new OpResult { Success = false, Error = e }; }
        private sealed class TokenOnlyRequest { [JsonPropertyName("token")] public string Token { get; set; } = ""; }
        private sealed class DownloadRequest { [JsonPropertyName("token")] public string Token { get; set; } = ""; [JsonPropertyName("key")] public string Key { get; set; } = ""; }
        /// <summary>
        /// Uploaded stays text so ListBackupsAsync can parse it as UTC.
        /// </summary>
        private sealed class ListItemDto { [JsonPropertyName("key")] public string Key { get; set; } = ""; [JsonPropertyName("size")] public long Size { get; set; } [JsonPropertyName("uploaded")] public string Uploaded { get; set; } = ""; }
        private sealed class ListResponse { [JsonPropertyName("backups")] public List<ListItemDto> Backups { get; set; } = new(); }
        /// <summary>
        /// Kind is "restore" unless StageUndoRestore sets "undo"; ApplyPendingRestoreIfAny compares
        /// it case-insensitively.
        /// </summary>
        private sealed class PendingFlag { [JsonPropertyName("key")] public string Key { get; set; } = ""; [JsonPropertyName("staged_at")] public string StagedAt { get; set; } = ""; [JsonPropertyName("kind")] public string Kind { get; set; } = "restore"; }
        /// <summary>
        /// AppliedAt uses the round-trip "o" format read back by AppliedRestoreAt.
        /// </summary>
        private sealed class AppliedRecord { [JsonPropertyName("key")] public string Key { get; set; } = ""; [JsonPropertyName("applied_at")] public string AppliedAt { get; set; } = ""; }

        /// <summary>
        /// A missing or unreadable file gives "", not null; "" never equals today and fails
        /// TryParse, so it reads as no previous run.
        /// </summary>
        private static string? ReadState() { try { return File.Exists(StateFile) ? File.ReadAllText(StateFile).Trim() : ""; } catch { return ""; } }
        /// <summary>
        /// A write failure is swallowed, which only means the next daily call runs the backup
        /// again.
        /// </summary>
        private static void WriteState(string date) { try { File.WriteAllText(StateFile, date); } catch { } }
        /// <summary>
        /// Keeps at most the first 200 characters of server text for messages and logs.
        /// </summary>
        private static string Trunc(string s) => string.IsNullOrEmpty(s) ? "" : (s.Length > 200 ? s.Substring(0, 200) : s);

        /// <summary>Appends to backup.log; a log over about 1 MB is first moved to backup.log.old.</summary>
        private static void Log(string msg)
        {
            // Logging never throws; every failure, including the rotation, is swallowed.
            try
            {
                var file = Path.Combine(BaseDir, "backup.log");
                try
                {
                    var info = new FileInfo(file);
                    // Past 1,000,000 bytes the log becomes backup.log.old, replacing any older
                    // one, so at most two files exist.
                    if (info.Exists && info.Length > 1_000_000)
                    {
                        var old = file + ".old";
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(file, old);
                    }
                }
                catch { }
                File.AppendAllText(file, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}\n");
            }
            catch { }
        }

        /// <summary>
        /// True while a daily or manual run holds the gate.
        /// </summary>
        internal static bool IsBusy => Gate.CurrentCount == 0;
        /// <summary>
        /// Same folder and first-creation rights as the SQL Server backup uses.
        /// </summary>
        internal static string SharedBackupDir() => EnsureSharedBackupDir();
    }
}
