/*
 * Brings an existing SQL Server or SQLite database up to the shape the rest of the program
 * expects, by sending a fixed sequence of create-if-missing, add-column and backfill statements
 * through the EF Core context's raw SQL API. MigrateAsync is the only entry point: it checks a
 * process-wide flag and a schema stamp, then awaits every step in a set order, where later steps
 * rely on tables and columns added by earlier ones. Each step catches its own failures and adds a
 * "step: message" line to the shared _errors list through small helpers, so one failed statement
 * never halts the rest. Collected messages are appended to a warnings log beside the executable,
 * and an exception escaping the sequence goes to a separate errors log.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Data.Upgrade;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// خدمة التحقق والترقية لجداول ومكائن قاعدة البيانات.
    ///
    /// ⚠️ ملاحظة مهمة:
    /// EF Core's EnsureCreated() لا يُحدث/يُرقي قاعدة بيانات موجودة.
    /// هذه الخدمة تتحقق من وجود الجداول يدوياً وتقوم بإنشائها عند الحاجة.
    /// </summary>
    public class DatabaseMigrationService
    {
        /// <summary>
        /// The context whose Database facade runs every statement in this class. Its provider,
        /// tested with IsSqlServer, decides which SQL dialect each step emits. The class only opens
        /// and closes the underlying connection itself in EnsurePaymentReferenceUniqueIndexAsync;
        /// every other statement goes through ExecuteSqlRawAsync, which manages the connection on
        /// its own.
        /// </summary>
        private readonly AppDbContext _context;
        /// <summary>
        /// Per-instance list of failed steps, each entry shaped "step: message" by RecordError or
        /// by the direct Add calls that use an English prefix. Nothing clears it, so ErrorCount and
        /// Errors show everything gathered during this instance's run. A step that fails leaves its
        /// entry here while the run carries on to the next step.
        /// </summary>
        private readonly System.Collections.Generic.List<string> _errors = new();
        /// <summary>
        /// Static, so it is shared by every instance in the process: once one MigrateAsync run sets
        /// it, any later call on any instance returns at once without touching the database. It is
        /// set after the full sequence even when some steps failed, and it stays false when the run
        /// ends in the outer catch, so a later call in the same process tries again. ResetForTest
        /// clears it.
        /// </summary>
        private static bool _migrationCompleted;

        /// <summary>عدد الخطوات التي فشلت في آخر ترقية — للتشخيص والعرض في اللوغ.</summary>
        public int ErrorCount => _errors.Count;

        /// <summary>قائمة أخطاء الترقية — للعرض في شاشة الصيانة عند الحاجة.</summary>
        public System.Collections.Generic.IReadOnlyList<string> Errors => _errors;

        /// <summary>إعادة تعيين علم الاكتمال — لاختبار فرض ترقية المخطط بعد مسح الجدول.</summary>
        internal static void ResetForTest() => _migrationCompleted = false;

        /// <summary>
        /// Only stores the context; no connection is opened and no SQL runs until MigrateAsync is
        /// awaited.
        /// </summary>
        public DatabaseMigrationService(AppDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// التحقق من وجود الجداول الجديدة وإنشائها إذا لم تكن موجودة
        /// هذا حل بديل عندما لا يتم حذف قاعدة البيانات
        /// </summary>
        public async Task MigrateAsync()
        {
            // The process-wide flag short-circuits before any database access, so calls after a
            // completed run cost nothing and do not add to _errors.
            if (_migrationCompleted) return;
            try
            {
                // An empty or null connection string skips the stamp check and runs the full
                // sequence. When the stamp check reports the schema as current, the flag is set
                // and every step is skipped, so none of the steps below run at all on such a
                // database.
                var conn = _context.Database.GetConnectionString();
                if (!string.IsNullOrEmpty(conn) && SchemaStampService.IsCurrent(conn, _context.Database.IsSqlServer()))
                {
                    _migrationCompleted = true;
                    return;
                }
                // The provider is read once and passed to every step; every step branches on this
                // value instead of probing the database for its engine.
                var isSqlServer = _context.Database.IsSqlServer();

                // Steps run strictly one after another because many depend on earlier ones:
                // packaging tables and columns must exist before the packaging migrations further
                // down, CashRegisterSessions before its DrawerFloat column, StockTransfers before
                // its TransferType column, ProductPulses and StocktakeDevices before their added
                // columns. Reordering these calls can turn a working upgrade into a list of
                // missing-table errors.
                await MigrateReturnsTableAsync(isSqlServer);
                await MigrateReturnItemsTableAsync(isSqlServer);
                await MigrateSalesTableAsync(isSqlServer);
                await MigrateSaleItemsTableAsync(isSqlServer);
                await MigrateCustomerTransactionsTableAsync(isSqlServer);
                await MigrateProductsTableAsync(isSqlServer);
                await MigrateUsersTableAsync(isSqlServer);
                await MigratePurchaseItemsTableAsync(isSqlServer);
                await MigrateExpensesTableAsync(isSqlServer);
                await MigrateCustomerTransactionsUserIdAsync(isSqlServer);
                await MigrateUserPermissionsTableAsync(isSqlServer);
                await MigrateSaleItemsCardIdAsync(isSqlServer);
                await MigrateSupplierTransactionsServiceIdAsync(isSqlServer);
                await MigrateCustomerTransactionsServiceIdAsync(isSqlServer);
                // Creates ProductPackagings before MigratePackagingDefaultsAsync,
                // MigratePackagingIsActiveAsync and MigratePackagingPurchaseVisibilityAndLockAsync
                // add their columns, and before RenameUnitPackagingToPieceAsync rewrites its Name
                // values.
                await CreateProductPackagingsTableAsync(isSqlServer);
                await CreateCashRegisterSessionsTableAsync(isSqlServer);
                // Depends on MigrateUserPermissionsTableAsync having already added
                // CanAccessTreasury, because this step later alters that column to NOT NULL on SQL
                // Server.
                await MigrateUserPermissionsCustomerAsync(isSqlServer);
                await MigrateSalesDiscountAsync(isSqlServer);
                await MigrateReturnsDiscountAsync(isSqlServer);
                // Runs after the discount steps but does not depend on them; it needs the Sales
                // and Returns PaymentMethod and TotalAmount columns to split the totals of older
                // records.
                await MigrateSplitPaymentAsync(isSqlServer);
                await MigratePurchaseServiceIdAsync(isSqlServer);
                // Must follow MigratePurchaseServiceIdAsync, since the backfill writes into the
                // ServiceId column that call adds to Purchases and PurchaseReturns.
                await BackfillPurchaseServiceIdAsync(isSqlServer);
                await MigrateDrawerFloatAsync(isSqlServer);
                await MigrateUserIdToPurchasesAsync(isSqlServer);
                // StockTransferItems and DamagedGoodsItems are created here, ahead of
                // RenameUnitPackagingToPieceAsync, which updates their PackagingName column later
                // in the sequence.
                await CreateStockTransferTablesAsync(isSqlServer);
                await CreateDamagedGoodsTablesAsync(isSqlServer);
                await CreateBranchesTableAsync(isSqlServer);
                await MigrateTransferTypeAsync(isSqlServer);
                await MigratePackagingDefaultsAsync(isSqlServer);
                await MigrateProductExpiryDateAsync(isSqlServer);
                await MigrateEmployeeSettingsAsync(isSqlServer);
                await CreateMobileUsersTableAsync(isSqlServer);
                // Its SQL Server statement only creates the table when MobileUsers already exists
                // at this point; CreateMobileUsersTableAsync is awaited just before it so that
                // MobileUsers is present for this step.
                await CreateMobileUserPermissionsTableAsync(isSqlServer);
                await MigrateMobilePermissionColumnsAsync(isSqlServer);
                await MigratePriceVarianceColumnsAsync(isSqlServer);
                await CreateMobileSyncLogTableAsync(isSqlServer);
                await MigrateMobileUserTrackingAsync(isSqlServer);
                await MigrateMobileUserLinkedUserAsync(isSqlServer);
                // CustomShortages is created before the two shortage steps that follow, which add
                // columns to it on SQL Server; on SQLite the create already has those columns.
                await CreateCustomShortagesTableAsync(isSqlServer);
                await MigratePurchaseShortagesColumnsAsync(isSqlServer);
                await MigrateShortagesManagementColumnsAsync(isSqlServer);
                await CreateAiPurchaseEntryTablesAsync(isSqlServer);
                await CreateAuditLogTableAsync(isSqlServer);
                await CreateSmsLogsTableAsync(isSqlServer);
                await CreateVehiclesTableAsync(isSqlServer);
                // Follows CreateVehiclesTableAsync because OilChangeRecords declares a foreign key
                // to Vehicles, alongside keys to Sales and Customers.
                await CreateOilChangeRecordsTableAsync(isSqlServer);
                await EnsureOilChangeFeatureFlagAsync(isSqlServer);
                await EnsureWhatsAppSettingsJsonColumnAsync(isSqlServer);
                await MigrateExpensePaymentAsync(isSqlServer);
                // Extends the split-payment columns to purchases and the customer and supplier
                // transaction tables after the Sales and Returns split has been done by
                // MigrateSplitPaymentAsync.
                await MigrateSplitPaymentEverywhereAsync(isSqlServer);
                await MigrateServicesIsActiveAsync(isSqlServer);
                await MigrateStocktakeCountedByAsync(isSqlServer);
                await MigratePackagingIsActiveAsync(isSqlServer);
                await MigratePackagingPurchaseVisibilityAndLockAsync(isSqlServer);
                await CreateProductBarcodesTableAsync(isSqlServer);
                await CreateProductPulsesTableAsync(isSqlServer);
                await MigratePriceRoundingValueAsync(isSqlServer);
                // The only step that opens the connection itself, to run several count queries and
                // the index creation on one connection.
                await EnsurePaymentReferenceUniqueIndexAsync(isSqlServer);
                await MigrateStocktakeStockAtCountAsync(isSqlServer);
                // Runs after every table holding a packaging name has been created or extended
                // above, so the label rewrite reaches all seven targets.
                await RenameUnitPackagingToPieceAsync(isSqlServer);
                // Takes no provider flag because the same statement is sent to both engines.
                await BackfillSupplierLastDealAsync();
                await CreateRecurringExpensesTableAsync(isSqlServer);
                await CreateProductExpectationsTableAsync(isSqlServer);
                await CreateStocktakeDevicesTableAsync(isSqlServer);
                await MigrateStocktakeSupervisorAsync(isSqlServer);
                await CreateStocktakeReplacedCountsTableAsync(isSqlServer);
                await CreateDeviceAnchorsTableAsync(isSqlServer);
                await MigrateProductPulseOrdersAsync(isSqlServer);
                await CreateDeletedDocumentsTableAsync(isSqlServer);
                await CreateDrawerAdjustmentsTableAsync(isSqlServer);

                // Set even when _errors holds entries: a partial upgrade is treated as finished
                // for this process, and failed steps are not repeated until the process restarts
                // or ResetForTest is called.
                _migrationCompleted = true;

                // 2026-05-16: تحذيرات الترقية صارت صريحة + log على القرص.
                if (_errors.Count > 0)
                {
                    // كتابة تحذيرات في ملف log للتشخيص بعد الترقية (يظهر في صفحة الصيانة).
                    try
                    {
                        // The file sits in the application base directory, next to the executable,
                        // where a maintenance screen can read it.
                        var path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "migration_warnings.log");
                        // For two recorded failures the appended text is one header line with the
                        // timestamp in yyyy-MM-dd HH:mm:ss form and the count 2, then two lines
                        // each starting with two spaces and a dash, then an empty line that
                        // separates this run from the next.
                        var stamp = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] تحذيرات الترقية ({_errors.Count}):\n";
                        foreach (var e in _errors) stamp += "  - " + e + "\n";
                        stamp += "\n";
                        // AppendAllText creates the file when it is absent and otherwise appends,
                        // so earlier runs' entries stay in the file.
                        System.IO.File.AppendAllText(path, stamp);
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // The full message with stack trace goes only to the errors log file; _errors
                // receives just the exception message behind a fixed prefix, keeping the in-memory
                // list short for display.
                var errorMsg = $"❌ خطأ في ترقية قاعدة البيانات: {ex.Message}\n{ex.StackTrace}";
                // 2026-05-16: تسجيل الخطأ الحرج ليظهر في صفحة الصيانة.
                _errors.Add("انهيار النظام الثانوي: " + ex.Message);
                
                // A failure writing the log file is swallowed so that it does not replace the
                // original exception's outcome; the entry already added to _errors still reports
                // the failure.
                try 
                {
                    var path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "migration_errors.log");
                    var logMsg = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {errorMsg}\n\n";
                    System.IO.File.AppendAllText(path, logMsg);
                } 
                catch {}
            }
        }

        /// <summary>
        /// Replaces one exact packaging label with another in seven table and column pairs; rows
        /// carrying any other label, or NULL, are left as they are.
        /// </summary>
        private async Task RenameUnitPackagingToPieceAsync(bool isSqlServer)
        {
            // SQL Server needs the N prefix to treat the Arabic literals as Unicode; SQLite text
            // literals need no prefix, so the prefix is empty there.
            var N = isSqlServer ? "N" : "";
            // Six item tables store the label in PackagingName while ProductPackagings stores it
            // in Name, hence the pairs of table and column.
            var targets = new[] {
                ("SaleItems", "PackagingName"),
                ("ReturnItems", "PackagingName"),
                ("PurchaseItems", "PackagingName"),
                ("PurchaseReturnItems", "PackagingName"),
                ("StockTransferItems", "PackagingName"),
                ("DamagedGoodsItems", "PackagingName"),
                ("ProductPackagings", "Name")
            };

            // Each pair has its own try, so a missing table, such as one not created on this
            // engine, records one error and the loop moves on to the next pair.
            foreach (var (table, col) in targets)
            {
                try
                {
                    // For SaleItems on SQL Server the statement becomes UPDATE SaleItems SET
                    // PackagingName = N'new' WHERE PackagingName = N'old', with the two Arabic
                    // labels in place of old and new; a second run matches no rows.
                    await _context.Database.ExecuteSqlRawAsync(
                        $"UPDATE {table} SET {col} = {N}'قطعة' WHERE {col} = {N}'وحدة'");
                }
                catch (Exception ex) { RecordError($"توحيد اسم القطعة في {table}", ex); }
            }
        }

        /// <summary>
        /// Moves each supplier's UpdatedAt forward to its most recent purchase or purchase return,
        /// so ordering suppliers by UpdatedAt follows their latest dealing with the store.
        /// </summary>
        private async Task BackfillSupplierLastDealAsync()
        {
            try
            {
                // The inner UNION ALL yields the latest purchase date, the latest return date and
                // the current UpdatedAt, and MAX picks the newest, ignoring the NULL produced when
                // a supplier has no returns. Example: UpdatedAt on day 10, latest purchase day 15,
                // latest return day 12 gives day 15. The EXISTS filters limit the update to
                // suppliers with a newer document, and a supplier whose UpdatedAt is NULL never
                // passes them, since comparison with NULL is not true.
                await _context.Database.ExecuteSqlRawAsync(@"
UPDATE Suppliers
SET UpdatedAt = (
    SELECT MAX(d) FROM (
        SELECT MAX(p.CreatedAt) AS d FROM Purchases p WHERE p.SupplierId = Suppliers.Id
        UNION ALL
        SELECT MAX(r.CreatedAt) FROM PurchaseReturns r WHERE r.SupplierId = Suppliers.Id
        UNION ALL
        SELECT Suppliers.UpdatedAt
    ) q
)
WHERE EXISTS (SELECT 1 FROM Purchases p
              WHERE p.SupplierId = Suppliers.Id AND p.CreatedAt > Suppliers.UpdatedAt)
   OR EXISTS (SELECT 1 FROM PurchaseReturns r
              WHERE r.SupplierId = Suppliers.Id AND r.CreatedAt > Suppliers.UpdatedAt)");
            }
            catch (Exception ex) { RecordError("ترتيب الموردين بآخر تعامل", ex); }
        }

        /// <summary>
        /// Adds two nullable columns to Returns; each helper call checks or tolerates an existing
        /// column on its own, so running this again changes nothing.
        /// </summary>
        private async Task MigrateReturnsTableAsync(bool isSqlServer)
        {
            if (isSqlServer)
            {
                // NVARCHAR(MAX) on SQL Server and TEXT on SQLite hold the same unbounded text; the
                // same pairing of types recurs in every step below.
                await ExecuteSqlServerMigrationAsync("Returns", "Notes", "NVARCHAR(MAX)");
                await ExecuteSqlServerMigrationAsync("Returns", "UserId", "INT");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("Returns", "Notes", "TEXT");
                await ExecuteSqliteMigrationAsync("Returns", "UserId", "INTEGER");
            }
        }

        /// <summary>
        /// Adds packaging fields to ReturnItems and then repairs rows that lack them, so every
        /// return line ends up with a packaging name and a unit count of at least one.
        /// </summary>
        private async Task MigrateReturnItemsTableAsync(bool isSqlServer)
        {
            if (isSqlServer)
            {
                await ExecuteSqlServerMigrationAsync("ReturnItems", "PackagingId", "INT");
                // Passing a default makes the helper append DEFAULT ... WITH VALUES, so existing
                // rows receive the label and not NULL when the nullable column is added.
                await ExecuteSqlServerMigrationAsync("ReturnItems", "PackagingName", "NVARCHAR(50)", "N'قطعة'");
                await ExecuteSqlServerMigrationAsync("ReturnItems", "PackagingUnits", "INT", "1");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("ReturnItems", "PackagingId", "INTEGER");
                // On SQLite the DEFAULT clause in the column type is what existing rows read after
                // ADD COLUMN, giving the same result as WITH VALUES on SQL Server.
                await ExecuteSqliteMigrationAsync("ReturnItems", "PackagingName", "TEXT DEFAULT 'قطعة'");
                await ExecuteSqliteMigrationAsync("ReturnItems", "PackagingUnits", "INTEGER DEFAULT 1");
            }
            // Fills only NULL names, for rows written before the default existed or inserted with
            // an explicit NULL; rows that already have a name are untouched.
            await SafeUpdateArabicTextAsync("ReturnItems", "PackagingName", "قطعة", isSqlServer);
            // A unit count of zero is treated the same as a missing one and set to 1, so after
            // this step no return line has 0 or NULL here.
            await SafeExecuteAsync("UPDATE ReturnItems SET PackagingUnits = 1 WHERE PackagingUnits IS NULL OR PackagingUnits = 0");
        }

        /// <summary>
        /// Adds nullable Notes and UserId to Sales; existing sales keep NULL in both, since no
        /// default is given.
        /// </summary>
        private async Task MigrateSalesTableAsync(bool isSqlServer)
        {
            if (isSqlServer)
            {
                await ExecuteSqlServerMigrationAsync("Sales", "Notes", "NVARCHAR(MAX)");
                await ExecuteSqlServerMigrationAsync("Sales", "UserId", "INT");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("Sales", "Notes", "TEXT");
                await ExecuteSqliteMigrationAsync("Sales", "UserId", "INTEGER");
            }
        }

        /// <summary>
        /// Same three packaging columns and repair steps as ReturnItems, applied to sale lines.
        /// </summary>
        private async Task MigrateSaleItemsTableAsync(bool isSqlServer)
        {
            if (isSqlServer)
            {
                await ExecuteSqlServerMigrationAsync("SaleItems", "PackagingId", "INT");
                await ExecuteSqlServerMigrationAsync("SaleItems", "PackagingName", "NVARCHAR(50)", "N'قطعة'");
                await ExecuteSqlServerMigrationAsync("SaleItems", "PackagingUnits", "INT", "1");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("SaleItems", "PackagingId", "INTEGER");
                await ExecuteSqliteMigrationAsync("SaleItems", "PackagingName", "TEXT DEFAULT 'قطعة'");
                await ExecuteSqliteMigrationAsync("SaleItems", "PackagingUnits", "INTEGER DEFAULT 1");
            }
            // Runs after the column add so a freshly added column filled by WITH VALUES has no
            // NULLs left, and an older column added without a default gets its NULLs replaced.
            await SafeUpdateArabicTextAsync("SaleItems", "PackagingName", "قطعة", isSqlServer);
            await SafeExecuteAsync("UPDATE SaleItems SET PackagingUnits = 1 WHERE PackagingUnits IS NULL OR PackagingUnits = 0");
        }

        /// <summary>
        /// Adds nullable links from a customer transaction to its sale or return; older
        /// transactions keep NULL in both.
        /// </summary>
        private async Task MigrateCustomerTransactionsTableAsync(bool isSqlServer)
        {
            if (isSqlServer)
            {
                await ExecuteSqlServerMigrationAsync("CustomerTransactions", "Notes", "NVARCHAR(MAX)");
                await ExecuteSqlServerMigrationAsync("CustomerTransactions", "SaleId", "INT");
                await ExecuteSqlServerMigrationAsync("CustomerTransactions", "ReturnId", "INT");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("CustomerTransactions", "Notes", "TEXT");
                await ExecuteSqliteMigrationAsync("CustomerTransactions", "SaleId", "INTEGER");
                await ExecuteSqliteMigrationAsync("CustomerTransactions", "ReturnId", "INTEGER");
            }
        }

        /// <summary>
        /// Adds product grouping, category, menu colour, ordering, minimum-quantity, fixed-price
        /// and reorder fields; only the flags and ReorderBoxes get defaults, the rest stay NULL on
        /// existing products.
        /// </summary>
        private async Task MigrateProductsTableAsync(bool isSqlServer)
        {
            if (isSqlServer)
            {
                await ExecuteSqlServerMigrationAsync("Products", "IsGrouped", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("Products", "GroupName", "NVARCHAR(200)");
                await ExecuteSqlServerMigrationAsync("Products", "CategoryId", "INT");
                await ExecuteSqlServerMigrationAsync("Products", "QuickMenuColor", "NVARCHAR(20)");
                await ExecuteSqlServerMigrationAsync("Products", "RowNumber", "INT");
                await ExecuteSqlServerMigrationAsync("Products", "MinimumQuantity", "FLOAT");
                await ExecuteSqlServerMigrationAsync("Products", "IsFixedPrice", "BIT", "0");
                // With NOT NULL the helper emits ADD ReorderBoxes INT NOT NULL DEFAULT 1 WITH
                // VALUES, so existing products get 1 and the add does not fail on rows that would
                // otherwise be NULL.
                await ExecuteSqlServerMigrationAsync("Products", "ReorderBoxes", "INT NOT NULL", "1");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("Products", "IsGrouped", "INTEGER DEFAULT 0");
                await ExecuteSqliteMigrationAsync("Products", "GroupName", "TEXT");
                await ExecuteSqliteMigrationAsync("Products", "CategoryId", "INTEGER");
                await ExecuteSqliteMigrationAsync("Products", "QuickMenuColor", "TEXT");
                await ExecuteSqliteMigrationAsync("Products", "RowNumber", "INTEGER");
                await ExecuteSqliteMigrationAsync("Products", "MinimumQuantity", "REAL");
                await ExecuteSqliteMigrationAsync("Products", "IsFixedPrice", "INTEGER DEFAULT 0");
                // SQLite refuses to add a NOT NULL column without a non-null default, so the
                // DEFAULT 1 here is required for this add to succeed on a table that already has
                // rows.
                await ExecuteSqliteMigrationAsync("Products", "ReorderBoxes", "INTEGER NOT NULL DEFAULT 1");
            }
        }

        /// <summary>
        /// Adds contact and display fields to Users, then copies Username into DisplayName wherever
        /// it is NULL or an empty string, so every user has a display name after this step.
        /// </summary>
        private async Task MigrateUsersTableAsync(bool isSqlServer)
        {
            if (isSqlServer)
            {
                await ExecuteSqlServerMigrationAsync("Users", "DisplayName", "NVARCHAR(100)");
                await ExecuteSqlServerMigrationAsync("Users", "Phone", "NVARCHAR(20)");
                await ExecuteSqlServerMigrationAsync("Users", "Email", "NVARCHAR(100)");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("Users", "DisplayName", "TEXT");
                await ExecuteSqliteMigrationAsync("Users", "Phone", "TEXT");
                await ExecuteSqliteMigrationAsync("Users", "Email", "TEXT");
            }
            // تعبئة DisplayName الفارغ من الاسم العادي
            await SafeExecuteAsync("UPDATE Users SET DisplayName = Username WHERE DisplayName IS NULL OR DisplayName = ''");
        }

        /// <summary>
        /// Same packaging columns and repair steps as the sale and return item tables, applied to
        /// purchase lines.
        /// </summary>
        private async Task MigratePurchaseItemsTableAsync(bool isSqlServer)
        {
            if (isSqlServer)
            {
                await ExecuteSqlServerMigrationAsync("PurchaseItems", "PackagingId", "INT");
                await ExecuteSqlServerMigrationAsync("PurchaseItems", "PackagingName", "NVARCHAR(50)", "N'قطعة'");
                await ExecuteSqlServerMigrationAsync("PurchaseItems", "PackagingUnits", "INT", "1");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("PurchaseItems", "PackagingId", "INTEGER");
                await ExecuteSqliteMigrationAsync("PurchaseItems", "PackagingName", "TEXT DEFAULT 'قطعة'");
                await ExecuteSqliteMigrationAsync("PurchaseItems", "PackagingUnits", "INTEGER DEFAULT 1");
            }
            await SafeUpdateArabicTextAsync("PurchaseItems", "PackagingName", "قطعة", isSqlServer);
            await SafeExecuteAsync("UPDATE PurchaseItems SET PackagingUnits = 1 WHERE PackagingUnits IS NULL OR PackagingUnits = 0");
        }

        /// <summary>
        /// Adds a nullable UserId to Expenses; existing expenses keep NULL.
        /// </summary>
        private async Task MigrateExpensesTableAsync(bool isSqlServer)
        {
            if (isSqlServer)
            {
                await ExecuteSqlServerMigrationAsync("Expenses", "UserId", "INT");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("Expenses", "UserId", "INTEGER");
            }
        }

        /// <summary>
        /// A separate step from MigrateCustomerTransactionsTableAsync but the same pattern: a
        /// nullable UserId on CustomerTransactions.
        /// </summary>
        private async Task MigrateCustomerTransactionsUserIdAsync(bool isSqlServer)
        {
            if (isSqlServer)
            {
                await ExecuteSqlServerMigrationAsync("CustomerTransactions", "UserId", "INT");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("CustomerTransactions", "UserId", "INTEGER");
            }
        }

        /// <summary>
        /// Adds the treasury permission with a default of 0 and sets any NULLs to 0, so every
        /// existing permissions row starts without treasury access.
        /// </summary>
        private async Task MigrateUserPermissionsTableAsync(bool isSqlServer)
        {
            if (isSqlServer)
            {
                // The column is added as a nullable BIT with a default;
                // MigrateUserPermissionsCustomerAsync later alters it to NOT NULL once no NULLs
                // remain.
                await ExecuteSqlServerMigrationAsync("UserPermissions", "CanAccessTreasury", "BIT", "0");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("UserPermissions", "CanAccessTreasury", "INTEGER DEFAULT 0");
            }
            // تعبئة الصلاحيات القديمة لتطابق الافتراضي الجديد
            await SafeExecuteAsync("UPDATE UserPermissions SET CanAccessTreasury = 0 WHERE CanAccessTreasury IS NULL");
        }

        /// <summary>
        /// BIGINT on SQL Server; on SQLite INTEGER already stores 64-bit values, so both engines
        /// hold the same range.
        /// </summary>
        private async Task MigrateSaleItemsCardIdAsync(bool isSqlServer)
        {
            if (isSqlServer)
            {
                await ExecuteSqlServerMigrationAsync("SaleItems", "CardId", "BIGINT");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("SaleItems", "CardId", "INTEGER");
            }
        }

        /// <summary>
        /// الباركودات الإضافية لكل منتج.
        /// </summary>
        private async Task CreateProductBarcodesTableAsync(bool isSqlServer)
        {
            // One try covers the whole step, so if the table create fails the index statements
            // after it are skipped and a single error is recorded.
            try
            {
                if (isSqlServer)
                {
                    // On SQL Server the table is looked up in sysobjects with xtype 'U' (user
                    // table), and each index is created only when no index of that name exists;
                    // both indexes are non-unique, so the schema itself allows the same barcode on
                    // several rows.
                    var sql = @"
                        IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='ProductBarcodes' AND xtype='U')
                        CREATE TABLE ProductBarcodes (
                            Id INT IDENTITY(1,1) PRIMARY KEY,
                            ProductId INT NOT NULL,
                            Barcode NVARCHAR(100) NOT NULL,
                            Label NVARCHAR(100) NULL,
                            Source INT NOT NULL DEFAULT 1,
                            SortOrder INT NOT NULL DEFAULT 0,
                            IsActive BIT NOT NULL DEFAULT 1,
                            CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                            UpdatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                            CONSTRAINT FK_ProductBarcodes_Products FOREIGN KEY (ProductId) REFERENCES Products(Id)
                        );
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_ProductBarcodes_Barcode')
                            CREATE INDEX IX_ProductBarcodes_Barcode ON ProductBarcodes(Barcode);
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_ProductBarcodes_ProductId')
                            CREATE INDEX IX_ProductBarcodes_ProductId ON ProductBarcodes(ProductId);";
                    await _context.Database.ExecuteSqlRawAsync(sql);
                }
                else
                {
                    // SQLite's IF NOT EXISTS makes the create a no-op on later runs;
                    // datetime('now','localtime') stores the local time as text.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS ProductBarcodes (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            ProductId INTEGER NOT NULL,
                            Barcode TEXT NOT NULL,
                            Label TEXT NULL,
                            Source INTEGER NOT NULL DEFAULT 1,
                            SortOrder INTEGER NOT NULL DEFAULT 0,
                            IsActive INTEGER NOT NULL DEFAULT 1,
                            CreatedAt TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                            UpdatedAt TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                            FOREIGN KEY (ProductId) REFERENCES Products(Id)
                        )");
                    // Indexes are separate statements on SQLite because its CREATE TABLE cannot
                    // declare plain indexes inline.
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_ProductBarcodes_Barcode ON ProductBarcodes(Barcode)");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_ProductBarcodes_ProductId ON ProductBarcodes(ProductId)");
                }
            }
            catch (Exception ex) { RecordError("جدول ProductBarcodes", ex); }
        }

        // جدول لقطة ترتيب المنتجات المحسوب بالخلفية، مفتاحه ProductId
        // وقيمه بدقة ٣ منازل (نصوص في SQLite) بدل إعادة الحساب لكل فتح نافذة.
        private async Task CreateProductPulsesTableAsync(bool isSqlServer)
        {
            // Creates the per-product ranking snapshot, one row per ProductId since ProductId is
            // the primary key, so a writer replaces a product's row and does not append to it.
            try
            {
                if (isSqlServer)
                {
                    // Measures use DECIMAL(18,3), three decimal places; CoverDays, LastSale and
                    // LastPurchase are the only nullable values, and every other column has a
                    // default so a bare insert of ProductId succeeds.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='ProductPulses' AND xtype='U')
                        CREATE TABLE ProductPulses (
                            ProductId INT NOT NULL PRIMARY KEY,
                            Status NVARCHAR(20) NOT NULL DEFAULT N'',
                            ProfitRank INT NOT NULL DEFAULT 0,
                            RankScore DECIMAL(18,3) NOT NULL DEFAULT 0,
                            PurchasePriority DECIMAL(18,3) NOT NULL DEFAULT 0,
                            DailyProfit DECIMAL(18,3) NOT NULL DEFAULT 0,
                            DailyUnits DECIMAL(18,3) NOT NULL DEFAULT 0,
                            CoverDays DECIMAL(18,3) NULL,
                            AvailableDays DECIMAL(18,3) NOT NULL DEFAULT 0,
                            ForgottenRate DECIMAL(18,3) NOT NULL DEFAULT 0,
                            IsPromising BIT NOT NULL DEFAULT 0,
                            SaleDaysRecent INT NOT NULL DEFAULT 0,
                            ProfitRecent DECIMAL(18,3) NOT NULL DEFAULT 0,
                            OverallOrder INT NOT NULL DEFAULT 0,
                            LensOrder INT NOT NULL DEFAULT 0,
                            LastSale DATETIME2 NULL,
                            LastPurchase DATETIME2 NULL,
                            ComputedAt DATETIME2 NOT NULL DEFAULT GETDATE()
                        )");
                }
                else
                {
                    // On SQLite the decimal measures are TEXT with '0' defaults, matching the
                    // DECIMAL(18,3) columns on SQL Server.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS ProductPulses (
                            ProductId INTEGER NOT NULL PRIMARY KEY,
                            Status TEXT NOT NULL DEFAULT '',
                            ProfitRank INTEGER NOT NULL DEFAULT 0,
                            RankScore TEXT NOT NULL DEFAULT '0',
                            PurchasePriority TEXT NOT NULL DEFAULT '0',
                            DailyProfit TEXT NOT NULL DEFAULT '0',
                            DailyUnits TEXT NOT NULL DEFAULT '0',
                            CoverDays TEXT NULL,
                            AvailableDays TEXT NOT NULL DEFAULT '0',
                            ForgottenRate TEXT NOT NULL DEFAULT '0',
                            IsPromising INTEGER NOT NULL DEFAULT 0,
                            SaleDaysRecent INTEGER NOT NULL DEFAULT 0,
                            ProfitRecent TEXT NOT NULL DEFAULT '0',
                            OverallOrder INTEGER NOT NULL DEFAULT 0,
                            LensOrder INTEGER NOT NULL DEFAULT 0,
                            LastSale TEXT NULL,
                            LastPurchase TEXT NULL,
                            ComputedAt TEXT NOT NULL DEFAULT (datetime('now','localtime'))
                        )");
                }
            }
            catch (Exception ex) { RecordError("جدول ProductPulses", ex); }
        }

        // جدول توقعات البيع اليومية لكل منتج + مصادر الحساب. مفتاحه ProductId:
        // صف واحد لكل منتج.
        private async Task CreateProductExpectationsTableAsync(bool isSqlServer)
        {
            // One row per product keyed by ProductId, holding the expected daily sales figure with
            // four decimal places, an integer Sources value and the time it was computed.
            try
            {
                if (isSqlServer)
                {
                    // Created only when absent; there are no extra indexes because lookups by
                    // ProductId use the primary key.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='ProductExpectations' AND xtype='U')
                        CREATE TABLE ProductExpectations (
                            ProductId INT NOT NULL PRIMARY KEY,
                            ExpectedDailySales DECIMAL(18,4) NOT NULL DEFAULT 0,
                            Sources INT NOT NULL DEFAULT 0,
                            ComputedAt DATETIME2 NOT NULL DEFAULT GETDATE()
                        )");
                }
                else
                {
                    // Same shape on SQLite, with the decimal stored as TEXT defaulting to '0'.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS ProductExpectations (
                            ProductId INTEGER NOT NULL PRIMARY KEY,
                            ExpectedDailySales TEXT NOT NULL DEFAULT '0',
                            Sources INTEGER NOT NULL DEFAULT 0,
                            ComputedAt TEXT NOT NULL DEFAULT (datetime('now','localtime'))
                        )");
                }
            }
            catch (Exception ex) { RecordError("جدول ProductExpectations", ex); }
        }

        // أجهزة مسح مقترنة بجلسة جرد — كل جهاز يحمل رمز دخول، ويُخزَّن بصمته فقط (TokenHash)
        // بفهرس فريد. صف واحد = جهاز واحد في جلسة جرد واحدة.
        private async Task CreateStocktakeDevicesTableAsync(bool isSqlServer)
        {
            // Both the table and its two indexes sit in one try, so a failure in any statement
            // records one error for the whole step.
            try
            {
                if (isSqlServer)
                {
                    // PairedAt has no default, so an insert must supply it; the revoke, supervisor
                    // and counter columns default to 0.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='StocktakeDevices' AND xtype='U')
                        CREATE TABLE StocktakeDevices (
                            Id INT IDENTITY(1,1) PRIMARY KEY,
                            InventoryAuditId INT NOT NULL,
                            Name NVARCHAR(100) NOT NULL,
                            TokenHash NVARCHAR(64) NOT NULL,
                            DeviceLabel NVARCHAR(200) NULL,
                            UserAgent NVARCHAR(500) NULL,
                            IpAddress NVARCHAR(45) NULL,
                            PairedAt DATETIME2 NOT NULL,
                            LastSeenAt DATETIME2 NULL,
                            CountsSaved INT NOT NULL DEFAULT 0,
                            IsRevoked BIT NOT NULL DEFAULT 0,
                            RevokedAt DATETIME2 NULL,
                            IsSupervisor BIT NOT NULL DEFAULT 0
                        )");
                    // The unique index on TokenHash rejects a second device row with the same
                    // hash, while the InventoryAuditId index serves listing a session's devices.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='UX_StocktakeDevices_TokenHash')
                            CREATE UNIQUE INDEX UX_StocktakeDevices_TokenHash ON StocktakeDevices(TokenHash);
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_StocktakeDevices_InventoryAuditId')
                            CREATE INDEX IX_StocktakeDevices_InventoryAuditId ON StocktakeDevices(InventoryAuditId);");
                }
                else
                {
                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS StocktakeDevices (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            InventoryAuditId INTEGER NOT NULL,
                            Name TEXT NOT NULL,
                            TokenHash TEXT NOT NULL,
                            DeviceLabel TEXT NULL,
                            UserAgent TEXT NULL,
                            IpAddress TEXT NULL,
                            PairedAt TEXT NOT NULL,
                            LastSeenAt TEXT NULL,
                            CountsSaved INTEGER NOT NULL DEFAULT 0,
                            IsRevoked INTEGER NOT NULL DEFAULT 0,
                            RevokedAt TEXT NULL,
                            IsSupervisor INTEGER NOT NULL DEFAULT 0
                        )");
                    // Same unique and plain indexes on SQLite, created after the table so the
                    // target exists.
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE UNIQUE INDEX IF NOT EXISTS UX_StocktakeDevices_TokenHash ON StocktakeDevices(TokenHash)");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_StocktakeDevices_InventoryAuditId ON StocktakeDevices(InventoryAuditId)");
                }
            }
            catch (Exception ex) { RecordError("جدول StocktakeDevices", ex); }
        }

        // دور «مُشاهِد مراقب» للأجهزة. هذه الترقية تضيف العمود على قواعد أُنشئت قبل التغيير.
        private async Task MigrateStocktakeSupervisorAsync(bool isSqlServer)
        {
            // Tables created by CreateStocktakeDevicesTableAsync already have this column; on SQL
            // Server the existence check skips the add, and on SQLite the duplicate-column error
            // is filtered out by the helper.
            if (isSqlServer)
                await ExecuteSqlServerMigrationAsync("StocktakeDevices", "IsSupervisor", "BIT NOT NULL", "0");
            else
                await ExecuteSqliteMigrationAsync("StocktakeDevices", "IsSupervisor", "INTEGER NOT NULL DEFAULT 0");
        }

        /// <summary>
        /// A keyed table with no identity column: DeviceKey is the primary key, so each key has at
        /// most one row.
        /// </summary>
        private async Task CreateDeviceAnchorsTableAsync(bool isSqlServer)
        {
            try
            {
                if (isSqlServer)
                {
                    // FirstRunUtc and MaxSeenUtc are required; the Trial columns are nullable.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='DeviceAnchors' AND xtype='U')
                        CREATE TABLE DeviceAnchors (
                            DeviceKey NVARCHAR(64) NOT NULL PRIMARY KEY,
                            FirstRunUtc DATETIME2 NOT NULL,
                            MaxSeenUtc DATETIME2 NOT NULL,
                            TrialId NVARCHAR(64) NULL,
                            TrialExpiresUtc DATETIME2 NULL
                        );");
                }
                else
                {
                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS DeviceAnchors (
                            DeviceKey TEXT NOT NULL PRIMARY KEY,
                            FirstRunUtc TEXT NOT NULL,
                            MaxSeenUtc TEXT NOT NULL,
                            TrialId TEXT NULL,
                            TrialExpiresUtc TEXT NULL
                        );");
                }
            }
            catch (Exception ex) { RecordError("جدول DeviceAnchors", ex); }
        }

        /// <summary>
        /// إضافة عمودي OverallOrder و LensOrder إلى جدول ProductPulses على قواعد بيانات
        /// أُنشئ فيها الجدول قبل إضافتهما.
        /// </summary>
        private async Task MigrateProductPulseOrdersAsync(bool isSqlServer)
        {
            // Loops over both column names so each gets the same NOT NULL default 0 treatment on
            // either engine; on a freshly created ProductPulses table both adds are no-ops.
            foreach (var col in new[] { "OverallOrder", "LensOrder" })
            {
                if (isSqlServer)
                    await ExecuteSqlServerMigrationAsync("ProductPulses", col, "INT NOT NULL", "0");
                else
                    await ExecuteSqliteMigrationAsync("ProductPulses", col, "INTEGER NOT NULL DEFAULT 0");
            }
        }

        /// <summary>
        /// سجل الفواتير المحذوفة — شبكة أمان وتدقيق.
        /// صف لكل حذف ناجح مع لقطة JSON لإعادة بناء الفاتورة، وDeletionKey فريد لأن
        /// DocumentId قد يتكرر عبر أنواع المستندات.
        /// </summary>
        private async Task CreateDeletedDocumentsTableAsync(bool isSqlServer)
        {
            // Creates the deleted-documents table with its three indexes, the table and indexes
            // guarded one by one so a rerun creates nothing new.
            try
            {
                if (isSqlServer)
                {
                    // TotalAmount and BalanceDelta default to 0, while SnapshotJson, DeletionKey,
                    // DocumentNumber and DocumentDate must be supplied on insert. The Party index
                    // covers (PartyType, PartyId) and TypeNumber covers (DocumentType,
                    // DocumentNumber).
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='DeletedDocuments' AND xtype='U')
                        CREATE TABLE DeletedDocuments (
                            Id INT IDENTITY(1,1) PRIMARY KEY,
                            DocumentType NVARCHAR(30) NOT NULL,
                            DocumentId INT NOT NULL,
                            DocumentNumber NVARCHAR(50) NOT NULL,
                            PartyType NVARCHAR(10) NULL,
                            PartyId INT NULL,
                            PartyName NVARCHAR(200) NULL,
                            DocumentDate DATETIME2 NOT NULL,
                            TotalAmount DECIMAL(18,3) NOT NULL DEFAULT 0,
                            PaymentMethod NVARCHAR(20) NULL,
                            BalanceDelta DECIMAL(18,3) NOT NULL DEFAULT 0,
                            SnapshotJson NVARCHAR(MAX) NOT NULL,
                            PaymentReference NVARCHAR(100) NULL,
                            DeletionKey NVARCHAR(36) NOT NULL,
                            DeletedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                            DeletedByUserId INT NULL,
                            DeletedByName NVARCHAR(100) NULL
                        );
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='UX_DeletedDocuments_DeletionKey')
                            CREATE UNIQUE INDEX UX_DeletedDocuments_DeletionKey ON DeletedDocuments(DeletionKey);
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_DeletedDocuments_Party')
                            CREATE INDEX IX_DeletedDocuments_Party ON DeletedDocuments(PartyType, PartyId);
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_DeletedDocuments_TypeNumber')
                            CREATE INDEX IX_DeletedDocuments_TypeNumber ON DeletedDocuments(DocumentType, DocumentNumber);");
                }
                else
                {
                    // The SQLite twin stores decimals and dates as TEXT, with DeletedAt defaulting
                    // to local time.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS DeletedDocuments (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            DocumentType TEXT NOT NULL,
                            DocumentId INTEGER NOT NULL,
                            DocumentNumber TEXT NOT NULL,
                            PartyType TEXT NULL,
                            PartyId INTEGER NULL,
                            PartyName TEXT NULL,
                            DocumentDate TEXT NOT NULL,
                            TotalAmount TEXT NOT NULL DEFAULT '0',
                            PaymentMethod TEXT NULL,
                            BalanceDelta TEXT NOT NULL DEFAULT '0',
                            SnapshotJson TEXT NOT NULL,
                            PaymentReference TEXT NULL,
                            DeletionKey TEXT NOT NULL,
                            DeletedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                            DeletedByUserId INTEGER NULL,
                            DeletedByName TEXT NULL
                        );");
                    // The unique index on DeletionKey makes a second insert with the same key fail
                    // on SQLite as on SQL Server.
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE UNIQUE INDEX IF NOT EXISTS UX_DeletedDocuments_DeletionKey ON DeletedDocuments(DeletionKey)");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_DeletedDocuments_Party ON DeletedDocuments(PartyType, PartyId)");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_DeletedDocuments_TypeNumber ON DeletedDocuments(DocumentType, DocumentNumber)");
                }
            }
            catch (Exception ex) { RecordError("جدول DeletedDocuments", ex); }
        }

        /// <summary>
        /// سجل تسويات الدرج الناتجة عن تعديل المستندات.
        /// كل صف = تسوية واحدة مرتبطة بالمستخدم والجلسة والمستند.
        /// </summary>
        private async Task CreateDrawerAdjustmentsTableAsync(bool isSqlServer)
        {
            // Each row records one drawer adjustment; indexes on (UserId, CreatedAt) and on
            // SessionId support reading a user's adjustments in time order or a session's
            // adjustments.
            try
            {
                if (isSqlServer)
                {
                    // Apart from Id and CreatedAt, only DocumentDate lacks a default, so an insert
                    // must supply it; the text columns default to an empty string and Amount to 0.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='DrawerAdjustments' AND xtype='U')
                        CREATE TABLE DrawerAdjustments (
                            Id INT IDENTITY(1,1) PRIMARY KEY,
                            CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                            UserId INT NULL,
                            Landing INT NOT NULL DEFAULT 0,
                            Amount DECIMAL(18,3) NOT NULL DEFAULT 0,
                            ChangeKind NVARCHAR(20) NOT NULL DEFAULT '',
                            DocumentType NVARCHAR(30) NOT NULL DEFAULT '',
                            DocumentId INT NOT NULL DEFAULT 0,
                            DocumentNumber NVARCHAR(50) NOT NULL DEFAULT '',
                            DocumentDate DATETIME2 NOT NULL,
                            DocumentUserId INT NULL,
                            SessionId INT NULL,
                            PartyName NVARCHAR(200) NULL,
                            Summary NVARCHAR(400) NULL,
                            PerformedByUserId INT NULL,
                            PerformedByName NVARCHAR(100) NULL
                        );
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_DrawerAdjustments_User_Created')
                            CREATE INDEX IX_DrawerAdjustments_User_Created ON DrawerAdjustments(UserId, CreatedAt);
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_DrawerAdjustments_Session')
                            CREATE INDEX IX_DrawerAdjustments_Session ON DrawerAdjustments(SessionId);");
                }
                else
                {
                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS DrawerAdjustments (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                            UserId INTEGER NULL,
                            Landing INTEGER NOT NULL DEFAULT 0,
                            Amount TEXT NOT NULL DEFAULT '0',
                            ChangeKind TEXT NOT NULL DEFAULT '',
                            DocumentType TEXT NOT NULL DEFAULT '',
                            DocumentId INTEGER NOT NULL DEFAULT 0,
                            DocumentNumber TEXT NOT NULL DEFAULT '',
                            DocumentDate TEXT NOT NULL,
                            DocumentUserId INTEGER NULL,
                            SessionId INTEGER NULL,
                            PartyName TEXT NULL,
                            Summary TEXT NULL,
                            PerformedByUserId INTEGER NULL,
                            PerformedByName TEXT NULL
                        );");
                    // Indexes follow the table create so they can target it; both carry IF NOT
                    // EXISTS for reruns.
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_DrawerAdjustments_User_Created ON DrawerAdjustments(UserId, CreatedAt)");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_DrawerAdjustments_Session ON DrawerAdjustments(SessionId)");
                }
            }
            catch (Exception ex) { RecordError("جدول DrawerAdjustments", ex); }
        }

        /// <summary>
        /// Keeps replaced counts with the original counter details and the time and name of the
        /// replacement, indexed by InventoryAuditId for per-audit lookups.
        /// </summary>
        private async Task CreateStocktakeReplacedCountsTableAsync(bool isSqlServer)
        {
            try
            {
                if (isSqlServer)
                {
                    // ReplacedAt is required, while the counter's name, id, source and time are
                    // all nullable.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='StocktakeReplacedCounts' AND xtype='U')
                        CREATE TABLE StocktakeReplacedCounts (
                            Id INT IDENTITY(1,1) PRIMARY KEY,
                            InventoryAuditId INT NOT NULL,
                            InventoryAuditItemId INT NOT NULL,
                            ProductId INT NOT NULL,
                            ActualQuantity FLOAT NOT NULL DEFAULT 0,
                            CountedByName NVARCHAR(100) NULL,
                            CountedById INT NULL,
                            CountedBySource NVARCHAR(20) NULL,
                            CountedAt DATETIME2 NULL,
                            ReplacedAt DATETIME2 NOT NULL,
                            ReplacedByName NVARCHAR(100) NULL
                        )");
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_StocktakeReplacedCounts_InventoryAuditId')
                            CREATE INDEX IX_StocktakeReplacedCounts_InventoryAuditId ON StocktakeReplacedCounts(InventoryAuditId);");
                }
                else
                {
                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS StocktakeReplacedCounts (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            InventoryAuditId INTEGER NOT NULL,
                            InventoryAuditItemId INTEGER NOT NULL,
                            ProductId INTEGER NOT NULL,
                            ActualQuantity REAL NOT NULL DEFAULT 0,
                            CountedByName TEXT NULL,
                            CountedById INTEGER NULL,
                            CountedBySource TEXT NULL,
                            CountedAt TEXT NULL,
                            ReplacedAt TEXT NOT NULL,
                            ReplacedByName TEXT NULL
                        )");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_StocktakeReplacedCounts_InventoryAuditId ON StocktakeReplacedCounts(InventoryAuditId)");
                }
            }
            catch (Exception ex) { RecordError("جدول StocktakeReplacedCounts", ex); }
        }

        /// <summary>
        /// Creates four related tables in dependency order: SupplierProductCodes, AiPurchaseDrafts,
        /// AiPurchaseDraftLines that reference the drafts, and AiScanCaptures. All sit in one try,
        /// so an early failure skips every later table.
        /// </summary>
        private async Task CreateAiPurchaseEntryTablesAsync(bool isSqlServer)
        {
            try
            {
                if (isSqlServer)
                {
                    // SupplierProductCodes references both Suppliers and Products, so both tables
                    // must already exist for this create to succeed.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='SupplierProductCodes' AND xtype='U')
                        CREATE TABLE SupplierProductCodes (
                            Id INT IDENTITY(1,1) PRIMARY KEY,
                            SupplierId INT NOT NULL,
                            SupplierCode NVARCHAR(50) NOT NULL,
                            ProductId INT NOT NULL,
                            SupplierItemName NVARCHAR(250) NULL,
                            PackagingUnits INT NOT NULL DEFAULT 1,
                            LastPackPrice DECIMAL(18,3) NOT NULL DEFAULT 0,
                            TimesConfirmed INT NOT NULL DEFAULT 0,
                            IsActive BIT NOT NULL DEFAULT 1,
                            CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                            UpdatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                            CONSTRAINT FK_SupplierProductCodes_Suppliers FOREIGN KEY (SupplierId) REFERENCES Suppliers(Id),
                            CONSTRAINT FK_SupplierProductCodes_Products FOREIGN KEY (ProductId) REFERENCES Products(Id)
                        );");
                    // On SQL Server the uniqueness of (SupplierId, SupplierCode) comes from this
                    // named unique index, so one supplier cannot map the same code to two rows.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_SupplierProductCodes_Supplier_Code')
                            CREATE UNIQUE INDEX IX_SupplierProductCodes_Supplier_Code ON SupplierProductCodes(SupplierId, SupplierCode);
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_SupplierProductCodes_ProductId')
                            CREATE INDEX IX_SupplierProductCodes_ProductId ON SupplierProductCodes(ProductId);");

                    // Drafts must exist before AiPurchaseDraftLines, whose foreign key points at
                    // AiPurchaseDrafts(Id).
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='AiPurchaseDrafts' AND xtype='U')
                        CREATE TABLE AiPurchaseDrafts (
                            Id INT IDENTITY(1,1) PRIMARY KEY,
                            SupplierId INT NOT NULL,
                            SupplierInvoiceNumber NVARCHAR(50) NULL,
                            InvoiceDate DATETIME2 NOT NULL DEFAULT GETDATE(),
                            PaperTotal DECIMAL(18,3) NOT NULL DEFAULT 0,
                            PaperUnits INT NOT NULL DEFAULT 0,
                            LinesCount INT NOT NULL DEFAULT 0,
                            Status INT NOT NULL DEFAULT 0,
                            PurchaseId INT NULL,
                            Notes NVARCHAR(500) NULL,
                            CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                            UpdatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                            CONSTRAINT FK_AiPurchaseDrafts_Suppliers FOREIGN KEY (SupplierId) REFERENCES Suppliers(Id)
                        );");
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_AiPurchaseDrafts_Supplier_Status')
                            CREATE INDEX IX_AiPurchaseDrafts_Supplier_Status ON AiPurchaseDrafts(SupplierId, Status);");

                    // Lines reference their draft through DraftId, with LineIndex giving the
                    // position within it; the match and confirmation columns start empty or at 0.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='AiPurchaseDraftLines' AND xtype='U')
                        CREATE TABLE AiPurchaseDraftLines (
                            Id INT IDENTITY(1,1) PRIMARY KEY,
                            DraftId INT NOT NULL,
                            LineIndex INT NOT NULL,
                            SupplierCode NVARCHAR(50) NULL,
                            SupplierItemName NVARCHAR(250) NULL,
                            PackagingUnits INT NOT NULL DEFAULT 1,
                            PiecePrice DECIMAL(18,3) NOT NULL DEFAULT 0,
                            Quantity DECIMAL(18,3) NOT NULL DEFAULT 0,
                            PackPrice DECIMAL(18,3) NOT NULL DEFAULT 0,
                            LineTotal DECIMAL(18,3) NOT NULL DEFAULT 0,
                            SuggestedProductId INT NULL,
                            SuggestedBarcode NVARCHAR(100) NULL,
                            AltProductIds NVARCHAR(200) NULL,
                            MatchScore DECIMAL(18,3) NOT NULL DEFAULT 0,
                            MatchVerdict NVARCHAR(20) NULL,
                            MatchReason NVARCHAR(300) NULL,
                            IsConfirmed BIT NOT NULL DEFAULT 0,
                            ConfirmedProductId INT NULL,
                            CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                            UpdatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                            CONSTRAINT FK_AiPurchaseDraftLines_Drafts FOREIGN KEY (DraftId) REFERENCES AiPurchaseDrafts(Id)
                        );");
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_AiPurchaseDraftLines_DraftId')
                            CREATE INDEX IX_AiPurchaseDraftLines_DraftId ON AiPurchaseDraftLines(DraftId);");

                    // Scan captures reference Suppliers, and the (SupplierId, BatchNo) index
                    // created next groups them by batch.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='AiScanCaptures' AND xtype='U')
                        CREATE TABLE AiScanCaptures (
                            Id INT IDENTITY(1,1) PRIMARY KEY,
                            SupplierId INT NOT NULL,
                            BatchNo INT NOT NULL,
                            ScanOrder INT NOT NULL,
                            Barcode NVARCHAR(100) NOT NULL,
                            ProductId INT NULL,
                            ProductName NVARCHAR(250) NULL,
                            ScanCount INT NOT NULL DEFAULT 1,
                            IsProcessed BIT NOT NULL DEFAULT 0,
                            CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                            CONSTRAINT FK_AiScanCaptures_Suppliers FOREIGN KEY (SupplierId) REFERENCES Suppliers(Id)
                        );");
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_AiScanCaptures_Supplier_Batch')
                            CREATE INDEX IX_AiScanCaptures_Supplier_Batch ON AiScanCaptures(SupplierId, BatchNo);");
                }
                else
                {
                    // On SQLite the (SupplierId, SupplierCode) uniqueness is an inline UNIQUE
                    // table constraint, so no index named IX_SupplierProductCodes_Supplier_Code
                    // exists there.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS SupplierProductCodes (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            SupplierId INTEGER NOT NULL,
                            SupplierCode TEXT NOT NULL,
                            ProductId INTEGER NOT NULL,
                            SupplierItemName TEXT NULL,
                            PackagingUnits INTEGER NOT NULL DEFAULT 1,
                            LastPackPrice TEXT NOT NULL DEFAULT '0',
                            TimesConfirmed INTEGER NOT NULL DEFAULT 0,
                            IsActive INTEGER NOT NULL DEFAULT 1,
                            CreatedAt TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                            UpdatedAt TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                            UNIQUE (SupplierId, SupplierCode),
                            FOREIGN KEY (SupplierId) REFERENCES Suppliers(Id),
                            FOREIGN KEY (ProductId) REFERENCES Products(Id)
                        )");
                    // Only the ProductId index needs a separate statement, because the unique pair
                    // is already covered by the table constraint.
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_SupplierProductCodes_ProductId ON SupplierProductCodes(ProductId)");

                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS AiPurchaseDrafts (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            SupplierId INTEGER NOT NULL,
                            SupplierInvoiceNumber TEXT NULL,
                            InvoiceDate TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                            PaperTotal TEXT NOT NULL DEFAULT '0',
                            PaperUnits INTEGER NOT NULL DEFAULT 0,
                            LinesCount INTEGER NOT NULL DEFAULT 0,
                            Status INTEGER NOT NULL DEFAULT 0,
                            PurchaseId INTEGER NULL,
                            Notes TEXT NULL,
                            CreatedAt TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                            UpdatedAt TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                            FOREIGN KEY (SupplierId) REFERENCES Suppliers(Id)
                        )");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_AiPurchaseDrafts_Supplier_Status ON AiPurchaseDrafts(SupplierId, Status)");

                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS AiPurchaseDraftLines (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            DraftId INTEGER NOT NULL,
                            LineIndex INTEGER NOT NULL,
                            SupplierCode TEXT NULL,
                            SupplierItemName TEXT NULL,
                            PackagingUnits INTEGER NOT NULL DEFAULT 1,
                            PiecePrice TEXT NOT NULL DEFAULT '0',
                            Quantity TEXT NOT NULL DEFAULT '0',
                            PackPrice TEXT NOT NULL DEFAULT '0',
                            LineTotal TEXT NOT NULL DEFAULT '0',
                            SuggestedProductId INTEGER NULL,
                            SuggestedBarcode TEXT NULL,
                            AltProductIds TEXT NULL,
                            MatchScore TEXT NOT NULL DEFAULT '0',
                            MatchVerdict TEXT NULL,
                            MatchReason TEXT NULL,
                            IsConfirmed INTEGER NOT NULL DEFAULT 0,
                            ConfirmedProductId INTEGER NULL,
                            CreatedAt TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                            UpdatedAt TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                            FOREIGN KEY (DraftId) REFERENCES AiPurchaseDrafts(Id)
                        )");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_AiPurchaseDraftLines_DraftId ON AiPurchaseDraftLines(DraftId)");

                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS AiScanCaptures (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            SupplierId INTEGER NOT NULL,
                            BatchNo INTEGER NOT NULL,
                            ScanOrder INTEGER NOT NULL,
                            Barcode TEXT NOT NULL,
                            ProductId INTEGER NULL,
                            ProductName TEXT NULL,
                            ScanCount INTEGER NOT NULL DEFAULT 1,
                            IsProcessed INTEGER NOT NULL DEFAULT 0,
                            CreatedAt TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                            FOREIGN KEY (SupplierId) REFERENCES Suppliers(Id)
                        )");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_AiScanCaptures_Supplier_Batch ON AiScanCaptures(SupplierId, BatchNo)");
                }
            }
            catch (Exception ex) { RecordError("جداول إدخال المشتريات بالذكاء", ex); }
        }

        /// <summary>
        /// Creates the packaging table and its three indexes; deleting a product cascades to its
        /// packaging rows on both engines.
        /// </summary>
        private async Task CreateProductPackagingsTableAsync(bool isSqlServer)
        {
            try
            {
                if (isSqlServer)
                {
                    // Indexes cover lookup by product, by barcode and by product with the
                    // IsDefault flag; each is created only when its name is absent.
                    var sql = @"
                        IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='ProductPackagings' AND xtype='U')
                        CREATE TABLE ProductPackagings (
                            Id INT IDENTITY(1,1) PRIMARY KEY,
                            ProductId INT NOT NULL,
                            Name NVARCHAR(50) NOT NULL,
                            UnitsCount INT NOT NULL DEFAULT 1,
                            SalePrice DECIMAL(18,2) NOT NULL DEFAULT 0,
                            Barcode NVARCHAR(50) NULL,
                            IsDefault BIT NOT NULL DEFAULT 0,
                            SortOrder INT NOT NULL DEFAULT 0,
                            FOREIGN KEY (ProductId) REFERENCES Products(Id) ON DELETE CASCADE
                        );
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_ProductPackagings_ProductId')
                            CREATE INDEX IX_ProductPackagings_ProductId ON ProductPackagings(ProductId);
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_ProductPackagings_Barcode')
                            CREATE INDEX IX_ProductPackagings_Barcode ON ProductPackagings(Barcode);
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_ProductPackagings_ProductId_IsDefault')
                            CREATE INDEX IX_ProductPackagings_ProductId_IsDefault ON ProductPackagings(ProductId, IsDefault);";
                    await _context.Database.ExecuteSqlRawAsync(sql);
                }
                else
                {
                    // SalePrice is DECIMAL(18,2) on SQL Server but TEXT defaulting to '0' here,
                    // following the SQLite text convention used for decimals throughout this
                    // class.
                    var sql = @"
                        CREATE TABLE IF NOT EXISTS ProductPackagings (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            ProductId INTEGER NOT NULL,
                            Name TEXT NOT NULL,
                            UnitsCount INTEGER NOT NULL DEFAULT 1,
                            SalePrice TEXT NOT NULL DEFAULT '0',
                            Barcode TEXT NULL,
                            IsDefault INTEGER NOT NULL DEFAULT 0,
                            SortOrder INTEGER NOT NULL DEFAULT 0,
                            FOREIGN KEY (ProductId) REFERENCES Products(Id) ON DELETE CASCADE
                        )";
                    await _context.Database.ExecuteSqlRawAsync(sql);
                    // Created after the table; IF NOT EXISTS keeps reruns from failing.
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_ProductPackagings_ProductId ON ProductPackagings(ProductId)");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_ProductPackagings_Barcode ON ProductPackagings(Barcode)");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_ProductPackagings_ProductId_IsDefault ON ProductPackagings(ProductId, IsDefault)");
                }
            }
            catch (Exception ex) { RecordError("جدول ProductPackagings", ex); }
        }

        /// <summary>
        /// Creates the cash-register session table; deleting a user sets UserId to NULL on their
        /// sessions, which is why UserId is nullable.
        /// </summary>
        private async Task CreateCashRegisterSessionsTableAsync(bool isSqlServer)
        {
            try
            {
                if (isSqlServer)
                {
                    // All totals default to 0, while PeriodStart and PeriodEnd are required;
                    // DrawerFloat is not part of the create and is added by
                    // MigrateDrawerFloatAsync.
                    var sql = @"
                        IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CashRegisterSessions' AND xtype='U')
                        CREATE TABLE CashRegisterSessions (
                            Id INT IDENTITY(1,1) PRIMARY KEY,
                            UserId INT NULL,
                            PeriodStart DATETIME2 NOT NULL,
                            PeriodEnd DATETIME2 NOT NULL,
                            TotalCashSales DECIMAL(18,3) NOT NULL DEFAULT 0,
                            TotalCashReturns DECIMAL(18,3) NOT NULL DEFAULT 0,
                            TotalCustomerPayments DECIMAL(18,3) NOT NULL DEFAULT 0,
                            TotalExpenses DECIMAL(18,3) NOT NULL DEFAULT 0,
                            ExpectedAmount DECIMAL(18,3) NOT NULL DEFAULT 0,
                            ActualAmount DECIMAL(18,3) NOT NULL DEFAULT 0,
                            Difference DECIMAL(18,3) NOT NULL DEFAULT 0,
                            Notes NVARCHAR(500) NULL,
                            CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                            FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE SET NULL
                        )";
                    await _context.Database.ExecuteSqlRawAsync(sql);
                }
                else
                {
                    // Unlike SQL Server, CreatedAt has no default on SQLite, so an insert must
                    // supply it.
                    var sql = @"
                        CREATE TABLE IF NOT EXISTS CashRegisterSessions (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            UserId INTEGER NULL,
                            PeriodStart TEXT NOT NULL,
                            PeriodEnd TEXT NOT NULL,
                            TotalCashSales TEXT NOT NULL DEFAULT '0',
                            TotalCashReturns TEXT NOT NULL DEFAULT '0',
                            TotalCustomerPayments TEXT NOT NULL DEFAULT '0',
                            TotalExpenses TEXT NOT NULL DEFAULT '0',
                            ExpectedAmount TEXT NOT NULL DEFAULT '0',
                            ActualAmount TEXT NOT NULL DEFAULT '0',
                            Difference TEXT NOT NULL DEFAULT '0',
                            Notes TEXT NULL,
                            CreatedAt TEXT NOT NULL,
                            FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE SET NULL
                        )";
                    await _context.Database.ExecuteSqlRawAsync(sql);
                }
            }
            catch (Exception ex) { RecordError("جدول CashRegisterSessions", ex); }
        }

        /// <summary>
        /// Adds a nullable ServiceId to supplier transactions; existing rows keep NULL.
        /// </summary>
        private async Task MigrateSupplierTransactionsServiceIdAsync(bool isSqlServer)
        {
            if (isSqlServer)
            {
                await ExecuteSqlServerMigrationAsync("SupplierTransactions", "ServiceId", "INT");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("SupplierTransactions", "ServiceId", "INTEGER");
            }
        }

        /// <summary>
        /// Same nullable ServiceId on customer transactions.
        /// </summary>
        private async Task MigrateCustomerTransactionsServiceIdAsync(bool isSqlServer)
        {
            if (isSqlServer)
            {
                await ExecuteSqlServerMigrationAsync("CustomerTransactions", "ServiceId", "INT");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("CustomerTransactions", "ServiceId", "INTEGER");
            }
        }

        /// <summary>
        /// Adds two customer permissions defaulting to 1, fills any NULLs with 1, then on SQL
        /// Server tightens three permission columns to NOT NULL; the updates must precede the
        /// ALTERs because SQL Server rejects NOT NULL on a column still holding NULLs.
        /// </summary>
        private async Task MigrateUserPermissionsCustomerAsync(bool isSqlServer)
        {
            if (isSqlServer)
            {
                try
                {
                    // The column is NOT NULL with a named default constraint and WITH VALUES, so
                    // every existing permission row gets 1 and the constraint name is fixed
                    // instead of generated.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID(N'UserPermissions') AND name = 'CanAddCustomer')
                        BEGIN
                            ALTER TABLE UserPermissions ADD CanAddCustomer BIT NOT NULL CONSTRAINT DF_UP_CanAddCustomer DEFAULT 1 WITH VALUES;
                        END");
                }
                catch (Exception ex) { RecordError("عمود UserPermissions.CanAddCustomer", ex); }
                // Separate try per column, so failing to add CanAddCustomer does not stop
                // CanEditCustomer from being added.
                try
                {
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID(N'UserPermissions') AND name = 'CanEditCustomer')
                        BEGIN
                            ALTER TABLE UserPermissions ADD CanEditCustomer BIT NOT NULL CONSTRAINT DF_UP_CanEditCustomer DEFAULT 1 WITH VALUES;
                        END");
                }
                catch (Exception ex) { RecordError("عمود UserPermissions.CanEditCustomer", ex); }
            }
            else
            {
                // On SQLite the NOT NULL DEFAULT 1 gives existing rows 1 when the column is added.
                await ExecuteSqliteMigrationAsync("UserPermissions", "CanAddCustomer", "INTEGER NOT NULL DEFAULT 1");
                await ExecuteSqliteMigrationAsync("UserPermissions", "CanEditCustomer", "INTEGER NOT NULL DEFAULT 1");
            }
            // تعبئة القيم الفارغة ثم ALTER … NOT NULL للتأمين على قواعد أدخلت nulls بطريقة ما.
            // SafeExecuteAsync يسجّل أي خطأ دون إيقاف الترقية (آمن للتشغيل المتكرر).
            await SafeExecuteAsync("UPDATE UserPermissions SET CanAddCustomer = 1 WHERE CanAddCustomer IS NULL");
            await SafeExecuteAsync("UPDATE UserPermissions SET CanEditCustomer = 1 WHERE CanEditCustomer IS NULL");
            // SQLite cannot change a column's nullability with ALTER COLUMN, so the tightening
            // only runs on SQL Server.
            if (isSqlServer)
            {
                // Relies on MigrateUserPermissionsTableAsync having filled CanAccessTreasury NULLs
                // with 0 earlier in the sequence; if any NULL remains, SafeExecuteAsync records
                // the failure and the column stays nullable.
                await SafeExecuteAsync("ALTER TABLE UserPermissions ALTER COLUMN CanAccessTreasury BIT NOT NULL");
                await SafeExecuteAsync("ALTER TABLE UserPermissions ALTER COLUMN CanAddCustomer BIT NOT NULL");
                await SafeExecuteAsync("ALTER TABLE UserPermissions ALTER COLUMN CanEditCustomer BIT NOT NULL");
            }
        }

        /// <summary>
        /// Adds the invoice discount and each line's share of it, both defaulting to 0, then turns
        /// any NULLs into 0.
        /// </summary>
        private async Task MigrateSalesDiscountAsync(bool isSqlServer)
        {
            if (isSqlServer)
            {
                await ExecuteSqlServerMigrationAsync("Sales", "DiscountAmount", "DECIMAL(18,3)", "0");
                await ExecuteSqlServerMigrationAsync("SaleItems", "DiscountShare", "DECIMAL(18,3)", "0");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("Sales", "DiscountAmount", "REAL DEFAULT 0");
                await ExecuteSqliteMigrationAsync("SaleItems", "DiscountShare", "REAL DEFAULT 0");
            }
            // Catches rows that hold NULL despite the default; on a freshly added column the WITH
            // VALUES or SQLite default already left no NULLs, so these updates touch nothing.
            await SafeExecuteAsync("UPDATE Sales SET DiscountAmount = 0 WHERE DiscountAmount IS NULL");
            await SafeExecuteAsync("UPDATE SaleItems SET DiscountShare = 0 WHERE DiscountShare IS NULL");
        }

        /// <summary>
        /// Same discount columns and NULL backfill as sales, applied to returns and return lines.
        /// </summary>
        private async Task MigrateReturnsDiscountAsync(bool isSqlServer)
        {
            if (isSqlServer)
            {
                await ExecuteSqlServerMigrationAsync("Returns", "DiscountAmount", "DECIMAL(18,3)", "0");
                await ExecuteSqlServerMigrationAsync("ReturnItems", "DiscountShare", "DECIMAL(18,3)", "0");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("Returns", "DiscountAmount", "REAL DEFAULT 0");
                await ExecuteSqliteMigrationAsync("ReturnItems", "DiscountShare", "REAL DEFAULT 0");
            }
            await SafeExecuteAsync("UPDATE Returns SET DiscountAmount = 0 WHERE DiscountAmount IS NULL");
            await SafeExecuteAsync("UPDATE ReturnItems SET DiscountShare = 0 WHERE DiscountShare IS NULL");
        }

        /// <summary>
        /// Adds cash, credit and service amounts to Sales and Returns, then gives each older record
        /// a split that matches its single PaymentMethod.
        /// </summary>
        private async Task MigrateSplitPaymentAsync(bool isSqlServer)
        {
            if (isSqlServer)
            {
                // Each amount column is added with DEFAULT 0 WITH VALUES, so existing invoices
                // start at 0 for all three parts.
                await ExecuteSqlServerMigrationAsync("Sales", "CashAmount", "DECIMAL(18,3)", "0");
                await ExecuteSqlServerMigrationAsync("Sales", "CreditAmount", "DECIMAL(18,3)", "0");
                await ExecuteSqlServerMigrationAsync("Sales", "ServiceAmount", "DECIMAL(18,3)", "0");
                await ExecuteSqlServerMigrationAsync("Returns", "CashAmount", "DECIMAL(18,3)", "0");
                await ExecuteSqlServerMigrationAsync("Returns", "CreditAmount", "DECIMAL(18,3)", "0");
                await ExecuteSqlServerMigrationAsync("Returns", "ServiceAmount", "DECIMAL(18,3)", "0");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("Sales", "CashAmount", "REAL DEFAULT 0");
                await ExecuteSqliteMigrationAsync("Sales", "CreditAmount", "REAL DEFAULT 0");
                await ExecuteSqliteMigrationAsync("Sales", "ServiceAmount", "REAL DEFAULT 0");
                await ExecuteSqliteMigrationAsync("Returns", "CashAmount", "REAL DEFAULT 0");
                await ExecuteSqliteMigrationAsync("Returns", "CreditAmount", "REAL DEFAULT 0");
                await ExecuteSqliteMigrationAsync("Returns", "ServiceAmount", "REAL DEFAULT 0");
            }

            // تعبئة القيم الفارغة بـ 0 ثم توزيع قيم الفواتير القديمة حسب طريقة سدادها.
            // كل خطوة آمنة (تتخطاها على القواعد الحديثة: WHERE CashAmount IS NULL لا يجد صفوفاً).
            await SafeExecuteAsync("UPDATE Sales SET CashAmount = 0 WHERE CashAmount IS NULL");
            // The NULL-to-zero updates must run first: the split updates below test for three
            // zeros, and a row with NULL would fail those tests and never be split.
            await SafeExecuteAsync("UPDATE Sales SET CreditAmount = 0 WHERE CreditAmount IS NULL");
            await SafeExecuteAsync("UPDATE Sales SET ServiceAmount = 0 WHERE ServiceAmount IS NULL");
            await SafeExecuteAsync("UPDATE Returns SET CashAmount = 0 WHERE CashAmount IS NULL");
            await SafeExecuteAsync("UPDATE Returns SET CreditAmount = 0 WHERE CreditAmount IS NULL");
            await SafeExecuteAsync("UPDATE Returns SET ServiceAmount = 0 WHERE ServiceAmount IS NULL");

            // Only rows with all three parts at zero are touched, so invoices already split are
            // left alone and a second run changes nothing. Example: a sale with TotalAmount 150
            // and the cash PaymentMethod label gets CashAmount 150, while one with CashAmount 100
            // and CreditAmount 50 keeps its split.
            var N = isSqlServer ? "N" : "";
            await SafeExecuteAsync($@"UPDATE Sales SET CashAmount = TotalAmount
                WHERE PaymentMethod = {N}'نقدي' AND CashAmount = 0 AND CreditAmount = 0 AND ServiceAmount = 0");
            // The credit label moves the whole total into CreditAmount; a PaymentMethod matching
            // none of the three labels leaves all three parts at zero.
            await SafeExecuteAsync($@"UPDATE Sales SET CreditAmount = TotalAmount
                WHERE PaymentMethod = {N}'آجل' AND CashAmount = 0 AND CreditAmount = 0 AND ServiceAmount = 0");
            await SafeExecuteAsync($@"UPDATE Sales SET ServiceAmount = TotalAmount
                WHERE PaymentMethod = {N}'خدمات' AND CashAmount = 0 AND CreditAmount = 0 AND ServiceAmount = 0");

            // Returns get the same three-way split; a return with TotalAmount 0 stays all zeros
            // and is matched again on each run with no change.
            await SafeExecuteAsync($@"UPDATE Returns SET CashAmount = TotalAmount
                WHERE PaymentMethod = {N}'نقدي' AND CashAmount = 0 AND CreditAmount = 0 AND ServiceAmount = 0");
            await SafeExecuteAsync($@"UPDATE Returns SET CreditAmount = TotalAmount
                WHERE PaymentMethod = {N}'آجل' AND CashAmount = 0 AND CreditAmount = 0 AND ServiceAmount = 0");
            await SafeExecuteAsync($@"UPDATE Returns SET ServiceAmount = TotalAmount
                WHERE PaymentMethod = {N}'خدمات' AND CashAmount = 0 AND CreditAmount = 0 AND ServiceAmount = 0");
        }

        /// <summary>
        /// Adds payment method and split amounts to Expenses; the PaymentMethod default gives
        /// existing expenses the cash label.
        /// </summary>
        private async Task MigrateExpensePaymentAsync(bool isSqlServer)
        {
            if (isSqlServer)
            {
                // WITH VALUES applies the cash label to existing rows on SQL Server; on SQLite the
                // NOT NULL DEFAULT does the same.
                await ExecuteSqlServerMigrationAsync("Expenses", "PaymentMethod", "NVARCHAR(20)", "N'نقدي'");
                await ExecuteSqlServerMigrationAsync("Expenses", "CashAmount", "DECIMAL(18,3)", "0");
                await ExecuteSqlServerMigrationAsync("Expenses", "ServiceAmount", "DECIMAL(18,3)", "0");
                await ExecuteSqlServerMigrationAsync("Expenses", "ServiceId", "INT");
            }
            else
            {
                // SQLite needs the DEFAULT because the column is NOT NULL and the table may
                // already contain rows.
                await ExecuteSqliteMigrationAsync("Expenses", "PaymentMethod", "TEXT NOT NULL DEFAULT 'نقدي'");
                await ExecuteSqliteMigrationAsync("Expenses", "CashAmount", "REAL DEFAULT 0");
                await ExecuteSqliteMigrationAsync("Expenses", "ServiceAmount", "REAL DEFAULT 0");
                await ExecuteSqliteMigrationAsync("Expenses", "ServiceId", "INTEGER");
            }
            // Repairs NULLs left in any of the three columns, for example where the column already
            // existed without a default.
            await SafeExecuteAsync($"UPDATE Expenses SET PaymentMethod = {(isSqlServer ? "N" : "")}'نقدي' WHERE PaymentMethod IS NULL");
            await SafeExecuteAsync("UPDATE Expenses SET CashAmount = 0 WHERE CashAmount IS NULL");
            await SafeExecuteAsync("UPDATE Expenses SET ServiceAmount = 0 WHERE ServiceAmount IS NULL");
        }

        /// <summary>
        /// 2026-04-23: نفس نظام طريقة الدفع المُقسّم مُمدّد على كل وثائق السداد.
        /// PurchaseReturns هي الوثيقة الجديدة التي لم يكن لها CashAmount/ServiceAmount من قبل.
        /// Purchases و CustomerTransactions و SupplierTransactions: أعمدة كانت موجودة لكن بقيم
        /// NOT NULL غير مُؤمَّنة -> SafeExecuteAsync يُؤمَّن الصفوف القديمة ويمنع SqliteException.
        /// </summary>
        private async Task MigrateSplitPaymentEverywhereAsync(bool isSqlServer)
        {
            // Purchases and PurchaseReturns get all three amount parts; the NULL repairs after
            // each add make sure older rows read as zeros.
            var tables = new[] { "Purchases", "PurchaseReturns" };
            foreach (var table in tables)
            {
                if (isSqlServer)
                {
                    await ExecuteSqlServerMigrationAsync(table, "CashAmount", "DECIMAL(18,3)", "0");
                    await ExecuteSqlServerMigrationAsync(table, "CreditAmount", "DECIMAL(18,3)", "0");
                    await ExecuteSqlServerMigrationAsync(table, "ServiceAmount", "DECIMAL(18,3)", "0");
                }
                else
                {
                    await ExecuteSqliteMigrationAsync(table, "CashAmount", "TEXT NOT NULL DEFAULT '0'");
                    await ExecuteSqliteMigrationAsync(table, "CreditAmount", "TEXT NOT NULL DEFAULT '0'");
                    await ExecuteSqliteMigrationAsync(table, "ServiceAmount", "TEXT NOT NULL DEFAULT '0'");
                }
                // Runs per table inside the loop, so a failure for Purchases records errors but
                // the PurchaseReturns pass still runs.
                await SafeExecuteAsync($"UPDATE {table} SET CashAmount = 0 WHERE CashAmount IS NULL");
                await SafeExecuteAsync($"UPDATE {table} SET CreditAmount = 0 WHERE CreditAmount IS NULL");
                await SafeExecuteAsync($"UPDATE {table} SET ServiceAmount = 0 WHERE ServiceAmount IS NULL");
            }

            // CustomerTransactions و SupplierTransactions: موجودة مسبقاً لكن بلا تأمين NULL.
            var existing = new[] { "CustomerTransactions", "SupplierTransactions" };
            // These two tables get only cash and service parts, with no CreditAmount, and the same
            // NULL-to-zero repair.
            foreach (var table in existing)
            {
                if (isSqlServer)
                {
                    await ExecuteSqlServerMigrationAsync(table, "CashAmount", "DECIMAL(18,3)", "0");
                    await ExecuteSqlServerMigrationAsync(table, "ServiceAmount", "DECIMAL(18,3)", "0");
                }
                else
                {
                    await ExecuteSqliteMigrationAsync(table, "CashAmount", "TEXT NOT NULL DEFAULT '0'");
                    await ExecuteSqliteMigrationAsync(table, "ServiceAmount", "TEXT NOT NULL DEFAULT '0'");
                }
                await SafeExecuteAsync($"UPDATE {table} SET CashAmount = 0 WHERE CashAmount IS NULL");
                await SafeExecuteAsync($"UPDATE {table} SET ServiceAmount = 0 WHERE ServiceAmount IS NULL");
            }
        }
        /// <summary>
        /// 2026-04-23: اسم خدمة الشراء كان نصاً داخل Notes بصيغة "[name]".
        /// نضيف ServiceId رقمياً في Purchases و PurchaseReturns. هنا نضيف العمود فقط على قواعد البيانات القائمة.
        /// </summary>
        private async Task MigratePurchaseServiceIdAsync(bool isSqlServer)
        {
            // The helpers catch their own errors, so the outer try only matters for exceptions
            // raised outside them.
            try
            {
                if (isSqlServer)
                {
                    await ExecuteSqlServerMigrationAsync("Purchases", "ServiceId", "INT");
                    await ExecuteSqlServerMigrationAsync("PurchaseReturns", "ServiceId", "INT");
                }
                else
                {
                    await ExecuteSqliteMigrationAsync("Purchases", "ServiceId", "INTEGER");
                    await ExecuteSqliteMigrationAsync("PurchaseReturns", "ServiceId", "INTEGER");
                }
            }
            catch (Exception ex) { RecordError("أعمدة خدمة الشراء", ex); }
        }

        /// <summary>
        /// 2026-04-23: تعبئة ServiceId للصفوف التاريخية — الفواتير التي Notes فيها تبدأ بـ "[NAME]" بينما
        /// PaymentMethod = 'خدمات'. على SQLite نستخدم EXISTS-WHERE مع LIKE.
        /// العملية Idempotent — لن تكتب فوق ServiceId إن كان مُعبأً مسبقاً.
        /// </summary>
        private async Task BackfillPurchaseServiceIdAsync(bool isSqlServer)
        {
            // Each backfill statement only writes rows whose ServiceId is still NULL, so values
            // set by users or by earlier runs are never overwritten.
            try
            {
                if (isSqlServer)
                {
                    // CHARINDEX(...) = 1 means the note begins with the service name in square
                    // brackets. Example: a purchase with the services PaymentMethod, Notes
                    // "[Alpha] paid" and a Services row named Alpha with Id 4 gets ServiceId 4; a
                    // note with "[Alpha]" later in the text does not match.
                    await SafeExecuteAsync(@"
                        UPDATE P SET P.ServiceId = S.Id
                        FROM Purchases P
                        INNER JOIN Services S ON CHARINDEX(N'[' + S.Name + N']', P.Notes) = 1
                        WHERE P.PaymentMethod = N'خدمات' AND P.ServiceId IS NULL AND P.Notes IS NOT NULL");
                    await SafeExecuteAsync(@"
                        UPDATE PR SET PR.ServiceId = S.Id
                        FROM PurchaseReturns PR
                        INNER JOIN Services S ON CHARINDEX(N'[' + S.Name + N']', PR.Notes) = 1
                        WHERE PR.PaymentMethod = N'خدمات' AND PR.ServiceId IS NULL AND PR.Notes IS NOT NULL");
                }
                else
                {
                    // SQLite has no UPDATE ... FROM join here, so a correlated subquery picks one
                    // matching service with LIMIT 1, and the EXISTS filter limits the update to
                    // rows that have a match instead of rewriting unmatched rows with NULL.
                    await SafeExecuteAsync(@"
                        UPDATE Purchases SET ServiceId = (
                            SELECT S.Id FROM Services S
                            WHERE Purchases.Notes LIKE '[' || S.Name || ']%'
                            LIMIT 1
                        )
                        WHERE PaymentMethod = 'خدمات' AND ServiceId IS NULL AND Notes IS NOT NULL
                        AND EXISTS (SELECT 1 FROM Services S WHERE Purchases.Notes LIKE '[' || S.Name || ']%')");
                    await SafeExecuteAsync(@"
                        UPDATE PurchaseReturns SET ServiceId = (
                            SELECT S.Id FROM Services S
                            WHERE PurchaseReturns.Notes LIKE '[' || S.Name || ']%'
                            LIMIT 1
                        )
                        WHERE PaymentMethod = 'خدمات' AND ServiceId IS NULL AND Notes IS NOT NULL
                        AND EXISTS (SELECT 1 FROM Services S WHERE PurchaseReturns.Notes LIKE '[' || S.Name || ']%')");
                }
            }
            catch (Exception ex) { RecordError("تعبئة خدمة الشراء", ex); }
        }

        /// <summary>
        /// 2026-04-23: رصيد افتتاحي لكل جلسة وثابت افتراضي على الموظف والإعدادات.
        /// DrawerFloat على الجلسة نُسخة ثابتة (audit trail) بينما Default* على User و CompanySettings
        /// يُستخدمان عند فتح جلسة جديدة.
        /// </summary>
        private async Task MigrateDrawerFloatAsync(bool isSqlServer)
        {
            // Adds a NOT NULL float of 0 to sessions, company settings and users; on SQL Server
            // WITH VALUES fills existing rows and on SQLite the default does.
            if (isSqlServer)
            {
                // Depends on CashRegisterSessions existing, which
                // CreateCashRegisterSessionsTableAsync ensures earlier in the sequence.
                await ExecuteSqlServerMigrationAsync("CashRegisterSessions", "DrawerFloat", "DECIMAL(18,3) NOT NULL", "0");
                await ExecuteSqlServerMigrationAsync("CompanySettings", "DefaultDrawerFloat", "DECIMAL(18,3) NOT NULL", "0");
                await ExecuteSqlServerMigrationAsync("Users", "DefaultDrawerFloat", "DECIMAL(18,3) NOT NULL", "0");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("CashRegisterSessions", "DrawerFloat", "TEXT NOT NULL DEFAULT '0'");
                await ExecuteSqliteMigrationAsync("CompanySettings", "DefaultDrawerFloat", "TEXT NOT NULL DEFAULT '0'");
                await ExecuteSqliteMigrationAsync("Users", "DefaultDrawerFloat", "TEXT NOT NULL DEFAULT '0'");
            }
        }
        /// <summary>
        /// 2026-04-23: إضافة UserId لجداول المشتريات ومرتجع المشتريات وكشف المورد (كان مفقوداً سابقاً).
        /// يحفظ الموظف الذي نفّذ العملية.
        /// قيمة افتراضية 0 = مستخدم قديم لم يُسجّل.
        /// </summary>
        private async Task MigrateUserIdToPurchasesAsync(bool isSqlServer)
        {
            // Existing purchases, purchase returns and supplier transactions all receive UserId 0
            // when the column is added.
            if (isSqlServer)
            {
                // NOT NULL with a default of 0 means the add succeeds on a table with rows, and
                // rows inserted without a UserId also get 0.
                await ExecuteSqlServerMigrationAsync("Purchases", "UserId", "INT NOT NULL", "0");
                await ExecuteSqlServerMigrationAsync("PurchaseReturns", "UserId", "INT NOT NULL", "0");
                await ExecuteSqlServerMigrationAsync("SupplierTransactions", "UserId", "INT NOT NULL", "0");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("Purchases", "UserId", "INTEGER NOT NULL DEFAULT 0");
                await ExecuteSqliteMigrationAsync("PurchaseReturns", "UserId", "INTEGER NOT NULL DEFAULT 0");
                await ExecuteSqliteMigrationAsync("SupplierTransactions", "UserId", "INTEGER NOT NULL DEFAULT 0");
            }
        }

        /// <summary>
        /// Creates transfer headers and their lines, each with its indexes, in one batch per
        /// engine; deleting a transfer cascades to its lines.
        /// </summary>
        private async Task CreateStockTransferTablesAsync(bool isSqlServer)
        {
            try
            {
                if (isSqlServer)
                {
                    // Existence is checked through INFORMATION_SCHEMA.TABLES, and the table
                    // creates sit in BEGIN...END blocks while the index checks run on every
                    // execution. TransferNumber uniqueness is a table constraint here.
                    var sql = @"
                        IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'StockTransfers')
                        BEGIN
                            CREATE TABLE StockTransfers (
                                Id INT IDENTITY(1,1) PRIMARY KEY,
                                TransferNumber NVARCHAR(50) NOT NULL,
                                BranchName NVARCHAR(200) NOT NULL,
                                TotalAmount DECIMAL(18,3) NOT NULL DEFAULT 0,
                                TransferDate DATETIME2 NOT NULL DEFAULT GETDATE(),
                                CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                                UpdatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                                Notes NVARCHAR(500) NULL,
                                UserId INT NULL,
                                CONSTRAINT UQ_StockTransfers_TransferNumber UNIQUE (TransferNumber),
                                FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE SET NULL
                            );
                        END;
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_StockTransfers_TransferDate')
                            CREATE INDEX IX_StockTransfers_TransferDate ON StockTransfers(TransferDate);
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_StockTransfers_UserId')
                            CREATE INDEX IX_StockTransfers_UserId ON StockTransfers(UserId);

                        IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'StockTransferItems')
                        BEGIN
                            CREATE TABLE StockTransferItems (
                                Id INT IDENTITY(1,1) PRIMARY KEY,
                                StockTransferId INT NOT NULL,
                                ProductId INT NULL,
                                ProductBarcode NVARCHAR(50) NOT NULL,
                                ProductName NVARCHAR(200) NOT NULL,
                                Quantity FLOAT NOT NULL DEFAULT 1,
                                Price DECIMAL(18,3) NOT NULL DEFAULT 0,
                                SalePrice DECIMAL(18,3) NOT NULL DEFAULT 0,
                                PackagingId INT NULL,
                                PackagingName NVARCHAR(50) NULL DEFAULT N'وحدة',
                                PackagingUnits INT NOT NULL DEFAULT 1,
                                CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                                FOREIGN KEY (StockTransferId) REFERENCES StockTransfers(Id) ON DELETE CASCADE,
                                FOREIGN KEY (ProductId) REFERENCES Products(Id)
                            );
                        END;
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_StockTransferItems_StockTransferId')
                            CREATE INDEX IX_StockTransferItems_StockTransferId ON StockTransferItems(StockTransferId);
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_StockTransferItems_ProductId')
                            CREATE INDEX IX_StockTransferItems_ProductId ON StockTransferItems(ProductId);
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_StockTransferItems_ProductBarcode')
                            CREATE INDEX IX_StockTransferItems_ProductBarcode ON StockTransferItems(ProductBarcode);";
                    await _context.Database.ExecuteSqlRawAsync(sql);
                }
                else
                {
                    // SQLite creates the header table without a uniqueness clause; the unique
                    // index created next gives TransferNumber the same rule.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS StockTransfers (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            TransferNumber TEXT NOT NULL,
                            BranchName TEXT NOT NULL,
                            TotalAmount REAL NOT NULL DEFAULT 0,
                            TransferDate TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                            CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                            UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                            Notes TEXT,
                            UserId INTEGER,
                            FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE SET NULL
                        )");
                    // A second transfer with an existing number fails with a constraint error on
                    // both engines.
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE UNIQUE INDEX IF NOT EXISTS IX_StockTransfers_TransferNumber ON StockTransfers(TransferNumber)");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_StockTransfers_TransferDate ON StockTransfers(TransferDate)");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_StockTransfers_UserId ON StockTransfers(UserId)");

                    // Line items reference their header with a cascading key and products with a
                    // plain key; ProductId is nullable, while ProductBarcode and ProductName are
                    // required. Rows holding the older packaging label are rewritten later in the
                    // sequence by RenameUnitPackagingToPieceAsync.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS StockTransferItems (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            StockTransferId INTEGER NOT NULL,
                            ProductId INTEGER,
                            ProductBarcode TEXT NOT NULL,
                            ProductName TEXT NOT NULL,
                            Quantity REAL NOT NULL DEFAULT 1,
                            Price REAL NOT NULL DEFAULT 0,
                            SalePrice REAL NOT NULL DEFAULT 0,
                            PackagingId INTEGER,
                            PackagingName TEXT DEFAULT 'وحدة',
                            PackagingUnits INTEGER NOT NULL DEFAULT 1,
                            CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                            FOREIGN KEY (StockTransferId) REFERENCES StockTransfers(Id) ON DELETE CASCADE,
                            FOREIGN KEY (ProductId) REFERENCES Products(Id)
                        )");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_StockTransferItems_StockTransferId ON StockTransferItems(StockTransferId)");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_StockTransferItems_ProductId ON StockTransferItems(ProductId)");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_StockTransferItems_ProductBarcode ON StockTransferItems(ProductBarcode)");
                }
            }
            catch (Exception ex) { RecordError("جداول تحويل المخزون", ex); }
        }

        /// <summary>
        /// Adds a NOT NULL transfer direction whose default is the outgoing label, so every
        /// transfer created before this column reads as outgoing.
        /// </summary>
        private async Task MigrateTransferTypeAsync(bool isSqlServer)
        {
            try
            {
                if (isSqlServer)
                {
                    await ExecuteSqlServerMigrationAsync("StockTransfers", "TransferType", "NVARCHAR(20) NOT NULL", "N'خروج'");
                }
                else
                {
                    await ExecuteSqliteMigrationAsync("StockTransfers", "TransferType", "TEXT NOT NULL DEFAULT 'خروج'");
                }
            }
            catch (Exception ex) { RecordError("نوع تحويل المخزون", ex); }
        }

        /// <summary>
        /// Adds five per-screen flags to CompanySettings: sales, returns and transfers default to
        /// 0, while purchases and purchase returns default to 1, and existing settings rows take
        /// those defaults.
        /// </summary>
        private async Task MigratePackagingDefaultsAsync(bool isSqlServer)
        {
            if (isSqlServer)
            {
                await ExecuteSqlServerMigrationAsync("CompanySettings", "SalesUseLargestPackaging", "BIT NOT NULL", "0");
                await ExecuteSqlServerMigrationAsync("CompanySettings", "ReturnsUseLargestPackaging", "BIT NOT NULL", "0");
                await ExecuteSqlServerMigrationAsync("CompanySettings", "TransferUseLargestPackaging", "BIT NOT NULL", "0");
                // Default 1 on both engines, so upgraded purchase screens start with this flag on.
                await ExecuteSqlServerMigrationAsync("CompanySettings", "PurchasesUseLargestPackaging", "BIT NOT NULL", "1");
                await ExecuteSqlServerMigrationAsync("CompanySettings", "PurchaseReturnsUseLargestPackaging", "BIT NOT NULL", "1");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("CompanySettings", "SalesUseLargestPackaging", "INTEGER NOT NULL DEFAULT 0");
                await ExecuteSqliteMigrationAsync("CompanySettings", "ReturnsUseLargestPackaging", "INTEGER NOT NULL DEFAULT 0");
                await ExecuteSqliteMigrationAsync("CompanySettings", "TransferUseLargestPackaging", "INTEGER NOT NULL DEFAULT 0");
                await ExecuteSqliteMigrationAsync("CompanySettings", "PurchasesUseLargestPackaging", "INTEGER NOT NULL DEFAULT 1");
                await ExecuteSqliteMigrationAsync("CompanySettings", "PurchaseReturnsUseLargestPackaging", "INTEGER NOT NULL DEFAULT 1");
            }
        }

        /// <summary>
        /// Creates the recurring-expense definitions and links Expenses to them with a unique pair
        /// index; any failure goes to _errors with a plain English prefix.
        /// </summary>
        private async Task CreateRecurringExpensesTableAsync(bool isSqlServer)
        {
            try
            {
                if (isSqlServer)
                {
                    // Table and index creation are guarded separately, so a later run still adds
                    // the UserId index when the table already exists.
                    var sql = @"
                        IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'RecurringExpenses')
                        BEGIN
                            CREATE TABLE RecurringExpenses (
                                Id INT IDENTITY(1,1) PRIMARY KEY,
                                Name NVARCHAR(200) NOT NULL,
                                Amount DECIMAL(18,3) NOT NULL DEFAULT 0,
                                DayOfMonth INT NOT NULL DEFAULT 1,
                                PostHour INT NOT NULL DEFAULT 0,
                                IsActive BIT NOT NULL DEFAULT 1,
                                UserId INT NULL,
                                LastPostedPeriod NVARCHAR(7) NULL,
                                CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                                UpdatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                                FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE SET NULL
                            );
                        END;
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_RecurringExpenses_UserId')
                            CREATE INDEX IX_RecurringExpenses_UserId ON RecurringExpenses(UserId);";
                    await _context.Database.ExecuteSqlRawAsync(sql);
                    // For a table created before PostHour existed, this adds it with 0; on a
                    // freshly created table the existence check skips it.
                    await ExecuteSqlServerMigrationAsync("RecurringExpenses", "PostHour", "INT NOT NULL", "0");
                    await ExecuteSqlServerMigrationAsync("Expenses", "RecurringExpenseId", "INT NULL");
                    await ExecuteSqlServerMigrationAsync("Expenses", "RecurringPeriod", "NVARCHAR(7) NULL");
                    // The filtered unique index allows one expense per recurring definition and
                    // period, and ignores expenses with no RecurringExpenseId. It must follow the
                    // column adds above, since it names both columns.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='UX_Expenses_Recurring')
                            CREATE UNIQUE NONCLUSTERED INDEX UX_Expenses_Recurring ON Expenses (RecurringExpenseId, RecurringPeriod) WHERE RecurringExpenseId IS NOT NULL;");
                }
                else
                {
                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS RecurringExpenses (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            Name TEXT NOT NULL,
                            Amount TEXT NOT NULL DEFAULT '0',
                            DayOfMonth INTEGER NOT NULL DEFAULT 1,
                            PostHour INTEGER NOT NULL DEFAULT 0,
                            IsActive INTEGER NOT NULL DEFAULT 1,
                            UserId INTEGER NULL,
                            LastPostedPeriod TEXT NULL,
                            CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                            UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                            FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE SET NULL
                        )");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_RecurringExpenses_UserId ON RecurringExpenses(UserId)");
                    await ExecuteSqliteMigrationAsync("RecurringExpenses", "PostHour", "INTEGER NOT NULL DEFAULT 0");
                    await ExecuteSqliteMigrationAsync("Expenses", "RecurringExpenseId", "INTEGER");
                    await ExecuteSqliteMigrationAsync("Expenses", "RecurringPeriod", "TEXT");
                    // SQLite supports the same partial unique index through its WHERE clause,
                    // giving the same one-row-per-definition-and-period rule.
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE UNIQUE INDEX IF NOT EXISTS UX_Expenses_Recurring ON Expenses(RecurringExpenseId, RecurringPeriod) WHERE RecurringExpenseId IS NOT NULL");
                }
            }
            catch (Exception ex) { _errors.Add($"RecurringExpenses: {ex.Message}"); }
        }

        /// <summary>
        /// Creates damaged-goods headers and items, mirroring the stock-transfer layout with an
        /// extra Reason column on items that has a default and its own index.
        /// </summary>
        private async Task CreateDamagedGoodsTablesAsync(bool isSqlServer)
        {
            try
            {
                if (isSqlServer)
                {
                    // DamageNumber is unique through a table constraint on SQL Server; deleting a
                    // header cascades to its items.
                    var sql = @"
                        IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'DamagedGoods')
                        BEGIN
                            CREATE TABLE DamagedGoods (
                                Id INT IDENTITY(1,1) PRIMARY KEY,
                                DamageNumber NVARCHAR(50) NOT NULL,
                                TotalAmount DECIMAL(18,3) NOT NULL DEFAULT 0,
                                DamageDate DATETIME2 NOT NULL DEFAULT GETDATE(),
                                CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                                UpdatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                                Notes NVARCHAR(500) NULL,
                                UserId INT NULL,
                                CONSTRAINT UQ_DamagedGoods_DamageNumber UNIQUE (DamageNumber),
                                FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE SET NULL
                            );
                        END;
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_DamagedGoods_DamageDate')
                            CREATE INDEX IX_DamagedGoods_DamageDate ON DamagedGoods(DamageDate);
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_DamagedGoods_UserId')
                            CREATE INDEX IX_DamagedGoods_UserId ON DamagedGoods(UserId);

                        IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'DamagedGoodsItems')
                        BEGIN
                            CREATE TABLE DamagedGoodsItems (
                                Id INT IDENTITY(1,1) PRIMARY KEY,
                                DamagedGoodsId INT NOT NULL,
                                ProductId INT NULL,
                                ProductBarcode NVARCHAR(50) NOT NULL,
                                ProductName NVARCHAR(200) NOT NULL,
                                Reason NVARCHAR(50) NOT NULL DEFAULT N'انتهاء الصلاحية',
                                Quantity FLOAT NOT NULL DEFAULT 1,
                                Price DECIMAL(18,3) NOT NULL DEFAULT 0,
                                SalePrice DECIMAL(18,3) NOT NULL DEFAULT 0,
                                PackagingId INT NULL,
                                PackagingName NVARCHAR(50) NULL DEFAULT N'وحدة',
                                PackagingUnits INT NOT NULL DEFAULT 1,
                                CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                                FOREIGN KEY (DamagedGoodsId) REFERENCES DamagedGoods(Id) ON DELETE CASCADE,
                                FOREIGN KEY (ProductId) REFERENCES Products(Id)
                            );
                        END;
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_DamagedGoodsItems_DamagedGoodsId')
                            CREATE INDEX IX_DamagedGoodsItems_DamagedGoodsId ON DamagedGoodsItems(DamagedGoodsId);
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_DamagedGoodsItems_ProductId')
                            CREATE INDEX IX_DamagedGoodsItems_ProductId ON DamagedGoodsItems(ProductId);
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_DamagedGoodsItems_ProductBarcode')
                            CREATE INDEX IX_DamagedGoodsItems_ProductBarcode ON DamagedGoodsItems(ProductBarcode);
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_DamagedGoodsItems_Reason')
                            CREATE INDEX IX_DamagedGoodsItems_Reason ON DamagedGoodsItems(Reason);";
                    await _context.Database.ExecuteSqlRawAsync(sql);
                }
                else
                {
                    // As with transfers, SQLite's uniqueness on DamageNumber comes from the unique
                    // index created right after the table.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS DamagedGoods (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            DamageNumber TEXT NOT NULL,
                            TotalAmount REAL NOT NULL DEFAULT 0,
                            DamageDate TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                            CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                            UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                            Notes TEXT,
                            UserId INTEGER,
                            FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE SET NULL
                        )");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE UNIQUE INDEX IF NOT EXISTS IX_DamagedGoods_DamageNumber ON DamagedGoods(DamageNumber)");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_DamagedGoods_DamageDate ON DamagedGoods(DamageDate)");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_DamagedGoods_UserId ON DamagedGoods(UserId)");

                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS DamagedGoodsItems (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            DamagedGoodsId INTEGER NOT NULL,
                            ProductId INTEGER,
                            ProductBarcode TEXT NOT NULL,
                            ProductName TEXT NOT NULL,
                            Reason TEXT NOT NULL DEFAULT 'انتهاء الصلاحية',
                            Quantity REAL NOT NULL DEFAULT 1,
                            Price REAL NOT NULL DEFAULT 0,
                            SalePrice REAL NOT NULL DEFAULT 0,
                            PackagingId INTEGER,
                            PackagingName TEXT DEFAULT 'وحدة',
                            PackagingUnits INTEGER NOT NULL DEFAULT 1,
                            CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                            FOREIGN KEY (DamagedGoodsId) REFERENCES DamagedGoods(Id) ON DELETE CASCADE,
                            FOREIGN KEY (ProductId) REFERENCES Products(Id)
                        )");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_DamagedGoodsItems_DamagedGoodsId ON DamagedGoodsItems(DamagedGoodsId)");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_DamagedGoodsItems_ProductId ON DamagedGoodsItems(ProductId)");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_DamagedGoodsItems_ProductBarcode ON DamagedGoodsItems(ProductBarcode)");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_DamagedGoodsItems_Reason ON DamagedGoodsItems(Reason)");
                }
            }
            catch (Exception ex) { RecordError("جداول التوالف", ex); }
        }

        /// <summary>
        /// Creates a minimal branches list; only SQL Server gets a Name index in this step.
        /// </summary>
        private async Task CreateBranchesTableAsync(bool isSqlServer)
        {
            try
            {
                if (isSqlServer)
                {
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='Branches' AND xtype='U')
                        CREATE TABLE Branches (
                            Id INT IDENTITY(1,1) PRIMARY KEY,
                            Name NVARCHAR(200) NOT NULL,
                            IsActive BIT NOT NULL DEFAULT 1,
                            CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                            UpdatedAt DATETIME2 NOT NULL DEFAULT GETDATE()
                        )");
                    // The index check is scoped to Branches through object_id, not only by index
                    // name.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_Branches_Name' AND object_id = OBJECT_ID('Branches'))
                        CREATE INDEX IX_Branches_Name ON Branches(Name)");
                }
                else
                {
                    // Created with IF NOT EXISTS and no index on SQLite.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS Branches (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            Name TEXT NOT NULL,
                            IsActive INTEGER NOT NULL DEFAULT 1,
                            CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                            UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
                        )");
                }
            }
            catch (Exception ex) { RecordError("جدول Branches", ex); }
        }

        /// <summary>
        /// Expiry is kept as three nullable integer parts plus a reminder count, all NULL on
        /// existing products.
        /// </summary>
        private async Task MigrateProductExpiryDateAsync(bool isSqlServer)
        {
            if (isSqlServer)
            {
                await ExecuteSqlServerMigrationAsync("Products", "ExpiryDay", "INT");
                await ExecuteSqlServerMigrationAsync("Products", "ExpiryMonth", "INT");
                await ExecuteSqlServerMigrationAsync("Products", "ExpiryYear", "INT");
                await ExecuteSqlServerMigrationAsync("Products", "ExpiryReminderDays", "INT");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("Products", "ExpiryDay", "INTEGER NULL");
                await ExecuteSqliteMigrationAsync("Products", "ExpiryMonth", "INTEGER NULL");
                await ExecuteSqliteMigrationAsync("Products", "ExpiryYear", "INTEGER NULL");
                await ExecuteSqliteMigrationAsync("Products", "ExpiryReminderDays", "INTEGER NULL");
            }
        }

        /// <summary>
        /// 2026-04-23: عمود IsActive لجدول Services لدعم إلغاء تفعيل الخدمة.
        /// </summary>
        private async Task MigrateServicesIsActiveAsync(bool isSqlServer)
        {
            // The type string carries its own default and no defaultValue is passed, so no WITH
            // VALUES is added; because the column is NOT NULL, SQL Server still fills existing
            // rows with 1.
            if (isSqlServer)
            {
                // Every existing service reads as active after the add.
                await ExecuteSqlServerMigrationAsync("Services", "IsActive", "BIT NOT NULL DEFAULT 1");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("Services", "IsActive", "INTEGER NOT NULL DEFAULT 1");
            }
        }

        /// <summary>
        /// Same NOT NULL default 1 pattern for packaging rows, so existing packagings stay active.
        /// </summary>
        private async Task MigratePackagingIsActiveAsync(bool isSqlServer)
        {
            if (isSqlServer)
            {
                await ExecuteSqlServerMigrationAsync("ProductPackagings", "IsActive", "BIT NOT NULL DEFAULT 1");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("ProductPackagings", "IsActive", "INTEGER NOT NULL DEFAULT 1");
            }
        }

        /// <summary>
        /// 2026-04-24: دقة التقريب الأساسي للأسعار. الافتراضي 0.25.
        /// </summary>
        private async Task MigratePriceRoundingValueAsync(bool isSqlServer)
        {
            // The default 0.25 becomes the rounding value for existing settings rows on both
            // engines.
            if (isSqlServer)
                await ExecuteSqlServerMigrationAsync("CompanySettings", "PriceRoundingValue", "DECIMAL(18,3) NOT NULL", "0.25");
            else
                await ExecuteSqliteMigrationAsync("CompanySettings", "PriceRoundingValue", "TEXT NOT NULL DEFAULT '0.25'");
        }

        /// <summary>
        /// ترقية ظهور العبوات في المشتريات ودورة اعتماد الأسعار على ProductPackagings —
        /// <list type="bullet">
        /// <item><c>ShowInPurchases</c> (bool) — ظهور العبوة في المشتريات، الافتراضي 1.</item>
        /// <item><c>LockedMargin</c> (decimal? nullable) — هامش العرض الأساسي المُعتمد من المدير. NULL = وضع التقدير.</item>
        /// <item><c>PriceLocked</c> (bool) — علامة قفل السعر.</item>
        /// <item><c>IsDefaultPurchases</c> (bool) — العبوة الافتراضية في المشتريات.</item>
        /// </list>
        /// </summary>
        private async Task MigratePackagingPurchaseVisibilityAndLockAsync(bool isSqlServer)
        {
            // The bool flags are NOT NULL with defaults, while LockedMargin is nullable with no
            // default, so existing packagings start with it NULL.
            if (isSqlServer)
            {
                await ExecuteSqlServerMigrationAsync("ProductPackagings", "ShowInPurchases", "BIT NOT NULL DEFAULT 1");
                // The type text already contains NULL and no default is passed, so the generated
                // statement is a plain ADD with no DEFAULT clause.
                await ExecuteSqlServerMigrationAsync("ProductPackagings", "LockedMargin", "DECIMAL(18,2) NULL");
                await ExecuteSqlServerMigrationAsync("ProductPackagings", "PriceLocked", "BIT NOT NULL DEFAULT 0");
                await ExecuteSqlServerMigrationAsync("ProductPackagings", "IsDefaultPurchases", "BIT NOT NULL DEFAULT 0");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("ProductPackagings", "ShowInPurchases", "INTEGER NOT NULL DEFAULT 1");
                await ExecuteSqliteMigrationAsync("ProductPackagings", "LockedMargin", "TEXT NULL");
                await ExecuteSqliteMigrationAsync("ProductPackagings", "PriceLocked", "INTEGER NOT NULL DEFAULT 0");
                await ExecuteSqliteMigrationAsync("ProductPackagings", "IsDefaultPurchases", "INTEGER NOT NULL DEFAULT 0");
            }
        }

        /// <summary>
        /// 2026-04-25: هوية العدّاد في الموبايل/الأجهزة اللاسلكية — أعمدة اختيارية على
        /// InventoryAuditItems + InventoryAudits. عند عدم وجود موظف و جلسة → الحقول تبقى NULL
        /// (تاريخي).
        /// </summary>
        private async Task MigrateStocktakeCountedByAsync(bool isSqlServer)
        {
            // Adds nullable counter-identity fields to audit items and creation fields to audits;
            // only InventoryAudits.Status gets a default, the closed label, so every existing
            // audit reads as closed.
            if (isSqlServer)
            {
                await ExecuteSqlServerMigrationAsync("InventoryAuditItems", "CountedByName", "NVARCHAR(100) NULL");
                await ExecuteSqlServerMigrationAsync("InventoryAuditItems", "CountedById", "INT NULL");
                await ExecuteSqlServerMigrationAsync("InventoryAuditItems", "CountedBySource", "NVARCHAR(20) NULL");
                await ExecuteSqlServerMigrationAsync("InventoryAuditItems", "CountedAt", "DATETIME2 NULL");
                await ExecuteSqlServerMigrationAsync("InventoryAuditItems", "Uuid", "NVARCHAR(64) NULL");
                // 2026-04-25: حالة + منشئ الجرد الرأسي.
                await ExecuteSqlServerMigrationAsync("InventoryAudits", "Status", "NVARCHAR(20) NOT NULL", "N'مغلق'");
                // The creator columns are nullable, leaving existing audits with NULL creator
                // details.
                await ExecuteSqlServerMigrationAsync("InventoryAudits", "CreatedByName", "NVARCHAR(100) NULL");
                await ExecuteSqlServerMigrationAsync("InventoryAudits", "CreatedById", "INT NULL");
                await ExecuteSqlServerMigrationAsync("InventoryAudits", "CreatedBySource", "NVARCHAR(20) NULL");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("InventoryAuditItems", "CountedByName", "TEXT");
                await ExecuteSqliteMigrationAsync("InventoryAuditItems", "CountedById", "INTEGER");
                await ExecuteSqliteMigrationAsync("InventoryAuditItems", "CountedBySource", "TEXT");
                await ExecuteSqliteMigrationAsync("InventoryAuditItems", "CountedAt", "TEXT");
                await ExecuteSqliteMigrationAsync("InventoryAuditItems", "Uuid", "TEXT");
                await ExecuteSqliteMigrationAsync("InventoryAudits", "Status", "TEXT NOT NULL DEFAULT 'مغلق'");
                await ExecuteSqliteMigrationAsync("InventoryAudits", "CreatedByName", "TEXT");
                await ExecuteSqliteMigrationAsync("InventoryAudits", "CreatedById", "INTEGER");
                await ExecuteSqliteMigrationAsync("InventoryAudits", "CreatedBySource", "TEXT");
            }
        }

        /// <summary>
        /// 2026-04-30: حقل جديد في InventoryAuditItems لتخزين الكمية الحالية وقت العد.
        /// عمود اختياري (NULL للصفوف القديمة قبل التحديث).
        /// </summary>
        private async Task MigrateStocktakeStockAtCountAsync(bool isSqlServer)
        {
            // A nullable stock snapshot per audit item; rows counted before this column exist keep
            // NULL.
            if (isSqlServer)
                await ExecuteSqlServerMigrationAsync("InventoryAuditItems", "StockAtCount", "FLOAT NULL");
            else
                await ExecuteSqliteMigrationAsync("InventoryAuditItems", "StockAtCount", "REAL NULL");
        }

        /// <summary>
        /// Adds the per-user custom-settings flag, defaulting to 0, then creates the settings table
        /// linked to Users.
        /// </summary>
        private async Task MigrateEmployeeSettingsAsync(bool isSqlServer)
        {
            if (isSqlServer)
            {
                await ExecuteSqlServerMigrationAsync("Users", "UseCustomSettings", "BIT NOT NULL", "0");
            }
            else
            {
                await ExecuteSqliteMigrationAsync("Users", "UseCustomSettings", "INTEGER NOT NULL DEFAULT 0");
            }

            // The flag add above has its own error handling, so a failure here records only the
            // table step.
            try
            {
                if (isSqlServer)
                {
                    // The filtered unique index allows one settings row per user, and deleting a
                    // user cascades to that row. Because the index sits inside the BEGIN...END
                    // block, it is created only together with the table.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='EmployeeSettings' AND xtype='U')
                        BEGIN
                            CREATE TABLE EmployeeSettings (
                                Id INT IDENTITY(1,1) PRIMARY KEY,
                                UserId INT NULL,
                                SettingsJson NVARCHAR(MAX) NOT NULL DEFAULT '{{}}',
                                CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                                UpdatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                                CONSTRAINT FK_EmployeeSettings_Users FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE CASCADE
                            );
                            CREATE UNIQUE INDEX IX_EmployeeSettings_UserId ON EmployeeSettings(UserId) WHERE UserId IS NOT NULL;
                        END");
                }
                else
                {
                    // The inline UNIQUE on UserId gives one row per user on SQLite, where UNIQUE
                    // still allows several NULLs.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS EmployeeSettings (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            UserId INTEGER NULL UNIQUE,
                            SettingsJson TEXT NOT NULL DEFAULT '{{}}',
                            CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                            UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                            FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE CASCADE
                        )");
                }
            }
            catch (Exception ex) { _errors.Add("EmployeeSettings table: " + ex.Message); }
        }

        /// <summary>
        /// Exits at once on SQLite, so no permission table or error entry is produced there.
        /// </summary>
        private async Task CreateMobileUserPermissionsTableAsync(bool isSqlServer)
        {
            if (!isSqlServer) return;
            try
            {
                // Creates the table only when MobileUsers exists and MobileUserPermissions does
                // not. UserId is both primary key and foreign key, so each mobile user has at most
                // one permissions row, and deleting the user removes it.
                await _context.Database.ExecuteSqlRawAsync(@"
                    IF EXISTS (SELECT * FROM sys.tables WHERE name = 'MobileUsers')
                    AND NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'MobileUserPermissions')
                    BEGIN
                        CREATE TABLE MobileUserPermissions (
                            UserId INT NOT NULL PRIMARY KEY,
                            CanAccessSales BIT NOT NULL DEFAULT 1,
                            CanAccessReturns BIT NOT NULL DEFAULT 1,
                            CanAccessInventory BIT NOT NULL DEFAULT 0,
                            CanManageUsers BIT NOT NULL DEFAULT 0,
                            CanEditSalePrice BIT NOT NULL DEFAULT 0,
                            CanEditReturnPrice BIT NOT NULL DEFAULT 0,
                            CanAddProduct BIT NOT NULL DEFAULT 0,
                            CanEditProduct BIT NOT NULL DEFAULT 0,
                            CanDeleteProduct BIT NOT NULL DEFAULT 0,
                            CanViewPurchasePrice BIT NOT NULL DEFAULT 0,
                            CanEditProductName BIT NOT NULL DEFAULT 0,
                            CanViewQuantity BIT NOT NULL DEFAULT 1,
                            CanEditQuantity BIT NOT NULL DEFAULT 0,
                            CanEditPurchasePrice BIT NOT NULL DEFAULT 0,
                            CanEditInventorySalePrice BIT NOT NULL DEFAULT 0,
                            CanViewSalePrice BIT NOT NULL DEFAULT 1,
                            CanViewProfitMargin BIT NOT NULL DEFAULT 1,
                            CanViewExpiry BIT NOT NULL DEFAULT 1,
                            CanEditExpiry BIT NOT NULL DEFAULT 0,
                            CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
                            UpdatedAt DATETIME NOT NULL DEFAULT GETDATE(),
                            FOREIGN KEY (UserId) REFERENCES MobileUsers(Id) ON DELETE CASCADE
                        )
                    END");
            }
            catch (Exception ex) { _errors.Add("MobileUserPermissions table: " + ex.Message); }
        }

        /// <summary>
        /// SQL Server only; adds permission columns to tables created before them, each with its
        /// default applied to existing rows through WITH VALUES.
        /// </summary>
        private async Task MigrateMobilePermissionColumnsAsync(bool isSqlServer)
        {
            if (!isSqlServer) return;
            // The helper records failures per column and carries on, so one failed column does not
            // stop the ones after it; the outer catch only sees exceptions raised outside the
            // helper.
            try
            {
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanEditProductName", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanViewQuantity", "BIT", "1");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanEditQuantity", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanEditPurchasePrice", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanEditInventorySalePrice", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanViewSalePrice", "BIT", "1");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanViewProfitMargin", "BIT", "1");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanViewExpiry", "BIT", "1");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanEditExpiry", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanAccessShortages", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanViewBarcode", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanUseSplitPayment", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanUseBulkBarcode", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanFillProduct", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanAccessPurchases", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "PurchaseUseLargestPackaging", "BIT", "1");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanAccessStocktake", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanAccessCustomers", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanAccessSuppliers", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanAccessExpenses", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanAccessTreasury", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanAccessInvoices", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanAccessStatistics", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanAccessShortPurchase", "BIT", "1");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanAddCustomShortage", "BIT", "1");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanDeleteCustomShortage", "BIT", "1");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanRemovePurchasedShortages", "BIT", "1");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanDeletePackaging", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "CanDeleteGroupedBarcode", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("MobileUserPermissions", "HideQuantityValue", "BIT", "0");
            }
            catch (Exception ex) { _errors.Add("MobileUserPermissions columns: " + ex.Message); }
        }

        /// <summary>
        /// فهرس فريد لمنع تكرار PaymentReference في Sales.
        /// لا يُنشأ إلا إذا وُجد العمود ولم يوجد الفهرس ولم توجد تكرارات قائمة؛
        /// أي خطأ يُسجَّل في قائمة الأخطاء، وتُعاد المحاولة في الإقلاع اللاحق.
        /// </summary>
        private async Task EnsurePaymentReferenceUniqueIndexAsync(bool isSqlServer)
        {
            // The outer catch records any failure, including failing to open the connection; the
            // inner finally closes the connection on every path, including the early returns.
            try
            {
                // Opening explicitly keeps one connection for the three checks and the create,
                // since commands made from GetDbConnection need it open.
                await _context.Database.OpenConnectionAsync();
                try
                {
                    var conn = _context.Database.GetDbConnection();
                    // Runs one count query on the shared connection. Convert.ToInt64 accepts the
                    // Int32 SQL Server returns and the Int64 SQLite returns, and a null result
                    // counts as 0.
                    async Task<long> Scalar(string sql)
                    {
                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = sql;
                        return Convert.ToInt64(await cmd.ExecuteScalarAsync() ?? 0L);
                    }
                    var hasCol = isSqlServer
                        ? "SELECT COUNT(*) FROM sys.columns WHERE object_id = OBJECT_ID(N'Sales') AND name = 'PaymentReference'"
                        : "SELECT COUNT(*) FROM pragma_table_info('Sales') WHERE name = 'PaymentReference'";
                    if (await Scalar(hasCol) <= 0) return; // العمود لم يُضَف بعد
                    var hasIdx = isSqlServer
                        ? "SELECT COUNT(*) FROM sys.indexes WHERE name = 'UX_Sales_PaymentReference' AND object_id = OBJECT_ID('Sales')"
                        : "SELECT COUNT(*) FROM sqlite_master WHERE type = 'index' AND name = 'UX_Sales_PaymentReference'";
                    if (await Scalar(hasIdx) > 0) return; // موجود فعلاً
                    // Counts PaymentReference values that occur more than once, ignoring NULLs.
                    // Example: references A, A, B and NULL give one duplicate group, so the index
                    // is not created and no error is recorded.
                    if (await Scalar("SELECT COUNT(*) FROM (SELECT PaymentReference FROM Sales WHERE PaymentReference IS NOT NULL GROUP BY PaymentReference HAVING COUNT(*) > 1) d") > 0) return; // تكرارات قائمة تمنع الإنشاء
                    using var create = conn.CreateCommand();
                    // The statement text comes from DatabaseUpgradeService for the chosen engine.
                    create.CommandText = DatabaseUpgradeService.PaymentReferenceIndexSql(isSqlServer);
                    // CommandTimeout is in seconds, so the create may run for up to ten minutes
                    // before timing out.
                    create.CommandTimeout = 600; // على Sales الكبيرة يحتاج الفهرس وقتاً
                    await create.ExecuteNonQueryAsync();
                }
                finally { await _context.Database.CloseConnectionAsync(); }
            }
            catch (Exception ex) { _errors.Add("فهرس UX_Sales_PaymentReference: " + ex.Message); }
        }

        /// <summary>
        /// Adds a nullable link on MobileUsers on both engines; a failure is recorded under this
        /// step's own English label.
        /// </summary>
        private async Task MigrateMobileUserLinkedUserAsync(bool isSqlServer)
        {
            try
            {
                if (isSqlServer)
                    await ExecuteSqlServerMigrationAsync("MobileUsers", "LinkedUserId", "INT NULL");
                else
                    await ExecuteSqliteMigrationAsync("MobileUsers", "LinkedUserId", "INTEGER NULL");
            }
            catch (Exception ex) { _errors.Add("MobileUsers.LinkedUserId: " + ex.Message); }
        }

        /// <summary>
        /// SQL Server only: adds a nullable mobile user id and name pair to sales, returns,
        /// products and purchases.
        /// </summary>
        private async Task MigrateMobileUserTrackingAsync(bool isSqlServer)
        {
            if (!isSqlServer) return;

            try
            {
                await ExecuteSqlServerMigrationAsync("Sales", "MobileUserId", "INT NULL");
                await ExecuteSqlServerMigrationAsync("Sales", "MobileUserName", "NVARCHAR(100) NULL");

                await ExecuteSqlServerMigrationAsync("Returns", "MobileUserId", "INT NULL");
                await ExecuteSqlServerMigrationAsync("Returns", "MobileUserName", "NVARCHAR(100) NULL");

                await ExecuteSqlServerMigrationAsync("Products", "MobileUserId", "INT NULL");
                await ExecuteSqlServerMigrationAsync("Products", "MobileUserName", "NVARCHAR(100) NULL");

                await ExecuteSqlServerMigrationAsync("Purchases", "MobileUserId", "INT NULL");
                await ExecuteSqlServerMigrationAsync("Purchases", "MobileUserName", "NVARCHAR(100) NULL");
            }
            catch (Exception ex) { _errors.Add("MobileUserTracking: " + ex.Message); }
        }

        /// <summary>
        /// جدول مستخدمي الموبايل (SQL Server فقط).
        /// </summary>
        private async Task CreateMobileUsersTableAsync(bool isSqlServer)
        {
            // Exits at once on SQLite, so no mobile users table is created there.
            if (!isSqlServer) return;
            try
            {
                // Username is unique, and Role defaults to 'user' with IsActive 1 for inserts that
                // omit them.
                await _context.Database.ExecuteSqlRawAsync(@"
                    IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'MobileUsers')
                    CREATE TABLE MobileUsers (
                        Id INT IDENTITY(1,1) PRIMARY KEY,
                        Username NVARCHAR(50) NOT NULL UNIQUE,
                        Password NVARCHAR(100) NOT NULL,
                        DisplayName NVARCHAR(100) NOT NULL,
                        Role NVARCHAR(20) NOT NULL DEFAULT 'user',
                        IsActive BIT NOT NULL DEFAULT 1,
                        CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
                        UpdatedAt DATETIME NOT NULL DEFAULT GETDATE()
                    )");
            }
            catch (Exception ex) { _errors.Add("MobileUsers table: " + ex.Message); }
        }

        /// <summary>
        /// SQL Server only: adds sync-time price snapshots and a variance flag to sale and return
        /// lines; HasPriceVariance defaults to 0 for existing lines.
        /// </summary>
        private async Task MigratePriceVarianceColumnsAsync(bool isSqlServer)
        {
            if (!isSqlServer) return;

            try
            {
                await ExecuteSqlServerMigrationAsync("SaleItems", "ServerSalePriceAtSync", "DECIMAL(18,3)");
                await ExecuteSqlServerMigrationAsync("SaleItems", "ServerPurchasePriceAtSync", "DECIMAL(18,3)");
                await ExecuteSqlServerMigrationAsync("SaleItems", "HasPriceVariance", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("SaleItems", "VarianceFlag", "NVARCHAR(50)");

                await ExecuteSqlServerMigrationAsync("ReturnItems", "ServerSalePriceAtSync", "DECIMAL(18,3)");
                await ExecuteSqlServerMigrationAsync("ReturnItems", "ServerPurchasePriceAtSync", "DECIMAL(18,3)");
                await ExecuteSqlServerMigrationAsync("ReturnItems", "HasPriceVariance", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("ReturnItems", "VarianceFlag", "NVARCHAR(50)");
            }
            catch (Exception ex) { _errors.Add("PriceVariance columns: " + ex.Message); }
        }

        /// <summary>
        /// SQL Server only log of synced sales.
        /// </summary>
        private async Task CreateMobileSyncLogTableAsync(bool isSqlServer)
        {
            if (!isSqlServer) return;

            try
            {
                // UUID is the primary key, so a second insert with the same UUID fails and each
                // UUID is logged at most once.
                await _context.Database.ExecuteSqlRawAsync(@"
                    IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'MobileSyncLog')
                    CREATE TABLE MobileSyncLog (
                        UUID NVARCHAR(36) PRIMARY KEY,
                        SaleId INT NOT NULL,
                        InvoiceNumber NVARCHAR(50) NOT NULL,
                        SyncedAt DATETIME NOT NULL DEFAULT GETDATE(),
                        DeviceInfo NVARCHAR(200) NULL
                    )");
            }
            catch (Exception ex) { _errors.Add("MobileSyncLog table: " + ex.Message); }
        }

        /// <summary>
        /// SQLite gets the full column set in one create and returns early; SQL Server gets a base
        /// table whose later columns are added by the two shortage steps that follow.
        /// </summary>
        private async Task CreateCustomShortagesTableAsync(bool isSqlServer)
        {
            // CREATE TABLE IF NOT EXISTS makes this branch a no-op on later runs, and the two
            // indexes are created after the table on each run.
            if (!isSqlServer)
            {
                try
                {
                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS CustomShortages (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            ProductId INTEGER NOT NULL,
                            AddedByUserId INTEGER,
                            AddedByUserName TEXT,
                            Note TEXT,
                            AddedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                            RequestedVariants TEXT,
                            IsPurchased INTEGER NOT NULL DEFAULT 0,
                            PurchasedAt TEXT,
                            PurchasedByUserId INTEGER,
                            PurchasedByUserName TEXT,
                            PurchasedVariants TEXT,
                            SupplierId INTEGER,
                            SupplierName TEXT,
                            IsDeferred INTEGER DEFAULT 0,
                            DeferredAt TEXT,
                            DeferredByUserName TEXT
                        );");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_CustomShortages_ProductId ON CustomShortages(ProductId);");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_CustomShortages_IsPurchased ON CustomShortages(IsPurchased);");
                }
                catch (Exception ex) { _errors.Add("CustomShortages (SQLite): " + ex.Message); }
                // The early return keeps the SQL Server statement below from ever running against
                // SQLite.
                return;
            }

            try
            {
                // The create runs only when Products exists and CustomShortages does not, since
                // the table references Products with a cascading delete.
                await _context.Database.ExecuteSqlRawAsync(@"
                    IF EXISTS (SELECT * FROM sys.tables WHERE name = 'Products')
                    AND NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'CustomShortages')
                    BEGIN
                        CREATE TABLE CustomShortages (
                            Id INT IDENTITY(1,1) PRIMARY KEY,
                            ProductId INT NOT NULL,
                            AddedByUserId INT NULL,
                            AddedByUserName NVARCHAR(100) NULL,
                            Note NVARCHAR(500) NULL,
                            AddedAt DATETIME NOT NULL DEFAULT GETDATE(),
                            FOREIGN KEY (ProductId) REFERENCES Products(Id) ON DELETE CASCADE
                        )
                    END");
            }
            catch (Exception ex) { _errors.Add("CustomShortages table: " + ex.Message); }
        }

        /// <summary>
        /// On SQLite a table made by the full create already has these columns, so each add fails
        /// with a duplicate-column message that the helper ignores.
        /// </summary>
        private async Task MigratePurchaseShortagesColumnsAsync(bool isSqlServer)
        {
            if (!isSqlServer)
            {
                // No try wrapper is needed on this branch because ExecuteSqliteMigrationAsync
                // catches and records its own errors.
                await ExecuteSqliteMigrationAsync("CustomShortages", "RequestedVariants", "TEXT NULL");
                await ExecuteSqliteMigrationAsync("CustomShortages", "IsPurchased", "INTEGER NOT NULL DEFAULT 0");
                await ExecuteSqliteMigrationAsync("CustomShortages", "PurchasedAt", "TEXT NULL");
                await ExecuteSqliteMigrationAsync("CustomShortages", "PurchasedByUserId", "INTEGER NULL");
                await ExecuteSqliteMigrationAsync("CustomShortages", "PurchasedByUserName", "TEXT NULL");
                await ExecuteSqliteMigrationAsync("CustomShortages", "PurchasedVariants", "TEXT NULL");
                return;
            }

            try
            {
                await ExecuteSqlServerMigrationAsync("CustomShortages", "RequestedVariants", "NVARCHAR(MAX)");
                await ExecuteSqlServerMigrationAsync("CustomShortages", "IsPurchased", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("CustomShortages", "PurchasedAt", "DATETIME");
                await ExecuteSqlServerMigrationAsync("CustomShortages", "PurchasedByUserId", "INT");
                await ExecuteSqlServerMigrationAsync("CustomShortages", "PurchasedByUserName", "NVARCHAR(100)");
                await ExecuteSqlServerMigrationAsync("CustomShortages", "PurchasedVariants", "NVARCHAR(MAX)");
            }
            catch (Exception ex) { _errors.Add("PurchaseShortages columns: " + ex.Message); }
        }

        /// <summary>
        /// Adds supplier and deferral fields to CustomShortages; IsDeferred defaults to 0, the rest
        /// start NULL.
        /// </summary>
        private async Task MigrateShortagesManagementColumnsAsync(bool isSqlServer)
        {
            if (!isSqlServer)
            {
                await ExecuteSqliteMigrationAsync("CustomShortages", "SupplierId", "INTEGER NULL");
                await ExecuteSqliteMigrationAsync("CustomShortages", "SupplierName", "TEXT NULL");
                await ExecuteSqliteMigrationAsync("CustomShortages", "IsDeferred", "INTEGER DEFAULT 0");
                await ExecuteSqliteMigrationAsync("CustomShortages", "DeferredAt", "TEXT NULL");
                await ExecuteSqliteMigrationAsync("CustomShortages", "DeferredByUserName", "TEXT NULL");
                return;
            }

            try
            {
                await ExecuteSqlServerMigrationAsync("CustomShortages", "SupplierId", "INT");
                await ExecuteSqlServerMigrationAsync("CustomShortages", "SupplierName", "NVARCHAR(200)");
                await ExecuteSqlServerMigrationAsync("CustomShortages", "IsDeferred", "BIT", "0");
                await ExecuteSqlServerMigrationAsync("CustomShortages", "DeferredAt", "DATETIME");
                await ExecuteSqlServerMigrationAsync("CustomShortages", "DeferredByUserName", "NVARCHAR(100)");
            }
            catch (Exception ex) { _errors.Add("ShortagesManagement columns: " + ex.Message); }
        }

        /// <summary>
        /// Creates the audit table with its indexes, then adds the EntityName and DeviceInfo
        /// columns for audit tables created before those columns were part of the create.
        /// </summary>
        private async Task CreateAuditLogTableAsync(bool isSqlServer)
        {
            try
            {
                if (isSqlServer)
                {
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'AuditLog')
                        BEGIN
                            CREATE TABLE AuditLog (
                                Id BIGINT IDENTITY(1,1) PRIMARY KEY,
                                Action NVARCHAR(50) NOT NULL,
                                EntityType NVARCHAR(50) NOT NULL,
                                EntityId INT NULL,
                                EntityName NVARCHAR(200) NULL,
                                Details NVARCHAR(MAX) NULL,
                                UserId INT NULL,
                                UserName NVARCHAR(100) NULL,
                                Source NVARCHAR(20) NOT NULL DEFAULT 'Desktop',
                                DeviceInfo NVARCHAR(200) NULL,
                                CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE()
                            );
                        END");

                    // Each index check is scoped by name and object_id; the DESC order on
                    // CreatedAt serves newest-first reads per user and per action.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_AuditLog_User_Date' AND object_id = OBJECT_ID('AuditLog'))
                            CREATE NONCLUSTERED INDEX IX_AuditLog_User_Date ON AuditLog (UserId, CreatedAt DESC);
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_AuditLog_Entity' AND object_id = OBJECT_ID('AuditLog'))
                            CREATE NONCLUSTERED INDEX IX_AuditLog_Entity ON AuditLog (EntityType, EntityId);
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_AuditLog_Action_Date' AND object_id = OBJECT_ID('AuditLog'))
                            CREATE NONCLUSTERED INDEX IX_AuditLog_Action_Date ON AuditLog (Action, CreatedAt DESC);");
                }
                else
                {
                    // On SQLite Id is a plain INTEGER key, while SQL Server uses BIGINT; SQLite
                    // integers are already 64-bit.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS AuditLog (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            Action TEXT NOT NULL,
                            EntityType TEXT NOT NULL,
                            EntityId INTEGER NULL,
                            EntityName TEXT NULL,
                            Details TEXT NULL,
                            UserId INTEGER NULL,
                            UserName TEXT NULL,
                            Source TEXT NOT NULL DEFAULT 'Desktop',
                            DeviceInfo TEXT NULL,
                            CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
                        )");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_AuditLog_User_Date ON AuditLog(UserId, CreatedAt)");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_AuditLog_Entity ON AuditLog(EntityType, EntityId)");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_AuditLog_Action_Date ON AuditLog(Action, CreatedAt)");
                    // SQLite also gets a CreatedAt-only index that the SQL Server branch does not
                    // create.
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_AuditLog_CreatedAt ON AuditLog(CreatedAt)");
                }

                // Migration for existing databases
                if (isSqlServer)
                {
                    // On a table just created with these columns the existence check skips both
                    // adds.
                    await ExecuteSqlServerMigrationAsync("AuditLog", "EntityName", "NVARCHAR(200) NULL");
                    await ExecuteSqlServerMigrationAsync("AuditLog", "DeviceInfo", "NVARCHAR(200) NULL");
                }
                else
                {
                    await ExecuteSqliteMigrationAsync("AuditLog", "EntityName", "TEXT NULL");
                    await ExecuteSqliteMigrationAsync("AuditLog", "DeviceInfo", "TEXT NULL");
                }
            }
            catch (Exception ex) { _errors.Add("AuditLog table: " + ex.Message); }
        }

        /// <summary>
        /// Creates the SMS send log and its indexes; SentAt defaults to the time of insert.
        /// </summary>
        private async Task CreateSmsLogsTableAsync(bool isSqlServer)
        {
            try
            {
                if (isSqlServer)
                {
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'SmsLogs')
                        BEGIN
                            CREATE TABLE SmsLogs (
                                Id INT IDENTITY(1,1) PRIMARY KEY,
                                Phone NVARCHAR(20) NOT NULL,
                                Message NVARCHAR(1000) NOT NULL,
                                MessageType NVARCHAR(50) NOT NULL,
                                Operator NVARCHAR(20) NOT NULL,
                                Status NVARCHAR(10) NOT NULL,
                                Attempts INT NOT NULL DEFAULT 1,
                                BalanceAfter DECIMAL(18,3) NULL,
                                ErrorMessage NVARCHAR(500) NULL,
                                CustomerName NVARCHAR(200) NULL,
                                SentAt DATETIME2 NOT NULL DEFAULT GETDATE()
                            );
                        END");

                    // SQL Server gets four indexes including Status; each check is scoped to
                    // SmsLogs.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_SmsLogs_SentAt' AND object_id = OBJECT_ID('SmsLogs'))
                            CREATE NONCLUSTERED INDEX IX_SmsLogs_SentAt ON SmsLogs (SentAt DESC);
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_SmsLogs_Operator' AND object_id = OBJECT_ID('SmsLogs'))
                            CREATE NONCLUSTERED INDEX IX_SmsLogs_Operator ON SmsLogs (Operator);
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_SmsLogs_Status' AND object_id = OBJECT_ID('SmsLogs'))
                            CREATE NONCLUSTERED INDEX IX_SmsLogs_Status ON SmsLogs (Status);
                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_SmsLogs_Operator_SentAt' AND object_id = OBJECT_ID('SmsLogs'))
                            CREATE NONCLUSTERED INDEX IX_SmsLogs_Operator_SentAt ON SmsLogs (Operator, SentAt DESC);");
                }
                else
                {
                    // SQLite gets three indexes and none on Status.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS SmsLogs (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            Phone TEXT NOT NULL,
                            Message TEXT NOT NULL,
                            MessageType TEXT NOT NULL,
                            Operator TEXT NOT NULL,
                            Status TEXT NOT NULL,
                            Attempts INTEGER NOT NULL DEFAULT 1,
                            BalanceAfter TEXT NULL,
                            ErrorMessage TEXT NULL,
                            CustomerName TEXT NULL,
                            SentAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
                        )");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_SmsLogs_SentAt ON SmsLogs(SentAt)");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_SmsLogs_Operator ON SmsLogs(Operator)");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_SmsLogs_Operator_SentAt ON SmsLogs(Operator, SentAt)");
                }
            }
            catch (Exception ex) { _errors.Add("SmsLogs table: " + ex.Message); }
        }

        // ============================================================
        // الأساس المشترك لترقيات قاعدة البيانات
        // 2026-05-16: كل خطأ يُسجَّل في _errors ويُعرض في الـlog الموحد وفي صفحة الصيانة
        // بدل ابتلاعه بصمت.
        // ============================================================

        private async Task ExecuteSqlServerMigrationAsync(string table, string column, string type, string? defaultValue = null)
        {
            // Shared SQL Server column add: checks sys.columns first, so repeated runs do nothing,
            // and any failure is recorded with the table, column and engine.
            try
            {
                // A default turns into DEFAULT value WITH VALUES, which also fills existing rows
                // of a nullable column; without one, a nullable column starts as NULL on existing
                // rows.
                var defaultSql = defaultValue != null ? $" DEFAULT {defaultValue} WITH VALUES" : "";
                // Example: ("Products","ReorderBoxes","INT NOT NULL","1") yields ALTER TABLE
                // Products ADD ReorderBoxes INT NOT NULL DEFAULT 1 WITH VALUES inside the
                // existence check.
                var sql = $@"
                    IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID(N'{table}') AND name = '{column}')
                    BEGIN
                        ALTER TABLE {table} ADD {column} {type}{defaultSql};
                    END";
                await _context.Database.ExecuteSqlRawAsync(sql);
            }
            catch (Exception ex) { _errors.Add($"{table}.{column} (SQL Server): {ex.Message}"); }
        }

        /// <summary>
        /// Shared SQLite column add with no existence check: it always attempts ADD COLUMN and
        /// relies on the error text to tell an existing column from a real failure.
        /// </summary>
        private async Task ExecuteSqliteMigrationAsync(string table, string column, string typeWithDefault)
        {
            try
            {
                // typeWithDefault carries any NOT NULL and DEFAULT clauses itself, because this
                // helper has no separate default parameter.
                await _context.Database.ExecuteSqlRawAsync($"ALTER TABLE {table} ADD COLUMN {column} {typeWithDefault}");
            }
            catch (Exception ex)
            {
                // العمود موجود أصلاً — ليس خطأً حقيقياً، نتجاهله بصمت
                if (!ex.Message.Contains("duplicate column", StringComparison.OrdinalIgnoreCase))
                    _errors.Add($"{table}.{column} (SQLite): {ex.Message}");
            }
        }

        /// <summary>
        /// Sets a text value only where the column is NULL, so rows with any value, even an empty
        /// string, are left alone.
        /// </summary>
        private async Task SafeUpdateArabicTextAsync(string table, string column, string arabicValue, bool isSqlServer)
        {
            try
            {
                string sql;
                // The N prefix makes SQL Server read the literal as Unicode; SQLite text literals
                // need no prefix.
                if (isSqlServer)
                {
                    // SQL Server: N prefix for Unicode strings
                    sql = $"UPDATE {table} SET {column} = N'{arabicValue}' WHERE {column} IS NULL";
                }
                else
                {
                    // SQLite: Direct Arabic text, no prefix needed
                    sql = $"UPDATE {table} SET {column} = '{arabicValue}' WHERE {column} IS NULL";
                }
                await _context.Database.ExecuteSqlRawAsync(sql);
            }
            catch (Exception ex) { RecordError($"تعبئة {table}.{column}", ex); }
        }

        /// <summary>
        /// Runs one statement and turns any failure into an _errors entry whose step label is the
        /// statement's first 70 trimmed characters. Example: a 90-character UPDATE is labelled with
        /// its first 70 characters, and a shorter one with its whole text.
        /// </summary>
        private async Task SafeExecuteAsync(string sql)
        {
            try
            {
                await _context.Database.ExecuteSqlRawAsync(sql);
            }
            catch (Exception ex)
            {
                // نُظهر أول 70 حرف من SQL لتمييز الخطوات عند التسجيل/العرض.
                RecordError(sql.Trim().Length > 70 ? sql.Trim().Substring(0, 70) : sql.Trim(), ex);
            }
        }

        /// <summary>
        /// Common formatter for step failures: the label, a colon and a space, then the exception
        /// message.
        /// </summary>
        private void RecordError(string step, Exception ex)
        {
            _errors.Add(step + ": " + ex.Message);
        }

        /// <summary>
        /// 2026-5-15: جدول المركبات للعملاء كميزة مستقلة.
        /// </summary>
        private async Task CreateVehiclesTableAsync(bool isSqlServer)
        {
            // Creates customer vehicles; deleting a customer cascades to their vehicles.
            try
            {
                if (isSqlServer)
                {
                    // The two indexes sit inside the BEGIN...END block, so they are created only
                    // together with the table.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'Vehicles')
                        BEGIN
                            CREATE TABLE Vehicles (
                                Id INT IDENTITY(1,1) PRIMARY KEY,
                                CustomerId INT NOT NULL,
                                Name NVARCHAR(150) NOT NULL,
                                Notes NVARCHAR(500) NULL,
                                IsActive BIT NOT NULL DEFAULT 1,
                                CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                                UpdatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                                CONSTRAINT FK_Vehicles_Customers FOREIGN KEY (CustomerId) REFERENCES Customers(Id) ON DELETE CASCADE
                            );
                            CREATE INDEX IX_Vehicles_CustomerId ON Vehicles(CustomerId);
                            CREATE INDEX IX_Vehicles_CustomerId_IsActive ON Vehicles(CustomerId, IsActive);
                        END");
                }
                else
                {
                    // datetime('now') stores UTC text on SQLite.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS Vehicles (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            CustomerId INTEGER NOT NULL,
                            Name TEXT NOT NULL,
                            Notes TEXT,
                            IsActive INTEGER NOT NULL DEFAULT 1,
                            CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                            UpdatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                            FOREIGN KEY (CustomerId) REFERENCES Customers(Id) ON DELETE CASCADE
                        )");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_Vehicles_CustomerId ON Vehicles(CustomerId)");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_Vehicles_CustomerId_IsActive ON Vehicles(CustomerId, IsActive)");
                }
            }
            catch (Exception ex) { _errors.Add("Vehicles table: " + ex.Message); }
        }

        /// <summary>
        /// 2026-5-15: جدول سجلات تغيير الزيت — دفتر ثابت مرتبط بالفاتورة.
        /// </summary>
        private async Task CreateOilChangeRecordsTableAsync(bool isSqlServer)
        {
            // Creates oil-change records with optional links to a sale, a customer and a vehicle,
            // plus three indexes.
            try
            {
                if (isSqlServer)
                {
                    // All three foreign keys use NO ACTION, so deleting a referenced sale,
                    // customer or vehicle fails while records still point at it. The indexes are
                    // created only with the table.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'OilChangeRecords')
                        BEGIN
                            CREATE TABLE OilChangeRecords (
                                Id INT IDENTITY(1,1) PRIMARY KEY,
                                SaleId INT NULL,
                                CustomerId INT NULL,
                                VehicleId INT NULL,
                                DistanceUnit NVARCHAR(2) NOT NULL DEFAULT 'km',
                                CurrentOdometer INT NOT NULL,
                                OilChangeInterval INT NULL,
                                NextChangeOdometer INT NULL,
                                ChangedOilFilter BIT NOT NULL DEFAULT 0,
                                ChangedAirFilter BIT NOT NULL DEFAULT 0,
                                ChangedRadiatorWater BIT NOT NULL DEFAULT 0,
                                ChangedTransmissionOil BIT NOT NULL DEFAULT 0,
                                Notes NVARCHAR(500) NULL,
                                CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                                -- 2026-05-25: ON DELETE NO ACTION لِتَفادي تَعارُض cascade
                                CONSTRAINT FK_OilChangeRecords_Sales FOREIGN KEY (SaleId) REFERENCES Sales(Id) ON DELETE NO ACTION,
                                CONSTRAINT FK_OilChangeRecords_Customers FOREIGN KEY (CustomerId) REFERENCES Customers(Id) ON DELETE NO ACTION,
                                CONSTRAINT FK_OilChangeRecords_Vehicles FOREIGN KEY (VehicleId) REFERENCES Vehicles(Id) ON DELETE NO ACTION
                            );
                            CREATE INDEX IX_OilChangeRecords_SaleId ON OilChangeRecords(SaleId);
                            CREATE INDEX IX_OilChangeRecords_CustomerId ON OilChangeRecords(CustomerId);
                            CREATE INDEX IX_OilChangeRecords_VehicleId ON OilChangeRecords(VehicleId);
                        END");
                }
                else
                {
                    // CurrentOdometer is the only required measure; the interval and next-change
                    // values are nullable, and the filter flags default to 0.
                    await _context.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE IF NOT EXISTS OilChangeRecords (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            SaleId INTEGER,
                            CustomerId INTEGER,
                            VehicleId INTEGER,
                            DistanceUnit TEXT NOT NULL DEFAULT 'km',
                            CurrentOdometer INTEGER NOT NULL,
                            OilChangeInterval INTEGER,
                            NextChangeOdometer INTEGER,
                            ChangedOilFilter INTEGER NOT NULL DEFAULT 0,
                            ChangedAirFilter INTEGER NOT NULL DEFAULT 0,
                            ChangedRadiatorWater INTEGER NOT NULL DEFAULT 0,
                            ChangedTransmissionOil INTEGER NOT NULL DEFAULT 0,
                            Notes TEXT,
                            CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                            -- 2026-05-25: NO ACTION (مُطابِق لِـ SQL Server + EF NoAction)
                            FOREIGN KEY (SaleId) REFERENCES Sales(Id) ON DELETE NO ACTION,
                            FOREIGN KEY (CustomerId) REFERENCES Customers(Id) ON DELETE NO ACTION,
                            FOREIGN KEY (VehicleId) REFERENCES Vehicles(Id) ON DELETE NO ACTION
                        )");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_OilChangeRecords_SaleId ON OilChangeRecords(SaleId)");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_OilChangeRecords_CustomerId ON OilChangeRecords(CustomerId)");
                    await _context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_OilChangeRecords_VehicleId ON OilChangeRecords(VehicleId)");
                }
            }
            catch (Exception ex) { _errors.Add("OilChangeRecords table: " + ex.Message); }
        }

        /// <summary>
        /// 2026-5-15: عمود تفعيل ميزة تغيير الزيت في CompanySettings.
        /// الافتراضي false كي لا تصدم المستخدم بلوحة في الفاتورة لم يطلبها.
        /// </summary>
        private async Task EnsureOilChangeFeatureFlagAsync(bool isSqlServer)
        {
            // On SQL Server the flag is a nullable BIT filled with 0 through WITH VALUES; on
            // SQLite it is NOT NULL with default 0, so existing settings rows read 0 on both
            // engines.
            try
            {
                if (isSqlServer)
                {
                    await ExecuteSqlServerMigrationAsync("CompanySettings", "OilChangeFeatureEnabled", "BIT", "0");
                }
                else
                {
                    await ExecuteSqliteMigrationAsync("CompanySettings", "OilChangeFeatureEnabled", "INTEGER NOT NULL DEFAULT 0");
                }
            }
            catch (Exception ex) { _errors.Add("OilChangeFeatureEnabled column: " + ex.Message); }
        }

        /// <summary>
        /// عمود إعدادات واتساب (JSON) في CompanySettings.
        /// </summary>
        private async Task EnsureWhatsAppSettingsJsonColumnAsync(bool isSqlServer)
        {
            // Adds a nullable JSON text column with no default, so existing settings rows hold
            // NULL until something is saved.
            try
            {
                if (isSqlServer)
                {
                    await ExecuteSqlServerMigrationAsync("CompanySettings", "WhatsAppSettingsJson", "NVARCHAR(MAX)");
                }
                else
                {
                    await ExecuteSqliteMigrationAsync("CompanySettings", "WhatsAppSettingsJson", "TEXT");
                }
            }
            catch (Exception ex) { _errors.Add("WhatsAppSettingsJson column: " + ex.Message); }
        }

    }
}
