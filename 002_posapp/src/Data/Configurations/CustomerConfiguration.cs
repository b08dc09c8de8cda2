/*
 * Maps customers to the Customers table, with a non-unique index on Name for searching and a
 * required balance stored as decimal(18,3), three decimal places.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

public class CustomerConfiguration : IEntityTypeConfiguration<Customer>
{
    public void Configure(EntityTypeBuilder<Customer> builder)
    {
        builder.ToTable("Customers");
        
        builder.HasKey(c => c.Id);
        
        builder.HasIndex(c => c.Name);
        
        builder.Property(c => c.Balance)
            .HasColumnType("decimal(18,3)")
            .IsRequired();
    }
}
