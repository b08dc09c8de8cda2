/*
 * Schema migration for the ProductPulses table: Up adds the non-null integer columns LensOrder and
 * OverallOrder, and Down drops them again. The migration runner picks the method by direction.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using pos_app.Data;

#nullable disable

namespace pos_app.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261107063951_AddProductPulseOrders")]
    public partial class AddProductPulseOrders : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-null, so the default of 0 fills it in for rows that already exist.
            // Every existing pulse therefore starts with LensOrder 0.
            migrationBuilder.AddColumn<int>(
                name: "LensOrder",
                table: "ProductPulses",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Same as LensOrder: existing rows get OverallOrder 0.
            migrationBuilder.AddColumn<int>(
                name: "OverallOrder",
                table: "ProductPulses",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops both columns, and any ordering values stored in them are lost.
            migrationBuilder.DropColumn(
                name: "LensOrder",
                table: "ProductPulses");

            migrationBuilder.DropColumn(
                name: "OverallOrder",
                table: "ProductPulses");
        }
    }
}
