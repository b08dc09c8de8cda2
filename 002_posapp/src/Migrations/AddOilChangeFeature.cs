/*
 * Undoes the oil-change schema when Entity Framework Core reverts this migration: it drops the
 * record and vehicle tables, then removes the settings column that switched the feature on.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace pos_app.Migrations
{
    /// <inheritdoc />
    public partial class AddOilChangeFeature : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The two tables are made by DatabaseUpgradeService (GetRequiredTables); these EF
            // migrations are recorded in the history but never run.
            migrationBuilder.AddColumn<bool>(
                name: "OilChangeFeatureEnabled",
                table: "CompanySettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "OilChangeRecords");

            migrationBuilder.DropTable(
                name: "Vehicles");

            // Dropping this column discards every stored switch value in CompanySettings.
            migrationBuilder.DropColumn(
                name: "OilChangeFeatureEnabled",
                table: "CompanySettings");
        }
    }
}
