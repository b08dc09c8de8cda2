/*
 * Stores the packaging sizes of each product, with name, unit count, price, optional barcode and
 * flags, in ProductPackagings. Each flag, count and order column has a database default. Packaging
 * prices keep two decimals where Product prices keep three.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations
{
    public class ProductPackagingConfiguration : IEntityTypeConfiguration<ProductPackaging>
    {
        public void Configure(EntityTypeBuilder<ProductPackaging> builder)
        {
            builder.ToTable("ProductPackagings");
            builder.HasKey(p => p.Id);

            builder.Property(p => p.Name).IsRequired().HasMaxLength(50);
            // A row inserted without a unit count gets 1, so it counts as a single unit.
            builder.Property(p => p.UnitsCount).IsRequired().HasDefaultValue(1);
            // Defaults to 0; no check constraint is declared here, so a zero packaging price is
            // accepted, unlike Product.SalePrice.
            builder.Property(p => p.SalePrice).IsRequired().HasColumnType("decimal(18,2)").HasDefaultValue(0m);
            builder.Property(p => p.Barcode).HasMaxLength(50).IsRequired(false);
            builder.Property(p => p.IsDefault).IsRequired().HasDefaultValue(false);
            builder.Property(p => p.IsDefaultPurchases).IsRequired().HasDefaultValue(false);
            builder.Property(p => p.SortOrder).IsRequired().HasDefaultValue(0);
            builder.Property(p => p.IsActive).IsRequired().HasDefaultValue(true);
            builder.Property(p => p.ShowInPurchases).IsRequired().HasDefaultValue(true);
            builder.Property(p => p.LockedMargin).HasColumnType("decimal(18,2)").IsRequired(false);
            builder.Property(p => p.PriceLocked).IsRequired().HasDefaultValue(false);

            // Deleting a product also deletes all of its packaging rows.
            builder.HasOne(p => p.Product)
                .WithMany(p => p.Packagings)
                .HasForeignKey(p => p.ProductId)
                .OnDelete(DeleteBehavior.Cascade);

            builder.HasIndex(p => p.ProductId).HasDatabaseName("IX_ProductPackagings_ProductId");
            // Not unique and nullable, so several packagings may share a barcode or have none.
            builder.HasIndex(p => p.Barcode).HasDatabaseName("IX_ProductPackagings_Barcode");
            // Speeds finding a product's default packaging; being non-unique, it does not stop two
            // rows of one product from both having IsDefault true.
            builder.HasIndex(p => new { p.ProductId, p.IsDefault }).HasDatabaseName("IX_ProductPackagings_ProductId_IsDefault");
        }
    }
}
