#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace pos_app.Migrations
{
    public partial class AddRecurringExpenses
        : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The schema is made by DatabaseUpgradeService (GetRequiredTables); these EF
            // migrations are recorded in the history but never run.
        }
    }
}
