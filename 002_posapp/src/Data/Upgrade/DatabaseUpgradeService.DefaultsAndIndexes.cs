/*
 * Brings an existing database in line with the current schema, one small step at a time, on SQLite
 * or SQL Server. The steps create missing tables, write default values into NULL columns, copy
 * mobile inventory access into stocktake access, and build unique and performance indexes. Every
 * step first checks with TableExists or ColumnExists and silently skips anything absent, so
 * creating tables first gives the later steps something to work on. _isSqlServer picks the catalog
 * queries and the SQL dialect. Errors are caught per item and passed to RecordFailure, RecordSkip
 * or RecordIndexProblem, so one bad table or index never stops the others. LogFailuresToFile then
 * writes out what _failures collected.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;

namespace pos_app.Data.Upgrade;

/// <summary>
/// ترقية قاعدة البيانات تلقائياً عند بدء التطبيق
/// يضمن أن كل مستخدم يحصل على أحدث هيكل للجداول عند تنصيب نسخة جديدة
/// يعمل مع SQLite و SQL Server
/// </summary>
public partial class DatabaseUpgradeService
{
    /// <summary>
    /// توريث صلاحية الجرد من صلاحية المخزون في صلاحيات مستخدمي الموبايل.
    /// </summary>
    private void BackfillStocktakePermission()
    {
        // Any error, such as a missing CanAccessStocktake column making the UPDATE fail, is
        // recorded instead of thrown, so startup continues.
        try
        {
            // With no permissions table there are no rows to copy into.
            if (!TableExists("MobileUserPermissions")) return;
            if (!ColumnExists("MobileUserPermissions", "CanAccessInventory")) return; // أقدم من العمود
            // Has no WHERE clause, so every row's CanAccessStocktake is overwritten each time this
            // runs. For example, a row with CanAccessInventory = 1 ends with CanAccessStocktake =
            // 1, whatever value it held before.
            ExecuteNonQuery("UPDATE MobileUserPermissions SET CanAccessStocktake = CanAccessInventory");
        }
        catch (Exception ex)
        {
            RecordFailure("توريث صلاحية الجرد من المخزون", ex);
        }
    }

    /// <summary>
    /// Appends one boolean column per mobile permission to the caller's list, through
    /// AddPermissionColumn; isSqlServer picks the statement's dialect. The defaults here match the
    /// MobileUserPermissions entries in FixNullableColumnDefaults, so a change to one must also be
    /// made in the other.
    /// </summary>
    private static void AddMobileUserPermissionColumns(List<ColumnDefinition> columns, bool isSqlServer)
    {
        // Local helper: granted true gives default 1 and false gives 0; rows added before the
        // column existed take that default.
        var state = new PermissionColumnState { isSqlServer = isSqlServer, columns = columns };
        void A(string name, bool granted) => AddPermissionColumn(name, granted, ref state);

        // Only sales and returns are on by default among the screen-access flags; the other access
        // flags start off.
        A("CanAccessSales", true);
        A("CanAccessReturns", true);
        A("CanAccessInventory", false);
        A("CanAccessStocktake", false);
        A("CanAccessShortages", false);
        A("CanAccessPurchases", false);
        // Short purchasing is granted even though full purchases is denied, so the two flags are
        // independent.
        A("CanAccessShortPurchase", true);
        A("CanManageUsers", false);
        A("CanEditSalePrice", false);
        A("CanEditReturnPrice", false);
        A("CanUseSplitPayment", false);
        // التحكّم والإدخال
        A("CanAddProduct", false);
        A("CanEditProductName", false);
        A("CanViewBarcode", false);
        A("CanUseBulkBarcode", false);
        A("CanDeleteGroupedBarcode", false);
        A("CanFillProduct", false);
        A("CanDeletePackaging", false);
        // Viewing quantity is on by default while editing it stays off; each view/edit pair is
        // granted separately.
        A("CanViewQuantity", true);
        A("CanEditQuantity", false);
        A("HideQuantityValue", false);
        A("CanViewPurchasePrice", false);
        A("CanEditPurchasePrice", false);
        A("CanViewSalePrice", true);
        A("CanEditInventorySalePrice", false);
        A("CanViewProfitMargin", true);
        A("CanViewExpiry", true);
        A("CanEditExpiry", false);
        A("CanAddCustomShortage", true);
        A("CanDeleteCustomShortage", true);
        A("CanRemovePurchasedShortages", true);
        // A packaging preference kept with the permissions; true means purchases default to the
        // largest packaging.
        A("PurchaseUseLargestPackaging", true);
        A("CanAccessCustomers", false);
        A("CanAccessSuppliers", false);
        A("CanAccessExpenses", false);
        A("CanAccessTreasury", false);
        A("CanAccessInvoices", false);
        A("CanAccessStatistics", false);
    }


    /// <summary>
    /// Replaces NULLs left in older rows with each column's default. It runs three passes: numeric
    /// literals, quoted text literals, then DisplayName taken from Username.
    /// </summary>
    private void FixNullableColumnDefaults()
    {
        // Each value is pasted into the SQL as it stands, so it must be a valid numeric literal
        // such as "0", "1" or "0.25".
        var columnDefaults = new[]
        {
            ("Products", "IsFixedPrice", "0"),
            ("Products", "IsGrouped", "0"),
            ("Products", "IsActive", "1"),
            ("Services", "IsActive", "1"),
            ("Products", "IsQuick", "0"),
            ("Products", "RowNumber", "0"),
            ("Products", "ReorderBoxes", "1"),
            ("StocktakeDevices", "IsSupervisor", "0"),
            ("ProductPulses", "OverallOrder", "0"),
            ("ProductPulses", "LensOrder", "0"),
            ("SaleItems", "PackagingUnits", "1"),
            ("SaleItems", "DiscountShare", "0"),
            ("SaleItems", "PurchasePrice", "0"),
            ("SaleItems", "HasPriceVariance", "0"),
            ("ReturnItems", "PackagingUnits", "1"),
            ("ReturnItems", "DiscountShare", "0"),
            ("ReturnItems", "PurchasePrice", "0"),
            ("ReturnItems", "HasPriceVariance", "0"),
            ("PurchaseItems", "PackagingUnits", "1"),
            ("PurchaseReturnItems", "PackagingUnits", "1"),
            ("Sales", "DiscountAmount", "0"),
            ("Sales", "CashAmount", "0"),
            ("Sales", "CreditAmount", "0"),
            ("Sales", "ServiceAmount", "0"),
            ("Returns", "DiscountAmount", "0"),
            ("Returns", "CashAmount", "0"),
            ("Returns", "CreditAmount", "0"),
            ("Returns", "ServiceAmount", "0"),
            ("Expenses", "CashAmount", "0"),
            ("Expenses", "ServiceAmount", "0"),
            ("RecurringExpenses", "PostHour", "0"),
            ("UserPermissions", "CanAccessTreasury", "0"),
            ("UserPermissions", "CanAddCustomer", "1"),
            ("UserPermissions", "CanEditCustomer", "1"),
            ("UserPermissions", "CanEditSalePrice", "0"),
            ("UserPermissions", "CanViewStock", "0"),
            ("UserPermissions", "CanEditReturnPrice", "0"),
            ("UserPermissions", "CanViewReturnStock", "0"),
            ("CashRegisterSessions", "DrawerFloat", "0"),
            ("CompanySettings", "DefaultDrawerFloat", "0"),
            ("CompanySettings", "SalesUseLargestPackaging", "0"),
            ("CompanySettings", "ReturnsUseLargestPackaging", "0"),
            ("CompanySettings", "TransferUseLargestPackaging", "0"),
            ("CompanySettings", "PurchasesUseLargestPackaging", "1"),
            ("CompanySettings", "PurchaseReturnsUseLargestPackaging", "1"),
            ("CompanySettings", "PriceRoundingValue", "0.25"),
            ("Users", "DefaultDrawerFloat", "0"),
            ("Users", "UseCustomSettings", "0"),
            ("Purchases", "UserId", "0"),
            ("PurchaseReturns", "UserId", "0"),
            ("SupplierTransactions", "UserId", "0"),
            ("Purchases", "CashAmount", "0"),
            ("Purchases", "CreditAmount", "0"),
            ("Purchases", "ServiceAmount", "0"),
            ("PurchaseReturns", "CashAmount", "0"),
            ("PurchaseReturns", "CreditAmount", "0"),
            ("PurchaseReturns", "ServiceAmount", "0"),
            ("CustomerTransactions", "CashAmount", "0"),
            ("CustomerTransactions", "ServiceAmount", "0"),
            ("SupplierTransactions", "CashAmount", "0"),
            ("SupplierTransactions", "ServiceAmount", "0"),
            ("StockTransfers", "TotalAmount", "0"),
            ("ProductPackagings", "IsActive", "1"),
            ("ProductPackagings", "ShowInPurchases", "1"),
            ("ProductPackagings", "PriceLocked", "0"),
            ("ProductPackagings", "IsDefaultPurchases", "0"),
            ("DamagedGoods", "TotalAmount", "0"),
            ("DamagedGoodsItems", "Quantity", "1"),
            ("DamagedGoodsItems", "Price", "0"),
            ("DamagedGoodsItems", "SalePrice", "0"),
            ("DamagedGoodsItems", "PackagingUnits", "1"),
            ("MobileUserPermissions", "CanAccessSales", "1"),
            ("MobileUserPermissions", "CanAccessReturns", "1"),
            ("MobileUserPermissions", "CanAccessInventory", "0"),
            ("MobileUserPermissions", "CanAccessStocktake", "0"),
            ("MobileUserPermissions", "CanAccessShortages", "0"),
            ("MobileUserPermissions", "CanAccessPurchases", "0"),
            ("MobileUserPermissions", "CanAccessShortPurchase", "1"),
            ("MobileUserPermissions", "CanManageUsers", "0"),
            ("MobileUserPermissions", "CanEditSalePrice", "0"),
            ("MobileUserPermissions", "CanEditReturnPrice", "0"),
            ("MobileUserPermissions", "CanUseSplitPayment", "0"),
            ("MobileUserPermissions", "CanAddProduct", "0"),
            ("MobileUserPermissions", "CanEditProductName", "0"),
            ("MobileUserPermissions", "CanViewBarcode", "0"),
            ("MobileUserPermissions", "CanUseBulkBarcode", "0"),
            ("MobileUserPermissions", "CanDeleteGroupedBarcode", "0"),
            ("MobileUserPermissions", "CanFillProduct", "0"),
            ("MobileUserPermissions", "CanDeletePackaging", "0"),
            ("MobileUserPermissions", "CanViewQuantity", "1"),
            ("MobileUserPermissions", "CanEditQuantity", "0"),
            ("MobileUserPermissions", "HideQuantityValue", "0"),
            ("MobileUserPermissions", "CanViewPurchasePrice", "0"),
            ("MobileUserPermissions", "CanEditPurchasePrice", "0"),
            ("MobileUserPermissions", "CanViewSalePrice", "1"),
            ("MobileUserPermissions", "CanEditInventorySalePrice", "0"),
            ("MobileUserPermissions", "CanViewProfitMargin", "1"),
            ("MobileUserPermissions", "CanViewExpiry", "1"),
            ("MobileUserPermissions", "CanEditExpiry", "0"),
            ("MobileUserPermissions", "CanAddCustomShortage", "1"),
            ("MobileUserPermissions", "CanDeleteCustomShortage", "1"),
            ("MobileUserPermissions", "CanRemovePurchasedShortages", "1"),
            ("MobileUserPermissions", "PurchaseUseLargestPackaging", "1"),
            ("MobileUserPermissions", "CanAccessCustomers", "0"),
            ("MobileUserPermissions", "CanAccessSuppliers", "0"),
            ("MobileUserPermissions", "CanAccessExpenses", "0"),
            ("MobileUserPermissions", "CanAccessTreasury", "0"),
            ("MobileUserPermissions", "CanAccessInvoices", "0"),
            ("MobileUserPermissions", "CanAccessStatistics", "0"),
            ("MobileUsers", "IsActive", "1"),
            ("StockTransferItems", "Quantity", "1"),
            ("StockTransferItems", "Price", "0"),
            ("StockTransferItems", "SalePrice", "0"),
            ("StockTransferItems", "PackagingUnits", "1")
        };

        // Every (table, column) pair has its own try, so one failing UPDATE does not stop the rest
        // of the list.
        foreach (var (table, column, value) in columnDefaults)
        {
            try
            {
                // Skipping absent tables or columns lets the list name things an older database
                // does not have yet.
                if (!TableExists(table) || !ColumnExists(table, column)) continue;
                // Only NULL rows change and stored values are kept. For example, a Sales row with
                // CashAmount NULL becomes 0, while one holding 15 stays 15.
                ExecuteNonQuery($"UPDATE {table} SET {column} = {value} WHERE {column} IS NULL");
            }
            catch (Exception ex)
            {
                RecordFailure($"إصلاح الفراغات في {table}.{column}", ex);
            }
        }

        // On SQL Server the N prefix marks a Unicode literal, so the Arabic defaults are not
        // narrowed to a non-Unicode code page. On SQLite the quoted literal is used as it is, for
        // example '#2980B9' versus N'#2980B9'.
        var textDefaults = new[]
        {
            ("Products", "QuickMenuColor", $"{(_isSqlServer ? "N" : "")}'#2980B9'"),
            ("Expenses", "PaymentMethod", $"{(_isSqlServer ? "N" : "")}'نقدي'"),
            ("SaleItems", "PackagingName", $"{(_isSqlServer ? "N" : "")}'قطعة'"),
            ("ReturnItems", "PackagingName", $"{(_isSqlServer ? "N" : "")}'قطعة'"),
            ("PurchaseItems", "PackagingName", $"{(_isSqlServer ? "N" : "")}'قطعة'"),
            ("PurchaseReturnItems", "PackagingName", $"{(_isSqlServer ? "N" : "")}'قطعة'"),
            ("StockTransferItems", "PackagingName", $"{(_isSqlServer ? "N" : "")}'قطعة'"),
            ("InventoryAudits", "Status", $"{(_isSqlServer ? "N" : "")}'مغلق'"),
            ("StockTransfers", "TransferType", $"{(_isSqlServer ? "N" : "")}'خروج'"),
            ("DamagedGoodsItems", "PackagingName", $"{(_isSqlServer ? "N" : "")}'قطعة'"),
            ("DamagedGoodsItems", "Reason", $"{(_isSqlServer ? "N" : "")}'انتهاء الصلاحية'")
        };

        // Same guarded per-column update as the numeric pass, using the dialect-specific quoted
        // literals.
        foreach (var (table, column, value) in textDefaults)
        {
            try
            {
                if (!TableExists(table) || !ColumnExists(table, column)) continue;
                ExecuteNonQuery($"UPDATE {table} SET {column} = {value} WHERE {column} IS NULL");
            }
            catch (Exception ex)
            {
                RecordFailure($"إصلاح الفراغات في {table}.{column}", ex);
            }
        }

        try
        {
            // Covers empty strings as well as NULL, so every user ends up with a display name
            // equal to their Username.
            if (TableExists("Users") && ColumnExists("Users", "DisplayName"))
                ExecuteNonQuery("UPDATE Users SET DisplayName = Username WHERE DisplayName IS NULL OR DisplayName = ''");
        }
        catch (Exception ex)
        {
            RecordFailure("إصلاح Users.DisplayName", ex);
        }
    }

    /// <summary>
    /// Creates only the tables that are missing, using each definition's CreateSql. Tables that
    /// already exist are left as they are, whatever columns they have.
    /// </summary>
    private void EnsureAllTablesExist()
    {
        var tableDefinitions = GetRequiredTables();
        foreach (var tableInfo in tableDefinitions)
        {
            try
            {
                // Checking first makes the step safe to repeat on every startup; existing data is
                // never dropped or recreated.
                if (!TableExists(tableInfo.Name))
                {
                    ExecuteNonQuery(tableInfo.CreateSql);
                }
            }
            catch (Exception ex)
            {
                RecordFailure($"جدول {tableInfo.Name}", ex);
            }
        }
    }

    /// <summary>
    /// Replaces the single-column TransactionNumber index with a unique index on
    /// (TransactionNumber, TransactionType) for customer and supplier transactions. Returns true if
    /// any index was dropped or created.
    /// </summary>
    private bool UpgradeTransactionNumberIndexes()
    {
        // A NULL scalar counts as 0, so a missing row reads as "index not found".
        int Cnt(string sql) => Convert.ToInt32(ExecuteScalar(sql) ?? 0);
        bool changed = false;
        try
        {
            // Both branches follow the same logic and differ only in the catalog they read
            // (sys.indexes or sqlite_master) and in the DROP/CREATE syntax.
            if (_isSqlServer)
            {
            foreach (var (tbl, oldIdx, newIdx) in new[]
            {
                ("CustomerTransactions", "IX_CustomerTransactions_TransactionNumber", "IX_CustomerTransactions_TransactionNumber_Type"),
                ("SupplierTransactions", "IX_SupplierTransactions_TransactionNumber", "IX_SupplierTransactions_TransactionNumber_Type")
            })
            {
                // The lookup is by index name only, across the whole database, not tied to tbl.
                int oldExists = Cnt($"SELECT COUNT(*) FROM sys.indexes WHERE name='{oldIdx}'");
                int newExists = Cnt($"SELECT COUNT(*) FROM sys.indexes WHERE name='{newIdx}'");
                // If the new unique index is missing and HasDuplicateTransactionNumbers reports
                // true, the table is left alone and keeps its old index, so a later run can try
                // again.
                if (newExists == 0 && HasDuplicateTransactionNumbers(tbl, newIdx)) continue;
                // Cases: only the old index present means drop it; neither present means create
                // the new one; both present means drop the old one; only the new one present means
                // nothing happens and changed stays false.
                if (oldExists > 0 || newExists == 0)
                {
                    // The old index is dropped before the new one is built, so the two never
                    // coexist after a successful pass.
                    if (oldExists > 0)
                        ExecuteNonQuery($"DROP INDEX {oldIdx} ON {tbl}");
                    if (newExists == 0)
                        ExecuteNonQuery($"CREATE UNIQUE INDEX {newIdx} ON {tbl}(TransactionNumber, TransactionType)");
                    // Set whenever a drop or create ran, telling the caller the index layout
                    // changed.
                    changed = true;
                }
            }
            }
            else
        {
            foreach (var (tbl, oldIdx, newIdx) in new[]
            {
                ("CustomerTransactions", "IX_CustomerTransactions_TransactionNumber", "IX_CustomerTransactions_TransactionNumber_Type"),
                ("SupplierTransactions", "IX_SupplierTransactions_TransactionNumber", "IX_SupplierTransactions_TransactionNumber_Type")
            })
            {
                // SQLite lists indexes in sqlite_master, and type='index' excludes tables with the
                // same name.
                int oldExists = Cnt($"SELECT COUNT(*) FROM sqlite_master WHERE type='index' AND name='{oldIdx}'");
                int newExists = Cnt($"SELECT COUNT(*) FROM sqlite_master WHERE type='index' AND name='{newIdx}'");
                if (newExists == 0 && HasDuplicateTransactionNumbers(tbl, newIdx)) continue;
                if (oldExists > 0 || newExists == 0)
                {
                    // IF EXISTS / IF NOT EXISTS keep the statements harmless if the catalog counts
                    // went stale between the check and the statement.
                    if (oldExists > 0)
                        ExecuteNonQuery($"DROP INDEX IF EXISTS {oldIdx}");
                    if (newExists == 0)
                        ExecuteNonQuery($"CREATE UNIQUE INDEX IF NOT EXISTS {newIdx} ON {tbl}(TransactionNumber, TransactionType)");
                    changed = true;
                }
            }
            }
        }
        catch (Exception ex)
        {
            // One exception ends the loop, so the second table may go unprocessed while changed is
            // already true from the first.
            RecordFailure("ترقية فهرس أرقام الحركات", ex);
        }
        return changed;
    }

    /// <summary>
    /// فهارس الأداء في الإقلاع: الجدول واسم الفهرس.
    /// </summary>
    internal static IEnumerable<(string Table, string Index)> HotPathIndexNames(bool isSqlServer) => isSqlServer
        ? SqlServerHotPathIndexes.Select(i => (i.Item1, i.Item2))
        : SqliteHotPathIndexes.Select(i => (i.Item1, SqliteIndexName(i.Item2)));

    /// <summary>
    /// Builds the performance indexes. On SQL Server each index is checked by name and table before
    /// CREATE and given the longer IndexBuildTimeoutSeconds. On SQLite each statement simply runs
    /// whenever its table exists.
    /// </summary>
    private void EnsureHotPathIndexes()
    {
        if (_isSqlServer)
        {
            foreach (var (table, name, createSql) in SqlServerHotPathIndexes)
            {
                try
                {
                    if (!TableExists(table))
                        continue;

                    // OBJECT_ID ties the match to this table, so an index with the same name on
                    // another table does not count.
                    var checkSql = $@"SELECT COUNT(*) FROM sys.indexes
                                            WHERE name = '{name}'
                                            AND object_id = OBJECT_ID('{table}')";
                    var exists = ExecuteScalar(checkSql);
                    if (exists is not null && Convert.ToInt32(exists) > 0)
                        continue;

                    // Index builds on large tables can outlast the default command timeout, hence
                    // the explicit IndexBuildTimeoutSeconds.
                    ExecuteNonQuery(createSql, IndexBuildTimeoutSeconds);
                }
                catch (Exception ex)
                {
                    // Recorded under the index name, and the loop moves on to the next index.
                    RecordIndexProblem(name, ex);
                }
            }
            // Returns so the SQLite statements never run against SQL Server.
            return;
        }

        foreach (var (table, sql) in SqliteHotPathIndexes)
        {
            try
            {
                if (!TableExists(table))
                    continue;

                ExecuteNonQuery(sql);
            }
            catch (Exception ex)
            {
                // The SQLite tuples carry no separate name, so the name is read back out of the
                // statement text.
                RecordIndexProblem(SqliteIndexName(sql), ex);
            }
        }
    }
    /// <summary>
    /// Takes the last word before " ON ". For example, "CREATE INDEX IF NOT EXISTS IX_A ON T(x)"
    /// splits into "CREATE INDEX IF NOT EXISTS IX_A", whose last word is IX_A.
    /// </summary>
    private static string SqliteIndexName(string sql) =>
        sql.Split(" ON ", StringSplitOptions.None)[0].Split(' ', StringSplitOptions.None).Last();
    /// <summary>
    /// A filtered unique index: rows with a NULL PaymentReference are excluded, so any number of
    /// sales without a reference are allowed. The SQL Server form has no IF NOT EXISTS, so callers
    /// check sys.indexes first.
    /// </summary>
    internal static string PaymentReferenceIndexSql(bool isSqlServer) => isSqlServer
        ? "CREATE UNIQUE NONCLUSTERED INDEX UX_Sales_PaymentReference ON Sales (PaymentReference) WHERE PaymentReference IS NOT NULL"
        : "CREATE UNIQUE INDEX IF NOT EXISTS UX_Sales_PaymentReference ON Sales(PaymentReference) WHERE PaymentReference IS NOT NULL";

    /// <summary>
    /// فهرس فريد جزئي على مرجع الدفع الإلكتروني (WHERE NOT NULL)؛
    /// يُتخطّى إن وُجد مرجعٌ مكرّر بين فواتير قائمة، ويُحاوَل من جديد في كل إقلاع.
    /// </summary>
    private void EnsurePaymentReferenceUniqueIndex()
    {
        try
        {
            // Older databases without the column get nothing, and the method is tried again on the
            // next call.
            if (!TableExists("Sales") || !ColumnExists("Sales", "PaymentReference"))
                return;

            // Same existence test as elsewhere, scoped to Sales on SQL Server and by name only on
            // SQLite.
            var exists = _isSqlServer
                ? ExecuteScalar("SELECT COUNT(*) FROM sys.indexes WHERE name = 'UX_Sales_PaymentReference' AND object_id = OBJECT_ID('Sales')")
                : ExecuteScalar("SELECT COUNT(*) FROM sqlite_master WHERE type = 'index' AND name = 'UX_Sales_PaymentReference'");

            if (exists is not null && Convert.ToInt32(exists) > 0)
                return;

            // A NULL result counts as no duplicates.
            var dupCount = Convert.ToInt32(ExecuteScalar(PaymentReferenceDuplicatesSql) ?? 0);
            // Building a unique index over duplicate references would fail, so it is skipped with
            // a recorded reason. The message states that existing invoices are reviewed rather
            // than deleted.
            if (dupCount > 0)
            {
                RecordSkip($"فهرس {PaymentReferenceIndexName}: تُخطّي — {dupCount} مرجع دفعٍ إلكتروني مكرّر في فواتير قائمة (يُراجَع ولا يُحذف)؛ الفحص قبل الإدراج باقٍ");
                return;
            }

            // Uses the longer build timeout because Sales may be large.
            ExecuteNonQuery(PaymentReferenceIndexSql(_isSqlServer), IndexBuildTimeoutSeconds);
        }
        catch (Exception ex)
        {
            RecordIndexProblem(PaymentReferenceIndexName, ex);
        }
    }

    /// <summary>كتابة تفاصيل الفشل إلى db_upgrade.log وإلى StartupLog.</summary>
    private void LogFailuresToFile()
    {
        // Appends to db_upgrade.log in the application base directory. The header line holds the
        // local time, the dialect and the failure count, followed by one indented line per
        // failure.
        try
        {
            var log = new System.Text.StringBuilder();
            // The header says the schema will not be stamped and the scan will repeat at the next
            // startup.
            log.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ترقية القاعدة ({(_isSqlServer ? "SQL Server" : "SQLite")}): {_failures.Count} فشل — لن يُختم المخطط وسيُعاد المسح في الإقلاع التالي");
            foreach (var f in _failures) log.AppendLine("  - " + f);
            System.IO.File.AppendAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "db_upgrade.log"), log.ToString());
        }
        catch { }
        // A separate try, so a file write error does not stop the StartupLog entry, and neither
        // logging step can throw out of this method.
        try
        {
            // Only the first failure goes to StartupLog along with the count. An empty _failures
            // makes the indexing throw, which the catch swallows.
            global::pos_app.Shared.Services.StartupLog.Write($"ترقية القاعدة: {_failures.Count} فشل — لا ختم", _failures[0]);
        }
        catch { }
    }

    /// <summary>فهارس مسح الجرد — تسريع قراءات الجرد والإغلاق.</summary>
    private void EnsureStocktakeIndexes()
    {
        // Adds the stocktake indexes. The unique (audit, product) index is built only when no
        // duplicates exist; the three ordinary indexes are always attempted.
        try
        {
            // Both tables are needed because indexes go on each of them.
            if (!TableExists("InventoryAuditItems") || !TableExists("InventoryAudits")) return;
            // The inner try keeps a failed duplicate check from blocking the non-unique indexes
            // below.
            try
            {
                // Counts (InventoryAuditId, ProductId) pairs that occur more than once.
                var dup = ExecuteScalar(@"
                    SELECT COUNT(*) FROM (
                        SELECT InventoryAuditId, ProductId
                        FROM InventoryAuditItems
                        GROUP BY InventoryAuditId, ProductId
                        HAVING COUNT(*) > 1
                    ) d");
                // For example, a product recorded twice in one audit gives dup = 1, and the unique
                // index is skipped with a recorded reason instead of failing.
                if (dup != null && Convert.ToInt32(dup) > 0)
                {
                    RecordSkip($"فهرس UX_InventoryAuditItems_Audit_Product: تُخطّي، {dup} حالة تكرار (صنف مُسجَّل مرتين في جرد واحد). التفرّد يبقى محروساً في الكود");
                }
                else CreateIndexIfMissing("UX_InventoryAuditItems_Audit_Product", "InventoryAuditItems", "(InventoryAuditId, ProductId)", unique: true);
            }
            catch (Exception exDedup) { RecordFailure("فحص تكرار الجرد", exDedup); }

            // Non-unique indexes cannot be blocked by duplicate data, so these always run.
            CreateIndexIfMissing("IX_InventoryAudits_Status", "InventoryAudits", "(Status)");
            CreateIndexIfMissing("IX_InventoryAuditItems_Audit_CountedBy", "InventoryAuditItems", "(InventoryAuditId, CountedByName)");
            CreateIndexIfMissing("IX_InventoryAuditItems_Uuid", "InventoryAuditItems", "(Uuid)");
        }
        catch (Exception exIdx) { RecordFailure("فهارس الجرد", exIdx); }
    }

    /// <summary>
    /// Builds a CREATE INDEX statement from its parts. columns must include its own parentheses,
    /// and filter becomes a WHERE tail. For example, unique: true on SQLite gives "CREATE UNIQUE
    /// INDEX IF NOT EXISTS UX_X ON T(a, b)".
    /// </summary>
    private void CreateIndexIfMissing(string indexName, string table, string columns, bool unique = false, string? filter = null)
    {
        try
        {
            var uniq = unique ? "UNIQUE " : "";
            var whereTail = filter == null ? "" : " WHERE " + filter;
            if (_isSqlServer)
            {
                object? exists = ExecuteScalar($"SELECT COUNT(*) FROM sys.indexes WHERE name = '{indexName}' " +
                                               $"AND object_id = OBJECT_ID('{table}')");
                // SQL Server CREATE has no IF NOT EXISTS, so the index name is looked up on this
                // table first.
                if (exists != null && Convert.ToInt32(exists) > 0) return;
                ExecuteNonQuery($"CREATE {uniq}NONCLUSTERED INDEX {indexName} ON {table} {columns}{whereTail}");
            }
            else
            {
                // SQLite can skip an existing index itself through IF NOT EXISTS, so no catalog
                // query is needed.
                ExecuteNonQuery($"CREATE {uniq}INDEX IF NOT EXISTS {indexName} ON {table}{columns}{whereTail}");
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a unique build rejected by duplicate data, is recorded under
            // the index name rather than thrown.
            RecordIndexProblem(indexName, ex);
        }
    }

    /// <summary>
    /// Only for SQLite: returns at once on SQL Server.
    /// </summary>
    private void EnsureSQLiteIndexesExist()
    {
        if (_isSqlServer) return;
        // The unique TransferNumber index fails on duplicate transfer numbers; that failure is
        // recorded and the remaining statements still run.
        var indexes = new[]
        {
            "CREATE INDEX IF NOT EXISTS IX_AuditLog_User_Date ON AuditLog(UserId, CreatedAt)",
            "CREATE INDEX IF NOT EXISTS IX_AuditLog_Entity ON AuditLog(EntityType, EntityId)",
            "CREATE INDEX IF NOT EXISTS IX_AuditLog_Action_Date ON AuditLog(Action, CreatedAt)",
            "CREATE INDEX IF NOT EXISTS IX_AuditLog_CreatedAt ON AuditLog(CreatedAt)",
            "CREATE INDEX IF NOT EXISTS IX_CashRegisterSessions_UserId ON CashRegisterSessions(UserId)",
            "CREATE INDEX IF NOT EXISTS IX_CashRegisterSessions_PeriodEnd ON CashRegisterSessions(PeriodEnd)",
            "CREATE INDEX IF NOT EXISTS IX_CashRegisterSessions_CreatedAt ON CashRegisterSessions(CreatedAt)",
            "CREATE INDEX IF NOT EXISTS IX_Cards_Status ON Cards(Status)",
            "CREATE INDEX IF NOT EXISTS IX_Cards_Available_Lookup ON Cards(TelecomCompanyId, CardDenominationId, Status)",
            "CREATE INDEX IF NOT EXISTS IX_Cards_BatchId ON Cards(BatchId)",
            "CREATE INDEX IF NOT EXISTS IX_Cards_SaleId ON Cards(SaleId)",
            "CREATE INDEX IF NOT EXISTS IX_Cards_SoldByUserId ON Cards(SoldByUserId)",
            "CREATE INDEX IF NOT EXISTS IX_Cards_SoldAt ON Cards(SoldAt)",
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_StockTransfers_TransferNumber ON StockTransfers(TransferNumber)",
            "CREATE INDEX IF NOT EXISTS IX_StockTransfers_TransferDate ON StockTransfers(TransferDate)",
            "CREATE INDEX IF NOT EXISTS IX_StockTransfers_UserId ON StockTransfers(UserId)",
            "CREATE INDEX IF NOT EXISTS IX_StockTransferItems_StockTransferId ON StockTransferItems(StockTransferId)",
            "CREATE INDEX IF NOT EXISTS IX_StockTransferItems_ProductId ON StockTransferItems(ProductId)",
            "CREATE INDEX IF NOT EXISTS IX_StockTransferItems_ProductBarcode ON StockTransferItems(ProductBarcode)",
        };
        foreach (var sql in indexes)
        {
            try
            {
                // Reads the table from the statement. For example, "… ON AuditLog(UserId,
                // CreatedAt)" gives "AuditLog(UserId, CreatedAt)", and the text before "(" trimmed
                // is AuditLog.
                var tableName = sql.Split(" ON ", StringSplitOptions.None)[1].Split("(", StringSplitOptions.None)[0].Trim();
                if (TableExists(tableName))
                    ExecuteNonQuery(sql);
            }
            catch (Exception ex)
            {
                // Same parse as SqliteIndexName, taking the last word before " ON " as the index
                // name for the record.
                RecordIndexProblem(sql.Split(" ON ", StringSplitOptions.None)[0].Split(' ', StringSplitOptions.None).Last(), ex);
            }
        }
    }

}
