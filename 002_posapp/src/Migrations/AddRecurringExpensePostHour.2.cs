/*
 * Registers a migration for AppDbContext that makes no schema changes, so applying it only records
 * its identifier in Entity Framework's migrations history.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using pos_app.Data;

#nullable disable

namespace pos_app.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261017085656_AddRecurringExpensePostHour")]
    public partial class AddRecurringExpensePostHour : Migration
    {
        /// <summary>
        /// Applied when migrating forward; it issues no operations.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }

        /// <summary>
        /// Applied when rolling back past this migration; it also issues nothing.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
