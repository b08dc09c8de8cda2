/*
 * Holds the upgrade service's static data and small SQL builders, plus the result and definition
 * types its upgrade steps pass around. Two index tables describe the same read indexes for each
 * provider. The SQL Server entries keep the index name apart from the statement, while every
 * SQLite statement carries IF NOT EXISTS and can be re-run. On SQL Server the customer indexes on
 * Sales and Returns are filtered to non-null CustomerId; the SQLite ones cover all rows. The
 * permission helpers and TrackColumn pass their state by ref, so results land in the caller's own
 * lists and sets.
 */
using System.Collections.Generic;

namespace pos_app.Data.Upgrade
{
    /// <summary>
    /// Central service responsible for database upgrades and migrations
    /// Supports: SQLite and SQL Server
    /// </summary>
    public partial class DatabaseUpgradeService
    {
        // Hot-path indexes for SQL Server: table, index name and the statement that creates it.
        private static readonly (string Table, string Index, string CreateSql)[] SqlServerHotPathIndexes =
        [
            ("Customers", "IX_Customers_UpdatedAt",
             "CREATE NONCLUSTERED INDEX IX_Customers_UpdatedAt ON Customers (UpdatedAt DESC)"),
            ("Suppliers", "IX_Suppliers_UpdatedAt",
             "CREATE NONCLUSTERED INDEX IX_Suppliers_UpdatedAt ON Suppliers (UpdatedAt DESC)"),
            ("CustomerTransactions", "IX_CustomerTransactions_CustomerId_Date",
             "CREATE NONCLUSTERED INDEX IX_CustomerTransactions_CustomerId_Date ON CustomerTransactions (CustomerId, TransactionDate DESC)"),
            ("SupplierTransactions", "IX_SupplierTransactions_SupplierId_Date",
             "CREATE NONCLUSTERED INDEX IX_SupplierTransactions_SupplierId_Date ON SupplierTransactions (SupplierId, TransactionDate DESC)"),
            ("Sales", "IX_Sales_CustomerId_Date",
             "CREATE NONCLUSTERED INDEX IX_Sales_CustomerId_Date ON Sales (CustomerId, SaleDate DESC) WHERE CustomerId IS NOT NULL"),
            ("Returns", "IX_Returns_CustomerId_Date",
             "CREATE NONCLUSTERED INDEX IX_Returns_CustomerId_Date ON Returns (CustomerId, ReturnDate DESC) WHERE CustomerId IS NOT NULL"),
            ("Sales", "IX_Sales_SaleDate",
             "CREATE NONCLUSTERED INDEX IX_Sales_SaleDate ON Sales (SaleDate DESC)"),
            ("Returns", "IX_Returns_ReturnDate",
             "CREATE NONCLUSTERED INDEX IX_Returns_ReturnDate ON Returns (ReturnDate DESC)"),
            ("Purchases", "IX_Purchases_SupplierId_Date",
             "CREATE NONCLUSTERED INDEX IX_Purchases_SupplierId_Date ON Purchases (SupplierId, PurchaseDate DESC)"),
            ("PurchaseReturns", "IX_PurchaseReturns_SupplierId_Date",
             "CREATE NONCLUSTERED INDEX IX_PurchaseReturns_SupplierId_Date ON PurchaseReturns (SupplierId, ReturnDate DESC)"),
            ("Sales", "IX_Sales_UserId_SaleDate",
             "CREATE NONCLUSTERED INDEX IX_Sales_UserId_SaleDate ON Sales (UserId, SaleDate DESC)"),
            ("Returns", "IX_Returns_UserId_ReturnDate",
             "CREATE NONCLUSTERED INDEX IX_Returns_UserId_ReturnDate ON Returns (UserId, ReturnDate DESC)"),
            ("Purchases", "IX_Purchases_UserId_PurchaseDate",
             "CREATE NONCLUSTERED INDEX IX_Purchases_UserId_PurchaseDate ON Purchases (UserId, PurchaseDate DESC)"),
            ("PurchaseReturns", "IX_PurchaseReturns_UserId_ReturnDate",
             "CREATE NONCLUSTERED INDEX IX_PurchaseReturns_UserId_ReturnDate ON PurchaseReturns (UserId, ReturnDate DESC)"),
            ("StockTransfers", "IX_StockTransfers_UserId_TransferDate",
             "CREATE NONCLUSTERED INDEX IX_StockTransfers_UserId_TransferDate ON StockTransfers (UserId, TransferDate DESC)"),
            ("CustomerTransactions", "IX_CustomerTransactions_Type_Date",
             "CREATE NONCLUSTERED INDEX IX_CustomerTransactions_Type_Date ON CustomerTransactions (TransactionType, TransactionDate DESC)"),
            ("SupplierTransactions", "IX_SupplierTransactions_Type_Date",
             "CREATE NONCLUSTERED INDEX IX_SupplierTransactions_Type_Date ON SupplierTransactions (TransactionType, TransactionDate DESC)"),
            ("Expenses", "IX_Expenses_Date",
             "CREATE NONCLUSTERED INDEX IX_Expenses_Date ON Expenses (ExpenseDate DESC)"),
            ("ReturnItems", "IX_ReturnItems_ReturnId",
             "CREATE NONCLUSTERED INDEX IX_ReturnItems_ReturnId ON ReturnItems (ReturnId)"),
            ("PurchaseItems", "IX_PurchaseItems_PurchaseId",
             "CREATE NONCLUSTERED INDEX IX_PurchaseItems_PurchaseId ON PurchaseItems (PurchaseId)"),
            ("PurchaseReturnItems", "IX_PurchaseReturnItems_PurchaseReturnId",
             "CREATE NONCLUSTERED INDEX IX_PurchaseReturnItems_PurchaseReturnId ON PurchaseReturnItems (PurchaseReturnId)"),
            ("SaleItems", "IX_SaleItems_SaleId",
             "CREATE NONCLUSTERED INDEX IX_SaleItems_SaleId ON SaleItems (SaleId)"),
            ("SaleItems", "IX_SaleItems_ProductId",
             "CREATE NONCLUSTERED INDEX IX_SaleItems_ProductId ON SaleItems (ProductId)"),
            ("SaleItems", "IX_SaleItems_ProductBarcode",
             "CREATE NONCLUSTERED INDEX IX_SaleItems_ProductBarcode ON SaleItems (ProductBarcode)"),
            ("SaleItems", "IX_SaleItems_SaleId_ProductId",
             "CREATE NONCLUSTERED INDEX IX_SaleItems_SaleId_ProductId ON SaleItems (SaleId, ProductId)"),
            ("SaleItems", "IX_SaleItems_CardId",
             "CREATE NONCLUSTERED INDEX IX_SaleItems_CardId ON SaleItems (CardId)"),
            ("ReturnItems", "IX_ReturnItems_ProductId",
             "CREATE NONCLUSTERED INDEX IX_ReturnItems_ProductId ON ReturnItems (ProductId)"),
            ("ReturnItems", "IX_ReturnItems_ProductBarcode",
             "CREATE NONCLUSTERED INDEX IX_ReturnItems_ProductBarcode ON ReturnItems (ProductBarcode)"),
            ("ReturnItems", "IX_ReturnItems_ReturnId_ProductId",
             "CREATE NONCLUSTERED INDEX IX_ReturnItems_ReturnId_ProductId ON ReturnItems (ReturnId, ProductId)"),
            ("PurchaseItems", "IX_PurchaseItems_ProductId",
             "CREATE NONCLUSTERED INDEX IX_PurchaseItems_ProductId ON PurchaseItems (ProductId)"),
            ("PurchaseItems", "IX_PurchaseItems_ProductBarcode",
             "CREATE NONCLUSTERED INDEX IX_PurchaseItems_ProductBarcode ON PurchaseItems (ProductBarcode)"),
            ("PurchaseItems", "IX_PurchaseItems_PurchaseId_ProductId",
             "CREATE NONCLUSTERED INDEX IX_PurchaseItems_PurchaseId_ProductId ON PurchaseItems (PurchaseId, ProductId)"),
            ("PurchaseReturnItems", "IX_PurchaseReturnItems_ProductId",
             "CREATE NONCLUSTERED INDEX IX_PurchaseReturnItems_ProductId ON PurchaseReturnItems (ProductId)"),
            ("PurchaseReturnItems", "IX_PurchaseReturnItems_ProductBarcode",
             "CREATE NONCLUSTERED INDEX IX_PurchaseReturnItems_ProductBarcode ON PurchaseReturnItems (ProductBarcode)"),
            ("PurchaseReturnItems", "IX_PurchaseReturnItems_PurchaseReturnId_ProductId",
             "CREATE NONCLUSTERED INDEX IX_PurchaseReturnItems_PurchaseReturnId_ProductId ON PurchaseReturnItems (PurchaseReturnId, ProductId)"),
            ("CustomerTransactions", "IX_CustomerTransactions_SaleId",
             "CREATE NONCLUSTERED INDEX IX_CustomerTransactions_SaleId ON CustomerTransactions (SaleId)"),
            ("CustomerTransactions", "IX_CustomerTransactions_ReturnId",
             "CREATE NONCLUSTERED INDEX IX_CustomerTransactions_ReturnId ON CustomerTransactions (ReturnId)"),
            ("ProductVariants", "IX_ProductVariants_ProductId",
             "CREATE NONCLUSTERED INDEX IX_ProductVariants_ProductId ON ProductVariants (ProductId)"),
            ("Expenses", "UX_Expenses_Recurring",
             "CREATE UNIQUE NONCLUSTERED INDEX UX_Expenses_Recurring ON Expenses (RecurringExpenseId, RecurringPeriod) WHERE RecurringExpenseId IS NOT NULL"),
        ];

