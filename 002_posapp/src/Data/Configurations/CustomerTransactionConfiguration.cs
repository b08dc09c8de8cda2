/*
 * Maps customer account transactions to the CustomerTransactions table, tying each row to a
 * required customer and optionally to a sale, return, service or user. Deleting a customer removes
 * all their transactions. Deleting the user who recorded a transaction only clears its UserId. A
 * sale, return or service still referenced by a transaction cannot be deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations
{
    public class CustomerTransactionConfiguration : IEntityTypeConfiguration<CustomerTransaction>
    {
        public void Configure(EntityTypeBuilder<CustomerTransaction> builder)
        {
            builder.ToTable("CustomerTransactions");
            builder.HasKey(ct => ct.Id);

            // A transaction number may repeat across transaction types but not within one, so
            // saving a second row with the same number and type fails in the database.
            builder.HasIndex(ct => new { ct.TransactionNumber, ct.TransactionType }).IsUnique();
            builder.HasIndex(ct => ct.CustomerId);
            builder.HasIndex(ct => ct.TransactionType);
            builder.HasIndex(ct => ct.TransactionDate);
            builder.HasIndex(ct => ct.SaleId);
            builder.HasIndex(ct => ct.ReturnId);

            // Keeps three decimal places and at most 15 digits before the point, so
            // 999,999,999,999,999.999 is the largest amount that fits.
            builder.Property(ct => ct.Amount).HasColumnType("decimal(18,3)").IsRequired();

            builder.HasOne(ct => ct.Customer)
                   .WithMany(c => c.Transactions)
                   .HasForeignKey(ct => ct.CustomerId)
                   .OnDelete(DeleteBehavior.Cascade);

            builder.HasOne(ct => ct.Sale)
                   .WithMany()
                   .HasForeignKey(ct => ct.SaleId)
                   .OnDelete(DeleteBehavior.Restrict)
                   .IsRequired(false);

            builder.HasOne(ct => ct.Return)
                   .WithMany()
                   .HasForeignKey(ct => ct.ReturnId)
                   .OnDelete(DeleteBehavior.Restrict)
                   .IsRequired(false);

            builder.HasOne(ct => ct.Service)
                   .WithMany()
                   .HasForeignKey(ct => ct.ServiceId)
                   .OnDelete(DeleteBehavior.Restrict)
                   .IsRequired(false);
            
            // ✨ علاقة جديدة مع User
            builder.HasIndex(ct => ct.UserId);
            builder.HasOne(ct => ct.User)
                   .WithMany()
                   .HasForeignKey(ct => ct.UserId)
                   .OnDelete(DeleteBehavior.SetNull);
        }
    }
}
