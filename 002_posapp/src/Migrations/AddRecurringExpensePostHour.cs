/*
 * Entity Framework runs Up to add an integer PostHour column to the RecurringExpenses table, and
 * Down to remove it when rolling back.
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
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows receive 0, because SQLite needs a default value to add a NOT NULL
            // column.
            migrationBuilder.AddColumn<int>(
                name: "PostHour",
                table: "RecurringExpenses",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any PostHour values already stored are discarded.
            migrationBuilder.DropColumn(
                name: "PostHour",
                table: "RecurringExpenses");
        }
    }
}
