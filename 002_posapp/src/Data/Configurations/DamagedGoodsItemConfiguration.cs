/*
 * Maps the line items of a damage write-off: the product barcode and name copied onto the row, the
 * reason, quantity, prices and the chosen packaging. Screen-only values such as stock figures and
 * packaging choices are ignored. Database defaults fill in the reason and packaging when no value
 * is supplied.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations
{
    public class DamagedGoodsItemConfiguration : IEntityTypeConfiguration<DamagedGoodsItem>
    {
        public void Configure(EntityTypeBuilder<DamagedGoodsItem> builder)
        {
            builder.HasKey(i => i.Id);

            builder.Property(i => i.DamagedGoodsId)
                .IsRequired();

            builder.Property(i => i.ProductBarcode)
                .IsRequired()
                .HasMaxLength(50);

            builder.Property(i => i.ProductName)
                .IsRequired()
                .HasMaxLength(200);

            // If Reason is null on insert, EF Core leaves the column out and the database default
            // text is stored instead, so Reason is never saved as null.
            builder.Property(i => i.Reason)
                .IsRequired()
                .HasMaxLength(50)
                .HasDefaultValue("انتهاء الصلاحية");

            builder.Property(i => i.Quantity)
                .IsRequired();

            builder.Property(i => i.Price)
                .HasColumnType("decimal(18,3)")  // ✅ 3 خانات عشرية
                .IsRequired();

            builder.Property(i => i.SalePrice)
                .HasColumnType("decimal(18,3)")  // ✅ 3 خانات عشرية
                .IsRequired();

            // ✅ خصائص التغليف الجديدة
            builder.Property(i => i.PackagingId)
                .IsRequired(false);

            builder.Property(i => i.PackagingName)
                .HasMaxLength(50)
                .IsRequired(false)
                .HasDefaultValue("وحدة");

            // The same rule applies here: a value left at its type's default on insert, such as 0
            // for an int, is stored as 1 by the database.
            builder.Property(i => i.PackagingUnits)
                .HasDefaultValue(1);

            builder.Ignore(i => i.Total);
            builder.Ignore(i => i.StockQuantity);
            builder.Ignore(i => i.DamagedUnits);
            builder.Ignore(i => i.RemainingStock);
            builder.Ignore(i => i.RemainingStockByPackaging);
            builder.Ignore(i => i.AvailablePackagings);
            builder.Ignore(i => i.CurrentPackagingIndex);
            builder.Ignore(i => i.HasMultiplePackagings);
            builder.Ignore(i => i.PackagingDisplayName);

            builder.HasIndex(i => i.DamagedGoodsId);
            builder.HasIndex(i => i.ProductId);
            builder.HasIndex(i => i.ProductBarcode);
            builder.HasIndex(i => i.Reason);

            builder.HasOne(i => i.DamagedGoods)
                .WithMany(d => d.Items)
                .HasForeignKey(i => i.DamagedGoodsId)
                .OnDelete(DeleteBehavior.Cascade);

            // ProductId may be null, so an item can stand on its copied barcode and name alone.
            // Deleting a product that items still reference is rejected.
            builder.HasOne(i => i.Product)
                .WithMany()
                .HasForeignKey(i => i.ProductId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.Restrict);

            builder.ToTable(t =>
            {
                // Rows with a quantity of 0 or below, or a negative price, are rejected by the
                // database. The SQL uses raw column names, so renaming a column means updating
                // these strings too.
                t.HasCheckConstraint("CK_DamagedGoodsItem_Quantity", "Quantity > 0");
                t.HasCheckConstraint("CK_DamagedGoodsItem_Price", "Price >= 0");
            });
        }
    }
}
