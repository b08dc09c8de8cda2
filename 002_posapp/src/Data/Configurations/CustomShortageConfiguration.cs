/*
 * Maps shortage-list entries to CustomShortages, each tied to a required product and recording who
 * added, purchased or deferred it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations
{
    public class CustomShortageConfiguration : IEntityTypeConfiguration<CustomShortage>
    {
        public void Configure(EntityTypeBuilder<CustomShortage> builder)
        {
            builder.ToTable("CustomShortages");
            builder.HasKey(s => s.Id);

            builder.Property(s => s.ProductId).IsRequired();
            builder.Property(s => s.AddedAt).IsRequired();
            builder.Property(s => s.IsPurchased).IsRequired();

            builder.Property(s => s.AddedByUserName).HasMaxLength(100);
            builder.Property(s => s.PurchasedByUserName).HasMaxLength(100);
            builder.Property(s => s.DeferredByUserName).HasMaxLength(100);
            builder.Property(s => s.Note).HasMaxLength(500);
            builder.Property(s => s.SupplierName).HasMaxLength(200);

            // With NoAction, the database rejects deleting a product that still has shortage rows,
            // so those rows must be removed first.
            builder.HasOne(s => s.Product).WithMany()
                   .HasForeignKey(s => s.ProductId)
                   .OnDelete(DeleteBehavior.NoAction);

            // IsActive is not a column, and its value exists only on the loaded object.
            builder.Ignore(s => s.IsActive);
        }
    }
}
