/*
 * Keeps one expected-sales row per product in ProductExpectations, keyed by ProductId.
 * ExpectedDailySales keeps four decimals, for example 0.1234 units a day.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations
{
    /// <summary>
    /// نبضة الصنف — جدول واحد لكل منتج (سلوك البيع + النقاط المحسوبة).
    /// PK = ProductId — تحديث خلال PendulumSafe عند تغير المبيعات/المخزون.
    /// </summary>
    public class ProductExpectationConfiguration : IEntityTypeConfiguration<ProductExpectation>
    {
        public void Configure(EntityTypeBuilder<ProductExpectation> builder)
        {
            builder.ToTable("ProductExpectations");
            builder.HasKey(p => p.ProductId);
            // Keys are never generated, so the caller must set ProductId before inserting.
            builder.Property(p => p.ProductId).ValueGeneratedNever();
            builder.Property(p => p.ExpectedDailySales).HasPrecision(18, 4);
            builder.Property(p => p.ComputedAt).IsRequired();
        }
    }
}
