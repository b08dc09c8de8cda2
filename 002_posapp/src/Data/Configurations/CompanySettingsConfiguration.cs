/*
 * Maps shop-wide settings to the CompanySettings table. It holds an optional logo image, optional
 * WhatsApp and D-PAY settings kept as JSON text, a login switch that defaults to off, and a price
 * rounding step that defaults to 0.25.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

/// <summary>
/// Entity Framework configuration for CompanySettings.
/// Single-record table for company/branch information.
/// </summary>
public class CompanySettingsConfiguration : IEntityTypeConfiguration<CompanySettings>
{
    /// <summary>
    /// The column types are SQL Server names given literally, and the JSON columns are plain text
    /// that other code serializes and parses.
    /// </summary>
    public void Configure(EntityTypeBuilder<CompanySettings> builder)
    {
        // Table name
        builder.ToTable("CompanySettings");
        
        // Primary key
        builder.HasKey(cs => cs.Id);
        
        // Logo - VARBINARY(MAX) for image storage (SQL Server)
        builder.Property(cs => cs.Logo)
            .HasColumnType("VARBINARY(MAX)")
            .IsRequired(false);
        
        // WhatsApp Settings - JSON stored as NVARCHAR(MAX) (SQL Server)
        builder.Property(cs => cs.WhatsAppSettingsJson)
            .HasColumnType("NVARCHAR(MAX)")
            .IsRequired(false);
        
        // D-PAY Settings - JSON stored as NVARCHAR(MAX) (SQL Server)
        builder.Property(cs => cs.DPaySettingsJson)
            .HasColumnType("NVARCHAR(MAX)")
            .IsRequired(false);
        
        // Login Settings
        builder.Property(cs => cs.IsLoginEnabled)
            .HasDefaultValue(false);
        
        // Price Rounding Settings
        builder.Property(cs => cs.PriceRoundingValue)
            .HasPrecision(18, 3)
            .HasDefaultValue(0.25m);
    }
}
