/*
 * Records the running app's informational version as a single row (Id 1) in a SchemaStamp table,
 * on either SQL Server or SQLite, and uses it to decide whether the startup schema scan can be
 * skipped. At startup RemoteClientMaySkipScan checks the route and reads the stamp. It skips if
 * the stamp equals the running build or is numerically newer, and otherwise falls back to a quick
 * missing-schema check. After an upgrade, StampAfterSafetyNet or WriteIfUpgradeComplete writes the
 * stamp only when both failure counts are zero and no newer stamp is stored. Every failed read or
 * check resolves to false, which means a full scan.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using pos_app.Shared.Services;

namespace pos_app.Data.Upgrade;

/// <summary>
/// ختم المخطط بآخر إصدار اكتمل عنده المسح الصامت تامّاً.
/// <para>
/// عملاء VPN يتخطّون المسح المجمّع في الإقلاع إذا كان الختم يساوي إصدار البرنامج الحالي
/// أو كان أحدث منه، أو إذا لم يجد الفحص السريع للمخطط أيّ نقص. أيّ فشلٍ في القراءة أو الفحص ⇒ مسحٌ كامل.
/// </para>
/// </summary>
public static class SchemaStampService
{
    /// <summary>إصدار البرنامج الحالي (InformationalVersion)، أو unknown إن تعذّرت قراءته</summary>
    public static string CurrentBuildStamp
    {
        get
        {
            // The attribute is looked up only on this assembly; the pattern match below accepts a
            // non-empty array and takes its first entry.
            var attr = System.Reflection.Assembly.GetExecutingAssembly()
                .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false);
            return attr is System.Reflection.AssemblyInformationalVersionAttribute[] { Length: > 0 } a
                   ? a[0].InformationalVersion : "unknown";
        }
    }

    public static bool IsCurrent(string connectionString, bool isSqlServer)
    {
        try
        {
            var stored = ReadStamp(connectionString, isSqlServer);
            // The comparison is exact and ordinal: stored "1.4.2+abc" against current "1.4.2+def"
            // is not current. In that case the caller falls through to StoredIsNewer, which strips
            // the hash, finds equal versions and returns false, so the quick check decides.
            var current = CurrentBuildStamp;
            // unknown (تعذّر قراءة الإصدار) يمنع التخطي دائماً — الأمان قبل السرعة
            return !string.IsNullOrEmpty(stored) && string.Equals(stored, current, StringComparison.Ordinal)
                   && current != "unknown";
        }
        catch
        {
            return false; // تعذّر القراءة ⇒ مسحٌ كامل كما كان
        }
    }

    /// <summary>
    /// هل يُتخطّى المسح المجمّع في جلسة عميل VPN؟ نعم إذا كان الختم مساوياً للإصدار الحالي أو أحدث منه،
    /// وإلا فبحسب الفحص السريع للمخطط: لا نقص ⇒ تخطٍّ، نقصٌ أو تعذّر الفحص ⇒ مسحٌ كامل.
    /// </summary>
    public static bool RemoteClientMaySkipScan(string? routeName, string connectionString, bool isSqlServer)
    {
        // The match is exact and case-sensitive, so null, "vpn" or any other route always returns
        // false.
        if (routeName != pos_app.Configuration.ServerRouteResolver.RouteVpn) return false;        // خط العملاء الداخليين
        // Each call opens its own connection and reads the stamp, so this line can cost two round
        // trips. A rollback passes here too: stored 2.1.0 with 2.0.5 running returns true.
        if (IsCurrent(connectionString, isSqlServer) || StoredIsNewer(connectionString, isSqlServer))
            return true;
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // An empty collection means nothing this build needs is missing; the stopwatch only
            // times this check for the log.
            var gaps = new DatabaseUpgradeService(connectionString, isSqlServer).MissingSchemaForThisBuild();
            // The log names at most the first five gaps, joined by " · ".
            LogStartup(gaps.Count == 0
                ? $"فحص المخطط السريع (VPN): كل ما يطلبه {CurrentBuildStamp} موجود — تخطّي المسح ({sw.ElapsedMilliseconds}ms)"
                : $"فحص المخطط السريع (VPN): ناقص {gaps.Count} ({string.Join(" · ", System.Linq.Enumerable.Take(gaps, 5))}) — مسحٌ كامل");
            return gaps.Count == 0;
        }
        catch (Exception ex)
        {
            // The exception stops here and startup continues with a full scan.
            LogStartup($"فحص المخطط السريع (VPN) تعذّر — مسحٌ كامل: {ex.Message}");
            return false; // تعذّر الفحص ⇒ مسحٌ كامل كما كان
        }
    }

    /// <summary>سطرٌ في سجل الإقلاع — فشل الكتابة يُبتلع</summary>
    static void LogStartup(string line)
    {
        // Swallowing keeps a logging failure from changing the skip decision.
        try { StartupLog.Write(line); } catch { }
    }

    /// <summary>
    /// تحليل إصدارٍ بصيغة System.Version بعد إسقاط الشارة (+hash)؛ فشل التحليل ⇒ null.
    /// </summary>
    internal static Version? VersionOf(string? stamp)
    {
        if (string.IsNullOrWhiteSpace(stamp)) return null;
        // Only the part before '+' is parsed: "2.3.1+9f0c" becomes "2.3.1". Inputs such as
        // "unknown", "2" or "2.3.1-beta" fail Version.TryParse and give null.
        var clean = stamp.Split('+')[0].Trim();
        return Version.TryParse(clean, out var v) ? v : null;
    }

    /// <summary>هل الختم المخزّن إصدارٌ أحدث من المشغَّل — مقارنة رقمية</summary>
    internal static bool IsNewerStamp(string? stored, string current)
    {
        var sv = VersionOf(stored);
        var cv = VersionOf(current);
        // If either side is unparsable the result is false, so a stamp that cannot be parsed never
        // counts as newer. Components compare numerically, so 2.10.0 > 2.9.0. Also, 2.1 counts as
        // lower than 2.1.0 because the missing build component is -1.
        return sv != null && cv != null && sv > cv;
    }

    /// <summary>هل قاعدة البيانات مختومة بإصدار أحدث من البرنامج (رجوع إصدار)</summary>
    public static bool StoredIsNewer(string connectionString, bool isSqlServer)
    {
        try
        {
            // Any read failure gives false: readers do not skip on this basis, and writers go
            // ahead with the write.
            var stored = ReadStamp(connectionString, isSqlServer);
            var current = CurrentBuildStamp;
            return IsNewerStamp(stored, current);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// يكتب الختم بالإصدار الحالي — <b>فقط</b> عند اكتمال المسح الصامت <b>تامّاً</b> (٠ فشلَ أساسٍ و٠
    /// خطأ شبكةٍ ثانوية)، ولا يكتبه إن كانت القاعدة مختومة بإصدارٍ أحدث.
    /// </summary>
    public static bool WriteIfUpgradeComplete(string connectionString, bool isSqlServer,
        int upgradeFailures, int safetyNetErrors)
    {
        // A non-zero value in either count blocks the stamp.
        if (upgradeFailures > 0 || safetyNetErrors > 0)
        {
            var why = $"ختم المخطط: لم يُكتب — فشل النظام الأساسي {upgradeFailures} · أخطاء الشبكة الثانوية {safetyNetErrors} (المسح يُعاد في الإقلاع القادم)";
            try { StartupLog.Write(why); } catch { }
            return false; // المسح غير مكتمل — لا ختم، والمسح يُعاد في الإقلاع القادم
        }
        // ختمٌ أحدث مخزّن — لا يُكتب فوقه
        if (StoredIsNewer(connectionString, isSqlServer))
        {
            try { StartupLog.Write($"ختم المخطط: لم يُكتب — القاعدة مختومة بإصدارٍ أحدث من {CurrentBuildStamp}"); } catch { }
            return false;
        }
        // WriteCurrent catches its own errors, so false here means the write failed; it is logged
        // and returned.
        var ok = WriteCurrent(connectionString, isSqlServer);
        try { StartupLog.Write((ok ? "ختم المخطط: كُتب — " : "ختم المخطط: تعذّرت كتابته، والمسح يُعاد — ") + CurrentBuildStamp); } catch { }
        return ok;
    }

    /// <summary>
    /// يكتب الختم بعد الشبكة الثانوية: إن اكتملت في المهلة يُكتب فوراً، وإلا يُكتب عند اكتمالها لاحقاً
    /// بنفس شرط الاكتمال؛ وإن لم تكتمل بنجاح يُسجَّل ذلك ولا يُكتب ختم.
    /// </summary>
    public static Task StampAfterSafetyNet(string connectionString, bool isSqlServer,
        int upgradeFailures, Task<int> safetyNet, bool finishedInTime)
    {
        // Fast path: the wait ended in time and the task succeeded, so its result is passed as the
        // secondary error count and the write runs synchronously. A faulted or canceled task takes
        // the continuation path even if it finished in time.
        if (finishedInTime && safetyNet.Status == TaskStatus.RanToCompletion)
        {
            WriteIfUpgradeComplete(connectionString, isSqlServer, upgradeFailures, safetyNet.Result);
            return Task.CompletedTask;
        }
        // The continuation runs on the thread pool; the returned task completes once the write or
        // the log line is done.
        return safetyNet.ContinueWith(
            t =>
            {
                if (t.Status == TaskStatus.RanToCompletion)
                    // المسح اكتمل خارج المهلة — نكتب بنفس شرط الاكتمال
                    WriteIfUpgradeComplete(connectionString, isSqlServer, upgradeFailures, t.Result);
                else
                    try
                    {
                        // The detail is the innermost exception message, or the status name such
                        // as "Canceled" when there is no exception.
                        StartupLog.Write(
                            "ختم المخطط: الشبكة الثانوية لم تكتمل — لا ختم",
                            t.Exception?.GetBaseException().Message ?? t.Status.ToString());
                    }
                    catch { }
            }, TaskScheduler.Default);
    }

    /// <summary>
    /// Creates the table if it is absent and then upserts row Id 1, so at most one stamp row
    /// exists. It does not check for a newer stamp itself; that guard lives in
    /// WriteIfUpgradeComplete.
    /// </summary>
    public static bool WriteCurrent(string connectionString, bool isSqlServer)
    {
        try
        {
            if (isSqlServer)
            {
                using var conn = new SqlConnection(connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                // The batch creates the table when OBJECT_ID finds no user table, then updates row
                // 1 if present, otherwise inserts it.
                cmd.CommandText = @"
IF OBJECT_ID(N'SchemaStamp', N'U') IS NULL
    CREATE TABLE SchemaStamp (Id INT NOT NULL PRIMARY KEY, Stamp NVARCHAR(128) NOT NULL);
IF EXISTS (SELECT 1 FROM SchemaStamp WHERE Id = 1)
    UPDATE SchemaStamp SET Stamp = @s WHERE Id = 1;
ELSE
    INSERT INTO SchemaStamp (Id, Stamp) VALUES (1, @s);";
                cmd.Parameters.AddWithValue("@s", CurrentBuildStamp);
                cmd.ExecuteNonQuery();
            }
            else
            {
                using var conn = new SqliteConnection(connectionString);
                conn.Open();
                PosDeviceKey.ApplyKey(conn);
                using var cmd = conn.CreateCommand();
                // Two statements run in one command, and the same @s value is bound to both the
                // insert and the update branch.
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS SchemaStamp (Id INTEGER NOT NULL PRIMARY KEY, Stamp TEXT NOT NULL);" +
                                  "INSERT INTO SchemaStamp (Id, Stamp) VALUES (1, @s) ON CONFLICT(Id) DO UPDATE SET Stamp = @s;";
                cmd.Parameters.AddWithValue("@s", CurrentBuildStamp);
                cmd.ExecuteNonQuery();
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// There is no catch here: connection and query errors reach the callers, which turn them into
    /// false. Null means no table, no row 1, or a null value.
    /// </summary>
    static string? ReadStamp(string connectionString, bool isSqlServer)
    {
        if (isSqlServer)
        {
            using var conn = new SqlConnection(connectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Checking for the table inside the same batch returns NULL rather than an error when
            // the table is missing.
            cmd.CommandText = @"
IF OBJECT_ID(N'SchemaStamp', N'U') IS NULL SELECT CAST(NULL AS NVARCHAR(128));
ELSE SELECT TOP 1 Stamp FROM SchemaStamp WHERE Id = 1;";
            var v = cmd.ExecuteScalar();
            // ExecuteScalar gives null when the table exists but has no row 1, and DBNull for the
            // CAST branch.
            return v == null || v == DBNull.Value ? null : (string)v;
        }
        else
        {
            using var conn = new SqliteConnection(connectionString);
            conn.Open();
            PosDeviceKey.ApplyKey(conn);
            using (var c1 = conn.CreateCommand())
            {
                // SQLite has no OBJECT_ID, so sqlite_master is queried first, with its own
                // command.
                c1.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='SchemaStamp'";
                if (Convert.ToInt32(c1.ExecuteScalar()) == 0) return null;
            }
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Stamp FROM SchemaStamp WHERE Id = 1 LIMIT 1";
            var v = cmd.ExecuteScalar();
            return v == null || v == DBNull.Value ? null : (string)v;
        }
    }
}
