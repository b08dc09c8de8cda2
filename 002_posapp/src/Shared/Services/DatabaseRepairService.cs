/*
 * Finds, at start up, a Products table whose stored CREATE statement still names the old quantity
 * constraint, and rebuilds it without that constraint. RepairIfNeeded first calls the read-only
 * NeedsRepair, which also reports whether a CategoryId column exists. Only then does it call
 * RemoveQuantityConstraint, which hands a constraint-stripping transform and the index list to the
 * shared table rebuild. Any failure is logged and start up goes on.
 */
using System.Linq;
using Microsoft.Data.Sqlite;
using pos_app.Data;
using pos_app.Data.Upgrade;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// <para>Removes the old quantity CHECK constraint from the products table by rebuilding the table.</para>
    /// </summary>
    public static class DatabaseRepairService
    {
        /// <summary>
        /// Matched case-insensitively anywhere in the table's stored SQL, and passed to
        /// RemoveConstraint as the name to strip.
        /// </summary>
        private const string OldQuantityConstraint = "CK_Product_Quantity";

        /// <summary>
        /// <para>Repairs an old database that still carries the quantity constraint.</para>
        /// <para>A failed repair does not stop startup: the old constraint remains and the failure is logged.</para>
        /// </summary>
        public static void RepairIfNeeded(string connectionString)
        {
            try
            {
                // The check runs on its own connection before any change, so a database without
                // the constraint is never rebuilt.
                if (NeedsRepair(connectionString, out var hasCategory))
                {
                    RemoveQuantityConstraint(connectionString, hasCategory);
                    StartupLog.Write("أُزيل قيد الكمية القديم من جدول المنتجات", "");
                }
            }
            catch (System.Exception ex)
            {
                // Any exception, from the check or from the rebuild, is logged with its message
                // and not rethrown.
                StartupLog.Write("تعذّرت إزالة قيد الكمية القديم، والتطبيق يتابع", ex.Message);
            }
        }

        /// <summary>
        /// <para>Read-only: whether the table still carries the old constraint, and whether it has a category column.</para>
        /// </summary>
        private static bool NeedsRepair(string connectionString, out bool hasCategory)
        {
            hasCategory = false;
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            // The key is applied right after Open and before the first query, in the same order as
            // the probe in DatabaseRecovery.Classify.
            PosDeviceKey.ApplyKey(connection);

            // A missing Products table gives null, which becomes an empty string, so no repair is
            // attempted.
            var sql = SqliteTableRebuild.Scalar(connection, null,
                "SELECT sql FROM sqlite_master WHERE type='table' AND name=$t", "Products")?.ToString() ?? "";
            if (!sql.Contains(OldQuantityConstraint, System.StringComparison.OrdinalIgnoreCase))
                return false;

            // Decides later whether the CategoryId index is added. The comparison ignores case, so
            // a column named categoryid also counts.
            hasCategory = SqliteTableRebuild.ColumnNames(connection, null, "Products")
                .Contains("CategoryId", System.StringComparer.OrdinalIgnoreCase);
            return true;
        }

        /// <summary>
        /// <para>Rebuilds the table without the constraint and recreates its indexes.</para>
        /// </summary>
        private static void RemoveQuantityConstraint(string connectionString, bool hasCategory)
        {
            // These statements are handed to the rebuild to recreate the indexes. IF NOT EXISTS
            // keeps each one harmless if the index is already there.
            var indexes = new[]
            {
                "CREATE UNIQUE INDEX IF NOT EXISTS IX_Products_Barcode ON Products (Barcode)",
                "CREATE INDEX IF NOT EXISTS IX_Products_Name ON Products (Name)",
                "CREATE INDEX IF NOT EXISTS IX_Products_IsActive ON Products (IsActive)",
                "CREATE INDEX IF NOT EXISTS IX_Products_IsQuick ON Products (IsQuick)",
                "CREATE INDEX IF NOT EXISTS IX_Products_IsActive_IsQuick ON Products (IsActive, IsQuick)",
            };
            // The CategoryId index is added only when the column exists, since an index on a
            // missing column would make its statement fail.
            if (hasCategory)
                indexes = indexes.Append("CREATE INDEX IF NOT EXISTS IX_Products_CategoryId ON Products (CategoryId)").ToArray();

            // The transform receives the table's CREATE statement and returns it without the old
            // constraint; the rest of the rebuild is done by SqliteTableRebuild.Run.
            SqliteTableRebuild.Run(connectionString, "Products",
                sql => SqliteTableRebuild.RemoveConstraint(sql, OldQuantityConstraint),
                indexes);
        }
    }
}
