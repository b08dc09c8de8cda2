/*
 * Adds two columns to the ProductPackagings table on upgrade, an optional decimal LockedMargin and
 * a required ShowInPurchases flag, and drops both on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using pos_app.Data;

namespace pos_app.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260917064024_AddPackagingPurchaseVisibilityAndLockedMargin")]
    public partial class AddPackagingPurchaseVisibilityAndLockedMargin : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows get no margin; decimal(18,2) keeps two decimal places.
            migrationBuilder.AddColumn<decimal>(
                name: "LockedMargin",
                table: "ProductPackagings",
                type: "decimal(18,2)",
                nullable: true);

            // A non-null column needs a default to fill existing rows; true leaves every current
            // packaging offered.
            migrationBuilder.AddColumn<bool>(
                name: "ShowInPurchases",
                table: "ProductPackagings",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any stored margins and visibility flags.
            migrationBuilder.DropColumn(name: "LockedMargin", table: "ProductPackagings");
            migrationBuilder.DropColumn(name: "ShowInPurchases", table: "ProductPackagings");
        }
    }
}
