/*
 * Assembles the list of TableDefinition entries that describe every table the point-of-sale schema
 * expects. Each entry pairs a table name with the script that creates it. GetRequiredTables reads
 * the _isSqlServer field once and fills the list from one of two branches. The SQL Server branch
 * uses T-SQL with IDENTITY keys, DECIMAL money and GETDATE defaults. The SQLite branch uses
 * AUTOINCREMENT keys, decimals kept as quoted TEXT and datetime('now') defaults. Some scripts
 * carry their own existence guards, seed rows or trailing CREATE INDEX statements, while others
 * are a bare CREATE TABLE that errors if the table already exists; the method only builds text and
 * runs no SQL itself.
 */
using System;
using System.Collections.Generic;

namespace pos_app.Data.Upgrade
{
    public partial class DatabaseUpgradeService
    {
        /// <summary>
        /// 📋 قائمة الجداول المطلوبة في قاعدة البيانات
        /// بصيغة SQL Server أو SQLite حسب نوع قاعدة البيانات.
        /// </summary>
        private List<TableDefinition> GetRequiredTables()
        {
            // A new list is created on every call, so a caller that adds, removes or reorders
            // entries never changes what the next call returns. Entries are appended in source
            // order and returned in that order. Several scripts declare foreign keys to tables
            // added earlier in the same branch. On SQL Server they also reference tables such as
            // Products, Sales, Suppliers, Users and Customers that this branch never adds. SQL
            // Server rejects a FOREIGN KEY to a table that does not exist, so those tables must
            // already be present when these scripts run.
            var tables = new List<TableDefinition>();

            // The two branches are not mirror images. The SQL Server list starts at Categories and
            // holds only the feature tables. The SQLite list also holds the core tables
            // (CompanySettings, Customers, Products, Sales, Purchases and the rest). Types differ
            // by engine: money is DECIMAL on the server but REAL or quoted TEXT on SQLite, flags
            // are BIT versus INTEGER 0/1, and timestamps are DATETIME2 versus text. Adding a
            // column to one branch without its counterpart leaves the two databases with different
            // shapes.
            if (_isSqlServer)
            {
                // SQL Server - الجداول بصيغة SQL Server
                tables.Add(new TableDefinition("Categories", @"
                    CREATE TABLE Categories (
                        Id INT IDENTITY(1,1) PRIMARY KEY,
                        Name NVARCHAR(100) NOT NULL,
                        SortOrder INT NOT NULL DEFAULT 0,
                        CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                        UpdatedAt DATETIME2 NOT NULL DEFAULT GETDATE()
                    )"));

                // Each variant belongs to exactly one product. ON DELETE CASCADE removes a
                // product's variants in the same statement that deletes the product. The UNIQUE
                // constraint covers Barcode alone, so a barcode can belong to only one variant
                // across all products, and inserting a second variant with that barcode raises a
                // constraint error. SoldQuantity is an INT starting at 0, so fractional sold
                // amounts cannot be held here. The script is a semicolon-separated batch; the two
                // CREATE INDEX statements depend on the CREATE TABLE before them succeeding.
                tables.Add(new TableDefinition("ProductVariants", @"
                    CREATE TABLE ProductVariants (
                        Id INT IDENTITY(1,1) PRIMARY KEY,
                        ProductId INT NOT NULL,
                        Barcode NVARCHAR(50) NOT NULL,
                        VariantName NVARCHAR(100) NULL,
                        SoldQuantity INT NOT NULL DEFAULT 0,
                        CONSTRAINT FK_ProductVariants_Products FOREIGN KEY (ProductId) REFERENCES Products(Id) ON DELETE CASCADE,
                        CONSTRAINT UQ_ProductVariants_Barcode UNIQUE (Barcode)
                    );
                    CREATE INDEX IX_ProductVariants_ProductId ON ProductVariants(ProductId);
                    CREATE INDEX IX_ProductVariants_Barcode ON ProductVariants(Barcode);
                "));

                // UnitsCount defaults to 1, so a packaging inserted without a count describes a
                // single unit. SalePrice is DECIMAL(18,2), not the DECIMAL(18,3) used by most
                // money columns in this list. SQL Server therefore rounds a three-decimal price
                // when storing it: 1.125 is kept as 1.13. Barcode is nullable and not unique, so
                // several packagings may share one barcode or have none. IsDefault and
                // IsDefaultPurchases are plain bits with no uniqueness rule, so the schema lets
                // two rows of one product both carry the flag. The composite index on (ProductId,
                // IsDefault) serves lookups of a product's flagged row.
                tables.Add(new TableDefinition("ProductPackagings", @"
                    CREATE TABLE ProductPackagings (
                        Id INT IDENTITY(1,1) PRIMARY KEY,
                        ProductId INT NOT NULL,
                        Name NVARCHAR(50) NOT NULL,
                        UnitsCount INT NOT NULL DEFAULT 1,
                        SalePrice DECIMAL(18,2) NOT NULL DEFAULT 0,
                        Barcode NVARCHAR(50) NULL,
                        IsDefault BIT NOT NULL DEFAULT 0,
                        SortOrder INT NOT NULL DEFAULT 0,
                        IsActive BIT NOT NULL DEFAULT 1,
                        ShowInPurchases BIT NOT NULL DEFAULT 1,
                        LockedMargin DECIMAL(18,2) NULL,
                        PriceLocked BIT NOT NULL DEFAULT 0,
                        IsDefaultPurchases BIT NOT NULL DEFAULT 0,
                        CONSTRAINT FK_ProductPackagings_Products FOREIGN KEY (ProductId) REFERENCES Products(Id) ON DELETE CASCADE
                    );
                    CREATE INDEX IX_ProductPackagings_ProductId ON ProductPackagings(ProductId);
                    CREATE INDEX IX_ProductPackagings_Barcode ON ProductPackagings(Barcode);
                    CREATE INDEX IX_ProductPackagings_ProductId_IsDefault ON ProductPackagings(ProductId, IsDefault);
                "));

                // This foreign key, unlike the ones on ProductVariants and ProductPackagings, has
                // no ON DELETE clause, so SQL Server's default NO ACTION applies. Deleting a
                // product that still has barcode rows fails until those rows are removed. Barcode
                // is indexed but not unique, so one value may appear on several products or twice
                // on the same product. Barcode allows 100 characters, twice the 50 allowed in
                // ProductVariants. Source and IsActive both default to 1. Both timestamps are set
                // from the server's local clock on insert only.
                tables.Add(new TableDefinition("ProductBarcodes", @"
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
                    CREATE INDEX IX_ProductBarcodes_Barcode ON ProductBarcodes(Barcode);
                    CREATE INDEX IX_ProductBarcodes_ProductId ON ProductBarcodes(ProductId);
                "));

                // The unique index on (SupplierId, SupplierCode) lets different suppliers reuse a
                // code while forbidding one supplier from mapping the same code twice. For
                // example, supplier 4 with code "A1" and supplier 7 with code "A1" can coexist,
                // but a second row for supplier 4 with "A1" fails. Both foreign keys use NO
                // ACTION, so a supplier or product cannot be deleted while a mapping points at it.
                // LastPackPrice keeps three decimals and PackagingUnits defaults to 1.
                // TimesConfirmed starts at 0, and nothing in the schema increments it.
                tables.Add(new TableDefinition("SupplierProductCodes", @"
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
                    );
                    CREATE UNIQUE INDEX IX_SupplierProductCodes_Supplier_Code ON SupplierProductCodes(SupplierId, SupplierCode);
                    CREATE INDEX IX_SupplierProductCodes_ProductId ON SupplierProductCodes(ProductId);
                "));

                // Status is an integer starting at 0, and the schema attaches no meaning to its
                // values. The index on (SupplierId, Status) serves queries that filter one
                // supplier's drafts by status. PurchaseId is nullable and has no foreign key, so
                // it can stay NULL, and the database does not check that a non-null value matches
                // an existing purchase. PaperTotal is DECIMAL(18,3) and PaperUnits an INT, both
                // defaulting to 0. InvoiceDate falls back to GETDATE, the server's local time,
                // when no value is given.
                tables.Add(new TableDefinition("AiPurchaseDrafts", @"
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
                    );
                    CREATE INDEX IX_AiPurchaseDrafts_Supplier_Status ON AiPurchaseDrafts(SupplierId, Status);
                "));

                // Lines point at their draft through DraftId with no cascade, so a draft cannot be
                // deleted while any line still references it; the lines must go first. LineIndex
                // is required but not unique, so one draft may hold two lines with the same index.
                // Quantity, the prices, LineTotal and MatchScore are DECIMAL(18,3). LineTotal is
                // stored as written and is not derived from Quantity and PackPrice by the
                // database. SuggestedProductId, ConfirmedProductId and AltProductIds carry no
                // foreign keys; AltProductIds is free text of up to 200 characters.
                tables.Add(new TableDefinition("AiPurchaseDraftLines", @"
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
                    );
                    CREATE INDEX IX_AiPurchaseDraftLines_DraftId ON AiPurchaseDraftLines(DraftId);
                "));

                // Rows are grouped per supplier by BatchNo and ordered inside a batch by
                // ScanOrder. The composite index on (SupplierId, BatchNo) lets one batch be read
                // back by both keys together. ProductId and ProductName are nullable, so a barcode
                // that matched no product can still be stored. ScanCount defaults to 1 and
                // IsProcessed to 0. Nothing makes (SupplierId, BatchNo, ScanOrder) unique, so a
                // repeated scan order within a batch is accepted. Only SupplierId is backed by a
                // foreign key.
                tables.Add(new TableDefinition("AiScanCaptures", @"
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
                    );
                    CREATE INDEX IX_AiScanCaptures_Supplier_Batch ON AiScanCaptures(SupplierId, BatchNo);
                "));

                // 🆕 سجلات الدرج اليومية
                tables.Add(new TableDefinition("CashRegisterSessions", @"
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
                        DrawerFloat DECIMAL(18,3) NOT NULL DEFAULT 0,
                        Notes NVARCHAR(500) NULL,
                        CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                        FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE SET NULL
                    );
                    CREATE INDEX IX_CashRegisterSessions_UserId ON CashRegisterSessions(UserId);
                    CREATE INDEX IX_CashRegisterSessions_PeriodEnd ON CashRegisterSessions(PeriodEnd);
                    CREATE INDEX IX_CashRegisterSessions_CreatedAt ON CashRegisterSessions(CreatedAt);
                "));

                // 🆕 نظام الأرصدة
                tables.Add(new TableDefinition("TelecomCompanies", @"
                    CREATE TABLE TelecomCompanies (
                        Id INT IDENTITY(1,1) PRIMARY KEY,
                        NameAr NVARCHAR(100) NOT NULL,
                        NameEn NVARCHAR(100) NOT NULL,
                        PrimaryColor NVARCHAR(20) NOT NULL DEFAULT '#22C55E',
                        SecondaryColor NVARCHAR(20) NOT NULL DEFAULT '#16A34A',
                        IconText NVARCHAR(10) NOT NULL,
                        DisplayOrder INT NOT NULL DEFAULT 0,
                        IsActive BIT NOT NULL DEFAULT 1,
                        CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                        CONSTRAINT UQ_TelecomCompanies_NameEn UNIQUE (NameEn)
                    );
                    -- إدخال الشركات الثلاث الافتراضية
                    SET IDENTITY_INSERT TelecomCompanies ON;
                    INSERT INTO TelecomCompanies (Id, NameAr, NameEn, PrimaryColor, SecondaryColor, IconText, DisplayOrder, IsActive)
                    VALUES (1, N'المدار الجديد', 'Almadar', '#22C55E', '#16A34A', N'م', 1, 1);
                    INSERT INTO TelecomCompanies (Id, NameAr, NameEn, PrimaryColor, SecondaryColor, IconText, DisplayOrder, IsActive)
                    VALUES (2, N'ليبيانا', 'Libyana', '#8B5CF6', '#7C3AED', 'L', 2, 1);
                    INSERT INTO TelecomCompanies (Id, NameAr, NameEn, PrimaryColor, SecondaryColor, IconText, DisplayOrder, IsActive)
                    VALUES (3, N'ليبيا للاتصالات', 'LTT', '#3B82F6', '#2563EB', 'LTT', 3, 1);
                    SET IDENTITY_INSERT TelecomCompanies OFF;
                "));

                // Rows here reference TelecomCompanies, whose script inserts three rows with
                // explicit Ids 1 to 3 between SET IDENTITY_INSERT ON and OFF. After that, SQL
                // Server continues new identity values from 4. The unique constraint on
                // (TelecomCompanyId, Value) allows one row per face value per company. Company 1
                // may hold values 5 and 10, a second 10 for company 1 fails, and company 2 may
                // also hold 10. Value and SalePrice have no default and must be supplied;
                // PurchasePrice defaults to 0. The NO ACTION key blocks deleting a company that
                // still has denominations.
                tables.Add(new TableDefinition("CardDenominations", @"
                    CREATE TABLE CardDenominations (
                        Id INT IDENTITY(1,1) PRIMARY KEY,
                        TelecomCompanyId INT NOT NULL,
                        Value DECIMAL(18,3) NOT NULL,
                        SalePrice DECIMAL(18,3) NOT NULL,
                        PurchasePrice DECIMAL(18,3) NOT NULL DEFAULT 0,
                        DisplayOrder INT NOT NULL DEFAULT 0,
                        IsActive BIT NOT NULL DEFAULT 1,
                        CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                        CONSTRAINT FK_CardDenominations_TelecomCompanies FOREIGN KEY (TelecomCompanyId) REFERENCES TelecomCompanies(Id),
                        CONSTRAINT UQ_CardDenominations_Company_Value UNIQUE (TelecomCompanyId, Value)
                    );
                    CREATE INDEX IX_CardDenominations_TelecomCompanyId ON CardDenominations(TelecomCompanyId);
                    CREATE INDEX IX_CardDenominations_IsActive ON CardDenominations(IsActive);
                "));

                // A batch references both a company and a denomination, and the schema does not
                // check that the denomination belongs to that same company. Keeping the pair
                // consistent falls to whatever writes the row. TotalCards and SoldCards are stored
                // counters starting at 0. The database does not recompute them from Cards, so they
                // change only when a writer updates them. ImportedByUserId is nullable but has no
                // ON DELETE SET NULL, so a user who imported a batch cannot be deleted while the
                // batch exists. ImportedAt defaults to the server's local time.
                tables.Add(new TableDefinition("CardBatches", @"
                    CREATE TABLE CardBatches (
                        Id INT IDENTITY(1,1) PRIMARY KEY,
                        TelecomCompanyId INT NOT NULL,
                        CardDenominationId INT NOT NULL,
                        Name NVARCHAR(200) NOT NULL,
                        Description NVARCHAR(500) NULL,
                        TotalCards INT NOT NULL DEFAULT 0,
                        SoldCards INT NOT NULL DEFAULT 0,
                        ImportedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                        ImportedByUserId INT NULL,
                        IsActive BIT NOT NULL DEFAULT 1,
                        CONSTRAINT FK_CardBatches_TelecomCompanies FOREIGN KEY (TelecomCompanyId) REFERENCES TelecomCompanies(Id),
                        CONSTRAINT FK_CardBatches_CardDenominations FOREIGN KEY (CardDenominationId) REFERENCES CardDenominations(Id),
                        CONSTRAINT FK_CardBatches_Users FOREIGN KEY (ImportedByUserId) REFERENCES Users(Id)
                    );
                    CREATE INDEX IX_CardBatches_TelecomCompanyId ON CardBatches(TelecomCompanyId);
                    CREATE INDEX IX_CardBatches_CardDenominationId ON CardBatches(CardDenominationId);
                    CREATE INDEX IX_CardBatches_ImportedAt ON CardBatches(ImportedAt);
                    CREATE INDEX IX_CardBatches_IsActive ON CardBatches(IsActive);
                "));

                // Id is BIGINT rather than INT, so the key can grow past INT's limit of
                // 2,147,483,647. PIN is unique per company through (TelecomCompanyId, PIN):
                // importing the same PIN twice for one company fails, while two companies may hold
                // equal PINs. PIN is text, so "0123" and "123" are different values. Status starts
                // at 0. The composite index on (TelecomCompanyId, CardDenominationId, Status)
                // serves lookups of one company's cards of one value in one status. The
                // reservation and sale columns are nullable and independent of Status in the
                // schema. Every foreign key uses NO ACTION, so referenced batches, users and sales
                // cannot be deleted.
                tables.Add(new TableDefinition("Cards", @"
                    CREATE TABLE Cards (
                        Id BIGINT IDENTITY(1,1) PRIMARY KEY,
                        BatchId INT NOT NULL,
                        TelecomCompanyId INT NOT NULL,
                        CardDenominationId INT NOT NULL,
                        PIN NVARCHAR(50) NOT NULL,
                        Status INT NOT NULL DEFAULT 0,
                        ReservedAt DATETIME2 NULL,
                        ReservedByUserId INT NULL,
                        ReservedByMachineId NVARCHAR(100) NULL,
                        SoldAt DATETIME2 NULL,
                        SoldByUserId INT NULL,
                        SaleId INT NULL,
                        PrintCount INT NOT NULL DEFAULT 0,
                        LastPrintedAt DATETIME2 NULL,
                        CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                        CONSTRAINT FK_Cards_CardBatches FOREIGN KEY (BatchId) REFERENCES CardBatches(Id),
                        CONSTRAINT FK_Cards_TelecomCompanies FOREIGN KEY (TelecomCompanyId) REFERENCES TelecomCompanies(Id),
                        CONSTRAINT FK_Cards_CardDenominations FOREIGN KEY (CardDenominationId) REFERENCES CardDenominations(Id),
                        CONSTRAINT FK_Cards_ReservedByUser FOREIGN KEY (ReservedByUserId) REFERENCES Users(Id),
                        CONSTRAINT FK_Cards_SoldByUser FOREIGN KEY (SoldByUserId) REFERENCES Users(Id),
                        CONSTRAINT FK_Cards_Sales FOREIGN KEY (SaleId) REFERENCES Sales(Id),
                        CONSTRAINT UQ_Cards_Company_PIN UNIQUE (TelecomCompanyId, PIN)
                    );
                    CREATE INDEX IX_Cards_Status ON Cards(Status);
                    CREATE INDEX IX_Cards_Available_Lookup ON Cards(TelecomCompanyId, CardDenominationId, Status);
                    CREATE INDEX IX_Cards_BatchId ON Cards(BatchId);
                    CREATE INDEX IX_Cards_SaleId ON Cards(SaleId);
                    CREATE INDEX IX_Cards_SoldByUserId ON Cards(SoldByUserId);
                    CREATE INDEX IX_Cards_SoldAt ON Cards(SoldAt);
                "));

                // 🆕 نظام التحويل بين الفروع
                tables.Add(new TableDefinition("StockTransfers", @"
                    CREATE TABLE StockTransfers (
                        Id INT IDENTITY(1,1) PRIMARY KEY,
                        TransferNumber NVARCHAR(50) NOT NULL,
                        TransferType NVARCHAR(20) NOT NULL DEFAULT N'خروج',
                        BranchName NVARCHAR(200) NOT NULL,
                        TotalAmount DECIMAL(18,3) NOT NULL DEFAULT 0,
                        TransferDate DATETIME2 NOT NULL DEFAULT GETDATE(),
                        CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                        UpdatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                        Notes NVARCHAR(500) NULL,
                        UserId INT NULL,
                        CONSTRAINT UQ_StockTransfers_TransferNumber UNIQUE (TransferNumber),
                        CONSTRAINT FK_StockTransfers_Users FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE SET NULL
                    );
                    CREATE INDEX IX_StockTransfers_TransferDate ON StockTransfers(TransferDate);
                    CREATE INDEX IX_StockTransfers_UserId ON StockTransfers(UserId);
                "));

                // Items are removed with their transfer through ON DELETE CASCADE. ProductId is
                // nullable and uses NO ACTION, so an item may carry no product, and a product
                // referenced by any item cannot be deleted. ProductBarcode and ProductName are
                // required, so each row keeps its own copy of both. Quantity is FLOAT, an
                // approximate binary type, unlike the DECIMAL prices beside it; fractional amounts
                // such as 0.5 are allowed. PackagingName defaults to the Arabic word for "unit"
                // and PackagingUnits to 1, so an item written without packaging data reads as one
                // single unit. PackagingId has no foreign key.
                tables.Add(new TableDefinition("StockTransferItems", @"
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
                        CONSTRAINT FK_StockTransferItems_StockTransfers FOREIGN KEY (StockTransferId) REFERENCES StockTransfers(Id) ON DELETE CASCADE,
                        CONSTRAINT FK_StockTransferItems_Products FOREIGN KEY (ProductId) REFERENCES Products(Id)
                    );
                    CREATE INDEX IX_StockTransferItems_StockTransferId ON StockTransferItems(StockTransferId);
                    CREATE INDEX IX_StockTransferItems_ProductId ON StockTransferItems(ProductId);
                    CREATE INDEX IX_StockTransferItems_ProductBarcode ON StockTransferItems(ProductBarcode);
                "));

                // Branch names are indexed but not unique, so two branches may share a name.
                // StockTransfers keeps BranchName as text rather than a key into this table, so no
                // foreign key links the two. Renaming a branch here leaves the names stored on
                // past transfers unchanged. IsActive defaults to 1. Both timestamps take the
                // server's local time on insert, and the database does not refresh UpdatedAt on
                // later updates.
                tables.Add(new TableDefinition("Branches", @"
                    CREATE TABLE Branches (
                        Id INT IDENTITY(1,1) PRIMARY KEY,
                        Name NVARCHAR(200) NOT NULL,
                        IsActive BIT NOT NULL DEFAULT 1,
                        CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                        UpdatedAt DATETIME2 NOT NULL DEFAULT GETDATE()
                    );
                    CREATE INDEX IX_Branches_Name ON Branches(Name);
                "));

                // 🆕 المصروفات المتكررة (شهريّاً)
                tables.Add(new TableDefinition("RecurringExpenses", @"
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
                        CONSTRAINT FK_RecurringExpenses_Users FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE SET NULL
                    );
                    CREATE INDEX IX_RecurringExpenses_UserId ON RecurringExpenses(UserId);
                    CREATE INDEX IX_RecurringExpenses_IsActive ON RecurringExpenses(IsActive);
                "));

                // 🆕 نظام التوالف (إتلاف البضاعة)
                tables.Add(new TableDefinition("DamagedGoods", @"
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
                        CONSTRAINT FK_DamagedGoods_Users FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE SET NULL
                    );
                    CREATE INDEX IX_DamagedGoods_DamageDate ON DamagedGoods(DamageDate);
                    CREATE INDEX IX_DamagedGoods_UserId ON DamagedGoods(UserId);
                "));

                // As with StockTransferItems, items cascade away with their parent DamagedGoods
                // row. The nullable ProductId uses NO ACTION, so a product that appears in any
                // damage item cannot be deleted. Reason is required and defaults to the Arabic
                // phrase for "expiry"; IX_DamagedGoodsItems_Reason supports filtering and grouping
                // by it. Quantity is FLOAT while Price and SalePrice are DECIMAL(18,3). Both
                // prices are stored on the row, so later changes to the product do not alter them.
                tables.Add(new TableDefinition("DamagedGoodsItems", @"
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
                        CONSTRAINT FK_DamagedGoodsItems_DamagedGoods FOREIGN KEY (DamagedGoodsId) REFERENCES DamagedGoods(Id) ON DELETE CASCADE,
                        CONSTRAINT FK_DamagedGoodsItems_Products FOREIGN KEY (ProductId) REFERENCES Products(Id)
                    );
                    CREATE INDEX IX_DamagedGoodsItems_DamagedGoodsId ON DamagedGoodsItems(DamagedGoodsId);
                    CREATE INDEX IX_DamagedGoodsItems_ProductId ON DamagedGoodsItems(ProductId);
                    CREATE INDEX IX_DamagedGoodsItems_ProductBarcode ON DamagedGoodsItems(ProductBarcode);
                    CREATE INDEX IX_DamagedGoodsItems_Reason ON DamagedGoodsItems(Reason);
                "));

                // 🆕 إعدادات الموظفين (Settings Push)
                tables.Add(new TableDefinition("EmployeeSettings", @"
                    CREATE TABLE EmployeeSettings (
                        Id INT IDENTITY(1,1) PRIMARY KEY,
                        UserId INT NULL,
                        SettingsJson NVARCHAR(MAX) NOT NULL DEFAULT '{}',
                        CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                        UpdatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                        CONSTRAINT FK_EmployeeSettings_Users FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE CASCADE
                    );
                    CREATE UNIQUE INDEX IX_EmployeeSettings_UserId ON EmployeeSettings(UserId) WHERE UserId IS NOT NULL;
                "));

                // 🆕 مستخدمو تطبيق الموبايل (منفصلون تماماً عن مستخدمي سطح المكتب)
                tables.Add(new TableDefinition("MobileUsers", @"
                    IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'MobileUsers')
                    CREATE TABLE MobileUsers (
                        Id INT IDENTITY(1,1) PRIMARY KEY,
                        Username NVARCHAR(100) NOT NULL UNIQUE,
                        Password NVARCHAR(200) NULL,
                        DisplayName NVARCHAR(100) NULL,
                        Role NVARCHAR(20) NULL DEFAULT 'user',
                        IsActive BIT NOT NULL DEFAULT 1,
                        LinkedUserId INT NULL,
                        CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
                        UpdatedAt DATETIME NOT NULL DEFAULT GETDATE()
                    );
                "));

                // The guard runs CREATE TABLE only when MobileUsers exists and
                // MobileUserPermissions does not. If MobileUsers is absent, the script does
                // nothing and raises no error, so the permissions table is not created on that
                // run. UserId is both primary key and foreign key, allowing at most one row per
                // mobile user, and deleting the user removes that row by cascade. The defaults
                // grant sales, returns, viewing quantity, sale price, profit margin and expiry,
                // and deny every other flag. PurchaseUseLargestPackaging defaults to 1. Timestamps
                // are DATETIME, matching MobileUsers rather than the DATETIME2 used elsewhere.
                tables.Add(new TableDefinition("MobileUserPermissions", @"
                    IF EXISTS (SELECT * FROM sys.tables WHERE name = 'MobileUsers')
                    AND NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'MobileUserPermissions')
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
                        CanViewBarcode BIT NOT NULL DEFAULT 0,
                        PurchaseUseLargestPackaging BIT NOT NULL DEFAULT 1,
                        CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
                        UpdatedAt DATETIME NOT NULL DEFAULT GETDATE(),
                        FOREIGN KEY (UserId) REFERENCES MobileUsers(Id) ON DELETE CASCADE
                    )
                "));

                // 🆕 النواقص المخصصة
                tables.Add(new TableDefinition("CustomShortages", @"
                    IF EXISTS (SELECT * FROM sys.tables WHERE name = 'Products')
                    AND NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'CustomShortages')
                    CREATE TABLE CustomShortages (
                        Id INT IDENTITY(1,1) PRIMARY KEY,
                        ProductId INT NOT NULL,
                        AddedByUserId INT NULL,
                        AddedByUserName NVARCHAR(100) NULL,
                        Note NVARCHAR(500) NULL,
                        RequestedVariants NVARCHAR(MAX) NULL,
                        IsPurchased BIT NOT NULL DEFAULT 0,
                        PurchasedAt DATETIME NULL,
                        PurchasedByUserId INT NULL,
                        PurchasedByUserName NVARCHAR(100) NULL,
                        PurchasedVariants NVARCHAR(MAX) NULL,
                        SupplierId INT NULL,
                        SupplierName NVARCHAR(200) NULL,
                        IsDeferred BIT NULL DEFAULT 0,
                        DeferredAt DATETIME NULL,
                        DeferredByUserName NVARCHAR(100) NULL,
                        AddedAt DATETIME NOT NULL DEFAULT GETDATE(),
                        FOREIGN KEY (ProductId) REFERENCES Products(Id) ON DELETE CASCADE
                    )
                "));

                // 🆕 سجل النشاط التفصيلي
                tables.Add(new TableDefinition("AuditLog", @"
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
                        CREATE NONCLUSTERED INDEX IX_AuditLog_User_Date ON AuditLog (UserId, CreatedAt DESC);
                        CREATE NONCLUSTERED INDEX IX_AuditLog_Entity ON AuditLog (EntityType, EntityId);
                        CREATE NONCLUSTERED INDEX IX_AuditLog_Action_Date ON AuditLog (Action, CreatedAt DESC);
                    END
                "));

                // 🆕 سجل الرسائل النصية (SMS)
                tables.Add(new TableDefinition("SmsLogs", @"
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
                        CREATE NONCLUSTERED INDEX IX_SmsLogs_SentAt ON SmsLogs (SentAt DESC);
                        CREATE NONCLUSTERED INDEX IX_SmsLogs_Operator ON SmsLogs (Operator);
                        CREATE NONCLUSTERED INDEX IX_SmsLogs_Status ON SmsLogs (Status);
                        CREATE NONCLUSTERED INDEX IX_SmsLogs_MessageType ON SmsLogs (MessageType);
                        CREATE NONCLUSTERED INDEX IX_SmsLogs_Operator_SentAt ON SmsLogs (Operator, SentAt DESC);
                    END
                "));

                // 🆕 نظام مركبات العملاء — تغيير زيت لكل مركبة
                tables.Add(new TableDefinition("Vehicles", @"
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
                    END
                "));

                // With NO ACTION on all three keys, deleting a sale, customer or vehicle that any
                // record points to fails. For example, deleting customer 5 cascades to that
                // customer's Vehicles rows. If one of those vehicles has an oil-change record, the
                // whole delete is rejected, so the records must be removed or their key columns
                // set to NULL first; all three columns are nullable. CurrentOdometer is required,
                // while OilChangeInterval and NextChangeOdometer are optional. The database does
                // not compute NextChangeOdometer from the other two. DistanceUnit holds at most
                // two characters and defaults to 'km'. BEGIN...END ties the indexes to a newly
                // created table.
                tables.Add(new TableDefinition("OilChangeRecords", @"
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
                            -- 2026-05-25: ON DELETE NO ACTION لِتَفادي مَسارات cascade مُتَعَدِّدة
                            --             (SQL Server يَرفُض: Customer → OilChangeRecords + Customer → Vehicles → OilChangeRecords)
                            CONSTRAINT FK_OilChangeRecords_Sales FOREIGN KEY (SaleId) REFERENCES Sales(Id) ON DELETE NO ACTION,
                            CONSTRAINT FK_OilChangeRecords_Customers FOREIGN KEY (CustomerId) REFERENCES Customers(Id) ON DELETE NO ACTION,
                            CONSTRAINT FK_OilChangeRecords_Vehicles FOREIGN KEY (VehicleId) REFERENCES Vehicles(Id) ON DELETE NO ACTION
                        );
                        CREATE INDEX IX_OilChangeRecords_SaleId ON OilChangeRecords(SaleId);
                        CREATE INDEX IX_OilChangeRecords_CustomerId ON OilChangeRecords(CustomerId);
                        CREATE INDEX IX_OilChangeRecords_VehicleId ON OilChangeRecords(VehicleId);
                    END
                "));

                // 🆕 نبض الصنف — الطبقة المُحسَوبة + التوقّع الأسبوعي
                tables.Add(new TableDefinition("ProductPulses", @"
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
                    );
                "));

                // ProductId is the primary key with no identity and no foreign key. Each product
                // id has at most one row, a second insert for the same id fails, and a row stays
                // after its product is deleted. ExpectedDailySales keeps four decimals, one more
                // than the money columns. A rate of one unit per week is stored as 0.1429 after
                // SQL Server rounds 1/7 = 0.142857. Sources is an integer defaulting to 0, and
                // ComputedAt defaults to the server's local time.
                tables.Add(new TableDefinition("ProductExpectations", @"
                    CREATE TABLE ProductExpectations (
                        ProductId INT NOT NULL PRIMARY KEY,
                        ExpectedDailySales DECIMAL(18,4) NOT NULL DEFAULT 0,
                        Sources INT NOT NULL DEFAULT 0,
                        ComputedAt DATETIME2 NOT NULL DEFAULT GETDATE()
                    );
                "));

                // 🆕 الجرد عبر الجوّال (Stocktake via phone)
                tables.Add(new TableDefinition("StocktakeDevices", @"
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
                    );
                    CREATE UNIQUE INDEX UX_StocktakeDevices_TokenHash ON StocktakeDevices(TokenHash);
                    CREATE INDEX IX_StocktakeDevices_InventoryAuditId ON StocktakeDevices(InventoryAuditId);
                "));

                // InventoryAuditId, InventoryAuditItemId and ProductId are plain INT columns with
                // no foreign keys. The database never checks that the rows they name exist, and
                // these rows remain after the referenced audit, item or product is deleted.
                // ActualQuantity is FLOAT defaulting to 0. ReplacedAt is required and has no
                // default, so every insert must supply it; CountedAt and the CountedBy columns are
                // optional. The only index is on InventoryAuditId.
                tables.Add(new TableDefinition("StocktakeReplacedCounts", @"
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
                    );
                    CREATE INDEX IX_StocktakeReplacedCounts_InventoryAuditId ON StocktakeReplacedCounts(InventoryAuditId);
                "));

                // 🛡️ فترة سماح الترخيص (مضاد التراجع في الزمن)
                tables.Add(new TableDefinition("DeviceAnchors", @"
                    CREATE TABLE DeviceAnchors (
                        DeviceKey NVARCHAR(64) NOT NULL PRIMARY KEY,
                        FirstRunUtc DATETIME2 NOT NULL,
                        MaxSeenUtc DATETIME2 NOT NULL,
                        TrialId NVARCHAR(64) NULL,
                        TrialExpiresUtc DATETIME2 NULL
                    );
                "));

                // 🆕 أرشيف السندات المحذوفة
                tables.Add(new TableDefinition("DeletedDocuments", @"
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
                    CREATE UNIQUE INDEX UX_DeletedDocuments_DeletionKey ON DeletedDocuments(DeletionKey);
                    CREATE INDEX IX_DeletedDocuments_Party ON DeletedDocuments(PartyType, PartyId);
                    CREATE INDEX IX_DeletedDocuments_TypeNumber ON DeletedDocuments(DocumentType, DocumentNumber);
                "));

                // 🆕 دفتر تغييرات الدرج اليومية
                tables.Add(new TableDefinition("DrawerAdjustments", @"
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
                    CREATE INDEX IX_DrawerAdjustments_User_Created ON DrawerAdjustments(UserId, CreatedAt);
                    CREATE INDEX IX_DrawerAdjustments_Session ON DrawerAdjustments(SessionId);
                "));
            }
            else
            {
                // SQLite - الجداول بصيغة SQLite
                tables.Add(new TableDefinition("CompanySettings", @"
                CREATE TABLE CompanySettings (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    CompanyName TEXT,
                    Address TEXT,
                    Logo BLOB,
                    Phones TEXT,
                    IsLoginEnabled INTEGER NOT NULL DEFAULT 0,
                    AdminPassword TEXT,
                    MachineBindingHash TEXT,
                    BindingSalt TEXT,
                    DefaultDrawerFloat TEXT NOT NULL DEFAULT '0',
                    PriceRoundingValue TEXT NOT NULL DEFAULT '0.25',
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
                )"));

                tables.Add(new TableDefinition("Customers", @"
                CREATE TABLE Customers (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT NOT NULL,
                    Phone TEXT,
                    Balance REAL NOT NULL DEFAULT 0,
                    IsOilChangeOnly INTEGER NOT NULL DEFAULT 0,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
                )"));

                // Suppliers follow the same pattern as Customers: a required Name, an optional
                // Phone, a REAL Balance starting at 0, and IsActive defaulting to 1. Purchases,
                // PurchaseReturns, SupplierProductCodes, AiPurchaseDrafts and AiScanCaptures
                // reference this table without a delete action. While foreign keys are enforced, a
                // supplier referenced by any of them cannot be deleted. SupplierTransactions is
                // the one table that cascades from a supplier's deletion.
                tables.Add(new TableDefinition("Suppliers", @"
                CREATE TABLE Suppliers (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT NOT NULL,
                    Phone TEXT,
                    Balance REAL NOT NULL DEFAULT 0,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
                )"));

                // Barcode is NOT NULL and UNIQUE, so each primary barcode belongs to one row, and
                // rows with DeletedAt set still count toward that check. A new product cannot take
                // the barcode of a row that remains in the table. Quantity is REAL, so fractional
                // stock such as 2.5 is allowed. Expiry is split into three nullable integers, each
                // of which may be NULL on its own, so a month-and-year expiry with no day fits.
                // QuickMenuColor defaults to a hex colour string, RowNumber to 0 and ReorderBoxes
                // to 1.
                tables.Add(new TableDefinition("Products", @"
                CREATE TABLE Products (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Barcode TEXT NOT NULL UNIQUE,
                    Name TEXT NOT NULL,
                    Quantity REAL NOT NULL DEFAULT 0,
                    PurchasePrice REAL NOT NULL DEFAULT 0,
                    SalePrice REAL NOT NULL DEFAULT 0,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    IsQuick INTEGER NOT NULL DEFAULT 0,
                    QuickMenuColor TEXT NOT NULL DEFAULT '#3498db',
                    RowNumber INTEGER NOT NULL DEFAULT 0,
                    ExpiryDay INTEGER NULL,
                    ExpiryMonth INTEGER NULL,
                    ExpiryYear INTEGER NULL,
                    ExpiryReminderDays INTEGER NULL,
                    ReorderBoxes INTEGER NOT NULL DEFAULT 1,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    DeletedAt TEXT
                )"));

                // Services has only a name, an active flag and timestamps. Sales, Returns and
                // CustomerTransactions point at it through ServiceId with no delete action, so
                // with enforcement on, a service referenced by any of them cannot be deleted.
                // Expenses also has a ServiceId column but no foreign key, so expense rows never
                // block a service's deletion.
                tables.Add(new TableDefinition("Services", @"
                CREATE TABLE Services (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT NOT NULL,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
                )"));

                // Username is UNIQUE under SQLite's default BINARY collation, which compares
                // case-sensitively, so "Admin" and "admin" can exist side by side. Password is
                // required but defaults to an empty string when none is given. Role defaults to
                // 'Employee' and IsActive to 1. DefaultDrawerFloat is TEXT with a quoted '0'
                // default, the form EF Core's SQLite provider uses to store decimal values. This
                // table is the target of many SET NULL and CASCADE rules in this branch.
                tables.Add(new TableDefinition("Users", @"
                CREATE TABLE Users (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Username TEXT NOT NULL UNIQUE,
                    Password TEXT NOT NULL DEFAULT '',
                    Role TEXT NOT NULL DEFAULT 'Employee',
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    DefaultDrawerFloat TEXT NOT NULL DEFAULT '0',
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
                )"));

                // UserId is declared INTEGER PRIMARY KEY, which makes it the rowid alias. An
                // insert that omits UserId gets an automatically assigned number instead of an
                // error, so the row must carry the owning user's Id explicitly. That same key
                // limits each user to one permission row, and deleting the user removes it by
                // cascade. Flags are 0/1 integers. The defaults open sales, returns and invoices
                // and close every other screen and price or stock action.
                tables.Add(new TableDefinition("UserPermissions", @"
                CREATE TABLE UserPermissions (
                    UserId INTEGER PRIMARY KEY,
                    CanAccessSales INTEGER NOT NULL DEFAULT 1,
                    CanAccessReturns INTEGER NOT NULL DEFAULT 1,
                    CanAccessInvoices INTEGER NOT NULL DEFAULT 1,
                    CanAccessInventory INTEGER NOT NULL DEFAULT 0,
                    CanAccessPurchases INTEGER NOT NULL DEFAULT 0,
                    CanAccessCustomers INTEGER NOT NULL DEFAULT 0,
                    CanAccessExpenses INTEGER NOT NULL DEFAULT 0,
                    CanAccessStatistics INTEGER NOT NULL DEFAULT 0,
                    CanAccessSettings INTEGER NOT NULL DEFAULT 0,
                    CanEditSalePrice INTEGER NOT NULL DEFAULT 0,
                    CanViewStock INTEGER NOT NULL DEFAULT 0,
                    CanEditReturnPrice INTEGER NOT NULL DEFAULT 0,
                    CanViewReturnStock INTEGER NOT NULL DEFAULT 0,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE CASCADE
                )"));

                // InvoiceNumber is UNIQUE, so saving a second sale with an existing number fails.
                // PaymentMethod defaults to the Arabic word for "cash" when no method is given.
                // CustomerName and CustomerPhone are stored next to the optional CustomerId, so a
                // sale can name a customer who has no row in Customers. SaleDate and CreatedAt
                // both default to local time but are separate columns. The foreign keys to
                // Customers and Services have no delete action, so with enforcement on, a customer
                // or service that has sales cannot be deleted.
                tables.Add(new TableDefinition("Sales", @"
                CREATE TABLE Sales (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    InvoiceNumber TEXT NOT NULL UNIQUE,
                    TotalAmount REAL NOT NULL DEFAULT 0,
                    PaymentMethod TEXT NOT NULL DEFAULT 'نقدي',
                    SaleDate TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    CustomerId INTEGER,
                    CustomerName TEXT,
                    CustomerPhone TEXT,
                    ServiceId INTEGER,
                    FOREIGN KEY (CustomerId) REFERENCES Customers(Id),
                    FOREIGN KEY (ServiceId) REFERENCES Services(Id)
                )"));

                // Items cascade away with their sale. ProductId and CardId are nullable and carry
                // no foreign key, so a line may stand for a product, a card or neither, and
                // deleting a product never touches past lines. ServerSalePriceAtSync and
                // ServerPurchasePriceAtSync stay NULL until written, and HasPriceVariance is a 0/1
                // flag beside the free-text VarianceFlag. PackagingName and PackagingUnits have
                // defaults but no NOT NULL. Omitting them yields 'unit' and 1, while an explicit
                // NULL is stored as NULL.
                tables.Add(new TableDefinition("SaleItems", @"
                CREATE TABLE SaleItems (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    SaleId INTEGER NOT NULL,
                    ProductId INTEGER NULL,
                    CardId INTEGER NULL,
                    ProductBarcode TEXT NOT NULL,
                    ProductName TEXT NOT NULL,
                    Quantity REAL NOT NULL DEFAULT 1,
                    Price REAL NOT NULL DEFAULT 0,
                    PurchasePrice REAL NOT NULL DEFAULT 0,
                    DiscountShare REAL NOT NULL DEFAULT 0,
                    ServerSalePriceAtSync REAL NULL,
                    ServerPurchasePriceAtSync REAL NULL,
                    HasPriceVariance INTEGER NOT NULL DEFAULT 0,
                    VarianceFlag TEXT NULL,
                    PackagingId INTEGER NULL,
                    PackagingName TEXT DEFAULT 'وحدة',
                    PackagingUnits INTEGER DEFAULT 1,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    FOREIGN KEY (SaleId) REFERENCES Sales(Id) ON DELETE CASCADE
                )"));

                // Returns mirrors Sales: ReturnNumber is UNIQUE, PaymentMethod defaults to the
                // Arabic word for "cash", and customer name and phone are copied beside the
                // optional CustomerId. The table has no column or foreign key linking a return to
                // an original sale, so the schema does not tie returned goods to any invoice. As
                // with Sales, with enforcement on, customers and services it references cannot be
                // deleted.
                tables.Add(new TableDefinition("Returns", @"
                CREATE TABLE Returns (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ReturnNumber TEXT NOT NULL UNIQUE,
                    TotalAmount REAL NOT NULL DEFAULT 0,
                    PaymentMethod TEXT NOT NULL DEFAULT 'نقدي',
                    CustomerId INTEGER,
                    CustomerName TEXT,
                    CustomerPhone TEXT,
                    ServiceId INTEGER,
                    ReturnDate TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    FOREIGN KEY (CustomerId) REFERENCES Customers(Id),
                    FOREIGN KEY (ServiceId) REFERENCES Services(Id)
                )"));

                // Unlike SaleItems, ProductId here is NOT NULL with a foreign key to Products and
                // no delete action. Every returned line must name an existing product, and with
                // enforcement on, a product that appears in any return line cannot be deleted.
                // Items cascade away with their Returns row. The table has the same price-at-sync
                // and variance columns as SaleItems but no packaging columns.
                tables.Add(new TableDefinition("ReturnItems", @"
                CREATE TABLE ReturnItems (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ReturnId INTEGER NOT NULL,
                    ProductId INTEGER NOT NULL,
                    ProductBarcode TEXT NOT NULL,
                    ProductName TEXT NOT NULL,
                    Quantity REAL NOT NULL DEFAULT 1,
                    Price REAL NOT NULL DEFAULT 0,
                    PurchasePrice REAL NOT NULL DEFAULT 0,
                    ServerSalePriceAtSync REAL NULL,
                    ServerPurchasePriceAtSync REAL NULL,
                    HasPriceVariance INTEGER NOT NULL DEFAULT 0,
                    VarianceFlag TEXT NULL,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    FOREIGN KEY (ReturnId) REFERENCES Returns(Id) ON DELETE CASCADE,
                    FOREIGN KEY (ProductId) REFERENCES Products(Id)
                )"));

                // SupplierId is required and must match a supplier. TotalAmount is REAL, while
                // CashAmount, CreditAmount and ServiceAmount are TEXT with quoted '0' defaults.
                // Sorting those split amounts in SQL therefore compares text: ORDER BY CashAmount
                // places '10' before '9'. UserId is NOT NULL with default 0 and no foreign key, so
                // 0 stands in when no user is written. PurchaseNumber is UNIQUE.
                tables.Add(new TableDefinition("Purchases", @"
                CREATE TABLE Purchases (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    PurchaseNumber TEXT NOT NULL UNIQUE,
                    SupplierId INTEGER NOT NULL,
                    TotalAmount REAL NOT NULL DEFAULT 0,
                    PaymentMethod TEXT NOT NULL DEFAULT 'نقدي',
                    CashAmount TEXT NOT NULL DEFAULT '0',
                    CreditAmount TEXT NOT NULL DEFAULT '0',
                    ServiceAmount TEXT NOT NULL DEFAULT '0',
                    Notes TEXT,
                    PurchaseDate TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    UserId INTEGER NOT NULL DEFAULT 0,
                    FOREIGN KEY (SupplierId) REFERENCES Suppliers(Id)
                )"));

                // Items cascade away with their purchase. ProductId is required and points at
                // Products with no delete action, so with enforcement on, a product that has ever
                // been purchased cannot be deleted while these rows remain. Each line keeps only
                // Quantity and PurchasePrice, both REAL, with barcode and name copied as required
                // text. The table has no packaging columns.
                tables.Add(new TableDefinition("PurchaseItems", @"
                CREATE TABLE PurchaseItems (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    PurchaseId INTEGER NOT NULL,
                    ProductId INTEGER NOT NULL,
                    ProductBarcode TEXT NOT NULL,
                    ProductName TEXT NOT NULL,
                    Quantity REAL NOT NULL DEFAULT 1,
                    PurchasePrice REAL NOT NULL DEFAULT 0,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    FOREIGN KEY (PurchaseId) REFERENCES Purchases(Id) ON DELETE CASCADE,
                    FOREIGN KEY (ProductId) REFERENCES Products(Id)
                )"));

                // PurchaseReturns has the same shape as Purchases: a required supplier, REAL
                // total, TEXT split amounts and UserId defaulting to 0. ReturnNumber is UNIQUE
                // only within this table. The same number may also appear in Returns.ReturnNumber,
                // because the two constraints are independent.
                tables.Add(new TableDefinition("PurchaseReturns", @"
                CREATE TABLE PurchaseReturns (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ReturnNumber TEXT NOT NULL UNIQUE,
                    SupplierId INTEGER NOT NULL,
                    TotalAmount REAL NOT NULL DEFAULT 0,
                    PaymentMethod TEXT NOT NULL DEFAULT 'نقدي',
                    CashAmount TEXT NOT NULL DEFAULT '0',
                    CreditAmount TEXT NOT NULL DEFAULT '0',
                    ServiceAmount TEXT NOT NULL DEFAULT '0',
                    Notes TEXT,
                    ReturnDate TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    UserId INTEGER NOT NULL DEFAULT 0,
                    FOREIGN KEY (SupplierId) REFERENCES Suppliers(Id)
                )"));

                // Items cascade away with their purchase return and must name an existing product.
                // As with PurchaseItems, with enforcement on, the referenced product cannot be
                // deleted. ReturnPrice is REAL and defaults to 0, and Quantity defaults to 1.
                tables.Add(new TableDefinition("PurchaseReturnItems", @"
                CREATE TABLE PurchaseReturnItems (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    PurchaseReturnId INTEGER NOT NULL,
                    ProductId INTEGER NOT NULL,
                    ProductBarcode TEXT NOT NULL,
                    ProductName TEXT NOT NULL,
                    Quantity REAL NOT NULL DEFAULT 1,
                    ReturnPrice REAL NOT NULL DEFAULT 0,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    FOREIGN KEY (PurchaseReturnId) REFERENCES PurchaseReturns(Id) ON DELETE CASCADE,
                    FOREIGN KEY (ProductId) REFERENCES Products(Id)
                )"));

                // ExpenseNumber is UNIQUE and Description is required. Here CashAmount and
                // ServiceAmount are REAL, not the quoted TEXT used in Purchases. Both are also
                // nullable, so an explicit NULL is stored while an omitted value becomes 0.
                // ServiceId has no foreign key, so any integer is accepted. PaymentMethod defaults
                // to the Arabic word for "cash".
                tables.Add(new TableDefinition("Expenses", @"
                CREATE TABLE Expenses (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ExpenseNumber TEXT NOT NULL UNIQUE,
                    Amount REAL NOT NULL DEFAULT 0,
                    Description TEXT NOT NULL,
                    ExpenseDate TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    PaymentMethod TEXT NOT NULL DEFAULT 'نقدي',
                    CashAmount REAL DEFAULT 0,
                    ServiceAmount REAL DEFAULT 0,
                    ServiceId INTEGER
                )"));

                // Deleting a customer cascades to that customer's transactions. Sales and Returns
                // also reference Customers without a cascade, so with enforcement on, a customer
                // who has sales or returns still cannot be deleted, even though these rows would
                // go. SaleId, ReturnId and ServiceId are optional links, each checked against its
                // table when set. TransactionType is required free text. UserId is nullable with
                // no foreign key. CashAmount and ServiceAmount are TEXT, like the purchase tables.
                tables.Add(new TableDefinition("CustomerTransactions", @"
                CREATE TABLE CustomerTransactions (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    TransactionNumber TEXT NOT NULL UNIQUE,
                    CustomerId INTEGER NOT NULL,
                    TransactionType TEXT NOT NULL,
                    Amount REAL NOT NULL DEFAULT 0,
                    PaymentMethod TEXT,
                    CashAmount TEXT NOT NULL DEFAULT '0',
                    ServiceAmount TEXT NOT NULL DEFAULT '0',
                    Notes TEXT,
                    TransactionDate TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    SaleId INTEGER,
                    ReturnId INTEGER,
                    ServiceId INTEGER,
                    UserId INTEGER,
                    FOREIGN KEY (CustomerId) REFERENCES Customers(Id) ON DELETE CASCADE,
                    FOREIGN KEY (SaleId) REFERENCES Sales(Id),
                    FOREIGN KEY (ReturnId) REFERENCES Returns(Id),
                    FOREIGN KEY (ServiceId) REFERENCES Services(Id)
                )"));

                // This is the supplier-side counterpart of CustomerTransactions: deleting a
                // supplier cascades to these rows, while Purchases and PurchaseReturns still block
                // that delete when enforcement is on. PurchaseId and PurchaseReturnId are optional
                // links. Unlike the customer table, UserId is NOT NULL with default 0.
                // TransactionNumber is UNIQUE within this table only.
                tables.Add(new TableDefinition("SupplierTransactions", @"
                CREATE TABLE SupplierTransactions (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    TransactionNumber TEXT NOT NULL UNIQUE,
                    SupplierId INTEGER NOT NULL,
                    TransactionType TEXT NOT NULL,
                    Amount REAL NOT NULL DEFAULT 0,
                    PaymentMethod TEXT,
                    CashAmount TEXT NOT NULL DEFAULT '0',
                    ServiceAmount TEXT NOT NULL DEFAULT '0',
                    Notes TEXT,
                    TransactionDate TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    PurchaseId INTEGER,
                    PurchaseReturnId INTEGER,
                    UserId INTEGER NOT NULL DEFAULT 0,
                    FOREIGN KEY (SupplierId) REFERENCES Suppliers(Id) ON DELETE CASCADE,
                    FOREIGN KEY (PurchaseId) REFERENCES Purchases(Id),
                    FOREIGN KEY (PurchaseReturnId) REFERENCES PurchaseReturns(Id)
                )"));

                // Each row keeps the barcode and name it was written with, plus optional OldData
                // and NewData text, so the history remains readable after the product changes.
                // ProductId references Products with no delete action, so with enforcement on, a
                // product with any history row cannot be removed by a plain DELETE.
                tables.Add(new TableDefinition("ProductHistory", @"
                CREATE TABLE ProductHistory (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ProductId INTEGER NOT NULL,
                    ProductBarcode TEXT NOT NULL,
                    ProductName TEXT NOT NULL,
                    Action TEXT NOT NULL,
                    OldData TEXT,
                    NewData TEXT,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    FOREIGN KEY (ProductId) REFERENCES Products(Id)
                )"));

                // Status defaults to the Arabic word for "closed", so an audit inserted without a
                // status starts in that state. AuditName is required but not unique.
                // CreatedByName, CreatedById and CreatedBySource are optional and carry no foreign
                // key.
                tables.Add(new TableDefinition("InventoryAudits", @"
                CREATE TABLE InventoryAudits (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    AuditName TEXT NOT NULL,
                    AuditDate TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    Status TEXT NOT NULL DEFAULT 'مغلق',
                    CreatedByName TEXT,
                    CreatedById INTEGER,
                    CreatedBySource TEXT
                )"));

                // Items cascade away with their audit, and each must reference an existing
                // product. QuantityDifference, PurchasePriceDifference and SalePriceDifference are
                // stored columns. The database does not derive them from the current and actual
                // values beside them, so they hold exactly what was written. IsApplied is a 0/1
                // flag starting at 0. Uuid, CountedAt and the CountedBy columns are optional, and
                // Uuid is not unique. StockAtCount is a nullable REAL separate from
                // CurrentQuantity.
                tables.Add(new TableDefinition("InventoryAuditItems", @"
                CREATE TABLE InventoryAuditItems (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    InventoryAuditId INTEGER NOT NULL,
                    ProductId INTEGER NOT NULL,
                    ProductBarcode TEXT NOT NULL,
                    ProductName TEXT NOT NULL,
                    CurrentQuantity REAL NOT NULL DEFAULT 0,
                    ActualQuantity REAL NOT NULL DEFAULT 0,
                    QuantityDifference REAL NOT NULL DEFAULT 0,
                    CurrentPurchasePrice REAL NOT NULL DEFAULT 0,
                    CurrentSalePrice REAL NOT NULL DEFAULT 0,
                    PurchasePriceDifference REAL NOT NULL DEFAULT 0,
                    SalePriceDifference REAL NOT NULL DEFAULT 0,
                    IsApplied INTEGER NOT NULL DEFAULT 0,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    CountedByName TEXT,
                    CountedById INTEGER,
                    CountedBySource TEXT,
                    CountedAt TEXT,
                    Uuid TEXT,
                    StockAtCount REAL,
                    FOREIGN KEY (InventoryAuditId) REFERENCES InventoryAudits(Id) ON DELETE CASCADE,
                    FOREIGN KEY (ProductId) REFERENCES Products(Id)
                )"));

                // جدول كتالوج الباركودات المشفر
                tables.Add(new TableDefinition("ProductCatalog", @"
                CREATE TABLE ProductCatalog (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Barcode TEXT NOT NULL UNIQUE,
                    EncryptedName TEXT NOT NULL,
                    EncryptedPurchasePrice TEXT NOT NULL,
                    EncryptedSalePrice TEXT NOT NULL,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
                )"));

                // ===== جداول الميزات الجديدة =====

                // الفئات
                tables.Add(new TableDefinition("Categories", @"
                CREATE TABLE Categories (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT NOT NULL,
                    SortOrder INTEGER NOT NULL DEFAULT 0,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
                )"));

                // أصناف VO (Variants)
                tables.Add(new TableDefinition("ProductVariants", @"
                CREATE TABLE ProductVariants (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ProductId INTEGER NOT NULL,
                    Barcode TEXT NOT NULL UNIQUE,
                    VariantName TEXT,
                    SoldQuantity INTEGER NOT NULL DEFAULT 0,
                    FOREIGN KEY (ProductId) REFERENCES Products(Id) ON DELETE CASCADE
                )"));

                // تعبئات المنتج
                tables.Add(new TableDefinition("ProductPackagings", @"
                CREATE TABLE ProductPackagings (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ProductId INTEGER NOT NULL,
                    Name TEXT NOT NULL,
                    UnitsCount INTEGER NOT NULL DEFAULT 1,
                    SalePrice TEXT NOT NULL DEFAULT '0',
                    Barcode TEXT NULL,
                    IsDefault INTEGER NOT NULL DEFAULT 0,
                    SortOrder INTEGER NOT NULL DEFAULT 0,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    ShowInPurchases INTEGER NOT NULL DEFAULT 1,
                    LockedMargin TEXT NULL,
                    PriceLocked INTEGER NOT NULL DEFAULT 0,
                    IsDefaultPurchases INTEGER NOT NULL DEFAULT 0,
                    FOREIGN KEY (ProductId) REFERENCES Products(Id) ON DELETE CASCADE
                )"));

                // ProductBarcodes — متعدد الباركودات لكل صنف (MB)
                tables.Add(new TableDefinition("ProductBarcodes", @"
                CREATE TABLE ProductBarcodes (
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
                )"));

                // كتالوج باركودات الموردين
                tables.Add(new TableDefinition("SupplierProductCodes", @"
                CREATE TABLE SupplierProductCodes (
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
                )"));

                // مسودات فواتير المشتريات الذكية
                tables.Add(new TableDefinition("AiPurchaseDrafts", @"
                CREATE TABLE AiPurchaseDrafts (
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
                )"));

                // بنود المسودة
                tables.Add(new TableDefinition("AiPurchaseDraftLines", @"
                CREATE TABLE AiPurchaseDraftLines (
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
                )"));

                // لقطات المسح حسب المورد
                tables.Add(new TableDefinition("AiScanCaptures", @"
                CREATE TABLE AiScanCaptures (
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
                )"));

                // سجلات الدرج اليومية
                tables.Add(new TableDefinition("CashRegisterSessions", @"
                CREATE TABLE CashRegisterSessions (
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
                    DrawerFloat TEXT NOT NULL DEFAULT '0',
                    Notes TEXT NULL,
                    CreatedAt TEXT NOT NULL,
                    FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE SET NULL
                );
                CREATE INDEX IX_CashRegisterSessions_UserId ON CashRegisterSessions(UserId);
                CREATE INDEX IX_CashRegisterSessions_PeriodEnd ON CashRegisterSessions(PeriodEnd);
                CREATE INDEX IX_CashRegisterSessions_CreatedAt ON CashRegisterSessions(CreatedAt);
            "));

                // ===== 🆕 نظام الأرصدة =====

                // شركات الاتصالات مع إدخال الشركات الافتراضية
                tables.Add(new TableDefinition("TelecomCompanies", @"
                CREATE TABLE TelecomCompanies (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    NameAr TEXT NOT NULL,
                    NameEn TEXT NOT NULL UNIQUE,
                    PrimaryColor TEXT NOT NULL DEFAULT '#22C55E',
                    SecondaryColor TEXT NOT NULL DEFAULT '#16A34A',
                    IconText TEXT NOT NULL,
                    DisplayOrder INTEGER NOT NULL DEFAULT 0,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
                );
                -- إدخال الشركات الثلاث الافتراضية
                INSERT INTO TelecomCompanies (Id, NameAr, NameEn, PrimaryColor, SecondaryColor, IconText, DisplayOrder, IsActive)
                VALUES (1, 'المدار الجديد', 'Almadar', '#22C55E', '#16A34A', 'م', 1, 1);
                INSERT INTO TelecomCompanies (Id, NameAr, NameEn, PrimaryColor, SecondaryColor, IconText, DisplayOrder, IsActive)
                VALUES (2, 'ليبيانا', 'Libyana', '#8B5CF6', '#7C3AED', 'L', 2, 1);
                INSERT INTO TelecomCompanies (Id, NameAr, NameEn, PrimaryColor, SecondaryColor, IconText, DisplayOrder, IsActive)
                VALUES (3, 'ليبيا للاتصالات', 'LTT', '#3B82F6', '#2563EB', 'LTT', 3, 1);
            "));

                // Value, SalePrice and PurchasePrice are REAL here, not DECIMAL as on SQL Server.
                // Because the column has REAL affinity, an inserted 5 is stored as 5.0. That means
                // 5 and 5.0 collide under UNIQUE (TelecomCompanyId, Value). Company ids 1 to 3
                // come from the rows seeded by the TelecomCompanies script just above, which
                // inserts explicit Ids into an AUTOINCREMENT column. The foreign key has no delete
                // action.
                tables.Add(new TableDefinition("CardDenominations", @"
                CREATE TABLE CardDenominations (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    TelecomCompanyId INTEGER NOT NULL,
                    Value REAL NOT NULL,
                    SalePrice REAL NOT NULL,
                    PurchasePrice REAL NOT NULL DEFAULT 0,
                    DisplayOrder INTEGER NOT NULL DEFAULT 0,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    FOREIGN KEY (TelecomCompanyId) REFERENCES TelecomCompanies(Id),
                    UNIQUE (TelecomCompanyId, Value)
                )"));

                // Same layout as the server version. TotalCards and SoldCards are stored integers
                // that the database never recomputes, and nothing checks that the denomination
                // belongs to the batch's company. ImportedAt defaults to local time. With
                // enforcement on, all three foreign keys block deleting the company, denomination
                // or user a batch points at.
                tables.Add(new TableDefinition("CardBatches", @"
                CREATE TABLE CardBatches (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    TelecomCompanyId INTEGER NOT NULL,
                    CardDenominationId INTEGER NOT NULL,
                    Name TEXT NOT NULL,
                    Description TEXT,
                    TotalCards INTEGER NOT NULL DEFAULT 0,
                    SoldCards INTEGER NOT NULL DEFAULT 0,
                    ImportedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    ImportedByUserId INTEGER,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    FOREIGN KEY (TelecomCompanyId) REFERENCES TelecomCompanies(Id),
                    FOREIGN KEY (CardDenominationId) REFERENCES CardDenominations(Id),
                    FOREIGN KEY (ImportedByUserId) REFERENCES Users(Id)
                )"));

                // Id needs no BIGINT here because SQLite integer keys are already 64-bit rowids.
                // PIN is TEXT, so leading zeros survive and "0123" differs from "123" under UNIQUE
                // (TelecomCompanyId, PIN). The six CREATE INDEX statements have no IF NOT EXISTS,
                // so they error if an index with the same name already exists. The composite
                // (TelecomCompanyId, CardDenominationId, Status) index covers filtering cards by
                // company, value and status together. Timestamps are plain nullable text except
                // CreatedAt.
                tables.Add(new TableDefinition("Cards", @"
                CREATE TABLE Cards (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    BatchId INTEGER NOT NULL,
                    TelecomCompanyId INTEGER NOT NULL,
                    CardDenominationId INTEGER NOT NULL,
                    PIN TEXT NOT NULL,
                    Status INTEGER NOT NULL DEFAULT 0,
                    ReservedAt TEXT,
                    ReservedByUserId INTEGER,
                    ReservedByMachineId TEXT,
                    SoldAt TEXT,
                    SoldByUserId INTEGER,
                    SaleId INTEGER,
                    PrintCount INTEGER NOT NULL DEFAULT 0,
                    LastPrintedAt TEXT,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    FOREIGN KEY (BatchId) REFERENCES CardBatches(Id),
                    FOREIGN KEY (TelecomCompanyId) REFERENCES TelecomCompanies(Id),
                    FOREIGN KEY (CardDenominationId) REFERENCES CardDenominations(Id),
                    FOREIGN KEY (ReservedByUserId) REFERENCES Users(Id),
                    FOREIGN KEY (SoldByUserId) REFERENCES Users(Id),
                    FOREIGN KEY (SaleId) REFERENCES Sales(Id),
                    UNIQUE (TelecomCompanyId, PIN)
                );
                CREATE INDEX IX_Cards_Status ON Cards(Status);
                CREATE INDEX IX_Cards_Available_Lookup ON Cards(TelecomCompanyId, CardDenominationId, Status);
                CREATE INDEX IX_Cards_BatchId ON Cards(BatchId);
                CREATE INDEX IX_Cards_SaleId ON Cards(SaleId);
                CREATE INDEX IX_Cards_SoldByUserId ON Cards(SoldByUserId);
                CREATE INDEX IX_Cards_SoldAt ON Cards(SoldAt);
            "));

                // ===== 🆕 نظام التحويل بين الفروع =====
                tables.Add(new TableDefinition("StockTransfers", @"
                CREATE TABLE StockTransfers (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    TransferNumber TEXT NOT NULL,
                    TransferType TEXT NOT NULL DEFAULT 'خروج',
                    BranchName TEXT NOT NULL,
                    TotalAmount REAL NOT NULL DEFAULT 0,
                    TransferDate TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    Notes TEXT,
                    UserId INTEGER,
                    FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE SET NULL
                );
                CREATE UNIQUE INDEX IX_StockTransfers_TransferNumber ON StockTransfers(TransferNumber);
                CREATE INDEX IX_StockTransfers_TransferDate ON StockTransfers(TransferDate);
                CREATE INDEX IX_StockTransfers_UserId ON StockTransfers(UserId);
            "));

                // Quantity is REAL, the SQLite counterpart of the server's FLOAT. Both are 8-byte
                // binary floats, so fractional amounts behave the same in both databases. Items
                // cascade away with their transfer, while the nullable ProductId uses no delete
                // action and, with enforcement on, blocks deleting a referenced product.
                // PackagingName has a default but no NOT NULL, and PackagingUnits defaults to 1.
                // On this engine the parent's TransferNumber uniqueness comes from a separate
                // unique index rather than an inline constraint.
                tables.Add(new TableDefinition("StockTransferItems", @"
                CREATE TABLE StockTransferItems (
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
                );
                CREATE INDEX IX_StockTransferItems_StockTransferId ON StockTransferItems(StockTransferId);
                CREATE INDEX IX_StockTransferItems_ProductId ON StockTransferItems(ProductId);
                CREATE INDEX IX_StockTransferItems_ProductBarcode ON StockTransferItems(ProductBarcode);
            "));

                // قائمة الفروع
                tables.Add(new TableDefinition("Branches", @"
                CREATE TABLE Branches (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT NOT NULL,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
                )"));

                // ===== النواقص المخصصة (طلبات تدخل قائمة النواقص فقط، لا تؤثر على الكميات) =====
                tables.Add(new TableDefinition("CustomShortages", @"
                CREATE TABLE CustomShortages (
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
                );
                CREATE INDEX IX_CustomShortages_ProductId ON CustomShortages(ProductId);
                CREATE INDEX IX_CustomShortages_IsPurchased ON CustomShortages(IsPurchased);
            "));

                // ===== 🆕 المصروفات المتكررة (شهريّاً) =====
                tables.Add(new TableDefinition("RecurringExpenses", @"
                CREATE TABLE RecurringExpenses (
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
                );
                CREATE INDEX IF NOT EXISTS IX_RecurringExpenses_UserId ON RecurringExpenses(UserId);
                CREATE INDEX IF NOT EXISTS IX_RecurringExpenses_IsActive ON RecurringExpenses(IsActive);
            "));

                // ===== 🆕 نظام التوالف (إتلاف البضاعة) =====
                tables.Add(new TableDefinition("DamagedGoods", @"
                CREATE TABLE DamagedGoods (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    DamageNumber TEXT NOT NULL,
                    TotalAmount REAL NOT NULL DEFAULT 0,
                    DamageDate TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    Notes TEXT,
                    UserId INTEGER,
                    FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE SET NULL
                );
                CREATE UNIQUE INDEX IX_DamagedGoods_DamageNumber ON DamagedGoods(DamageNumber);
                CREATE INDEX IX_DamagedGoods_DamageDate ON DamagedGoods(DamageDate);
                CREATE INDEX IX_DamagedGoods_UserId ON DamagedGoods(UserId);
            "));

                // This table mirrors the server version: items cascade with their DamagedGoods
                // row, Reason is required and defaults to the Arabic phrase for "expiry", and
                // Quantity, Price and SalePrice are REAL. The four indexes are created without IF
                // NOT EXISTS, so the batch stops with an error if one of those names already
                // exists.
                tables.Add(new TableDefinition("DamagedGoodsItems", @"
                CREATE TABLE DamagedGoodsItems (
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
                );
                CREATE INDEX IX_DamagedGoodsItems_DamagedGoodsId ON DamagedGoodsItems(DamagedGoodsId);
                CREATE INDEX IX_DamagedGoodsItems_ProductId ON DamagedGoodsItems(ProductId);
                CREATE INDEX IX_DamagedGoodsItems_ProductBarcode ON DamagedGoodsItems(ProductBarcode);
                CREATE INDEX IX_DamagedGoodsItems_Reason ON DamagedGoodsItems(Reason);
            "));

                // UserId is nullable and UNIQUE. SQLite treats each NULL as distinct, so any
                // number of rows may have no user while each user has at most one row. That is the
                // same effect as the filtered unique index on the server. SettingsJson is required
                // and defaults to the text of an empty JSON object. Deleting the user removes the
                // row by cascade when enforcement is on.
                tables.Add(new TableDefinition("EmployeeSettings", @"
                CREATE TABLE EmployeeSettings (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    UserId INTEGER NULL UNIQUE,
                    SettingsJson TEXT NOT NULL DEFAULT '{}',
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE CASCADE
                )"));

                // ===== 🆕 مستخدمو تطبيق الموبايل (منفصلون تماماً عن مستخدمي سطح المكتب) =====
                tables.Add(new TableDefinition("MobileUsers", @"
                CREATE TABLE IF NOT EXISTS MobileUsers (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Username TEXT NOT NULL,
                    Password TEXT,
                    DisplayName TEXT,
                    Role TEXT,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    LinkedUserId INTEGER NULL,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now'))
                )"));

                // CREATE TABLE IF NOT EXISTS makes this a no-op when the table exists, and an
                // existing table keeps whatever columns it has. This version holds only three
                // permission flags, while the server version holds many more. It has no foreign
                // key to MobileUsers, so deleting a mobile user leaves its row here. UserId is the
                // rowid alias, so an insert must give it explicitly to match a user.
                // datetime('now') without 'localtime' stores UTC text, unlike most tables in this
                // branch.
                tables.Add(new TableDefinition("MobileUserPermissions", @"
                CREATE TABLE IF NOT EXISTS MobileUserPermissions (
                    UserId INTEGER PRIMARY KEY,
                    CanAccessSales INTEGER NOT NULL DEFAULT 1,
                    CanAccessReturns INTEGER NOT NULL DEFAULT 1,
                    CanAccessInventory INTEGER NOT NULL DEFAULT 0,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now'))
                )"));

                // ===== 🆕 سجل النشاط التفصيلي =====
                tables.Add(new TableDefinition("AuditLog", @"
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
                );
                CREATE INDEX IF NOT EXISTS IX_AuditLog_User_Date ON AuditLog(UserId, CreatedAt);
                CREATE INDEX IF NOT EXISTS IX_AuditLog_Entity ON AuditLog(EntityType, EntityId);
                CREATE INDEX IF NOT EXISTS IX_AuditLog_Action_Date ON AuditLog(Action, CreatedAt);
                CREATE INDEX IF NOT EXISTS IX_AuditLog_CreatedAt ON AuditLog(CreatedAt)"));

                // ===== 🆕 سجل الرسائل النصية (SMS) =====
                tables.Add(new TableDefinition("SmsLogs", @"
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
                );
                CREATE INDEX IF NOT EXISTS IX_SmsLogs_SentAt ON SmsLogs(SentAt);
                CREATE INDEX IF NOT EXISTS IX_SmsLogs_Operator ON SmsLogs(Operator);
                CREATE INDEX IF NOT EXISTS IX_SmsLogs_Status ON SmsLogs(Status);
                CREATE INDEX IF NOT EXISTS IX_SmsLogs_MessageType ON SmsLogs(MessageType);
                CREATE INDEX IF NOT EXISTS IX_SmsLogs_Operator_SentAt ON SmsLogs(Operator, SentAt)"));

                // ===== 🆕 نظام مركبات العملاء + سجل تغيير الزيت =====
                tables.Add(new TableDefinition("Vehicles", @"
                CREATE TABLE IF NOT EXISTS Vehicles (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    CustomerId INTEGER NOT NULL,
                    Name TEXT NOT NULL,
                    Notes TEXT,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                    FOREIGN KEY (CustomerId) REFERENCES Customers(Id) ON DELETE CASCADE
                );
                CREATE INDEX IF NOT EXISTS IX_Vehicles_CustomerId ON Vehicles(CustomerId);
                CREATE INDEX IF NOT EXISTS IX_Vehicles_CustomerId_IsActive ON Vehicles(CustomerId, IsActive)"));

                // SQLite checks NO ACTION at the end of each statement when foreign keys are
                // enforced. Deleting a customer cascades to Vehicles, and a vehicle with an
                // oil-change record then violates VehicleId, so the whole delete fails. The same
                // applies to deleting a sale or customer that a record names. CreatedAt uses
                // datetime('now'), UTC text, while Sales use local time, so comparing the two
                // mixes clocks. Every statement uses IF NOT EXISTS, so running the script again
                // changes nothing.
                tables.Add(new TableDefinition("OilChangeRecords", @"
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
                );
                CREATE INDEX IF NOT EXISTS IX_OilChangeRecords_SaleId ON OilChangeRecords(SaleId);
                CREATE INDEX IF NOT EXISTS IX_OilChangeRecords_CustomerId ON OilChangeRecords(CustomerId);
                CREATE INDEX IF NOT EXISTS IX_OilChangeRecords_VehicleId ON OilChangeRecords(VehicleId)"));

                // ===== 🆕 نبض الصنف (ProductPulses) + التوقّع الأسبوعي (ProductExpectations) =====
                tables.Add(new TableDefinition("ProductPulses", @"
                CREATE TABLE ProductPulses (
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
                )"));

                // ProductId is declared INTEGER NOT NULL PRIMARY KEY, making it the rowid alias,
                // so there is one row per product id and no link to Products. ExpectedDailySales
                // is TEXT with a quoted '0' default. The database keeps whatever decimal text is
                // written instead of rounding to four places as the server's DECIMAL(18,4) does.
                // Sources defaults to 0 and ComputedAt to local time.
                tables.Add(new TableDefinition("ProductExpectations", @"
                CREATE TABLE ProductExpectations (
                    ProductId INTEGER NOT NULL PRIMARY KEY,
                    ExpectedDailySales TEXT NOT NULL DEFAULT '0',
                    Sources INTEGER NOT NULL DEFAULT 0,
                    ComputedAt TEXT NOT NULL DEFAULT (datetime('now','localtime'))
                )"));

                // ===== 🆕 الجرد عبر الجوّال (الهاتف = قارئ باركود لا غير) =====
                tables.Add(new TableDefinition("StocktakeDevices", @"
                CREATE TABLE StocktakeDevices (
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
                );
                CREATE UNIQUE INDEX IF NOT EXISTS UX_StocktakeDevices_TokenHash ON StocktakeDevices(TokenHash);
                CREATE INDEX IF NOT EXISTS IX_StocktakeDevices_InventoryAuditId ON StocktakeDevices(InventoryAuditId);
            "));

                // Only the index statement uses IF NOT EXISTS; the CREATE TABLE does not. If the
                // table already exists, the batch errors at its first statement. The three
                // reference ids have no foreign keys, so nothing checks them against audits, items
                // or products, and rows survive their deletion. ReplacedAt is required with no
                // default, while CountedAt may stay NULL. ActualQuantity is REAL.
                tables.Add(new TableDefinition("StocktakeReplacedCounts", @"
                CREATE TABLE StocktakeReplacedCounts (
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
                );
                CREATE INDEX IF NOT EXISTS IX_StocktakeReplacedCounts_InventoryAuditId ON StocktakeReplacedCounts(InventoryAuditId);
            "));

                // ===== 🛡️ فترة سماح الترخيص — مضاد التراجع في الزمن =====
                tables.Add(new TableDefinition("DeviceAnchors", @"
                CREATE TABLE DeviceAnchors (
                    DeviceKey TEXT NOT NULL PRIMARY KEY,
                    FirstRunUtc TEXT NOT NULL,
                    MaxSeenUtc TEXT NOT NULL,
                    TrialId TEXT NULL,
                    TrialExpiresUtc TEXT NULL
                );
            "));

                // ===== 🆕 أرشيف السندات المحذوفة =====
                tables.Add(new TableDefinition("DeletedDocuments", @"
                CREATE TABLE DeletedDocuments (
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
                );
                CREATE UNIQUE INDEX IF NOT EXISTS UX_DeletedDocuments_DeletionKey ON DeletedDocuments(DeletionKey);
                CREATE INDEX IF NOT EXISTS IX_DeletedDocuments_Party ON DeletedDocuments(PartyType, PartyId);
                CREATE INDEX IF NOT EXISTS IX_DeletedDocuments_TypeNumber ON DeletedDocuments(DocumentType, DocumentNumber);
            "));

                // دفتر تغييرات الدرج اليومية — كُلّ سَطر = نَقله في الدرج.
                tables.Add(new TableDefinition("DrawerAdjustments", @"
                CREATE TABLE DrawerAdjustments (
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
                );
                CREATE INDEX IF NOT EXISTS IX_DrawerAdjustments_User_Created ON DrawerAdjustments(UserId, CreatedAt);
                CREATE INDEX IF NOT EXISTS IX_DrawerAdjustments_Session ON DrawerAdjustments(SessionId);
            "));
            }

            // The returned list holds one entry per table of the selected engine, in the order
            // added. Both branches end with DeviceAnchors, DeletedDocuments and DrawerAdjustments.
            // The SQLite list is longer because it also carries the core tables. Nothing here
            // removes duplicate names or checks the scripts, so each script is used exactly as
            // written above.
            return tables;
        }
    }
}
