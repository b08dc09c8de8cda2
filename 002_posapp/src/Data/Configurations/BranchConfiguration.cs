/*
 * Maps Branch to the Branches table with a required name of up to 200 characters, a non-unique
 * index on that name, and IsActive defaulting to true.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

public class BranchConfiguration : IEntityTypeConfiguration<Branch>
{
    public void Configure(EntityTypeBuilder<Branch> builder)
    {
        builder.ToTable("Branches");
        builder.HasKey(b => b.Id);
        builder.HasIndex(b => b.Name);
        builder.Property(b => b.Name).IsRequired().HasMaxLength(200);
        builder.Property(b => b.IsActive).HasDefaultValue(true);
    }
}
