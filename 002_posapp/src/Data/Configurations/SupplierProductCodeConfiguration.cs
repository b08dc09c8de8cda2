/*
 * Maps SupplierProductCode to the SupplierProductCodes table. Suppliers' own codes for products;
 * one row per supplier and code.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

public class SupplierProductCodeConfiguration : IEntityTypeConfiguration<SupplierProductCode>
{
    public void Configure(EntityTypeBuilder<SupplierProductCode> builder)
    {
        builder.ToTable("SupplierProductCodes");
        builder.HasKey(x => x.Id);
        builder.HasIndex(c => new { c.SupplierId, c.SupplierCode }).IsUnique();
        builder.Property(c => c.LastPackPrice).HasColumnType("decimal(18,3)");
    }
}