        // SQLite equivalents of the indexes above. Keep these idempotent (IF NOT EXISTS)
        // and keep the index names identical to the SQL Server set for parity.
        private static readonly (string Table, string CreateSql)[] SqliteHotPathIndexes =
        [
            ("Expenses",
             "CREATE UNIQUE INDEX IF NOT EXISTS UX_Expenses_Recurring ON Expenses(RecurringExpenseId, RecurringPeriod) WHERE RecurringExpenseId IS NOT NULL"),
            ("Customers",
             "CREATE INDEX IF NOT EXISTS IX_Customers_UpdatedAt ON Customers(UpdatedAt DESC)"),
            ("Suppliers",
             "CREATE INDEX IF NOT EXISTS IX_Suppliers_UpdatedAt ON Suppliers(UpdatedAt DESC)"),
            ("CustomerTransactions",
             "CREATE INDEX IF NOT EXISTS IX_CustomerTransactions_CustomerId_Date ON CustomerTransactions(CustomerId, TransactionDate DESC)"),
            ("SupplierTransactions",
             "CREATE INDEX IF NOT EXISTS IX_SupplierTransactions_SupplierId_Date ON SupplierTransactions(SupplierId, TransactionDate DESC)"),
            ("Sales",
             "CREATE INDEX IF NOT EXISTS IX_Sales_CustomerId_Date ON Sales(CustomerId, SaleDate DESC)"),
            ("Returns",
             "CREATE INDEX IF NOT EXISTS IX_Returns_CustomerId_Date ON Returns(CustomerId, ReturnDate DESC)"),
            ("Sales", "CREATE INDEX IF NOT EXISTS IX_Sales_SaleDate ON Sales(SaleDate DESC)"),
            ("Returns", "CREATE INDEX IF NOT EXISTS IX_Returns_ReturnDate ON Returns(ReturnDate DESC)"),
            ("Purchases",
             "CREATE INDEX IF NOT EXISTS IX_Purchases_SupplierId_Date ON Purchases(SupplierId, PurchaseDate DESC)"),
            ("PurchaseReturns",
             "CREATE INDEX IF NOT EXISTS IX_PurchaseReturns_SupplierId_Date ON PurchaseReturns(SupplierId, ReturnDate DESC)"),
            ("Sales",
             "CREATE INDEX IF NOT EXISTS IX_Sales_UserId_SaleDate ON Sales(UserId, SaleDate DESC)"),
            ("Returns",
             "CREATE INDEX IF NOT EXISTS IX_Returns_UserId_ReturnDate ON Returns(UserId, ReturnDate DESC)"),
            ("Purchases",
             "CREATE INDEX IF NOT EXISTS IX_Purchases_UserId_PurchaseDate ON Purchases(UserId, PurchaseDate DESC)"),
            ("PurchaseReturns",
             "CREATE INDEX IF NOT EXISTS IX_PurchaseReturns_UserId_ReturnDate ON PurchaseReturns(UserId, ReturnDate DESC)"),
            ("StockTransfers",
             "CREATE INDEX IF NOT EXISTS IX_StockTransfers_UserId_TransferDate ON StockTransfers(UserId, TransferDate DESC)"),
            ("CustomerTransactions",
             "CREATE INDEX IF NOT EXISTS IX_CustomerTransactions_Type_Date ON CustomerTransactions(TransactionType, TransactionDate DESC)"),
            ("SupplierTransactions",
             "CREATE INDEX IF NOT EXISTS IX_SupplierTransactions_Type_Date ON SupplierTransactions(TransactionType, TransactionDate DESC)"),
            ("Expenses",
             "CREATE INDEX IF NOT EXISTS IX_Expenses_Date ON Expenses(ExpenseDate DESC)"),
            ("ReturnItems",
             "CREATE INDEX IF NOT EXISTS IX_ReturnItems_ReturnId ON ReturnItems(ReturnId)"),
            ("PurchaseItems",
             "CREATE INDEX IF NOT EXISTS IX_PurchaseItems_PurchaseId ON PurchaseItems(PurchaseId)"),
            ("PurchaseReturnItems",
             "CREATE INDEX IF NOT EXISTS IX_PurchaseReturnItems_PurchaseReturnId ON PurchaseReturnItems(PurchaseReturnId)"),
            ("SaleItems",
             "CREATE INDEX IF NOT EXISTS IX_SaleItems_SaleId ON SaleItems(SaleId)"),
            ("SaleItems",
             "CREATE INDEX IF NOT EXISTS IX_SaleItems_ProductId ON SaleItems(ProductId)"),
            ("SaleItems",
             "CREATE INDEX IF NOT EXISTS IX_SaleItems_ProductBarcode ON SaleItems(ProductBarcode)"),
            ("SaleItems",
             "CREATE INDEX IF NOT EXISTS IX_SaleItems_SaleId_ProductId ON SaleItems(SaleId, ProductId)"),
            ("SaleItems",
             "CREATE INDEX IF NOT EXISTS IX_SaleItems_CardId ON SaleItems(CardId)"),
            ("ReturnItems",
             "CREATE INDEX IF NOT EXISTS IX_ReturnItems_ProductId ON ReturnItems(ProductId)"),
            ("ReturnItems",
             "CREATE INDEX IF NOT EXISTS IX_ReturnItems_ProductBarcode ON ReturnItems(ProductBarcode)"),
            ("ReturnItems",
             "CREATE INDEX IF NOT EXISTS IX_ReturnItems_ReturnId_ProductId ON ReturnItems(ReturnId, ProductId)"),
            ("PurchaseItems",
             "CREATE INDEX IF NOT EXISTS IX_PurchaseItems_ProductId ON PurchaseItems(ProductId)"),
            ("PurchaseItems",
             "CREATE INDEX IF NOT EXISTS IX_PurchaseItems_ProductBarcode ON PurchaseItems(ProductBarcode)"),
            ("PurchaseItems",
             "CREATE INDEX IF NOT EXISTS IX_PurchaseItems_PurchaseId_ProductId ON PurchaseItems(PurchaseId, ProductId)"),
            ("PurchaseReturnItems",
             "CREATE INDEX IF NOT EXISTS IX_PurchaseReturnItems_ProductId ON PurchaseReturnItems(ProductId)"),
            ("PurchaseReturnItems",
             "CREATE INDEX IF NOT EXISTS IX_PurchaseReturnItems_ProductBarcode ON PurchaseReturnItems(ProductBarcode)"),
            ("PurchaseReturnItems",
             "CREATE INDEX IF NOT EXISTS IX_PurchaseReturnItems_PurchaseReturnId_ProductId ON PurchaseReturnItems(PurchaseReturnId, ProductId)"),
            ("CustomerTransactions",
             "CREATE INDEX IF NOT EXISTS IX_CustomerTransactions_SaleId ON CustomerTransactions(SaleId)"),
            ("CustomerTransactions",
             "CREATE INDEX IF NOT EXISTS IX_CustomerTransactions_ReturnId ON CustomerTransactions(ReturnId)"),
            ("ProductVariants",
             "CREATE INDEX IF NOT EXISTS IX_ProductVariants_ProductId ON ProductVariants(ProductId)"),
        ];

