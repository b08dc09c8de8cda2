/*
 * Adds two SQLite tables for mobile app access when Entity Framework Core applies this migration
 * to the database of AppDbContext. The two attributes on the class bind it to that context and
 * give the identifier that EF Core records once the migration has run. Up first creates the
 * per-user permission table and then the user table. The only link between them is that a
 * permission row's UserId holds the same number as a user's Id.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using pos_app.Data;

#nullable disable

namespace pos_app.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260729154325_AddMobileUserEntities")]
    public partial class AddMobileUserEntities : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each feature flag is a non-nullable bool stored as SQLite INTEGER, so it holds 0 for
            // off and 1 for on. No default values are declared, so every insert must supply all
            // the flags. The column list defines the full set of features. A feature flag added
            // later needs a new migration.
            migrationBuilder.CreateTable(
                name: "MobileUserPermissions",
                columns: table => new
                {
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    ViewTransactions = table.Column<bool>(type: "INTEGER", nullable: false),
                    ManageProducts = table.Column<bool>(type: "INTEGER", nullable: false),
                    ViewProfitability = table.Column<bool>(type: "INTEGER", nullable: false),
                    ViewReports = table.Column<bool>(type: "INTEGER", nullable: false),
                    MonthlyInvoice = table.Column<bool>(type: "INTEGER", nullable: false),
                    AccountPlan = table.Column<bool>(type: "INTEGER", nullable: false),
                    Reconciliations = table.Column<bool>(type: "INTEGER", nullable: false),
                    Journals = table.Column<bool>(type: "INTEGER", nullable: false),
                    FixedAssets = table.Column<bool>(type: "INTEGER", nullable: false),
                    ViewLedger = table.Column<bool>(type: "INTEGER", nullable: false),
                    WriteEmail = table.Column<bool>(type: "INTEGER", nullable: false),
                    Contacts = table.Column<bool>(type: "INTEGER", nullable: false),
                    CompanyDataConfig = table.Column<bool>(type: "INTEGER", nullable: false),
                    EmailAccountConfig = table.Column<bool>(type: "INTEGER", nullable: false),
                    FiscalConfig = table.Column<bool>(type: "INTEGER", nullable: false),
                    ImportBackup = table.Column<bool>(type: "INTEGER", nullable: false),
                    BackupConfig = table.Column<bool>(type: "INTEGER", nullable: false),
                    SyncConfig = table.Column<bool>(type: "INTEGER", nullable: false),
                    ViewApiKey = table.Column<bool>(type: "INTEGER", nullable: false),
                    UserManagement = table.Column<bool>(type: "INTEGER", nullable: false),
                    FeatureControl = table.Column<bool>(type: "INTEGER", nullable: false),
                    PrinterConfig = table.Column<bool>(type: "INTEGER", nullable: false),
                    DateTimeConfig = table.Column<bool>(type: "INTEGER", nullable: false),
                    DatabasePath = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreateSales = table.Column<bool>(type: "INTEGER", nullable: false),
                    CancelSales = table.Column<bool>(type: "INTEGER", nullable: false),
                    ApplyDiscounts = table.Column<bool>(type: "INTEGER", nullable: false),
                    ManageCustomers = table.Column<bool>(type: "INTEGER", nullable: false),
                    ManageSuppliers = table.Column<bool>(type: "INTEGER", nullable: false),
                    ManageInventory = table.Column<bool>(type: "INTEGER", nullable: false),
                    ViewPurchases = table.Column<bool>(type: "INTEGER", nullable: false),
                    ManageExpenses = table.Column<bool>(type: "INTEGER", nullable: false),
                    CashRegister = table.Column<bool>(type: "INTEGER", nullable: false),
                    ViewEmployees = table.Column<bool>(type: "INTEGER", nullable: false),
                    ManageCategories = table.Column<bool>(type: "INTEGER", nullable: false),
                    ManagePromotions = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The only constraint is the primary key on UserId, so a user can have at most
                    // one permission row. Unlike MobileUsers.Id, UserId has no Autoincrement
                    // annotation, so the value comes from the user the row belongs to rather than
                    // from the database.
                    table.PrimaryKey("PK_MobileUserPermissions", x => x.UserId);
                });

            // Username is the only required text column. PasswordHash, DisplayName and Role may be
            // null, so code reading a user must handle a missing role or hash. SQLite does not
            // enforce the maxLength values on TEXT columns. Those limits are kept only in the EF
            // model.
            migrationBuilder.CreateTable(
                name: "MobileUsers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Username = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    PasswordHash = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    DisplayName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Role = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The Sqlite:Autoincrement annotation makes Id an AUTOINCREMENT rowid key.
                    // SQLite then never hands out the Id of a deleted user again, so a leftover
                    // permission row keyed by that number cannot attach to a new user.
                    table.PrimaryKey("PK_MobileUsers", x => x.Id);
                });
        }
    }
}
