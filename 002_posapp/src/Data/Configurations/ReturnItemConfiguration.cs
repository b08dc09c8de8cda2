/*
 * Maps ReturnItem to the ReturnItems table. Customer return lines, found by return and by barcode.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

public class ReturnItemConfiguration : IEntityTypeConfiguration<ReturnItem>
{
    public void Configure(EntityTypeBuilder<ReturnItem> builder)
    {
        builder.ToTable("ReturnItems");
        builder.HasKey(x => x.Id);
        builder.HasIndex(i => i.ReturnId);
        builder.HasIndex(i => i.ProductBarcode);
        builder.Property(i => i.Price).HasColumnType("decimal(18,3)");
        // Optional, so a line whose product row is gone still loads (left join) with its copied
        // barcode and name.
        builder.HasOne(i => i.Product).WithMany().HasForeignKey(i => i.ProductId)
            .IsRequired(false).OnDelete(DeleteBehavior.Restrict);
    }
}
