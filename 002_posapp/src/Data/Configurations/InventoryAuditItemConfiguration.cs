/*
 * Maps InventoryAuditItem to the InventoryAuditItems table. Audit lines, each pointing at the
 * product counted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

public class InventoryAuditItemConfiguration : IEntityTypeConfiguration<InventoryAuditItem>
{
    public void Configure(EntityTypeBuilder<InventoryAuditItem> builder)
    {
        builder.ToTable("InventoryAuditItems");
        builder.HasKey(x => x.Id);
        builder.HasIndex(i => i.InventoryAuditId);
        builder.HasOne(i => i.Product)
            .WithMany()
            .HasForeignKey(i => i.ProductId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
