/*
 * Up and Down are inverse steps that Entity Framework Core runs against the AppDbContext database
 * when migrating forward or rolling back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using pos_app.Data;

#nullable disable

namespace pos_app.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260924083234_AddPriceRoundingValue")]
    public partial class AddPriceRoundingValue : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing CompanySettings rows receive 0.25, stored as 0.250 at scale 3, so the
            // non-nullable column can be added without a value.
            migrationBuilder.AddColumn<decimal>(
                name: "PriceRoundingValue",
                table: "CompanySettings",
                type: "decimal(18,3)",
                precision: 18,
                scale: 3,
                nullable: false,
                defaultValue: 0.25m);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any customised values, and a later Up restores every
            // row to 0.25.
            migrationBuilder.DropColumn(
                name: "PriceRoundingValue",
                table: "CompanySettings");
        }
    }
}
