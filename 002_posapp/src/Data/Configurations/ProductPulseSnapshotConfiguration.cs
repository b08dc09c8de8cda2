/*
 * Keeps one computed sales-health snapshot per product in ProductPulses, keyed by ProductId.
 * Status is a required short text, and each ranking and coverage measure is stored with three
 * decimal places.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations
{
    public class ProductPulseSnapshotConfiguration : IEntityTypeConfiguration<ProductPulseSnapshot>
    {
        public void Configure(EntityTypeBuilder<ProductPulseSnapshot> builder)
        {
            builder.ToTable("ProductPulses");
            builder.HasKey(p => p.ProductId);
            // ProductId is never generated, so the caller supplies it; a second insert for the
            // same product breaks the key.
            builder.Property(p => p.ProductId).ValueGeneratedNever();
            // Status is required and limited to 20 characters.
            builder.Property(p => p.Status).IsRequired().HasMaxLength(20);
            builder.Property(p => p.RankScore).HasPrecision(18, 3);
            builder.Property(p => p.PurchasePriority).HasPrecision(18, 3);
            builder.Property(p => p.DailyProfit).HasPrecision(18, 3);
            builder.Property(p => p.DailyUnits).HasPrecision(18, 3);
            builder.Property(p => p.CoverDays).HasPrecision(18, 3);
            builder.Property(p => p.AvailableDays).HasPrecision(18, 3);
            builder.Property(p => p.ForgottenRate).HasPrecision(18, 3);
            builder.Property(p => p.ProfitRecent).HasPrecision(18, 3);
            // Required, so every snapshot records when it was computed.
            builder.Property(p => p.ComputedAt).IsRequired();
        }
    }
}
