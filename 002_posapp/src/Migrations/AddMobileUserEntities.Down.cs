/*
 * Undo step that deletes both mobile-user tables in a fixed order.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace pos_app.Migrations
{
    /// <inheritdoc />
    public partial class AddMobileUserEntities : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped first, so any reference to MobileUsers is gone before that table is dropped.
            migrationBuilder.DropTable(
                name: "MobileUserPermissions");

            migrationBuilder.DropTable(
                name: "MobileUsers");
        }
    }
}
