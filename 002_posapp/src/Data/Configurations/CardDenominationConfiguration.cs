/*
 * Maps the face values a telecom company offers to the CardDenominations table. Value and sale
 * price are required, and the purchase price may be left empty. Each value may occur only once per
 * company. A denomination cannot be deleted while batches or cards refer to it, and a company
 * cannot be deleted while it has denominations. DisplayName is computed in memory.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

/// <summary>
/// Entity Framework configuration for CardDenomination entity.
/// Each company can have its own set of denomination value options.
/// </summary>
public class CardDenominationConfiguration : IEntityTypeConfiguration<CardDenomination>
{
    public void Configure(EntityTypeBuilder<CardDenomination> builder)
    {
        // Table name
        builder.ToTable("CardDenominations");
        
        // Primary key
        builder.HasKey(d => d.Id);
        
        // Properties
        builder.Property(d => d.TelecomCompanyId)
            .IsRequired();
            
        // Precision (18, 3) keeps three decimal places, so 5.000 and 5 are the same value for the
        // company-plus-value unique index.
        builder.Property(d => d.Value)
            .IsRequired()
            .HasPrecision(18, 3);
            
        builder.Property(d => d.SalePrice)
            .IsRequired()
            .HasPrecision(18, 3);
            
        // With no IsRequired call, whether PurchasePrice may be null follows from the property's
        // CLR type.
        builder.Property(d => d.PurchasePrice)
            .HasPrecision(18, 3);
            
        // DisplayOrder defaults to 0, so denominations not given an order share the same position.
        builder.Property(d => d.DisplayOrder)
            .HasDefaultValue(0);
            
        builder.Property(d => d.IsActive)
            .HasDefaultValue(true);
            
        builder.Property(d => d.CreatedAt)
            .HasDefaultValueSql("CURRENT_TIMESTAMP");
        
        // Relationships
        
        // Many-to-One: CardDenomination → TelecomCompany
        builder.HasOne(d => d.TelecomCompany)
            .WithMany(c => c.Denominations)
            .HasForeignKey(d => d.TelecomCompanyId)
            .OnDelete(DeleteBehavior.Restrict);
        
        // Unique constraint on company + value (same company can't have duplicate denominations)
        builder.HasIndex(d => new { d.TelecomCompanyId, d.Value })
            .IsUnique();
        
        // Index for active denominations
        builder.HasIndex(d => d.IsActive);
        
        // Ignore computed properties
        builder.Ignore(d => d.DisplayName);
    }
}
