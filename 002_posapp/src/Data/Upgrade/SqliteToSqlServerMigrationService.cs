/*
 * Copies every row of a local SQLite sales file into a SQL Server database in one pass.
 * MigrateAsync runs Migrate on a worker thread. Migrate snapshots the file into a temporary work
 * copy, upgrades that copy, readies the server schema, refuses a server whose shop tables already
 * hold rows, and then passes both connections to CopyEverything. CopyEverything works inside one
 * server transaction: it disables constraints, empties the matching tables, copies each table
 * while a TableCopy keeps its row count and column totals, checks those totals against both
 * databases, re-enables constraints and reseeds identity counters before it commits. MigrateAsync
 * turns refusals and failures into a MigrationResult and deletes the work copy in every case.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using pos_app.Setup;
using pos_app.Shared.Services;

namespace pos_app.Data.Upgrade;

/// <summary>
/// ينقل كل صفّ من قاعدة محلّي إلى قاعدة على سيرفر، مرّةً واحدة، يدويّاً وبيد
/// موظّف يعتمد النتيجة قبل أن يبدأ الجهاز في الكتابة إلى السيرفر.
///
/// -- بروتوكول النقل ------------------------------------------------------
///   1. نسخةٌ متّسقة من بيانات المحلّي، وعليها الترقية ذاتها التي يمرّ بها
///      أيّ ملفٍّ قديم قبل أن يقرأه البرنامج؛ الملف الأصليّ لا يُلمس.
///   2. مخطّط السيرفر يُجهَّز بـ SqlBootstrapService.
///   3. كلّ صفّ يُنسخ بمعرّفه كما هو؛ الأعمدة المحسوبة تُحسَب على السيرفر.
///   4. عدد الصفوف ومجاميع المبالغ والكميّات تُطابَق بين الملف والسيرفر.
///   5. كلّ النقل في معاملةٍ واحدةٍ على السيرفر.
///
/// لا يكتب فوق سيرفرٍ فيه بيانات محلٍّ قائم.
/// </summary>
public class SqliteToSqlServerMigrationService
{
    // —— صفٌّ في أحد هذه الجداول على السيرفر يعني أنّ فيه محلّاً قائماً ——
    private static readonly string[] ShopTables =
        { "Products", "Sales", "Purchases", "Returns", "PurchaseReturns", "Customers", "Suppliers", "Expenses" };

    // —— جداولُ داخليّةٌ لا تُنسخ ——
    private static readonly HashSet<string> EngineTables = new(StringComparer.OrdinalIgnoreCase)
    {
        "__EFMigrationsHistory", "__EFMigrationsLock", "SchemaStamp",    // EF

        // سجلّ ترحيلات knex وقفله.
        "knex_migrations", "knex_migrations_lock",

        // رموز الدخول من الجوّال، وجدول ProductRelevance.
        "MobileRefreshTokens", "ProductRelevance",
    };

    /// <summary>
    /// Seconds allowed for the VACUUM INTO snapshot and for each bulk server command, insert and
    /// verification query; the default command timeout is much shorter.
    /// </summary>
    private const int CommandTimeoutSeconds = 300;
    /// <summary>
    /// SQLite result code 26 (SQLITE_NOTADB), which PrepareWorkCopy turns into the not-a-shop-file
    /// refusal.
    /// </summary>
    private const int SqliteNotADatabase = 26;

    /// <summary>
    /// The file the user chose; it is opened read-only to take the snapshot and is never written.
    /// </summary>
    private readonly string _sourcePath;
    private readonly string _sqlServerConnectionString;
    /// <summary>
    /// Optional; ReportProgress does nothing when it is null.
    /// </summary>
    private readonly IProgress<MigrationProgress>? _progress;
    /// <summary>
    /// Checked between phases and for every row, and also passed to Task.Run, so cancellation
    /// surfaces as OperationCanceledException, which MigrateAsync rethrows instead of turning into
    /// a result.
    /// </summary>
    private readonly CancellationToken _cancellationToken;

    /// <summary>مسار نسخة العمل المحلّيّة بعد ترقيتها.</summary>
    private string _workPath = "";

    /// <summary>
    /// Only stores its arguments; nothing is opened or checked until MigrateAsync runs.
    /// </summary>
    public SqliteToSqlServerMigrationService(
        string sqliteDbPath,
        string sqlServerConnectionString,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        _sourcePath = sqliteDbPath;
        _sqlServerConnectionString = sqlServerConnectionString;
        _progress = progress;
        _cancellationToken = cancellationToken;
    }

    /// <summary>فتحٌ موحّد: قراءةٌ فقط لا يكتب القرّاء فيها فوق الملف.</summary>
    internal static SqliteConnection OpenSource(string path, bool readOnly = true)
    {
        // Pooling is off so that disposing the connection releases the file handle, which the
        // later deletion of the temporary directory needs.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Pooling = false,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite,
        }.ToString());
        connection.Open();
        if (!PosDeviceKey.IsPlaintext(path)) PosDeviceKey.ApplyKey(connection);
        return connection;
    }

    /// <summary>
    /// Success is set only after Migrate returns without throwing, so a result whose Success is
    /// false always carries an ErrorMessage; cancellation produces no result at all.
    /// </summary>
    public async Task<MigrationResult> MigrateAsync()
    {
        var result = new MigrationResult();
        var watch = Stopwatch.StartNew();
        // Each run gets a fresh GUID-named directory under the temp folder, so two runs never
        // share a work copy.
        var workDir = Path.Combine(Path.GetTempPath(), "pelrobex-migrate-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Migrate blocks, so it runs on the thread pool to keep the calling thread free; the
            // token here only prevents the task from starting if cancellation was already
            // requested.
            await Task.Run(() => Migrate(workDir, result), _cancellationToken);
            result.Duration = watch.Elapsed;
            result.Success = true;
            ReportProgress("اكتمل نقل البيانات", 100);
            // The log line reports the verified totals; for example, three tables with 10, 20 and
            // 5 rows log as 3 tables and 35 rows.
            StartupLog.Write("نقل البيانات إلى السيرفر",
                $"{result.RowsPerTable.Count} جدولاً · {result.TotalRowsCopied} صفاً · {result.Duration.TotalSeconds:F1} ثانية");
            if (result.SkippedColumns.Count > 0)
                StartupLog.Write("أعمدة قديمة لا مقابل لها على السيرفر", string.Join(" · ", result.SkippedColumns));
        }
        catch (OperationCanceledException) { throw; }
        catch (MigrationRefusedException e)
        {
            // A refusal message is written for the user, so it is shown exactly as thrown, unlike
            // the fixed text used for other failures.
            result.ErrorMessage = e.Message;
            StartupLog.Write("نقل البيانات إلى السيرفر رُفض", e.Message);
        }
        catch (Exception e)
        {
            // Every failure in Migrate, from the upgrade to the commit, lands here; rows are
            // copied only inside a transaction that is never committed on failure, so no copied
            // rows remain on the server.
            StartupLog.Write("نقل البيانات إلى السيرفر فشل", e.ToString());
            // العبارة التي يواجهها المستخدم: تفصيل السبب
            // يذهب إلى السجل فقط، لا إلى الشاشة.
            result.ErrorMessage =
                "تعذّر نقل البيانات ولم يُحفظ منها شيء على السيرفر، وبيانات هذا الجهاز كما هي. " +
                "تواصل مع الدعم الفني على واتساب 0910000000";
        }
        finally
        {
            // Runs after success, refusal, failure and cancellation alike; errors during deletion
            // are only logged, so they cannot replace the result.
            DeleteWorkCopy(workDir);
        }
        return result;
    }

    /// <summary>
    /// The work copy and schema are prepared before the copy connection opens, and the refusal
    /// check runs on that connection right before copying, so a server that already holds a shop is
    /// detected before any DELETE.
    /// </summary>
    private void Migrate(string workDir, MigrationResult result)
    {
        ReportProgress("تجهيز نسخة عمل من البيانات...", 2);
        PrepareWorkCopy(workDir);
        _cancellationToken.ThrowIfCancellationRequested();

        ReportProgress("تجهيز قاعدة السيرفر...", 6);
        PrepareTarget();
        _cancellationToken.ThrowIfCancellationRequested();

        // Reads come from the upgraded work copy and never from _sourcePath, so it is the
        // snapshot's schema that gets matched against the server.
        using var source = OpenSource(_workPath);
        using var target = new SqlConnection(_sqlServerConnectionString);
        target.Open();
        // لا يُكتب فوق سيرفرٍ فيه بيانات محلٍّ قائم.
        RefuseShopWithData(target);
        CopyEverything(source, target, result);
    }

    /// <summary>
    /// لقطةٌ متّسقة (VACUUM INTO) للقراءة عليها، والملف الأصليّ لا يُلمس:
    /// لا يُكتَب إليه فيبقى بياناً لما جرى عليه، ولا تُفلت منه لقطةٌ غير
    /// متّسقة من WAL الذي لم يُدمج.
    ///
    /// تُرقّى هذه اللقطة بالترقية ذاتها التي يمرّ بها كلّ ملفٍّ قديم قبل أن
    /// يقرأه البرنامج، فلا تُنسخ إلى السيرفر علّةٌ قائمة.
    /// </summary>
    private void PrepareWorkCopy(string workDir)
    {
        // A missing file is something the user can correct, so it is a refusal and not a failure.
        if (!File.Exists(_sourcePath))
            throw new MigrationRefusedException("ملف البيانات المختار غير موجود. اختره من جديد.");

        Directory.CreateDirectory(workDir);
        // VACUUM INTO fails if the target file already exists; the fresh per-run directory
        // guarantees that it does not.
        _workPath = Path.Combine(workDir, "pos.db");

        bool isShopFile;
        try
        {
            using (var source = OpenSource(_sourcePath))
            using (var export = source.CreateCommand())
            {
                // VACUUM INTO takes a string literal rather than a bound parameter, so single
                // quotes in the path are doubled; for example, a folder named it's becomes it''s
                // inside the literal.
                export.CommandText = "VACUUM INTO '" + _workPath.Replace("'", "''") + "'";
                export.CommandTimeout = CommandTimeoutSeconds;
                export.ExecuteNonQuery();
            }
            // The copy keeps the source's encryption; a plaintext copy takes this device's key,
            // since the upgrade below opens the copy with that key.
            CloudBackupService.UnifyEncryption(_workPath);

            using var probe = OpenSource(_workPath);
            using var cmd = probe.CreateCommand();
            // A file without a Products table is treated as some other database and refused with
            // the same message as an unreadable one.
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'Products'";
            isShopFile = Convert.ToInt64(cmd.ExecuteScalar()) > 0;
        }
        catch (SqliteException e) when (e.SqliteErrorCode == SqliteNotADatabase)
        {
            // مفتاحها عند مَن أنشأها لا هنا، أو لا قواعد فيها.
            throw new MigrationRefusedException(NotShopFileMessage);
        }

        if (!isShopFile)
            throw new MigrationRefusedException(NotShopFileMessage);

        // The upgrade targets the work copy path only, so the original file keeps its old schema;
        // an upgrade failure is a general failure, so its detail goes to the log and not to the
        // screen.
        var upgrade = new DatabaseUpgradeService(
            new SqliteConnectionStringBuilder { DataSource = _workPath, Pooling = false }.ToString(),
            isSqlServer: false).UpgradeDatabase();
        if (!upgrade.IsSuccess) throw new InvalidOperationException("ترقية نسخة العمل: " + upgrade.Message);
    }

    /// <summary>
    /// رسالة ملفٍّ ليس قاعدة بيانات البرنامج، أو لا يُفتح بمفتاح هذا الجهاز.
    /// </summary>
    internal static string NotShopFileMessage =>
        "تعذّر قراءة هذا الملف: ليس قاعدة بيانات البرنامج، أو مشفّر بمفتاح محلٍّ آخر. " +
        "تواصل مع الدعم الفني على واتساب 0910000000";

    /// <summary>
    /// يجهّز قاعدة السيرفر ومخطّطها، ويرفض النقل إن تعذّر ذلك.
    /// </summary>
    private void PrepareTarget()
    {
        // EnsureDatabase reports readiness as a flag plus a message; a false flag becomes a
        // refusal that shows that message to the user.
        var (ready, message) = SqlBootstrapService.EnsureDatabase(_sqlServerConnectionString);
        if (!ready) throw new MigrationRefusedException(message);
    }

    /// <summary>
    /// يرفض النقل إلى سيرفرٍ فيه بيانات محلٍّ قائم.
    /// </summary>
    private static void RefuseShopWithData(SqlConnection target)
    {
        if (ShopHasData(target))
        {
            throw new MigrationRefusedException(
                "السيرفر المختار فيه بيانات محلٍّ قائم، ولا يُكتب فوقها. " +
                "اختر سيرفراً جديداً. تواصل مع الدعم الفني على واتساب 0910000000");
        }
    }

    /// <summary>
    /// Stops at the first shop table that has a row. SELECT TOP 1 1 gives ExecuteScalar a null
    /// result only for an empty table. Tables outside ShopTables are not probed, so rows in them
    /// never block the move.
    /// </summary>
    internal static bool ShopHasData(SqlConnection target)
    {
        foreach (var table in ShopTables)
        {
            using var cmd = target.CreateCommand();
            cmd.CommandText = "SELECT TOP 1 1 FROM [" + table + "]";
            if (cmd.ExecuteScalar() != null) return true;
        }

        return false;
    }

    private void ReportProgress(string message, int percent)
    {
        // Percentages are fixed per phase: 2, 6, 10 to 90 across the tables, then 92, 96 and 100.
        _progress?.Report(new MigrationProgress { Message = message, PercentComplete = percent });
    }

    private static void DeleteWorkCopy(string workDir)
    {
        try
        {
            // Releases any pooled SQLite handles that still hold the work copy open; on Windows an
            // open handle makes the directory delete fail.
            SqliteConnection.ClearAllPools();
            if (Directory.Exists(workDir)) Directory.Delete(workDir, true);
        }
        catch (Exception e)
        {
            StartupLog.Write("تعذّر حذف نسخة العمل المؤقّتة", e.Message);
        }
    }

    private void CopyEverything(SqliteConnection source, SqlConnection target, MigrationResult result)
    {
        // Only tables present on both sides are returned; ListTables throws before the transaction
        // begins if a local table with rows has no server counterpart.
        var tables = ListTables(source, target);

        // Every statement below is bound to this transaction. If the method exits through an
        // exception, the transaction is disposed without a commit, and the deletes and inserts
        // roll back together.
        using var transaction = target.BeginTransaction();

        // القيود تُعطَّل قبل ملء الجداول: ترتيب النسخ لا يطابق القيود
        // المرجعيّة. كلّ النقل في معاملةٍ واحدةٍ، والقيود تعود بعد التحقق.
        foreach (var table in tables)
            Run(target, transaction, $"ALTER TABLE [{table}] NOCHECK CONSTRAINT ALL");

        // الجداول تُفرَّغ قبل ملئها.
        foreach (var table in tables)
            Run(target, transaction, $"DELETE FROM [{table}]");

        var copies = new List<TableCopy>();
        for (var i = 0; i < tables.Count; i++)
        {
            // Table progress is spread over 10 to 90 percent by index; for example, with 20 tables
            // the fifth table (i = 4) reports 10 + 80*4/20 = 26, and integer division keeps the
            // value whole.
            ReportProgress($"نقل البيانات: {i + 1} من {tables.Count}...", 10 + 80 * i / tables.Count);
            copies.Add(CopyTable(tables[i], source, target, transaction, result));
        }

        ReportProgress("التحقق من صحة البيانات...", 92);
        // Checks start only after every table is copied, and RowsPerTable is filled per verified
        // table, so a failed check can leave partial counts next to Success false.
        foreach (var copy in copies)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            Verify(copy, source, target, transaction);
            result.RowsPerTable[copy.Table] = copy.Rows;
        }

        // Constraints come back on inside the same transaction after verification, so they are
        // enabled before anything is committed.
        foreach (var table in tables)
            Run(target, transaction, $"ALTER TABLE [{table}] CHECK CONSTRAINT ALL");

        ReportProgress("إعادة تعيين المعرفات...", 96);
        // الصفوف نُسخت بمعرّفاتها، فالعدّاد يُضبَط بعد الإدخال،
        // فالفاتورة التالية لا تتعارض مع صفٍّ نُقل تحت معرّفٍ أكبر.
        foreach (var copy in copies)
            Reseed(copy, source, target, transaction);

        _cancellationToken.ThrowIfCancellationRequested();
        // The commit is the one point where copied data becomes visible; cancellation after this
        // line undoes nothing.
        transaction.Commit();
    }

    /// <summary>
    /// الجداول التي تُنسخ: كلّ جدولٍ محلّيّ له مقابل على السيرفر. أيّ جدول
    /// في المحلّي لا مقابل له على السيرفر:
    /// - جداول داخليّة لا تعني بيانات الفرع (ترحيل EF، قفله، رموز الدخول) تُستَثنى،
    /// - أمّا ما فيه صفوف قائمة فنقلٌ ناقص مخفيّ يُرفض بدل أن يكتمل بهدوء.
    /// </summary>
    private static List<string> ListTables(SqliteConnection source, SqlConnection target)
    {
        // Case-insensitive, so a local table that differs only in letter case still matches its
        // server table.
        var targetTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = target.CreateCommand())
        {
            cmd.CommandText = "SELECT name FROM sys.tables";
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) targetTables.Add(reader.GetString(0));
        }

        var sourceTables = new List<string>();
        using (var cmd = source.CreateCommand())
        {
            // The prefix filter drops SQLite's own tables such as sqlite_sequence; ordering by
            // name makes the copy order alphabetical and unrelated to foreign keys.
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND substr(name, 1, 7) <> 'sqlite_' ORDER BY name";
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) sourceTables.Add(reader.GetString(0));
        }

        var tables = new List<string>();
        var unexpected = new List<string>();
        // Engine tables are removed before matching, so their rows never count as unexpected.
        foreach (var table in sourceTables.Where(t => !EngineTables.Contains(t)))
        {
            // A local table with no server counterpart is skipped quietly when it is empty, but a
            // single row in it stops the whole migration.
            if (targetTables.Contains(table)) tables.Add(table);
            else if (CountRows(source, table) > 0) unexpected.Add(table);
        }

        if (unexpected.Count > 0)
        {
            throw new InvalidOperationException(
                "جداولٌ فيها صفوف ولا مقابل لها على السيرفر: " + string.Join("، ", unexpected));
        }

        return tables;
    }

    private TableCopy CopyTable(
        string table, SqliteConnection source, SqlConnection target,
        SqlTransaction transaction, MigrationResult result)
    {
        // Server columns exclude computed and rowversion columns, so the server fills those
        // itself.
        var sourceColumns = ReadSourceColumns(source, table);
        var targetColumns = ReadTargetColumns(target, transaction, table);

        // Local columns with no server counterpart are dropped, and only those holding a non-null
        // value are reported; for example, 12 filled rows in Sales.OldNote are recorded as
        // Sales.OldNote (12).
        foreach (var removed in sourceColumns.Except(targetColumns.Select(c => c.Name), StringComparer.OrdinalIgnoreCase))
        {
            var count = Scalar(source, $"SELECT COUNT(*) FROM [{table}] WHERE [{removed}] IS NOT NULL");
            if (count > 0) result.SkippedColumns.Add($"{table}.{removed} ({count})");
        }

        // The copied columns follow the server's order and spelling, matched to source names
        // without regard to case.
        var copied = targetColumns.Where(c => sourceColumns.Contains(c.Name, StringComparer.OrdinalIgnoreCase)).ToList();
        var copy = new TableCopy(table, copied);
        // A table that shares no columns yields a zero-row copy, so Verify fails it if the source
        // table has any rows.
        if (copied.Count == 0) return copy;

        // المعرّفات الموجودة في الملف تُنسخ كما هي.
        var keepIdentity = copied.Any(c => c.IsIdentity);
        // IDENTITY_INSERT allows explicit identity values, but SQL Server permits it on only one
        // table per session at a time, so it is switched off again after each table.
        if (keepIdentity)
        {
            Run(target, transaction, $"SET IDENTITY_INSERT [{table}] ON");
        }

        var columnList = string.Join(", ", copied.Select(c => $"[{c.Name}]"));
        using var insert = target.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandTimeout = CommandTimeoutSeconds;
        // One parameterised INSERT is built per table and reused for every row, with only the
        // values changing; three columns give VALUES (@p0, @p1, @p2).
        insert.CommandText = $"INSERT INTO [{table}] ({columnList}) VALUES ({string.Join(", ", copied.Select((_, i) => $"@p{i}"))})";
        for (var i = 0; i < copied.Count; i++)
            insert.Parameters.Add(MigrationValues.NewParameter($"@p{i}", copied[i]));

        using var select = source.CreateCommand();
        select.CommandText = $"SELECT {columnList} FROM [{table}]";
        using var reader = select.ExecuteReader();
        while (reader.Read())
        {
            _cancellationToken.ThrowIfCancellationRequested();
            for (var i = 0; i < copied.Count; i++)
            {
                // The converted value, not the raw SQLite value, is both inserted and added to the
                // totals, so Verify compares like with like; copy.Rows serves as the zero-based
                // row index in error messages.
                var value = ConvertCell(reader.GetValue(i), table, copied[i], copy.Rows);
                ((SqlParameter)insert.Parameters[i]).Value = value;
                copy.Add(copied[i], value);
            }
            insert.ExecuteNonQuery();
            copy.Rows++;
        }

        if (keepIdentity)
        {
            Run(target, transaction, $"SET IDENTITY_INSERT [{table}] OFF");
        }

        return copy;
    }

    /// <summary>
    /// Only conversion errors are wrapped, gaining the table, column and one-based row; for
    /// example, index 2 is reported as row 3. Any other exception passes through unchanged.
    /// </summary>
    private static object ConvertCell(object value, string table, TargetColumn column, long row)
    {
        try
        {
            return MigrationValues.NullAllowedForSyncLog(MigrationValues.ToTarget(value, column), table, column);
        }
        catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException or NotSupportedException)
        {
            throw new InvalidOperationException($"{table}.{column.Name} في الصف {row + 1}: {e.Message}", e);
        }
    }

    /// <summary>الصفوف، وكلّ عمود مبلغٍ وكلّ عمود كمِّيةٍ، ينتهي مطابقاً لأصله.</summary>
    private static void Verify(TableCopy copy, SqliteConnection source, SqlConnection target, SqlTransaction transaction)
    {
        // The source count is read again from the work copy, so three numbers must agree: rows in
        // the file, rows the loop inserted and rows the server now holds.
        var sourceRows = CountRows(source, copy.Table);
        // Only money and floating columns are summed; columns of any other type are checked by row
        // count alone.
        var amountCheck = copy.Columns.Where(c => MigrationValues.IsMoney(c) || MigrationValues.IsFloat(c)).ToList();

        using var cmd = target.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandTimeout = CommandTimeoutSeconds;
        // One query returns the count followed by one SUM per checked column, e.g. COUNT_BIG(*),
        // SUM([Total]), SUM([Qty]), so result index i + 1 belongs to amountCheck[i].
        cmd.CommandText = $"SELECT COUNT_BIG(*){string.Concat(amountCheck.Select(c => ", SUM([" + c.Name + "])"))} FROM [{copy.Table}]";
        using var reader = cmd.ExecuteReader();
        reader.Read();

        var targetRows = reader.GetInt64(0);
        if (sourceRows != copy.Rows || targetRows != copy.Rows)
            throw new InvalidOperationException($"{copy.Table}: الملف {sourceRows} والمنسوخ {copy.Rows} والسيرفر {targetRows}");

        for (var i = 0; i < amountCheck.Count; i++)
        {
            var column = amountCheck[i];
            var total = reader.GetValue(i + 1);
            // SUM over a column with no non-null values is NULL and is read as zero, matching a
            // TableCopy total that never received a value; money must match exactly as decimal.
            var matches = MigrationValues.IsMoney(column)
                ? copy.MoneyTotal(column) == (total is DBNull ? 0m : Convert.ToDecimal(total))
                : SameFloat(copy.FloatTotal(column), total is DBNull ? 0d : Convert.ToDouble(total));
            if (!matches) throw new InvalidOperationException($"{copy.Table}.{column.Name}: مجموع السيرفر لا يطابق الملف");
        }
    }

    private static bool SameFloat(double read, double stored)
    {
        // The tolerance is 1e-6 absolute plus 1e-9 relative to the local total, since float sums
        // taken in a different order can differ in the last digits; a total of 1,000,000 allows a
        // difference of 0.001001.
        return Math.Abs(read - stored) <= 1e-6 + Math.Abs(read) * 1e-9;
    }

    /// <summary>العدّاد = الأكبر بين عدّاد الجدول في الملف وأكبر معرّفٍ على السيرفر (والصفّ التالي يزيد عليه واحداً).</summary>
    private static void Reseed(TableCopy copy, SqliteConnection source, SqlConnection target, SqlTransaction transaction)
    {
        // A table without an identity column has no counter to set.
        var identity = copy.Columns.FirstOrDefault(c => c.IsIdentity);
        if (identity == null) return;

        // Starts from SQLite's AUTOINCREMENT counter, which can exceed the largest remaining id
        // after the newest rows were deleted; a file counter of 120 and a server maximum of 95
        // reseed to 120.
        var seed = SourceSequence(source, copy.Table);
        using (var cmd = target.CreateCommand())
        {
            cmd.Transaction = transaction;
            cmd.CommandText = $"SELECT ISNULL(MAX([{identity.Name}]), 0) FROM [{copy.Table}]";
            seed = Math.Max(seed, Convert.ToInt64(cmd.ExecuteScalar()));
        }

        // A table that is empty and never had an AUTOINCREMENT row is left untouched.
        if (seed > 0)
        {
            Run(target, transaction, $"DBCC CHECKIDENT('[{copy.Table}]', RESEED, {seed}) WITH NO_INFOMSGS");
        }
    }

    private static long SourceSequence(SqliteConnection source, string table)
    {
        // sqlite_sequence exists only after a table with AUTOINCREMENT has been created; its
        // absence, a table missing from it, or a non-integer seq all yield zero.
        if (Scalar(source, "SELECT COUNT(*) FROM sqlite_master WHERE name = 'sqlite_sequence'") == 0) return 0;
        using var cmd = source.CreateCommand();
        cmd.CommandText = "SELECT seq FROM sqlite_sequence WHERE name = @name";
        cmd.Parameters.AddWithValue("@name", table);
        return cmd.ExecuteScalar() is long l ? l : 0;
    }

    private static List<string> ReadSourceColumns(SqliteConnection source, string table)
    {
        var columns = new List<string>();
        using var cmd = source.CreateCommand();
        // table_info returns one row per column, with the column name in the second field.
        cmd.CommandText = $"PRAGMA table_info([{table}])";
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) columns.Add(reader.GetString(1));
        return columns;
    }

    private static List<TargetColumn> ReadTargetColumns(SqlConnection target, SqlTransaction transaction, string table)
    {
        var columns = new List<TargetColumn>();
        using var cmd = target.CreateCommand();
        cmd.Transaction = transaction;
        // Returns user columns in definition order with type name, scale and identity flag;
        // computed, timestamp and rowversion columns are excluded because the server fills them.
        cmd.CommandText = @"
SELECT c.name, t.name, c.scale, c.is_identity
FROM sys.columns c JOIN sys.types t ON t.user_type_id = c.user_type_id
WHERE c.object_id = OBJECT_ID(@table) AND c.is_computed = 0 AND t.name NOT IN ('timestamp', 'rowversion')
ORDER BY c.column_id";
        cmd.Parameters.AddWithValue("@table", table);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            columns.Add(new TargetColumn(reader.GetString(0), reader.GetString(1), reader.GetByte(2), reader.GetBoolean(3)));
        return columns;
    }

    private static long CountRows(SqliteConnection source, string table) =>
        Scalar(source, "SELECT COUNT(*) FROM [" + table + "]");

    /// <summary>
    /// Used for COUNT queries; Convert.ToInt64 turns the boxed SQLite integer into a long.
    /// </summary>
    private static long Scalar(SqliteConnection source, string sql)
    {
        using var cmd = source.CreateCommand();
        cmd.CommandText = sql;
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Every server statement without a result set goes through here, so each one carries the
    /// transaction and the long timeout.
    /// </summary>
    private static void Run(SqlConnection target, SqlTransaction transaction, string sql)
    {
        using var cmd = target.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = sql;
        cmd.CommandTimeout = CommandTimeoutSeconds;
        cmd.ExecuteNonQuery();
    }

    /// <summary>ما نُسخ من جدولٍ واحد: عدد صفوفه ومجاميع أعمدته، تُطابَق بالسيرفر بعد النقل.</summary>
    private sealed class TableCopy
    {
        /// <summary>
        /// Running totals keyed by column name; a missing key means no non-null value has been seen
        /// yet, which reads as zero.
        /// </summary>
        private readonly Dictionary<string, decimal> _money = new();
        private readonly Dictionary<string, double> _float = new();

        public TableCopy(string table, List<TargetColumn> columns)
        {
            Table = table;
            Columns = columns;
        }

        public string Table { get; }
        public List<TargetColumn> Columns { get; }
        public long Rows { get; set; }

        public void Add(TargetColumn column, object value)
        {
            // Nulls are skipped, just as the server's SUM ignores NULL.
            if (value is DBNull) return;

            // The value is unboxed directly to decimal, so ConvertCell must return a boxed decimal
            // for every money column.
            if (MigrationValues.IsMoney(column))
                _money[column.Name] = MoneyTotal(column) + (decimal)value;
            else if (MigrationValues.IsFloat(column))
                _float[column.Name] = FloatTotal(column) + Convert.ToDouble(value);
        }

        public decimal MoneyTotal(TargetColumn column) => _money.TryGetValue(column.Name, out var total) ? total : 0m;
        public double FloatTotal(TargetColumn column) => _float.TryGetValue(column.Name, out var total) ? total : 0d;
    }
}

/// <summary>رفضٌ مقصودٌ لا خللٌ فيه: رسالته تُعرض للموظّف مباشرةً.</summary>
internal sealed class MigrationRefusedException : Exception
{
    /// <summary>
    /// MigrateAsync catches this type apart from other exceptions and shows its message instead of
    /// the fixed support text.
    /// </summary>
    public MigrationRefusedException(string message) : base(message) { }
}
