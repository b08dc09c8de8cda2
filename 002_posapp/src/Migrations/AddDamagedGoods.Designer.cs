#pragma warning disable 1591

namespace pos_app.Migrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(global::pos_app.Data.AppDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20260810002619_AddDamagedGoods")]
    public partial class AddDamagedGoods : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The two tables are made by DatabaseUpgradeService (GetRequiredTables); these EF
            // migrations are recorded in the history but never run.
            migrationBuilder.AddColumn<bool>(
                name: "CanAccessStocktake",
                table: "MobileUserPermissions",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "DamagedGoodsItems");

            migrationBuilder.DropTable(
                name: "DamagedGoods");

            migrationBuilder.DropColumn(
                name: "CanAccessStocktake",
                table: "MobileUserPermissions");
        }
    }
}
