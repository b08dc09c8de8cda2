/*
 * Copies the shop's data onto a removable drive, and later finds those copies and decrypts one for
 * a restore. A copy request first passes a one-at-a-time gate and is then routed by the machine's
 * mode to a SQLite snapshot or a SQL Server backup. That file is checked before anything touches
 * the drive. RefuseBefore turns away thin, oversized or unfitting copies, PublishVerified writes
 * under a .tmp name, reads the file back through a fresh handle and only then renames it, and
 * Finish prunes and records the folder. Explain turns any exception into one fixed sentence
 * according to the Phase reached. On the restore side, FindCopies lists dated files,
 * OpenToPlainFile decrypts one to a scratch file, and the caller either stages that file or
 * deletes it.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;
using pos_app.Configuration;
using pos_app.Data;
using pos_app.Shared;

namespace pos_app.Shared.Services;

/// <summary>
/// نسخة احتياطية مشفّرة تُكتب على فلاشة (قرص خارجي).
/// تُكتب النسخة باسم مؤقت، ثم تُقرأ من جديد للتأكد منها، ولا تأخذ اسمها الحقيقي إلا بعد ذلك.
/// تُرفض النسخة الفارغة أو الأصغر بكثير مما على الفلاشة، ويُحتفظ بآخر خمس نسخ.
/// </summary>
public static class FlashBackupService
{
    /// <summary>
    /// The folder made on each drive. FolderIn appends it unless the chosen path already ends in
    /// it.
    /// </summary>
    public const string FolderName = "Torromex-Backups";
    /// <summary>
    /// Local and server copies share one folder. Each kind is told apart by its prefix plus
    /// extension, and listing, refusal and pruning all work on one kind at a time.
    /// </summary>
    private const string SqlitePrefix = "ralvarex-";
    private const string SqliteExtension = ".almbackup";
    private const string ServerPrefix = "ralvarex-server-";
    private const string ServerExtension = ".bak";
    /// <summary>
    /// The stamp in every file name, to the second, formatted and parsed with the invariant
    /// culture. ListIn and DateOf parse it back with the same format, and a file whose stamp does
    /// not parse is ignored.
    /// </summary>
    private const string StampFormat = "yyyy-MM-dd-HHmmss";

    /// <summary>
    /// Sentences shown to the shopkeeper as they are. Every failure path ends in exactly one of
    /// them, through FlashResult.Fail or FlashOpened.
    /// </summary>
    internal const string BusyMessage = "نسخةٌ أخرى تعمل الآن. انتظر قليلاً وأعد المحاولة.";
    internal const string CashierMessage = "جهاز الكاشير لا يحمل بيانات المحل، فالنسخة تؤخذ من جهاز السيرفر.";
    internal const string NoDataMessage = "لا توجد بيانات لنسخها على هذا الجهاز.";
    internal const string DamagedDataMessage = "بيانات هذا الجهاز لم تجتز فحص السلامة، فلم نكتب منها نسخة. نسخك القديمة باقية كما هي، وراسل الدعم.";
    internal const string ThinMessage = "لم نحفظ النسخة: بيانات هذا الجهاز فارغة أو أصغر بكثير من النسخ الموجودة على الفلاشة، والجديدة ستحلّ محلّها مع الأيام.\nإن كان هذا جهازاً جديداً فاسترجع من الفلاشة، وإن كانت فلاشة محلٍّ آخر فاستعمل غيرها.";
    internal const string PulledMessage = "انقطعت الفلاشة أثناء النسخ فلم تكتمل النسخة، والنسخ القديمة عليها لم تُمسّ. أعد وضعها واضغط مرّة أخرى.";
    internal const string BadFlashMessage = "الفلاشة لم تحفظ النسخة سليمة، فلم نعتمدها. قد تكون تالفة: جرّب فلاشة أخرى.";
    internal const string FailedMessage = "تعذّرت النسخة على الفلاشة، والنسخ القديمة عليها باقية. أعد المحاولة، وإن تكرّر راسل الدعم.";
    internal const string LocalDiskFullMessage = "قرص هذا الجهاز ممتلئ فلا مكان لتجهيز النسخة. أفرغ مساحة ثم أعد المحاولة.";
    internal const string FlashFullMessage = "امتلأت الفلاشة أثناء الكتابة فلم تكتمل النسخة، ونسخك القديمة باقية. أفرغ مساحة أو استعمل فلاشة أكبر.";
    internal const string TooBigMessage = "النسخة أكبر ممّا تقبله هذه الفلاشة في ملفٍ واحد. استعمل قرصاً خارجياً.";
    internal const string NotFoundMessage = "لم نجد ملف النسخة. تأكد أن الفلاشة موصولة.";
    internal const string NotOursMessage = "هذا الملف ليس نسخة من برنامج المنارة.";
    internal const string DamagedCopyMessage = "هذه النسخة تالفة أو لم تكتمل، فلا يمكن استرجاعها. جرّب نسخة أقدم.";
    internal const string ServerCopyMessage = "هذه نسخة سيرفر، واسترجاعها يتم مع الدعم.";
    internal const string UnreadableMessage = "تعذّرت قراءة الملف من الفلاشة. أخرجها وأعد وضعها ثم حاول مرّة أخرى.";

    /// <summary>
    /// When set, each override replaces the real source its name points to: the drive list, the
    /// clock, the write stream, a hook on the finished temporary file, the server connection and
    /// the drive format. Left null, the real system is used.
    /// </summary>
    internal static Func<IReadOnlyList<FlashDrive>>? DrivesOverride;
    internal static Func<DateTime>? NowOverride;
    internal static Func<Stream, Stream>? WriteStreamOverride;
    internal static Action<string>? AfterWriteOverride;
    internal static (string ConnectionString, string Database)? ServerOverride;
    internal static Func<string, string>? DriveFormatOverride;

    /// <summary>
    /// One block is 1 MiB, a multiple of SectorAlign. Every full-block read therefore ends on an
    /// aligned file offset, which UnbufferedReadStream depends on.
    /// </summary>
    private const int BlockSize = 1048576;
    private const int SectorAlign = 4096;
    /// <summary>
    /// Passed only to File.OpenHandle in UnbufferedReadStream. If that open or its first read
    /// throws, OpenForReadBack falls back to an ordinary FileStream.
    /// </summary>
    private const FileOptions NoBuffering = (FileOptions)0x20000000;

    /// <summary>
    /// Every stamp, in file names and in the record, comes from here, so NowOverride controls all
    /// of them at once.
    /// </summary>
    private static DateTime Now => NowOverride?.Invoke() ?? DateTime.Now;

    /// <summary>
    /// Two lines: the round-trip time of the last published copy and the folder it went to.
    /// WriteRecord writes it and LastCopy reads it back.
    /// </summary>
    private static string RecordFile => Path.Combine(AppPaths.DataFolder, "flash-copy.last");

    #region Finding the drive

    /// <summary>
    /// Removable drives that are ready to be copied onto.
    /// </summary>
    public static IReadOnlyList<FlashDrive> FindDrives()
    {
        // The override's list is returned exactly as given, skipping all the filtering below.
        if (DrivesOverride != null)
        {
            return DrivesOverride();
        }

        var drives = new List<FlashDrive>();
        // Root of the disk holding the app data, for example "C:\". When the path has no root this
        // is empty, and then it matches no drive.
        string systemRoot = Path.GetPathRoot(AppPaths.DataFolder) ?? "";
        foreach (DriveInfo info in DriveInfo.GetDrives())
        {
            try
            {
                // Only removable drives that report ready are used. Reading the label, free space
                // or format of a drive that is not ready would throw.
                if (info.DriveType != DriveType.Removable || !info.IsReady)
                {
                    continue;
                }

                // The disk the app is installed on is never a backup target, even if Windows calls
                // it removable.
                if (string.Equals(info.RootDirectory.FullName, systemRoot, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // These values are only for the screen's list. At copy time RefuseBefore reads the
                // format and free space from the drive again.
                drives.Add(new FlashDrive(
                    info.RootDirectory.FullName,
                    info.VolumeLabel,
                    info.AvailableFreeSpace,
                    info.DriveFormat));
            }
            catch (Exception ex)
            {
                // A drive that refuses to tell us about itself is not a drive we can back up to.
                Log($"تعذّرت قراءة قرص: {ex.Message}");
            }
        }

        return drives;
    }

    /// <summary>
    /// Where copies live on a given drive. The user picks the *drive*, we take the folder;
    /// a destination that already is that folder is used as it is.
    /// </summary>
    internal static string FolderIn(string destination)
    {
        // Example: "E:\" has its separator trimmed to "E:", whose last segment is not FolderName,
        // so the result is "E:\" plus FolderName. A path already ending in FolderName, in any
        // letter case and with or without a trailing separator, is returned as it is, so the
        // folder never nests in itself.
        string full = Path.GetFullPath(destination);
        return string.Equals(
            Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar)),
            FolderName,
            StringComparison.OrdinalIgnoreCase)
            ? full
            : Path.Combine(full, FolderName);
    }

    #endregion

    #region Copy

    /// <summary>
    /// Allows one copy per process. CopyToAsync tries it with a zero timeout, so a second request
    /// during a copy gets BusyMessage at once instead of waiting in a queue.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// The largest single file a FAT32 drive can hold.
    /// </summary>
    internal static long Fat32FileLimit = uint.MaxValue;

    /// <summary>
    /// Copies this machine's data onto a removable drive, encrypted.
    /// </summary>
    public static async Task<FlashResult> CopyToAsync(string destination, IProgress<string>? progress = null)
    {
        // The gate is taken only if it is free right now. Returning before the try keeps the
        // finally from releasing a gate this call never took.
        if (!await Gate.WaitAsync(0).ConfigureAwait(false))
        {
            return FlashResult.Fail(BusyMessage);
        }
        try
        {
            // A cloud backup in progress also gets BusyMessage, even though this call holds the
            // gate.
            if (CloudBackupService.IsBusy)
            {
                return FlashResult.Fail(BusyMessage);
            }

            // The mode picks the source. "Cashier" is refused, "Server" goes to CopyServer, and
            // any other value, including an empty one, goes to CopySqlite.
            string mode = CloudBackupService.CurrentMode();
            if (mode == "Cashier")
            {
                return FlashResult.Fail(CashierMessage);
            }

            // The work runs on a pool thread at lowered priority. Because the finally runs only
            // after this await completes, the gate stays held for the whole copy.
            return await Task.Run(() => AtLowPriority(() =>
                mode == "Server" ? CopyServer(destination, progress) : CopySqlite(destination, progress)))
                .ConfigureAwait(false);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// The copy runs on a background pool thread already, so making *this* thread low priority
    /// affects only the copy, not the screen. The previous priority is put back rather than
    /// assumed to be Normal.
    /// </summary>
    private static FlashResult AtLowPriority(Func<FlashResult> work)
    {
        Thread thread = Thread.CurrentThread;
        ThreadPriority before = thread.Priority;
        try
        {
            thread.Priority = ThreadPriority.BelowNormal;
            return work();
        }
        finally
        {
            // Pool threads are reused, so the old priority is put back even when work throws.
            thread.Priority = before;
        }
    }

    private static FlashResult CopySqlite(string destination, IProgress<string>? progress)
    {
        // A database file that is missing or has zero length means there is nothing to copy, and
        // the drive is never touched.
        string source = CloudBackupService.DbPath;
        var info = new FileInfo(source);
        if (!info.Exists || info.Length == 0)
        {
            return FlashResult.Fail(NoDataMessage);
        }

        string folder = FolderIn(destination);
        // The plain snapshot goes to the temp folder under a fresh GUID name, so two runs never
        // share a file. The finally removes it and its sidecar files whatever the outcome.
        string plain = Path.Combine(Path.GetTempPath(), $"alm-bak-{Guid.NewGuid():N}.db");
        // Tells Explain where a failure happened. While still Preparing, all the work is on this
        // machine, so a full disk means the local disk.
        Phase phase = Phase.Preparing;

        try
        {
            progress?.Report("جاري تجهيز النسخة…");
            CloudBackupService.TakePlainSnapshot(source, plain);

            // A snapshot that fails the integrity check is never written, and the copies already
            // on the drive stay untouched.
            if (CloudBackupService.CheckCopyIntegrity(plain) != "ok")
            {
                return FlashResult.Fail(DamagedDataMessage);
            }

            // The snapshot's sales count is kept so the read-back can require that the decrypted
            // copy holds exactly the same number.
            long sales = CloudBackupService.CountSalesIn(plain);
            long bytes = new FileInfo(plain).Length;

            phase = Phase.Writing;

            Directory.CreateDirectory(folder);
            // Leftover .tmp files from interrupted attempts are removed before free space is
            // measured. They therefore do not count against the room this copy needs.
            RemoveLeftovers(folder);

            // Every refusal happens before a single byte reaches the drive. noSales is true when
            // the snapshot holds zero sales.
            string? refused = RefuseBefore(folder, SqlitePrefix, SqliteExtension, bytes, noSales: sales == 0);
            if (refused != null)
            {
                return FlashResult.Fail(refused);
            }

            string target = Path.Combine(folder, SqlitePrefix + Now.ToString(StampFormat, CultureInfo.InvariantCulture) + SqliteExtension);
            // The writer encrypts the snapshot straight onto the drive while ProgressReadStream
            // reports percentages. The verifier decrypts the written file again through
            // ReadsBackAs. onVerify moves the phase on once writing has finished, so later
            // failures are read as verification failures.
            PublishVerified(target,
                output =>
                {
                    using ProgressReadStream input = new(File.OpenRead(plain), bytes, progress);
                    StreamCrypto.Encrypt(input, output, FlashBackupKey.Get(), 8 * 1024 * 1024);
                },
                back => ReadsBackAs(back, sales),
                progress,
                onVerify: () => phase = Phase.Verifying);

            // Reached only if PublishVerified returned normally, which means the copy already sits
            // under its final name.
            return Finish(folder, target, SqlitePrefix, SqliteExtension);
        }
        catch (Exception ex)
        {
            // Any exception from the snapshot to the rename becomes one sentence, chosen by the
            // phase reached.
            return FlashResult.Fail(Explain(ex, folder, phase));
        }
        finally
        {
            DeletePlain(plain);
        }
    }

    private static FlashResult CopyServer(string destination, IProgress<string>? progress)
    {
        (string connectionString, string database) = ServerOverride ?? ServerInUse();
        string folder = FolderIn(destination);

        // SQL Server writes its own backup file first; that file is removed at the end whatever
        // happens.
        string backupDir = CloudBackupService.SharedBackupDir();
        // SQL Server's own backup gets a GUID name in the shared backup directory. The finally
        // deletes it on success and on failure alike.
        string bak = Path.Combine(backupDir, $"flash-{Guid.NewGuid():N}.bak");

        Phase phase = Phase.Preparing;
        try
        {
            progress?.Report("جاري تجهيز النسخة على السيرفر…");
            using (SqlConnection connection = new(connectionString))
            {
                connection.Open();
                // Room is checked against the database's data size before SQL Server is asked to
                // write. A full local disk therefore ends in LocalDiskFullMessage rather than a
                // failed backup.
                if (!LocalBackupService.HasRoomFor(backupDir, LocalBackupService.ServerDataBytes(connection, database)))
                {
                    return FlashResult.Fail(LocalDiskFullMessage);
                }
                LocalBackupService.BackupAndVerify(connection, database, bak);
            }

            long bytes = new FileInfo(bak).Length;

            // The async check is waited on synchronously. This runs on the pool thread Task.Run
            // gave the copy, not on the screen's thread.
            bool noSales = CloudBackupService.SqlServerHasNoSalesAsync(connectionString, CancellationToken.None)
                .GetAwaiter().GetResult();

            phase = Phase.Writing;

            Directory.CreateDirectory(folder);
            RemoveLeftovers(folder);

            string? refused = RefuseBefore(folder, ServerPrefix, ServerExtension, bytes, noSales);
            if (refused != null)
            {
                return FlashResult.Fail(refused);
            }

            string target = Path.Combine(folder, ServerPrefix + Now.ToString(StampFormat, CultureInfo.InvariantCulture) + ServerExtension);

            // The source is hashed before writing. The verifier rehashes whatever reads back from
            // the drive, so one changed byte fails the copy.
            byte[] expected;
            using (FileStream stream = File.OpenRead(bak))
            {
                expected = SHA256.HashData(stream);
            }

            PublishVerified(target,
                output =>
                {
                    using ProgressReadStream input = new(File.OpenRead(bak), bytes, progress);
                    // Server backups are copied byte for byte in 1 MiB blocks, without
                    // StreamCrypto.
                    input.CopyTo(output, BlockSize);
                },
                // The read-back has to be byte-for-byte the backup it was written from.
                back => SHA256.HashData(back).AsSpan().SequenceEqual(expected),
                progress,
                onVerify: () => phase = Phase.Verifying);

            return Finish(folder, target, ServerPrefix, ServerExtension);
        }
        catch (Exception ex)
        {
            return FlashResult.Fail(Explain(ex, folder, phase));
        }
        finally
        {
            TryDelete(bak);
        }
    }

    /// <summary>
    /// The server connection from the saved settings, falling back to this machine.
    /// </summary>
    private static (string ConnectionString, string Database) ServerInUse()
    {
        // The loopback address stays in use when the settings name no server IP or when loading
        // them throws for any reason.
        string ip = "127.0.0.1";
        try
        {
            DatabaseConfig? config = DatabaseConfigManager.LoadConfig();
            if (!string.IsNullOrWhiteSpace(config?.ServerIP))
            {
                ip = config!.ServerIP!;
            }
        }
        catch
        {
        }

        // The connection string is built for whatever IP was chosen above. The database name is
        // fixed.
        return (SqlServerDefaults.BuildConnectionString(ip), "i365POS");
    }

    /// <summary>
    /// Thinness, the file-size limit, then free space. Each refusal is a different sentence
    /// because each has a different fix.
    /// </summary>
    private static string? RefuseBefore(string folder, string prefix, string extension, long bytes, bool noSales)
    {
        // The size of the largest existing copy of the same kind, or 0 when there is none.
        // BackupThinRule judges the new size against it.
        long bestSaved = ListIn(folder, prefix, extension).Select(c => c.Size).DefaultIfEmpty(0).Max();

        if (BackupThinRule.IsThin(bytes, bestSaved, noSales))
        {
            Log($"رُفضت نسخة صغيرة: {bytes} والأكبر على الفلاشة {bestSaved}");
            return ThinMessage;
        }

        // FormatOf returns empty when the format cannot be read. ExceedsFileLimit then never
        // refuses, and only the free-space check applies.
        string format = DriveFormatOverride?.Invoke(folder) ?? FormatOf(folder);
        if (ExceedsFileLimit(bytes, format))
        {
            return TooBigMessage;
        }

        // The needed room includes RoomFor's margin, so a drive with exactly the file's size free
        // is still refused.
        long needed = RoomFor(bytes);
        long free = FreeBytes(folder);
        if (free < needed)
        {
            return NoSpaceMessage(needed, free);
        }

        return null;
    }

    private static FlashResult Finish(string folder, string target, string prefix, string extension)
    {
        // Pruning runs only after the new copy is published, so a failed attempt can never cost an
        // older copy.
        Prune(folder, prefix, extension);
        WriteRecord(folder);

        // The database's root is compared with the chosen folder's root, ignoring case. OnDataDisk
        // is true when both are on the same disk.
        string? systemRoot = Path.GetPathRoot(Path.GetFullPath(CloudBackupService.DbPath));
        Log($"نسخة فلاشة: {target}");
        return new FlashResult
        {
            Success = true,
            FilePath = target,
            OnDataDisk = string.Equals(Path.GetPathRoot(folder), systemRoot, StringComparison.OrdinalIgnoreCase),
        };
    }

    #endregion

    #region Keeping the last few

    /// <summary>
    /// The number of copies kept for each kind separately: five local copies and five server copies
    /// can sit side by side.
    /// </summary>
    internal const int CopiesKept = 5;

    /// <summary>
    /// Deletes all but the newest copies of one kind.
    /// </summary>
    private static void Prune(string folder, string prefix, string extension)
    {
        // ListIn returns copies newest first, so skipping five leaves only the older ones. A copy
        // that cannot be deleted is logged and stays.
        foreach (FlashCopy stale in ListIn(folder, prefix, extension).Skip(CopiesKept))
        {
            try
            {
                File.Delete(stale.Path);
            }
            catch (Exception ex)
            {
                Log($"تعذّر حذف نسخةٍ قديمة: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Temporary files of earlier attempts that were never published (see <see cref="PublishVerified"/>).
    /// Only this product's own files are touched.
    /// </summary>
    private static void RemoveLeftovers(string folder)
    {
        // Each pattern needs the prefix, the copy extension and .tmp together, so no other file in
        // the folder can match.
        foreach (string pattern in new[] { SqlitePrefix + "*" + SqliteExtension + ".tmp",
                                           ServerPrefix + "*" + ServerExtension + ".tmp" })
        {
            foreach (string file in Directory.GetFiles(folder, pattern))
            {
                TryDelete(file);
            }
        }
    }

    private static void WriteRecord(string folder)
    {
        try
        {
            // The round-trip "o" format is used so LastCopy can parse the time back exactly, kind
            // included, with RoundtripKind.
            File.WriteAllLines(RecordFile, new[] { Now.ToString("o", CultureInfo.InvariantCulture), folder });
        }
        catch (Exception ex)
        {
            // A record that cannot be written must not mark a copy that DID happen as failed.
            Log($"تعذّر حفظ سجلّ النسخة: {ex.Message}");
        }
    }

    public static (DateTime Date, string Folder)? LastCopy()
    {
        try
        {
            if (!File.Exists(RecordFile))
            {
                return null;
            }

            // A missing or short record, an unparsable date or any read error all give null, never
            // an exception.
            string[] lines = File.ReadAllLines(RecordFile);
            if (lines.Length < 2)
            {
                return null;
            }

            return DateTime.TryParse(lines[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime date)
                ? (date, lines[1])
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Every error is swallowed, so callers never see a failure from this. A file that cannot be
    /// deleted simply stays.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static void Log(string line)
    {
        // A failing log write is swallowed, so logging can never turn a working copy into a failed
        // one.
        try { StartupLog.Write("FlashBackup", line); } catch { }
    }

    #endregion

    #region Writing where a failed write cannot be mistaken for a good one

    // Whether the last read-back went through unbuffered.
    internal static bool LastReadBackBypassedCache { get; private set; }

    /// <summary>
    /// Writes to a temporary name of its own, reads that file back through a fresh handle, and only
    /// then gives it its real name. A copy that does not read back as written is removed.
    /// </summary>
    private static void PublishVerified(
        string target,
        Action<Stream> write,
        Func<Stream, bool> readsBackOk,
        IProgress<string>? progress,
        Action onVerify)
    {
        // The temporary name sits next to the target. Only RemoveLeftovers' .tmp patterns, or this
        // method's own finally, ever remove it.
        string tmp = target + ".tmp";
        try
        {
            // FileShare.None keeps anything else out of the file while it is written. WriteThrough
            // and the disk flush below push the data to the drive before the handle closes.
            using (FileStream stream = new(tmp, FileMode.Create, FileAccess.Write, FileShare.None,
                BlockSize, FileOptions.WriteThrough))
            {
                // An override can wrap the file stream. When it does, the writer sees the wrapper,
                // but the disk flush still targets the real file.
                Stream output = WriteStreamOverride?.Invoke(stream) ?? stream;
                write(output);
                // The outer stream is flushed before the file is flushed to disk, so nothing held
                // in either buffer is lost when the handle closes.
                output.Flush();
                stream.Flush(flushToDisk: true);
            }

            // Runs after the write handle has closed and before any read-back, with the temporary
            // path.
            AfterWriteOverride?.Invoke(tmp);
            onVerify();

            progress?.Report("جاري التأكد من النسخة على الفلاشة…");

            bool verified;
            // A fresh handle, opened only after the write handle closed, so the check cannot reuse
            // the writer's state.
            using (Stream back = OpenForReadBack(tmp))
            {
                verified = readsBackOk(back);
            }

            if (!verified)
            {
                // Thrown as a CryptographicException so Explain answers BadFlashMessage. The
                // finally deletes the temporary file, so a copy that fails the read-back never
                // gets a real name.
                throw new CryptographicException("لم تطابق القراءة ما كُتب");
            }

            // File.Move does not overwrite. If a copy with the same second's stamp already exists
            // it throws, and the temporary file is deleted.
            File.Move(tmp, target);
            FlushName(target);
        }
        finally
        {
            // After a successful move the temporary name no longer exists, so this finds nothing
            // to delete.
            TryDelete(tmp);
        }
    }

    /// <summary>
    /// The written file is decrypted to a scratch file, which must pass the integrity check and
    /// hold as many sales as the snapshot it was made from.
    /// </summary>
    private static bool ReadsBackAs(Stream back, long sales)
    {
        // A fresh GUID name in the temp folder. CreateNew below throws instead of reusing an
        // existing file.
        string scratch = Path.Combine(Path.GetTempPath(), $"alm-restore-{Guid.NewGuid():N}.db");
        try
        {
            using (FileStream stream = new(scratch, FileMode.CreateNew, FileAccess.Write))
            {
                StreamCrypto.Decrypt(back, stream, FlashBackupKey.Get());
            }

            // The read-back passes only if the decrypted copy passes the integrity check and holds
            // exactly the same sales count. Either way, the scratch file and its sidecars are
            // deleted.
            return CloudBackupService.CheckCopyIntegrity(scratch) == "ok"
                && CloudBackupService.CountSalesIn(scratch) == sales;
        }
        finally
        {
            DeletePlain(scratch);
        }
    }

    private static void DeletePlain(string plain)
    {
        // Removes the database file together with the -wal, -shm and -journal files SQLite can
        // leave beside it. Each missing file is skipped quietly.
        foreach (string path in new[] { plain, plain + "-wal", plain + "-shm", plain + "-journal" })
        {
            TryDelete(path);
        }
    }

    /// A crash after a move must not roll the rename back.
    private static void FlushName(string path)
    {
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            // A failure here is only logged, since the copy is already under its final name.
            stream.Flush(flushToDisk: true);
        }
        catch (Exception ex)
        {
            // The file is already under its final name whatever this says, so failing here would
            // report a copy that exists as missing.
            Log($"تعذّر إفراغ اسم النسخة: {ex.Message}");
        }
    }

    #endregion

    #region Read back from the drive

    /// <summary>
    /// Opens the copy for reading past the system cache, so the read-back sees what the drive holds.
    /// Where that is not possible it falls back to an ordinary sequential read.
    /// </summary>
    private static Stream OpenForReadBack(string path)
    {
        try
        {
            // The constructor reads the first block. An unbuffered open or read that the drive or
            // file system refuses therefore fails here and triggers the fallback.
            UnbufferedReadStream direct = new(path);
            LastReadBackBypassedCache = true;
            return direct;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            Log($"القراءة المباشرة غير متاحة، قراءة عادية: {ex.Message}");
            LastReadBackBypassedCache = false;
            // The fallback is a plain sequential read, which may be served from the system cache.
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                BlockSize, FileOptions.SequentialScan);
        }
    }

    /// <summary>
    /// Adds 1% plus 1 MiB. Example: 524,288,000 bytes + 5,242,880 + 1,048,576 = 530,579,456 bytes
    /// needed.
    /// </summary>
    private static long RoomFor(long bytes) => bytes + bytes / 100 + 1024L * 1024;

    /// <summary>
    /// Free space where the copy will actually live. Injectable: no test fills a disk.
    /// </summary>
    private static long FreeBytes(string folder)
        => LocalBackupService.FreeBytesOverride?.Invoke(folder)
            ?? new DriveInfo(Path.GetPathRoot(folder)!).AvailableFreeSpace;

    /// <summary>
    /// File-system name of the drive ("NTFS", "exFAT", "FAT32"), or "" when it cannot be read.
    /// </summary>
    private static string FormatOf(string folder)
    {
        try
        {
            // Any failure reading the drive's format, including a path with no root, gives "".
            return new DriveInfo(Path.GetPathRoot(folder)!).DriveFormat;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Only "FAT32", in any letter case, is limited, and the margin counts too. Example:
    /// 4,252,000,000 bytes needs 4,295,568,576, which is over 4,294,967,295, so it is refused.
    /// 4,251,000,000 needs 4,294,558,576 and passes.
    /// </summary>
    internal static bool ExceedsFileLimit(long bytes, string format)
        => format.Equals("FAT32", StringComparison.OrdinalIgnoreCase)
            && RoomFor(bytes) > Fat32FileLimit;

    private static string NoSpaceMessage(long needed, long free)
        => $"لا توجد مساحة كافية على الفلاشة: "
            + $"تحتاج النسخة {Megabytes(needed)} والمتوفّر {Megabytes(free)}. "
            + "نسخك القديمة عليها باقية، فأفرغ مساحة أو استعمل فلاشة أكبر.";

    /// <summary>
    /// Whole mebibytes to one decimal, with the invariant culture. Example: 530,579,456 bytes gives
    /// "506.0" plus the unit suffix.
    /// </summary>
    internal static string Megabytes(long bytes)
        => (bytes / 1024.0 / 1024).ToString("0.0", CultureInfo.InvariantCulture) + " م.ب";

    /// <summary>
    /// What actually went wrong, in words the shopkeeper can act on. The full exception goes to
    /// the log.
    /// </summary>
    private static string Explain(Exception ex, string folder, Phase phase)
    {
        // The log gets the whole exception, stack included, and the phase. The user gets only the
        // sentence.
        Log($"فشلت النسخة في مرحلة {phase}: {ex}");

        // Only the low 16 bits of HResult are compared, so one code matches whatever upper bits
        // the exception carries.
        int code = ex.HResult & 0xFFFF;

        bool full;
        // Codes 39 and 112, or a SqliteException with code 13, are treated as a full disk.
        switch (code)
        {
            case 39:
            case 112:
                full = true;
                break;
            default:
                full = ex is SqliteException { SqliteErrorCode: 13 };
                break;
        }

        // Before Writing nothing has reached the drive, so a full disk here is this machine's
        // disk, and anything else is a general failure.
        if (phase == Phase.Preparing)
        {
            return full ? LocalDiskFullMessage : FailedMessage;
        }

        // Checked before the full-disk test. A failed read-back or a truncated stream is blamed on
        // the drive, whatever code it carries.
        if (ex is CryptographicException or EndOfStreamException)
        {
            return BadFlashMessage;
        }

        if (full)
        {
            // While verifying, only the local scratch file is being written, so a full disk is
            // this machine's disk.
            return phase == Phase.Verifying ? LocalDiskFullMessage : FlashFullMessage;
        }

        // These codes are read as the drive having gone away during the copy.
        bool drive = false;
        switch (code)
        {
            case 21:
            case 55:
            case 433:
            case 1006:
            case 1167:
                drive = true;
                break;
        }

        // A folder that can no longer be found also counts as a pulled drive, whatever the code.
        if (drive || !FolderStillThere(folder))
        {
            return PulledMessage;
        }

        // These codes are read as the drive failing to store the data.
        bool write = false;
        switch (code)
        {
            case 23:
            case 29:
            case 30:
            case 31:
            case 121:
            case 1117:
                write = true;
                break;
        }

        if (write)
        {
            return BadFlashMessage;
        }

        // An unrecognised error during the read-back still blames the drive. During writing it
        // gives the general failure sentence.
        return phase == Phase.Verifying ? BadFlashMessage : FailedMessage;
    }

    /// <summary>
    /// Whether the flash was still there when the copy died.
    /// </summary>
    private static bool FolderStillThere(string folder)
    {
        try
        {
            return Directory.Exists(folder);
        }
        catch
        {
            return false;
        }
    }

    #endregion

    #region Finding copies again

    /// <summary>
    /// Checks only the extension, ignoring case, and accepts either kind of copy.
    /// </summary>
    internal static bool IsCopyFile(string path)
        => path.EndsWith(SqliteExtension, StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(ServerExtension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every copy on every connected removable drive, plus the folder of the last copy, which
    /// may be on a drive that is not among the removable ones found.
    /// </summary>
    public static List<FlashCopy> FindCopies()
    {
        // The folder on each connected removable drive, plus the folder from the last record,
        // which may be on a fixed disk.
        List<string> folders = FindDrives().Select(d => FolderIn(d.Root)).ToList();
        (DateTime Date, string Folder)? last = LastCopy();
        if (last.HasValue)
        {
            folders.Add(last.Value.Folder);
        }

        // Duplicates are compared ignoring case, so the last-copy folder is not searched twice
        // when its drive is also connected. Only local copies are listed, never server ones.
        return folders.Distinct(StringComparer.OrdinalIgnoreCase)
            .SelectMany(folder => ListIn(folder, SqlitePrefix, SqliteExtension))
            .OrderByDescending(c => c.Date)
            .ToList();
    }

    internal static List<FlashCopy> ListIn(string folder, string prefix, string extension)
    {
        var copies = new List<FlashCopy>();
        try
        {
            if (!Directory.Exists(folder))
            {
                return copies;
            }

            foreach (string path in Directory.GetFiles(folder, prefix + "*" + extension))
            {
                // The stamp is the name without its extension, after the prefix. For a local copy
                // this leaves just the time to parse.
                string stamp = Path.GetFileNameWithoutExtension(path)[prefix.Length..];
                // A name whose stamp does not parse exactly is skipped rather than dated some
                // other way.
                if (!DateTime.TryParseExact(stamp, StampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                {
                    continue;
                }

                copies.Add(new FlashCopy
                {
                    Path = path,
                    Date = date,
                    Size = new FileInfo(path).Length,
                    IsServer = extension == ServerExtension,
                });
            }
        }
        catch (Exception ex)
        {
            Log($"تعذّرت قراءة نسخ الفلاشة: {ex.Message}");
        }

        // Newest first. Prune depends on this order to skip the copies it keeps.
        return copies.OrderByDescending(c => c.Date).ToList();
    }

    /// <summary>
    /// When the copy was taken: the stamp in the name first, the file's write time as fallback.
    /// </summary>
    public static DateTime DateOf(string flashFile)
    {
        string stamp = Path.GetFileNameWithoutExtension(flashFile);
        // Only a local copy's prefix is tried. Any other name, or a stamp that does not parse,
        // falls back to the file's last write time.
        if (stamp.StartsWith(SqlitePrefix, StringComparison.OrdinalIgnoreCase)
            && DateTime.TryParseExact(stamp[SqlitePrefix.Length..], StampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
        {
            return date;
        }

        return File.GetLastWriteTime(flashFile);
    }

    #endregion

    #region Preparing a copy for the screen

    /// <summary>
    /// Decrypts a copy to a plain file the screen can count and compare, and says so when it cannot.
    /// </summary>
    public static FlashOpened OpenToPlainFile(string flashFile)
    {
        // A fresh scratch name. Every failure below deletes it, and on success it is handed to the
        // caller.
        string scratch = Path.Combine(Path.GetTempPath(), $"alm-restore-{Guid.NewGuid():N}.db");
        try
        {
            if (!File.Exists(flashFile))
            {
                return new FlashOpened(null, NotFoundMessage);
            }

            // Server copies are refused before any byte of them is read.
            if (flashFile.EndsWith(ServerExtension, StringComparison.OrdinalIgnoreCase))
            {
                return new FlashOpened(null, ServerCopyMessage);
            }

            using (FileStream input = new(flashFile, FileMode.Open, FileAccess.Read, FileShare.Read,
                BlockSize, FileOptions.SequentialScan))
            {
                byte[] magic = new byte[8];
                // A file shorter than eight bytes, or a read that returns fewer, counts as not one
                // of this program's copies, just as a wrong header does.
                if (input.Read(magic, 0, magic.Length) != magic.Length || !StreamCrypto.IsStreamFormat(magic))
                {
                    return new FlashOpened(null, NotOursMessage);
                }

                // The stream is rewound so Decrypt reads the copy from its first byte, header
                // included.
                input.Position = 0;
                using FileStream output = new(scratch, FileMode.CreateNew, FileAccess.Write);
                StreamCrypto.Decrypt(input, output, FlashBackupKey.Get());
            }

            // A copy must pass the integrity check and also have a readable Sales summary,
            // otherwise it is reported as damaged.
            if (CloudBackupService.CheckCopyIntegrity(scratch) != "ok"
                || ReadSummaryCore(scratch) == null)
            {
                DeletePlain(scratch);
                return new FlashOpened(null, DamagedCopyMessage);
            }

            // RefusalFor returns a sentence when it refuses the copy and null otherwise. The
            // sentence is passed to the screen as it is.
            string? notOurs = DatabaseBindingService.CheckRestoreBinding(scratch);
            if (notOurs != null)
            {
                DeletePlain(scratch);
                return new FlashOpened(null, notOurs);
            }

            // From here the caller owns the scratch file and must pass it to StageForRestore or
            // DeletePlainFile.
            return new FlashOpened(scratch, null);
        }
        catch (Exception ex) when (ex is CryptographicException or EndOfStreamException or InvalidDataException)
        {
            // Deliberately vague: a different cipher, a different version of this product, and a
            // copy this key did not make are the same thing to the shopkeeper.
            Log($"نسخة فلاشة لا تُفكّ: {ex.Message}");
            DeletePlain(scratch);
            return new FlashOpened(null, DamagedCopyMessage);
        }
        catch (Exception ex)
        {
            Log($"تعذّرت قراءة نسخة الفلاشة: {ex}");
            DeletePlain(scratch);
            // The same full-disk codes as in Explain. Here the disk being written is the local
            // temp folder.
            int code = ex.HResult & 0xFFFF;
            bool full = code is 39 or 112;
            return new FlashOpened(null, full ? LocalDiskFullMessage : UnreadableMessage);
        }
    }

    /// <summary>The scratch file, when the restore did not go ahead with it.</summary>
    public static void DeletePlainFile(string? plain)
    {
        // Null or empty is ignored, so the screen can call this with whatever PlainPath it holds.
        if (!string.IsNullOrEmpty(plain))
        {
            DeletePlain(plain);
        }
    }

    public static FlashSummary? ReadSummary(string plainFile) => ReadSummaryCore(plainFile);

    /// <summary>
    /// How many sales a plain database file holds and when the latest one is from.
    /// The file is opened read-only: counting the backup must never be able to touch it.
    /// </summary>
    private static FlashSummary? ReadSummaryCore(string plainFile)
    {
        try
        {
            // Pooling=False: a pooled connection kept open would hold the scratch file and block
            // its deletion afterwards.
            using SqliteConnection cn = new($"Data Source={plainFile};Mode=ReadOnly;Pooling=False");
            cn.Open();
            using SqliteCommand cmd = cn.CreateCommand();
            // COUNT(*) always returns one row, so Read is not checked. MAX is NULL when the table
            // is empty.
            cmd.CommandText = "SELECT COUNT(*), MAX(SaleDate) FROM Sales";
            using SqliteDataReader reader = cmd.ExecuteReader();
            reader.Read();
            long count = reader.GetInt64(0);
            // An empty table or an unparsable date gives a null LastSale, while the count is still
            // returned.
            DateTime? latest = reader.IsDBNull(1)
                ? null
                : DateTime.TryParse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d)
                    ? d
                    : null;
            return new FlashSummary(count, latest);
        }
        catch (Exception ex)
        {
            Log($"تعذّرت قراءة ملخّص النسخة: {ex.Message}");
            // Null here, for example when there is no Sales table, makes OpenToPlainFile report
            // the copy as damaged.
            return null;
        }
    }

    /// <summary>
    /// Hands the decrypted copy to the same staging the cloud restore uses.
    /// </summary>
    public static CloudBackupService.OpResult StageForRestore(string plainFile, DateTime copyDate)
        => CloudBackupService.StageLocalCopy(plainFile, copyDate, "flash");

    #endregion

    public sealed record FlashDrive(string Root, string Label, long FreeBytes, string Format)
    {
        /// <summary>
        /// Example: label "BACKUP" on root "E:\" shows "BACKUP (E:)". A blank label shows the root
        /// alone.
        /// </summary>
        public string DisplayName
            => string.IsNullOrWhiteSpace(Label) ? Root : $"{Label} ({Root.TrimEnd('\\')})";
    }

    public sealed class FlashResult
    {
        public bool Success { get; init; }

        /// <summary>
        /// An Arabic sentence the screen can show as-is. Never null on failure.
        /// </summary>
        public string? Error { get; init; }

        public string? FilePath { get; init; }

        /// <summary>
        /// The copy was written to the same disk the database lives on.
        /// </summary>
        public bool OnDataDisk { get; init; }

        /// <summary>
        /// Success keeps its default of false. Only Error is set.
        /// </summary>
        internal static FlashResult Fail(string error) => new() { Error = error };
    }

    /// <summary>
    /// Passes a file through unchanged while reporting how much of it has been read.
    /// </summary>
    private sealed class ProgressReadStream(Stream inner, long total, IProgress<string>? progress) : Stream
    {
        private readonly Stream _inner = inner;
        /// <summary>
        /// At least 1, so an empty file cannot cause a division by zero in the percent below.
        /// </summary>
        private readonly long _total = Math.Max(1, total);
        private readonly IProgress<string>? _progress = progress;
        private long _done;
        private int _lastPercent = -1;

        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = _inner.Read(buffer, offset, count);
            _done += n;
            // Example: 52,428,800 bytes read of 209,715,200 gives 25. The value is capped at 100.
            int percent = (int)Math.Min(100, _done * 100 / _total);
            // A report is sent only when the whole percent changes, so at most about 101 reports
            // are made.
            if (percent != _lastPercent)
            {
                _lastPercent = percent;
                _progress?.Report($"جاري الكتابة على الفلاشة… {percent}%");
            }
            return n;
        }

        protected override void Dispose(bool disposing)
        {
            // The wrapper owns the inner file stream and closes it along with itself.
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        /// <summary>
        /// Reports the size given at construction, not the inner stream's size.
        /// </summary>
        public override long Length => _total;
        public override long Position { get => _done; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>
    /// Streams a file block by block straight off the drive, with no system cache in between.
    /// Unbuffered reads need a sector-aligned buffer, so the buffer is pinned and the reads start
    /// at the first aligned position in it.
    /// </summary>
    private sealed class UnbufferedReadStream : Stream
    {
        /// <summary>
        /// _start is where aligned data begins in _pinned. _have is the number of bytes in the
        /// current block and _at how many of them have been handed out.
        /// </summary>
        private readonly SafeFileHandle _handle;
        private readonly byte[] _pinned;
        private readonly int _start;
        private long _fileOffset;
        private int _have;
        private int _at;

        public UnbufferedReadStream(string path)
        {
            _handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, NoBuffering, 0);
            try
            {
                // The array is pinned so its address stays fixed for the unbuffered reads.
                // SectorAlign extra bytes leave room for a full block after any alignment shift.
                _pinned = GC.AllocateUninitializedArray<byte>(BlockSize + SectorAlign, pinned: true);
                long address = Marshal.UnsafeAddrOfPinnedArrayElement(_pinned, 0).ToInt64();
                // Example: if the address modulo 4096 is 16, the data starts at index 4080. An
                // address that is already aligned gives 0.
                _start = (int)((SectorAlign - address % SectorAlign) % SectorAlign);
                // The first block is read right away, so an unbuffered read that fails does so
                // inside the constructor, where the handle is closed.
                Fill();
            }
            catch
            {
                _handle.Dispose();
                throw;
            }
        }

        private void Fill()
        {
            // Every read is one block at the running offset. A block shorter than BlockSize is
            // treated as the end of the file.
            _have = RandomAccess.Read(_handle, _pinned.AsSpan(_start, BlockSize), _fileOffset);
            _fileOffset += _have;
            _at = 0;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_at >= _have)
            {
                // A short block means the end of the file was reached.
                if (_have < BlockSize)
                {
                    return 0;
                }
                Fill();
                // A file whose length is an exact multiple of BlockSize ends here, with an empty
                // block.
                if (_have == 0)
                {
                    return 0;
                }
            }

            // Hands out no more than is left in the current block, so one call never crosses into
            // the next block.
            int n = Math.Min(count, _have - _at);
            Buffer.BlockCopy(_pinned, _start + _at, buffer, offset, n);
            _at += n;
            return n;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _handle.Dispose();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        /// <summary>
        /// Asks the handle itself, not the blocks read so far.
        /// </summary>
        public override long Length => RandomAccess.GetLength(_handle);

        public override long Position
        {
            // The position after what has been handed out, not after what has been read ahead.
            get => _fileOffset - _have + _at;
            set => throw new NotSupportedException();
        }

        public override void Flush() { }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>
    /// One copy found by ListIn. Prune and RefuseBefore rely on its Size and its Date.
    /// </summary>
    public sealed class FlashCopy
    {
        /// <summary>When the copy was taken - from the name, not from the clock of the disk.</summary>
        public DateTime Date { get; init; }

        public long Size { get; init; }

        /// <summary>A SQL Server backup rather than a copy of the local database.</summary>
        public bool IsServer { get; init; }

        public string Path { get; init; } = "";
    }

    /// <summary>
    /// The decrypted scratch file, or the sentence saying why there is none.
    /// </summary>
    public sealed record FlashOpened(string? PlainPath, string? Error);

    /// <summary>
    /// What the screen shows before the shopkeeper commits to a restore.
    /// </summary>
    public sealed record FlashSummary(long Sales, DateTime? LastSale);

    /// <summary>
    /// The stages Explain distinguishes. Preparing is work on this machine, Writing reaches the
    /// drive, and Verifying begins once the written file is closed.
    /// </summary>
    private enum Phase
    {
        Preparing,
        Writing,
        Verifying,
    }
}
