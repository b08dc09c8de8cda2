/*
 * Maps SaleItem to the SaleItems table. Sales invoice lines, found by invoice and by barcode.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

public class SaleItemConfiguration : IEntityTypeConfiguration<SaleItem>
{
    public void Configure(EntityTypeBuilder<SaleItem> builder)
    {
        builder.ToTable("SaleItems");
        builder.HasKey(x => x.Id);
        builder.HasIndex(i => i.SaleId);
        builder.HasIndex(i => i.ProductBarcode);
        builder.Property(i => i.Price).HasColumnType("decimal(18,3)");
        // Card lines have no product; a line keeps its copied barcode and name if the product goes.
        builder.HasOne(i => i.Product).WithMany().HasForeignKey(i => i.ProductId)
            .IsRequired(false).OnDelete(DeleteBehavior.Restrict);
    }
}
