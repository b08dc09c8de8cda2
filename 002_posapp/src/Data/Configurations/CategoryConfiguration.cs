/*
 * Maps product categories to the Categories table, with a required name of up to 100 characters
 * and a sort order that defaults to 0. Both columns are indexed for name lookups and ordered
 * listings.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

/// <summary>
/// Entity Framework configuration for Category.
/// </summary>
public class CategoryConfiguration : IEntityTypeConfiguration<Category>
{
    public void Configure(EntityTypeBuilder<Category> builder)
    {
        // Table name
        builder.ToTable("Categories");
        
        // Primary key
        builder.HasKey(c => c.Id);
        
        // Properties
        builder.Property(c => c.Name)
            .IsRequired()
            .HasMaxLength(100);
            
        // The index on Name is not unique, so two categories may share a name.
        builder.Property(c => c.SortOrder)
            .HasDefaultValue(0);
        
        // Indexes
        builder.HasIndex(c => c.Name);
        builder.HasIndex(c => c.SortOrder);
    }
}
