/*
 * Up and Down run in opposite directions: Up adds three nullable columns to Productos, then copies
 * Nombre into DescripPep, and Down drops the same three columns. Nullable columns let existing
 * rows stay valid without defaults.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using pos_app.Data;

namespace pos_app.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261017191551_AddProductExpectations")]
    public partial class AddProductExpectations : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "DescripPep",
                table: "Productos",
                maxLength: 255,
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "FechaUltimoMovimiento",
                table: "Productos",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "FechaUltimoMovimientoPCat",
                table: "Productos",
                nullable: true);

            // This must run after the AddColumn calls, because the column has to exist first.
            // DescripPep is new, so every row is NULL here and each row receives its Nombre.
            migrationBuilder.Sql("UPDATE Productos SET DescripPep = Nombre WHERE DescripPep IS NULL");
        }

        /// <summary>
        /// Dropping these columns discards any values written after Up, including the copied
        /// descriptions.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "DescripPep",
                table: "Productos");

            migrationBuilder.DropColumn(
                name: "FechaUltimoMovimiento",
                table: "Productos");

            migrationBuilder.DropColumn(
                name: "FechaUltimoMovimientoPCat",
                table: "Productos");
        }
    }
}
