/*
 * Makes at most one dated local copy per day of the point-of-sale database and trims old copies. A
 * timer calls Tick, which picks the file path for single-machine mode or the server path
 * otherwise. Each path writes to a ".tmp" file, verifies it, and only then renames it to its dated
 * name, so a dated file always means a finished copy. Both paths share the Gate semaphore, the
 * dated naming and Prune's retention rule. Latest and AllCandidates read the same folders back,
 * newest first, for restore choices. Failures are logged, and because no dated file exists, a
 * later tick tries again.
 */
using System.Globalization;
using System.IO;
using Microsoft.Data.SqlClient;

namespace pos_app.Shared.Services;

public static class LocalBackupService
{
    /// <summary>
    /// The first tick comes three minutes after Start and then every thirty minutes; ticks after a
    /// successful copy end early at AlreadyToday.
    /// </summary>
    private static readonly TimeSpan FirstRun = TimeSpan.FromMinutes(3);

    private static readonly TimeSpan Every = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Allows one copy at a time; Tick takes it with a zero wait, so an overlapping tick is skipped
    /// rather than queued.
    /// </summary>
    private static readonly System.Threading.SemaphoreSlim Gate = new(1, 1);

    private const string SqlitePrefix = "pos-";

    private const string SqliteExtension = ".db";

    private const string ServerPrefix = "local-";

    private const string ServerExtension = ".bak";

    private const string DateFormat = "yyyy-MM-dd";

    private const int KeepDays = 3;

    /// <summary>
    /// 200 MiB of headroom on top of the database size; a 1 GiB database needs about 1.2 GiB free.
    /// </summary>
    private const long FreeSpaceMargin = 200L * 1024 * 1024;

    public static bool Disabled;

    internal static string Folder =>
        Path.Combine(AppPaths.DataFolder, "backups");

    /// <summary>
    /// When set, HasRoomFor uses this function's value as the free space instead of asking the
    /// drive.
    /// </summary>
    internal static Func<string, long>? FreeBytesOverride;

    public sealed class LocalCopy
    {
        public DateTime Date { get; init; }

        public long Size { get; init; }

        public string Path { get; init; } = "";
    }

    internal enum Outcome
    {
        Done,
        AlreadyToday,
        NoDatabase,
        NoSpace,
        Failed,
        EmptyRefused,
    }

    private static System.Threading.Timer? _timer;

    public static void Start()
    {
        // A second Start does nothing, so only one timer ever runs.
        if (Disabled || _timer != null)
        {
            return;
        }
        _timer = new System.Threading.Timer(
            _ => Tick(),
            null,
            FirstRun,
            Every);
    }

    private static void Tick()
    {
        if (Disabled || CloudBackupService.IsBusy)
        {
            return;
        }
        // Wait(0) returns false at once while another copy holds the gate.
        if (!Gate.Wait(0))
        {
            return;
        }
        var thread = Thread.CurrentThread;
        var priority = thread.Priority;
        // The timer runs Tick on a shared pool thread, so its priority is lowered for the copy and
        // restored in finally.
        try
        {
            thread.Priority = ThreadPriority.BelowNormal;
            RunForCurrentMode(DateTime.Now);
        }
        catch (System.Exception ex)
        {
            Log("تعذّرت النسخة المحلية، وتُعاد لاحقاً: " + ex.Message);
        }
        finally
        {
            thread.Priority = priority;
            Gate.Release();
        }
    }

    /// <summary>
    /// Returns null when the mode is neither "SinglePc" nor "Server", so nothing is copied in that
    /// case.
    /// </summary>
    internal static Outcome? RunForCurrentMode(DateTime now)
    {
        var mode = CloudBackupService.CurrentMode();
        if (mode == "SinglePc")
        {
            return RunSqlite(CloudBackupService.DbPath, Folder, now);
        }
        if (mode == "Server")
        {
            // Falls back to loopback when the saved config is blank or cannot be read; the empty
            // catch keeps a bad config from stopping the copy.
            var host = "127.0.0.1";
            try
            {
                var config = Configuration.DatabaseConfigManager.LoadConfig();
                if (!string.IsNullOrWhiteSpace(config?.ServerIP))
                {
                    host = config.ServerIP;
                }
            }
            catch
            {
            }
            return RunServer(
                Configuration.SqlServerDefaults.BuildConnectionString(host),
                "i365POS",
                CloudBackupService.SharedBackupDir(),
                now);
        }
        return null;
    }

