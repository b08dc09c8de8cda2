/*
 * Adds a nullable REAL column, StockAtCount, to the InventoryAuditItems table when applied, and
 * removes it again when rolled back.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using pos_app.Data;

namespace pos_app.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260925061658_AddStocktakeStockAtCount")]
    public partial class AddStocktakeStockAtCount : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable so existing rows need no value; SQLite stores the double as REAL.
            migrationBuilder.AddColumn<double>(
                name: "StockAtCount",
                table: "InventoryAuditItems",
                type: "REAL",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored StockAtCount value, and reapplying Up
            // brings it back empty.
            migrationBuilder.DropColumn(
                name: "StockAtCount",
                table: "InventoryAuditItems");
        }
    }
}
