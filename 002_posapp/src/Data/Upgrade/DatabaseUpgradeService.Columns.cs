/*
 * Builds, for whichever database engine is in use, a catalogue of columns that newer code expects.
 * Each entry pairs a table name and a column name with the single DDL command that creates that
 * column. The _isSqlServer flag chooses between two parallel branches, T-SQL text for SQL Server
 * and SQLite text otherwise, which list largely the same table and column pairs. Two
 * ProductPackagings entries append a data backfill to their ALTER, so the fill can only run in the
 * same command that creates the column. AddMobileUserPermissionColumns is handed the same list,
 * and the finished list is returned without any connection being opened here.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;

namespace pos_app.Data.Upgrade
{
    // خدمة الترقية التلقائية لقاعدة البيانات
    // تضمن إضافة الأعمدة الناقصة تلقائياً عند بدء التشغيل
    public partial class DatabaseUpgradeService
    {
        // جميع الأعمدة المطلوبة مع أوامر ALTER TABLE
        // الأعمدة الناقصة فقط سيتم إضافتها — الموجودة لن تتأثر
        private List<ColumnDefinition> GetAllRequiredColumns()
        {
            // The list starts empty and each branch only appends to it, so entries come out in the
            // order they are written. Exactly one branch runs per call, so a returned list never
            // mixes the two dialects.
            var list = new List<ColumnDefinition>();

            // The SQL Server branch uses T-SQL forms: ADD without the COLUMN keyword, BIT,
            // NVARCHAR, DECIMAL and DATETIME/DATETIME2. The SQLite branch uses ADD COLUMN with
            // INTEGER, TEXT and REAL. A new column has to be added to both branches under the same
            // table and column names, or databases on the other engine will never receive it.
            if (_isSqlServer)
            {
                // === جدول Products ===
                list.Add(new ColumnDefinition("Products", "IsActive", "ALTER TABLE Products ADD IsActive BIT NOT NULL DEFAULT 1"));
                // In SQL Server, adding a NOT NULL column with a DEFAULT writes that default into
                // every existing row. Old products therefore become 0 here and 1 for IsActive just
                // above. Without the DEFAULT, the same ALTER would fail on any table that already
                // holds rows.
                list.Add(new ColumnDefinition("Products", "IsQuick", "ALTER TABLE Products ADD IsQuick BIT NOT NULL DEFAULT 0"));
                // The default is a plain single-quoted literal with no N prefix, which is enough
                // because its characters are ASCII. Every existing product receives it as a stored
                // value because the column is NOT NULL.
                list.Add(new ColumnDefinition("Products", "QuickMenuColor", "ALTER TABLE Products ADD QuickMenuColor NVARCHAR(20) NOT NULL DEFAULT '#3498db'"));
                // RowNumber starts at 0 for every existing product, so all old rows share the same
                // value until something assigns them their own.
                list.Add(new ColumnDefinition("Products", "RowNumber", "ALTER TABLE Products ADD RowNumber INT NOT NULL DEFAULT 0"));
                // This column is nullable with no DEFAULT, so every existing product reads NULL
                // here after the upgrade.
                list.Add(new ColumnDefinition("Products", "DeletedAt", "ALTER TABLE Products ADD DeletedAt DATETIME2 NULL"));
                // Only a bare nullable INT is added, with no foreign key or index. The schema
                // therefore does not check that a CategoryId names an existing category, and old
                // products start with NULL.
                list.Add(new ColumnDefinition("Products", "CategoryId", "ALTER TABLE Products ADD CategoryId INT NULL"));
                // FLOAT is SQL Server's 8-byte binary floating type and pairs with REAL on the
                // SQLite side. Existing products get NULL, not 0, so code reading this value must
                // handle an absent minimum.
                list.Add(new ColumnDefinition("Products", "MinimumQuantity", "ALTER TABLE Products ADD MinimumQuantity FLOAT NULL"));
                // Existing products get 1, not 0, so a reorder computed from this column for an
                // old product works with one box.
                list.Add(new ColumnDefinition("Products", "ReorderBoxes", "ALTER TABLE Products ADD ReorderBoxes INT NOT NULL DEFAULT 1"));
                // Existing products start ungrouped (0). GroupName below stays NULL for them
                // because it has no default.
                list.Add(new ColumnDefinition("Products", "IsGrouped", "ALTER TABLE Products ADD IsGrouped BIT NOT NULL DEFAULT 0"));
                // SQL Server rejects a write longer than 200 characters with a truncation error.
                // The SQLite twin is TEXT with no length limit, so the same input can succeed on
                // one engine and fail on the other.
                list.Add(new ColumnDefinition("Products", "GroupName", "ALTER TABLE Products ADD GroupName NVARCHAR(200) NULL"));
                // IsFixedPrice starts at 0 for every existing product. This is the last Products
                // entry before the Sales group; later Products columns such as expiry and mobile
                // attribution come further down the list.
                list.Add(new ColumnDefinition("Products", "IsFixedPrice", "ALTER TABLE Products ADD IsFixedPrice BIT NOT NULL DEFAULT 0"));

                // === جدول Sales ===
                list.Add(new ColumnDefinition("Sales", "CustomerName", "ALTER TABLE Sales ADD CustomerName NVARCHAR(200) NULL"));
                // The phone column is capped at 50 characters in SQL Server, while the name above
                // allows 200. Both are nullable, so existing sales read NULL in each.
                list.Add(new ColumnDefinition("Sales", "CustomerPhone", "ALTER TABLE Sales ADD CustomerPhone NVARCHAR(50) NULL"));
                list.Add(new ColumnDefinition("Sales", "ServiceId", "ALTER TABLE Sales ADD ServiceId INT NULL"));
                // Sales.UserId is nullable, so sales written before the column existed keep NULL.
                // Purchases, PurchaseReturns and SupplierTransactions below use NOT NULL DEFAULT 0
                // instead, so their old rows read 0.
                list.Add(new ColumnDefinition("Sales", "UserId", "ALTER TABLE Sales ADD UserId INT NULL"));

                // === جدول SaleItems ===
                list.Add(new ColumnDefinition("SaleItems", "PurchasePrice", "ALTER TABLE SaleItems ADD PurchasePrice DECIMAL(18,3) NOT NULL DEFAULT 0"));
                // BIGINT holds 64-bit values. The SQLite twin is INTEGER, which SQLite stores in
                // up to 8 bytes, so the two engines accept the same range.
                list.Add(new ColumnDefinition("SaleItems", "CardId", "ALTER TABLE SaleItems ADD CardId BIGINT NULL"));

                // === جدول Returns ===
                list.Add(new ColumnDefinition("Returns", "CustomerName", "ALTER TABLE Returns ADD CustomerName NVARCHAR(200) NULL"));
                // The Returns header gets the same four columns as the Sales header above, with
                // the same types and nullability, so code can treat both headers alike.
                list.Add(new ColumnDefinition("Returns", "CustomerPhone", "ALTER TABLE Returns ADD CustomerPhone NVARCHAR(50) NULL"));
                list.Add(new ColumnDefinition("Returns", "ServiceId", "ALTER TABLE Returns ADD ServiceId INT NULL"));
                list.Add(new ColumnDefinition("Returns", "UserId", "ALTER TABLE Returns ADD UserId INT NULL"));

                // === جدول ReturnItems ===
                list.Add(new ColumnDefinition("ReturnItems", "PurchasePrice", "ALTER TABLE ReturnItems ADD PurchasePrice DECIMAL(18,3) NOT NULL DEFAULT 0"));

                // === جدول Suppliers ===
                list.Add(new ColumnDefinition("Suppliers", "IsActive", "ALTER TABLE Suppliers ADD IsActive BIT NOT NULL DEFAULT 1"));

                // === جدول CompanySettings ===
                list.Add(new ColumnDefinition("CompanySettings", "MachineBindingHash", "ALTER TABLE CompanySettings ADD MachineBindingHash NVARCHAR(100) NULL"));
                // Both binding columns are nullable with no default, so an upgraded settings row
                // starts with NULL in each.
                list.Add(new ColumnDefinition("CompanySettings", "BindingSalt", "ALTER TABLE CompanySettings ADD BindingSalt NVARCHAR(100) NULL"));
                // === كمية الصرف: قاعدة هرمية (موزّعة = دخول دائماً، صادرة = كبرى دائماً) ===
                list.Add(new ColumnDefinition("CompanySettings", "SalesUseLargestPackaging", "ALTER TABLE CompanySettings ADD SalesUseLargestPackaging BIT NOT NULL DEFAULT 0"));
                // The Sales and Returns packaging flags default to 0, while the Purchases and
                // PurchaseReturns flags below default to 1. An upgraded settings row therefore
                // starts with the largest packaging applied only on the purchasing side.
                list.Add(new ColumnDefinition("CompanySettings", "ReturnsUseLargestPackaging", "ALTER TABLE CompanySettings ADD ReturnsUseLargestPackaging BIT NOT NULL DEFAULT 0"));
                // تحويل المخازن (صادرة داخلية): الكبرى دائماً بدون استثناء
                list.Add(new ColumnDefinition("CompanySettings", "TransferUseLargestPackaging", "ALTER TABLE CompanySettings ADD TransferUseLargestPackaging BIT NOT NULL DEFAULT 0"));
                // Each of these flags is NOT NULL with its own default. Whatever the rule in the
                // surrounding comments, an existing settings row holds exactly the default written
                // in each statement after the upgrade.
                list.Add(new ColumnDefinition("CompanySettings", "PurchasesUseLargestPackaging", "ALTER TABLE CompanySettings ADD PurchasesUseLargestPackaging BIT NOT NULL DEFAULT 1"));
                list.Add(new ColumnDefinition("CompanySettings", "PurchaseReturnsUseLargestPackaging", "ALTER TABLE CompanySettings ADD PurchaseReturnsUseLargestPackaging BIT NOT NULL DEFAULT 1"));
                // DECIMAL(18,3) keeps three fractional digits, so 0.25 is stored exactly and
                // existing settings rows get that value. The SQLite twin stores the same value as
                // the text '0.25'.
                list.Add(new ColumnDefinition("CompanySettings", "PriceRoundingValue", "ALTER TABLE CompanySettings ADD PriceRoundingValue DECIMAL(18,3) NOT NULL DEFAULT 0.25"));
                list.Add(new ColumnDefinition("CompanySettings", "OilChangeFeatureEnabled", "ALTER TABLE CompanySettings ADD OilChangeFeatureEnabled BIT NOT NULL DEFAULT 0"));
                // The English company name is nullable and capped at 100 characters. An existing
                // settings row reads NULL until it is filled.
                list.Add(new ColumnDefinition("CompanySettings", "CompanyNameEnglish", "ALTER TABLE CompanySettings ADD CompanyNameEnglish NVARCHAR(100) NULL"));
                // الدومين العام الموحّد: الباركود والويب والفيوتيل والديب لنك على دومين واحد
                list.Add(new ColumnDefinition("CompanySettings", "CloudDomain", "ALTER TABLE CompanySettings ADD CloudDomain NVARCHAR(255) NULL"));
                // NVARCHAR(MAX) removes the 4000-character cap of sized NVARCHAR, so a JSON
                // settings document of any practical length fits. Existing rows read NULL, so code
                // parsing this column must accept an absent document.
                list.Add(new ColumnDefinition("CompanySettings", "WhatsAppSettingsJson", "ALTER TABLE CompanySettings ADD WhatsAppSettingsJson NVARCHAR(MAX) NULL"));
                // This entry follows the same pattern as the WhatsApp JSON column above: unbounded
                // text, nullable, NULL for existing settings.
                list.Add(new ColumnDefinition("CompanySettings", "DPaySettingsJson", "ALTER TABLE CompanySettings ADD DPaySettingsJson NVARCHAR(MAX) NULL"));

                // === جدول Sales — مرجع المعاملة بالبطاقة ===
                list.Add(new ColumnDefinition("Sales", "PaymentReference", "ALTER TABLE Sales ADD PaymentReference NVARCHAR(100) NULL"));

                // === جدول Customers — التحقق من واتساب ===
                list.Add(new ColumnDefinition("Customers", "IsOnWhatsApp", "ALTER TABLE Customers ADD IsOnWhatsApp BIT NULL"));
                // This column uses DATETIME rather than the DATETIME2 used for Products.DeletedAt.
                // Stored times are rounded to steps of about three milliseconds, and the accepted
                // date range is narrower.
                list.Add(new ColumnDefinition("Customers", "WhatsAppCheckedAt", "ALTER TABLE Customers ADD WhatsAppCheckedAt DATETIME NULL"));
                // IsOilChangeOnly is NOT NULL DEFAULT 0, so every existing customer is marked 0.
                // IsOnWhatsApp above is a nullable BIT that stays NULL until checked, so it can
                // hold three states.
                list.Add(new ColumnDefinition("Customers", "IsOilChangeOnly", "ALTER TABLE Customers ADD IsOilChangeOnly BIT NOT NULL DEFAULT 0"));

                // === جدول UserPermissions — التحكم في تعديل الأسعار ===
                list.Add(new ColumnDefinition("UserPermissions", "CanEditSalePrice", "ALTER TABLE UserPermissions ADD CanEditSalePrice BIT NOT NULL DEFAULT 0"));
                // === صلاحيات الاطلاع على صفحة المخزون ===
                list.Add(new ColumnDefinition("UserPermissions", "CanViewStock", "ALTER TABLE UserPermissions ADD CanViewStock BIT NOT NULL DEFAULT 0"));
                // === جدول UserPermissions — التحكم في تعديل أسعار المرتجعات ===
                list.Add(new ColumnDefinition("UserPermissions", "CanEditReturnPrice", "ALTER TABLE UserPermissions ADD CanEditReturnPrice BIT NOT NULL DEFAULT 0"));
                // === صلاحيات الاطلاع على مخزون الصفحات (مشتريات/مرتجع مشتريات/مرتجع مبيعات) ===
                list.Add(new ColumnDefinition("UserPermissions", "CanViewReturnStock", "ALTER TABLE UserPermissions ADD CanViewReturnStock BIT NOT NULL DEFAULT 0"));

                // === جدول InventoryAuditItems — التحقق والسيرفر ===
                list.Add(new ColumnDefinition("InventoryAuditItems", "IsApplied", "ALTER TABLE InventoryAuditItems ADD IsApplied BIT NOT NULL DEFAULT 0"));
                // CountedByName and CountedById are separate nullable columns with no link between
                // them, so existing items have neither. Nothing in the schema keeps the two
                // consistent.
                list.Add(new ColumnDefinition("InventoryAuditItems", "CountedByName", "ALTER TABLE InventoryAuditItems ADD CountedByName NVARCHAR(100) NULL"));
                // CountedById is a plain INT with no foreign key, so the schema accepts any
                // integer here.
                list.Add(new ColumnDefinition("InventoryAuditItems", "CountedById", "ALTER TABLE InventoryAuditItems ADD CountedById INT NULL"));
                // === من حدّ الصنف: "Mobile" contract ===
                list.Add(new ColumnDefinition("InventoryAuditItems", "CountedBySource", "ALTER TABLE InventoryAuditItems ADD CountedBySource NVARCHAR(20) NULL"));
                // CountedAt uses DATETIME2. The SQLite twin stores the same value as TEXT, which
                // SQLite uses for dates because it has no date type.
                list.Add(new ColumnDefinition("InventoryAuditItems", "CountedAt", "ALTER TABLE InventoryAuditItems ADD CountedAt DATETIME2 NULL"));
                // Uuid is nullable and this statement adds no unique constraint. Existing items
                // all start NULL, and duplicate values are not blocked by the schema.
                list.Add(new ColumnDefinition("InventoryAuditItems", "Uuid", "ALTER TABLE InventoryAuditItems ADD Uuid NVARCHAR(64) NULL"));
                // StockAtCount is a nullable FLOAT, so an item counted before this column existed
                // has no recorded stock snapshot.
                list.Add(new ColumnDefinition("InventoryAuditItems", "StockAtCount", "ALTER TABLE InventoryAuditItems ADD StockAtCount FLOAT NULL"));
                // === جدول AuditLog — تحسين أسماء الكيانات والجهاز ===
                list.Add(new ColumnDefinition("AuditLog", "EntityName", "ALTER TABLE AuditLog ADD EntityName NVARCHAR(200) NULL"));
                // Both AuditLog columns are nullable NVARCHAR(200), so existing log rows read
                // NULL. SQL Server rejects longer values on write.
                list.Add(new ColumnDefinition("AuditLog", "DeviceInfo", "ALTER TABLE AuditLog ADD DeviceInfo NVARCHAR(200) NULL"));
                // === جداول الجرد — حالة الفترة + حماية من التعديل بعد التعبئة ===
                list.Add(new ColumnDefinition("InventoryAudits", "Status", "ALTER TABLE InventoryAudits ADD Status NVARCHAR(20) NOT NULL DEFAULT N'مغلق'"));
                // The N prefix makes the Arabic default a Unicode literal, so SQL Server stores it
                // without code-page conversion. Because the column is NOT NULL, every existing
                // audit receives that literal as its Status.
                list.Add(new ColumnDefinition("InventoryAudits", "CreatedByName", "ALTER TABLE InventoryAudits ADD CreatedByName NVARCHAR(100) NULL"));
                // The three creator columns are nullable with no defaults, so existing audits
                // carry no creator information.
                list.Add(new ColumnDefinition("InventoryAudits", "CreatedById", "ALTER TABLE InventoryAudits ADD CreatedById INT NULL"));
                list.Add(new ColumnDefinition("InventoryAudits", "CreatedBySource", "ALTER TABLE InventoryAudits ADD CreatedBySource NVARCHAR(20) NULL"));
                // IsSupervisor starts at 0 for every existing stocktake device.
                list.Add(new ColumnDefinition("StocktakeDevices", "IsSupervisor", "ALTER TABLE StocktakeDevices ADD IsSupervisor BIT NOT NULL DEFAULT 0"));

                // === جدول SupplierTransactions ===
                list.Add(new ColumnDefinition("SupplierTransactions", "PurchaseReturnId", "ALTER TABLE SupplierTransactions ADD PurchaseReturnId INT NULL"));
                // ServiceId on supplier transactions is a bare nullable INT, matching the
                // ServiceId columns added to Sales, Returns and Purchases.
                list.Add(new ColumnDefinition("SupplierTransactions", "ServiceId", "ALTER TABLE SupplierTransactions ADD ServiceId INT NULL"));
                
                // === جدول PurchaseReturnItems ===
                list.Add(new ColumnDefinition("PurchaseReturnItems", "PackagingId", "ALTER TABLE PurchaseReturnItems ADD PackagingId INT NULL"));
                // This column's DEFAULT applies only to rows inserted later without a value. SQL
                // Server leaves existing rows NULL because the statement has no WITH VALUES,
                // unlike IsDeferred further down. The SQLite twin behaves differently, since
                // SQLite reports an added column's default for rows that already exist.
                list.Add(new ColumnDefinition("PurchaseReturnItems", "PackagingName", "ALTER TABLE PurchaseReturnItems ADD PackagingName NVARCHAR(50) NULL DEFAULT N'قطعة'"));
                // PackagingUnits is NOT NULL DEFAULT 1, so every existing row holds 1 unit per
                // packaging.
                list.Add(new ColumnDefinition("PurchaseReturnItems", "PackagingUnits", "ALTER TABLE PurchaseReturnItems ADD PackagingUnits INT NOT NULL DEFAULT 1"));
                
                // === جدول Sales — الملاحظات والخصم ===
                list.Add(new ColumnDefinition("Sales", "Notes", "ALTER TABLE Sales ADD Notes NVARCHAR(MAX) NULL"));
                // Existing sales get a DiscountAmount of 0. The SQLite twin of this column is
                // nullable REAL, so the two engines differ in whether an explicit NULL is
                // accepted.
                list.Add(new ColumnDefinition("Sales", "DiscountAmount", "ALTER TABLE Sales ADD DiscountAmount DECIMAL(18,3) NOT NULL DEFAULT 0"));
                // The cash, credit and service split columns each start at 0 for existing sales.
                // No entry in this list copies an existing total into them.
                list.Add(new ColumnDefinition("Sales", "CashAmount", "ALTER TABLE Sales ADD CashAmount DECIMAL(18,3) NOT NULL DEFAULT 0"));
                list.Add(new ColumnDefinition("Sales", "CreditAmount", "ALTER TABLE Sales ADD CreditAmount DECIMAL(18,3) NOT NULL DEFAULT 0"));
                list.Add(new ColumnDefinition("Sales", "ServiceAmount", "ALTER TABLE Sales ADD ServiceAmount DECIMAL(18,3) NOT NULL DEFAULT 0"));
                
                // === جدول SaleItems — التعبئة والتوزيع ===
                list.Add(new ColumnDefinition("SaleItems", "PackagingId", "ALTER TABLE SaleItems ADD PackagingId INT NULL"));
                // PackagingName here follows the same split as the PurchaseReturnItems entry: on
                // SQL Server, existing sale items stay NULL and only later inserts that omit the
                // column get the N-prefixed default.
                list.Add(new ColumnDefinition("SaleItems", "PackagingName", "ALTER TABLE SaleItems ADD PackagingName NVARCHAR(50) NULL DEFAULT N'قطعة'"));
                list.Add(new ColumnDefinition("SaleItems", "PackagingUnits", "ALTER TABLE SaleItems ADD PackagingUnits INT NOT NULL DEFAULT 1"));
                // DiscountShare is NOT NULL DEFAULT 0, so existing sale items carry no share of
                // any discount after the upgrade.
                list.Add(new ColumnDefinition("SaleItems", "DiscountShare", "ALTER TABLE SaleItems ADD DiscountShare DECIMAL(18,3) NOT NULL DEFAULT 0"));
                
                // === جدول Returns — الملاحظات والخصم ===
                list.Add(new ColumnDefinition("Returns", "Notes", "ALTER TABLE Returns ADD Notes NVARCHAR(MAX) NULL"));
                list.Add(new ColumnDefinition("Returns", "UserId", "ALTER TABLE Returns ADD UserId INT NULL"));
                // Return amounts mirror the Sales amounts above: DECIMAL(18,3), NOT NULL, default
                // 0, so existing returns read 0 in each.
                list.Add(new ColumnDefinition("Returns", "DiscountAmount", "ALTER TABLE Returns ADD DiscountAmount DECIMAL(18,3) NOT NULL DEFAULT 0"));
                list.Add(new ColumnDefinition("Returns", "CashAmount", "ALTER TABLE Returns ADD CashAmount DECIMAL(18,3) NOT NULL DEFAULT 0"));
                list.Add(new ColumnDefinition("Returns", "CreditAmount", "ALTER TABLE Returns ADD CreditAmount DECIMAL(18,3) NOT NULL DEFAULT 0"));
                list.Add(new ColumnDefinition("Returns", "ServiceAmount", "ALTER TABLE Returns ADD ServiceAmount DECIMAL(18,3) NOT NULL DEFAULT 0"));
                
                // === جدول ReturnItems — التعبئة والتوزيع ===
                list.Add(new ColumnDefinition("ReturnItems", "PackagingId", "ALTER TABLE ReturnItems ADD PackagingId INT NULL"));
                // PackagingName on return items has the same behaviour as on sale items: a
                // nullable column whose default reaches only new rows in SQL Server.
                list.Add(new ColumnDefinition("ReturnItems", "PackagingName", "ALTER TABLE ReturnItems ADD PackagingName NVARCHAR(50) NULL DEFAULT N'قطعة'"));
                list.Add(new ColumnDefinition("ReturnItems", "PackagingUnits", "ALTER TABLE ReturnItems ADD PackagingUnits INT NOT NULL DEFAULT 1"));
                // DiscountShare starts at 0 for existing return items.
                list.Add(new ColumnDefinition("ReturnItems", "DiscountShare", "ALTER TABLE ReturnItems ADD DiscountShare DECIMAL(18,3) NOT NULL DEFAULT 0"));
                
                // === جدول CustomerTransactions — الملاحظات والروابط ===
                list.Add(new ColumnDefinition("CustomerTransactions", "Notes", "ALTER TABLE CustomerTransactions ADD Notes NVARCHAR(MAX) NULL"));
                // SaleId and ReturnId are plain nullable INT columns with no foreign keys. The
                // schema does not check that they name existing sales or returns, and both can be
                // NULL on the same row.
                list.Add(new ColumnDefinition("CustomerTransactions", "SaleId", "ALTER TABLE CustomerTransactions ADD SaleId INT NULL"));
                list.Add(new ColumnDefinition("CustomerTransactions", "ReturnId", "ALTER TABLE CustomerTransactions ADD ReturnId INT NULL"));
                // UserId and ServiceId on customer transactions are also nullable, so rows from
                // before the upgrade read NULL in both.
                list.Add(new ColumnDefinition("CustomerTransactions", "UserId", "ALTER TABLE CustomerTransactions ADD UserId INT NULL"));
                list.Add(new ColumnDefinition("CustomerTransactions", "ServiceId", "ALTER TABLE CustomerTransactions ADD ServiceId INT NULL"));

                // === جدول Users — بيانات إضافية ===
                list.Add(new ColumnDefinition("Users", "DisplayName", "ALTER TABLE Users ADD DisplayName NVARCHAR(100) NULL"));
                // The Users contact columns are nullable, with SQL Server caps of 20 characters
                // for Phone and 100 for Email. The SQLite twins accept any length.
                list.Add(new ColumnDefinition("Users", "Phone", "ALTER TABLE Users ADD Phone NVARCHAR(20) NULL"));
                list.Add(new ColumnDefinition("Users", "Email", "ALTER TABLE Users ADD Email NVARCHAR(100) NULL"));
                // DefaultDrawerFloat is a NOT NULL DECIMAL(18,3) starting at 0 for every existing
                // user. The SQLite twin keeps it as TEXT '0'.
                list.Add(new ColumnDefinition("Users", "DefaultDrawerFloat", "ALTER TABLE Users ADD DefaultDrawerFloat DECIMAL(18,3) NOT NULL DEFAULT 0"));
                // UseCustomSettings starts at 0, so every existing user begins with the flag off.
                list.Add(new ColumnDefinition("Users", "UseCustomSettings", "ALTER TABLE Users ADD UseCustomSettings BIT NOT NULL DEFAULT 0"));

                // === جدول PurchaseItems — التعبئة ===
                list.Add(new ColumnDefinition("PurchaseItems", "PackagingId", "ALTER TABLE PurchaseItems ADD PackagingId INT NULL"));
                // PurchaseItems gets the same three packaging columns as the sale, return and
                // purchase-return items. Here too, SQL Server leaves existing PackagingName values
                // NULL.
                list.Add(new ColumnDefinition("PurchaseItems", "PackagingName", "ALTER TABLE PurchaseItems ADD PackagingName NVARCHAR(50) NULL DEFAULT N'قطعة'"));
                list.Add(new ColumnDefinition("PurchaseItems", "PackagingUnits", "ALTER TABLE PurchaseItems ADD PackagingUnits INT NOT NULL DEFAULT 1"));

                // === جدول Expenses ===
                list.Add(new ColumnDefinition("Expenses", "UserId", "ALTER TABLE Expenses ADD UserId INT NULL"));
                // PaymentMethod is NOT NULL with an N-prefixed Arabic default, so every existing
                // expense receives that literal.
                list.Add(new ColumnDefinition("Expenses", "PaymentMethod", "ALTER TABLE Expenses ADD PaymentMethod NVARCHAR(20) NOT NULL DEFAULT N'نقدي'"));
                // The expense amounts start at 0, and ServiceId, RecurringExpenseId and UserId
                // stay NULL for existing expenses.
                list.Add(new ColumnDefinition("Expenses", "CashAmount", "ALTER TABLE Expenses ADD CashAmount DECIMAL(18,3) NOT NULL DEFAULT 0"));
                list.Add(new ColumnDefinition("Expenses", "ServiceAmount", "ALTER TABLE Expenses ADD ServiceAmount DECIMAL(18,3) NOT NULL DEFAULT 0"));
                list.Add(new ColumnDefinition("Expenses", "ServiceId", "ALTER TABLE Expenses ADD ServiceId INT NULL"));
                // RecurringExpenseId is a bare nullable INT with no foreign key. Existing expenses
                // are not tied to any recurring template.
                list.Add(new ColumnDefinition("Expenses", "RecurringExpenseId", "ALTER TABLE Expenses ADD RecurringExpenseId INT NULL"));
                // تتبع الترحيل التلقائي — لإعادة إنشاء المفقود/اللواقط المخبأ دون حفظ القالب
                list.Add(new ColumnDefinition("Expenses", "RecurringPeriod", "ALTER TABLE Expenses ADD RecurringPeriod NVARCHAR(7) NULL"));
                // RecurringPeriod just above is NVARCHAR(7), so SQL Server rejects a period value
                // longer than seven characters, while its SQLite TEXT twin accepts any length.
                // PostHour starts at 0 for every existing recurring expense.
                list.Add(new ColumnDefinition("RecurringExpenses", "PostHour", "ALTER TABLE RecurringExpenses ADD PostHour INT NOT NULL DEFAULT 0"));

                // === جدول UserPermissions — الخزنة ===
                list.Add(new ColumnDefinition("UserPermissions", "CanAccessTreasury", "ALTER TABLE UserPermissions ADD CanAccessTreasury BIT NOT NULL DEFAULT 0"));
                // These two customer rights default to 1, unlike CanAccessTreasury above and the
                // other permission columns, which default to 0. Existing users therefore keep the
                // ability to add and edit customers after the upgrade.
                list.Add(new ColumnDefinition("UserPermissions", "CanAddCustomer", "ALTER TABLE UserPermissions ADD CanAddCustomer BIT NOT NULL DEFAULT 1"));
                list.Add(new ColumnDefinition("UserPermissions", "CanEditCustomer", "ALTER TABLE UserPermissions ADD CanEditCustomer BIT NOT NULL DEFAULT 1"));

                // === جدول Purchases — الخدمات ===
                list.Add(new ColumnDefinition("Purchases", "ServiceId", "ALTER TABLE Purchases ADD ServiceId INT NULL"));
                // ServiceId on purchase returns is nullable like its Purchases counterpart, so
                // existing rows read NULL.
                list.Add(new ColumnDefinition("PurchaseReturns", "ServiceId", "ALTER TABLE PurchaseReturns ADD ServiceId INT NULL"));
                // TransferType is NOT NULL with an N-prefixed Arabic default, so every existing
                // stock transfer receives that literal.
                list.Add(new ColumnDefinition("StockTransfers", "TransferType", "ALTER TABLE StockTransfers ADD TransferType NVARCHAR(20) NOT NULL DEFAULT N'خروج'"));

                // === تتبع المستخدم في جداول الحركة ===
                list.Add(new ColumnDefinition("Purchases", "UserId", "ALTER TABLE Purchases ADD UserId INT NOT NULL DEFAULT 0"));
                // UserId is NOT NULL DEFAULT 0 in these three tables, so existing rows read 0
                // rather than NULL. A NULL check cannot pick them out.
                list.Add(new ColumnDefinition("PurchaseReturns", "UserId", "ALTER TABLE PurchaseReturns ADD UserId INT NOT NULL DEFAULT 0"));
                list.Add(new ColumnDefinition("SupplierTransactions", "UserId", "ALTER TABLE SupplierTransactions ADD UserId INT NOT NULL DEFAULT 0"));

                // === الخزنة — اللواقط الافتتاحية والافتراضية ===
                list.Add(new ColumnDefinition("CashRegisterSessions", "DrawerFloat", "ALTER TABLE CashRegisterSessions ADD DrawerFloat DECIMAL(18,3) NOT NULL DEFAULT 0"));
                // Both drawer-float columns are DECIMAL(18,3) NOT NULL starting at 0, for existing
                // sessions and for the settings row.
                list.Add(new ColumnDefinition("CompanySettings", "DefaultDrawerFloat", "ALTER TABLE CompanySettings ADD DefaultDrawerFloat DECIMAL(18,3) NOT NULL DEFAULT 0"));

                // === التقسيم النقدي/البطاقة والخدمات في المشتريات والمرتجعات والسندات ===
                list.Add(new ColumnDefinition("Purchases", "CashAmount", "ALTER TABLE Purchases ADD CashAmount DECIMAL(18,3) NOT NULL DEFAULT 0"));
                // The Purchases and PurchaseReturns split amounts all start at 0 for existing
                // rows. No entry here derives them from stored totals.
                list.Add(new ColumnDefinition("Purchases", "CreditAmount", "ALTER TABLE Purchases ADD CreditAmount DECIMAL(18,3) NOT NULL DEFAULT 0"));
                list.Add(new ColumnDefinition("Purchases", "ServiceAmount", "ALTER TABLE Purchases ADD ServiceAmount DECIMAL(18,3) NOT NULL DEFAULT 0"));
                list.Add(new ColumnDefinition("PurchaseReturns", "CashAmount", "ALTER TABLE PurchaseReturns ADD CashAmount DECIMAL(18,3) NOT NULL DEFAULT 0"));
                list.Add(new ColumnDefinition("PurchaseReturns", "CreditAmount", "ALTER TABLE PurchaseReturns ADD CreditAmount DECIMAL(18,3) NOT NULL DEFAULT 0"));
                list.Add(new ColumnDefinition("PurchaseReturns", "ServiceAmount", "ALTER TABLE PurchaseReturns ADD ServiceAmount DECIMAL(18,3) NOT NULL DEFAULT 0"));
                // CustomerTransactions and SupplierTransactions get cash and service amounts but
                // no credit amount, unlike Purchases and PurchaseReturns above.
                list.Add(new ColumnDefinition("CustomerTransactions", "CashAmount", "ALTER TABLE CustomerTransactions ADD CashAmount DECIMAL(18,3) NOT NULL DEFAULT 0"));
                list.Add(new ColumnDefinition("CustomerTransactions", "ServiceAmount", "ALTER TABLE CustomerTransactions ADD ServiceAmount DECIMAL(18,3) NOT NULL DEFAULT 0"));
                list.Add(new ColumnDefinition("SupplierTransactions", "CashAmount", "ALTER TABLE SupplierTransactions ADD CashAmount DECIMAL(18,3) NOT NULL DEFAULT 0"));
                list.Add(new ColumnDefinition("SupplierTransactions", "ServiceAmount", "ALTER TABLE SupplierTransactions ADD ServiceAmount DECIMAL(18,3) NOT NULL DEFAULT 0"));

                // === تاريخ انتهاء الصلاحية في الصنف ===
                list.Add(new ColumnDefinition("Products", "ExpiryDay", "ALTER TABLE Products ADD ExpiryDay INT NULL"));
                // Expiry is kept as three independent nullable INT columns, so the schema accepts
                // combinations such as day 31 with month 2. Existing products have all three NULL.
                list.Add(new ColumnDefinition("Products", "ExpiryMonth", "ALTER TABLE Products ADD ExpiryMonth INT NULL"));
                list.Add(new ColumnDefinition("Products", "ExpiryYear", "ALTER TABLE Products ADD ExpiryYear INT NULL"));
                // ExpiryReminderDays is nullable with no default, so existing products have no
                // reminder window until one is set.
                list.Add(new ColumnDefinition("Products", "ExpiryReminderDays", "ALTER TABLE Products ADD ExpiryReminderDays INT NULL"));

                // === جدول Services — IsActive ===
                list.Add(new ColumnDefinition("Services", "IsActive", "ALTER TABLE Services ADD IsActive BIT NOT NULL DEFAULT 1"));

                // === Mobile POS — Mobile User Attribution ===
                // التطبيق المحمول يرسل هوية المستخدم داخل رأس العملية (Sales/Returns/Products).
                // نحفظ النسخة كما أرسلها الموبايل ونربطها اختيارياً بسجل المحطة (BranchUser).
                list.Add(new ColumnDefinition("Sales", "MobileUserId", "ALTER TABLE Sales ADD MobileUserId INT NULL"));
                // MobileUserName is stored separately from MobileUserId, capped at 100 characters.
                // Both are nullable, so sales not from the mobile app keep NULL in each.
                list.Add(new ColumnDefinition("Sales", "MobileUserName", "ALTER TABLE Sales ADD MobileUserName NVARCHAR(100) NULL"));
                list.Add(new ColumnDefinition("Returns", "MobileUserId", "ALTER TABLE Returns ADD MobileUserId INT NULL"));
                list.Add(new ColumnDefinition("Returns", "MobileUserName", "ALTER TABLE Returns ADD MobileUserName NVARCHAR(100) NULL"));
                // Products get the same mobile attribution pair as Sales and Returns, also
                // nullable.
                list.Add(new ColumnDefinition("Products", "MobileUserId", "ALTER TABLE Products ADD MobileUserId INT NULL"));
                list.Add(new ColumnDefinition("Products", "MobileUserName", "ALTER TABLE Products ADD MobileUserName NVARCHAR(100) NULL"));
                // === Per-Mobile-User Permission Matrix + Device Pairing ===
                AddMobileUserPermissionColumns(list, _isSqlServer);
                // LinkedUserId is nullable with no foreign key, so existing mobile users start
                // unlinked. In this branch the entries added by the call just above come before it
                // and before the price-variance columns.
                list.Add(new ColumnDefinition("MobileUsers", "LinkedUserId", "ALTER TABLE MobileUsers ADD LinkedUserId INT NULL"));

                // === تدقيق أسعار المبيعات من المحمول (Price-Variance Governance) ===
                // يخزن الموبايل سعر/تكلفة السيرفر المرجعيين لحظة تجميع العملية + علامة الانحراف.
                list.Add(new ColumnDefinition("SaleItems", "ServerSalePriceAtSync", "ALTER TABLE SaleItems ADD ServerSalePriceAtSync DECIMAL(18,3) NULL"));
                // These reference prices are nullable rather than defaulted to 0. Rows not synced
                // from the mobile app keep NULL, so a genuine reference price of 0 stays distinct
                // from an absent one.
                list.Add(new ColumnDefinition("SaleItems", "ServerPurchasePriceAtSync", "ALTER TABLE SaleItems ADD ServerPurchasePriceAtSync DECIMAL(18,3) NULL"));
                // HasPriceVariance is NOT NULL DEFAULT 0, so every existing sale item is marked as
                // having no variance. VarianceFlag below stays NULL for them.
                list.Add(new ColumnDefinition("SaleItems", "HasPriceVariance", "ALTER TABLE SaleItems ADD HasPriceVariance BIT NOT NULL DEFAULT 0"));
                list.Add(new ColumnDefinition("SaleItems", "VarianceFlag", "ALTER TABLE SaleItems ADD VarianceFlag NVARCHAR(20) NULL"));
                // تدقيق أسعار المرتجعات من المحمول (Independent of invoice link)
                list.Add(new ColumnDefinition("ReturnItems", "ServerSalePriceAtSync", "ALTER TABLE ReturnItems ADD ServerSalePriceAtSync DECIMAL(18,3) NULL"));
                // Return items get the same four variance columns as sale items, with the same
                // types and defaults.
                list.Add(new ColumnDefinition("ReturnItems", "ServerPurchasePriceAtSync", "ALTER TABLE ReturnItems ADD ServerPurchasePriceAtSync DECIMAL(18,3) NULL"));
                list.Add(new ColumnDefinition("ReturnItems", "HasPriceVariance", "ALTER TABLE ReturnItems ADD HasPriceVariance BIT NOT NULL DEFAULT 0"));
                list.Add(new ColumnDefinition("ReturnItems", "VarianceFlag", "ALTER TABLE ReturnItems ADD VarianceFlag NVARCHAR(20) NULL"));

                // === Purchase Requests Backoffice — تحسينات متوافقة بشكل رجعي ===
                list.Add(new ColumnDefinition("CustomShortages", "RequestedVariants", "ALTER TABLE CustomShortages ADD RequestedVariants NVARCHAR(MAX) NULL"));
                // IsPurchased starts at 0 for every existing shortage. The purchase details that
                // follow are nullable and stay NULL.
                list.Add(new ColumnDefinition("CustomShortages", "IsPurchased", "ALTER TABLE CustomShortages ADD IsPurchased BIT NOT NULL DEFAULT 0"));
                // PurchasedAt uses DATETIME, matching WhatsAppCheckedAt, not DATETIME2.
                list.Add(new ColumnDefinition("CustomShortages", "PurchasedAt", "ALTER TABLE CustomShortages ADD PurchasedAt DATETIME NULL"));
                list.Add(new ColumnDefinition("CustomShortages", "PurchasedByUserId", "ALTER TABLE CustomShortages ADD PurchasedByUserId INT NULL"));
                list.Add(new ColumnDefinition("CustomShortages", "PurchasedByUserName", "ALTER TABLE CustomShortages ADD PurchasedByUserName NVARCHAR(100) NULL"));
                list.Add(new ColumnDefinition("CustomShortages", "PurchasedVariants", "ALTER TABLE CustomShortages ADD PurchasedVariants NVARCHAR(MAX) NULL"));
                // SupplierId is a bare nullable INT, and SupplierName is stored beside it as text.
                // The schema does not keep the two in step.
                list.Add(new ColumnDefinition("CustomShortages", "SupplierId", "ALTER TABLE CustomShortages ADD SupplierId INT NULL"));
                list.Add(new ColumnDefinition("CustomShortages", "SupplierName", "ALTER TABLE CustomShortages ADD SupplierName NVARCHAR(200) NULL"));
                // WITH VALUES makes SQL Server write the default 0 into existing rows even though
                // the column is nullable; without it, those rows would stay NULL. SQLite has no
                // such clause, and its twin relies on SQLite reading the declared default for old
                // rows.
                list.Add(new ColumnDefinition("CustomShortages", "IsDeferred", "ALTER TABLE CustomShortages ADD IsDeferred BIT NULL DEFAULT 0 WITH VALUES"));
                // DeferredAt and DeferredByUserName are nullable with no defaults, so existing
                // shortages read NULL in both.
                list.Add(new ColumnDefinition("CustomShortages", "DeferredAt", "ALTER TABLE CustomShortages ADD DeferredAt DATETIME NULL"));
                list.Add(new ColumnDefinition("CustomShortages", "DeferredByUserName", "ALTER TABLE CustomShortages ADD DeferredByUserName NVARCHAR(100) NULL"));

                // === التعبئة النشطة والنسب بعد الخصم — حماية من التلف أثناء الترقية ===
                list.Add(new ColumnDefinition("ProductPackagings", "IsActive", "ALTER TABLE ProductPackagings ADD IsActive BIT NOT NULL DEFAULT 1"));
                // IsActive and ShowInPurchases both default to 1, so every existing packaging
                // stays active and visible in purchases after the upgrade.
                list.Add(new ColumnDefinition("ProductPackagings", "ShowInPurchases", "ALTER TABLE ProductPackagings ADD ShowInPurchases BIT NOT NULL DEFAULT 1"));
                // LockedMargin keeps two fractional digits, not the three used for the money
                // columns. A value such as 12.345 is stored as 12.35. The SQLite twin keeps it as
                // TEXT.
                list.Add(new ColumnDefinition("ProductPackagings", "LockedMargin", "ALTER TABLE ProductPackagings ADD LockedMargin DECIMAL(18,2) NULL"));
                // The command holds two statements. SQL Server compiles a whole batch before
                // running it, so a later statement naming the new PriceLocked column would fail to
                // compile; wrapping the backfill in EXEC defers its compilation until after the
                // ALTER has run. The backfill text sits inside a single-quoted literal, so Replace
                // doubles every quote it contains, and true requests the SQL Server form. The
                // IsDefaultPurchases entry that follows uses the same pattern with
                // PurchasesDefaultBackfillSql.
                list.Add(new ColumnDefinition("ProductPackagings", "PriceLocked", "ALTER TABLE ProductPackagings ADD PriceLocked BIT NOT NULL DEFAULT 0; EXEC('" + PackagingPriceLockBackfillSql(true).Replace("'", "''") + "')"));
                // التعبئة الافتراضية في الشراء والاسترجاع + رفع الكمية للتعبئة الكبرى
                list.Add(new ColumnDefinition("ProductPackagings", "IsDefaultPurchases", "ALTER TABLE ProductPackagings ADD IsDefaultPurchases BIT NOT NULL DEFAULT 0; EXEC('" + PurchasesDefaultBackfillSql(true).Replace("'", "''") + "')"));

                // === إصدارات الترتيب لحماية الترتيب المحلي من المزامنات القديمة ===
                list.Add(new ColumnDefinition("ProductPulses", "OverallOrder", "ALTER TABLE ProductPulses ADD OverallOrder INT NOT NULL DEFAULT 0"));
                // Both ordering columns start at 0 for every existing row, matching OverallOrder
                // just above.
                list.Add(new ColumnDefinition("ProductPulses", "LensOrder", "ALTER TABLE ProductPulses ADD LensOrder INT NOT NULL DEFAULT 0"));
            }
            else
            {
                // === SQLite ===
                // === جدول Products ===
                list.Add(new ColumnDefinition("Products", "IsActive", "ALTER TABLE Products ADD COLUMN IsActive INTEGER NOT NULL DEFAULT 1"));
                // SQLite has no separate Boolean storage class, so flags are INTEGER 0 or 1.
                // SQLite refuses ADD COLUMN with NOT NULL unless a non-NULL default is given,
                // which is why every NOT NULL entry in this branch carries one.
                list.Add(new ColumnDefinition("Products", "IsQuick", "ALTER TABLE Products ADD COLUMN IsQuick INTEGER NOT NULL DEFAULT 0"));
                // The colour default is a TEXT literal and reaches existing rows as well as new
                // ones.
                list.Add(new ColumnDefinition("Products", "QuickMenuColor", "ALTER TABLE Products ADD COLUMN QuickMenuColor TEXT NOT NULL DEFAULT '#3498db'"));
                list.Add(new ColumnDefinition("Products", "RowNumber", "ALTER TABLE Products ADD COLUMN RowNumber INTEGER NOT NULL DEFAULT 0"));
                // SQLite has no date type, so DeletedAt is TEXT. With no constraint given, the
                // column is nullable and existing products read NULL.
                list.Add(new ColumnDefinition("Products", "DeletedAt", "ALTER TABLE Products ADD COLUMN DeletedAt TEXT"));
                // CategoryId and the other bare INTEGER columns carry no REFERENCES clause, so
                // SQLite does not check them against another table.
                list.Add(new ColumnDefinition("Products", "CategoryId", "ALTER TABLE Products ADD COLUMN CategoryId INTEGER"));
                // REAL is SQLite's 8-byte floating storage and matches the FLOAT used in the SQL
                // Server branch.
                list.Add(new ColumnDefinition("Products", "MinimumQuantity", "ALTER TABLE Products ADD COLUMN MinimumQuantity REAL"));
                list.Add(new ColumnDefinition("Products", "ReorderBoxes", "ALTER TABLE Products ADD COLUMN ReorderBoxes INTEGER NOT NULL DEFAULT 1"));
                list.Add(new ColumnDefinition("Products", "IsGrouped", "ALTER TABLE Products ADD COLUMN IsGrouped INTEGER NOT NULL DEFAULT 0"));
                list.Add(new ColumnDefinition("Products", "GroupName", "ALTER TABLE Products ADD COLUMN GroupName TEXT"));
                // IsFixedPrice starts at 0 for existing products, as in the SQL Server branch.
                list.Add(new ColumnDefinition("Products", "IsFixedPrice", "ALTER TABLE Products ADD COLUMN IsFixedPrice INTEGER NOT NULL DEFAULT 0"));

                // === جدول Sales ===
                list.Add(new ColumnDefinition("Sales", "CustomerName", "ALTER TABLE Sales ADD COLUMN CustomerName TEXT"));
                // SQLite TEXT columns have no length cap, so the 200- and 50-character limits of
                // the SQL Server twins do not apply here.
                list.Add(new ColumnDefinition("Sales", "CustomerPhone", "ALTER TABLE Sales ADD COLUMN CustomerPhone TEXT"));
                list.Add(new ColumnDefinition("Sales", "ServiceId", "ALTER TABLE Sales ADD COLUMN ServiceId INTEGER"));
                list.Add(new ColumnDefinition("Sales", "UserId", "ALTER TABLE Sales ADD COLUMN UserId INTEGER"));

                // === جدول SaleItems ===
                list.Add(new ColumnDefinition("SaleItems", "PurchasePrice", "ALTER TABLE SaleItems ADD COLUMN PurchasePrice REAL NOT NULL DEFAULT 0"));
                // INTEGER in SQLite holds up to 64-bit values, covering the BIGINT range of the
                // SQL Server twin.
                list.Add(new ColumnDefinition("SaleItems", "CardId", "ALTER TABLE SaleItems ADD COLUMN CardId INTEGER"));

                // === جدول Returns ===
                list.Add(new ColumnDefinition("Returns", "CustomerName", "ALTER TABLE Returns ADD COLUMN CustomerName TEXT"));
                // The Returns header columns mirror the Sales header columns above, all nullable.
                list.Add(new ColumnDefinition("Returns", "CustomerPhone", "ALTER TABLE Returns ADD COLUMN CustomerPhone TEXT"));
                list.Add(new ColumnDefinition("Returns", "ServiceId", "ALTER TABLE Returns ADD COLUMN ServiceId INTEGER"));
                list.Add(new ColumnDefinition("Returns", "UserId", "ALTER TABLE Returns ADD COLUMN UserId INTEGER"));

                // === جدول ReturnItems ===
                list.Add(new ColumnDefinition("ReturnItems", "PurchasePrice", "ALTER TABLE ReturnItems ADD COLUMN PurchasePrice REAL NOT NULL DEFAULT 0"));

                // === جدول Suppliers ===
                list.Add(new ColumnDefinition("Suppliers", "IsActive", "ALTER TABLE Suppliers ADD COLUMN IsActive INTEGER NOT NULL DEFAULT 1"));

                // === جدول CompanySettings ===
                list.Add(new ColumnDefinition("CompanySettings", "MachineBindingHash", "ALTER TABLE CompanySettings ADD COLUMN MachineBindingHash TEXT"));
                // The binding columns are nullable TEXT, so an upgraded settings row starts with
                // NULL in both.
                list.Add(new ColumnDefinition("CompanySettings", "BindingSalt", "ALTER TABLE CompanySettings ADD COLUMN BindingSalt TEXT"));
                // === كمية الصرف: قاعدة هرمية (موزّعة = دخول دائماً، صادرة = كبرى دائماً) ===
                list.Add(new ColumnDefinition("CompanySettings", "SalesUseLargestPackaging", "ALTER TABLE CompanySettings ADD COLUMN SalesUseLargestPackaging INTEGER NOT NULL DEFAULT 0"));
                // The packaging flag defaults match the SQL Server branch: 0 for sales and
                // returns, 1 for purchases and purchase returns.
                list.Add(new ColumnDefinition("CompanySettings", "ReturnsUseLargestPackaging", "ALTER TABLE CompanySettings ADD COLUMN ReturnsUseLargestPackaging INTEGER NOT NULL DEFAULT 0"));
                // تحويل المخازن (صادرة داخلية): الكبرى دائماً بدون استثناء
                list.Add(new ColumnDefinition("CompanySettings", "TransferUseLargestPackaging", "ALTER TABLE CompanySettings ADD COLUMN TransferUseLargestPackaging INTEGER NOT NULL DEFAULT 0"));
                list.Add(new ColumnDefinition("CompanySettings", "PurchasesUseLargestPackaging", "ALTER TABLE CompanySettings ADD COLUMN PurchasesUseLargestPackaging INTEGER NOT NULL DEFAULT 1"));
                list.Add(new ColumnDefinition("CompanySettings", "PurchaseReturnsUseLargestPackaging", "ALTER TABLE CompanySettings ADD COLUMN PurchaseReturnsUseLargestPackaging INTEGER NOT NULL DEFAULT 1"));
                // PriceRoundingValue is TEXT with the string default '0.25'. This matches how EF
                // Core's SQLite provider stores decimal by default, so existing settings rows read
                // back 0.25.
                list.Add(new ColumnDefinition("CompanySettings", "PriceRoundingValue", "ALTER TABLE CompanySettings ADD COLUMN PriceRoundingValue TEXT NOT NULL DEFAULT '0.25'"));
                list.Add(new ColumnDefinition("CompanySettings", "OilChangeFeatureEnabled", "ALTER TABLE CompanySettings ADD COLUMN OilChangeFeatureEnabled INTEGER NOT NULL DEFAULT 0"));
                // The explicit NULL makes no difference in SQLite, where a column without NOT NULL
                // is nullable anyway. Entries written with and without it behave the same.
                list.Add(new ColumnDefinition("CompanySettings", "CompanyNameEnglish", "ALTER TABLE CompanySettings ADD COLUMN CompanyNameEnglish TEXT NULL"));
                // الدومين العام الموحّد: الباركود والويب والفيوتيل والديب لنك على دومين واحد
                list.Add(new ColumnDefinition("CompanySettings", "CloudDomain", "ALTER TABLE CompanySettings ADD COLUMN CloudDomain TEXT NULL"));
                // The JSON settings columns are unbounded TEXT, matching NVARCHAR(MAX) in the SQL
                // Server branch.
                list.Add(new ColumnDefinition("CompanySettings", "WhatsAppSettingsJson", "ALTER TABLE CompanySettings ADD COLUMN WhatsAppSettingsJson TEXT NULL"));
                list.Add(new ColumnDefinition("CompanySettings", "DPaySettingsJson", "ALTER TABLE CompanySettings ADD COLUMN DPaySettingsJson TEXT NULL"));

                // === جدول Sales — مرجع المعاملة بالبطاقة ===
                list.Add(new ColumnDefinition("Sales", "PaymentReference", "ALTER TABLE Sales ADD COLUMN PaymentReference TEXT NULL"));

                // === جدول Customers — التحقق من واتساب ===
                list.Add(new ColumnDefinition("Customers", "IsOnWhatsApp", "ALTER TABLE Customers ADD COLUMN IsOnWhatsApp INTEGER NULL"));
                // The check time is TEXT, since SQLite has no date type. IsOnWhatsApp above is a
                // nullable INTEGER, so it keeps three states as the BIT column does in SQL Server.
                list.Add(new ColumnDefinition("Customers", "WhatsAppCheckedAt", "ALTER TABLE Customers ADD COLUMN WhatsAppCheckedAt TEXT NULL"));
                // IsOilChangeOnly starts at 0 for every existing customer.
                list.Add(new ColumnDefinition("Customers", "IsOilChangeOnly", "ALTER TABLE Customers ADD COLUMN IsOilChangeOnly INTEGER NOT NULL DEFAULT 0"));

                // === جدول UserPermissions — التحكم في تعديل الأسعار ===
                list.Add(new ColumnDefinition("UserPermissions", "CanEditSalePrice", "ALTER TABLE UserPermissions ADD COLUMN CanEditSalePrice INTEGER NOT NULL DEFAULT 0"));
                // === صلاحيات الاطلاع على صفحة المخزون ===
                list.Add(new ColumnDefinition("UserPermissions", "CanViewStock", "ALTER TABLE UserPermissions ADD COLUMN CanViewStock INTEGER NOT NULL DEFAULT 0"));
                // === جدول UserPermissions — التحكم في تعديل أسعار المرتجعات ===
                list.Add(new ColumnDefinition("UserPermissions", "CanEditReturnPrice", "ALTER TABLE UserPermissions ADD COLUMN CanEditReturnPrice INTEGER NOT NULL DEFAULT 0"));
                // === صلاحيات الاطلاع على مخزون الصفحات (مشتريات/مرتجع مشتريات/مرتجع مبيعات) ===
                list.Add(new ColumnDefinition("UserPermissions", "CanViewReturnStock", "ALTER TABLE UserPermissions ADD COLUMN CanViewReturnStock INTEGER NOT NULL DEFAULT 0"));

                // === جدول InventoryAuditItems — التحقق والسيرفر ===
                list.Add(new ColumnDefinition("InventoryAuditItems", "IsApplied", "ALTER TABLE InventoryAuditItems ADD COLUMN IsApplied INTEGER NOT NULL DEFAULT 0"));
                // CountedByName and CountedById are nullable here as well, so existing items have
                // neither.
                list.Add(new ColumnDefinition("InventoryAuditItems", "CountedByName", "ALTER TABLE InventoryAuditItems ADD COLUMN CountedByName TEXT"));
                list.Add(new ColumnDefinition("InventoryAuditItems", "CountedById", "ALTER TABLE InventoryAuditItems ADD COLUMN CountedById INTEGER"));
                // === من حدّ الصنف: "Mobile" contract ===
                list.Add(new ColumnDefinition("InventoryAuditItems", "CountedBySource", "ALTER TABLE InventoryAuditItems ADD COLUMN CountedBySource TEXT"));
                // CountedAt is TEXT, and Uuid has no uniqueness rule. StockAtCount is a nullable
                // REAL.
                list.Add(new ColumnDefinition("InventoryAuditItems", "CountedAt", "ALTER TABLE InventoryAuditItems ADD COLUMN CountedAt TEXT"));
                list.Add(new ColumnDefinition("InventoryAuditItems", "Uuid", "ALTER TABLE InventoryAuditItems ADD COLUMN Uuid TEXT"));
                list.Add(new ColumnDefinition("InventoryAuditItems", "StockAtCount", "ALTER TABLE InventoryAuditItems ADD COLUMN StockAtCount REAL NULL"));
                // === جدول AuditLog — تحسين أسماء الكيانات والجهاز ===
                list.Add(new ColumnDefinition("AuditLog", "EntityName", "ALTER TABLE AuditLog ADD COLUMN EntityName TEXT NULL"));
                // DeviceInfo is unbounded TEXT here, unlike the 200-character cap in SQL Server.
                list.Add(new ColumnDefinition("AuditLog", "DeviceInfo", "ALTER TABLE AuditLog ADD COLUMN DeviceInfo TEXT NULL"));
                // === جداول الجرد — حالة الفترة + حماية من التعديل بعد التعبئة ===
                list.Add(new ColumnDefinition("InventoryAudits", "Status", "ALTER TABLE InventoryAudits ADD COLUMN Status TEXT NOT NULL DEFAULT 'مغلق'"));
                // SQLite string literals take no N prefix, and TEXT is stored as Unicode, so the
                // Arabic default is kept as written. Existing audits read it as their Status.
                list.Add(new ColumnDefinition("InventoryAudits", "CreatedByName", "ALTER TABLE InventoryAudits ADD COLUMN CreatedByName TEXT"));
                // The creator columns are nullable with no defaults, as in the SQL Server branch.
                list.Add(new ColumnDefinition("InventoryAudits", "CreatedById", "ALTER TABLE InventoryAudits ADD COLUMN CreatedById INTEGER"));
                list.Add(new ColumnDefinition("InventoryAudits", "CreatedBySource", "ALTER TABLE InventoryAudits ADD COLUMN CreatedBySource TEXT"));
                // IsSupervisor starts at 0 for every existing device.
                list.Add(new ColumnDefinition("StocktakeDevices", "IsSupervisor", "ALTER TABLE StocktakeDevices ADD COLUMN IsSupervisor INTEGER NOT NULL DEFAULT 0"));

                // === جدول SupplierTransactions ===
                list.Add(new ColumnDefinition("SupplierTransactions", "PurchaseReturnId", "ALTER TABLE SupplierTransactions ADD COLUMN PurchaseReturnId INTEGER"));
                // ServiceId on supplier transactions is a bare nullable INTEGER.
                list.Add(new ColumnDefinition("SupplierTransactions", "ServiceId", "ALTER TABLE SupplierTransactions ADD COLUMN ServiceId INTEGER"));
                
                // === جدول PurchaseReturnItems ===
                list.Add(new ColumnDefinition("PurchaseReturnItems", "PackagingId", "ALTER TABLE PurchaseReturnItems ADD COLUMN PackagingId INTEGER"));
                // Existing rows read this default after the ALTER, whereas the SQL Server twin
                // leaves them NULL. Code shared by both engines can therefore meet NULL on one and
                // the default on the other.
                list.Add(new ColumnDefinition("PurchaseReturnItems", "PackagingName", "ALTER TABLE PurchaseReturnItems ADD COLUMN PackagingName TEXT DEFAULT 'قطعة'"));
                // PackagingUnits is NOT NULL DEFAULT 1, so existing purchase-return items read 1.
                list.Add(new ColumnDefinition("PurchaseReturnItems", "PackagingUnits", "ALTER TABLE PurchaseReturnItems ADD COLUMN PackagingUnits INTEGER NOT NULL DEFAULT 1"));
                
                // === جدول Sales — الملاحظات والخصم ===
                list.Add(new ColumnDefinition("Sales", "Notes", "ALTER TABLE Sales ADD COLUMN Notes TEXT"));
                // Unlike the SQL Server twins, these Sales amounts are nullable REAL. Existing
                // rows read 0, but a later explicit NULL is accepted. REAL is binary floating
                // point, so a value such as 0.1 is held only approximately.
                list.Add(new ColumnDefinition("Sales", "DiscountAmount", "ALTER TABLE Sales ADD COLUMN DiscountAmount REAL DEFAULT 0"));
                // The cash, credit and service split columns follow the same nullable REAL pattern
                // and read 0 for existing sales.
                list.Add(new ColumnDefinition("Sales", "CashAmount", "ALTER TABLE Sales ADD COLUMN CashAmount REAL DEFAULT 0"));
                list.Add(new ColumnDefinition("Sales", "CreditAmount", "ALTER TABLE Sales ADD COLUMN CreditAmount REAL DEFAULT 0"));
                list.Add(new ColumnDefinition("Sales", "ServiceAmount", "ALTER TABLE Sales ADD COLUMN ServiceAmount REAL DEFAULT 0"));
                
                // === جدول SaleItems — التعبئة والتوزيع ===
                list.Add(new ColumnDefinition("SaleItems", "PackagingId", "ALTER TABLE SaleItems ADD COLUMN PackagingId INTEGER"));
                // PackagingName reads its default for existing sale items, while PackagingUnits
                // reads 1.
                list.Add(new ColumnDefinition("SaleItems", "PackagingName", "ALTER TABLE SaleItems ADD COLUMN PackagingName TEXT DEFAULT 'قطعة'"));
                list.Add(new ColumnDefinition("SaleItems", "PackagingUnits", "ALTER TABLE SaleItems ADD COLUMN PackagingUnits INTEGER NOT NULL DEFAULT 1"));
                // DiscountShare is nullable REAL, not the NOT NULL DECIMAL used in SQL Server.
                list.Add(new ColumnDefinition("SaleItems", "DiscountShare", "ALTER TABLE SaleItems ADD COLUMN DiscountShare REAL DEFAULT 0"));
                
                // === جدول Returns — الملاحظات والخصم ===
                list.Add(new ColumnDefinition("Returns", "Notes", "ALTER TABLE Returns ADD COLUMN Notes TEXT"));
                list.Add(new ColumnDefinition("Returns", "UserId", "ALTER TABLE Returns ADD COLUMN UserId INTEGER"));
                // The Returns amounts follow the Sales pattern: nullable REAL reading 0 for
                // existing returns.
                list.Add(new ColumnDefinition("Returns", "DiscountAmount", "ALTER TABLE Returns ADD COLUMN DiscountAmount REAL DEFAULT 0"));
                list.Add(new ColumnDefinition("Returns", "CashAmount", "ALTER TABLE Returns ADD COLUMN CashAmount REAL DEFAULT 0"));
                list.Add(new ColumnDefinition("Returns", "CreditAmount", "ALTER TABLE Returns ADD COLUMN CreditAmount REAL DEFAULT 0"));
                list.Add(new ColumnDefinition("Returns", "ServiceAmount", "ALTER TABLE Returns ADD COLUMN ServiceAmount REAL DEFAULT 0"));
                
                // === جدول ReturnItems — التعبئة والتوزيع ===
                list.Add(new ColumnDefinition("ReturnItems", "PackagingId", "ALTER TABLE ReturnItems ADD COLUMN PackagingId INTEGER"));
                // Return-item packaging follows sale-item packaging, and existing rows read the
                // text default and 1.
                list.Add(new ColumnDefinition("ReturnItems", "PackagingName", "ALTER TABLE ReturnItems ADD COLUMN PackagingName TEXT DEFAULT 'قطعة'"));
                list.Add(new ColumnDefinition("ReturnItems", "PackagingUnits", "ALTER TABLE ReturnItems ADD COLUMN PackagingUnits INTEGER NOT NULL DEFAULT 1"));
                // DiscountShare on return items is nullable REAL defaulting to 0.
                list.Add(new ColumnDefinition("ReturnItems", "DiscountShare", "ALTER TABLE ReturnItems ADD COLUMN DiscountShare REAL DEFAULT 0"));
                
                // === جدول CustomerTransactions — الملاحظات والروابط ===
                list.Add(new ColumnDefinition("CustomerTransactions", "Notes", "ALTER TABLE CustomerTransactions ADD COLUMN Notes TEXT"));
                // SaleId and ReturnId are bare nullable INTEGER columns, so SQLite does not check
                // that they name existing rows.
                list.Add(new ColumnDefinition("CustomerTransactions", "SaleId", "ALTER TABLE CustomerTransactions ADD COLUMN SaleId INTEGER"));
                list.Add(new ColumnDefinition("CustomerTransactions", "ReturnId", "ALTER TABLE CustomerTransactions ADD COLUMN ReturnId INTEGER"));
                list.Add(new ColumnDefinition("CustomerTransactions", "UserId", "ALTER TABLE CustomerTransactions ADD COLUMN UserId INTEGER"));
                // ServiceId joins UserId as a nullable link with no default.
                list.Add(new ColumnDefinition("CustomerTransactions", "ServiceId", "ALTER TABLE CustomerTransactions ADD COLUMN ServiceId INTEGER"));

                // === جدول Users — بيانات إضافية ===
                list.Add(new ColumnDefinition("Users", "DisplayName", "ALTER TABLE Users ADD COLUMN DisplayName TEXT"));
                // The Users contact columns are unbounded nullable TEXT.
                list.Add(new ColumnDefinition("Users", "Phone", "ALTER TABLE Users ADD COLUMN Phone TEXT"));
                list.Add(new ColumnDefinition("Users", "Email", "ALTER TABLE Users ADD COLUMN Email TEXT"));
                // DefaultDrawerFloat is TEXT NOT NULL with the string default '0', the same
                // decimal-as-text storage as PriceRoundingValue.
                list.Add(new ColumnDefinition("Users", "DefaultDrawerFloat", "ALTER TABLE Users ADD COLUMN DefaultDrawerFloat TEXT NOT NULL DEFAULT '0'"));
                // UseCustomSettings starts at 0 for existing users.
                list.Add(new ColumnDefinition("Users", "UseCustomSettings", "ALTER TABLE Users ADD COLUMN UseCustomSettings INTEGER NOT NULL DEFAULT 0"));

                // === جدول PurchaseItems — التعبئة ===
                list.Add(new ColumnDefinition("PurchaseItems", "PackagingId", "ALTER TABLE PurchaseItems ADD COLUMN PackagingId INTEGER"));
                // The PurchaseItems packaging columns read the text default and 1 for existing
                // rows.
                list.Add(new ColumnDefinition("PurchaseItems", "PackagingName", "ALTER TABLE PurchaseItems ADD COLUMN PackagingName TEXT DEFAULT 'قطعة'"));
                list.Add(new ColumnDefinition("PurchaseItems", "PackagingUnits", "ALTER TABLE PurchaseItems ADD COLUMN PackagingUnits INTEGER NOT NULL DEFAULT 1"));

                // === جدول Expenses ===
                list.Add(new ColumnDefinition("Expenses", "UserId", "ALTER TABLE Expenses ADD COLUMN UserId INTEGER"));
                // PaymentMethod is NOT NULL with the Arabic text default, so existing expenses
                // read that literal.
                list.Add(new ColumnDefinition("Expenses", "PaymentMethod", "ALTER TABLE Expenses ADD COLUMN PaymentMethod TEXT NOT NULL DEFAULT 'نقدي'"));
                // The expense amounts are nullable REAL defaulting to 0.
                list.Add(new ColumnDefinition("Expenses", "CashAmount", "ALTER TABLE Expenses ADD COLUMN CashAmount REAL DEFAULT 0"));
                list.Add(new ColumnDefinition("Expenses", "ServiceAmount", "ALTER TABLE Expenses ADD COLUMN ServiceAmount REAL DEFAULT 0"));
                list.Add(new ColumnDefinition("Expenses", "ServiceId", "ALTER TABLE Expenses ADD COLUMN ServiceId INTEGER"));
                // RecurringExpenseId is a bare nullable INTEGER with no REFERENCES clause.
                list.Add(new ColumnDefinition("Expenses", "RecurringExpenseId", "ALTER TABLE Expenses ADD COLUMN RecurringExpenseId INTEGER"));
                // تتبع الترحيل التلقائي — لإعادة إنشاء المفقود/اللواقط المخبأ دون حفظ القالب
                list.Add(new ColumnDefinition("Expenses", "RecurringPeriod", "ALTER TABLE Expenses ADD COLUMN RecurringPeriod TEXT"));
                // RecurringPeriod just above is plain TEXT with no seven-character cap. PostHour
                // starts at 0 for existing recurring expenses.
                list.Add(new ColumnDefinition("RecurringExpenses", "PostHour", "ALTER TABLE RecurringExpenses ADD COLUMN PostHour INTEGER NOT NULL DEFAULT 0"));

                // === جدول UserPermissions — الخزنة ===
                list.Add(new ColumnDefinition("UserPermissions", "CanAccessTreasury", "ALTER TABLE UserPermissions ADD COLUMN CanAccessTreasury INTEGER NOT NULL DEFAULT 0"));
                // The add-customer and edit-customer rights default to 1 here too, so existing
                // users keep them. The treasury right above defaults to 0.
                list.Add(new ColumnDefinition("UserPermissions", "CanAddCustomer", "ALTER TABLE UserPermissions ADD COLUMN CanAddCustomer INTEGER NOT NULL DEFAULT 1"));
                list.Add(new ColumnDefinition("UserPermissions", "CanEditCustomer", "ALTER TABLE UserPermissions ADD COLUMN CanEditCustomer INTEGER NOT NULL DEFAULT 1"));

                // === جدول Purchases — الخدمات ===
                list.Add(new ColumnDefinition("Purchases", "ServiceId", "ALTER TABLE Purchases ADD COLUMN ServiceId INTEGER"));
                // ServiceId on purchase returns is a nullable INTEGER.
                list.Add(new ColumnDefinition("PurchaseReturns", "ServiceId", "ALTER TABLE PurchaseReturns ADD COLUMN ServiceId INTEGER"));
                // TransferType is NOT NULL with the Arabic text default, so existing transfers
                // read that literal.
                list.Add(new ColumnDefinition("StockTransfers", "TransferType", "ALTER TABLE StockTransfers ADD COLUMN TransferType TEXT NOT NULL DEFAULT 'خروج'"));

                // === تتبع المستخدم في جداول الحركة ===
                list.Add(new ColumnDefinition("Purchases", "UserId", "ALTER TABLE Purchases ADD COLUMN UserId INTEGER NOT NULL DEFAULT 0"));
                // UserId is NOT NULL DEFAULT 0 in these tables, matching SQL Server, so old rows
                // read 0.
                list.Add(new ColumnDefinition("PurchaseReturns", "UserId", "ALTER TABLE PurchaseReturns ADD COLUMN UserId INTEGER NOT NULL DEFAULT 0"));
                list.Add(new ColumnDefinition("SupplierTransactions", "UserId", "ALTER TABLE SupplierTransactions ADD COLUMN UserId INTEGER NOT NULL DEFAULT 0"));

                // === الخزنة — اللواقط الافتتاحية والافتراضية ===
                list.Add(new ColumnDefinition("CashRegisterSessions", "DrawerFloat", "ALTER TABLE CashRegisterSessions ADD COLUMN DrawerFloat TEXT NOT NULL DEFAULT '0'"));
                // Both drawer floats are TEXT NOT NULL with the default '0'.
                list.Add(new ColumnDefinition("CompanySettings", "DefaultDrawerFloat", "ALTER TABLE CompanySettings ADD COLUMN DefaultDrawerFloat TEXT NOT NULL DEFAULT '0'"));

                // === التقسيم النقدي/البطاقة والخدمات في المشتريات والمرتجعات والسندات ===
                list.Add(new ColumnDefinition("Purchases", "CashAmount", "ALTER TABLE Purchases ADD COLUMN CashAmount TEXT NOT NULL DEFAULT '0'"));
                // The money amounts in this group are TEXT with the string default '0', the same
                // storage the drawer floats use. The Sales and Returns amounts above are REAL
                // instead.
                list.Add(new ColumnDefinition("Purchases", "CreditAmount", "ALTER TABLE Purchases ADD COLUMN CreditAmount TEXT NOT NULL DEFAULT '0'"));
                list.Add(new ColumnDefinition("Purchases", "ServiceAmount", "ALTER TABLE Purchases ADD COLUMN ServiceAmount TEXT NOT NULL DEFAULT '0'"));
                list.Add(new ColumnDefinition("PurchaseReturns", "CashAmount", "ALTER TABLE PurchaseReturns ADD COLUMN CashAmount TEXT NOT NULL DEFAULT '0'"));
                list.Add(new ColumnDefinition("PurchaseReturns", "CreditAmount", "ALTER TABLE PurchaseReturns ADD COLUMN CreditAmount TEXT NOT NULL DEFAULT '0'"));
                list.Add(new ColumnDefinition("PurchaseReturns", "ServiceAmount", "ALTER TABLE PurchaseReturns ADD COLUMN ServiceAmount TEXT NOT NULL DEFAULT '0'"));
                // Customer and supplier transactions get cash and service amounts only, as in the
                // SQL Server branch.
                list.Add(new ColumnDefinition("CustomerTransactions", "CashAmount", "ALTER TABLE CustomerTransactions ADD COLUMN CashAmount TEXT NOT NULL DEFAULT '0'"));
                list.Add(new ColumnDefinition("CustomerTransactions", "ServiceAmount", "ALTER TABLE CustomerTransactions ADD COLUMN ServiceAmount TEXT NOT NULL DEFAULT '0'"));
                list.Add(new ColumnDefinition("SupplierTransactions", "CashAmount", "ALTER TABLE SupplierTransactions ADD COLUMN CashAmount TEXT NOT NULL DEFAULT '0'"));
                list.Add(new ColumnDefinition("SupplierTransactions", "ServiceAmount", "ALTER TABLE SupplierTransactions ADD COLUMN ServiceAmount TEXT NOT NULL DEFAULT '0'"));

                // === تاريخ انتهاء الصلاحية في الصنف ===
                list.Add(new ColumnDefinition("Products", "ExpiryDay", "ALTER TABLE Products ADD COLUMN ExpiryDay INTEGER NULL"));
                // The expiry parts are three independent nullable INTEGER columns, so an
                // impossible day and month pair is not rejected by the schema.
                list.Add(new ColumnDefinition("Products", "ExpiryMonth", "ALTER TABLE Products ADD COLUMN ExpiryMonth INTEGER NULL"));
                list.Add(new ColumnDefinition("Products", "ExpiryYear", "ALTER TABLE Products ADD COLUMN ExpiryYear INTEGER NULL"));
                list.Add(new ColumnDefinition("Products", "ExpiryReminderDays", "ALTER TABLE Products ADD COLUMN ExpiryReminderDays INTEGER NULL"));

                // Services.IsActive starts at 1, so every existing service stays active.
                list.Add(new ColumnDefinition("Services", "IsActive", "ALTER TABLE Services ADD COLUMN IsActive INTEGER NOT NULL DEFAULT 1"));

                // === Mobile POS — Mobile User Attribution ===
                // التطبيق المحمول يرسل هوية المستخدم داخل رأس العملية (Sales/Returns/Products).
                // نحفظ النسخة كما أرسلها الموبايل ونربطها اختيارياً بسجل المحطة (BranchUser).
                list.Add(new ColumnDefinition("Sales", "MobileUserId", "ALTER TABLE Sales ADD COLUMN MobileUserId INTEGER"));
                // MobileUserName is TEXT without the 100-character cap of the SQL Server twin.
                list.Add(new ColumnDefinition("Sales", "MobileUserName", "ALTER TABLE Sales ADD COLUMN MobileUserName TEXT"));
                list.Add(new ColumnDefinition("Returns", "MobileUserId", "ALTER TABLE Returns ADD COLUMN MobileUserId INTEGER"));
                list.Add(new ColumnDefinition("Returns", "MobileUserName", "ALTER TABLE Returns ADD COLUMN MobileUserName TEXT"));
                // Products get the same nullable mobile attribution pair as Sales and Returns.
                list.Add(new ColumnDefinition("Products", "MobileUserId", "ALTER TABLE Products ADD COLUMN MobileUserId INTEGER"));
                list.Add(new ColumnDefinition("Products", "MobileUserName", "ALTER TABLE Products ADD COLUMN MobileUserName TEXT"));
                // === تدقيق أسعار المبيعات من المحمول (Price-Variance Governance) ===
                list.Add(new ColumnDefinition("SaleItems", "ServerSalePriceAtSync", "ALTER TABLE SaleItems ADD COLUMN ServerSalePriceAtSync REAL NULL"));
                // The reference prices are nullable REAL, so unsynced rows keep NULL rather than
                // 0.
                list.Add(new ColumnDefinition("SaleItems", "ServerPurchasePriceAtSync", "ALTER TABLE SaleItems ADD COLUMN ServerPurchasePriceAtSync REAL NULL"));
                // HasPriceVariance starts at 0 for existing sale items.
                list.Add(new ColumnDefinition("SaleItems", "HasPriceVariance", "ALTER TABLE SaleItems ADD COLUMN HasPriceVariance INTEGER NOT NULL DEFAULT 0"));
                list.Add(new ColumnDefinition("SaleItems", "VarianceFlag", "ALTER TABLE SaleItems ADD COLUMN VarianceFlag TEXT NULL"));
                // تدقيق أسعار المرتجعات من المحمول (Independent of invoice link)
                list.Add(new ColumnDefinition("ReturnItems", "ServerSalePriceAtSync", "ALTER TABLE ReturnItems ADD COLUMN ServerSalePriceAtSync REAL NULL"));
                // Return items get the same variance columns as sale items.
                list.Add(new ColumnDefinition("ReturnItems", "ServerPurchasePriceAtSync", "ALTER TABLE ReturnItems ADD COLUMN ServerPurchasePriceAtSync REAL NULL"));
                list.Add(new ColumnDefinition("ReturnItems", "HasPriceVariance", "ALTER TABLE ReturnItems ADD COLUMN HasPriceVariance INTEGER NOT NULL DEFAULT 0"));
                list.Add(new ColumnDefinition("ReturnItems", "VarianceFlag", "ALTER TABLE ReturnItems ADD COLUMN VarianceFlag TEXT NULL"));
                // === Per-Mobile-User Permission Matrix + Device Pairing ===
                AddMobileUserPermissionColumns(list, false);
                // The helper receives false here, while in the SQL Server branch it receives the
                // flag, which is true there. In this branch the call sits after the price-variance
                // entries instead of before them, so entry positions differ between the two lists.
                list.Add(new ColumnDefinition("MobileUsers", "LinkedUserId", "ALTER TABLE MobileUsers ADD COLUMN LinkedUserId INTEGER NULL"));

                // === Purchase Requests Backoffice — تحسينات متوافقة بشكل رجعي ===
                list.Add(new ColumnDefinition("CustomShortages", "RequestedVariants", "ALTER TABLE CustomShortages ADD COLUMN RequestedVariants TEXT NULL"));
                // IsPurchased is NOT NULL DEFAULT 0. The other purchase detail columns are
                // nullable and stay NULL for existing shortages.
                list.Add(new ColumnDefinition("CustomShortages", "IsPurchased", "ALTER TABLE CustomShortages ADD COLUMN IsPurchased INTEGER NOT NULL DEFAULT 0"));
                list.Add(new ColumnDefinition("CustomShortages", "PurchasedAt", "ALTER TABLE CustomShortages ADD COLUMN PurchasedAt TEXT NULL"));
                list.Add(new ColumnDefinition("CustomShortages", "PurchasedByUserId", "ALTER TABLE CustomShortages ADD COLUMN PurchasedByUserId INTEGER NULL"));
                list.Add(new ColumnDefinition("CustomShortages", "PurchasedByUserName", "ALTER TABLE CustomShortages ADD COLUMN PurchasedByUserName TEXT NULL"));
                list.Add(new ColumnDefinition("CustomShortages", "PurchasedVariants", "ALTER TABLE CustomShortages ADD COLUMN PurchasedVariants TEXT NULL"));
                list.Add(new ColumnDefinition("CustomShortages", "SupplierId", "ALTER TABLE CustomShortages ADD COLUMN SupplierId INTEGER NULL"));
                list.Add(new ColumnDefinition("CustomShortages", "SupplierName", "ALTER TABLE CustomShortages ADD COLUMN SupplierName TEXT NULL"));
                // IsDeferred is nullable but has a default, so existing shortages read 0. This
                // matches the WITH VALUES outcome in SQL Server.
                list.Add(new ColumnDefinition("CustomShortages", "IsDeferred", "ALTER TABLE CustomShortages ADD COLUMN IsDeferred INTEGER DEFAULT 0"));
                list.Add(new ColumnDefinition("CustomShortages", "DeferredAt", "ALTER TABLE CustomShortages ADD COLUMN DeferredAt TEXT NULL"));
                // DeferredAt and DeferredByUserName are nullable TEXT with no defaults.
                list.Add(new ColumnDefinition("CustomShortages", "DeferredByUserName", "ALTER TABLE CustomShortages ADD COLUMN DeferredByUserName TEXT NULL"));

                // === التعبئة النشطة والنسب بعد الخصم — حماية من التلف أثناء الترقية ===
                list.Add(new ColumnDefinition("ProductPackagings", "IsActive", "ALTER TABLE ProductPackagings ADD COLUMN IsActive INTEGER NOT NULL DEFAULT 1"));
                // IsActive and ShowInPurchases start at 1 for every existing packaging.
                list.Add(new ColumnDefinition("ProductPackagings", "ShowInPurchases", "ALTER TABLE ProductPackagings ADD COLUMN ShowInPurchases INTEGER NOT NULL DEFAULT 1"));
                // LockedMargin is TEXT here, so the two-digit scale of the SQL Server twin is not
                // enforced.
                list.Add(new ColumnDefinition("ProductPackagings", "LockedMargin", "ALTER TABLE ProductPackagings ADD COLUMN LockedMargin TEXT NULL"));
                // Microsoft.Data.Sqlite runs the statements of one command text in turn, so the
                // backfill after the semicolon already sees the new PriceLocked column. It needs
                // no EXEC wrapper or quote doubling, and false requests the SQLite form. The
                // IsDefaultPurchases entry below pairs its ALTER with
                // PurchasesDefaultBackfillSql(false) the same way.
                list.Add(new ColumnDefinition("ProductPackagings", "PriceLocked", "ALTER TABLE ProductPackagings ADD COLUMN PriceLocked INTEGER NOT NULL DEFAULT 0; " + PackagingPriceLockBackfillSql(false)));
                // التعبئة الافتراضية في الشراء والاسترجاع + رفع الكمية للتعبئة الكبرى
                list.Add(new ColumnDefinition("ProductPackagings", "IsDefaultPurchases", "ALTER TABLE ProductPackagings ADD COLUMN IsDefaultPurchases INTEGER NOT NULL DEFAULT 0; " + PurchasesDefaultBackfillSql(false)));

                // === إصدارات الترتيب لحماية الترتيب المحلي من المزامنات القديمة ===
                list.Add(new ColumnDefinition("ProductPulses", "OverallOrder", "ALTER TABLE ProductPulses ADD COLUMN OverallOrder INTEGER NOT NULL DEFAULT 0"));
                // Both ordering columns start at 0 for existing product pulses.
                list.Add(new ColumnDefinition("ProductPulses", "LensOrder", "ALTER TABLE ProductPulses ADD COLUMN LensOrder INTEGER NOT NULL DEFAULT 0"));
            }

            // A new list is built on every call, so the caller may change it freely. Nothing is
            // cached between calls.
            return list;
        }
    }
}
