/*
 * Implements the upgrade steps that bring a point-of-sale database in line with this release, on
 * either SQL Server or SQLite as chosen by _isSqlServer. Helpers that check whether a table or
 * column exists, run a command or read a scalar each open their own short-lived connection. Every
 * SQLite connection passes through PosDeviceKey.ApplyKey (the device key) before use.
 * Steps catch their own errors and report them through RecordFailure, RecordSkip and LogNote, so
 * one failing step does not stop the others, while database damage is rethrown. A SQL Server
 * application lock is held for the length of an upgrade, and SQLite sale lines stranded by an
 * interrupted rebuild are merged back inside a single transaction.
 */
using System.Runtime.ExceptionServices;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using pos_app.Shared.Diagnostics;
using pos_app.Shared.Services;

namespace pos_app.Data.Upgrade
{
    public partial class DatabaseUpgradeService
    {
        /// <summary>
        /// Returns the number of inactive products whose stock was zeroed, counted before the
        /// update. It returns 0 when the table or IsActive column is absent, when nothing is
        /// pending, or when the step fails.
        /// </summary>
        private int EnforceInactiveZeroStock()
        {
            try
            {
                if (!TableExists("Products")) return 0;
                if (!ColumnExists("Products", "IsActive")) return 0;
                // Quantity <> 0 also catches negative stock, so -3 is reset to 0 as well as 5.
                var pendingResult = ExecuteScalar("SELECT COUNT(*) FROM Products WHERE IsActive = 0 AND Quantity <> 0");
                var pending = pendingResult == null ? 0 : Convert.ToInt32(pendingResult);
                // Returning early skips the UPDATE entirely when no rows qualify.
                if (pending == 0) return 0;
                ExecuteScalar("SELECT SUM(Quantity * PurchasePrice) FROM Products WHERE IsActive = 0 AND Quantity <> 0");
                ExecuteNonQuery("UPDATE Products SET Quantity = 0 WHERE IsActive = 0 AND Quantity <> 0");
                return pending;
            }
            catch (Exception ex)
            {
                // RecordFailure stores the message and returns here, unless the error is database
                // damage, which escapes the method.
                RecordFailure("تصفير مخزون الصفوف المطفأة", ex);
                return 0;
            }
        }
        /// <summary>
        /// Deactivates packagings that still count as active although their product is inactive,
        /// and returns how many rows matched.
        /// </summary>
        private int EnforceInactiveParentPackagings()
        {
            try
            {
                if (!TableExists("ProductPackagings") || !TableExists("Products")) return 0;
                if (!ColumnExists("ProductPackagings", "IsActive")) return 0;
                var hasPickFlag = ColumnExists("ProductPackagings", "ShowInPurchases");
                // Where the purchases flag exists, a packaging counts as live if either flag is
                // set. A row with IsActive = 0 but ShowInPurchases = 1 is therefore still caught,
                // and both flags are cleared.
                var pkActive = hasPickFlag ? "(IsActive = 1 OR ShowInPurchases = 1)" : "IsActive = 1";
                // The leading line break keeps the string-concatenated SELECT and UPDATE valid, so
                // "FROM ProductPackagings" is never glued to "WHERE".
                var where = $@"
                    WHERE {pkActive} AND ProductId IN (SELECT Id FROM Products WHERE IsActive = 0)";
                var pendingResult = ExecuteScalar("SELECT COUNT(*) FROM ProductPackagings" + where);
                var pending = pendingResult == null ? 0 : Convert.ToInt32(pendingResult);
                if (pending == 0) return 0;
                ExecuteNonQuery("UPDATE ProductPackagings SET IsActive = 0" +
                    (hasPickFlag ? ", ShowInPurchases = 0" : "") + where);
                return pending;
            }
            catch (Exception ex)
            {
                RecordFailure("إطفاء تعبئات الأصناف المحذوفة", ex);
                return 0;
            }
        }
        /// <summary>
        /// There is no try here, so query errors surface in the calling step's own catch.
        /// </summary>
        private bool TableExists(string tableName)
        {
            // On SQL Server, xtype 'U' limits the match to user tables.
            var query = _isSqlServer
                ? $"SELECT COUNT(*) FROM sysobjects WHERE name='{tableName}' AND xtype='U'"
                : $"SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='{tableName}'";
            var r = ExecuteScalar(query);
            return Convert.ToInt32(r) > 0;
        }
        /// <summary>
        /// A failed lookup is recorded and reported as false, so callers treat the column as absent
        /// and skip their step.
        /// </summary>
        private bool ColumnExists(string tableName, string columnName)
        {
            try
            {
                if (_isSqlServer)
                {
                    // OBJECT_ID yields NULL for an unknown table, so the count is 0 and the result
                    // is false rather than an error.
                    var q = $@"SELECT COUNT(*) FROM sys.columns 
                                   WHERE object_id = OBJECT_ID('{tableName}') 
                                   AND name = '{columnName}'";
                    return Convert.ToInt32(ExecuteScalar(q)) > 0;
                }
                var sql = $"PRAGMA table_info({tableName})";
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                PosDeviceKey.ApplyKey(conn);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var name = reader.GetString(1);
                    if (name.Equals(columnName, StringComparison.OrdinalIgnoreCase)) return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                RecordFailure($"فحص العمود {tableName}.{columnName}", ex);
                return false;
            }
        }
        /// <summary>
        /// Marks multi-unit packagings of fixed-price products as price-locked when their price no
        /// longer equals unit price × units. For example, a unit price of 2.50 with 12 units
        /// expects 30.00, so a packaging priced 28.00 is locked while 30.004 is not. Rows already
        /// locked or carrying a LockedMargin are left alone.
        /// </summary>
        public static string PackagingPriceLockBackfillSql(bool isSqlServer) => isSqlServer
            ? @"UPDATE pp SET pp.PriceLocked = 1 FROM ProductPackagings pp JOIN Products p ON p.Id = pp.ProductId
                WHERE pp.UnitsCount > 1 AND pp.LockedMargin IS NULL AND pp.PriceLocked = 0
                  AND p.IsFixedPrice = 1 AND ABS(pp.SalePrice - p.SalePrice * pp.UnitsCount) > 0.005"
            : @"UPDATE ProductPackagings SET PriceLocked = 1
                WHERE UnitsCount > 1 AND LockedMargin IS NULL AND PriceLocked = 0
                  AND ProductId IN (SELECT Id FROM Products WHERE IsFixedPrice = 1)
                  AND ABS(CAST(SalePrice AS REAL) - (SELECT CAST(p.SalePrice AS REAL) FROM Products p WHERE p.Id = ProductPackagings.ProductId) * UnitsCount) > 0.005";
        /// <summary>
        /// Gives each product without a purchases default one: its sale default, provided that
        /// packaging is shown in purchases. Products that already have a purchases default are
        /// untouched.
        /// </summary>
        public static string PurchasesDefaultBackfillSql(bool isSqlServer) => isSqlServer
            ? @"UPDATE pp SET pp.IsDefaultPurchases = 1 FROM ProductPackagings pp
                WHERE pp.IsDefault = 1 AND pp.ShowInPurchases = 1
                  AND NOT EXISTS (SELECT 1 FROM ProductPackagings o WHERE o.ProductId = pp.ProductId AND o.IsDefaultPurchases = 1)"
            : @"UPDATE ProductPackagings SET IsDefaultPurchases = 1
                WHERE IsDefault = 1 AND ShowInPurchases = 1
                  AND NOT EXISTS (SELECT 1 FROM ProductPackagings o WHERE o.ProductId = ProductPackagings.ProductId AND o.IsDefaultPurchases = 1)";
        /// <summary>
        /// A timeout of 0 leaves the provider's default command timeout in place.
        /// </summary>
        private int ExecuteNonQuery(string sql) => ExecuteNonQuery(sql, 0);
        private int ExecuteNonQuery(string sql, int timeoutSeconds)
        {
            if (_isSqlServer)
            {
                using var conn = new SqlConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                // The timeout is applied only on SQL Server, and the SQLite branch ignores it.
                if (timeoutSeconds > 0) cmd.CommandTimeout = timeoutSeconds;
                return cmd.ExecuteNonQuery();
            }
            else
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                PosDeviceKey.ApplyKey(conn);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                return cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Runs all statements on one connection and commits them together, so either every
        /// statement lands or none does.
        /// </summary>
        private void ExecuteSqliteTransaction(params string[] statements)
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            PosDeviceKey.ApplyKey(conn);
            using var tx = conn.BeginTransaction();
            try
            {
                foreach (var sql in statements)
                {
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
            catch
            {
                // A failing rollback is swallowed so that the bare throw rethrows the statement's
                // original exception.
                try { tx.Rollback(); } catch { }
                throw;
            }
        }
        /// <summary>
        /// Same all-or-nothing contract as the SQLite version, over a SqlConnection.
        /// </summary>
        private void ExecuteSqlServerTransaction(params string[] statements)
        {
            using var conn = new SqlConnection(_connectionString);
            conn.Open();
            using var tx = conn.BeginTransaction();
            try
            {
                foreach (var sql in statements)
                {
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
            catch
            {
                try { tx.Rollback(); } catch { }
                throw;
            }
        }
        /// <summary>
        /// Returns the provider's raw value, which may be null or DBNull. Callers must convert it
        /// themselves.
        /// </summary>
        private object? ExecuteScalar(string sql)
        {
            if (_isSqlServer)
            {
                using var conn = new SqlConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                return cmd.ExecuteScalar();
            }
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            PosDeviceKey.ApplyKey(connection);
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            return command.ExecuteScalar();
        }
        private void RebuildSaleItems()
        {
            // Rebuilds SaleItems with the NOT NULL on ProductId relaxed, then recreates
            // SaleItemsIndexes.
            SqliteTableRebuild.Run(_connectionString, "SaleItems", sql => SqliteTableRebuild.RelaxNotNull(sql, "ProductId"), SaleItemsIndexes);
        }
        private void RebuildOilChangeRecords()
        {
            // The definition transform relaxes NOT NULL on SaleId, then rewrites any ON DELETE
            // CASCADE, SET NULL, SET DEFAULT or RESTRICT, in any letter case, to NO ACTION. The
            // three lookup indexes are recreated after the rebuild.
            SqliteTableRebuild.Run(_connectionString, "OilChangeRecords",
                sql => System.Text.RegularExpressions.Regex.Replace(SqliteTableRebuild.RelaxNotNull(sql, "SaleId"),
                    @"ON\s+DELETE\s+(CASCADE|SET\s+NULL|SET\s+DEFAULT|RESTRICT)", "ON DELETE NO ACTION",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant),
                new[]
                {
                    "CREATE INDEX IF NOT EXISTS IX_OilChangeRecords_SaleId ON OilChangeRecords(SaleId)",
                    "CREATE INDEX IF NOT EXISTS IX_OilChangeRecords_CustomerId ON OilChangeRecords(CustomerId)",
                    "CREATE INDEX IF NOT EXISTS IX_OilChangeRecords_VehicleId ON OilChangeRecords(VehicleId)"
                });
        }
        private void RecoverStrandedSaleItems()
        {
            // Stranded copies are handled only for SQLite, so SQL Server returns at once.
            if (_isSqlServer) return;
            try
            {
                if (!TableExists(StrandedSaleItems)) return;
                using var conn = SqliteTableRebuild.OpenPrivate(_connectionString);
                // Every branch of StrandedOutcome runs in this one transaction. The note is logged
                // only after the commit succeeds, and a null outcome means there is nothing to
                // report.
                using var tx = conn.BeginTransaction();
                var outcome = StrandedOutcome(conn, tx);
                tx.Commit();
                if (outcome != null) LogNote(outcome);
            }
            catch (Exception ex)
            {
                RecordFailure("استرجاع بنود البيع المعلّقة من ترقيةٍ قديمة", ex);
            }
        }
        /// <summary>
        /// Decides what happens to the stranded SaleItems copy. With SaleItems missing, the copy is
        /// renamed into place. When every stranded row already exists, the copy is dropped. When
        /// SaleItems holds other rows, a skip is recorded and nothing changes. When SaleItems is
        /// empty, the rows are copied across and the copy dropped.
        /// </summary>
        private string? StrandedOutcome(SqliteConnection c, SqliteTransaction tx)
        {
            if (!HasTable(c, tx, "SaleItems"))
            {
                SqliteTableRebuild.Exec(c, tx, $"ALTER TABLE {StrandedSaleItems} RENAME TO SaleItems");
                // A renamed table does not gain SaleItemsIndexes by itself, so each index is
                // created here.
                foreach (var sql in SaleItemsIndexes) SqliteTableRebuild.Exec(c, tx, sql);
                return "استُرجع جدول بنود البيع من نسخته المعلّقة بعد انقطاع ترقيةٍ قديمة";
            }
            // A stranded row counts as present only if a SaleItems row matches it on Id, SaleId
            // and ProductBarcode together.
            var missing = Count(c, tx, $@"SELECT COUNT(*) FROM {StrandedSaleItems} n WHERE NOT EXISTS
                (SELECT 1 FROM SaleItems s WHERE s.Id = n.Id AND s.SaleId = n.SaleId AND s.ProductBarcode = n.ProductBarcode)");
            if (missing == 0)
            {
                SqliteTableRebuild.Exec(c, tx, $"DROP TABLE {StrandedSaleItems}");
                return null;
            }
            // Merging into a table that already has different rows is left for manual review
            // rather than guessed at.
            if (Count(c, tx, "SELECT COUNT(*) FROM SaleItems") > 0)
            {
                RecordSkip($"بنود بيع معلّقة: {missing} بنداً في {StrandedSaleItems} غير موجودة في جدول البنود، والجدول فيه بنودٌ أخرى. لم يُلمس شيء، ويُراجعها الدعم");
                return null;
            }
            // Only columns present in both tables are copied, quoted and matched
            // case-insensitively. Columns that exist only in SaleItems take their defaults, so 40
            // stranded rows become 40 new SaleItems rows.
            var columns = SqliteTableRebuild.ColumnNames(c, tx, "SaleItems")
                .Intersect(SqliteTableRebuild.ColumnNames(c, tx, StrandedSaleItems), StringComparer.OrdinalIgnoreCase)
                .Select(SqliteTableRebuild.Quote);
            var list = string.Join(", ", columns);
            SqliteTableRebuild.Exec(c, tx, $"INSERT INTO SaleItems ({list}) SELECT {list} FROM {StrandedSaleItems}");
            SqliteTableRebuild.Exec(c, tx, $"DROP TABLE {StrandedSaleItems}");
            return $"استُرجع {missing} بنداً من نسخة بنود البيع المعلّقة بعد انقطاع ترقيةٍ قديمة";
        }
        /// <summary>
        /// The table name is passed to Scalar as a separate argument for the $t placeholder.
        /// </summary>
        private static bool HasTable(SqliteConnection c, SqliteTransaction tx, string table) =>
            Convert.ToInt64(SqliteTableRebuild.Scalar(c, tx, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$t", table)) > 0;
        private static long Count(SqliteConnection c, SqliteTransaction tx, string sql) =>
            Convert.ToInt64(SqliteTableRebuild.Scalar(c, tx, sql, null));
        /// <summary>الجداول والأعمدة التي يتطلّبها هذا الإصدار ولا توجد في القاعدة</summary>
        public IReadOnlyList<string> MissingSchemaForThisBuild()
        {
            // Reads every table and column in one query, rather than probing each required column
            // separately.
            var (present, columns) = ReadSchemaSnapshot();
            var required = GetAllRequiredColumns();
            // ExtraColumnForTest lets a test inject one more required column.
            if (ExtraColumnForTest != null) required.Add(ExtraColumnForTest);
            return CompareSchema(present, columns,
                GetRequiredTables().Select(t => t.Name),
                required.Select(c => (c.Table, c.Column)));
        }
        /// <summary>الجداول الناقصة، ثم الأعمدة الناقصة من الجداول الموجودة</summary>
        internal static List<string> CompareSchema(ISet<string> presentTables, ISet<string> presentColumns,
            IEnumerable<string> requiredTables, IEnumerable<(string Table, string Column)> requiredColumns)
        {
            // Missing tables are listed first, deduplicated case-insensitively. A column is
            // reported only when its table exists, so a missing table is not also listed column by
            // column.
            var missing = new List<string>();
            foreach (var table in new HashSet<string>(requiredTables, StringComparer.OrdinalIgnoreCase))
                if (!presentTables.Contains(table)) missing.Add(table);
            foreach (var item in requiredColumns)
                if (presentTables.Contains(item.Table) && !presentColumns.Contains(ColumnKey(item.Table, item.Column)))
                    missing.Add($"{item.Table}.{item.Column}");
            return missing;
        }
        /// <summary>
        /// The control-character separator keeps pairs distinct, so ("AB","C") and ("A","BC")
        /// produce different keys, as long as names never contain that character.
        /// </summary>
        internal static string ColumnKey(string table, string column) => table + "\x1" + column;
        private (HashSet<string> Tables, HashSet<string> Columns) ReadSchemaSnapshot()
        {
            var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (_isSqlServer)
            {
                using var conn = new SqlConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                // sys.tables lists only user tables, joined to their columns.
                cmd.CommandText = "SELECT t.name, c.name FROM sys.tables t JOIN sys.columns c ON c.object_id = t.object_id";
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) Fill(reader.GetString(0), reader.GetString(1));
            }
            else
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                PosDeviceKey.ApplyKey(conn);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT m.name, p.name FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table'";
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) Fill(reader.GetString(0), reader.GetString(1));
            }
            return (tables, columns);
            // Each row registers its table as present, so a table enters the set through its
            // columns.
            void Fill(string table, string column) { tables.Add(table); columns.Add(ColumnKey(table, column)); }
        }
        /// <summary>
        /// Diagnostic tool that checks a remote database's schema without writing to it. It reports
        /// missing schema and the skip-or-full-scan decision, along with the timing of each.
        /// </summary>
        [SelfTest("--remote-schema-probe", Tool = true,
            Title = "أداة: الفحص السريع لمخطط قاعدةٍ بعيدة (قراءة فقط)")]
        internal static bool Probe(SelfTestContext ctx)
        {
            var csOverride = Environment.GetEnvironmentVariable("REMOTE_SCHEMA_PROBE_CS");
            // Without the connection string in REMOTE_SCHEMA_PROBE_CS, the probe reports this and
            // returns false.
            if (string.IsNullOrWhiteSpace(csOverride)) { ctx.Say("REMOTE_SCHEMA_PROBE_CS غير مضبوط"); return false; }
            var upgrade = new DatabaseUpgradeService(csOverride, true);
            // Three timed runs show whether the first schema read costs more than later ones. At
            // most 20 missing items are printed per run.
            for (var run = 1; run <= 3; run++)
            {
                var first = System.Diagnostics.Stopwatch.StartNew();
                var missing = upgrade.MissingSchemaForThisBuild();
                ctx.Say($"المحاولة {run}: {first.ElapsedMilliseconds}ms · ناقص {missing.Count}{(missing.Count > 0 ? ": " + string.Join(" · ", missing.Take(20)) : "")}");
            }
            var gate = System.Diagnostics.Stopwatch.StartNew();
            // Times the SchemaStampService decision on whether a "VPN" client may skip the scan
            // with the current build stamp.
            var skip = SchemaStampService.RemoteClientMaySkipScan(pos_app.Configuration.ServerRouteResolver.RouteVpn, csOverride, true);
            ctx.Say($"قرار الكاشير البعيد بختم القاعدة الحالي ({SchemaStampService.CurrentBuildStamp}): {(skip ? "تخطٍّ" : "مسحٌ كامل")} في {gate.ElapsedMilliseconds}ms");
            return true;
        }
        /// <summary>
        /// Takes a session-owned SQL Server application lock and returns its open connection as the
        /// handle. Disposing that handle ends the session and releases the lock. SQLite, a lock
        /// timeout or an error all yield null, and the upgrade proceeds unlocked.
        /// </summary>
        private IDisposable? TakeUpgradeLock()
        {
            if (!_isSqlServer) return null;
            SqlConnection? conn = null;
            try
            {
                // Pooling is disabled so that disposing the connection closes the physical
                // session, which is what frees a session-owned applock.
                conn = new SqlConnection(new SqlConnectionStringBuilder(_connectionString) { Pooling = false }.ConnectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                // The command timeout exceeds the lock wait by 30 seconds, so the wait is never
                // cut short by the timeout. A 15000 ms wait gives 45 seconds.
                cmd.CommandTimeout = UpgradeLockWaitMs / 1000 + 30;
                cmd.CommandText = $@"DECLARE @r INT;
                    EXEC @r = sp_getapplock @Resource = N'{UpgradeLockName}', @LockMode = 'Exclusive', @LockOwner = 'Session', @LockTimeout = {UpgradeLockWaitMs};
                    SELECT @r";
                // sp_getapplock returns 0 or 1 when the lock is granted, and a negative value when
                // it is not.
                if (Convert.ToInt32(cmd.ExecuteScalar()) >= 0) return conn;
                LogNote("جهازٌ آخر ما زال يرقّي القاعدة، نتابع بلا انتظار");
            }
            catch (Exception ex)
            {
                LogNote("تعذّر قفل الترقية، نتابع بدونه: " + ex.Message);
            }
            // Reached only when no lock is held, so the connection is closed here.
            conn?.Dispose();
            return null;
        }
        private void RecordFailure(string step, Exception ex)
        {
            // عطب القاعدة لا يُسجَّل فشلاً لخطوة، بل يُعاد رميه كما هو
            if (DatabaseRecovery.IsDamage(ex)) ExceptionDispatchInfo.Throw(ex);
            // Each failure is stored with its step label, and the calling step then carries on.
            _failures.Add(step + ": " + ex.Message);
        }
        private void RecordSkip(string note)
        {
            // Skips are kept apart from failures in their own list.
            _skipped.Add(note);
            LogNote(note);   // يُدوّن في db_upgrade.log
        }

        /// <summary>يسجّل في db_upgrade.log وملف البدء معاً، لكي يصل للدعم مع تقرير العميل</summary>
        private void LogNote(string note)
        {
            // Each sink has its own try, so a failing startup log or log file neither blocks the
            // other sink nor interrupts the upgrade.
            try { StartupLog.Write("ترقية القاعدة: " + note, ""); } catch { }
            try
            {
                var logFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "db_upgrade.log");
                var engine = _isSqlServer ? "SQL Server" : "SQLite";
                // Lines carry local time and the engine name, and they are appended to a file
                // beside the executable.
                System.IO.File.AppendAllText(logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ({engine}) {note}{Environment.NewLine}");
            }
            catch { }
        }
        /// <summary>تكرار البيانات الذي يمنع بناء فهرسٍ فريد يُسجَّل تخطّياً لا فشلاً، ولا تُحذف سجلات</summary>
        private void RecordIndexProblem(string indexName, Exception ex)
        {
            if (IsDuplicateData(ex))
            {
                RecordSkip($"فهرس {indexName}: تُخطّي، في البيانات القائمة تكرارٌ يمنعه (يُراجَع ولا يُحذف)");
                return;
            }
            // Any other error goes through RecordFailure, which still rethrows database damage.
            RecordFailure($"فهرس {indexName}", ex);
        }
        /// <summary>تكرار المفتاح الفريد في SQLite وSQL Server</summary>
        private static bool IsDuplicateData(Exception ex) =>
            ex is SqliteException { SqliteErrorCode: 19 }       // UNIQUE constraint failed
            || ex is SqlException { Number: 1505 };              // unique index
        /// <summary>يفحص تكرار أرقام الحركات قبل بناء الفهرس الفريد، ويتخطّى الفهرس إن وُجد تكرار</summary>
        private bool HasDuplicateTransactionNumbers(string table, string indexName)
        {
            // Counts duplicate groups, not rows. Three rows sharing TransactionNumber 17 with the
            // same TransactionType count as 1.
            var dups = Convert.ToInt32(ExecuteScalar(
                $@"SELECT COUNT(*) FROM (SELECT TransactionNumber, TransactionType FROM {table}
                GROUP BY TransactionNumber, TransactionType HAVING COUNT(*) > 1) d") ?? 0);
            if (dups == 0) return false;
            RecordSkip($"فهرس {indexName}: تُخطّي، {dups} رقم حركة مكرّر في {table} (يُراجَع ولا يُحذف)");
            return true;
        }
    }
}
