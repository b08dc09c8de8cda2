/*
 * Up adds a nullable settings text column to CompanySettings and a nullable payment reference
 * column to Sales; Down drops both, so rolling back loses whatever they hold.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using pos_app.Data;

#nullable disable

namespace pos_app.Migrations
{
    /// <inheritdoc />
    public partial class AddDPaySupport : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Unlimited length and nullable, so existing companies read NULL until settings are
            // stored.
            migrationBuilder.AddColumn<string>(
                name: "DPaySettingsJson",
                table: "CompanySettings",
                type: "TEXT",
                nullable: true);

            // Holds at most 100 characters; existing sales rows start as NULL.
            migrationBuilder.AddColumn<string>(
                name: "PaymentReference",
                table: "Sales",
                type: "NVARCHAR(100)",
                maxLength: 100,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "DPaySettingsJson",
                table: "CompanySettings");

            migrationBuilder.DropColumn(
                name: "PaymentReference",
                table: "Sales");
        }
    }
}
