/*
 * Maps individual prepaid cards to the Cards table. A card records its batch, company and
 * denomination, its PIN, its status, who reserved it, on which machine and when, and who sold it,
 * when and in which sale, plus how often it was printed. Batch, company and denomination links
 * block deletes. User and sale links are cleared instead. Indexes make PINs unique per company and
 * speed up the lookup of available cards by company, denomination and status.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

/// <summary>
/// Entity Framework configuration for Card entity.
/// Defines table structure, relationships, constraints, and indexes for MSSQL.
/// </summary>
public class CardConfiguration : IEntityTypeConfiguration<Card>
{
    /// <summary>
    /// Only the relationships declared here get foreign keys. Status, reservation and sale columns
    /// are plain data that other code updates.
    /// </summary>
    public void Configure(EntityTypeBuilder<Card> builder)
    {
        // Table name
        builder.ToTable("Cards");
        
        // Primary key
        builder.HasKey(c => c.Id);
        
        // Properties
        builder.Property(c => c.BatchId)
            .IsRequired();
            
        // Company and denomination are stored on each card as well as on its batch, so the
        // available-card index can filter without joining CardBatches. This mapping does not tie
        // them to the batch's own values.
        builder.Property(c => c.TelecomCompanyId)
            .IsRequired();
            
        builder.Property(c => c.CardDenominationId)
            .IsRequired();
            
        // A PIN is unique only together with TelecomCompanyId. For example, PIN 1234 may exist
        // under company 1 and company 2, but a second 1234 under company 1 fails on save with a
        // unique-index violation.
        builder.Property(c => c.PIN)
            .IsRequired()
            .HasMaxLength(50);
            
        // New cards that leave Status at its CLR default get Available from the database default.
        builder.Property(c => c.Status)
            .IsRequired()
            .HasDefaultValue(CardStatus.Available);
            
        builder.Property(c => c.ReservedAt);
            
        builder.Property(c => c.ReservedByUserId);
            
        // The machine is kept as free text of up to 100 characters, while the reserving user is a
        // key to Users.
        builder.Property(c => c.ReservedByMachineId)
            .HasMaxLength(100);
            
        builder.Property(c => c.SoldAt);
            
        builder.Property(c => c.SoldByUserId);
            
        builder.Property(c => c.SaleId);
            
        // PrintCount starts at 0, and LastPrintedAt stays empty until a card is printed.
        builder.Property(c => c.PrintCount)
            .HasDefaultValue(0);
            
        builder.Property(c => c.LastPrintedAt);
            
        builder.Property(c => c.CreatedAt)
            .HasDefaultValueSql("CURRENT_TIMESTAMP");
        
        // Relationships
        
        // Many-to-One: Card → CardBatch
        builder.HasOne(c => c.Batch)
            .WithMany(b => b.Cards)
            .HasForeignKey(c => c.BatchId)
            .OnDelete(DeleteBehavior.Restrict);
        
        // Many-to-One: Card → TelecomCompany (denormalized)
        builder.HasOne(c => c.TelecomCompany)
            .WithMany(t => t.Cards)
            .HasForeignKey(c => c.TelecomCompanyId)
            .OnDelete(DeleteBehavior.Restrict);
        
        // Many-to-One: Card → CardDenomination (denormalized)
        builder.HasOne(c => c.CardDenomination)
            .WithMany(d => d.Cards)
            .HasForeignKey(c => c.CardDenominationId)
            .OnDelete(DeleteBehavior.Restrict);
        
        // Many-to-One: Card → User (ReservedByUser)
        builder.HasOne(c => c.ReservedByUser)
            .WithMany()
            .HasForeignKey(c => c.ReservedByUserId)
            .OnDelete(DeleteBehavior.SetNull);
        
        // Many-to-One: Card → User (SoldByUser)
        builder.HasOne(c => c.SoldByUser)
            .WithMany()
            .HasForeignKey(c => c.SoldByUserId)
            .OnDelete(DeleteBehavior.SetNull);
        
        // Many-to-One: Card → Sale
        builder.HasOne(c => c.Sale)
            .WithMany()
            .HasForeignKey(c => c.SaleId)
            .OnDelete(DeleteBehavior.SetNull);
        
        // Indexes for performance
        // CRITICAL: Unique index on (TelecomCompanyId, PIN) prevents duplicate PINs within same company
        builder.HasIndex(c => new { c.TelecomCompanyId, c.PIN })
            .IsUnique()
            .HasDatabaseName("IX_Cards_Company_PIN_Unique");
        
        // Composite index for finding available cards (most common query)
        builder.HasIndex(c => new { c.TelecomCompanyId, c.CardDenominationId, c.Status })
            .HasDatabaseName("IX_Cards_Available_Lookup");
        
        // The composite lookup index begins with TelecomCompanyId, so a query that filters on
        // Status alone cannot seek on it. This separate index covers that case.
        builder.HasIndex(c => c.Status)
            .HasDatabaseName("IX_Cards_Status");
            
        builder.HasIndex(c => c.BatchId)
            .HasDatabaseName("IX_Cards_BatchId");
            
        builder.HasIndex(c => c.SaleId)
            .HasDatabaseName("IX_Cards_SaleId");
            
        builder.HasIndex(c => c.SoldByUserId)
            .HasDatabaseName("IX_Cards_SoldByUserId");
            
        // SoldAt is indexed on its own for queries by sale date across all companies.
        builder.HasIndex(c => c.SoldAt)
            .HasDatabaseName("IX_Cards_SoldAt");
        
        // Ignore computed properties
        builder.Ignore(c => c.MaskedPIN);
        // IsAvailable, IsReserved and IsSold are not columns and cannot be used in queries that
        // run on the server.
        builder.Ignore(c => c.IsAvailable);
        builder.Ignore(c => c.IsReserved);
        builder.Ignore(c => c.IsSold);
    }
}