    internal static Outcome RunSqlite(
        string dbPath, string folder, DateTime now)
    {
        // The name looks like "pos-yyyy-MM-dd.db" in invariant culture, so ListIn can parse the
        // date back out of it.
        var target = Path.Combine(folder,
            SqlitePrefix + now.ToString(DateFormat, CultureInfo.InvariantCulture)
            + SqliteExtension);
        if (File.Exists(target))
        {
            return Outcome.AlreadyToday;
        }
        var source = new FileInfo(dbPath);
        // A missing or zero-length file counts as no database, so nothing is created.
        if (!source.Exists || source.Length == 0)
        {
            return Outcome.NoDatabase;
        }
        Directory.CreateDirectory(folder);
        if (!HasRoomFor(folder, source.Length))
        {
            return Outcome.NoSpace;
        }
        var tmp = target + ".tmp";
        try
        {
            // The copy goes to the ".tmp" path first, so a half-written copy never gets today's
            // name.
            CloudBackupService.SnapshotKeepingEncryption(dbPath, tmp);
            var check = CloudBackupService.CheckCopyIntegrity(tmp);
            if (check != "ok")
            {
                Log("لم تجتز النسخة المحلية فحص السلامة، والنسخ السابقة باقية: " + check);
                return Outcome.Failed;
            }
            // ListIn sorts newest first, so this is the most recent earlier copy.
            var previous = ListIn(folder, SqlitePrefix, SqliteExtension)
                .FirstOrDefault();
            // A copy with zero sales is refused only when the previous copy has sales, which stops
            // an emptied database from replacing good copies through the rotation.
            if (previous != null
                && CloudBackupService.CountSalesIn(tmp) == 0
                && CloudBackupService.CountSalesIn(previous.Path) > 0)
            {
                Log("القاعدة بلا مبيعات والنسخة السابقة فيها مبيعات: لم تُحفظ نسخة اليوم");
                return Outcome.EmptyRefused;
            }
            File.Move(tmp, target);
        }
        finally
        {
            // Deletes the temp file and any SQLite side files next to it on every exit, including
            // a refused copy or an exception. Each delete failure is ignored.
            foreach (var leftover in new[] { tmp, tmp + "-wal", tmp + "-shm", tmp + "-journal" })
            {
                try
                {
                    if (File.Exists(leftover))
                    {
                        File.Delete(leftover);
                    }
                }
                catch
                {
                }
            }
        }
        // Pruning runs only after a new copy has been saved; every early return leaves old copies
        // alone.
        Prune(folder, SqlitePrefix, SqliteExtension);
        return Outcome.Done;
    }

