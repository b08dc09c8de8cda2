/*
 * Maps PurchaseReturnItem to the PurchaseReturnItems table. Lines of returns to suppliers, each
 * pointing at the product returned.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

public class PurchaseReturnItemConfiguration : IEntityTypeConfiguration<PurchaseReturnItem>
{
    public void Configure(EntityTypeBuilder<PurchaseReturnItem> builder)
    {
        builder.ToTable("PurchaseReturnItems");
        builder.HasKey(x => x.Id);
        builder.HasIndex(i => i.PurchaseReturnId);
        builder.Property(i => i.ReturnPrice).HasColumnType("decimal(18,3)");
        builder.HasOne(i => i.Product).WithMany().HasForeignKey(i => i.ProductId).OnDelete(DeleteBehavior.Restrict);
    }
}
