using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using pos_app.Data;

namespace pos_app.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261022162334_AddStocktakeDeviceSupervisor")]
public partial class AddStocktakeDeviceSupervisor : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The schema is made by DatabaseUpgradeService (GetRequiredTables); these EF
        // migrations are recorded in the history but never run.
    }
}
