/*
 * Maps card batches to the CardBatches table: the required company, denomination and name, the
 * card counters, the import time and the active flag. Each batch belongs to one telecom company
 * and one denomination, and neither of those can be deleted while batches still point at them. The
 * importing user is an optional link that is cleared when that user is deleted. RemainingCards and
 * UsagePercentage stay in memory only.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

/// <summary>
/// Entity Framework configuration for CardBatch entity.
/// CardBatches organize cards into manageable shipments and prevent PIN collisions.
/// </summary>
public class CardBatchConfiguration : IEntityTypeConfiguration<CardBatch>
{
    /// <summary>
    /// EF Core calls this once while it builds the model, and the schema and migrations follow from
    /// these calls.
    /// </summary>
    public void Configure(EntityTypeBuilder<CardBatch> builder)
    {
        // Table name
        builder.ToTable("CardBatches");
        
        // Primary key
        builder.HasKey(b => b.Id);
        
        // Properties
        builder.Property(b => b.TelecomCompanyId)
            .IsRequired();
            
        builder.Property(b => b.CardDenominationId)
            .IsRequired();
            
        builder.Property(b => b.Name)
            .IsRequired()
            .HasMaxLength(200);
            
        builder.Property(b => b.Description)
            .HasMaxLength(500);
            
        // The database fills in 0 when an insert leaves TotalCards at its CLR default, since EF
        // Core then omits the column.
        builder.Property(b => b.TotalCards)
            .IsRequired()
            .HasDefaultValue(0);
            
        builder.Property(b => b.SoldCards)
            .IsRequired()
            .HasDefaultValue(0);
            
        // When ImportedAt is left at its default, EF Core omits it on insert, lets the database
        // stamp CURRENT_TIMESTAMP and reads the value back.
        builder.Property(b => b.ImportedAt)
            .HasDefaultValueSql("CURRENT_TIMESTAMP");
            
        builder.Property(b => b.IsActive)
            .HasDefaultValue(true);
        
        // Relationships
        
        // Many-to-One: CardBatch → TelecomCompany
        builder.HasOne(b => b.TelecomCompany)
            .WithMany(c => c.Batches)
            .HasForeignKey(b => b.TelecomCompanyId)
            .OnDelete(DeleteBehavior.Restrict);
        
        // Many-to-One: CardBatch → CardDenomination
        builder.HasOne(b => b.CardDenomination)
            .WithMany(d => d.Batches)
            .HasForeignKey(b => b.CardDenominationId)
            .OnDelete(DeleteBehavior.Restrict);
        
        // Many-to-One: CardBatch → User (ImportedByUser)
        builder.HasOne(b => b.ImportedByUser)
            .WithMany()
            .HasForeignKey(b => b.ImportedByUserId)
            .OnDelete(DeleteBehavior.SetNull);
        
        // Indexes for performance
        builder.HasIndex(b => b.TelecomCompanyId);
        // Indexes without a name get EF Core's default naming, for example
        // IX_CardBatches_CardDenominationId.
        builder.HasIndex(b => b.CardDenominationId);
        builder.HasIndex(b => b.ImportedAt);
        builder.HasIndex(b => b.IsActive);
        
        // Ignore computed properties
        builder.Ignore(b => b.RemainingCards);
        // Ignored members have no column, so LINQ queries that filter or sort on them cannot be
        // translated to SQL.
        builder.Ignore(b => b.UsagePercentage);
    }
}
