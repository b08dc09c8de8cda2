/*
 * Maps Return to the Returns table. Customer returns with their lines (deleted with the return);
 * the customer, payment service and user are optional.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

public class ReturnConfiguration : IEntityTypeConfiguration<Return>
{
    public void Configure(EntityTypeBuilder<Return> builder)
    {
        builder.ToTable("Returns");
        builder.HasKey(x => x.Id);
        builder.HasIndex(r => r.ReturnNumber).IsUnique();
        builder.HasIndex(r => r.ReturnDate);
        builder.Property(r => r.TotalAmount).HasColumnType("decimal(18,3)");
        builder.HasMany(r => r.Items)
            .WithOne(i => i.Return)
            .HasForeignKey(i => i.ReturnId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasOne(r => r.Customer).WithMany().HasForeignKey(r => r.CustomerId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(r => r.Service).WithMany().HasForeignKey(r => r.ServiceId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(r => r.User).WithMany().HasForeignKey(r => r.UserId).OnDelete(DeleteBehavior.SetNull);
    }
}
