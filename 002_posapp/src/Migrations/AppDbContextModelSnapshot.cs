using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace pos_app.Migrations;

internal partial class AppDbContextModelSnapshot : ModelSnapshot
{
    /// <summary>
    /// Holds no model: the schema is kept by DatabaseUpgradeService, and Migrate() is never called,
    /// so no migration is diffed against this snapshot.
    /// </summary>
    protected override void BuildModel(ModelBuilder modelBuilder)
    {
    }
}