        // Every migration that ships with the app, on either provider.
        internal static readonly string[] AllMigrationIds =
        [
            "20251128111902_InitialCreate", "20251130052023_AddReturnPermissions",
            "20260116182613_AddMinimumQuantityToProducts", "20260121080444_AddProductVariants",
            "20260122084829_AddProductPackaging", "20260122094048_FixPackagingBarcodeIndex",
            "20260122101148_AddPackagingToSaleItem", "20260127073018_AddPackagingToPurchaseItem",
            "20260203104546_AddCardsSystem", "20260206172422_AddTreasurySystem",
            "20260328020715_AddDiscountToSales", "20260328123036_AddServiceIdToPurchaseAndPurchaseReturn",
            "20260329000619_AddDrawerFloat", "20260329005016_AddDefaultDrawerFloatToUser",
            "20260329064314_AddUserIdToPurchasesAndSupplierTransactions", "20260329112247_AddStockTransferTables",
            "20260329121442_AddBranchesTable", "20260329145104_AddTransferTypeToStockTransfers",
            "20260330035914_AddPackagingDefaultsToCompanySettings", "20260331011119_AddExpiryDateToProducts",
            "20260331214213_AddEmployeeSettingsTable", "20260503111236_AddOilChangeFeature",
            "20260507000000_AddWhatsAppSettingsJson", "20260515000000_AddDPaySupport",
            "20260710233853_AddExpensePaymentMethod", "20260712065026_AddSplitPaymentToPurchasesAndTransactions",
            "20260712223058_AddExpiryReminderDaysToProducts", "20260713021737_AddIsActiveToServices",
            "20260728225647_AddStocktakeCountedByAndStatus", "20260729154325_AddMobileUserEntities",
            "20260810002619_AddDamagedGoods", "20260814155154_AddIsActiveToProductPackagings",
            "20260816121746_AddCustomShortagesEntity", "20260817063747_AddProductBarcodesTable",
            "20260818220109_AddAiPurchaseEntry", "20260819001642_AddAiScanCaptures",
            "20260917064024_AddPackagingPurchaseVisibilityAndLockedMargin", "20260917125718_AddPackagingPriceLock",
            "20260918104558_AddPackagingPurchasesDefault", "20260924075939_AddProductPulses",
            "20260924083234_AddPriceRoundingValue", "20260924100408_AddMobileUserLinkedUser",
            "20260925000352_AddSalesPaymentReferenceUniqueIndex", "20260925061658_AddStocktakeStockAtCount",
            "20261002233949_AddProductReorderBoxes", "20261017012818_AddRecurringExpenses",
            "20261017085656_AddRecurringExpensePostHour", "20261017191551_AddProductExpectations",
            "20261019094739_AddStocktakeDevices", "20261019141137_AddStocktakeReplacedCounts",
            "20261022162334_AddStocktakeDeviceSupervisor", "20261106091751_AddDeviceAnchors",
            "20261107063951_AddProductPulseOrders", "20261124001051_AddDeletedDocuments",
            "20261124220640_AddDrawerAdjustments"
        ];

