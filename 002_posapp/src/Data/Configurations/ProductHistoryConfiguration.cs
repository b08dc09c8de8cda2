/*
 * Stores product change entries in ProductHistory, indexed by product, barcode, action and time. A
 * composite ProductId plus CreatedAt index serves one product's timeline in date order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations
{
    public class ProductHistoryConfiguration : IEntityTypeConfiguration<ProductHistory>
    {
        public void Configure(EntityTypeBuilder<ProductHistory> builder)
        {
            builder.ToTable("ProductHistory");
            builder.HasKey(ph => ph.Id);

            builder.HasIndex(ph => ph.ProductId);
            builder.HasIndex(ph => ph.ProductBarcode);
            builder.HasIndex(ph => ph.Action);
            builder.HasIndex(ph => ph.CreatedAt);
            builder.HasIndex(ph => new { ph.ProductId, ph.CreatedAt });

            // Restrict makes deleting a Product that still has history rows fail, instead of
            // removing or orphaning those rows.
            builder.HasOne(ph => ph.Product)
                .WithMany()
                .HasForeignKey(ph => ph.ProductId)
                .OnDelete(DeleteBehavior.Restrict);
        }
    }
}
