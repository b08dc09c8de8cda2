/*
 * Maps PurchaseItem to the PurchaseItems table. Purchase invoice lines, each pointing at the
 * product bought.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

public class PurchaseItemConfiguration : IEntityTypeConfiguration<PurchaseItem>
{
    public void Configure(EntityTypeBuilder<PurchaseItem> builder)
    {
        builder.ToTable("PurchaseItems");
        builder.HasKey(x => x.Id);
        builder.HasIndex(i => i.PurchaseId);
        builder.Property(i => i.PurchasePrice).HasColumnType("decimal(18,3)");
        builder.HasOne(i => i.Product).WithMany().HasForeignKey(i => i.ProductId).OnDelete(DeleteBehavior.Restrict);
    }
}