        // How long to wait for the migration-history lock.
        internal static int UpgradeLockWaitMs = 60_000;

        /// <summary>
        /// Four SaleItems statements in SQLite form. Each name and column list matches an entry in
        /// SqliteHotPathIndexes, and IF NOT EXISTS means that running both lists creates each index
        /// once and leaves later runs with nothing to do.
        /// </summary>
        private static readonly string[] SaleItemsIndexes =
        [
            "CREATE INDEX IF NOT EXISTS IX_SaleItems_SaleId ON SaleItems(SaleId)",
            "CREATE INDEX IF NOT EXISTS IX_SaleItems_ProductId ON SaleItems(ProductId)",
            "CREATE INDEX IF NOT EXISTS IX_SaleItems_CardId ON SaleItems(CardId)",
            "CREATE INDEX IF NOT EXISTS IX_SaleItems_ProductBarcode ON SaleItems(ProductBarcode)"
        ];

        /// <summary>
        /// Returns one ALTER TABLE statement that adds a boolean permission column to
        /// MobileUserPermissions, in the dialect chosen by state.isSqlServer, which is the only
        /// part of state it reads. For example, "CanX" with defaultValueOn true gives "ALTER TABLE
        /// MobileUserPermissions ADD CanX BIT NOT NULL DEFAULT 1" on SQL Server and "ALTER TABLE
        /// MobileUserPermissions ADD COLUMN CanX INTEGER NOT NULL DEFAULT 1" on SQLite.
        /// </summary>
        private static string BuildPermissionColumnSql(
            string columnName,
            bool defaultValueOn,
            ref PermissionColumnState state)
        {
            // The flag becomes 1 or 0 because both dialects store the boolean as a number: BIT on
            // SQL Server and INTEGER on SQLite.
            int onValue = defaultValueOn ? 1 : 0;
            // The DEFAULT lets a NOT NULL column be added to a table that already has rows. SQLite
            // rejects a NOT NULL column added without a non-null default, and SQL Server fills
            // existing rows with the default. The column name goes into the text as given, so it
            // must be an identifier that both providers accept.
            return state.isSqlServer
                ? $"ALTER TABLE MobileUserPermissions ADD {columnName} BIT NOT NULL DEFAULT {onValue}"
                : $"ALTER TABLE MobileUserPermissions ADD COLUMN {columnName} INTEGER NOT NULL DEFAULT {onValue}";
        }

