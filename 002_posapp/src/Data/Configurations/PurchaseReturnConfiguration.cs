/*
 * Maps PurchaseReturn to the PurchaseReturns table. Returns to suppliers with their lines (deleted
 * with the return), to a required supplier.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

/// <summary>
/// Configures the PurchaseReturns table like Purchases: a unique return number, a date index, a
/// three-decimal total, and lines deleted with the return, while the supplier, service and user it
/// names cannot be deleted.
/// </summary>
public class PurchaseReturnConfiguration : IEntityTypeConfiguration<PurchaseReturn>
{
    public void Configure(EntityTypeBuilder<PurchaseReturn> builder)
    {
        builder.ToTable("PurchaseReturns");
        builder.HasKey(x => x.Id);
        // Unique, so saving a second return with the same number fails at SaveChanges.
        builder.HasIndex(r => r.ReturnNumber).IsUnique();
        builder.HasIndex(r => r.ReturnDate);
        builder.Property(r => r.TotalAmount).HasColumnType("decimal(18,3)");
        builder.HasMany(r => r.Items)
            .WithOne(i => i.PurchaseReturn)
            .HasForeignKey(i => i.PurchaseReturnId)
            .OnDelete(DeleteBehavior.Cascade);
        // Restrict: a supplier, service or user still named by a return cannot be deleted until
        // those returns go.
        builder.HasOne(r => r.Supplier).WithMany().HasForeignKey(r => r.SupplierId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(r => r.Service).WithMany().HasForeignKey(r => r.ServiceId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(r => r.User).WithMany().HasForeignKey(r => r.UserId).OnDelete(DeleteBehavior.Restrict);
    }
}
