/*
 * Maps Purchase to the Purchases table. Purchase invoices with their lines (deleted with the
 * invoice), from a required supplier.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

/// <summary>
/// Configures the Purchases table for EF Core: a unique purchase number, a date index, a
/// three-decimal total, and lines that are deleted with the invoice, while the supplier, service
/// and user links block their own deletion.
/// </summary>
public class PurchaseConfiguration : IEntityTypeConfiguration<Purchase>
{
    public void Configure(EntityTypeBuilder<Purchase> builder)
    {
        builder.ToTable("Purchases");
        builder.HasKey(x => x.Id);
        builder.HasIndex(p => p.PurchaseNumber).IsUnique();
        builder.HasIndex(p => p.PurchaseDate);
        builder.Property(p => p.TotalAmount).HasColumnType("decimal(18,3)");
        builder.HasMany(p => p.Items)
            .WithOne(i => i.Purchase)
            .HasForeignKey(i => i.PurchaseId)
            .OnDelete(DeleteBehavior.Cascade);
        // Restrict: deleting a supplier, service or user that an invoice still names fails,
        // instead of deleting or orphaning the invoice.
        builder.HasOne(p => p.Supplier).WithMany().HasForeignKey(p => p.SupplierId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(p => p.Service).WithMany().HasForeignKey(p => p.ServiceId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(p => p.User).WithMany().HasForeignKey(p => p.UserId).OnDelete(DeleteBehavior.Restrict);
    }
}