        /// <summary>
        /// Appends the definition of one permission column to state.columns; nothing runs against
        /// the database here. Because state is passed by ref, the entry lands in the caller's list,
        /// which must already exist or Add throws a NullReferenceException. Calling twice with the
        /// same name adds two entries, since a List keeps duplicates.
        /// </summary>
        private static void AddPermissionColumn(
            string columnName,
            bool defaultValueOn,
            ref PermissionColumnState state)
        {
            // The table is fixed to MobileUserPermissions so that it matches the table named in
            // the ALTER statement built alongside it.
            state.columns.Add(new ColumnDefinition(
                "MobileUserPermissions",
                columnName,
                BuildPermissionColumnSql(columnName, defaultValueOn, ref state)));
        }

        /// <summary>
        /// Records that a table and one of its columns belong to the expected schema, adding to the
        /// caller's two sets through ref. Both sets must be created beforehand. Repeat calls for
        /// the same table or column leave the sets unchanged, because a HashSet ignores duplicates,
        /// so columns can be tracked in any order and more than once.
        /// </summary>
        private static void TrackColumn(string table, string column, ref SchemaAccumulator acc)
        {
            // A table appears once, however many of its columns are tracked.
            acc.tables.Add(table);
            // Columns are stored under the key ColumnKey builds from both table and column, not
            // under the column name alone, so any lookup into this set must build its key the same
            // way.
            acc.columns.Add(ColumnKey(table, column));
        }

