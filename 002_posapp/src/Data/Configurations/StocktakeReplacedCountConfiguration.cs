/*
 * Maps StocktakeReplacedCount to the StocktakeReplacedCounts table. Counts of audit items replaced
 * by a later count, kept per audit.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

public class StocktakeReplacedCountConfiguration : IEntityTypeConfiguration<StocktakeReplacedCount>
{
    public void Configure(EntityTypeBuilder<StocktakeReplacedCount> builder)
    {
        builder.ToTable("StocktakeReplacedCounts");
        builder.HasKey(x => x.Id);
        builder.HasIndex(r => r.InventoryAuditId);
    }
}
