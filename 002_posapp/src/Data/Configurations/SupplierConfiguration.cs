/*
 * Maps Supplier to the Suppliers table. Suppliers, searched by name, with a three-decimal balance.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

public class SupplierConfiguration : IEntityTypeConfiguration<Supplier>
{
    public void Configure(EntityTypeBuilder<Supplier> builder)
    {
        builder.ToTable("Suppliers");
        builder.HasKey(x => x.Id);
        builder.HasIndex(s => s.Name);
        builder.Property(s => s.Balance).HasColumnType("decimal(18,3)");
    }
}
