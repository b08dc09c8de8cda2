/*
 * Supplies the rollback step EF Core runs when moving AppDbContext's database back past this
 * migration.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using pos_app.Data;

#nullable disable

namespace pos_app.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261124001051_AddDeletedDocuments")]
    public partial class AddDeletedDocuments : Migration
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
            // Dropping the table discards every row it holds, so a rollback loses the recorded
            // deletions.
            migrationBuilder.DropTable(
                name: "DeletedDocuments");
        }
    }
}
