/*
 * Reverses the cards schema change by dropping its four tables, and is tied to AppDbContext under
 * the migration identifier that EF Core's migration history tracks.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using pos_app.Data;

#nullable disable

namespace pos_app.Migrations
{
    /// <summary>
    /// Add Cards System tables
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20260203104546_AddCardsSystem")]
    public partial class AddCardsSystem : Migration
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
            // EF Core runs these drop operations in the order written, so Cards is removed first
            // and TelecomCompanies last.
            migrationBuilder.DropTable("Cards");
            migrationBuilder.DropTable("CardBatches");
            migrationBuilder.DropTable("CardDenominations");
            migrationBuilder.DropTable("TelecomCompanies");
        }
    }
}
