/*
 * Defines the rollback step of an Entity Framework Core migration, which runs when the database is
 * reverted below this migration.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace pos_app.Migrations
{
    /// <inheritdoc />
    public partial class AddCustomShortagesEntity : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The table itself is made by DatabaseUpgradeService (GetRequiredTables); these EF
            // migrations are recorded in the history but never run.
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes all its rows, so any recorded shortage data is lost on
            // rollback.
            migrationBuilder.DropTable(
                name: "CustomShortages");
        }
    }
}