        /// <summary>
        /// A mutable struct that carries the provider choice in and the collected column
        /// definitions out. Because it is a value type, the helpers take it by ref so that they
        /// work on the caller's copy rather than a private one.
        /// </summary>
        private struct PermissionColumnState
        {
            /// <summary>
            /// True selects the SQL Server statement form; false selects the SQLite form.
            /// </summary>
            public bool isSqlServer;
            /// <summary>
            /// Null in a default-initialised struct; the caller must assign a list before
            /// AddPermissionColumn is called.
            /// </summary>
            public List<ColumnDefinition> columns;
        }

        /// <summary>
        /// A pair of sets filled by TrackColumn. Like PermissionColumnState it is passed by ref,
        /// and the caller must create both sets before use.
        /// </summary>
        private struct SchemaAccumulator
        {
            /// <summary>
            /// Table names, one entry each.
            /// </summary>
            public HashSet<string> tables;
            /// <summary>
            /// Combined table-and-column keys produced by ColumnKey.
            /// </summary>
            public HashSet<string> columns;
        }
    }

    /// <summary>
    /// Result of a database upgrade operation
    /// </summary>
    public class UpgradeResult
    {
        /// <summary>
        /// The setter is private and only the constructor assigns it, so a result never changes
        /// after it is created.
        /// </summary>
        public bool IsSuccess { get; private set; }
        /// <summary>
        /// Empty by default for a success; for a failure it holds whatever the caller passed, with
        /// no null check here.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Private, so results can only be made through Success and Failure, which fix the value of
        /// IsSuccess.
        /// </summary>
        private UpgradeResult(bool success, string message)
        {
            IsSuccess = success;
            Message = message;
        }

