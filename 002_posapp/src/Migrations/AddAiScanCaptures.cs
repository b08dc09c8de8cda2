#nullable disable

namespace pos_app.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(pos_app.Data.AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20260819001642_AddAiScanCaptures")]
    public partial class AddAiScanCaptures : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
