using Microsoft.EntityFrameworkCore.Infrastructure;

namespace pos_app.Migrations;

internal partial class AppDbContextModelSnapshot : ModelSnapshot
{
}