        /// <summary>
        /// The message is optional here and is "" when omitted.
        /// </summary>
        public static UpgradeResult Success(string message = "")
            => new(true, message);

        /// <summary>
        /// Failure has no default message, so every call site must supply one.
        /// </summary>
        public static UpgradeResult Failure(string message)
            => new(false, message);
    }

    /// <summary>
    /// Table definition for upgrades
    /// </summary>
    public class TableDefinition
    {
        /// <summary>
        /// Get-only, so the name and create statement are set once in the constructor and never
        /// change.
        /// </summary>
        public string Name { get; }
        public string CreateSql { get; }

        /// <summary>
        /// No validation: null or empty arguments are stored as given.
        /// </summary>
        public TableDefinition(string name, string createSql)
        {
            Name = name;
            CreateSql = createSql;
        }
    }

    /// <summary>
    /// Column definition for upgrades
    /// </summary>
    public class ColumnDefinition
    {
        /// <summary>
        /// The table the column belongs to; AddPermissionColumn always sets MobileUserPermissions.
        /// </summary>
        public string Table { get; }
        public string Column { get; }
        /// <summary>
        /// The full provider-specific ALTER statement, as built by BuildPermissionColumnSql for
        /// permission columns.
        /// </summary>
        public string AddSql { get; }

        /// <summary>
        /// Stores the arguments unchanged and does not check that AddSql names the same table and
        /// column, so keeping the three consistent is up to the caller.
        /// </summary>
        public ColumnDefinition(string table, string column, string addSql)
        {
            Table = table;
            Column = column;
            AddSql = addSql;
        }
    }
}
