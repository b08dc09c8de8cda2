/*
 * Maps StockTransfer to the StockTransfers table. Stock transfers with their lines (deleted with
 * the transfer); a transfer number is unique.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

public class StockTransferConfiguration : IEntityTypeConfiguration<StockTransfer>
{
    public void Configure(EntityTypeBuilder<StockTransfer> builder)
    {
        builder.ToTable("StockTransfers");
        builder.HasKey(x => x.Id);
        builder.HasIndex(t => t.TransferNumber).IsUnique();
        builder.HasIndex(t => t.TransferDate);
        builder.HasMany(t => t.Items)
            .WithOne()
            .HasForeignKey(i => i.StockTransferId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasOne(t => t.User).WithMany().HasForeignKey(t => t.UserId).OnDelete(DeleteBehavior.SetNull);
    }
}
