using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using pos_app.Data;

#nullable disable

namespace pos_app.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260917125718_AddPackagingPriceLock")]
    public partial class AddPackagingPriceLock : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>(
                name: "PriceLocked",
                table: "ProductPackagings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "PriceLocked",
                table: "ProductPackagings");
        }
    }
}