    internal static long ServerDataBytes(SqlConnection conn, string databaseName)
    {
        using var cmd = conn.CreateCommand();
        // The size column counts 8 KB pages and type 0 selects data files. The result is the data
        // size in bytes that the space check uses, and null gives 0. Brackets in the name are
        // doubled, so the name stays inside its quotes.
        cmd.CommandText =
            "SELECT CAST(SUM(CAST(size AS bigint)) * 8192 AS bigint) "
            + $"FROM [{databaseName?.Replace("]", "]]")}].sys.database_files WHERE type = 0";
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
    }

    internal static Outcome RunServer(
        string connectionString, string databaseName,
        string folder, DateTime now)
    {
        // Server copies are named "local-yyyy-MM-dd.bak" and go to the shared backup folder, not
        // to Folder.
        var target = Path.Combine(folder,
            ServerPrefix + now.ToString(DateFormat, CultureInfo.InvariantCulture)
            + ServerExtension);
        if (File.Exists(target))
        {
            return Outcome.AlreadyToday;
        }
        using var conn = new SqlConnection(connectionString);
        conn.Open();
        // The free space checked is the folder's drive as seen from this machine, measured against
        // the server's data size.
        if (!HasRoomFor(folder, ServerDataBytes(conn, databaseName)))
        {
            return Outcome.NoSpace;
        }
        var tmp = target + ".tmp";
        try
        {
            BackupAndVerify(conn, databaseName, tmp);
            File.Move(tmp, target);
        }
        finally
        {
            try
            {
                if (File.Exists(tmp))
                {
                    File.Delete(tmp);
                }
            }
            catch
            {
            }
        }
        Prune(folder, ServerPrefix, ServerExtension);
        return Outcome.Done;
    }

    internal static void BackupAndVerify(
        SqlConnection conn, string databaseName, string path)
    {
        using (var b = conn.CreateCommand())
        {
            b.CommandText =
                $"BACKUP DATABASE [{databaseName?.Replace("]", "]]")}] TO DISK = @path "
                + "WITH COPY_ONLY, INIT, CHECKSUM";
            b.Parameters.AddWithValue("@path", path);
            b.CommandTimeout = 3600;
            b.ExecuteNonQuery();
        }
        VerifyCopy(conn, path);
    }

    internal static void VerifyCopy(SqlConnection conn, string path)
    {
        using var v = conn.CreateCommand();
        v.CommandText = "RESTORE VERIFYONLY FROM DISK = @path WITH CHECKSUM";
        v.Parameters.AddWithValue("@path", path);
        v.CommandTimeout = 3600;
        try
        {
            v.ExecuteNonQuery();
        }
        catch (SqlException ex) when (ex.Errors.Cast<SqlError>().Any(e => e.Number == 262))
        {
            Log("حساب القاعدة لا يملك فحص النسخة بعد كتابتها، فاكتُفي بفحص صفحاتها أثناء النسخ");
        }
    }

    internal static bool HasRoomFor(string folder, long sourceBytes)
    {
        var free = FreeBytesOverride?.Invoke(folder)
            ?? new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace;
        if (free >= sourceBytes + FreeSpaceMargin)
        {
            return true;
        }
        Log($"لا مساحة كافية للنسخة المحلية: {free / 1024 / 1024} م.ب حرّة والقاعدة {sourceBytes / 1024 / 1024} م.ب");
        return false;
    }

    internal static HashSet<DateTime> Keep(IEnumerable<DateTime> dates)
    {
        // Times are cut to whole days and duplicates merged, newest first.
        var ordered = dates.Select(d => d.Date)
            .Distinct().OrderByDescending(d => d).ToList();
        var keep = ordered.Take(KeepDays).ToHashSet();
        // Keeps the newest Sunday even when it falls outside the three newest days. With copies
        // for one Sunday and the Monday to Saturday after it, the kept days are Thursday, Friday,
        // Saturday and that Sunday.
        var sunday = ordered.FirstOrDefault(d => d.DayOfWeek == DayOfWeek.Sunday);
        if (sunday != default)
        {
            keep.Add(sunday);
        }
        return keep;
    }

    private static void Prune(string folder, string prefix, string extension)
    {
        var copies = ListIn(folder, prefix, extension);
        var keep = Keep(copies.Select(c => c.Date));
        // Deletes every copy whose day is not kept. A failed delete is logged and the loop goes on
        // to the others.
        foreach (var old in copies.Where(c => !keep.Contains(c.Date.Date)))
        {
            try
            {
                File.Delete(old.Path);
            }
            catch (System.Exception ex)
            {
                Log("تعذّر حذف نسخةٍ قديمة: " + ex.Message);
            }
        }
    }

    internal static List<LocalCopy> ListIn(string folder, string prefix, string extension)
    {
        var copies = new List<LocalCopy>();
        if (!Directory.Exists(folder))
        {
            return copies;
        }
        // Files whose middle part does not parse as yyyy-MM-dd are skipped.
        foreach (var path in Directory.GetFiles(folder, prefix + "*" + extension))
        {
            var stem = Path.GetFileNameWithoutExtension(path).Substring(prefix.Length);
            if (DateTime.TryParseExact(
                stem, DateFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var day))
            {
                copies.Add(new LocalCopy
                {
                    Path = path,
                    Date = day,
                    Size = new FileInfo(path).Length,
                });
            }
        }
        // Newest first; Latest and the empty-copy check depend on this order.
        return copies.OrderByDescending(c => c.Date).ToList();
    }

    public static LocalCopy? Latest()
    {
        try
        {
            // Which folder is read depends on the current mode, and any error is logged and gives
            // null.
            var mode = CloudBackupService.CurrentMode();
            if (mode == "SinglePc")
            {
                return ListIn(Folder, SqlitePrefix, SqliteExtension).FirstOrDefault();
            }
            if (mode == "Server")
            {
                return ListIn(
                    CloudBackupService.SharedBackupDir(),
                    ServerPrefix, ServerExtension).FirstOrDefault();
            }
        }
        catch (Exception ex)
        {
            Log("تعذّرت قراءة النسخ المحلية: " + ex.Message);
        }
        return null;
    }

    public static List<LocalCopy> AllCandidates()
    {
        // Only single-machine copies are listed here, joined by non-empty update-time copies.
        var all = ListIn(Folder, SqlitePrefix, SqliteExtension);
        try
        {
            var preUpdateDir = Path.Combine(
                AppPaths.DataFolder, "pre-update-backup");
            if (Directory.Exists(preUpdateDir))
            {
                foreach (var path in Directory.GetFiles(preUpdateDir, "pos_*.db"))
                {
                    var info = new FileInfo(path);
                    if (info.Length > 0)
                    {
                        all.Add(new LocalCopy
                        {
                            Path = path,
                            Date = info.LastWriteTime,
                            Size = info.Length,
                        });
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log("تعذّرت قراءة نسخ ما قبل التحديث: " + ex.Message);
        }
        return all.OrderByDescending(c => c.Date).ToList();
    }

    private static void Log(string line)
    {
        try
        {
            // Logging failures are swallowed so that a log problem never breaks a copy.
            StartupLog.Write("LocalBackup", line);
        }
        catch
        {
        }
    }
}
