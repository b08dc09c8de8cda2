/*
 * Maps InventoryAudit to the InventoryAudits table. Inventory audits with their items; deleting an
 * audit deletes its items.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

public class InventoryAuditConfiguration : IEntityTypeConfiguration<InventoryAudit>
{
    public void Configure(EntityTypeBuilder<InventoryAudit> builder)
    {
        builder.ToTable("InventoryAudits");
        builder.HasKey(x => x.Id);
        builder.HasMany(a => a.Items)
            .WithOne(i => i.InventoryAudit)
            .HasForeignKey(i => i.InventoryAuditId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
