/*
 * Runs the data-fill and schema-repair steps of the upgrade as private members of the partial
 * DatabaseUpgradeService, each sending raw SQL through the shared helpers and choosing between SQL
 * Server and SQLite syntax on _isSqlServer. Every step catches its own exceptions and passes them
 * to RecordFailure, so one failing step does not stop the caller from running the next. Each step
 * reads the current state first (table or column presence, NOT NULL flags, legacy rows, existing
 * history ids), so a step whose work is already done changes nothing. The schema steps alter the
 * column in place on SQL Server and call a table rebuild on SQLite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;

namespace pos_app.Data.Upgrade
{
    /// <summary>
    /// خدمة ترقية قاعدة البيانات — تُكمل ترقيات قاعدة المستخدم الموجودة
    /// عندما يحدّث التطبيق.
    /// </summary>
    public partial class DatabaseUpgradeService
    {
        #region 3) تحويل القيم وملء البيانات (Data Fill)

        /// <summary>ترقية قيم QuickMenuColor للمنتجات القديمة إلى الدرجات الحالية</summary>
        private int MigrateQuickMenuColors()
        {
            try
            {
                // ⚠️ تحديث مستهدف فقط: نُحدّث القيم القديمة/الخاطئة، لا نلمس أي قيمة
                // مطابقة لإحدى الدرجات الحالية (وإلا تتاثر اختيارات المستخدم الجديدة عند كل فتح).
                // الإبقاء على خريطة القديم → الجديد (للقيم القادمة من ملفات الترحيل القديمة).
                var validColors = new HashSet<string>(
                    new[]
                    {
                        "#C0392B", "#2980B9", "#27AE60", "#F39C12", "#D35400",
                        "#8E44AD", "#E91E63", "#00ACC1", "#546E7A", "#795548"
                    },
                    StringComparer.OrdinalIgnoreCase);

                // Several legacy codes fold into one target, e.g. "#2ecc71" and "#16a085" both
                // become "#27AE60"; no target appears as a key, so a second run finds nothing new
                // to change.
                var colorMapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    // القيم القديمة
                    { "#3498db", "#2980B9" },
                    { "#34495e", "#546E7A" },
                    { "#2ecc71", "#27AE60" },
                    { "#16a085", "#27AE60" },
                    { "#e74c3c", "#C0392B" },
                    { "#ff5733", "#C0392B" },
                    { "#e67e22", "#D35400" },
                    { "#9b59b6", "#8E44AD" },
                    { "#673ab7", "#8E44AD" },
                    { "#f1c40f", "#F39C12" },
                    { "#f9a825", "#F39C12" },
                    { "#7f8c8d", "#546E7A" },
                    { "#95a5a6", "#546E7A" },
                    { "#ec407a", "#E91E63" },
                    { "#009688", "#00ACC1" },
                    { "#00bcd4", "#00ACC1" },
                    { "#5d4037", "#795548" }
                };

                int updatedCount = 0;

                foreach (var oldColor in colorMapping)
                {
                    string oldHex = oldColor.Key;
                    string newHex = oldColor.Value;

                    // تجاهل القيم المطابقة لإحدى الدرجات الحالية
                    if (validColors.Contains(oldHex)) continue;

                    // UPPER on both sides matches the stored code in any letter case, e.g.
                    // "#3498DB" or "#3498db"; the SET writes the target spelled exactly as in the
                    // map.
                    string sql = _isSqlServer
                        ? $"UPDATE Products SET QuickMenuColor = '{newHex}' WHERE UPPER(QuickMenuColor) = UPPER('{oldHex}')"
                        : $"UPDATE Products SET QuickMenuColor = '{newHex}' WHERE UPPER(QuickMenuColor) = UPPER('{oldHex}')";

                    // Each colour has its own try, so a failed update is recorded under its legacy
                    // code and the loop goes on with the remaining codes.
                    try
                    {
                        updatedCount += ExecuteNonQuery(sql);
                    }
                    catch (Exception ex)
                    {
                        RecordFailure($"تحديث اللون {oldHex}", ex);
                    }
                }

                return updatedCount;
            }
            catch (Exception ex)
            {
                // Reached only for failures outside the per-colour try; the step reports 0.
                RecordFailure("تحديث ألوان القائمة السريعة", ex);
                return 0;
            }
        }

        /// <summary>ملء بيانات الدفع المتعدد (CashAmount) من PaymentMethod للحصول على قيم صحيحة</summary>
        private void BackfillSplitPaymentData()
        {
            try
            {
                // Only CashAmount is probed, although the updates below also read CreditAmount and
                // ServiceAmount.
                if (!TableExists("Sales") || !ColumnExists("Sales", "CashAmount"))
                    return;

                // ⚠️ بالإعراب الدقيق (N'...') في SQL Server و('...') في SQLite.
                string np = _isSqlServer ? "N" : "";

                // The N prefix on SQL Server makes the Arabic literal Unicode so it compares
                // correctly. A row is filled only while all three amounts are still zero, so rows
                // already split, or filled by an earlier run, stay as they are; e.g. a cash sale
                // with TotalAmount 150 and amounts 0/0/0 ends with CashAmount 150.
                ExecuteNonQuery($@"UPDATE Sales SET CashAmount = TotalAmount
                    WHERE PaymentMethod = {np}'نقدي' AND CashAmount = 0 AND CreditAmount = 0 AND ServiceAmount = 0");

                // Same rule for the credit method: the whole total goes to CreditAmount.
                ExecuteNonQuery($@"UPDATE Sales SET CreditAmount = TotalAmount
                    WHERE PaymentMethod = {np}'آجل' AND CashAmount = 0 AND CreditAmount = 0 AND ServiceAmount = 0");

                // Same rule for the services method: the whole total goes to ServiceAmount.
                ExecuteNonQuery($@"UPDATE Sales SET ServiceAmount = TotalAmount
                    WHERE PaymentMethod = {np}'خدمات' AND CashAmount = 0 AND CreditAmount = 0 AND ServiceAmount = 0");

                // Returns are checked on their own; a return whose PaymentMethod matches none of
                // the three values keeps all amounts at zero.
                if (TableExists("Returns") && ColumnExists("Returns", "CashAmount"))
                {
                    ExecuteNonQuery($@"UPDATE Returns SET CashAmount = TotalAmount
                        WHERE PaymentMethod = {np}'نقدي' AND CashAmount = 0 AND CreditAmount = 0 AND ServiceAmount = 0");

                    ExecuteNonQuery($@"UPDATE Returns SET CreditAmount = TotalAmount
                        WHERE PaymentMethod = {np}'آجل' AND CashAmount = 0 AND CreditAmount = 0 AND ServiceAmount = 0");

                    ExecuteNonQuery($@"UPDATE Returns SET ServiceAmount = TotalAmount
                        WHERE PaymentMethod = {np}'خدمات' AND CashAmount = 0 AND CreditAmount = 0 AND ServiceAmount = 0");
                }
            }
            catch (Exception ex)
            {
                // All updates share this try, so an exception skips every update after the one
                // that failed.
                RecordFailure("ملء بيانات الدفع المتعدد", ex);
            }
        }

        /// <summary>
        /// ⚠️ تحويل حركات «سداد متعدد» القديمة (المخزّنة في Amount/Notes فقط) إلى حركات سليمة:
        /// حركة «سداد نقدي» بمبلغ CashAmount + حركة «سداد خدمات» بمبلغ ServiceAmount.
        /// بدون هذا كانت حركات «متعدد» تُحسب كاملةً كنقد في الخزينة وتقديرات اليوميات
        /// مع اختفاء مبلغ الخدمات من تقاريرها. آمنة: لا تُعيد الترحيل إذا كان مسودها «خدمات» موجوداً.
        /// </summary>
        private void ConvertLegacyMultiPayments()
        {
            try
            {
                // The same conversion runs for customers and suppliers; only the owner id column
                // and the two document foreign keys differ.
                ConvertLegacyMultiPaymentsFor("CustomerTransactions", "CustomerId", "SaleId", "ReturnId");
                ConvertLegacyMultiPaymentsFor("SupplierTransactions", "SupplierId", "PurchaseId", "PurchaseReturnId");
            }
            catch (Exception ex)
            {
                // Both tables share this try, so a failure on the customer table skips the
                // supplier table.
                RecordFailure("تحويل «سداد متعدد» القديم", ex);
            }
        }

        /// <summary>
        /// Three statements run in a fixed order. Step 1 copies the services part of rows with both
        /// parts above zero into a new services-payment row; step 2 turns services-only rows into
        /// services payments; step 3 turns every remaining row with cash above zero into a cash
        /// payment, zeroing its services part. Trace: cash 100 and services 40 gives a new row with
        /// Amount 40 and the original becomes a cash payment with Amount 100; cash 0 and services
        /// 40 becomes a services payment with Amount 40. Running step 3 first would zero the
        /// services amount before step 1 copied it. Rows with neither part above zero keep the
        /// multi type.
        /// </summary>
        private void ConvertLegacyMultiPaymentsFor(string table, string idCol, string fkA, string fkB)
        {
            // Returns quietly unless the table has both split-amount columns.
            if (!TableExists(table) || !ColumnExists(table, "CashAmount") || !ColumnExists(table, "ServiceAmount"))
                return;

            // N makes literals Unicode on SQL Server. The copied row's number is the original
            // number plus a services suffix, so it stays unique, and step 1's NOT EXISTS finds an
            // existing copy by that number and does not insert it twice.
            string np = _isSqlServer ? "N" : "";

            // مسودة «خدمات» للحركات ثنائية الجزء: رقم مستقل (يتجاوز التفرّد)
            string serviceNumExpr = _isSqlServer
                ? "t.TransactionNumber + N'-خدمات'"
                : "t.TransactionNumber || '-خدمات'";
            // On SQLite the amounts are cast to REAL so values held as text compare numerically
            // against 0.
            string posExpr = _isSqlServer
                ? "CashAmount"
                : "CAST(CashAmount AS REAL)";
            string posService = _isSqlServer
                ? "ServiceAmount"
                : "CAST(ServiceAmount AS REAL)";
            string posCashT = _isSqlServer ? "t.CashAmount" : "CAST(t.CashAmount AS REAL)";
            string posServiceT = _isSqlServer ? "t.ServiceAmount" : "CAST(t.ServiceAmount AS REAL)";
            // Zero is written as text on SQLite to match how the amounts are cast and compared
            // there.
            string zero = _isSqlServer ? "0" : "'0'";

            // Counting first lets a table with no legacy multi-payment rows, such as after an
            // earlier run, skip all three statements.
            object? cnt = ExecuteScalar($"SELECT COUNT(*) FROM {table} WHERE TransactionType = {np}'سداد متعدد'");
            if (cnt == null || Convert.ToInt64(cnt) == 0)
                return;

            // 1) نسخ جزء الخدمات إلى حركة مستقلة (مرة واحدة فقط)
            ExecuteNonQuery($@"
                INSERT INTO {table} (TransactionNumber, {idCol}, TransactionType, Amount, PaymentMethod, Notes, TransactionDate, CreatedAt, {fkA}, {fkB}, ServiceId, UserId, CashAmount, ServiceAmount)
                SELECT {serviceNumExpr}, t.{idCol}, {np}'سداد خدمات', t.ServiceAmount, {np}'متعدد', t.Notes, t.TransactionDate, t.CreatedAt, t.{fkA}, t.{fkB}, t.ServiceId, t.UserId, {zero}, t.ServiceAmount
                FROM {table} t
                WHERE t.TransactionType = {np}'سداد متعدد' AND {posCashT} > 0 AND {posServiceT} > 0
                  AND NOT EXISTS (SELECT 1 FROM {table} x WHERE x.TransactionNumber = {serviceNumExpr} AND x.TransactionType = {np}'سداد خدمات')");

            // 2) خدمات فقط: cash=0 → تصبح حركة «سداد خدمات» كاملةً
            ExecuteNonQuery($@"
                UPDATE {table} SET TransactionType = {np}'سداد خدمات', Amount = ServiceAmount, CashAmount = {zero}
                WHERE TransactionType = {np}'سداد متعدد' AND {posExpr} <= 0 AND {posService} > 0");

            // 3) نقدي/مختلط: تثبيت الجزء النقدي (الخدمات انتقلت في مسودّها)
            ExecuteNonQuery($@"
                UPDATE {table} SET TransactionType = {np}'سداد نقدي', Amount = CashAmount, ServiceAmount = {zero}, ServiceId = NULL
                WHERE TransactionType = {np}'سداد متعدد' AND {posExpr} > 0");
        }

        // ==================================================
        // إصلاحات هياكل حسّاسة عبر «إعادة بناء الجدول» — كل عملية محمية بالتحقّق أولاً
        // ==================================================

        /// <summary>
        /// يجعل ProductId في بنود البيع اختيارياً لدعم الكروت
        /// (تعديل العمود في SQL Server، وإعادة بناء الجدول في SQLite).
        /// </summary>
        private bool EnsureSaleItemsSupportsCards()
        {
            // Returns true only when the column was actually changed; false means it was already
            // optional, absent or the change failed.
            try
            {
                // SQL Server reads is_nullable from sys.columns; no result (table or column
                // missing) leads to false with nothing done.
                if (_isSqlServer)
                {
                    // ⚑ SQL Server: تعديل العمود مباشرةً بلا إعادة بناء
                    object? nullable = ExecuteScalar(@"
                        SELECT is_nullable
                        FROM sys.columns
                        WHERE object_id = OBJECT_ID('SaleItems') AND name = 'ProductId'
                    ");
                    if (nullable != null && Convert.ToInt32(nullable) == 0)
                    {
                        ExecuteNonQuery("ALTER TABLE SaleItems ALTER COLUMN ProductId INT NULL");
                        return true;
                    }
                }
                else if (SqliteTableRebuild.ColumnIsNotNull(_connectionString, "SaleItems", "ProductId"))
                {
                    // ⚠️ إطار تشخيص يحيط بإعادة بناء الجدول
                    using var critical = pos_app.Shared.Services.SplashHost.Instance
                        .Critical("إعادة بناء جدول بنود البيع");
                    // The using scope from SplashHost covers only this rebuild and is disposed
                    // when the branch ends.
                    RebuildSaleItems();
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                RecordFailure("إعادة بناء بنود البيع لدعم الكروت (الجدول الأصلي سليم)", ex);
                // The failure is recorded and the caller is told no change was made.
                return false;
            }
        }

        /// <summary>
        /// سجلات الزيت يمكن إنشاؤها بلا فاتورة (من شاشة الصيانة العامة ودفتر الصيانة).
        /// هذا يُخرج SaleId من القيد NOT NULL إن لم يكن خرج بعد.
        /// </summary>
        private bool EnsureOilChangeRecordsSaleIdNullable()
        {
            try
            {
                if (_isSqlServer)
                {
                    // الجدول غير موجود → لا شيء يُفعل
                    object? tableId = ExecuteScalar("SELECT OBJECT_ID('OilChangeRecords')");
                    // OBJECT_ID yields NULL for a missing table, which comes back as DBNull, so
                    // both null and DBNull mean there is nothing to do.
                    if (tableId == null || tableId == DBNull.Value)
                        return false;

                    object? nullable = ExecuteScalar(@"
                        SELECT is_nullable FROM sys.columns
                        WHERE object_id = OBJECT_ID('OilChangeRecords') AND name = 'SaleId'");
                    if (nullable != null && Convert.ToInt32(nullable) == 0)
                    {
                        // The SaleId foreign key and index are dropped before ALTER COLUMN, since
                        // SQL Server refuses to alter a column they depend on, then recreated
                        // under fixed names. The existing key's name is looked up from any key
                        // pointing at Sales and dropped through EXEC, because DROP CONSTRAINT
                        // needs a literal name. IF NOT EXISTS keeps the drops and re-creates
                        // harmless when the objects are absent or already present.
                        ExecuteSqlServerTransaction(new[]
                        {
                            // FK غير المسمّى يأخذ اسماً عشوائياً، نكتشفه ونُسقطه
                            @"DECLARE @fk SYSNAME;
                              SELECT @fk = fk.name FROM sys.foreign_keys fk
                              WHERE fk.parent_object_id = OBJECT_ID('OilChangeRecords')
                                AND fk.referenced_object_id = OBJECT_ID('Sales');
                              IF @fk IS NOT NULL EXEC('ALTER TABLE OilChangeRecords DROP CONSTRAINT [' + @fk + ']');",
                            @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_OilChangeRecords_SaleId' AND object_id=OBJECT_ID('OilChangeRecords'))
                                  DROP INDEX IX_OilChangeRecords_SaleId ON OilChangeRecords;",
                            @"ALTER TABLE OilChangeRecords ALTER COLUMN SaleId INT NULL;",
                            @"IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name='FK_OilChangeRecords_Sales')
                                  ALTER TABLE OilChangeRecords ADD CONSTRAINT FK_OilChangeRecords_Sales
                                  FOREIGN KEY (SaleId) REFERENCES Sales(Id) ON DELETE NO ACTION;",
                            @"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_OilChangeRecords_SaleId' AND object_id=OBJECT_ID('OilChangeRecords'))
                                  CREATE INDEX IX_OilChangeRecords_SaleId ON OilChangeRecords(SaleId);"
                        });
                        return true;
                    }
                }
                else if (SqliteTableRebuild.ColumnIsNotNull(_connectionString, "OilChangeRecords", "SaleId"))
                {
                    // SQLite takes the rebuild path only while SaleId is still NOT NULL.
                    RebuildOilChangeRecords();
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                RecordFailure("جعل SaleId اختيارياً في سجلات الزيت (الجدول الأصلي سليم)", ex);
                return false;
            }
        }

        /// <summary>
        /// مزامنة سجلّ هجرات EF مع الجداول الفعلية، حتى لا تظهر رسالة
        /// «Pending model changes are not in migration history» (تعذّر تسجيل النسخة الجديدة).
        /// </summary>
        private void SyncEfMigrationsHistory()
        {
            // Keeps history-sync failures inside this step, recorded through RecordFailure.
            try { SyncEfMigrationsHistoryCore(); }
            catch (Exception ex) { RecordFailure("مزامنة سجلّ هجرات EF", ex); }
        }

        private void SyncEfMigrationsHistoryCore()
        {
            // Every migration id in AllMigrationIds is written as applied; EF Core treats ids
            // listed in this table as already run.
            string[] expected = AllMigrationIds;

            // On SQL Server the table is created only when sysobjects has no user table (xtype
            // 'U') with this name.
            if (_isSqlServer)
            {
                ExecuteNonQuery(@"
                    IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='__EFMigrationsHistory' AND xtype='U')
                    BEGIN
                        CREATE TABLE __EFMigrationsHistory (
                            MigrationId NVARCHAR(150) NOT NULL PRIMARY KEY,
                            ProductVersion NVARCHAR(32) NOT NULL
                        );
                    END");

                // تسجيل كل هجرة على حدة
                foreach (string m in expected)
                {
                    try
                    {
                        // IF NOT EXISTS leaves an existing row and its ProductVersion untouched;
                        // only missing ids are added, with the version written here. Each id has
                        // its own try, so one failure does not stop the rest.
                        ExecuteNonQuery($@"
                            IF NOT EXISTS (SELECT 1 FROM __EFMigrationsHistory WHERE MigrationId = '{m}')
                                INSERT INTO __EFMigrationsHistory (MigrationId, ProductVersion) VALUES ('{m}', '8.0.0')");
                    }
                    catch (Exception inner) { RecordFailure("تسجيل الهجرة " + m, inner); }
                }
                // Ends the SQL Server path so the SQLite statements below never run against it.
                return;
            }

            // SQLite
            ExecuteNonQuery(@"
                    CREATE TABLE IF NOT EXISTS __EFMigrationsHistory (
                        MigrationId TEXT NOT NULL PRIMARY KEY,
                        ProductVersion TEXT NOT NULL
                    )");

            // Same per-id loop for SQLite, each id recorded separately when it fails.
            foreach (string m in expected)
            {
                try
                {
                    // INSERT OR IGNORE relies on the MigrationId primary key to skip ids already
                    // recorded.
                    ExecuteNonQuery($@"
                            INSERT OR IGNORE INTO __EFMigrationsHistory (MigrationId, ProductVersion)
                            VALUES ('{m}', '8.0.0')");
                }
                catch (Exception inner) { RecordFailure("تسجيل الهجرة " + m, inner); }
            }
        }

        #endregion
    }
}
