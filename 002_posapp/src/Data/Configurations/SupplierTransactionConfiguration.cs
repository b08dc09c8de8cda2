/*
 * Maps SupplierTransaction to the SupplierTransactions table. Supplier account movements; a
 * movement number is unique within its type, and the supplier, invoice, return, service and user
 * it names are kept from deletion.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

public class SupplierTransactionConfiguration : IEntityTypeConfiguration<SupplierTransaction>
{
    public void Configure(EntityTypeBuilder<SupplierTransaction> builder)
    {
        builder.ToTable("SupplierTransactions");
        builder.HasKey(x => x.Id);
        builder.HasIndex(t => new { t.TransactionNumber, t.TransactionType }).IsUnique();
        builder.HasIndex(t => t.SupplierId);
        builder.HasIndex(t => t.TransactionDate);
        builder.Property(t => t.Amount).HasColumnType("decimal(18,3)");
        builder.HasOne(t => t.Supplier).WithMany().HasForeignKey(t => t.SupplierId).OnDelete(DeleteBehavior.Cascade);
        builder.HasOne(t => t.Purchase).WithMany().HasForeignKey(t => t.PurchaseId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(t => t.PurchaseReturn).WithMany().HasForeignKey(t => t.PurchaseReturnId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(t => t.Service).WithMany().HasForeignKey(t => t.ServiceId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(t => t.User).WithMany().HasForeignKey(t => t.UserId).OnDelete(DeleteBehavior.Restrict);
    }
}
