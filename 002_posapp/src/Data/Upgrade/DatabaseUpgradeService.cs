/*
 * Brings the schema and data up to date in one ordered pass, and returns at once when the schema
 * stamp matches. UpgradeDatabase clears the per-run lists and takes the upgrade lock. It then
 * recovers stranded sale items and runs the table, index, column, data and history steps in a
 * fixed order. The _failures list is written to a file at the end if it is not empty. The
 * required-column list from GetAllRequiredColumns drives column creation, and RequiredColumnNames
 * also exposes it without running an upgrade.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace pos_app.Data.Upgrade
{
    /// <summary>
    /// خدمة ترقية قاعدة البيانات - مسؤولة عن التحقق وإضافة الجداول والأعمدة المفقودة
    /// </summary>
    public partial class DatabaseUpgradeService
    {
        private readonly string _connectionString;
        private readonly bool _isSqlServer;
        /// <summary>
        /// These lists belong to one run, so Failures, FailedCount, Skipped and SkippedCount
        /// describe only the most recent UpgradeDatabase call.
        /// </summary>
        private readonly List<string> _failures = new List<string>();
        private readonly List<string> _skipped = new List<string>();

        /// <summary>
        /// عمود إضافي يُضاف لقائمة الأعمدة المطلوبة لأغراض الاختبار.
        /// </summary>
        internal static ColumnDefinition? ExtraColumnForTest = null;

        private const int IndexBuildTimeoutSeconds = 600;
        public const string PaymentReferenceIndexName = "UX_Sales_PaymentReference";
        /// <summary>
        /// Counts distinct references used by more than one sale and ignores NULLs: references A,
        /// A, B, NULL, NULL give 1.
        /// </summary>
        internal const string PaymentReferenceDuplicatesSql =
            "SELECT COUNT(*) FROM (SELECT PaymentReference FROM Sales WHERE PaymentReference IS NOT NULL GROUP BY PaymentReference HAVING COUNT(*) > 1) d";
        private const string StrandedSaleItems = "SaleItems_new";
        private const string UpgradeLockName = "lanviro_schema_upgrade";

        public DatabaseUpgradeService(string connectionString, bool isSqlServer)
        {
            _connectionString = connectionString;
            _isSqlServer = isSqlServer;
        }

        /// <summary>
        /// نتائج الترقية عند الإخفاق الجزئي
        /// </summary>
        public int FailedCount => _failures.Count;
        public IReadOnlyList<string> Failures => _failures;
        public int SkippedCount => _skipped.Count;
        public IReadOnlyList<string> Skipped => _skipped;

        /// <summary>
        /// أسماء (الجدول، العمود) لكل الأعمدة المطلوبة
        /// </summary>
        internal static IReadOnlyList<(string Table, string Column)> RequiredColumnNames(bool isSqlServer)
        {
            // The throwaway instance is used only for its column list, and ExtraColumnForTest is
            // not appended here, unlike in EnsureAllColumnsExistSmart.
            return new DatabaseUpgradeService("", isSqlServer)
                .GetAllRequiredColumns()
                .Select(c => (c.Table, c.Column))
                .ToList();
        }

        /// <summary>
        /// تنفيذ عملية الترقية الكاملة
        /// </summary>
        public UpgradeResult UpgradeDatabase()
        {
            // The lists are cleared before the stamp check, so even a skipped run reports zero
            // failures instead of leftovers from an earlier call.
            _failures.Clear();
            _skipped.Clear();
            try
            {
                // ختم المخطط: طالما لم يُغيَّر المخطط منذ آخر تحديث ناجح يكفي
                // لمسةٌ واحدة بدل إعادة فحص الأعمدة/الفهارس كاملة على كل إقلاع.
                if (SchemaStampService.IsCurrent(_connectionString, _isSqlServer))
                {
                    pos_app.Shared.Services.StartupLog.Write("ترقية القاعدة: الختم مطابق — تخطٍّ فوري");
                    // Returning here happens before the lock is taken, so a current schema costs
                    // only the stamp check.
                    return UpgradeResult.Success("المخطط محدَّث (ختم مطابق)");
                }
                // The lock is held until the try block exits, whether by return or by exception,
                // so every step below runs under it.
                using var upgradeLock = TakeUpgradeLock();
                var changesMade = new List<string>();

                RecoverStrandedSaleItems();

                // 1. فحص وجود الجداول
                EnsureAllTablesExist();

                // 2. تعديل فِهرس TransactionNumber ليصبح فريداً مُركَّباً مع PaymentType
                //    — يدعم بيع عدة طرق دفع (كاش+شبكة+...) بنفس رقم الفاتورة دون كسر الفريدية.
                if (UpgradeTransactionNumberIndexes())
                    changesMade.Add("ترقية فِهرس TransactionNumber لِيَدعَم الدَّفع المُتعَدِّد (مُرَكَّب)");

                var addedColumns = EnsureAllColumnsExistSmart();
                changesMade.AddRange(addedColumns);

                EnsureSQLiteIndexesExist();
                // The backfill runs only in the run that creates the column; later runs find the
                // column present and skip it. The string must match the Table.Column form built in
                // EnsureAllColumnsExistSmart.
                if (addedColumns.Contains("MobileUserPermissions.CanAccessStocktake"))
                {
                    BackfillStocktakePermission();
                    changesMade.Add("توريث صلاحية الجرد من المخزون للموظفين القائمين");
                }

                // 3. إصلاح الأعمدة ذات القيم الافتراضية الخاطئة
                FixNullableColumnDefaults();

                // 4. تصفير المخزون + إيقاف شراء الصفوف المحذوفة/المدمجة (ترقية بيانات)
                int zeroedStock = EnforceInactiveZeroStock();
                // Row counts are reported only when positive, so a run that changes nothing keeps
                // changesMade empty.
                if (zeroedStock > 0) changesMade.Add($"تصفير مخزون {zeroedStock} صفّاً محذوفاً/مدموجاً");
                int deactivatedPacks = EnforceInactiveParentPackagings();
                if (deactivatedPacks > 0) changesMade.Add($"إطفاء {deactivatedPacks} تعبئة تحت صنف محذوف");

                // 4.5. فهارس الجرد
                EnsureStocktakeIndexes();

                // 5. تعديل جدول SaleItems لدعم الكروت
                if (EnsureSaleItemsSupportsCards())
                    changesMade.Add("تم تعديل جدول SaleItems لدعم الكروت");

                // 6. Native oil-change safety migrations can create an installation's
                //    first maintenance record before any sale exists.
                if (EnsureOilChangeRecordsSaleIdNullable())
                    changesMade.Add("تم جعل OilChangeRecords.SaleId اختيارياً (سجل زيت مستقل)");

                EnsureHotPathIndexes();
                EnsurePaymentReferenceUniqueIndex();

                int colorsMigrated = MigrateQuickMenuColors();
                if (colorsMigrated > 0)
                    changesMade.Add($"تم تحديث {colorsMigrated} لون في القائمة السريعة");

                // 6. ترقية الدفع المقسّم
                BackfillSplitPaymentData();

                // 6b. ترقية بيانات المدفوعات التاريخية (الدفع المتعدد)
                ConvertLegacyMultiPayments();
                SyncEfMigrationsHistory();

                // Recorded failures do not turn the result into Failure; callers must read
                // FailedCount or Failures to notice a partial upgrade.
                if (_failures.Count > 0)
                {
                    LogFailuresToFile();
                }

                // With three entries the message reads "تم تطبيق 3 تغيير"; with none it reads
                // "قاعدة البيانات محدثة".
                return UpgradeResult.Success(
                    changesMade.Count > 0
                    ? $"تم تطبيق {changesMade.Count} تغيير"
                    : "قاعدة البيانات محدثة");
            }
            catch (Exception ex)
            {
                // أعطال بنية الملف تبقى ثابتة (لا تظهر على الأجهزة الأخرى)
                // فلنصعّدها إلى قائمة التعافي بدل التعرية كفشل عادي.
                if (pos_app.Shared.Services.DatabaseRecovery.IsDamage(ex))
                    throw;
                // Any other exception ends the run with a Failure result carrying the exception
                // message; steps already executed are not rolled back here.
                return UpgradeResult.Failure($"خطأ في ترقية قاعدة البيانات: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds each required column that is missing from an existing table and returns the added
        /// names as Table.Column, in list order.
        /// </summary>
        private List<string> EnsureAllColumnsExistSmart()
        {
            var pendingUpdates = new List<string>();
            var requiredColumns = GetAllRequiredColumns();

            // The test column is appended to the freshly built list, so it is checked after all
            // real columns.
            if (ExtraColumnForTest != null) requiredColumns.Add(ExtraColumnForTest);

            foreach (var col in requiredColumns)
            {
                try
                {
                    // الجدول غير موجود في هذه القاعدة: يُتخطّى العمود.
                    if (!TableExists(col.Table)) continue;

                    // An existing column is left untouched even if its definition differs from
                    // AddSql.
                    if (!ColumnExists(col.Table, col.Column))
                    {
                        ExecuteNonQuery(col.AddSql);
                        pendingUpdates.Add($"{col.Table}.{col.Column}");
                    }
                }
                catch (Exception ex)
                {
                    // The failure is recorded and the loop continues, so one bad column does not
                    // block the columns after it.
                    RecordFailure($"عمود {col.Table}.{col.Column}", ex);
                }
            }

            return pendingUpdates;
        }
    }
}
