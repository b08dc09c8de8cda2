#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace pos_app.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(pos_app.Data.AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20260819001642_AddAiScanCaptures")]
    public partial class AddAiScanCaptures : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The schema is made by DatabaseUpgradeService (GetRequiredTables); these EF
            // migrations are recorded in the history but never run.
        }
    }
}
