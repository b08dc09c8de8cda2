/*
 * Adds a nullable, unlimited-length text column named WhatsAppSettingsJson to the CompanySettings
 * table; Down removes it again.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using pos_app.Data;

#nullable disable

namespace pos_app.Migrations
{
    /// <inheritdoc />
    public partial class AddWhatsAppSettingsJson : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing company rows need no default and hold NULL until a value is
            // saved.
            migrationBuilder.AddColumn<string>(
                name: "WhatsAppSettingsJson",
                table: "CompanySettings",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored settings text, and a later Up brings it back
            // empty.
            migrationBuilder.DropColumn(
                name: "WhatsAppSettingsJson",
                table: "CompanySettings");
        }
    }
}
