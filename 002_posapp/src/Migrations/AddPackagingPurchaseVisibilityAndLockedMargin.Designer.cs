#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace pos_app.Migrations
{
    /// <inheritdoc />
    public partial class AddPackagingPurchaseVisibilityAndLockedMargin : Migration
    {
    }
}
