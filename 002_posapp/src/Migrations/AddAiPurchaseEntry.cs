/*
 * Entity Framework Core runs Up when the database advances to this migration and Down when it is
 * reverted; each renames one column of AiPurchaseDraftLines in place.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using pos_app.Data;

#nullable disable

namespace pos_app.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260818220109_AddAiPurchaseEntry")]
    public partial class AddAiPurchaseEntry : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A rename keeps each row's stored value, where dropping and re-adding the column
            // would lose it.
            migrationBuilder.RenameColumn(
                name: "LineNo",
                table: "AiPurchaseDraftLines",
                newName: "LineIndex");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // These names mirror Up in reverse, so editing either method means editing both, or
            // rollback will look for a column that does not exist.
            migrationBuilder.RenameColumn(
                name: "LineIndex",
                table: "AiPurchaseDraftLines",
                newName: "LineNo");
        }
    }
}
