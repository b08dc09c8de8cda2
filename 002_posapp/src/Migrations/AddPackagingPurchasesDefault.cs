/*
 * Adds a required IsDefaultPurchases yes/no column to ProductPackagings when applied and removes
 * it when rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using pos_app.Data;

#nullable disable

namespace pos_app.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260918104558_AddPackagingPurchasesDefault")]
    public partial class AddPackagingPurchasesDefault : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite stores the flag as INTEGER, and a NOT NULL column can only be added with a
            // default, so existing rows get false.
            migrationBuilder.AddColumn<bool>(
                name: "IsDefaultPurchases",
                table: "ProductPackagings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any flags already set, and reapplying resets every row to
            // false.
            migrationBuilder.DropColumn(
                name: "IsDefaultPurchases",
                table: "ProductPackagings");
        }
    }
}
