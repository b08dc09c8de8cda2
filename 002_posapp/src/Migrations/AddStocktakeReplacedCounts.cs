/*
 * Applying this migration creates the StocktakeReplacedCounts table and its index on
 * InventoryAuditId, and reverting it drops the table. Entity Framework Core runs Up when the
 * database moves forward past this migration and Down when it is rolled back, so the two methods
 * must stay exact opposites.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using pos_app.Data;

namespace pos_app.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261019141137_AddStocktakeReplacedCounts")]
    public partial class AddStocktakeReplacedCounts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite stores the DateTime columns as TEXT. Only ReplacedAt must be set, while
            // CountedAt may be null. CountedQuantity is REAL so it can hold fractional counts,
            // unlike the integer ItemQuantityAtCountTime.
            migrationBuilder.CreateTable(
                name: "StocktakeReplacedCounts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    InventoryAuditId = table.Column<int>(type: "INTEGER", nullable: false),
                    MateraialAssetId = table.Column<int>(type: "INTEGER", nullable: false),
                    ItemQuantityAtCountTime = table.Column<int>(type: "INTEGER", nullable: false),
                    CountedQuantity = table.Column<double>(type: "REAL", nullable: false),
                    FkScanCharacterToReplace = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    ReplacedBy = table.Column<int>(type: "INTEGER", nullable: true),
                    ReplacedReason = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    CountedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReplacedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true)
                },
                constraints: table =>
                {
                    // The Autoincrement annotation means SQLite never reuses an Id, even after
                    // rows are deleted.
                    table.PrimaryKey("PK_StocktakeReplacedCounts", x => x.Id);
                });

            // The index is not unique, so one audit can hold many replaced counts.
            migrationBuilder.CreateIndex(
                name: "IX_StocktakeReplacedCounts_InventoryAuditId",
                table: "StocktakeReplacedCounts",
                column: "InventoryAuditId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its index and every stored row.
            migrationBuilder.DropTable(
                name: "StocktakeReplacedCounts");
        }
    }
}
